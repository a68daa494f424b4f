/*
 * Keeps a short list of peds the player should get back at, each pinned with a red crosshair blip
 * that follows them around the map. Peds get on the list in three ways: threat text the player
 * types, explicit aggressor or robber calls, and a periodic scan for nearby peds that damaged the
 * player. Every route goes through MarkTarget, which refreshes an existing entry or appends a new
 * one after evicting the oldest. OnTick, throttled to 500 ms, runs the damage scan and then checks
 * each target, ending it on expiry, loss or death and otherwise pinning it again. All state is
 * static and shared, and Reset releases every tracked ped before clearing it.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.UI;
using GTA.Math;

namespace RaldaLia {
    // Vendetta gameplay loop.
    //
    // - Threats to come back mark a get-back target.
    // - Shooting/stabbing/robbing the player also creates a target.
    // - Red pinned blip follows the guy around.
    internal static class OtbVendettaTracker {
        /// <summary>
        /// When false, OnTick, TryMarkFromPlayerThreat and MarkAggressor return at once (MarkRobber
        /// through MarkAggressor); IsVendettaTarget and Reset still work.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Handle is the live entity handle, and Fingerprint comes from the OtbCore record so a
        /// re-marked ped can match even if its handle changed. CreatedAtMs drives the two-hour
        /// limit and LastSeenAtMs the three-minute missing limit, both in Environment.TickCount
        /// milliseconds.
        /// </summary>
        private sealed class Target {
            public int Handle;
            public string Fingerprint = "";
            public string Label = "Opp";
            public string Gang = "";
            public string Reason = "";
            public int CreatedAtMs;
            public int LastSeenAtMs;
            public Vector3 LastPos;
        }

        /// <summary>
        /// Kept in insertion order, so index 0 is the oldest. Re-marking refreshes an entry in
        /// place without moving it, and MarkTarget keeps the count at MaxTargets or less.
        /// </summary>
        private static readonly List<Target> targets = new List<Target>();
        /// <summary>
        /// Ped handle mapped to the tick time it was last marked by the damage scan, so the same
        /// ped is skipped for 120 s afterward.
        /// </summary>
        private static readonly Dictionary<int, int> damageMarkedAtMs = new Dictionary<int, int>();

        /// <summary>
        /// Zero means the step has not run yet, so the first call goes straight through the
        /// throttle.
        /// </summary>
        private static int _lastTickMs = 0;
        private static int _lastDamageScanMs = 0;

        private const int TickMs = 500;
        private const int DamageScanMs = 1500;
        private const int MaxTargets = 5;
        private const int MissingExpireMs = 180000; // 3 min if loaded but not found
        private const int TargetTtlMs = 2 * 60 * 60 * 1000; // 2 hours max get-back window

        public static void OnTick() {
            if (!Enabled) return;

            try {
                int now = Environment.TickCount;
                // TickCount differences stay correct across its wraparound because C# int
                // subtraction is unchecked by default. If the last run was at 10000, a call at
                // 10300 returns early and one at 10500 runs.
                if (_lastTickMs != 0 && now - _lastTickMs < TickMs) return;
                _lastTickMs = now;

                // This scan has its own 1500 ms throttle, so it runs on at most every third tick.
                DetectRecentAggressors(now);

                // Walks backward because Finish removes index i, and going down leaves the indices
                // still to be visited unchanged.
                for (int i = targets.Count - 1; i >= 0; i--) {
                    var t = targets[i];
                    if (t == null) { targets.RemoveAt(i); continue; }

                    // Age counts from CreatedAtMs, which MarkTarget resets on re-mark, so marking
                    // the same ped again restarts its two hours.
                    if (now - t.CreatedAtMs > TargetTtlMs) {
                        Finish(i, null, "expired", false);
                        continue;
                    }

                    Ped ped = null;
                    try { ped = Entity.FromHandle(t.Handle) as Ped; } catch { }

                    bool exists = false;
                    try { exists = ped != null && ped.Exists(); } catch { exists = false; }

                    // An unresolvable ped is kept until three minutes after its last sighting. For
                    // example, last seen at 10000, it is dropped as "lost" on the first tick past
                    // 190000.
                    if (!exists) {
                        if (now - t.LastSeenAtMs > MissingExpireMs) Finish(i, null, "lost", false);
                        continue;
                    }

                    try {
                        t.LastSeenAtMs = now;
                        t.LastPos = ped.Position;
                    } catch { }

                    bool dead = false;
                    try { dead = ped.IsDead; } catch { }

                    if (dead) {
                        // Completion is credited only when the game reports the player character
                        // damaged the ped; if that check throws, it counts as not caused by the
                        // player.
                        bool playerCaused = false;
                        try { playerCaused = ped.HasBeenDamagedBy(LSL.player?.Character); } catch { }
                        Finish(i, ped, "dead", playerCaused);
                        continue;
                    }

                    // Runs every tick so persistence and blip settings are applied again even if
                    // something else changed them.
                    EnsurePinned(t, ped);
                }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("Vendetta.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Returns true only when the text reads as a comeback threat and the ped passes
        /// IsEligibleOpp, which requires a gang. A refresh of an existing target also returns true.
        /// </summary>
        public static bool TryMarkFromPlayerThreat(Ped target, string playerText) {
            if (!Enabled) return false;
            try {
                if (target == null || string.IsNullOrWhiteSpace(playerText)) return false;
                if (!LooksLikeComebackThreat(playerText)) return false;

                string gang;
                if (!IsEligibleOpp(target, out gang)) return false;

                return MarkTarget(
                    target,
                    gang,
                    "Player threatened to come back and catch me later after a set-tripping argument.",
                    "Get-back target marked",
                    "Opp"
                );
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("Vendetta.mark.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// The label comes from keywords in the reason, checked in order: "Robbed the player of
        /// $200." contains "rob" and gives "Robber". MarkTarget uses it only when the ped has no
        /// assigned name and no gang.
        /// </summary>
        public static bool MarkAggressor(Ped target, string reason) {
            if (!Enabled) return false;
            try {
                string gang;
                if (!IsEligibleAggressor(target, out gang)) return false;

                string label = "Attacker";
                try {
                    string r = (reason ?? "").ToLowerInvariant();
                    if (r.Contains("rob")) label = "Robber";
                    else if (r.Contains("shot") || r.Contains("shoot")) label = "Shooter";
                    else if (r.Contains("stab")) label = "Stabber";
                } catch { }

                return MarkTarget(
                    target,
                    gang,
                    string.IsNullOrWhiteSpace(reason) ? "Wronged the player." : reason,
                    "Get-back target marked",
                    label
                );
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("Vendetta.aggressor.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Both wordings contain "rob", so either way the fallback label is "Robber". An amount of
        /// zero or less gives the attempt wording.
        /// </summary>
        public static bool MarkRobber(Ped target, int amount) {
            string reason = amount > 0
                ? "Robbed the player of $" + amount + "."
                : "Tried to rob the player at gunpoint.";
            return MarkAggressor(target, reason);
        }

        /// <summary>
        /// The label is chosen in this order: the record's assigned name, then "&lt;gang&gt; opp",
        /// then fallbackLabel, then "Target". An existing entry matching by handle or fingerprint
        /// is refreshed silently, and only a new entry triggers the notes and notifications.
        /// </summary>
        private static bool MarkTarget(Ped target, string gang, string reason, string notifyTitle, string fallbackLabel) {
            try {
                int h = 0;
                try { h = target.Handle; } catch { }
                // Handle 0 is treated as no entity here and in IsVendettaTarget.
                if (h == 0) return false;

                var rec = OtbCore.GetOrCreateRecord(target);
                string fp = rec != null ? (rec.Fingerprint ?? "") : "";

                string assigned = "";
                try { assigned = rec != null && !string.IsNullOrWhiteSpace(rec.AssignedName) ? rec.AssignedName : ""; } catch { }

                string label = assigned;
                if (string.IsNullOrWhiteSpace(label)) {
                    if (!string.IsNullOrWhiteSpace(gang)) label = gang + " opp";
                    else label = string.IsNullOrWhiteSpace(fallbackLabel) ? "Target" : fallbackLabel;
                }

                for (int i = 0; i < targets.Count; i++) {
                    var t = targets[i];
                    if (t == null) continue;
                    // An empty fingerprint never matches, so peds without one are deduplicated
                    // only by handle.
                    if (t.Handle == h || (!string.IsNullOrEmpty(fp) && t.Fingerprint == fp)) {
                        t.Handle = h;
                        t.Fingerprint = fp;
                        t.Label = label;
                        t.Gang = gang ?? "";
                        t.Reason = reason ?? "";
                        t.CreatedAtMs = Environment.TickCount;
                        t.LastSeenAtMs = Environment.TickCount;
                        try { t.LastPos = target.Position; } catch { }
                        EnsurePinned(t, target);
                        return true;
                    }
                }

                while (targets.Count >= MaxTargets) Finish(0, null, "replaced", false);

                var nt = new Target() {
                    Handle = h,
                    Fingerprint = fp,
                    Label = label,
                    Gang = gang ?? "",
                    Reason = reason ?? "",
                    CreatedAtMs = Environment.TickCount,
                    LastSeenAtMs = Environment.TickCount,
                    LastPos = target.Position
                };
                targets.Add(nt);
                EnsurePinned(nt, target);

                // The key event, the two on-screen messages and the log line are each wrapped on
                // their own, so one failing does not stop the others or undo the add.
                try { OtbCore.NoteKeyEvent(target, reason ?? "Marked as a get-back target."); } catch { }
                try { UI.Notify("~r~" + (string.IsNullOrWhiteSpace(notifyTitle) ? "Get-back target marked" : notifyTitle) + ":~s~ " + label + ". Blip will follow them."); } catch { }
                try { GTA.UI.Screen.ShowSubtitle("~r~Get-back target marked.~s~ " + label + " stays on the map.", 3500); } catch { }
                try { OtbCrashTrail.Log("Vendetta.mark", "h=" + h + " gang=" + gang + " label=" + label + " reason=" + reason); } catch { }
                return true;
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("Vendetta.mark.ex", ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Linear scan over at most MaxTargets entries.
        /// </summary>
        public static bool IsVendettaTarget(int handle) {
            if (handle == 0) return false;
            try {
                foreach (var t in targets) if (t != null && t.Handle == handle) return true;
            } catch { }
            return false;
        }

        public static bool IsVendettaTarget(Ped ped) {
            try { return ped != null && IsVendettaTarget(ped.Handle); } catch { return false; }
        }

        /// <summary>
        /// Each target is finished first so its blip is removed and its ped released before the
        /// list is cleared. Zeroing the timers lets the next tick and scan run immediately.
        /// </summary>
        public static void Reset() {
            try {
                for (int i = targets.Count - 1; i >= 0; i--) Finish(i, null, "reset", false);
                targets.Clear();
                damageMarkedAtMs.Clear();
                _lastTickMs = 0;
                _lastDamageScanMs = 0;
            } catch { }
        }

        public static void Wipe() {
            Reset();
        }

        /// <summary>
        /// Persistence stops the game from despawning the ped while it is tracked. AddBlip goes
        /// first, and then the attached blip's look is overwritten, so the crosshair sprite and red
        /// colour are applied whatever AddBlip set. Any failure is swallowed.
        /// </summary>
        private static void EnsurePinned(Target t, Ped ped) {
            try {
                if (t == null || ped == null || !ped.Exists()) return;
                try { ped.IsPersistent = true; } catch { }
                try { ped.KeepTaskWhenMarkedAsNoLongerNeeded = true; } catch { }

                string nm = "Get-back: " + (string.IsNullOrWhiteSpace(t.Label) ? "Opp" : t.Label);
                try { LsFunctions.AddBlip(ped, BlipColor.Red, nm, false, false); } catch { }

                try {
                    var b = ped.AttachedBlip;
                    if (b != null && b.Exists()) {
                        b.Name = nm;
                        b.Color = BlipColor.Red;
                        b.Sprite = BlipSprite.Crosshair;
                        b.Scale = 0.85f;
                        b.IsShortRange = false;
                        b.IsFriendly = false;
                    }
                } catch { }
            } catch { }
        }

        /// <summary>
        /// Deletes the blip, clears persistence and hands the ped back to the game. Only "dead" and
        /// "lost" show a message; "expired", "replaced" and "reset" end silently. A non-null ped
        /// argument skips resolving the handle again. The entry is removed even if it is null.
        /// </summary>
        private static void Finish(int index, Ped ped, string reason, bool playerCaused) {
            try {
                if (index < 0 || index >= targets.Count) return;
                var t = targets[index];

                if (t != null) {
                    try {
                        Ped p = ped;
                        if (p == null) p = Entity.FromHandle(t.Handle) as Ped;
                        if (p != null && p.Exists()) {
                            try { LsFunctions.DeleteBlip(p); } catch { }
                            try { p.IsPersistent = false; } catch { }
                            try { p.MarkAsNoLongerNeeded(); } catch { }
                        }
                    } catch { }

                    if (reason == "dead") {
                        if (playerCaused) {
                            try { UI.Notify("~r~Get-back complete:~s~ " + t.Label + " is down."); } catch { }
                            try { OtbCrashTrail.Log("Vendetta.complete", t.Label + " gang=" + t.Gang); } catch { }
                        } else {
                            try { UI.Notify("~o~Get-back target gone:~s~ " + t.Label + " died before you got there."); } catch { }
                        }
                    } else if (reason == "lost") {
                        try { UI.Notify("~o~Get-back target lost:~s~ " + t.Label + " slipped away."); } catch { }
                    }
                }

                targets.RemoveAt(index);
            } catch { }
        }

        /// <summary>
        /// An aggressor is a ped from the radius-65 nearby cache that damaged the player directly,
        /// or that is the driver of the vehicle it sits in when that vehicle damaged the player. A
        /// passenger in a vehicle that hit the player is not marked.
        /// </summary>
        private static void DetectRecentAggressors(int now) {
            try {
                if (_lastDamageScanMs != 0 && now - _lastDamageScanMs < DamageScanMs) return;
                _lastDamageScanMs = now;

                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return;

                Ped[] peds = null;
                try { peds = OtbNearbyCache.GetCached(65f); } catch { }
                if (peds == null || peds.Length == 0) return;

                for (int i = 0; i < peds.Length; i++) {
                    Ped p = peds[i];
                    if (p == null || p == player) continue;

                    int h = 0;
                    try { h = p.Handle; } catch { }
                    if (h == 0) continue;

                    int last;
                    // The cooldown is recorded only after a successful mark, so a ped that fails
                    // eligibility is checked again on every scan.
                    if (damageMarkedAtMs.TryGetValue(h, out last) && now - last < 120000) continue;

                    bool hit = false;
                    try { hit = player.HasBeenDamagedBy(p); } catch { }
                    if (!hit) {
                        try {
                            if (p.IsInVehicle()) {
                                Vehicle veh = p.CurrentVehicle;
                                if (veh != null && veh.Exists() && player.HasBeenDamagedBy(veh)) {
                                    Ped drv = veh.Driver;
                                    if (drv != null && drv.Exists() && drv.Handle == h) hit = true;
                                }
                            }
                        } catch { }
                    }

                    if (!hit) continue;

                    if (MarkAggressor(p, "Attacked or damaged the player.")) {
                        damageMarkedAtMs[h] = now;
                    }
                }

                // Pruning starts only above 64 entries and removes just those older than five
                // minutes, so newer entries can keep the count above 64.
                if (damageMarkedAtMs.Count > 64) {
                    var old = new List<int>();
                    foreach (var kv in damageMarkedAtMs) if (now - kv.Value > 300000) old.Add(kv.Key);
                    foreach (int k in old) damageMarkedAtMs.Remove(k);
                }
            } catch (Exception ex) {
                try { OtbCrashTrail.Log("Vendetta.damage.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Requires a living ped that is neither police nor crew and has a gang. A gang profile
        /// name is preferred; otherwise a gang member takes the record's affiliation, or the
        /// literal "gang" when that is blank. Peds with no gang are rejected.
        /// </summary>
        private static bool IsEligibleOpp(Ped ped, out string gang) {
            gang = "";
            try {
                if (ped == null || !ped.Exists() || ped.IsDead) return false;
                try { if (LsFunctions.IsPolice(ped)) return false; } catch { }
                try { if (OtbCrew.IsInCrewPed(ped)) return false; } catch { }

                try {
                    var prof = PremiumNightlife.GetGangProfile(ped);
                    if (prof != null && !string.IsNullOrWhiteSpace(prof.Name)) {
                        gang = prof.Name;
                        return true;
                    }
                } catch { }

                bool isGang = false;
                try { isGang = OtbGangSpeech.IsGangMember(ped); } catch { }
                if (isGang) {
                    try {
                        var rec = OtbCore.GetOrCreateRecord(ped);
                        gang = rec != null ? (rec.GangAffiliationName ?? "") : "";
                    } catch { }
                    if (string.IsNullOrWhiteSpace(gang)) gang = "gang";
                    return true;
                }
            } catch { }
            return false;
        }

        /// <summary>
        /// Unlike IsEligibleOpp, any living human that is not the player, police or crew is
        /// accepted, and the gang only feeds the label. Each check sits in its own try, so a check
        /// that throws does not reject the ped.
        /// </summary>
        private static bool IsEligibleAggressor(Ped ped, out string gang) {
            gang = "";
            try {
                if (ped == null || !ped.Exists() || ped.IsDead) return false;
                try { if (ped.IsPlayer || !ped.IsHuman) return false; } catch { }
                try { if (LsFunctions.IsPolice(ped)) return false; } catch { }
                try { if (OtbCrew.IsInCrewPed(ped)) return false; } catch { }

                try {
                    var prof = PremiumNightlife.GetGangProfile(ped);
                    if (prof != null && !string.IsNullOrWhiteSpace(prof.Name)) gang = prof.Name;
                } catch { }

                if (string.IsNullOrWhiteSpace(gang)) {
                    bool isGang = false;
                    try { isGang = OtbGangSpeech.IsGangMember(ped); } catch { }
                    if (isGang) {
                        try {
                            var rec = OtbCore.GetOrCreateRecord(ped);
                            gang = rec != null ? (rec.GangAffiliationName ?? "") : "";
                        } catch { }
                        if (string.IsNullOrWhiteSpace(gang)) gang = "gang";
                    }
                }
                return true;
            } catch { }
            return false;
        }

        private static bool LooksLikeComebackThreat(string text) {
            try {
                string t = Normalize(text);
                if (string.IsNullOrWhiteSpace(t)) return false;

                string[] comeback = {
                    "ill be back", "i ll be back", "i will be back", "imma be back", "ima be back",
                    "im a be back", "i m coming back", "im coming back", "i am coming back",
                    "we coming back", "we ll be back", "we will be back", "we finna come back",
                    "we gonna come back", "ill spin back", "i ll spin back", "i will spin back",
                    "imma spin back", "ima spin back", "we spinning back", "we gon spin back",
                    "we gonna spin back", "ill catch you", "i ll catch you", "i will catch you",
                    "imma catch you", "ima catch you", "catch you slipping", "catch you slippin",
                    "catch you lacking", "catch you lackin", "i got you later", "i ll get you later",
                    "im gonna get you later", "i know where you be", "i know where you stay", "remember this"
                };

                foreach (string p in comeback) {
                    if (t.Contains(p)) return true;
                }

                // These are substring tests, so they also match inside longer words.
                bool threatWord = t.Contains("back") || t.Contains("spin") || t.Contains("come back") || t.Contains("pull back up");
                bool retaliationWord = t.Contains("catch") || t.Contains("get you") || t.Contains("smoke") || t.Contains("drop") || t.Contains("slide") || t.Contains("slip");
                return (threatWord && retaliationWord);
            } catch { return false; }
        }

        /// <summary>
        /// Lowercases, merges common contractions, turns every run of characters other than a to z
        /// and 0 to 9 into one space, then trims. Example: "I'M comin' BACK!!" becomes "im comin'
        /// back!!" and then "im comin back".
        /// </summary>
        private static string Normalize(string s) {
            try {
                s = (s ?? "").ToLowerInvariant();
                // Lowercasing first lets "I'M" match "i'm". Both straight and curly apostrophes
                // are handled here.
                s = s.Replace("i'm", "im").Replace("i’m", "im")
                     .Replace("i'll", "ill").Replace("i’ll", "ill")
                     .Replace("i'd", "id").Replace("i’d", "id")
                     .Replace("i’ve", "ive").Replace("i've", "ive");
                s = s.Replace("we're", "we").Replace("we’ll", "we ll").Replace("gon'", "gon");
                // Contractions not replaced above are split here, so a straight-quoted "we'll"
                // becomes "we ll", which the phrase list expects. Non-ASCII letters are turned
                // into spaces as well.
                s = System.Text.RegularExpressions.Regex.Replace(s, @"[^a-z0-9]+", " ");
                s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
                return s;
            } catch { return s ?? ""; }
        }
    }
}
