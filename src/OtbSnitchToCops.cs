/*
 * Offers a player who is on foot and not wanted a prompt to tip a nearby officer, and lets them
 * point out someone in view. Pressing the context control opens a NativeUI picker of visible peds
 * ahead of the player, and choosing one runs the snitch outcome. OnTick owns the shared MenuPool,
 * processes it first, and skips the prompt while a transition or any menu is open. OpenPicker
 * replaces the pool and rebuilds the item-to-handle map, so a selection looks peds up again by
 * handle. DoSnitch applies a cooldown, reports the scene, hands the target to the arrest beat or a
 * dispatch, and pays out. For gang targets it also rolls whether witnesses expose the player.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using System;
using System.Collections.Generic;
using System.Text;

namespace RaldaLia
{
    /// <summary>
    /// Tip the police: walk up to an on-foot officer while not wanted and point out someone
    /// in view in front of you. The police go after them and you get a small payout. Tip on
    /// a gang member while their people have eyes on you and you get made as a snitch.
    /// </summary>
    internal static class OtbSnitchToCops
    {
        /// <summary>
        /// OnTick returns at once when this is false, so neither the menu pool nor the prompt is
        /// processed.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Created lazily in OnTick and replaced by every OpenPicker call; IsMenuOpen and
        /// ProcessMenus always act on whichever pool is current.
        /// </summary>
        private static NativeUI.MenuPool _pool;
        private static NativeUI.UIMenu _root;
        /// <summary>
        /// Links each listed picker item to its ped's handle. It is cleared on every OpenPicker, so
        /// items from an earlier picker never resolve. The disabled placeholder item is never
        /// added, so selecting it does nothing.
        /// </summary>
        private static readonly Dictionary<NativeUI.UIMenuItem, int> _itemToHandle = new Dictionary<NativeUI.UIMenuItem, int>();
        /// <summary>
        /// Handle of the officer last prompted, or 0 when OpenPicker gets a null cop; OnItemSelect
        /// turns it back into a Ped, and a null result makes DoSnitch treat the tip as anonymous.
        /// </summary>
        private static int _activeCopHandle = 0;

        /// <summary>
        /// NearestOnFootCop starts its best distance at this value, so only officers strictly
        /// closer than 4 m can trigger the prompt.
        /// </summary>
        private const float COP_PROMPT_RANGE = 4f;
        private const float CANDIDATE_RANGE = 40f;
        /// <summary>
        /// Minimum game-time gap between two accepted tips, in milliseconds (45 seconds).
        /// </summary>
        private const int COOLDOWN_MS = 45000;

        /// <summary>
        /// Starts far in the past and negative, so DoSnitch's positive check lets the first tip
        /// through with no cooldown.
        /// </summary>
        private static int _lastSnitchAtMs = -1000000;

        // ---------- OnTick ----------

        public static bool IsMenuOpen
        {
            get
            {
                // False before the first OnTick has created a pool.
                return _pool != null && _pool.IsAnyMenuOpen();
            }
        }

        public static void OnTick()
        {
            try
            {
                if (!Enabled) return;
                // The pool is built lazily here so ProcessMenus below always has one to drive.
                if (_pool == null) _pool = new NativeUI.MenuPool();

                // Drive the picker menu (Up/Down nav, Enter select, Back close).
                try { _pool.ProcessMenus(); } catch { }

                try
                {
                    // During a surrender or sentence transition, menus are still processed but the
                    // prompt is suppressed; if reading either flag throws, the prompt carries on.
                    if (OtbPoliceProtocol.IsSurrenderTransitionActive) return;
                    if (OtbCriminalRecord.IsSentenceTransitionActive) return;
                }
                catch { }

                // Hiding the prompt while the picker is open keeps a context press inside the menu
                // from reopening it.
                if (IsMenuOpen) return;

                DrawCopPrompt();
            }
            catch
            {
                // Never let a NativeUI / draw glitch crash the tick.
            }
        }

        /// <summary>
        /// Shows the prompt only when the player is alive, on foot, has no other mod menu open and
        /// has wanted level 0. If the wanted level cannot be read, it counts as 0.
        /// </summary>
        private static void DrawCopPrompt()
        {
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc == null || !pc.Exists() || pc.IsDead) return;
                if (pc.IsInVehicle()) return;

                try { if (LSL.LsMenuPool != null && LSL.LsMenuPool.IsAnyMenuOpen()) return; } catch { }
                int wanted = 0;
                try { wanted = Game.Player.WantedLevel; } catch { }
                if (wanted > 0) return;

                Ped nearestCop = NearestOnFootCop(pc);
                if (nearestCop == null) return;

                // Refreshed on every tick the prompt shows, so the officer tipped is the nearest
                // one at the moment of the press.
                _activeCopHandle = nearestCop.Handle;
                Help("Press ~INPUT_CONTEXT~ to give the officer a tip.");
                bool pressed = Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 2, 51);
                if (pressed) OpenPicker(nearestCop);
            }
            catch
            {
                // Swallow.
            }
        }

        /// <summary>
        /// Returns the closest living, on-foot police ped, or null when none qualifies or anything
        /// throws.
        /// </summary>
        private static Ped NearestOnFootCop(Ped pc)
        {
            try
            {
                Vector3 playerPos = pc.Position;
                Ped best = null;
                float bestDist = COP_PROMPT_RANGE;

                // The cache is asked for 6 m, but only peds closer than COP_PROMPT_RANGE replace
                // best; an officer at 5 m is fetched yet never chosen.
                Ped[] nearby = OtbNearbyCache.GetCached(6f);
                if (nearby == null) return null;

                foreach (Ped p in nearby)
                {
                    if (p == null || p == pc) continue;
                    try
                    {
                        if (!p.Exists() || p.IsDead) continue;
                        if (!LsFunctions.IsPolice(p)) continue;
                        if (p.IsInVehicle()) continue;
                        float d = p.Position.DistanceTo(playerPos);
                        // Strict less-than, so on an exact tie the ped met first in the cache
                        // order stays chosen.
                        if (d < bestDist)
                        {
                            bestDist = d;
                            best = p;
                        }
                    }
                    catch { }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        // ---------- Picker ----------

        public static void OpenPicker(Ped cop)
        {
            try
            {
                _activeCopHandle = (cop != null) ? cop.Handle : 0;

                // A fresh pool per opening drops any earlier picker menu along with its
                // OnItemSelect subscription.
                _pool = new NativeUI.MenuPool();
                _itemToHandle.Clear();

                _root = new NativeUI.UIMenu("Tip the Police", "WHO YOU POINTING OUT", LSL.RightMenuOffset());
                _pool.Add(_root);

                Ped pc = LSL.player?.Character;
                // Without a player character the menu is already in the pool but stays empty and
                // is never made visible.
                if (pc == null) return;

                Vector3 playerPos = pc.Position;
                Vector3 fwd = pc.ForwardVector;

                int listed = 0;
                Ped[] candidates = OtbNearbyCache.GetCached(CANDIDATE_RANGE);
                if (candidates != null)
                {
                    foreach (Ped candidate in candidates)
                    {
                        if (candidate == null || candidate == pc) continue;
                        try
                        {
                            if (!candidate.Exists() || candidate.IsDead) continue;
                            // Cops (type 6), the officer being tipped among them, are not
                            // offered as tip targets, and neither are animals (type 28).
                            int candidateType = Function.Call<int>(Hash.GET_PED_TYPE, candidate);
                            if (candidateType == 6 || candidateType == 28) continue;
                            if (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, pc, candidate, 17)) continue;

                            Vector3 toC = candidate.Position - playerPos;
                            // Skips peds almost on top of the player, where normalizing a
                            // near-zero vector gives no usable direction.
                            if (toC.LengthSquared() < 0.01f) continue;
                            toC.Normalize();
                            // Horizontal dot product of facing and the unit direction to the ped.
                            // At 0.15 or above, the ped is within roughly 81 degrees of straight
                            // ahead. A ped directly to the side scores 0 and is skipped.
                            if (fwd.X * toC.X + fwd.Y * toC.Y < 0.15f) continue;

                            string label = DescribePed(candidate, playerPos);
                            UIMenuItem item = new UIMenuItem(label, "Tell the officer about this person.");
                            _root.AddItem(item);
                            _itemToHandle[item] = candidate.Handle;
                            listed++;
                            // Caps the picker at 12 entries; the remaining candidates are not
                            // examined.
                            if (listed >= 12) break;
                        }
                        catch { }
                    }
                }

                // A disabled placeholder keeps the menu from opening empty; it has no handle
                // mapping.
                if (listed == 0)
                {
                    UIMenuItem none = new UIMenuItem("Nobody in sight to point out", "Get closer, with the person in view in front of you.");
                    none.Enabled = false;
                    _root.AddItem(none);
                }

                // Subscribed on the menu just created, so each menu carries exactly one handler.
                _root.OnItemSelect += OnItemSelect;
                _root.RefreshIndex();
                _root.Visible = true;
            }
            catch (Exception e)
            {
                try { OtbCrashTrail.Log("Snitch.open.ex", e.Message); } catch { }
            }
        }

        private static void OnItemSelect(NativeUI.UIMenu m, NativeUI.UIMenuItem item, int index)
        {
            try
            {
                // Items without a mapping, such as the placeholder, are ignored.
                if (!_itemToHandle.TryGetValue(item, out int handle)) return;
                try { _root.Visible = false; } catch { }

                Ped target = null;
                // Looked up again by handle because the ped may have despawned or died since the
                // menu was built.
                try { target = (Ped)Entity.FromHandle(handle); } catch { }

                if (target == null || !target.Exists() || target.IsDead)
                {
                    Notify("~o~They slipped off.~s~ Couldn't point them out.");
                    return;
                }

                Ped cop = null;
                // If the officer's handle no longer resolves, cop stays null and the tip goes
                // through as anonymous.
                try { cop = (Ped)Entity.FromHandle(_activeCopHandle); } catch { }

                DoSnitch(target, cop);
            }
            catch (Exception e)
            {
                try { OtbCrashTrail.Log("Snitch.select.ex", e.Message); } catch { }
            }
        }

        // ---------- The snitch ----------

        private static readonly Random _rng = new Random();

        private static void DoSnitch(Ped target, Ped cop)
        {
            int now = 0;
            try { now = Game.GameTime; } catch { }

            // A tip within 45 s of the last accepted one returns before any report, arrest or
            // payment.
            if (_lastSnitchAtMs > 0 && now - _lastSnitchAtMs < COOLDOWN_MS)
            {
                Notify("~o~You just talked to them.~s~ Give it a minute.");
                return;
            }

            Vector3 pos;
            // If the target's position can't be read, the tip aborts without starting the
            // cooldown.
            try { pos = target.Position; } catch { return; }
            // The cooldown starts only once the target's position is known, and before any outcome
            // runs.
            _lastSnitchAtMs = now;

            // Anonymous only when no Ped object came back; an officer that no longer exists still
            // counts as non-anonymous, though it does not speak.
            bool anonymous = (cop == null);

            try
            {
                if (cop != null && cop.Exists())
                    PremiumLiveDialog.PublicSpeakAsPed(cop,
                        "Alright, we'll check it out. Stay back.");
            }
            catch { }

            string snitchedGang = "";
            bool isGangMember = false;
            try
            {
                PremiumNightlife.GangProfile prof = PremiumNightlife.GetGangProfile(target);
                if (prof != null) snitchedGang = prof.Name ?? "";
            }
            catch { }
            // Gang membership rests only on the profile having a non-empty name.
            isGangMember = !string.IsNullOrEmpty(snitchedGang);

            try { OtbPoliceKnowledge.ReportCrimeScene(pos, "anonymous tip", true); } catch { }

            // Let the arrest beat take the target; if it can't, send a unit to the scene.
            bool active = false;
            // Begin reports whether the arrest beat took the target; if it returns false or
            // throws, a dispatch goes to the position with 3 for gang targets and 2 otherwise.
            try { active = OtbSnitchArrest.Begin(target); } catch { }
            if (!active)
            {
                try { OtbPolicePrecinct.DispatchToScene(pos, isGangMember ? 3 : 2, "tip: suspect pointed out", null); } catch { }
            }

            // Get paid.
            int pay = 60 + _rng.Next(0, 140);
            // Next(0, 140) gives 0 to 139, so pay runs from 60 to 199. It is paid even when the
            // player is then spotted. If the LSL path throws, the money goes through Game.Player
            // instead.
            try { LSL.player.Money += pay; }
            catch { try { Game.Player.Money += pay; } catch { } }

            // Tipping on a gang member: if their people have clear LOS to you, they may see it.
            bool spotted = false;
            if (isGangMember)
            {
                int witnessInLos = CountGangWitnesses(target);
                // Example: one witness gives 0.5, two give 0.75, three or more are capped at 0.9.
                // An anonymous tip multiplies this by 0.4, so two witnesses become 0.3.
                double spotChance = Math.Min(0.9, 0.25 + 0.25 * witnessInLos);
                if (anonymous) spotChance *= 0.4;
                // With zero witnesses the player is never spotted, despite the 0.25 base.
                spotted = witnessInLos > 0 && _rng.NextDouble() < spotChance;
            }

            // Being spotted replaces the success notice with the found-out consequences.
            if (isGangMember && spotted)
            {
                OnFoundOutSnitching(snitchedGang);
            }
            else if (isGangMember)
            {
                Notify("~g~Tip passed.~s~ +$" + pay + ". Police moving on " + DescribeShort(target) + ". Nobody clocked you.");
            }
            else
            {
                Notify("~g~Tip passed.~s~ +$" + pay + ". Police are moving in.");
            }
        }

        // Made as a snitch: reputation hit, the snitched-on set holds a grudge and comes for
        // you, and if you run with a set of your own, you're out of it.
        private static void OnFoundOutSnitching(string snitchedGang)
        {
            try
            {
                // Both reputation bumps apply whether or not the player belongs to a set.
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.SnitchSusp, 30, "made as a snitch"); }
                catch { }

                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Respect, -15, "rat label"); }
                catch { }

                // The snitched-on set remembers.
                if (!string.IsNullOrEmpty(snitchedGang))
                {
                    try
                    {
                        OtbFactionGrudges.NoteOffense(snitchedGang,
                            "Player ratted one of theirs to the police.", 55);
                    }
                    catch { }
                    // And they come for you in the street.
                    try { OtbStreetJustice.QueueRevenge(snitchedGang, null); }
                    catch { }
                }

                // The whole city hears.
                try
                {
                    string ph = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                    OtbTwitterFeed.Post(
                        "@LS_Streets", "LS Streets",
                        "word on the block is " + ph + " been talkin to 12 💀 rat caught lacking");
                }
                catch { }

                // Only thrown out if they HAVE a set to be part of.
                bool setManual = false;
                string setFaction = "";
                // Expulsion needs both a manually set gang and a non-empty faction name; a failed
                // read leaves both at their defaults, which leads to the plain rat notice.
                try { setManual = OtbPlayerGang.IsManuallySet; setFaction = OtbPlayerGang.PlayerUmbrellaFaction ?? ""; } catch { }
                if (setManual && !string.IsNullOrEmpty(setFaction))
                {
                    // The set is wiped and its props cleared before the save is persisted, so the
                    // expulsion is stored.
                    try { OtbPlayerGang.Wipe(); } catch { }
                    try { OtbPlayerGang.ForceClearHeadAndEarProps(); } catch { }
                    try { LSL.PersistRaldaLiaSave(); } catch { }
                    Notify("~r~Your set found out you been talkin.~s~ You're out. Watch your back.");

                    // 50/50: the set puts a price on you, or comes to discipline you.
                    bool kept = _rng.NextDouble() < 0.5;
                    // The current grudge is read after the 50/50 roll; it shapes both branches'
                    // adjustment deltas.
                    int curGrudge = 0;
                    try { curGrudge = OtbFactionGrudges.GetGrudge(setFaction); } catch { }
                    if (kept)
                    {
                        // Delta is -45 minus the current grudge, held at -1 or lower. With a
                        // grudge of 10 the delta is -55. With a grudge of -60 the formula gives
                        // 15, which is clamped to -1.
                        try { OtbFactionGrudges.AdjustGrudge(setFaction, Math.Min(-1, -45 - curGrudge)); } catch { }
                        try { OtbFactionGrudges.NoteOffense(setFaction, "Player snitched. The set put a price on him.", 0); } catch { }
                        try { OtbStreetJustice.ForceSpawnNow(setFaction, "caught snitchin"); } catch { }
                        Notify("~r~" + setFaction + " put it on you.~s~ Strapped and coming.");
                    }
                    else
                    {
                        // Delta is -20 minus the current grudge with no clamp: a grudge of 5 gives
                        // -25, and a grudge of -30 gives +10.
                        try { OtbFactionGrudges.AdjustGrudge(setFaction, -20 - curGrudge); } catch { }
                        try { OtbFactionGrudges.NoteOffense(setFaction, "Player snitched. The set disciplined him.", 0); } catch { }
                        try { OtbStreetJustice.ForceSpawnNow(setFaction, "discipline the rat"); } catch { }
                        Notify("~o~" + setFaction + " coming to put hands on you.~s~ Discipline.");
                    }
                }
                else
                {
                    Notify("~r~You got made as a rat.~s~ Streets talkin. Watch yourself.");
                }
            }
            catch (Exception e)
            {
                try { OtbCrashTrail.Log("Snitch.foundOut.ex", e.Message); } catch { }
            }
        }

        // ---------- Helpers ----------

        private static void SendCopsAt(Ped target, Vector3 pos, bool engage)
        {
            // Gives up to four living police peds from a 70 m cache query either a combat task on
            // the target or a run to pos, depending on engage.
            try
            {
                Ped[] nearby = OtbNearbyCache.GetCached(70f);
                if (nearby == null) return;
                int sent = 0;
                foreach (Ped p in nearby)
                {
                    if (p == null) continue;
                    try
                    {
                        if (!p.Exists() || p.IsDead) continue;
                        if (!LsFunctions.IsPolice(p)) continue;
                        if (engage)
                            p.Task.Combat(target);
                        else
                            p.Task.RunTo(pos, false);
                        // Counted only after a task was issued, so officers that throw do not use
                        // up one of the four slots.
                        if (++sent >= 4) break;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts peds within 35 m, other than the player and the target, that have a gang profile
        /// of any gang and clear line of sight to the player. Animals are skipped.
        /// </summary>
        private static int CountGangWitnesses(Ped target)
        {
            int count = 0;
            try
            {
                Ped pc = LSL.player?.Character;
                if (pc == null) return 0;
                Ped[] nearby = OtbNearbyCache.GetCached(35f);
                if (nearby == null) return 0;
                foreach (Ped p in nearby)
                {
                    if (p == null || p == pc || p == target) continue;
                    try
                    {
                        if (!p.Exists() || p.IsDead) continue;
                        if (Function.Call<int>(Hash.GET_PED_TYPE, p) == 28) continue; // animal
                        PremiumNightlife.GangProfile gp = PremiumNightlife.GetGangProfile(p);
                        if (gp == null || string.IsNullOrEmpty(gp.Name)) continue;
                        // They must have LOS to the player.
                        if (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, p, pc, 17)) continue;
                        count++;
                    }
                    catch { }
                }
            }
            catch { }
            return count;
        }

        private static readonly string[] COLOR = { "dark", "white", "red", "blue", "green", "yellow" };

        private static string ColorName(int texIdx)
        {
            // The double modulo maps negative indices into 0 to 5; -1 becomes 5, giving "yellow",
            // and 7 becomes 1, giving "white".
            try { return COLOR[((texIdx % 6) + 6) % 6]; }
            catch { return "plain"; }
        }

        private static bool IsMasked(Ped p)
        {
            try
            {
                int hat = Function.Call<int>(Hash.GET_PED_PROP_INDEX, p, 0);
                int mask = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, 1);
                // A negative prop index fails the first test, so a ped counts as masked only
                // through a prop index from 0 to 50 or a non-zero drawable.
                return (hat >= 0 && hat <= 50) || mask > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a picker label such as "Woman, masked, red top, blue bottom  (across the way)".
        /// The distance bands are under 12 m, under 25 m, and anything farther. Any ped type other
        /// than 5 is labelled "Man".
        /// </summary>
        private static string DescribePed(Ped ped, Vector3 playerPos)
        {
            try
            {
                bool fem = Function.Call<int>(Hash.GET_PED_TYPE, ped) == 5;
                bool masked = IsMasked(ped);
                int topTex = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, ped, 11);
                int botTex = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, ped, 4);
                string c1 = ColorName(topTex), c2 = ColorName(botTex);
                float d = ped.Position.DistanceTo(playerPos);
                StringBuilder sb = new StringBuilder();
                sb.Append(fem ? "Woman" : "Man");
                if (masked) sb.Append(", masked");
                sb.Append(", ").Append(c1).Append(" top, ").Append(c2).Append(" bottom");
                sb.Append(d < 12f ? "  (near you)" : d < 25f ? "  (across the way)" : "  (down the block)");
                return sb.ToString();
            }
            catch { return "Someone nearby"; }
        }

        /// <summary>
        /// Shorter label used in the success notice, for example "blue-top man"; it falls back to
        /// "the suspect" if a native call throws.
        /// </summary>
        private static string DescribeShort(Ped ped)
        {
            try
            {
                bool fem = Function.Call<int>(Hash.GET_PED_TYPE, ped) == 5;
                int topTex = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, ped, 11);
                return ColorName(topTex) + (fem ? "-top woman" : "-top man");
            }
            catch { return "the suspect"; }
        }

        /// <summary>
        /// Called every tick the prompt conditions hold, so the help text stays on screen only
        /// while they keep holding.
        /// </summary>
        private static void Help(string s)
        {
            try
            {
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, s);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, true, -1);
            }
            catch { }
        }

        private static void Notify(string s)
        {
            try { UI.Notify(s); }
            catch { }
        }
    }
}
