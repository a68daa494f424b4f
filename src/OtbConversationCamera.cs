/*
 * Frames a face-to-face conversation with a scripted camera placed behind and beside the player
 * and pointed at the other ped's head. OnTick runs each frame: when the feature is enabled and
 * ShouldRun approves the locked conversation ped, Begin creates the camera and eases it in once.
 * Maintain then re-aims it and glides it toward its target on each later tick, and Release eases
 * back to the gameplay view as soon as any condition fails. _active and _camHandle carry the
 * camera between ticks, and Release clears them in a finally block.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    internal static class OtbConversationCamera
    {
        /// <summary>
        /// Off unless LoadFromIni reads it as true; switching it off releases an active camera on
        /// the next tick.
        /// </summary>
        public static bool Enabled = false;
        /// <summary>
        /// Placement in metres relative to the player: Dist behind along the line to the ped, Side
        /// to the right and Height up. AimZ is the vertical offset used when aiming at the ped's
        /// body instead of the head bone.
        /// </summary>
        private static float Dist   = 1.4f;
        private static float Height = 0.55f;
        private static float Side   = 0.55f;
        private static float AimZ   = 0.6f;

        private const int   SKEL_HEAD        = 31086;
        private const int   EASE_IN_MS       = 700;
        private const int   EASE_OUT_MS      = 600;

        private static bool    _active;
        private static int     _camHandle;
        private static int     _framedHandle;
        private static Vector3 _camPos;

        /// <summary>
        /// Missing keys keep the current values, except Enabled, which defaults to false. An
        /// exception stops reading, leaving the keys already read applied.
        /// </summary>
        public static void LoadFromIni(ScriptSettings ini)
        {
            try
            {
                Enabled = ini.GetValue<bool>("LIVE_DIALOG", "CONVERSATION_CAM_ON", false);
                Dist    = ini.GetValue<float>("LIVE_DIALOG", "CONVERSATION_CAM_DIST",   Dist);
                Height  = ini.GetValue<float>("LIVE_DIALOG", "CONVERSATION_CAM_HEIGHT", Height);
                Side    = ini.GetValue<float>("LIVE_DIALOG", "CONVERSATION_CAM_SIDE",   Side);
                AimZ    = ini.GetValue<float>("LIVE_DIALOG", "CONVERSATION_CAM_AIM",    AimZ);
            }
            catch { }
        }

        /// <summary>
        /// Any exception tears the camera down, so a failure doesn't leave the script camera
        /// rendering.
        /// </summary>
        public static void OnTick()
        {
            try
            {
                if (!Enabled)
                {
                    if (_active) Release();
                    return;
                }

                Ped npc = ConvoPed();

                bool should = ShouldRun(npc);

                if (should)
                {
                    if (!_active) Begin(npc);
                    else          Maintain(npc);
                }
                else
                {
                    if (_active) Release();
                }
            }
            catch
            {
                try { Release(); } catch { }
            }
        }

        /// <summary>
        /// A handle of 0 means no ped is locked; a handle that isn't a ped yields null through the
        /// as cast.
        /// </summary>
        private static Ped ConvoPed()
        {
            try
            {
                int h = PremiumLiveDialog.GetLockedPedHandlePublic();
                if (h == 0) return null;
                return Entity.FromHandle(h) as Ped;
            }
            catch { return null; }
        }

        /// <summary>
        /// Any failed check ends the shot: no active conversation, ped or player missing or dead,
        /// player in a vehicle, a surrender or sentence transition, the gang menu open, wanted
        /// level 3 or more, or the two more than 8 m apart. Exceptions in the transition, menu and
        /// wanted-level checks are ignored and don't block the shot.
        /// </summary>
        private static bool ShouldRun(Ped npc)
        {
            try
            {
                if (!PremiumLiveDialog.IsConversationActive()) return false;

                if (npc == null || !npc.Exists() || npc.IsDead) return false;

                Ped player = null;
                try { player = LSL.player != null ? LSL.player.Character : null; } catch { }
                if (player == null || !player.Exists() || player.IsDead) return false;

                if (player.IsInVehicle()) return false;

                try
                {
                    if (OtbPoliceProtocol.IsSurrenderTransitionActive) return false;
                    if (OtbCriminalRecord.IsSentenceTransitionActive) return false;
                }
                catch { }

                try { if (OtbPlayerGang.IsMenuOpen) return false; } catch { }

                int wanted = 0;
                try { wanted = Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player); }
                catch { }
                if (wanted >= 3) return false;

                float d = player.Position.DistanceTo(npc.Position);
                if (d > 8f) return false;

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a horizontal unit vector from the player to the ped, falling back to the player's
        /// facing when they stand within 0.05 m of each other, and takes right as its cross product
        /// with world up. For example, with the defaults, a player at the origin and a ped at
        /// (0,5,0) give toNpc (0,1,0), right (1,0,0) and a camera at (0.55,-1.4,0.55).
        /// </summary>
        private static Vector3 TargetPos(Ped player, Ped npc)
        {
            Vector3 pp = player.Position;
            Vector3 np = npc.Position;

            Vector3 toNpc = np - pp;
            toNpc.Z = 0f;
            float l = toNpc.Length();
            if (l < 0.05f)
            {
                toNpc = player.ForwardVector;
                toNpc.Z = 0f;
                l = toNpc.Length();
            }
            if (l > 0.001f) toNpc /= l;

            Vector3 right = Vector3.Cross(toNpc, Vector3.WorldUp);
            float rl = right.Length();
            if (rl > 0.001f) right /= rl;

            return pp - toNpc * Dist + right * Side + new Vector3(0f, 0f, Height);
        }

        /// <summary>
        /// Aims at the head bone when its coordinates read back non-zero and within 3 m of the
        /// ped's position; otherwise it aims at the ped entity raised by AimZ.
        /// </summary>
        private static void AimAtFace(Ped npc)
        {
            try
            {
                Vector3 head = Vector3.Zero;
                try
                {
                    head = Function.Call<Vector3>(Hash.GET_PED_BONE_COORDS, npc, SKEL_HEAD, 0f, 0f, 0f);
                }
                catch { }

                if (head != Vector3.Zero && head.DistanceTo(npc.Position) < 3f)
                    Function.Call(Hash.POINT_CAM_AT_COORD, _camHandle, head.X, head.Y, head.Z);
                else
                    Function.Call(Hash.POINT_CAM_AT_ENTITY,
                        _camHandle, npc, 0f, 0f, AimZ, true);
            }
            catch { }
        }

        /// <summary>
        /// Position and aim are set before activation, so the first rendered frame is already
        /// framed; RENDER_SCRIPT_CAMS then blends in over EASE_IN_MS. A zero handle aborts without
        /// marking the camera active, so the next tick tries again.
        /// </summary>
        private static void Begin(Ped npc)
        {
            try
            {
                Ped player = LSL.player.Character;

                _camPos = TargetPos(player, npc);
                _camHandle = Function.Call<int>(Hash.CREATE_CAM,
                    "DEFAULT_SCRIPTED_CAMERA", true);
                if (_camHandle == 0)
                {
                    try { OtbCrashTrail.Log("ConvoCam.create.fail", ""); } catch { }
                    return;
                }

                Function.Call(Hash.SET_CAM_COORD, _camHandle, _camPos.X, _camPos.Y, _camPos.Z);
                AimAtFace(npc);
                Function.Call(Hash.SET_CAM_ACTIVE, _camHandle, true);
                Function.Call(Hash.RENDER_SCRIPT_CAMS, true, true, EASE_IN_MS, true, true);

                _active = true;
                _framedHandle = npc.Handle;
                try { OtbCrashTrail.Log("ConvoCam.begin", "ped=" + _framedHandle); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("ConvoCam.begin.ex", ex.Message); } catch { }
                Release();
            }
        }

        /// <summary>
        /// Moves 15% of the remaining gap each tick, so a 1 m gap closes by 0.15 m and then by
        /// 0.1275 m, easing rather than snapping as the player or ped moves.
        /// </summary>
        private static void Maintain(Ped npc)
        {
            try
            {
                if (_camHandle == 0) { Release(); return; }

                Ped player = LSL.player.Character;

                AimAtFace(npc);

                Vector3 wanted = TargetPos(player, npc);
                const float follow = 0.15f;
                _camPos = _camPos + (wanted - _camPos) * follow;
                Function.Call(Hash.SET_CAM_COORD, _camHandle, _camPos.X, _camPos.Y, _camPos.Z);
            }
            catch { Release(); }
        }

        /// <summary>
        /// When no camera is live it only resets the fields, so OnTick can call it on any failure.
        /// Otherwise it blends back over EASE_OUT_MS. Each native call is guarded separately, so
        /// one failure doesn't skip destroying the camera.
        /// </summary>
        public static void Release()
        {
            try
            {
                bool wasActive = _active || _camHandle != 0;
                if (wasActive)
                {
                    try
                    {
                        Function.Call(Hash.RENDER_SCRIPT_CAMS, false, true,
                            EASE_OUT_MS, true, true);
                    }
                    catch { }

                    if (_camHandle != 0)
                    {
                        try { Function.Call(Hash.SET_CAM_ACTIVE, _camHandle, false); } catch { }
                        try { Function.Call(Hash.DESTROY_CAM,    _camHandle, true);  } catch { }
                    }
                    try { OtbCrashTrail.Log("ConvoCam.release", ""); } catch { }
                }
            }
            catch { }
            finally
            {
                _camHandle = 0;
                _active    = false;
                _framedHandle = 0;
            }
        }
    }
}
