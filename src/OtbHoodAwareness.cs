using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// OtbHoodAwareness: NPCs of a hostile faction react when the player walks into that
    /// faction's hood, even NPCs who haven't been personally bumped.
    ///
    /// Tier model, based on faction grudge against the player:
    /// - grudge &gt; -25: no reaction.
    /// - grudge -25..-50: wary — look at the player, log a key event.
    /// - grudge -50..-75: hostile — look at the player, pull a weapon.
    /// - grudge &lt;= -75: on sight — attack.
    ///
    /// State: per-zone-entry de-dup, so re-entering the same zone won't re-trigger. Capped to
    /// MaxActivatedPerEntry NPCs per zone entry to avoid spawning a wave that drowns the player.
    /// </summary>
    internal static class OtbHoodAwareness
    {
        public static bool Enabled = true;

        // Grudge thresholds: wary, hostile, on sight.
        public const int GrudgeWaryAt = -25;
        public const int GrudgeHostileAt = -50;
        public const int GrudgeOnSightAt = -75;

        // Radius for activation and cap on activated NPCs per zone entry.
        public const int MaxActivatedPerEntry = 5;
        public const float ActivationRadiusM = 100f;

        // De-dup: track NPC handles we've already activated this zone-entry.
        // Cleared on zone change.
        private static int lastTickAtMs = 0;
        private const int TICK_INTERVAL_MS = 1500;
        private static string lastZoneSeen = "";
        private static int lastZoneEnteredAtMs = 0;
        private static readonly HashSet<int> activatedThisEntry = new HashSet<int>();

        // GET_PED_TYPE value of peds skipped by the context builder.
        private const int PedTypeGangJamaican = 14;

        // Ambient per-ped recognition state.
        // Per-ped cooldown so the same NPC doesn't bang on the player every tick.
        // Cap pressing peds per tick so a high-grudge player doesn't get a crowd
        // around them simultaneously on a single intersection.
        private static readonly Dictionary<int, int> lastAmbientPressAtMs = new Dictionary<int, int>();
        private static int lastAmbientPressToastAtMs = 0;
        private const int AmbientPressCooldownMs = 90000;
        private const int MaxAmbientPressPerTick = 2;
        private const float AmbientRecognitionRadiusM = 55f; // narrower than the zone-bubble 100m
        // Ambient thresholds — gang peds passing the player on the sidewalk only react
        // on real faction grudge.
        private const int AmbientBangAt = -20;   // grudge must be this low or worse to bang
        private const int AmbientThreatAt = -45; // below this, pull a hand
        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                int now = Environment.TickCount;
                // Environment.TickCount wraps after about 24.9 days, but the subtraction stays
                // correct across the wrap because int arithmetic wraps the same way.
                if (lastTickAtMs != 0 && now - lastTickAtMs < TICK_INTERVAL_MS) return;
                lastTickAtMs = now;

                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                if (player == null || !player.Exists()) return;

                // Ambient recognition runs every tick regardless of zone state: gang peds
                // within AmbientRecognitionRadiusM whose faction has grudge at or below
                // AmbientBangAt press the player on pass-by.
                try { TickAmbientBeefRecognition(player, now); } catch { }

                // Resolve the player's current zone.
                Vector3 pos = Vector3.Zero;
                try { pos = player.Position; } catch { }
                string zoneRaw = "";
                try { zoneRaw = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pos) ?? ""; } catch { }
                // Normalize for comparison (case tolerant).
                string zone = (zoneRaw ?? "").ToLowerInvariant();
                // Runs before the empty-zone return, so leaving to an unnamed area still counts as
                // a zone change and clears the de-dup set.
                if (zone != lastZoneSeen)
                {
                    // Player moved into a new zone — reset entry-dedup so re-entering doesn't
                    // silently skip activation.
                    lastZoneSeen = zone;
                    // The entry window below is measured from this stamp. A player who lingers
                    // past 3 s in a zone gets no further hood activation until they cross into
                    // another zone.
                    lastZoneEnteredAtMs = now;
                    activatedThisEntry.Clear();
                }
                if (string.IsNullOrEmpty(zone)) return;

                // Find the faction that claims this zone.
                string faction = ResolveFactionForZone(zone);
                if (string.IsNullOrEmpty(faction)) return;

                // Vehicle signature recognition for this faction.
                try { OtbVehicleSignatures.NotifyIfRecognized(faction); } catch { }

                // Player grudge against that faction.
                int grudge = OtbFactionGrudges.GetGrudge(faction);

                // Player-color escalation: if the player is signaling a different faction
                // than the one claiming this zone, the grudge counts 20 worse.
                try
                {
                    string signaled = RaldaLia.OtbGangColors.PlayerSignaledFaction();
                    if (!string.IsNullOrEmpty(signaled) && !signaled.Equals(faction, StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: a grudge of -10 with a rival color becomes -30. That crosses
                        // GrudgeWaryAt (-25), so a faction with no beef on its own can still
                        // react.
                        grudge = grudge - 20;
                        try { OtbCrashTrail.Log("HoodAwareness.colorEscalation", "signaled=" + signaled + " zone=" + faction + " effGrudge=" + grudge); } catch { }
                    }
                }
                catch { }

                // Only react if the player has beef with this faction.
                if (grudge > GrudgeWaryAt) return;

                // Example tiers: a grudge of -25 gives tier 1, -50 gives tier 2, -75 or below
                // gives tier 3. The bounds are inclusive, so a grudge of exactly -50 is hostile,
                // not wary.
                int tier = grudge <= GrudgeOnSightAt ? 3
                         : grudge <= GrudgeHostileAt ? 2
                         : 1;

                // Was the player just entering? If we just transitioned zones (within 3s), this
                // is an entry event. Otherwise this is a stationary stay — skip.
                bool justEntered = (now - lastZoneEnteredAtMs) < 3000;
                if (!justEntered) return;

                // Runs only on entry ticks within the same zone, so the MaxActivatedPerEntry cap
                // is per pass. A second pass in the window can activate up to 5 more peds that
                // were not yet counted.
                ActivateHood(player, faction, tier);
            }
            catch { }
        }

        // Per-ped ambient recognition. Scans nearby NPCs each OnTick; gang peds whose
        // faction grudge is at or below AmbientBangAt press the player on pass-by.
        // Cops pass without reacting. Up to MaxAmbientPressPerTick peds press per tick.
        private static void TickAmbientBeefRecognition(Ped player, int now)
        {
            try
            {
                if (player == null || !player.Exists()) return;

                // Skip ambient pressing while the player is in combat.
                try
                {
                    // Combat pressure takes priority. No ambient press starts while the player is
                    // already fighting.
                    if (OtbCombatPressure.IsHot()) return; // player is in combat — skip ambient press
                }
                catch { }

                Ped[] nearby = null;
                try { nearby = World.GetNearbyPeds(player, AmbientRecognitionRadiusM); } catch { }
                if (nearby == null || nearby.Length == 0) return;

                // Cooldown is keyed by ped handle.
                PruneAmbientPressCooldowns(now);

                Vector3 pPos = player.Position;
                int pressedThisTick = 0;
                foreach (Ped p in nearby)
                {
                    // The cap counts presses, not peds scanned. Peds skipped for cooldown, grudge
                    // or sight line don't use up a slot.
                    if (pressedThisTick >= MaxAmbientPressPerTick) break;
                    if (p == null) continue;
                    bool pExists = false;
                    try { pExists = p.Exists() && !p.IsDead; } catch { }
                    if (!pExists) continue;
                    try { if (p.Equals(player)) continue; } catch { }
                    // Skip peds already in combat with something.
                    try { if (p.IsInCombat) continue; } catch { }
                    // Skip cops.
                    try { if (LsFunctions.IsPolice(p)) continue; } catch { }
                    int handleId = 0;
                    try { handleId = p.Handle; } catch { }
                    if (handleId == 0) continue;
                    int last;
                    // Example: a ped pressed at t=10000 can't press again until t=100000 (a 90 s
                    // cooldown).
                    if (lastAmbientPressAtMs.TryGetValue(handleId, out last) && (now - last) < AmbientPressCooldownMs) continue;

                    // Faction identity: only identified gang peds react.
                    PremiumNightlife.GangProfile profile = null;
                    try { profile = PremiumNightlife.GetGangProfile(p); } catch { }
                    if (profile == null || string.IsNullOrEmpty(profile.Name)) continue;

                    int effectiveGrudge = 0;
                    try { effectiveGrudge = OtbFactionGrudges.GetGrudge(profile.Name); } catch { }

                    // Player-color escalation — when the player signals a different set than
                    // this ped's, treat the grudge as 15 worse.
                    try
                    {
                        string signaled = RaldaLia.OtbGangColors.PlayerSignaledFaction();
                        if (!string.IsNullOrEmpty(signaled)
                            && !signaled.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            // The ambient escalation is 15, softer than the 20 used for zone
                            // entry. A ped of the same set the player signals gets no escalation.
                            effectiveGrudge = effectiveGrudge - 15;
                        }
                    }
                    catch { }

                    // Mildly-grudged sets stay quiet.
                    if (effectiveGrudge > AmbientBangAt) continue;

                    // Distance directly from captured vector.
                    Vector3 pedPos;
                    float dist;
                    pedPos = p.Position;
                    dist = pedPos.DistanceTo(pPos);
                    // GetNearbyPeds already limits by radius. This recheck uses the position read
                    // now, which may have moved since the scan.
                    if (dist > AmbientRecognitionRadiusM) continue;

                    // Sight-line check — close peds always clock you; distant peds need clear LOS.
                    if (!HasClearLookAtPlayer(p, player, dist)) continue;

                    // Tier 2 starts at AmbientThreatAt (-45), earlier than the zone's -50. Tier 3
                    // shares GrudgeOnSightAt (-75) with the zone system.
                    int ambientTier = effectiveGrudge <= GrudgeOnSightAt ? 3
                                    : (effectiveGrudge <= AmbientThreatAt ? 2 : 1);

                    ApplyAmbientPress(p, player, ambientTier, profile.Name, effectiveGrudge, dist);
                    // The cooldown is stamped even when the tier 1 or tier 2 press exits early for
                    // distance, so a far ped also waits out the full 90 s.
                    lastAmbientPressAtMs[handleId] = now;
                    pressedThisTick++;
                }
            }
            catch { }
        }

        private static void ApplyAmbientPress(Ped p, Ped player, int tier, string faction, int grudge, float dist)
        {
            try
            {
                // Mood push is per-tier.
                try { OtbCore.BumpMood(p, (tier == 3) ? 70 : (tier == 2) ? 45 : 25, 0, GrudgeWaryAt, 0, 0); }
                catch { }

                try { OtbCore.AdjustPersonalRep(p, (tier == 3) ? -12 : -6); }
                catch { }

                // Tiers 1 and 2 block permanent events so the scripted turn or weapon draw isn't
                // overridden by ambient reactions. Tier 3 leaves events open so combat can
                // respond.
                try { p.BlockPermanentEvents = (tier < 3); } catch { }

                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); } catch { }

                // Tier 1 (WARY): try a gang hit-up first; otherwise, if close, turn to the
                // player and ask where they're from.
                if (tier == 1)
                {
                    bool beefFired = false;
                    try { beefFired = OtbAmbientEncounters.TryForceGangHitUp(p, player, faction, tier, grudge); } catch { }
                    if (beefFired)
                    {
                        try { OtbCore.NoteKeyEvent(p, "Clocked the player and walked up to bang on them because our set has beef."); } catch { }
                        return;
                    }
                    // Without a hit-up, a tier 1 ped only addresses the player within 4.5 m. A
                    // farther ped only gets the mood and rep change.
                    if (dist > 4.5f) return;
                    try { p.Task.TurnTo(player, 5000); } catch { }
                    TryBangSubtitle(faction, "~o~" + faction + "~s~ member pressed you: \"where you from?\"");
                    try { OtbCore.NoteKeyEvent(p, "Clocked the player and banged on them because our set has beef."); } catch { }
                    return;
                }

                // Tier 2 (HOSTILE): try a gang hit-up first; otherwise, if close, turn to the
                // player and pull a weapon.
                if (tier == 2)
                {
                    bool beefFired = false;
                    try { beefFired = OtbAmbientEncounters.TryForceGangHitUp(p, player, faction, tier, grudge); } catch { }
                    if (beefFired)
                    {
                        try { OtbCore.NoteKeyEvent(p, "Recognized the player from active beef and walked up to press them hard."); } catch { }
                        return;
                    }
                    // A tier 2 ped only draws within 5 m when no hit-up fired.
                    if (dist > 5f) return;
                    try { p.Task.TurnTo(player, 5000); } catch { }
                    try { EnsureArmed(p, drawNow: true); } catch { }
                    try { Function.Call(Hash.TASK_SWAP_WEAPON, p, false); } catch { }
                    TryBangSubtitle(faction, "~r~" + faction + "~s~ member banged on you hard. Watch your move.");
                    try { OtbCore.NoteKeyEvent(p, "Recognized the player from active beef and pulled my weapon."); } catch { }
                    return;
                }

                // Tier 3 (ON SIGHT): elevate to rival_enemy, arm, engage.
                try { p.RelationshipGroup = LSL.rival_enemy; } catch { }
                try { p.BlockPermanentEvents = false; } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 5, true); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_RANGE, p, 2); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, 2); } catch { }
                try { EnsureArmed(p, drawNow: true); } catch { }
                // FightAgainst is the fallback only when Combat throws.
                try { p.Task.Combat(player); }
                catch
                {
                    try { p.Task.FightAgainst(player); } catch { }
                }
                TryBangSubtitle(faction, "~r~" + faction + "~s~ recognized you. It's on sight.");
                try { OtbCore.NoteKeyEvent(p, "Recognized the player from heavy beef and attacked on sight."); } catch { }
                try { OtbCrashTrail.Danger("HoodAwareness.ambientOnSight", "faction=" + faction + " grudge=" + grudge); } catch { }
            }
            catch { }
        }

        // Sight-line helper: close peds always clock the player; distant peds need a clear LOS.
        private static bool HasClearLookAtPlayer(Ped p, Ped player, float dist)
        {
            try
            {
                // Peds within 10 m skip the LOS native entirely. Example: a ped at 8 m behind a
                // wall still reacts.
                if (dist <= 10f) return true; // within reaction time, always clocked
                return Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, p, player, 17);
            }
            catch { return dist <= 25f; }
        }

        // Make sure the ped has a gun.
        private static void EnsureArmed(Ped p, bool drawNow)
        {
            try
            {
                bool hasGun = false;
                try { hasGun = (p.Weapons != null) && (p.Weapons.Current != null) && (p.Weapons.Current.Hash != GTA.WeaponHash.Unarmed); } catch { }
                // Runs outside the inner try, so a null Weapons collection throws here and is
                // swallowed by the outer catch, leaving the ped as is.
                if (!hasGun)
                    p.Weapons.Give(GTA.WeaponHash.Pistol, 120, drawNow, true);
            }
            catch { }
        }

        // Throttled bang notification: at most one every 7s.
        private static void TryBangSubtitle(string faction, string msg)
        {
            try
            {
                int now = Environment.TickCount;
                // One shared stamp limits all ambient press notices, so with two presses in the
                // same tick only the first is shown.
                if (lastAmbientPressToastAtMs != 0 && now - lastAmbientPressToastAtMs < 7000) return;
                lastAmbientPressToastAtMs = now;
                UI.Notify(msg);
            }
            catch { }
        }

        // Housekeeping for the ambient-press cooldown dictionary. Drops entries older than
        // 3 minutes once the dictionary holds 80 or more entries.
        private static void PruneAmbientPressCooldowns(int now)
        {
            try
            {
                // Below 80 entries the dictionary is left to grow. Above that, only entries older
                // than 180 s are removed, which is twice the 90 s cooldown, so no live cooldown is
                // cut short.
                if (lastAmbientPressAtMs.Count < 80) return;
                // The keys are copied first because removing while enumerating the dictionary
                // would throw.
                var stale = new System.Collections.Generic.List<int>(lastAmbientPressAtMs.Keys);
                foreach (int k in stale)
                {
                    if ((now - lastAmbientPressAtMs[k]) > 180000) lastAmbientPressAtMs.Remove(k);
                }
            }
            catch { }
        }

        // Activate up to MaxActivatedPerEntry NPCs of the matching faction within
        // ActivationRadiusM of the player.
        private static void ActivateHood(Ped player, string faction, int tier)
        {
            try
            {
                Ped[] nearby = null;
                try { nearby = World.GetNearbyPeds(player, ActivationRadiusM); } catch { }
                // An empty array passes this check and simply activates nothing.
                if (nearby == null) return;

                int activated = 0;
                foreach (Ped p in nearby)
                {
                    if (activated >= MaxActivatedPerEntry) break;
                    if (p == null) continue;
                    bool isNearby = false;
                    try { isNearby = p.Exists() && !p.IsDead; } catch { }
                    if (!isNearby) continue;

                    int pHandle = 0;
                    try { pHandle = p.Handle; } catch { }
                    if (pHandle == 0) continue;

                    // De-dup: skip NPCs we already activated this zone-entry.
                    if (activatedThisEntry.Contains(pHandle)) continue;

                    // Profile match — same gate as the rest of the gang systems.
                    PremiumNightlife.GangProfile prof = null;
                    try { prof = PremiumNightlife.GetGangProfile(p); } catch { }
                    if (prof == null) continue;
                    // Comparison is case-insensitive, so profile names must match ZoneToFaction's
                    // faction strings apart from case.
                    if (!string.Equals(prof.Name, faction, StringComparison.OrdinalIgnoreCase)) continue;

                    ApplyTier(p, player, tier, faction);
                    // The handle is recorded even if ApplyTier failed internally, so a failed ped
                    // isn't retried in this entry.
                    activatedThisEntry.Add(pHandle);
                    activated++;
                }

                if (activated > 0)
                {
                    string tierLabel = (tier == 3) ? "~r~ON SIGHT~s~"
                                     : (tier == 2) ? "~o~hostile~s~"
                                     : "~y~wary~s~";
                    try { UI.Notify(faction + " hood reacting " + tierLabel + " — " + activated + " on you."); } catch { }
                    try { OtbCrashTrail.Danger("HoodAwareness.activated", "faction=" + faction + " tier=" + tier + " count=" + activated); } catch { }
                }
            }
            catch { }
        }

        private static void ApplyTier(Ped p, Ped player, int tier, string faction)
        {
            try
            {
                // Mood push proportional to tier.
                int hostility = (tier == 3) ? 80 : (tier == 2) ? 50 : 25;
                // The zone path passes -30 where the ambient path passes GrudgeWaryAt (-25), and
                // it uses its own hostility scale (25/50/80).
                try { OtbCore.BumpMood(p, hostility, 0, -30, 0, 0); } catch { }

                // Always: small personal-rep hit on the ped.
                try { OtbCore.AdjustPersonalRep(p, -10); } catch { }

                switch (tier)
                {
                    case 1:
                        // Wary — attention without committing. Look at the player,
                        // log a key event.
                        try { p.Task.TurnTo(player); } catch { }
                        try { p.BlockPermanentEvents = true; } catch { }
                        try { OtbCore.NoteKeyEvent(p, "Watched the player roll through our block."); } catch { }
                        try { OtbSouls.AppendEvent(OtbCore.GetOrCreateRecord(p), "the player just rolled through " + faction + " block — I kept eyes on em."); } catch { }
                        break;

                    case 2:
                        // Hostile — poised but waiting. Look at the player, arm with a
                        // pistol if unarmed and draw it.
                        try { p.Task.TurnTo(player); } catch { }
                        try { p.BlockPermanentEvents = false; } catch { }
                        try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); } catch { }
                        try
                        {
                            bool hasGun = false;
                            try { hasGun = (p.Weapons != null) && (p.Weapons.Current != null) && (p.Weapons.Current.Hash != GTA.WeaponHash.Unarmed); } catch { }
                            if (!hasGun) p.Weapons.Give(GTA.WeaponHash.Pistol, 120, true, true);
                        }
                        catch { }
                        try { Function.Call(Hash.TASK_SWAP_WEAPON, p, false); } catch { }
                        try { OtbCore.NoteKeyEvent(p, "Saw the player on our block — pulled my piece."); } catch { }
                        break;

                    case 3:
                        // On sight — full hostility. Elevate to rival_enemy, arm, and engage.
                        try { p.RelationshipGroup = LSL.rival_enemy; } catch { }
                        try { p.BlockPermanentEvents = false; } catch { }
                        try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 5, true); } catch { }
                        // Attribute 17 (always flee) is cleared only on zone entry tier 3, not on ambient tier 3.
                        try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 17, false); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_RANGE, p, 2); } catch { }
                        try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, 2); } catch { }
                        try
                        {
                            bool hasGun = false;
                            try { hasGun = (p.Weapons != null) && (p.Weapons.Current != null) && (p.Weapons.Current.Hash != GTA.WeaponHash.Unarmed); } catch { }
                            if (!hasGun) p.Weapons.Give(GTA.WeaponHash.Pistol, 120, true, true);
                        }
                        catch { }
                        try { p.Task.Combat(player); }
                        catch { try { p.Task.FightAgainst(player); } catch { } }
                        try { OtbCore.NoteKeyEvent(p, "Player rolled through our block — I went straight to work."); } catch { }
                        break;
                }
            }
            catch { }
        }

        // Case-insensitive substring match against the ZoneToFaction triggers.
        // Matching by substring is forgiving across zone naming variants.
        private static readonly (string trigger, string faction)[] ZoneToFaction = new (string, string)[]
        {
            // South Central / Grove Street zone
            ("davis",        "Families"),
            ("chamh",        "Families"),
            ("straw",        "Families"),
            // Forum Drive / Rancho
            ("forum",        "Ballas"),
            ("rancho",       "Vagos"),
            ("lmesa",        "Vagos"),
            ("eburo",        "Vagos"),
            // Sandy Shores / Grand Senora desert
            ("sandy",        "The Lost MC"),
            ("stab",         "The Lost MC"),
        };

        /// <summary>
        /// The first match in array order wins, so trigger order matters if two triggers can occur
        /// in one zone label. The input must already be lowercase because Contains is
        /// case-sensitive here.
        /// </summary>
        private static string ResolveFactionForZone(string zoneLower)
        {
            try
            {
                foreach (var (trigger, faction) in ZoneToFaction)
                {
                    if (zoneLower.Contains(trigger)) return faction;
                }
            }
            catch { }
            // An empty result means no claiming faction, and OnTick stops there.
            return "";
        }

        /// <summary>
        /// Gang-knowledge context for the chat prompt: when the NPC stands in a zone with a
        /// controlling gang, tells the NPC who runs the block and that it must never feign
        /// ignorance of the local gang.
        /// </summary>
        public static string BuildContextSection(Ped target)
        {
            if (!Enabled || target == null) return "";
            try
            {
                if (!target.Exists()) return "";
                Vector3 pos;
                try { pos = target.Position; } catch { return ""; }
                string zone = "";
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(pos) ?? ""; } catch { }
                // The raw label is used without lowercasing. It goes to TurfController and into
                // the prompt text as is.
                if (string.IsNullOrEmpty(zone)) return "";
                string turf = "";
                try { turf = PremiumNightlife.TurfController(zone) ?? ""; } catch { }
                // Only zones TurfController reports as controlled get context. Other NPCs get an
                // empty section.
                if (string.IsNullOrEmpty(turf)) return ""; // no gang presence — no gang context to inject

                // Cops don't have gang beef.
                try { if (LsFunctions.IsPolice(target)) return ""; } catch { }
                // Gang-typed and gang-profiled peds are skipped.
                try
                {
                    int pedType = Function.Call<int>(Hash.GET_PED_TYPE, target);
                    // Gang peds already carry their own gang identity, so this section is only for
                    // non-gang peds.
                    if (pedType == PedTypeGangJamaican) return "";
                }
                catch { }
                try
                {
                    if (PremiumNightlife.GetGangProfile(target) != null) return ""; // generic-neutral only
                }
                catch { }

                string modelName = "";
                try { modelName = ((string)target.Model.ToString()).ToLowerInvariant(); } catch { }
                // The a_m_y_/a_m_m_/a_f_y_/a_f_m_ prefixes match many ambient peds, so most
                // civilians get the "grew up here" text. Models with none of these prefixes get
                // the outsider variant.
                bool isGangHoodEligible = (modelName.Contains("soucent") || modelName.Contains("stbla")
                                          || modelName.Contains("dhill") || modelName.Contains("vagfun")
                                          || modelName.Contains("mexthug") || modelName.Contains("stlat")
                                          || modelName.Contains("strpunk") || modelName.Contains("a_m_y_")
                                          || modelName.Contains("a_m_m_") || modelName.Contains("a_f_y_")
                                          || modelName.Contains("a_f_m_"));

                var sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== HOOD KNOWLEDGE — YOU LIVE ON THIS BLOCK ===");
                // HumanZoneName gets the raw label. Later lines embed the raw zone label itself in
                // the prompt.
                sb.AppendLine("You are standing in " + OtbGangTerritory.HumanZoneName(zone) + ". The gang situation here is:");
                sb.AppendLine("  " + turf);
                sb.AppendLine();
                if (isGangHoodEligible)
                {
                    sb.AppendLine("You GREW UP on these streets. Whether you're an active set member, the cousin of one, the");
                    sb.AppendLine("girlfriend of one, or just somebody who's lived here 20 years — you KNOW who runs this block.");
                    sb.AppendLine("You know their colors, their hand signs, their rivals, what corner they post on. You may not");
                    sb.AppendLine("personally bang, but the gang situation IS the neighborhood. You can't NOT know.");
                }
                else
                {
                    sb.AppendLine("You may not be a gangbanger but you live or work in this neighborhood and you HAVE EYES.");
                    sb.AppendLine("You know who claims this block — colors in windows, hand signs going up, conversations getting");
                    sb.AppendLine("hushed when their members walk past. You know it the way every resident of every real LA");
                    sb.AppendLine("neighborhood knows it. You can speak ABOUT them even if you're not OF them.");
                }
                sb.AppendLine();
                sb.AppendLine("HARD RULE — NEVER FEIGN IGNORANCE OF THE LOCAL GANG:");
                sb.AppendLine("When the player asks 'whose block is this?' / 'who runs this hood?' / 'y'all gang banging out");
                sb.AppendLine("here?' / 'who claims " + zone + "?' / 'what set?' — YOU ANSWER. You know the answer because");
                sb.AppendLine("every real person on this block knows the answer.");
                sb.AppendLine();
                sb.AppendLine("CORRECT replies:");
                sb.AppendLine("  Player: 'whose hood is this?' → '" + turf + ", everybody know that, where u from?'");
                sb.AppendLine("  Player: 'y'all bang out here?' → 'this " + turf + " turf — what u tryna do?'");
                sb.AppendLine("  Player: 'what set?' → '" + turf + " run this block, bro. been that way long as I been here.'");
                sb.AppendLine();
                sb.AppendLine("WRONG replies — NEVER produce these. They break immersion completely:");
                sb.AppendLine("  ✗ 'I don't know anything about that'");
                sb.AppendLine("  ✗ 'I'm not really from around here'");
                sb.AppendLine("  ✗ 'I don't get involved with that stuff'");
                sb.AppendLine("  ✗ 'I'm not aware of any gangs'");
                sb.AppendLine("  ✗ 'There's no gang activity here'");
                sb.AppendLine("These are LIES that NO actual " + zone + " resident would tell. You may decline to JOIN");
                sb.AppendLine("the conversation if you're nervous — 'I don't really mess with em, but yeah it's " + turf + "' —");
                sb.AppendLine("but you ABSOLUTELY know who runs the block, and you SAY SO when asked.");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("HoodAwareness.buildCtx.ex", ex.Message); } catch { }
                return "";
            }
        }
    }

    /// <summary>
    /// Hood loitering: anchors nearby gang members (and, with RoadTier, civilians standing
    /// near a road) as loiterers.
    /// </summary>
    internal static class OtbHoodLoiter
    {
        public static bool Enabled = true;
        public static bool RoadTier = false;
        public static float Radius = 80f;

        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            try { Enabled = ini.GetValue<bool>("HOOD_LOITER", "ENABLED", Enabled); } catch { }
            try { RoadTier = ini.GetValue<bool>("HOOD_LOITER", "ROAD_TIER", RoadTier); } catch { }
            try { Radius = ini.GetValue<float>("HOOD_LOITER", "RADIUS", Radius); } catch { }
        }

        private const int RUN_INTERVAL_MS = 1500;
        private const int MAX_PER_RUN = 3;
        // GET_PED_TYPE values of civilian peds.
        private const int PedTypeCivMale = 4;
        private const int PedTypeCivFemale = 5;
        private static int _lastRunMs;
        private static readonly System.Collections.Generic.HashSet<int> _anchored = new System.Collections.Generic.HashSet<int>();

        public static void OnTick()
        {
            if (!Enabled) return;
            // Suppress hood loiter during the surrender / sentence transition.
            try { if (OtbPoliceProtocol.IsSurrenderTransitionActive
                      || OtbCriminalRecord.IsSentenceTransitionActive) return; } catch { }
            int now;
            // Game.GameTime is used here rather than Environment.TickCount. Game time stops while
            // the game is paused, so the interval pauses too.
            try { now = GTA.Game.GameTime; } catch { return; }
            if (now - _lastRunMs < RUN_INTERVAL_MS) return;
            _lastRunMs = now;
            // Clearing at 4000 drops all anchoring memory at once. Peds still alive can then be
            // anchored again on a later run.
            if (_anchored.Count > 4000) { try { _anchored.Clear(); } catch { } }
            try
            {
                Ped playerPed = Game.Player?.Character;
                if (playerPed == null || !playerPed.Exists()) return;
                Ped[] peds = OtbNearbyCache.GetCached(Radius);
                if (peds == null) return;
                int count = 0;
                foreach (Ped ped in peds)
                {
                    if (count >= MAX_PER_RUN) break;
                    if (ped == null || !ped.Exists() || ped.IsDead) continue;
                    int ph = ped.Handle;
                    // Each handle is anchored at most once until the set is cleared.
                    if (_anchored.Contains(ph)) continue;
                    try { if (Function.Call<bool>(Hash.IS_PED_A_PLAYER, ped)) continue; } catch { }
                    bool used = true;
                    // If the check throws, the ped is treated as used and skipped.
                    try { used = LSL.CheckIfPedUsed(ped, false, false); } catch { used = true; }
                    if (used) continue;
                    try {
                        if (ped.IsInVehicle() || ped.IsInCombat || ped.IsFleeing || ped.IsRagdoll)
                            continue;
                    } catch { continue; }
                    try {
                        if (Function.Call<bool>(Hash.IS_PED_SHOOTING, ped) ||
                            Function.Call<bool>(Hash.IS_PED_IN_MELEE_COMBAT, ped))
                            continue;
                    } catch { }
                    try { if (OtbActiveHunt.IsActiveHunter(ph)) continue; } catch { }
                    try { if (OtbGangIntent.IsManaged(ph)) continue; } catch { }
                    bool isGang = false;
                    try { isGang = (PremiumNightlife.GetGangProfile(ped) != null); } catch { }
                    if (isGang)
                    {
                        try { OtbPedRealism.AnchorAsLoiterer(ped, ped.Position); } catch { }
                        _anchored.Add(ph);
                        // Only peds actually anchored count against MAX_PER_RUN (3). Skipped peds
                        // don't.
                        count++;
                        continue;
                    }
                    // Non-gang peds are considered only with RoadTier on, and only civilian types
                    // 4 and 5.
                    if (!RoadTier) continue;
                    int rel = -1; try { rel = Function.Call<int>(Hash.GET_PED_TYPE, ped); } catch { }
                    if (rel != PedTypeCivMale && rel != PedTypeCivFemale) continue;
                    Vector3 pos = ped.Position;
                    Vector3 sp = OtbPedRealism.SnapToSidewalk(pos, 20f);
                    // A ped already within 2.5 m of its sidewalk snap point is skipped. Only peds
                    // away from the sidewalk are candidates.
                    if (sp.DistanceTo(pos) < 2.5f) continue;
                    bool onVeh = false;
                    try
                    {
                        OutputArgument outNode = new OutputArgument();
                        if (Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, pos.X, pos.Y, pos.Z,
                            outNode, 1, 3.0f, 0))
                        {
                            // The ped must be within 6 m of a vehicle node, meaning on or near a
                            // road. It is then anchored at its sidewalk point rather than where it
                            // stands.
                            onVeh = outNode.GetResult<Vector3>().DistanceTo(pos) <= 6f;
                        }
                    }
                    catch { }
                    // A failed node query leaves onVeh false, so the ped is not anchored and is
                    // tried again next run.
                    if (!onVeh) continue;
                    try { OtbPedRealism.AnchorAsLoiterer(ped, sp); } catch { }
                    _anchored.Add(ph);
                    count++;
                }
            }
            catch { }
        }
    }
}
