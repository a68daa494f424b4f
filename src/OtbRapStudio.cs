/*
 * Runs a paid, timed recording booth at a fixed spot. OnTick draws a marker when the player is
 * near and on foot, and hands off to the OtbDissStudio menu when the context control is pressed
 * inside the booth. BeginQuickRecord is the public entry point. It checks the cooldown and calls
 * StartRecording, which charges RecordCost, picks a title and sets _state to 1 with a finish time.
 * While _state is 1, OnTick only waits for that time and then calls FinishRecording, which pays
 * out, bumps rep and followers, posts, notifies and saves. Each outside call sits in its own try,
 * so a failure skips only that step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// RAP STUDIO: a booth where the player cuts a quick track and DROPS it
    /// for money + rep + fans. Stepping into the booth opens the studio menu;
    /// the quick record takes a few seconds, then the track is "dropped" and
    /// paid out.
    /// 
    /// A dropped track triggers a Drill Scene LS post, clout, a payout, a
    /// notification and an important-tweet feedback. The respect and
    /// womenAppeal rep axes nudge too.
    /// </summary>
    internal static class OtbRapStudio
    {
        public static bool Enabled = true;

        /// <summary>
        /// LoadFromIni overwrites these tunables and clamps negative INI values to zero, so a zero
        /// cooldown lets recordings run back to back.
        /// </summary>
        public static int RecordCost = 250;
        public static int BasePayout = 600;
        public static int CooldownMs = 90000;

        /// <summary>
        /// BoothRadius is the prompt range and ShowRadius the marker range, both measured from
        /// Booth; RECORD_MS is the fixed recording length.
        /// </summary>
        private const float BoothRadius = 3.0f;
        private const float ShowRadius = 18f;
        private const int   RECORD_MS = 6000;

        private static readonly Vector3 Booth = new Vector3(-999.2f, -68.77f, -99.00f);

        /// <summary>
        /// Starts far in the past so the first record passes the cooldown check even at small game
        /// times: at now 0 with CooldownMs 90000, 0 - (-1000000) = 1000000 is not below 90000.
        /// </summary>
        private static int   _lastRecordMs = -1000000;
        /// <summary>
        /// In the shown code only StartRecording sets this to 1, and only FinishRecording resets it
        /// to 0.
        /// </summary>
        private static int   _state; // 1 while recording
        private static string _pendingTitle = "";
        private static int   _recordDoneMs;

        private static readonly Random _rng = new Random();
        /// <summary>
        /// {T} in the templates below is replaced with the chosen title, and {H} with the player
        /// handle.
        /// </summary>
        private static readonly string[] TITLES = new string[] {
            "No Hook", "Trench Baby", "Block Diary", "Off the Porch", "Smoke Signals",
            "Opp List", "Cold Winter", "Demon Time", "Paranoia", "Last Days",
            "Bandz Up", "Drac Season", "Gloves On", "Hood Famous", "Nights Like This"
        };
        private static readonly string[] PLAYER_DROPS = new string[] {
            "new one out now. \"{T}\" go run it up", "\"{T}\" dropped. streams already movin",
            "laid \"{T}\" down in the booth tonight, yall not ready",
            "\"{T}\" out now. no cap this my hardest one", "studio session paid off. \"{T}\" live now"
        };
        private static readonly string[] BLOG_DROPS = new string[] {
            "{H} just dropped \"{T}\". the block is up", "new heat from {H}: \"{T}\". the city talkin",
            "{H} back in the booth, \"{T}\" out now. numbers loadin", "they sayin {H} \"{T}\" already runnin up streams"
        };

        public static void LoadFromIni(ScriptSettings ini)
        {
            if (ini == null) return;
            // Each key is read in its own try, so one bad value keeps its default while the other
            // keys still load.
            try { Enabled = ini.GetValue<bool>("RAP_STUDIO", "ENABLED", Enabled); } catch { }
            try { RecordCost = ini.GetValue<int>("RAP_STUDIO", "RECORD_COST", RecordCost); } catch { }
            try { BasePayout = ini.GetValue<int>("RAP_STUDIO", "BASE_PAYOUT", BasePayout); } catch { }
            try { CooldownMs = ini.GetValue<int>("RAP_STUDIO", "COOLDOWN_MS", CooldownMs); } catch { }
            if (RecordCost < 0)  RecordCost = 0;
            if (BasePayout < 0)  BasePayout = 0;
            if (CooldownMs < 0)  CooldownMs = 0;
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // While either transition is active, everything is skipped, including finishing a
                // recording already in progress. An exception from these checks is ignored and the
                // tick goes on.
                if (OtbPoliceProtocol.IsSurrenderTransitionActive || OtbCriminalRecord.IsSentenceTransitionActive) return;
            }
            catch { }

            Ped player = null;
            try { player = LSL.player?.Character; } catch { }
            // This check runs before the state check, so a recording cannot finish while the
            // player is missing or dead.
            if (player == null || !player.Exists() || player.IsDead) return;
            int now;
            try { now = Game.GameTime; } catch { return; }

            // While recording, the proximity and menu checks are skipped. The recording finishes
            // on the first tick at or past _recordDoneMs, even if the player has walked away.
            if (_state == 1)
            {
                if (now >= _recordDoneMs) FinishRecording();
                return;
            }

            bool inVeh = false;
            try { inVeh = player.IsInVehicle(); } catch { }
            if (inVeh) return;
            // There is no marker or prompt while any menu is open, so pressing the context control
            // inside another menu does not reopen the studio.
            try { if (LSL.LsMenuPool != null && LSL.LsMenuPool.IsAnyMenuOpen()) return; } catch { }
            try { if (OtbDissStudio.IsMenuOpen) return; } catch { }
            Vector3 pp;
            try { pp = player.Position; } catch { return; }

            float d = pp.DistanceTo(Booth);
            if (d > ShowRadius) return;
            Marker(Booth, 138, 43, 226);
            if (d < BoothRadius)
            {
                Help("Press ~INPUT_CONTEXT~ to step in the booth");
                // The press is polled only while the prompt is shown, and a just-pressed check is
                // true for a single frame, so one press opens the menu once.
                if (Pressed())
                {
                    // Open the full studio menu.
                    try { OtbDissStudio.OpenExternal(); } catch { }
                }
            }
        }

        /// <summary>
        /// Quick-record entry: starts a paid recording unless the booth is
        /// still on cooldown.
        /// </summary>
        public static void BeginQuickRecord()
        {
            try
            {
                int now = Game.GameTime;
                // The cooldown counts from the end of the last recording, because FinishRecording
                // sets _lastRecordMs. A finish at 200000 with CooldownMs 90000 allows the next
                // record from 290000.
                if (now - _lastRecordMs < CooldownMs)
                {
                    try { UI.Notify("~o~The booth's still warm. Lay another in a bit."); } catch { }
                    return;
                }
                StartRecording(now);
            }
            catch { }
        }

        private static void StartRecording(int now)
        {
            try
            {
                // Money is read once; the fallback path writes this snapshot minus the cost,
                // clamped at zero.
                int money = Game.Player.Money;
                if (money < RecordCost)
                {
                    try { UI.Notify("~r~You need $" + RecordCost + " for studio time."); } catch { }
                    return;
                }
                try { LSL.player.Money -= RecordCost; }
                catch { try { Game.Player.Money = Math.Max(0, money - RecordCost); } catch { } }

                // The title is picked here so the start notice and the final drop name the same
                // track.
                _pendingTitle = TITLES[_rng.Next(TITLES.Length)];
                _state = 1;
                _recordDoneMs = now + RECORD_MS;
                try { UI.Notify("~p~In the booth~s~ laying down \"" + _pendingTitle + "\"..."); } catch { }
            }
            catch { }
        }

        private static void FinishRecording()
        {
            // State is reset before any payout step, so the next tick returns to booth mode
            // whatever happens later in this method.
            _state = 0;
            try { _lastRecordMs = Game.GameTime; } catch { }
            string title = string.IsNullOrEmpty(_pendingTitle) ? "Untitled" : _pendingTitle;
            _pendingTitle = "";

            try
            {
                int bodies = 0;
                try { bodies = OtbPlayerRep.TotalBodies; } catch { }
                int followers = 0;
                try { followers = OtbTwitterFeed.FollowerCount; } catch { }

                // Payout: base + a body bonus + follower scale.
                long pay = BasePayout + bodies * 20L + followers / 3L + (long)_rng.Next(0, 400);
                // The sum is built in long so large body or follower counts cannot overflow int,
                // then capped at 250000. The random part is 0 to 399. For example, base 600, 10
                // bodies, 900 followers and a roll of 100 give 600 + 200 + 300 + 100 = 1200.
                int payout = (int)Math.Min(pay, 250000L);
                try { LSL.player.Money += payout; }
                catch { try { Game.Player.Money += payout; } catch { } }

                // Clout + respect + womenAppeal.
                int cloutUp = Math.Min(15, 6 + bodies / 12);
                int respectUp = 3;
                int womenUp = 2;
                // Clout gain is 6 plus one per 12 bodies, capped at 15: 60 bodies give 11, and 108
                // or more give 15. The respect and womenAppeal gains are fixed.
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Clout, cloutUp, "dropped a track"); } catch { }
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.Respect, respectUp, "dropped a track"); } catch { }
                try { OtbRepDimensions.Bump(OtbRepDimensions.Axis.WomenAppeal, womenUp, "dropped a track"); } catch { }

                // Fans.
                int gain = Math.Min(2000, 25 + bodies * 2 + followers / 10 + _rng.Next(0, 40));
                // The gain is 25, plus 2 per body, plus one per 10 followers, plus 0 to 39, capped
                // at 2000. With 10 bodies, 900 followers and a roll of 5 that is 25 + 20 + 90 + 5
                // = 140. It uses the same follower snapshot as the payout.
                try { OtbTwitterFeed.GrantFollowers(gain, "dropped a track"); } catch { }

                // Posts: the player drops about it, and Drill Scene LS posts too.
                string playerHandle = "@choppa_frank";
                // The fallback handle stays in use if the feed's handle is null or reading it
                // throws.
                try { playerHandle = OtbTwitterFeed.PlayerHandle ?? playerHandle; } catch { }
                try
                {
                    string body = PLAYER_DROPS[_rng.Next(PLAYER_DROPS.Length)].Replace("{T}", title);
                    OtbTwitterFeed.PostPlayerTweet(body, null);
                }
                catch { }
                try
                {
                    string body = BLOG_DROPS[_rng.Next(BLOG_DROPS.Length)]
                        .Replace("{H}", playerHandle).Replace("{T}", title);
                    OtbTwitterFeed.Post("@DrillScene_LS", "Drill Scene LS", body, "Civilian", "", "",
                        false, false, "", null, true, false);
                }
                catch { }
                // Important-tweet feedback.
                try { OtbTwitterFeed.FireImportantTweetFeedback("TRACK DROPPED: " + title, "spree"); } catch { }

                try { UI.Notify("~g~Track dropped:~s~ \"" + title + "\"   +$" + LsFunctions.IntToMoney(payout) + ", +clout, +" + gain + " followers"); } catch { }
                // Saving comes after every money, rep and follower change, so the whole drop is
                // persisted together.
                try { LSL.PersistRaldaLiaSave(); } catch { }
                try { OtbCrashTrail.Log("RapStudio.drop", title + " payout=" + payout + " fans+=" + gain); } catch { }
            }
            catch { }
        }

        private static void Marker(Vector3 p, int r, int g, int b)
        {
            try
            {
                // The marker is drawn 0.95 below Booth's height at alpha 150. The colour comes
                // from the caller.
                World.DrawMarker(MarkerType.VerticalCylinder, new Vector3(p.X, p.Y, p.Z - 0.95f), Vector3.Zero, Vector3.Zero,
                    new Vector3(0.7f, 0.7f, 0.6f), Color.FromArgb(150, r, g, b));
            }
            catch { }
        }

        private static void Help(string s)
        {
            // Shows the string through the begin/add/end help text commands; OnTick calls this on
            // every tick while the player is inside BoothRadius.
            try { Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING"); Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, s); Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, true, -1); } catch { }
        }

        private static bool Pressed()
        {
            // Any failure of the native call returns false, so an error never opens the menu.
            try { return Function.Call<bool>(Hash.IS_CONTROL_JUST_PRESSED, 2, 51); } catch { return false; }
        }
    }
}
