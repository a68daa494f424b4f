using System;
using GTA;
using GTA.Math;
using GTA.Native;
using LSL = RaldaLia.LSL;
using System.Windows.Forms;

namespace RaldaLia
{
    /// <summary>
    /// V3.3 Hot Coffee — local seduction mini-game.
    /// When the player is close (≤2.5m) to a woman on foot, a short scene
    /// can start: the screen fades, both peds play a shared scenario, then
    /// a second scenario, and the scene wraps up. A finished scene raises
    /// her Interest, updates her tier and grants followers.
    /// </summary>
    internal static class OtbHotCoffee
    {
        // V3.4: enabled by default — engages when player is near a high-
        // tier woman (Girlfriend / Hooker / Stripper / Steady / Soulmate).
        public static bool Enabled = true;
        // V3.5.3: ActivateKey was E but B is less likely to collide with
        // game defaults / other scripts. Player's Hot Coffee key.
        public static Keys ActivateKey = Keys.B;

        /// <summary>
        /// Scene state is static, so only one Hot Coffee scene can run at a time; every exit
        /// through EndScene resets all of these fields together.
        /// </summary>
        private static bool sceneActive = false;
        private static int sceneStartedAtMs = 0;
        /// <summary>
        /// The scene runs through stages 1 and 2 only; 0 means no scene, and NextStage treats any
        /// value past 2 as the finish.
        /// </summary>
        private static int sceneStage = 0;             // 0=initial prompt, 1=walking,2=seated
        private static Ped sceneTarget = null;
        private static string sceneTargetName = "";
        private static string sceneTargetKind = "";    // "girlfriend" | "hooker" | "stripper" | "civilian"
        private static int sceneCostPaid = 0;
        private static int lastKeyAtMs = 0;
        private static readonly Random rng = new Random(Environment.TickCount + 101);

        // V3.5.2: real GTA scenarios — both peds play the same scenario
        // in place and idle together.
        private static readonly string[] STAGE_1_SCENARIOS = new string[]
        {
            "WORLD_HUMAN_AA_COFFEE",          // coffee station near you
            "WORLD_HUMAN_SUNBATHE_BACK",      // sunbathe spot
            "WORLD_HUMAN_SEAT_LEDGE"          // ledge/bench hang-out
        };
        private static readonly string[] STAGE_2_SCENARIOS = new string[]
        {
            "WORLD_HUMAN_SUNBATHE_BACK",
            "WORLD_HUMAN_DRINKING"
        };

        /// <summary>
        /// Call this every frame. It handles the ESC cancel and the timed advance, so a scene moves
        /// on even when no key is pressed.
        /// </summary>
        public static void Tick()
        {
            if (!Enabled) return;
            try
            {
                // Every scene timestamp comes from Game.GameTime, so the 5s and 14s limits follow
                // game time, not wall-clock time.
                int now = Game.GameTime;
                // ESC mid-scene ends it
                if (now - lastKeyAtMs > 300)
                {
                    // The 300 ms gate stops one held ESC press from firing on several frames in a
                    // row.
                    if (sceneActive && Game.IsKeyPressed(Keys.Escape))
                    {
                        lastKeyAtMs = now;
                        EndScene(cancelled: true);
                    }
                    // Shift is excluded so that Shift+B, which opens the drug menu, does not
                    // also start or advance a scene.
                    else if (Game.IsKeyPressed(ActivateKey) && !Game.IsKeyPressed(Keys.ShiftKey))
                    {
                        lastKeyAtMs = now;
                        if (sceneActive) NextStage(); else TryStartScene();
                    }
                }
                // Auto-progress: stage 2 after 5s, end after 14s
                if (sceneActive)
                {
                    // Elapsed time counts from the scene start, not from the stage change. Stage 2
                    // therefore lasts roughly 14 s minus the moment stage 1 ended, which is about
                    // 9 s.
                    int elapsed = now - sceneStartedAtMs;
                    // NextStage blocks for 800 ms on the fade, and the else-if stops this same
                    // tick from also ending the scene.
                    if (elapsed > 5000 && sceneStage == 1)
                        NextStage();
                    else if (elapsed > 14000 && sceneStage == 2)
                        EndScene(cancelled: false);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("HotCoffee.tick.fail", ex.Message); } catch { } }
        }

        // V3.4 milestone entry — auto-starts a Hot Coffee scene with the
        // given ped at GF tier. No E/button handling here; the scene
        // keybind still works for retry.
        public static void StartSceneFromMilestone(Ped target, string targetName)
        {
            try
            {
                if (target == null) return;
                // A second start request while a scene runs is ignored, not queued, so the first
                // target keeps the scene.
                if (sceneActive) return; // already running
                sceneTarget = target;
                sceneTargetName = !string.IsNullOrEmpty(targetName) ? targetName : "her";
                // The milestone path skips the acceptance roll and the payment, so sceneCostPaid
                // stays 0.
                sceneTargetKind = "girlfriend"; // milestone fires at GF tier
                sceneActive = true;
                sceneStartedAtMs = Game.GameTime;
                sceneStage = 1;
                sceneCostPaid = 0;
                UI.Notify("~b~" + sceneTargetName + ":~s~ \"let's get out of here\"  E next  ESC stop");
                // The player can be null here. The target still plays the scenario and only the
                // player's half is skipped.
                Ped ply = LSL.player?.Character;
                try
                {
                    if (target != null) Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, target, ply, 1500);
                    if (target != null) Function.Call(Hash.SET_PED_KEEP_TASK, target, true);
                }
                catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 700); } catch { }
                // Script.Wait blocks this script for 800 ms. The fade-out of 700 ms finishes
                // first, so the teleport-free scenario swap happens on a black screen.
                GTA.Script.Wait(800);
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 500); } catch { }
                string scenario = STAGE_1_SCENARIOS[rng.Next(STAGE_1_SCENARIOS.Length)];
                PlayScenarioOnPed(target, scenario);
                if (ply != null) PlayScenarioOnPed(ply, scenario);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("HotCoffee.FromMilestone.fail", ex.Message); } catch { } }
        }

        /// <summary>
        /// Checks run in this order: on foot, a woman within 2.5 m, the tier gate, the acceptance
        /// roll, then payment. Money is only taken once every earlier check has passed.
        /// </summary>
        private static void TryStartScene()
        {
            try
            {
                Ped ply = LSL.player?.Character;
                if (ply == null) return;
                if (ply.IsInVehicle())
                {
                    UI.Notify("~r~Step out of the car first~s~");
                    return;
                }
                Ped target = FindNearestFemaleTarget(ply, 2.5f);
                if (target == null) { UI.Notify("~y~No one in reach~s~"); return; }

                // V3.7: gate flow — Stranger/Flirting refuses Hot Coffee
                // unless she is a girlfriend, hooker or stripper. Otherwise
                // the acceptance roll and price handle the rest.
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(target);
                    if (rec != null)
                    {
                        string tier = rec.Tier ?? "Stranger";
                        string bootyTier = OtbCore.ComputeBootyTier(rec);
                        bool isGF = string.Equals(bootyTier, "Girlfriend", StringComparison.OrdinalIgnoreCase);
                        string tl = target.Model.ToString().ToLowerInvariant();
                        // A hooker or stripper model passes the Stranger/Flirting gate even though
                        // the flag is named isStranger.
                        bool isStranger = tl.Contains("hooker") || tl.Contains("strpb") || tl.Contains("stripper");
                        // Failures inside this gate are swallowed, so an error here lets the flow
                        // fall through to the acceptance roll.
                        if (!isGF && !isStranger && (tier == "Stranger" || tier == "Flirting"))
                        {
                            UI.Notify("~y~" + (rec.AssignedName ?? "she") + ":~s~ \"talk to me first\"");
                            return;
                        }
                    }
                }
                catch { }

                // These defaults apply when the record lookup throws. In that case accepted stays
                // false and the refusal shows an empty line.
                OtbCore.NpcRecord rec2 = null;
                string nm = "her";
                string kind = "civilian";
                int price = 0;
                bool accepted = false;
                string rejectLine = "";
                string tierName = "Stranger";
                int interest = 0;

                int followers = 0;
                try { followers = OtbTwitterFeed.FollowerCount; } catch { }
                string fameTier = "";
                try { fameTier = OtbTwitterFeed.FameTier; } catch { }

                try
                {
                    rec2 = OtbCore.GetOrCreateRecord(target);
                    if (rec2 != null)
                    {
                        if (!string.IsNullOrEmpty(rec2.AssignedName)) nm = rec2.AssignedName;
                        interest = rec2.Interest;
                        tierName = rec2.Tier ?? "Stranger";
                    }
                    string m = target.Model.ToString().ToLowerInvariant();
                    if (m.Contains("hooker"))
                    {
                        kind = "hooker";
                        // Paid kinds are accepted outright. Only the price depends on the follower
                        // count.
                        price = ScaleHookerPrice(followers);
                        accepted = true;
                    }
                    else if (m.Contains("strpb") || m.Contains("stripper"))
                    {
                        kind = "stripper";
                        price = ScaleStripperPrice(followers);
                        accepted = true;
                    }
                    else
                    {
                        string bt = OtbCore.ComputeBootyTier(rec2);
                        bool isGF = string.Equals(bt, "Girlfriend", StringComparison.OrdinalIgnoreCase);
                        if (isGF)
                        {
                            kind = "girlfriend";
                            accepted = true;
                        }
                        else
                        {
                            // V3.8: acceptance starts from the tier's base chance.
                            int baseAccept = TierBaseAcceptance(tierName);
                            // V3.8 Twitter-only path: each 1k followers gives
                            // +1% accept bonus, capped at +20%. Total capped at 98%.
                            int followerBonus = System.Math.Min(20, followers / 1000);
                            // Example: Talking has a base of 60. With 25,000 followers the bonus
                            // is capped at 20, so the chance is 80%. A Steady tier at 95 plus 20
                            // is capped at 98.
                            int acceptPct = System.Math.Min(98, baseAccept + followerBonus);
                            // rng.Next(100) returns 0 to 99, so acceptPct 98 accepts on 98 of 100
                            // rolls.
                            accepted = rng.Next(100) < acceptPct;
                            if (!accepted)
                            {
                                rejectLine = PickRejection(tierName);
                                // rec2 is null when GetOrCreateRecord returns null. The throw is
                                // then swallowed by the catch, and the refusal still shows.
                                rec2.RejectionCount++;
                                // V3.8: a small interest hit so the player feels
                                // the walk-back.
                                rec2.Interest = Math.Max(0, rec2.Interest - 3);
                            }
                        }
                    }
                }
                catch { }

                if (!accepted)
                {
                    UI.Notify("~r~" + nm + ":~s~ " + rejectLine);
                    return;
                }

                if (price > 0)
                {
                    // The price is checked before any money is deducted, so a player who cannot
                    // pay keeps the full balance and no scene starts.
                    if (Game.Player.Money < price)
                    {
                        UI.Notify("~r~" + nm + ":~s~ pay first ($" + price + ")");
                        return;
                    }
                    Game.Player.Money -= price;
                    // The payment is recorded but never refunded. A scene cancelled with ESC keeps
                    // the money.
                    sceneCostPaid = price;
                    UI.Notify("~g~Paid $" + price + "~s~ to " + nm);
                }

                sceneTarget = target;
                sceneTargetName = nm;
                sceneTargetKind = kind;
                // sceneActive is set before the blocking Wait, so Tick treats the scene as running
                // even during the fade.
                sceneActive = true;
                sceneStartedAtMs = Game.GameTime;
                sceneStage = 1;
                UI.Notify("~b~Sliding to " + nm + "…~s~  E next  ESC abort");
                // She turns to face the player and keeps the task.
                try
                {
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, target, ply, 1500);
                    Function.Call(Hash.SET_PED_KEEP_TASK, target, true);
                }
                catch { }
                // Short fade out / in, then start the scenario that puts
                // both peds into the shared spot.
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 600); } catch { }
                GTA.Script.Wait(700);
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, 400); } catch { }
                string scenario = STAGE_1_SCENARIOS[rng.Next(STAGE_1_SCENARIOS.Length)];
                PlayScenarioOnPed(target, scenario);
                // Both peds get the same randomly picked scenario string, which keeps them in
                // matching idles.
                PlayScenarioOnPed(ply, scenario);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("HotCoffee.Start.fail", ex.Message); } catch { } }
        }

        /// <summary>
        /// Reachable from Tick at 5 s. A stage past 2 ends the scene as finished.
        /// </summary>
        private static void NextStage()
        {
            if (!sceneActive || sceneTarget == null) return;
            try
            {
                sceneStage++;
                Ped ply = LSL.player?.Character;
                // If the player ped is gone, the scene ends as cancelled, so no rewards are given.
                if (ply == null) { EndScene(cancelled: true); return; }
                if (sceneStage == 2)
                {
                    // Fade and switch to the second-stage scenario
                    try { Function.Call(Hash.DO_SCREEN_FADE_OUT, 700); } catch { }
                    GTA.Script.Wait(800);
                    try { Function.Call(Hash.DO_SCREEN_FADE_IN, 500); } catch { }
                    string scenario = STAGE_2_SCENARIOS[rng.Next(STAGE_2_SCENARIOS.Length)];
                    PlayScenarioOnPed(sceneTarget, scenario);
                    PlayScenarioOnPed(ply, scenario);
                    UI.Notify("~b~" + sceneTargetName + "~s~  press E to finish, ESC to bail");
                }
                else
                {
                    EndScene(cancelled: false);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("HotCoffee.NextStage.fail", ex.Message); } catch { } }
        }

        /// <summary>
        /// The finally block resets the state even if rewards throw. The sceneActive guard makes a
        /// second call a no-op.
        /// </summary>
        private static void EndScene(bool cancelled)
        {
            if (!sceneActive) return;
            try
            {
                // Always clear scenarios on any exit path so peds aren't
                // stuck sitting forever.
                try
                {
                    Ped ply2 = LSL.player?.Character;
                    try { if (sceneTarget != null) Function.Call(Hash.CLEAR_PED_TASKS, sceneTarget); } catch { }
                    try { if (ply2 != null) Function.Call(Hash.CLEAR_PED_TASKS, ply2); } catch { }

                    // Rewards apply only to scenes that finish: a heal, Interest, a tier update, a
                    // phone number, a soulmate flag and followers.
                    if (!cancelled)
                    {
                    // Player heal — the Hot Coffee "buff"
                    try
                    {
                        int h = ply2?.Health ?? 100;
                        int mh = ply2?.MaxHealth ?? 100;
                        // The heal is +20, capped at max health. For example, 190 of 200 becomes
                        // 200.
                        if (ply2 != null) ply2.Health = Math.Min(mh, h + 20);
                    }
                    catch { }
                    // Bump target Interest more on a successful Hot Coffee
                    try
                    {
                        if (sceneTarget != null)
                        {
                            var rec = OtbCore.GetOrCreateRecord(sceneTarget);
                            if (rec != null)
                            {
                                // Example: 50 Interest becomes 62, which maps to Dating through
                                // TierForInterest, and 62 is also enough for the phone number
                                // below.
                                rec.Interest = Math.Min(100, rec.Interest + 12);
                                    rec.WentHomeWithCount++;
                                    rec.RepWithMe = Math.Min(100, rec.RepWithMe + 5);
                                    rec.Tier = TierForInterest(rec.Interest);
                                    // High-interest moments hand over her number
                                    if (rec.Interest >= 60 && string.IsNullOrEmpty(rec.PhoneNumber))
                                    {
                                        // This always gives "555-0" plus 100 to 999, for example
                                        // "555-0457". A number is assigned only once per record.
                                        rec.PhoneNumber = "555-0" + (100 + rng.Next(900)).ToString();
                                        UI.Notify("~b~" + sceneTargetName + ":~s~ gave you her number 📱 " + rec.PhoneNumber);
                                    }
                                    // KeyEvents holds the soulmate flag, so the notification fires
                                    // once per woman.
                                    if (rec.Interest >= 95 &&
                                        !rec.KeyEvents.Contains("soulmate"))
                                    {
                                        rec.KeyEvents.Add("soulmate");
                                        UI.Notify("~y~" + sceneTargetName + ":~s~ said she love you 💖 (Soulmate tier)");
                                    }
                                }
                            }
                        }
                        catch { }
                        // V3.6.4: Bonus follower gain on every finished scene,
                        // plus witness gossip posts for paid scenes.
                        try
                        {
                            // Random.Next(min, max) excludes max, so girlfriend gives 3–7,
                            // stripper 15–34, hooker 2–5 and other kinds 8–19.
                            int hustleBonus = sceneTargetKind == "girlfriend" ? rng.Next(3,8)
                                             : sceneTargetKind == "stripper" ? rng.Next(15,35)
                                             : sceneTargetKind == "hooker"   ? rng.Next(2,6)
                                             : rng.Next(8,20);
                            OtbTwitterFeed.GrantFollowers(hustleBonus, "out here pullin");
                        }
                        catch { }
                        try { OtbRepDimensions.OnRomance(); } catch { }
                        try
                        {
                            if (sceneTargetKind == "stripper" || sceneTargetKind == "hooker")
                            {
                                string line = sceneTargetKind == "hooker"
                                    ? "saw " + OtbTwitterFeed.PlayerHandle + " out here payin for it 😂"
                                    : "yo " + OtbTwitterFeed.PlayerHandle + " just dropped $200 on a private at vanilla unicorn lmaoo";
                                OtbTwitterFeed.Post("@city_gossip", "City Gossip", line, "Civilian", "", null, false, false);
                            }
                        }
                        catch { }
                        UI.Notify("~g~" + sceneTargetName + ":~s~ that was fire 💕");
                    }
                    else
                    {
                        UI.Notify("~y~You bailed.~s~");
                    }
                }
                catch { }
            }
            finally
            {
                sceneActive = false;
                sceneTarget = null;
                sceneTargetName = "";
                sceneTargetKind = "";
                sceneStage = 0;
                sceneCostPaid = 0;
            }
        }

        /// <summary>
        /// CLEAR_PED_TASKS runs first, so the new scenario replaces whatever the ped was doing,
        /// including a previous scenario.
        /// </summary>
        private static void PlayScenarioOnPed(Ped p, string scenario)
        {
            try
            {
                if (p == null) return;
                Function.Call(Hash.CLEAR_PED_TASKS, p);
                Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, scenario, 0, true);
            }
            catch { }
        }

        /// <summary>
        /// Unknown tiers fall back to the Stranger chance of 5%. Soulmate's 100 is still capped to
        /// 98 by the caller.
        /// </summary>
        private static int TierBaseAcceptance(string tier)
        {
            switch (tier ?? "Stranger")
            {
                case "Stranger":  return 5;   // ~95% rejection — almost never accepts
                case "Flirting":  return 30;  // ~70% rejection
                case "Talking":   return 60;  // ~40% rejection
                case "Dating":    return 85;  // ~15% rejection
                case "Steady":    return 95;  // ~5% rejection
                case "Soulmate":  return 100; // always accepts (final tier)
                default:          return 5;
            }
        }

        private static string PickRejection(string tier)
        {
            // V3.5.3: refuse lines scale by tier — Stranger gets
            // "do i know you?" style, Talking gets "not tonight" style.
            string[] stranger = new[] { "do i know you? back up.", "who are you? not interested.", "you tryin me right now? lol no.", "work on it first, my g.", "talk to me later. not tonight." };
            string[] flirting = new[] { "you cool but not that cool yet.", "slow ya roll. we ain't there.", "buy me a drink first lol", "i'm not feeling it tonight." };
            string[] talking  = new[] { "ugh… not tonight bae.", "i got plans. maybe next time.", "my friend's right there. no.", "period cramps don't push it 😭" };
            switch (tier ?? "Stranger")
            {
                // A new Random is created on each call, so two calls in the same tick can pick the
                // same line.
                case "Flirting": return flirting[new Random().Next(flirting.Length)];
                case "Talking":  return talking[new Random().Next(talking.Length)];
                default:          return stranger[new Random().Next(stranger.Length)];
            }
        }

        // V3.5: fame-driven pricing. Bigger accounts get cheaper rates;
        // small accounts pay the full price.
        private static int ScaleHookerPrice(int fame)
        {
            // Thresholds are checked from highest to lowest. Example: 12,000 followers gives a
            // price of 45, and under 500 followers pays the base 80.
            int p = 80;
            if (fame >= 50000) p = 35;
            else if (fame >= 10000) p = 45;
            else if (fame >= 2000) p = 60;
            else if (fame >= 500) p = 70;
            return p;
        }
        private static int ScaleStripperPrice(int fame)
        {
            int p = 200;
            if (fame >= 50000) p = 90;
            else if (fame >= 10000) p = 120;
            else if (fame >= 2000) p = 150;
            else if (fame >= 500) p = 170;
            return p;
        }

        /// <summary>
        /// These bands must match TierBaseAcceptance's names, because the tier strings set here
        /// feed directly into the acceptance chances.
        /// </summary>
        private static string TierForInterest(int interest)
        {
            if (interest >= 95) return "Soulmate";
            if (interest >= 80) return "Steady";
            if (interest >= 60) return "Dating";
            if (interest >= 40) return "Talking";
            if (interest >= 20) return "Flirting";
            return "Stranger";
        }

        /// <summary>
        /// V3.5.4: Interest Spit Game. Press G near a woman to do a flirt
        /// that bumps her Interest — can promote Talking → Dating → Steady
        /// → Soulmate without repeated Hot Coffee scenes. Free; the cost is
        /// time. She looks at the player and turns to face him.
        /// </summary>
        public static Keys SpitGameKey = Keys.G;
        private static int lastSpitKeyAt = 0;

        public static void RunSpitGame()
        {
            try
            {
                Ped ply = LSL.player?.Character;
                if (ply == null) return;
                if (ply.IsInVehicle())
                {
                    UI.Notify("~y~Step out of the car~s~");
                    return;
                }
                Ped target = FindNearestFemaleTarget(ply, 2.5f);
                if (target == null) { UI.Notify("~y~No one nearby~s~"); return; }

                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(target);
                string nm = (rec != null && !string.IsNullOrEmpty(rec.AssignedName)) ? rec.AssignedName : "her";
                int followers = 0;
                try { followers = OtbTwitterFeed.FollowerCount; } catch { }

                // V3.7: Twitter reputation lifts the Interest gain per spit
                // (+1 per 1k followers, up to +8). A stranger gives only a
                // small trickle until the player has 100+ followers.
                int bonus = 6 + System.Math.Min(8, followers / 1000);
                // Strangers with under 100 followers get a flat 3. Otherwise the gain is 6 plus up
                // to 8, so 5,000 followers gives 11.
                if (rec != null && rec.Tier == "Stranger" && followers < 100)
                {
                    bonus = 3; // small trickle — she's still ignoring you
                }

                if (rec != null)
                {
                    rec.Interest = Math.Min(100, rec.Interest + bonus);
                    rec.FlirtCount++;
                    // The tier is recomputed before the reaction is picked, so the line matches
                    // the new tier, not the old one.
                    rec.Tier = TierForInterest(rec.Interest);
                }

                string[] reactLines;
                switch (rec?.Tier ?? "Stranger")
                {
                    case "Flirting":
                        reactLines = new[] { "stop playin 😏", "u kinda funny ngl", "where u live tho?", "lemme see ya ig" };
                        break;
                    case "Talking":
                        reactLines = new[] { "boy stooop", "u doin too much rn 😂", "u silly", "lemme get ya number" };
                        break;
                    case "Dating":
                        reactLines = new[] { "i miss u when u not around 💕", "what we doin tonight", "come thru later", "u know what's up" };
                        break;
                    case "Steady":
                    case "Soulmate":
                        reactLines = new[] { "i love you 💖", "ur really mine huh", "stop makin me blush", "i ain't goin nowhere" };
                        break;
                    default:
                        reactLines = new[] { "do i know u? lol", "u always poppin up huh", "ok... and?", "i'm cool" };
                        break;
                }
                string line = reactLines[rng.Next(reactLines.Length)];
                UI.Notify("~b~" + nm + ":~s~ \"" + line + "\"  ~y~(+" + bonus + " Interest, " + (rec?.Tier ?? "Stranger") + ")");

                // V3.5.4: visual cue — she looks at the player and turns
                // to face him.
                try
                {
                    Function.Call(Hash.TASK_LOOK_AT_ENTITY, target, ply, 3000, 0, 2);
                    Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, target, ply, 1500);
                }
                catch { }
            }
            catch { }
        }

        public static void TickSpitGameKey()
        {
            try
            {
                int now = Game.GameTime;
                // A 500 ms cooldown keeps a held G key from stacking Interest every frame.
                if (now - lastSpitKeyAt < 500) return;
                if (Game.IsKeyPressed(SpitGameKey))
                {
                    lastSpitKeyAt = now;
                    RunSpitGame();
                }
            }
            catch { }
        }

        private static Ped FindNearestFemaleTarget(Ped ply, float radius)
        {
            try
            {
                Ped[] nearby = World.GetNearbyPeds(ply, radius);
                Ped best = null;
                // Starting from radius means only peds strictly closer than the radius can win.
                float bestDist = radius;
                foreach (var p in nearby)
                {
                    if (p == null || !p.Exists()) continue;
                    if (p == ply || p.IsDead) continue;
                    if (p.IsInVehicle()) continue;
                    string m = "";
                    try { m = p.Model.ToString().ToLowerInvariant(); } catch { }
                    // Only these model name fragments count as targets. The stripper fragments
                    // match the stripper check in TryStartScene.
                    if (!m.Contains("a_f_") && !m.Contains("hooker") && !m.Contains("strpb") && !m.Contains("stripper"))
                        continue;
                    float d = p.Position.DistanceTo(ply.Position);
                    if (d < bestDist) { best = p; bestDist = d; }
                }
                return best;
            }
            catch { return null; }
        }
    }
}
