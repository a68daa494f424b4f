namespace RaldaLia
{
    using System;
    using System.Collections.Generic;
    using GTA;
    using GTA.Native;

    // =====================================================================
    // OtbPlayerIdentity — full ID-card + LSPD records "list" the LLM SEES.
    //
    // When an LSPD cop stops the player, the LLM needs the player's name,
    // age, address, vehicle registration and priors so it doesn't make
    // something up.
    //
    // Builds a full IdCard from:
    //   - the player ped's model (canon names for the story characters,
    //     otherwise a deterministic generated identity)
    //   - OtbPlayerProfile counters (drug sales, notoriety)
    //   - OtbCriminalRecord priors string
    //   - OtbVehicleRegistry — plate / make / registered-to-player flag
    //   - OtbWarrantSystem — active warrants and fines
    //
    // ShowFlashCard gives the player a notify pane with the same data so
    // they KNOW what info the cop has. BuildLlmIdContext tells the LLM
    // exactly what dispatch returned, so the cop's replies reference the
    // SAME name + priors + plate.
    // =====================================================================
    internal static class OtbPlayerIdentity
    {
        // ----- idcard struct -----
        // One-line per LSPD-record-relevant field. Any line not populated by
        // the builder stays at its default.
        public sealed class IdCard
        {
            // === Core identity ===
            public string  FullName     = "John Doe";        // Canon name or generated
            /// <summary>
            /// Used by itself in the LLM's required opening line, so it must match the first word
            /// of FullName.
            /// </summary>
            public string  FirstName    = "John";
            /// <summary>
            /// MM/DD/YYYY, the same format the generated branch builds.
            /// </summary>
            public string  DOB          = "01/01/1990";      // MM/DD/YYYY format
            /// <summary>
            /// The default is not derived from DOB. The builder sets both fields together.
            /// </summary>
            public int     Age          = 36;
            public string  Address      = "Unknown, Los Santos";
            public string  LicenseNumber = "—";              // DL#
            public string  LicenseStatus = "VALID";          // VALID / SUSPENDED / REVOKED / EXPIRED
            public string  Race          = "unknown";        // White / Black / Hispanic / Asian / Other
            public string  Sex           = "M";
            public string  Height       = "5'10\"";          // Default
            public string  Weight       = "180 lbs";
            public string  EyeColor     = "BRN";

            // === Vehicle (the one the player is currently driving / in) ===
            public string  VehicleMake    = "—";
            public string  VehiclePlate   = "—";
            /// <summary>
            /// Read by the flags step, which matches the exact string "FLAGGED — STOLEN". Both
            /// sides must change together.
            /// </summary>
            public string  VehicleStatus  = "REGISTERED";
            public string  RegistrationProof = "NO VEHICLE";
            /// <summary>
            /// "NO VEHICLE" stays only when the player is on foot, because any vehicle overwrites
            /// both proof fields.
            /// </summary>
            public string  InsuranceProof    = "NO VEHICLE";

            // === LSPD records (priors / open warrants / flags) ===
            public string  Priors        = "NONE ON FILE";   // Semicolon list
            /// <summary>
            /// Never null, so callers can read Count without a check.
            /// </summary>
            public List<string> ActiveWarrants = new List<string>();
            /// <summary>
            /// Flags joined with " | ". Empty means no flags, and both output methods then omit the
            /// line.
            /// </summary>
            public string  FlagsLine     = "";                // e.g. "ARMED AND DANGEROUS"
            /// <summary>
            /// The sum of FineAmount over every active warrant.
            /// </summary>
            public int     OutstandingFinesUsd = 0;
        }

        // ---- BuildIdCard: gather from every system we have ----
        // Pulls from OtbPlayerProfile + OtbCriminalRecord + OtbVehicleRegistry
        // + OtbWarrantSystem + player ped data. Falls back to defaults on any null.
        public static IdCard BuildIdCard()
        {
            // Returned even on failure, so callers always get a card filled with at least the
            // defaults.
            IdCard card = new IdCard();
            try
            {
                Ped p = GTA.Game.Player?.Character;
                // With no ped, the card keeps all of its defaults.
                if (p == null) return card;

                // Both the canon check and the generated seed depend only on the model, so every
                // ped using the same model gets the same identity.
                int  pedHash = p.Model.Hash;
                // Build a deterministic generated identity from the ped hash
                // (so the same player ped always has the same name across
                // sessions — repeated rolls would be jarring). For known
                // ped hashes (Franklin / Michael / Trevor) use the canonical
                // game-canon names.
                if (pedHash == -1692214353)   // Franklin
                {
                    card.FullName = "Franklin Clinton";
                    card.FirstName = "Franklin";
                    card.DOB = "08/12/1988";
                    card.Age = 37;
                    card.Address = "3671 Whispymound Dr, Vinewood Hills";
                    card.LicenseNumber = "FC-2988-LS";
                    card.Race = "Black";
                    card.Sex = "M"; card.Height = "5'11\""; card.Weight = "182 lbs"; card.EyeColor = "BRN";
                }
                else if (pedHash == unchecked((int)PedHash.Michael))  // Michael
                {
                    card.FullName = "Michael De Santa";
                    card.FirstName = "Michael";
                    card.DOB = "03/14/1968";
                    card.Age = 57;
                    card.Address = "1812 Portola Dr, Rockford Hills";
                    card.LicenseNumber = "MT-1468-LS";
                    card.Race = "White";
                    card.Sex = "M"; card.Height = "5'10\""; card.Weight = "210 lbs"; card.EyeColor = "BLU";
                }
                else if (pedHash == unchecked((int)PedHash.Trevor))  // Trevor
                {
                    card.FullName = "Trevor Philips";
                    card.FirstName = "Trevor";
                    card.DOB = "11/14/1967";
                    card.Age = 58;
                    card.Address = "Sandy Shores Trailer, Sandy Shores";
                    card.LicenseNumber = "TP-1167-BC";
                    card.Race = "White";
                    card.Sex = "M"; card.Height = "6'1\""; card.Weight = "195 lbs"; card.EyeColor = "GRN";
                }
                else
                {
                    // Generated identity from ped hash — deterministic per
                    // ped so cops don't get a different name every reload.
                    int seedHash = pedHash;
                    string[] firstNames = { "Marcus", "Devon", "Andre", "Trey", "Jamal", "Quan", "Tyrese", "Malik" };
                    string[] lastNames  = { "Walker", "Bryant", "Robinson", "Carter", "Reed", "Booker", "Holloway", "Davis" };
                    // Each field divides the hash by a different number (7, 11, 13, 17) so the
                    // fields vary separately. For hash 1000 the name is Marcus Holloway, the DOB
                    // is 05/03/1985 and the DL is LS-01000.
                    string fn = firstNames[Math.Abs(seedHash) % firstNames.Length];
                    string ln = lastNames[Math.Abs(seedHash / 7) % lastNames.Length];
                    card.FullName = fn + " " + ln;
                    card.FirstName = fn;
                    // The birth year always falls between 1985 and 1999.
                    int yr = 1985 + (Math.Abs(seedHash / 11) % 15);
                    int mo = 1 + (Math.Abs(seedHash / 13) % 12);
                    // Capped at 28 so every month gives a real date.
                    int da = 1 + (Math.Abs(seedHash / 17) % 28);
                    card.DOB = mo.ToString("00") + "/" + da.ToString("00") + "/" + yr;
                    // Computed against the fixed year 2026, not the current date, with a floor of
                    // 18.
                    card.Age = Math.Max(18, 2026 - yr);
                    card.Address = "Forum Dr, Strawberry";
                    card.LicenseNumber = "LS-" + (Math.Abs(seedHash) % 100000).ToString("00000");
                    card.Race = "Unknown";  // Generic — works for any ped
                }

                // === Vehicle state ===
                Vehicle veh = null;
                try
                {
                    Vehicle v = p.CurrentVehicle;
                    if (v != null && v.Exists())
                    {
                        veh = v;
                        string displayName = "";
                        // Each source is tried in turn, falling back to the literal "Vehicle", so
                        // VehicleMake is never empty.
                        try { displayName = v.DisplayName ?? ""; } catch { }
                        if (string.IsNullOrEmpty(displayName))
                        {
                            try { displayName = Function.Call<string>(Hash.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, v.Model.Hash) ?? ""; } catch { }
                        }
                        if (string.IsNullOrEmpty(displayName)) displayName = "Vehicle";
                        card.VehicleMake  = displayName;
                        try { card.VehiclePlate = Function.Call<string>(Hash.GET_VEHICLE_NUMBER_PLATE_TEXT, v) ?? "—"; } catch { }
                        bool stolen = false;
                        try { stolen = OtbVehicleRegistry.IsStolen(v); } catch { }
                        bool ours   = false;
                        try { ours   = OtbVehicleRegistry.IsRegisteredToPlayer(v); } catch { }
                        // Stolen is checked first, so a stolen car reads as stolen even if it is
                        // also registered to the player.
                        if (stolen) card.VehicleStatus = "FLAGGED — STOLEN";
                        else if (ours) card.VehicleStatus = "REGISTERED TO YOU";
                        else
                        {
                            // Some other ped / impound record. Use whatever
                            // owner string we have, fall back to generic.
                            string ownerName = "";
                            try { ownerName = OtbVehicleRegistry.GetRegisteredOwnerName(v) ?? ""; } catch { }
                            card.VehicleStatus = string.IsNullOrEmpty(ownerName) ? "NOT REGISTERED TO DRIVER" : "REGISTERED TO " + ownerName.ToUpperInvariant();
                        }
                        // Reg / insurance proof for traffic-stop flows.
                        try
                        {
                            OtbVehicleRegistry.RegInfo info = OtbVehicleRegistry.GetInfo(v);
                            // Uppercased to match the all-caps style of the rest of the record
                            // read-out.
                            card.RegistrationProof = info != null ? OtbVehicleRegistry.RegistrationLabel(info).ToUpperInvariant() : "NO DMV RETURN";
                            card.InsuranceProof    = info != null ? OtbVehicleRegistry.InsuranceLabel(info).ToUpperInvariant()    : "UNINSURED";
                        }
                        catch { }
                    }
                }
                catch { }

                // === Priors / criminal record summary ===
                try
                {
                    int notoriety = 0;
                    try { notoriety = OtbPlayerProfile.NotorietyScore(); } catch { }
                    int drugSales = 0;
                    try { drugSales = OtbPlayerProfile.DrugSalesCompleted; } catch { }

                    // Build a list of priors based on observable counters.
                    List<string> ps = new List<string>();
                    // OtbCriminalRecord.BuildPriorsString comes first; the
                    // counter-based priors are layered on top of it.
                    string realPriorStr = "";
                    try
                    {
                        realPriorStr = OtbCriminalRecord.BuildPriorsString() ?? "";
                    }
                    catch { }
                    // The record string stays whole as the first entry. The counter-based priors
                    // are appended after it.
                    if (!string.IsNullOrEmpty(realPriorStr)) ps.Add(realPriorStr);

                    // Thresholds are tiered: 25 or more sales gives the stronger charge, 10 to 24
                    // the weaker, below 10 nothing.
                    if (drugSales >= 25)    ps.Add("possession w/ intent (multiple)");
                    else if (drugSales >= 10) ps.Add("possession of controlled substance");
                    // 60 or more gives the felony line, 35 to 59 gives assault. The FIB line at 80
                    // is separate and adds to the 60+ line.
                    if (notoriety >= 60)    ps.Add("violent felony arrests x2");
                    else if (notoriety >= 35) ps.Add("aggravated assault");
                    if (notoriety >= 80)    ps.Add("FIB person of interest");
                    if (ps.Count > 0) card.Priors = string.Join("; ", ps);
                }
                catch { }

                // === Open warrants — keyed by vehicle when the player is in one ===
                try
                {
                    // Vehicle-scoped lookup when a vehicle is current; otherwise
                    // the plate-string query.
                    List<OtbWarrantSystem.Warrant> warrants = veh != null ? OtbWarrantSystem.GetActiveForPlayer(veh) : OtbWarrantSystem.GetActiveForPlayer(card.VehiclePlate);
                    // Lookup uses the vehicle when there is one. On foot it falls back to the
                    // plate text, which is then "—".
                    if (warrants != null && warrants.Count > 0)
                    {
                        foreach (OtbWarrantSystem.Warrant w in warrants)
                        {
                            card.ActiveWarrants.Add(veh != null ? OtbWarrantSystem.DescribeForVehicle(w, veh) : w.Reason);
                            // Fines are summed only from warrants found here. The dollar total is
                            // shown only in the LLM context.
                            card.OutstandingFinesUsd += w.FineAmount;
                        }
                    }
                }
                catch { }

                // === Flags line (combined for LLM cite) ===
                try
                {
                    List<string> flags = new List<string>();
                    // Read again rather than reusing the priors value. If the call throws, no
                    // flags are set at all.
                    int notoriety = OtbPlayerProfile.NotorietyScore();
                    // The threshold of 70 sits between the 60 felony tier and the 80 FIB tier, so
                    // the two scales do not line up.
                    if (notoriety >= 70) flags.Add("ARMED AND DANGEROUS");
                    if (card.ActiveWarrants.Count > 0) flags.Add("ACTIVE WARRANTS");
                    if (card.VehicleStatus == "FLAGGED — STOLEN") flags.Add("STOLEN VEHICLE");
                    if (flags.Count > 0) card.FlagsLine = string.Join(" | ", flags);
                }
                catch { }
            }
            catch { }
            // Every step is wrapped separately, so a failure in one section still keeps the fields
            // from the others.
            return card;
        }

        // ------------------------------------------------------------------
        // ShowFlashCard — brief notify pane the player reads. LSPD-style
        // records read-out: DL#, DOB, address, vehicle, plate, priors, flags.
        // ------------------------------------------------------------------
        public static void ShowFlashCard(IdCard card)
        {
            // Each line is its own notify, in the order the player reads them. Warrants and flags
            // only appear when present.
            if (card == null) return;
            try
            {
                // On foot this shows the default plate "—".
                UI.Notify("~b~LSPD ID CHECK~s~ — running plate " + card.VehiclePlate);
                UI.Notify("~y~NAME:~s~ " + card.FullName);
                UI.Notify("~y~DOB:~s~ " + card.DOB + " (" + card.Age + ")  ~y~SEX:~s~ " + card.Sex + "  ~y~RACE:~s~ " + card.Race);
                UI.Notify("~y~DL:~s~ " + card.LicenseNumber + " (" + card.LicenseStatus + ")");
                UI.Notify("~y~ADDRESS:~s~ " + card.Address);
                UI.Notify("~y~VEH:~s~ " + card.VehicleMake + " — " + card.VehiclePlate + " (" + card.VehicleStatus + ")");
                UI.Notify("~y~REG:~s~ " + card.RegistrationProof + "  ~y~INS:~s~ " + card.InsuranceProof);
                UI.Notify("~y~PRIORS:~s~ " + card.Priors);
                if (card.ActiveWarrants.Count > 0)
                {
                    UI.Notify("~r~ACTIVE WARRANTS (" + card.ActiveWarrants.Count + ")~s~: " + string.Join(", ", card.ActiveWarrants));
                }
                if (!string.IsNullOrEmpty(card.FlagsLine))
                {
                    UI.Notify("~r~~h~FLAGS:~h~~s~ " + card.FlagsLine);
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // BuildLlmIdContext — produces the LLM context block for the cop's
        // system prompt. The block tells the LLM EXACTLY what dispatch
        // returned (DL#, priors, flags) so the reply cites real records.
        // ------------------------------------------------------------------
        public static string BuildLlmIdContext(IdCard card)
        {
            // A null card gives an empty string, so the caller's prompt simply has no records
            // block.
            if (card == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("=== LSPD RECORDS — WHAT YOU JUST READ OFF THE PLAYER'S ID ===");
            // These rule lines are written for the model to obey. Changing their wording changes
            // how the cop talks.
            sb.AppendLine("You ran the driver's license through LSPD dispatch. Here is exactly what came back. ADDRESS THE PLAYER BY THIS NAME. Reference these specifics — do NOT make up a different name.");
            sb.AppendLine("- Name: " + card.FullName);
            sb.AppendLine("- DOB: " + card.DOB + " (age " + card.Age + ")");
            sb.AppendLine("- Address: " + card.Address);
            sb.AppendLine("- License: " + card.LicenseNumber + " (" + card.LicenseStatus + ")");
            sb.AppendLine("- Vehicle: " + card.VehicleMake + ", plate " + card.VehiclePlate + ", status " + card.VehicleStatus);
            sb.AppendLine("- Registration proof: " + card.RegistrationProof);
            sb.AppendLine("- Insurance proof: " + card.InsuranceProof);
            sb.AppendLine("- Priors: " + card.Priors);
            if (card.ActiveWarrants.Count > 0)
                sb.AppendLine("- ACTIVE WARRANTS: " + string.Join("; ", card.ActiveWarrants) + " (outstanding fines $" + card.OutstandingFinesUsd + ")");
            if (!string.IsNullOrEmpty(card.FlagsLine))
                sb.AppendLine("- FLAGS: " + card.FlagsLine);
            sb.AppendLine();
            // Built from FirstName and Address. The generated branch and the canon branches always
            // set both.
            sb.AppendLine("HARD RULE: Open your next reply by stating the player's REAL FIRST NAME — '" + card.FirstName + "' — based on what dispatch just gave you. Example openers: 'Alright " + card.FirstName + "...', '" + card.FirstName + ", we got you registered at " + card.Address + "...'. NEVER call them 'sir' generically once you have their name.");
            return sb.ToString();
        }
    }
}
