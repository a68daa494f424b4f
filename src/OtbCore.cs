/*
 * Keeps per-NPC memory records, decaying moods, the player's reputation with gangs and a short
 * list of favors, and packs all of it, plus the sections of many sibling modules, into one XML
 * element. Peds are identified by a fingerprint built from model hash, zone label and gender. An
 * optional handle-to-fingerprint link lets a freshly spawned ped resolve to an older record.
 * GetOrCreateRecord is the hub: mood seeding, rep, debt, key events and prompt building all go
 * through it, and each call counts as an encounter. Game.GameTime in milliseconds is the clock
 * throughout, with 2000 ms treated as one game minute, and Load replaces all state from a saved
 * element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GTA;
using GTA.Native;
using GTA.Math;

namespace RaldaLia
{
    /// <summary>
    /// OnTheBlock persistence / mood / gang-rep / pending-favor layer.
    ///
    /// Per-NPC records, mood, gang rep and favors live here and are saved as an
    /// <OtbCore> element that also carries the other OTB modules' sections.
    /// </summary>
    internal static class OtbCore
    {
        /// <summary>
        /// Read only by BuildContextSection; every other method here behaves the same whether or
        /// not it is set.
        /// </summary>
        public static bool Enabled = true;

        // Mood decay rate — units per in-game minute (2000ms of game time per minute).
        public static float MoodDecayPerGameMin = 4.0f;

        // Caps for the per-NPC behavior axes. -100..100 for inclination, 0..100
        // for stat-style axes (anger, fear). Caller passes a base amount and we
        // clamp.
        public static int MoodAxisMax = 100;
        /// <summary>
        /// Bounds applied by AdjustGangRep; the bands in GangRepLabel sit inside this range.
        /// </summary>
        public static int GangRepMin = -100;
        public static int GangRepMax = 100;
        /// <summary>
        /// OfferFavor compares this against the whole favor list, which still holds finished favors
        /// until GetActiveFavors prunes them.
        /// </summary>
        public static int MaxActiveFavors = 4;  // max sidequests in flight at once

        // Memory must be bounded. Durable records are preserved ahead of
        // disposable stranger records when trimming.
        public static int MaxNpcRecords = 1200;

        // Favor TTL — fresh favors auto-expire after this many game-minutes.
        public static int FavorTtlGameMin = 60;

        /// <summary>
        /// Keyed by fingerprint with ordinal comparison, so keys differing only in case are
        /// different records; Fingerprint lowercases the zone part so computed keys stay
        /// consistent.
        /// </summary>
        private static readonly Dictionary<string, NpcRecord> records = new Dictionary<string, NpcRecord>(StringComparer.Ordinal);
		/// <summary>
		/// Maps a ped handle to the fingerprint of the record it should resolve to, and is
		/// consulted before the computed fingerprint. This dictionary also serves as the lock
		/// object for itself and its order queue.
		/// </summary>
		private static readonly Dictionary<int, string> handleFingerprintOverrides = new Dictionary<int, string>();
		/// <summary>
		/// Handles in the order they were linked, used for FIFO eviction; a handle linked twice
		/// appears twice.
		/// </summary>
		private static readonly Queue<int> handleFingerprintOverrideOrder = new Queue<int>();
		private const int MAX_HANDLE_FINGERPRINT_OVERRIDES = 256;
		// When true, every NPC the player hasn't disclosed a name to reads as
		// "Stranger".
        public static bool HideUndisclosedNames = true;
		/// <summary>
		/// Mood state lives here rather than in NpcRecord, keyed by the computed fingerprint. It is
		/// never saved, and neither Wipe nor Load clears it.
		/// </summary>
		private static readonly Dictionary<string, Mood>      moodCache     = new Dictionary<string, Mood>(StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive, so "Reds" and "reds" share one rep value.
        /// </summary>
        private static readonly Dictionary<string, int>       gangRep       = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds pending and finished favors alike; the Status string decides which ones are live.
        /// </summary>
        private static readonly List<Favor>                   activeFavors  = new List<Favor>();

        // ── INI load ──
        public static void LoadFromIni(ScriptSettings ini)
        {
            // Each key is read in its own try, so one bad value keeps that setting's current value
            // and does not stop the others from loading.
            if (ini == null) return;
            try { Enabled                  = ini.GetValue<bool>("OTB_CORE", "ENABLED", true); } catch { }
            try { MoodDecayPerGameMin      = ini.GetValue<float>("OTB_CORE", "MOOD_DECAY_PER_GAME_MIN", 4.0f); } catch { }
            try { MaxActiveFavors          = ini.GetValue<int>("OTB_CORE", "MAX_ACTIVE_FAVORS", 4); } catch { }
            // Values below 100 are raised to 100, e.g. MAX_NPC_RECORDS=20 gives 100.
            try { MaxNpcRecords            = Math.Max(100, ini.GetValue<int>("OTB_CORE", "MAX_NPC_RECORDS", 1200)); } catch { }
            try { FavorTtlGameMin          = ini.GetValue<int>("OTB_CORE", "FAVOR_TTL_GAME_MIN", 60); } catch { }
            // HIDE_UNDISCLOSED_NAMES — when true (default), NPCs you haven't
            // swapped phone numbers or disclosed names with read as "Stranger".
            try { HideUndisclosedNames     = ini.GetValue<bool>("OTB_CORE", "HIDE_UNDISCLOSED_NAMES", true); } catch { }
        }

        // ── Spawn link ──
		// Bind the spawned ped's handle back to the original pool-ped's
		// fingerprint so later lookups land on the same per-NPC record.
		// Bounded, FIFO eviction.
		public static void LinkSpawnedPedToRecord(Ped spawned, NpcRecord rec)
		{
			// Without a ped or a record with a fingerprint there is nothing to link.
			if (spawned == null || rec == null) return;
			if (string.IsNullOrEmpty(rec.Fingerprint)) return;
			try
			{
				int handle = 0;
				try { handle = spawned.Handle; } catch { }
				// Handle 0 means no usable handle, whether the ped reported 0 or reading it threw.
				if (handle == 0) return;
				lock (handleFingerprintOverrides)
				{
					// Relinking an existing handle overwrites its fingerprint and enqueues the
					// handle again.
					handleFingerprintOverrides[handle] = rec.Fingerprint;
					handleFingerprintOverrideOrder.Enqueue(handle);
					// Example: with 256 entries queued, linking a 257th dequeues the oldest handle
					// and drops its link.
					while (handleFingerprintOverrideOrder.Count > MAX_HANDLE_FINGERPRINT_OVERRIDES)
					{
						int evict = handleFingerprintOverrideOrder.Dequeue();
						// The check keeps the link just written when the dequeued entry is an
						// older queue entry for that same handle.
						if (evict != handle) handleFingerprintOverrides.Remove(evict);
					}
				}
			}
			catch { }
		}

		// ── Identity disclosure gating ──
		// Returns true when the player has earned the right to know this NPC by
		// name. Three signals: explicit name disclosure, a phone number exchange,
		// and crew membership.
		public static bool PlayerKnowsName(NpcRecord rec)
		{
			// Any one of the three signals is enough; a null record is never known.
			if (rec == null) return false;
			if (rec.NameDisclosed) return true;
			if (!string.IsNullOrEmpty(rec.PhoneNumber)) return true;  // exchanged contact = known
			// An exception from the crew lookup counts as not in the crew.
			try { if (OtbCrew.IsInCrew(rec.Fingerprint)) return true; } catch { }
			return false;
		}

		// Perception seam — wraps the gate. Does NOT modify the canonical
		// AssignedName.
		public static string DisplayNameFor(NpcRecord rec, string placeholder = "Stranger")
		{
			try
			{
				if (rec == null) return placeholder;
				// With hiding off, the canonical name is shown whenever one is set, even if it was
				// never disclosed; only a missing name falls back to the placeholder.
				if (!HideUndisclosedNames) return string.IsNullOrEmpty(rec.AssignedName) ? placeholder : rec.AssignedName;
				// Both the knowledge gate and a non-empty name are needed, so a known NPC with no
				// assigned name still shows the placeholder.
				if (PlayerKnowsName(rec) && !string.IsNullOrEmpty(rec.AssignedName)) return rec.AssignedName;
				return placeholder;
			}
			catch { return placeholder; }
		}

		// Snapshot copy of all records.
		public static IEnumerable<NpcRecord> AllNpcRecords()
		{
			// The list is new, but it holds the live record instances, so changes made through
			// them persist and are saved.
			try { return new List<NpcRecord>(records.Values); } catch { return new List<NpcRecord>(); }
		}

		// Safe get without spawning a record.
		public static bool TryGetExistingRecord(Ped p, out NpcRecord rec)
		{
			// Unlike GetOrCreateRecord, this never creates a record, never bumps EncounterCount or
			// LastSeenGameTime, and does not compare model hashes on the linked path.
			rec = null;
			if (p == null || !p.Exists()) return false;
			try
			{
				// Try the per-handle reverse map first.
				int handle = 0;
				try { handle = p.Handle; } catch { }
				if (handle != 0)
				{
					string overrideFP = null;
					lock (handleFingerprintOverrides)
					{
						handleFingerprintOverrides.TryGetValue(handle, out overrideFP);
					}
					// A link whose record has since been trimmed away falls through to the
					// computed fingerprint.
					if (!string.IsNullOrEmpty(overrideFP) && records.TryGetValue(overrideFP, out rec) && rec != null)
						return true;
				}
				string fp = Fingerprint(p);
				if (string.IsNullOrEmpty(fp)) return false;
				return records.TryGetValue(fp, out rec) && rec != null;
			}
			catch { rec = null; return false; }
		}

		/// <summary>
		/// Clears NPC records and handle links only; cached moods, gang rep and favors are left as
		/// they are.
		/// </summary>
		public static void Wipe()
		{
			try
			{
				records.Clear();
				lock (handleFingerprintOverrides) { handleFingerprintOverrides.Clear(); handleFingerprintOverrideOrder.Clear(); }
				try { OtbCrashTrail.Log("OtbCore.wipe", "all npc records cleared"); } catch { }
			}
			catch { }
		}

        /// <summary>
        /// Creates or updates a record that has no ped behind it, keyed by a caller-given
        /// fingerprint; in both cases the name counts as disclosed. ModelHash stays 0, so if a
        /// spawned ped is later linked to this record, the model comparison in GetOrCreateRecord is
        /// skipped.
        /// </summary>
        public static NpcRecord GetOrCreateSynthetic(string fingerprint, string assignedName, string archetype, string phoneNumber)
        {
            if (string.IsNullOrEmpty(fingerprint)) return null;
            try
            {
                NpcRecord existing;
                if (records.TryGetValue(fingerprint, out existing) && existing != null)
                {
                    // Only non-empty arguments overwrite, so passing null keeps the stored name,
                    // archetype or phone.
                    if (!string.IsNullOrEmpty(assignedName)) existing.AssignedName = assignedName;
                    if (!string.IsNullOrEmpty(archetype)) existing.SoulArchetype = archetype;
                    if (!string.IsNullOrEmpty(phoneNumber)) existing.PhoneNumber = phoneNumber;
                    existing.NameDisclosed = true;
                    return existing;
                }
                // New records default to the name "Contact", the archetype "Civilian" and an empty
                // phone; a non-empty phone makes the record durable for trimming.
                NpcRecord rec = new NpcRecord
                {
                    Fingerprint = fingerprint,
                    AssignedName = assignedName ?? "Contact",
                    SoulArchetype = archetype ?? "Civilian",
                    PhoneNumber = phoneNumber ?? "",
                    NameDisclosed = true,
                    FirstSeenGameTime = Game.GameTime,
                    LastSeenGameTime = Game.GameTime
                };
                // Trimming runs before the insert, so the cap still holds afterwards and the new
                // record can never be the one removed.
                TrimNpcRecordsIfNeeded();
                records[fingerprint] = rec;
                return rec;
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolves a live ped to its record, creating one on first sight. Every successful call
        /// bumps EncounterCount, refreshes LastSeenGameTime and re-stamps gang identity, so code
        /// that only wants to look should use TryGetExistingRecord.
        /// </summary>
        public static NpcRecord GetOrCreateRecord(Ped p)
		{
			if (p == null || !p.Exists()) return null;
			try
			{
				// Per-handle override path: if we previously bound a spawned ped's
				// handle to a pool-fingerprint via LinkSpawnedPedToRecord, resolve
				// against THAT record.
				try
				{
					int handle = 0;
					try { handle = p.Handle; } catch { }
					if (handle != 0)
					{
						string overrideFP = null;
						lock (handleFingerprintOverrides) { handleFingerprintOverrides.TryGetValue(handle, out overrideFP); }
						if (!string.IsNullOrEmpty(overrideFP))
						{
							NpcRecord linked;
							if (records.TryGetValue(overrideFP, out linked))
							{
								int currentModel = 0;
								try { currentModel = p.Model.Hash; } catch { }
								// A model mismatch means the handle now belongs to a different
								// ped, so the link is dropped and lookup falls back to the
								// computed fingerprint. A zero on either side skips the comparison
								// and keeps the link.
								if (linked.ModelHash != 0 && currentModel != 0 && linked.ModelHash != currentModel)
								{
									lock (handleFingerprintOverrides) { handleFingerprintOverrides.Remove(handle); }
								}
								else
								{
									linked.EncounterCount++;
									linked.LastSeenGameTime = Game.GameTime;
									try { StampGangIdentity(p, linked); } catch { }
									return linked;
								}
							}
						}
					}
				}
				catch { }
				// Two peds sharing model, zone and gender land on the same record on this path.
				string fp = Fingerprint(p);
				if (string.IsNullOrEmpty(fp)) return null;
				NpcRecord rec;
				if (records.TryGetValue(fp, out rec))
				{
					rec.EncounterCount++;
					rec.LastSeenGameTime = Game.GameTime;
					try { StampGangIdentity(p, rec); } catch { }
					return rec;
				}
				// FirstSeenZone keeps the zone of the first sighting, but the fingerprint uses the
				// current zone, so the same model seen in another zone gets a separate record.
				rec = new NpcRecord
				{
					Fingerprint     = fp,
					ModelHash       = p.Model.Hash,
					Gender          = SafeGender(p),
					FirstSeenZone   = SafeZone(p),
					FirstSeenGameTime = Game.GameTime,
					LastSeenGameTime  = Game.GameTime,
					EncounterCount    = 1
				};
				// Bound the records dictionary BEFORE inserting.
				TrimNpcRecordsIfNeeded();
				try
				{
					OtbPedProfiles.Profile profile = OtbPedProfiles.GetProfile(p);
					// Every assigned name already in use, trimmed and compared case-insensitively,
					// is passed so PickUniqueName can avoid reusing one. The new record is not in
					// the dictionary yet, so its own name is not counted. If naming throws, the
					// record keeps an empty name.
					HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					try
					{
						foreach (KeyValuePair<string, NpcRecord> kv in records)
						{
							string an = kv.Value?.AssignedName;
							if (!string.IsNullOrEmpty(an)) existing.Add(an.Trim());
						}
					}
					catch { }
					string profileName = OtbPedProfiles.PickUniqueName(fp, profile, rec.Gender, existing);
					if (!string.IsNullOrEmpty(profileName)) rec.AssignedName = profileName;
				}
				catch { }
				// Stamped before insertion, so the first stored version already carries gang
				// identity and its identity memories.
				try { StampGangIdentity(p, rec); } catch { }
				records[fp] = rec;
				return rec;
			}
			catch { return null; }
		}

		/// <summary>
		/// Same lookup for routine code, but the encounter bump is undone so routines do not
		/// inflate the count; a newly created record ends at 0 instead of 1. LastSeenGameTime is
		/// still refreshed.
		/// </summary>
		public static NpcRecord GetOrCreateRecordForRoutine(Ped p)
		{
			try
			{
				NpcRecord rec = GetOrCreateRecord(p);
				if (rec != null && rec.EncounterCount > 0) rec.EncounterCount--;
				return rec;
			}
			catch { return null; }
		}

		/// <summary>
		/// Copies the ped's gang profile onto the record each time the ped is resolved and
		/// refreshes the stamp time; a ped without a named profile leaves the record untouched.
		/// </summary>
		private static void StampGangIdentity(Ped p, NpcRecord rec)
		{
			if (p == null || rec == null) return;
			try
			{
				PremiumNightlife.GangProfile profile = PremiumNightlife.GetGangProfile(p);
				if (profile == null || string.IsNullOrEmpty(profile.Name)) return;

				rec.GangAffiliationName = profile.Name ?? "";
				rec.GangAffiliationColor = profile.Color ?? "";
				rec.GangAffiliationHood = profile.Hood ?? "";
				rec.GangAffiliationRivals = profile.Rivals ?? "";
				rec.GangAffiliationVibe = profile.Vibe ?? "";
				rec.GangAffiliationStampedAtGameTime = Game.GameTime;

				string arch = rec.SoulArchetype ?? "";
				// Only an empty, "Civilian" or "Hustler" archetype is replaced; any other
				// archetype already set is kept.
				if (string.IsNullOrEmpty(arch) || string.Equals(arch, "Civilian", StringComparison.OrdinalIgnoreCase) || string.Equals(arch, "Hustler", StringComparison.OrdinalIgnoreCase))
				{
					rec.SoulArchetype = "GangYN";
				}

				// These identity lines go into KeyEvents, which makes every gang-stamped record
				// count as durable in HasDurableRelationship. The duplicate check in
				// AddIdentityMemory stops repeated stamps from piling up.
				AddIdentityMemory(rec, "I am an active " + rec.GangAffiliationName + " gang member from " + rec.GangAffiliationHood + ".");
				if (!string.IsNullOrEmpty(rec.GangAffiliationRivals))
				{
					AddIdentityMemory(rec, "My set colors are " + rec.GangAffiliationColor + "; our rivals are " + rec.GangAffiliationRivals + ".");
				}
			}
			catch { }
		}

		/// <summary>
		/// Appends one "gametime: text" entry unless an existing entry already contains the trimmed
		/// text anywhere, compared case-insensitively.
		/// </summary>
		private static void AddIdentityMemory(NpcRecord rec, string text)
		{
			if (rec == null || string.IsNullOrWhiteSpace(text)) return;
			try
			{
				string note = text.Trim();
				foreach (string existing in rec.KeyEvents)
				{
					if (string.IsNullOrEmpty(existing)) continue;
					if (existing.IndexOf(note, StringComparison.OrdinalIgnoreCase) >= 0) return;
				}
				// The list keeps at most 40 entries, removing from the front so the oldest go
				// first.
				rec.KeyEvents.Add(Game.GameTime + ": " + note);
				while (rec.KeyEvents.Count > 40) rec.KeyEvents.RemoveAt(0);
			}
			catch { }
		}

		// Drops least-recently-seen records until the count is under the cap.
		// Records with a durable relationship are dropped last; EncounterCount
		// breaks ties.
		private static void TrimNpcRecordsIfNeeded(bool reserveSlot = true)
		{
			try
			{
				// With reserveSlot the target is one below the cap, leaving room for an insert. At
				// MaxNpcRecords 1200 with 1200 records, one is removed and the insert brings the
				// count back to 1200. Load passes false to trim to the cap itself.
				int reserve = reserveSlot ? MaxNpcRecords - 1 : MaxNpcRecords;
				while (records.Count > reserve)
				{
					// Non-durable records sort first (key 0), then the oldest LastSeenGameTime,
					// then the fewest encounters. Durable records are removed only once no
					// non-durable ones remain, and the whole set is re-sorted for each removal.
					NpcRecord victim = records.Values
						.Where(r => r != null)
						.OrderBy(r => HasDurableRelationship(r) ? 1 : 0)
						.ThenBy(r => r.LastSeenGameTime)
						.ThenBy(r => r.EncounterCount)
						.FirstOrDefault();
					// Stops when no candidate with a fingerprint is found, so the loop cannot spin
					// on entries it cannot remove.
					if (victim == null || string.IsNullOrEmpty(victim.Fingerprint)) return;
					records.Remove(victim.Fingerprint);
				}
			}
			catch { }
		}

		/// <summary>
		/// Any one condition is enough. RepWithMe and the debts count in either direction, while
		/// Interest counts only when positive.
		/// </summary>
		private static bool HasDurableRelationship(NpcRecord rec)
		{
			if (rec == null) return false;
			return !string.IsNullOrEmpty(rec.PhoneNumber)
				|| rec.PlayerOwesPed != 0
				|| rec.PedOwesPlayer != 0
				|| rec.RepWithMe != 0
				|| rec.Interest > 0
				|| rec.WentHomeWithCount > 0
				|| (rec.KeyEvents != null && rec.KeyEvents.Count > 0);
		}

        // ── Identity helpers ──
        // Fingerprint: model hash + gender + zone. Two peds with the same combination
        // in the same zone read as the same person for memory purposes.
        private static string Fingerprint(Ped p)
        {
            try
            {
                int modelHash = p.Model.Hash;
                string gender = SafeGender(p);
                string zone   = SafeZone(p);
                // Example: model hash 0x1A2B, zone label "East Side" and a female ped give
                // "1A2B@east_side:f". A negative hash prints as eight hex digits in two's
                // complement form. A failed zone lookup leaves the zone part empty, as in
                // "1A2B@:f", and any exception yields "", which callers treat as no identity.
                return modelHash.ToString("X") + "@" + zone.ToLowerInvariant().Replace(' ', '_') + ":" + gender;
            }
            catch { return ""; }
        }

        private static string SafeGender(Ped p)
        {
            // Anything neither male nor female, or a failed read, gives "u".
            try { return p.Gender == Gender.Male ? "m" : p.Gender == Gender.Female ? "f" : "u"; }
            catch { return "u"; }
        }

        private static string SafeZone(Ped p)
        {
            // Null or a failure becomes "", so the fingerprint can still be formed.
            try { return Compat.WorldCompat.GetZoneNameLabel(p.Position) ?? ""; }
            catch { return ""; }
        }

        // ── Booty / Regular / Girlfriend tier classifier ──
        // Keyed off WentHomeWithCount: 1 → "Booty", 2 → "Regular", 3+ → "Girlfriend".
        public static string ComputeBootyTier(NpcRecord rec)
        {
            // A null record or a count of zero or less gives an empty tier.
            if (rec == null) return "";
            int n = rec.WentHomeWithCount;
            if (n >= 3) return "Girlfriend";
            if (n == 2) return "Regular";
            if (n == 1) return "Booty";
            return "";
        }

        /// <summary>
        /// Adds a memory line to the ped's record and forwards it to semantic memory. It creates
        /// the record if needed, which also counts as an encounter.
        /// </summary>
        public static void NoteKeyEvent(Ped p, string description)
        {
            try
            {
                NpcRecord rec = GetOrCreateRecord(p);
                if (rec == null || string.IsNullOrEmpty(description)) return;
                string d = description.Trim();
                // Text shorter than six characters after trimming is ignored.
                if (d.Length < 6) return;
                string normalized = d.ToLowerInvariant();
                // Only the last ten entries are compared, each by its text after the first colon
                // (the game-time prefix), in lowercase.
                int recent = Math.Min(10, rec.KeyEvents.Count);
                for (int i = rec.KeyEvents.Count - 1; i >= rec.KeyEvents.Count - recent && i >= 0; i--)
                {
                    string prior = rec.KeyEvents[i] ?? "";
                    int sep = prior.IndexOf(':');
                    string priorText = sep >= 0 ? prior.Substring(sep + 1).Trim() : prior.Trim();
                    string priorNormalized = priorText.ToLowerInvariant();
                    if (priorNormalized == normalized) return;
                    // Containment counts as a duplicate only when both texts are longer than 12
                    // characters. For example, "player paid the debt" is dropped if "player paid
                    // the debt in full" was noted recently, while short texts need an exact match.
                    if (normalized.Length > 12 && priorNormalized.Length > 12 &&
                        (priorNormalized.Contains(normalized) || normalized.Contains(priorNormalized))) return;
                }
                rec.KeyEvents.Add(Game.GameTime + ": " + d);
                while (rec.KeyEvents.Count > 40) rec.KeyEvents.RemoveAt(0);
                // Only new, non-duplicate events reach semantic memory.
                try { OtbSemanticMemory.RecordMemory(rec, d, "keyevent"); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns up to maxCount key-event texts, newest first, with the game-time prefix removed.
        /// An unknown fingerprint, or a maxCount of zero or less, gives an empty list.
        /// </summary>
        public static List<string> GetMemoriesFor(string fingerprint, int maxCount)
        {
            List<string> out_ = new List<string>();
            if (string.IsNullOrEmpty(fingerprint)) return out_;
            try
            {
                NpcRecord rec;
                if (!records.TryGetValue(fingerprint, out rec) || rec == null) return out_;
                // Example: with 15 events and maxCount 5, start is 10, so indices 14 down to 10
                // are read.
                int start = Math.Max(0, rec.KeyEvents.Count - maxCount);
                for (int i = rec.KeyEvents.Count - 1; i >= start; i--)
                {
                    string raw = rec.KeyEvents[i] ?? "";
                    int colon = raw.IndexOf(':');
                    string text = colon >= 0 ? raw.Substring(colon + 1).Trim() : raw.Trim();
                    if (!string.IsNullOrEmpty(text)) out_.Add(text);
                }
            }
            catch { }
            return out_;
        }

        // ── Personal rep + debt helpers ──
        public static void AdjustPersonalRep(Ped p, int delta)
        {
            try
            {
                NpcRecord rec = GetOrCreateRecord(p);
                if (rec == null) return;
                // The result stays in -100..100, e.g. a rep of 95 plus 10 gives 100. Because it
                // goes through GetOrCreateRecord, this also counts as an encounter.
                rec.RepWithMe = Math.Max(-100, Math.Min(100, rec.RepWithMe + delta));
            }
            catch { }
        }

        public static void RecordDebt(Ped p, int playerOwesDelta, int pedOwesDelta)
        {
            try
            {
                NpcRecord rec = GetOrCreateRecord(p);
                if (rec == null) return;
                // Each side floors at 0, so a negative delta can settle a debt but never flip it:
                // owing 50 with a delta of -80 leaves 0.
                rec.PlayerOwesPed  = Math.Max(0, rec.PlayerOwesPed + playerOwesDelta);
                rec.PedOwesPlayer  = Math.Max(0, rec.PedOwesPlayer + pedOwesDelta);
            }
            catch { }
        }

        // ── Mood helpers (decay-aware) ──
        public static Mood GetMood(Ped p)
        {
            // Returns the cached live instance for the ped's fingerprint, so changing its fields
            // changes the stored mood. The fallback instances returned for a null ped, an empty
            // fingerprint or an exception are detached, and changes to them are lost.
            if (p == null) return new Mood();
            try
            {
                string fp = Fingerprint(p);
                if (string.IsNullOrEmpty(fp)) return new Mood();
                Mood m;
                if (!moodCache.TryGetValue(fp, out m))
                {
                    // The first read seeds from the record's baselines, and trust also takes half
                    // the personal rep: baseline 10 with rep 40 gives 30, and integer division
                    // makes rep -5 add -2. Seeding happens once, so later baseline changes never
                    // reach a cached mood.
                    m = new Mood();
                    // Seed from baselines on first read.
                    NpcRecord rec = GetOrCreateRecord(p);
                    if (rec != null)
                    {
                        m.Anger = rec.BaselineAnger;
                        m.Fear  = rec.BaselineFear;
                        m.Trust = rec.BaselineTrust + (rec.RepWithMe / 2);
                        m.Intox = rec.BaselineIntox;
                    }
                    m.LastUpdatedGameTime = Game.GameTime;
                    moodCache[fp] = m;
                }
                // Decay is applied lazily on each read rather than on a timer.
                ApplyDecay(m);
                return m;
            }
            catch { return new Mood(); }
        }

        private static void ApplyDecay(Mood m)
        {
            try
            {
                int now = Game.GameTime;
                int elapsed = Math.Max(0, now - m.LastUpdatedGameTime);
                if (elapsed == 0) return;
                // Example: 5000 ms elapsed is 2.5 game minutes; at 4 per minute that rounds to 10,
                // so anger, fear and arousal drop by 10 while intox and trust move by 5.
                float inGameMinutes = (float)elapsed / 2000f; // 2000ms per game-min
                // Gaps under 0.05 minutes (100 ms) do nothing and leave the timestamp alone, so
                // short intervals add up instead of being lost.
                if (inGameMinutes < 0.05f) return;
                int decay = (int)Math.Round(inGameMinutes * MoodDecayPerGameMin);
                // When rounding gives 0 the timestamp is also kept, for the same reason.
                // Math.Round rounds halves to even, so 0.5 becomes 0.
                if (decay <= 0) return;
                // Axes floor at 0. Intox and trust below use decay / 2 in integer math, so a decay
                // of 1 leaves them unchanged.
                m.Anger = Math.Max(0, m.Anger - decay);
                m.Fear  = Math.Max(0, m.Fear  - decay);
                m.Arousal = Math.Max(0, m.Arousal - decay);
                // Intox decays slower — drunk peds stay drunk for a while.
                m.Intox = Math.Max(0, m.Intox - (decay / 2));
                // Trust drifts toward zero (neutral) at half rate.
                if (m.Trust > 0) m.Trust = Math.Max(0, m.Trust - (decay / 2));
                else if (m.Trust < 0) m.Trust = Math.Min(0, m.Trust + (decay / 2));
                // The timestamp only moves once a non-zero decay has been applied.
                m.LastUpdatedGameTime = now;
            }
            catch { }
        }

        // Bump a mood axis by the given deltas, clamped.
        public static void BumpMood(Ped p, int anger = 0, int fear = 0, int trust = 0, int arousal = 0, int intox = 0)
        {
            try
            {
                // GetMood applies pending decay first, so the deltas land on the current value.
                Mood m = GetMood(p);
                m.Anger   = Clamp(m.Anger + anger);
                m.Fear    = Clamp(m.Fear + fear);
                // Trust is the only signed axis and is clamped to -100..100; the others use
                // Clamp's 0..100.
                m.Trust   = Math.Max(-MoodAxisMax, Math.Min(MoodAxisMax, m.Trust + trust));
                m.Arousal = Clamp(m.Arousal + arousal);
                m.Intox   = Clamp(m.Intox + intox);
            }
            catch { }
        }

        // Gradual pull of the NPC's stored baselines back toward neutral.
        public static void DriftMoodTowardBaseline(string fingerprint, int magnitude = 4)
        {
            // Despite the name, this moves the stored baselines toward zero rather than the cached
            // mood, so the effect shows only in moods seeded later.
            if (string.IsNullOrEmpty(fingerprint)) return;
            try
            {
                NpcRecord rec;
                if (!records.TryGetValue(fingerprint, out rec) || rec == null) return;
                rec.BaselineAnger = StepToward(rec.BaselineAnger, 0, magnitude);
                rec.BaselineFear  = StepToward(rec.BaselineFear,  0, magnitude);
                rec.BaselineIntox = StepToward(rec.BaselineIntox, 0, magnitude);
                // Trust steps at half the magnitude: 4 gives 2, and 1 gives 0 so trust does not
                // move.
                rec.BaselineTrust = StepToward(rec.BaselineTrust, 0, magnitude / 2);
            }
            catch { }
        }

        /// <summary>
        /// Moves current toward target by at most magnitude without overshooting: StepToward(3, 0,
        /// 4) gives 0, and StepToward(-10, 0, 4) gives -6.
        /// </summary>
        private static int StepToward(int current, int target, int magnitude)
        {
            if (current == target) return current;
            if (current < target) return Math.Min(target, current + magnitude);
            return Math.Max(target, current - magnitude);
        }
        /// <summary>
        /// Range 0..MoodAxisMax for the unsigned axes.
        /// </summary>
        private static int Clamp(int x) => Math.Max(0, Math.Min(MoodAxisMax, x));

        // ── Gang rep ──
        public static int GetGangRep(string gangName)
        {
            if (string.IsNullOrEmpty(gangName)) return 0;
            int v;
            // Unknown or empty gang names read as 0, which is neutral.
            return gangRep.TryGetValue(gangName, out v) ? v : 0;
        }

        public static void AdjustGangRep(string gangName, int delta)
        {
            if (string.IsNullOrEmpty(gangName)) return;
            int cur = GetGangRep(gangName);
            // Example: a rep of 95 plus 20 gives 100.
            gangRep[gangName] = Math.Max(GangRepMin, Math.Min(GangRepMax, cur + delta));
        }

        /// <summary>
        /// Bands are checked from the top: 40 gives "respected ally", 14 and -14 give the neutral
        /// label, and -15 gives "disliked".
        /// </summary>
        public static string GangRepLabel(int rep)
        {
            // Verbiage tuned for LLM prompt injection — this string lands in the
            // context section built below.
            if (rep >= 70)  return "blood-in, treated as homie";
            if (rep >= 40)  return "respected ally";
            if (rep >= 15)  return "cool / friendly";
            if (rep <= -70) return "marked for green light — kill on sight";
            if (rep <= -40) return "actively hated, expect aggression";
            if (rep <= -15) return "disliked, watched closely";
            return "neutral, unknown to the set";
        }

        // ── Favor system ──
        // Spawns a fresh quest. Records under the giver's fingerprint, expires after
        // FavorTtlGameMin game-minutes.
        // Returns the Favor instance on success, null if we hit MaxActiveFavors.
        public static Favor OfferFavor(Ped giver, string description, int reward)
        {
            if (giver == null || string.IsNullOrEmpty(description)) return null;
            // The cap counts every favor still in the list, including completed or expired ones
            // that GetActiveFavors has not pruned yet.
            if (activeFavors.Count >= MaxActiveFavors) return null;
            try
            {
                string fp = Fingerprint(giver);
                // Example: with two favors in the list at game time 84000, the id is "F3_84000";
                // the game-time part is what separates ids built from the same count.
                string id = "F" + (activeFavors.Count + 1).ToString() + "_" + Game.GameTime.ToString();
                // With the default 60-minute TTL this is 120000 ms after the offer.
                int expires = Game.GameTime + (FavorTtlGameMin * 2000);
                string displayName = "";
                // RoleLabel returning null or throwing both give "stranger".
                try { displayName = PremiumNightlife.RoleLabel(giver) ?? "stranger"; } catch { displayName = "stranger"; }

                // The reward is clamped to 0..5000 and the description is stored trimmed.
                Favor f = new Favor
                {
                    Id = id,
                    GiverFingerprint = fp,
                    GiverDisplayName = displayName,
                    Description = description.Trim(),
                    Reward = Math.Max(0, Math.Min(5000, reward)),
                    OfferedAtGameTime = Game.GameTime,
                    ExpiresAtGameTime = expires,
                    Status = "pending"
                };
                activeFavors.Add(f);
                try { UI.Notify("~b~Favor accepted:~s~ " + f.Description + " ~g~$" + f.Reward + "~s~ reward."); } catch { }
                return f;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the first pending favor whose giver fingerprint matches the ped's computed
        /// fingerprint; handle links are not consulted.
        /// </summary>
        public static Favor FindFavorByGiver(Ped giver)
        {
            if (giver == null) return null;
            try
            {
                string fp = Fingerprint(giver);
                foreach (Favor f in activeFavors)
                {
                    if (f.Status != "pending") continue;
                    if (string.Equals(f.GiverFingerprint, fp, StringComparison.Ordinal)) return f;
                }
            }
            catch { }
            return null;
        }

        public static bool CompleteFavor(Ped giver)
        {
            try
            {
                // Only a pending favor can be found, so a favor completes at most once. Status is
                // set before the payout, and each later step sits in its own try or swallows its
                // own errors, so a failing notification or side effect does not undo the
                // completion.
                Favor f = FindFavorByGiver(giver);
                if (f == null) return false;
                f.Status = "completed";
                try { Game.Player.Money += f.Reward; } catch { }
                try { UI.Notify("~g~Favor complete:~s~ " + f.Description + " — paid out ~g~$" + f.Reward + "~s~."); } catch { }
                // Boost rep with the giver since they trust you now.
                AdjustPersonalRep(giver, 10);
                // Recording the favor as a key event also makes the giver's record durable for
                // trimming.
                NoteKeyEvent(giver, "Player completed favor: " + f.Description);
                try { OtbHeadlines.NotifyFavorCompleted(f.Description, RaldaLia.Compat.WorldCompat.GetZoneNameLabel(giver.Position)); } catch { }
                // If the giver has a gang profile, that set is credited through the faction grudge
                // module.
                try { var gp = PremiumNightlife.GetGangProfile(giver); if (gp != null) OtbFactionGrudges.PlayerBlessedSet(gp.Name, "Player completed favor: " + f.Description); } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Expires and prunes favors in place, then returns the live list itself, so callers see
        /// the stored favors and can change them.
        /// </summary>
        public static List<Favor> GetActiveFavors()
        {
            try
            {
                int now = Game.GameTime;
                // Walks backwards so RemoveAt does not shift entries not yet visited.
                for (int i = activeFavors.Count - 1; i >= 0; i--)
                {
                    Favor f = activeFavors[i];
                    // A favor is still pending at exactly its expiry time and expires on the first
                    // call after it.
                    if (f.Status == "pending" && now > f.ExpiresAtGameTime)
                    {
                        f.Status = "expired";
                        try { UI.Notify("~o~Favor expired:~s~ " + f.Description); } catch { }
                    }
                    // Drop completed/failed/expired records once they are older than
                    // the TTL plus 5 in-game minutes so the list doesn't grow forever.
                    if ((f.Status == "completed" || f.Status == "failed" || f.Status == "expired") &&
                        (now - f.OfferedAtGameTime) > ((FavorTtlGameMin + 5) * 2000))
                    {
                        // With the defaults, pruning needs (60 + 5) * 2000 = 130000 ms since the
                        // offer.
                        activeFavors.RemoveAt(i);
                    }
                }
            }
            catch { }
            return activeFavors;
        }

        // ── Context section ──
        // Builds a small block of LLM prompt text with the per-NPC record, mood,
        // gang rep, and pending favor state for the target ped.
        public static string BuildContextSection(Ped target)
        {
            // Returns empty when disabled or with no target; otherwise the result always holds at
            // least the mood block.
            if (!Enabled) return "";
            if (target == null) return "";
            StringBuilder sb = new StringBuilder();
            try
            {
                // Building context goes through GetOrCreateRecord, so it creates a record on first
                // contact and counts as an encounter.
                NpcRecord rec = GetOrCreateRecord(target);
                if (rec != null)
                {
                    // History block — only emitted when there's something to be
                    // familiar about. Brand-new NPCs stay strangers.
                    bool hasMeaningfulHistory = rec.HasConversed
                                                || rec.PlayerOwesPed > 0
                                                || rec.PedOwesPlayer > 0
                                                || rec.RepWithMe != 0
                                                || rec.KeyEvents.Count > 0
                                                || rec.NameDisclosed;
                    // A record with only encounters, and no conversation, debt, rep, events or
                    // disclosed name, produces no history block.
                    if (hasMeaningfulHistory)
                    {
                        sb.AppendLine();
                        sb.AppendLine("=== YOUR HISTORY WITH THIS PLAYER ===");
                        if (rec.HasConversed) sb.AppendLine("- You have spoken with this player before. Don't act like a complete stranger, but ONLY reference things that actually came up between you two — do not invent shared history.");
                        if (!string.IsNullOrEmpty(rec.AssignedName) && rec.NameDisclosed) sb.AppendLine("- The player knows your name: " + rec.AssignedName + ".");
                        if (rec.PlayerOwesPed > 0) sb.AppendLine("- Player owes you ~r~$" + rec.PlayerOwesPed + "~s~. Bring it up.");
                        if (rec.PedOwesPlayer > 0) sb.AppendLine("- You owe the player ~g~$" + rec.PedOwesPlayer + "~s~. They might call it in.");
                        if (rec.RepWithMe >= 30) sb.AppendLine("- You LIKE this player (personal rep " + rec.RepWithMe + "/100).");
                        else if (rec.RepWithMe <= -30) sb.AppendLine("- You DISLIKE this player (personal rep " + rec.RepWithMe + "/100).");
                        else if (rec.RepWithMe != 0) sb.AppendLine("- Personal rep with player: " + rec.RepWithMe + "/100.");
                        if (rec.KeyEvents.Count > 0)
                        {
                            sb.AppendLine("- Key events you remember (newest first):");
                            // At most the eight newest entries, printed raw with their game-time
                            // prefix.
                            for (int i = rec.KeyEvents.Count - 1, n = 0; i >= 0 && n < 8; i--, n++)
                            {
                                sb.AppendLine("    * " + rec.KeyEvents[i]);
                            }
                        }
                    }

                    // Filled by StampGangIdentity, so a ped stamped once keeps this block even
                    // when its current profile lookup fails.
                    if (!string.IsNullOrEmpty(rec.GangAffiliationName))
                    {
                        sb.AppendLine();
                        sb.AppendLine("=== YOUR OWN GANG IDENTITY MEMORY ===");
                        sb.AppendLine("- You know you are an active member of " + rec.GangAffiliationName + ".");
                        if (!string.IsNullOrEmpty(rec.GangAffiliationColor)) sb.AppendLine("- Your colors: " + rec.GangAffiliationColor + ".");
                        if (!string.IsNullOrEmpty(rec.GangAffiliationHood)) sb.AppendLine("- Your home hood: " + rec.GangAffiliationHood + ".");
                        if (!string.IsNullOrEmpty(rec.GangAffiliationRivals)) sb.AppendLine("- Your rivals/opps: " + rec.GangAffiliationRivals + ".");
                        if (!string.IsNullOrEmpty(rec.GangAffiliationVibe)) sb.AppendLine("- Your street register/vibe: " + rec.GangAffiliationVibe + ".");
                        sb.AppendLine("- If the player asks what set you're from, claim " + rec.GangAffiliationName + " plainly. Do not deny it or play civilian.");
                    }
                }

                // Reads the cached mood with decay applied, so the numbers shown reflect elapsed
                // time.
                Mood mood = GetMood(target);
                sb.AppendLine();
                sb.AppendLine("=== YOUR CURRENT MOOD ===");
                sb.AppendLine("- " + mood.ToLabelString() + " (anger:" + mood.Anger + " fear:" + mood.Fear + " trust:" + mood.Trust + " arousal:" + mood.Arousal + " intox:" + mood.Intox + ")");
                sb.AppendLine("- Let this mood color HOW you speak right now. Don't say the mood out loud — let it leak through tone.");

                // Gang rep with NPC's own set.
                try
                {
                    PremiumNightlife.GangProfile gp = PremiumNightlife.GetGangProfile(target);
                    // Only peds with a gang profile get the rep block; GetGangRep gives 0 for sets
                    // with no entry.
                    if (gp != null)
                    {
                        int rep = GetGangRep(gp.Name);
                        sb.AppendLine();
                        sb.AppendLine("=== PLAYER'S REP WITH YOUR SET (" + gp.Name + ") ===");
                        sb.AppendLine("- " + rep + "/100 → " + GangRepLabel(rep) + ".");
                    }
                }
                catch { }

                // Active favor (if this NPC offered one to the player).
                try
                {
                    // Only a pending favor tied to this ped's computed fingerprint is shown.
                    Favor f = FindFavorByGiver(target);
                    if (f != null)
                    {
                        sb.AppendLine();
                        sb.AppendLine("=== PENDING FAVOR (YOU OFFERED PLAYER) ===");
                        sb.AppendLine("- '" + f.Description + "' for $" + f.Reward + ". If they report it done, use action=complete_favor to pay them out.");
                    }
                }
                catch { }
            }
            catch { }
            // An exception partway through keeps whatever text was built up to that point.
            return sb.ToString();
        }

        // ── Persistence ──
        public static System.Xml.Linq.XElement Save()
        {
            try
            {
                // Record attributes use short names that Load reads back by the same names;
                // changing one side without the other loses that field on reload.
                System.Xml.Linq.XElement root = new System.Xml.Linq.XElement("OtbCore");
                System.Xml.Linq.XElement recsEl = new System.Xml.Linq.XElement("Records");
                foreach (KeyValuePair<string, NpcRecord> kv in records)
                {
                    System.Xml.Linq.XElement re = new System.Xml.Linq.XElement("R",
                        new System.Xml.Linq.XAttribute("fp", kv.Key),
                        new System.Xml.Linq.XAttribute("mh", kv.Value.ModelHash),
                        new System.Xml.Linq.XAttribute("g", kv.Value.Gender ?? ""),
                        new System.Xml.Linq.XAttribute("z", kv.Value.FirstSeenZone ?? ""),
                        new System.Xml.Linq.XAttribute("fs", kv.Value.FirstSeenGameTime),
                        new System.Xml.Linq.XAttribute("ls", kv.Value.LastSeenGameTime),
                        new System.Xml.Linq.XAttribute("ec", kv.Value.EncounterCount),
                        new System.Xml.Linq.XAttribute("hz", kv.Value.HomeZone ?? ""),
                        new System.Xml.Linq.XAttribute("jz", kv.Value.JobZone ?? ""),
                        new System.Xml.Linq.XAttribute("ss", kv.Value.ShiftStart),
                        new System.Xml.Linq.XAttribute("se", kv.Value.ShiftEnd),
                        new System.Xml.Linq.XAttribute("wp", kv.Value.WeekdayPattern ?? ""),
                        new System.Xml.Linq.XAttribute("po", kv.Value.PlayerOwesPed),
                        new System.Xml.Linq.XAttribute("op", kv.Value.PedOwesPlayer),
                        new System.Xml.Linq.XAttribute("rep", kv.Value.RepWithMe),
                        new System.Xml.Linq.XAttribute("ba", kv.Value.BaselineAnger),
                        new System.Xml.Linq.XAttribute("bf", kv.Value.BaselineFear),
                        new System.Xml.Linq.XAttribute("bt", kv.Value.BaselineTrust),
                        new System.Xml.Linq.XAttribute("bi", kv.Value.BaselineIntox),
                        new System.Xml.Linq.XAttribute("name", kv.Value.AssignedName ?? ""),
                        new System.Xml.Linq.XAttribute("nd", kv.Value.NameDisclosed),
                        new System.Xml.Linq.XAttribute("hc", kv.Value.HasConversed),
                        new System.Xml.Linq.XAttribute("vid", kv.Value.AssignedVoiceId ?? ""),
                        new System.Xml.Linq.XAttribute("int", kv.Value.Interest),
                        new System.Xml.Linq.XAttribute("tier", kv.Value.Tier ?? "Stranger"),
                        new System.Xml.Linq.XAttribute("phone", kv.Value.PhoneNumber ?? ""),
                        new System.Xml.Linq.XAttribute("pdv", kv.Value.PendingDateVenue ?? ""),
                        new System.Xml.Linq.XAttribute("pdo", kv.Value.PendingDateOfferedAt),
                        new System.Xml.Linq.XAttribute("flc", kv.Value.FlirtCount),
                        new System.Xml.Linq.XAttribute("rec", kv.Value.RejectionCount),
                        new System.Xml.Linq.XAttribute("gic", kv.Value.GiftCount),
                        new System.Xml.Linq.XAttribute("ddc", kv.Value.DatesCompleted),
                        new System.Xml.Linq.XAttribute("opd", kv.Value.OpennessDowngrade),
                        new System.Xml.Linq.XAttribute("whc", kv.Value.WentHomeWithCount),
                        new System.Xml.Linq.XAttribute("wha", kv.Value.LastWentHomeAt),
                        new System.Xml.Linq.XAttribute("hpx", kv.Value.HomeSpotX),
                        new System.Xml.Linq.XAttribute("hpy", kv.Value.HomeSpotY),
                        new System.Xml.Linq.XAttribute("hpz", kv.Value.HomeSpotZ),
                        new System.Xml.Linq.XAttribute("hph", kv.Value.HomeSpotHeading),
                        new System.Xml.Linq.XAttribute("hpzo", kv.Value.HomeSpotZone ?? ""),
                        new System.Xml.Linq.XAttribute("lit", kv.Value.LastInboundTextAtGameTime),
                        new System.Xml.Linq.XAttribute("piu", kv.Value.PendingInviteUntilGameTime),
                        new System.Xml.Linq.XAttribute("odn", kv.Value.OnDrugName ?? ""),
                        new System.Xml.Linq.XAttribute("oda", kv.Value.OnDrugAmount),
                        new System.Xml.Linq.XAttribute("odu", kv.Value.OnDrugUntilGameTime),
                        new System.Xml.Linq.XAttribute("sat", kv.Value.SoulArchetype ?? ""),
						new System.Xml.Linq.XAttribute("gan", kv.Value.GangAffiliationName ?? ""),
						new System.Xml.Linq.XAttribute("gac", kv.Value.GangAffiliationColor ?? ""),
						new System.Xml.Linq.XAttribute("gah", kv.Value.GangAffiliationHood ?? ""),
						new System.Xml.Linq.XAttribute("gar", kv.Value.GangAffiliationRivals ?? ""),
						new System.Xml.Linq.XAttribute("gav", kv.Value.GangAffiliationVibe ?? ""),
						new System.Xml.Linq.XAttribute("gat", kv.Value.GangAffiliationStampedAtGameTime),
						new System.Xml.Linq.XAttribute("pTk", kv.Value.PersonalityTalkativeness ?? ""),
						new System.Xml.Linq.XAttribute("pAg", kv.Value.PersonalityAggression ?? ""),
						new System.Xml.Linq.XAttribute("pTr", kv.Value.PersonalityTrust ?? ""),
						new System.Xml.Linq.XAttribute("pVb", kv.Value.PersonalityVerbosity ?? ""),
						new System.Xml.Linq.XAttribute("pBs", kv.Value.PersonalityBackstory ?? ""),
						new System.Xml.Linq.XAttribute("pPt", kv.Value.PersonalityPetTopic ?? ""),
						new System.Xml.Linq.XAttribute("pSt", kv.Value.PersonalitySpeechTic ?? ""),
						new System.Xml.Linq.XAttribute("pEn", kv.Value.PersonalityEnergy ?? ""));
                    // Key events are stored verbatim, game-time prefix included.
                    foreach (string ev in kv.Value.KeyEvents)
                    {
                        re.Add(new System.Xml.Linq.XElement("E", ev));
                    }
                    try
                    {
                        if (kv.Value.Loops != null)
                        {
                            foreach (OtbLoop lp in kv.Value.Loops)
                            {
                                // Decayed loops are dropped when saving, and the enum fields are
                                // written as their numeric values.
                                if (lp == null || lp.State == LoopState.Decayed) continue;
                                re.Add(new System.Xml.Linq.XElement("L",
                                    new System.Xml.Linq.XAttribute("k",  (byte)lp.Kind),
                                    new System.Xml.Linq.XAttribute("c",  (int)lp.Charge),
                                    new System.Xml.Linq.XAttribute("o",  lp.OpenedGameTime),
                                    new System.Xml.Linq.XAttribute("n",  lp.LastNudgedGameTime),
                                    new System.Xml.Linq.XAttribute("s",  (byte)lp.State),
                                    new System.Xml.Linq.XAttribute("h",  lp.Heat),
                                    new System.Xml.Linq.XAttribute("sv", lp.Severity),
                                    new System.Xml.Linq.XAttribute("am", lp.Amount),
                                    new System.Xml.Linq.XAttribute("sub", lp.Subject ?? "")));
                            }
                        }
                    }
                    catch { }
                    recsEl.Add(re);
                }
                root.Add(recsEl);

                System.Xml.Linq.XElement repEl = new System.Xml.Linq.XElement("GangRep");
                foreach (KeyValuePair<string, int> kv in gangRep)
                {
                    repEl.Add(new System.Xml.Linq.XElement("G",
                        new System.Xml.Linq.XAttribute("name", kv.Key),
                        new System.Xml.Linq.XAttribute("v", kv.Value)));
                }
                root.Add(repEl);

                System.Xml.Linq.XElement favEl = new System.Xml.Linq.XElement("Favors");
                // Every favor in the list is saved, finished ones included, so the MaxActiveFavors
                // count carries across a reload.
                foreach (Favor f in activeFavors)
                {
                    favEl.Add(new System.Xml.Linq.XElement("F",
                        new System.Xml.Linq.XAttribute("id", f.Id ?? ""),
                        new System.Xml.Linq.XAttribute("fp", f.GiverFingerprint ?? ""),
                        new System.Xml.Linq.XAttribute("gd", f.GiverDisplayName ?? ""),
                        new System.Xml.Linq.XAttribute("desc", f.Description ?? ""),
                        new System.Xml.Linq.XAttribute("rw", f.Reward),
                        new System.Xml.Linq.XAttribute("oat", f.OfferedAtGameTime),
                        new System.Xml.Linq.XAttribute("eat", f.ExpiresAtGameTime),
                        new System.Xml.Linq.XAttribute("st", f.Status ?? "pending")));
                }
                root.Add(favEl);

                // Other OTB modules' sections ride along with the OtbCore save.
                try { root.Add(OtbFactionGrudges.ToXml()); } catch { }
                // Each module is added in its own try, so one failing module leaves out only its
                // own section; Load finds each section by element name.
                try { root.Add(OtbGossip.ToXml()); } catch { }
				try { root.Add(OtbVehicleSignatures.ToXml()); } catch { }
				try { root.Add(OtbPoliceTactical.ToXml()); } catch { }
				try { root.Add(OtbLspdFollowup.ToXml()); } catch { }
				try { root.Add(OtbAnimDispatcher.ToXml()); } catch { }
				try { root.Add(OtbCrew.ToXml()); } catch { }
				try { root.Add(OtbDynamicJobs.ToXml()); } catch { }
				try { root.Add(OtbNpcSchedules.ToXml()); } catch { }
				try { root.Add(OtbRomance.ToXml()); } catch { }
				try { root.Add(OtbSocialFeed.ToXml()); } catch { }
				try { root.Add(OtbWitnessRevenge.ToXml()); } catch { }
				try { root.Add(OtbBodyCount.ToXml()); } catch { }
				try { root.Add(OtbPlayerGang.ToXml()); } catch { }
				try { root.Add(OtbPlayerClique.Save()); } catch { }
				try { root.Add(OtbStreetJustice.ToXml()); } catch { }
				try { root.Add(OtbBeefDuel.ToXml()); } catch { }
				try { root.Add(OtbDetectiveCases.ToXml()); } catch { }
				try { root.Add(OtbPersonaVoice.ToXml()); } catch { }
				try { root.Add(OtbBeefStats.ToXml()); } catch { }
				try { root.Add(OtbVictimBackstory.ToXml()); } catch { }
				try { root.Add(OtbRivalArcs.ToXml()); } catch { }
				try { root.Add(OtbRepDimensions.ToXml()); } catch { }
				try { root.Add(OtbVictimNames.ToXml()); } catch { }
				try { root.Add(OtbTwitterFeed.ToXml()); } catch { }
				try { root.Add(OtbRadioNews.ToXml()); } catch { }
				try { root.Add(OtbFunerals.ToXml()); } catch { }
                return root;
            }
            catch { return new System.Xml.Linq.XElement("OtbCore"); }
        }

        /// <summary>
        /// Replaces state from the element: module sections first, then records, gang rep and
        /// favors, each cleared before it is refilled. A null element changes nothing.
        /// </summary>
        public static void Load(System.Xml.Linq.XElement el)
        {
            if (el == null) return;
            try
            {
				// Module sections first — independent of OtbCore records.
				try
				{
					System.Xml.Linq.XElement fg = el.Element("FactionGrudges");
					if (fg != null) OtbFactionGrudges.FromXml(fg);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement g = el.Element("Gossip");
					if (g != null) OtbGossip.FromXml(g);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement vs = el.Element("VehicleSigs");
					if (vs != null) OtbVehicleSignatures.FromXml(vs);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement bolos = el.Element("Bolos");
					if (bolos != null) OtbPoliceTactical.FromXml(bolos);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement lspd = el.Element("LspdFollowups");
					if (lspd != null) OtbLspdFollowup.FromXml(lspd);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement ad = el.Element("AnimDiscovered");
					if (ad != null) OtbAnimDispatcher.FromXml(ad);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement c = el.Element("Crew");
					if (c != null) OtbCrew.FromXml(c);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement dj = el.Element("DynJobs");
					if (dj != null) OtbDynamicJobs.FromXml(dj);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement nsch = el.Element("NpcSchedules");
					if (nsch != null) OtbNpcSchedules.FromXml(nsch);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement rom = el.Element("Romance");
					if (rom != null) OtbRomance.FromXml(rom);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement sf = el.Element("SocialFeed");
					if (sf != null) OtbSocialFeed.FromXml(sf);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement wr = el.Element("WitnessRevenge");
					if (wr != null) OtbWitnessRevenge.FromXml(wr);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement bc = el.Element("BodyCount");
					if (bc != null) OtbBodyCount.FromXml(bc);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement pg = el.Element("PlayerGang");
					if (pg != null) OtbPlayerGang.FromXml(pg);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement pc = el.Element("PlayerClique");
					// This section is handed over whether or not it was found, unlike the others.
					OtbPlayerClique.Load(pc);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement sj = el.Element("StreetJustice");
					if (sj != null) OtbStreetJustice.FromXml(sj);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement bd = el.Element("BeefDuel");
					if (bd != null) OtbBeefDuel.FromXml(bd);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement dc = el.Element("DetectiveCases");
					if (dc != null) OtbDetectiveCases.FromXml(dc);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement pv = el.Element("PersonaVoice");
					if (pv != null) OtbPersonaVoice.FromXml(pv);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement bs = el.Element("BeefStats");
					if (bs != null) OtbBeefStats.FromXml(bs);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement vb = el.Element("VictimBackstory");
					if (vb != null) OtbVictimBackstory.FromXml(vb);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement ra = el.Element("RivalArcs");
					if (ra != null) OtbRivalArcs.FromXml(ra);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement rd = el.Element("RepDimensions");
					if (rd != null) OtbRepDimensions.FromXml(rd);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement vn = el.Element("VictimNames");
					if (vn != null) OtbVictimNames.FromXml(vn);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement tw = el.Element("TwitterFeed");
					if (tw != null) OtbTwitterFeed.FromXml(tw);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement rn = el.Element("RadioNews");
					if (rn != null) OtbRadioNews.FromXml(rn);
				}
				catch { }
				try
				{
					System.Xml.Linq.XElement fu = el.Element("Funerals");
					if (fu != null) OtbFunerals.FromXml(fu);
				}
				catch { }
                // Records are cleared before the marker check, so a wipe marker leaves an empty
                // record set while gang rep, favors and module sections still load.
                records.Clear();
                // A marker file requests that the saved NPC records be discarded;
                // it is consumed here.
                bool wipedByMarker = false;
                try
                {
                    string marker = LSL.DataFile("wipe_npc_memory.flag");
                    if (System.IO.File.Exists(marker))
                    {
                        wipedByMarker = true;
                        // The marker is deleted once found, so the wipe applies to this load only.
                        try { System.IO.File.Delete(marker); } catch { }
						try { OtbCrashTrail.Log("OtbCore.load", "NPC memory wiped via marker"); } catch { }
                    }
                }
                catch { }
                System.Xml.Linq.XElement recsEl = wipedByMarker ? null : el.Element("Records");
                if (recsEl != null)
                {
                    foreach (System.Xml.Linq.XElement re in recsEl.Elements("R"))
                    {
                        try
                        {
                            // Missing attributes fall back to defaults, so saves without newer
                            // fields load those fields as empty or zero. Example of the clock
                            // caps: a saved lit of 900000 with the clock now at 30000 loads as
                            // 30000.
                            NpcRecord rec = new NpcRecord
                            {
                                Fingerprint    = (string)re.Attribute("fp") ?? "",
                                ModelHash      = (int?)re.Attribute("mh") ?? 0,
                                Gender         = (string)re.Attribute("g") ?? "u",
                                FirstSeenZone  = (string)re.Attribute("z") ?? "",
                                FirstSeenGameTime = (int?)re.Attribute("fs") ?? 0,
                                LastSeenGameTime  = (int?)re.Attribute("ls") ?? 0,
                                EncounterCount    = (int?)re.Attribute("ec") ?? 0,
                                HomeZone          = (string)re.Attribute("hz") ?? "",
                                JobZone           = (string)re.Attribute("jz") ?? "",
                                ShiftStart        = (int?)re.Attribute("ss") ?? 0,
                                ShiftEnd          = (int?)re.Attribute("se") ?? 0,
                                WeekdayPattern    = (string)re.Attribute("wp") ?? "",
                                PlayerOwesPed     = (int?)re.Attribute("po") ?? 0,
                                PedOwesPlayer     = (int?)re.Attribute("op") ?? 0,
                                RepWithMe         = (int?)re.Attribute("rep") ?? 0,
                                BaselineAnger     = (int?)re.Attribute("ba") ?? 0,
                                BaselineFear      = (int?)re.Attribute("bf") ?? 0,
                                BaselineTrust     = (int?)re.Attribute("bt") ?? 0,
                                BaselineIntox     = (int?)re.Attribute("bi") ?? 0,
                                AssignedName      = (string)re.Attribute("name") ?? "",
                                NameDisclosed     = (bool?)re.Attribute("nd") ?? false,
                                HasConversed      = (bool?)re.Attribute("hc") ?? false,
                                AssignedVoiceId   = (string)re.Attribute("vid") ?? "",
                                Interest          = (int?)re.Attribute("int") ?? 0,
                                Tier              = (string)re.Attribute("tier") ?? "Stranger",
                                PhoneNumber       = (string)re.Attribute("phone") ?? "",
                                PendingDateVenue  = (string)re.Attribute("pdv") ?? "",
                                PendingDateOfferedAt = (int?)re.Attribute("pdo") ?? 0,
                                FlirtCount        = (int?)re.Attribute("flc") ?? 0,
                                RejectionCount    = (int?)re.Attribute("rec") ?? 0,
                                GiftCount         = (int?)re.Attribute("gic") ?? 0,
                                DatesCompleted    = (int?)re.Attribute("ddc") ?? 0,
                                OpennessDowngrade = (int?)re.Attribute("opd") ?? 0,
                                WentHomeWithCount = (int?)re.Attribute("whc") ?? 0,
                                LastWentHomeAt    = (int?)re.Attribute("wha") ?? 0,
                                HomeSpotX         = (float?)re.Attribute("hpx") ?? 0f,
                                HomeSpotY         = (float?)re.Attribute("hpy") ?? 0f,
                                HomeSpotZ         = (float?)re.Attribute("hpz") ?? 0f,
                                HomeSpotHeading   = (float?)re.Attribute("hph") ?? 0f,
                                HomeSpotZone      = (string)re.Attribute("hpzo") ?? "",
                                // These stamps come from the saved session's game clock, which
                                // restarts each session; they are capped against the current one.
                                LastInboundTextAtGameTime = Math.Min((int?)re.Attribute("lit") ?? 0, Game.GameTime),
                                PendingInviteUntilGameTime = Math.Min((int?)re.Attribute("piu") ?? 0, Game.GameTime + 1800000),
                                OnDrugName        = (string)re.Attribute("odn") ?? "",
                                OnDrugAmount      = (int?)re.Attribute("oda") ?? 0,
                                OnDrugUntilGameTime = Math.Min((int?)re.Attribute("odu") ?? 0, Game.GameTime + 120000),
                                SoulArchetype     = (string)re.Attribute("sat") ?? "",
								GangAffiliationName = (string)re.Attribute("gan") ?? "",
								GangAffiliationColor = (string)re.Attribute("gac") ?? "",
								GangAffiliationHood = (string)re.Attribute("gah") ?? "",
								GangAffiliationRivals = (string)re.Attribute("gar") ?? "",
								GangAffiliationVibe = (string)re.Attribute("gav") ?? "",
								GangAffiliationStampedAtGameTime = (int?)re.Attribute("gat") ?? 0,
								PersonalityTalkativeness = (string)re.Attribute("pTk") ?? "",
								PersonalityAggression = (string)re.Attribute("pAg") ?? "",
								PersonalityTrust = (string)re.Attribute("pTr") ?? "",
								PersonalityVerbosity = (string)re.Attribute("pVb") ?? "",
								PersonalityBackstory = (string)re.Attribute("pBs") ?? "",
								PersonalityPetTopic = (string)re.Attribute("pPt") ?? "",
								PersonalitySpeechTic = (string)re.Attribute("pSt") ?? "",
								PersonalityEnergy = (string)re.Attribute("pEn") ?? ""
                            };
                            foreach (System.Xml.Linq.XElement ev in re.Elements("E"))
                            {
                                rec.KeyEvents.Add(ev.Value ?? "");
                            }
                            try
                            {
                                foreach (System.Xml.Linq.XElement lpEl in re.Elements("L"))
                                {
                                    // Loop enums are cast through byte from the saved integers,
                                    // and NormalizeOnLoad runs on each loop before it joins the
                                    // record.
                                    OtbLoop lp = new OtbLoop
                                    {
                                        Kind           = (LoopKind)(byte)((int?)lpEl.Attribute("k") ?? 0),
                                        Charge         = (sbyte)((int?)lpEl.Attribute("c") ?? 0),
                                        OpenedGameTime = (int?)lpEl.Attribute("o") ?? 0,
                                        LastNudgedGameTime = (int?)lpEl.Attribute("n") ?? 0,
                                        State          = (LoopState)(byte)((int?)lpEl.Attribute("s") ?? 0),
                                        Heat           = (byte)((int?)lpEl.Attribute("h") ?? 0),
                                        Severity       = (byte)((int?)lpEl.Attribute("sv") ?? 0),
                                        Amount         = (int?)lpEl.Attribute("am") ?? 0,
                                        Subject        = (string)lpEl.Attribute("sub") ?? ""
                                    };
                                    // Normalize BEFORE adding.
                                    OtbOpenLoops.NormalizeOnLoad(lp);
                                    rec.Loops.Add(lp);
                                }
                            }
                            catch { }
                            // Records without a fingerprint are skipped; if a fingerprint appears
                            // twice, the later record wins.
                            if (!string.IsNullOrEmpty(rec.Fingerprint)) records[rec.Fingerprint] = rec;
                        }
                        catch { }
                    }
                }
				// Old saves can predate this cap. Immediately trim so the next save writes
				// a bounded blob.
				TrimNpcRecordsIfNeeded(reserveSlot: false);
				// Migration runs after trimming, so it sees only the records that are kept.
				try { OtbDailyRoutine.MigrateExistingRecords(); } catch { }

                gangRep.Clear();
                System.Xml.Linq.XElement repEl = el.Element("GangRep");
                if (repEl != null)
                {
                    foreach (System.Xml.Linq.XElement g in repEl.Elements("G"))
                    {
                        try
                        {
                            string nm = (string)g.Attribute("name") ?? "";
                            int v = (int?)g.Attribute("v") ?? 0;
                            // Entries with no name are skipped; values are taken as saved, without
                            // clamping.
                            if (!string.IsNullOrEmpty(nm)) gangRep[nm] = v;
                        }
                        catch { }
                    }
                }

                activeFavors.Clear();
                System.Xml.Linq.XElement favEl = el.Element("Favors");
                if (favEl != null)
                {
                    foreach (System.Xml.Linq.XElement fe in favEl.Elements("F"))
                    {
                        try
                        {
                            // Offer times are capped at the current clock and expiry at now plus
                            // the TTL; with a TTL of 60 and a clock of 30000, expiry cannot exceed
                            // 150000. Status defaults to "pending".
                            Favor f = new Favor
                            {
                                Id                = (string)fe.Attribute("id") ?? "",
                                GiverFingerprint  = (string)fe.Attribute("fp") ?? "",
                                GiverDisplayName  = (string)fe.Attribute("gd") ?? "",
                                Description       = (string)fe.Attribute("desc") ?? "",
                                Reward            = (int?)fe.Attribute("rw") ?? 0,
                                OfferedAtGameTime = Math.Min((int?)fe.Attribute("oat") ?? 0, Game.GameTime),
                                ExpiresAtGameTime = Math.Min((int?)fe.Attribute("eat") ?? 0, Game.GameTime + FavorTtlGameMin * 2000),
                                Status            = (string)fe.Attribute("st") ?? "pending"
                            };
                            activeFavors.Add(f);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // ── Data types ──
        public sealed class NpcRecord
        {
            public int ModelHash;
            public int FirstSeenGameTime;
            /// <summary>
            /// The most recent resolution time; the trim order removes the oldest first.
            /// </summary>
            public int LastSeenGameTime;
            /// <summary>
            /// Bumped by GetOrCreateRecord and used as the trim tie-breaker.
            /// </summary>
            public int EncounterCount;
            /// <summary>
            /// Kept at 0 or above by RecordDebt; a non-zero value makes the record durable.
            /// </summary>
            public int PlayerOwesPed;
            public int PedOwesPlayer;
            /// <summary>
            /// Kept in -100..100 by AdjustPersonalRep; half of it is added to trust when a mood is
            /// first seeded.
            /// </summary>
            public int RepWithMe;
            /// <summary>
            /// Baselines seed a mood on its first read and are pulled toward 0 by
            /// DriftMoodTowardBaseline.
            /// </summary>
            public int BaselineAnger;
            public int BaselineFear;
            public int BaselineTrust;
            public int BaselineIntox;
            /// <summary>
            /// Set true for every synthetic record; also gates the name line in the context block.
            /// </summary>
            public bool NameDisclosed;
            public bool HasConversed;
            /// <summary>
            /// Matches the dictionary key for records created here; Load skips records where it is
            /// empty.
            /// </summary>
            public string Fingerprint = "";
            /// <summary>
            /// The default "unknown" differs from the "m", "f" and "u" assigned elsewhere; Load
            /// uses "u" when the attribute is missing.
            /// </summary>
            public string Gender = "unknown";
            public string FirstSeenZone = "";
            public string HomeZone = "";
            public string JobZone = "";
            public int ShiftStart = 0;
            public int ShiftEnd = 0;
            public string WeekdayPattern = "";
            public string AssignedName = "";
            /// <summary>
            /// Entries are "gametime: text", capped at 40 by the adders here; any entry makes the
            /// record durable.
            /// </summary>
            public List<string> KeyEvents = new List<string>();
            /// <summary>
            /// Saved without decayed loops and normalized on load.
            /// </summary>
            public List<OtbLoop> Loops = new List<OtbLoop>();
            public string AssignedVoiceId = "";
            public int Interest = 0;
            /// <summary>
            /// Saved and loaded with "Stranger" as the default; nothing here changes it.
            /// </summary>
            public string Tier = "Stranger";
            /// <summary>
            /// Non-empty means a contact exchange, which both reveals the name and makes the record
            /// durable.
            /// </summary>
            public string PhoneNumber = "";
            public string PendingDateVenue = "";
            public int PendingDateOfferedAt = 0;
            public int FlirtCount = 0;
            public int RejectionCount = 0;
            public int GiftCount = 0;
            public int DatesCompleted = 0;
            public int OpennessDowngrade = 0;
            /// <summary>
            /// Drives ComputeBootyTier and makes the record durable when positive.
            /// </summary>
            public int WentHomeWithCount = 0;
            public int LastWentHomeAt = 0;
            public float HomeSpotX = 0f;
            public float HomeSpotY = 0f;
            public float HomeSpotZ = 0f;
            public float HomeSpotHeading = 0f;
            public string HomeSpotZone = "";
            public int LastInboundTextAtGameTime = 0;
            public string HeadshotTxd = "";
            public int PendingInviteUntilGameTime = 0;
            public string OnDrugName = "";
            public int OnDrugAmount = 0;
            public int OnDrugUntilGameTime = 0;
            public string SoulArchetype = "";
            public string GangAffiliationName = "";
            public string GangAffiliationColor = "";
            public string GangAffiliationHood = "";
            public string GangAffiliationRivals = "";
            public string GangAffiliationVibe = "";
            public int GangAffiliationStampedAtGameTime = 0;
            public string PersonalityTalkativeness = "";
            public string PersonalityAggression = "";
            public string PersonalityTrust = "";
            public string PersonalityVerbosity = "";
            public string PersonalityBackstory = "";
            public string PersonalityPetTopic = "";
            public string PersonalitySpeechTic = "";
            public string PersonalityEnergy = "";
        }

        /// <summary>
        /// Mood axes for one fingerprint, kept only in memory. Anger, fear, arousal and intox stay
        /// in 0..100, and trust is signed.
        /// </summary>
        public sealed class Mood
        {
            public int Anger;
            public int Fear;
            public int Trust;
            public int Arousal;
            public int Intox;
            /// <summary>
            /// The time decay was last applied; ApplyDecay measures elapsed time from here.
            /// </summary>
            public int LastUpdatedGameTime;

            /// <summary>
            /// Joins one word per axis that passes a band, in a fixed order: Anger 45 with Intox 25
            /// gives "angry, a little lit", and nothing passing gives "neutral / calm".
            /// </summary>
            public string ToLabelString()
            {
                List<string> parts = new List<string>();
                if (Anger >= 70) parts.Add("furious");
                else if (Anger >= 40) parts.Add("angry");
                else if (Anger >= 20) parts.Add("irritated");
                if (Fear >= 70) parts.Add("terrified");
                else if (Fear >= 40) parts.Add("scared");
                else if (Fear >= 20) parts.Add("nervous");
                // Trust bands are exclusive, so only one trust phrase ever appears.
                if (Trust >= 70) parts.Add("trusts you deeply");
                else if (Trust >= 30) parts.Add("friendly toward you");
                else if (Trust <= -70) parts.Add("hates you");
                else if (Trust <= -30) parts.Add("suspicious of you");
                if (Arousal >= 60) parts.Add("turned on");
                else if (Arousal >= 30) parts.Add("flirty");
                if (Intox >= 70) parts.Add("fucked up high");
                else if (Intox >= 40) parts.Add("buzzed");
                else if (Intox >= 20) parts.Add("a little lit");
                if (parts.Count == 0) return "neutral / calm";
                return string.Join(", ", parts);
            }
        }

        /// <summary>
        /// A favor offered by an NPC, tied to the giver by fingerprint; the times are game-clock
        /// milliseconds.
        /// </summary>
        public sealed class Favor
        {
            public string Id;
            public string GiverFingerprint;
            public string GiverDisplayName;
            public string Description;
            public int Reward;
            public int OfferedAtGameTime;
            public int ExpiresAtGameTime;
            /// <summary>
            /// Set by the code here to "pending", "completed" or "expired"; "failed" is only
            /// checked for pruning.
            /// </summary>
            public string Status = "pending";
        }
    }
}
