/*
 * Turns a line of player speech into at most one NPC command intent by matching fixed phrases.
 * Detect lowercases and trims the text and strips trailing punctuation. It works out whether the
 * line is a send-to-talk request, then returns None for question openers, a trailing question mark
 * or any negation fragment. Otherwise it walks ordered phrase groups and returns the first that
 * matches, so when a phrase sits in two groups the earlier group's intent is the one returned. All
 * phrase tests go through ContainsPhrase, which requires word boundaries on both sides. The only
 * state is two read-only arrays.
 */
using System;

namespace RaldaLia
{
    internal static class OtbCommandFastPath
    {
        /// <summary>
        /// These are matched with plain Contains anywhere in the text, not only at the start. For
        /// example, "follow me i'm not playing" returns None. Each entry ends in a space, so a
        /// fragment at the very end of the trimmed text, such as a final "don't", is not caught.
        /// </summary>
        private static readonly string[] NegationPrefixes = new string[]
        {
            "don't ", "dont ", "do not ", "never ",
            "i'm not ", "im not ", "i am not ",
            "you're not ", "youre not ",
            "stop trying to ", "quit trying to ",
            "why would i ", "why would you ",
        };

        /// <summary>
        /// These are matched only at the start of the normalized text. A match makes Detect return
        /// None unless the line is also a send-to-talk request.
        /// </summary>
        private static readonly string[] QuestionStarters = new string[]
        {
            "you wanna ", "you want to ", "would you ",
            "could you ", "can you ", "what if you ",
            "how about you ", "do you want to ", "do you wanna ",
        };

        /// <summary>
        /// None is returned both when nothing matched and when the phrasing was rejected as a
        /// question or a negation.
        /// </summary>
        public enum Intent
        {
            None = 0,
            FollowMe,
            EnterVehicle,
            WaitHere,
            WalkAway,
            CommandShoot,
            CommandHoldFire,
            CommandDismiss,
            GiveWeapon,
            SquareUp,
            SlapTarget,
            PunchTarget,
            KickTarget,
            SpitTarget,
            ShoveTarget,
            HugTarget,
            HandshakeTarget,
            DapTarget,
            HighFiveTarget,
            SendToTalk,
            StealVehicle,
            DriveToWaypoint,
            DriveFaster,
            DriveSlower,
            DrawWeapon,
            AimWeapon,
            HolsterWeapon,
        }

        /// <summary>
        /// Callers get one intent per call and no record of which phrase matched. For example, "Yo,
        /// follow me and hop in!" becomes "yo, follow me and hop in". It is not send-to-talk, has
        /// no question or negation, and misses the driving and weapon groups. It hits "follow me",
        /// and IsEnterVehicleCommand finds "hop in", so it returns EnterVehicle.
        /// </summary>
        public static Intent Detect(string text)
        {
            // Null, empty or whitespace-only input returns None without further work.
            if (string.IsNullOrWhiteSpace(text)) return Intent.None;
            string s = text.Trim().ToLowerInvariant();
            // The question mark is recorded before TrimEnd removes it. Otherwise "follow me?"
            // would look like a plain command.
            bool endsWithQuestion = s.EndsWith("?");
            // Strip trailing punctuation so "turn around." matches "turn around".
            s = s.TrimEnd('.', '!', '?', ',', ' ', '\t');

            // Send-TO-TALK detection runs FIRST before the question-bail,
            // so "would you go talk to him?" still routes as send-to-talk.
            bool isSendToTalk = IsSendToTalkCommand(s);

            // "can you go talk to him" starts with "can you " but returns SendToTalk, because
            // isSendToTalk is already true and skips this bail.
            foreach (var prefix in QuestionStarters)
            {
                if (s.StartsWith(prefix) && !isSendToTalk) return Intent.None;
            }
            // A trailing '?' rejects any other line, so "follow me?" returns None.
            if (endsWithQuestion && !isSendToTalk) return Intent.None;
            // This runs before the SendToTalk return, so negation beats send-to-talk: "don't go
            // talk to him" returns None.
            foreach (var neg in NegationPrefixes)
            {
                if (s.Contains(neg)) return Intent.None;
            }

            // Send-to-talk outranks every phrase group below. "go ask him to kill them" returns
            // SendToTalk, not CommandShoot.
            if (isSendToTalk)
            {
                return Intent.SendToTalk;
            }

            // The driving groups come before follow-me, so "let's go speed up" returns DriveFaster
            // even though "let's go" is a follow phrase.
            if (ContainsPhrase(s, "drive faster")
             || ContainsPhrase(s, "go faster")
             || ContainsPhrase(s, "speed up")
             || ContainsPhrase(s, "punch it")
             || ContainsPhrase(s, "floor it")
             || ContainsPhrase(s, "step on it")
             || ContainsPhrase(s, "get us out of here")
             || ContainsPhrase(s, "lose them")
             || ContainsPhrase(s, "drive drive drive"))
                return Intent.DriveFaster;

            // Bare "chill" is handled later as an exact-match WaitHere word, and "chill out" as
            // CommandHoldFire. Only "chill on the driving" lands here.
            if (ContainsPhrase(s, "slow down")
             || ContainsPhrase(s, "drive slower")
             || ContainsPhrase(s, "chill on the driving")
             || ContainsPhrase(s, "take it easy")
             || ContainsPhrase(s, "ease up"))
                return Intent.DriveSlower;

            // The text is only classified here. Nothing in this method looks up a waypoint.
            if (ContainsPhrase(s, "drive to my waypoint")
             || ContainsPhrase(s, "go to my waypoint")
             || ContainsPhrase(s, "take me to my waypoint")
             || ContainsPhrase(s, "take us to my waypoint")
             || ContainsPhrase(s, "follow the gps")
             || ContainsPhrase(s, "follow my gps")
             || ContainsPhrase(s, "take us there")
             || ContainsPhrase(s, "take me there"))
                return Intent.DriveToWaypoint;

            // Checked before GiveWeapon, whose "take this ..." phrases name a gun. "take this car"
            // stops here.
            if (ContainsPhrase(s, "steal that car")
             || ContainsPhrase(s, "steal this car")
             || ContainsPhrase(s, "jack that car")
             || ContainsPhrase(s, "jack this car")
             || ContainsPhrase(s, "carjack that")
             || ContainsPhrase(s, "take that car")
             || ContainsPhrase(s, "take this car")
             || ContainsPhrase(s, "grab that car")
             || ContainsPhrase(s, "grab this car")
             || ContainsPhrase(s, "we need a car")
             || ContainsPhrase(s, "go get us a car")
             || ContainsPhrase(s, "get us a car"))
                return Intent.StealVehicle;

            // Weapon commands are checked before follow-me.
            if (ContainsPhrase(s, "put your gun away")
             || ContainsPhrase(s, "put the gun away")
             || ContainsPhrase(s, "holster that")
             || ContainsPhrase(s, "holster your gun")
             || ContainsPhrase(s, "stand down with the gun")
             || ContainsPhrase(s, "lower your weapon"))
                return Intent.HolsterWeapon;

            // "point your gun at" needs a boundary after "at", so "point your gun at him" matches
            // but "point your gun attentively" does not.
            if (ContainsPhrase(s, "aim at him")
             || ContainsPhrase(s, "aim at her")
             || ContainsPhrase(s, "aim at that")
             || ContainsPhrase(s, "keep the gun on him")
             || ContainsPhrase(s, "keep the gun on her")
             || ContainsPhrase(s, "point your gun at"))
                return Intent.AimWeapon;

            // Reached only when no holster or aim phrase matched earlier in the same line.
            if (ContainsPhrase(s, "draw your weapon")
             || ContainsPhrase(s, "draw your gun")
             || ContainsPhrase(s, "pull your gun out")
             || ContainsPhrase(s, "pull out your gun")
             || ContainsPhrase(s, "show your gun")
             || ContainsPhrase(s, "brandish your gun")
             || ContainsPhrase(s, "get your gun out"))
                return Intent.DrawWeapon;

            // Short entries such as "on me" and "fall in" match anywhere with word boundaries, so
            // any line containing them as whole words counts as follow-me.
            if (ContainsPhrase(s, "follow me") || ContainsPhrase(s, "come with me")
             || ContainsPhrase(s, "come on with me") || ContainsPhrase(s, "roll with me")
             || ContainsPhrase(s, "ride with me") || ContainsPhrase(s, "walk with me")
             || ContainsPhrase(s, "stick with me") || ContainsPhrase(s, "stay with me")
             || ContainsPhrase(s, "tag along") || ContainsPhrase(s, "post up with me")
             || ContainsPhrase(s, "let's roll") || ContainsPhrase(s, "lets roll")
             || ContainsPhrase(s, "let's ride") || ContainsPhrase(s, "lets ride")
             || ContainsPhrase(s, "let's move") || ContainsPhrase(s, "lets move")
             || ContainsPhrase(s, "let's go") || ContainsPhrase(s, "lets go")
             || ContainsPhrase(s, "on me") || ContainsPhrase(s, "with me twin")
             || ContainsPhrase(s, "with me cuh") || ContainsPhrase(s, "fall in"))
            {
                // A follow phrase together with a vehicle phrase becomes EnterVehicle. For
                // example, "let's go hop in" returns EnterVehicle.
                if (IsEnterVehicleCommand(s)) return Intent.EnterVehicle;
                return Intent.FollowMe;
            }

            // Vehicle phrases without a follow phrase still return EnterVehicle, and before
            // WaitHere. "get in the car and stay here" returns EnterVehicle.
            if (IsEnterVehicleCommand(s))
            {
                return Intent.EnterVehicle;
            }

            // The one-word commands use exact equality on the normalized text. "Stop!" becomes
            // "stop" and matches, but "stop that" does not.
            if (ContainsPhrase(s, "wait here") || ContainsPhrase(s, "stay here")
             || ContainsPhrase(s, "stay right there") || ContainsPhrase(s, "stay put")
             || ContainsPhrase(s, "hold up here") || ContainsPhrase(s, "post up here")
             || ContainsPhrase(s, "hold this corner") || ContainsPhrase(s, "don't move")
             || ContainsPhrase(s, "dont move") || s == "stop" || s == "hold up"
             || s == "freeze" || s == "chill" || s == "wait")
            {
                return Intent.WaitHere;
            }

            // Checked before hold-fire, so "stand down then shoot him" returns CommandShoot.
            if (ContainsPhrase(s, "kill him")
             || ContainsPhrase(s, "kill her")
             || ContainsPhrase(s, "kill them")
             || ContainsPhrase(s, "drop him")
             || ContainsPhrase(s, "drop her")
             || ContainsPhrase(s, "light him up")
             || ContainsPhrase(s, "light her up")
             || ContainsPhrase(s, "light them up")
             || ContainsPhrase(s, "smoke him")
             || ContainsPhrase(s, "smoke her")
             || ContainsPhrase(s, "smoke that")
             || ContainsPhrase(s, "blast him")
             || ContainsPhrase(s, "blast her")
             || ContainsPhrase(s, "blast that")
             || ContainsPhrase(s, "shoot him")
             || ContainsPhrase(s, "shoot her")
             || ContainsPhrase(s, "shoot that")
             || ContainsPhrase(s, "hit that target")
             || ContainsPhrase(s, "lay him down")
             || ContainsPhrase(s, "off that"))
            {
                return Intent.CommandShoot;
            }

            // "stand down" alone lands here. "stand down with the gun" was already taken by the
            // holster group.
            if (ContainsPhrase(s, "fall back")
             || ContainsPhrase(s, "hold fire")
             || ContainsPhrase(s, "stop shooting")
             || ContainsPhrase(s, "stop firing")
             || ContainsPhrase(s, "don't shoot")
             || ContainsPhrase(s, "dont shoot")
             || ContainsPhrase(s, "stand down")
             || ContainsPhrase(s, "we good")
             || ContainsPhrase(s, "chill out"))
            {
                return Intent.CommandHoldFire;
            }

            // Challenges addressed to the NPC itself, as opposed to the target-directed melee
            // groups that follow.
            if (ContainsPhrase(s, "square up")
             || ContainsPhrase(s, "run the fade")
             || ContainsPhrase(s, "catch a fade")
             || ContainsPhrase(s, "catch this fade")
             || ContainsPhrase(s, "let's fight")
             || ContainsPhrase(s, "lets fight")
             || ContainsPhrase(s, "fight me")
             || ContainsPhrase(s, "throw hands")
             || ContainsPhrase(s, "put your hands up")
             || ContainsPhrase(s, "we can fight")
             || ContainsPhrase(s, "we can box")
             || ContainsPhrase(s, "box me")
             || ContainsPhrase(s, "one on one")
             || ContainsPhrase(s, "run it then"))
            {
                return Intent.SquareUp;
            }

            // "slap the" and "smack the" catch phrasings such as "slap the guy" without listing
            // each noun.
            if (ContainsPhrase(s, "slap him")
             || ContainsPhrase(s, "slap her")
             || ContainsPhrase(s, "slap that")
             || ContainsPhrase(s, "slap the")
             || ContainsPhrase(s, "smack him")
             || ContainsPhrase(s, "smack her")
             || ContainsPhrase(s, "smack that")
             || ContainsPhrase(s, "smack the")
             || ContainsPhrase(s, "bitch slap"))
            {
                return Intent.SlapTarget;
            }

            // Any phrase that also appears in an earlier group resolves to that earlier intent
            // before this group is reached.
            if (ContainsPhrase(s, "punch him")
             || ContainsPhrase(s, "punch her")
             || ContainsPhrase(s, "punch that")
             || ContainsPhrase(s, "punch the")
             || ContainsPhrase(s, "sock him")
             || ContainsPhrase(s, "sock her")
             || ContainsPhrase(s, "deck him")
             || ContainsPhrase(s, "deck her")
             || ContainsPhrase(s, "knock him out")
             || ContainsPhrase(s, "knock her out")
             || ContainsPhrase(s, "knock that guy out")
             || ContainsPhrase(s, "knock that dude out")
             || ContainsPhrase(s, "knock that nigga out")
             || ContainsPhrase(s, "knock that fool out")
             || ContainsPhrase(s, "lay him out")
             || ContainsPhrase(s, "lay her out")
             || ContainsPhrase(s, "lay him down")
             || ContainsPhrase(s, "drop him")
             || ContainsPhrase(s, "drop her")
             || ContainsPhrase(s, "beat his ass")
             || ContainsPhrase(s, "beat her ass")
             || ContainsPhrase(s, "beat him up")
             || ContainsPhrase(s, "beat her up")
             || ContainsPhrase(s, "whoop his ass")
             || ContainsPhrase(s, "whoop her ass")
             || ContainsPhrase(s, "tune him up")
             || ContainsPhrase(s, "rough him up")
             || ContainsPhrase(s, "rough her up")
             || ContainsPhrase(s, "fuck him up")
             || ContainsPhrase(s, "fuck her up"))
            {
                return Intent.PunchTarget;
            }

            // Same target-word pattern as slap and punch: him, her, that, the.
            if (ContainsPhrase(s, "kick him")
             || ContainsPhrase(s, "kick her")
             || ContainsPhrase(s, "kick that")
             || ContainsPhrase(s, "kick the")
             || ContainsPhrase(s, "boot him")
             || ContainsPhrase(s, "boot her"))
            {
                return Intent.KickTarget;
            }

            // Only the "spit on ..." form counts. A bare "spit" does not match.
            if (ContainsPhrase(s, "spit on him")
             || ContainsPhrase(s, "spit on her")
             || ContainsPhrase(s, "spit on that")
             || ContainsPhrase(s, "spit on the"))
            {
                return Intent.SpitTarget;
            }

            // Push and shove map to the same intent.
            if (ContainsPhrase(s, "shove him")
             || ContainsPhrase(s, "shove her")
             || ContainsPhrase(s, "push him")
             || ContainsPhrase(s, "push her"))
            {
                return Intent.ShoveTarget;
            }

            // Social-command vocabulary, checked before the dismiss check below.
            if (ContainsPhrase(s, "hug him")
             || ContainsPhrase(s, "hug her")
             || ContainsPhrase(s, "hug that")
             || ContainsPhrase(s, "give him a hug")
             || ContainsPhrase(s, "give her a hug"))
            {
                // Checked before dismiss and walk-away, so a hug request on the same line wins.
                return Intent.HugTarget;
            }

            // "handshake" matches as a whole word on its own.
            if (ContainsPhrase(s, "shake his hand")
             || ContainsPhrase(s, "shake her hand")
             || ContainsPhrase(s, "shake hands")
             || ContainsPhrase(s, "handshake"))
            {
                return Intent.HandshakeTarget;
            }

            // "dap em up" is the only entry without a him/her/that target.
            if (ContainsPhrase(s, "give him dap")
             || ContainsPhrase(s, "give her dap")
             || ContainsPhrase(s, "dap him")
             || ContainsPhrase(s, "dap her")
             || ContainsPhrase(s, "dap that")
             || ContainsPhrase(s, "dap em up"))
            {
                return Intent.DapTarget;
            }

            // The hyphen is not a word character, so "high-five him" keeps its boundaries. Both
            // spellings are listed because matching is exact.
            if (ContainsPhrase(s, "high five him")
             || ContainsPhrase(s, "high five her")
             || ContainsPhrase(s, "high-five him")
             || ContainsPhrase(s, "high-five her"))
            {
                return Intent.HighFiveTarget;
            }

            // "you can go" is a whole phrase here. "let's go" was already taken by follow-me
            // earlier.
            if (ContainsPhrase(s, "you're done")
             || ContainsPhrase(s, "youre done")
             || ContainsPhrase(s, "you're dismissed")
             || ContainsPhrase(s, "youre dismissed")
             || ContainsPhrase(s, "dismissed")
             || ContainsPhrase(s, "beat it")
             || ContainsPhrase(s, "we cool dip")
             || ContainsPhrase(s, "we cool now")
             || ContainsPhrase(s, "you can dip")
             || ContainsPhrase(s, "you can go")
             || ContainsPhrase(s, "thanks bruh")
             || ContainsPhrase(s, "thank you bruh"))
            {
                return Intent.CommandDismiss;
            }

            // Checked after dismiss, so a line holding both kinds of phrase returns
            // CommandDismiss.
            if (ContainsPhrase(s, "get out my face")
             || ContainsPhrase(s, "get out of my face")
             || ContainsPhrase(s, "fuck off")
             || ContainsPhrase(s, "walk away")
             || ContainsPhrase(s, "leave me alone")
             || ContainsPhrase(s, "step off")
             || ContainsPhrase(s, "get lost"))
            {
                return Intent.WalkAway;
            }

            // This is the last group. Its "take this ..." phrases name a weapon, so they don't
            // overlap the earlier "take this car".
            if (ContainsPhrase(s, "take this gun")
             || ContainsPhrase(s, "take this piece")
             || ContainsPhrase(s, "take this strap")
             || ContainsPhrase(s, "take my pistol")
             || ContainsPhrase(s, "take my gun")
             || ContainsPhrase(s, "here strap up")
             || ContainsPhrase(s, "grab a piece")
             || ContainsPhrase(s, "i got you covered take this"))
            {
                return Intent.GiveWeapon;
            }

            // No group matched.
            return Intent.None;
        }

        // Detects send-TO-TALK commands. These reference a THIRD party
        // ("him", "her", "his number", "that guy", etc.) and convey intent
        // to talk to them, not to the speaker.
        private static bool IsSendToTalkCommand(string s)
        {
            // Detect can pass an empty string when the input was only punctuation. For example,
            // "?!" trims to "", which returns false here.
            if (string.IsNullOrEmpty(s)) return false;

            // Must reference a third person, so "go talk to me" doesn't route here.
            bool hasThirdPersonRef =
                ContainsPhrase(s, "him") || ContainsPhrase(s, "her")
             || ContainsPhrase(s, "his number") || ContainsPhrase(s, "her number")
             || ContainsPhrase(s, "their number") || ContainsPhrase(s, "that number")
             || ContainsPhrase(s, "them") || ContainsPhrase(s, "that guy")
             || ContainsPhrase(s, "that dude") || ContainsPhrase(s, "that man")
             || ContainsPhrase(s, "that woman") || ContainsPhrase(s, "that lady")
             || ContainsPhrase(s, "that girl") || ContainsPhrase(s, "that person")
             || ContainsPhrase(s, "that ped") || ContainsPhrase(s, "over there")
             || ContainsPhrase(s, "the guy") || ContainsPhrase(s, "the dude")
             || ContainsPhrase(s, "the man") || ContainsPhrase(s, "the woman")
             || ContainsPhrase(s, "the lady") || ContainsPhrase(s, "the girl")
             || ContainsPhrase(s, "the person");
            // Lone "he", "she" or "they" are not in the reference list. "you heard what that guy
            // said" passes through "that guy"; "did you hear what he said" stops here.
            if (!hasThirdPersonRef) return false;

            // The player relaying what a third party said, or telling the
            // NPC to go confront them, also counts as send-to-talk.
            bool isQuestionAboutThem =
                ContainsPhrase(s, "did you hear what") || ContainsPhrase(s, "you heard what")
             || ContainsPhrase(s, "hear what he said") || ContainsPhrase(s, "hear what she said")
             || ContainsPhrase(s, "hear what they said") || ContainsPhrase(s, "heard what he said")
             || ContainsPhrase(s, "heard what she said") || ContainsPhrase(s, "heard what they said")
             || ContainsPhrase(s, "what he said about you")
             || ContainsPhrase(s, "what she said about you")
             || ContainsPhrase(s, "what they said about you")
             || ContainsPhrase(s, "he was talking about you")
             || ContainsPhrase(s, "she was talking about you")
             || ContainsPhrase(s, "they were talking about you")
             || ContainsPhrase(s, "he called you") || ContainsPhrase(s, "she called you")
             || ContainsPhrase(s, "they called you")
             || ContainsPhrase(s, "that guy said") || ContainsPhrase(s, "that dude said")
             || ContainsPhrase(s, "that man said") || ContainsPhrase(s, "that woman said")
             || ContainsPhrase(s, "that lady said") || ContainsPhrase(s, "that girl said")
             || ContainsPhrase(s, "go press") || ContainsPhrase(s, "go check")
             || ContainsPhrase(s, "go confront") || ContainsPhrase(s, "step to him")
             || ContainsPhrase(s, "step to her") || ContainsPhrase(s, "step to them");
            // Relay and confront phrases need no talk verb once a reference passed. In the final
            // expression && binds tighter than ||, so "go up to" and "walk up to" count only
            // alongside one of the listed talk words.
            if (isQuestionAboutThem) return true;

            // Now require the send-to-talk verb.
            return ContainsPhrase(s, "go talk to") || ContainsPhrase(s, "go speak to")
                || ContainsPhrase(s, "go chat with") || ContainsPhrase(s, "go holler at")
                || ContainsPhrase(s, "go holla at") || ContainsPhrase(s, "go say something to")
                || ContainsPhrase(s, "go say what's up to") || ContainsPhrase(s, "go ask")
                || ContainsPhrase(s, "go get her number") || ContainsPhrase(s, "go get his number")
                || ContainsPhrase(s, "go get their number") || ContainsPhrase(s, "go get that number")
                || ContainsPhrase(s, "go up to") && (ContainsPhrase(s, "talk") || ContainsPhrase(s, "ask") || ContainsPhrase(s, "say") || ContainsPhrase(s, "number") || ContainsPhrase(s, "flirt"))
                || ContainsPhrase(s, "walk up to") && (ContainsPhrase(s, "talk") || ContainsPhrase(s, "ask") || ContainsPhrase(s, "say"))
                || ContainsPhrase(s, "get her number") || ContainsPhrase(s, "get his number")
                || ContainsPhrase(s, "get their number") || ContainsPhrase(s, "ask for her number")
                || ContainsPhrase(s, "ask for his number") || ContainsPhrase(s, "ask for their number")
                || ContainsPhrase(s, "go flirt with") || ContainsPhrase(s, "go spit game")
                || ContainsPhrase(s, "shoot your shot") || ContainsPhrase(s, "ask that")
                || ContainsPhrase(s, "ask the") || ContainsPhrase(s, "go tell")
                || ContainsPhrase(s, "tell that") || ContainsPhrase(s, "tell the")
                || ContainsPhrase(s, "go introduce yourself") || ContainsPhrase(s, "introduce yourself to")
                || ContainsPhrase(s, "go see what") || ContainsPhrase(s, "go find out");
        }

        /// <summary>
        /// Used both to upgrade a follow phrase and on its own. "in my car" counts only when "from
        /// my car" is absent, because &amp;&amp; binds tighter than ||.
        /// </summary>
        private static bool IsEnterVehicleCommand(string s)
        {
            // Mirrors the empty-string guard in IsSendToTalkCommand.
            if (string.IsNullOrEmpty(s)) return false;
            return ContainsPhrase(s, "get in my car")
                || ContainsPhrase(s, "get in the car")
                || ContainsPhrase(s, "get in the whip")
                || ContainsPhrase(s, "hop in my car")
                || ContainsPhrase(s, "hop in the car")
                || ContainsPhrase(s, "hop in")
                || ContainsPhrase(s, "jump in my car")
                || ContainsPhrase(s, "jump in the car")
                || ContainsPhrase(s, "jump in")
                || ContainsPhrase(s, "in my whip")
                || ContainsPhrase(s, "in my car") && !ContainsPhrase(s, "from my car")
                || ContainsPhrase(s, "ride shotgun")
                || ContainsPhrase(s, "slide in")
                || ContainsPhrase(s, "passenger seat")
                || ContainsPhrase(s, "get in this")
                || ContainsPhrase(s, "in the back");
        }

        /// <summary>
        /// Ordinal substring search that accepts a hit only if the characters on both sides are not
        /// word characters. For example, with "himself and him" and "him": the hit at 0 fails on
        /// 's', the search resumes at 1, and the hit at 12 ends at 15 = length, so it returns true.
        /// </summary>
        private static bool ContainsPhrase(string haystack, string needle)
        {
            // An empty needle would match at every index, so it is treated as no match.
            if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle)) return false;
            int start = 0;
            while (true)
            {
                int idx = haystack.IndexOf(needle, start, StringComparison.Ordinal);
                if (idx < 0) return false;
                bool leftBoundary = idx == 0 || !IsWordChar(haystack[idx - 1]);
                int end = idx + needle.Length;
                // The end of the text counts as a boundary, just as index 0 does on the left.
                bool rightBoundary = end >= haystack.Length || !IsWordChar(haystack[end]);
                if (leftBoundary && rightBoundary) return true;
                // Advancing by one finds overlapping occurrences. The loop ends once IndexOf
                // returns -1.
                start = idx + 1;
            }
        }

        /// <summary>
        /// The apostrophe counts as a word character, so "you" does not match inside "you're".
        /// Hyphens, commas and spaces are boundaries.
        /// </summary>
        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '\'';
        }
    }
}
