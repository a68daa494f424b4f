/*
 * Registers a large fixed table of game animations, each an intent key mapped to a dictionary and
 * clip with a duration and playback flags, and then adds rows read from user catalog files and
 * from an external animation list. Every entry, built-in or loaded, takes one path: an
 * OtbAnimDispatcher.AnimEntry is constructed and handed to OtbAnimDispatcher.RegisterEntry.
 * RegisterAll runs the built-in tables in a fixed sequence: its own block, then
 * RegisterMegaExpansion (which ends by calling RegisterRound2), then
 * RegisterRampageFriendlyAliases. LoadUserJson separately reads catalog.tsv or catalog.json from a
 * folder beside the ini file, then bridges PedAnimList.txt through a cached TSV. Failures are
 * swallowed almost everywhere, so a bad row or file skips work instead of stopping it.
 */
namespace RaldaLia
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Speech.Synthesis;




    /// <summary>
    /// The class has no fields, and every method is static. The only state its calls build up is
    /// whatever OtbAnimDispatcher keeps from RegisterEntry, so calling RegisterAll a second time
    /// sends each built-in entry again.
    /// </summary>
    internal static class OtbAnimLibrary
    {
        /// <summary>
        /// Entry point for the built-in catalogue. Rows are sent in source order, and the two calls
        /// at the end run RegisterMegaExpansion (which itself calls RegisterRound2) and then
        /// RegisterRampageFriendlyAliases. The alias rows are therefore the last built-in entries
        /// passed to RegisterEntry. Nothing in this method touches files; user catalogs come only
        /// from LoadUserJson.
        /// </summary>
        public static void RegisterAll()
        {
            // ---- Smoking / cigarette (AA-style idles) ----
            R("smoke_cig_b",         "amb@world_human_smoking@male@male_b@base",          "base", "smoke variant b — leaning style", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // Loop rows pair a -1 duration with AnimFlag.Loop. The guide text written by
            // WriteUserCatalogGuide describes -1 the same way, as the loop duration. Timed rows
            // further down pass milliseconds instead.
            R("smoke_cig_c",         "amb@world_human_smoking@male@male_c@base",          "base", "smoke variant c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_female",        "amb@world_human_smoking@female@base_a@base",         "base", "smoke (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Coffee / drinks ----
            R("coffee",              "amb@world_human_aa_coffee@male@idle_a",              "idle_a", "sip coffee idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("coffee_female",       "amb@world_human_drinking@coffee@female@base",        "base",   "drink coffee (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- BBQ / binoculars ----
            R("bbq",                 "amb@world_human_bbq@male@base",                      "base", "grilling at a BBQ", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("binoculars",          "amb@world_human_binoculars@male@base",                "base", "looking through binoculars", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Bum (various poses) ----
            R("bum_sit",             "amb@world_human_bum_freeway@male@base",              "base", "bum sitting on the ground holding sign");
            R("bum_drink",           "amb@world_human_bum_standing@drink@male@base",       "base", "bum standing with bottle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bum_slumped_left",    "amb@world_human_bum_slumped@male@laying_on_left_side@base",  "base", "bum passed out on left side", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bum_slumped_right",   "amb@world_human_bum_slumped@male@laying_on_right_side@base", "base", "bum passed out on right side", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Celebrating ----
            R("cheering",            "amb@world_human_cheering@male_a",                    "base", "fist pump cheering");
            // Like cheering just above, this row gives only a clip and a description. The defaults
            // make it -1, AnimFlag.Default and not upper-body.
            R("cheering_female",     "amb@world_human_cheering@female_a",                  "base", "cheering (female)");

            // ---- Clipboard / work ----
            R("clipboard",           "amb@world_human_clipboard@male@base",                "base", "write on clipboard", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Drug dealer idles ----
            R("drug_dealer",         "amb@world_human_drug_dealer",                        "base", "dealing pose", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("drug_dealer_hard",    "amb@world_human_drug_dealer_hard",                   "base", "hardened dealer pose", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Gardener ----
            R("garden_leaf_blower",  "amb@world_human_gardener_leaf_blower@male@base",     "base", "leaf blower work", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("garden_plant",        "amb@world_human_gardener_plant@male@base",           "base", "kneel down + plant", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Guard ----
            R("guard_patrol",        "amb@world_human_guard_patrol@male@base",             "base", "guard pacing", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("guard_stand",         "amb@world_human_guard_stand@male@base",              "base", "guard standing watch", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Hammering ----
            R("hammer_b",            "amb@world_human_hammering@male@base",                "base", "hammer at work bench", 4000);

            // ---- Hang out / leaning ----
            R("hang_out_arms_x",     "amb@world_human_hang_out_street@female_arms_crossed@base", "base", "arms crossed standing (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hang_out_purse",      "amb@world_human_hang_out_street@female_hold_purse@base",   "base", "standing holding purse", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hang_out_b",          "amb@world_human_hang_out_street@male_b@base",              "base", "hang out posed variant b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hang_out_c",          "amb@world_human_hang_out_street@male_c@base",              "base", "hang out posed variant c", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Hiker ----
            R("hiker_stand",         "amb@world_human_hiker_standing@male@base",           "base", "hiker pose with pack", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Jogging ----
            R("jog_stand",           "amb@world_human_jog_standing@male@base",             "base", "jogger catching breath", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("jog_stand_female",    "amb@world_human_jog_standing@female@base",           "base", "jogger catching breath (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Leaning against wall ----
            R("lean_back",           "amb@world_human_leaning@male@wall@back@base",        "base", "lean back against wall", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_arms_crossed",   "amb@world_human_leaning@male@wall@back@arms_crossed@base", "base", "lean wall arms crossed", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_hands_together", "amb@world_human_leaning@male@wall@back@hands_together@base", "base", "lean wall hands clasped", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_female",         "amb@world_human_leaning@female@wall@back@base",      "base", "lean back (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Muscle flex (bodybuilder) ----
            R("muscle_flex_front",   "amb@world_human_muscle_flex@arms_in_front@base",     "base", "double biceps front pose", 4000);
            // Both flex rows use a fixed 4000 ms and no flags argument, so they get
            // AnimFlag.Default. The flex idles in RegisterMegaExpansion instead pass Default
            // explicitly with 3000 ms.
            R("muscle_flex_side",    "amb@world_human_muscle_flex@arms_at_side@base",      "base", "lat spread / side flex", 4000);

            // ---- Muscle free weights (bench press) ----
            R("bench_press",         "amb@world_human_muscle_free_weights@male@base",      "base", "lift free weights", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Musician ----
            R("guitar_play",         "amb@world_human_musician@guitar@male@base",          "base", "play guitar standing", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Paparazzi ----
            R("paparazzi",           "amb@world_human_paparazzi@male@base",                "base", "snap photographs", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Partying / party-line ----
            R("party",               "amb@world_human_partying@male@base",                 "base", "raise drink, party", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("party_female",        "amb@world_human_partying@female@base",               "base", "raise drink, party (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Picnic ----
            R("picnic_male",         "amb@world_human_picnic@male@base",                   "base", "sit picnic-style", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("picnic_female",       "amb@world_human_picnic@female@base",                 "base", "sit picnic-style (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Pose for camera ----
            R("pose_camera",         "amb@world_human_pose_camera@female@base",            "base", "pose for camera (female)", 5000);
            // The camera poses here run 5000 ms with default flags. pose_mirror_male and
            // pose_mirror_female in RegisterRound2 reuse the male and female base pairs as -1 Loop
            // entries under other keys.
            R("pose_camera_male",    "amb@world_human_pose_camera@male@base",              "base", "pose for camera (male)", 5000);
            R("pose_photo",          "amb@world_human_pose_photo@female@base",             "base", "pose for selfie (female)", 5000);

            // ---- Prostitute / hooker street ----
            R("prostitute_idle",     "amb@world_human_prostitute@idle_a@idle_a",           "idle_a", "stroll-the-block pose", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Push-ups ----
            R("pushup_loop",         "amb@world_human_push_ups@male@base",                 "base", "pushup loop", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Sit-ups ----
            R("situp_loop",          "amb@world_human_sit_ups@male@base",                  "base", "situp loop", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Sitting (steps / wall) ----
            R("sit_steps_female",    "amb@world_human_seat_steps@female@base",             "base", "sit on steps (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("sit_wall_female",     "amb@world_human_seat_wall@female@base",              "base", "sit on wall (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("sit_wall_eat",        "amb@world_human_seat_wall_eating@female@base",       "base", "sit on wall, eating", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Fishing ----
            R("fishing",             "amb@world_human_stand_fishing@idle_a",               "idle_a", "stand fishing", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Standing impatient ----
            R("stand_impatient",     "amb@world_human_stand_impatient@male@no_sign@base",  "base", "tap foot impatiently", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Standing mobile ----
            R("phone_text",          "amb@world_human_stand_mobile@male@text@base",         "base", "text on phone", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("phone_call",          "amb@world_human_stand_mobile@male@call@base",         "base", "talk on phone", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("phone_text_female",   "amb@world_human_stand_mobile@female@text@base",       "base", "text on phone (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Stripper watching ----
            R("strip_watch",         "amb@world_human_strip_watch_stand@female_b@base",     "base", "stripper-watching stand", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Stupor ----
            R("stupor",              "amb@world_human_stupor@male@base",                    "base", "drunk stupor sway", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Sunbath ----
            R("sunbathe_back",       "amb@world_human_sunbathe@male@back@base",              "base", "sunbathe on back", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("sunbathe_front",      "amb@world_human_sunbathe@female@front@base",           "base", "sunbathe face down (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Swimming ----
            R("swim_idle",           "amb@world_human_swimming@idle_a",                    "idle_a",  "tread water", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Tourist ----
            R("tourist_map",         "amb@world_human_tourist_map@male@base",               "base", "read map", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("tourist_mobile",      "amb@world_human_tourist_mobile@female@base",          "base", "tourist with phone (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Valet ----
            R("valet",               "amb@world_human_valet@male@base_back@base",           "base", "stand at valet station", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Window shopping ----
            R("window_shop",         "amb@world_human_window_shop_browse@female@idle_a",    "idle_a",  "window shopping (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Yoga ----
            R("yoga_b",              "amb@world_human_yoga@male@base",                      "base_b",  "yoga warrior pose", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // yoga_b and this row share one dictionary and pick different clips, base_b and
            // base_c. meditation in RegisterRampageFriendlyAliases reuses the base_b pair as a
            // loop. stretch_side in RegisterRound2 reuses base_c with 4000 ms and no Loop flag.
            R("yoga_c",              "amb@world_human_yoga@male@base",                      "base_c",  "yoga balance pose", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // The female row selects clip base_a from its own dictionary. The male dictionary's
            // base_a clip is used by stretch_arms_up in RegisterRound2.
            R("yoga_female",         "amb@world_human_yoga@female@base",                    "base_a",  "yoga pose (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- GESTURES — standing casual battery, male (gestures@m@)
            //   and female (gestures@f@) variants. ----
            R("gesture_yes",                "gestures@m@standing@casual",  "gesture_yes",                "nod yes", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // Gesture rows pass both AnimFlag.UpperBody and upperBodyOnly true, with short fixed
            // durations of 1500 to 2000 ms in this male block. Both values travel separately in
            // AnimEntry, so changing one does not change the other.
            R("gesture_yes_hard",           "gestures@m@standing@casual",  "gesture_yes_hard",           "emphatic nod yes", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_no",                 "gestures@m@standing@casual",  "gesture_no",                 "shake head no", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_no_hard",            "gestures@m@standing@casual",  "gesture_no_hard",            "emphatic shake head", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_maybe",              "gestures@m@standing@casual",  "gesture_maybe",              "head tilt maybe", 1500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // The intent key is shorter than the clip name gesture_easy_now_hard. gesture_easy_h
            // in RegisterMegaExpansion registers this same dictionary and clip under another key.
            R("gesture_easy_hard",          "gestures@m@standing@casual",  "gesture_easy_now_hard",      "harder calm-down gesture", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_bring_it_on",        "gestures@m@standing@casual",  "gesture_bring_it_on",        "come at me bro", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_come_here_hard",     "gestures@m@standing@casual",  "gesture_come_here_hard",     "harder beckon", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_hand_down",          "gestures@m@standing@casual",  "gesture_hand_down",          "talk-down gesture", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_hello",              "gestures@m@standing@casual",  "gesture_hello",              "hello hand wave", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_bye_soft",           "gestures@m@standing@casual",  "gesture_bye_soft",           "soft goodbye wave", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_me_hard",            "gestures@m@standing@casual",  "gesture_me_hard",            "point to self", 1500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_you_hard",           "gestures@m@standing@casual",  "gesture_you_hard",           "point at you", 1500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_them_hard",          "gestures@m@standing@casual",  "gesture_them_hard",          "point at them", 1500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_what_soft",          "gestures@m@standing@casual",  "gesture_what_soft",          "soft the-what", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_why",                "gestures@m@standing@casual",  "gesture_why",                "open-palmed why", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_when",               "gestures@m@standing@casual",  "gesture_when",               "when gesture", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_where",              "gestures@m@standing@casual",  "gesture_where",              "where gesture", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_how",                "gestures@m@standing@casual",  "gesture_how",                "how gesture", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_shit",               "gestures@m@standing@casual",  "gesture_shit",               "the-shit gesture", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_pause",              "gestures@m@standing@casual",  "gesture_pause",              "pause/hold-on gesture", 1500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_point_soft",         "gestures@m@standing@casual",  "gesture_point_soft",         "soft point off", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // Female variants
            R("gesture_yes_f",              "gestures@f@standing@casual",  "gesture_yes",                "nod yes (female)", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // Female rows reuse clip names from the male block but read them from the gestures@f@
            // dictionary. Their intent keys carry an _f suffix so they do not repeat the male
            // keys.
            R("gesture_no_f",               "gestures@f@standing@casual",  "gesture_no",                 "shake head no (female)", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_shrug_f",            "gestures@f@standing@casual",  "gesture_shrug_hard",         "shrug (female)", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_what_f",             "gestures@f@standing@casual",  "gesture_what_hard",          "what (female)", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_easy_f",             "gestures@f@standing@casual",  "gesture_easy_now_soft",      "calm down (female)", 2500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_come_here_f",        "gestures@f@standing@casual",  "gesture_come_here_soft",     "beckon (female)", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_hello_f",            "gestures@f@standing@casual",  "gesture_hello",              "hello wave (female)", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);

            // ---- Upper-body presentation gestures (anim@mp_player_intupper*):
            //      nose pick, face palm, the bird, jazz hands, etc. ----
            R("nose_pick",                  "anim@mp_player_intuppernose_pick", "idle_a",  "pick nose disgust", 3500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // Presentation gestures take clip idle_a from a per-gesture dictionary. They are
            // marked upper-body like the gestures above, with longer durations of 3000 to 3500 ms
            // in this group.
            R("face_palm",                  "anim@mp_player_intupperface_palm", "idle_a",  "facepalm disappointed", 3000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("the_bird",                   "anim@mp_player_intupperbird",      "idle_a",  "flipping the bird", 3500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("jazz_hands",                 "anim@mp_player_intupperjazz_hands","idle_a",  "jazz hands", 3000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("knuckle_crunch",             "anim@mp_player_intupperknuckle_crunch", "idle_a", "crack knuckles intimidate", 3000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // Unlike its neighbours, this row and smoking_weed below are -1 Loop rows with
            // upperBodyOnly left false, even though their dictionaries belong to the same family
            // as the upper-body rows.
            R("smoking_intupper",           "anim@mp_player_intuppersmoking",   "idle_a",  "smoke gesture upper-body", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoking_weed",               "anim@mp_player_intuppersmokingweed","idle_a", "smoke weed gesture", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("slow_clap",                  "anim@mp_player_intupperslow_clap",  "idle_a", "slow sarcastic clap", 4000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("intupper_chicken",           "anim@mp_player_intupper_chicken",   "idle_a", "chicken dance arms", 4000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("guitar_solo_air",            "anim@mp_player_intupperair_guitar", "idle_a", "play air guitar", 4500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("air_shag",                   "anim@mp_player_intupperair_shagging","idle_a","thrust gesture", 3500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("wank_gesture",               "anim@mp_player_intupperwank",       "idle_a", "wank-hand insult gesture", 3000, OtbAnimDispatcher.AnimFlag.UpperBody, true);

            // ---- Celebratory / emote gestures (full body) ----
            R("arms_in_air",                "anim@mp_player_intcelebrationmale@arms_in_the_air", "arms_in_the_air", "arms up in victory", 4000);
            // Full-body celebration emotes pass only a duration, so R gives them AnimFlag.Default
            // and upperBodyOnly false. In each row the clip name repeats the last segment of the
            // dictionary name.
            R("blow_kiss",                  "anim@mp_player_intcelebrationmale@blow_kiss",       "blow_kiss",        "blow kiss flirty", 3000);
            R("bro_love",                   "anim@mp_player_intcelebrationmale@bro_love",        "bro_love",         "bro fist + hug gesture", 3500);
            R("cocky",                      "anim@mp_player_intcelebrationmale@cocky",           "cocky",            "cocky stance and gesture", 4500);
            R("day_dream",                  "anim@mp_player_intcelebrationmale@day_dream",       "day_dream",        "stare off daydreaming", 4500);
            R("destroy_em",                 "anim@mp_player_intcelebrationmale@destroy_em",      "destroy_em",       "destroy 'em taunt", 3500);
            R("drunk_donut",                "anim@mp_player_intcelebrationmale@drunk_donut",     "drunk_donut",      "drunken donut dance", 5000);
            R("celeb_face_palm",            "anim@mp_player_intcelebrationmale@face_palm",       "face_palm",        "facepalm celebration", 3500);
            R("finger_kiss",                "anim@mp_player_intcelebrationmale@finger_kiss",     "finger_kiss",      "chef-kiss gesture", 3000);
            R("flirt_pose",                 "anim@mp_player_intcelebrationmale@flirt",           "flirt",            "flirty stance", 3500);
            R("freakout",                   "anim@mp_player_intcelebrationmale@freakout",        "freakout",         "freakout dance", 5000);
            R("get_pumped",                 "anim@mp_player_intcelebrationmale@get_pumped",      "get_pumped",       "get-pumped pep up", 4000);
            R("hands_in_air",               "anim@mp_player_intcelebrationmale@hands_in_the_air","hands_in_the_air", "hands up celebration", 4000);
            R("karate_chops",               "anim@mp_player_intcelebrationmale@karate_chops",    "karate_chops",     "karate chops jokingly", 4000);
            R("mind_blown",                 "anim@mp_player_intcelebrationmale@mind_blown",      "mind_blown",       "mind blown reaction", 3500);
            R("no_way",                     "anim@mp_player_intcelebrationmale@no_way",          "no_way",           "no way disbelief", 3500);
            R("petting_gesture",            "anim@mp_player_intcelebrationmale@petting",         "petting",          "petting gesture", 3000);
            R("photography",                "anim@mp_player_intcelebrationmale@photography",     "photography",      "snap a photo gesture", 4000);
            R("pump_dance",                 "anim@mp_player_intcelebrationmale@pump_dance",      "pump_dance",       "pump dance", 5000);
            R("raise_the_roof",             "anim@mp_player_intcelebrationmale@raise_the_roof",  "raise_the_roof",   "raise the roof", 4000);
            R("rock_out",                   "anim@mp_player_intcelebrationmale@rock_out",        "rock_out",         "rock out devil horns", 4500);
            R("shadow_box",                 "anim@mp_player_intcelebrationmale@shadow_box",      "shadow_box",       "shadow boxing", 5000);
            R("shush",                      "anim@mp_player_intcelebrationmale@shush",           "shush",            "finger to lips shush", 2500);
            R("taunt_male",                 "anim@mp_player_intcelebrationmale@taunt",           "taunt",            "taunt opponent", 3500);
            R("u_mad_bro",                  "anim@mp_player_intcelebrationmale@u_mad_bro",       "u_mad_bro",        "u mad bro taunt", 3500);

            // ---- Combat / melee animations ----
            R("punch_combo_a",              "melee@unarmed@streamed_core", "short_0_combo", "punch combo", -1, OtbAnimDispatcher.AnimFlag.Default);
            // Melee rows write -1 and AnimFlag.Default explicitly, which is the same as omitting
            // both. Several weapon dictionaries share clip names such as short_0_attack and
            // heavy_finishing_attack, so the dictionary alone decides which weapon's move is used.
            R("punch_combo_b",              "melee@unarmed@streamed_core", "short_2_combo", "another punch combo", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("haymaker",                   "melee@unarmed@streamed_core", "heavy_punch_a", "heavy haymaker", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("knee",                       "melee@unarmed@streamed_core", "kick_close_d",  "knee strike", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("ground_pound",               "melee@unarmed@streamed_core", "ground_attack_on_spot", "ground pound stomp", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("dodge_back",                 "melee@unarmed@streamed_core", "dodge_back",    "dodge backward", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("pistol_butt",                "melee@pistol@streamed_core",  "short_0_attack","pistol butt strike", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("pistol_kill",                "melee@pistol@streamed_core",  "heavy_finishing_attack", "pistol finishing", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("knife_stab",                 "melee@knife@streamed_core",   "short_0_attack","knife stab", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("knife_slash",                "melee@knife@streamed_core",   "short_1_attack","knife slash", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("bat_swing",                  "melee@bat@streamed_core",     "short_0_attack","bat swing", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("bat_heavy",                  "melee@bat@streamed_core",     "heavy_finishing_attack", "heavy bat swing", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("golfclub_swing",             "melee@golfclub@streamed_core","short_0_attack","golf club swing", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("bottle_smash",               "melee@bottle@streamed_core",  "short_0_attack","bottle smash", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ---- Strip club poles ----
            R("stripper_idle_01",           "mini@strip_club@idles@stripper@base", "stripper_idle_01", "stripper pose 1", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stripper_idle_02",           "mini@strip_club@idles@stripper@base", "stripper_idle_02", "stripper pose 2", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stripper_idle_03",           "mini@strip_club@idles@stripper@base", "stripper_idle_03", "stripper pose 3", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stripper_idle_04",           "mini@strip_club@idles@stripper@base", "stripper_idle_04", "stripper pose 4", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stripper_idle_05",           "mini@strip_club@idles@stripper@base", "stripper_idle_05", "stripper pose 5", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // Stripper idles 06, 08 and 09 are not in this block. They are registered in
            // RegisterMegaExpansion as stripper_06, stripper_08 and stripper_09.
            R("stripper_idle_07",           "mini@strip_club@idles@stripper@base", "stripper_idle_07", "stripper pose 7", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bouncer_idle",               "mini@strip_club@idles@bouncer@base", "base", "bouncer arms crossed", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // The two private-dance parts run a fixed 8000 ms with default flags. Each uses a
            // separate part dictionary whose clip name echoes the part number.
            R("private_dance_p2",           "mini@strip_club@private_dance@part2", "priv_dance_p2", "private dance part 2", 8000);
            R("private_dance_p3",           "mini@strip_club@private_dance@part3", "priv_dance_p3", "private dance part 3", 8000);

            // ---- Player kneeling / arrested poses ----
            R("arrest_kneel",               "random@arrests", "kneeling_arrest_idle", "kneeling arrest pose", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // The get-up clip from the same dictionary is a -1 Default one-shot, while the
            // kneeling idle just above loops. arrest in RegisterRampageFriendlyAliases repeats the
            // kneeling pair under a shorter key.
            R("arrest_getup",               "random@arrests", "kneeling_arrest_get_up", "kneeling arrest stand-up", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("hands_up_busted",            "random@arrests@busted", "idle_b", "hands up busted pose", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Drunk / weaving ----
            R("drunk_stagger",              "missarmenian2", "drunk_loop", "drunk stagger loop", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Robbery / heists ----
            R("shop_rob_clerk",             "random@shop_robbery", "rob_loop_servererup", "robbing the clerk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("mugger_threat",              "random@mugging1", "poker_idle_a", "mugger pose threatening", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("mugger_knife",               "random@mugging3", "handsup_base", "victim hands up at knife", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Hitchhike / random event intro ----
            R("hitch_thumb",                "random@hitch_lift", "idle_a", "thumb-out hitchhike", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("dealgone_wrong",             "random@dealgonewrong", "idle_a", "dealgone-wrong tense pose", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("street_race_lean",           "random@street_race@grid_1", "idle_a", "lean on car at race start", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("paparazzi_run",              "random@paparazzi", "snap_pic", "snap paparazzi pic", 3000);

            // ---- Cell phone ambient ----
            R("cell_text_in",               "cellphone@", "cellphone_text_in", "pull phone out and start typing", 3500);
            // The cellphone@ rows mix timed transitions (text in, text out, call-to-text, hang-up,
            // landscape) with -1 Loop rows for the read and listen bases. This file only registers
            // the pieces; nothing here plays them in sequence.
            R("cell_text_out",              "cellphone@", "cellphone_text_out", "put phone away after texting", 3000);
            R("cell_text_read",             "cellphone@", "cellphone_text_read_base", "read on phone", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("cell_call_to_text",          "cellphone@", "cellphone_call_to_text", "switch from call to text", 2500);
            R("cell_call_listen",           "cellphone@", "cellphone_call_listen_base", "listen on phone", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("cell_call_out",              "cellphone@", "cellphone_call_out", "hang up phone", 2500);
            R("cell_horizontal",            "cellphone@", "cellphone_horizontal_in", "phone landscape", 2500);

            // ---- Drug / dealer scenarios ----
            R("dealer_hard_a",              "anim@amb@drugs_humans@world_human_drug_dealer_hard@male_a@base", "base", "hard dealer pose (alt)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("junkie_a",                   "anim@amb@drugs_humans@world_human_junkie@male_a@base", "base", "junkie idle (alt)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("junkie_female",              "anim@amb@drugs_humans@world_human_junkie@female_a@base", "base", "junkie idle (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Passenger ambient ----
            R("car_scared",                 "amb@code_human_in_car_passenger_idles@male@scared@base", "base", "passenger scared", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---- Misc jobs ----
            R("biz_no_work",                "anim@amb@business@bgen@bgen_no_work@", "leaning_phone_both_hands_idle_a_inspector", "office no-work idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // === MEGA EXPANSION (BATCH) ===
            RegisterMegaExpansion();
            // Runs after RegisterMegaExpansion, and through it after RegisterRound2. Alias rows
            // that reuse an intent key from those methods, such as suicide_pistol and
            // suicide_pill, therefore reach RegisterEntry last.
            RegisterRampageFriendlyAliases();
        }

        /// <summary>
        /// Second batch of built-in rows, mostly the idle_a, idle_b and idle_c clips of
        /// dictionaries whose base clip was registered in RegisterAll. The method has no branches.
        /// Its last statement hands off to RegisterRound2, so that batch runs only through here.
        /// </summary>
        private static void RegisterMegaExpansion()
        {
            // ============== AA-GROUP IDLE BATTERIES ==============
            R("aa_smoke_a",            "amb@world_human_aa_smoke@male@idle_a",        "idle_a", "AA-group smoke idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // AA-group rows take the clip name from the last segment of the dictionary name, for
            // example an idle_b dictionary with clip idle_b. Most idle rows in this method follow
            // that pattern.
            R("aa_smoke_b",            "amb@world_human_aa_smoke@male@idle_b",        "idle_b", "AA-group smoke idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("aa_smoke_c",            "amb@world_human_aa_smoke@male@idle_c",        "idle_c", "AA-group smoke idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // coffee in RegisterAll passes this same dictionary and clip, so both intent keys name
            // the same animation with the same Loop setting.
            R("aa_coffee_a",           "amb@world_human_aa_coffee@male@idle_a",       "idle_a", "AA-group coffee idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("aa_coffee_b",           "amb@world_human_aa_coffee@male@idle_b",       "idle_b", "AA-group coffee idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("aa_coffee_c",           "amb@world_human_aa_coffee@male@idle_c",       "idle_c", "AA-group coffee idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== SMOKING ==============
            R("smoke_a_idle",          "amb@world_human_smoking@male@male_a@idle_a",  "idle_a", "smoke idle variant a-a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_a_idle_b",        "amb@world_human_smoking@male@male_a@idle_b",  "idle_b", "smoke idle variant a-b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_a_idle_c",        "amb@world_human_smoking@male@male_a@idle_c",  "idle_c", "smoke idle variant a-c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_b_idle_a",        "amb@world_human_smoking@male@male_b@idle_a",  "idle_a", "smoke idle variant b-a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_b_idle_b",        "amb@world_human_smoking@male@male_b@idle_b",  "idle_b", "smoke idle variant b-b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_c_idle_a",        "amb@world_human_smoking@male@male_c@idle_a",  "idle_a", "smoke idle variant c-a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_f_idle_a",        "amb@world_human_smoking@female@base_a@idle_a", "idle_a", "smoke female idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_f_idle_b",        "amb@world_human_smoking@female@base_a@idle_b", "idle_b", "smoke female idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_pot_idle_a",      "amb@world_human_smoking_pot@male@idle_a",     "idle_a", "smoke blunt idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_pot_idle_b",      "amb@world_human_smoking_pot@male@idle_b",     "idle_b", "smoke blunt idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("smoke_pot_idle_c",      "amb@world_human_smoking_pot@male@idle_c",     "idle_c", "smoke blunt idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== DRINKING ==============
            R("drink_beer_idle_a",     "amb@world_human_drinking@beer@male@idle_a",   "idle_a", "drink beer idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("drink_beer_idle_b",     "amb@world_human_drinking@beer@male@idle_b",   "idle_b", "drink beer idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("drink_coffee_idle_a",   "amb@world_human_drinking@coffee@male@idle_a", "idle_a", "drink coffee idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("drink_coffee_idle_b",   "amb@world_human_drinking@coffee@male@idle_b", "idle_b", "drink coffee idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== ATM / vending ==============
            R("atm_use",               "amb@prop_human_atm@male@enter",               "enter", "use ATM", -1, OtbAnimDispatcher.AnimFlag.Default);
            // ATM rows form an enter, idle and exit set. Enter and exit are -1 Default one-shots,
            // and the idles loop. atm_idle_c and atm_f_idle in RegisterRound2 extend the same set.
            R("atm_idle_a",            "amb@prop_human_atm@male@idle_a",              "idle_a", "ATM idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("atm_idle_b",            "amb@prop_human_atm@male@idle_b",              "idle_b", "ATM idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("atm_exit",              "amb@prop_human_atm@male@exit",                "exit", "finish at ATM", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("vend_use",              "amb@prop_human_movie_bulb@male@idle_a",       "idle_a", "vending machine idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== SITTING ==============
            R("bench_drink",           "amb@world_human_bench_drink@male@base",      "base", "sit on bench drinking", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bench_drink_idle_a",    "amb@world_human_bench_drink@male@idle_a",    "idle_a", "bench drink idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bench_drink_f",         "amb@world_human_bench_drink@female@base",    "base", "sit bench drink (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("seat_steps_idle",       "amb@world_human_seat_steps@female@idle_a",   "idle_a", "sit steps idle (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("seat_wall_male",        "amb@world_human_seat_wall@male@base",       "base", "sit wall (male)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("seat_wall_idle_a",      "amb@world_human_seat_wall@male@idle_a",     "idle_a", "sit wall idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("card_game_idle",        "amb@world_human_card_game@male@base",      "base", "card game seated idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== CELEBRATION ==============
            R("cheer_a",               "amb@world_human_cheering@male_a",           "base_a", "cheering base a", -1, OtbAnimDispatcher.AnimFlag.Default);
            // The cheer rows use clips base_a to base_c from the cheering dictionaries. By
            // contrast, cheering in RegisterAll asks for clip base in the male_a dictionary. These
            // rows are -1 with AnimFlag.Default, not Loop.
            R("cheer_b",               "amb@world_human_cheering@male_b",           "base_b", "cheering base b", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("cheer_c",               "amb@world_human_cheering@male_c",           "base_c", "cheering base c", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("cheer_f_a",             "amb@world_human_cheering@female_a",         "base_a", "cheering female a", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("cheer_f_b",             "amb@world_human_cheering@female_b",         "base_b", "cheering female b", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("cheer_f_c",             "amb@world_human_cheering@female_c",         "base_c", "cheering female c", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ============== CLIPBOARD ==============
            R("clipboard_idle_a",      "amb@world_human_clipboard@male@idle_a",     "idle_a", "clipboard idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("clipboard_idle_b",      "amb@world_human_clipboard@male@idle_b",     "idle_b", "clipboard idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== COP / POLICE ==============
            R("cop_idle",              "amb@world_human_cop_idles@male@base",       "base", "cop idle stance", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("cop_idle_a",            "amb@world_human_cop_idles@male@idle_a",     "idle_a", "cop idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("cop_idle_b",            "amb@world_human_cop_idles@male@idle_b",     "idle_b", "cop idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("cop_idle_f",            "amb@world_human_cop_idles@female@base",     "base", "cop idle (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // bus_pass_tablet_a in RegisterRound2 registers this same dictionary and clip with the
            // same Loop flag under a different intent key.
            R("security_coordinator",  "amb@code_human_in_bus_passenger_idles@male@tablet@idle_a", "idle_a", "tablet idle on bus", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== MUSICIAN ==============
            R("guitar_idle_a",         "amb@world_human_musician@guitar@male@idle_a", "idle_a", "guitar idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("guitar_idle_b",         "amb@world_human_musician@guitar@male@idle_b", "idle_b", "guitar idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== DEALER ==============
            R("dealer_idle_a",         "amb@world_human_drug_dealer@idle_a",          "idle_a", "dealer idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("dealer_idle_b",         "amb@world_human_drug_dealer@idle_b",          "idle_b", "dealer idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("dealer_hard_idle_a",    "amb@world_human_drug_dealer_hard@idle_a",     "idle_a", "hard dealer idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("dealer_hard_idle_b",    "amb@world_human_drug_dealer_hard@idle_b",     "idle_b", "hard dealer idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== GARDENER ==============
            R("garden_blow_idle",      "amb@world_human_gardener_leaf_blower@male@idle_a", "idle_a", "leaf blower idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("garden_plant_idle_a",   "amb@world_human_gardener_plant@male@idle_a",  "idle_a", "kneeling plant idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("garden_plant_idle_b",   "amb@world_human_gardener_plant@male@idle_b",  "idle_b", "kneeling plant idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("garden_plant_idle_c",   "amb@world_human_gardener_plant@male@idle_c",  "idle_c", "kneeling plant idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== GUARD ==============
            R("guard_stand_idle_a",    "amb@world_human_guard_stand@male@idle_a",     "idle_a", "guard idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("guard_stand_idle_b",    "amb@world_human_guard_stand@male@idle_b",     "idle_b", "guard idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("guard_stand_idle_c",    "amb@world_human_guard_stand@male@idle_c",     "idle_c", "guard idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("guard_patrol_idle_a",   "amb@world_human_guard_patrol@male@idle_a",    "idle_a", "guard patrol pause a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("guard_patrol_idle_b",   "amb@world_human_guard_patrol@male@idle_b",    "idle_b", "guard patrol pause b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== HAMMERING ==============
            R("hammer_idle_a",         "amb@world_human_hammering@male@idle_a",       "idle_a", "hammer idle a", -1, OtbAnimDispatcher.AnimFlag.Default);
            // Both hammer idles are -1 Default rows. mechanic_idle in RegisterRound2 registers the
            // hammer_idle_a pair again with AnimFlag.Loop, so those two keys differ only in the
            // flag.
            R("hammer_idle_b",         "amb@world_human_hammering@male@idle_b",       "idle_b", "hammer idle b", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ============== HANG OUT ==============
            R("hang_out_a_idle_a",     "amb@world_human_hang_out_street@male_a@idle_a", "idle_a", "hang out a idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hang_out_a_idle_b",     "amb@world_human_hang_out_street@male_a@idle_b", "idle_b", "hang out a idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hang_out_a_idle_c",     "amb@world_human_hang_out_street@male_a@idle_c", "idle_c", "hang out a idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hang_out_b_idle_a",     "amb@world_human_hang_out_street@male_b@idle_a", "idle_a", "hang out b idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hang_out_b_idle_b",     "amb@world_human_hang_out_street@male_b@idle_b", "idle_b", "hang out b idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hang_out_c_idle_a",     "amb@world_human_hang_out_street@male_c@idle_a", "idle_a", "hang out c idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hang_out_arms_idle_a",  "amb@world_human_hang_out_street@female_arms_crossed@idle_a", "idle_a", "arms crossed idle a (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== HIKER ==============
            R("hiker_idle_a",          "amb@world_human_hiker_standing@male@idle_a",  "idle_a", "hiker idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hiker_idle_b",          "amb@world_human_hiker_standing@male@idle_b",  "idle_b", "hiker idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== JOGGING ==============
            R("jog_idle_a",            "amb@world_human_jog_standing@male@idle_a",    "idle_a", "jogger catch breath a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("jog_idle_b",            "amb@world_human_jog_standing@male@idle_b",    "idle_b", "jogger catch breath b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("jog_idle_f_a",          "amb@world_human_jog_standing@female@idle_a",  "idle_a", "jogger catch breath (female) a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== LEAN ==============
            R("lean_back_idle_a",      "amb@world_human_leaning@male@wall@back@base", "idle_a", "lean back idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // lean_back_idle_a just above asks for clip idle_a inside the base dictionary. The
            // mobile and arms-crossed rows instead name a dictionary ending in idle_a or idle_b.
            // lean_on_door in RegisterRound2 reuses the base dictionary with clip base.
            R("lean_back_mobile_a",    "amb@world_human_leaning@male@wall@back@mobile@idle_a", "idle_a", "lean back texting idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_back_mobile_b",    "amb@world_human_leaning@male@wall@back@mobile@idle_b", "idle_b", "lean back texting idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_arms_idle_a",      "amb@world_human_leaning@male@wall@back@arms_crossed@idle_a", "idle_a", "lean arms crossed idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_arms_idle_b",      "amb@world_human_leaning@male@wall@back@arms_crossed@idle_b", "idle_b", "lean arms crossed idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_hands_idle_a",     "amb@world_human_leaning@male@wall@back@hands_together@idle_a", "idle_a", "lean hands together a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_pillar",           "amb@world_human_leaning@male@pillar@back@base", "base", "lean against pillar", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_pillar_idle_a",    "amb@world_human_leaning@male@pillar@back@idle_a", "idle_a", "lean pillar idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lean_f_idle_a",         "amb@world_human_leaning@female@wall@back@idle_a", "idle_a", "lean back idle a (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== MUSCLE FLEX ==============
            R("flex_front_idle_a",     "amb@world_human_muscle_flex@arms_in_front@idle_a", "idle_a", "flex front idle a", 3000, OtbAnimDispatcher.AnimFlag.Default);
            // Flex idles give 3000 ms and pass Default explicitly. flex_double in RegisterRound2
            // repeats the arms_in_front idle_a pair with the same 3000 ms, leaving the flag to its
            // default.
            R("flex_front_idle_b",     "amb@world_human_muscle_flex@arms_in_front@idle_b", "idle_b", "flex front idle b", 3000, OtbAnimDispatcher.AnimFlag.Default);
            R("flex_side_idle_a",      "amb@world_human_muscle_flex@arms_at_side@idle_a", "idle_a", "flex side idle a", 3000, OtbAnimDispatcher.AnimFlag.Default);

            // ============== MUSCLE WEIGHTS ==============
            R("free_weights_idle_a",   "amb@world_human_muscle_free_weights@male@idle_a", "idle_a", "weights idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("free_weights_idle_b",   "amb@world_human_muscle_free_weights@male@idle_b", "idle_b", "weights idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== PAPARAZZI ==============
            R("pap_idle_a",            "amb@world_human_paparazzi@male@idle_a",       "idle_a", "paparazzi idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("pap_idle_b",            "amb@world_human_paparazzi@male@idle_b",       "idle_b", "paparazzi idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== PARTY ==============
            R("party_idle_a",          "amb@world_human_partying@male@idle_a",        "idle_a", "party male idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("party_idle_b",          "amb@world_human_partying@male@idle_b",        "idle_b", "party male idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("party_f_idle_a",        "amb@world_human_partying@female@idle_a",      "idle_a", "party female idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("party_f_idle_b",        "amb@world_human_partying@female@idle_b",      "idle_b", "party female idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== PICNIC ==============
            R("picnic_idle_a",         "amb@world_human_picnic@male@idle_a",          "idle_a", "picnic idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("picnic_idle_b",         "amb@world_human_picnic@male@idle_b",          "idle_b", "picnic idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("picnic_f_idle_a",       "amb@world_human_picnic@female@idle_a",        "idle_a", "picnic female idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== POSE CAMERA ==============
            R("pose_camera_idle_a",    "amb@world_human_pose_camera@male@idle_a",    "idle_a", "pose camera idle a", 4000, OtbAnimDispatcher.AnimFlag.Default);
            // Camera and selfie pose idles are timed at 4000 ms with Default flags, shorter than
            // the 5000 ms base poses registered in RegisterAll.
            R("pose_camera_idle_b",    "amb@world_human_pose_camera@male@idle_b",    "idle_b", "pose camera idle b", 4000, OtbAnimDispatcher.AnimFlag.Default);
            R("pose_camera_f_idle_a",  "amb@world_human_pose_camera@female@idle_a",  "idle_a", "pose camera female a", 4000, OtbAnimDispatcher.AnimFlag.Default);
            R("pose_photo_idle_a",     "amb@world_human_pose_photo@female@idle_a",   "idle_a", "pose selfie female a", 4000, OtbAnimDispatcher.AnimFlag.Default);

            // ============== STROLL THE BLOCK ==============
            R("hooker_idle_b",         "amb@world_human_prostitute@idle_a@idle_b",   "idle_b", "stroll-block idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hooker_idle_c",         "amb@world_human_prostitute@idle_a@idle_c",   "idle_c", "stroll-block idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== PUSHUPS ==============
            R("pushup_idle_a",         "amb@world_human_push_ups@male@idle_a",       "idle_a", "pushup pause a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("pushup_idle_b",         "amb@world_human_push_ups@male@idle_b",       "idle_b", "pushup pause b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== SITUPS ==============
            R("situp_idle_a",          "amb@world_human_sit_ups@male@idle_a",        "idle_a", "situp pause a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== STAND IMPATIENT ==============
            R("stand_impatient_idle_a","amb@world_human_stand_impatient@male@no_sign@idle_a", "idle_a", "impatient idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stand_impatient_idle_b","amb@world_human_stand_impatient@male@no_sign@idle_b", "idle_b", "impatient idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== STANDING MOBILE ==============
            R("stand_mobile_text_a",   "amb@world_human_stand_mobile@male@text@idle_a", "idle_a", "phone text idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stand_mobile_text_b",   "amb@world_human_stand_mobile@male@text@idle_b", "idle_b", "phone text idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stand_mobile_call_a",   "amb@world_human_stand_mobile@male@call@idle_a", "idle_a", "phone call idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stand_mobile_call_b",   "amb@world_human_stand_mobile@male@call@idle_b", "idle_b", "phone call idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== STUPOR ==============
            R("stupor_idle_a",         "amb@world_human_stupor@male@idle_a",         "idle_a", "drunk stupor idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stupor_idle_b",         "amb@world_human_stupor@male@idle_b",         "idle_b", "drunk stupor idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== TAN ==============
            R("sunbathe_idle_a",       "amb@world_human_sunbathe@male@back@idle_a",  "idle_a", "sunbathe back idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("sunbathe_idle_b",       "amb@world_human_sunbathe@male@back@idle_b",  "idle_b", "sunbathe back idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("sunbathe_f_idle_a",     "amb@world_human_sunbathe@female@front@idle_a", "idle_a", "sunbathe female idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== TOURIST ==============
            R("tourist_map_idle_a",    "amb@world_human_tourist_map@male@idle_a",     "idle_a", "tourist map idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("tourist_map_idle_b",    "amb@world_human_tourist_map@male@idle_b",     "idle_b", "tourist map idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("tourist_mobile_idle_a", "amb@world_human_tourist_mobile@female@idle_a", "idle_a", "tourist phone idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== VALET ==============
            R("valet_idle_a",          "amb@world_human_valet@male@base_back@idle_a", "idle_a", "valet idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== WINDOW SHOP ==============
            R("window_shop_idle_b",    "amb@world_human_window_shop_browse@female@idle_b", "idle_b", "window shop idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== YOGA ==============
            R("yoga_idle_a",           "amb@world_human_yoga@male@idle_a",            "idle_a", "yoga idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("yoga_f_idle_a",         "amb@world_human_yoga@female@idle_a",          "idle_a", "yoga female idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== SWIMMING ==============
            R("swim_idle_b",           "amb@world_human_swimming@idle_b",             "idle_b", "tread water idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== BINOCULARS ==============
            R("binoc_idle_a",          "amb@world_human_binoculars@male@idle_a",      "idle_a", "binoculars idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== FISHING ==============
            R("fish_idle_b",           "amb@world_human_stand_fishing@idle_b",        "idle_b", "fishing idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== BBQ ==============
            R("bbq_idle_a",            "amb@world_human_bbq@male@idle_a",             "idle_a", "BBQ grill idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bbq_idle_b",            "amb@world_human_bbq@male@idle_b",             "idle_b", "BBQ grill idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== GESTURES ==============
            R("gesture_easy_now",      "gestures@m@standing@casual", "gesture_easy_now_soft", "easy-now calm gesture", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_easy_h",        "gestures@m@standing@casual", "gesture_easy_now_hard", "harder easy-now gesture", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_me",            "gestures@m@standing@casual", "gesture_me_soft", "soft point self", 1500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_you",           "gestures@m@standing@casual", "gesture_you_soft", "soft point you", 1500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_them",          "gestures@m@standing@casual", "gesture_them_soft", "soft point them", 1500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // One-handed gestures use 2200 ms, a little longer than the 1500 to 1800 ms casual
            // nods above. They keep the same pair of upper-body settings.
            R("gesture_1h_hand_p",     "gestures@m@standing@1handed", "gesture_hello", "1h hello wave", 2200, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_1h_bye",        "gestures@m@standing@1handed", "gesture_bye_soft", "1h soft bye", 2200, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_1h_shrug",      "gestures@m@standing@1handed", "gesture_shrug_hard", "1h shrug", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("gesture_1h_no",         "gestures@m@standing@1handed", "gesture_no_way", "1h no-way palm out", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // The phone-call rows reuse standard gesture clip names (gesture_yes, gesture_no,
            // gesture_what_hard) from the gestures@m@phone@call dictionary, so only the dictionary
            // differs from the standing versions.
            R("phone_call_chat",       "gestures@m@phone@call", "gesture_yes", "phone-call yes nod", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("phone_call_no",         "gestures@m@phone@call", "gesture_no", "phone-call shake head", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("phone_call_what",       "gestures@m@phone@call", "gesture_what_hard", "phone-call what", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);

            // ============== PRESENTATION EMOTES ==============
            R("intupper_saluting",     "anim@mp_player_intuppersaluting", "idle_a", "salute upper-body", 3000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("intupper_chicken_b",    "anim@mp_player_intupper_chicken", "idle_b", "chicken alt b", 4000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("intupper_yousuck",      "anim@mp_player_intupperyou_suck", "idle_a", "you-suck loser gesture", 3500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("intupper_finger_b",     "anim@mp_player_intupperfinger", "idle_b", "middle finger b", 3500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("intupper_finger_c",     "anim@mp_player_intupperfinger", "idle_c", "middle finger c", 3500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("intupper_thumbs_up_b",  "anim@mp_player_intupperthumbs_up", "idle_b", "thumbs up b", 2500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("intupper_wave_b",       "anim@mp_player_intupperwave", "idle_b", "wave b", 2500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("intupper_wave_c",       "anim@mp_player_intupperwave", "idle_c", "wave c", 2500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // These two dictionaries have no anim@ prefix, and both rows pass only a duration.
            // They are therefore Default full-body entries, unlike the upper-body rows around
            // them.
            R("crotch_full",           "mp_player_int_uppergrab_crotch", "idle_a", "crotch grab full idle a", 3000);
            R("gob_full",              "mp_player_int_uppergob",       "idle_a", "spit gob idle a", 2500);
            R("kiss_full",             "anim@mp_player_intupperair_kiss", "idle_b", "air kiss b", 2500, OtbAnimDispatcher.AnimFlag.UpperBody, true);

            // ============== CELEBRATION (FEMALE) ==============
            R("blow_kiss_f",           "anim@mp_player_intcelebrationfemale@blow_kiss", "blow_kiss", "blow kiss (female)", 3000);
            R("cocky_f",               "anim@mp_player_intcelebrationfemale@cocky",     "cocky", "cocky (female)", 4500);
            R("dance_club_f",          "anim@mp_player_intcelebrationfemale@dance_club","dance_club", "club dance (female)", 5000);
            R("flirt_f",               "anim@mp_player_intcelebrationfemale@flirt",     "flirt", "flirty pose (female)", 3500);
            // flirt_pose in RegisterAll and flirt_alt in RegisterRound2 pass this same pair with
            // the same 3500 ms, so three intent keys lead to one animation.
            R("flirt_male",            "anim@mp_player_intcelebrationmale@flirt",       "flirt", "flirty pose (male)", 3500);
            R("laughing_f",            "anim@mp_player_intcelebrationfemale@laughing",  "laughing", "laugh (female)", 4000);
            R("no_way_f",              "anim@mp_player_intcelebrationfemale@no_way",    "no_way", "no way (female)", 3500);
            R("v_sign_f",              "anim@mp_player_intcelebrationfemale@v_sign",    "v_sign", "v-sign (female)", 2500);
            R("wank_f",                "anim@mp_player_intcelebrationfemale@wank",      "wank", "wank gesture (female)", 3500);
            R("finger_kiss_f",         "anim@mp_player_intcelebrationfemale@finger_kiss", "finger_kiss", "chef-kiss (female)", 3000);
            R("freakout_f",            "anim@mp_player_intcelebrationfemale@freakout",  "freakout", "freakout (female)", 5000);
            R("pump_dance_f",          "anim@mp_player_intcelebrationfemale@pump_dance", "pump_dance", "pump dance (female)", 5000);
            R("raise_roof_f",          "anim@mp_player_intcelebrationfemale@raise_the_roof", "raise_the_roof", "raise the roof (female)", 4000);
            R("rock_out_f",            "anim@mp_player_intcelebrationfemale@rock_out",  "rock_out", "rock out (female)", 4500);
            R("shadow_box_f",          "anim@mp_player_intcelebrationfemale@shadow_box","shadow_box", "shadow box (female)", 5000);
            R("shush_f",               "anim@mp_player_intcelebrationfemale@shush",     "shush", "shush (female)", 2500);
            R("slow_clap_f",           "anim@mp_player_intcelebrationfemale@slow_clap", "slow_clap", "slow clap (female)", 4000);
            R("taunt_f",               "anim@mp_player_intcelebrationfemale@taunt",     "taunt", "taunt (female)", 3500);
            R("thumb_down_f",          "anim@mp_player_intcelebrationfemale@thumbs_down","thumbs_down", "thumbs down (female)", 2500);
            R("thumb_up_f",            "anim@mp_player_intcelebrationfemale@thumbs_up", "thumbs_up", "thumbs up (female)", 2500);
            R("u_mad_bro_f",           "anim@mp_player_intcelebrationfemale@u_mad_bro", "u_mad_bro", "u mad bro (female)", 3500);
            R("v_sign_male",           "anim@mp_player_intcelebrationmale@v_sign",      "v_sign", "v-sign (male)", 2500);
            R("thumb_down_male",       "anim@mp_player_intcelebrationmale@thumbs_down", "thumbs_down", "thumbs down (male)", 2500);

            // ============== COMBAT / UNARMED ==============
            R("punch_combo_c",         "melee@unarmed@streamed_core", "short_3_combo", "punch combo c", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("knockout",              "melee@unarmed@streamed_core", "ground_attack_0", "knockout punch", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("dodge_left",            "melee@unarmed@streamed_core", "dodge_left", "dodge left", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("dodge_right",           "melee@unarmed@streamed_core", "dodge_right", "dodge right", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("dodge_fwd",             "melee@unarmed@streamed_core", "dodge_forward", "dodge forward", -1, OtbAnimDispatcher.AnimFlag.Default);
            // ground_pound in RegisterAll uses this same dictionary and clip with the same Default
            // settings.
            R("ground_punch",          "melee@unarmed@streamed_core", "ground_attack_on_spot", "punch downed opponent", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ============== COMBAT / KNIFE ==============
            R("knife_combo",           "melee@knife@streamed_core", "short_2_combo", "knife combo", -1, OtbAnimDispatcher.AnimFlag.Default);
            // The knife and hatchet rows follow the shared melee clip naming: short_N_attack or
            // short_N_combo for quick moves and heavy_finishing_attack for finishers.
            R("knife_heavy",           "melee@knife@streamed_core", "heavy_finishing_attack", "knife finisher", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("hatchet_swing",         "melee@hatchet@streamed_core", "short_0_attack", "hatchet swing", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ============== COMBAT / HAMMER ==============
            R("hammer_swing",          "melee@hammer@streamed_core", "short_0_attack", "hammer melee swing", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ============== COMBAT / NIGHTSTICK ==============
            R("nightstick_swing",      "melee@nightstick@streamed_core", "short_0_attack", "nightstick swing", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ============== COMBAT / MACHETE ==============
            R("machete_swing",         "melee@machete@streamed_core", "short_0_attack", "machete swing", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ============== COMBAT / CROWBAR ==============
            R("crowbar_swing",         "melee@long_blunt@streamed_core", "short_0_attack", "crowbar swing", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ============== COMBAT / FLASHLIGHT ==============
            R("flashlight_swing",      "melee@flashlight@streamed_core", "short_0_attack", "flashlight swing", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ============== STRIPPER IDLES ==============
            R("stripper_06",           "mini@strip_club@idles@stripper@base", "stripper_idle_06", "stripper pose 6 (twerk)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stripper_08",           "mini@strip_club@idles@stripper@base", "stripper_idle_08", "stripper pose 8", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stripper_09",           "mini@strip_club@idles@stripper@base", "stripper_idle_09", "stripper pose 9", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== PRIVATE DANCE / LAP DANCE ==============
            R("lapdance_p1_a",         "mini@strip_club@lap_dance@ld_girl_a_song_a_p1", "ld_girl_a_song_a_p1_f", "lapdance song a part 1", 8000);
            // Lap-dance rows build the clip name from the last dictionary segment plus _f. For
            // example, the dictionary ending ld_girl_a_song_a_p2 yields clip
            // ld_girl_a_song_a_p2_f. Each part is a fixed 8000 ms.
            R("lapdance_p2_a",         "mini@strip_club@lap_dance@ld_girl_a_song_a_p2", "ld_girl_a_song_a_p2_f", "lapdance song a part 2", 8000);
            R("lapdance_p3_a",         "mini@strip_club@lap_dance@ld_girl_a_song_a_p3", "ld_girl_a_song_a_p3_f", "lapdance song a part 3", 8000);

            // ============== ROBBERY / MUGGING ==============
            R("mugger_idle_a",         "random@mugging1", "idle_a", "mugger idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("mugger_idle_b",         "random@mugging1", "idle_b", "mugger idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("mugger3_idle",          "random@mugging3", "struggle_idle", "mugging struggle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== HITCHHIKER ==============
            R("hitch_thumb_b",         "random@hitch_lift", "idle_b", "thumb hitch idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hitch_a",               "random@hitch_lift", "approach_loop", "hitch approach loop", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== DEALGONE WRONG ==============
            R("dealgone_b",            "random@dealgonewrong", "idle_b", "dealgone tense b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== COUNTRYSIDE ==============
            R("countryfire_idle",      "random@countrysidefire", "idle_b", "countryside fire idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("countryrob_idle",       "random@countrysiderobbery", "rob_loop", "countryside rob loop", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== BURNOUT ==============
            R("burnout_idle",          "random@burnout", "idle_a", "lighting up after burnout", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== SCRAP SEARCH ==============
            R("scrap_search_idle",     "random@scrap_search", "idle_a", "search through scrap", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== TRIATHLETE ==============
            R("triathalon_a",          "random@triathalon", "idle_a", "triathlete idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== TRAFFICKER ==============
            R("trafficker_idle",       "random@trafficker", "idle_a", "trafficker idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== PAPARAZZI ==============
            R("paparazzi_chase_a",     "random@paparazzi", "idle_a", "paparazzi chase idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== JEWELRY ROB ==============
            R("jewelrob_idle",         "random@jewelrob", "idle_a", "jewel store rob idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== HOMELAND SEC ==============
            R("homeland_idle",         "random@homeland_security", "idle_a", "homeland sec idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== DOMESTIC ==============
            R("domestic_idle",         "random@domestic", "idle_a", "domestic dispute idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== DUEL ==============
            R("duel_idle",             "random@duel", "idle_a", "duel face-off idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== STREET RACE ==============
            R("street_race_idle",      "random@street_race@grid_1", "idle_b", "street race grid idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== WALK STYLES ==============
            R("walk_drunk",            "MOVE_M@DRUNK@VERYDRUNK",      "idle",         "walk like very drunk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // Movement sets are registered like any other row, with clip idle and a Loop flag.
            // Their dictionary strings are upper case while most others are lower case, and this
            // file passes them on unchanged.
            R("walk_drunk_slight",     "MOVE_M@DRUNK@SLIGHTLYDRUNK",  "idle",         "slightly drunk walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_gang_a",           "MOVE_M@GANGSTER@A",            "idle",         "gangster walk a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_gang_b",           "MOVE_M@GANGSTER@B",            "idle",         "gangster walk b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_gang_c",           "MOVE_M@GANGSTER@C",            "idle",         "gangster walk c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_gang_e",           "MOVE_M@GANGSTER@VAR_E",        "idle",         "gangster walk var e", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_gang_face",        "MOVE_M@GANGSTER@VAR_FACE",     "idle",         "gangster walk variant face", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_gang_fat",         "MOVE_M@GANGSTER@VAR_FAT",      "idle",         "gangster walk variant fat", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_hipster",          "MOVE_M@HIPSTER",               "idle",         "hipster walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_hobo",             "MOVE_M@HOBO",                  "idle",         "hobo walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_muscle",           "MOVE_M@MUSCLE",                "idle",         "muscle walk swag", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_tough",            "MOVE_M@TOUGH_GUY",             "idle",         "tough guy walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_quick",            "MOVE_M@QUICK",                 "idle",         "rushed walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_sad",              "MOVE_M@SAD",                   "idle",         "sad walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_scared",           "MOVE_M@SCARED",                "idle",         "scared walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_femme",            "MOVE_F@FEMME",                 "idle",         "femme walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_sassy",            "MOVE_F@SASSY",                 "idle",         "sassy walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_business",         "MOVE_M@BUSINESS@A",            "idle",         "business walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_brave",            "MOVE_M@BRAVE",                 "idle",         "brave walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_confident",        "MOVE_M@CONFIDENT",             "idle",         "confident walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_intimidation",     "MOVE_M@INTIMIDATION@COP",      "idle",         "cop intimidation walk", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== EXTRA HEIST ANIMS ==============
            R("suicide_pill",          "mp_suicide", "pill", "suicide pill", 2500);
            // suicide_pill just above and this row are registered again in
            // RegisterRampageFriendlyAliases with the same pairs but longer durations, 3000 and
            // 3500 ms. Those later calls come after these.
            R("suicide_pistol",        "mp_suicide", "pistol", "suicide pistol", 3000);
            R("box_carry",             "anim@heists@box_carry@", "idle", "carry box loop", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("box_carry_grip",        "anim@heists@box_carrygrip", "carryidle", "carry box grip", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("money_grab",            "anim@heists@money_grab", "grab", "grab cash", 2500);
            R("stack_money",           "anim@heists@money_grab@chair", "chair_idle", "stack cash in chair", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("narcotic_loop",         "anim@heists@narcotic_courier@idle", "loop", "narcotic courier idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("prison_heist_idle",     "anim@heists@prison_heistig17@", "idle", "prison heist idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("ornate_pickup",         "anim@heists@ornate_bank@bag_pickup", "pickup", "ornate bank bag pickup", 2500);

            // ============== HOT TUB / SHOWER ==============
            R("hot_tub_male",          "mp_safehousehot_tub@", "idle_a", "hot tub idle (male)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // Male and female hot-tub rows share one dictionary; the female row picks the clip
            // with the _female suffix.
            R("hot_tub_female",        "mp_safehousehot_tub@", "idle_a_female", "hot tub idle (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // showering in RegisterRampageFriendlyAliases uses this same dictionary but clip
            // male_shower_idle_a. The two keys therefore request different clip names.
            R("shower_male",           "mp_safehouseshower@male@", "shower_idle_a", "shower idle (male)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== DEATHMATCH INTROS ==============
            R("dm_intro_cocky",        "anim@deathmatch_intros@unarmed", "intro_male_unarmed_a", "DM intro cocky stance", 3500);
            R("dm_intro_b",            "anim@deathmatch_intros@unarmed", "intro_male_unarmed_b", "DM intro b", 3500);
            R("dm_intro_c",            "anim@deathmatch_intros@unarmed", "intro_male_unarmed_c", "DM intro c", 3500);
            R("dm_intro_d",            "anim@deathmatch_intros@unarmed", "intro_male_unarmed_d", "DM intro d", 3500);
            // The male intros a to d and this female intro share one dictionary and differ only in
            // the clip. ko_intro in RegisterRound2 adds clip intro_male_unarmed_e from the same
            // dictionary.
            R("dm_intro_f_a",          "anim@deathmatch_intros@unarmed", "intro_female_unarmed_a", "DM intro female a", 3500);

            // ============== HEIST LOBBY ==============
            R("corona_idle_a",         "anim@mp_corona", "idle_a", "heist lobby idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("corona_idle_b",         "anim@mp_corona", "idle_b", "heist lobby idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== AMBIENT WORK ==============
            R("welding",               "amb@world_human_welding@male@base", "base", "welding work", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("welding_idle_a",        "amb@world_human_welding@male@idle_a", "idle_a", "welding idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("sweep",                 "amb@world_human_janitor@male@base", "base", "sweep / janitor work", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("sweep_idle_a",          "amb@world_human_janitor@male@idle_a", "idle_a", "sweep idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("clean_window",          "amb@world_human_maid_clean@", "base", "cleaning idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // biz_no_work in RegisterAll uses this same dictionary with the leaning phone clip.
            // entrepreneur and entrepreneur_b pick the two inspector idles instead.
            R("entrepreneur",          "anim@amb@business@bgen@bgen_no_work@", "idle_a_inspector", "office inspector idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("entrepreneur_b",        "anim@amb@business@bgen@bgen_no_work@", "idle_b_inspector", "office inspector idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== DRUNK / HANGOVER ==============
            R("vomit_loop",            "missarmenian2", "drunk_loop", "vomit / drunk loop", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== SCARED / SURRENDERING ==============
            R("cower_alt",             "cower", "base", "cower in fear alt", 4000);
            // cower_alt just above and cower_face in RegisterRound2 both use the dictionary cower,
            // with clips base and cower. This row instead names cower_eyes_closed as its
            // dictionary.
            R("cower_eyes",            "cower_eyes_closed", "cower", "cover face cower", 4000);
            R("scared_idle",           "amb@code_human_in_car_passenger_idles@male@scared@idle_a", "idle_a", "passenger scared idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ============== unique CELL PHONE ==============
            R("cell_in_car_text",      "anim@cellphone@in_car@ps", "cellphone_text_in", "phone in car ps", 3500);
            // The selfie rows share the cellphone@self dictionary, each picks a selfie_mood_ clip,
            // and all run 4000 ms with Default flags.
            R("cell_selfie_a",         "cellphone@self", "selfie_mood_normal", "selfie pose normal", 4000);
            R("cell_selfie_pout",      "cellphone@self", "selfie_mood_pout", "selfie pose pout", 4000);
            R("cell_selfie_smile",     "cellphone@self", "selfie_mood_smile", "selfie pose smile", 4000);
            R("cell_selfie_serious",   "cellphone@self", "selfie_mood_serious", "selfie pose serious", 4000);
            R("cell_selfie_dumb",      "cellphone@self", "selfie_mood_dumb", "selfie pose dumb", 4000);
            R("cell_selfie_kiss",      "cellphone@self", "selfie_mood_kiss", "selfie kiss pose", 4000);
            R("cell_selfie_excited",   "cellphone@self", "selfie_mood_excited", "selfie excited pose", 4000);
            R("cell_selfie_drunk",     "cellphone@self", "selfie_mood_drunk", "selfie drunk pose", 4000);

            // =====================================================================
            // ROUND 2 EXPANSION — ambient pedestrian idle / interaction / combat /
            // gesture batteries.
            // =====================================================================
            RegisterRound2();
        }

        /// <summary>
        /// Third batch, reached only through the last call in RegisterMegaExpansion. Besides new
        /// dictionaries, it re-registers several pairs already used above under new intent keys,
        /// sometimes with a different duration or flag.
        /// </summary>
        private static void RegisterRound2()
        {
            // ---------------------------------------------------------------
            // 1) FRANKLIN + TREVOR + SIDEKICK FRIEND IDLES
            // ---------------------------------------------------------------
            R("franklin_drinking",  "friends@franklin", "drinking_idle", "Franklin drinking idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // Friend idles pick a clip from dictionaries under friends@. The homie rows vary only
            // the ig_ number in the dictionary and keep clip idle_a.
            R("franklin_smoke",     "friends@franklin", "smoking_idle",  "Franklin smoking idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("trevor_drink",       "friends@frt@ig_1", "drink_idle",    "Trevor drinking idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("trevor_relax",       "friends@frt@ig_5", "idle_a",        "Trevor relaxed idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("amanda_chat",        "friends@fra@ig_1", "idle_a",        "Amanda relaxed chat", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("lamar_idle",         "friends@frlm@ig_1","idle_a",        "Lamar relaxed idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("homie_idle",         "friends@frj@ig_1", "idle_a",        "homie idle 1", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("homie_idle_2",       "friends@frj@ig_2", "idle_a",        "homie idle 2", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("homie_idle_3",       "friends@frj@ig_3", "idle_a",        "homie idle 3", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("homie_idle_4",       "friends@frj@ig_4", "idle_a",        "homie idle 4", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("homie_idle_5",       "friends@frj@ig_5", "idle_a",        "homie idle 5", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 2) CELLPHONE TEXTING GESTURES (upper body)
            // ---------------------------------------------------------------
            R("ph_text_yes",        "gestures@m@phone@text", "gesture_yes", "phone-text yes nod", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // Phone-text gestures reuse the standing gesture clip names with the
            // gestures@m@phone@text dictionary and the same upper-body settings.
            R("ph_text_no",         "gestures@m@phone@text", "gesture_no",  "phone-text no shake", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("ph_text_shrug",      "gestures@m@phone@text", "gesture_shrug_hard", "phone-text shrug", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);

            // ---------------------------------------------------------------
            // 3) MORE GESTURE CONTEXTS (walking, 1handed, etc.)
            // ---------------------------------------------------------------
            R("walk_gesture_yes",   "gestures@m@walking@casual", "gesture_yes", "walking yes nod", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // Walking gesture rows keep the standing clip names and durations; only the
            // walking@casual dictionary differs.
            R("walk_gesture_no",    "gestures@m@walking@casual", "gesture_no",  "walking no shake", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("walk_gesture_what",  "gestures@m@walking@casual", "gesture_what_hard", "walking what", 2000, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("walk_gesture_pt",    "gestures@m@walking@casual", "gesture_point_hard", "walking point", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("f_walk_yes",         "gestures@f@walking@casual", "gesture_yes", "walking yes (female)", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("f_walk_no",          "gestures@f@walking@casual", "gesture_no",  "walking no (female)", 1800, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("f_1h_hello",         "gestures@f@standing@1handed", "gesture_hello", "1h hello (female)", 2200, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("f_1h_bye",           "gestures@f@standing@1handed", "gesture_bye_soft", "1h bye (female)", 2200, OtbAnimDispatcher.AnimFlag.UpperBody, true);

            // ---------------------------------------------------------------
            // 4) DEATHMATCH INTRO STANCES + VARIATIONS (male + female)
            // ---------------------------------------------------------------
            // Hipster variations
            R("dm_hipster_a",       "anim@deathmatch_intros@variations@m@hipster_a",   "var_intro_a", "DM intro hipster stance", 3500);
            // Variation intros use one dictionary per character style. Within a style, the letter
            // suffix of the dictionary matches the var_intro_ clip, so hipster_b goes with
            // var_intro_b. All of them run 3500 ms.
            R("dm_hipster_b",       "anim@deathmatch_intros@variations@m@hipster_b",   "var_intro_b", "DM intro hipster b", 3500);
            R("dm_hipster_c",       "anim@deathmatch_intros@variations@m@hipster_c",   "var_intro_c", "DM intro hipster c", 3500);
            // Business
            R("dm_business_a",      "anim@deathmatch_intros@variations@m@business_a",  "var_intro_a", "DM intro business stance", 3500);
            // Indian
            R("dm_indian_a",        "anim@deathmatch_intros@variations@m@indian_a",    "var_intro_a", "DM intro indian stance", 3500);
            // Dock worker
            R("dm_dock_a",          "anim@deathmatch_intros@variations@m@dock_worker_a","var_intro_a", "DM intro dock worker", 3500);
            // Skater
            R("dm_skater_a",        "anim@deathmatch_intros@variations@m@skater_a",    "var_intro_a", "DM intro skater", 3500);
            R("dm_skater_b",        "anim@deathmatch_intros@variations@m@skater_b",    "var_intro_b", "DM intro skater b", 3500);
            // Gangbanger
            R("dm_gangbanger_a",    "anim@deathmatch_intros@variations@m@gangbanger_a","var_intro_a", "DM intro gangbanger", 3500);
            R("dm_gangbanger_b",    "anim@deathmatch_intros@variations@m@gangbanger_b","var_intro_b", "DM intro gangbanger b", 3500);
            // Bouncer
            R("dm_bouncer_a",       "anim@deathmatch_intros@variations@m@bouncer_a",   "var_intro_a", "DM intro bouncer", 3500);
            // Paranoid
            R("dm_paranoid_a",      "anim@deathmatch_intros@variations@m@paranoid_a",  "var_intro_a", "DM intro paranoid", 3500);
            // PI
            R("dm_pi_a",            "anim@deathmatch_intros@variations@m@pi_a",        "var_intro_a", "DM intro PI", 3500);
            // Punk
            R("dm_punk_a",          "anim@deathmatch_intros@variations@m@punk_a",      "var_intro_a", "DM intro punk", 3500);
            // Redneck
            R("dm_redneck_a",       "anim@deathmatch_intros@variations@m@redneck_a",   "var_intro_a", "DM intro redneck", 3500);
            // Socialite
            R("dm_socialite_a",     "anim@deathmatch_intros@variations@m@socialite_a", "var_intro_a", "DM intro socialite", 3500);
            // Yoga lady (female)
            R("dm_yogalady_a",      "anim@deathmatch_intros@variations@f@yoga_a",      "var_intro_a", "DM intro yoga lady", 3500);
            // Pretty female
            R("dm_pretty_f_a",      "anim@deathmatch_intros@variations@f@pretty_a",    "var_intro_a", "DM intro pretty female", 3500);

            // ---------------------------------------------------------------
            // 5) MELEE/UNARMED DEATHMATCH IDLE + TAUNT VARIANTS
            // ---------------------------------------------------------------
            R("unarmed_taunt_a",    "melee@unarmed@streamed_core", "taunt_a", "unarmed taunt a", 3000);
            R("unarmed_taunt_b",    "melee@unarmed@streamed_core", "taunt_b", "unarmed taunt b", 3000);
            R("unarmed_idle",       "melee@unarmed@streamed_core", "idle", "unarmed combat idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // This row passes only -1, so it gets AnimFlag.Default like the explicit melee
            // one-shots.
            R("unarmed_ko_finisher","melee@unarmed@streamed_core", "ground_attack_2", "unarmed ground finisher", -1);
            R("pistol_taunt",       "melee@pistol@streamed_core",  "taunt_a", "pistol taunt", 3000);
            // Taunts are 3000 ms one-shots and idles are -1 Loop rows. The same clip names,
            // taunt_a and idle, repeat across the pistol, knife, bat and golf club dictionaries.
            R("pistol_idle",        "melee@pistol@streamed_core",  "idle", "pistol melee idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("knife_taunt",        "melee@knife@streamed_core",   "taunt_a", "knife taunt", 3000);
            R("knife_idle",         "melee@knife@streamed_core",   "idle", "knife melee idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bat_taunt",          "melee@bat@streamed_core",     "taunt_a", "bat taunt", 3000);
            R("bat_idle",           "melee@bat@streamed_core",     "idle", "bat melee idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("golf_taunt",         "melee@golfclub@streamed_core","taunt_a", "golf club taunt", 3000);
            R("golf_idle",          "melee@golfclub@streamed_core","idle", "golf club melee idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 6) UNARMED VARIATIONS (streamed_variations — additional hits)
            // ---------------------------------------------------------------
            R("unarmed_var_punch",  "melee@unarmed@streamed_variations", "plyr_short_l_jab", "unarmed left jab var", -1, OtbAnimDispatcher.AnimFlag.Default);
            // Variation hits come from the streamed_variations dictionary, whose clips carry a
            // plyr_ prefix, unlike the streamed_core clips above.
            R("unarmed_var_cross",  "melee@unarmed@streamed_variations", "plyr_short_r_cross", "unarmed right cross var", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("unarmed_var_hook_l", "melee@unarmed@streamed_variations", "plyr_short_l_hook", "unarmed left hook var", -1, OtbAnimDispatcher.AnimFlag.Default);
            R("unarmed_var_hook_r", "melee@unarmed@streamed_variations", "plyr_short_r_hook", "unarmed right hook var", -1, OtbAnimDispatcher.AnimFlag.Default);

            // ---------------------------------------------------------------
            // 7) VEHICLE ENTER/EXIT (driver, front pass, rear seats)
            // ---------------------------------------------------------------
            R("veh_enter_ds",        "veh@common@front_ds@enter_seat", "enter", "enter driver seat", -1);
            // Vehicle rows pass only -1, which gives them Default flags. Enter and exit use
            // separate dictionaries per seat with the fixed clip names enter and exit. Only the
            // duck idle below loops.
            R("veh_exit_ds",         "veh@common@front_ds@exit_seat",  "exit",  "exit driver seat", -1);
            R("veh_enter_ps",        "veh@common@front_ps@enter_seat", "enter", "enter front passenger seat", -1);
            R("veh_exit_ps",         "veh@common@front_ps@exit_seat",  "exit",  "exit front passenger seat", -1);
            R("veh_enter_rds",       "veh@common@rear_ds@enter_seat",  "enter", "enter rear driver-side", -1);
            R("veh_exit_rds",        "veh@common@rear_ds@exit_seat",   "exit",  "exit rear driver-side", -1);
            R("veh_enter_rps",       "veh@common@rear_ps@enter_seat",  "enter", "enter rear passenger-side", -1);
            R("veh_exit_rps",        "veh@common@rear_ps@exit_seat",   "exit",  "exit rear passenger-side", -1);
            R("veh_arrest_ds",       "veh@common@front_ds@arrest",     "exit_arrest", "exit arrested driver-side", -1);
            R("veh_duck_ds",         "anim@veh@common@front_ds@idle_duck", "duck_idle", "duck down in driver seat", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 8) PEYOTE / TRIP
            // ---------------------------------------------------------------
            R("peyote_male_idle",    "random@peyote@male1", "peyote_male1_loop", "peyote trip male", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // The intro clip is a -1 Default one-shot, while the male1 loop just above repeats;
            // both come from one dictionary.
            R("peyote_male_intro",   "random@peyote@male1", "peyote_male1_intro", "peyote trip intro", -1);

            // ---------------------------------------------------------------
            // 9) RANDOM EVENT IDLES (nigel, bicyclethief, crashrescue etc.)
            // ---------------------------------------------------------------
            R("nigel_idle",          "random@nigel", "idle_a", "Nigel paparazzi idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // Random-event idles all ask for clip idle_a from their own random@ dictionary and
            // loop.
            R("bicycle_thief_idle",  "random@bicycle_thief", "idle_a", "bicycle thief idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("crash_rescue_idle",   "random@crash_rescue", "idle_a", "crash rescue scene idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("gangrescue_idle",     "random@gangrescue", "idle_a", "gang rescue idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("pickup_idle",         "random@pickup", "idle_a", "package pickup idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stripclub_mgr_idle",  "random@stripclubmgr", "idle_a", "strip club manager idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 10) COWER / SCARED / DRUNK WANDER
            // ---------------------------------------------------------------
            R("cower_m",             "amb@code_human_cower@male@base", "base", "cower base (male)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // Cower rows come in base and idle_a pairs for male and female dictionaries, all
            // looping.
            R("cower_m_idle_a",      "amb@code_human_cower@male@idle_a", "idle_a", "cower idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("cower_f",             "amb@code_human_cower@female@base", "base", "cower base (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("cower_f_idle_a",      "amb@code_human_cower@female@idle_a", "idle_a", "cower idle a (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("wander_drunk_m",      "amb@code_human_wander_drunk_no_drink@male@base", "base", "drunk wander (male)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("wander_drunk_f",      "amb@code_human_wander_drunk_no_drink@female@base", "base", "drunk wander (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 11) POLICE INVESTIGATION + BUS TABLET IDLES
            // ---------------------------------------------------------------
            R("police_investigate",  "amb@code_human_police_investigate@idle_a", "idle_a", "police investigating scene", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("police_investigate_b","amb@code_human_police_investigate@idle_b", "idle_b", "police investigating b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bus_pass_tablet_a",   "amb@code_human_in_bus_passenger_idles@male@tablet@idle_a", "idle_a", "tablet on bus idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bus_pass_tablet_b",   "amb@code_human_in_bus_passenger_idles@male@tablet@idle_b", "idle_b", "tablet on bus idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 12) JUNKIE / DRUG ABUSER IDLES
            // ---------------------------------------------------------------
            R("junkie_b",            "anim@amb@drugs_humans@world_human_junkie@male_a@idle_a", "idle_a", "junkie scratching idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("junkie_c",            "anim@amb@drugs_humans@world_human_junkie@male_a@idle_b", "idle_b", "junkie scratching idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("junkie_f_b",          "anim@amb@drugs_humans@world_human_junkie@female_a@idle_a", "idle_a", "junkie scratching female a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 13) MAID / CLEANING / MECHANIC AMBIENT IDLES
            // ---------------------------------------------------------------
            R("maid_clean_a",        "amb@world_human_maid_clean@", "idle_a", "maid cleaning idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // This is the same pair as hammer_idle_a in RegisterMegaExpansion, but with
            // AnimFlag.Loop instead of Default.
            R("mechanic_idle",       "amb@world_human_hammering@male@idle_a", "idle_a", "mechanic/hammering idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("welding_idle_b",      "amb@world_human_welding@male@idle_b", "idle_b", "welding idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("welding_idle_c",      "amb@world_human_welding@male@idle_c", "idle_c", "welding idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // maid_clean_a just above asks for clip idle_a inside the dictionary ending in @. This
            // row instead names a dictionary with idle_a appended. The strings differ, so
            // RegisterEntry receives two distinct pairs.
            R("clean_window_idle",   "amb@world_human_maid_clean@idle_a", "idle_a", "cleaning idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 14) HEIST/PREP CARRY + PLANNING AMBIENT LOOPS
            // ---------------------------------------------------------------
            R("box_carry_2",         "anim@heists@box_carry@", "walk", "carry box walk loop", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // box_carry_2, this row and box_carry_run share anim@heists@box_carry@ with box_carry
            // from RegisterMegaExpansion, picking clips walk, drop, run and idle. Only drop is a
            // fixed 2500 ms one-shot.
            R("box_drop",            "anim@heists@box_carry@", "drop", "drop carried box", 2500);
            R("ornate_bag_pickup",   "anim@heists@ornate_bank@bag_pickup", "bag_pickup", "ornate bag pickup full", 3500);
            R("ornate_smash_grab",   "anim@heists@ornate_bank@", "loot_low", "smash & grab loot", 3500);
            R("fleeca_vault_idle",   "anim@heists@fleeca_bank@scope_out_bank", "var_a_male_idle", "scope bank vault idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("biolab_idle",         "anim@heists@biolab@", "idle_a", "biolab idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("humane_lab_idle",     "anim@heists@humane_lab@", "idle_a", "humane lab idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("prison_break_idle",   "anim@heists@prison_heist@", "idle_a", "prison heist idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("stack_money_loop",    "anim@scripted@stand@stack_money", "stack_money_idle", "stack cash idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 15) PLAYER-TO-PLAYER INTERACTION (give / take / receive)
            // ---------------------------------------------------------------
            R("mp_hand_off",         "mp_common", "givetake1_a", "hand object off (giver)", 3000);
            // The give and take clips are split by role: the description marks _a as the giver and
            // _b as the receiver in each givetake pair, and both sides run 3000 ms.
            R("mp_hand_take",        "mp_common", "givetake1_b", "take handed object (receiver)", 3000);
            R("mp_hand_off_2",       "mp_common", "givetake2_a", "hand off variant", 3000);
            R("mp_hand_take_2",      "mp_common", "givetake2_b", "take handed variant", 3000);
            R("holdup_face",         "mp_am_hold_up", "holdup_victim_20s", "hold-up victim hands up", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("holdup_back",         "mp_am_hold_up", "purchase_beerbox_shopkeeper", "shopkeeper hold-up", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 16) EXTRA DANCES & CELEBRATION
            // ---------------------------------------------------------------
            R("dance_solo_male",     "anim@mp_player_intcelebrationmale@dance_club", "dance_club", "solo club dance (male)", 6000);
            R("dance_solo_female",   "anim@mp_player_intcelebrationfemale@dance_club", "dance_club", "solo club dance (female)", 6000);
            R("bum_sleep",           "amb@world_human_bum_slumped@male@laying_on_left_side@idle_a", "idle_a", "bum sleeping on left idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bum_sleep_r",         "amb@world_human_bum_slumped@male@laying_on_right_side@idle_a", "idle_a", "bum sleeping on right idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bum_drink_idle_a",    "amb@world_human_bum_standing@drink@male@idle_a", "idle_a", "bum drinking idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bum_drink_idle_b",    "amb@world_human_bum_standing@drink@male@idle_b", "idle_b", "bum drinking idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bum_freeway_idle_a",  "amb@world_human_bum_freeway@male@idle_a", "idle_a", "freeway bum sign idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bum_freeway_idle_b",  "amb@world_human_bum_freeway@male@idle_b", "idle_b", "freeway bum sign idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // get_pumped in RegisterAll and celebrate in RegisterRampageFriendlyAliases use this
            // same pair with 4000 and 4200 ms. The three keys differ only in duration.
            R("cheer_pumped",        "anim@mp_player_intcelebrationmale@get_pumped", "get_pumped", "pumped cheer", 3500);
            R("armoured_idle",       "random@armoured", "idle_a", "armored truck guard idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("security_van_idle",   "random@security_van@enter", "idle_a", "security van idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("hooker_dealer",       "amb@world_human_prostitute@dealer", "base", "hooker negotiating", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // scared_idle in RegisterMegaExpansion registers this same pair with the same Loop
            // flag.
            R("car_pass_idle_a",     "amb@code_human_in_car_passenger_idles@male@scared@idle_a", "idle_a", "scared passenger a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("car_pass_idle_b",     "amb@code_human_in_car_passenger_idles@male@scared@idle_b", "idle_b", "scared passenger b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("atm_idle_c",          "amb@prop_human_atm@male@idle_c", "idle_c", "ATM idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("atm_f_idle",          "amb@prop_human_atm@female@base", "base", "ATM use (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 17) MORE GENERIC WALKING STYLES (complete the MOVE_M/F battery)
            // ---------------------------------------------------------------
            R("walk_bag_a",          "anim@move_m@bag_carry", "idle", "walk carrying bag", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_injured",        "MOVE_M@INJURED@GENERIC", "idle", "injured limp walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_arrogant",       "MOVE_M@ARROGANT@A", "idle", "arrogant walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // The trailing @ makes this dictionary string differ from MOVE_M@TOUGH_GUY used by
            // walk_tough, so this file passes them on as two separate pairs.
            R("walk_cocky",          "MOVE_M@TOUGH_GUY@", "idle", "cocky walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_chichi",         "MOVE_F@CHICHI", "idle", "chichi walk (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_pose",           "MOVE_F@POSH", "idle", "posh walk (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_business_b",     "MOVE_M@BUSINESS@B", "idle", "business walk b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_business_c",     "MOVE_M@BUSINESS@C", "idle", "business walk c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_money",          "MOVE_M@MONEY", "idle", "money walk strut", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_shadyped",       "MOVE_M@SHADYPED@A", "idle", "shady ped walk", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("walk_acro",           "MOVE_M@FEMME@", "idle", "femme walk variant", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("idle_drunk",          "MOVE_M@DRUNK@DRUNKVERY", "idle", "drunk idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("idle_tough_alt",      "MOVE_M@TOUGH_GUY@ARMED", "idle", "armed tough guy idle", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 18) WEAPON RELOAD + INTIMIDATION STANCES
            // ---------------------------------------------------------------
            R("pistol_reload",       "weapons@pistol@", "reload_aim", "reload pistol", 2500);
            R("rifle_reload",        "weapons@rifle@hi@", "reload_aim", "reload rifle", 2500);
            R("smg_reload",          "weapons@submg@", "reload_aim", "reload SMG", 2500);
            R("pistol_holster",      "reaction@intimidation@1h", "intro", "holster pistol", 2500);
            // This row has the same pair and duration as pistol_holster just above; only the
            // intent key and description differ.
            R("intimidate_1h_intro", "reaction@intimidation@1h", "intro", "1h intimidation intro", 2500);
            R("intimidate_2h_intro", "reaction@intimidation@2h", "intro", "2h intimidation intro", 2500);
            R("intimidate_1h_idle",  "reaction@intimidation@1h", "idle", "1h intimidation idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("intimidate_2h_idle",  "reaction@intimidation@2h", "idle", "2h intimidation idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("cower_face",          "cower", "cower", "cower face hands", 4000);

            // ---------------------------------------------------------------
            // 19) COMMON PHOTO POSES (male + female)
            // ---------------------------------------------------------------
            R("photo_snap",          "anim@mp_player_intcelebrationmale@photography", "photography", "snap photo (male)", 3500);
            R("photo_snap_f",        "anim@mp_player_intcelebrationfemale@photography", "photography", "snap photo (female)", 3500);

            // ---------------------------------------------------------------
            // 20) FITNESS
            // ---------------------------------------------------------------
            R("flex_double",         "amb@world_human_muscle_flex@arms_in_front@idle_a", "idle_a", "double biceps flex idle a", 3000);

            // ---------------------------------------------------------------
            // 21) DRUG / SEATED POSES
            // ---------------------------------------------------------------
            R("snort_line_male",     "anim@amb@drugs_humans@world_human_drug_dealer_hard@male_a@idle_a", "idle_a", "snort/dealer idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // junkie_a in RegisterAll passes this same dictionary and clip as a loop, so two keys
            // share it.
            R("inject_full",         "anim@amb@drugs_humans@world_human_junkie@male_a@base", "base", "inject pose", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("phonebook_a",         "amb@prop_human_seat_chair@female@base", "base", "sit chair (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("seat_chair_male",     "amb@prop_human_seat_chair@male@base", "base", "sit chair (male)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("seat_chair_idle_a",   "amb@prop_human_seat_chair@male@idle_a", "idle_a", "sit chair idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("seat_chair_idle_b",   "amb@prop_human_seat_chair@male@idle_b", "idle_b", "sit chair idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("seat_chair_f_a",      "amb@prop_human_seat_chair@female@idle_a", "idle_a", "sit chair female idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bench_sit_male",      "amb@world_human_bench_drink@male@idle_b", "idle_b", "bench sit drink idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bench_seated",        "amb@world_human_bench_seated@male@base", "base", "sit on bench (male)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("bench_seated_f",      "amb@world_human_bench_seated@female@base", "base", "sit on bench (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 20b) MORE MALE/FEMALE INTROS & AMBIENT CLASSICS
            // ---------------------------------------------------------------
            R("mp_intro_male_a",     "mp_intro_seq@", "intro_male_a", "intro stance male a", 3500);
            R("mp_intro_male_b",     "mp_intro_seq@", "intro_male_b", "intro stance male b", 3500);
            R("mp_intro_female_a",   "mp_intro_seq@", "intro_female_a", "intro stance female a", 3500);
            // Mirror poses reuse the camera base pairs from RegisterAll as -1 Loop rows, where the
            // camera versions run a fixed 5000 ms.
            R("pose_mirror_male",    "amb@world_human_pose_camera@male@base", "base", "pose for camera/mirror (male)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("pose_mirror_female",  "amb@world_human_pose_camera@female@base", "base", "pose for camera/mirror (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // This row re-registers the male freakout pair at 4500 ms; freakout in RegisterAll
            // uses 5000 ms for the same pair.
            R("anger_outburst",      "anim@mp_player_intcelebrationmale@freakout", "freakout", "angry freakout outburst", 4500);
            R("anger_outburst_f",    "anim@mp_player_intcelebrationfemale@freakout", "freakout", "angry freakout outburst (female)", 4500);
            R("celebration_jump",    "anim@mp_player_intcelebrationmale@arms_in_the_air", "arms_in_the_air", "victory jump (male)", 3500);
            R("celebration_jump_f",  "anim@mp_player_intcelebrationfemale@arms_in_the_air", "arms_in_the_air", "victory jump (female)", 3500);
            // wait_impatient and the next row repeat the stand_impatient idle_a and idle_b pairs
            // from RegisterMegaExpansion under new keys, with identical Loop settings.
            R("wait_impatient",      "amb@world_human_stand_impatient@male@no_sign@idle_a", "idle_a", "wait tapping foot", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("wait_check_watch",    "amb@world_human_stand_impatient@male@no_sign@idle_b", "idle_b", "wait checking watch", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // street_race_idle in RegisterMegaExpansion already registers the grid_1 idle_b pair;
            // this key adds the same loop, and the next row adds clip idle_c.
            R("car_lean_idle_b",     "random@street_race@grid_1", "idle_b", "car lean idle b", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("car_lean_idle_c",     "random@street_race@grid_1", "idle_c", "car lean idle c", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("formal_stand",        "amb@world_human_guard_stand@male@base", "base", "formal standing stance", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("formal_stand_f",      "amb@world_human_guard_stand@female@base", "base", "formal standing (female)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // stack_money_loop earlier in this method passes the same pair and flags.
            R("scripted_stand_a",    "anim@scripted@stand@stack_money", "stack_money_idle", "scripted counting money", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("kiss_passionate",     "anim@mp_player_intcelebrationmale@blow_kiss", "blow_kiss", "blow kiss passionate", 3000);
            R("kiss_passionate_f",   "anim@mp_player_intcelebrationfemale@blow_kiss", "blow_kiss", "blow kiss passionate (female)", 3000);
            R("stance_aggressive",   "anim@mp_player_intcelebrationmale@destroy_em", "destroy_em", "destroy them aggressive", 3500);
            R("stance_aggressive_f", "anim@mp_player_intcelebrationfemale@destroy_em", "destroy_em", "destroy them aggressive (female)", 3500);
            // This row reuses the cocky pair at 4000 ms; cocky in RegisterAll gives 4500 ms.
            R("intim_thug_stare",    "anim@mp_player_intcelebrationmale@cocky", "cocky", "thug stare intimidation", 4000);
            R("thinking_idle",       "anim@mp_player_intcelebrationmale@day_dream", "day_dream", "thinking idle", 4500);
            R("thinking_idle_f",     "anim@mp_player_intcelebrationfemale@day_dream", "day_dream", "thinking idle (female)", 4500);
            R("flirt_alt",           "anim@mp_player_intcelebrationmale@flirt", "flirt", "flirty pose alt", 3500);
            R("flirt_alt_f",         "anim@mp_player_intcelebrationfemale@flirt", "flirt", "flirty pose alt (female)", 3500);

            // ---------------------------------------------------------------
            // 22) HEIST FINALE & PREP IDLES
            // ---------------------------------------------------------------
            R("heist_finale_drone",  "anim@heists@finale_drone@", "idle", "finale drone idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("biolab_finale_idle",  "anim@heists@biolab_finale", "idle_a", "biolab finale idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("prison_heist_ig8",    "anim@heists@prison_heistig8_jet_grab@", "idle", "prison heist ig8", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("heist_corona_a",      "anim@heists@heist_corona@", "idle_a", "heist corona idle a", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 23) PLAYER STANCE AIM
            // ---------------------------------------------------------------
            R("aim_pistol_static",   "weapons@pistol@", "fire_med", "aim pistol stance", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // Aim stances take the fire_med clip of the weapon dictionaries as a -1 Loop, while
            // the reload rows take reload_aim at 2500 ms.
            R("aim_rifle_static",    "weapons@rifle@hi@", "fire_med", "aim rifle stance", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // prostitute_idle in RegisterAll passes this same pair with the same Loop flag.
            R("stroll_block",        "amb@world_human_prostitute@idle_a@idle_a", "idle_a", "stroll the block", -1, OtbAnimDispatcher.AnimFlag.Loop);

            // ---------------------------------------------------------------
            // 24) FINAL MISC POSES
            // ---------------------------------------------------------------
            R("ear_to_cup",          "gestures@m@standing@casual", "gesture_easy_now_soft", "cup hand to ear", 2500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("stretch_arms_up",     "amb@world_human_yoga@male@base", "base_a", "stretch arms up", 4000);
            R("stretch_side",        "amb@world_human_yoga@male@base", "base_c", "stretch side bend", 4000);
            // guard_stand_idle_a in RegisterMegaExpansion passes the same pair, so two keys name
            // one looping guard idle.
            R("arms_behind_back",    "amb@world_human_guard_stand@male@idle_a", "idle_a", "arms behind back guard idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("goof_dance",          "anim@mp_player_intcelebrationmale@drunk_donut", "drunk_donut", "goofy drunk dance", 5000);
            R("goof_dance_f",        "anim@mp_player_intcelebrationfemale@drunk_donut", "drunk_donut", "goofy drunk dance (female)", 5000);
            R("lean_on_door",        "amb@world_human_leaning@male@wall@back@base", "base", "lean on door (re-use wall lean)", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // hang_out_arms_x in RegisterAll registers this same dictionary and clip as a loop.
            R("idle_arms_crossed",   "amb@world_human_hang_out_street@female_arms_crossed@base", "base", "arms crossed idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("greet_dap_extended",  "mp_ped_interaction", "handshake_guy_a", "extended dap greeting", 3500);
            R("greet_hug_extended",  "mp_ped_interaction", "hugs_guy_a", "extended hug greeting", 4500);
            R("greet_high_five_b",   "mp_ped_interaction", "high_five_a_guy_a", "high-five b", 2500);
            R("blow_kiss_m_alt",     "anim@mp_player_intupperair_kiss", "idle_c", "blow kiss alt c", 2500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // Like the gestures, this row sets both AnimFlag.UpperBody and upperBodyOnly, but with
            // a longer 3500 ms.
            R("point_forward_long",  "anim@mp_point", "task", "long point forward", 3500, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("box_carry_run",       "anim@heists@box_carry@", "run", "carry box run", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("ko_intro",            "anim@deathmatch_intros@unarmed", "intro_male_unarmed_e", "DM intro e", 3500);
        }

        /// <summary>
        /// Intent-style aliases that resolve to dict+clip pairs.
        /// </summary>
        private static void RegisterRampageFriendlyAliases()
        {
            // Several keys in this method are the same strings InferRampageIntent returns
            // (stripper_dance, pole_dance, chin_ups, toilet, meditation, arrest and others), so
            // rows bridged from PedAnimList.txt register under the same intent names as these
            // built-in pairs. This row reuses the stripper_06 pair at 6500 ms with Default flags.
            R("stripper_dance", "mini@strip_club@idles@stripper@base", "stripper_idle_06", "stripper-style dance", 6500);
            // This row passes a fixed 8500 ms together with AnimFlag.Loop. In this method it is
            // the only row that gives both a finite duration and the loop flag.
            R("pole_dance",     "mini@strip_club@pole_dance@pole_dance1", "pd_dance_01", "pole dance loop", 8500, OtbAnimDispatcher.AnimFlag.Loop);
            // push_ups and sit_ups repeat pushup_loop and situp_loop from RegisterAll.
            // InferRampageIntent names its bridged rows pushup and situp instead, so those rows do
            // not land under these two keys.
            R("push_ups",       "amb@world_human_push_ups@male@base", "base", "pushups", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("sit_ups",        "amb@world_human_sit_ups@male@base", "base", "situps", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // chin_ups and pull_ups are one pair under two keys. Only chin_ups matches the key
            // InferRampageIntent returns for chin-up and pull-up rows.
            R("chin_ups",       "amb@prop_human_muscle_chin_ups@male@base", "base", "chin ups / pull ups", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("pull_ups",       "amb@prop_human_muscle_chin_ups@male@base", "base", "pull ups / chin ups", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("celebrate",      "anim@mp_player_intcelebrationmale@get_pumped", "get_pumped", "celebrate and get hyped", 4200);
            R("you_cant_stop_me","anim@mp_player_intcelebrationmale@u_mad_bro", "u_mad_bro", "you cannot stop me taunt", 3800);
            R("hamlet",         "anim@mp_player_intcelebrationmale@mind_blown", "mind_blown", "dramatic theatrical reaction", 3600);
            R("had_enough",     "gestures@m@standing@casual", "gesture_damn", "fed-up / had enough gesture", 2400, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("wondering_when", "gestures@m@standing@casual", "gesture_when", "wondering when gesture", 2200, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // This row and thanks below send the same full-body celebration pair with
            // AnimFlag.UpperBody and upperBodyOnly true. The celebration rows in RegisterAll leave
            // both settings at their defaults.
            R("great_i_wanted_to","anim@mp_player_intcelebrationmale@thumbs_up", "thumbs_up", "great / that's what I wanted", 2600, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // This row adds the idle_a clip of the finger dictionary. RegisterMegaExpansion
            // already registers its idle_b and idle_c clips.
            R("middle_finger",  "anim@mp_player_intupperfinger", "idle_a", "middle finger / flip off", 3600, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            R("pee",            "anim@scripted@island@special_peds@party_guy@", "take_a_piss_male", "pee / take a piss", 4500);
            R("toilet",         "anim@amb@nightclub@lazlow@lo_toilet@", "lowtoilet_base_laz", "toilet idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("meditation",     "amb@world_human_yoga@male@base", "base_b", "meditation / yoga pose", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("electrocution",  "missfbi3_electrocute", "electrocute_both_loop_player", "electrocution reaction", 4500);
            R("stun_fire",      "weapons@pistol@stun_gun", "fire_med", "stun-gun firing pose", 2200, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // arrest_kneel in RegisterAll passes the same kneeling pair and Loop flag.
            R("arrest",         "random@arrests", "kneeling_arrest_idle", "arrest / kneeling custody pose", -1, OtbAnimDispatcher.AnimFlag.Loop);
            // This intent key and suicide_pill below were already sent from RegisterMegaExpansion
            // with 3000 and 2500 ms. These calls come later and carry 3500 and 3000 ms.
            R("suicide_pistol", "mp_suicide", "pistol", "pistol suicide pose", 3500);
            R("suicide_pill",   "mp_suicide", "pill", "pill suicide pose", 3000);
            R("showering",      "mp_safehouseshower@male@", "male_shower_idle_a", "showering idle", -1, OtbAnimDispatcher.AnimFlag.Loop);
            R("waving_arms",    "random@prisoner_lift", "arms_waving", "wave arms overhead", 4500);
            R("thanks",         "anim@mp_player_intcelebrationmale@thumbs_up", "thumbs_up", "thanks / appreciation", 2600, OtbAnimDispatcher.AnimFlag.UpperBody, true);
            // InferRampageIntent files lay, sleep and sunbathe rows under lay_down, which is a
            // different key from this one.
            R("layed_down",     "missheistdocks2aig_11@base", "base", "lay down on the ground", -1, OtbAnimDispatcher.AnimFlag.Loop);
        }
        /// <summary>
        /// Single funnel for built-in rows: it builds an AnimEntry from the arguments and passes it
        /// to RegisterEntry. The defaults let short rows omit the last three values. For example, R
        /// with cheering, a dictionary, base and a description becomes durationMs -1,
        /// AnimFlag.Default and upperBodyOnly false. The empty catch drops any row whose
        /// construction or registration throws, and the calling method carries on with the next
        /// row.
        /// </summary>
        private static void R(string intent, string dict, string clip,
            string desc, int durationMs = -1,
            OtbAnimDispatcher.AnimFlag flags = OtbAnimDispatcher.AnimFlag.Default,
            bool upperBodyOnly = false)
        {
            try {
                var e = new OtbAnimDispatcher.AnimEntry(intent, dict, clip, desc, durationMs, flags, upperBodyOnly);
                OtbAnimDispatcher.RegisterEntry(e);
            } catch { }
        }

        /// <summary>
        /// Load user-defined animations from optional catalog files in the
        /// OnTheBlock_Anims folder next to the ini file, so users can add
        /// vanilla GTA V dict+clip pairs without rebuilding the DLL.
        /// </summary>
        public static void LoadUserJson()
        {
            // The outer try ends the load quietly on any failure that no inner block catches, such
            // as ReadAllText throwing on catalog.json. In that case LoadRampageBridge is not
            // reached.
            try
            {
                // This is the fallback when the ini path cannot be resolved. A relative scripts
                // folder makes the catalog folder resolve against the process's current directory.
                string _iniDir = "scripts";
                try {
                    string _ip = LSL.ResolveIniPath();
                    // GetDirectoryName returns null for a null path, which the ?? turns into
                    // scripts. For a bare file name it returns an empty string, which is kept, and
                    // the catalog folder then lands directly under the current directory.
                    _iniDir = System.IO.Path.GetDirectoryName(_ip) ?? "scripts";
                } catch {}
                // Both catalog formats, the guide files and the bridge cache all live in this one
                // folder.
                var dir = System.IO.Path.Combine(_iniDir, "OnTheBlock_Anims");
                // CreateDirectory returns without error when the folder already exists, so this
                // can run on every load. If it fails, the later File.Exists checks simply find
                // nothing.
                try { System.IO.Directory.CreateDirectory(dir); } catch {}
                // The guide writes the README and template only when they are missing, so a user's
                // edits to them survive later loads.
                try { WriteUserCatalogGuide(dir); } catch {}
                var tsv = System.IO.Path.Combine(dir, "catalog.tsv");
                // catalog.tsv takes precedence. When it exists, catalog.json is never read, even
                // if both files are present.
                if (System.IO.File.Exists(tsv)) {
                    // A TSV failure is logged, and the bridge still runs because each step has its
                    // own try.
                    try { LoadTsv(tsv); } catch (Exception e) { try { OtbCrashTrail.Log("AnimLib.tsv.fail", e.Message); } catch {} }
                    try { LoadRampageBridge(dir, _iniDir); } catch (Exception e) { try { OtbCrashTrail.Log("AnimLib.rampage.fail", e.Message); } catch {} }
                    return;
                }
                var json = System.IO.Path.Combine(dir, "catalog.json");
                // With no TSV and no JSON file, only the bridge runs.
                if (!System.IO.File.Exists(json)) {
                    try { LoadRampageBridge(dir, _iniDir); } catch (Exception e) { try { OtbCrashTrail.Log("AnimLib.rampage.fail", e.Message); } catch {} }
                    return;
                }
                // The whole file is read into one string because ParseJsonArray walks a single
                // string with an index.
                string raw = System.IO.File.ReadAllText(json);
                // A file holding only whitespace counts as no catalog, so only the bridge runs.
                if (string.IsNullOrWhiteSpace(raw)) {
                    try { LoadRampageBridge(dir, _iniDir); } catch (Exception e) { try { OtbCrashTrail.Log("AnimLib.rampage.fail", e.Message); } catch {} }
                    return;
                }
                // This counts only rows handed to RegisterEntry; skipped objects are not included.
                int loaded = 0;
                try {
                    // Tiny inline JSON parse: we look for objects with intent/dict/clip.
                    // To keep this dependency-free, we delegate to a very loose parser:
                    // each top-level entry must contain `"intent":"X"`, `"dict":"Y"`, `"clip":"Z"`.
                    var matches = ParseJsonArray(raw);
                    // Each parsed object is a string dictionary that ignores key case, so keys
                    // written as Intent or DICT are found too.
                    foreach (var m in matches) {
                        // A missing intent falls back to custom, so several objects without an
                        // intent all register under that one name. A missing desc becomes (user).
                        var intent = m.TryGetValue("intent", out var iv) ? iv : "custom";
                        var dict = m.TryGetValue("dict", out var dv) ? dv : "";
                        var clip = m.TryGetValue("clip", out var cv) ? cv : "";
                        var desc = m.TryGetValue("desc", out var dsv) ? dsv : "(user)";
                        int ms = -1;
                        // ms stays -1 only when the key is absent. When the key is present,
                        // int.TryParse writes its result even on failure, so ms given as abc
                        // leaves ms at 0, not -1. A JSON number such as 2000 arrives as the text
                        // 2000 and parses normally.
                        if (m.TryGetValue("ms", out var mv)) int.TryParse(mv, out ms);
                        int flagsInt = 0;
                        // flags follows the same rule and defaults to 0. The integer is later cast
                        // to AnimFlag with no range check, so any number is passed through.
                        if (m.TryGetValue("flags", out var fv)) int.TryParse(fv, out flagsInt);
                        bool ub = false;
                        // Only the exact text true or 1 turns upper-body on; True, yes or a
                        // missing key leave it false. An unquoted JSON true reaches here as the
                        // trimmed text true.
                        if (m.TryGetValue("ub", out var uv)) ub = (uv == "true" || uv == "1");
                        // Objects that lack a dict or a clip are skipped before any entry is
                        // built, and they are not counted.
                        if (string.IsNullOrEmpty(dict) || string.IsNullOrEmpty(clip)) continue;
                        // This uses the same constructor as R, so user rows and built-in rows
                        // become the same kind of entry.
                        var e = new OtbAnimDispatcher.AnimEntry(intent, dict, clip, desc, ms, (OtbAnimDispatcher.AnimFlag)flagsInt, ub);
                        OtbAnimDispatcher.RegisterEntry(e);
                        loaded++;
                    }
                } catch {}
                // The count is logged after the loop's catch, so it is recorded even when an
                // exception cut the loop short. n=0 also appears when the file parsed into no
                // usable objects.
                try { OtbCrashTrail.Log("AnimLib.userJson.loaded", "n=" + loaded); } catch {}
                // The bridge runs after JSON loading, as it does in the other branches.
                try { LoadRampageBridge(dir, _iniDir); } catch (Exception e) { try { OtbCrashTrail.Log("AnimLib.rampage.fail", e.Message); } catch {} }
            }
            catch {}
        }

        /// <summary>
        /// Seeds the catalog folder with a README and a sample TSV. Each file is written only if it
        /// does not exist yet, and every failure is swallowed, so an unwritable folder just means
        /// no guide files.
        /// </summary>
        private static void WriteUserCatalogGuide(string dir)
        {
            try {
                if (string.IsNullOrEmpty(dir)) return;
                var readme = System.IO.Path.Combine(dir, "README.txt");
                if (!System.IO.File.Exists(readme)) {
                    var sb = new StringBuilder();
                    sb.AppendLine("OnTheBlock custom animation catalog");
                    sb.AppendLine();
                    sb.AppendLine("This folder lets you add extra vanilla GTA V animation dict/clip pairs without editing the DLL.");
                    sb.AppendLine("Do not paste or ship decompiled trainer code here. Use animation names from vanilla GTA V, public docs, or your own testing.");
                    sb.AppendLine();
                    sb.AppendLine("Fast path:");
                    sb.AppendLine("1. Copy catalog_template.tsv to catalog.tsv.");
                    sb.AppendLine("2. Add one row per animation using tab-separated columns:");
                    sb.AppendLine("   intent    dict    clip    desc    ms    flags    ub");
                    sb.AppendLine("3. Restart GTA V. SHVDN loads scripts only at game launch.");
                    sb.AppendLine();
                    sb.AppendLine("Column notes:");
                    sb.AppendLine("- intent: short natural-language action key, e.g. call_phone, pose_camera, hands_up.");
                    sb.AppendLine("- dict / clip: vanilla GTA V animation dictionary and clip.");
                    sb.AppendLine("- desc: short label shown to the LLM/action resolver.");
                    sb.AppendLine("- ms: duration in milliseconds, or -1 for a loop.");
                    // These numbers are what LoadTsv casts to AnimFlag. BuildRampageBridgeCache
                    // writes 1 for its -1 rows and 0 for timed ones, matching the values this line
                    // gives.
                    sb.AppendLine("- flags: numeric AnimFlag value. 0 = default, 1 = loop, 2 = upper body.");
                    sb.AppendLine("- ub: true if upper-body-only should be preferred.");
                    sb.AppendLine();
                    sb.AppendLine("JSON is also supported as catalog.json for small hand-edited lists.");
                    System.IO.File.WriteAllText(readme, sb.ToString());
                }
                // The sample is named catalog_template.tsv, not catalog.tsv, so LoadUserJson does
                // not load it. The README tells users to copy it under the loaded name.
                var tsv = System.IO.Path.Combine(dir, "catalog_template.tsv");
                if (!System.IO.File.Exists(tsv)) {
                    var sb = new StringBuilder();
                    // The column order matches the indexes LoadTsv reads: intent, dict, clip,
                    // desc, ms, flags, ub.
                    sb.AppendLine("intent\tdict\tclip\tdesc\tms\tflags\tub");
                    // The sample rows show both shapes: -1 with flag 1 for loops, or a positive
                    // millisecond value with flag 0 for timed poses. ub is false in every sample
                    // row.
                    sb.AppendLine("call_phone\tamb@world_human_stand_mobile@male@call@base\tbase\ttalk on phone loop\t-1\t1\tfalse");
                    sb.AppendLine("text_phone\tamb@world_human_stand_mobile@male@text@base\tbase\ttext on phone loop\t-1\t1\tfalse");
                    sb.AppendLine("pose_camera\tamb@world_human_pose_camera@male@base\tbase\tpose for camera\t5000\t0\tfalse");
                    sb.AppendLine("hands_up\trandom@arrests@busted\tidle_b\thands up surrender\t-1\t1\tfalse");
                    sb.AppendLine("count_money\tanim@amb@business@bgen@bgen_no_work@\tleaning_phone_both_hands_idle_a_inspector\tcount cash\t4000\t0\tfalse");
                    System.IO.File.WriteAllText(tsv, sb.ToString());
                }
            } catch {}
        }

        /// <summary>
        /// Adds rows from an external PedAnimList.txt by way of a TSV cache in the catalog folder.
        /// If the cache exists it is loaded and the source list is not looked at, so deleting
        /// rampage_bridge_cache.tsv is what makes the next load rebuild it. scriptsDir is the ini
        /// folder passed by LoadUserJson and serves only to find the game root.
        /// </summary>
        private static void LoadRampageBridge(string dir, string scriptsDir)
        {
            try {
                if (string.IsNullOrEmpty(dir)) return;
                string cachePath = System.IO.Path.Combine(dir, "rampage_bridge_cache.tsv");
                // On a cache hit the method loads and returns before searching for the source
                // list.
                if (System.IO.File.Exists(cachePath)) {
                    LoadTsv(cachePath);
                    try { OtbCrashTrail.Log("AnimLib.rampage.cache", cachePath); } catch {}
                    return;
                }

                // The search returns null when neither location has the file, which ends the
                // bridge with no rows and no cache.
                string src = FindRampageAnimList(scriptsDir);
                if (string.IsNullOrEmpty(src) || !System.IO.File.Exists(src)) return;

                // Bridge the external PedAnimList.txt as a local runtime catalog
                // cache instead of registering its rows statically.
                BuildRampageBridgeCache(src, cachePath);
                // Existence is checked again because BuildRampageBridgeCache deletes the cache
                // when building throws.
                if (System.IO.File.Exists(cachePath)) LoadTsv(cachePath);
            } catch {}
        }

        /// <summary>
        /// Looks for PedAnimList.txt in two fixed folders under the game root and returns the first
        /// path that exists, or null.
        /// </summary>
        private static string FindRampageAnimList(string scriptsDir)
        {
            try {
                string gameRoot = null;
                try {
                    if (!string.IsNullOrEmpty(scriptsDir)) {
                        // The game root is taken as the parent of the scripts folder.
                        // Directory.GetParent first resolves a relative path against the current
                        // directory, so the default scripts folder makes the current directory the
                        // root.
                        var parent = System.IO.Directory.GetParent(scriptsDir);
                        if (parent != null) gameRoot = parent.FullName;
                    }
                } catch {}
                // The current directory is used when scriptsDir is empty, when it has no parent,
                // or when GetParent throws.
                if (string.IsNullOrEmpty(gameRoot)) gameRoot = System.IO.Directory.GetCurrentDirectory();

                string p1 = System.IO.Path.Combine(gameRoot, "RampageFiles", "Lists", "PedAnimList.txt");
                // The first location wins; the second is checked only when the first file is
                // absent.
                if (System.IO.File.Exists(p1)) return p1;

                string p2 = System.IO.Path.Combine(gameRoot, "menyooStuff", "PedAnimList.txt");
                if (System.IO.File.Exists(p2)) return p2;
            } catch {}
            return null;
        }

        /// <summary>
        /// Streams the source list line by line and writes a TSV in LoadTsv's column layout. Each
        /// line passes through TryParseRampageRow, LooksLikeUsableRampageAnim, a duplicate check
        /// that ignores case, InferRampageIntent and a per-intent cap. It then gets its duration
        /// and flag from IsLikelyLoop and a cleaned description from HumanizeRampageText.
        /// </summary>
        private static void BuildRampageBridgeCache(string sourcePath, string cachePath)
        {
            // The counter is declared outside the try so the log line after the loop can read it.
            int written = 0;
            try {
                // dict@clip keys are compared ignoring case, so rows differing only in letter case
                // are written once.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var perIntentCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // The false argument opens the cache for overwrite, so any older file at this path
                // is replaced rather than appended to.
                using (var sr = new System.IO.StreamReader(sourcePath))
                using (var sw = new System.IO.StreamWriter(cachePath, false, Encoding.UTF8)) {
                    // The header starts with # so that LoadTsv skips it when reading the cache
                    // back.
                    sw.WriteLine("# intent\tdict\tclip\tdesc\tms\tflags\tub");
                    string line;
                    while ((line = sr.ReadLine()) != null) {
                        // The cache holds at most 30000 written rows. Reading stops there, and the
                        // rest of the source is ignored.
                        if (written >= 30000) break;
                        string dict, clip;
                        if (!TryParseRampageRow(line, out dict, out clip)) continue;
                        if (!LooksLikeUsableRampageAnim(dict, clip)) continue;
                        // For example, dict amb@world_human_smoking@male@male_a@base with clip
                        // base gives the key amb@world_human_smoking@male@male_a@base@base.
                        string key = dict + "@" + clip;
                        if (seen.Contains(key)) continue;
                        // The key is recorded before the per-intent cap below is checked, so a row
                        // skipped by the cap is still marked as seen.
                        seen.Add(key);

                        string intent = InferRampageIntent(dict, clip);
                        int cnt;
                        perIntentCount.TryGetValue(intent, out cnt);
                        // Each intent takes at most 800 rows. TryGetValue leaves cnt at 0 for an
                        // intent not seen before, so that intent's first row passes with cnt 0 and
                        // stores 1.
                        if (cnt >= 800) continue; // prevent one alias drowning out others.
                        perIntentCount[intent] = cnt + 1;

                        // Loop-like rows get -1 and flag 1; all others get a fixed 4500 ms and
                        // flag 0. In the smoking example, the first matching check in
                        // InferRampageIntent is smok, so the intent is smoke. IsLikelyLoop then
                        // finds base, so the row becomes smoke, -1, 1.
                        int ms = IsLikelyLoop(dict, clip) ? -1 : 4500;
                        int flags = (ms < 0) ? 1 : 0;
                        // HumanizeRampageText turns tabs and other separators into spaces, so the
                        // description cannot add extra TSV columns. In the smoking example it
                        // reads rampage list amb world human smoking male male a base base.
                        string desc = "rampage list " + HumanizeRampageText(dict + " " + clip);
                        // dict and clip cannot contain tabs because TryParseRampageRow split on
                        // them, so they stay in their own columns. The ub column is written as
                        // false for every bridged row.
                        sw.WriteLine(intent + "\t" + dict + "\t" + clip + "\t" + desc + "\t" + ms + "\t" + flags + "\tfalse");
                        written++;
                    }
                }
                // The build count is logged only when the whole pass finished without throwing.
                try { OtbCrashTrail.Log("AnimLib.rampage.built", "n=" + written); } catch {}
            } catch {
                // On any exception the partial cache is deleted, so LoadRampageBridge never loads
                // a half-written file and the next load builds the cache afresh. The using blocks
                // have already closed the writer by the time this runs.
                try { if (System.IO.File.Exists(cachePath)) System.IO.File.Delete(cachePath); } catch {}
            }
        }

        /// <summary>
        /// Reads the first two whitespace-separated tokens of a list line as dict and clip,
        /// ignoring any further tokens. It returns false for blank lines, # comments, lines with
        /// fewer than two tokens, a dict shorter than 3 characters or a clip shorter than 2. For
        /// example, amb@world_human_bbq@male@base, then spaces, base and extra, gives dict
        /// amb@world_human_bbq@male@base and clip base.
        /// </summary>
        private static bool TryParseRampageRow(string line, out string dict, out string clip)
        {
            // The out values are set to empty first, so callers never see null when the method
            // returns false.
            dict = ""; clip = "";
            try {
                if (string.IsNullOrWhiteSpace(line)) return false;
                line = line.Trim();
                if (line.StartsWith("#")) return false;
                // Both spaces and tabs split the line, and RemoveEmptyEntries collapses runs of
                // them, so alignment padding in the list does not create empty tokens.
                string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) return false;
                dict = parts[0].Trim();
                clip = parts[1].Trim();
                if (dict.Length < 3 || clip.Length < 2) return false;
                if (dict.Contains("\t") || clip.Contains("\t")) return false;
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Keeps body animations from the list. Exclusions are tested first, then three keyword
        /// groups, and anything matching neither returns false. Matching uses substrings of
        /// lowercased text, so words in either the dictionary or the clip count.
        /// </summary>
        private static bool LooksLikeUsableRampageAnim(string dict, string clip)
        {
            try {
                // Null inputs become empty strings so the lowercase calls cannot throw.
                string d = (dict ?? "").ToLowerInvariant();
                string c = (clip ?? "").ToLowerInvariant();
                string both = d + " " + c;

                // Camera-export entries are dropped whatever else they contain.
                if (both.Contains("exportcamera") || both.Contains("camera-") || both.Contains("camera_")) return false;
                // These clip prefixes are rejected even when the dictionary would pass the keyword
                // checks. For example, a world_human dictionary with clip prop_x returns false.
                if (c.StartsWith("prop_") || c.StartsWith("p_") || c.StartsWith("cs_") || c.StartsWith("csb_")) return false;
                // Only the clip is tested for these prefixes; a dictionary starting the same way
                // is not rejected here.
                if (c.StartsWith("player_") || c.StartsWith("vehicle_") || c.StartsWith("veh_")) return false;

                // Skip facial/eye dicts; they are not body animations.
                if (d.StartsWith("facials@") || d.Contains("@facials")) return false;

                // Scenario and gesture families are accepted at once. For example,
                // anim@mp_player_intupperfinger with clip idle_a passes because it contains
                // mp_player.
                if (HasAny(both, "world_human", "mp_player", "gesture", "gestures@",
                                 "celebration", "code_human", "random@", "mugging",
                                 "shop_robbery")) return true;
                // Action words such as dance, phone or cower are accepted next.
                if (HasAny(both, "dance", "phone", "text", "call", "cower", "arrest",
                                 "busted", "handsup", "surrender", "smok", "drink",
                                 "dealer", "prostitut")) return true;
                // The last group is broad. Words like idle, sit, lay and pose are matched as
                // substrings, so they also count when they appear inside longer names.
                if (HasAny(both, "fight", "punch", "kick", "slap", "kiss", "hug",
                                 "pose", "lean", "sit", "lay", "idle", "point",
                                 "wave", "clap", "salute")) return true;
            } catch {}
            return false;
        }

        /// <summary>
        /// Picks an intent key for a bridged row by testing the lowercased dict and clip against
        /// keyword checks in a fixed order. The first hit is returned, and rampage_action is used
        /// when nothing matches. The order settles overlaps: a row containing both text and phone
        /// becomes text_phone, and one containing both finger and pee becomes middle_finger.
        /// </summary>
        private static string InferRampageIntent(string dict, string clip)
        {
            try {
                string s = (dict + " " + clip).ToLowerInvariant();
                // This is the first check, so a row that mentions both text and phone ends here
                // rather than at call_phone.
                if (HasAny(s, "text", "sms")) return "text_phone";
                if (HasAny(s, "phone", "call", "mobile")) return "call_phone";
                // Stripper rows are caught before the general dance check below. For example,
                // mini@strip_club@idles@stripper@base with clip stripper_idle_01 returns
                // stripper_dance.
                if (HasAny(s, "stripper", "strip_club", "private_dance")) return "stripper_dance";
                if (HasAny(s, "pole_dance", "poledance")) return "pole_dance";
                // Any remaining dance row lands here, under the generic key dance.
                if (s.Contains("dance")) return "dance";
                // These checks return pushup and situp, not the push_ups and sit_ups alias keys.
                if (HasAny(s, "push_up", "pushup", "push ups")) return "pushup";
                if (HasAny(s, "sit_up", "situp", "sit ups")) return "situp";
                if (HasAny(s, "chin_up", "chinups", "chin ups", "pull_up", "pullup", "pull ups")) return "chin_ups";
                if (HasAny(s, "toilet", "bathroom", "lo_toilet")) return "toilet";
                if (HasAny(s, "meditat", "yoga")) return "meditation";
                if (HasAny(s, "electrocute", "electrocution")) return "electrocution";
                if (HasAny(s, "stun_gun", "stun gun", "taser")) return "stun_fire";
                // Both words are required here, so a row containing suicide alone falls through to
                // the later checks.
                if (s.Contains("suicide") && s.Contains("pistol")) return "suicide_pistol";
                if (s.Contains("suicide") && s.Contains("pill")) return "suicide_pill";
                if (s.Contains("shower")) return "showering";
                if (HasAny(s, "arms_waving", "waving_arms")) return "waving_arms";
                if (HasAny(s, "thumbs_up", "thanks")) return "thanks";
                // finger and bird are plain substrings, and they are checked before the shorter
                // words pee and piss further down.
                if (HasAny(s, "middle_finger", "finger", "bird")) return "middle_finger";
                if (HasAny(s, "take_a_piss", "peeing", "piss", "pee")) return "pee";
                if (s.Contains("cower")) return "cower";
                if (s.Contains("arrest")) return "arrest";
                if (HasAny(s, "busted", "handsup", "surrender")) return "hands_up";
                if (HasAny(s, "mugging", "robbery", "stickup")) return "rob";
                if (s.Contains("smok")) return "smoke";
                if (s.Contains("drink")) return "drink";
                if (s.Contains("dealer")) return "drug_dealer";
                if (s.Contains("prostitut")) return "prostitute_idle";
                if (s.Contains("slap")) return "slap";
                if (s.Contains("kiss")) return "kiss";
                if (s.Contains("hug")) return "hug";
                if (s.Contains("fight")) return "fight";
                if (s.Contains("punch")) return "punch";
                if (s.Contains("kick")) return "kick";
                // From here on, single common words decide the key. pose comes before sit, so a
                // row containing both becomes pose_camera.
                if (s.Contains("pose")) return "pose_camera";
                if (s.Contains("lean")) return "lean_wall";
                if (s.Contains("sit")) return "sit";
                if (HasAny(s, "lay", "sleep", "sunbathe")) return "lay_down";
                if (s.Contains("point")) return "point_at";
                if (s.Contains("wave")) return "wave_hello";
                if (s.Contains("clap")) return "clap";
                if (s.Contains("salute")) return "salute";
                // gesture is the last check, so a gesture row that also contains point or wave
                // takes that more specific key. For example, gestures@m@standing@casual with clip
                // gesture_point returns point_at.
                if (s.Contains("gesture")) return "gesture";
            } catch {}
            // This fallback key covers rows that passed LooksLikeUsableRampageAnim but matched no
            // check here. Like every other key, it is held to the 800-row cap.
            return "rampage_action";
        }

        /// <summary>
        /// Guesses whether a bridged row should loop from substrings in dict plus clip. Any of
        /// base, idle, loop, world_human, stand, lean or sit marks it as a loop. For example, the
        /// gestures@m@standing@casual dictionary makes every clip under it -1 with flag 1, because
        /// standing contains stand. A thrown exception counts as not a loop.
        /// </summary>
        private static bool IsLikelyLoop(string dict, string clip)
        {
            try {
                string s = (dict + " " + clip).ToLowerInvariant();
                return HasAny(s, "base", "idle", "loop", "world_human", "stand", "lean", "sit");
            } catch { return false; }
        }

        /// <summary>
        /// Substring test shared by the heuristics above: it returns true on the first needle found
        /// and false for empty text. string.Contains is ordinal and case-sensitive, which is why
        /// each caller lowercases first. Empty or null needles are skipped so they cannot match
        /// everything.
        /// </summary>
        private static bool HasAny(string text, params string[] needles)
        {
            try {
                if (string.IsNullOrEmpty(text)) return false;
                foreach (var n in needles) {
                    if (!string.IsNullOrEmpty(n) && text.Contains(n)) return true;
                }
            } catch {}
            return false;
        }

        private static string HumanizeRampageText(string text)
        {
            try {
                if (string.IsNullOrEmpty(text)) return "";
                var sb = new StringBuilder(text.Length);
                foreach (char ch in text) {
                    if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
                    else sb.Append(' ');
                }
                return sb.ToString().Trim().ToLowerInvariant();
            } catch { return text ?? ""; }
        }
        /// <summary>
        /// Tiny JSON object-array parser. RAW is expected to be exactly
        /// `[{...},{...}]`. Use the very small subset needed (no nested
        /// objects, no arrays inside). Returns a list of dicts of string→string.
        /// </summary>
        private static List<Dictionary<string,string>> ParseJsonArray(string raw)
        {
            // The method always returns a list, possibly empty. A parse error ends the work
            // through the catch, and the objects added so far are kept.
            var result = new List<Dictionary<string,string>>();
            try {
                int i = 0;
                while (i < raw.Length && raw[i] != '[') i++;
                // Everything before the first [ is skipped; if the text has no [ at all, the
                // result is empty.
                if (i >= raw.Length) return result;
                i++;
                // Between objects, whitespace and commas are skipped, and any other stray
                // character is stepped over one at a time until the next { or ]. For example, text
                // starting with [ followed by one object with intent wave, dict d, clip c and ms
                // 2000 yields one dictionary whose values are all strings, ms included.
                while (i < raw.Length) {
                    // Skip whitespace and commas
                    while (i < raw.Length && (raw[i]==' '||raw[i]=='\n'||raw[i]=='\r'||raw[i]=='\t'||raw[i]==',')) i++;
                    // A ] ends the array, and text after it is never examined.
                    if (i >= raw.Length || raw[i] == ']') break;
                    if (raw[i] != '{') { i++; continue; }
                    i++; // consume {
                    // Keys are compared ignoring case, and a repeated key keeps its last value
                    // because the indexer assignment below overwrites it.
                    var obj = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                    while (i < raw.Length && raw[i] != '}') {
                        while (i < raw.Length && (raw[i]==' '||raw[i]=='\n'||raw[i]=='\r'||raw[i]=='\t'||raw[i]==',')) i++;
                        // If the text ends inside an object, this index is out of range. The outer
                        // catch then stops parsing, and the objects completed before it are
                        // returned.
                        if (raw[i] == '}') break;
                        // A character other than a quote where a key should start is skipped, so a
                        // malformed key is dropped one character at a time instead of failing the
                        // parse.
                        if (raw[i] != '"') { i++; continue; }
                        // ReadQuoted leaves i just past the closing quote of the key.
                        string key = ReadQuoted(raw, ref i);
                        // skip colon
                        while (i < raw.Length && (raw[i]==' '||raw[i]==':'||raw[i]=='\n'||raw[i]=='\r'||raw[i]=='\t')) i++;
                        // Spaces and colons were skipped just above, so the value starts here; any
                        // number of colons is accepted.
                        string val = "";
                        if (raw[i] == '"') {
                            val = ReadQuoted(raw, ref i);
                        } else {
                            // numeric / bool / unquoted — read until , or }
                            var sb = new StringBuilder();
                            // Unquoted values run up to a comma, a closing brace or a line break,
                            // and are then trimmed. For example, ms, a colon, 2000 and a closing
                            // brace stores ms as 2000 and stops at the brace. A nested object or
                            // array is read as plain text up to the same stop characters.
                            while (i < raw.Length && raw[i] != ',' && raw[i] != '}' && raw[i] != '\n' && raw[i] != '\r') {
                                sb.Append(raw[i]); i++;
                            }
                            val = sb.ToString().Trim();
                        }
                        obj[key] = val;
                    }
                    // Consuming the closing brace makes the next pass start after this object.
                    if (i < raw.Length && raw[i] == '}') i++;
                    // An empty object adds nothing to the result.
                    if (obj.Count > 0) result.Add(obj);
                }
            } catch {}
            return result;
        }

        /// <summary>
        /// TSV format: one animation per line, columns separated by tabs:
        ///   intent  dict  clip  desc  ms  flags  ub
        /// (header line starting with # is skipped)
        /// </summary>
        private static void LoadTsv(string path)
        {
            // n counts registered rows and is logged after the catch, so a read failure still
            // records how many rows made it in.
            int n = 0;
            try {
                // The same loader reads both catalog.tsv and the bridge cache.
                using (var sr = new System.IO.StreamReader(path)) {
                    string line;
                    while ((line = sr.ReadLine()) != null) {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Lines starting with # are comments or the cache header. The check runs
                        // on the untrimmed line, so a # after leading spaces does not count as a
                        // comment here.
                        if (line.StartsWith("#"))             continue;
                        // Only tabs split a line, so spaces stay inside a column and descriptions
                        // keep their words. Empty columns are kept in place, so an empty desc does
                        // not shift ms into its slot.
                        var parts = line.Split(new[] { '\t' });
                        // intent, dict and clip must be present; the later columns fall back to
                        // defaults when missing.
                        if (parts.Length < 3) continue;
                        // The intent is taken as written, including an empty string, and it is not
                        // trimmed.
                        string intent = parts[0];
                        string dict   = parts[1];
                        string clip   = parts[2];
                        string desc   = parts.Length > 3 ? parts[3] : "";
                        // ms is -1 only when the column is missing. A column that is present but
                        // not numeric becomes 0, because TryParse writes 0 on failure. For
                        // example, the call_phone sample row parses to -1, while a row with x in
                        // that column gives 0.
                        int    ms     = -1; if (parts.Length > 4) int.TryParse(parts[4], out ms);
                        // Flags follow the same rule and are cast to AnimFlag without a range
                        // check.
                        int    flg    = 0;  if (parts.Length > 5) int.TryParse(parts[5], out flg);
                        // ub accepts exactly true or 1, and the comparison is case-sensitive.
                        bool   ub     = false; if (parts.Length > 6) ub = (parts[6] == "true" || parts[6] == "1");
                        // Rows with an empty dict or clip column are skipped and not counted.
                        if (string.IsNullOrEmpty(dict) || string.IsNullOrEmpty(clip)) continue;
                        var e = new OtbAnimDispatcher.AnimEntry(intent, dict, clip, desc, ms, (OtbAnimDispatcher.AnimFlag)flg, ub);
                        OtbAnimDispatcher.RegisterEntry(e);
                        n++;
                    }
                }
            } catch {}
            try { OtbCrashTrail.Log("AnimLib.tsv.loaded", "n=" + n); } catch {}
        }

        /// <summary>
        /// Reads a JSON string that starts at the opening quote at raw[i], and leaves i just after
        /// the closing quote. If raw[i] is not a quote it returns an empty string and leaves i
        /// unchanged. An unterminated string runs to the end of raw and returns whatever was read.
        /// </summary>
        private static string ReadQuoted(string raw, ref int i)
        {
            if (raw[i] != '"') return "";
            i++;
            var sb = new StringBuilder();
            while (i < raw.Length && raw[i] != '"') {
                if (raw[i] == '\\' && i + 1 < raw.Length) {
                    var c = raw[i + 1];
                    switch (c) {
                        case '"':  sb.Append('"');  break;
                        case '\\': sb.Append('\\'); break;
                        case '/':  sb.Append('/');  break;
                        case 'n':  sb.Append('\n'); break;
                        case 't':  sb.Append('\t'); break;
                        default:   sb.Append(c);    break;
                    }
                    // Skips both the backslash and the character it escapes.
                    i += 2;
                    continue;
                }
                sb.Append(raw[i]);
                i++;
            }
            // Steps past the closing quote only when one was found before the end of the text.
            if (i < raw.Length) i++;
            return sb.ToString();
        }
    }
}
