/*
 * Every few minutes, sends the player a tip about a member of a gang they hold an active grudge
 * with, then spawns either that lone target or a group of hostiles at the tip spot two seconds
 * later. OnTick rate-limits itself and picks a gang and a road point 200 to 600 m from the player.
 * It then creates a synthetic contact, posts the message, tweet, notification and blip, and
 * records an ActiveTip in the shared active list. A scheduled callback runs SpawnTargets, which
 * fills the tip's ped handles; while any of those peds are alive, the tip counts against the limit
 * in OnTick.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using RaldaLia.Compat;

namespace RaldaLia
{
    /// <summary>
    /// SnitchTips. Picks a confidential informant from a pool of street
    /// names, drops a SMS from them naming a member of a gang the player is
    /// beefing with, marks the spot on the map and spawns the target there
    /// ~2s later. 30% of these tips are setups — 3-4 armed gang hostiles
    /// show up instead of the target and open fire on the player.
    ///
    /// Fires every 480-900s of wallclock time. Cap of 2 concurrent tips so
    /// the player doesn't get buried.
    /// </summary>
    internal static class OtbSnitchTips
    {
        /// <summary>
        /// Checked at the start of every OnTick call; a spawn that is already scheduled still runs
        /// after this is turned off.
        /// </summary>
        public static bool Enabled = true;

        private static readonly Random rng = new Random();
        /// <summary>
        /// Zero means no tip has fired yet, so the first OnTick call gets past the timer straight
        /// away.
        /// </summary>
        private static int _lastTickAtMs = 0;
        private const int TICK_MIN_GAP_MS = 480_000;
        private const int TICK_MAX_GAP_MS = 900_000;
        /// <summary>
        /// Chance out of 100 that a tip is a setup.
        /// </summary>
        private const int TRAP_CHANCE_PCT = 30;

        /// <summary>
        /// Display names for the informant contact; the chosen name also seeds its fingerprint
        /// below.
        /// </summary>
        private static readonly string[] SNITCH_NAMES = new[] {
            "Eyez", "Whisper", "Cell Block", "Pager", "Two-Face",
            "Big Mouth", "Slick Ron", "Tony Cash", "Snitch Bear",
            "Iceberg", "Pulga"
        };

        /// <summary>
        /// Tips still counted against the limit. Entries are added and pruned only in OnTick.
        /// </summary>
        private static readonly List<ActiveTip> active = new List<ActiveTip>();

        // === Tick =================================================================

        public static void OnTick()
        {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // A fresh random extra of up to 420000 ms is drawn on every call, so the wait after a
            // fire ends somewhere between 480 s and just under 900 s.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < TICK_MIN_GAP_MS + rng.Next(420_000)) return; // ~8-15 min
            // The timer resets before any other check, so a call that finds no grudge, no player
            // or no road spot still waits a full gap before trying again.
            _lastTickAtMs = now;

            try
            {
                List<string> beefs = null;
                try { beefs = OtbFactionGrudges.GetActiveBeefedGangs(TRAP_CHANCE_PCT); } catch { }
                if (beefs == null || beefs.Count == 0) return;
                // At most 2 tips are held in active at once. A tip with no living spawned ped left
                // is dropped first.
                active.RemoveAll(t => !t.SpawnedPedHandles.Exists(h =>
                    Function.Call<bool>(Hash.DOES_ENTITY_EXIST, h) && !Function.Call<bool>(Hash.IS_ENTITY_DEAD, h)));
                // A tip whose handle list is still empty has no living ped, so the pruning above
                // removes it too. This covers a tip whose spawn callback has not run yet and one
                // that spawned nothing.
                if (active.Count >= 2) return;

                // Picks one of the gangs with a grudge, uniformly at random.
                string gang = beefs[rng.Next(beefs.Count)];

                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null || !player.Exists()) return;

                Vector3 anchor = player.Position;
                Vector3 spawn = Vector3.Zero;
                // Up to 6 random points on a ring 200 to 600 m from the player, at the player's
                // height, are snapped to the nearest vehicle node. The loop stops at the first
                // non-zero node, and the tip is dropped if all six fail.
                for (int attempt = 0; attempt < 6 && spawn == Vector3.Zero; attempt++)
                {
                    float a = (float)(rng.NextDouble() * Math.PI * 2);
                    float d = 200 + (float)(rng.NextDouble() * 400);
                    Vector3 cand = new Vector3(anchor.X + (float)Math.Cos(a) * d,
                                               anchor.Y + (float)Math.Sin(a) * d,
                                               anchor.Z);
                    try
                    {
                        OutputArgument oa = new OutputArgument();
                        Function.Call(Hash.GET_CLOSEST_VEHICLE_NODE,
                            cand.X, cand.Y, cand.Z, oa, 1, 3.0f, 0);
                        Vector3 sn = oa.GetResult<Vector3>();
                        if (sn != Vector3.Zero) spawn = sn;
                    }
                    catch { }
                }
                if (spawn == Vector3.Zero) return;

                // Next(100) gives 0 to 99, so values 0 to 29 make a trap: 30 in 100.
                bool isTrap = rng.Next(100) < TRAP_CHANCE_PCT;
                string snitchFirst = SNITCH_NAMES[rng.Next(SNITCH_NAMES.Length)];
                // Combining the informant name with the current tick gives the same name a new
                // contact per tip. For example, a modulo result of 1234 formats as
                // SYN-SNITCH-01234.
                string snitchFp = "SYN-SNITCH-" + (Math.Abs((snitchFirst + now.ToString()).GetHashCode()) % 99999).ToString("D5");
                // The number comes from the fingerprint: 200 plus a value from 0 to 699 gives 200
                // to 899, so a remainder of 147 yields 555-0347.
                string snitchPhone = "555-0" + (200 + (Math.Abs(snitchFp.GetHashCode()) % 700)).ToString("D3");
                try { OtbCore.GetOrCreateSynthetic(snitchFp, snitchFirst, "Civilian", snitchPhone); } catch { }

                string firstTargetName = PickTargetName(gang);
                string zone = "";
                try { zone = WorldCompat.GetZoneNameLabel(spawn) ?? ""; } catch { }
                // An empty or missing zone label falls back to a generic place name for the
                // message, tweet and notification.
                if (string.IsNullOrEmpty(zone)) zone = "the block";
                string snitchMsg = "yo. " + firstTargetName + " (" + gang + ") solo at " + zone +
                    ". 5 min from u. no homies on him. window closin. don't say nobody told u.";
                try { OtbPhoneApp.AddMessage(snitchFp, false, snitchMsg); } catch { }

                string tweetStripped = "Anonymous tip: " + firstTargetName + " @ " + zone;
                try { OtbTwitterFeed.FireImportantTweetFeedback(tweetStripped, "dm"); } catch { }
                try { UI.Notify("~b~ANONYMOUS TIP~s~ on The Plug — " + firstTargetName + " @ " + zone); } catch { }

                int blipHandle = 0;
                try
                {
                    // The blip marks the road point, not a ped, so it stays where the tip was set
                    // even if the spawned peds move.
                    Blip b = World.CreateBlip(spawn);
                    if (b != null)
                    {
                        b.Sprite = BlipSprite.Standard;
                        try { b.Color = BlipColor.Blue; } catch { }
                        try { Function.Call(Hash.BEGIN_TEXT_COMMAND_SET_BLIP_NAME, "STRING"); } catch { }
                        try { Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "Tip — " + firstTargetName); } catch { }
                        try { Function.Call(Hash.END_TEXT_COMMAND_SET_BLIP_NAME, b); } catch { }
                        blipHandle = b.Handle;
                    }
                }
                catch { }

                // The tip is added before any ped exists; SpawnTargets fills SpawnedPedHandles on
                // this same object two seconds later.
                ActiveTip tip = new ActiveTip
                {
                    SnitchFingerprint = snitchFp,
                    Gang = gang,
                    TargetName = firstTargetName,
                    SpawnPos = spawn,
                    IsTrap = isTrap,
                    BlipHandle = blipHandle,
                    CreatedAtGameTime = Game.GameTime
                };
                active.Add(tip);

                // The spawn is deferred by 2 s through the main-thread scheduler, and its
                // exceptions are logged rather than passed on.
                OtbMainThread.ScheduleIn(2_000, () =>
                {
                    try { SpawnTargets(tip); }
                    catch (Exception ex) { try { OtbCrashTrail.Log("SnitchTips.spawn.ex", ex.Message); } catch { } }
                });

                try { OtbCrashTrail.Log("SnitchTips.fire", firstTargetName + " (" + gang + ") trap=" + isTrap.ToString()); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Creates the tip's peds one by one around SpawnPos and records each handle in the tip. A
        /// model that fails to load or a ped that fails to spawn is skipped, so fewer peds than
        /// planned can appear.
        /// </summary>
        private static void SpawnTargets(ActiveTip tip)
        {
            try
            {
                string[] models = ModelPoolForGang(tip.Gang);
                if (models == null || models.Length == 0) return;

                int count = tip.IsTrap ? 3 + rng.Next(2) : 1; // 3-4 hostiles on trap, 1 target normally
                for (int i = 0; i < count; i++)
                {
                    // Each ped is scattered up to 3 m on X and Y around the tip point. It moves to
                    // a safe ped coordinate only if one is found within 8 m, so a distant result
                    // cannot pull it away from the marked spot.
                    Vector3 pos = tip.SpawnPos + new Vector3((float)(rng.NextDouble() * 6 - 3),
                                                             (float)(rng.NextDouble() * 6 - 3), 0);
                    try
                    {
                        OutputArgument oa = new OutputArgument();
                        Function.Call(Hash.GET_SAFE_COORD_FOR_PED, pos.X, pos.Y, pos.Z, true, oa, 0);
                        Vector3 sn = oa.GetResult<Vector3>();
                        if (sn != Vector3.Zero && sn.DistanceTo(pos) <= 8f) pos = sn;
                    }
                    catch { }

                    string modelName = models[rng.Next(models.Length)];
                    Model m = new Model(modelName);
                    // Polls up to 30 times at 20 ms, about 600 ms in all, pausing this script
                    // while it waits.
                    m.Request(800);
                    int tries = 0;
                    while (!m.IsLoaded && tries++ < 30) Script.Wait(20);
                    if (!m.IsLoaded) { try { m.MarkAsNoLongerNeeded(); } catch { } continue; }

                    Ped ped = World.CreatePed(m, pos, 0f);
                    try { m.MarkAsNoLongerNeeded(); } catch { }
                    if (ped == null) continue;
                    try { ped.IsPersistent = true; } catch { }
                    try { OtbGangDrip.ApplyTo(ped, tip.Gang); } catch { }
                    try { Function.Call(Hash.GIVE_WEAPON_TO_PED, ped, 0x1B06D571, 200, false, true); } catch { }

                    // A zero hash means no relationship group is known for the gang, so the ped
                    // keeps its default group.
                    uint rel = OtbFactionRel.HashFor(tip.Gang);
                    if (rel != 0u)
                    {
                        try { Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, ped, rel); } catch { }
                    }

                    // Trap peds get a combat attribute, accuracy 45 and a direct attack on the
                    // player. A normal target instead has a combat attribute turned off and
                    // wanders within 8 m of its spawn point.
                    if (tip.IsTrap)
                    {
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 46, true); } catch { }
                        try { Function.Call(Hash.SET_PED_ACCURACY, ped, 45); } catch { }
                        try
                        {
                            Ped player = LSL.player?.Character;
                            if (player != null) Function.Call(Hash.TASK_COMBAT_PED, ped, player, 0, 16);
                        }
                        catch { }
                    }
                    else
                    {
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, ped, 5, false); } catch { }
                        try { ped.Task.WanderAround(pos, 8f); } catch { }
                    }

                    // Only peds that were created are recorded, and while any of them live,
                    // OnTick's pruning keeps the tip.
                    tip.SpawnedPedHandles.Add(ped.Handle);
                }

                if (tip.IsTrap)
                {
                    // The reveal arrives between 8 s and just under 16 s after the spawn, from the
                    // same informant contact as the tip.
                    OtbMainThread.ScheduleIn(8000 + rng.Next(8_000), () =>
                    {
                        try
                        {
                            OtbPhoneApp.AddMessage(tip.SnitchFingerprint, false,
                                "trap. set u up. " + tip.Gang + " regards.");
                            UI.Notify("~r~SETUP — that tip was a trap.~s~");
                        }
                        catch { }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Combines one of 6 prefixes with one of 9 names, 54 outcomes such as "OG Tank"; the gang
        /// argument does not affect the result.
        /// </summary>
        private static string PickTargetName(string gang)
        {
            string[] firsts = new[] { "Lil", "Big", "Young", "BG", "OG", "Yung" };
            string[] lasts = new[] { "Smoke", "Drac", "Hitta", "Murk", "Reek", "Tank",
                                     "Demon", "Glizzy", "Spazz" };
            return firsts[rng.Next(firsts.Length)] + " " + lasts[rng.Next(lasts.Length)];
        }

        /// <summary>
        /// Matching ignores case, and a null gang becomes an empty string. "the lost mc" and "lost"
        /// share a pool, and any unlisted gang falls back to a single model.
        /// </summary>
        private static string[] ModelPoolForGang(string gang)
        {
            switch ((gang ?? "").ToLowerInvariant())
            {
                case "ballas": return new[] { "g_m_y_ballaorig_01", "g_m_y_ballasout_01", "g_m_y_ballaeast_01" };
                case "families": return new[] { "g_m_y_famca_01", "g_m_y_famdnf_01", "g_m_y_famfor_01" };
                case "vagos": return new[] { "g_m_y_mexgoon_01", "g_m_y_mexgoon_02", "g_m_y_mexgoon_03" };
                case "marabunta": return new[] { "g_m_y_salvagoon_01", "g_m_y_salvagoon_02" };
                case "the lost mc":
                case "lost": return new[] { "g_m_y_lost_01", "g_m_y_lost_02" };
                case "triads": return new[] { "g_m_m_chigoon_01", "g_m_m_chigoon_02" };
                default: return new[] { "g_m_y_ballaorig_01" };
            }
        }

        // === Models ==================================

        private sealed class ActiveTip
        {
            /// <summary>
            /// Contact id that both the tip message and the later trap reveal are sent from.
            /// </summary>
            public string SnitchFingerprint;
            public string Gang;
            public string TargetName;
            public Vector3 SpawnPos;
            public bool IsTrap;
            /// <summary>
            /// Handle of the map blip, or 0 when none was created.
            /// </summary>
            public int BlipHandle;
            public int CreatedAtGameTime;
            public List<int> SpawnedPedHandles = new List<int>();
        }
    }
}
