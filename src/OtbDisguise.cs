/*
 * Watches the player on a throttled tick and tells OtbSuspectProfile when the player's vehicle or
 * torso clothing has changed, and lets a hotkey put a face cover on or take it off. OnTick samples
 * the vehicle model and primary colour, the torso drawable and texture, the head prop and the mask
 * component. The first sample is stored silently and later samples are compared against it, with
 * the stored values updated after each reported change. ToggleMask saves the mask-related slots
 * with SaveMaskSlots before TryApplyFaceCover runs and puts them back with RestoreMaskSlots. The
 * flags _maskOn and _forcedPlayerMaskOn are shared by the tick, the toggle and IsPedFaceCovered,
 * which other code can query for any ped.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Player-driven disguise mechanic.
    ///
    ///   1. VEHICLE CHANGE: when the player sits in a vehicle whose model or
    ///      primary color differs from the last one tracked, the player's
    ///      existing witness profiles get deactivated.
    ///   2. CLOTHING CHANGE: when the player's torso drawable (component 11)
    ///      or texture differs from the last-tracked one, the player's
    ///      existing witness profiles are deactivated.
    ///   3. MASK TOGGLE: SHIFT+F7 hotkey toggles a face-cover (head prop or
    ///      mask component drawable). While masked, the player counts as
    ///      face-covered.
    ///
    /// Tracker is sampled at TICK_INTERVAL_MS to bound cost.
    /// </summary>
    internal static class OtbDisguise
    {
        /// <summary>
        /// Gates OnTick and the hotkey only. LoadFromIni can overwrite it, and IsPedFaceCovered and
        /// IsPlayerMasked keep answering while it is false.
        /// </summary>
        public static bool Enabled = true;

        // ---------- Tunables ------------------------------------------------
        private const int    TICK_INTERVAL_MS        = 1500;
        /// <summary>
        /// Minimum gap between accepted SHIFT+F7 presses, so that key repeat or a held key cannot
        /// flip the mask on and off again at once.
        /// </summary>
        private const int    MASK_TOGGLE_COOLDOWN_MS = 800;

        // GTA V ped component slots used for masks.
        private const int FREEMODE_MASK_COMPONENT = 1;   // PED_COMPONENT_BERD / PED_COMPONENT_MASK
        private const int STORY_MASK_COMPONENT_PRIMARY = 10;   // PED_COMPONENT_SPECIAL / special-1
        private const int STORY_MASK_COMPONENT_SECONDARY = 9;  // PED_COMPONENT_TEETH

        // Head prop slot (PED_PROP_HEAD = 0).
        private const int HEAD_PROP_SLOT = 0;

        /// <summary>
        /// Texture index used for every component drawable that TryApplyFaceCover sets.
        /// </summary>
        private const int MASK_TEXTURE = 0;

        // State
        private static int  _lastTickAtMs        = 0;
        /// <summary>
        /// Zero stands for no vehicle tracked. Samples taken on foot never overwrite it, so this
        /// keeps the last car the player was in.
        /// </summary>
        private static uint _lastVehicleHash     = 0;
        private static int  _lastVehiclePrimaryColor = -1;
        /// <summary>
        /// These -999 values never survive past the first sample, because the initial snapshot
        /// overwrites them before any comparison is made.
        /// </summary>
        private static int  _lastTorsoDrawable   = -999;
        private static int  _lastTorsoTexture    = -999;
        private static int  _lastHeadPropDrawable = -999;
        private static int  _lastMaskDrawable    = -999;
        private static int  _lastMaskTexture     = -999;
        private static bool _initialSnapshotDone = false;
        /// <summary>
        /// Last known face-cover state of the player. ToggleMask uses it to choose on or off, and
        /// IsPedFaceCovered treats it as proof that the player is covered.
        /// </summary>
        private static bool _maskOn              = false;
        private static int  _lastMaskToggleAtMs  = 0;

        // Mask component chosen for the player's current body.
        private static int  _activeMaskComponent = FREEMODE_MASK_COMPONENT;
        /// <summary>
        /// Set only by TryApplyFaceCover when something was applied, and cleared on unmasking.
        /// While it is true, the player reads as covered whatever the drawables show.
        /// </summary>
        private static bool _forcedPlayerMaskOn  = false;

        // Snapshot of the mask-related slots taken before a mask is applied.
        private static int  _savedMaskDrawable     = 0;
        private static int  _savedMaskTexture      = 0;
        private static int  _savedMaskPalette      = 0;
        private static bool _savedMaskComponent    = false;
        private static int  _savedStory9Drawable   = 0;
        private static int  _savedStory9Texture    = 0;
        private static int  _savedStory9Palette    = 0;
        private static int  _savedStory10Drawable  = 0;
        private static int  _savedStory10Texture   = 0;
        private static int  _savedStory10Palette   = 0;
        /// <summary>
        /// A value of -1 means there was no head prop to keep, so the restore clears the head-prop
        /// slot instead of setting it.
        /// </summary>
        private static int  _savedHeadPropDrawable = -1;
        private static int  _savedHeadPropTexture  = 0;
        /// <summary>
        /// Becomes true after the first save and is never reset, so RestoreMaskSlots only takes its
        /// fallback path if a restore happens before any save.
        /// </summary>
        private static bool _savedMaskSlots        = false;

        // ---------- Public surface: load + tick -----------------------------
        public static void LoadFromIni(Func<string, string, string> get)
        {
            try
            {
                string raw = get?.Invoke("LIVE_DIALOG", "ENABLE_DISGUISE_SYSTEM") ?? "";
                if (string.IsNullOrEmpty(raw))
                {
                    raw = get?.Invoke("ONTHEBLOCK", "ENABLE_DISGUISE_SYSTEM") ?? "";
                }
                if (!string.IsNullOrEmpty(raw))
                {
                    raw = raw.Trim().ToLowerInvariant();
                    // Trimmed and lower-cased, " Yes " enables. Any other non-empty value, such as
                    // "off" or "2", disables.
                    Enabled = raw == "true" || raw == "1" || raw == "yes" || raw == "on";
                }
                try { OtbCrashTrail.Log("Disguise.loaded", "enabled=" + Enabled); } catch { }
            }
            catch { }
        }

        /// <summary>SHIFT+F7 mask hotkey handler.</summary>
        public static void OnMaskHotkeyPressed()
        {
            if (!Enabled) return;
            int nowMs = Environment.TickCount;
            // A zero timestamp means no press yet, so the first press always passes. For example,
            // an accepted toggle at 10,000 ms followed by a press at 10,600 ms is dropped, since
            // 600 is less than 800.
            if (_lastMaskToggleAtMs != 0 && nowMs - _lastMaskToggleAtMs < MASK_TOGGLE_COOLDOWN_MS) return;
            _lastMaskToggleAtMs = nowMs;
            ToggleMask();
        }

        public static void OnTick()
        {
            if (!Enabled) return;
            int nowMs = Environment.TickCount;
            // Samples at most once every 1,500 ms. A tick at 5,000 after one at 4,000 returns
            // early, and one at 5,600 runs; the first call always runs.
            if (_lastTickAtMs != 0 && nowMs - _lastTickAtMs < TICK_INTERVAL_MS) return;
            _lastTickAtMs = nowMs;

            try
            {
                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                // With no live player ped the tick is skipped, and the stored snapshot stays as it
                // was until the ped is valid again.
                if (player == null || !player.Exists() || player.IsDead) return;

                // ----- Vehicle change detection -----
                uint currentVehHash = 0;
                int  currentVehPrimaryColor = -1;
                try
                {
                    if (player.IsInVehicle())
                    {
                        Vehicle v = player.CurrentVehicle;
                        if (v != null)
                        {
                            // The model hash is cast to uint so it can be compared with the stored
                            // hash; a failed read leaves 0, which counts as on foot.
                            try { currentVehHash = (uint)Function.Call<int>(Hash.GET_ENTITY_MODEL, v); }
                            catch { }
                            try
                            {
                                var primaryCol = new GTA.Native.OutputArgument();
                                var secondaryCol = new GTA.Native.OutputArgument();
                                Function.Call(Hash.GET_VEHICLE_COLOURS, v, primaryCol, secondaryCol);
                                // A primary colour of -1 remains when the colour read fails or the
                                // player is on foot.
                                currentVehPrimaryColor = primaryCol.GetResult<int>();
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                // ----- Clothing change detection -----
                int torsoDrawable = -1, torsoTexture = -1, headPropDrawable = -1;
                int maskDrawable = 0, maskTexture = 0;
                try
                {
                    // Component 11 is the torso slot. If any read throws, torsoDrawable stays at
                    // -1 and the clothing check below is skipped for this sample.
                    torsoDrawable  = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION,    player, 11);
                    torsoTexture   = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION,     player, 11);
                    headPropDrawable = Function.Call<int>(Hash.GET_PED_PROP_INDEX,          player, HEAD_PROP_SLOT);
                    // The mask slot sampled depends on the ped body, so the tick watches the same
                    // component that TryApplyFaceCover would change.
                    int maskComponent = PreferredMaskComponentFor(player);
                    maskDrawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION,      player, maskComponent);
                    maskTexture  = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION,       player, maskComponent);
                }
                catch { }

                // First tick initializes the snapshot without firing detection.
                if (!_initialSnapshotDone)
                {
                    _initialSnapshotDone = true;
                    _lastVehicleHash         = currentVehHash;
                    _lastVehiclePrimaryColor = currentVehPrimaryColor;
                    _lastTorsoDrawable       = torsoDrawable;
                    _lastTorsoTexture        = torsoTexture;
                    _lastHeadPropDrawable    = headPropDrawable;
                    _lastMaskDrawable        = maskDrawable;
                    _lastMaskTexture         = maskTexture;
                    _maskOn                  = IsPedFaceCovered(player);
                    return;
                }

                // ----- Vehicle-change handling -----
                // Being on foot (hash 0) keeps the last tracked vehicle, so
                // getting back into the same car does not count as a change.
                if ((currentVehHash != _lastVehicleHash
                    || currentVehPrimaryColor != _lastVehiclePrimaryColor)
                    && currentVehHash != 0u)
                {
                    try { OtbSuspectProfile.OnPlayerSwappedVehicle(); } catch { }
                    try { OtbCrashTrail.Log("Disguise.vehicleChanged",
                        "from=" + _lastVehicleHash + " to=" + currentVehHash); } catch { }
                    _lastVehicleHash         = currentVehHash;
                    _lastVehiclePrimaryColor = currentVehPrimaryColor;
                }

                // ----- Clothing-change handling -----
                if ((torsoDrawable != _lastTorsoDrawable || torsoTexture != _lastTorsoTexture)
                    && torsoDrawable >= 0)
                {
                    int cleared = 0;
                    try { cleared = OtbSuspectProfile.OnPlayerChangedClothes(); } catch { }
                    try { OtbCrashTrail.Log("Disguise.clothingChanged",
                        "torso=" + _lastTorsoDrawable + "→" + torsoDrawable +
                        " profilesDeactivated=" + cleared); } catch { }
                    // The player is notified only when profiles were actually deactivated, with a
                    // plural suffix for counts other than one.
                    if (cleared > 0)
                    {
                        try
                        {
                            UI.Notify(
                                "~g~Outfit change broke " + cleared +
                                " cop description" + (cleared == 1 ? "" : "s") +
                                "~s~ — they don't know what you look like anymore.");
                        }
                        catch { }
                    }
                    _lastTorsoDrawable = torsoDrawable;
                    _lastTorsoTexture  = torsoTexture;
                }

                // ----- Mask state refresh (passive — no notification) -----
                // If the player already has a face cover from outside the
                // disguise hotkey, detect it so _maskOn doesn't lie to the
                // SHIFT+F7 toggle handler.
                if ((headPropDrawable != _lastHeadPropDrawable
                     || (maskDrawable != _lastMaskDrawable || maskTexture != _lastMaskTexture)))
                {
                    _lastHeadPropDrawable = headPropDrawable;
                    _lastMaskDrawable     = maskDrawable;
                    _lastMaskTexture      = maskTexture;
                    // Clearing the flag first stops IsPedFaceCovered from returning true only
                    // because of the old _maskOn; _forcedPlayerMaskOn can still keep the result
                    // true.
                    _maskOn               = false;
                    _maskOn               = IsPedFaceCovered(player);
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Disguise.tick.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// True when the player's ped currently counts as face-covered.
        /// </summary>
        public static bool IsPlayerMasked()
        {
            try
            {
                Ped p = LSL.player?.Character;
                return IsPedFaceCovered(p);
            }
            catch { return false; }
        }

        /// <summary>
        /// For the player, the stored flags win. Otherwise freemode peds are checked on the mask
        /// component, other peds on slots 10 and 9, and then the head prop decides.
        /// </summary>
        public static bool IsPedFaceCovered(Ped p)
        {
            try
            {
                if (p == null || !p.Exists()) return false;

                Ped player = null;
                try { player = LSL.player?.Character; } catch { }
                bool isPlayerPed = false;
                try { isPlayerPed = player != null && player.Exists() && p.Handle == player.Handle; } catch { }
                // This short-circuit applies only when p is the player's own ped, compared by
                // handle; other peds are judged by their drawables alone.
                if (isPlayerPed && (_forcedPlayerMaskOn || _maskOn)) return true;

                bool isFreemode = IsFreemodePed(p);

                // Freemode peds carry masks on the mask component; story peds
                // are checked on body slots 10 and 9, then the head-prop slot.
                if (isFreemode)
                {
                    int maskDraw1 = 0;
                    try { maskDraw1 = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, FREEMODE_MASK_COMPONENT); } catch { }
                    // Any drawable above 0 on the freemode mask component counts as covered, with
                    // drawable 0 taken as bare.
                    if (maskDraw1 > 0) return true;
                }
                else
                {
                    int secondaryMask = 0;
                    int tieMask = 0;
                    try { secondaryMask = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, STORY_MASK_COMPONENT_PRIMARY); } catch { }
                    try { tieMask = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, p, STORY_MASK_COMPONENT_SECONDARY); } catch { }
                    // On non-freemode peds, a non-zero drawable in either slot 10 or slot 9 counts
                    // as covered.
                    if (secondaryMask > 0 || tieMask > 0) return true;
                }

                // Stays -1 if the read throws, which falls outside 20..80 and so reads as not
                // covered. The 20..45 props chosen by TryApplyHeadMaskProp fall inside the range.
                int headProp = -1;
                try
                {
                    headProp = Function.Call<int>(Hash.GET_PED_PROP_INDEX, p, HEAD_PROP_SLOT);
                }
                catch { }
                // Treat head-prop indices in the 20..80 range as face-covering.
                return headProp >= 20 && headProp <= 80;
            }
            catch { return false; }
        }

        // ---------- Internals ----------------------------------------------

        private static void ToggleMask()
        {
            // The toggle direction follows _maskOn, which the tick keeps in line with drawables
            // the player changed outside this hotkey.
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null || !player.Exists()) return;

                if (_maskOn)
                {
                    RestoreMaskSlots(player);
                    _maskOn = false;
                    _forcedPlayerMaskOn = false;
                    // Zeroing the stored mask values means the next tick re-reads the face-cover
                    // state if the restored component is not 0.
                    _lastMaskDrawable = 0;
                    _lastMaskTexture = 0;

                    // Unmasking also deactivates the existing witness profiles.
                    int cleared = 0;
                    // Taking a mask off is reported to OtbSuspectProfile in the same way as a
                    // change of clothes.
                    try { cleared = OtbSuspectProfile.OnPlayerChangedClothes(); } catch { }

                    try
                    {
                        UI.Notify("~b~Mask off.~s~ Cops can ID your face now if witnessed.");
                    }
                    catch { }
                    if (cleared > 0)
                    {
                        try
                        {
                            UI.Notify("~g~Masked description cleared.~s~ That old crime is not tied to your face.");
                        }
                        catch { }
                    }
                    try { OtbCrashTrail.Log("Disguise.maskOff", "clearedProfiles=" + cleared); } catch { }
                }
                else
                {
                    // Remember the original component values first so
                    // unmasking can restore the pre-mask drawables.
                    SaveMaskSlots(player);

                    // SaveMaskSlots must run before this, because TryApplyFaceCover overwrites the
                    // very slots that the restore puts back.
                    int appliedDrawable = TryApplyFaceCover(player);

                    // The state is read back from the ped, not assumed; with _forcedPlayerMaskOn
                    // set by the apply step, this is true for the player whenever something was
                    // applied.
                    _maskOn = IsPedFaceCovered(player);
                    _lastMaskDrawable = appliedDrawable;
                    _lastMaskTexture = 0;

                    try
                    {
                        if (_maskOn)
                            UI.Notify("~g~Mask on.~s~ Witnesses can't ID your face during the next crime.");
                        else
                            UI.Notify("~o~Mask hotkey used.~s~ This player model did not expose a face-mask drawable.");
                    }
                    catch { }
                    try { OtbCrashTrail.Log("Disguise.maskOn",
                        "drawable=" + appliedDrawable + " active=" + _maskOn); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("Disguise.toggle.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Compares the model hash, read as a signed int, against the two listed values; a failed
        /// read counts as not freemode.
        /// </summary>
        private static bool IsFreemodePed(Ped p)
        {
            try
            {
                int hash = Function.Call<int>(Hash.GET_ENTITY_MODEL, p);
                return hash == 1885233650 || hash == -1667301416; // freemode male/female
            }
            catch { return false; }
        }

        /// <summary>
        /// A slot counts as usable only if it has more than one drawable. For example, a story ped
        /// with 1 drawable on slot 10 and 4 on slot 9 gets slot 9, and with 1 on each it falls back
        /// to component 1.
        /// </summary>
        private static int PreferredMaskComponentFor(Ped p)
        {
            try
            {
                if (IsFreemodePed(p)) return FREEMODE_MASK_COMPONENT;

                // Story peds: prefer the slot that has a real alternate
                // drawable, slot 10 first, then slot 9.
                int secondaryCount = 0;
                try { secondaryCount = Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, p, STORY_MASK_COMPONENT_PRIMARY); } catch { }
                if (secondaryCount > 1) return STORY_MASK_COMPONENT_PRIMARY;
                int tieCount = 0;
                try { tieCount = Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, p, STORY_MASK_COMPONENT_SECONDARY); } catch { }
                if (tieCount > 1) return STORY_MASK_COMPONENT_SECONDARY;

                // Fallback: the normal mask component.
                return FREEMODE_MASK_COMPONENT;
            }
            catch { return FREEMODE_MASK_COMPONENT; }
        }

        /// <summary>
        /// All three candidate mask components and the head prop are saved, whichever one will be
        /// applied, so the restore can undo any of them.
        /// </summary>
        private static void SaveMaskSlots(Ped player)
        {
            try
            {
                _savedMaskDrawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player, FREEMODE_MASK_COMPONENT);
                _savedMaskTexture  = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION,  player, FREEMODE_MASK_COMPONENT);
                _savedMaskPalette  = Function.Call<int>(Hash.GET_PED_PALETTE_VARIATION,  player, FREEMODE_MASK_COMPONENT);
                // Each slot group has its own catch, so if one read fails only that group is reset
                // to zeros and the others keep their values.
                _savedMaskComponent = _savedMaskDrawable > 0;
            }
            catch { _savedMaskDrawable = 0; _savedMaskTexture = 0; _savedMaskPalette = 0; _savedMaskComponent = false; }

            try
            {
                _savedStory9Drawable  = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player, STORY_MASK_COMPONENT_SECONDARY);
                _savedStory9Texture   = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION,  player, STORY_MASK_COMPONENT_SECONDARY);
                _savedStory9Palette   = Function.Call<int>(Hash.GET_PED_PALETTE_VARIATION,  player, STORY_MASK_COMPONENT_SECONDARY);
            }
            catch { _savedStory9Drawable = 0; _savedStory9Texture = 0; _savedStory9Palette = 0; }

            try
            {
                _savedStory10Drawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, player, STORY_MASK_COMPONENT_PRIMARY);
                _savedStory10Texture  = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION,  player, STORY_MASK_COMPONENT_PRIMARY);
                _savedStory10Palette  = Function.Call<int>(Hash.GET_PED_PALETTE_VARIATION,  player, STORY_MASK_COMPONENT_PRIMARY);
            }
            catch { _savedStory10Drawable = 0; _savedStory10Texture = 0; _savedStory10Palette = 0; }

            try { _savedHeadPropDrawable = Function.Call<int>(Hash.GET_PED_PROP_INDEX, player, HEAD_PROP_SLOT); }
            catch { _savedHeadPropDrawable = -1; }
            try
            {
                // The prop texture is read only when a prop is present; otherwise it is saved as
                // 0.
                _savedHeadPropTexture = _savedHeadPropDrawable >= 0
                    ? Function.Call<int>(Hash.GET_PED_PROP_TEXTURE_INDEX, player, HEAD_PROP_SLOT)
                    : 0;
            }
            catch { _savedHeadPropTexture = 0; }

            _savedMaskSlots = true;
        }

        /// <summary>
        /// Writes back every saved slot rather than only the one that was changed; each write has
        /// its own catch so one failure does not stop the rest.
        /// </summary>
        private static void RestoreMaskSlots(Ped player)
        {
            try
            {
                // With no snapshot, the head prop is cleared and the preferred mask component is
                // set to drawable 0, texture 0, palette 0.
                if (!_savedMaskSlots)
                {
                    // Fail closed: if we somehow have no snapshot, clear only
                    // the mask/head-prop components.
                    try { Function.Call(Hash.CLEAR_PED_PROP, player, HEAD_PROP_SLOT); } catch { }
                    try
                    {
                        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, player,
                            PreferredMaskComponentFor(player), 0, 0, 0);
                    }
                    catch { }
                    return;
                }

                // This is the reverse of TryApplyFaceCover().
                try { Function.Call(Hash.SET_PED_COMPONENT_VARIATION, player, FREEMODE_MASK_COMPONENT,
                        _savedMaskDrawable, _savedMaskTexture, _savedMaskPalette); } catch { }
                try { Function.Call(Hash.SET_PED_COMPONENT_VARIATION, player, STORY_MASK_COMPONENT_SECONDARY,
                        _savedStory9Drawable, _savedStory9Texture, _savedStory9Palette); } catch { }
                try { Function.Call(Hash.SET_PED_COMPONENT_VARIATION, player, STORY_MASK_COMPONENT_PRIMARY,
                        _savedStory10Drawable, _savedStory10Texture, _savedStory10Palette); } catch { }
                try
                {
                    // A head prop saved as -1 is cleared, not set, so a prop added by the mask
                    // does not stay after the restore.
                    if (_savedHeadPropDrawable >= 0)
                        Function.Call(Hash.SET_PED_PROP_INDEX, player,
                            HEAD_PROP_SLOT, _savedHeadPropDrawable, _savedHeadPropTexture, true);
                    else
                        Function.Call(Hash.CLEAR_PED_PROP, player, HEAD_PROP_SLOT);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Try to apply a visible face cover to the player ped. Returns the
        /// applied drawable index.
        ///
        /// Non-freemode peds first try a head-prop drawable; otherwise a
        /// drawable is set on the preferred mask component.
        /// </summary>
        private static int TryApplyFaceCover(Ped player)
        {
            // The chosen component is stored first, so the component path below uses the same slot
            // that PreferredMaskComponentFor picked.
            try
            {
                _activeMaskComponent = PreferredMaskComponentFor(player);

                if (!IsFreemodePed(player))
                {
                    int headPropApplied = TryApplyHeadMaskProp(player);
                    // A head prop counts as applied at index 0 or above; -1 falls through to the
                    // component path.
                    if (headPropApplied >= 0)
                    {
                        _forcedPlayerMaskOn = true;
                        return headPropApplied;
                    }
                }

                // Freemode peds always reach this point, and other peds reach it when no head prop
                // from 20..45 was available.
                int maskDrawableToTry = PickBestMaskDrawable(player, _activeMaskComponent);
                try
                {
                    Function.Call(Hash.SET_PED_COMPONENT_VARIATION,
                        player, _activeMaskComponent,
                        maskDrawableToTry, MASK_TEXTURE, 0);
                }
                catch { }

                // The forced flag is set only when a drawable above 0 was chosen.
                _forcedPlayerMaskOn = maskDrawableToTry > 0;
                return maskDrawableToTry;
            }
            catch { _forcedPlayerMaskOn = false; return 0; }
        }

        private static int TryApplyHeadMaskProp(Ped player)
        {
            try
            {
                int propCount = 0;
                try { propCount = Function.Call<int>(Hash.GET_NUMBER_OF_PED_PROP_DRAWABLE_VARIATIONS, player, HEAD_PROP_SLOT); } catch { }
                // A zero or failed prop count means the ped has no head props, so the caller falls
                // back to the component path.
                if (propCount <= 0) return -1;

                // Try the high end of the 20..45 range first and take the
                // first index the ped actually has.
                int[] candidates = new int[] { 45, 44, 43, 42, 41, 40, 39, 38, 37, 36, 35, 34, 33, 32, 31, 30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20 };
                // The first index below the count wins. For example, with 30 head props, 45
                // through 30 are skipped and 29 is set; with 20 or fewer, no index fits and -1 is
                // returned.
                foreach (int cand in candidates)
                {
                    if (cand < 0 || cand >= propCount) continue;
                    Function.Call(Hash.SET_PED_PROP_INDEX, player, HEAD_PROP_SLOT, cand, 0, true);
                    return cand;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Returns 1 when the component has one drawable or none, or when the count cannot be read.
        /// </summary>
        private static int PickBestMaskDrawable(Ped player, int component)
        {
            try
            {
                int propCount = 0;
                try
                {
                    propCount = Function.Call<int>(
                        Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS,
                        player, component);
                }
                catch { }

                // No alternate drawable on this component: fall back to 1.
                if (propCount <= 1) return 1;

                // Largest reasonable index first; take the first one the
                // component actually has.
                int[] candidates = new int[] {
                    53, 52, 51, 50, 49, 48, 47, 46, 45, 44,
                    36, 35, 34, 33, 32,
                    18, 17, 16, 15, 14, 13, 12,
                    10, 9, 8, 7, 6, 5, 4, 3, 2, 1
                };
                // Candidates are tried from largest to smallest. For example, with 40 drawables,
                // 53 through 44 are out of range and 36 is chosen; with 3, the first one that fits
                // is 2.
                foreach (var cand in candidates)
                {
                    if (cand > 0 && cand < propCount) return cand;
                }
                return Math.Min(1, propCount - 1);
            }
            catch { return 1; }
        }
    }
}
