/*
 * Resets the mod's accumulated world memory by running a fixed sequence of clearing steps, each
 * wrapped by Try so that one area throwing is logged and the later areas still run. Some areas
 * call the owning type's own Wipe or Reset methods. Others reach into a static field by name
 * through reflection and invoke that collection's Clear method. The reflection helpers swallow
 * their own exceptions, so a renamed or missing field does nothing and still counts as a completed
 * area. Wipe returns and logs how many steps completed without throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace RaldaLia
{
    internal static class OtbWorldMemoryReset
    {
        /// <summary>
        /// Matches both public and non-public static fields, so the helpers can reach private
        /// statics; instance fields are never matched with these flags.
        /// </summary>
        private const BindingFlags StaticAny = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Runs 27 steps in a fixed order, so the result ranges from 0 to 27; it counts steps that
        /// returned without an exception, not areas that were actually emptied.
        /// </summary>
        public static int Wipe()
        {
            int areas = 0;
            areas += Try("npc-record-memory", ScrubNpcRecords);
            areas += Try("semantic-memory", () => OtbSemanticMemory.Wipe());
            areas += Try("customer-memory", () => ClearPrivateCollection(typeof(PremiumCustomerMemory), "records"));
            areas += Try("customer-rumor-milestones", () => ClearPrivateCollection(typeof(PremiumCustomerMemory), "_firedDealerMilestones"));
            areas += Try("persistent-regulars", () => ClearPrivateCollection(typeof(PremiumPersistentRegulars), "lastSeenByCustomerKey"));
            areas += Try("gossip", () => ClearPrivateCollection(typeof(OtbGossip), "gossipByFingerprint"));
            areas += Try("vehicle-signatures", () => { ClearPrivateCollection(typeof(OtbVehicleSignatures), "factionSigs"); ClearPrivateCollection(typeof(OtbVehicleSignatures), "pedSigs"); });
            areas += Try("relationship-arcs", () => ClearPrivateCollection(typeof(OtbRomance), "rels"));
            areas += Try("social-feed", () => ClearPrivateCollection(typeof(OtbSocialFeed), "posts"));
            areas += Try("lspd-followups", () => ClearPrivateCollection(typeof(OtbLspdFollowup), "pending"));
            areas += Try("headlines", () => ClearPrivateCollection(typeof(OtbHeadlines), "headlines"));
            areas += Try("radio-news", () => ClearPrivateCollection(typeof(OtbRadioNews), "news"));
            areas += Try("funerals", () => ClearPrivateCollection(typeof(OtbFunerals), "pending"));
            areas += Try("hot-zones", () => ClearPrivateCollection(typeof(OtbHotZones), "_zones"));
            // Blips are deleted before the collection is cleared, because once Clear runs the
            // stored handles are no longer reachable and the map markers would stay on screen.
            areas += Try("viral-recorder", () => { RemoveBlipsFromPrivateCollection(typeof(OtbViralRecorder), "_pending", "BlipHandle"); ClearPrivateCollection(typeof(OtbViralRecorder), "_pending"); });
            areas += Try("attention-memory", ClearAttentionMemory);
            areas += Try("witness-revenge", () => ClearPrivateCollection(typeof(OtbWitnessRevenge), "witnesses"));
            areas += Try("witness-reports", () => OtbWitnessReport.Wipe());
            areas += Try("killed-ped-registry", () => OtbKilledPedRegistry.Wipe());
            areas += Try("incident-ledger", () => OtbIncidentLedger.Wipe());
            areas += Try("situation-tracker", () => OtbSituationTracker.Wipe());
            areas += Try("contact-meetups", () => OtbContactMeetup.Wipe());
            areas += Try("daily-routine", () => OtbDailyRoutine.Wipe());
            // These ten resets share one step: if one throws, the resets after it in this lambda
            // are skipped and the whole area counts as 0.
            areas += Try("beef-memory", () => { OtbBodyCount.Reset(); OtbFactionGrudges.Reset(); OtbFactionRel.ResetHostilityToNeutral(); OtbActiveHunt.Reset(); OtbStreetJustice.Reset(); OtbStickup.Reset(); OtbGangWar.Wipe(); OtbBeefDuel.Reset(); OtbRivalArcs.Reset(); OtbVendettaTracker.Wipe(); });
            // The criminal record is left alone while a sentence transition is active. The inner
            // try blocks swallow failures from that check and from zeroing the player's wanted
            // level, so neither can make this area count as failed.
            areas += Try("law-heat", () => { OtbDetectiveCases.Reset(); OtbWarrantSystem.Wipe(); OtbSuspectProfile.Wipe(); OtbCopSearchBehavior.Wipe(); try { if (!OtbCriminalRecord.IsSentenceTransitionActive) OtbCriminalRecord.Wipe(); } catch { } try { GTA.Game.Player.WantedLevel = 0; } catch { } });
            areas += Try("profile-ai", () => { OtbPlayerProfile.Wipe(); OtbAdaptiveOppAI.Wipe(); OtbAdaptivePoliceAI.Wipe(); OtbPoliceBrandishing.Wipe(); });
            areas += Try("feed-memory", () => { OtbTwitterFeed.WipeFeed(); ClearPhoneAppThreads(); ClearPrivateCollection(typeof(OtbTwitterFeed), "_deferredPosts"); ClearPrivateCollection(typeof(OtbTwitterFeed), "recentBodyFingerprints"); ClearPrivateCollection(typeof(OtbTwitterFeed), "recentKillTimestamps"); ClearPrivateCollection(typeof(OtbTwitterFeed), "recentSpreeVictims"); ClearPrivateCollection(typeof(OtbTwitterFeed), "grievedFor"); });
            // Logging is guarded so that a failing log cannot stop the count from being returned.
            try { OtbCrashTrail.Log("WorldMemoryReset.wipe", "areas=" + areas); } catch { }
            return areas;
        }

        /// <summary>
        /// Returns every NPC record to a stranger baseline by zeroing debts, reputation, counters,
        /// home spot and drug state, blanking strings and setting Tier to "Stranger". Each group of
        /// assignments has its own try, so a throwing setter skips only that group. The outer catch
        /// means Try always counts this step as successful.
        /// </summary>
        private static void ScrubNpcRecords()
        {
            try
            {
                foreach (var r in OtbCore.AllNpcRecords())
                {
                    if (r == null) continue;
                    try { r.PlayerOwesPed = 0; r.PedOwesPlayer = 0; r.RepWithMe = 0; } catch { }
                    try { r.KeyEvents?.Clear(); } catch { }
                    try { r.Loops?.Clear(); } catch { }
                    try { r.EncounterCount = 0; r.HasConversed = false; r.NameDisclosed = false; } catch { }
                    try { r.Interest = 0; r.Tier = "Stranger"; } catch { }
                    try { r.PendingDateVenue = ""; r.PendingDateOfferedAt = 0; } catch { }
                    try { r.FlirtCount = 0; r.RejectionCount = 0; r.GiftCount = 0; r.DatesCompleted = 0; r.OpennessDowngrade = 0; } catch { }
                    try { r.WentHomeWithCount = 0; r.LastWentHomeAt = 0; r.PendingInviteUntilGameTime = 0; r.LastInboundTextAtGameTime = 0; } catch { }
                    try { r.HomeSpotX = 0; r.HomeSpotY = 0; r.HomeSpotZ = 0; r.HomeSpotHeading = 0; r.HomeSpotZone = ""; } catch { }
                    try { r.OnDrugName = ""; r.OnDrugAmount = 0; r.OnDrugUntilGameTime = 0; } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Empties both in-memory collections, sets _loaded to true, calls Persist, then deletes
        /// OtbAttentionMemory.txt from the directory of the resolved ini path. Each stage tolerates
        /// failure independently.
        /// </summary>
        private static void ClearAttentionMemory()
        {
            ClearPrivateCollection(typeof(OtbAttentionMemory), "_records");
            ClearPrivateCollection(typeof(OtbAttentionMemory), "_lastBumpAtMs");
            SetPrivateBool(typeof(OtbAttentionMemory), "_loaded", true);
            try { OtbAttentionMemory.Persist(); } catch { }
            try
            {
                // GetDirectoryName returns null for a null or root path; in that case the file is
                // looked for under a relative "scripts" directory.
                string dir = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? "scripts";
                string file = Path.Combine(dir, "OtbAttentionMemory.txt");
                if (File.Exists(file)) File.Delete(file);
            }
            catch { }
        }

        private static void ClearPhoneAppThreads()
        {
            Type t = typeof(OtbPhoneApp);
            foreach (string name in new[] { "threadsByFingerprint", "unreadMessagesByFingerprint", "dmHandleToFingerprint" })
                ClearPrivateCollection(t, name);
        }

        /// <summary>
        /// Works on any static field whose value exposes a public parameterless Clear method, such
        /// as List, Dictionary, HashSet or Queue. A missing field, a null value or no Clear method
        /// makes it a silent no-op.
        /// </summary>
        private static void ClearPrivateCollection(Type type, string fieldName)
        {
            try
            {
                var field = type.GetField(fieldName, StaticAny);
                object val = field?.GetValue(null);
                if (val == null) return;
                var clear = val.GetType().GetMethod("Clear", Type.EmptyTypes);
                clear?.Invoke(val, null);
            }
            catch { }
        }

        /// <summary>
        /// A missing field is a no-op; a field of another type makes SetValue throw, and that
        /// exception is swallowed.
        /// </summary>
        private static void SetPrivateBool(Type type, string fieldName, bool value)
        {
            try
            {
                var field = type.GetField(fieldName, StaticAny);
                field?.SetValue(null, value);
            }
            catch { }
        }

        /// <summary>
        /// Walks the collection and, for each item, reads the named instance field as an int
        /// handle. Null items, a missing field or a handle of 0 are skipped. Any other handle is
        /// wrapped in a Blip and deleted only if it still exists.
        /// </summary>
        private static void RemoveBlipsFromPrivateCollection(Type type, string fieldName, string blipFieldName)
        {
            try
            {
                var field = type.GetField(fieldName, StaticAny);
                var enumerable = field?.GetValue(null) as IEnumerable;
                if (enumerable == null) return;
                foreach (var item in enumerable)
                {
                    if (item == null) continue;
                    int handle = 0;
                    try
                    {
                        var bf = item.GetType().GetField(blipFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        // Convert.ToInt32 accepts any numeric field type; a value outside the int
                        // range throws, is caught, and leaves handle at 0 so the item is skipped.
                        if (bf != null) handle = Convert.ToInt32(bf.GetValue(item));
                    }
                    catch { }
                    if (handle == 0) continue;
                    try
                    {
                        var blip = new GTA.Blip(handle);
                        if (blip.Exists()) blip.Delete();
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns 1 when the action returns normally, including a null action, which ?.Invoke
        /// simply skips. Returns 0 after logging the exception message under
        /// "WorldMemoryReset.&lt;label&gt;.ex".
        /// </summary>
        private static int Try(string label, Action action)
        {
            try { action?.Invoke(); return 1; }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("WorldMemoryReset." + label + ".ex", ex.Message); } catch { }
                return 0;
            }
        }
    }
}
