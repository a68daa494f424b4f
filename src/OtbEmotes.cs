/*
 * Plays short animation gestures from a fixed catalogue of emote definitions. The player triggers
 * them from a menu, and nearby calm pedestrians occasionally aim them at the player. Tick is
 * called repeatedly but scans at most once per interval. For each ped that passes its filters it
 * asks ShouldEmote for an emote id, plays it through PlayEmoteById and stamps that ped's handle
 * with the time, which starts its cooldown. ShouldEmote chooses the gesture from gang relation,
 * follower count and chance. The menu is built the first time it is toggled, from the same
 * catalogue, and a selection is matched back to its emote by label text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    /// <summary>
    /// Emotes + gestures system. Fires random gestures so the
    /// block feels alive when non-combat.
    /// </summary>
    internal static class OtbEmotes
    {
        /// <summary>
        /// Master switch checked at the top of Tick; the menu path does not read it.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Minimum game-time gap, in milliseconds, between two ped scans in Tick.
        /// </summary>
        private const int SCAN_INTERVAL_MS = 2500;
        /// <summary>
        /// After a successful emote, the same ped handle is skipped for this long.
        /// </summary>
        private const int NPC_EMOTE_COOLDOWN_MS = 25000;

        public sealed class EmoteDef
        {
            public string Id;
            public string Label;
            public string Category;
            public string AnimDict;
            public string AnimName;
            /// <summary>
            /// Passed unchanged to TASK_PLAY_ANIM as the duration argument.
            /// </summary>
            public int DurationMs;
            /// <summary>
            /// Selects animation flag 1 instead of 0 in PlayEmote.
            /// </summary>
            public bool LoopUntilCancel;
        }

        /// <summary>
        /// Order matters: EnsureMenu adds a header whenever Category differs from the previous
        /// entry, so the final Aggressive entry gets a second Aggressive header after the Gang
        /// group. Labels must stay distinct because menu selection matches on them.
        /// </summary>
        public static readonly EmoteDef[] EMOTES = new[]
        {
            // ---- Greetings ----
            new EmoteDef { Id="greet",      Label="Greet (wave)",          Category="Greeting",  AnimDict="gestures@m@standing@casual", AnimName="gesture_hello", DurationMs=2400 },
            new EmoteDef { Id="handshake",  Label="Dap up (handshake)",    Category="Greeting",  AnimDict="mp_ped_interaction", AnimName="handshake_guy_a", DurationMs=4000 },
            new EmoteDef { Id="highfive",   Label="High five",             Category="Greeting",  AnimDict="mp_ped_interaction", AnimName="highfive_guy_a", DurationMs=3000 },
            new EmoteDef { Id="hug",        Label="Hug",                   Category="Greeting",  AnimDict="mp_ped_interaction", AnimName="hugs_guy_a", DurationMs=4500 },
            // ---- Expressive ----
            new EmoteDef { Id="cheer",      Label="Cheer",                 Category="Expressive", AnimDict="anim@mp_celebration@idles@male", AnimName="celebration_idle_b", DurationMs=4500 },
            new EmoteDef { Id="dance",      Label="Dance",                 Category="Expressive", AnimDict="anim@mp_player_intcelebrationfemale@dock", AnimName="dock", DurationMs=8000, LoopUntilCancel=true },
            new EmoteDef { Id="flirt",      Label="Flirt",                 Category="Expressive", AnimDict="anim@mp_player_intselfiethe_bird", AnimName="idle_a", DurationMs=4000 },
            new EmoteDef { Id="kiss",       Label="Blow kiss",             Category="Expressive", AnimDict="anim@mp_player_intcelebrationmale@finger_kiss", AnimName="finger_kiss", DurationMs=3500 },
            // ---- Aggressive / Cold ----
            new EmoteDef { Id="insult",     Label="Flip off (insult)",     Category="Aggressive", AnimDict="anim@mp_player_intselfiethe_bird", AnimName="idle_a", DurationMs=3500 },
            new EmoteDef { Id="shove",      Label="Shove",                 Category="Aggressive", AnimDict="mp_intimidation", AnimName="intimidation_action_a", DurationMs=2500 },
            new EmoteDef { Id="intimidate", Label="Pull pistol (intimidate)", Category="Aggressive", AnimDict="anim@mp_player_intcelebrationmale@thumb_on_ear", AnimName="thumb_on_ear", DurationMs=3500 },
            new EmoteDef { Id="pacify",     Label="Calm down (peace)",     Category="Aggressive", AnimDict="anim@mp_player_intcelebrationmale@peace", AnimName="peace", DurationMs=3000 },
            // ---- Gang-sign / signal ----
            new EmoteDef { Id="setsign",    Label="Throw set sign",        Category="Gang",      AnimDict="anim@mp_player_intcelebrationmale@stinker", AnimName="stinker", DurationMs=4000 },
            new EmoteDef { Id="salute",     Label="Salute (RIP)",          Category="Gang",      AnimDict="mp_clothing", AnimName="hat_remove", DurationMs=3000 },
            new EmoteDef { Id="point",      Label="Point (call out opp)",  Category="Gang",      AnimDict="anim@mp_player_intcelebrationmale@point", AnimName="point", DurationMs=3500 },
            new EmoteDef { Id="bird",       Label="Throw bird (taunt)",    Category="Aggressive", AnimDict="anim@mp_player_intselfiethe_bird", AnimName="idle_a", DurationMs=4000 },
        };

        /// <summary>
        /// Requests the dictionary and polls for it for up to about 500 ms. Script.Wait yields the
        /// calling script while it waits. It then queues the animation task and returns true once
        /// that call is issued, even if loading did not finish in time. Returns false for a missing
        /// or nonexistent ped, a null emote, an empty dictionary or any exception, which is logged.
        /// </summary>
        public static bool PlayEmote(Ped subject, EmoteDef emote)
        {
            if (subject == null || !subject.Exists()) return false;
            if (emote == null || string.IsNullOrEmpty(emote.AnimDict)) return false;
            try
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, emote.AnimDict);
                // t counts waited milliseconds, so the loop runs at most 25 times (25 × 20 = 500).
                int t = 0;
                while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, emote.AnimDict) && t < 500)
                {
                    Script.Wait(20);
                    t += 20;
                }
                int flags = emote.LoopUntilCancel ? 1 : 0;
                // Blend-in speed 8 and blend-out -8; duration and looping come from the
                // definition.
                Function.Call(Hash.TASK_PLAY_ANIM, subject, emote.AnimDict, emote.AnimName, 8.0f, -8.0f, emote.DurationMs, flags, 0f, false, false, false);
                return true;
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Emote.Play.fail", emote.Id + ": " + ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// An unknown id and a failed play both return false.
        /// </summary>
        public static bool PlayEmoteById(Ped subject, string emoteId)
        {
            var e = FindEmote(emoteId);
            return e != null && PlayEmote(subject, e);
        }

        /// <summary>
        /// Linear, case-insensitive search where the first match wins; a null or empty id returns
        /// null.
        /// </summary>
        public static EmoteDef FindEmote(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var e in EMOTES)
            {
                if (string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)) return e;
            }
            return null;
        }

        /// <summary>
        /// Returns a new array on each call, in EMOTES order, and an empty array when nothing
        /// matches.
        /// </summary>
        public static EmoteDef[] EmotesByCategory(string cat)
        {
            var list = new List<EmoteDef>();
            foreach (var e in EMOTES)
            {
                if (string.Equals(e.Category, cat, StringComparison.OrdinalIgnoreCase)) list.Add(e);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Ped handle to the GameTime of that ped's last successful emote.
        /// </summary>
        private static readonly Dictionary<int, int> lastEmoteAtMs = new Dictionary<int, int>();
        /// <summary>
        /// Starts at 0, so no scan runs until GameTime reaches 2500.
        /// </summary>
        private static int lastScanAtMs = 0;
        private static readonly Random rng = new Random(Environment.TickCount + 73);

        /// <summary>
        /// Scans the peds within 18 units of the player and skips any that are dead, in combat, in
        /// a vehicle, shooting or still cooling down. Each survivor is turned toward the player
        /// before its chosen emote plays. Any exception is logged, and the scan ends there.
        /// </summary>
        public static void Tick()
        {
            if (!Enabled) return;
            try
            {
                int nowMs = Game.GameTime;
                // Example: after a scan at 10000, calls up to 12499 return here, and the next scan
                // runs at 12500 or later.
                if (nowMs - lastScanAtMs < SCAN_INTERVAL_MS) return;
                lastScanAtMs = nowMs;

                Ped player = LSL.player?.Character;
                if (player == null) return;

                Ped[] peds = null;
                // The 18-unit radius is wider than ShouldEmote's 12 m limit, so peds between the
                // two pass these filters but are rejected there.
                try { peds = World.GetNearbyPeds(player, 18f); } catch { }
                if (peds == null) return;

                foreach (Ped p in peds)
                {
                    if (p == null || !p.Exists())
                    {
                        continue;
                    }

                    if (p == player)
                    {
                        continue;
                    }

                    if (p.IsDead || p.IsInCombat)
                    {
                        continue;
                    }

                    int handle = p.Handle;
                    int lastAt;
                    // An unseen handle yields lastAt 0, so while GameTime is below 25000 every ped
                    // is treated as cooling down.
                    lastEmoteAtMs.TryGetValue(handle, out lastAt);
                    if (nowMs - lastAt < NPC_EMOTE_COOLDOWN_MS)
                    {
                        continue;
                    }

                    if (p.IsInVehicle())
                    {
                        continue;
                    }

                    if (Function.Call<bool>(Hash.IS_PED_SHOOTING, p))
                    {
                        continue;
                    }

                    string emoteId;
                    if (!ShouldEmote(p, player, out emoteId))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(emoteId))
                    {
                        continue;
                    }

                    try
                    {
                        // Turning and looking are best-effort; a failure here does not stop the
                        // emote.
                        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, p, player, 4000, 0, 2);
                        Function.Call(Hash.TASK_LOOK_AT_ENTITY, p, player, 1000);
                    }
                    catch { }

                    if (PlayEmoteById(p, emoteId))
                    {
                        // The stamp is set only on success, so a ped whose emote failed can be
                        // tried again on the next scan.
                        lastEmoteAtMs[handle] = nowMs;
                    }
                }

                // Pruning runs only when there are more than 100 entries and drops those older
                // than 60 s; for example, an entry stamped at 10000 is removed by a scan at 70001
                // or later.
                if (lastEmoteAtMs.Count > 100)
                {
                    var stale = new List<int>();
                    foreach (var kv in lastEmoteAtMs) if (nowMs - kv.Value > 60000) stale.Add(kv.Key);
                    foreach (var k in stale) lastEmoteAtMs.Remove(k);
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Emote.Tick.fail", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Only peds 1 to 12 m from the player qualify. A ped with a gang profile gestures only
        /// when the player's claimed gang matches its own (5%, friendly set) or is a rival (8%,
        /// hostile set); otherwise it returns false. Other peds may flirt or kiss (3%) if their
        /// model name contains a_f_ and followers number at least 1000. Failing that, they greet
        /// with a 0.5% chance. Any exception returns false.
        /// </summary>
        private static bool ShouldEmote(Ped p, Ped player, out string emoteId)
        {
            emoteId = null;
            try
            {
                Vector3 toP = player.Position - p.Position;
                float dist = toP.Length();
                if (dist < 1f || dist > 12f) return false;

                var profile = PremiumNightlife.GetGangProfile(p);
                string myGang = "";
                // A failure or null leaves myGang empty, which forces both sameStreet and rival to
                // false.
                try { myGang = OtbBodyCount.InferPlayerClaimedGang() ?? ""; } catch { }

                if (profile != null)
                {
                    bool sameStreet = !string.IsNullOrEmpty(myGang) && string.Equals(profile.Name, myGang, StringComparison.OrdinalIgnoreCase);
                    bool rival = !string.IsNullOrEmpty(myGang) && IsRivalGang(profile.Name, myGang);
                    if (sameStreet)
                    {
                        if (rng.Next(100) < 5)
                        {
                            string[] greets = new[] { "setsign", "salute", "handshake", "highfive" };
                            emoteId = greets[rng.Next(greets.Length)];
                            return true;
                        }
                    }
                    else if (rival)
                    {
                        if (rng.Next(100) < 8)
                        {
                            string[] cold = new[] { "insult", "bird", "point", "intimidate" };
                            emoteId = cold[rng.Next(cold.Length)];
                            return true;
                        }
                    }
                    return false;
                }

                try
                {
                    bool isFemale = Function.Call<bool>(Hash.IS_PED_MODEL, p, Function.Call<int>(Hash.GET_ENTITY_MODEL, p)) && p.Model.ToString().ToLowerInvariant().Contains("a_f_");
                    int followers = 0;
                    try { followers = OtbTwitterFeed.FollowerCount; } catch { }
                    if (isFemale && followers >= 1000 && rng.Next(100) < 3)
                    {
                        // Even split between the two expressive emotes.
                        emoteId = (rng.Next(2) == 0) ? "flirt" : "kiss";
                        return true;
                    }
                }
                catch { }

                // rng.Next(1000) < 5 gives a 0.5% chance per eligible ped per scan.
                if (rng.Next(1000) < 5)
                {
                    emoteId = "greet";
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only gangA's rival list is checked, and the table is not symmetric: Families lists
        /// Marabunta Grande, but Marabunta Grande does not list Families. Argument order therefore
        /// matters, and ShouldEmote passes the ped's gang first. An empty or unlisted gangA returns
        /// false.
        /// </summary>
        private static bool IsRivalGang(string gangA, string gangB)
        {
            if (string.IsNullOrEmpty(gangA) || string.IsNullOrEmpty(gangB)) return false;
            // Rebuilt on every call; keys are case-insensitive.
            var rivals = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                {"Families", new[]{"Ballas", "Vagos", "Marabunta Grande"}},
                {"Ballas", new[]{"Families", "Vagos"}},
                {"Vagos", new[]{"Families", "Ballas", "Marabunta Grande", "Aztecas", "18th Street Gang"}},
                {"Marabunta Grande", new[]{"Vagos", "18th Street Gang"}},
                {"Aztecas", new[]{"Vagos"}},
                {"18th Street Gang", new[]{"Marabunta Grande", "Vagos"}},
            };
            string[] list;
            if (!rivals.TryGetValue(gangA, out list)) return false;
            foreach (var r in list) if (string.Equals(r, gangB, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static Keys EmoteMenuKey = Keys.J;
        private static int _lastMenuKeyAt = 0;
        public static void TickMenuKey() { }

        /// <summary>
        /// Null until EnsureMenu constructs it, then reused for every toggle.
        /// </summary>
        private static NativeUI.UIMenu _emoteMenu;

        /// <summary>
        /// Builds the menu on first use and then flips its visibility. Nothing happens while the
        /// menu pool is unavailable, and exceptions are swallowed.
        /// </summary>
        public static void ToggleEmoteMenu()
        {
            try
            {
                EnsureMenu();
                if (_emoteMenu == null) return;
                _emoteMenu.Visible = !_emoteMenu.Visible;
            }
            catch { }
        }

        private static void EnsureMenu()
        {
            // Once set, the menu is never rebuilt, so later changes to EMOTES do not reach it.
            if (_emoteMenu != null) return;
            if (LSL.LsMenuPool == null) return;
            try
            {
                _emoteMenu = new NativeUI.UIMenu("Emotes", "");
                LSL.TrySetBanner(_emoteMenu, "banner_ontheblock.png");
                LSL.LsMenuPool.Add(_emoteMenu);
                string currentCat = "";
                foreach (var emote in EMOTES)
                {
                    // Headers are disabled so they cannot be selected, and their dash-wrapped text
                    // never equals a label, so the handler ignores them.
                    if (emote.Category != currentCat)
                    {
                        var header = new NativeUI.UIMenuItem("— " + emote.Category + " —", "");
                        header.Enabled = false;
                        _emoteMenu.AddItem(header);
                        currentCat = emote.Category;
                    }
                    var item = new NativeUI.UIMenuItem(emote.Label, "Trigger this emote.");
                    _emoteMenu.AddItem(item);
                }
                // Maps the chosen item back to its emote by exact, case-sensitive label text. The
                // first match plays on the player's character, if there is one, and the menu
                // closes.
                _emoteMenu.OnItemSelect += (sender, item, idx) =>
                {
                    try
                    {
                        string text = item?.Text ?? "";
                        foreach (var emote in EMOTES)
                        {
                            if (string.Equals(emote.Label, text, StringComparison.Ordinal))
                            {
                                Ped player = LSL.player?.Character;
                                if (player != null) PlayEmote(player, emote);
                                _emoteMenu.Visible = false;
                                break;
                            }
                        }
                    }
                    catch { }
                };
                // Called after all items are added so the menu's selection index reflects the
                // final item list.
                _emoteMenu.RefreshIndex();
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Emote.menu.build.fail", ex.Message); } catch { }
            }
        }
    }
}
