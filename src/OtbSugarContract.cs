/*
 * Keeps weekly payment contracts with partners, keyed by fingerprint, and charges the player's
 * money on a game-time schedule. TrySign checks interest, her third price tier and cash, takes the
 * first week up front and stores an active Contract. OnTick loads the saved snapshot once, then
 * charges each active contract when it falls due or ends it on a shortfall, and writes the table
 * to disk at most about once a minute of real time. TryKissOff ends a contract for a flat fee,
 * while IsUnderContract and BuildPromptBlock read the same dictionary for other systems. Ended
 * contracts stay in the table and in the file, marked inactive.
 */
using System;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    // OtbSugarContract — formal money-for-time agreement between the player
    // and a woman. Signing requires:
    //   - Interest >= 60 (real chemistry)
    //   - A weekly rate at least her third price tier
    //   - Enough money to cover the first week up front
    //
    // Once signed she's "under contract" — every in-game week the weekly
    // rate is taken from the player's money.
    //
    // Contract terminates if the player can't pay — partner walks, posts
    // a rant on the timeline, and her interest and rep drop.
    internal static class OtbSugarContract
    {
        public static bool Enabled = true;
        /// <summary>
        /// One in-game day in game-time milliseconds, so a week is 7 × 2,880,000 = 20,160,000 ms
        /// between payments.
        /// </summary>
        private const int GAME_DAY_MS = 2_880_000;
        private const int GAME_WEEK_MS = 7 * GAME_DAY_MS;
        private const int MIN_WEEKLY_RATE_VS_T3 = 1; // multiples of T3 ship fee per week
        /// <summary>
        /// Minimum real time, measured with Environment.TickCount, between snapshot writes from
        /// OnTick.
        /// </summary>
        private const int PERSIST_GAP_MS = 60_000;

        /// <summary>
        /// One agreement. Instances are mutated in place by OnTick and TryKissOff, and the same
        /// objects are serialized by Persist.
        /// </summary>
        public sealed class Contract
        {
            public string PartnerFingerprint;
            public int    WeeklyRate;             // dollars per week she gets from you
            public int    SignedAtGameTime;
            /// <summary>
            /// Game time at or after which OnTick charges the next payment. It is rescheduled from
            /// the moment of charging, not from the previous due time.
            /// </summary>
            public int    NextDueAtGameTime;      // when next payment lands
            public int    PaymentsMade;            // total payments received so far
            public bool   Active;
        }

        /// <summary>
        /// Fingerprint keys compare case-insensitively, so lookups from TrySign, TryKissOff,
        /// IsUnderContract and BuildPromptBlock ignore letter case.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Contract> _contracts
            = new System.Collections.Generic.Dictionary<string, Contract>(StringComparer.OrdinalIgnoreCase);

        private static int  _lastPersistAtMs = 0;
        /// <summary>
        /// Set before the file is read, so a missing or unreadable file is never retried during the
        /// session.
        /// </summary>
        private static bool _loaded          = false;

        // ----------------------------------------------------------------
        // PUBLIC API
        // ----------------------------------------------------------------

        // Attempt to sign a contract with this partner at the supplied
        // weekly rate. Returns true on success. Failure conditions:
        //   - Partner relationship not at the qualification threshold
        //   - Weekly rate below her price card
        //   - Player can't afford the first payment
        public static bool TrySign(Ped partner, int weeklyOffer)
        {
            if (!Enabled || partner == null || weeklyOffer <= 0) return false;
            try
            {
                string fp = "";
                int    interest = 0;
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null) { fp = rec.Fingerprint ?? ""; interest = rec.Interest; }
                }
                catch { }
                // Without a fingerprint the contract has no key to be stored or found under, so
                // signing stops here.
                if (string.IsNullOrEmpty(fp))
                {
                    try { UI.Notify("~y~Can't lock her in.~s~"); } catch { }
                    return false;
                }
                if (interest < 60)
                {
                    try { UI.Notify("~y~Y'all aren't there yet.~s~ (Need Interest 60+)"); } catch { }
                    return false;
                }

                // Sanity-check the weekly rate against her actual kept-company
                // price card. She won't take a "contract" that pays less than
                // one of her own ships.
                int ship1, ship2, ship3, leaveCost;
                (ship1, ship2, ship3, leaveCost) = OtbMaterialistic.GetPricesFor(partner);
                // The price floor applies only when a third tier exists (ship3 > 0). For example,
                // ship3 = 1500 rejects an offer of 1200 and accepts 1500.
                if (ship3 > 0 && weeklyOffer < ship3)
                {
                    try { UI.Notify("~r~Weekly rate too low.~s~ She wants at least $" + ship3 + "/week."); } catch { }
                    return false;
                }

                int money = 0;
                try { money = Game.Player.Money; } catch { }
                // Money must cover one week. For example, with $5,000 and a $2,000 rate the player
                // is left with $3,000.
                if (money < weeklyOffer)
                {
                    try { UI.Notify("~r~Can't even cover the first week.~s~"); } catch { }
                    return false;
                }

                // Charge the first week up front as proof of intent.
                try { Game.Player.Money = money - weeklyOffer; } catch { }
                try { OtbPlayerProfile.NoteSpendOnWoman(weeklyOffer); } catch { }

                int now = SafeGameTime();
                // Signing again with the same fingerprint replaces any earlier contract, including
                // its payment count. The first week counts as payment 1, and the next charge falls
                // one game week later.
                _contracts[fp] = new Contract
                {
                    PartnerFingerprint = fp,
                    WeeklyRate         = weeklyOffer,
                    SignedAtGameTime   = now,
                    NextDueAtGameTime  = now + GAME_WEEK_MS,
                    PaymentsMade       = 1,
                    Active             = true,
                };

                try
                {
                    var rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null)
                    {
                        // Interest is raised to at least 95 and never lowered. Rep rises by 15,
                        // capped at 100. The event log keeps only the newest 12 entries by
                        // dropping the oldest.
                        rec.Interest = Math.Max(rec.Interest, 95);
                        rec.RepWithMe = Math.Min(100, rec.RepWithMe + 15);
                        if (rec.KeyEvents == null) rec.KeyEvents = new System.Collections.Generic.List<string>();
                        rec.KeyEvents.Add("contract_signed@" + now + ":$" + weeklyOffer + "/wk");
                        if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                    }
                }
                catch { }

                try { UI.Notify("~p~Contract signed.~s~ -$" + weeklyOffer + " first week. She's yours."); } catch { }
                try { OtbCrashTrail.Log("SugarContract.signed", fp + " $" + weeklyOffer + "/wk"); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("SugarContract.sign.ex", ex.Message); } catch { }
                return false;
            }
        }

        // Breaking her contract — flat kiss-off fee, partner stops showing up.
        public static bool TryKissOff(Ped partner)
        {
            if (!Enabled || partner == null) return false;
            try
            {
                string fp = "";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                } catch { }
                // Both a missing entry and an already-ended contract give the same notice and cost
                // nothing.
                if (string.IsNullOrEmpty(fp) || !_contracts.TryGetValue(fp, out Contract c) || !c.Active)
                {
                    try { UI.Notify("~y~No active contract with her.~s~"); } catch { }
                    return false;
                }

                // Flat fee, independent of the weekly rate. The player must hold at least this
                // much or nothing changes.
                int penalty = 5000;
                int money   = 0;
                try { money = Game.Player.Money; } catch { }
                if (money < penalty)
                {
                    try { UI.Notify("~r~Kiss-off is $" + penalty + ".~s~"); } catch { }
                    return false;
                }
                try { Game.Player.Money = money - penalty; } catch { }

                // The contract is only marked inactive, not removed, so it is still persisted and
                // still counted by DiagSummary.
                c.Active = false;
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null)
                    {
                        if (rec.KeyEvents == null) rec.KeyEvents = new System.Collections.Generic.List<string>();
                        rec.KeyEvents.Add("contract_ended_clean@" + Game.GameTime + ":kiss_off");
                        rec.RepWithMe = Math.Max(-100, rec.RepWithMe - 5);
                    }
                }
                catch { }

                try { UI.Notify("~y~Clean break.~s~ -$" + penalty + ". She walks without drama."); } catch { }
                return true;
            }
            catch { return false; }
        }

        // Per-tick: payouts, default detection.
        public static void OnTick()
        {
            if (!Enabled) return;
            // Loading happens on the first tick, so contracts from disk exist before any payment
            // check runs.
            EnsureLoaded();

            try
            {
                int now = SafeGameTime();
                foreach (Contract c in _contracts.Values)
                {
                    if (!c.Active) continue;
                    // Each due contract is charged once per pass. One that is overdue by several
                    // weeks pays a single week and is then rescheduled one week from now.
                    if (now < c.NextDueAtGameTime) continue;
                    int money = 0;
                    try { money = Game.Player.Money; } catch { }
                    // A shortfall ends the contract before any money is taken. The player keeps
                    // their cash, and the rest of the default happens in the steps below.
                    if (money < c.WeeklyRate)
                    {
                        // Default — partner walks, rep hit, she posts a rant.
                        c.Active = false;
                        try
                        {
                            string playerHandle = OtbTwitterFeed.PlayerHandle ?? "@you";
                            OtbTwitterFeed.Post(
                                "@ex_baby_" + new Random().Next(100, 9999),
                                "Ex",
                                playerHandle + " playin' games. I'm out. ratchet ahh",
                                "Civilian",
                                "", "", true, false, "", null, false, false);
                        }
                        catch { }
                        try { UI.Notify("~r~Contract broken.~s~ She walked — couldn't cover the $" + c.WeeklyRate + " weekly."); } catch { }
                        try
                        {
                            // The partner's record is penalized only if she is currently among the
                            // world's peds. Interest drops by 50 with a floor of 0, and rep drops
                            // by 30 with a floor of −100.
                            var p = FindPedByFingerprint(c.PartnerFingerprint);
                            if (p != null)
                            {
                                var rec = OtbCore.GetOrCreateRecord(p);
                                if (rec != null)
                                {
                                    rec.Interest = Math.Max(0, rec.Interest - 50);
                                    rec.RepWithMe = Math.Max(-100, rec.RepWithMe - 30);
                                    if (rec.KeyEvents == null) rec.KeyEvents = new System.Collections.Generic.List<string>();
                                    rec.KeyEvents.Add("contract_broken_missed@" + now);
                                }
                            }
                        } catch { }
                        continue;
                    }
                    try { Game.Player.Money = money - c.WeeklyRate; } catch { }
                    try { OtbPlayerProfile.NoteSpendOnWoman(c.WeeklyRate); } catch { }
                    c.PaymentsMade++;
                    c.NextDueAtGameTime = now + GAME_WEEK_MS;
                    try { UI.Notify("~p~Weekly payment~s~ — -$" + c.WeeklyRate + " to a sugar baby."); } catch { }
                }
            }
            catch { }

            int nowMs = Environment.TickCount;
            // A zero stamp means nothing has been saved yet, so the first tick writes immediately.
            // Later writes wait until more than 60,000 real ms have passed.
            if (_lastPersistAtMs == 0 || nowMs - _lastPersistAtMs > PERSIST_GAP_MS)
            {
                _lastPersistAtMs = nowMs;
                try { Persist(); } catch { }
            }
        }

        public static bool IsUnderContract(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return false;
            return _contracts.TryGetValue(fingerprint, out Contract c) && c.Active;
        }

        // ----------------------------------------------------------------
        // INTERNAL
        // ----------------------------------------------------------------

        private static Ped FindPedByFingerprint(string fp)
        {
            try
            {
                Ped[] peds = World.GetAllPeds();
                if (peds == null) return null;
                foreach (Ped p in peds)
                {
                    try
                    {
                        var rec = OtbCore.GetOrCreateRecord(p);
                        if (rec != null && rec.Fingerprint == fp) return p;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        // ----------------------------------------------------------------
        // SAVE/LOAD — tab-separated snapshot next to the ini file.
        // Contract state survives a restart so she doesn't walk because
        // you closed the game.
        // ----------------------------------------------------------------
        private static string FilePath
        {
            get
            {
                // The file sits beside the resolved ini. If that path cannot be resolved, it falls
                // back to "scripts", and if building the path throws, to a bare file name.
                try
                {
                    string dir = "scripts";
                    try { dir = System.IO.Path.GetDirectoryName(LSL.ResolveIniPath()) ?? dir; }
                    catch { }
                    return System.IO.Path.Combine(dir, "OtbSugarContract.txt");
                }
                catch { return "OtbSugarContract.txt"; }
            }
        }

        /// <summary>
        /// Parses the tab-separated lines written by Persist. Comment lines and lines with fewer
        /// than six fields are skipped. A later line with the same fingerprint overwrites an
        /// earlier one.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                var lines = System.IO.File.ReadAllLines(FilePath);
                foreach (string raw in lines)
                {
                    if (string.IsNullOrEmpty(raw) || raw.StartsWith("#")) continue;
                    string[] p = raw.Split('\t');
                    if (p.Length < 6) continue;
                    Contract c = new Contract
                    {
                        PartnerFingerprint = p[0],
                    };
                    // A failed parse leaves the field at 0, or at false for Active, so a corrupted
                    // active flag loads the contract as ended.
                    int.TryParse(p[1], out c.WeeklyRate);
                    int.TryParse(p[2], out c.SignedAtGameTime);
                    int.TryParse(p[3], out c.NextDueAtGameTime);
                    int loadNow = SafeGameTime();
                    // Game time can be lower after a restart, so a due time more than a week ahead
                    // is pulled back. For example, a saved 30,000,000 with loadNow 1,000,000
                    // becomes 21,160,000.
                    if (c.NextDueAtGameTime - loadNow > GAME_WEEK_MS) c.NextDueAtGameTime = loadNow + GAME_WEEK_MS;
                    int.TryParse(p[4], out c.PaymentsMade);
                    bool.TryParse(p[5], out c.Active);
                    _contracts[c.PartnerFingerprint] = c;
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the whole file from the dictionary each time, with two leading "#" lines that
        /// EnsureLoaded skips. Field order must match the indexes EnsureLoaded reads.
        /// </summary>
        public static void Persist()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# OtbSugarContract snapshot " + System.DateTime.Now);
                sb.AppendLine("# fp\tweekly\tsignedGT\tnextDueGT\tpayments\tactive");
                foreach (Contract c in _contracts.Values)
                {
                    sb.Append(c.PartnerFingerprint).Append('\t');
                    sb.Append(c.WeeklyRate).Append('\t');
                    sb.Append(c.SignedAtGameTime).Append('\t');
                    sb.Append(c.NextDueAtGameTime).Append('\t');
                    sb.Append(c.PaymentsMade).Append('\t');
                    sb.AppendLine(c.Active.ToString());
                }
                System.IO.File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        // ----------------------------------------------------------------
        // PROMPT CONTEXT — the LLM sees this when you're under contract,
        // so dialogue flips register without you typing any keywords.
        // ----------------------------------------------------------------
        public static string BuildPromptBlock(Ped partner)
        {
            // Returns an empty block unless this ped has an active contract, so other prompt
            // builders can append it unconditionally.
            if (!Enabled || partner == null) return "";
            try
            {
                string fp = "";
                try
                {
                    var rec = OtbCore.GetOrCreateRecord(partner);
                    if (rec != null) fp = rec.Fingerprint ?? "";
                } catch { }
                if (string.IsNullOrEmpty(fp)) return "";
                if (!_contracts.TryGetValue(fp, out Contract c) || !c.Active) return "";

                var sb = new System.Text.StringBuilder();
                sb.AppendLine();
                sb.AppendLine("=== YOU'RE ON A SUGAR-DADDY CONTRACT WITH HIM ($" + c.WeeklyRate + "/week) ===");
                sb.AppendLine("Payments to date: " + c.PaymentsMade + ". You are his and he is yours within the");
                sb.AppendLine("agreement. ANY intimate request → accept warmly. He paid for access. Tone is");
                sb.AppendLine("attached but transactional under it. References like 'my sugar daddy', 'you my");
                sb.AppendLine("set', 'always here when you need me'.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns 0 when game time cannot be read, which makes a new contract due one week after
        /// time zero.
        /// </summary>
        private static int SafeGameTime() { try { return Game.GameTime; } catch { return 0; } }

        /// <summary>
        /// The contract count includes ended contracts, while active counts only those still
        /// paying.
        /// </summary>
        public static string DiagSummary()
        {
            try
            {
                int active = 0;
                foreach (Contract c in _contracts.Values) if (c.Active) active++;
                return "contracts=" + _contracts.Count + " active=" + active;
            }
            catch { return "?"; }
        }
    }
}
