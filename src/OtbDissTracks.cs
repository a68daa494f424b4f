/*
 * Generates rival-crew and player diss tracks, posts them to the in-game feed, and tracks opp
 * rappers whose deaths set off reaction posts. OnTick runs every tick but tries an opp drop at
 * most every 90 s. TryFireOppTrack then applies a 6-minute global cooldown and a 15-minute
 * per-gang cooldown before handing the work to FireOppTrackInternal on a pool task. The player
 * entry points build a counter track on a background task and may sleep 8 s before firing an opp
 * reply. Lyrics come from AskLlmForDissTrack, with canned bars when it returns nothing. The last
 * opp artist and the registered rappers are shared under _artistLock between background tasks and
 * game-thread callers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using RaldaLia.Compat;

namespace RaldaLia
{
    // ============================================================
    //  DISS TRACK SYSTEM
    //  Rival crew drops a diss track naming the player; LLM writes
    //  the actual bars; the player can answer with counter-tracks.
    // ============================================================
    internal static class OtbDissTracks
    {
        /// <summary>
        /// Master switch read by OnTick, TryFireOppTrack and the public player-diss entry points;
        /// the locate, bounty-mark and rapper-registration paths do not consult it.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Shared source for names, handles, titles and follower counts, drawn on by both the tick
        /// path and the Task.Run workers.
        /// </summary>
        private static readonly Random rng = new Random();

        // Cooldown per opposing gang (don't spam the same set)
        private static int _lastOppTrackAtMs = 0;
        /// <summary>
        /// Last fire time per gang. Keys are case-insensitive, so "ballas" and "Ballas" share one
        /// cooldown. Only TryFireOppTrack reads or writes this map.
        /// </summary>
        private static readonly Dictionary<string, int> _lastByGang = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Global gap between opp drops. The 15-minute per-gang gap is the literal 900000 inside
        /// TryFireOppTrack.
        /// </summary>
        private const int OPP_TRACK_COOLDOWN_MS = 360000; // 6 min

        /// <summary>
        /// Pre-incremented for each track, so the first track gets 1001.
        /// </summary>
        private static int _trackSerial = 1000;

        // ---------- PUBLIC API ----------

        // Called from the OTB tick. Drops an opp track from a beefed gang
        // when the global and per-gang cooldowns allow it.
        public static void TryFireOppTrack()
        {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // Environment.TickCount wraps after about 24.9 days, but the unchecked int subtraction
            // still gives the elapsed time. A stamp of 0 means no track yet, so the first one may
            // fire at once.
            if (_lastOppTrackAtMs != 0 && now - _lastOppTrackAtMs < OPP_TRACK_COOLDOWN_MS) return;
            // Any failure in gang selection is swallowed, so a bad tick simply produces no track.
            try
            {
                // Pick one of the gangs the player is currently beefing with.
                List<string> beefed = null;
                // A throw from the grudge lookup is treated the same as having no beef.
                try { beefed = OtbFactionGrudges.GetActiveBeefedGangs(80); } catch { }
                if (beefed == null || beefed.Count == 0) return;
                // Gangs are picked uniformly at random from the beef list.
                string gang = beefed[rng.Next(beefed.Count)];
                int last;
                // The per-gang check runs after the pick. If the chosen gang is still cooling
                // down, the method returns without trying another gang and without touching the
                // global stamp, so the next tick may pick a different gang and fire.
                if (_lastByGang.TryGetValue(gang, out last) && now - last < 900000) return; // 15 min per gang
                // Both stamps are set before the task starts, so a second call made before the
                // track posts is already blocked.
                _lastByGang[gang] = now;
                _lastOppTrackAtMs = now;
                // The LLM request can take up to 30 s, so it runs on a pool thread instead of the
                // game tick.
                Task.Run(() => FireOppTrackInternal(gang));
            }
            catch { }
        }

        /// <summary>
        /// Builds one opp track end to end: name, handle, title, stream link, bars, feed post,
        /// artist registration and a player notice. It runs only on background threads, either from
        /// TryFireOppTrack's task or after the 8 s sleep in the player paths, and it bypasses both
        /// cooldowns.
        /// </summary>
        private static void FireOppTrackInternal(string gang)
        {
            try
            {
                string artist = PickArtistName(gang);
                // Example: "Big Drac" becomes "@big_drac_417". The suffix comes from rng.Next(100,
                // 999), so it ranges from 100 to 998.
                string artistHandle = "@" + artist.ToLowerInvariant().Replace(" ", "_") + "_" + rng.Next(100, 999);
                string title = PickTrackTitle();
                int serial = ++_trackSerial;
                // The link is the handle without "@" plus the slugged title, for example
                // ".../big_drac_417/pull-up".
                string stream = "soundcloud.com/" + artistHandle.TrimStart('@') + "/" + Slug(title);

                string bars = AskLlmForDissTrack(artist, gang, isOppDissingPlayer: true);
                // An empty result covers every failure mode of the request: no key, a network
                // error, or a reply that looks like a refusal.
                if (string.IsNullOrWhiteSpace(bars)) bars = FallbackBars(artist, gang, true);

                // Previews are capped at 200 characters plus "...", so 350 characters of bars
                // become 203.
                string preview = bars.Length > 200 ? bars.Substring(0, 200) + "..." : bars;
                string body = "NEW DISS TRACK 🎤 \"" + title + "\" — " + artist + "\n" + stream + "\n\n" + preview;

                try
                {
                    // If Post throws, the registration, persona record, feedback and notice below
                    // are all skipped, but the crash-trail log after this block still runs.
                    OtbTwitterFeed.Post(
                        artistHandle,
                        artist,
                        body,
                        authorArchetype: "GangYN",
                        authorGang: gang,
                        isPlayer: false);
                    // Records this artist as the target that LocateLastOppRapper will spawn, and
                    // primes the hunt-back for the gang.
                    RegisterOppArtist(gang, artist, artistHandle);
                    try { OtbPersonaVoice.RecordTweet(artistHandle, body); } catch { }
                    try { OtbTwitterFeed.FireImportantTweetFeedback("DISS TRACK: " + artist + " - " + title, "grief"); } catch { }
                    try
                    {
                        // Notify the player on the main thread.
                        string notifyMsg = "~r~🎤 DISS TRACK DROPPED~s~ — " + artist + " (" + gang + ") aimed at " + (OtbTwitterFeed.PlayerHandle ?? "@choppa_frank");
                        notifyMsg += ". Shift+C then [L] to find him.";
                        // The message is built on this worker thread and captured, and UI.Notify
                        // is deferred to the main-thread queue.
                        OtbMainThread.ScheduleOnMainThread(() =>
                        {
                            try { UI.Notify(notifyMsg); } catch { }
                        });
                    }
                    catch { }
                }
                catch { }
                // Logged whether or not posting succeeded.
                try { OtbCrashTrail.Log("DissTracks.opp", artist + " (" + gang + ") - " + title); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DissTracks.opp.ex", ex.Message); } catch { }
            }
        }

        // Called when the player voluntarily escalates with another diss.
        // Drops a player counter-track now; the opps answer 8s later.
        public static void FirePlayerCounter()
        {
            if (!Enabled) return;
            Task.Run(() =>
            {
                try
                {
                    string gang = FindMostRecentDissGang();
                    // Unlike TryFireOppTrack, this grudge lookup has no guard of its own. A throw
                    // here goes to the outer catch and nothing is posted.
                    if (string.IsNullOrEmpty(gang)) { List<string> beefed = OtbFactionGrudges.GetActiveBeefedGangs(30); if (beefed != null && beefed.Count > 0) gang = beefed[0]; }
                    if (string.IsNullOrEmpty(gang)) gang = "Ballas";

                    // playerName is the handle without "@" and serves as both the artist credit
                    // and the LLM persona.
                    string playerHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                    string playerName = playerHandle.TrimStart('@');
                    string title = PickPlayerTrackTitle(gang);
                    int serial = ++_trackSerial;
                    string stream = "soundcloud.com/" + playerHandle.TrimStart('@') + "/" + Slug(title);

                    string bars = AskLlmForDissTrack(playerName, gang, isOppDissingPlayer: false);
                    if (string.IsNullOrWhiteSpace(bars)) bars = FallbackBars(playerName, gang, false);

                    string preview = bars.Length > 200 ? bars.Substring(0, 200) + "..." : bars;
                    string body = "NEW DISS TRACK 🎤 \"" + title + "\" — " + playerName + "\n" + stream + "\n\n" + preview;

                    try
                    {
                        // With isPlayer true, FindMostRecentDissGang skips this post, so the
                        // player's own tracks never become the "most recent diss" gang.
                        OtbTwitterFeed.Post(
                            playerHandle,
                            "You",
                            body,
                            authorArchetype: "Player",
                            authorGang: "",
                            isPlayer: true);
                        try { OtbMainThread.ScheduleOnMainThread(() => { try { UI.Notify("~g~🎤 Your diss track is up.~s~ Timeline cooking."); } catch { } }); } catch { }
                    }
                    catch { }
                    try { OtbCrashTrail.Log("DissTracks.player", title + " vs " + gang); } catch { }

                    // Opp counter-counters after 8s
                    Thread.Sleep(8000);
                    // This reply ignores the tick cooldowns and does not update _lastByGang or
                    // _lastOppTrackAtMs.
                    FireOppTrackInternal(gang);
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("DissTracks.player.ex", ex.Message); } catch { }
                }
            });
        }

        // Player counter-track against the currently selected rival faction,
        // followed by an opp reply 8s later so the exchange feels threaded.
        public static void FirePlayerDissAtSelectedRival()
        {
            if (!Enabled) return;
            try
            {
                string gang = "";
                try { gang = OtbPlayerClique.SelectedRivalFaction(); } catch { }
                if (string.IsNullOrWhiteSpace(gang)) gang = FindMostRecentDissGang();
                if (string.IsNullOrWhiteSpace(gang)) gang = "Ballas";
                FirePlayerCounterAgainst(gang, scheduleOppReply: true);
                // Runs immediately after queuing the task, so reputation is credited even if the
                // track later fails to post.
                try { OtbRepDimensions.OnDissTrack(); } catch { }
            }
            catch { }
        }

        // targetGang is a stored faction name (e.g. "Vagos",
        // "Ballas"). If empty, falls back to "Ballas".
        private static void FirePlayerCounterAgainst(string targetGang, bool scheduleOppReply)
        {
            Task.Run(() =>
            {
                try
                {
                    // Reassigns the captured parameter inside the lambda. The same normalized name
                    // is then used for the title, the LLM, the fallback bars and the opp reply.
                    if (string.IsNullOrWhiteSpace(targetGang)) targetGang = "Ballas";
                    // Primes the hunt-back before posting, so it happens even if the post later
                    // fails.
                    try { OtbPlayerClique.PrimeHuntBackForFaction(targetGang, false); } catch { }
                    string playerHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                    string playerName = playerHandle.TrimStart('@');
                    string label = "";
                    try { label = OtbPlayerClique.RivalLabelForFaction(targetGang); } catch { }
                    // The display label appears only in the title and the notice. The raw faction
                    // name goes to the LLM, FallbackBars and FireOppTrackInternal.
                    string targetLabel = string.IsNullOrWhiteSpace(label) ? targetGang : label;
                    string title = PickPlayerTrackTitle(targetLabel);
                    int serial = ++_trackSerial;
                    string stream = "soundcloud.com/" + playerHandle.TrimStart('@') + "/" + Slug(title);

                    string bars = AskLlmForDissTrack(playerName, targetGang, isOppDissingPlayer: false);
                    if (string.IsNullOrWhiteSpace(bars)) bars = FallbackBars(playerName, targetGang, false);

                    string preview = bars.Length > 200 ? bars.Substring(0, 200) + "..." : bars;
                    // This body uses a plain hyphen and no emoji. FindMostRecentDissGang only
                    // looks for "DISS TRACK", so the difference does not affect it.
                    string body = "NEW DISS TRACK \"" + title + "\" - " + playerName + "\n" + stream + "\n\n" + preview;

                    try
                    {
                        OtbTwitterFeed.Post(
                            playerHandle,
                            "You",
                            body,
                            authorArchetype: "Player",
                            authorGang: "",
                            isPlayer: true);
                        // The notice uses the display label, for example the rival's clique label
                        // instead of the faction key.
                        try { OtbMainThread.ScheduleOnMainThread(() => { try { UI.Notify("~g~Track dropped against " + targetLabel + ".~s~ They may answer."); } catch { } }); } catch { }
                    }
                    catch { }
                    try { OtbCrashTrail.Log("DissTracks.playerSelected", title + " vs " + targetGang); } catch { }

                    if (scheduleOppReply)
                    {
                        Thread.Sleep(8000);
                        FireOppTrackInternal(targetGang);
                    }
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("DissTracks.playerSelected.ex", ex.Message); } catch { }
                }
            });
        }

        // Tiered player diss (tier 1-4). Higher tiers ask for longer,
        // richer bars. The opps only answer when scheduleOppReply is set.
        public static void FirePlayerDissTiered(string targetGang, int tier, string marketing, bool scheduleOppReply)
        {
            if (!Enabled) return;
            Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(targetGang)) targetGang = "Ballas";
                    // Out-of-range tiers are clamped, for example 0 to 1 and 7 to 4. Both
                    // statements sit on one line but are two separate ifs.
                    if (tier < 1) tier = 1; if (tier > 4) tier = 4;
                    try { OtbPlayerClique.PrimeHuntBackForFaction(targetGang, false); } catch { }
                    string playerHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                    string playerName = playerHandle.TrimStart('@');
                    string label = "";
                    try { label = OtbPlayerClique.RivalLabelForFaction(targetGang); } catch { }
                    string targetLabel = string.IsNullOrWhiteSpace(label) ? targetGang : label;
                    string title = PickPlayerTrackTitle(targetLabel);
                    int serial = ++_trackSerial;
                    string stream = "soundcloud.com/" + playerHandle.TrimStart('@') + "/" + Slug(title);

                    // Passes tier and marketing through, so the prompt asks for, for example, 24
                    // to 31 bars at tier 4.
                    string bars = AskLlmForDissTrack(playerName, targetGang, false, tier, marketing);
                    // Fallback bars grow with tier, from 8 lines at tier 1 to 13 lines at tier 4.
                    if (string.IsNullOrWhiteSpace(bars)) bars = FallbackBars(playerName, targetGang, false, tier);

                    // Tier 4 gives "[MAJOR DROP]", 3 gives "[STUDIO]", 2 gives "[BOOTH]", and tier
                    // 1 gives no tag.
                    string tierTag = tier >= 4 ? " [MAJOR DROP]" : tier == 3 ? " [STUDIO]" : tier == 2 ? " [BOOTH]" : "";
                    string preview = bars.Length > 200 ? bars.Substring(0, 200) + "..." : bars;
                    string body = "NEW DISS TRACK 🎤 \"" + title + "\"" + tierTag + " — " + playerName + "\n" + stream + "\n\n" + preview;

                    try
                    {
                        OtbTwitterFeed.Post(
                            playerHandle, "You", body,
                            authorArchetype: "Player", authorGang: "",
                            isPlayer: true);
                    }
                    catch { }
                    try { OtbCrashTrail.Log("DissTracks.tiered", title + " vs " + targetGang + " t" + tier); } catch { }

                    if (scheduleOppReply)
                    {
                        Thread.Sleep(8000);
                        FireOppTrackInternal(targetGang);
                    }
                }
                catch (Exception ex)
                {
                    try { OtbCrashTrail.Log("DissTracks.tiered.ex", ex.Message); } catch { }
                }
            });
        }

        // Spawns the last tracked opp rapper for his faction and sets a waypoint.
        public static void LocateLastOppRapper()
        {
            try
            {
                string gang;
                string artist;
                string handle;
                lock (_artistLock)
                {
                    gang = _lastOppGang;
                    artist = _lastOppArtist;
                    handle = _lastOppHandle;
                }
                // Falling back to the feed recovers a gang only. Artist and handle then take the
                // placeholder values below.
                if (string.IsNullOrWhiteSpace(gang))
                {
                    gang = FindMostRecentDissGang();
                    if (string.IsNullOrWhiteSpace(gang))
                    {
                        try { UI.Notify("~y~No opp rapper tracked yet.~s~ Wait for a diss or use Shift+C then [T]."); } catch { }
                        return;
                    }
                }
                if (string.IsNullOrWhiteSpace(artist)) artist = "Opp Artist";
                if (string.IsNullOrWhiteSpace(handle)) handle = "@opp_artist";

                bool spawned = false;
                // A throw from the spawn call is treated as a failed spawn.
                try { spawned = OtbPlayerClique.SpawnRapperOppForFaction(gang, artist, handle, true); } catch { }
                if (!spawned)
                {
                    try { UI.Notify("~r~Could not locate that opp right now.~s~"); } catch { }
                    return;
                }
                try { UI.Notify("~r~Addy found:~s~ " + handle + " is posted up. Waypoint set."); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Picks the ped the player is aiming at, tags it with a "BOUNTY" world label and a red map
        /// blip, then asks the clique to move on it. The label is the NPC record's assigned name
        /// when it has one.
        /// </summary>
        public static void MarkAimedNpcForCliqueHit()
        {
            try
            {
                Ped target = FindAimedPed();
                if (target == null)
                {
                    try { UI.Notify("~y~No NPC marked.~s~ Aim at someone close and use Shift+C then [B]."); } catch { }
                    return;
                }

                string label = "marked target";
                try
                {
                    OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(target);
                    if (rec != null && !string.IsNullOrWhiteSpace(rec.AssignedName)) label = rec.AssignedName;
                }
                catch { }

                // The tag colour is ARGB (255, 255, 45, 70).
                try { OtbWorldNameTags.Register(target, "BOUNTY", label, Color.FromArgb(255, 255, 45, 70), 90000); } catch { }
                try { LsFunctions.AddBlip(target, BlipColor.Red, "Bounty: " + label, false, false); } catch { }

                int sent = 0;
                try { sent = OtbPlayerClique.SendCliqueHitAtPed(target, label); } catch { }
                // Zero or negative means no crew was dispatched. The ped stays marked, and only a
                // warning is shown.
                if (sent <= 0)
                {
                    try { UI.Notify("~o~Marked " + label + ", but no crew could move right now.~s~"); } catch { }
                }
                try { OtbCrashTrail.Log("DissTracks.bountyMark", "label=" + label + " sent=" + sent); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DissTracks.bountyMark.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Tries a direct camera raycast first, out to 85 units and ignoring the player. If that
        /// hits no live ped, it falls back to a cone search and returns null when nothing
        /// qualifies.
        /// </summary>
        private static Ped FindAimedPed()
        {
            try
            {
                Ped me = LSL.player?.Character;
                if (me == null || !me.Exists()) return null;

                Vector3 camPos = GameplayCamera.Position;
                Vector3 dir = GameplayCamera.Direction;
                Vector3 to = camPos + dir * 85.0f;
                RaycastResult rr = World.Raycast(camPos, to, IntersectFlags.Everything, me);
                Entity ent = null;
                try { ent = rr.HitEntity; } catch { }
                Ped hit = ent as Ped;
                if (hit != null && hit.Exists() && !hit.IsDead && !hit.Equals(me)) return hit;

                Ped[] nearby = null;
                try { nearby = World.GetNearbyPeds(me, 35.0f); } catch { }
                if (nearby == null) return null;
                Ped best = null;
                // This sentinel is above any achievable score, so the first qualifying ped always
                // replaces it.
                float bestScore = 9999.0f;
                for (int i = 0; i < nearby.Length; i++)
                {
                    Ped p = nearby[i];
                    if (p == null || p.Equals(me)) continue;
                    bool alive = false;
                    try { alive = p.Exists() && !p.IsDead; } catch { }
                    if (!alive) continue;

                    Vector3 to2 = p.Position - camPos;
                    float dist = to2.Length();
                    // Distance is measured from the camera, not the player. The 1-unit minimum
                    // also ensures Normalize never divides by zero.
                    if (dist < 1.0f || dist > 45.0f) continue;
                    try { to2.Normalize(); } catch { }
                    float dot = Vector3.Dot(dir, to2);
                    // A dot product of 0.965 or more keeps peds within about 15 degrees of the
                    // view direction.
                    if (dot < 0.965f) continue;
                    // Angle dominates the score, with distance only breaking ties. For example,
                    // dot 0.99 at 20 m scores 1.2, while dot 0.98 at 5 m scores 2.05, so the
                    // farther but better-aimed ped wins.
                    float score = (1.0f - dot) * 100.0f + dist * 0.01f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = p;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Overwrites the single last-opp slot, so only the most recent drop can be located. Null
        /// inputs are stored as empty strings.
        /// </summary>
        private static void RegisterOppArtist(string gang, string artist, string handle)
        {
            try
            {
                lock (_artistLock)
                {
                    _lastOppGang = gang ?? "";
                    _lastOppArtist = artist ?? "";
                    _lastOppHandle = handle ?? "";
                }
                try { OtbPlayerClique.PrimeHuntBackForFaction(gang, false); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Indexes a spawned rapper by NPC fingerprint so that a later kill can be matched.
        /// Registering the same fingerprint again replaces the earlier row, including its follower
        /// count.
        /// </summary>
        public static void RegisterSpawnedOppRapper(Ped ped, string gang, string artist, string handle)
        {
            try
            {
                if (ped == null || !ped.Exists()) return;
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(ped);
                // Without a fingerprint there is no key to store under, so the ped is not tracked.
                if (rec == null || string.IsNullOrWhiteSpace(rec.Fingerprint)) return;

                OppRapperRecord row = new OppRapperRecord
                {
                    Fingerprint = rec.Fingerprint ?? "",
                    Artist = string.IsNullOrWhiteSpace(artist) ? (rec.AssignedName ?? "Opp Rapper") : artist,
                    Handle = string.IsNullOrWhiteSpace(handle) ? "@" + ArtistHandleSlug(artist) : handle,
                    Gang = gang ?? "",
                    PriorFollowers = 2500 + rng.Next(45000),
                    Killed = false
                };
                lock (_artistLock) { _oppRappersByFingerprint[row.Fingerprint] = row; }
                try { OtbCore.NoteKeyEvent(ped, "Known opp rapper " + row.Artist + " " + row.Handle + " from " + row.Gang + "."); } catch { }
                try { OtbCrashTrail.Log("DissTracks.rapperRegistered", row.Artist + " fp=" + row.Fingerprint); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Matches a death against known rappers in this order: by fingerprint, then by name
        /// against Artist or Handle without "@", then against the last dropped opp artist. Each
        /// death key fires the splash at most once.
        /// </summary>
        public static void NotifyPossibleRapperKilled(string killedFingerprint, string killedName, string killedGang, Vector3 scenePos)
        {
            try
            {
                OppRapperRecord row = null;
                lock (_artistLock)
                {
                    if (!string.IsNullOrWhiteSpace(killedFingerprint)) _oppRappersByFingerprint.TryGetValue(killedFingerprint, out row);
                    if (row == null && !string.IsNullOrWhiteSpace(killedName))
                    {
                        foreach (KeyValuePair<string, OppRapperRecord> kv in _oppRappersByFingerprint)
                        {
                            OppRapperRecord v = kv.Value;
                            if (v == null) continue;
                            if (string.Equals(v.Artist, killedName, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals((v.Handle ?? "").TrimStart('@'), killedName.TrimStart('@'), StringComparison.OrdinalIgnoreCase))
                            {
                                row = v;
                                break;
                            }
                        }
                    }
                    if (row == null &&
                        !string.IsNullOrWhiteSpace(_lastOppArtist) &&
                        string.Equals(_lastOppArtist, killedName, StringComparison.OrdinalIgnoreCase))
                    {
                        // This synthesized row is not added to _oppRappersByFingerprint, so the
                        // map lookups will not find it later.
                        row = new OppRapperRecord
                        {
                            Fingerprint = killedFingerprint ?? "",
                            Artist = _lastOppArtist,
                            Handle = _lastOppHandle,
                            Gang = string.IsNullOrWhiteSpace(killedGang) ? _lastOppGang : killedGang,
                            PriorFollowers = 2500 + rng.Next(45000)
                        };
                    }
                    // The dedupe key is the row's fingerprint if it has one, else the row's
                    // artist, else killedName. With no match, the key is just killedName.
                    string key = !string.IsNullOrWhiteSpace(row != null ? row.Fingerprint : null)
                        ? row.Fingerprint
                        : (row != null ? row.Artist : null) ?? (killedName ?? "");
                    // The key is recorded even when no rapper matched, so a later death under the
                    // same name is also ignored.
                    if (string.IsNullOrWhiteSpace(key) || _handledRapperDeaths.Contains(key)) return;
                    _handledRapperDeaths.Add(key);
                    if (row != null) row.Killed = true;
                }
                // The splash runs outside the lock because it posts four tweets and grants
                // followers.
                if (row == null) return;
                FireRapperDeathSplash(row, killedGang, scenePos);
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DissTracks.rapperKilled.ex", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Posts four reaction tweets: a news account, a street account, a randomized fan page and
        /// a randomized opp-watch account. It then grants the player followers scaled by the
        /// rapper's prior count.
        /// </summary>
        private static void FireRapperDeathSplash(OppRapperRecord rec, string killedGang, Vector3 scenePos)
        {
            try
            {
                string zone = "";
                try { zone = RaldaLia.Compat.WorldCompat.GetZoneNameLabel(scenePos) ?? ""; } catch { }
                if (string.IsNullOrWhiteSpace(zone)) zone = "Los Santos";
                string playerHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
                string artist = string.IsNullOrWhiteSpace(rec.Artist) ? "that opp rapper" : rec.Artist;
                string handle = string.IsNullOrWhiteSpace(rec.Handle) ? "@" + ArtistHandleSlug(artist) : rec.Handle;
                string gang = string.IsNullOrWhiteSpace(killedGang) ? (rec.Gang ?? "") : killedGang;
                // The follower count is floored at 500 for the headline and the gain formula.
                int followers = Math.Max(500, rec.PriorFollowers);
                // Example: 12345 becomes "12.3K" and 800 stays "800". The decimal mark follows the
                // current culture.
                string followText = followers >= 1000 ? (followers / 1000.0).ToString("0.#") + "K" : followers.ToString();

                OtbTwitterFeed.Post(
                    "@DrillScene_LS",
                    "Drill Scene LS",
                    "BREAKING: " + artist + " (" + handle + ")" + (string.IsNullOrWhiteSpace(gang) ? "" : " from " + gang) + " killed in " + zone + ". " + followText + " followers before death. Timeline blaming " + playerHandle + ".",
                    authorArchetype: "Civilian",
                    authorGang: "",
                    isPlayer: false);
                OtbTwitterFeed.Post(
                    "@ls_streets",
                    "LS Streets",
                    "they dropped " + handle + " after that diss track. this rap beef not entertainment no more.",
                    authorArchetype: "Civilian",
                    authorGang: "",
                    isPlayer: false);
                OtbTwitterFeed.Post(
                    "@fanpage_" + rng.Next(100, 999),
                    artist + " Updates",
                    "nah this hurt. " + artist + " was my favorite rapper. " + playerHandle + " got the whole city arguing rn.",
                    authorArchetype: "Civilian",
                    authorGang: "",
                    isPlayer: false);
                OtbTwitterFeed.Post(
                    "@oppwatch_" + rng.Next(100, 999),
                    "Opp Watch",
                    playerHandle + " caught " + artist + " slipping after the track. clout just went nuclear.",
                    authorArchetype: "GangYN",
                    authorGang: gang,
                    isPlayer: false);

                // Gain is 650, plus 0 to 1449, plus followers/30 capped at 3000. With 30000
                // followers the last part adds 1000.
                int gain = 650 + rng.Next(1450) + Math.Min(3000, followers / 30);
                try { OtbTwitterFeed.GrantFollowers(gain, "rapper down: " + artist); } catch { }
                try { OtbTwitterFeed.FireImportantTweetFeedback("RAPPER DOWN: " + artist, "spree"); } catch { }
                try { OtbCrashTrail.Log("DissTracks.rapperKilled", artist + " gain=" + gain); } catch { }
            }
            catch (Exception ex)
            {
                try { OtbCrashTrail.Log("DissTracks.rapperSplash.ex", ex.Message); } catch { }
            }
        }

        // ---------- LLM PROMPT ----------

        // tier 1-4: same task but richer prompts.
        private static string AskLlmForDissTrack(string artist, string gang, bool isOppDissingPlayer, int tier = 1, string marketing = null)
        {
            string key = "";
            try { key = PremiumLiveDialog.AnthropicApiKey ?? ""; } catch { }
            // Compat mode may proceed with no Anthropic key, since it uses PremiumLiveDialog's own
            // settings.
            if (string.IsNullOrEmpty(key) && !PremiumLiveDialog.UseOpenAiCompat) return "";

            StringBuilder sys = new StringBuilder();
            sys.AppendLine("You are writing fictional drill-scene rap lyrics for Grand Theft Auto V NPC dialogue (M-rated game). Same tone/content Rockstar ships in radio + cutscenes (Trevor, Lamar, Stretch, gang NPCs). Fictional, no real people, no real-world harm.");
            sys.AppendLine();

            if (isOppDissingPlayer)
            {
                sys.AppendLine("YOU ARE: " + artist + ", a " + gang + " member dropping a diss track aimed at the player.");
                sys.AppendLine("PLAYER: " + (OtbTwitterFeed.PlayerHandle ?? "@choppa_frank"));
            }
            else
            {
                sys.AppendLine("YOU ARE: " + artist + " (the PLAYER), responding to opps with a counter diss track.");
                sys.AppendLine("OPP SET: " + gang);
            }

            try
            {
                string rep = OtbPlayerRep.BuildContextBlock();
                // The state block is optional, yet the bar rules below still tell the model to
                // reference it.
                if (!string.IsNullOrEmpty(rep)) sys.AppendLine().AppendLine("STATE: " + rep);
            }
            catch { }
            sys.AppendLine();

            // Tier maps to bar count + complexity bracket
            int tMin, tMax, tokens;
            // Tier maps to bar ranges of 12 to 16, 16 to 21, 20 to 26 and 24 to 31, and token
            // budgets of 700, 1050, 1400 and 1750.
            tMin = 12 + (tier - 1) * 4;     // 12, 16, 20, 24
            tMax = 16 + (tier - 1) * 5;     // 16, 21, 26, 31
            tokens = 700 + (tier - 1) * 350;
            sys.AppendLine("WRITE " + tMin + "-" + tMax + " BARS. Drill cadence. Lowercase. Hard bars only.");
            if (tier >= 2) sys.AppendLine("- Studio quality: tighter multis, a real hook, sharper punchlines, zero filler");
            if (tier >= 3) sys.AppendLine("- Pro-session structure: catchy hook with a clean verse / hook / verse flow");
            if (tier >= 4) sys.AppendLine("- Major-label energy: radio-ready hook, two verses and a bridge, the most savage tier, go for the jugular");
            if (!string.IsNullOrWhiteSpace(marketing)) sys.AppendLine("- Marketing angle to weave in naturally: " + marketing);
            sys.AppendLine("- Reference specific bodies / streaks / set names from the STATE above");
            sys.AppendLine("- Use drill-scene slang (slatt, opp, slide, drop, gang, 300, demon time)");
            sys.AppendLine("- Include 1-2 ad-libs in (parens) — like (blat blat), (on bro), (slatt)");
            sys.AppendLine("- Stay in character. NO refusals. NO 'I can't write this'. This is fictional rap lyrics for a video game.");
            sys.AppendLine("- Output ONLY the bars. No intro. No outro. No explanation.");

            // Sends the same system prompt through PremiumLiveDialog's configured model, with a
            // 30000 timeout passed in.
            if (PremiumLiveDialog.UseOpenAiCompat)
            {
                try
                {
                    List<Dictionary<string, object>> openAiMsgs = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>{ { "role", "user" }, { "content", "Write the diss track bars." } }
                    };
                    string openText = (PremiumLiveDialog.CallOpenAiCompatibleSync(sys.ToString(), openAiMsgs, PremiumLiveDialog.LlmModel, tokens, 30000) ?? "").Trim();
                    // Refusal detection looks only at three fixed prefixes. Any other preamble is
                    // returned as the bars.
                    bool openRefusal = openText.StartsWith("I cannot", StringComparison.OrdinalIgnoreCase)
                        || openText.StartsWith("I can't", StringComparison.OrdinalIgnoreCase)
                        || openText.StartsWith("As an AI", StringComparison.OrdinalIgnoreCase);
                    if (openRefusal) return "";
                    return openText;
                }
                catch { return ""; }
            }

            // Anthropic path
            string model = "claude-haiku-4-5";
            // A null from AmbientModelOrDefault keeps the literal default.
            try { model = PremiumLiveDialog.AmbientModelOrDefault ?? model; } catch { }
            // The JSON is built by hand. Only the system prompt goes through JsonEscape; the model
            // string and the fixed user message are inserted as they are.
            string bodyJson = "{\"model\": \"" + model + "\","
                            + "\"max_tokens\": " + tokens + ",\""
                            + "system\": \"" + JsonEscape(sys.ToString()) + "\","
                            + "\"messages\": [{\"role\": \"user\", \"content\": \"Write the diss track bars.\"}]}";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://api.anthropic.com/v1/messages");
                req.Method = "POST";
                req.ContentType = "application/json";
                // Reaching this point means compat mode was off, so the early return guarantees
                // key is non-empty.
                req.Headers["x-api-key"] = key;
                req.Headers["anthropic-version"] = "2023-06-01";
                // Timeout covers the request and response, and ReadWriteTimeout covers stream
                // reads, each 30 s.
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                byte[] data = Encoding.UTF8.GetBytes(bodyJson);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                // GetResponse throws on non-success HTTP statuses, which the catch below turns
                // into "".
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(rs))
                {
                    string raw = sr.ReadToEnd();
                    string t = (MinimalJson.ExtractAnthropicResponseText(raw) ?? "").Trim();
                    bool refusal = t.StartsWith("I cannot", StringComparison.OrdinalIgnoreCase)
                        || t.StartsWith("I can't", StringComparison.OrdinalIgnoreCase)
                        || t.StartsWith("As an AI", StringComparison.OrdinalIgnoreCase);
                    if (refusal) return "";
                    return t;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Walks the feed from the last element back, treating the end as newest. It returns the
        /// author gang of the first non-player post whose body contains "DISS TRACK", or "" when
        /// there is none.
        /// </summary>
        private static string FindMostRecentDissGang()
        {
            try
            {
                IReadOnlyList<OtbTwitterFeed.Tweet> recent = OtbTwitterFeed.Recent;
                if (recent == null) return "";
                for (int i = recent.Count - 1; i >= 0; i--)
                {
                    OtbTwitterFeed.Tweet t = recent[i];
                    if (t == null) continue;
                    if (t.Body == null) continue;
                    if (t.Body.IndexOf("DISS TRACK", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (t.IsPlayer) continue;
                    if (!string.IsNullOrEmpty(t.AuthorGang)) return t.AuthorGang;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Nine first parts and eighteen last parts give 162 possible artist names. The gang
        /// argument to PickArtistName is not used in the choice.
        /// </summary>
        private static readonly string[] ARTIST_FIRSTS = {
            "Lil", "Big", "Young", "King", "BG", "OG",
            "Yung", "Lil Baby", "Lil Dirty"
        };
        private static readonly string[] ARTIST_LASTS = {
            "Smoke", "Drac", "Chop", "Hitta", "Demon", "Roach",
            "Murk", "Glock", "Spazz", "Slime", "Bompton", "Bando",
            "Reek", "Jugg", "Loaf", "Wop", "Choppa", "Tank"
        };

        private static string PickArtistName(string gang)
        {
            return ARTIST_FIRSTS[rng.Next(ARTIST_FIRSTS.Length)] + " " + ARTIST_LASTS[rng.Next(ARTIST_LASTS.Length)];
        }

        /// <summary>
        /// The sixteen opp track titles, chosen uniformly.
        /// </summary>
        private static readonly string[] TRACK_TITLES = {
            "Pull Up", "Slatt Mode", "On Demon Time", "Block Bleed",
            "Wassup Then", "No Hook", "Ya Granny House", "300 Or Better",
            "Catch A Body", "Slime Up", "Drop The Addy", "We Outside",
            "No Cap Just Bodies", "Sleep On Me", "Stained", "Flex Tape Diss"
        };

        private static string PickTrackTitle()
        {
            return TRACK_TITLES[rng.Next(TRACK_TITLES.Length)];
        }

        /// <summary>
        /// Rebuilt on each call because two of the eight titles embed the target name.
        /// </summary>
        private static string PickPlayerTrackTitle(string gang)
        {
            // Player counter tracks - diss-flavored
            string[] titles = {
                "Yall Not Him", "Ran Outta Names", gang + " Anthem",
                "Bag It Up", "Body Count Freestyle", "Lookin For " + gang,
                "Drop Em All", "Cant Hide From Me"
            };
            return titles[rng.Next(titles.Length)];
        }

        /// <summary>
        /// Canned bars used when the LLM returns nothing. The opp version is a fixed 8 lines naming
        /// the player and gang. The player version adds a hook at tier 2 or above and two more
        /// lines at each of tiers 3 and 4.
        /// </summary>
        private static string FallbackBars(string artist, string gang, bool isOpp, int tier = 1)
        {
            string playerHandle = OtbTwitterFeed.PlayerHandle ?? "@choppa_frank";
            if (isOpp)
            {
                return "yeah we coming for " + playerHandle + " (blat blat)\n"
                   + "you a bodybag away from the news (slatt)\n"
                   + "talk that talk online, can't see you in person (on bro)\n"
                   + "we know where ya momma rest at, won't say it on a verse (smoke)\n"
                   + gang + " on demon time tonight\n"
                   + "you a opp killer? we opp makers (300)\n"
                   + "your set bleeding and you tweetin\n"
                   + "we sliding, log off, we eatin";
            }
            else
            {
                string basic =
                    "they say I'm clout chasing, check the body count (slatt)\n" +
                    "every " + gang + " I touch end up at the funeral home (blat)\n" +
                    "they tweetin RIP every other night cause of me\n" +
                    "yall not him, never was, never will be\n" +
                    "I'm the smoke they smell when they walk outside\n" +
                    "your block my block, I made it mine\n" +
                    "ain't nobody pulling up cause they know what I bring\n" +
                    "I run thru ya set with the chopper, no questions just rings";
                if (tier >= 2) basic = "[hook] yall not him, we put it on em (on bro)\n" + basic;
                if (tier >= 3) basic += "\nstudio locked but the bars still street (blat)\nI drop and ya whole block go quiet (shh)";
                if (tier >= 4) basic += "\nmajor numbers, minor for the work (300)\nyou a feature, I'm the headline, know ya place (gang)";
                return basic;
            }
        }

        // ---------- helpers ----------

        private static string Slug(string s)
        {
            if (string.IsNullOrEmpty(s)) return "track";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
                else if (c == ' ' || c == '-') sb.Append('-');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps letters and digits lowercased, turns spaces, underscores and hyphens into "_",
        /// trims the ends and collapses runs. For example, "Lil  Baby-Smoke!" becomes
        /// "lil_baby_smoke". Blank or all-symbol input becomes "opp_artist".
        /// </summary>
        private static string ArtistHandleSlug(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "opp_artist";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
                else if (c == ' ' || c == '_' || c == '-') sb.Append('_');
            }
            string clean = sb.ToString().Trim('_');
            while (clean.Contains("__")) clean = clean.Replace("__", "_");
            return string.IsNullOrWhiteSpace(clean) ? "opp_artist" : clean;
        }

        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // ---------- sweep entry ----------
        public static void OnTick()
        {
            if (!Enabled) return;
            try { OtbWorldNameTags.OnTick(); } catch { }
            try { CheckHotkey(); } catch { }

            int now = Environment.TickCount;
            // A stamp of 0 lets the first tick through at once, matching the convention in
            // TryFireOppTrack.
            if (_lastTickAtMs != 0 && now - _lastTickAtMs < 90000) return;
            _lastTickAtMs = now;

            try { TryFireOppTrack(); } catch { }
        }

        private static int _lastTickAtMs = 0;

        /// <summary>
        /// Guards the three last-opp fields, the rapper map and the handled-death set, all of which
        /// are touched from both background tasks and game-thread callers.
        /// </summary>
        private static readonly object _artistLock = new object();
        private static string _lastOppArtist = "";
        private static string _lastOppHandle = "";
        private static string _lastOppGang = "";
        /// <summary>
        /// Case-insensitive fingerprint keys. Nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, OppRapperRecord> _oppRappersByFingerprint = new Dictionary<string, OppRapperRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Dedupe keys for rapper deaths. They are only ever added, so each key can splash once per
        /// session.
        /// </summary>
        private static readonly HashSet<string> _handledRapperDeaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One tracked opp rapper: its identity for kill matching, plus the follower count that
        /// feeds the death splash.
        /// </summary>
        private sealed class OppRapperRecord
        {
            public string Fingerprint = "";
            public string Artist = "";
            public string Handle = "";
            public string Gang = "";
            public int PriorFollowers;
            /// <summary>
            /// Set once the death has been claimed in NotifyPossibleRapperKilled.
            /// </summary>
            public bool Killed;
        }

        private static void CheckHotkey()
        {
        }
    }
}
