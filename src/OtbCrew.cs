/*
 * Keeps a static roster of up to four recruited peds, keyed by fingerprint, and drives their
 * bodies in the world. Recruit and Dismiss edit the roster. CallCrew gives a fresh body to any
 * member without a living one within 100 units, and most commands reach it through RideWithPlayer
 * before tasking. Bodies are tracked only by the ped handle stored on each member, which is found
 * again by scanning all world peds. The escort paths run ConfigureCrewPed and then
 * TaskRideOrFollow. ToXml and FromXml keep fingerprint, name, role and model but not handles, so a
 * loaded crew has no bodies until CallCrew spawns them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// Recruitable named crew (max 4).
    /// Members follow the player, ride along in the player's vehicle and help fight. The roster is kept by fingerprint.
    /// </summary>
    internal static class OtbCrew
    {
        /// <summary>
        /// Master switch: when false, Recruit, CallCrew, RideWithPlayer, FollowMe, HoldPosition,
        /// StandDown and CommandAttackTarget return before doing anything, while Dismiss,
        /// DismissAll and the query members still work.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Roster size cap checked in Recruit; a fifth recruit is refused with a notice and a false
        /// result.
        /// </summary>
        private const int MAX_CREW = 4;

        /// <summary>
        /// Role values are saved as their integer in the "r" attribute, so renumbering them changes
        /// which role a saved crew loads with.
        /// </summary>
        public enum Role { Driver = 0, Shooter = 1, Plug = 2, Lookout = 3 }

        /// <summary>
        /// One roster row. Fingerprint is the identity key, ModelName is what CallCrew spawns, and
        /// LastSpawnedHandle is 0 while no body has been spawned since the roster was built or
        /// loaded.
        /// </summary>
        internal sealed class CrewMember
        {
            public string Fingerprint;
            public string Name;
            public Role Role;
            public string ModelName;
            /// <summary>
            /// Ped handle of the body most recently spawned for this member; TryFindByHandle treats
            /// 0 as "no body" and returns null for it.
            /// </summary>
            public int LastSpawnedHandle;
        }

        /// <summary>Remove a crew member from the roster by npc fingerprint. True if they were a member.</summary>
        public static bool Dismiss(string fingerprint)
        {
            try
            {
                // Walks backwards and returns at the first fingerprint match, so only one row is
                // removed even if duplicates were loaded from XML.
                for (int i = roster.Count - 1; i >= 0; i--)
                {
                    if (roster[i] == null) continue;
                    if (roster[i].Fingerprint == fingerprint)
                    {
                        try { UI.Notify("~o~Crew~s~: " + roster[i].Name + " dismissed."); } catch { }
                        // Release the live body, if one is found, before dropping the row: it
                        // leaves the player group, stops ignoring events, drops its sticky task
                        // and is no longer needed, so the game may clean it up.
                        Ped body = TryFindByHandle(roster[i].LastSpawnedHandle);
                        if (body != null)
                        {
                            try { Function.Call(Hash.REMOVE_PED_FROM_GROUP, body); } catch { }
                            try { body.BlockPermanentEvents = false; } catch { }
                            try { body.AlwaysKeepTask = false; } catch { }
                            try { body.Task.ClearAll(); } catch { }
                            try { body.MarkAsNoLongerNeeded(); } catch { }
                        }
                        roster.RemoveAt(i);
                        return true;
                    }
                }
            }
            catch { }
            // Reached when nothing matched or an exception aborted the search.
            return false;
        }

        /// <summary>
        /// Static and shared by every method here. List order matters, because TaskRideOrFollow
        /// uses each member's index to pick its follow offset.
        /// </summary>
        private static readonly List<CrewMember> roster = new List<CrewMember>();

        /// <summary>Add a locked-on NPC to the crew. Returns false if the crew is full or there is no fingerprint; true if added or already a member.</summary>
        public static bool Recruit(Ped ped, Role role)
        {
            if (!Enabled) return false;
            if (ped == null) return false;
            try
            {
                // The size check runs before the duplicate check, so a ped already in a full crew
                // also gets the "crew full" notice and false.
                if (roster.Count >= MAX_CREW)
                {
                    try { UI.Notify("~o~Crew full~s~ — dismiss someone first."); } catch { }
                    return false;
                }
                // The fingerprint comes from OtbCore's record for the ped; a ped with no record or
                // an empty fingerprint cannot be recruited.
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(ped);
                if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) return false;
                // An existing member returns true with no notice and keeps its original role, even
                // if a different role was passed.
                foreach (CrewMember ex in roster) if (ex.Fingerprint == rec.Fingerprint) return true; // already in crew
                string model = "";
                // The model name comes from the PedHash enum name; if that step throws, the name
                // stays empty and CallCrew will never respawn this member.
                try { model = ((PedHash)ped.Model.Hash).ToString(); } catch { }
                // The new row starts with handle 0, so the ped being recruited is not tracked as a
                // crew body; its first tracked body is the one CallCrew spawns.
                roster.Add(new CrewMember { Fingerprint = rec.Fingerprint, Name = string.IsNullOrEmpty(rec.AssignedName) ? "Crew" : rec.AssignedName, Role = role, ModelName = model, LastSpawnedHandle = 0 });
                try { UI.Notify("~g~Crew~s~: " + rec.AssignedName + " added as " + role.ToString() + "."); } catch { }
                try { OtbCrashTrail.Log("Crew.recruit", rec.AssignedName + " role=" + role.ToString()); } catch { }
                try { OtbPlayerClique.EnsureMemberIdentity(rec.Fingerprint, rec.AssignedName, role.ToString()); } catch { }
                return true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Crew.recruit.ex", ex.Message); } catch { } return false; }
        }

        public static int Count
        {
            get { return roster.Count; }
        }

        /// <summary>
        /// Returns the live roster list typed as read-only, so callers see later recruits and
        /// dismissals without re-reading the property.
        /// </summary>
        public static IReadOnlyList<CrewMember> Members
        {
            get { return roster; }
        }

        /// <summary>True if a saved roster row matches this fingerprint.</summary>
        public static bool IsInCrew(string fingerprint)
        {
            try
            {
                // Matches saved rows by fingerprint, whether or not the member currently has a
                // body.
                foreach (CrewMember m in roster)
                    if (m != null && m.Fingerprint == fingerprint) return true;
            }
            catch { }
            return false;
        }

        /// <summary>True if this ped is one of our spawned crew bodies.</summary>
        public static bool IsInCrewPed(Ped p)
        {
            try
            {
                if (p == null) return false;
                int h = p.Handle;
                // Rejected early because members without a body carry handle 0, and a 0 handle
                // must never count as a match.
                if (h == 0) return false;
                foreach (CrewMember m in roster)
                    if (m != null && m.LastSpawnedHandle != 0 && m.LastSpawnedHandle == h) return true;
            }
            catch { }
            return false;
        }

        /// <summary>All currently-spawned, still-alive crew peds tracked from the roster. Dead/gone ones are dropped silently.</summary>
        public static List<Ped> ActivePeds()
        {
            // Returns a new list on each call, so callers may iterate it while the roster changes.
            List<Ped> outList = new List<Ped>();
            try
            {
                foreach (CrewMember m in roster)
                {
                    if (m == null) continue;
                    Ped p = TryFindByHandle(m.LastSpawnedHandle);
                    if (p == null) continue;
                    bool ok = false;
                    // TryFindByHandle only checks existence, so the IsDead test here is what
                    // filters corpses out.
                    try { ok = p.Exists() && !p.IsDead; } catch { }
                    if (ok) outList.Add(p);
                }
            }
            catch { }
            return outList;
        }

        /// <summary>Keep the crew riding with or following the player.</summary>
        public static void RideWithPlayer()
        {
            if (!Enabled) return;
            try
            {
                // CallCrew already configures and tasks members within 100 units, so those members
                // are configured and tasked a second time by the loop below in the same call.
                CallCrew(); // idempotent: respawns anyone who died/despawned, retasks everyone else
                Ped player = LSL.player?.Character;
                if (player == null) return;
                foreach (CrewMember m in roster)
                {
                    if (m == null) continue;
                    // No IsDead check runs in this loop, so a dead body still found by its handle
                    // is also passed to ConfigureCrewPed and TaskRideOrFollow.
                    Ped p = TryFindByHandle(m.LastSpawnedHandle);
                    if (p == null) continue;
                    ConfigureCrewPed(p, m, player);
                    TaskRideOrFollow(p, player, m);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Crew.ride.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Crew gets out of any vehicle, arms up and fights <paramref name="target"/>. Returns how many members were tasked.
        /// </summary>
        public static int CommandAttackTarget(Ped target)
        {
            if (!Enabled || target == null) return 0;
            try
            {
                // When tactical assist is enabled it takes over completely, and its count is
                // returned; none of the steps below run.
                if (OtbCrewTacticalAssist.Enabled)
                {
                    try { return OtbCrewTacticalAssist.CommandTarget(target); } catch { return 0; }
                }
                Ped player = LSL.player?.Character;
                if (player == null) return 0;
                bool tgtOk = false;
                try { tgtOk = target.Exists() && !target.IsDead; } catch { }
                if (!tgtOk) return 0;
                // Spawns any missing members first, so the loop below also sends freshly spawned
                // bodies into the fight.
                RideWithPlayer();
                // Moving the target into the rival group and turning off its flee and attribute-17
                // behaviour keeps it in the fight instead of running from the crew.
                try { Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, target, LSL.rival_enemy); } catch { }
                try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, target, 0, false); } catch { }
                try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, target, 17, false); } catch { }
                int n = 0;
                foreach (CrewMember m in roster)
                {
                    if (m == null) continue;
                    Ped p = TryFindByHandle(m.LastSpawnedHandle);
                    if (p == null) continue;
                    bool alive = false;
                    try { alive = p.Exists() && !p.IsDead; } catch { }
                    if (!alive) continue;
                    ConfigureCrewPed(p, m, player);
                    // Leaving the vehicle is only queued; FightAgainst below replaces the current
                    // task, so the ped fights from wherever it ends up.
                    try { if (p.IsInVehicle()) p.Task.LeaveVehicle(); } catch { }
                    // Every attacker gets an SMG with 250 rounds and has it equipped, whatever
                    // loadout its role gave at spawn.
                    try { Function.Call(Hash.GIVE_WEAPON_TO_PED, p, (uint)WeaponHash.SMG, 250, false, true); } catch { }
                    try { Function.Call(Hash.SET_CURRENT_PED_WEAPON, p, (uint)WeaponHash.SMG, true); } catch { }
                    try
                    {
                        // A duration of -1 keeps the fight task running with no time limit. The
                        // member counts only when this call does not throw.
                        p.Task.FightAgainst(target, -1);
                        n++;
                    }
                    catch { }
                }
                return n;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Crew.attack.ex", ex.Message); } catch { } return 0; }
        }

        public static bool HasActiveCrew()
        {
            try { return ActivePeds().Count > 0; } catch { return false; }
        }

        public static int ActiveCount()
        {
            try { return ActivePeds().Count; } catch { return 0; }
        }

        /// <summary>
        /// Spawn anyone missing via the CallCrew path, then task every living crew member to ride with the player (vehicle seat if already in one) or follow otherwise.
        /// </summary>
        public static void FollowMe()
        {
            if (!Enabled) return;
            try
            {
                // This checks the roster, not living bodies, so members saved but not yet spawned
                // still pass and get spawned by RideWithPlayer.
                if (roster.Count == 0)
                {
                    try { UI.Notify("~o~No homies in your crew yet.~s~ Recruit some first (Shift+C then R, or the phone Hood tab)."); } catch { }
                    return;
                }
                RideWithPlayer(); // respawn-if-missing + ride/follow (idempotent, internally Enabled-gated)
                try { UI.Notify("~g~Crew:~s~ on you, they'll move and ride with you."); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Crew.followme.ex", ex.Message); } catch { } }
        }

        /// <summary>Task every living crew member to guard their current position, no matter where the player walks or drives.</summary>
        public static void HoldPosition()
        {
            if (!Enabled) return;
            try
            {
                List<Ped> alive = ActivePeds();
                if (alive.Count == 0)
                {
                    try { UI.Notify("~o~No homies out right now.~s~ Bring them with Alt+R first."); } catch { }
                    return;
                }
                foreach (Ped p in alive)
                {
                    if (p == null) continue;
                    // Leaving the player group stops group following from pulling the ped back to
                    // the player. The next ConfigureCrewPed call, from RideWithPlayer or CallCrew,
                    // adds it back.
                    try { Function.Call(Hash.REMOVE_PED_FROM_GROUP, p); } catch { } // break any player-group follow task
                    // Keeping the task sticky holds the guard order, while allowing permanent
                    // events lets guards react to things around them instead of ignoring them.
                    try { p.AlwaysKeepTask = true; } catch { }
                    try { p.BlockPermanentEvents = false; } catch { }
                    try { if (p.IsInVehicle()) p.Task.LeaveVehicle(); } catch { }
                    try { p.Task.GuardCurrentPosition(); } catch { }
                }
                try { UI.Notify("~y~Crew:~s~ holding position. (Alt+R to bring them back)"); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Crew.hold.ex", ex.Message); } catch { } }
        }

        /// <summary>Clear current tasks on every living crew member WITHOUT discarding the roster; immediately re-tasks them to ride/follow again.</summary>
        public static void StandDown()
        {
            if (!Enabled) return;
            try
            {
                // Only living, spawned bodies are cleared; RideWithPlayer below also spawns anyone
                // missing.
                List<Ped> alive = ActivePeds();
                if (alive.Count == 0)
                {
                    try { UI.Notify("~o~No homies out right now.~s~"); } catch { }
                    return;
                }
                foreach (Ped p in alive)
                {
                    if (p == null) continue;
                    try { p.Task.ClearAll(); } catch { }
                }
                RideWithPlayer(); // re-task immediately so crew is back to escorting/following after the command
                try { UI.Notify("~g~Crew:~s~ standing down, back on you."); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Crew.standdown.ex", ex.Message); } catch { } }
        }

        /// <summary>Clears the full roster and releases every spawned crew body.</summary>
        public static int DismissAll()
        {
            int n = 0;
            try
            {
                // Only bodies that are alive are released; dead or missing bodies are skipped, but
                // their rows are still cleared below.
                foreach (Ped p in ActivePeds())
                {
                    if (p == null) continue;
                    try { Function.Call(Hash.REMOVE_PED_FROM_GROUP, p); } catch { }
                    try { p.BlockPermanentEvents = false; } catch { }
                    try { p.AlwaysKeepTask = false; } catch { }
                    try { p.Task.ClearAll(); } catch { }
                    try { p.MarkAsNoLongerNeeded(); } catch { }
                }
                // The count is the full roster size, including members without a body, so the
                // notice can report more homies than actually walked away.
                n = roster.Count;
                roster.Clear();
                if (n > 0) { try { UI.Notify("~o~Crew dismissed.~s~ " + n.ToString() + " homie(s) rolled out."); } catch { } }
                else { try { UI.Notify("~o~No crew to dismiss.~s~"); } catch { } }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Crew.dismissall.ex", ex.Message); } catch { } }
            return n;
        }

        /// <summary>Respawn missing crew near the player and keep them following, mounting the player if they're driving.</summary>
        public static void CallCrew()
        {
            if (!Enabled) return;
            try
            {
                Ped player = LSL.player?.Character;
                if (player == null) return;
                // Player position captured once, used both for the 100-unit distance test and as
                // the centre of every spawn point.
                Vector3 pp = player.Position;
                int summoned = 0;
                foreach (CrewMember m in roster)
                {
                    if (m == null) continue;
                    Ped p = TryFindByHandle(m.LastSpawnedHandle);
                    if (p != null && !p.IsDead)
                    {
                        float d = 0f;
                        // If the distance cannot be read it is set to 999, which forces a respawn
                        // of that member.
                        try { d = p.Position.DistanceTo(pp); } catch { d = 999; }
                        // Living members within 100 units are only retasked. A member beyond that
                        // range is spawned afresh and its handle overwritten; the old body is
                        // released once the new one exists.
                        if (d < 100f)
                        {
                            try { ConfigureCrewPed(p, m, player); } catch { }
                            try { TaskRideOrFollow(p, player, m); } catch { }
                            summoned++;
                            continue;
                        }
                    }
                    // Missing/dead/far: spawn a fresh one near the player
                    if (string.IsNullOrEmpty(m.ModelName)) continue;
                    Vector3 pos = pp;
                    try
                    {
                        // Spawn point is a random angle on a circle of radius 4 around the player;
                        // for example an angle of pi/2 gives an offset of (0, 4, 0). Adding
                        // summoned to the tick count varies the seed when several members spawn in
                        // the same tick. If this block throws, the member spawns on the player's
                        // own position.
                        System.Random r = new System.Random(unchecked(summoned + System.Environment.TickCount));
                        double ang = r.NextDouble() * Math.PI * 2;
                        pos = pp + new GTA.Math.Vector3((float)(Math.Cos(ang) * 4.0), (float)(Math.Sin(ang) * 4.0), 0f);
                    }
                    catch { }
                    // The stored model is overwritten with the pool-checked one, so a replacement
                    // model is kept in the roster and saved by ToXml.
                    m.ModelName = EnsureSetModel(m.ModelName);
                    Ped np = SpawnPed(m.ModelName, pos);
                    // A failed spawn leaves the old handle in place, so an old far-away body stays
                    // linked to the member.
                    if (np == null) continue;
                    if (p != null)
                    {
                        try { Function.Call(Hash.REMOVE_PED_FROM_GROUP, p); } catch { }
                        try { p.AlwaysKeepTask = false; } catch { }
                        try { p.MarkAsNoLongerNeeded(); } catch { }
                    }
                    m.LastSpawnedHandle = np.Handle;
                    try { np.IsPersistent = true; } catch { }
                    // Group membership and the player's relationship group are set here and again
                    // inside ConfigureCrewPed on the next line.
                    try { Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, np, Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player)); } catch { }
                    try { Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, np, true); } catch { }
                    try { Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, np, Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, player)); } catch { }
                    try { ConfigureCrewPed(np, m, player); } catch { }
                    // Role-driven loadout
                    try
                    {
                        // Ammo counts differ by role, and the last argument chooses which weapon
                        // is drawn. A Shooter, for example, gets an SMG with 200 rounds in hand
                        // and a pistol with 100 rounds holstered.
                        switch (m.Role)
                        {
                            case Role.Shooter:
                                Function.Call(Hash.GIVE_WEAPON_TO_PED, np, (uint)WeaponHash.SMG, 200, false, true);
                                Function.Call(Hash.GIVE_WEAPON_TO_PED, np, (uint)WeaponHash.Pistol, 100, false, false);
                                break;
                            case Role.Driver:
                                Function.Call(Hash.GIVE_WEAPON_TO_PED, np, (uint)WeaponHash.Pistol, 80, false, true);
                                break;
                            case Role.Plug:
                                Function.Call(Hash.GIVE_WEAPON_TO_PED, np, (uint)WeaponHash.Pistol, 60, false, true);
                                break;
                            case Role.Lookout:
                                Function.Call(Hash.GIVE_WEAPON_TO_PED, np, (uint)WeaponHash.Bat, 1, false, true);
                                Function.Call(Hash.GIVE_WEAPON_TO_PED, np, (uint)WeaponHash.Pistol, 40, false, false);
                                break;
                            default:
                                Function.Call(Hash.GIVE_WEAPON_TO_PED, np, (uint)WeaponHash.Pistol, 100, false, true);
                                break;
                        }
                    }
                    catch { }
                    try { TaskRideOrFollow(np, player, m); } catch { }
                    summoned++;
                }
                // The count includes both retasked nearby members and fresh spawns, so the notice
                // appears even when nobody was spawned.
                if (summoned > 0) { try { UI.Notify("~g~Crew~s~ rolling out — " + summoned.ToString() + " on the way."); } catch { } }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Crew.call.ex", ex.Message); } catch { } }
        }

        /// <summary>Shared flags so every crew path keeps homies loyal to the player.</summary>
        private static void ConfigureCrewPed(Ped p, CrewMember m, Ped player)
        {
            // Applied on every escort and attack path, so any flag set here is reasserted whenever
            // a crew ped is tasked again.
            if (p == null || m == null || player == null) return;
            try { p.IsPersistent = true; } catch { }
            // Blocking permanent events is the reverse of HoldPosition, which allows them; each
            // RideWithPlayer call restores the blocking.
            try { p.BlockPermanentEvents = true; } catch { }
            try { p.AlwaysKeepTask = true; } catch { }
            try { Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, p, Function.Call<int>(Hash.GET_PLAYER_GROUP, Game.Player)); } catch { }
            try { Function.Call(Hash.SET_PED_NEVER_LEAVES_GROUP, p, true); } catch { }
            // The ped takes the player's relationship group, so its hostilities follow whatever
            // that group is set to.
            try { Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, p, Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, player)); } catch { }
            try { Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 17, false); } catch { }
            // Combat attributes 17 (always flee) and 46 are turned off for every crew ped. The target
            // in CommandAttackTarget has 17 turned off too.
            try { Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, false); } catch { }
            try { Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, 2); } catch { }
            try { p.CanSwitchWeapons = true; } catch { }
            try
            {
                // Repeated on every call; the clique identity is refreshed from the roster row
                // each time this runs.
                OtbPlayerClique.EnsureMemberIdentity(m.Fingerprint, m.Name, m.Role.ToString());
            }
            catch { }
        }

        /// <summary>If the player is in a vehicle, crew members take free passenger seats. Otherwise follow on foot.</summary>
        private static void TaskRideOrFollow(Ped p, Ped player, CrewMember m)
        {
            if (p == null || player == null) return;
            try
            {
                Vehicle playerVeh = null;
                try { if (player.IsInVehicle()) playerVeh = player.CurrentVehicle; } catch { }
                // The player's vehicle is only used if it still exists; otherwise the ped falls
                // through to following on foot.
                if (playerVeh != null && playerVeh.Exists())
                {
                    bool pedInThatVeh = false;
                    try { pedInThatVeh = p.IsInVehicle(playerVeh); } catch { }
                    if (!pedInThatVeh)
                    {
                        VehicleSeat? seat = PickFreeSeatForVehicle(playerVeh);
                        // When no passenger seat is free the method returns without tasking, so
                        // this member keeps whatever task it had and is left behind.
                        if (!seat.HasValue) return;
                        try { if (p.IsInVehicle()) p.Task.LeaveVehicle(); } catch { }
                        // SetIntoVehicle snaps the ped INSTANTLY - no walk animation.
                        // Ped is far or off-screen? Just pop them in. Near and on-screen - let GTA's own EnterVehicle animation handle the visible walk-and-get-in so they don't clip.
                        bool popDirectly = true;
                        // Defaults to popping the ped straight into the seat, so a failed screen
                        // or distance check also teleports it in. Walking in is used only when the
                        // ped is on screen and within 8 units of the vehicle.
                        try { popDirectly = !p.IsOnScreen || p.Position.DistanceTo(playerVeh.Position) > 8f; } catch { }
                        if (popDirectly)
                        {
                            try { p.SetIntoVehicle(playerVeh, seat.Value); } catch { }
                        }
                        else
                        {
                            // A timeout of -1 gives the enter task no time limit, and 3 is the
                            // movement speed passed to it.
                            try { p.Task.EnterVehicle(playerVeh, seat.Value, -1, 3f); } catch { }
                        }
                        return;
                    }
                    // Already riding - let them stay put.
                    return;
                }
                // Player on foot - get out of any vehicle, then follow with an offset so crew members do not overlap the player or each other.
                try { if (p.IsInVehicle()) p.Task.LeaveVehicle(); } catch { }
                int crewIdx = 0;
                // A member not found in the list gets index 0, from Math.Max, and shares the first
                // slot.
                try { crewIdx = Math.Max(0, roster.IndexOf(m)); } catch { }
                // Even indices go left and odd ones right, with a new row every two members. Index
                // 0 goes to (-1.4, -1.6), index 1 to (1.4, -1.6), index 2 to (-1.4, -2.8) and
                // index 3 to (1.4, -2.8).
                float side = (crewIdx % 2 == 0) ? -1.4f : 1.4f;
                float back = -1.6f - ((float)(crewIdx / 2)) * 1.2f;
                // The follow task has no time limit (-1) and its speed argument is 2.2. The offset
                // is applied in the player's frame, so the crew keeps the same spots behind the
                // player as they turn.
                try { p.Task.FollowToOffsetFromEntity(player, new Vector3(side, back, 0f), 2.2f, -1, 1.6f, true); } catch { }
            }
            catch { }
        }

        /// <summary>First free passenger seat: front passenger (0), rear seats (1, 2), then extra seats. <c>null</c> if the car is full.</summary>
        private static VehicleSeat? PickFreeSeatForVehicle(Vehicle v)
        {
            try
            {
                if (v == null || !v.Exists()) return null;
                // Seats are checked in a fixed order, so the first recruit placed always takes the
                // front passenger seat if it is free.
                if (v.IsSeatFree(VehicleSeat.Passenger)) return VehicleSeat.Passenger;
                if (v.IsSeatFree(VehicleSeat.LeftRear)) return VehicleSeat.LeftRear;
                if (v.IsSeatFree(VehicleSeat.RightRear)) return VehicleSeat.RightRear;
                // Extra seats beyond the rear row.
                try
                {
                    // This loop casts indices 3 up to capacity minus one to seats; a capacity of 3
                    // or less skips it, and a capacity of 7 checks seats 3 through 6.
                    int cap = v.PassengerCapacity;
                    for (int seatIdx = 3; seatIdx < cap; seatIdx++)
                    {
                        VehicleSeat sx = (VehicleSeat)seatIdx;
                        if (v.IsSeatFree(sx)) return sx;
                    }
                }
                catch { }
            }
            catch { }
            return null;
        }

        private static Ped SpawnPed(string modelName, Vector3 pos)
        {
            try
            {
                Model m = new Model(modelName);
                // The model request waits up to 1000 ms. The loop below then polls up to 40 more
                // times at 20 ms, about 800 ms more, and the spawn is dropped if the model is
                // still not loaded.
                m.Request(1000);
                int t = 0;
                // Script.Wait yields the script, so CallCrew and every command that spawns can
                // stall the script for over a second per member.
                while (!m.IsLoaded && t < 40) { Script.Wait(20); t++; }
                if (!m.IsLoaded) return null;
                Ped p = World.CreatePed(m, pos, 0f);
                // Releasing the model right after creation only frees the streaming request; the
                // ped that was created is not affected.
                try { m.MarkAsNoLongerNeeded(); } catch { }
                // The body passes through the shared gang-spawn polish before CallCrew configures
                // it as crew.
                try { OtbPedRealism.PolishGangSpawn(p, false); } catch { }
                return p;
            }
            catch { return null; }
        }

        /// <summary>When the player runs under an umbrella faction, keep crew models within the starter model pool.</summary>
        private static string EnsureSetModel(string stored)
        {
            try
            {
                string fac = "";
                try { fac = OtbPlayerGang.PlayerUmbrellaFaction ?? ""; } catch { }
                // With no umbrella faction set, the stored model is returned unchanged, including
                // an empty one.
                if (string.IsNullOrEmpty(fac)) return stored;
                string[] pool = null;
                try { pool = OtbPlayerClique.PickStarterModelPool(); } catch { }
                if (pool == null || pool.Length == 0) return stored;
                if (!string.IsNullOrEmpty(stored))
                {
                    foreach (string s in pool)
                        if (string.Equals(s, stored, StringComparison.OrdinalIgnoreCase)) return stored;
                }
                // Otherwise a random pool entry is chosen; if the shared random source throws, the
                // first pool entry is used.
                try { return pool[LSL.rnd.Next(pool.Length)]; } catch { return pool[0]; }
            }
            catch { }
            return stored;
        }

        private static Ped TryFindByHandle(int handle)
        {
            if (handle == 0) return null;
            try
            {
                // Lookup scans every ped in the world each call, so the commands that loop over
                // the roster do one full scan per member.
                Ped[] all = World.GetAllPeds();
                if (all == null) return null;
                foreach (Ped p in all)
                {
                    if (p == null) continue;
                    // Only existence is checked here; callers that need a living ped test IsDead
                    // themselves.
                    try { if (p.Exists() && p.Handle == handle) return p; } catch { }
                }
            }
            catch { }
            return null;
        }

        // ---------- persistence ----------
        public static XElement ToXml()
        {
            // Handles are not written, because only the row data is persisted; after loading,
            // every member needs CallCrew to get a body.
            XElement root = new XElement("Crew");
            try
            {
                foreach (CrewMember m in roster)
                {
                    if (m == null) continue;
                    root.Add(new XElement("M",
                        new XAttribute("fp", m.Fingerprint ?? ""),
                        new XAttribute("n", m.Name ?? ""),
                        new XAttribute("r", (int)m.Role),
                        new XAttribute("mdl", m.ModelName ?? "")));
                }
            }
            catch { }
            return root;
        }

        public static void FromXml(XElement x)
        {
            // The roster is cleared before anything else, so a null element or a parse failure
            // leaves an empty or partly loaded crew.
            roster.Clear();
            if (x == null) return;
            try
            {
                foreach (XElement e in x.Elements("M"))
                {
                    // Missing attributes fall back to defaults: empty fingerprint and model, the
                    // name "Crew", and role 1, which is Shooter. An out-of-range role integer is
                    // cast as it stands, and CallCrew's default branch gives that member a pistol.
                    roster.Add(new CrewMember
                    {
                        Fingerprint = (string)e.Attribute("fp") ?? "",
                        Name = (string)e.Attribute("n") ?? "Crew",
                        Role = (Role)((int?)e.Attribute("r") ?? 1),
                        ModelName = (string)e.Attribute("mdl") ?? "",
                        LastSpawnedHandle = 0
                    });
                }
            }
            catch { }
        }
    }
}
