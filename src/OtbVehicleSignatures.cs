/*
 * Remembers which vehicles the player was seen in, keyed both by faction name and by an NPC
 * fingerprint, and later checks the player's current or just-exited vehicle against that memory.
 * The two Record methods snapshot a vehicle into capped lists where the oldest entry sits at index
 * 0. BuildContextSection, IsCurrentVehicleRecognized and NotifyIfRecognized each snapshot the live
 * vehicle the same way, compare it with Matches, and keep only sightings from the last 12 hours of
 * game time. The two dictionaries and the two notify-throttle fields are static state shared by
 * every call. ToXml and FromXml save and restore both dictionaries, and FromXml replaces whatever
 * is already in memory.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using NativeUI;

namespace RaldaLia
{
    // Vehicle-signature knowledge: factions and individual NPCs that have
    // seen the player's vehicle recognize it on later encounters.
    //
    // Signatures are stored per faction and per NPC fingerprint, matched
    // against the player's current ride, and surfaced both as a prompt
    // section and as an on-screen notification.
    //
    // Master switch: OtbVehicleSignatures.Enabled = false disables
    // everything. Capped per faction/NPC to stay prompt-cheap.
    internal static class OtbVehicleSignatures
    {
        /// <summary>
        /// Read by both Record methods, BuildContextSection and IsCurrentVehicleRecognized;
        /// NotifyIfRecognized and the XML save/load methods do not read it.
        /// </summary>
        public static bool Enabled = true;

        // One stored vehicle signature.
        internal sealed class VehSig
        {
            /// <summary>
            /// Snapshots are never built with a zero hash, so stored entries carry a real model
            /// unless they were loaded from XML with no "mh" attribute.
            /// </summary>
            public int ModelHash;
            /// <summary>
            /// The only field Matches compares besides the model. ColorWord turns it into a word
            /// for the prompt. It is 0 when the colour query failed.
            /// </summary>
            public int PrimaryColor;
            /// <summary>
            /// Saved and loaded, but neither Matches nor DescribeVehicle reads it.
            /// </summary>
            public int SecondaryColor;
            /// <summary>
            /// Shown in the prompt when non-empty, but never used for matching.
            /// </summary>
            public string Plate;
            /// <summary>
            /// Caller-supplied text about the sighting. The prompt prints "(specific event)" in its
            /// place when it is empty.
            /// </summary>
            public string Context;
            /// <summary>
            /// Game.GameTime in milliseconds at capture. It is used for the 12-hour cutoff and the
            /// newest-first sort. Values loaded from XML that lie ahead of the current clock become
            /// int.MinValue.
            /// </summary>
            public int RecordedAtGameTime;
        }

        // faction name (case-insensitive) → recent vehicle sigs (FIFO list).
        private static readonly Dictionary<string, List<VehSig>> factionSigs =
            new Dictionary<string, List<VehSig>>(StringComparer.OrdinalIgnoreCase);

        // habitual fingerprint → recent vehicle sigs.
        private static readonly Dictionary<string, List<VehSig>> pedSigs =
            new Dictionary<string, List<VehSig>>(StringComparer.Ordinal);

        /// <summary>
        /// Enforced on each record: adding a 13th entry removes the one at index 0, which is the
        /// oldest.
        /// </summary>
        private const int MAX_SIGS_PER_FACTION = 12;
        /// <summary>
        /// Per-NPC lists use the same trim from the front at 6 entries.
        /// </summary>
        private const int MAX_SIGS_PER_PED = 6;
        private const int MAX_SIG_AGE_DAYS = 30;

        // Anti-spam for the "made the car" notification: don't pop on every
        // committed position update while the player walks past a faction
        // holding a known car. Once is enough; re-arm after a cooldown or
        // when the surrounding faction changes.
        private const int NOTIFY_THROTTLE_MS = 20000;
        /// <summary>
        /// Compared with ordinal ==, so a change in casing counts as a new faction here, even
        /// though the faction dictionary ignores case.
        /// </summary>
        private static string _lastNotifiedFaction = "";
        /// <summary>
        /// Environment.TickCount in real milliseconds, not game time. Example: with a notify at
        /// 100000, a same-faction call at 115000 gives a difference of 15000, which is under 20000,
        /// so it is skipped; a call at 121000 proceeds.
        /// </summary>
        private static int _lastNotifyAtMs = 0;

        // Capture when the player interacts with a civilian.
        // Notes the player's current vehicle if any.
        public static void RecordFactionSig(string factionName, Vehicle veh, string context)
        {
            if (!Enabled) return;
            if (string.IsNullOrEmpty(factionName)) return;
            // The snapshot comes before any bucket is created, so a null, vanished or zero-model
            // vehicle leaves no empty list behind.
            VehSig s = SnapshotVehicle(veh, context);
            if (s == null) return;
            try
            {
                List<VehSig> bucket;
                // The lookup ignores case, so faction names that differ only in casing share one
                // bucket.
                if (!factionSigs.TryGetValue(factionName, out bucket))
                {
                    bucket = new List<VehSig>();
                    factionSigs[factionName] = bucket;
                }
                // Appending at the end keeps index 0 as the oldest entry, which the trim loop
                // relies on.
                bucket.Add(s);
                while (bucket.Count > MAX_SIGS_PER_FACTION) bucket.RemoveAt(0);
            }
            catch { }
        }

        public static void RecordPedSig(OtbCore.NpcRecord rec, Vehicle veh, string context)
        {
            if (!Enabled) return;
            // The fingerprint is the dictionary key, so an NPC without one gets no per-NPC memory.
            if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return;
            VehSig s = SnapshotVehicle(veh, context);
            if (s == null) return;
            try
            {
                List<VehSig> bucket;
                // Fingerprint keys are compared ordinally, so casing must match exactly.
                if (!pedSigs.TryGetValue(rec.Fingerprint, out bucket))
                {
                    bucket = new List<VehSig>();
                    pedSigs[rec.Fingerprint] = bucket;
                }
                bucket.Add(s);
                while (bucket.Count > MAX_SIGS_PER_PED) bucket.RemoveAt(0);
            }
            catch { }
        }

        // Detect player's current vehicle
        public static Vehicle GetCurrentPlayerVehicle()
        {
            try
            {
                Ped p = LSL.player?.Character;
                if (p == null || !p.Exists()) return null;
                bool inVeh = false;
                // If the query fails, the player is treated as on foot and the code falls through
                // to LastVehicle.
                try { inVeh = p.IsInVehicle(); } catch { }
                if (inVeh)
                {
                    try
                    {
                        Vehicle cur = p.CurrentVehicle;
                        if (cur != null && cur.Exists()) return cur;
                    }
                    catch { }
                }
                // Fallback: the last vehicle this player was in. People often walk
                // up to a faction right after stepping out, so treat a recently
                // exited car as "the ride they pulled up in".
                try
                {
                    // No distance check is made here, so a last vehicle anywhere in the world
                    // still counts. NotifyIfRecognized applies its own 8 m limit instead of
                    // calling this.
                    Vehicle last = p.LastVehicle;
                    if (last != null && last.Exists()) return last;
                }
                catch { }
            }
            catch { }
            // Also reached when any of the queries above throws.
            return null;
        }

        // Snapshot a vehicle's identity (model + colors + plate)
        private static VehSig SnapshotVehicle(Vehicle veh, string context)
        {
            if (veh == null) return null;
            try
            {
                if (!veh.Exists()) return null;
                int modelHash = 0;
                try { modelHash = veh.Model.Hash; } catch { }
                // A zero hash means the model could not be read, and such a vehicle cannot be
                // matched.
                if (modelHash == 0) return null;

                // GET_VEHICLE_COLOURS — populate primary + secondary color indices.
                int primary = 0, secondary = 0;
                try
                {
                    // The two output arguments receive the primary and secondary colour indices
                    // from the native call.
                    OutputArgument oc = new OutputArgument { };
                    OutputArgument os = new OutputArgument { };
                    GTA.Native.Function.Call(GTA.Native.Hash.GET_VEHICLE_COLOURS, veh, oc, os);
                    // If the call throws, both stay 0, so a failed read looks the same as colour
                    // index 0.
                    primary = oc.GetResult<int>();
                    secondary = os.GetResult<int>();
                }
                catch { }

                string plate = "";
                // A null plate becomes empty, so DescribeVehicle leaves out the plate part.
                try { plate = veh.Mods.LicensePlate ?? ""; } catch { }

                return new VehSig
                {
                    ModelHash = modelHash,
                    PrimaryColor = primary,
                    SecondaryColor = secondary,
                    Plate = plate,
                    Context = context ?? "",
                    RecordedAtGameTime = Game.GameTime,
                };
            }
            catch { return null; }
        }

        // Build the prompt section + this-encounter recognition
        public static string BuildContextSection(Ped target, OtbCore.NpcRecord rec)
        {
            // Every no-match or failure path returns an empty string rather than null.
            if (!Enabled || target == null || rec == null) return "";
            try
            {
                Vehicle p = GetCurrentPlayerVehicle();
                if (p == null) return "";

                // The context is left blank for the live snapshot because only its model and
                // colour are compared.
                VehSig now = SnapshotVehicle(p, "");
                if (now == null) return "";

                List<VehSig> combined = new List<VehSig>();
                // Habitual ped memory (per-NPC sigs).
                try
                {
                    List<VehSig> list;
                    // A null fingerprint makes TryGetValue throw. The catch skips only per-NPC
                    // memory, and faction memory is still checked.
                    if (pedSigs.TryGetValue(rec.Fingerprint, out list) && list != null)
                    {
                        foreach (VehSig s in list)
                            if (Matches(s, now)) combined.Add(s);
                    }
                }
                catch { }
                // Faction memory (sigs recorded for the target's gang).
                try
                {
                    // The faction key is the gang profile's name. It must equal the name given to
                    // RecordFactionSig, ignoring case.
                    PremiumNightlife.GangProfile gp = PremiumNightlife.GetGangProfile(target);
                    if (gp != null)
                    {
                        List<VehSig> list;
                        if (factionSigs.TryGetValue(gp.Name, out list) && list != null)
                        {
                            foreach (VehSig s in list)
                                if (Matches(s, now)) combined.Add(s);
                        }
                    }
                }
                catch { }

                // Recency cutoff — 12 hours of game time max: older sightings
                // are stale and stay out of the prompt block.
                int gt = Game.GameTime;
                // Example: GameTime 50,000,000 gives a cutoff of 6,800,000, so a sighting at
                // 6,000,000 is dropped. Early in a session the cutoff is negative, which drops
                // only loaded entries set to int.MinValue.
                int cutoff = gt - 43200000;
                // Filtering runs after both sources are merged, so stale entries from either list
                // are removed together.
                combined.RemoveAll(delegate(VehSig s) { return s.RecordedAtGameTime < cutoff; });

                if (combined.Count == 0) return "";

                // Most recent first, capped at 3 in the prompt
                combined.Sort(delegate(VehSig a, VehSig b) { return b.RecordedAtGameTime.CompareTo(a.RecordedAtGameTime); });
                // Keeps the three newest entries and drops the rest.
                if (combined.Count > 3) combined.RemoveRange(3, combined.Count - 3);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== WHEELS RECOGNIZED — YOU KNOW THIS RIDE ===");
                sb.AppendLine("The car the player just pulled up in is a vehicle you (or your set) have history with. Reference the wheels in your FIRST line — call out the make/color, mention what you remember. Sample openers: 'yo, that's the same [color] [car] from last week — what the fuck you doing back here?' / 'I know that ride — you the dude who...' Don't pretend you don't see them.");
                sb.AppendLine();
                // Describes the live snapshot, so the colour word reflects the current paint,
                // which may differ from a stored entry by up to 2 index slots.
                string nowDesc = DescribeVehicle(now);
                sb.AppendLine("- Vehicle currently parked in front of you: " + nowDesc);
                sb.AppendLine("- What you remember about this ride:");
                foreach (VehSig s in combined)
                {
                    // Example: a difference of 5,400,000 ms prints as "1 hour ago".
                    string rel = FormatRelative(gt - s.RecordedAtGameTime);
                    string ctxStr = string.IsNullOrEmpty(s.Context) ? "(specific event)" : s.Context;
                    sb.AppendLine("    * " + rel + ": " + ctxStr);
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        // Proactive recognition check.
        // Returns true if the player's current vehicle matches a recent vehicle
        // sig tied to any faction (within the same 12-hour window as the
        // prompt section); factionName receives the matching faction.
        public static bool IsCurrentVehicleRecognized(out string factionName)
        {
            // Assigned first so the out parameter is defined on every return path, including
            // exceptions.
            factionName = "";
            try
            {
                if (!Enabled) return false;
                Vehicle now = GetCurrentPlayerVehicle();
                if (now == null) return false;
                VehSig nowSig = SnapshotVehicle(now, "");
                if (nowSig == null) return false;
                int gt = Game.GameTime;
                int cutoff = gt - 43200000;
                // Only faction memory is searched. The method returns on the first match, so when
                // several factions match, the name returned depends on dictionary enumeration
                // order.
                foreach (KeyValuePair<string, List<VehSig>> kv in factionSigs)
                {
                    if (kv.Value == null) continue;
                    foreach (VehSig s in kv.Value)
                    {
                        if (s.RecordedAtGameTime < cutoff) continue;
                        if (Matches(s, nowSig))
                        {
                            factionName = kv.Key;
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        // Notify-on-clock: the surrounding faction recognizes the car the player
        // is driving, or the one they just stepped out of and are standing next
        // to. Throttled so a park-and-walk doesn't spam the same line.
        public static void NotifyIfRecognized(string surroundingFaction)
        {
            try
            {
                // The throttle check comes before any game query, so a throttled call does no
                // further work.
                if (string.IsNullOrEmpty(surroundingFaction)) return;
                int nowMs = Environment.TickCount;
                // Only a repeat for the same faction inside the window is skipped. A different
                // faction passes at once.
                if (_lastNotifiedFaction == surroundingFaction
                    && nowMs - _lastNotifyAtMs < NOTIFY_THROTTLE_MS) return;

                Ped p = LSL.player?.Character;
                if (p == null || !p.Exists()) return;
                // Only a vehicle the player is actually driving, or a
                // just-exited LastVehicle they're within a few meters of —
                // not every random vehicle parked 40m away.
                bool inVeh = false;
                try { inVeh = p.IsInVehicle(); } catch { }
                Vehicle veh = null;
                if (inVeh)
                {
                    try { veh = p.CurrentVehicle; } catch { }
                }
                else
                {
                    try
                    {
                        Vehicle last = p.LastVehicle;
                        if (last != null && last.Exists())
                        {
                            // Distance in world units between the player and the vehicle they last
                            // used.
                            float d = p.Position.DistanceTo(last.Position);
                            bool occupied = false;
                            try
                            {
                                Ped drv = last.Driver;
                                // If someone other than the player is driving it, it no longer
                                // counts as the player's ride.
                                occupied = drv != null && drv.Exists() && drv != p;
                            }
                            catch { }
                            // Example: at 6.5 m and unoccupied, the vehicle is used; at 9 m, or
                            // with another driver, it is ignored.
                            if (d <= 8f && !occupied) veh = last;
                        }
                    }
                    catch { }
                }
                // Also reached when the player is in a vehicle but CurrentVehicle could not be
                // read.
                if (veh == null) return;
                VehSig nowSig = SnapshotVehicle(veh, "");
                if (nowSig == null) return;
                List<VehSig> list;
                // Only the surrounding faction's list is consulted; per-NPC memory plays no part
                // here.
                if (!factionSigs.TryGetValue(surroundingFaction, out list) || list == null) return;

                int gt = Game.GameTime;
                int cutoff = gt - 43200000;
                foreach (VehSig s in list)
                {
                    if (s.RecordedAtGameTime < cutoff) continue;
                    if (Matches(s, nowSig))
                    {
                        // The throttle is stamped only when a notification actually fires, so
                        // checks that find no match do not start the cooldown.
                        _lastNotifiedFaction = surroundingFaction;
                        _lastNotifyAtMs = nowMs;
                        try
                        {
                            // ~r~ and ~s~ are GTA text codes that switch to red and back. The
                            // wording depends on whether the player is driving or standing near
                            // the car.
                            string msg = inVeh
                                ? "~r~The " + surroundingFaction + " clocked your ride.~s~ They know this car."
                                : "~r~The " + surroundingFaction + " made the car you rolled up in.~s~ Get off the block.";
                            UI.Notify(msg);
                        }
                        catch { }
                        // Stops after the first match, so each call shows at most one
                        // notification.
                        return;
                    }
                }
            }
            catch { }
        }

        // Match — exact model, primary color within ±2 slots
        private static bool Matches(VehSig stored, VehSig live)
        {
            // Callers pass snapshots that are never null, so this guard only matters for null
            // entries in the lists.
            if (stored == null || live == null) return false;
            if (stored.ModelHash != live.ModelHash) return false;
            // Example: stored 11 and live 13 differ by 2 and match; live 14 differs by 3 and does
            // not. The secondary colour and the plate are ignored, so a different plate on the
            // same model still matches.
            int dPrim = Math.Abs(stored.PrimaryColor - live.PrimaryColor);
            if (dPrim > 2) return false;
            return true;
        }

        // Render a vehicle for the LLM in plain English. Generic name fallback.
        private static string DescribeVehicle(VehSig sig)
        {
            try
            {
                string dn = "";
                string col = ColorWord(sig.PrimaryColor);
                // Produces the colour word, a vehicle noun, and the plate in parentheses only when
                // the plate is non-empty. Any exception yields just "car".
                return col + " " + (string.IsNullOrEmpty(dn) ? "car" : dn) + (string.IsNullOrEmpty(sig.Plate) ? "" : " (plate: " + sig.Plate + ")");
            }
            catch { return "car"; }
        }

        // Primary-color index → word. Coarse-grained.
        private static string ColorWord(int id)
        {
            // Several indices collapse into one word. Any index not listed, including negative
            // ones, returns "colored".
            switch (id)
            {
                case 0: return "black";
                case 1: case 2: return "charcoal";
                case 3: case 4: case 5: case 6: return "gray";
                case 7: return "silver";
                case 8: return "light gray";
                case 11: case 12: case 27: return "red";
                case 13: case 14: return "dark red";
                case 28: case 29: case 47: return "burgundy";
                case 33: case 34: case 35: return "yellow";
                case 36: return "gold";
                case 38: case 39: case 40: return "orange";
                case 49: case 50: case 51: case 52: return "green";
                case 53: return "lime green";
                case 54: case 55: case 64: case 65: return "dark green";
                case 61: case 62: case 63: return "blue";
                case 70: case 71: return "dark blue";
                case 75: case 76: return "purple";
                case 88: case 89: return "pink";
                case 111: case 112: return "white";
                case 132: return "matte black";
                default: return "colored";
            }
        }

        /// <summary>
        /// Integer division truncates. Examples: 150,000 ms gives "2 min ago"; 5,400,000 gives 90
        /// minutes, which is "1 hour ago"; 90,000,000 gives 25 hours, which is "1 day ago".
        /// Negative differences give "just now".
        /// </summary>
        private static string FormatRelative(int diffMs)
        {
            if (diffMs < 60000) return "just now";
            int minutes = diffMs / 60000;
            if (minutes < 60) return minutes.ToString() + " min ago";
            int hours = minutes / 60;
            if (hours < 24) return hours.ToString() + (hours == 1 ? " hour ago" : " hours ago");
            int days = hours / 24;
            return days.ToString() + (days == 1 ? " day ago" : " days ago");
        }

        // Save / load

        public static XElement ToXml()
        {
            // The root is returned even if filling fails partway, so a save then holds whatever
            // was added before the exception.
            XElement root = new XElement("VehicleSigs");
            try
            {
                XElement facRoot = new XElement("Factions");
                foreach (KeyValuePair<string, List<VehSig>> kv in factionSigs)
                {
                    // The element and attribute names F, n, P and fp are the same ones FromXml
                    // reads, so renaming one side requires renaming the other.
                    XElement f = new XElement("F", new XAttribute("n", kv.Key ?? ""));
                    foreach (VehSig s in kv.Value)
                    {
                        f.Add(SigToXml(s));
                    }
                    facRoot.Add(f);
                }
                root.Add(facRoot);

                XElement pedRoot = new XElement("Peds");
                foreach (KeyValuePair<string, List<VehSig>> kv in pedSigs)
                {
                    XElement p = new XElement("P", new XAttribute("fp", kv.Key ?? ""));
                    foreach (VehSig s in kv.Value)
                    {
                        p.Add(SigToXml(s));
                    }
                    pedRoot.Add(p);
                }
                root.Add(pedRoot);
            }
            catch { }
            return root;
        }

        /// <summary>
        /// The attribute names here must match the ones SigFromXml reads.
        /// </summary>
        private static XElement SigToXml(VehSig s)
        {
            return new XElement("S",
                new XAttribute("mh", s.ModelHash),
                new XAttribute("pc", s.PrimaryColor),
                new XAttribute("sc", s.SecondaryColor),
                new XAttribute("pl", s.Plate ?? ""),
                new XAttribute("ctx", s.Context ?? ""),
                new XAttribute("at", s.RecordedAtGameTime));
        }

        public static void FromXml(XElement x)
        {
            // Memory is cleared before the null check, so a null or malformed input leaves the
            // dictionaries empty or only partly filled.
            factionSigs.Clear();
            pedSigs.Clear();
            if (x == null) return;
            try
            {
                XElement facRoot = x.Element("Factions");
                if (facRoot != null)
                {
                    foreach (XElement f in facRoot.Elements("F"))
                    {
                        string nm = (string)f.Attribute("n") ?? "";
                        // Faction entries without a name are skipped entirely.
                        if (string.IsNullOrEmpty(nm)) continue;
                        List<VehSig> sigs = new List<VehSig>();
                        // Loaded lists are not trimmed to the caps here; the next Record call for
                        // that key trims them.
                        foreach (XElement s in f.Elements("S")) sigs.Add(SigFromXml(s));
                        // A faction with no S children is not recreated as an empty list.
                        if (sigs.Count > 0) factionSigs[nm] = sigs;
                    }
                }
                XElement pedRoot = x.Element("Peds");
                if (pedRoot != null)
                {
                    foreach (XElement p in pedRoot.Elements("P"))
                    {
                        string fp = (string)p.Attribute("fp") ?? "";
                        if (string.IsNullOrEmpty(fp)) continue;
                        List<VehSig> sigs = new List<VehSig>();
                        foreach (XElement s in p.Elements("S")) sigs.Add(SigFromXml(s));
                        if (sigs.Count > 0) pedSigs[fp] = sigs;
                    }
                }
            }
            catch { }
        }

        private static VehSig SigFromXml(XElement s)
        {
            // A missing attribute gives 0. A non-numeric value throws, which ends the whole load
            // in FromXml's catch and keeps only the lists already stored.
            int at = (int?)s.Attribute("at") ?? 0;
            // A time later than the current session clock was taken in an earlier session whose
            // clock is unrelated; treat it as stale so the recency cutoff drops it.
            if (at > Game.GameTime) at = int.MinValue;
            // Missing attributes default to 0 or an empty string. A missing "mh" therefore yields
            // a zero model, which never matches any live snapshot.
            return new VehSig
            {
                ModelHash = (int?)s.Attribute("mh") ?? 0,
                PrimaryColor = (int?)s.Attribute("pc") ?? 0,
                SecondaryColor = (int?)s.Attribute("sc") ?? 0,
                Plate = (string)s.Attribute("pl") ?? "",
                Context = (string)s.Attribute("ctx") ?? "",
                RecordedAtGameTime = at,
            };
        }
    }
}
