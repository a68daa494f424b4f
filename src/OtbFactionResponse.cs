/*
 * Turns an attack on a gang member into group retaliation, and lets the player buy peace back with
 * cash. ReinforceFactionAgainstPlayer looks up the victim's gang profile and scans peds near the
 * victim for members of the same gang, matching names without regard to case. It sets up to
 * MaxReinforcers of them on the player, then starts a shared cooldown and worsens that gang's
 * grudge by 10. ExecutePeaceOffering moves cash from the player to the target and feeds the amount
 * into personal rep, mood, gang grudge, memory and gossip. Nearly every external call has its own
 * try, so one failure skips only that step.
 */
using System;
using GTA;
using GTA.Native;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// Verb 1: FACTION REINFORCEMENT — when the player attacks a faction NPC,
    /// nearby same-faction NPCs reinforce.
    /// </summary>
    internal static class OtbFactionResponse
    {
        /// <summary>
        /// Setting Enabled to false, or MaxReinforcers to 0 or below, makes
        /// ReinforceFactionAgainstPlayer return before any lookup.
        /// </summary>
        public static bool Enabled = true;
        public static int MaxReinforcers = 3;
        public static float ReinforceRadiusM = 30.0f;
        /// <summary>
        /// Environment.TickCount of the last call that called up at least one ped; 0 means none
        /// yet, so the first call is never throttled.
        /// </summary>
        private static int lastReinforceAtMs = 0;
        private const int REINFORCE_COOLDOWN_MS = 8000;

        public static void ReinforceFactionAgainstPlayer(GTA.Ped victim, string trigger)
        {
            if (!Enabled || MaxReinforcers <= 0) return;
            if (victim == null) return;
            try
            {
                int now = Environment.TickCount;
                // 8 s cooldown: a reinforce at 5000 followed by a call at 12000 gives 7000 < 8000,
                // so the call returns. Subtracting int tick counts in the default unchecked
                // context keeps the difference correct across TickCount wraparound.
                if (lastReinforceAtMs != 0 && (now - lastReinforceAtMs) < REINFORCE_COOLDOWN_MS) return;

                PremiumNightlife.GangProfile victimGp = null;
                try { victimGp = PremiumNightlife.GetGangProfile(victim); } catch { }
                // Victims without a gang profile trigger nothing; the profile's Name is the key
                // used below to match allies and to adjust the grudge.
                if (victimGp == null) return;

                GTA.Ped p = null;
                try { p = LSL.player?.Character; } catch { return; }
                if (p == null || !p.Exists()) return;

                Vector3 victimPos = Vector3.Zero;
                try { victimPos = victim.Position; } catch { }

                // The search is centred on the victim, not the player, within ReinforceRadiusM
                // metres; the victim and the player are skipped in the loop.
                var pool = World.GetNearbyPeds(victim, ReinforceRadiusM);
                if (pool == null) return;

                int calledUp = 0;
                foreach (var npc in pool)
                {
                    // Stops once MaxReinforcers peds are called, so the order of the pool decides
                    // which peds respond.
                    if (calledUp >= MaxReinforcers) break;
                    if (npc == null) continue;
                    bool alive = false;
                    try { alive = npc.Exists() && !npc.IsDead; } catch { }
                    if (!alive) continue;
                    if (npc == victim) continue;
                    if (npc == p) continue;

                    PremiumNightlife.GangProfile npcGp = null;
                    try { npcGp = PremiumNightlife.GetGangProfile(npc); } catch { }
                    if (npcGp == null) continue;
                    if (!string.Equals(npcGp.Name, victimGp.Name, StringComparison.OrdinalIgnoreCase)) continue;

                    try
                    {
                        // Moving the ped into the rival_enemy group and clearing
                        // BlockPermanentEvents lets it treat the player as hostile. The flee and
                        // combat calls that follow adjust how it fights before the combat task is
                        // issued.
                        npc.RelationshipGroup = LSL.rival_enemy;
                        npc.BlockPermanentEvents = false;
                        Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, npc, 0, false);
                        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, npc, (int)46, true);
                        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, npc, (int)5, true);
                        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, npc, (int)17, false);
                        Function.Call(Hash.SET_PED_COMBAT_RANGE, npc, 2);
                        Function.Call(Hash.SET_PED_COMBAT_ABILITY, npc, 2);
                        try
                        {
                            bool hasWeapon = false;
                            try { hasWeapon = (npc.Weapons != null && npc.Weapons.Current != null && npc.Weapons.Current.Hash != WeaponHash.Unarmed); }
                            catch { }
                            // Armed peds keep their weapon; unarmed ones get a pistol with 120
                            // rounds. If reading Weapons throws, hasWeapon stays false, so a
                            // pistol is given.
                            if (!hasWeapon) npc.Weapons.Give(WeaponHash.Pistol, 120, true, true);
                        }
                        catch { }
                        // FightAgainst is used only when Combat throws.
                        try { npc.Task.Combat(p); } catch { try { npc.Task.FightAgainst(p); } catch { } }
                    }
                    catch { }
                    // The ped is counted even if its setup threw partway, because the inner catch
                    // swallows the error before this line.
                    calledUp++;
                }

                if (calledUp > 0)
                {
                    // The cooldown starts only when someone was called up, so a scan that finds
                    // nobody can be repeated at once.
                    lastReinforceAtMs = now;
                    try { UI.Notify("~r~The set is on you.~s~ " + calledUp + " of " + victimGp.Name + " on the move."); } catch { }
                    try { OtbCrashTrail.Danger("FactionResponse.reinforce", victimGp.Name + " count=" + calledUp + " trigger=" + trigger); } catch { }
                    // Reinforcement moves the grudge by -10, the opposite sign from the positive
                    // adjustment a peace offering makes.
                    try { OtbFactionGrudges.AdjustGrudge(victimGp.Name, -10); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Verb 5: PEACE OFFERING — the player hands cash to an NPC to squash
        /// the beef. Improves personal rep and mood, and the grudge with
        /// their faction.
        /// </summary>
        public static void ExecutePeaceOffering(GTA.Ped target, int cashAmount)
        {
            if (target == null || !target.Exists()) return;
            try
            {
                // Zero or negative amounts are rejected before any money moves, so a negative
                // value can never credit the player.
                if (cashAmount <= 0)
                {
                    try { UI.Notify("~o~Peace offer: no amount specified."); } catch { }
                    return;
                }

                // Check the player's balance. Don't let the script debit
                // cash the player doesn't have.
                int playerCash = 0;
                // If reading Money throws, playerCash stays 0 and any positive offer is refused.
                try { playerCash = Game.Player.Money; } catch { }
                if (playerCash < cashAmount)
                {
                    try { UI.Notify("~r~Peace offer failed:~s~ you only have $" + playerCash + ", short by $" + (cashAmount - playerCash)); } catch { }
                    return;
                }

                try { Game.Player.Money -= cashAmount; } catch { }
                try { target.Money = System.Math.Max(0, target.Money + cashAmount); } catch { }

                // Rep rises one point per $100, capped at 50: $1,250 gives 12, $5,000 or more
                // gives 50, and under $100 gives 0.
                int repDelta = System.Math.Min(50, cashAmount / 100);
                try { OtbCore.AdjustPersonalRep(target, repDelta); } catch { }
                try { OtbCore.BumpMood(target, anger: -25, trust: +15); } catch { }

                try
                {
                    var gp = PremiumNightlife.GetGangProfile(target);
                    if (gp != null)
                    {
                        // The grudge improves one point per $200, capped at 40: $1,250 gives 6. It
                        // applies only when the target has a gang profile.
                        int grudgeDelta = System.Math.Min(40, cashAmount / 200);
                        OtbFactionGrudges.AdjustGrudge(gp.Name, grudgeDelta);
                    }
                }
                catch { }

                try
                {
                    string beat = "Player came back with $" + cashAmount + " to make it right with us.";
                    OtbCore.NoteKeyEvent(target, beat);
                    var rec = OtbCore.GetOrCreateRecord(target);
                    try { OtbSouls.AppendEvent(rec, "the player slid me $" + cashAmount + " to squash the beef"); } catch { }
                    // Gossip weight is 25 plus one per $250, capped at 80: $1,250 gives 30, and
                    // $13,750 or more gives 80.
                    try { OtbGossip.BroadcastEvent(rec, "player slid me $" + cashAmount + " to make it right — square", System.Math.Min(80, 25 + cashAmount / 250), false); } catch { }
                }
                catch { }

                try
                {
                    // The wording reads target.Money after the credit above, so "the set" is the
                    // usual text. If the handoff animation throws, a plain notification is shown
                    // instead.
                    PremiumLiveDialog.PlayHandoffAnimationPublic(target, "cash", "~g~Peace offer:~s~ $" + cashAmount + " to " + (target.Money > 0 ? "the set" : "this person") + ".", false);
                }
                catch
                {
                    try { UI.Notify("~g~Peace offer:~s~ $" + cashAmount + " accepted."); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { UI.Notify("~r~Peace offer error: " + ex.Message); } catch { }
            }
        }
    }
}
