using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// The in-car scene that OtbCarIntimacyMenu and the voiced negotiation start. Trigger takes
    /// the service (Low = hand, Mid = head, Full = sex) and the price (0 for a partner or a
    /// contract). The screen fades out for the hold while
    /// OtbCarDirtyTalk voices the partner, then fades in and credits the scene.
    /// One scene runs at a time.
    /// </summary>
    internal static class OtbCarIntimacy
    {
        public static bool Enabled = true;

        public enum Service { Low, Mid, Full }

        /// <summary>
        /// Interest at which she is a partner and does it for free: the Steady tier, the same
        /// 80 the bed scene asks for.
        /// </summary>
        public static int PartnerInterestGate = 80;

        // Cash-on-the-spot prices per service.
        public static int LowCost = 150;
        public static int MidCost = 300;
        public static int FullCost = 600;

        private const int FADE_OUT_MS = 1000;
        private const int FADE_IN_MS = 1200;

        private static bool _active = false;
        private static int _partnerHandle = 0;
        private static int _startedAtMs = 0;
        private static int _holdMs = 0;

        public static int PaidCost(Service s)
        {
            switch (s)
            {
                case Service.Low: return LowCost;
                case Service.Mid: return MidCost;
                default: return FullCost;
            }
        }

        /// <summary>
        /// True while a scene runs. A scene whose fade-in callback never ran stops counting
        /// 15 s after its hold should have ended.
        /// </summary>
        public static bool IsActive()
        {
            if (!_active) return false;
            if (Environment.TickCount - _startedAtMs > FADE_OUT_MS + _holdMs + 15000) { _active = false; _partnerHandle = 0; return false; }
            return true;
        }

        public static bool IsActiveFor(Ped p)
        {
            try { return p != null && IsActiveFor(p.Handle); }
            catch { return false; }
        }

        public static bool IsActiveFor(int pedHandle)
        {
            return pedHandle != 0 && IsActive() && pedHandle == _partnerHandle;
        }

        public static void Trigger(Ped partner, Service s, int cost)
        {
            if (!Enabled || partner == null) return;
            try
            {
                if (IsActive()) return;
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists() || player.IsDead) return;
                if (!partner.Exists() || partner.IsDead) return;

                Vehicle car = null;
                try
                {
                    Vehicle pv = player.CurrentVehicle;
                    Vehicle hv = partner.CurrentVehicle;
                    if (pv != null && hv != null && pv.Equals(hv)) car = pv;
                }
                catch { }
                if (car == null)
                {
                    try { UI.Notify("~y~Get in the car with her first.~s~"); } catch { }
                    return;
                }

                OtbCore.NpcRecord rec = null;
                try { rec = OtbCore.GetOrCreateRecord(partner); } catch { }
                string name = rec != null && !string.IsNullOrEmpty(rec.AssignedName) ? rec.AssignedName : "She";

                // A price she agreed to earlier was paid when she agreed (OtbMaterialistic), so it
                // covers the scene; only what goes beyond it is charged now.
                int prepaid = 0;
                try { prepaid = OtbMaterialistic.GetAgreedPrice(partner); } catch { }
                bool paid = cost > 0 || prepaid > 0;
                if (prepaid > 0) cost = Math.Max(0, cost - prepaid);

                if (cost > 0)
                {
                    int cash = 0;
                    try { cash = Game.Player.Money; } catch { }
                    if (cash < cost)
                    {
                        try { UI.Notify("~r~Not enough cash.~s~ " + name + " wants $" + cost + " up front."); } catch { }
                        return;
                    }
                    try { Game.Player.Money = cash - cost; } catch { }
                    try { OtbPlayerProfile.NoteSpendOnWoman(cost); } catch { }
                }
                else if (prepaid <= 0)
                {
                    int interest = rec != null ? rec.Interest : 0;
                    if (interest < PartnerInterestGate)
                    {
                        try { UI.Notify("~y~" + name + ":~s~ \"where's the bag at?\""); } catch { }
                        return;
                    }
                }

                // One agreement pays for one scene.
                if (prepaid > 0) { try { OtbMaterialistic.ClearAgreedPrice(partner); } catch { } }

                int hold = s == Service.Low ? 5000 : s == Service.Mid ? 7000 : 9000;
                _active = true;
                _partnerHandle = partner.Handle;
                _startedAtMs = Environment.TickCount;
                _holdMs = hold;

                try { OtbCrashTrail.Log("CarIntimacy.start", "svc=" + s + " cost=$" + cost); } catch { }
                try { Function.Call(Hash.DO_SCREEN_FADE_OUT, FADE_OUT_MS); } catch { }
                OtbCarDirtyTalk.Tier tier = s == Service.Low ? OtbCarDirtyTalk.Tier.Low
                                          : s == Service.Mid ? OtbCarDirtyTalk.Tier.Mid
                                          : OtbCarDirtyTalk.Tier.Full;
                try { OtbCarDirtyTalk.Begin(partner, tier, hold); } catch { }

                OtbMainThread.ScheduleIn(FADE_OUT_MS + hold, () => Finish(player, partner, rec, s, paid));
            }
            catch (Exception ex)
            {
                _active = false;
                _partnerHandle = 0;
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, FADE_IN_MS); } catch { }
                try { OtbCrashTrail.Log("CarIntimacy.trigger.ex", ex.Message); } catch { }
            }
        }

        private static void Finish(Ped player, Ped partner, OtbCore.NpcRecord rec, Service s, bool paid)
        {
            try
            {
                // The fade-in comes first so the screen never stays black.
                try { Function.Call(Hash.DO_SCREEN_FADE_IN, FADE_IN_MS); } catch { }
                if (player == null || !player.Exists() || player.IsDead) return;
                if (partner == null || !partner.Exists() || partner.IsDead) return;

                string tag = s == Service.Low ? "car_hand" : s == Service.Mid ? "car_head" : "car_full";
                if (rec != null)
                {
                    int gain = s == Service.Low ? 5 : s == Service.Mid ? 10 : 15;
                    rec.Interest = Math.Min(100, rec.Interest + gain);
                    rec.RepWithMe = Math.Min(100, rec.RepWithMe + gain / 2);
                    if (rec.KeyEvents == null) rec.KeyEvents = new List<string>();
                    int gt = 0; try { gt = Game.GameTime; } catch { }
                    rec.KeyEvents.Add(tag + "@" + gt + (paid ? ":paid" : ""));
                    if (rec.KeyEvents.Count > 12) rec.KeyEvents.RemoveAt(0);
                }
                try { OtbRelationshipMemory.OnIntimateAct(player, partner, tag); } catch { }
                if (s == Service.Full)
                {
                    // A paid scene is with a freelancer.
                    try { OtbHealthState.OnSceneCompleted(partner, !paid); } catch { }
                }
                try { UI.Notify(s == Service.Low ? "~p~Handled.~s~" : s == Service.Mid ? "~p~Took care of you.~s~" : "~p~Fogged up the windows.~s~ 💖"); } catch { }
                try { OtbCrashTrail.Log("CarIntimacy.done", "svc=" + s + " paid=" + paid); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("CarIntimacy.finish.ex", ex.Message); } catch { }
            }
            finally
            {
                _active = false;
                _partnerHandle = 0;
            }
        }
    }
}
