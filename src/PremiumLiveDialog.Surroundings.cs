using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RaldaLia
{
    /// <summary>
    /// Live dialog system: the player has a back-and-forth conversation with an NPC.
    ///
    /// Awareness layers:
    ///   1. NPC sees the player visibly — outfit (mask, gang-colored top, business attire)
    ///   2. NPC sees other peds near the player with stable IDs (P1..P6)
    ///   3. NPC sees nearby vehicles + occupancy with stable IDs (V1..V6)
    ///   4. NPC line targets a specific named ped/vehicle via optional fields
    ///      (pedTargetId / vehicleTargetId) — the action targets that entity, not the
    ///      nearest one blindly. If the LLM doesn't specify, falls back to player-look
    ///      target then nearest.
    /// </summary>
    internal static partial class PremiumLiveDialog
    {
        /// <summary>Build a small context string describing the player's appearance / state.</summary>
        private static void DescribePlayer(StringBuilder sb)
        {
            try
            {
                Ped p = LSL.player.Character;
                if (p == null) return;

                string gender = "guy";
                try { gender = p.Gender == Gender.Female ? "woman" : "guy"; } catch { }
                sb.AppendLine("- A " + gender + " standing about 2-4m in front of you.");

                // BIG ONE: the LLM keeps getting player race/gender wrong.
                // Explicitly call out what the player actually looks like so the model
                // has hard ground truth instead of guessing.
                try
                {
                    int mHash = 0;
                    try { mHash = p.Model.Hash; } catch { }

                    string raceLine = null;
                    int franklin    = -1692214353;  // Franklin Clinton
                    int michael     = 225514697;    // Michael De Santa
                    int trevor      = -1686040670;  // Trevor Philips

                    // These are exact model-hash matches for the three story characters. Every
                    // other skin goes through the model-name heuristics.
                    if (mHash == franklin) raceLine = "- Player is FRANKLIN CLINTON — Black man, mid-20s, from Strawberry / Davis area of South LS. Familiar to anyone gang-adjacent in southside.";
                    else if (mHash == michael) raceLine = "- Player is MICHAEL DE SANTA — white man, late 40s, Vinewood Hills, known as a retired heister.";
                    else if (mHash == trevor) raceLine = "- Player is TREVOR PHILIPS — white man, Canadian, 40s, lives Sandy Shores / Grand Senora trailer, notorious meth-and-gunrunning psycho.";
                    else
                    {
                        // Generic skin — read from model name prefix.
                        string modelName = "";
                        try { modelName = p.Model.ToString() ?? ""; } catch { }
                        // The name is lowercased once, so every substring test below is
                        // case-insensitive.
                        modelName = modelName.ToLowerInvariant();
                        string raceWord = null;
                        // Checks run in a fixed order and the first match wins. A name matching
                        // several groups gets the earliest race word. A name matching none adds no
                        // race line.
                        if (modelName.Contains("_b_") || modelName.EndsWith("_b") || modelName.Contains("balla") ||
                            modelName.Contains("famca") || modelName.Contains("famdn") || modelName.Contains("davis")) raceWord = "Black";
                        else if (modelName.Contains("_h_") || modelName.EndsWith("_h") || modelName.Contains("vagos") ||
                                 modelName.Contains("mex")) raceWord = "Hispanic";
                        else if (modelName.Contains("_a_") || modelName.EndsWith("_a") || modelName.Contains("chin") ||
                                 modelName.Contains("korean") || modelName.Contains("triad")) raceWord = "Asian";
                        else if (modelName.Contains("_w_") || modelName.EndsWith("_w") || modelName.Contains("biker") ||
                                 modelName.Contains("lost") || modelName.Contains("redneck") || modelName.Contains("hick")) raceWord = "white";
                        if (raceWord != null)
                            raceLine = "- Player presents as " + raceWord + " " + gender + ". React to them accordingly — do NOT assume race wrong.";
                    }
                    // Each block in this method has its own try, so one failing property only
                    // drops its own line and the rest of the description is still written.
                    if (raceLine != null) sb.AppendLine(raceLine);
                } catch { }

                // VISIBLE STATE PASS.
                // The NPC's perception should include things they can physically see:
                // weapons in hand, whether the player is aiming, what vehicle they're in,
                // current wanted level, sprinting/running. This makes
                // conversations more natural — a stranger sees a gun in your hand and reacts.
                try
                {
                    if (p.Weapons != null && p.Weapons.Current != null && p.Weapons.Current.Hash != WeaponHash.Unarmed)
                    {
                        string wName = "";
                        try { wName = p.Weapons.Current.Hash.ToString(); } catch { wName = "weapon"; }
                        sb.AppendLine("- Visibly armed: holding a " + wName + " in their hand. (Stay aware — pulled weapon = clear threat signal.)");
                    }
                }
                catch { }

                try
                {
                    // IsControlPressed = currently held. Context aim is typically held
                    // while in firefight stance.
                    bool aiming = RaldaLia.Compat.GameCompat.IsControlPressed(0, GTA.Control.Aim);
                    if (aiming) sb.AppendLine("- They're AIMING right now. Could be at you, could be at someone else — read the situation.");
                }
                catch { }

                try
                {
                    // Vehicle lines are only written for a vehicle that still exists. A missing
                    // colour word leaves a double space, and a missing name falls back to
                    // "vehicle".
                    if (p.IsInVehicle())
                    {
                        Vehicle v = p.CurrentVehicle;
                        if (v != null && v.Exists())
                        {
                            string vName = "";
                            string vColor = "";
                            try { vColor = VehicleColorWord(v); } catch { }
                            try { vName = v.DisplayName ?? "vehicle"; } catch { vName = "vehicle"; }
                            sb.AppendLine("- Sitting in their " + vColor + " " + vName + ".");
                        }
                    }
                }
                catch { }

                try
                {
                    int w = Game.Player.WantedLevel;
                    if (w > 0)
                    {
                        // Stars are capped at five while the number printed beside them is not.
                        // Example: 3 gives "3-star wanted level (★★★)".
                        string stars = new string('★', Math.Min(w, 5));
                        sb.AppendLine("- They have a " + w + "-star wanted level (" + stars + "). Cops are looking for them. Sirens may be near.");
                    }
                }
                catch { }

                try
                {
                    // Only the first matching movement state is written, so running takes
                    // precedence over sprinting and walking.
                    if (p.IsRunning) sb.AppendLine("- Currently running.");
                    else if (p.IsSprinting) sb.AppendLine("- Sprinting — they look in a hurry.");
                    else if (p.IsWalking) sb.AppendLine("- Walking up to you.");
                }
                catch { }

                try
                {
                    if (p.IsRagdoll) sb.AppendLine("- They just got knocked down / ragdolled. Eating shit on the ground.");
                }
                catch { }

                // VISIBLE INJURY — NPCs react to physical state.
                try
                {
                    int hp = p.Health;
                    int maxHp = p.MaxHealth;
                    // The zero check guards the division. Under 25% of max gives the badly hurt
                    // line, 25-50% the roughed-up line, and 50% or more adds nothing.
                    if (maxHp > 0)
                    {
                        // Example: 60 of 200 is 0.30, which gives the roughed-up line.
                        float pct = (float)hp / maxHp;
                        if (pct < 0.25f) sb.AppendLine("- They look BADLY HURT — bloody, limping, beat up. (React with shock if you'd notice.)");
                        else if (pct < 0.50f) sb.AppendLine("- They look roughed up — visible bruises or blood. (Notice if it'd matter to you.)");
                    }
                }
                catch { }

                try
                {
                    int money = Game.Player.Money;
                    // Note: not bragging — only flag wealth if it shows
                    if (money > 50000) sb.AppendLine("- Wearing the read of money — pulls cash easily.");
                }
                catch { }

                // OUTFIT / GANG-COLOR PASS — outfit signal is the single biggest
                // urban-NPC reaction driver ("you wanna start shit in MY hood?" energy).
                try
                {
                    string outfit = ClassifyPlayerOutfit(p);
                    if (!string.IsNullOrEmpty(outfit))
                    {
                        sb.AppendLine("- OUTFIT: " + outfit);
                    }
                }
                catch { }

                // Tail: blood on body if low HP.
                try
                {
                    // This uses integer division, so with MaxHealth 201 the threshold is 100.
                    if (p.Health < p.MaxHealth / 2) sb.AppendLine("- Their clothes are visibly bloody / disheveled.");
                }
                catch { }

                // DRESS SIGNALS — mask on the face.
                try
                {
                    // Component 1 is the mask slot in the list above ClassifyPlayerOutfit. Any
                    // drawable other than 0 is reported.
                    int mask = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_PED_DRAWABLE_VARIATION, p, 1);
                    if (mask > 0)
                    {
                        sb.AppendLine("- WEARING A MASK / something on their face. Visible threat / sketchy signal.");
                    }
                }
                catch { }
                // The priority instructions are appended even when no visible-state lines were, as
                // long as no exception escaped the outer try.
                sb.AppendLine();
                sb.AppendLine("VISIBLE STATE REACTION PRIORITY:");
                sb.AppendLine("If anything above is striking (blood/injuries, weapon visibly drawn, mask, wanted");
                sb.AppendLine("level, ragdoll, recent vehicle), REACT TO IT IN YOUR FIRST SENTENCE before normal");
                sb.AppendLine("conversation. Real people notice what they see. A bleeding stranger gets 'yo you");
                sb.AppendLine("good?', a gun-out stranger gets 'ay what's the strap for?', a masked stranger gets");
                sb.AppendLine("'why you got that on bro?'. Don't paper over obvious physical signals.");
            }
            catch { }
        }

        /// <summary>
        /// Read out the player's current component drawables and textures to produce a
        /// short outfit-type signal the NPC can react to. Doesn't try to identify the
        /// exact brand — just classifies: casual / business / athletic / tactical /
        /// gang-colored. The LLM gets a sentence in its context so it can
        /// react accordingly ("you got that purple on — you Ballas?" energy for the
        /// gang-colored classification, for example).
        ///
        /// GTA V ped components (PED_COMPONENT enum):
        ///   0 = Face, 1 = Mask, 2 = Hair, 3 = Torso_1, 4 = Legs, 5 = Bags, 6 = Shoes,
        ///   7 = Neck, 8 = Undershirt, 9 = Armour (body armor), 10 = Decals, 11 = Tops
        /// For each: GET_PED_DRAWABLE_VARIATION(ped, comp) returns the model index,
        /// GET_PED_TEXTURE_VARIATION(ped, comp) returns the colorway/design index.
        /// </summary>
        private static string ClassifyPlayerOutfit(Ped p)
        {
            try
            {
                const int COMP_TORSO = 11; // tops/torso layer (the visible shirt/jacket)
                const int COMP_ARMOUR = 9;
                int torsoModel = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_PED_DRAWABLE_VARIATION, p, COMP_TORSO);
                int torsoTex   = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_PED_TEXTURE_VARIATION,   p, COMP_TORSO);

                // Body armor: separate signal — they're prepared for trouble.
                try
                {
                    // Armor is checked before colours. Any drawable other than 0 in slot 9 returns
                    // the tactical read, even when a gang-coloured top is also worn.
                    int armor = GTA.Native.Function.Call<int>(GTA.Native.Hash.GET_PED_DRAWABLE_VARIATION, p, COMP_ARMOUR);
                    if (armor > 0)
                    {
                        return "tactical / body armor visible (not casually dressed — looks ready for trouble)";
                    }
                }
                catch { }

                // Gang-color detection: without exact mappings for every gang shirt,
                // we identify color via the torso texture index.
                // For the LLM's reaction context, "purple-themed top" reads as
                // Ballas-affiliated, "green-themed top" as Families/Grove St, etc.
                Model model = p.Model;
                string modelName = "";
                try { modelName = model.ToString().ToLowerInvariant(); } catch { }

                // Color-driven gang cue. Hacky but reliable enough for NPC reaction signaling.
                if (torsoTex == 3 || torsoTex == 4)
                {
                    return "gang colors visible — PURPLE on the torso (Ballas affiliation read — Families peds will treat this as hostile signal in their hood)";
                }
                if (torsoTex == 2 || torsoTex == 7)
                {
                    return "gang colors visible — GREEN on the torso (Families / Grove St read — Ballas peds will treat this as hostile signal)";
                }
                if (torsoTex == 5 || torsoTex == 8)
                {
                    return "gang colors visible — YELLOW on the torso (Vagos read — Ballas + Families peds will see this as opp signal)";
                }

                // Generic outfit categories by drawable model index (rough GTA V conventions).
                // 1-2: corporate / suit jacket vibes
                if (torsoModel == 1 || torsoModel == 2) return "business attire — looks like they came from an office or meeting";
                // 30+: athletic / workout
                if (torsoModel >= 30) return "athletic / workout gear";
                // everything else: default casual streetwear
                return "casual streetwear (default)";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Enumerate up to 6 nearby peds with stable per-prompt IDs (P1..P6),
        /// ranked by distance to the player. The IDs let the LLM emit
        /// pedTargetId in its LINE so npc_action targets a specific named entity.
        /// Also fills the id-to-handle map nearbyPedIds.
        /// </summary>
        private static void DescribeNearbyPeds(StringBuilder sb, Ped target)
        {
            // The map is cleared before anything can throw, so P-ids from a previous turn never
            // survive into this one. An empty map makes every pedTargetId lookup miss.
            nearbyPedIds.Clear();
            try
            {
                Vector3 origin = target.Position;
                Vector3 playerPos = LSL.player.Character.Position;
                Ped[] nearby = World.GetNearbyPeds(target, 25f);
                if (nearby == null || nearby.Length == 0) { sb.AppendLine("(nobody else nearby)"); return; }

                // Collect candidates (excluding the dialog target itself + the player).
                var candidates = new List<Ped>();
                foreach (Ped np in nearby)
                {
                    if (np == null || !np.Exists()) continue;
                    if (np.IsPlayer) continue;
                    if (np == target) continue;
                    candidates.Add(np);
                    // The cap applies in enumeration order, before the distance sort. The six kept
                    // are the first six valid peds the game returned, and they are then ordered by
                    // distance to the player.
                    if (candidates.Count >= 6) break;  // up to 6 named peds per dialog turn
                }
                if (candidates.Count == 0) { sb.AppendLine("(nobody else nearby)"); return; }

                // Sort by distance to player (closest first — most likely the action target).
                candidates.Sort((a, b) =>
                {
                    try
                    {
                        float da = a.Position.DistanceTo(playerPos);
                        float db = b.Position.DistanceTo(playerPos);
                        return da.CompareTo(db);
                    }
                    catch { return 0; }
                });

                int idx = 1;
                foreach (Ped np in candidates)
                {
                    string id = "P" + idx;
                    // The id is printed even if the handle read throws, so a described P-id may be
                    // missing from the map and resolve to nothing.
                    try { nearbyPedIds[id] = np.Handle; } catch { }
                    DescribePedWithId(sb, np, id);
                    idx++;
                }
            }
            catch { sb.AppendLine("(can't see)"); }
        }

        private static void DescribePedWithId(StringBuilder sb, Ped p, string id)
        {
            if (p == null || !p.Exists()) return;
            try
            {
                string gender = "person";
                // Anything that is neither male nor female, or a gender read that throws, stays
                // "person".
                try { gender = p.Gender == Gender.Male ? "man" : (p.Gender == Gender.Female ? "woman" : "person"); } catch { }

                string weapon = "";
                try
                {
                    if (p.Weapons != null && p.Weapons.Current != null && p.Weapons.Current.Hash != WeaponHash.Unarmed)
                        weapon = " (visibly armed)";
                } catch { }

                string inVeh = "";
                try { if (p.IsInVehicle()) inVeh = " (in a vehicle)"; } catch { }

                float distToPlayer = 0f;
                try { distToPlayer = p.Position.DistanceTo(LSL.player.Character.Position); } catch { }

                string activity = "standing";
                try
                {
                    // Running and walking are tested before the vehicle and death checks, so a
                    // dead ped is only reported as dead if neither of those flags is set.
                    if (p.IsRunning) activity = "running";
                    else if (p.IsWalking) activity = "walking";
                    else if (p.IsInVehicle()) activity = "driving";
                    else if (p.IsDead) activity = "dead on the ground";
                } catch { }

                // Nightlife role tag (BARTENDER / DRUG DEALER / SECURITY / etc.) so the
                // LLM knows who's who. Empty if no tags match.
                string role = "";
                // An empty role, or one whose lookup throws, adds no suffix.
                try { role = PremiumNightlife.RoleLabel(p); } catch { }
                string roleSuffix = string.IsNullOrEmpty(role) ? "" : " — " + role;

                string dir = DirectionFromPlayer(p.Position);
                sb.AppendLine("- " + id + ": a " + gender + weapon + ", ~" + ((int)distToPlayer) + "m " + dir + ", " + activity + roleSuffix + ".");
            }
            catch { }
        }

        private static void DescribeNearbyVehicles(StringBuilder sb, Ped target)
        {
            // As with the peds, clearing up front means only V-ids from this turn's description
            // can resolve.
            nearbyVehicleIds.Clear();
            try
            {
                Vector3 playerPos = LSL.player.Character.Position;
                Vehicle[] vehs = World.GetNearbyVehicles(target.Position, 35f);
                if (vehs == null || vehs.Length == 0) { sb.AppendLine("(no vehicles nearby)"); return; }

                var sorted = new List<Vehicle>();
                foreach (Vehicle v in vehs)
                {
                    if (v == null || !v.Exists()) continue;
                    sorted.Add(v);
                }
                sorted.Sort((a, b) =>
                {
                    try { return a.Position.DistanceTo(playerPos).CompareTo(b.Position.DistanceTo(playerPos)); }
                    catch { return 0; }
                });

                int idx = 1;
                foreach (Vehicle v in sorted)
                {
                    // The index only advances on vehicles actually printed. Entries skipped by the
                    // distance check or by an exception do not use up one of the six ids.
                    if (idx > 6) break;  // up to 6 named vehicles per dialog turn
                    try
                    {
                        Vector3 pos = v.Position;
                        float dist = pos.DistanceTo(playerPos);
                        // The search radius is around the dialog target, but this check measures
                        // from the player. A vehicle near the target yet more than 35m from the
                        // player gets no id.
                        if (dist > 35f) continue;

                        string color = VehicleColorWord(v);
                        string name = "";
                        try { name = v.DisplayName; } catch { }
                        if (string.IsNullOrEmpty(name)) name = "car";
                        string dir = DirectionFromPlayer(pos);

                        string occ = "";
                        bool onMission = false;
                        string locked = "";
                        bool occupiedByNpc = false;
                        try
                        {
                            Ped driver = v.GetPedOnSeat(VehicleSeat.Driver);
                            if (driver != null && driver.Exists())
                            {
                                if (driver.IsPlayer) { occ = "YOUR CAR — player is driving"; onMission = true; }
                                else { occ = "driver inside (NPC)"; }
                            }
                            else { occupiedByNpc = true; occ = "empty"; }
                        }
                        catch { }
                        try
                        {
                            GTA.VehicleLockStatus lk = v.LockStatus;
                            if (occupiedByNpc && lk == VehicleLockStatus.Locked) locked = ", locked";
                            else if (occupiedByNpc) locked = ", unlocked";
                        }
                        catch { }

                        string engine = "";
                        try { if (v.IsEngineRunning) engine = ", engine running"; } catch { }

                        string vid = "V" + idx;
                        // This handle is what ResolveVehicleById later matches against live
                        // vehicles.
                        nearbyVehicleIds[vid] = v.Handle;
                        // The marker is set only when the driver seat holds the player.
                        string marker = onMission ? " [PLAYER_VEHICLE]" : "";
                        sb.AppendLine("- " + vid + ": " + color + " " + name + " ~" + ((int)dist) + "m " + dir + " (" + occ + locked + engine + ")" + marker);
                        idx++;
                    }
                    catch { }
                }
            }
            catch { sb.AppendLine("(can't see)"); }
        }

        /// <summary>
        /// Bucket a vehicle's primary colour into a single readable word for the
        /// model context: "red" / "black" / "white" / etc. Falls back to "colored"
        /// when the palette is unusual (chameleon, custom metallic, etc.) — the LLM
        /// just needs an adjective to drop in: "black truck" not "truck".
        /// </summary>
        private static string VehicleColorWord(GTA.Vehicle v)
        {
            try
            {
                GTA.VehicleColor vc = v.Mods.PrimaryColor;
                string name = vc.ToString().ToLowerInvariant();
                // The first substring hit wins, so a colour name holding two words maps to the
                // earlier one in this list. Names with no listed word end up as "colored".
                if (name.Contains("black")) return "black";
                if (name.Contains("white")) return "white";
                if (name.Contains("silver")) return "silver";
                if (name.Contains("grey") || name.Contains("gray")) return "grey";
                if (name.Contains("red")) return "red";
                if (name.Contains("orange")) return "orange";
                if (name.Contains("yellow")) return "yellow";
                if (name.Contains("green")) return "green";
                if (name.Contains("blue")) return "blue";
                if (name.Contains("purple")) return "purple";
                if (name.Contains("pink")) return "pink";
                if (name.Contains("brown")) return "brown";
                if (name.Contains("beige") || name.Contains("cream")) return "beige";
                if (name.Contains("gold")) return "gold";
            }
            catch { }
            return "colored";
        }

        private static string DirectionFromPlayer(Vector3 worldPos)
        {
            try
            {
                Ped player = LSL.player.Character;
                if (player == null || !player.Exists()) return "nearby";
                Vector3 playerPos = player.Position;
                Vector3 dir = worldPos - playerPos;
                // Flattening both vectors makes height differences, such as stairs or a ped on a
                // roof, leave the bearing unchanged.
                dir.Z = 0f;
                // Zero horizontal offset would make both Atan2 inputs zero and give no usable
                // bearing, so anything within 0.1m is reported as adjacent.
                if (dir.LengthSquared() < 0.01f) return "right next to you";

                // Player's facing direction (2D).
                Vector3 fwd = player.ForwardVector;
                fwd.Z = 0f;
                double playerYaw = Math.Atan2(fwd.X, fwd.Y);
                double targetYaw = Math.Atan2(dir.X, dir.Y);
                // Delta is target yaw minus player yaw in degrees. With Atan2(X, Y), a positive
                // delta is clockwise from facing, which the checks below read as the player's
                // right. Example: facing +Y (yaw 0) with the target at +X (yaw 90) gives 90, which
                // is "to your right".
                double deltaDeg = (targetYaw - playerYaw) * (180.0 / Math.PI);
                while (deltaDeg > 180) deltaDeg -= 360;
                while (deltaDeg < -180) deltaDeg += 360;

                // The buckets cover the whole circle. Exactly +-30 and +-75..115 go to the
                // inclusive branches. Anything beyond +-150 falls through to "behind you".
                if (deltaDeg >= -30 && deltaDeg <= 30) return "in front of you";
                if (deltaDeg > 30 && deltaDeg < 75) return "in front of you to your right";
                if (deltaDeg >= 75 && deltaDeg <= 115) return "to your right";
                if (deltaDeg > 115 && deltaDeg < 150) return "behind you to your right";
                if (deltaDeg < -30 && deltaDeg > -75) return "in front of you to your left";
                if (deltaDeg <= -75 && deltaDeg >= -115) return "to your left";
                if (deltaDeg < -115 && deltaDeg > -150) return "behind you to your left";
                return "behind you";
            }
            catch { return "nearby"; }
        }

        /// <summary>
        /// Resolve a Vehicle from a Vn-style vehicle ID hint emitted by the LLM.
        /// Returns null on unknown ids — caller falls back to look-target / nearest.
        /// </summary>
        private static GTA.Vehicle ResolveVehicleById(string vid)
        {
            if (string.IsNullOrEmpty(vid)) return null;
            int handle;
            // The handle comes only from the id map filled by the latest DescribeNearbyVehicles
            // call. A "V3" from an older prompt resolves to whatever was V3 in the most recent
            // description, or to null if that id was not assigned.
            if (!nearbyVehicleIds.TryGetValue(vid.Trim(), out handle)) return null;
            try
            {
                // A stored handle can outlive its entity, so it is matched against live vehicles
                // instead of being trusted directly. If the vehicle no longer exists, the result
                // is null.
                Vehicle[] all = World.GetAllVehicles();
                if (all == null) return null;
                foreach (Vehicle v in all)
                {
                    if (v == null || !v.Exists()) continue;
                    if (v.Handle == handle) return v;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Resolve the vehicle an NPC action should target: the LLM's explicit vehicle ID
        /// first, then the player's look-target, then the nearest living vehicle within
        /// <paramref name="fallbackRadiusM"/> of the player (or of <paramref name="actor"/>
        /// when there is no player ped), never the player's own car.
        /// </summary>
        private static GTA.Vehicle ResolveVehicleTarget(string vid, GTA.Ped actor = null, float fallbackRadiusM = 22f)
        {
            // 1. Explicit vehicle ID from the LLM wins over every fallback.
            GTA.Vehicle byId = null;
            // An id that is unknown, empty or stale yields null here and drops through to the
            // look-target step. It never fails the whole resolution.
            try { byId = ResolveVehicleById(vid); } catch { }
            if (byId != null) return byId;
            // 2. Player-look-target vehicle handle ("talk to black truck").
            try
            {
                // Zero means there is no look-target. The handle is only honored if a live vehicle
                // still carries it.
                if (lookAtHandle != 0)
                {
                    GTA.Vehicle[] all = World.GetAllVehicles();
                    if (all != null)
                    {
                        foreach (GTA.Vehicle v in all)
                        {
                            if (v == null || !v.Exists()) continue;
                            if (v.Handle == lookAtHandle) return v;
                        }
                    }
                }
            }
            catch { }
            // 3. Nearest qualifying vehicle to the player (else the actor), excluding
            //    the player's own car.
            try
            {
                GTA.Ped player = LSL.player?.Character;
                GTA.Math.Vector3 from = GTA.Math.Vector3.Zero;
                bool haveFrom = false;
                if (player != null && player.Exists())
                {
                    from = player.Position;
                    haveFrom = true;
                }
                else if (actor != null && actor.Exists())
                {
                    from = actor.Position;
                    haveFrom = true;
                }
                // With neither the player nor the actor present there is no origin to measure
                // from, so nothing is chosen.
                if (!haveFrom) return null;

                // The player's current vehicle, looked up just once outside the loop. If the
                // lookup throws, no player exclusion is applied.
                GTA.Vehicle playerVehicle = null;
                try { playerVehicle = player?.CurrentVehicle; } catch { }
                int playerVehicleHandle = 0;
                try { if (playerVehicle != null && playerVehicle.Exists()) playerVehicleHandle = playerVehicle.Handle; } catch { }

                GTA.Vehicle[] nearby = World.GetNearbyVehicles(from, fallbackRadiusM);
                GTA.Vehicle best = null;
                float bestD = float.MaxValue;
                if (nearby != null)
                {
                    foreach (GTA.Vehicle v in nearby)
                    {
                        if (v == null) continue;
                        try { if (!v.Exists() || v.IsDead) continue; }
                        catch { continue; }
                        int vHandle = 0;
                        try { vHandle = v.Handle; } catch { }
                        // Never the player's own vehicle.
                        if (vHandle != 0 && vHandle == playerVehicleHandle) continue;
                        // A position read that throws leaves the distance at MaxValue. Because the
                        // comparison is strict, that vehicle can never become best.
                        float d = float.MaxValue;
                        try { d = v.Position.DistanceTo(from); } catch { }
                        if (d < bestD) { bestD = d; best = v; }
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolve a Ped target from the LLM's pedTargetId hint (P1..P6) or from the
        /// player's look-target, with nearest fallback. Used by npc_action.
        /// </summary>
        private static GTA.Ped ResolvePedTargetByIdOrLook(string pedTargetId, GTA.Ped actor = null, float fallbackRadiusM = 18f)
        {
            try
            {
                int actorHandle = 0;
                try { if (actor != null && actor.Exists()) actorHandle = actor.Handle; } catch { }

                // 1. P-id explicit target wins absolutely.
                int byIdHandle = 0;
                if (!string.IsNullOrWhiteSpace(pedTargetId))
                {
                    // TryGetValue sets byIdHandle to 0 when the id is missing, so an unknown id
                    // behaves the same as no id and the look-target step can take over.
                    try { nearbyPedIds.TryGetValue(pedTargetId.Trim(), out byIdHandle); } catch { }
                }

                // 2. Player look-target wins if no explicit id.
                if (byIdHandle == 0 && lookAtHandle != 0) byIdHandle = lookAtHandle;

                // The actor is never returned as its own target, even when the id or look-target
                // points at it.
                if (byIdHandle != 0 && byIdHandle != actorHandle)
                {
                    GTA.Ped[] all = World.GetAllPeds();
                    if (all != null)
                    {
                        foreach (GTA.Ped p in all)
                        {
                            if (p == null || !p.Exists()) continue;
                            int handle = p.Handle;
                            // A handle that now belongs to the player is skipped, so the search
                            // goes on and then drops to the radius fallback.
                            if (handle == byIdHandle && !p.IsPlayer) return p;
                        }
                    }
                }

                // 3. Fall back to nearest non-actor within radius.
                if (actor != null && actor.Exists())
                {
                    GTA.Ped[] candidates = World.GetNearbyPeds(actor, fallbackRadiusM);
                    GTA.Ped best = null; float bestD = float.MaxValue;
                    if (candidates != null)
                    {
                        foreach (GTA.Ped p in candidates)
                        {
                            if (p == null) continue;
                            try { if (!p.Exists() || p.IsDead || p.IsPlayer) continue; }
                            catch { continue; }
                            int handle = 0;
                            try { handle = p.Handle; } catch { }
                            // A handle of 0 or equal to the actor is rejected, so the actor cannot
                            // pick itself when the id path was skipped.
                            if (handle == 0 || handle == actorHandle) continue;
                            float d = float.MaxValue;
                            try { d = p.Position.DistanceTo(actor.Position); } catch { }
                            if (d < bestD) { bestD = d; best = p; }
                        }
                    }
                    // This step only runs with a live actor. Without one, an unresolved id or
                    // look-target ends in null.
                    return best;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Parse an LLM-supplied seat string ("driver" / "passenger" / "back_left" /
        /// "back_right" / "back") into a GTA.VehicleSeat. Defaults to Passenger on
        /// unknown input — most "ask him to ride with you" intents land on shotgun.
        /// </summary>
        private static GTA.VehicleSeat ParseVehicleSeat(string seat)
        {
            // Null, mixed case and surrounding whitespace are normalized before matching.
            string s = (seat ?? "").ToLowerInvariant().Trim();
            switch (s)
            {
                case "driver":
                case "drivers":
                case "drive":
                    return GTA.VehicleSeat.Driver;
                case "passenger":
                case "right":
                case "front_right":
                case "frontright":
                case "shotgun":
                    return GTA.VehicleSeat.Passenger;
                case "back_left":
                case "backleft":
                case "rear_left":
                case "left_back":
                    return GTA.VehicleSeat.LeftRear;
                case "back_right":
                case "backright":
                case "rear_right":
                case "right_back":
                    return GTA.VehicleSeat.RightRear;
                // A plain "back" has no side and is mapped to the left rear seat.
                case "back":
                case "rear":
                case "back_middle":
                    return GTA.VehicleSeat.LeftRear;
                // Any unrecognized string, including an empty one, becomes the front passenger
                // seat.
                default:
                    return GTA.VehicleSeat.Passenger;
            }
        }
    }
}
