using System;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace RaldaLia
{
    /// <summary>
    /// B1 (Stage 2 / Phase P1): witness reactions to any targeted-anim action.
    ///
    /// Fires for anything that counts as a targeted physical interaction
    /// with another NPC (hostile or friendly). Scans for nearby peds and
    /// routes a reaction by their social role: gang-allies of the actor
    /// laugh; gang-allies of the target turn on the actor; cops turn and
    /// point, and severe attacks are reported as assault; bystanders glance
    /// and either phone-film or flee.
    ///
    /// Doesn't add new AI — just re-fires existing primitives (turn-to-face,
    /// smart flee, gesture anims, gossip broadcast) with per-role gating and
    /// a global throttle so the same slap doesn't trigger every witness.
    /// </summary>
    internal static class OtbAnimWitness
    {
        private const float WITNESS_RANGE_M = 15f;
        private const int MAX_WITNESS_REACTIONS = 6;
        private const int FIRE_THROTTLE_MS = 1500;
        public static bool Enabled = true;
        private static int lastFireAtMs = 0;

        /// <summary>
        /// Public hook for targeted anims.
        /// Routes witness reactions based on each witness's social role
        /// relative to actor and targetPed.
        /// </summary>
        public static void OnTargetedAnimFired(Ped actor, Ped targetPed, string intent)
        {
            // Disabled means no scan, no gossip, no assault report, and the throttle stamp stays
            // unchanged.
            if (!Enabled) return;
            if (actor == null || targetPed == null) return;
            // The throttle runs on game time. The subtraction stays correct even if the counter
            // wraps.
            int now = Game.GameTime;
            if (now - lastFireAtMs < FIRE_THROTTLE_MS) return;
            // The stamp is set before any work. A scan that throws part-way still blocks the next
            // 1500 ms, and an action inside that window gets no witnesses at all, whichever actor
            // fired it.
            lastFireAtMs = now;

            try
            {
                // The scene is captured once, at fire time, so any assault report names where the
                // target stood, even if peds move during the reactions.
                Vector3 scenePos = targetPed.Position;
                int actorHandle = actor.Handle;
                int targetHandle = targetPed.Handle;
                // An intent missing from both lists gives hostile=false, friendly=false and
                // severity 0. Witnesses are still counted for it, but they neither animate nor
                // gossip.
                bool hostile = IsHostile(intent);
                bool friendly = IsFriendly(intent);
                int severity = SeverityFor(intent);

                try { OtbCrashTrail.Danger("AnimWitness.scan", "intent=" + intent + " hostile=" + hostile + " sev=" + severity); } catch { }

                string actorName = SafeName(actor);
                string targetNameForGossip = SafeName(targetPed);
                // Built once per scan. It is empty for intents without a phrase, and an empty
                // phrase suppresses every broadcast below.
                string gossipPhrase = BuildGossipPhrase(actorName, targetNameForGossip, intent);

                Ped[] nearby = null;
                // The scan is centred on the actor, not on the target's scene position, within 15
                // m.
                try { nearby = World.GetNearbyPeds(actor, WITNESS_RANGE_M); } catch { }
                // A failed scan ends here, so no reaction log line and no assault report follow.
                if (nearby == null) return;

                // Counts witnesses handed to TriggerReaction, whether or not any animation
                // actually ran.
                int reacted = 0;
                // Resolve the target's gang membership once so cops can
                // factor it into the severity-check at the end.
                bool actorIsGang = false;
                try
                {
                    // This flag is filled from targetPed's profile and is passed to ReportAssault
                    // as its gang argument.
                    var actorGang = PremiumNightlife.GetGangProfile(targetPed);
                    actorIsGang = (actorGang != null);
                }
                catch { }

                foreach (Ped w in nearby)
                {
                    // The cap of 6 counts only witnesses that pass every skip below. Skipped peds
                    // do not use up the budget, and which 6 react follows the order GetNearbyPeds
                    // returns.
                    if (reacted >= MAX_WITNESS_REACTIONS) break;
                    if (w == null) continue;
                    bool wExists = false;
                    // Any engine exception here is treated as "not a valid witness". Player
                    // characters never react.
                    try { wExists = w.Exists() && !w.IsDead && !w.IsPlayer; } catch { }
                    if (!wExists) continue;

                    int wHandle = 0;
                    try { wHandle = w.Handle; } catch { }
                    // Handle 0 means the read failed. The actor and target are never their own
                    // witnesses.
                    if (wHandle == 0 || wHandle == actorHandle || wHandle == targetHandle) continue;
                    // Skip the currently-locked speaker of any active live
                    // dialog so a witness reaction never interrupts a
                    // conversation.
                    try
                    {
                        if (wHandle == PremiumLiveDialog.GetLockedPedHandlePublic())
                            continue;
                    }
                    catch { }

                    // Classification happens per witness, before the reaction, so one scan can mix
                    // cops, allies and bystanders.
                    WitnessKind kind = ClassifyWitness(w, actor, targetPed);
                    try
                    {
                        TriggerReaction(w, actor, targetPed, scenePos, kind, hostile, friendly, intent);
                    }
                    catch { }
                    // Incremented even if TriggerReaction threw, so a failed reaction still uses a
                    // slot and still satisfies the reacted > 0 check for the assault report.
                    reacted++;

                    // Gossip-event broadcast: friendly acts spread from any
                    // witness; hostile acts only from witnesses in the life.
                    try
                    {
                        var witnessRec = OtbCore.GetOrCreateRecord(w);
                        if (witnessRec != null && !string.IsNullOrEmpty(gossipPhrase))
                        {
                            // Friendly acts spread from every counted witness. Hostile acts spread
                            // only where IsInTheLife returns true, and a failure in that check
                            // counts as false.
                            bool witnessInLife = !hostile; // friendly anims don't need life-gating.
                            if (hostile)
                            {
                                try { witnessInLife = OtbSouls.IsInTheLife(w); } catch { witnessInLife = false; }
                            }
                            if (witnessInLife)
                                OtbGossip.BroadcastEvent(witnessRec, gossipPhrase, severity, hostile);
                        }
                    }
                    catch { }
                }
                try { OtbCrashTrail.Log("AnimWitness.reactions", "n=" + reacted); } catch { }

                // Cop-witness severity hook: a violent act (severity ≥ 3)
                // observed by at least one witness fires a real
                // OtbPoliceTactical.ReportAssault so the cop-alertness layer
                // actually rises. Lower severity (1-2) is gossip-only.
                if (hostile && severity >= 3 && reacted > 0)
                {
                    try { OtbPoliceTactical.ReportAssault(scenePos, actorIsGang, severity, targetHandle); } catch { }
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("AnimWitness.ex", ex.Message); } catch { } }
        }

        private enum WitnessKind
        {
            Bystander,
            ActorGangAlly,
            TargetGangAlly,
            Cop
        }

        /// <summary>
        /// Precedence is cop, then ally of the actor, then ally of the target. Anything unresolved,
        /// including exceptions, falls back to Bystander.
        /// </summary>
        private static WitnessKind ClassifyWitness(Ped witness, Ped actor, Ped targetPed)
        {
            try
            {
                // Cop catches first (their role overrides gang colors).
                try
                {
                    // The cop test comes first and fails quietly: if the native call throws,
                    // classification moves on to the gang comparison.
                    int wType = Function.Call<int>((Hash)0x7DBDD04862D95F04UL, witness);
                    int copType = Function.Call<int>(Hash.GET_HASH_KEY, "COP");
                    if (wType == copType) return WitnessKind.Cop;
                }
                catch { }

                string wGang = TryGangSetKey(witness);
                string aGang = TryGangSetKey(actor);
                string tGang = TryGangSetKey(targetPed);
                // An empty witness key means no gang. Without this guard, two gangless peds would
                // compare "" == "" and count as allies.
                if (!string.IsNullOrEmpty(wGang))
                {
                    // The actor is checked first, so a witness sharing a gang with both actor and
                    // target is treated as the actor's ally.
                    if (wGang == aGang) return WitnessKind.ActorGangAlly;
                    if (wGang == tGang) return WitnessKind.TargetGangAlly;
                }
            }
            catch { }
            return WitnessKind.Bystander;
        }

        private static string TryGangSetKey(Ped p)
        {
            try
            {
                var prof = PremiumNightlife.GetGangProfile(p);
                // The gang key is the profile's ToString() text, and allies are matched by string
                // equality on it.
                if (prof != null) return prof.ToString();
            }
            catch { }
            return "";
        }

        private static void TriggerReaction(Ped witness, Ped actor, Ped targetPed, Vector3 scenePos,
                                              WitnessKind kind, bool hostile, bool friendly, string intent)
        {
            // An unknown intent produces no animation, though the caller still counts the witness.
            if (!hostile && !friendly) return;

            int wh = witness.Handle;
            if (hostile)
            {
                switch (kind)
                {
                    // The cop turn reuses FIRE_THROTTLE_MS as its duration (1500 ms), which lines
                    // up with the window before the next scan can fire.
                    case WitnessKind.Cop:
                        // Turn toward the actor for the throttle window, then point.
                        try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, witness, actor, FIRE_THROTTLE_MS); } catch { }
                        try { OtbAnimDispatcher.Play(witness, Dicts.GestureMpArmIG, Dicts.MpArmIG, "point_at", -1); } catch { }
                        break;

                    case WitnessKind.TargetGangAlly:
                        // Short stare at the actor, a challenge gesture, then
                        // a combat-attribute nudge.
                        try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, witness, actor, 800); } catch { }
                        try { OtbAnimDispatcher.Play(witness, Dicts.GestureMpArmIG, Dicts.MpArmIG, "what", -1); } catch { }
                        try { Function.Call((Hash)0xBC9AE166038A5CECUL, witness, 7, 0); } catch { }
                        break;

                    case WitnessKind.ActorGangAlly:
                        // Allies of the actor laugh along.
                        try { OtbAnimDispatcher.Play(witness, Dicts.GestureMpArmIG, Dicts.MpArmIG, "laugh", -1); } catch { }
                        break;

                    case WitnessKind.Bystander:
                    default:
                        // Brief look-at, then either film it on the phone
                        // or flee from the actor.
                        try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, witness, targetPed, 600); } catch { }
                        // A fresh Random is seeded with handle + TickCount, so bystanders created
                        // in the same tick still draw different rolls. The split is 50/50: 0–49
                        // films, 50–99 flees.
                        int roll = new Random(wh + Environment.TickCount).Next(0, 100);
                        if (roll < 50)
                        {
                            try { OtbAnimDispatcher.Play(witness, Dicts.CellphoneBeast, Dicts.Cellphone, "look_phone", 4500); } catch { }
                        }
                        else
                        {
                            // The bystander flees from the actor, not the target: 8 m for 4000 ms.
                            try { Function.Call(Hash.TASK_SMART_FLEE_PED, witness, actor, 8.0f, 4000, false, false); } catch { }
                        }
                        break;
                }
            }
            else if (friendly)
            {
                // Friendly anim — witnesses just glance, no flight, no phone.
                // Brief turn-to-face + nod.
                try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, witness, actor, 700); } catch { }
                try { OtbAnimDispatcher.Play(witness, Dicts.GestureMpArmIG, Dicts.MpArmIG, "nod", -1); } catch { }
            }
        }

        private static bool IsHostile(string intent)
        {
            // Matching ignores case, and a null intent is treated as empty, so it counts as
            // neither hostile nor friendly.
            string k = (intent ?? "").ToLowerInvariant();
            return k == "slap" || k == "slap_hard" || k == "punch" || k == "punch_left" ||
                   k == "uppercut" || k == "kick" || k == "kick_low" || k == "stomp" ||
                   k == "shove" || k == "headbutt" ||
                   k == "pistol_whip" || k == "spit" || k == "choke" ||
                   k == "middle_finger" || k == "flip_off" || k == "crotch_grab";
        }

        private static bool IsFriendly(string intent)
        {
            string k = (intent ?? "").ToLowerInvariant();
            return k == "hug" || k == "handshake" || k == "fist_bump" || k == "dap" ||
                   k == "high_five" || k == "pat_back" || k == "kiss_cheek" || k == "kiss" ||
                   k == "wave_hello" || k == "salute" || k == "bow" || k == "clap";
        }

        /// <summary>
        /// The returned range is 0–3. Only severity 3 combined with a hostile intent can reach
        /// ReportAssault.
        /// </summary>
        private static int SeverityFor(string intent)
        {
            // Severity tier drives whether witnesses escalate (cop tactical
            // alertness rises only for sev≥3).
            string k = (intent ?? "").ToLowerInvariant();
            switch (k)
            {
                case "slap":
                case "spit":
                case "middle_finger":
                case "flip_off":
                case "crotch_grab":
                case "shove":
                    return 1;
                case "punch":
                case "punch_left":
                case "kick_low":
                case "headbutt":
                    return 2;
                case "slap_hard":
                case "uppercut":
                case "kick":
                case "stomp":
                case "choke":
                case "pistol_whip":
                    return 3;
                // Friendlies don't escalate police — low values keep them inert.
                case "hug":
                case "handshake":
                case "fist_bump":
                case "dap":
                case "high_five":
                case "pat_back":
                case "kiss_cheek":
                case "kiss":
                    return 1;
                // Unlisted intents, including friendly ones absent from the cases above, get 0.
                default:
                    return 0;
            }
        }

        private static string SafeName(Ped p)
        {
            try
            {
                var rec = OtbCore.GetOrCreateRecord(p);
                if (rec != null && !string.IsNullOrEmpty(rec.AssignedName)) return rec.AssignedName;
            }
            catch { }
            // Used whenever a record or its name is missing, so gossip phrases always have a name
            // in them.
            return "somebody";
        }

        /// <summary>
        /// Builds the witness-gossip phrase for an intent. Empty string for
        /// intents without a phrase.
        /// </summary>
        private static string BuildGossipPhrase(string actorName, string targetName, string intent)
        {
            // Casing is normalised the same way as IsHostile/IsFriendly, so a phrase exists
            // exactly for the listed keys.
            string k = (intent ?? "").ToLowerInvariant();
            switch (k)
            {
                case "slap":
                case "slap_hard":
                    return actorName + " slapped the shit out of " + targetName + " out on the block, I saw the whole thing";
                case "punch":
                case "punch_left":
                case "uppercut":
                    return actorName + " caught " + targetName + " with a clean shot, dropped him";
                case "kick":
                case "kick_low":
                case "stomp":
                    return actorName + " was stomping on " + targetName + ", that was ugly";
                case "shove":
                    return actorName + " shoved " + targetName + ", looked like beef was 'bout to pop off";
                case "spit":
                    return actorName + " straight spit on " + targetName + ", that's wild disrespect";
                case "headbutt":
                    return actorName + " headbutted " + targetName + " in broad daylight";
                case "pistol_whip":
                    return actorName + " pistol-whipped " + targetName + " in front of everybody";
                case "choke":
                    return actorName + " had " + targetName + " in a chokehold, almost lights out";
                case "middle_finger":
                case "flip_off":
                case "crotch_grab":
                    return actorName + " threw up the finger at " + targetName + ", felt some type of way";
                case "hug":
                    return "saw " + actorName + " out here hugging " + targetName + ", looked like family";
                case "handshake":
                case "fist_bump":
                case "dap":
                    return actorName + " gave " + targetName + " dap, must be tight like that";
                case "high_five":
                    return actorName + " and " + targetName + " just high-fived on the block, big love";
                case "pat_back":
                    return "saw " + actorName + " patting " + targetName + " on the back, real ones";
                case "kiss_cheek":
                case "kiss":
                    return actorName + " kissed " + targetName + " out here, that's the move";
                default:
                    return "";
            }
        }
    }
}
