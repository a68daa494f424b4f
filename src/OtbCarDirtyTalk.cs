using System;
using GTA;

namespace RaldaLia
{
    /// <summary>
    /// Voiced lines from the partner during an intimate scene (in the car or in bed). The lines
    /// are generated for this partner by Live Dialog from a scene cue, spread over the hold.
    /// </summary>
    internal static class OtbCarDirtyTalk
    {
        public static bool Enabled = true;

        public enum Tier { Low, Mid, Full, BedScene }

        /// <summary>
        /// Starts the talk for a scene lasting holdMs: one line shortly after the start and, for
        /// holds of 5 s or more, a second one past the middle.
        /// </summary>
        public static void Begin(Ped partner, Tier tier, int holdMs)
        {
            if (!Enabled || partner == null) return;
            try
            {
                if (!partner.Exists() || partner.IsDead) return;
                string cue = CueFor(tier);
                OtbMainThread.ScheduleIn(800, () => Speak(partner, cue + " It is just starting."));
                if (holdMs >= 5000)
                    OtbMainThread.ScheduleIn(800 + holdMs / 2, () => Speak(partner, cue + " It is well under way now."));
                try { OtbCrashTrail.Log("CarDirtyTalk.begin", "tier=" + tier + " hold=" + holdMs); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("CarDirtyTalk.ex", ex.Message); } catch { } }
        }

        private static void Speak(Ped partner, string cue)
        {
            try
            {
                if (partner == null || !partner.Exists() || partner.IsDead) return;
                PremiumLiveDialog.SpeakContextualSceneBeatPublic(partner, cue, "talk_only");
            }
            catch { }
        }

        private static string CueFor(Tier tier)
        {
            switch (tier)
            {
                case Tier.Low:
                    return "You are parked in the player's car, touching him with your hand (the lighter service). Say one short, intimate, suggestive line to him.";
                case Tier.Mid:
                    return "You are parked in the player's car, going down on him (the middle service). Say one short, breathy, suggestive line to him.";
                case Tier.Full:
                    return "You are parked in the player's car having sex with him (the full service). Say one short, heated, intimate line to him.";
                default:
                    return "The screen has faded out: you are in bed with the player for the night. Say one short, intimate, heated line to him.";
            }
        }
    }
}
