/*
 * Keeps an in-memory map of which men the player has come across are plugs. Every 20 s a scan
 * passes each living ped within 60 m that already has a record to Note. Note decides once per
 * fingerprint, from a hash and the zone class, whether he is a plug, caches him in _plugs and
 * refreshes his last position. BuildContextSection also calls Note on the target: a plug gets his
 * own section, and anyone else gets a section naming a cached plug in the target's current zone.
 * TryHandleVoice matches ask phrases, needs enough rep, marks that plug Introduced, sets a
 * waypoint and has the target speak.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;

namespace RaldaLia
{
    /// <summary>
    /// The plug (supplier) network: a slow passive map of which people the player has met are
    /// plugs, where they post up and what they move. A plug gets a prompt section about his
    /// business; locals in his zone know who he is and, if they trust the player, plug him in
    /// ("who's the plug around here?"), which sets a waypoint to him.
    /// </summary>
    internal static class OtbPlugNetwork
    {
        /// <summary>
        /// Setting this false makes all three public entry points return early with nothing.
        /// </summary>
        public static bool Enabled = true;

        private const int SCAN_GAP_MS = 20000;
        private const float SCAN_RADIUS_M = 60f;
        /// <summary>
        /// The minimum RepWithMe a local needs before pointing the player to the plug.
        /// </summary>
        private const int TRUST_TO_INTRODUCE = 10;

        /// <summary>
        /// A cached plug: LastPos is refreshed whenever Note sees him, and Introduced turns true
        /// once a local points the player to him.
        /// </summary>
        private sealed class Plug
        {
            public string Fingerprint;
            public string Name;
            public string Zone;
            public string Drug;
            public Vector3 LastPos;
            public bool Introduced;
        }

        /// <summary>
        /// Keyed by fingerprint without regard to case. Only plugs are stored, so a non-plug is
        /// re-hashed on each sighting and reaches the same answer.
        /// </summary>
        private static readonly Dictionary<string, Plug> _plugs = new Dictionary<string, Plug>(StringComparer.OrdinalIgnoreCase);
        private static int _lastScanAtMs = 0;

        /// <summary>
        /// These are matched with Contains against lowercased text, so a phrase counts anywhere in
        /// the line.
        /// </summary>
        private static readonly string[] ASK_PHRASES = new string[]
        {
            "who's the plug", "whos the plug", "who is the plug", "who the plug", "plug me", "connect me",
            "introduce me to your plug", "your plug", "where can i get", "where i can get", "who got the work", "who's got the work"
        };

        /// <summary>
        /// Used only when the drug market gives no local drug.
        /// </summary>
        private static readonly string[] PRODUCTS = new string[] { "weed", "crack", "cocaine", "meth", "heroin" };

        public static void OnTick()
        {
            if (!Enabled) return;
            int now = Environment.TickCount;
            // A value of 0 means no scan has run yet, so the first tick scans at once.
            if (_lastScanAtMs != 0 && now - _lastScanAtMs < SCAN_GAP_MS) return;
            // Stamped before scanning, so a scan that throws still waits the full gap.
            _lastScanAtMs = now;
            try
            {
                Ped pl = LSL.player?.Character;
                if (pl == null || !pl.Exists()) return;
                foreach (Ped p in World.GetNearbyPeds(pl, SCAN_RADIUS_M))
                {
                    if (p == null || !p.Exists() || p.IsDead) continue;
                    OtbCore.NpcRecord rec;
                    // The scan only reads existing records and creates none.
                    if (!OtbCore.TryGetExistingRecord(p, out rec) || rec == null) continue;
                    Note(p, rec);
                }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("PlugNetwork.tick.ex", ex.Message); } catch { } }
        }

        public static string BuildContextSection(Ped target)
        {
            if (!Enabled || target == null) return "";
            try
            {
                if (!target.Exists()) return "";
                // Unlike the scan, this creates a record for the target if there is none.
                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(target);
                if (rec == null) return "";
                // Note doubles as the lookup, so the target can be found to be a plug on this very
                // call.
                Plug me = Note(target, rec);
                var sb = new StringBuilder();
                if (me != null)
                {
                    sb.AppendLine();
                    sb.AppendLine("=== YOU ARE A PLUG ===");
                    sb.AppendLine("You supply " + me.Drug + " to the people who sell it around " + me.Zone + ". You move weight, not dime bags.");
                    sb.AppendLine("You don't do business with strangers or anybody who smells like a cop. Somebody has to vouch, or the player earns it.");
                    if (me.Introduced) sb.AppendLine("Somebody from around here already put the player on to you.");
                    sb.AppendLine("If he wants to re-up, talk weight and price in your own way; never say it out loud in front of people.");
                    return sb.ToString();
                }
                // The local plug is found by the target's current zone, not the player's.
                Plug local = LocalPlug(ZoneOf(target.Position));
                if (local == null) return "";
                sb.AppendLine();
                sb.AppendLine("=== THE PLUG AROUND HERE ===");
                sb.AppendLine("You know who the plug is in this area: " + local.Name + ", he moves " + local.Drug + ".");
                sb.AppendLine("You only put the player on to him if you actually trust him; otherwise you play dumb.");
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Consumes "who's the plug?" when the target knows a plug in the area and trusts the
        /// player: sets a waypoint to the plug and lets the target say it. Otherwise the line goes
        /// on to the normal dialog.
        /// </summary>
        public static bool TryHandleVoice(Ped target, string text)
        {
            if (!Enabled || target == null) return false;
            try
            {
                string t = (text ?? "").Trim().ToLowerInvariant();
                if (t.Length == 0) return false;
                bool asks = false;
                // Stops at the first matching phrase.
                foreach (var ph in ASK_PHRASES) if (t.Contains(ph)) { asks = true; break; }
                if (!asks || !target.Exists() || target.IsDead) return false;

                OtbCore.NpcRecord rec = OtbCore.GetOrCreateRecord(target);
                if (rec == null) return false;
                // A question put to the plug himself goes on to normal dialog.
                if (Note(target, rec) != null) return false;           // asking the plug himself
                if (rec.RepWithMe < TRUST_TO_INTRODUCE) return false;  // she/he plays dumb in dialog
                // Takes the first plug in dictionary enumeration order whose zone matches.
                Plug plug = LocalPlug(ZoneOf(target.Position));
                if (plug == null) return false;

                // Set before the waypoint, so the plug's next context section says the player was
                // put on to him.
                plug.Introduced = true;
                // The waypoint uses the plug's last seen position, which may be old if he moved
                // after that sighting.
                try { Function.Call(Hash.SET_NEW_WAYPOINT, plug.LastPos.X, plug.LastPos.Y); } catch { }
                string street = "";
                try { street = World.GetStreetName(new Vector2(plug.LastPos.X, plug.LastPos.Y)) ?? ""; } catch { }
                try
                {
                    PremiumLiveDialog.SpeakContextualSceneBeatPublic(target,
                        "The player asked you who the plug is. You trust him enough: you point him to " + plug.Name +
                        ", who moves " + plug.Drug + (street.Length > 0 ? ", usually posted around " + street : "") +
                        ". Tell him in your own words, low-key.");
                }
                catch { }
                try { UI.Notify("~g~Plug:~s~ " + plug.Name + " (" + plug.Drug + ") — waypoint set."); } catch { }
                try { OtbCore.NoteKeyEvent(target, "Put the player on to " + plug.Name + ", the plug."); } catch { }
                // Returning true tells the caller the line was consumed here.
                return true;
            }
            catch { return false; }
        }

        /// <summary>Records the ped if he is a plug; returns his entry, or null.</summary>
        private static Plug Note(Ped p, OtbCore.NpcRecord rec)
        {
            string fp = rec.Fingerprint ?? "";
            // Without a fingerprint there is nothing to cache or hash, so he is never a plug.
            if (fp.Length == 0) return null;
            Plug known;
            if (_plugs.TryGetValue(fp, out known))
            {
                try { known.LastPos = p.Position; } catch { }
                return known;
            }
            bool male = false;
            // Only human males qualify, and a failed read counts as not male.
            try { male = p.Gender == Gender.Male && p.IsHuman; } catch { }
            if (!male) return null;
            Vector3 pos = Vector3.Zero;
            try { pos = p.Position; } catch { }
            string zone = ZoneOf(pos);
            string cls = "neutral";
            try { cls = OtbAmbientEncounters.ClassifyZone(zone) ?? "neutral"; } catch { }
            // A fixed share of the men in each kind of area are plugs, picked by fingerprint so the
            // same man stays one.
            int pct = cls == "hood" ? 8 : cls == "rural" ? 5 : cls == "wealthy" ? 2 : 3;
            int h = StableHash(fp + "|plug");
            // For example, h = 1234507 gives h % 100 = 7. That is below 8, so he is a plug in a
            // hood zone, but 7 ≥ 2 rules him out in a wealthy zone.
            if (h % 100 >= pct) return null;
            string drug = "";
            try { drug = OtbDrugMarket.LocalHotDrug(zone) ?? ""; } catch { }
            // Uses the hash digits above the last two. h = 1234507 gives 12345 % 5 = 0, which
            // picks "weed".
            if (drug.Length == 0) drug = PRODUCTS[(h / 100) % PRODUCTS.Length];
            var plug = new Plug
            {
                Fingerprint = fp,
                Name = string.IsNullOrEmpty(rec.AssignedName) ? "a dude on the corner" : rec.AssignedName,
                Zone = zone,
                Drug = drug,
                LastPos = pos
            };
            // Stored once, so later sightings take the cached path and his zone and drug stay
            // fixed from the first sighting.
            _plugs[fp] = plug;
            try { OtbCrashTrail.Log("PlugNetwork.found", plug.Name + " " + drug + " @" + zone); } catch { }
            return plug;
        }

        private static Plug LocalPlug(string zone)
        {
            foreach (var kv in _plugs)
                if (string.Equals(kv.Value.Zone, zone, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        private static string ZoneOf(Vector3 p)
        {
            // Returns "" when the native call fails.
            try { return Function.Call<string>(Hash.GET_NAME_OF_ZONE, p.X, p.Y, p.Z) ?? ""; }
            catch { return ""; }
        }

        private static int StableHash(string s)
        {
            // FNV-1a, so the pick is the same in every session.
            unchecked
            {
                uint h = 2166136261;
                // Processes each UTF-16 char; the multiplication wraps modulo 2^32 inside
                // unchecked.
                foreach (char c in s) { h ^= c; h *= 16777619; }
                // Masking off the top bit keeps the result non-negative, so h % 100 always falls
                // in 0..99.
                return (int)(h & 0x7FFFFFFF);
            }
        }
    }
}
