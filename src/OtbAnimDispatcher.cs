/*
 * Maps animation requests, given either as a dictionary+clip pair or as a loose intent word, to
 * catalog entries, then plays them on peds through deferred, retrying callbacks. The seeded static
 * list Catalog grows through RegisterEntry during the one-time EnsureLibraryLoaded pass. A
 * separate discovered dictionary holds pairs that played without being in Catalog, and ToXml and
 * FromXml save and restore it. Resolve and Find look entries up, using CanonicalIntent to fold
 * synonyms, and BuildContextSection turns player text into a prompt block of candidate animations.
 * Play and PlayTargeted check the peds, stamp per-handle throttle and anim-lock times, request the
 * dict, and hand the rest to FirePlay or FireTargeted through PremiumLiveDialog.ScheduleAnimPlay;
 * IsAnimLocked reads those lock stamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
	// Catalog is SEEDED with proven entries and grows AUTOMATICALLY when the LLM emits a
	// dict+clip the catalog doesn't know. Unknown dicts are requested before playing, and once
	// an anim plays successfully it is added to the discovered set in RAM.
	static class OtbAnimDispatcher
	{
		// Auto-grow: discovered entries are keyed by "dict@clip" so subsequent emits across the
		// session resolve immediately.
		static string DiscoveredKey(string dict, string clip)
		{
			// Lowercases both parts and joins them with "@", treating null as empty, so
			// ("Mp_Ped_Interaction", "Hugs_Guy_A") becomes "mp_ped_interaction@hugs_guy_a". The
			// dictionary below uses the default comparer, so any case-insensitivity comes only
			// from this lowercasing.
			return (dict ?? "").ToLowerInvariant() + "@" + (clip ?? "").ToLowerInvariant();
		}

		/// <summary>
		/// Pairs that played successfully without a Catalog entry, added by FirePlay and
		/// FireTargetedPlay, plus whatever FromXml restores. Find and Resolve consult it only after
		/// Catalog.
		/// </summary>
		static readonly Dictionary<string, AnimEntry> discovered = new Dictionary<string, AnimEntry>();

		public static int CatalogSize
		{
			// Adds the two stores together. It does not call EnsureLibraryLoaded, so before the
			// first lookup it counts only the seeded list and any registrations made so far, plus
			// restored discoveries.
			get { return Catalog.Count + discovered.Count; }
		}

		// Adds a new anim entry to the live catalog by dict+clip path (called by
		// OtbAnimLibrary when registering its library). If an entry already exists at the same
		// dict+clip path we don't overwrite — already-loaded entries take priority.
		public static void RegisterEntry(AnimEntry e)
		{
			// A null entry, or one missing its dict or clip, is dropped without any signal to the
			// caller.
			if (e == null || string.IsNullOrEmpty(e.Dict) || string.IsNullOrEmpty(e.Clip)) return;
			// Any exception while building the key set or adding is swallowed, so the caller
			// cannot tell whether a registration took effect.
			try
			{
				// HashSet keyed by dict@clip, built lazily once from the existing Catalog and
				// maintained on every successful register, so registering many entries doesn't
				// rescan the whole catalog each time.
				if (CatalogKeys == null)
				{
					// Built on the first registration from whatever Catalog holds at that moment;
					// null items are skipped. Both the comparer and CatalogKey ignore case.
					var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (var x in Catalog)
					{
						if (x == null) continue;
						set.Add(CatalogKey(x.Dict, x.Clip));
					}
					CatalogKeys = set;
				}
				// The key ignores Intent. Registering ("wave", "ANIM@MP_PLAYER_INTUPPERWAVE",
				// "IDLE_A") is rejected because wave_hello already uses that pair, even though the
				// intent name differs.
				var k = CatalogKey(e.Dict, e.Clip);
				if (CatalogKeys.Contains(k)) return; // dict+clip already present
				CatalogKeys.Add(k);
				// New entries go at the end, so in Resolve's pair scan and in each tier of Find,
				// seeded entries come before registered ones.
				Catalog.Add(e);
			}
			catch { }
		}

		/// <summary>
		/// Null until the first RegisterEntry call. Only RegisterEntry updates it, so it tracks
		/// additions made through that method.
		/// </summary>
		static HashSet<string> CatalogKeys = null;

		static string CatalogKey(string dict, string clip)
		{
			// Uses the same lowercased "dict@clip" format as DiscoveredKey.
			return (dict ?? "").ToLowerInvariant() + "@" + (clip ?? "").ToLowerInvariant();
		}

		// Lazy library load — RegisterAll() lives in OtbAnimLibrary.cs. Runs once, before any
		// lookup or prompt build touches the catalog.
		static bool libraryLoaded = false;
		/// <summary>
		/// Guards the one-time library load in EnsureLibraryLoaded. Every public lookup and play
		/// path calls that method first.
		/// </summary>
		static readonly object libraryLock = new object();

		/// <summary>
		/// Double-checked lock: the unlocked read lets calls made after the load skip the lock, and
		/// the second read inside the lock stops two threads from both loading.
		/// </summary>
		public static void EnsureLibraryLoaded()
		{
			if (libraryLoaded) return;
			lock (libraryLock)
			{
				if (libraryLoaded) return;
				// The flag is set before the loaders run. A throwing RegisterAll is therefore not
				// retried on the next call, and a call back into this method from inside the
				// loaders on the same thread returns at once because the lock is re-entrant.
				libraryLoaded = true;
				// Each step has its own try, so a failure in the built-in registration still lets
				// the user JSON load, and a logging failure cannot escape.
				try { OtbAnimLibrary.RegisterAll(); } catch (Exception e) { try { OtbCrashTrail.Log("AnimLib.regAll.ex", e.Message); } catch { } }
				try { OtbAnimLibrary.LoadUserJson(); } catch (Exception e) { try { OtbCrashTrail.Log("AnimLib.userJson.ex", e.Message); } catch { } }
				// The count logged here is Catalog only; discovered entries are not included.
				try { OtbCrashTrail.Log("AnimLib.loaded", "catalog=" + Catalog.Count); } catch { }
			}
		}

		// Per-ped throttle — one anim at a time per NPC, at most one every 1.5s.
		const int PER_PED_THROTTLE_MS = 1500;
		/// <summary>
		/// Maps ped handle to the GameTime of the last play that was scheduled. Play reads it for
		/// the 1.5 s throttle, and both Play and PlayTargeted write it.
		/// </summary>
		static readonly Dictionary<int, int> lastFireAtMs = new Dictionary<int, int>();

		// Once an anim fires, the NPC is in a TASK_ANIM that blocks walk tasks. Track an
		// anim-lock timestamp per handle so walk dispatches can skip while the lock is active.
		static readonly Dictionary<int, int> animLockUntilGameTime = new Dictionary<int, int>();

		/// <summary>
		/// Returns true while GameTime is before the stored deadline, and removes an expired stamp
		/// when it is read, so the map prunes itself lazily. For example, Play at 10000 with dur
		/// 4500 stores 14750: the check returns true at 14749, and returns false and removes the
		/// stamp at 14750.
		/// </summary>
		public static bool IsAnimLocked(int pedHandle)
		{
			try
			{
				int until;
				// A handle with no stamp, or any exception, counts as unlocked.
				if (animLockUntilGameTime.TryGetValue(pedHandle, out until))
				{
					if (Game.GameTime < until) return true;
					animLockUntilGameTime.Remove(pedHandle);
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Searches in three tiers: exact intent, then intent containing the keyword, then
		/// lowercase description containing it. Within each tier Catalog comes before discovered,
		/// and the search returns as soon as a tier brings the list to maxResults.
		/// </summary>
		public static List<AnimEntry> Find(string keyword, int maxResults = 8)
		{
			EnsureLibraryLoaded();
			var hits = new List<AnimEntry>();
			try
			{
				// A blank keyword returns an empty list instead of matching everything through
				// Contains("").
				if (string.IsNullOrWhiteSpace(keyword)) return hits;
				// The keyword is folded first: "pat down" becomes "pat_down" and then "frisk", so
				// the exact tier finds the frisk entry.
				string kw = CanonicalIntent(keyword);
				// exact match first
				foreach (var e in Catalog) if (e.Intent == kw) hits.Add(e);
				foreach (var e in discovered.Values) if (e.Intent == kw) hits.Add(e);
				// If the exact tier alone reaches the cap, the looser tiers are never scanned.
				if (hits.Count >= maxResults) return hits.Take(maxResults).ToList();
				// contains match
				foreach (var e in Catalog) if (e.Intent.Contains(kw) && !hits.Contains(e)) hits.Add(e);
				// hits.Contains uses reference equality, because AnimEntry does not override
				// Equals. For "dance" the exact tier gives dance, then this tier adds dance_club
				// and dance_step.
				foreach (var e in discovered.Values) if (e.Intent.Contains(kw) && !hits.Contains(e)) hits.Add(e);
				if (hits.Count >= maxResults) return hits.Take(maxResults).ToList();
				// description match
				foreach (var e in Catalog) if (e.Description != null && e.Description.ToLowerInvariant().Contains(kw) && !hits.Contains(e)) hits.Add(e);
				// The description tier compares the canonical, underscored keyword against raw
				// description text, for entries whose description is not null.
				foreach (var e in discovered.Values) if (e.Description != null && e.Description.ToLowerInvariant().Contains(kw) && !hits.Contains(e)) hits.Add(e);
			}
			catch { }
			// An exception in any tier, such as an entry with a null Intent in the first two, ends
			// the search early with the hits gathered so far.
			return hits.Take(maxResults).ToList();
		}

		// Resolve intent → catalog entry. If the LLM gave us dict + clip that aren't in the
		// catalog or the discovered set, return a synthesized entry so the play path has a
		// clean AnimEntry. Its Intent is the given intent, or "custom" when none was given.
		public static AnimEntry Resolve(string dict, string clip, string intent)
		{
			// The intent argument is used only when the pair is incomplete, or as the Intent of a
			// synthesized entry.
			EnsureLibraryLoaded();
			try
			{
				// With both parts given, the first Catalog entry whose pair matches ignoring case
				// wins. Resolve("MP_PED_INTERACTION", "hugs_guy_a", "dap") returns the "hug"
				// entry, because it comes before dap and pat_back, which share that pair.
				if (!string.IsNullOrEmpty(dict) && !string.IsNullOrEmpty(clip))
				{
					foreach (var e in Catalog)
						if (string.Equals(e.Dict, dict, StringComparison.OrdinalIgnoreCase)
							&& string.Equals(e.Clip, clip, StringComparison.OrdinalIgnoreCase))
							return e;
					// Discovered entries are checked next, by their lowercased key.
					string key = DiscoveredKey(dict, clip);
					AnimEntry cached;
					// A pair found in neither store is synthesized with DurationMs -1, default
					// flags and UpperBodyOnly false. Play then uses its 4500 ms default and
					// refuses it in vehicles. It is not cached here; FirePlay adds it to
					// discovered only after a successful play.
					if (discovered.TryGetValue(key, out cached)) return cached;
					// Not in catalog — return a synthesized entry. The play path requests the
					// dict before calling TaskPlayAnim and aborts if it never loads.
					return new AnimEntry(intent ?? "custom", dict, clip, "(unknown clip)");
				}
				// Intent-only path: the first hit from Find wins, exact tier first. Resolve(null,
				// null, "Hold Up") folds to "hold_up", then to "rob", and returns the rob entry.
				if (!string.IsNullOrEmpty(intent))
				{
					// Find applies CanonicalIntent itself as well.
					var hits = Find(CanonicalIntent(intent), 1);
					if (hits.Count > 0) return hits[0];
				}
			}
			catch { }
			// Null means the pair was incomplete and the intent was empty or matched nothing, or
			// an exception occurred. Play logs this case as unresolved.
			return null;
		}

		public static string BuildContextSection(string playerText)
		{
			EnsureLibraryLoaded();
			try
			{
				// Blank text returns an empty string, so the caller gets no animation section at
				// all.
				if (string.IsNullOrWhiteSpace(playerText)) return "";
				string txt = playerText.ToLowerInvariant();

				// Match canonical intents that the player asked for so we can frontload those.
				// Capped at 12 so the prompt gets nearby options without the full catalog.
				var matches = new List<AnimEntry>();
				// Shared with AddIfMatch and AddKeywordMatches so that each intent is listed at
				// most once across all three passes.
				var seenIntents = new HashSet<string>();
				// Direct scan in Catalog order; discovered entries are not scanned here.
				foreach (var e in Catalog)
				{
					if (seenIntents.Contains(e.Intent)) continue;
					// A plain substring test, with underscores also tried as spaces: "put your
					// hands up" matches hands_up, and "eat" also matches inside "great".
					if (txt.Contains(e.Intent.Replace("_", " ")) || txt.Contains(e.Intent))
					{
						matches.Add(e); seenIntents.Add(e.Intent);
						// The cap of 12 applies only to this scan. The phrase and keyword passes
						// below can add more, and the output is trimmed to 15 later.
						if (matches.Count >= 12) break;
					}
				}
				// Auto-scan lookups for synonyms / verbs that intent names don't capture.
				AddIfMatch(txt, matches, seenIntents, "punch", "punch", "fist", "swing", "hit em");
				AddIfMatch(txt, matches, seenIntents, "slap", "slap", "smack", "bitch slap");
				AddIfMatch(txt, matches, seenIntents, "kick", "kick", "boot");
				AddIfMatch(txt, matches, seenIntents, "spit", "spit", "hawk");
				AddIfMatch(txt, matches, seenIntents, "kneel", "kneel", "knee down", "get on your knees");
				AddIfMatch(txt, matches, seenIntents, "sit", "sit", "have a seat", "sit down");
				// "get down" is one of the phrases, so that text lists the lay_down entry.
				AddIfMatch(txt, matches, seenIntents, "lay_down", "lay down", "lie down", "get down");
				AddIfMatch(txt, matches, seenIntents, "hands_up", "hands up", "hands in the air", "surrender");
				AddIfMatch(txt, matches, seenIntents, "smoke", "smoke", "light up", "blunt", "cigarette", "cig");
				AddIfMatch(txt, matches, seenIntents, "drink", "drink", "sip", "have a sip", "beer", "drank");
				AddIfMatch(txt, matches, seenIntents, "dance", "dance", "bust a move", "twerk");
				AddIfMatch(txt, matches, seenIntents, "stripper_dance", "stripper dance", "strip dance", "exotic dance");
				AddIfMatch(txt, matches, seenIntents, "pole_dance", "pole dance", "dance on the pole");
				AddIfMatch(txt, matches, seenIntents, "salute", "salute", "stand at attention");
				// "wave your arms" contains "wave", so this line lists wave_hello and the next
				// line can also list waving_arms for the same text.
				AddIfMatch(txt, matches, seenIntents, "wave_hello", "wave", "say hi");
				AddIfMatch(txt, matches, seenIntents, "waving_arms", "wave your arms", "waving arms", "wave arms", "arms waving");
				AddIfMatch(txt, matches, seenIntents, "shrug", "shrug", "i dunno", "iono");
				AddIfMatch(txt, matches, seenIntents, "thumbs_up", "thumbs up", "good job", "props", "thanks", "thank you");
				AddIfMatch(txt, matches, seenIntents, "great_i_wanted_to", "great i wanted to", "great that's what i wanted", "thats what i wanted", "that's what i wanted");
				// CanonicalIntent folds "middle_finger" to "flip_off", so this line lists the
				// flip_off entry (double middle fingers), not the seeded middle_finger entry.
				AddIfMatch(txt, matches, seenIntents, "middle_finger", "middle finger", "flip off", "fuck you", "fuck off");
				AddIfMatch(txt, matches, seenIntents, "flex", "flex", "show muscles");
				AddIfMatch(txt, matches, seenIntents, "pushup", "pushup", "push up", "push ups", "do pushups", "do push ups");
				AddIfMatch(txt, matches, seenIntents, "situp", "situp", "sit up", "sit ups", "do situps", "do sit ups");
				AddIfMatch(txt, matches, seenIntents, "chin_ups", "chin up", "chin ups", "pull up", "pull ups", "do pullups", "do pull ups");
				AddIfMatch(txt, matches, seenIntents, "meditation", "meditate", "meditation");
				AddIfMatch(txt, matches, seenIntents, "yoga", "yoga", "stretch");
				AddIfMatch(txt, matches, seenIntents, "laugh", "laugh", "haha", "lmao", "crack up");
				AddIfMatch(txt, matches, seenIntents, "cry", "cry", "tear up");
				// "look at" and "show me" lead to the point_at entry here, which resolves directly
				// to point_at.
				AddIfMatch(txt, matches, seenIntents, "point_at", "point", "look at", "show me");
				AddIfMatch(txt, matches, seenIntents, "come_here", "come here", "come over", "get over here");
				AddIfMatch(txt, matches, seenIntents, "look_phone", "phone", "your phone", "text someone");
				AddIfMatch(txt, matches, seenIntents, "hug", "hug", "give me a hug");
				AddIfMatch(txt, matches, seenIntents, "handshake", "shake my hand", "handshake");
				AddIfMatch(txt, matches, seenIntents, "dap", "dap", "dap me up", "give me dap");
				AddIfMatch(txt, matches, seenIntents, "high_five", "high five", "up top");
				// Search-and-action intents (call, text, photo, pose, write, pat down, rob, etc.).
				AddIfMatch(txt, matches, seenIntents, "call_phone", "call", "phone call", "call uber", "call a uber", "call taxi", "call a taxi", "call the cops", "call police", "call backup", "call 911", "call them", "ring them");
				AddIfMatch(txt, matches, seenIntents, "text_phone", "text", "dm", "message", "send a text", "text them", "text her", "text him");
				AddIfMatch(txt, matches, seenIntents, "photograph", "photo", "picture", "take a picture", "take a photo", "snap", "camera", "record", "film");
				AddIfMatch(txt, matches, seenIntents, "selfie", "selfie", "take a selfie");
				AddIfMatch(txt, matches, seenIntents, "pose_camera", "pose", "model", "pose for", "stand for the picture");
				AddIfMatch(txt, matches, seenIntents, "write", "write", "notes", "notepad", "clipboard", "write ticket", "ticket him", "give me a ticket", "paperwork", "report");
				// "check him" appears here and again in the mugger_threat line, so that text can
				// list both intents.
				AddIfMatch(txt, matches, seenIntents, "frisk", "frisk", "search him", "search her", "pat down", "pat him down", "pat her down", "check pockets", "check him");
				AddIfMatch(txt, matches, seenIntents, "rob", "rob", "stick up", "hold up", "mug", "take his money", "take her money");
				AddIfMatch(txt, matches, seenIntents, "aim_gun", "aim", "aim gun", "point gun", "draw down", "hold at gunpoint");
				AddIfMatch(txt, matches, seenIntents, "hands_pockets", "hands in pockets", "pockets", "act casual", "chill");
				AddIfMatch(txt, matches, seenIntents, "lean_wall", "lean", "lean on", "lean against", "post up", "posted up");
				AddIfMatch(txt, matches, seenIntents, "arms_behind_back", "hands behind back", "arms behind back", "stand guard", "guard stance");
				// Short phrases such as "duck", "hide" and "fear" match inside longer words as
				// well, by the same substring rule.
				AddIfMatch(txt, matches, seenIntents, "cower", "scared", "afraid", "fear", "duck", "hide", "take cover", "cover up");
				AddIfMatch(txt, matches, seenIntents, "stagger", "stagger", "drunk", "wasted", "high as hell", "faded");
				AddIfMatch(txt, matches, seenIntents, "vomit", "vomit", "throw up", "puke", "sick");
				AddIfMatch(txt, matches, seenIntents, "count_money", "count money", "count cash", "count the cash", "check the money", "money");
				AddIfMatch(txt, matches, seenIntents, "box_carry", "carry", "carry box", "carry bag", "hold bag", "move package", "grab package");
				AddIfMatch(txt, matches, seenIntents, "mechanic_idle", "fix car", "repair car", "mechanic", "work on car", "look under hood");
				// The bare phrase "box" also matches inside "box_carry" phrases such as "carry
				// box", so a carry request can list shadow_box as well.
				AddIfMatch(txt, matches, seenIntents, "shadow_box", "shadow box", "box", "square up", "warm up", "fight stance");
				AddIfMatch(txt, matches, seenIntents, "taunt_male", "taunt", "talk shit", "mock", "u mad", "clown him");
				AddIfMatch(txt, matches, seenIntents, "setsign", "throw set", "gang sign", "set sign", "throw signs", "bang on", "represent");
				AddIfMatch(txt, matches, seenIntents, "slow_clap", "slow clap", "sarcastic clap");
				AddIfMatch(txt, matches, seenIntents, "face_palm", "facepalm", "face palm", "disappointed");
				AddIfMatch(txt, matches, seenIntents, "had_enough", "having about as much", "had enough", "fed up");
				AddIfMatch(txt, matches, seenIntents, "wondering_when", "just wondering when", "wondering when", "when is it");
				AddIfMatch(txt, matches, seenIntents, "you_cant_stop_me", "you can't stop me", "you cant stop me", "can't stop me", "cant stop me");
				AddIfMatch(txt, matches, seenIntents, "hamlet", "hamlet", "i wanna do hamlet", "dramatic", "act dramatic");
				AddIfMatch(txt, matches, seenIntents, "pee", "pee", "take a piss", "piss");
				AddIfMatch(txt, matches, seenIntents, "toilet", "toilet", "use the toilet", "bathroom");
				AddIfMatch(txt, matches, seenIntents, "showering", "shower", "showering", "take a shower");
				AddIfMatch(txt, matches, seenIntents, "electrocution", "electrocution", "electrocuted", "get shocked", "shock");
				AddIfMatch(txt, matches, seenIntents, "stun_fire", "stun fire", "stun gun", "fire the taser", "taser");
				AddIfMatch(txt, matches, seenIntents, "arrest", "arrest", "act arrested", "get arrested");
				AddIfMatch(txt, matches, seenIntents, "suicide_pistol", "suicide pistol");
				AddIfMatch(txt, matches, seenIntents, "suicide_pill", "suicide pill");
				AddIfMatch(txt, matches, seenIntents, "knuckle_crunch", "crack knuckles", "knuckles", "get ready to fight");
				AddIfMatch(txt, matches, seenIntents, "mugger_threat", "press him", "press her", "check him", "run up on", "confront");
				// Runs last, so every explicit phrase line above has already claimed its intents
				// before free keyword search adds up to 8 more.
				AddKeywordMatches(txt, matches, seenIntents);

				// Fall back to five generic gestures when nothing matched.
				if (matches.Count == 0)
				{
					// This runs only when all three passes found nothing. If any of these five
					// intents is missing from Catalog, First throws and the outer catch turns the
					// whole section into an empty string.
					matches.Add(Catalog.First(e => e.Intent == "wave_hello"));
					matches.Add(Catalog.First(e => e.Intent == "nod"));
					matches.Add(Catalog.First(e => e.Intent == "shrug"));
					matches.Add(Catalog.First(e => e.Intent == "point_at"));
					matches.Add(Catalog.First(e => e.Intent == "shake_head"));
				}

				// The block lists intent, dict, clip and description so the model can copy exact
				// values into anim_dict and anim_clip.
				var sb = new System.Text.StringBuilder();
				sb.AppendLine("=== ANIMATIONS AVAILABLE THIS TURN ===");
				// The promise to load unknown pairs and add them to the catalog is kept by
				// Resolve's synthesized entry and the discovery step in FirePlay and
				// FireTargetedPlay.
				sb.AppendLine("If the player asks you to do a visible physical action (slap, kneel, smoke, dance, call/text, pose, take a photo, frisk/search, rob, write a ticket, trainer-style labels like middle finger/waving arms/chin ups/toilet/shower/arrest, etc.), emit action=\"play_animation\" with anim_dict + anim_clip from the list below. You can also emit anim_intent alone (e.g. anim_intent=\"slap\") and the dispatcher resolves it. If none of these fit, emit a vanilla GTA dict+clip you know; the dispatcher will try to load it and add it to the catalog if it works.");
				// At most 15 lines are listed, in the order they were matched.
				foreach (var e in matches.Take(15))
				{
					sb.AppendLine("  - intent=\"" + e.Intent + "\"  dict=\"" + e.Dict + "\"  clip=\"" + e.Clip + "\"  → " + e.Description);
				}
				sb.AppendLine("=== END ANIMATIONS ===");
				return sb.ToString();
			}
			catch { return ""; }
		}

		// Helper: if any phrase appears in the player's text, find the matching catalog
		// entry for the canonical intent and add it to the match set (no-dup).
		static void AddIfMatch(string txt, List<AnimEntry> hits, HashSet<string> seen, string intent, params string[] phrases)
		{
			// Any exception is swallowed, leaving hits and seen as they were at that point.
			try
			{
				// The seen set is keyed by the folded name, so the "middle_finger" line is skipped
				// when "flip_off" was already listed.
				string canon = CanonicalIntent(intent);
				// An intent already listed stops the phrase scan before any lookup.
				if (seen.Contains(canon)) return;
				foreach (var p in phrases)
					if (txt.Contains(p))
					{
						// Find can return an entry from its contains or description tier when no
						// exact intent exists, so the entry added may carry a different Intent
						// than the folded name.
						var hit = Find(canon, 1).FirstOrDefault();
						// The folded name, not hit.Intent, is recorded in seen, and the first
						// matching phrase ends the loop.
						if (hit != null) { hits.Add(hit); seen.Add(canon); break; }
					}
			}
			catch { }
		}

		// Helper: look up each action word of the player's text in the catalog and add up to
		// 8 further entries that aren't already in the match set.
		static void AddKeywordMatches(string txt, List<AnimEntry> hits, HashSet<string> seen)
		{
			try
			{
				// Blank text yields no tokens anyway; this returns before tokenizing.
				if (string.IsNullOrWhiteSpace(txt)) return;
				// Counts additions across all tokens; each token adds at most 4, and all tokens
				// together at most 8.
				int added = 0;
				foreach (var token in ActionTokens(txt))
				{
					// For "can you dance", the only token is "dance" (the shorter words are
					// dropped), and Find("dance", 4) offers dance, dance_club and dance_step,
					// minus any already listed.
					foreach (var e in Find(token, 4))
					{
						if (e == null || string.IsNullOrEmpty(e.Intent)) continue;
						if (seen.Contains(e.Intent)) continue;
						hits.Add(e); seen.Add(e.Intent);
						added++;
						if (added >= 8) return;
					}
				}
			}
			catch { }
		}

		// Splits the text into distinct lowercase words (letters, digits, underscore) of at
		// least 4 chars, skipping filler words; at most 12 tokens.
		static IEnumerable<string> ActionTokens(string txt)
		{
			// Exceptions leave whatever tokens were collected so far; the result is a list, not a
			// lazy sequence.
			var tokens = new List<string>();
			try
			{
				// Every character other than a-z, 0-9 or underscore becomes a space. "Please do
				// PUSH-UPS now!" becomes "please do push ups now ", which yields only "push",
				// because "please" is filler and the rest are too short.
				var sb = new System.Text.StringBuilder(txt.Length);
				string lower = txt.ToLowerInvariant();
				for (int i = 0; i < lower.Length; i++)
				{
					char ch = lower[i];
					// Letters outside a-z, including accented ones, also become separators.
					if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_') sb.Append(ch); else sb.Append(' ');
				}
				foreach (var raw in sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				{
					string t = raw.Trim();
					// The 4-character minimum drops words like "hug", "dap", "sit" and "cry",
					// which the phrase lines cover instead.
					if (t.Length < 4) continue;
					if (IsActionStopWord(t)) continue;
					// Duplicates are kept once, in first-seen order.
					if (!tokens.Contains(t)) tokens.Add(t);
					// At most 12 tokens, so long messages only search their first distinct words.
					if (tokens.Count >= 12) break;
				}
			}
			catch { }
			return tokens;
		}

		static bool IsActionStopWord(string token)
		{
			// A case-sensitive switch; callers pass lowercased tokens. Every listed word has at
			// least 4 letters because shorter ones are already dropped, and "look" is listed, so
			// it never becomes a search token.
			switch (token)
			{
				case "what": case "when": case "where": case "there": case "that": case "this":
				case "with": case "from": case "your": case "them": case "they": case "then":
				case "just": case "like": case "look": case "over": case "right": case "left":
				case "about": case "please": case "could": case "would":
					return true;
				default:
					return false;
			}
		}

		// Static synonym table: canonical intent ← list of natural-English names the LLM
		// and player both throw around. So when LLM emits anim_intent="gunpoint" we resolve
		// to "aim_gun" without needing to author the catalog entry as "gunpoint".
		static string CanonicalIntent(string intent)
		{
			try
			{
				// Normalizes by lowercasing, trimming and turning '-' and ' ' into '_': "Pat Down"
				// becomes "pat_down" and then "frisk", and "push-ups" becomes "push_ups" and then
				// "pushup". Two spaces produce two underscores and miss every case.
				string s = (intent ?? "").ToLowerInvariant().Trim();
				// Only hyphens and spaces are replaced, so apostrophes survive; that is why a case
				// below includes "that's_what_i_wanted".
				s = s.Replace("-", "_").Replace(" ", "_");
				// Empty or whitespace-only input folds to an empty string.
				if (string.IsNullOrEmpty(s)) return "";
				switch (s)
				{
					// Phone & call
					case "call": case "call_ride": case "call_taxi": case "call_uber":
					case "call_police": case "call_cops": case "call_backup": case "phone_call":
					// A bare "phone" folds to call_phone, while the prompt phrase "phone" in
					// BuildContextSection is tied to look_phone.
					case "use_phone": case "phone": return "call_phone";
					case "text": case "dm": case "message": case "send_text": case "send_dm":
					case "use_phone_text": return "text_phone";
					// Camera
					case "photo": case "picture": case "take_photo": case "take_picture":
					case "snap_photo": case "camera": case "film": case "record": return "photograph";
					case "selfie_photo": case "take_selfie": return "selfie";
					case "pose": case "pose_for_photo": case "model": return "pose_camera";
					// Cop actions
					case "ticket": case "write_ticket": case "write_report": case "paperwork":
					case "notepad": case "clipboard": case "take_notes": return "write";
					case "search": case "pat_down": case "patdown": case "frisk_suspect":
					case "check_pockets": return "frisk";
					// Robbery / crime
					case "stick_up": case "holdup": case "hold_up": case "mug": case "mugging":
					case "robbery": return "rob";
					// "gunpoint" and "aim" both land on aim_gun, so an emitted
					// anim_intent="gunpoint" resolves through Find's exact tier.
					case "draw_down": case "aim": case "point_gun": case "gunpoint": return "aim_gun";
					// Stance / pose
					case "hands_in_pockets": case "act_casual": case "chill": return "hands_pockets";
					case "posted_up": case "post_up": case "lean": case "leaning": return "lean_wall";
					case "guard_pose": case "guard_stance": case "hands_behind_back": return "arms_behind_back";
					// Fear / cover
					case "scared": case "afraid": case "fear": case "duck": case "take_cover":
					case "cover": return "cower";
					// Drunk
					case "drunk": case "wasted": case "faded": return "stagger";
					case "throw_up": case "puke": return "vomit";
					// Money count / carry
					case "cash_count": case "count_cash": case "money_count": return "count_money";
					case "carry": case "carry_bag": case "carry_box": case "package": return "box_carry";
					// Mechanic
					case "repair": case "repair_car": case "fix_car": case "mechanic": return "mechanic_idle";
					// Boxing
					case "square_up": case "fight_stance": case "box": return "shadow_box";
					// Strip / dance
					case "strip_dance": case "exotic_dance": case "stripper": return "stripper_dance";
					case "dance_pole": return "pole_dance";
					// Fitness
					case "push_up": case "push_ups": case "pushups": return "pushup";
					case "sit_up": case "sit_ups": case "situps": return "situp";
					case "chinup": case "chin_up": case "chinups": case "pullup": case "pull_up": case "pullups": return "chin_ups";
					// Celebration / hype — "celebration" is the noun form of "celebrate".
					case "celebration": case "get_hyped": return "celebrate";
					// Catchphrases / animations the LLM or player wants verbatim. "u cant stop me" /
					// "you cant stop me" / "cant stop me" all canonicalize to the same
					// catchphrase animation.
					case "u_cant_stop_me": case "you_cant_stop_me": case "cant_stop_me":
					case "cant_stop_this": return "you_cant_stop_me";
					case "i_wanna_do_hamlet": case "theatrical": case "dramatic": return "hamlet";
					case "having_about_as_much": case "had_enough": case "fed_up": return "had_enough";
					case "just_wondering_when": case "wondering_when": return "wondering_when";
					// The apostrophe form matches only because the normalization above leaves
					// apostrophes in place.
					case "great_i_wanted_to": case "thats_what_i_wanted": case "that's_what_i_wanted":
						return "great_i_wanted_to";
					// "middle_finger" folds away from its own seeded intent to flip_off, which is
					// also why the prompt line for it lists flip_off.
					case "flip_bird": case "flip_off": case "middle_finger": case "finger":
						return "flip_off";
					case "take_a_piss": case "piss": case "urinate": return "pee";
					case "bathroom": case "use_toilet": case "take_a_dump": return "toilet";
					case "meditate": return "meditation";
					case "electrocuted": case "shock": case "shocked": return "electrocution";
					case "stun": case "stun_gun": case "taser": case "fire_taser": return "stun_fire";
					case "act_arrested": case "get_arrested": return "arrest";
					case "shower": case "take_shower": return "showering";
					case "wave_arms": case "arms_waving": return "waving_arms";
					case "thank_you": return "thanks";
					case "layed_down": case "lie_down": return "lay_down";
					case "taunt": case "mock": case "talk_shit": return "taunt_male";
					case "gang_sign": case "set_sign": case "throw_set": case "throw_signs":
					case "bang_on": return "setsign";
					case "crack_knuckles": case "knuckles": return "knuckle_crunch";
					default:
						// Any unlisted name comes back normalized, so "Wave Hello" becomes
						// "wave_hello" and matches that intent exactly.
						return s;
				}
			}
			catch { return (intent ?? "").ToLowerInvariant().Trim(); }
		}

		// Single source of truth for "make this ped play this animation". Resolves the catalog
		// entry, throttles to once every 1.5 seconds per ped, skips peds using a scenario or
		// seated in a vehicle (unless the anim is upper-body only), requests the dict, then
		// schedules the play. Returns true if the anim call was scheduled (not necessarily
		// completed — the engine plays asynchronously).
		public static bool Play(GTA.Ped ped, string dict, string clip, string intent, int durationMs = -1)
		{
			// Enabled is checked only here and in PlayTargeted; callbacks already scheduled still
			// run.
			if (!Enabled) return false;
			if (ped == null) return false;
			// Reading the handle of an invalid ped can throw, and that is treated as a refusal.
			int h = 0; try { h = ped.Handle; } catch { return false; }
			if (h == 0) return false;
			bool exists = false;
			try { exists = ped.Exists() && !ped.IsDead; } catch { }
			if (!exists) return false;
			int now = Game.GameTime;
			int last;
			// Throttle by game time. With the last play at 10000, a call at 11200 (a gap of 1200)
			// is refused, while one at 11500 proceeds. The stamp is written only once all checks
			// pass, so refused calls do not extend the window.
			if (lastFireAtMs.TryGetValue(h, out last) && (now - last) < PER_PED_THROTTLE_MS)
			{
				try { OtbCrashTrail.Log("AnimDispatch.throttled", "h=" + h); } catch { }
				return false;
			}
			// Resolution comes after the throttle, so throttled calls skip the catalog lookup.
			var entry = Resolve(dict, clip, intent);
			if (entry == null)
			{
				try { OtbCrashTrail.Log("AnimDispatch.unresolved", "intent=" + (intent ?? "?") + " dict=" + (dict ?? "?") + " clip=" + (clip ?? "?")); } catch { }
				return false;
			}

			// Bail before any anim play if the ped is using a scenario, or is seated in a
			// vehicle and the anim isn't upper-body only — the pose would contradict the world.
			try
			{
				// A native called through NativeHashHelper.FromLong with the ped. A true result
				// aborts the play, while an exception from the call is ignored and the play
				// continues.
				bool seatedScenario = Function.Call<bool>(NativeHashHelper.FromLong(2013272256919514158L), ped);
				if (seatedScenario)
				{
					try { OtbCrashTrail.Log("AnimDispatch.skipScenario", "h=" + h); } catch { }
					return false;
				}
			}
			catch { }
			bool inVeh = false;
			try { inVeh = ped.IsInVehicle(); } catch { }
			// A ped in a vehicle can only play entries whose UpperBodyOnly field is set.
			// Synthesized entries have it false, so unknown pairs are refused in vehicles.
			if (inVeh && !entry.UpperBodyOnly)
			{
				try { OtbCrashTrail.Log("AnimDispatch.skipSeated", "h=" + h + " dict=" + entry.Dict); } catch { }
				return false;
			}

			// An explicit duration wins, then the entry's own. A flip_off entry with no override
			// gives 4000, sit (-1) gives 4500, and a request for 20000 is cut to 12000.
			int dur = durationMs > 0 ? durationMs : entry.DurationMs;
			if (dur <= 0) dur = 4500;       // default long enough to make the anim READ on screen
			// The capped value becomes both the PlayAnimation duration and part of the lock
			// deadline.
			dur = Math.Min(dur, 12000);     // cap so long progressions are not cut off, but never run forever
			try { OtbCrashTrail.Danger("AnimDispatch.req", "h=" + h + " dict=" + entry.Dict + " clip=" + entry.Clip + " dur=" + dur); } catch { }
			// First load request. FirePlay checks whether the dict has loaded and requests it
			// again while it has not.
			try { Function.Call(Hash.REQUEST_ANIM_DICT, entry.Dict); } catch { }
			// From this point the ped is throttled and locked even if the dict later fails to load
			// or the play throws.
			lastFireAtMs[h] = now;
			// Stamp an anim-lock — any companion walk/flee dispatch arriving inside this window
			// gets deferred so it doesn't override the anim.
			animLockUntilGameTime[h] = now + dur + 250;
			// Copies for the deferred lambda, so the callback sees the values chosen at this
			// point.
			var entryClosed = entry;
			var pedClosed = ped;
			var durClosed = dur;
			// A true return means only that FirePlay was scheduled 150 ms later, as attempt 1.
			PremiumLiveDialog.ScheduleAnimPlay(150, () => FirePlay(pedClosed, entryClosed, durClosed, 1));
			return true;
		}

		// Retries the dict load up to 8 times at 200ms cadence before giving up, and aborts
		// the play if the dict never loads.
		private static void FirePlay(GTA.Ped ped, AnimEntry entry, int durMs, int attempt)
		{
			try
			{
				// The ped may have been deleted or killed during the delay, so it is checked
				// again.
				if (ped == null || !ped.Exists() || ped.IsDead) return;
				int h = ped.Handle;
				bool loaded = false;
				// A throwing native counts as not loaded and leads to another retry.
				try { loaded = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, entry.Dict); } catch { }
				if (!loaded)
				{
					// Attempts 1 to 7 re-request and re-check 200 ms later, so the last check
					// comes roughly 150 + 7 × 200 = 1550 ms after Play, apart from scheduler
					// timing.
					if (attempt < 8)
					{
						try { Function.Call(Hash.REQUEST_ANIM_DICT, entry.Dict); } catch { }
						PremiumLiveDialog.ScheduleAnimPlay(200, () => FirePlay(ped, entry, durMs, attempt + 1));
					}
					else
					{
						// After attempt 8 the play is dropped with only a log entry; the throttle
						// and lock stamps from Play stay in place.
						try { OtbCrashTrail.Log("AnimDispatch.dictTimeout", "dict=" + entry.Dict); } catch { }
					}
					return;
				}
				try { OtbCrashTrail.Danger("AnimDispatch.play", "h=" + h + " dict=" + entry.Dict); } catch { }
				// Three AnimFlag bits are mapped to AnimationFlags; StopOnLastFrame has no mapping
				// here.
				AnimationFlags flags = 0;
				if ((entry.Flags & AnimFlag.Loop) != 0) flags |= AnimationFlags.Loop;
				if ((entry.Flags & AnimFlag.UpperBody) != 0) flags |= AnimationFlags.UpperBodyOnly;
				// Cancellable is 120 (bits 8, 16, 32 and 64), so this test is also true for any
				// entry carrying UpperBody (16) or AllowPlayerCtrl (32). Every UpperBody catalog
				// entry therefore gets AllowRotation too.
				if ((entry.Flags & AnimFlag.Cancellable) != 0) flags |= AnimationFlags.AllowRotation;
				try
				{
					// Uses a blend-in of 8.0 and the capped duration.
					ped.Task.PlayAnimation(entry.Dict, entry.Clip, 8.0f, durMs, flags);
				}
				catch (Exception pe)
				{
					try { OtbCrashTrail.Log("AnimDispatch.play.fail", pe.Message); } catch { }
					// A failed play returns before discovery, so the pair is not remembered.
					return;
				}
				// Auto-grow runtime catalog tracking. If this dict+clip pair wasn't in the
				// catalog, add it to the discovered set so subsequent same-session emits resolve
				// immediately and the prompt can surface it.
				try
				{
					// Discovery runs only after PlayAnimation returned without throwing, whether
					// the entry was synthesized or came from the catalog.
					string key = DiscoveredKey(entry.Dict, entry.Clip);
					// Pairs already in Catalog or discovered are left alone, so catalog entries
					// are not duplicated into the saved set.
					if (!Catalog.Any(c => string.Equals(c.Dict, entry.Dict, StringComparison.OrdinalIgnoreCase)
						&& string.Equals(c.Clip, entry.Clip, StringComparison.OrdinalIgnoreCase)) && !discovered.ContainsKey(key))
					{
						discovered[key] = entry;
						try { OtbCrashTrail.Log("AnimDispatch.discovered", entry.Dict + " / " + entry.Clip); } catch { }
					}
				}
				catch { }
			}
			catch { }
		}

		// TARGETED ANIM. NPC-to-NPC interactions — hug, handshake, fist bump, dap, slap, punch.
		// Walks the ACTOR up to the TARGET with TaskGoToEntity when further than 1.7m, then
		// turns it to face the target and fires the action anim on the actor, plus a reaction
		// on the target.
		public static bool PlayTargeted(GTA.Ped actor, GTA.Ped targetPed, string dict, string clip, string intent, int durationMs = -1)
		{
			// Unlike Play, there is no throttle check here, although the actor's throttle stamp is
			// still written below.
			if (!Enabled) return false;
			if (actor == null || targetPed == null) return false;
			int ha = 0, ht = 0;
			try { ha = actor.Handle; } catch { return false; }
			try { ht = targetPed.Handle; } catch { return false; }
			// A zero handle, or an actor targeting itself, is refused.
			if (ha == 0 || ht == 0 || ha == ht) return false;
			bool aliveA = false, aliveT = false;
			try { aliveA = actor.Exists() && !actor.IsDead; } catch { }
			try { aliveT = targetPed.Exists() && !targetPed.IsDead; } catch { }
			if (!aliveA || !aliveT) return false;
			// The player cannot be a target; an exception from this check is ignored.
			try { if (targetPed.IsPlayer) return false; } catch { }
			// If the distance cannot be read, the 999 default makes the next test refuse the call.
			float distNow = 999f;
			try { distNow = actor.Position.DistanceTo(targetPed.Position); } catch { }
			// Targets more than 25 m away are refused outright instead of starting a long walk.
			if (distNow > 25f)
			{
				try { OtbCrashTrail.Log("AnimDispatch.targeted.tooFar", "d=" + distNow.ToString("F1")); } catch { }
				return false;
			}
			// The same resolution as Play, so an unknown pair is synthesized and an unknown intent
			// returns false.
			var entry = Resolve(dict, clip, intent);
			if (entry == null) return false;
			try { OtbCrashTrail.Danger("AnimDispatch.targeted.start", "a=" + ha + " t=" + ht + " d=" + distNow.ToString("F1") + " intent=" + entry.Intent); } catch { }
			try { Function.Call(Hash.REQUEST_ANIM_DICT, entry.Dict); } catch { }
			int now = Game.GameTime;
			// A Play call on the actor within the next 1.5 s is refused by its throttle.
			lastFireAtMs[ha] = now;
			// The lock covers a walk as well as the anim. A hug (4000) gives 12000 and a lock
			// until now + 12500; an entry with no duration gives 4500 + 8000 = 12500 and a lock
			// until now + 13000.
			int absMaxMs = (durationMs > 0 ? durationMs : (entry.DurationMs > 0 ? entry.DurationMs : 4500)) + 8000;
			animLockUntilGameTime[ha] = now + absMaxMs + 500;
			// Within 1.7 m the actor plays in place after a 200 ms delay.
			bool needsWalk = distNow > 1.7f;
			if (needsWalk)
			{
				try { OtbCrashTrail.Log("AnimDispatch.targeted.walk", "d=" + distNow.ToString("F1")); } catch { }
				// Tasks are cleared through both the wrapper and the native before the
				// go-to-entity task, with a stop distance of 1.5 and a speed of 2.0.
				try { actor.Task.ClearAllImmediately(); } catch { }
				try { Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, actor); } catch { }
				// Walk the actor up to the target: 1.5m stop distance at speed 2.
				try { Function.Call(Hash.TASK_GO_TO_ENTITY, actor, targetPed, (-1), 1.5f, 2.0f, 1.0737418E+09f, 0); } catch { }
			}
			else
			{
				// Even without a walk, the current task is cleared so the turn and the anim are
				// not queued behind it.
				try { actor.Task.ClearAllImmediately(); } catch { }
			}
			// Delay scales with distance; FireTargeted then polls distance + dict load.
			int fireDelayMs = needsWalk ? System.Math.Min(6000, System.Math.Max(PER_PED_THROTTLE_MS, (int)(distNow * 600.0f))) : 200;
			// The delay computed above is distance × 600 ms, clamped to 1500–6000 when walking: 5
			// m gives 3000, 1.8 m gives 1080 raised to 1500, and 12 m gives 7200 cut to 6000.
			var entryClosed = entry;
			var actorClosed = actor;
			var targetClosed = targetPed;
			// Unlike Play, this duration has no 12000 cap.
			int durClosed = (durationMs > 0 ? durationMs : entry.DurationMs);
			if (durClosed <= 0) durClosed = 4500;
			// FireTargeted starts at attempt 1 and uses that one counter for both distance polling
			// and dict loading.
			PremiumLiveDialog.ScheduleAnimPlay(fireDelayMs, () => FireTargeted(actorClosed, targetClosed, entryClosed, durClosed, 1));
			return true;
		}

		private static void FireTargeted(GTA.Ped actor, GTA.Ped targetPed, AnimEntry entry, int durMs, int attempt)
		{
			try
			{
				// Both peds are checked again because either may be gone by the time the callback
				// runs.
				if (actor == null || !actor.Exists() || actor.IsDead) return;
				if (targetPed == null || !targetPed.Exists() || targetPed.IsDead) return;
				float d = actor.Position.DistanceTo(targetPed.Position);
				// While more than 2.5 m apart and below attempt 10, it polls every 700 ms;
				// arriving within the 1.5 m stop distance falls well inside this 2.5 m test.
				if (d > 2.5f && attempt < 10)
				{
					try { OtbCrashTrail.Log("AnimDispatch.targeted.stillFar", "d=" + d.ToString("F1") + " atm=" + attempt); } catch { }
					// On attempts 3, 6 and 9, the actor's tasks are cleared and the walk is issued
					// again, for when the target has moved.
					if (attempt > 1 && (attempt % 3) == 0)
					{
						try { actor.Task.ClearAllImmediately(); } catch { }
						try
						{
							Function.Call(Hash.TASK_GO_TO_ENTITY, actor, targetPed, (-1), 1.5f, 2.0f, 1.0737418E+09f, 0);
							try { OtbCrashTrail.Log("AnimDispatch.targeted.rewalk", "atm=" + attempt); } catch { }
						}
						catch { }
					}
					// Nine polls of 700 ms allow about 6.3 s of extra walking after the first
					// delay.
					PremiumLiveDialog.ScheduleAnimPlay(700, () => FireTargeted(actor, targetPed, entry, durMs, attempt + 1));
					return;
				}
				// At attempt 10 and still too far, the actor's tasks are cleared and the
				// interaction is dropped.
				if (d > 2.5f)
				{
					try { OtbCrashTrail.Log("AnimDispatch.targeted.abort.tooFar", "finalD=" + d.ToString("F1")); } catch { }
					try { actor.Task.ClearAllImmediately(); } catch { }
					return;
				}
				// The dict retries share the counter with the distance polls. An actor that
				// arrives on attempt 8 with the dict still unloaded aborts immediately.
				bool loaded = false;
				try { loaded = Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, entry.Dict); } catch { }
				if (!loaded)
				{
					// Each dict retry re-enters FireTargeted, so distance is checked again before
					// every load check.
					if (attempt < 8)
					{
						try { Function.Call(Hash.REQUEST_ANIM_DICT, entry.Dict); } catch { }
						PremiumLiveDialog.ScheduleAnimPlay(200, () => FireTargeted(actor, targetPed, entry, durMs, attempt + 1));
						return;
					}
					try { OtbCrashTrail.Log("AnimDispatch.targeted.abort.dictTimeout", entry.Dict); } catch { }
					return;
				}
				// Clears the walk task so the turn-to-face task can start at once.
				try { actor.Task.ClearAllImmediately(); } catch { }
				// Turn actor to face target before firing the targeted anim so the anim is
				// visible to the player and the reaction ped is positioned opposite the action.
				try { Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, actor, targetPed, 700); } catch { }
				// After 300 ms of a 700 ms turn, the play callback fires, so the anim starts while
				// the turn is still in progress.
				int waitMs = 300;
				// The peds are captured by reference; FireTargetedPlay checks them again.
				PremiumLiveDialog.ScheduleAnimPlay(waitMs, () => FireTargetedPlay(actor, targetPed, entry, durMs));
			}
			catch { }
		}

		private static void FireTargetedPlay(GTA.Ped actor, GTA.Ped targetPed, AnimEntry entry, int durMs)
		{
			try
			{
				// Both peds must still exist and be alive, or nothing plays and nothing is
				// discovered.
				if (actor == null || !actor.Exists() || actor.IsDead) return;
				if (targetPed == null || !targetPed.Exists() || targetPed.IsDead) return;
				int ha = actor.Handle; int ht = targetPed.Handle;
				try { OtbCrashTrail.Danger("AnimDispatch.targeted.play", "a=" + ha + " t=" + ht + " dict=" + entry.Dict); } catch { }
				AnimationFlags flags = 0;
				if ((entry.Flags & AnimFlag.Loop) != 0) flags |= AnimationFlags.Loop;
				if ((entry.Flags & AnimFlag.UpperBody) != 0) flags |= AnimationFlags.UpperBodyOnly;
				// Two-ped synced scene first; fall back to a plain anim on the actor.
				bool syncedScene = false;
				// When TryPlaySyncedScene reports success, the actor's plain anim is skipped; an
				// exception counts as no scene.
				try { syncedScene = OtbPedRealism.TryPlaySyncedScene(actor, targetPed, entry.Intent ?? ""); } catch { syncedScene = false; }
				if (!syncedScene)
				{
					try
					{
						// Only Loop and UpperBody are mapped here, unlike FirePlay's three-bit
						// mapping.
						actor.Task.PlayAnimation(entry.Dict, entry.Clip, 8.0f, durMs, flags);
					}
					catch (Exception pe)
					{
						try { OtbCrashTrail.Log("AnimDispatch.targeted.play.fail", pe.Message); } catch { }
						return;
					}
				}
				// Let the witness coordinator react to the targeted anim.
				try { OtbAnimWitness.OnTargetedAnimFired(actor, targetPed, entry.Intent); } catch { }
				string intentLower = (entry.Intent ?? "").ToLowerInvariant();
				// Intents are compared in lowercase against fixed lists: twelve hit intents and,
				// on the next line, eight friendly ones. Any other intent gets no follow-up on the
				// target.
				bool isHit = (intentLower == "slap" || intentLower == "slap_hard" || intentLower == "punch" || intentLower == "punch_left" || intentLower == "uppercut" || intentLower == "kick" || intentLower == "kick_low" || intentLower == "stomp" || intentLower == "shove" || intentLower == "headbutt" || intentLower == "pistol_whip" || intentLower == "spit");
				bool isFriendly = (intentLower == "hug" || intentLower == "handshake" || intentLower == "fist_bump" || intentLower == "dap" || intentLower == "high_five" || intentLower == "pat_back" || intentLower == "kiss_cheek" || intentLower == "kiss");
				// Hard hits knock the target into a short ragdoll so the strike has weight.
				if (isHit)
				{
					// 350 ms after the strike starts, a still-living target is ragdolled, with 900
					// passed as both of the first two values after the ped.
					PremiumLiveDialog.ScheduleAnimPlay(350, () =>
					{
						try { if (targetPed != null && targetPed.Exists() && !targetPed.IsDead)
						 {
							// The target is checked again inside the delayed callback, because the
							// 350 ms gap can outlast it.
							try { Function.Call(Hash.SET_PED_TO_RAGDOLL, targetPed, 900, 900, 0, true, true, false); } catch { }
						 } } catch { }
					});
				}
				else if (isFriendly)
				{
					// Mirror the actor's hug/handshake/dap/high_five on the target with a soft
					// nod-back gesture so the player sees BOTH sides of the interaction.
					PremiumLiveDialog.ScheduleAnimPlay(250, () =>
					{
						// 250 ms later, a still-living target nods for 1500 ms on the upper body
						// only, so its legs keep their current task.
						try { if (targetPed != null && targetPed.Exists() && !targetPed.IsDead)
						 {
							try { Function.Call(Hash.REQUEST_ANIM_DICT, "gestures@m@standing@casual"); } catch { }
							try { targetPed.Task.PlayAnimation("gestures@m@standing@casual", "gesture_nod_yes_soft", 8.0f, 1500, AnimationFlags.UpperBodyOnly); } catch { }
						 } } catch { }
					});
				}
				try
				{
					// The same discovery step as FirePlay, reached after a synced scene as well as
					// after a plain anim.
					string key = DiscoveredKey(entry.Dict, entry.Clip);
					if (!Catalog.Any(c => string.Equals(c.Dict, entry.Dict, StringComparison.OrdinalIgnoreCase)
						&& string.Equals(c.Clip, entry.Clip, StringComparison.OrdinalIgnoreCase)) && !discovered.ContainsKey(key))
					{
						discovered[key] = entry;
						try { OtbCrashTrail.Log("AnimDispatch.discovered", entry.Dict + " / " + entry.Clip); } catch { }
					}
				}
				catch { }
			}
			catch { }
		}

		// Persistence — discovered anims saved as <AnimDiscovered> so they survive across sessions.
		public static System.Xml.Linq.XElement ToXml()
		{
			// Produces one "A" element per discovered entry. An exception part-way returns the
			// element with whatever was added so far.
			var x = new System.Xml.Linq.XElement("AnimDiscovered");
			try
			{
				foreach (var kv in discovered)
				{
					var e = kv.Value;
					// A null intent is saved as "custom", flags as their integer value, and
					// UpperBodyOnly as 1 or 0; FromXml reads the same attribute names.
					x.Add(new System.Xml.Linq.XElement("A",
						new System.Xml.Linq.XAttribute("i", e.Intent ?? "custom"),
						new System.Xml.Linq.XAttribute("d", e.Dict ?? ""),
						new System.Xml.Linq.XAttribute("c", e.Clip ?? ""),
						new System.Xml.Linq.XAttribute("desc", e.Description ?? ""),
						new System.Xml.Linq.XAttribute("ms", e.DurationMs),
						new System.Xml.Linq.XAttribute("f", (int)e.Flags),
						new System.Xml.Linq.XAttribute("ub", e.UpperBodyOnly ? 1 : 0)));
				}
			}
			catch { }
			return x;
		}

		public static void FromXml(System.Xml.Linq.XElement x)
		{
			// The set is cleared before the null check, so FromXml(null) empties it.
			discovered.Clear();
			// A missing element just leaves the set empty.
			if (x == null) return;
			try
			{
				foreach (var el in x.Elements("A"))
				{
					string intent = (string)el.Attribute("i") ?? "custom";
					string dict = (string)el.Attribute("d") ?? "";
					string clip = (string)el.Attribute("c") ?? "";
					string desc = (string)el.Attribute("desc") ?? "";
					// Missing attributes fall back to -1 ms, no flags and not upper body. A
					// non-numeric value makes the explicit conversion throw, and the outer catch
					// then stops loading the remaining elements while keeping those already
					// loaded.
					int durMs = (int?)el.Attribute("ms") ?? -1;
					int flags = (int?)el.Attribute("f") ?? 0;
					// Only an exact 1 counts as true; any other number reads as false.
					bool ub = ((int?)el.Attribute("ub") ?? 0) == 1;
					if (string.IsNullOrEmpty(dict) || string.IsNullOrEmpty(clip)) continue;
					// Restored entries are not checked against Catalog. A later element with the
					// same lowercased pair replaces an earlier one.
					var e = new AnimEntry(intent, dict, clip, desc, durMs, (AnimFlag)flags, ub);
					discovered[DiscoveredKey(dict, clip)] = e;
				}
			}
			catch { }
		}

		/// <summary>
		/// A public static switch read only at the start of Play and PlayTargeted.
		/// </summary>
		public static bool Enabled = true;
		/// <summary>
		/// A bit set stored on each entry. FirePlay maps Loop, UpperBody and the Cancellable bits;
		/// FireTargetedPlay maps only Loop and UpperBody. Cancellable (120) overlaps UpperBody and
		/// AllowPlayerCtrl.
		/// </summary>
		[Flags]
		public enum AnimFlag { Default = 0, Loop = 1, StopOnLastFrame = 2, UpperBody = 16, AllowPlayerCtrl = 32, Cancellable = 120 }

		/// <summary>
		/// Mutable record for one animation. A DurationMs of zero or less means "use the dispatcher
		/// default". UpperBodyOnly is separate from the UpperBody flag: Play's vehicle check reads
		/// the field, while the AnimationFlags mapping reads the bit.
		/// </summary>
		public sealed class AnimEntry
		{
            public string Intent;
            public string Dict;
            public string Clip;
            public string Description;
            public int DurationMs;
            public AnimFlag Flags;
            public bool UpperBodyOnly;
            /// <summary>
            /// Duration, flags and upper-body default to -1, Default and false, which is how
            /// synthesized entries and most seeded ones are built.
            /// </summary>
            public AnimEntry(string intent, string dict, string clip, string desc, int durationMs = -1, AnimFlag flags = AnimFlag.Default, bool upperBodyOnly = false)
			{
                Intent = intent; Dict = dict; Clip = clip; Description = desc;
                DurationMs = durationMs; Flags = flags; UpperBodyOnly = upperBodyOnly;
            }
        }

        /// <summary>
        /// Order matters here: Resolve returns the first pair match, Find lists matches in this
        /// order, and BuildContextSection's direct scan stops after 12 in this order. Several
        /// entries share a dict and clip (hug, dap and pat_back, for example), and RegisterEntry
        /// rejects any later entry with a pair already present.
        /// </summary>
        static readonly List<AnimEntry> Catalog = new List<AnimEntry>
        {
            // ---- STANDING MELEE FIGHT ----
            new AnimEntry("slap",          "melee@unarmed@streamed_core", "short_-90_punch",                "open-hand slap, quick swing"),
            new AnimEntry("slap_hard",     "melee@unarmed@streamed_core", "hit_heavy_finishing_move",       "heavy backhand slap"),
            new AnimEntry("punch",         "melee@unarmed@streamed_core", "ground_attack_0",                "straight punch right hand"),
            new AnimEntry("punch_left",    "melee@unarmed@streamed_core", "walking_punch_no_target",         "jab left hand"),
            new AnimEntry("uppercut",      "melee@unarmed@streamed_core", "hit_heavy_punch_b",              "uppercut to chin"),
            new AnimEntry("kick",          "melee@unarmed@streamed_core", "kick_close_a",                    "front kick"),
            new AnimEntry("kick_low",      "melee@unarmed@streamed_core", "kick_close_b",                    "low leg kick"),
            new AnimEntry("stomp",         "melee@unarmed@streamed_core", "ground_attack_on_spot",            "foot stomp on ground target"),
            new AnimEntry("shove",         "random@arrests",             "kneeling_arrest_get_up",       "two-handed shove"),
            new AnimEntry("choke",         "anim@gangops@hostage@",       "perp_idle",                    "choke hold pose"),
            new AnimEntry("spit",          "mp_player_int_uppergob",      "mp_player_int_gob",            "spit on ground", durationMs: 2500),
            new AnimEntry("middle_finger", "mp_player_int_uppergrab_crotch", "mp_player_int_grab_crotch",   "middle finger up", durationMs: 3000),
            new AnimEntry("flip_off",      "anim@mp_player_intupperfinger", "idle_a",                       "double middle fingers", durationMs: 4000, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("crotch_grab",   "mp_player_int_uppergrab_crotch", "mp_player_int_grab_crotch",   "crotch chop disrespect", durationMs: 3000),
            new AnimEntry("pistol_whip",   "melee@pistol@streamed_core",  "pistol_idle_whip",              "pistol whip with sidearm"),
            new AnimEntry("headbutt",      "melee@unarmed@streamed_core", "hit_heavy_punch_b",            "lean in for a headbutt"),
            // ---- SOCIAL / GREETING ----
            new AnimEntry("hug",           "mp_ped_interaction",          "hugs_guy_a",                    "warm hug, two-armed", durationMs: 4000),
            new AnimEntry("handshake",     "mp_ped_interaction",          "handshake_guy_a",               "standard handshake", durationMs: 3500),
            new AnimEntry("fist_bump",     "mp_ped_interaction",          "handshake_guy_a",               "fist bump greeting", durationMs: 2500),
            new AnimEntry("dap",           "mp_ped_interaction",          "hugs_guy_a",                    "dap up / bro shake", durationMs: 3500),
            new AnimEntry("high_five",     "mp_ped_interaction",          "highfive_guy_a",                "high five reach"),
            new AnimEntry("pat_back",      "mp_ped_interaction",          "hugs_guy_a",                    "pat on the back encouragement", durationMs: 3000),
            new AnimEntry("kiss_cheek",    "anim@mp_player_intupperair_kiss", "idle_a",                    "blow a kiss / air kiss", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("kiss",          "anim@mp_player_intupperair_kiss", "idle_a",                    "kiss on lips (loose anim)", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("wave_hello",    "anim@mp_player_intupperwave", "idle_a",                       "wave hello", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("wave_bye",      "anim@mp_player_intupperwave", "idle_a",                       "wave goodbye", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("nod",           "gestures@m@standing@casual",  "gesture_nod_yes_soft",          "nod yes", durationMs: 1500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("shake_head",    "gestures@m@standing@casual",  "gesture_nod_no_soft",           "shake head no", durationMs: 1800, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("salute",        "mp_player_int_uppersalute",   "mp_player_int_salute",          "military salute", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("bow",           "mp_ped_interaction",          "kisses_guy_a",                  "small respectful bow"),
            new AnimEntry("clap",          "anim@mp_player_intcelebrationmale@clap", "clap",               "applaud / clap", durationMs: 3000, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("point_forward", "anim@mp_point",               "task",                          "point forward", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("point_at",      "anim@mp_point",               "task",                          "point at something / someone", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("come_here",     "gestures@m@standing@casual",  "gesture_come_here_soft",        "beckon / come here", durationMs: 2000, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("stop",          "gestures@m@standing@casual",  "gesture_no_way",                "palm-out stop sign", durationMs: 2000, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("shrug",         "gestures@m@standing@casual",  "gesture_shrug_hard",            "I-don't-know shrug", durationMs: 2000, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("thumbs_up",     "anim@mp_player_intcelebrationmale@thumbs_up", "thumbs_up",     "thumbs up approval", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("thumbs_down",   "anim@mp_player_intcelebrationmale@thumbs_up", "thumbs_up",     "thumbs down (re-purposed)", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("ok_sign",       "anim@mp_player_intcelebrationmale@v_sign", "v_sign",            "OK / V sign hand", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("peace_sign",    "anim@mp_player_intcelebrationmale@v_sign", "v_sign",            "peace sign", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("pray",          "amb@world_human_bum_freeway@male@base", "base",                "pray hands together"),
            new AnimEntry("finger_gun",    "anim@mp_player_intcelebrationmale@finger_guns", "finger_guns",  "finger gun shot", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("calm_down",     "gestures@m@standing@casual",  "gesture_easy_now",              "calm down / take it easy", durationMs: 2500, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("what",          "gestures@m@standing@casual",  "gesture_what_hard",              "the what / huh gesture", durationMs: 2000, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("damn",          "gestures@m@standing@casual",  "gesture_damn",                   "damn / disappointed gesture", durationMs: 2000, flags: AnimFlag.UpperBody, upperBodyOnly: true),

            // ---- SITTING / LYING ----
            new AnimEntry("sit_ground",    "amb@world_human_picnic@male@base", "base",                    "sit on the ground", flags: AnimFlag.Loop),
            new AnimEntry("sit",            "amb@world_human_picnic@male@base", "base",                     "sit down", flags: AnimFlag.Loop),
            new AnimEntry("kneel",          "amb@world_human_bum_freeway@male@base", "base",                "kneel down / prayer pose"),
            new AnimEntry("crouch",         "move_ped_crouched_idles@a",     "idle",                         "crouch down", flags: AnimFlag.Loop),
            new AnimEntry("lay_down",       "missheistdocks2aig_11@base",   "base",                        "lay flat on the ground"),
            new AnimEntry("lay_back",       "amb@world_human_sunbathe@male@back@base", "base",              "lay on back / sunbathing", flags: AnimFlag.Loop),
            new AnimEntry("lean_wall",      "amb@world_human_leaning@male@wall@back@base", "base",          "lean against wall", flags: AnimFlag.Loop),
            new AnimEntry("lean_car",       "amb@world_human_leaning@male@wall@back@mobile@base", "base",  "lean on car / texting"),

            // ---- STANDING IDLE VARIANTS ----
            new AnimEntry("stretch",         "amb@world_human_yoga@male@base", "base_a",                   "stretch / yoga pose"),
            new AnimEntry("yoga",            "amb@world_human_yoga@male@base", "base_b",                   "yoga warrior pose", flags: AnimFlag.Loop),
            new AnimEntry("pushup",          "amb@world_human_push_ups@male@base", "base",                 "pushups", flags: AnimFlag.Loop),
            new AnimEntry("situp",           "amb@world_human_sit_ups@male@base", "base",                  "situps", flags: AnimFlag.Loop),
            new AnimEntry("flex",            "amb@world_human_muscle_flex@arms_in_front@base", "base",     "flex muscles", durationMs: 4000),
            new AnimEntry("stand_idle",      "amb@world_human_stand_impatient@male@no_sign@base", "base",  "stand around bored", flags: AnimFlag.Loop),
            new AnimEntry("hands_pockets",   "amb@world_human_hang_out_street@male_a@base", "base",        "hands in pockets, chill", flags: AnimFlag.Loop),
            new AnimEntry("smoke_cig",       "amb@world_human_smoking@male@male_a@base", "base",            "smoke a cigarette", flags: AnimFlag.Loop),
            new AnimEntry("smoke_blunt",     "amb@world_human_smoking_pot@male@base", "base",               "smoke a blunt / joint", flags: AnimFlag.Loop),
            new AnimEntry("smoke",           "amb@world_human_smoking@male@male_a@base", "base",            "smoke (cigarette)", flags: AnimFlag.Loop),
            new AnimEntry("drink_beer",      "amb@world_human_drinking@beer@male@base", "base",             "drink from beer bottle", flags: AnimFlag.Loop),
            new AnimEntry("drink",           "amb@world_human_drinking@coffee@male@base", "base",            "drink from cup", flags: AnimFlag.Loop),
            new AnimEntry("drink_coffee",    "amb@world_human_drinking@coffee@male@base", "base",            "drink from coffee cup", flags: AnimFlag.Loop),
            new AnimEntry("eat",             "amb@world_human_drinking@coffee@male@base", "base",            "eat / chew (reused)", flags: AnimFlag.Loop),
            new AnimEntry("snort",           "anim@amb@drugs_humans@world_human_drug_dealer_hard@male_a@base", "base", "snort line"),
            new AnimEntry("inject",          "anim@amb@drugs_humans@world_human_junkie@male_a@base", "base","inject needle"),
            new AnimEntry("pop_pill",        "mp_suicide",                "pill",                           "pop pill in mouth", durationMs: 2000),
            new AnimEntry("text_phone",      "cellphone@",                "cellphone_text_in",             "text on phone", durationMs: 4000),
            new AnimEntry("call_phone",      "cellphone@",                "cellphone_call_listen_base",    "talk on phone", flags: AnimFlag.Loop),
            new AnimEntry("selfie",          "cellphone@self",             "selfie",                         "take a selfie"),
            new AnimEntry("hang_up",         "cellphone@",                "cellphone_call_to_text",        "hang up phone"),
            new AnimEntry("get_in_car",      "veh@common@front_ps@enter_seat", "enter",                    "get in passenger seat"),
            new AnimEntry("get_out_car",     "veh@common@front_ps@exit_seat",  "exit",                     "get out of car"),
            new AnimEntry("hotwire",         "anim@veh@common@front_ds@idle_duck", "sit",                  "hotwire / sit low"),
            new AnimEntry("dance",           "anim@mp_player_intcelebrationmale@dance_club", "dance_club",   "club dance"),
            new AnimEntry("dance_club",      "anim@mp_player_intcelebrationmale@dance_club", "dance_club",   "nightclub dance"),
            new AnimEntry("dance_step",      "anim@mp_player_intcelebrationfemale@step", "step",            "step dance"),
            new AnimEntry("chest_pop",       "anim@mp_player_intcelebrationmale@chicken", "chicken",         "chest pop dance"),
            new AnimEntry("twerk",           "mini@strip_club@idles@stripper@base", "stripper_idle_06",       "twerk / dance move", durationMs: 5000),
            new AnimEntry("breakdance",      "anim@mp_player_intcelebrationmale@knee_slap", "knee_slap",       "knee slap / break style"),
            new AnimEntry("strut",           "amb@world_human_strip_watch_stand@female_b@base", "base",      "strut walk in place", durationMs: 3000),
            new AnimEntry("laugh",           "anim@mp_player_intcelebrationmale@laughing", "laughing",       "laugh out loud", durationMs: 4000, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("cry",             "gestures@m@standing@casual",  "gesture_damn",                   "upset / distressed gesture"),
            new AnimEntry("vomit",           "missarmenian2",                "drunk_loop",                   "stagger / vomit"),
            new AnimEntry("cough",           "anim@amb@drugs_humans@world_human_junkie@male_a@base", "base","cough fit"),
            new AnimEntry("cower",           "cower_eyes_closed",             "cower",                          "cower in fear", durationMs: 4000),
            new AnimEntry("hands_up",        "random@arrests@busted",        "idle_b",                       "hands up surrender", flags: AnimFlag.Loop),
            new AnimEntry("surrender",       "random@arrests@busted",        "idle_b",                       "surrender pose", flags: AnimFlag.Loop),
            new AnimEntry("face_palm",       "gestures@m@standing@casual",  "gesture_damn",                   "face palm / disappointed", durationMs: 2000, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("scratch_head",    "gestures@m@standing@casual",  "gesture_easy_now",              "scratch head / confused", durationMs: 2000, flags: AnimFlag.UpperBody, upperBodyOnly: true),
            new AnimEntry("yawn",            "anim@amb@nightclub@lazlow@hi_lazlow@", "loop_lazlow",           "yawn / tired"),
            new AnimEntry("count_money",      "anim@amb@business@bgen@bgen_no_work@", "leaning_phone_both_hands_idle_a_inspector", "count cash"),
            new AnimEntry("look_phone",      "amb@world_human_stand_mobile@male@text@base", "base",         "look at phone screen", flags: AnimFlag.Loop),
            new AnimEntry("guitar",          "amb@world_human_musician@guitar@male@base", "base",           "play guitar", flags: AnimFlag.Loop),
            new AnimEntry("write",           "amb@world_human_clipboard@male@base", "base",                 "write on clipboard", flags: AnimFlag.Loop),
            new AnimEntry("inspect",         "amb@world_human_clipboard@male@base", "base",                 "inspect / take notes", flags: AnimFlag.Loop),
            new AnimEntry("paint",           "amb@world_human_paparazzi@male@base", "base",                 "take a photo / paparazzi"),
            new AnimEntry("photograph",      "amb@world_human_paparazzi@male@base", "base",                 "snap a photograph"),
            new AnimEntry("garden",          "amb@world_human_gardener_plant@male@base", "base",              "kneel and plant"),
            new AnimEntry("hammer",          "amb@world_human_hammering@male@base", "base",                 "hammer something", durationMs: 4000),
            new AnimEntry("bench_press",     "amb@world_human_muscle_free_weights@male@base", "base",        "bench press / lift", flags: AnimFlag.Loop),
            new AnimEntry("rob",             "random@shop_robbery",          "robbery_intro_loop_a",             "rob someone with weapon", flags: AnimFlag.Loop),
            new AnimEntry("aim_gun",         "weapons@pistol@",              "fire_med",                     "aim gun forward"),
            new AnimEntry("frisk",           "random@arrests",              "kneeling_arrest_get_up",       "frisk / search pose"),
            new AnimEntry("steal_car",       "missfinale_c2mcs_1",          "trev_collapse_to_kneel",       "slide low / steal car"),
            new AnimEntry("drunk",           "move_m@drunk@a",              "walk",                         "drunk walk", flags: AnimFlag.Loop),
            new AnimEntry("stagger",         "missarmenian2",               "drunk_loop",                   "stagger / drunk loop", flags: AnimFlag.Loop),
            new AnimEntry("pass_out",        "missarmenian2",               "drunk_loop",                   "pass out drunk"),
        };
    }
}
