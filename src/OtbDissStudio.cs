/*
 * Runs a menu where the player pays for a diss track aimed at a gang, then applies the results to
 * money, followers, reputation axes and gang grudges. BuildRoot rebuilds the menu pool and root on
 * each open: a target list drawn from active beefs, rival clique parents and default umbrellas, a
 * production tier picker and marketing checkboxes, with the player's choices held in static
 * fields. OnTick has to keep running for the menus to be processed, and OpenExternal builds and
 * shows the menu. Picking the drop item runs DoDrop, which checks a cooldown and cash, charges the
 * bill, works out reach, decides on a flop or bot exposure, pays out, records an offense, fires
 * the diss, posts feed flavor and saves. Most outside calls sit in try/catch blocks that swallow
 * failures and fall back to defaults.
 */
using System;
using System.Collections.Generic;
using GTA;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// Diss / Drill Track Studio. Not the solo freestyle rapper, this is the battle lane. Choppa picks a gang
    /// to call out, dials how big the production is, optionally runs the marketing push, and drops a track
    /// back at the beef. The result lands on the same factionGrudges + dissTracks machinery the timeline
    /// already reads, so it escalates a real turf war, hits the scoreboard, and feeds the feed naturally.
    /// </summary>
    internal static class OtbDissStudio
    {
        /// <summary>
        /// Replaced by BuildRoot on every open; OnTick creates one only if none exists yet.
        /// </summary>
        static NativeUI.MenuPool _pool;
        static NativeUI.UIMenu _root;
        static NativeUI.UIMenu _mktSub;
        /// <summary>
        /// These item references are recreated on each build, and OnItemSelect compares the
        /// selected item against them by reference.
        /// </summary>
        static NativeUI.UIMenuListItem _targetPicker;
        static NativeUI.UIMenuListItem _tierPicker;
        static NativeUI.UIMenuItem _previewBtn;
        static NativeUI.UIMenuItem _dropBtn;
        static NativeUI.UIMenuItem _singleBtn;

        /// <summary>Hot beefs first (the ones already pulling shots), then the clique roster + the umbrellas.</summary>
        static List<string> _targetFactions = new List<string>();
        /// <summary>
        /// Runs parallel to _targetFactions: the picker index selects a label here and the raw
        /// faction name at the same index there.
        /// </summary>
        static List<string> _targetLabels = new List<string>();

        // ---- production tiers ----
        static readonly string[] TIER_NAMES = new string[] { "Phone freestyle (FREE)", "Local booth ($750)", "Pro session + engineer ($3,500)", "Major label push ($15,000)" };
        /// <summary>
        /// The TIER_ arrays are parallel and indexed by _selTier, so every one of them needs four
        /// entries in the same order.
        /// </summary>
        static readonly int[]    TIER_COST  = new int[]    { 0, 750, 3500, 15000 };
        /// <summary>
        /// Base multiplier for reach in DoDrop, before the marketing, fame and beef factors are
        /// applied.
        /// </summary>
        static readonly double[] TIER_REACH = new double[] { 1.0, 2.4, 5.0, 10.0 };
        // fame the player needs before a better tier reads as earned (below this with no cred, the beat flops)
        static readonly int[]    TIER_FAME_REQ = new int[] { 0, 0, 300, 1500 };
        /// <summary>
        /// Shown as the tier picker's description, indexed by the picked position.
        /// </summary>
        static readonly string[] TIER_DESC = new string[]
        {
            "Raw bars on your phone. Tiny reach, but real heads respect a cold freestyle.",
            "Clean mix in a real booth. Mid reach, solid bars.",
            "Sharp production and an engineer. Bigger reach, harder bars, drill-blog cosigns.",
            "Industry level. Feature energy, a video, radio spins. Nobody to household name."
        };

        // ---- marketing add-ons (stack on top of the tier) ----
        static readonly string[] MKT_NAMES = new string[]
        {
            "Music video ($2,000)",
            "Drill-blog feature ($800)",
            "Playlist placement ($1,200)",
            "Radio / DJ spins ($1,500)",
            "Bot the streams ($500, RISKY)",
            "Buy a co-sign ($3,000)"
        };
        /// <summary>
        /// The MKT_ arrays run parallel to _mkt, so all of them need six entries in the same order.
        /// </summary>
        static readonly int[]    MKT_COST  = new int[]    { 2000, 800, 1200, 1500, 500, 3000 };
        /// <summary>
        /// Checked entries add onto a base of 1.0 in DoDrop; with all six checked, marketReach is
        /// 1.0 + 2.85 = 3.85.
        /// </summary>
        static readonly double[] MKT_REACH = new double[] { 0.6, 0.25, 0.35, 0.45, 0.50, 0.70 };
        static readonly string[] MKT_DESC = new string[]
        {
            "A visual drop. Makes it real and pulls a big follower bump.",
            "Coverage from the drill blogs. Legitimizes the beef, more eyes.",
            "Streaming push. Converts to real royalties.",
            "Citywide radio and DJ spins.",
            "Cheap, fast numbers. But a blog can EXPOSE the fake streams and clown you.",
            "A bigger artist puts you on. Instant credibility and their fans."
        };
        /// <summary>
        /// The bot-streams entry is empty so BuildMarketingAngle leaves it out of the angle text.
        /// </summary>
        static readonly string[] MKT_ANGLE = new string[] { "music video", "blog feature", "playlist push", "radio spins", "", "a co-sign feature" };
        /// <summary>
        /// Checkbox state for the marketing add-ons. Index 1 triggers the blog post, index 5 the
        /// artist post and MKT_BOT the exposure roll.
        /// </summary>
        static readonly bool[] _mkt = new bool[6];

        /// <summary>
        /// _selTarget indexes _targetFactions and _selTier indexes the TIER_ arrays; both are
        /// clamped before use.
        /// </summary>
        static int _selTier = 0, _selTarget = 0;

        // One drop per window. A track is a deliberate purchase, so it can't be spammed for clout. 2 minutes.
        const int DISS_COOLDOWN_MS = 120000;
        /// <summary>
        /// Index of the bot-streams entry in the MKT_ arrays and _mkt.
        /// </summary>
        const int MKT_BOT = 4;
        /// <summary>
        /// The negative start fails the _lastDropMs &gt; 0 test, so the first drop skips the
        /// cooldown check.
        /// </summary>
        static int _lastDropMs = -1000000;
        static readonly Random _rng = new Random();
        static readonly string[] DEFAULT_UMBRELLAS = { "Ballas", "Families", "Vagos", "Marabunta Grande", "Aztecas", "The Lost MC", "Triads" };

        public static bool Enabled = true;
        /// <summary>
        /// False until a pool exists, so callers can query it before the studio has been opened.
        /// </summary>
        public static bool IsMenuOpen { get { return _pool != null && _pool.IsAnyMenuOpen(); } }

        /// <summary>
        /// Has to run every frame for the menus to respond; it creates a pool lazily so processing
        /// can start before the first open.
        /// </summary>
        public static void OnTick()
        {
            try
            {
                if (!Enabled) return;
                if (_pool == null) _pool = new MenuPool();
                try { _pool.ProcessMenus(); } catch { }
            }
            catch { }
        }

        /// <summary>Open the studio from another menu.</summary>
        public static void OpenExternal()
        {
            try
            {
                if (!Enabled) return;
                if (_pool == null) _pool = new MenuPool();
                // BuildRoot replaces the pool just created here, so the earlier null check only
                // matters if the build throws.
                BuildRoot();
                if (_root != null) _root.Visible = true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DissStudio.open.ex", ex.Message); } catch { } }
        }

        static void BuildRoot()
        {
            try
            {
                // Fresh pool + root on every open so the handlers are never stale and nothing throws. The
                // marketing choices start cleared each time. This makes re-opening the studio crash-proof.
                _pool = new MenuPool();
                // The checkboxes below take their initial state from _mkt, so clearing it first
                // makes every add-on start unchecked.
                for (int i = 0; i < _mkt.Length; i++) _mkt[i] = false;
                _root = new UIMenu("Diss Track Studio", "WRITE THE TRACK", LSL.RightMenuOffset());
                _pool.Add(_root);

                BuildTargets();
                // UIMenuListItem takes a List<object>, so the string labels are copied into one.
                List<object> tgtNames = new List<object>();
                foreach (string s in _targetLabels) tgtNames.Add(s);
                // Preselects the clique's chosen rival when it appears in the list, otherwise the
                // first target.
                _selTarget = DefaultTargetIndex();
                _targetPicker = new UIMenuListItem("Target", tgtNames, _selTarget, "Who you're dissing. Hot beefs sort to the top. Call anybody out to start something.");
                _root.AddItem(_targetPicker);
                _targetPicker.OnListChanged += delegate(UIMenuListItem s, int idx) { _selTarget = idx; };

                List<object> tierNames = new List<object>();
                foreach (string s in TIER_NAMES) tierNames.Add(s);
                // The tier resets to the free option, which matches the TIER_DESC[0] description
                // passed below.
                _selTier = 0;
                _tierPicker = new UIMenuListItem("Production", tierNames, _selTier, TIER_DESC[0]);
                _root.AddItem(_tierPicker);
                _tierPicker.OnListChanged += delegate(UIMenuListItem s, int idx)
                {
                    _selTier = idx;
                    // Keeps the description in step with the tier, and the cost label is
                    // recomputed because the tier price changed.
                    try { _tierPicker.Description = TIER_DESC[idx]; } catch { }
                    RecomputeCost();
                };

                _mktSub = _pool.AddSubMenu(_root, "Marketing push", LSL.RightMenuOffset());
                for (int i = 0; i < MKT_NAMES.Length; i++)
                {
                    // A for-loop variable is shared across iterations, so each checkbox handler
                    // captures its own copy of the index.
                    int idx = i;
                    var chk = new UIMenuCheckboxItem(MKT_NAMES[i], _mkt[i], MKT_DESC[i]);
                    _mktSub.AddItem(chk);
                    chk.CheckboxEvent += delegate(UIMenuCheckboxItem s, bool on) { _mkt[idx] = on; RecomputeCost(); };
                }
                _mktSub.RefreshIndex();

                _previewBtn = new UIMenuItem("Preview the move", "See the bill, the projected reach and the risk before you commit.");
                _root.AddItem(_previewBtn);
                _dropBtn = new UIMenuItem("DROP THE TRACK", "Pay, lay it down, and let the timeline react.");
                _root.AddItem(_dropBtn);
                _singleBtn = new UIMenuItem("Drop a quick single ($250)", "Not a diss. A quick booth single for clout and a check.");
                _root.AddItem(_singleBtn);

                _root.OnItemSelect += OnItemSelect;
                // Sets the drop button's price label on open; with tier 0 and no add-ons it reads
                // $0.
                RecomputeCost();
                _root.RefreshIndex();
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DissStudio.build.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Targets = every faction Choppa is already boiling over, then the parent factions of the rival
        /// cliques, then the default umbrellas. Hot beefs sort to the top.
        /// </summary>
        static void BuildTargets()
        {
            // New lists on each build, so stale targets from an earlier open cannot carry over.
            _targetFactions = new List<string>();
            _targetLabels = new List<string>();
            // Case-insensitive dedupe where the first sighting wins, so a hot beef keeps its top
            // spot even if it also shows up as a clique parent or umbrella.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            List<string> hot = null;
            try { hot = OtbFactionGrudges.GetActiveBeefedGangs(1); } catch { }
            if (hot != null) { foreach (string f in hot) AddTarget(f, seen); }

            try { foreach (OtbPlayerClique.RivalClique c in OtbPlayerClique.Rivals) if (c != null) AddTarget(c.ParentFaction, seen); } catch { }
            foreach (string f in DEFAULT_UMBRELLAS) AddTarget(f, seen);
            // Keeps the list non-empty so the picker and CurrentFaction always have an entry to
            // use.
            if (_targetFactions.Count == 0) AddTarget("Ballas", seen);
        }

        static void AddTarget(string faction, HashSet<string> seen)
        {
            if (string.IsNullOrWhiteSpace(faction)) return;
            if (seen.Contains(faction)) return;
            seen.Add(faction);
            int g = 0; try { g = OtbFactionGrudges.GetGrudge(faction); } catch { }
            string lbl = faction;
            // Only a negative grudge gets a tag: a grudge of -40 on Ballas reads "Ballas  (BEEF
            // -40)", while zero or positive shows the bare name.
            if (g < 0) lbl = faction + "  (BEEF " + g + ")";
            _targetFactions.Add(faction);
            _targetLabels.Add(lbl);
        }

        static int DefaultTargetIndex()
        {
            try
            {
                string sel = OtbPlayerClique.SelectedRivalFaction();
                if (!string.IsNullOrWhiteSpace(sel))
                {
                    // Matches the rival name case-insensitively against the raw faction names, not
                    // the labels.
                    int idx = _targetFactions.FindIndex(delegate (string f) { return string.Equals(f, sel, StringComparison.OrdinalIgnoreCase); });
                    if (idx >= 0) return idx;
                }
            }
            catch { }
            return 0;
        }

        static int CurrentTotalCost()
        {
            int total = TIER_COST[Clamp(_selTier, 0, TIER_COST.Length - 1)];
            // Tier cost plus each checked add-on: a pro session (3,500) with a video (2,000) and a
            // blog feature (800) comes to 6,300.
            for (int i = 0; i < _mkt.Length; i++) if (_mkt[i]) total += MKT_COST[i];
            return total;
        }

        static void RecomputeCost()
        {
            // N0 adds group separators under the current culture, so 6300 shows as $6,300.
            try { if (_dropBtn != null) _dropBtn.SetRightLabel("$" + CurrentTotalCost().ToString("N0")); } catch { }
        }

        static void OnItemSelect(UIMenu m, UIMenuItem item, int index)
        {
            try
            {
                if (item == _previewBtn) { ShowPreview(); return; }
                // Closes the studio before handing off to the quick-record flow; this path never
                // reaches DoDrop and so ignores the cooldown.
                if (item == _singleBtn) { try { _root.Visible = false; } catch { } try { OtbRapStudio.BeginQuickRecord(); } catch { } return; }
                if (item == _dropBtn) { DoDrop(); return; }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("DissStudio.select.ex", ex.Message); } catch { } }
        }

        static void ShowPreview()
        {
            try
            {
                int tier = Clamp(_selTier, 0, TIER_NAMES.Length - 1);
                string fac = CurrentFaction();
                int total = CurrentTotalCost();
                int fans = SafeFans();
                int clout = SafeClout();
                // Uses the same rule as the flop test in DoDrop. For a pro session needing 300
                // fame with 120 followers and clout 10, it reads HIGH. Bot streams only show
                // MEDIUM when the flop rule does not apply.
                string risk = (TIER_FAME_REQ[tier] > 0 && fans < TIER_FAME_REQ[tier] && clout < 25) ? "~r~HIGH (buzz too low for this tier, can flop)~s~"
                            : _mkt[MKT_BOT] ? "~o~MEDIUM (bot streams can get exposed)~s~" : "~g~LOW~s~";
                Notify("~p~" + TIER_NAMES[tier] + "~s~ on ~y~" + fac + "~s~  Bill: ~g~$" + total.ToString("N0") + "~s~  Risk: " + risk);
            }
            catch { }
        }

        static void DoDrop()
        {
            // one drop per window, so the booth can't be spammed for clout
            int now = 0; try { now = Game.GameTime; } catch { }
            // If GameTime fails, now stays 0, and the stored time is only updated when now is
            // positive.
            if (_lastDropMs > 0 && now - _lastDropMs < DISS_COOLDOWN_MS)
            {
                Notify("~o~The booth needs to breathe.~s~ Let the last drop run up first.");
                return;
            }
            int tier = Clamp(_selTier, 0, TIER_NAMES.Length - 1);
            string fac = CurrentFaction();
            int total = CurrentTotalCost();

            int cash = 0;
            try { cash = Game.Player.Money; } catch { }
            // Checked before any charge, so a refused drop changes nothing and does not start the
            // cooldown.
            if (cash < total)
            {
                Notify("~r~You need $" + total.ToString("N0") + " to put this together.");
                return;
            }
            // If the LSL path throws, it falls back to setting the player's money directly,
            // floored at zero.
            try { LSL.player.Money -= total; } catch { try { Game.Player.Money = Math.Max(0, cash - total); } catch { } }
            if (now > 0) _lastDropMs = now;

            int fans = SafeFans();
            int clout = SafeClout();
            int g = 0; try { g = OtbFactionGrudges.GetGrudge(fac); } catch { }
            // Only a negative grudge counts as beef; a grudge of -60 gives beefLevel 60, while
            // zero or positive gives 0.
            int beefLevel = g < 0 ? -g : 0;

            double marketReach = 1.0;
            int mktCount = 0;
            for (int i = 0; i < _mkt.Length; i++) if (_mkt[i]) { marketReach += MKT_REACH[i]; mktCount++; }
            bool botted = _mkt[MKT_BOT];

            // pay the booth how READY the beef is. a shaky, unearned move (pro tier punching above the fame)
            // can FLOP: pay you and backfire instead of hitting.
            double fameMult = 1.0 + Math.Min(5.0, fans / 2000.0);
            // fameMult tops out at 6.0 from 10,000 followers on, and beefMult tops out at 1.6 from
            // a beef of 120 on.
            double beefMult = 1.0 + Math.Min(0.6, beefLevel / 200.0);
            // Pro tier (5.0) with a video and a blog (1.85), 4,000 followers (fame 3.0) and beef
            // 60 (1.3) gives reach of about 36.1.
            double reach = TIER_REACH[tier] * marketReach * fameMult * beefMult;
            // Only tiers with a fame requirement can flop, and only when both followers and clout
            // are short; clout 25 or more prevents it.
            bool flopped = TIER_FAME_REQ[tier] > 0 && fans < TIER_FAME_REQ[tier] && clout < 25;
            // Only rolled when bot streams were bought, with a 38% chance, and it stacks on either
            // outcome.
            bool exposed = botted && _rng.NextDouble() < 0.38;

            int gainFans, gainCash, cloutDelta;
            if (flopped)
            {
                gainFans = _rng.Next(0, 12);
                // Refunds at most a quarter of the bill by integer division: a 3,500 bill caps at
                // 875, and lower reach gives reach × 8.
                gainCash = (int)Math.Min(total / 4, reach * 8.0);
                if (gainCash < 0) gainCash = 0;
                // The flop clout loss grows with the tier: -10 for pro and -12 for major.
                cloutDelta = -(6 + tier * 2);
            }
            else
            {
                // With reach 36.1, this gives about 1,984 followers plus 0–79, and below 296 cash
                // of about 3,427 plus 0–399.
                gainFans = (int)Math.Min(40000, reach * 55.0 + _rng.Next(0, 80));
                gainCash = (int)Math.Min(250000, reach * 95.0 + _rng.Next(0, 400));
                // one drop alone caps LOW on clout so a pro diss can NOT top Street Clout (that needs blocks
                // streamed over time).
                cloutDelta = Math.Min(30, 5 + tier * 4 + mktCount);
            }
            // Exposure costs a further 12 clout, so a flopped major tier that was also exposed
            // loses 24.
            if (exposed) cloutDelta -= 12;

            if (gainCash > 0) { try { LSL.player.Money += gainCash; } catch { try { Game.Player.Money += gainCash; } catch { } } }
            if (gainFans > 0) { try { OtbTwitterFeed.GrantFollowers(gainFans, "diss track drop"); } catch { } }
            // Clout is bumped on both outcomes, which is how flop and exposure losses are applied.
            // Respect and appeal below only rise on a hit.
            try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Clout, cloutDelta, "diss track"); } catch { }
            if (!flopped)
            {
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Respect, 2 + tier, "diss track"); } catch { }
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.WomenAppeal, 1 + tier / 2, "diss track"); } catch { }
            }

            // A major push with two add-ons gives 12 + 15 + 4 = 31.
            int offense = 12 + tier * 5 + mktCount * 2;
            try { OtbFactionGrudges.NoteOffense(fac, "Player dropped a diss track on the set.", offense); } catch { }
            // Reads the grudge again after the offense so the warning reflects the new level; a
            // value of -30 or lower flags that the gang is coming for the player.
            int g2 = g; try { g2 = OtbFactionGrudges.GetGrudge(fac); } catch { }
            bool squad = g2 <= -30;

            string angle = BuildMarketingAngle();
            // Passes the tier as 1-based, so the free tier goes in as 1.
            try { OtbDissTracks.FirePlayerDissTiered(fac, tier + 1, angle, true); } catch { }
            // The flavor posts follow the diss so they land after it on the feed.
            if (_mkt[1]) PostBlogCosign(fac);
            if (_mkt[5]) PostArtistCosign();
            if (exposed) PostExposed();
            if (flopped) PostFlop(fac);

            if (flopped)
            {
                // The net loss is the bill minus any scraps that came back.
                Notify("~r~It flopped.~s~ Timeline clowned it, ~r~clout down~s~. You're out $" + (total - gainCash).ToString("N0") +
                       (gainCash > 0 ? " (scraps came back)" : "") + ".");
            }
            else
            {
                string note = "~g~Track dropped on " + fac + "!~s~  +$" + LsFunctions.IntToMoney(gainCash);
                if (gainFans > 0) note += ", +" + gainFans.ToString() + " followers";
                note += ", +clout.";
                if (squad) note += "  ~r~They're coming for you.~s~";
                Notify(note);
            }
            if (exposed) Notify("~r~The streams got exposed.~s~ A blog caught the bots, your cred took a hit.");

            // Closes the menu after a completed drop, then saves the changed money and reputation
            // state.
            try { _root.Visible = false; } catch { }
            try { LSL.PersistRaldaLiaSave(); } catch { }
            // Logs the raw 0-based tier plus any flop, exposure or squad flags.
            try { OtbCrashTrail.Log("DissStudio.drop", fac + " t" + tier + " $" + total + (flopped ? " FLOP" : "") + (exposed ? " EXPOSED" : "") + (squad ? " SQUAD" : "")); } catch { }
        }

        static string BuildMarketingAngle()
        {
            List<string> angles = new List<string>();
            for (int i = 0; i < _mkt.Length; i++) if (_mkt[i] && !string.IsNullOrEmpty(MKT_ANGLE[i])) angles.Add(MKT_ANGLE[i]);
            // Returns null instead of an empty string when no add-on has an angle, including when
            // bot streams is the only one checked.
            return angles.Count == 0 ? null : string.Join(", ", angles);
        }

        // ---- timeline flavor (plain text, colors, no media) ----
        static void PostBlogCosign(string faction)
        {
            try
            {
                // Falls back to a fixed handle when the player handle is null.
                string h = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string txt = "the new " + h + " diss aimed at " + faction + " is actually crazy 🔥 scene tapped in";
                OtbTwitterFeed.Post("@DrillScene_LS", "Drill Scene LS", txt, "Civilian", "", "", false, false, "", null, true, false);
            }
            catch { }
        }

        static void PostArtistCosign()
        {
            try
            {
                string h = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string txt = "shoutout " + h + " 💯 that drop hard, run it up";
                OtbTwitterFeed.Post("@bigdrac_official", "Big Drac", txt, "Civilian", "", "", false, false, "", null, true, false);
            }
            catch { }
        }

        static void PostExposed()
        {
            try
            {
                string h = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string txt = "lol they caught " + h + " botting the streams on that diss 💀 numbers fake";
                OtbTwitterFeed.Post("@LS_Streets", "LS Streets", txt, "Civilian", "", "", false, false, "", null, false, false);
            }
            catch { }
        }

        static void PostFlop(string faction)
        {
            try
            {
                string h = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string txt = h + " tried to call out " + faction + " with no buzz 💀 nobody checking for that one";
                OtbTwitterFeed.Post("@LS_Streets", "LS Streets", txt, "Civilian", "", "", false, false, "", null, false, false);
            }
            catch { }
        }

        static string CurrentFaction()
        {
            // Matches the fallback in BuildTargets, so there is still a target even if the list
            // was never built.
            if (_targetFactions.Count == 0) return "Ballas";
            // Clamping covers a stale _selTarget left over from a longer earlier list.
            int i = Clamp(_selTarget, 0, _targetFactions.Count - 1);
            return _targetFactions[i];
        }

        /// <summary>
        /// A failed read counts as zero followers, which makes a flop more likely on the fame-gated
        /// tiers.
        /// </summary>
        static int SafeFans() { try { return OtbTwitterFeed.FollowerCount; } catch { return 0; } }
        /// <summary>
        /// A failed clout read gives 0, which is below the 25 that prevents a flop.
        /// </summary>
        static int SafeClout() { try { return OtbRepDimensions.Get(OtbRepDimensions.Axis.Clout); } catch { return 0; } }
        static void Notify(string s) { try { UI.Notify(s); } catch { } }

        /// <summary>
        /// Assumes lo &lt;= hi; every caller passes an array length or a non-zero count minus one.
        /// </summary>
        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }
}
