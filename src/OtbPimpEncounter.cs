/*
 * Decides whether a street-prostitute or club-worker ped is tied to a pimp, queues delayed revenge
 * when such a ped is provoked, and lets the player buy the pimp off. IsOwned gates every public
 * path: it takes the ped's fingerprint from OtbCore, reuses a cached ownership, or rolls one from
 * StableHash so the same fingerprint always gives the same answer. OnProvoked adds entries to
 * _pending, and TryPayOff removes them and records the pimp in _paidOffPimps. OnTick fires due
 * entries and saves ownership and pay-offs at most once a minute. Saved data is read lazily on the
 * first OnTick, and pending revenge lives only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Pimp-controlled hooker encounter. ~40% of street prostitutes and
    /// club workers are owned by a pimp, chosen deterministically from
    /// their fingerprint. If provoked, the pimp retaliates 4-12 game
    /// minutes later with a revenge spawn on the player.
    ///
    /// Player can pay off the pimp for $2K-$5K, which cancels pending
    /// revenge from that pimp for the rest of the session.
    ///
    /// Persistence: OtbPimpEncounter.txt next to the ini file.
    /// </summary>
    internal static class OtbPimpEncounter
    {
        public sealed class PimpOwnership
        {
            public string HookerFingerprint;
            public string PimpId;
        }

        public sealed class PendingRevenge
        {
            public string PimpId;
            public int FireAtGameTime;
            public string ProvocationReason;
        }

        public static bool Enabled = true;
        /// <summary>
        /// Keyed by fingerprint, case-insensitive. Only owned results are stored, so unowned
        /// fingerprints are rehashed on every call.
        /// </summary>
        private static readonly Dictionary<string, PimpOwnership> _owned =
            new Dictionary<string, PimpOwnership>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Not written by Persist, so queued revenge does not survive a reload.
        /// </summary>
        private static readonly List<PendingRevenge> _pending = new List<PendingRevenge>();
        /// <summary>
        /// Membership blocks new revenge in OnProvoked and enables the discount in
        /// PaidOffDiscountPct.
        /// </summary>
        private static readonly HashSet<string> _paidOffPimps =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Zero means no save has happened yet; otherwise it holds an Environment.TickCount
        /// reading.
        /// </summary>
        private static int _lastPersistAtMs = 0;
        private static bool _loaded = false;
        /// <summary>
        /// The bounds are 4 and 12 minutes in milliseconds and are compared against Game.GameTime.
        /// </summary>
        private const int REVENGE_MIN_MS = 240_000;
        private const int REVENGE_MAX_MS = 720_000;

        public static bool IsOwned(Ped p, out string pimpId)
        {
            pimpId = "";
            try
            {
                if (p == null) return false;
                string arch = OtbMaterialistic.GetArchetypeLabel(p);
                // Other archetypes return false without touching the cache.
                if (arch != "street prostitute" && arch != "club worker") return false;
                // Fingerprint — deterministic 40% of throughput.
                string fp = "";
                try { var rec = OtbCore.GetOrCreateRecord(p);
                      if (rec != null) fp = rec.Fingerprint ?? ""; } catch { }
                // A ped with no fingerprint can never be owned, because there is no stable key to
                // hash.
                if (string.IsNullOrEmpty(fp)) return false;
                PimpOwnership existing;
                if (_owned.TryGetValue(fp, out existing)) { pimpId = existing.PimpId; return true; }
                int h = StableHash(fp);
                // If h is int.MinValue, Math.Abs throws and the outer catch reports the ped as
                // unowned.
                int roll = Math.Abs(h) % 100;
                if (roll < 40)
                {
                    // The bits above the lowest eight, taken mod 200, give ids pimp_0000 to
                    // pimp_0199, so many hookers share a pimp. For example, h>>8 = 1234 gives 1234
                    // % 200 = 34 and the id "pimp_0034".
                    string id = "pimp_" + (Math.Abs(h >> 8) % 200).ToString("D4");
                    _owned[fp] = new PimpOwnership { HookerFingerprint = fp, PimpId = id };
                    pimpId = id;
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        public static bool IsPimpPaidOff(string pimpId)
        {
            return !string.IsNullOrEmpty(pimpId) && _paidOffPimps.Contains(pimpId);
        }

        /// <summary>
        /// Trigger pending pimp revenge when the player provokes a hooker
        /// attached to a pimp.
        /// </summary>
        public static void OnProvoked(Ped hooker, string reason)
        {
            if (!Enabled || hooker == null) return;
            try
            {
                string pimpId;
                if (!IsOwned(hooker, out pimpId)) return;
                if (IsPimpPaidOff(pimpId)) return; // already exclusive
                int now = SafeGameTime();
                // Next(480000) yields 0 to 479999, so the delay runs from 240000 to 719999 ms.
                int delay = REVENGE_MIN_MS + new Random().Next(REVENGE_MAX_MS - REVENGE_MIN_MS);
                _pending.Add(new PendingRevenge
                {
                    PimpId = pimpId,
                    FireAtGameTime = now + delay,
                    ProvocationReason = reason ?? "",
                });
                try { UI.Notify("~r~Word's getting back to her people.~s~ Someone's gonna come."); } catch { }
                try { OtbCrashTrail.Log("Pimp.provoked", pimpId + " reason=" + reason); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Player pays off the pimp. Cash transfer; pay-off cancels
        /// pending revenge for that pimp.
        /// </summary>
        public static bool TryPayOff(Ped hooker, int offered)
        {
            if (!Enabled || hooker == null) return false;
            try
            {
                string pimpId;
                if (!IsOwned(hooker, out pimpId))
                {
                    try { UI.Notify("~y~She ain't owned by no pimp.~s~"); } catch { }
                    return false;
                }
                if (IsPimpPaidOff(pimpId))
                {
                    try { UI.Notify("~y~Already paid him off.~s~ You good."); } catch { }
                    return true;
                }
                // The demand depends only on the pimp id, so it stays the same across hookers and
                // sessions. Example: a hash remainder of 1750 gives 3750, which the next line
                // floors to 3700. The final range is 2000 to 4900.
                int demand = 2000 + Math.Abs(StableHash(pimpId)) % 3000;
                demand = (demand / 100) * 100;
                // Offers above the demand are accepted, and the whole offered amount is charged.
                if (offered < demand)
                {
                    try { UI.Notify("~r~Pimp wants $" + demand + ".~s~ You offered $" + offered); } catch { }
                    return false;
                }
                int money = 0;
                // If reading money fails, money stays 0 and any positive offer is refused.
                try { money = Game.Player.Money; } catch { }
                if (money < offered)
                {
                    try { UI.Notify("~r~Can't cover that.~s~"); } catch { }
                    return false;
                }
                try { Game.Player.Money = money - offered; } catch { }
                // The pimp is marked paid even if setting Money above threw, since that exception
                // is swallowed.
                _paidOffPimps.Add(pimpId);
                // Cancel any pending revenge for this pimp.
                _pending.RemoveAll(p => p.PimpId == pimpId);
                try { UI.Notify("~g~Paid off " + pimpId + ".~s~ -$" + offered + " — exclusive access to his stable."); } catch { }
                try { OtbCrashTrail.Log("Pimp.paid_off", pimpId + " $" + offered); } catch { }
                return true;
            }
            catch (Exception ex)
            { try { OtbCrashTrail.Log("Pimp.payoff.ex", ex.Message); } catch { } return false; }
        }

        /// <summary>Discount percentage for hookers of paid-off pimps (30%).</summary>
        public static int PaidOffDiscountPct(Ped p)
        {
            string pid;
            if (!IsOwned(p, out pid)) return 0;
            if (IsPimpPaidOff(pid)) return 30;
            return 0;
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            EnsureLoaded();
            try
            {
                int now = SafeGameTime();
                // Iterating backwards keeps the indexes valid after RemoveAt.
                for (int i = _pending.Count - 1; i >= 0; i--)
                {
                    var p = _pending[i];
                    if (now < p.FireAtGameTime) continue;
                    // The entry is removed before spawning, so a failing spawn is not retried on
                    // every tick.
                    _pending.RemoveAt(i);
                    SpawnPimpRevenge(p);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Pimp.tick.ex", ex.Message); } catch { } }
            int ms = Environment.TickCount;
            // The save happens on the first tick and then whenever more than 60 s of wall-clock
            // time has passed.
            if (_lastPersistAtMs == 0 || ms - _lastPersistAtMs > 60_000) { _lastPersistAtMs = ms; try { Persist(); } catch { } }
        }

        private static void SpawnPimpRevenge(PendingRevenge p)
        {
            try
            {
                // Notify + trigger OtbStreetJustice's CivilianRevenge spawn.
                try { UI.Notify("~r~Her pimp pulled up.~s~ He's lookin' for you."); } catch { }
                try
                {
                    // The pimp id and provocation reason of the entry are not passed on; every
                    // revenge uses the same fixed spawn type and text.
                    OtbStreetJustice.ForceSpawnNow("CivilianRevenge", "pimp wants you");
                }
                catch { }
                try { OtbCrashTrail.Log("Pimp.revenge_fired", p.PimpId); } catch { }
            }
            catch { }
        }

        private static int StableHash(string s)
        {
            unchecked
            {
                // These are the FNV-1a 32-bit offset basis and prime. The unchecked block lets the
                // cast and the multiply wrap instead of throwing.
                int h = (int)2166136261;
                for (int i = 0; i < s.Length; i++) { h ^= (int)s[i]; h *= 16777619; }
                return h;
            }
        }
        private static string FilePath
        {
            get
            {
                // The file goes next to the resolved ini path. It falls back to the "scripts"
                // directory, and then to a bare file name if Path.Combine fails.
                try { string dir = "scripts"; try { dir = Path.GetDirectoryName(LSL.ResolveIniPath()) ?? dir; } catch { } return Path.Combine(dir, "OtbPimpEncounter.txt"); }
                catch { return "OtbPimpEncounter.txt"; }
            }
        }
        public static void EnsureLoaded()
        {
            if (_loaded) return;
            // The flag is set before reading, so a missing or unreadable file is not retried.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                string[] lines = File.ReadAllLines(FilePath);
                foreach (string line in lines)
                {
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                    string[] f = line.Split('\t');
                    if (f.Length < 2) continue;
                    // Lines are tab-separated: "OWN", fingerprint, pimp id or "PAID", pimp id.
                    // Other tags are ignored, and file entries overwrite any ownership rolled
                    // before loading.
                    if (f[0] == "OWN" && f.Length >= 3) { _owned[f[1]] = new PimpOwnership { HookerFingerprint = f[1], PimpId = f[2] }; continue; }
                    if (f[0] == "PAID" && f.Length >= 2) { _paidOffPimps.Add(f[1]); continue; }
                }
            }
            catch { }
        }
        public static void Persist()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The header starts with "#", so EnsureLoaded skips it on reload.
                sb.AppendLine("# OtbPimpEncounter snapshot " + DateTime.Now.ToString());
                foreach (var kvp in _owned.Values) sb.AppendLine("OWN\t" + kvp.HookerFingerprint + "\t" + kvp.PimpId);
                foreach (var p in _paidOffPimps) sb.AppendLine("PAID\t" + p);
                // The file is rewritten whole each time rather than appended to.
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }
        /// <summary>
        /// It returns 0 on failure, in which case OnProvoked sets the fire time to the bare delay.
        /// </summary>
        private static int SafeGameTime() { try { return Game.GameTime; } catch { return 0; } }
        public static string DiagSummary()
        {
            return "owned=" + _owned.Count + " paidOff=" + _paidOffPimps.Count + " pending=" + _pending.Count;
        }
    }
}
