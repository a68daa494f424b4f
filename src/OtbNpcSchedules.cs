/*
 * Keeps a daily routine per NPC, keyed by fingerprint, and spawns that NPC at the anchor of its
 * current time block when the player comes near. AssignAutoSchedule builds a routine from the
 * record's archetype text and stores it in the shared static dictionary. OnTick runs at most once
 * per interval and scans that dictionary. For the first schedule that is due, it calls
 * TrySpawnAtAnchor, which loads the model, creates the ped, links it to its record and anchors it
 * there. The spawn handle and time are written back onto the Schedule, so later passes wait while
 * that ped lives or the cooldown runs. ToXml and FromXml save and restore the whole dictionary.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    // === OTB NPC Routine Schedules ===
    // Each NPC gets a daily routine of time blocks, each tied to an anchor location.
    //
    // Powered by:
    //   - Schedules auto-generated from the NPC's soul archetype.
    //   - Time-of-day checking against the schedule blocks.
    //   - Auto-spawn of scheduled NPCs at their block's anchor when the player is within 50m.
    //   - Anchoring spawned NPCs through OtbPedRealism so they stay in place.
    internal static class OtbNpcSchedules
    {
        /// <summary>
        /// Checked at the top of AssignAutoSchedule and OnTick; when false, neither adds, evaluates
        /// nor spawns anything.
        /// </summary>
        public static bool Enabled = true;
        private const int TICK_INTERVAL_MS = 15000; // re-evaluate every 15s
        /// <summary>
        /// Compared against Game.GameTime in milliseconds. The cooldown starts whether or not the
        /// spawn attempt produced a ped.
        /// </summary>
        private const int SPAWN_COOLDOWN_MS = 180000; // don't respawn for 3 min

        /// <summary>
        /// Keyed by record fingerprint, so each NPC holds at most one schedule. Written by
        /// AssignAutoSchedule and FromXml, and read by OnTick and ToXml.
        /// </summary>
        private static readonly Dictionary<string, Schedule> schedules =
            new Dictionary<string, Schedule>();
        private static int lastTickAtMs = 0;

        internal sealed class ScheduleBlock
        {
            public string ZoneAnchor;       // human-readable: "corner store"
            public Vector3 AnchorPos;       // resolved coordinate
            public int StartHour;           // 24-hour game clock
            public int EndHour;             // exclusive
            public ScheduleBlock() {}
        }

        internal sealed class Schedule
        {
            /// <summary>
            /// Dictionary key, and the value TrySpawnAtAnchor matches against OtbCore records to
            /// link a spawned ped back to its record.
            /// </summary>
            public string Fingerprint;
            public string Name;             // display name for this NPC
            public string ModelName;
            public List<ScheduleBlock> Blocks = new List<ScheduleBlock>();
            /// <summary>
            /// Game time in milliseconds of the last spawn attempt; 0 until the first one.
            /// </summary>
            public int LastSpawnedAtGameTime = 0;
            /// <summary>
            /// Handle of the last ped spawned for this schedule; 0 means none has been spawned yet.
            /// </summary>
            public int LastSpawnedHandle = 0;
        }

        // === Public: assign a schedule to an NPC ===
        // If a schedule doesn't exist for this fingerprint, auto-generate one from the
        // archetype and the ped's current position.
        public static void AssignAutoSchedule(Ped ped)
        {
            if (!Enabled) return;
            try
            {
                // The fingerprint decides identity. A second call for the same NPC returns early,
                // so the anchors stay based on where the ped was when first assigned.
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(ped);
                if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return;
                if (schedules.ContainsKey(rec.Fingerprint)) return;

                string modelName = "";
                // Stores the PedHash enum name. A hash outside the enum becomes its numeric text,
                // which Enum.TryParse in TrySpawnAtAnchor still accepts. A failure leaves the name
                // empty, and OnTick then never spawns that schedule.
                try { modelName = ((PedHash)((uint)ped.Model.Hash)).ToString(); } catch {}

                Schedule sched = new Schedule
                {
                    Fingerprint = rec.Fingerprint,
                    Name = rec.AssignedName ?? "Someone",
                    ModelName = modelName
                };

                BuildBlocksFromArchetype(sched, rec.SoulArchetype, ped.Position);
                // Only reached with zero blocks if the builder threw. The schedule is then not
                // stored, so a later call for the same ped tries again.
                if (sched.Blocks.Count == 0) return;

                schedules[rec.Fingerprint] = sched;
                try { OtbCrashTrail.Log("Schedules.auto", rec.Fingerprint + " arch=" + rec.SoulArchetype + " blocks=" + sched.Blocks.Count); } catch {}
            }
            catch {}
        }

        // === Tick: every 15s, check whether any schedule should be active ===
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int nowMs = Environment.TickCount;
                // Subtracting before comparing keeps the interval check correct when
                // Environment.TickCount wraps to negative after about 24.9 days of uptime.
                // lastTickAtMs starts at 0, meaning no pass has run yet, so the first pass always runs.
                if (lastTickAtMs != 0 && nowMs - lastTickAtMs < TICK_INTERVAL_MS) return;
                lastTickAtMs = nowMs;

                Ped player = null;
                // Without a player ped there is no distance to test. The interval timer has
                // already been reset, so the next try comes a full interval later.
                try { player = LSL.player?.Character; } catch {}
                if (player == null) return;

                Vector3 playerPos = player.Position;
                // Game-hour: GTA V runtime hour
                int gameHour = 12;
                // Falls back to noon if the native call throws.
                try { gameHour = Function.Call<int>(Hash.GET_CLOCK_HOURS); } catch {}
                int nowGameTime = Game.GameTime;

                foreach (KeyValuePair<string, Schedule> kv in schedules)
                {
                    Schedule sched = kv.Value;
                    if (sched == null) continue;
                    if (string.IsNullOrEmpty(sched.ModelName)) continue;
                    // Subtracting before comparing keeps this correct as game time grows. For
                    // example, a spawn at 100000 ms blocks this schedule until game time reaches
                    // 280000.
                    if (nowGameTime - sched.LastSpawnedAtGameTime < SPAWN_COOLDOWN_MS) continue;

                    // Find the block matching the current hour
                    ScheduleBlock activeBlock = null;
                    // Blocks are tried in list order and the first that contains the hour wins, so
                    // an earlier block takes priority where ranges overlap.
                    foreach (ScheduleBlock b in sched.Blocks)
                    {
                        if (b == null) continue;
                        if (HourInBlock(gameHour, b.StartHour, b.EndHour))
                        {
                            activeBlock = b;
                            break;
                        }
                    }
                    if (activeBlock == null) continue;

                    // Skip if the anchor is farther than 50m from the player
                    float d = activeBlock.AnchorPos.DistanceTo(playerPos);
                    // The distance is measured to the anchor, not to any existing ped, so a
                    // schedule only spawns while the player stands within 50 m of where the NPC is
                    // due.
                    if (d > 50f) continue;

                    // Last spawned ped still alive? Skip — let it do its job
                    if (sched.LastSpawnedHandle != 0)
                    {
                        Ped existing = FindByHandle(sched.LastSpawnedHandle);
                        // A handle whose ped no longer exists returns null here and counts the
                        // same as a dead ped, so a respawn goes ahead.
                        if (existing != null && !existing.IsDead) continue;
                    }

                    TrySpawnAtAnchor(sched, activeBlock);
                    sched.LastSpawnedAtGameTime = nowGameTime;
                    // Spawning is limited to one per pass because TrySpawnAtAnchor can wait on
                    // model loading. The remaining schedules get their turn on later passes.
                    return; // one per tick
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Schedules.tick.ex", ex.Message); } catch {}
            }
        }

        /// <summary>
        /// Start is inclusive and end exclusive. Example: with 18 to 4, hour 2 passes through the
        /// wrap branch (2 &lt; 4) and hour 10 fails both tests. With 0 to 24, every hour 0 to 23
        /// matches. An equal start and end matches no hour at all.
        /// </summary>
        private static bool HourInBlock(int hour, int start, int end)
        {
            if (start == end) return false;
            if (start < end) return hour >= start && hour < end;
            // Wrap-around (e.g. 22 → 4)
            return hour >= start || hour < end;
        }

        // === Spawn a scheduled NPC at their anchor ===
        private static void TrySpawnAtAnchor(Schedule sched, ScheduleBlock block)
        {
            try
            {
                PedHash ph;
                // Tries the enum name first and otherwise builds the model from the raw string.
                Model m = Enum.TryParse(sched.ModelName, out ph) ? new Model(ph) : new Model(sched.ModelName);
                // After Request, the loop polls up to 30 times at 20 ms, about 600 ms more, before
                // giving up without spawning.
                m.Request(800);
                int guard = 0;
                while (!m.IsLoaded && guard < 30)
                {
                    Script.Wait(20);
                    guard++;
                }
                if (!m.IsLoaded) return;

                Ped sp = World.CreatePed(m, block.AnchorPos, 0f);
                // Releases the model request once the ped exists, or once creation has failed.
                try { m.MarkAsNoLongerNeeded(); } catch {}
                if (sp == null) return;

                // A non-persistent ped lets the game clean it up. FindByHandle then stops finding
                // it, and the next pass may spawn a fresh one.
                try { sp.IsPersistent = false; } catch {}
                sched.LastSpawnedHandle = sp.Handle;

                // Find the matching record by fingerprint
                try
                {
                    // This is a linear scan of all records and stops at the first one whose
                    // fingerprint matches. With no match, the ped is still anchored but left
                    // unlinked.
                    foreach (OtbCore.NpcRecord r in OtbCore.AllNpcRecords())
                    {
                        if (r != null && r.Fingerprint == sched.Fingerprint)
                        {
                            try { OtbCore.LinkSpawnedPedToRecord(sp, r); } catch {}
                            break;
                        }
                    }
                }
                catch {}
                // Keeps the spawned ped at the anchor, so it stays within the area the 50 m check
                // used.
                try { OtbPedRealism.AnchorAsLoiterer(sp, block.AnchorPos); } catch {}

                try { OtbCrashTrail.Log("Schedules.spawned", sched.Name + " @ " + block.ZoneAnchor); } catch {}
            }
            catch {}
        }

        /// <summary>
        /// Scans every ped in the world and returns the one with this handle that still exists, or
        /// null if none does.
        /// </summary>
        private static Ped FindByHandle(int handle)
        {
            try
            {
                Ped[] peds = World.GetAllPeds();
                if (peds == null) return null;
                foreach (Ped p in peds)
                {
                    if (p == null) continue;
                    try { if (p.Exists() && p.Handle == handle) return p; } catch {}
                }
            }
            catch {}
            return null;
        }

        // === Auto-generation from archetype ===
        private static void BuildBlocksFromArchetype(Schedule sched, string archetype, Vector3 firstSeenPos)
        {
            try
            {
                // Matching is a case-insensitive substring test, tried in the order below, and the
                // first branch hit wins. An archetype text holding both "gang" and "cop" therefore
                // gets the gang template.
                string ar = (archetype ?? "").ToLowerInvariant();

                // Generic templates per archetype.
                if (ar.Contains("gang"))
                {
                    // A start hour above the end hour wraps past midnight. Here the block covers
                    // 18:00 to 03:59 through the wrap branch of HourInBlock.
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "the block",        AnchorPos = firstSeenPos, StartHour = 18, EndHour = 4 });
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "corner store",     AnchorPos = OffsetMeters(firstSeenPos, 25f), StartHour = 12, EndHour = 14 });
                }
                else if (ar.Contains("hustler"))
                {
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "the trap",         AnchorPos = firstSeenPos, StartHour = 14, EndHour = 23 });
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "morning bag run",  AnchorPos = OffsetMeters(firstSeenPos, 30f), StartHour = 9, EndHour = 12 });
                }
                else if (ar.Contains("cop"))
                {
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "beat",             AnchorPos = firstSeenPos, StartHour = 8, EndHour = 18 });
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "precinct",         AnchorPos = new Vector3(442f, -983f, 30f), StartHour = 18, EndHour = 22 });
                }
                else if (ar.Contains("bougie"))
                {
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "morning workout",  AnchorPos = firstSeenPos, StartHour = 7, EndHour = 11 });
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "café",             AnchorPos = new Vector3(-639f, -239f, 38f), StartHour = 12, EndHour = 15 });
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "shopping",         AnchorPos = new Vector3(-1300f, -440f, 36f), StartHour = 16, EndHour = 20 });
                }
                else if (ar.Contains("white") || ar.Contains("collar"))
                {
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "office tower",     AnchorPos = new Vector3(-79f, -825f, 326f), StartHour = 9, EndHour = 19 });
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "evening drinks",   AnchorPos = firstSeenPos, StartHour = 19, EndHour = 22 });
                }
                else if (ar.Contains("service"))
                {
                    // Gives a single block from 10 to 22. Outside those hours no block matches, so
                    // OnTick never spawns this NPC.
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "shift",            AnchorPos = firstSeenPos, StartHour = 10, EndHour = 22 });
                }
                else if (ar.Contains("junkie"))
                {
                    // Junkies stay in skid row all day
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "skid row",         AnchorPos = new Vector3(126f, -1041f, 29f), StartHour = 0, EndHour = 24 });
                }
                else if (ar.Contains("sexworker"))
                {
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "boulevard stroll", AnchorPos = firstSeenPos, StartHour = 21, EndHour = 5 });
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "vanilla unicorn",  AnchorPos = new Vector3(127f, -1306f, 29f), StartHour = 22, EndHour = 4 });
                }
                else if (ar.Contains("elder"))
                {
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "porch",            AnchorPos = firstSeenPos, StartHour = 10, EndHour = 19 });
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "store run",        AnchorPos = OffsetMeters(firstSeenPos, 40f), StartHour = 9, EndHour = 11 });
                }
                else
                {
                    // Default: anchored near where they were first seen, all day
                    sched.Blocks.Add(new ScheduleBlock { ZoneAnchor = "around",           AnchorPos = firstSeenPos, StartHour = 9, EndHour = 21 });
                }
            }
            catch {}
        }

        /// <summary>
        /// Moves the point by the given distance in a direction picked on the ground plane, keeping
        /// height. The generator is seeded from the position's hash, so equal positions give the
        /// same direction. For example, an angle of 0 with 25 m gives (X+25, Y, Z).
        /// </summary>
        private static Vector3 OffsetMeters(Vector3 src, float meters)
        {
            try
            {
                Random rng = new Random(src.GetHashCode());
                double ang = rng.NextDouble() * Math.PI * 2.0;
                float dx = (float)(Math.Cos(ang) * meters);
                float dy = (float)(Math.Sin(ang) * meters);
                return new Vector3(src.X + dx, src.Y + dy, src.Z);
            }
            catch { return src; }
        }

        // === Persistence ===
        public static XElement ToXml()
        {
            // An exception partway through returns the schedules written so far. Spawn handle and
            // time are not saved, so a reload starts with no cooldown.
            XElement root = new XElement("NpcSchedules");
            try
            {
                foreach (Schedule sched in schedules.Values)
                {
                    if (sched == null) continue;
                    XElement sEl = new XElement("S",
                        new XAttribute("fp",   sched.Fingerprint ?? ""),
                        new XAttribute("n",    sched.Name ?? ""),
                        new XAttribute("mdl",  sched.ModelName ?? ""));
                    foreach (ScheduleBlock b in sched.Blocks)
                    {
                        sEl.Add(new XElement("B",
                            new XAttribute("z",  b.ZoneAnchor ?? ""),
                            new XAttribute("x",  b.AnchorPos.X),
                            new XAttribute("y",  b.AnchorPos.Y),
                            new XAttribute("zc", b.AnchorPos.Z),
                            new XAttribute("sh", b.StartHour),
                            new XAttribute("eh", b.EndHour)));
                    }
                    root.Add(sEl);
                }
            }
            catch {}
            return root;
        }

        public static void FromXml(XElement x)
        {
            // Loading replaces every schedule; a null element leaves the set empty.
            schedules.Clear();
            if (x == null) return;
            try
            {
                foreach (XElement sEl in x.Elements("S"))
                {
                    Schedule sched = new Schedule
                    {
                        Fingerprint = (string)sEl.Attribute("fp") ?? "",
                        Name        = (string)sEl.Attribute("n") ?? "",
                        ModelName   = (string)sEl.Attribute("mdl") ?? ""
                    };
                    // Missing attributes fall back to defaults. Coordinates default to 0, the
                    // start hour to 0 and the end hour to 24, so a block without hours covers the
                    // whole day.
                    foreach (XElement bEl in sEl.Elements("B"))
                    {
                        sched.Blocks.Add(new ScheduleBlock
                        {
                            ZoneAnchor = (string)bEl.Attribute("z") ?? "",
                            AnchorPos  = new Vector3(
                                (float?)bEl.Attribute("x") ?? 0f,
                                (float?)bEl.Attribute("y") ?? 0f,
                                (float?)bEl.Attribute("zc") ?? 0f),
                            StartHour  = (int?)bEl.Attribute("sh") ?? 0,
                            EndHour    = (int?)bEl.Attribute("eh") ?? 24
                        });
                    }
                    // Entries without a fingerprint are dropped, and a repeated fingerprint keeps
                    // the later entry. An exception stops loading and leaves the schedules read up
                    // to that point.
                    if (!string.IsNullOrEmpty(sched.Fingerprint)) schedules[sched.Fingerprint] = sched;
                }
            }
            catch {}
        }
    }
}
