using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Witness / personal revenge: when the player kills a homie in front of a faction member,
    /// THOSE specific witnesses take it personally and engage on sight.
    ///
    /// Records the named-witness layer so the system can:
    ///   1) give the witness a revenge-first chat context when the player talks to them;
    ///   2) periodically (every ~4.5 s) check whether a witness in range can see the player and,
    ///      depending on the faction grudge, attack, taunt or glare.
    /// </summary>
    internal static class OtbWitnessRevenge
    {
        internal sealed class WitnessRec
        {
            public string Fingerprint;
            public string GangName;
            public string VictimName;
            public string SceneZone;
            public int OccurredAtGameTime;
            public bool Engaged;
        }

        // When a faction member is killed, scan this radius around the victim for OTHER members of the same
        // gang and remember them as personal adversaries.
        private const float WITNESS_SCAN_RADIUS = 50.0f;
        // When the witness sees the player within this radius, engagement is eligible.
        private const float ON_SIGHT_ENGAGE_RADIUS = 30.0f;
        // Throttle: only evaluate witness behavior about once every few seconds.
        private const int TICK_INTERVAL_MS = 4500;
        // Global cooldown: only one witness engagement event per this many milliseconds, regardless
        // of how many witnesses are around (prevents a 10-witness scene from triggering 10 simultaneous
        // engagements at once).
        private const int GLOBAL_ENGAGE_COOLDOWN_MS = 8000;

        public static bool Enabled = true;

        private static readonly Dictionary<string,WitnessRec> witnesses = new Dictionary<string,WitnessRec>();
        private static int lastTickAtMs = 0;
        private static int lastEngageAtMs = 0;

        /// <summary>
        /// Register the named faction witnesses near the kill scene. Called from the kill-detect path.
        /// Picks up nearby ped NPCs whose gang profile matches <paramref name="gangName"/> OTHER than the
        /// victim, and writes them as personal adversaries.
        /// </summary>
        public static void RegisterKillWitnesses(Ped victim, string gangName, string victimName)
        {
            if (!Enabled) return;
            if (victim == null) return;
            try {
                // Without a player character the CAN_PED_SEE_HATED_PED check below has no target,
                // so registration is skipped entirely.
                Ped player = LSL.player?.Character;
                if (player == null) return;
                Vector3 vPos;
                try { vPos = victim.Position; } catch { return; }
                string zone = "";
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(vPos) ?? ""; } catch { }
                int victimHandle = 0; try { victimHandle = victim.Handle; } catch { }
                Ped[] near = null;
                try { near = World.GetNearbyPeds(victim, WITNESS_SCAN_RADIUS); } catch { }
                if (near == null) return;
                int picked = 0;
                foreach (Ped p in near) {
                    if (p == null) continue;
                    bool exists = false; try { exists = p.Exists() && !p.IsDead && !p.IsPlayer; } catch { }
                    if (!exists) continue;
                    int h = 0; try { h = p.Handle; } catch { }
                    // A handle of 0 means the read failed. Dropping it, and the victim's own
                    // handle, keeps the dead ped from being recorded as its own witness.
                    if (h == 0 || h == victimHandle) continue;
                    string profName = "";
                    try {
                        PremiumNightlife.GangProfile prof = PremiumNightlife.GetGangProfile(p);
                        if (prof != null) profName = prof.Name;
                    } catch { }
                    if (string.IsNullOrEmpty(profName)) continue;
                    // The gang match ignores case, but the stored GangName is the caller's
                    // gangName, not the witness's profile name. Later grudge lookups use that
                    // caller string.
                    if (!string.Equals(profName, gangName, StringComparison.OrdinalIgnoreCase)) continue;
                    // Must have seen it — can see the player, or has a clear line of sight to the victim.
                    bool alert = false;
                    try {
                        alert = GTA.Native.Function.Call<bool>(GTA.Native.Hash.CAN_PED_SEE_HATED_PED, p, player)
                              || GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, p, victim, 17);
                    } catch { }
                    // A ped counts only if it can see the player or has a clear line to the
                    // victim. Standing in range alone is not enough.
                    if (!alert) continue;
                    try {
                        OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(p);
                        if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) continue;
                        // This is keyed by fingerprint, so a repeat kill overwrites the earlier
                        // record. That replaces the victim and zone and resets Engaged to false,
                        // which lets the witness engage again.
                        witnesses[rec.Fingerprint] = new WitnessRec{
                            Fingerprint = rec.Fingerprint,
                            GangName = gangName,
                            VictimName = string.IsNullOrEmpty(victimName) ? "a homie" : victimName,
                            SceneZone = zone,
                            OccurredAtGameTime = Game.GameTime
                        };
                        // Write a key event so chat picks it up.
                        string evText = "I personally saw the player kill " + (string.IsNullOrEmpty(victimName)?"a homie":victimName)
                                      + (string.IsNullOrEmpty(zone)?"":" on "+zone) + " — I want revenge";
                        try { OtbCore.NoteKeyEvent(p, evText); } catch { }
                        // Also drop the faction grudge a bit.
                        try { OtbFactionGrudges.AdjustGrudge(gangName, -5); } catch { }
                        picked++;
                    } catch { }
                }
                try { OtbCrashTrail.Log("WitnessRevenge.register", "gang="+gangName+" witnesses="+picked); } catch { }
                if (picked > 0) {
                    try { UI.Notify("~r~" + picked + " " + gangName + " witness" + (picked==1?"":"es") + "~s~ — they SAW you do it."); } catch { }
                    // Tell the social feed about each registered witness.
                    foreach (Ped p in near) {
                        if (p == null) continue;
                        try {
                            OtbCore.NpcRecord wrec = OtbCore.GetOrCreateRecord(p);
                            // Unlike the registration loop, this does not skip an empty
                            // fingerprint. An empty key cannot be in the dictionary, so such peds
                            // fall through harmlessly.
                            if (wrec != null && witnesses.ContainsKey(wrec.Fingerprint)) {
                                OtbTwitterFeed.OnWitnessRegistered(wrec.Fingerprint, gangName, victimName, zone);
                            }
                        } catch { }
                    }
                }
            } catch (Exception ex) { try { OtbCrashTrail.Log("WitnessRevenge.register.ex", ex.Message); } catch { } }
        }

        /// <summary>Returns true if the given ped is a personally-recorded witness.</summary>
        public static bool PedSawKillNear(Ped ped, Vector3 scenePos, float radius)
        {
            try {
                if (ped == null || !ped.Exists()) return false;
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(ped);
                if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return false;
                WitnessRec w;
                // Any recorded witness returns true; scenePos and radius are never read.
                if (!witnesses.TryGetValue(rec.Fingerprint, out w) || w == null) return false;
                // No geometric check — the kill scan is centered on the victim, and the witness is
                // within WITNESS_SCAN_RADIUS of the victim by definition.
                return true;
            } catch { return false; }
        }

        public static bool IsWitness(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return false;
            return witnesses.ContainsKey(fingerprint);
        }

        /// <summary>Returns the stored witness record or null.</summary>
        public static WitnessRec GetWitness(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return null;
            WitnessRec w;
            witnesses.TryGetValue(fingerprint, out w);
            return w;
        }

        /// <summary>Chat-prompt context block for a witness — recognition / revenge demands beat grudge.</summary>
        public static string BuildContextSection(string fingerprint)
        {
            if (!Enabled) return "";
            try {
                if (string.IsNullOrEmpty(fingerprint)) return "";
                WitnessRec w;
                if (!witnesses.TryGetValue(fingerprint, out w) || w == null) return "";
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== YOU SAW IT — PERSONAL REVENGE ===");
                sb.AppendLine("You PERSONALLY witnessed this player kill " + w.VictimName
                            + (string.IsNullOrEmpty(w.SceneZone)?"":" on "+w.SceneZone) + ".");
                sb.AppendLine("This isn't gossip — you SAW IT happen with your own eyes.");
                sb.AppendLine("- The set (" + w.GangName + ") wants blood, but YOU especially want it. " + w.VictimName + " was your homie.");
                sb.AppendLine("- HOW TO ACT:");
                // SceneZone may be empty here. The line above guards the empty case, but this one
                // does not.
                sb.AppendLine("    * Open WITH the accusation. 'I know you. you the cat that smoked " + w.VictimName + " on " + w.SceneZone + "'");
                sb.AppendLine("    * Don't pretend you don't recognize them — you 100% do.");
                sb.AppendLine("    * Threats and accusations are ON the table. Pulling a weapon is ON the table.");
                sb.AppendLine("    * Do NOT deal, help, or take payment from this person. No exceptions.");
                sb.AppendLine("    * If they try to bullshit or lie about it, ESCALATE. action=attack is justified.");
                sb.AppendLine("    * If they try to apologize or pay you off, you're skeptical — money doesn't bring back " + w.VictimName + ".");
                sb.AppendLine("=== END PERSONAL REVENGE ===");
                return sb.ToString();
            } catch { return ""; }
        }

        /// <summary>
        /// Per-tick check: find nearby witnesses that can see the player, check the faction grudge, and engage.
        /// Throttled internally to TICK_INTERVAL_MS so callers can OnTick freely.
        /// </summary>
        public static void OnTick()
        {
            if (!Enabled) return;
            try {
                int now = Environment.TickCount;
                // Environment.TickCount is signed and wraps; the subtraction still gives the right
                // elapsed time across the wrap, which a direct comparison against a deadline would
                // not. Both timers start at zero, so the first tick after startup runs at once.
                if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
                lastTickAtMs = now;
                // The tick timestamp is taken before the cooldown check, so during a cooldown the
                // next look is still a full TICK_INTERVAL_MS away. With 4500 and 8000, an
                // engagement is followed by one skipped tick and a second idle one, and the
                // earliest next engagement lands at about 13.5 s.
                if (lastEngageAtMs != 0 && now - lastEngageAtMs < GLOBAL_ENGAGE_COOLDOWN_MS) return;
                // Don't engage while a conversation is active.
                try { if (PremiumLiveDialog.IsConversationActive()) return; } catch { }
                Ped player = null; try { player = LSL.player?.Character; } catch { }
                if (player == null) return;
                bool playerAlive = false; try { playerAlive = player.Exists() && !player.IsDead; } catch { }
                if (!playerAlive) return;
                Ped[] near = null;
                // Only peds within 30 m of the player are looked at. A witness further away never
                // engages, however low the grudge is.
                try { near = World.GetNearbyPeds(player, ON_SIGHT_ENGAGE_RADIUS); } catch { }
                if (near == null) return;
                foreach (Ped p in near) {
                    if (p == null) continue;
                    bool exists = false; try { exists = p.Exists() && !p.IsDead && !p.IsPlayer; } catch { }
                    if (!exists) continue;
                    OtbCore.NpcRecord rec = null;
                    try { rec = OtbCore.GetOrCreateRecord(p); } catch { }
                    if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) continue;
                    WitnessRec w;
                    if (!witnesses.TryGetValue(rec.Fingerprint, out w) || w == null) continue;
                    if (w.Engaged) continue;
                    // Check whether the witness can see the player.
                    bool hasLOS = false;
                    try { hasLOS = GTA.Native.Function.Call<bool>(GTA.Native.Hash.CAN_PED_SEE_HATED_PED, p, player); } catch { }
                    if (!hasLOS) continue;
                    // Grudge-driven escalation tier:
                    //   grudge <= -75 → ATTACK on sight (armed, Combat task).
                    //   grudge <= -40 → TAUNT (face the player + pain/shout sound).
                    //   otherwise      → glare only.
                    int grudge = 0; try { grudge = OtbFactionGrudges.GetGrudge(w.GangName); } catch { }
                    // The tiers are checked from most severe to least, so a grudge of -80 attacks
                    // and never taunts. -40 itself counts as a taunt, and -39 only glares.
                    if (grudge <= -75) {
                        try { OtbCrashTrail.Danger("WitnessRevenge.engage_attack", "fp="+rec.Fingerprint+" gang="+w.GangName); } catch { }
                        // The attack sends combat, enemy status and a pistol, each in its own try,
                        // so if one native call fails the rest still run.
                        try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_COMBAT_PED, p, player, 0, 16); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_AS_ENEMY, p, true); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.GIVE_WEAPON_TO_PED, p, (uint)WeaponHash.Pistol, 80, false, true); } catch { }
                    } else if (grudge <= -40) {
                        try { OtbCrashTrail.Danger("WitnessRevenge.engage_taunt", "fp="+rec.Fingerprint+" gang="+w.GangName); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_TURN_PED_TO_FACE_ENTITY, p, player, 800); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.PLAY_PAIN, p, 7, 0); } catch { }
                        try { UI.Notify("~r~" + (rec.AssignedName ?? "Someone") + "~s~ recognized you. They want revenge."); } catch { }
                    } else {
                        try { OtbCrashTrail.Danger("WitnessRevenge.engage_glare", "fp="+rec.Fingerprint); } catch { }
                        try { GTA.Native.Function.Call(GTA.Native.Hash.TASK_TURN_PED_TO_FACE_ENTITY, p, player, 1500); } catch { }
                    }
                    // Engaged is set whatever tier ran, so a witness who only glared never
                    // escalates later, even if the grudge falls past -75 afterwards.
                    w.Engaged = true;
                    lastEngageAtMs = now;
                    // Returning after the first engagement is what enforces the
                    // one-event-per-cooldown rule. Other witnesses in range wait for later ticks,
                    // one at a time.
                    return;
                }
            } catch (Exception ex) { try { OtbCrashTrail.Log("WitnessRevenge.tick.ex", ex.Message); } catch { } }
        }

        // Persistence.
        public static XElement ToXml()
        {
            XElement x = new XElement("WitnessRevenge");
            try {
                // If enumeration throws partway, the element holding the records written so far is
                // still returned.
                foreach (WitnessRec w in witnesses.Values) {
                    if (w == null) continue;
                    x.Add(new XElement("W",
                        new XAttribute("fp", w.Fingerprint ?? ""),
                        new XAttribute("g",  w.GangName ?? ""),
                        new XAttribute("v",  w.VictimName ?? ""),
                        new XAttribute("z",  w.SceneZone ?? ""),
                        new XAttribute("t",  w.OccurredAtGameTime),
                        new XAttribute("e",  w.Engaged ? 1 : 0)));
                }
            } catch { }
            return x;
        }

        public static void FromXml(XElement x)
        {
            // The table is cleared first, so a null element or a partly failed parse leaves only
            // the records read before the failure.
            witnesses.Clear();
            if (x == null) return;
            try {
                foreach (XElement el in x.Elements("W")) {
                    string fp = (string)el.Attribute("fp") ?? "";
                    // Records without a fingerprint are dropped, because the fingerprint is the
                    // dictionary key.
                    if (string.IsNullOrEmpty(fp)) continue;
                    witnesses[fp] = new WitnessRec{
                        Fingerprint = fp,
                        GangName = (string)el.Attribute("g") ?? "",
                        VictimName = (string)el.Attribute("v") ?? "",
                        SceneZone = (string)el.Attribute("z") ?? "",
                        OccurredAtGameTime = (int?)el.Attribute("t") ?? 0,
                        Engaged = ((int?)el.Attribute("e") ?? 0) == 1
                    };
                }
            } catch { }
        }
    }
}
