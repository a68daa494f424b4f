using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Nuclear purge, bound to Shift+End. The emergency wipe that takes the player out
    /// of any weirdness and back to a clean baseline WITHOUT a game restart.
    ///
    /// What gets cleared:
    ///   *  Props attached to the player ped
    ///   *  OtbStyleProgression top (reset to default + reapplied), torso tint
    ///   *  Every public static parameterless Wipe/Reset/WipeFeed/WipeAll/DEV_ClearAll
    ///      on the types in this namespace
    ///   *  OtbPlayerProfile, OtbBodyCount, OtbFactionGrudges, OtbTwitterFeed
    ///   *  OtbPhoneApp (threadsByFingerprint, unreadMessagesByFingerprint,
    ///      _unreadBadgeCount, lastDmSentAt, dmHandleToFingerprint)
    ///   *  Otb* / OnTheBlock_* files under scripts/ and the non-preserved files
    ///      under scripts/OnTheBlock
    ///   *  The Otb* nodes in the XML save
    ///
    /// What does NOT get cleared:
    ///   *  Images, binaries, RaldaLia_* files, the save files and the
    ///      stash house / vehicle / weapon / spawn / dealer XMLs under scripts/OnTheBlock
    /// </summary>
    internal static class OtbNuclearPurge
    {
        /// <summary>
        /// Master switch checked at the top of OnTick; when false, none of the hotkeys and not the
        /// periodic prop sweep run either.
        /// </summary>
        public static bool Enabled = true;
        private static bool _shiftEndHeldLast = false;

        // Shift+K = "purge stuck props" hotkey. Detaches and deletes every prop
        // attached to the player ped.
        private static bool _shiftKHeldLast = false;

        // Shift+J = "reset to default character" hotkey. Resets the style progression
        // top to its default, reapplies it and clears the torso tint.
        private static bool _shiftJHeldLast = false;

        // Periodic prop-leak cleanup. Every PROP_SWEEP_INTERVAL_MS (30s) the props
        // attached to the player's ped are checked; any that has been seen attached for
        // longer than PROP_GRACE_MS (60s) is detached and deleted.
        private const int PROP_SWEEP_INTERVAL_MS = 30000;
        /// <summary>
        /// Grace is measured from the sweep that first recorded the prop, not from when it was
        /// attached. A prop recorded at sweep T is still kept at T+60s (60000 is not &gt; 60000)
        /// and is removed at T+90s.
        /// </summary>
        private const int PROP_GRACE_MS = 60000;
        private static int _lastPropSweepAtMs = 0;
        /// <summary>
        /// Keyed by prop handle and holds the sweep time when that prop was first seen attached to
        /// the player.
        /// </summary>
        private static readonly Dictionary<int, int> _propFirstSeenMs = new Dictionary<int, int>();

        /// <summary>Quiet period armed for 60s after a purge.</summary>
        public const int QUIET_PERIOD_MS = 60000;
        private static int _quietUntilMs = 0;
        private static bool _quietArmed = false;

        /// <summary>
        /// Other systems can poll this to stay idle after a purge. It is only ever armed by
        /// Purge().
        /// </summary>
        public static bool IsInQuietPeriod =>
            _quietArmed && _quietUntilMs - System.Environment.TickCount > 0;

        public static void OnTick()
        {
            if (!Enabled) return;
            try
            {
                // ---- Shift+End (existing nuclear purge) ----
                bool shiftHeld = Game.IsKeyPressed(Keys.ShiftKey);
                bool endHeld = Game.IsKeyPressed(Keys.End);
                bool nowHeld = shiftHeld && endHeld;
                // Rising-edge check, so holding Shift+End fires Purge once per press instead of
                // once per tick.
                if (nowHeld && !_shiftEndHeldLast)
                {
                    Purge();
                }
                // Updated every tick, pressed or not, so releasing either key re-arms the hotkey.
                _shiftEndHeldLast = nowHeld;

                // ---- Shift+K = purge attached player props ----
                bool kMain = Game.IsKeyPressed(Keys.K);
                bool nowHeldK = shiftHeld && kMain;
                // Same edge pattern as Shift+End. Shift is shared, so pressing K and End together
                // with Shift triggers both actions in one tick.
                if (nowHeldK && !_shiftKHeldLast)
                {
                    int purged = CleanAttachedPlayerProps();
                    try { UI.Notify($"~y~Stripped~s~ {purged} attached prop{(purged == 1 ? "" : "s")} off the player."); } catch { }
                }
                _shiftKHeldLast = nowHeldK;

                // ---- Shift+J = reset to default-man baseline (persistent) ----
                bool jMain = Game.IsKeyPressed(Keys.J);
                bool nowHeldJ = shiftHeld && jMain;
                // The three steps run in this order: reset the stored top, reapply it to the ped,
                // then clear the tint. Each is isolated, so one throwing does not skip the others.
                if (nowHeldJ && !_shiftJHeldLast)
                {
                    try { OtbStyleProgression.ResetTopToDefault(); } catch { }
                    try { OtbStyleProgression.ForceReapply(); } catch { }
                    try { OtbPlayerGang.ClearTorsoTint(); } catch { }
                }
                _shiftJHeldLast = nowHeldJ;

                // ---- Periodic auto-cleanup for stray attached props ----
                // Every PROP_SWEEP_INTERVAL_MS, walk the props near the player (10m radius)
                // and remove anything attached to the player whose first-seen age is past
                // the grace window.
                try
                {
                    int sweepNow = Environment.TickCount;
                    // The subtraction form keeps working when TickCount wraps. Because
                    // _lastPropSweepAtMs starts at 0, the first sweep happens on the first tick.
                    if (_lastPropSweepAtMs == 0 || sweepNow - _lastPropSweepAtMs > PROP_SWEEP_INTERVAL_MS)
                    {
                        // Stamped before the work starts, so a sweep that fails still waits a full
                        // interval before the next try.
                        _lastPropSweepAtMs = sweepNow;
                        Ped p = Game.Player?.Character;
                        if (p != null && p.Exists())
                        {
                            int playerH = p.Handle;
                            Prop[] props = null;
                            try { props = World.GetNearbyProps(p.Position, 10f); } catch { }
                            if (props != null)
                            {
                                foreach (Prop prop in props)
                                {
                                    if (prop == null) continue;
                                    try
                                    {
                                        if (!prop.Exists()) continue;
                                        int attachedTo = Function.Call<int>(Hash.GET_ENTITY_ATTACHED_TO, prop);
                                        // Only props whose attach parent is the player's ped are
                                        // considered. Anything loose nearby, or attached to
                                        // another entity, is ignored.
                                        if (attachedTo != playerH) continue;
                                        int ph = prop.Handle;
                                        int firstSeen;
                                        // First sighting only starts the clock, so props attached
                                        // briefly by animations survive at least one grace window.
                                        if (!_propFirstSeenMs.TryGetValue(ph, out firstSeen))
                                        {
                                            _propFirstSeenMs[ph] = sweepNow;
                                            continue; // grace window starts here
                                        }
                                        if (sweepNow - firstSeen > PROP_GRACE_MS)
                                        {
                                            try { Function.Call(Hash.DETACH_ENTITY, prop, true, true); } catch { }
                                            try { prop.Delete(); } catch { }
                                            // The entry is dropped so that if the game reuses the
                                            // handle for a new prop, it starts a fresh grace
                                            // window.
                                            try { _propFirstSeenMs.Remove(ph); } catch { }
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                        // Trim stale entries (props that vanished since last sweep)
                        if (_propFirstSeenMs.Count > 50)
                        {
                            // simple cleanup - drop everything and let next pass rebuild
                            try { _propFirstSeenMs.Clear(); } catch { }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Iterates every prop in a 10m radius around the player and detaches and
        /// deletes any that is attached to the player's ped. Used by Shift+K and by
        /// the Nuclear purge. Returns the number of props removed.
        /// </summary>
        public static int CleanAttachedPlayerProps()
        {
            int purged = 0;
            try
            {
                Ped p = Game.Player?.Character;
                // Returns 0 when there is no live player ped, so the Shift+K toast then reports 0
                // props.
                if (p == null || !p.Exists()) return 0;
                int playerH = p.Handle;
                // 10m radius is generous - attached-to-player props are always at the
                // player's hand/torso/head and typically within 1m.
                Prop[] props = null;
                try { props = World.GetNearbyProps(p.Position, 10f); } catch { }
                if (props == null) return 0;
                foreach (Prop prop in props)
                {
                    if (prop == null) continue;
                    try
                    {
                        if (!prop.Exists()) continue;
                        int attachedTo = Function.Call<int>(Hash.GET_ENTITY_ATTACHED_TO, prop);
                        if (attachedTo != playerH) continue;
                        try { Function.Call(Hash.DETACH_ENTITY, prop, true, true); } catch { }
                        try { prop.Delete(); } catch { }
                        // Counted even if detach or delete threw, because those failures are
                        // swallowed separately.
                        purged++;
                    }
                    catch { }
                }
            }
            catch { }
            // Counts props attempted, not props confirmed gone.
            return purged;
        }

        /// <summary>
        /// Full purge. Each step below runs even if earlier ones fail, and the quiet period and
        /// save persist happen near the end.
        /// </summary>
        public static void Purge()
        {
            try
            {
                // Each step is wrapped in its own try/catch so one failure cannot take
                // out the rest of the purge sequence.
                try { OtbCrashTrail.Danger("NuclearPurge.start", ""); } catch { }
                try { UI.Notify("~r~~h~NUCLEAR PURGE IN PROGRESS~s~~h~"); } catch { }

                // Clean attached props synchronously.
                int propsCleaned = 0;
                // Runs first so attached props are gone before the style is reset and reapplied on
                // the same ped.
                try { propsCleaned = CleanAttachedPlayerProps(); } catch { }

                // (existing style resets)
                try { OtbStyleProgression.ResetTopToDefault(); } catch { }
                try { OtbStyleProgression.ForceReapply(); } catch { }
                try { OtbPlayerGang.ClearTorsoTint(); } catch { }

                // 1) Walk the types in this namespace and call any public static
                //    parameterless Wipe()/Reset()/WipeFeed()/WipeAll()/DEV_ClearAll().
                int wipesApplied = 0;
                try
                {
                    var asm = typeof(OtbNuclearPurge).Assembly;
                    // If GetTypes throws, the outer catch skips this whole reflection step; the
                    // explicit wipes below still run.
                    foreach (var t in asm.GetTypes())
                    {
                        if (t == null) continue;
                        // Limited to this namespace so methods with the same names in referenced
                        // libraries are never invoked.
                        if (t.Namespace != "RaldaLia") continue;
                        // This class is excluded from its own scan.
                        if (t == typeof(OtbNuclearPurge)) continue;
                        foreach (string name in new[] { "Wipe", "Reset", "WipeFeed", "WipeAll", "DEV_ClearAll" })
                        {
                            try
                            {
                                // Type.EmptyTypes matches only the parameterless overload. A type
                                // with several of these names gets each one called, and each call
                                // adds one to wipesApplied.
                                var m = t.GetMethod(name,
                                    System.Reflection.BindingFlags.Public |
                                    System.Reflection.BindingFlags.Static,
                                    null, Type.EmptyTypes, null);
                                if (m == null) continue;
                                try { m.Invoke(null, null); wipesApplied++; } catch { }
                            } catch { }
                        }
                    }
                } catch { }

                // 2) Explicit named wipes for the singletons we know about.
                try { OtbPlayerProfile.Wipe(); } catch { }
                // Reset all static int/long fields to 0 and clear all static collections.
                try { ZeroAllStaticInts(typeof(OtbBodyCount)); ClearAllStaticDictionaries(typeof(OtbBodyCount)); } catch { }
                // Only collections are cleared here; static int/long fields on OtbFactionGrudges
                // keep their values.
                try { ClearAllStaticDictionaries(typeof(OtbFactionGrudges)); } catch { }
                try { OtbTwitterFeed.WipeFeed(); } catch { }

                // 3) Explicit PHONE DM cache wipe. The non-public static fields are looked
                //    up by name and cleared via their Clear() method.
                try
                {
                    Type pa = typeof(OtbPhoneApp);
                    var fields = new[]
                    {
                        "threadsByFingerprint",
                        "unreadMessagesByFingerprint",
                        "_unreadBadgeCount",
                        "lastDmSentAt",
                        "dmHandleToFingerprint",
                    };
                    foreach (var fname in fields)
                    {
                        try
                        {
                            // Only non-public static fields are looked up. A missing field, a null
                            // value, or a value type with no Clear() is silently skipped.
                            var f = pa.GetField(fname,
                                System.Reflection.BindingFlags.Static |
                                System.Reflection.BindingFlags.NonPublic);
                            if (f == null) continue;
                            var v = f.GetValue(null);
                            if (v == null) continue;
                            var clearMi = v.GetType().GetMethod("Clear", Type.EmptyTypes);
                            if (clearMi != null)
                            {
                                try { clearMi.Invoke(v, null); } catch { }
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // 4) Sweep the persisted files in scripts/:
                //      * Otb*.txt / Otb*.xml
                //      * OnTheBlock_*.log / .txt / .json
                //      * RaldaLiaSave.xml      - kept (it's the player save, not phantom content)
                int deletedFiles = 0;
                try
                {
                    string scriptsRoot = "scripts";
                    if (Directory.Exists(scriptsRoot))
                    {
                        string[] bait = new[] { "Otb*.txt", "Otb*.xml", "OnTheBlock_*.log",
                                                "OnTheBlock_*.txt", "OnTheBlock_*.json" };
                        foreach (string pat in bait)
                        {
                            try
                            {
                                // Top-level only; subfolders of scripts/ are not searched by these
                                // patterns.
                                foreach (string f in Directory.GetFiles(scriptsRoot, pat))
                                {
                                    try { File.Delete(f); deletedFiles++; } catch { }
                                }
                            } catch { }
                        }
                        // Also sweep the dedicated subfolder under scripts/ for leftover
                        // per-system data dumps that may have phantom content
                        string dataDir = Path.Combine(scriptsRoot, "OnTheBlock");
                        if (Directory.Exists(dataDir))
                        {
                            try
                            {
                                // Recursive, so the keep-list below applies to every nested folder
                                // of scripts/OnTheBlock as well.
                                foreach (string f in Directory.GetFiles(dataDir, "*", SearchOption.AllDirectories))
                                {
                    // preserve images, binaries, RaldaLia_* files, the saves and the definition XMLs
                    string fname = Path.GetFileName(f) ?? "";
                    // The keep-list matches the file name only, never the path, so a kept name is
                    // kept in any subfolder.
                    if (fname.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                    if (fname.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) continue;
                    if (fname.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                    if (fname.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    if (fname.StartsWith("RaldaLia_", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "RaldaLiaSave.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "RaldaLiaSave.xml.bak", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "OnTheBlock_StashHouses.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "OnTheBlock_Vehicles.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "OnTheBlock_Weapons.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "OnTheBlock_Vehicle_Weapons.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "OnTheBlock_Spawns.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "OnTheBlock_Dealers.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "OnTheBlockSave.xml", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(fname, "OnTheBlockSave.xml.bak", StringComparison.OrdinalIgnoreCase)) continue;
                    // A file that is locked or read-only is left in place and not counted.
                    try { File.Delete(f); deletedFiles++; } catch { }
                                }
                            } catch { }
                        }
                    }
                }
                catch { }

                // 5) Wipe the XML save's Otb* nodes so reload doesn't restore phantoms.
                //    Guards against the save root being null at the time of purge.
                try
                {
                    XDocument doc = LSL.RaldaLiaSave;
                    if (doc != null && doc.Root != null)
                    {
                        // Only direct children of the save root are matched, and the match ignores
                        // case, so "otbX" is removed too. ToList snapshots the matches so they can
                        // be removed while iterating.
                        var toRemove = doc.Root.Elements()
                            .Where(e => e.Name.LocalName.StartsWith("Otb", StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        foreach (var em in toRemove) em.Remove();
                    }
                }
                catch { }

                // Persisted after the node removal so the on-disk save matches the pruned
                // document.
                try { LSL.PersistRaldaLiaSave(); } catch { }
                // Arm the global quiet period.
                _quietUntilMs = System.Environment.TickCount + QUIET_PERIOD_MS;
                _quietArmed = true;
                try
                {
                    OtbCrashTrail.Danger("NuclearPurge.done",
                        $"methods={wipesApplied} files={deletedFiles} quiet={QUIET_PERIOD_MS}ms");
                }
                catch { }
                try
                {
                    UI.Notify($"~g~~h~NUCLEAR PURGE COMPLETE~h~~s~ — {wipesApplied} resets, {deletedFiles} files. Quiet for 60s. CLOSE + reopen phone overlay.");
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Only exceptions that escape every inner catch land here.
                try { OtbCrashTrail.Log("NuclearPurge.ex", ex.Message); } catch { }
                try { UI.Notify("~r~Nuclear purge errored:~s~ " + ex.Message); }
                catch { }
            }
        }

        /// <summary>Reset every static int/long field on a class to 0 via reflection.
        /// New fields added later are automatically zeroed without updating this method.</summary>
        private static void ZeroAllStaticInts(Type t)
        {
            try
            {
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public |
                                              System.Reflection.BindingFlags.NonPublic |
                                              System.Reflection.BindingFlags.Static))
                {
                    if (f.FieldType == typeof(int) || f.FieldType == typeof(long))
                    {
                        // ChangeType is needed because a boxed int 0 cannot be assigned to a long
                        // field through SetValue. Readonly and const fields may refuse and are
                        // skipped.
                        try { f.SetValue(null, Convert.ChangeType(0, f.FieldType)); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>Call Clear() on every static field of a class whose value has a
        /// parameterless Clear method.</summary>
        private static void ClearAllStaticDictionaries(Type t)
        {
            try
            {
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public |
                                              System.Reflection.BindingFlags.NonPublic |
                                              System.Reflection.BindingFlags.Static))
                {
                    try
                    {
                        object val = f.GetValue(null);
                        if (val == null) continue;
                        // Any static field whose value has a parameterless Clear gets it called,
                        // not only dictionaries: lists, sets and similar objects are emptied too.
                        var clearMi = val.GetType().GetMethod("Clear", Type.EmptyTypes);
                        if (clearMi != null)
                        {
                            try { clearMi.Invoke(val, null); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
