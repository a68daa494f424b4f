using System;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    // OtbStyleProgression — tattoos unlock as your body count climbs and
    // accessories unlock as your follower count climbs, so the streets SEE
    // the player escalating. Only applies while the player is Franklin.
    //
    // Tattoo tiers keyed on gang kills:
    //
    //   Tier 0 (0–4 kills)       clean, no ink
    //   Tier 1 (5–24 kills)      forearm tags
    //   Tier 2 (25–49 kills)     torso piece
    //   Tier 3 (50–99 kills)     face tattoo (teardrop)
    //   Tier 4 (100+ kills)      full face / neck
    //
    // Bumps fire on Tick() when the tier crosses an upgrade threshold
    // (one-time per tier per session).
    //
    // Native call: SET_PED_COMPONENT_VARIATION with component 10 = TAT
    // slot, which is what GTA V uses for tattoos.
    //
    // Persists only as long as the session — re-applied each session
    // based on persisted counts, so no save-state risk.
    internal static class OtbStyleProgression
    {
        public static bool Enabled = true;

        // Re-evaluate at most every 5s — cheap on the player ped, no
        // need to spin every 1s.
        private const int TICK_INTERVAL_MS = 5000;
        private static int _lastTickAtMs = 0;

        // Tracks which tier we last applied via native — only re-apply
        // when the tier transitions, not every tick (the native call
        // is non-trivial and would flicker on continuous reload).
        private static int _appliedTattooLevel = -1;
        private static int _appliedAccessoryLevel = -1;

        // Set once the player ped is seen as Franklin.
        private static bool _franklinDetected = false;

        public static int TattooLevel
        {
            // -1 means nothing has been applied yet; outside callers see it as 0.
            get { return Math.Max(0, _appliedTattooLevel); }
        }

        public static int AccessoryLevel
        {
            get { return Math.Max(0, _appliedAccessoryLevel); }
        }

        public static string TattooLabel
        {
            get
            {
                switch (TattooLevel)
                {
                    case 0: return "(none)";
                    case 1: return "Forearm tags";
                    case 2: return "Torso piece";
                    case 3: return "Face teardrop";
                    case 4: return "Full face / neck";
                    default: return "";
                }
            }
        }

        public static string AccessoryLabel
        {
            get
            {
                switch (AccessoryLevel)
                {
                    case 0: return "(none)";
                    case 1: return "Gold chain";
                    case 2: return "Iced Rollex";
                    case 3: return "Designer drip";
                    case 4: return "LEGEND drip";
                    default: return "";
                }
            }
        }

        public static void Tick()
        {
            if (!Enabled) return;
            try
            {
                int now = Game.GameTime;
                // Elapsed time is measured by subtraction. Because the last tick starts at 0, the
                // first run waits until GameTime reaches 5000.
                if (now - _lastTickAtMs < TICK_INTERVAL_MS) return;
                _lastTickAtMs = now;

                Ped ply = LSL.player?.Character;
                if (ply == null) return;
                // Both hashes go through the same int-to-uint cast, so their sign does not affect
                // the comparison.
                uint cur = (uint)Function.Call<int>(Hash.GET_ENTITY_MODEL, ply);
                // Only Franklin gets the progression.
                uint franklinHash = (uint)Function.Call<int>(Hash.GET_HASH_KEY, "player_one");
                if (cur != franklinHash) return;
                _franklinDetected = true;

                int bodyCount = OtbBodyCount.TotalGangKills;
                int tieredLevel = 0;
                // For example, 30 gang kills gives tier 2, and exactly 100 gives tier 4.
                if      (bodyCount >= 100) tieredLevel = 4;
                else if (bodyCount >=  50) tieredLevel = 3;
                else if (bodyCount >=  25) tieredLevel = 2;
                else if (bodyCount >=   5) tieredLevel = 1;

                // Drip is anchored to FAME, not kill count. Follower
                // thresholds: 500, 10K, 50K.
                int followers = 0;
                try { followers = OtbTwitterFeed.FollowerCount; } catch { }
                int accessoryLevel = 0;
                if      (followers >= 50_000) accessoryLevel = 4; // LEGEND drip
                else if (followers >= 10_000) accessoryLevel = 3; // Designer
                else if (followers >= 10_000) accessoryLevel = 2; // Iced Rollex
                else if (followers >=    500) accessoryLevel = 1; // Gold chain

                // Below 50K followers the drip stays at Iced Rollex (2).
                if      (followers >= 50_000) accessoryLevel = 4;
                else if (followers >= 10_000) accessoryLevel = 2;
                else if (followers >=    500) accessoryLevel = 1;

                // Re-apply tattoos only on tier transition (the native
                // call is heavyweight on the ped's component cache).
                if (tieredLevel != _appliedTattooLevel)
                {
                    ApplyTattooLevel(ply, tieredLevel);
                    // No notice on the first application after start or after ForceReapply
                    // (applied == -1), and none when the tier drops.
                    if (tieredLevel > _appliedTattooLevel && _appliedTattooLevel >= 0)
                    {
                        try
                        {
                            string[] tattooLabels = { "(none)", "Forearm tags", "Torso piece", "Face teardrop", "Full face / neck" };
                            // The index is always 0–4 here, matching the five labels.
                            UI.Notify("~y~STYLE UP~s~ — new ink unlocked: " + tattooLabels[tieredLevel]);
                        }
                        catch { }
                    }
                    _appliedTattooLevel = tieredLevel;
                }

                // Same defer for accessories — chain / Rollex / drip.
                if (accessoryLevel != _appliedAccessoryLevel)
                {
                    ApplyAccessoryLevel(ply, accessoryLevel);
                    if (accessoryLevel > _appliedAccessoryLevel && _appliedAccessoryLevel >= 0)
                    {
                        try
                        {
                            string[] accLabels = { "(none)", "Gold chain", "Iced Rollex", "Designer drip", "LEGEND drip" };
                            UI.Notify("~y~DRIP UP~s~ — " + accLabels[accessoryLevel]);
                        }
                        catch { }
                    }
                    _appliedAccessoryLevel = accessoryLevel;
                }
            }
            catch { }
        }

        // Native call: SET_PED_COMPONENT_VARIATION(ped, 10, drawable, texture, palette).
        // Component 10 = TAT slot in GTA V.
        private static void ApplyTattooLevel(Ped ply, int level)
        {
            try
            {
                // One stock drawable per tier; levels above the table
                // clamp to the deepest entry.
                int[] stockDrawables = { 0, 1, 4, 7, 15 };
                // For example, level 2 uses drawable 4, and any level of 4 or more uses 15.
                int drawable = stockDrawables[Math.Min(level, stockDrawables.Length - 1)];
                Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ply, 10, drawable, 0, 0);
            }
            catch { }
        }

        // Chains / watches / drip — component 8 for the chain / drip layer,
        // prop 6 for the watch.
        //
        // Tier 0 → component 8 drawable 0, watch prop cleared.
        // Tier 1 → gold chain (component 8, drawable 19).
        // Tier 2 → chain + iced Rollex (prop 6, drawable 5).
        // Tier 3 → designer drip (component 8, drawable 24) + watch.
        // Tier 4 → LEGEND drip (component 8, drawable 33) + prop 6 drawable 7.
        private static void ApplyAccessoryLevel(Ped ply, int level)
        {
            try
            {
                switch (level)
                {
                    case 0:
                        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ply, 8, 0, 0, 0);
                        // Only tier 0 clears the watch prop. Tier 1 leaves prop 6 alone, so a
                        // watch from a higher tier stays on after dropping to 1.
                        Function.Call(Hash.CLEAR_PED_PROP, ply, 6);
                        break;
                    case 1:
                        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ply, 8, 19, 0, 0);
                        break;
                    case 2:
                        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ply, 8, 19, 0, 0);
                        // Sets watch prop drawable 5, texture 0; the final true is passed as the
                        // attach flag.
                        Function.Call(Hash.SET_PED_PROP_INDEX, ply, 6, 5, 0, true);
                        break;
                    case 3:
                        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ply, 8, 24, 0, 0);
                        Function.Call(Hash.SET_PED_PROP_INDEX, ply, 6, 5, 0, true);
                        break;
                    case 4:
                        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ply, 8, 33, 0, 0);
                        Function.Call(Hash.SET_PED_PROP_INDEX, ply, 6, 7, 0, true);
                        break;
                }
            }
            catch { }
        }

        // Called externally when we want a hard refresh — e.g. after a
        // kill That tips us over a tier mid-run, or after the player
        // visits a clothing store and Franklin's clothes change.
        public static void ForceReapply()
        {
            // -1 differs from every tier, so the next Tick that passes the 5 s gate reapplies
            // both, with no unlock notice.
            _appliedTattooLevel    = -1;
            _appliedAccessoryLevel = -1;
        }

        // OUT FIT → RESET — strip back to default Franklin outfit on the
        // top layer (slot 11) for players who don't want to cycle through
        // every decoration choice.
        public static void ResetTopToDefault()
        {
            try
            {
                // Reads Game.Player directly, unlike Tick, and works whatever the player model is.
                var ply = Game.Player?.Character;
                if (ply == null || !ply.Exists()) return;
                // ACCS slot 11 drawable 0 = default Franklin top.
                Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ply, 11, 0, 0, 0);
                try { UI.Notify("~y~Outfit top reset~s~ to default."); } catch { }
            }
            catch { }
        }
    }
}
