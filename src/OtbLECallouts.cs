/*
 * Supplies random flavour text for a police pursuit. There are radio lines keyed by a Scenario
 * value, news-post tuples built around a zone name, and street-reaction posts paired with a random
 * handle. Every picker draws from one shared Random, so calls are independent and two calls can
 * return the same line. PickLine sends each scenario to its fixed pool, except the two air-support
 * scenarios, which first check an optional agency and otherwise use the generic pools. The only
 * state kept between calls is the Random, so the pickers can be called in any order.
 */
using System;

namespace RaldaLia
{
    /// <summary>
    /// Police radio call-outs for the pursuit lifecycle: PIT, roadblock,
    /// spike, air support, NOOSE deployment, foot-pursuit perimeter and K-9
    /// lines, plus news posts and street reactions.
    /// </summary>
    internal static class OtbLECallouts
    {

        /// <summary>
        /// Each value maps to exactly one case in PickLine. A value added here without a matching
        /// case falls to the default branch and yields an empty string.
        /// </summary>
        public enum Scenario
        {
            PitAttempt,
            RoadblockAhead,
            SpikeHit,
            AirOnScene,
            AirTracking,
            AirLost,
            NooseDeployed,
            PerimeterSet,
            K9Tracking,
        }

        /// <summary>
        /// One instance serves every picker. Seeding once avoids the repeated sequences that
        /// separate Random objects, created close together, can produce from the same time-based
        /// seed.
        /// </summary>
        private static readonly Random _rng = new Random();

        /// <summary>
        /// PickFrom indexes these pools uniformly, so every line in a pool has equal odds. With six
        /// lines each has a 1-in-6 chance, and adding a line lowers the odds of the rest.
        /// </summary>
        private static readonly string[] PIT_CRUISER = new[]
        {
            "Dispatch, lining up for a PIT, suspect refusing to stop.",
            "Unit 3-Adam-15, going for the PIT on this guy.",
            "Initiating tactical vehicle intervention.",
            "Right rear quarter, I'm on him, going for PIT.",
            "Lining up on the silver, going for the spin.",
            "PIT incoming, all units stand by.",
        };

        /// <summary>
        /// Used only for RoadblockAhead. Some of these lines already mention a spike strip,
        /// separately from the SpikeHit pool.
        /// </summary>
        private static readonly string[] ROADBLOCK_DISPATCH = new[]
        {
            "All units, blockade going up at the next intersection.",
            "Setting the perimeter ahead, suspect inbound.",
            "Charlie-7, deploy spikes at the intersection.",
            "Roadblock established, spike strip out.",
            "We got the road. Suspect's coming to us.",
            "Blockade up, stinger deployed.",
            "Box him in, units in position.",
            "Road's closed up there. He's running into us.",
        };

        private static readonly string[] SPIKE_HIT = new[]
        {
            "Spike strike confirmed. Suspect's tires are gone.",
            "Stinger hit. He's running on rims now.",
            "Vehicle disabled, all four wheels down.",
            "He hit the strip. Tires shredded.",
            "Suspect's on rims. Slow him down.",
        };

        /// <summary>
        /// Generic air pool. It is used for AirOnScene when the agency is null or is neither LASD
        /// nor CHP.
        /// </summary>
        private static readonly string[] AIR_ON_SCENE = new[]
        {
            "Air-3 on scene, eyes on the suspect vehicle.",
            "Air support overhead, I have visual.",
            "LSPD Air-3, holding pattern over the pursuit.",
            "Air-3 to ground, suspect heading northbound, copy.",
            "Eyes in the sky on the silver sedan, all units acknowledge.",
            "Air-3 has the eye. Ground units maintain pursuit.",
        };

        /// <summary>
        /// Generic tracking pool. CHP has no tracking variant of its own, so CHP callers get these
        /// lines too.
        /// </summary>
        private static readonly string[] AIR_TRACKING = new[]
        {
            "Air-3, suspect still in sight, ground units close in.",
            "Eye in the sky still on him. Don't lose the box.",
            "Air-3 to ground, eastbound, watch the side streets.",
            "I got him in the spotlight, all units close.",
            "Suspect doubled back, ground units adjust.",
            "Still got eyes. He's burning fuel, we'll outlast him.",
            "Suspect entering urban density, watch for foot bail.",
            "Air-3, maintain visual. Ground, tighten the perimeter.",
        };

        /// <summary>
        /// AirLost ignores the agency, so every agency hears these lines.
        /// </summary>
        private static readonly string[] AIR_LOST = new[]
        {
            "Air-3, lost visual. Tunnel/cover broke the eye.",
            "Lost the eye, can't reacquire from this altitude.",
            "Suspect's under cover, ground units, you got him.",
            "Visual broken. Repositioning.",
            "Eye in the sky lost contact, ground works it now.",
        };

        private static readonly string[] NOOSE_ON_SCENE = new[]
        {
            "NOOSE tactical entering the pursuit. All units, give them room.",
            "Tac team rolling. Patrol, fall back to perimeter.",
            "SWAT response active. Suspect is a federal-tier threat.",
            "NOOSE deployed. We're taking this guy alive or otherwise.",
            "Tactical's here. Patrol, secure the cordon.",
            "Federal response, NOOSE on scene, weapons free if engaged.",
        };

        private static readonly string[] PERIMETER_SET = new[]
        {
            "Perimeter going up. Suspect's on foot, last seen here.",
            "Cordon established, K-9 inbound.",
            "Setting the box. Suspect ditched the vehicle.",
            "Foot pursuit, perimeter secured.",
            "Locking down a four-block radius.",
            "Suspect's on foot in the cordon. K-9 unit en route.",
        };

        private static readonly string[] K9_TRACKING = new[]
        {
            "K-9 has the scent. Following the track.",
            "Dog's on the trail, handler advancing.",
            "K-9 unit tracking, all units stay clear of the lane.",
            "Got a hit on the scent, moving northbound.",
            "Dog's on him. Handler, where you at?",
            "K-9 has scent off the vehicle, tracking now.",
        };

        /// <summary>
        /// Handle pools for the two reaction pickers. The handle and the body are drawn separately,
        /// so any handle can pair with any body.
        /// </summary>
        private static readonly string[] HOOD_HANDLES = new[]
        {
            "@onthecorner_jay", "@lilglock_400", "@bumpinaround", "@blockreport_la", "@chopcity_official", "@strawberry_dr", "@DTLA_seen", "@damo_5ive", "@theblockknows",
        };

        private static readonly string[] OPP_HANDLES = new[]
        {
            "@grove_op", "@8tray_real", "@ballazone_", "@oppblock_", "@theyaintit_", "@nobitchin_",
        };

        /// <summary>
        /// Returns an empty string instead of throwing on a null or empty pool. Next(n) yields
        /// 0..n-1, so a non-empty pool always gives a real line.
        /// </summary>
        private static string PickFrom(string[] pool)
        {
            if (pool == null || pool.Length == 0) return "";
            return pool[_rng.Next(pool.Length)];
        }

        /// <summary>
        /// Agency-aware line pick. LASD speaks through Sheriff or Air Support;
        /// CHP uses highway-frequency cadence for air on-scene lines.
        /// </summary>
        public static string PickLine(Scenario s, OtbLEDispatch.LEAgency? agency = null)
        {
            // Only the air on-scene and air tracking cases pass the agency on; every other
            // scenario ignores it.
            switch (s)
            {
                case Scenario.PitAttempt:    return PickFrom(PIT_CRUISER);
                case Scenario.RoadblockAhead: return PickFrom(ROADBLOCK_DISPATCH);
                case Scenario.SpikeHit:      return PickFrom(SPIKE_HIT);
                case Scenario.AirOnScene:    return AgencyAirOnScene(agency);
                case Scenario.AirTracking:   return AgencyAirTracking(agency);
                case Scenario.AirLost:       return PickFrom(AIR_LOST);
                case Scenario.NooseDeployed: return PickFrom(NOOSE_ON_SCENE);
                case Scenario.PerimeterSet:  return PickFrom(PERIMETER_SET);
                case Scenario.K9Tracking:    return PickFrom(K9_TRACKING);
                // Reached only by a Scenario cast from an integer outside the declared values,
                // since each declared value has its own case.
                default: return "";
            }
        }

        private static string AgencyAirOnScene(OtbLEDispatch.LEAgency? agency)
        {
            // A null agency compares unequal to both enum members, so it falls through to the
            // generic pool. The small inline arrays are built fresh on every call.
            if (agency == OtbLEDispatch.LEAgency.LASD) return PickFrom(new[]
            {
                "Air Support on scene, eyes on the suspect.",
                "LASD Air, overhead, visual confirmed.",
                "Sheriff Air, holding pattern. Ground units, your show."
            });
            // CHP gets its own on-scene lines only here; its tracking calls use the generic pool.
            if (agency == OtbLEDispatch.LEAgency.CHP) return PickFrom(new[]
            {
                "CHP Air, eyes on the freeway, suspect inbound.",
                "Highway Air, visual on the pursuit, ground units close."
            });
            return PickFrom(AIR_ON_SCENE);
        }

        private static string AgencyAirTracking(OtbLEDispatch.LEAgency? agency)
        {
            if (agency == OtbLEDispatch.LEAgency.LASD) return PickFrom(new[]
            {
                "Air Support, still on him, ground units close.",
                "Sheriff Air, suspect still in sight, watch the side roads.",
                "Got the eye, ground, work him toward the cordon."
            });
            // CHP and every agency other than LASD share the generic tracking pool.
            return PickFrom(AIR_TRACKING);
        }

        // ---------------- news post pickers ---------------- //

        public static (string Handle, string Display, string Body) NewsRoadblock(string zone)
        {
            // Each news picker substitutes its own default when the zone is null or empty. Here a
            // null zone reads as South LA, while NewsHelicopter and NewsNoose fall back to Los
            // Santos.
            string z = string.IsNullOrEmpty(zone) ? "South LA" : zone;
            // Entries are (Handle, Display, Body) tuples matching the return type. The zone is
            // concatenated into all three bodies before one is chosen, so every string is built
            // even though only one is returned.
            var pool = new[]
            {
                ("@WCTRBreaking", "WCTR Breaking",   "BREAKING: Active police pursuit in " + z + ". Authorities have set up a roadblock. Drivers, avoid the area."),
                ("@LSNewsDesk",   "LS News Desk",    "LSPD reports active high-speed pursuit through " + z + ". Roadblock and spike strips deployed. Suspect at large."),
                ("@WeazelChopper", "Weazel Chopper", "Live from the air over " + z + " — LSPD has the road locked. Looking at a spike strip across both lanes."),
            };
            // Each of the three entries has a 1-in-3 chance.
            return pool[_rng.Next(pool.Length)];
        }

        public static (string Handle, string Display, string Body) NewsHelicopter(string zone)
        {
            string z = string.IsNullOrEmpty(zone) ? "Los Santos" : zone;
            var pool = new[]
            {
                ("@WeazelChopper", "Weazel Chopper", "Weazel-9 is tracking a police pursuit over " + z + " right now. Air-3 in the box."),
                ("@LSNewsDesk",    "LS News Desk",   "LSPD Air-3 deployed over " + z + " in active pursuit. Spotlight tracking suspect vehicle."),
                ("@RadioLosSantos",     "Radio Los Santos",      "Hearing reports of LSPD chopper over " + z + ". Pull over if you in that lane."),
            };
            return pool[_rng.Next(pool.Length)];
        }

        public static (string Handle, string Display, string Body) NewsNoose(string zone, string crimeKind)
        {
            string z = string.IsNullOrEmpty(zone) ? "Los Santos" : zone;
            // The crime kind has its own fallback, so a missing kind still yields a complete
            // sentence. Only the first entry actually uses it.
            string kind = string.IsNullOrEmpty(crimeKind) ? "violent felony" : crimeKind;
            var pool = new[]
            {
                ("@LSNewsDesk",    "LS News Desk",  "NOOSE tactical unit deployed in " + z + " over an active " + kind + " pursuit. SWAT response considered federal-tier threat level."),
                ("@WCTRBreaking",      "WCTR Breaking",     "Tactical response active in " + z + ". NOOSE on scene. Roads closed in a four-block radius."),
                ("@LSPDPressOffice",   "LSPD Press", "LSPD has requested NOOSE tactical assistance in " + z + ". Public urged to avoid the area."),
            };
            return pool[_rng.Next(pool.Length)];
        }

        public static (string Handle, string Display, string Body) NewsPerimeter(string zone)
        {
            // Defaults to a phrase rather than a place name, so the body still reads naturally,
            // e.g. "Active foot pursuit in the area."
            string z = string.IsNullOrEmpty(zone) ? "the area" : zone;
            var pool = new[]
            {
                ("@LSNewsDesk",  "LS News Desk",        "Active foot pursuit in " + z + ". LSPD K-9 deployed. Perimeter set. Residents asked to stay inside."),
                ("@WCTRBreaking",    "WCTR Breaking",       "Suspect on foot in " + z + ". K-9 tracking. Four-block cordon up."),
                ("@LSPDPressOffice", "LSPD Press",    "Foot pursuit, " + z + ". K-9 unit active. Perimeter holding."),
            };
            return pool[_rng.Next(pool.Length)];
        }

        // ---------------- gang-voice post-pursuit reaction ---------------- //

        public static (string Handle, string Body) HoodReactToPursuit(string crimeKind)
        {
            // Indexed directly instead of through PickFrom. The handle arrays are fixed and
            // non-empty, so the index is always in range.
            string handle = HOOD_HANDLES[_rng.Next(HOOD_HANDLES.Length)];
            string[] bodies =
            {
                "lspd really got the whole street locked rn 😭 nigga what u do",
                "police chopper over my crib at 3am 💀 stop the cap",
                "spike strip on the strip 💀 they took his tires off",
                "🚁🚁🚁 they ain't lettin up tonight bruh",
                "noose just rolled past me on the freeway 💀💀 it's federal",
                "they got the dog out 😭 whoever did it pray for em",
                "ain't no way ima drive thru that block tonight, full perimeter",
                "lspd locked down 4 blocks fr fr. somebody really bouta catch a case",
                "they running this nigga down on foot 🤣 bro forgot the dog can smell",
                "homie ditched the whip and they got the chopper + dog on him 💀 take him home",
            };
            // The handle and the body are chosen independently, each with equal odds within its
            // own array.
            return (handle, bodies[_rng.Next(bodies.Length)]);
        }

        public static (string Handle, string Body) OppReactToPursuit()
        {
            // Same pattern as the other reaction picker, drawing on the other handle pool and a
            // shorter list of bodies.
            string handle = OPP_HANDLES[_rng.Next(OPP_HANDLES.Length)];
            string[] bodies =
            {
                "lspd doing what we shoulda did 🤷‍♂️",
                "watch him cry on the dog cam 😭",
                "spike strip got that nigga 💀 free real estate",
                "told y'all that fool was sloppy",
                "they finna book him with all that paper on him 🤣",
                "good shit lspd that's our headache off the table",
                "wasn't even gon' catch him without the chopper, soft",
            };
            return (handle, bodies[_rng.Next(bodies.Length)]);
        }
    }
}
