/*
 * Runs a vehicle services menu built with NativeUI, whose rows act on the car the player is in or
 * standing near by charging cash, calling OtbVehicleRegistry and saving the game. Each open
 * rebuilds the root menu. The owned-vehicle, plate-transfer and insurance submenus each replace
 * the shared MenuPool, so OnTick drives only the menu built last, and their Back rows call
 * OpenExternal to rebuild the root. Paid actions mostly charge, attempt, then refund on failure.
 * Nearly every step is wrapped so errors are logged to OtbCrashTrail or swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;

namespace RaldaLia
{
    // Vehicle services kiosk.
    // DMV registration, owned garage, stash car selection, plates, fake plates, VIN scrubs,
    // and the insurance policy on this plate.
    internal static class OtbGarage
    {
        /// <summary>
        /// Master switch read by OnTick and OpenExternal; when false, OnTick stops processing menus
        /// and OpenExternal opens nothing.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Flat price for a clean replate, charged directly in ChangeCurrentPlate and only after
        /// the plate change succeeds, unlike the registry-defined costs.
        /// </summary>
        const int REPLATE_COST = 450;

        /// <summary>
        /// The one pool OnTick processes. BuildRoot and each submenu opener assign a new pool
        /// holding only their own menu, which is how switching screens drops the previous menu from
        /// processing.
        /// </summary>
        static MenuPool _pool;
        static UIMenu _root;
        static UIMenu _ownedMenu;
        static UIMenu _insuranceMenu;
        static UIMenu _plateTransferMenu;

        /// <summary>
        /// Disabled status row whose description and right label RefreshInfo rewrites after each
        /// action, so the player sees the car's new state without reopening the menu.
        /// </summary>
        static UIMenuItem _infoRow;
        /// <summary>
        /// Action rows compared by reference in OnRootSelect; they are recreated on every
        /// BuildRoot, so a row from an older build never matches.
        /// </summary>
        static UIMenuItem _registerBtn;
        static UIMenuItem _renewTagsBtn;
        static UIMenuItem _parkBtn;
        static UIMenuItem _replateBtn;
        static UIMenuItem _fakeTagBtn;
        static UIMenuItem _vinScrubBtn;
        static UIMenuItem _plateTransferBtn;
        static UIMenuItem _titleLoanBtn;
        static UIMenuItem _vehicleInsuranceBtn;
        static UIMenuItem _moneyOwedBtn;
        static UIMenuItem _driverInsuranceBtn;
        static UIMenuItem _setStashBtn;
        static UIMenuItem _chooseStashBtn;
        static UIMenuItem _openStashBtn;
        static UIMenuItem _releaseBtn;

        /// <summary>
        /// Maps the owned-vehicle submenu's rows back to their registry records; cleared whenever
        /// that submenu is rebuilt, so only the current build's rows resolve.
        /// </summary>
        static readonly Dictionary<UIMenuItem, OtbVehicleRegistry.RegInfo> _ownedItems =
            new Dictionary<UIMenuItem, OtbVehicleRegistry.RegInfo>();
        /// <summary>
        /// Same row-to-record mapping for the plate-transfer submenu, also cleared on each rebuild.
        /// </summary>
        static readonly Dictionary<UIMenuItem, OtbVehicleRegistry.RegInfo> _plateTransferItems =
            new Dictionary<UIMenuItem, OtbVehicleRegistry.RegInfo>();
        /// <summary>
        /// Maps each plan row in the insurance submenu to its catalogue plan; header, carrier,
        /// cancel and back rows are never added, so lookups fail for them.
        /// </summary>
        static readonly Dictionary<UIMenuItem, OtbVehicleRegistry.VehiclePolicyPlan> _policyItems =
            new Dictionary<UIMenuItem, OtbVehicleRegistry.VehiclePolicyPlan>();

        /// <summary>
        /// True only once a pool exists and one of its menus is showing; before the first tick or
        /// open it reports false.
        /// </summary>
        public static bool IsMenuOpen { get { return _pool != null && _pool.IsAnyMenuOpen(); } }

        /// <summary>
        /// Per-frame driver: creates an empty pool lazily so IsMenuOpen has something to query,
        /// then lets NativeUI draw and handle input for whatever menu the current pool holds. Both
        /// catches discard errors so a menu fault does not leave this method.
        /// </summary>
        public static void OnTick()
        {
            try
            {
                if (!Enabled) return;
                if (_pool == null) _pool = new MenuPool();
                try { _pool.ProcessMenus(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Entry point for showing the kiosk. It always rebuilds the root rather than reusing it,
        /// so the current-vehicle row and owned count reflect the moment of opening; submenu Back
        /// rows and successful picks call it to return here.
        /// </summary>
        public static void OpenExternal()
        {
            try
            {
                if (!Enabled) return;
                BuildRoot();
                if (_root != null) _root.Visible = true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.open.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Builds a fresh pool and root menu and fills it in a fixed order; OnRootSelect matches by
        /// row reference, not index, so reordering rows here does not change dispatch.
        /// </summary>
        static void BuildRoot()
        {
            try
            {
                _pool = new MenuPool();
                _root = new UIMenu("Vehicle Services", "GARAGE + TAGS + INSURANCE", LSL.RightMenuOffset());
                _pool.Add(_root);

                // Status is computed from TargetCar at build time, so it describes whichever
                // vehicle is in reach when the menu opens.
                _infoRow = new UIMenuItem("Current vehicle", CurrentVehicleDescription());
                _infoRow.SetRightLabel(CurrentVehicleRightLabel());
                // Disabled so selecting it does nothing; the row is display only.
                _infoRow.Enabled = false;
                _root.AddItem(_infoRow);

                // Prices use N0 formatting, giving group separators and no decimals, e.g. 1500
                // shows as 1,500 under a US-style culture.
                _registerBtn = new UIMenuItem("DMV register / own THIS vehicle - $" + OtbVehicleRegistry.DmvRegistrationCost.ToString("N0"),
                    "Legal title path. Adds this car to your owned garage, clears stolen status, gives fresh tags, and saves this parking spot.");
                _root.AddItem(_registerBtn);

                _renewTagsBtn = new UIMenuItem("Renew registration / tags - $" + OtbVehicleRegistry.RegistrationRenewalFee.ToString("N0"),
                    "Renews the current owned vehicle's DMV tags. Expired tags show on police MDT during stops.");
                _root.AddItem(_renewTagsBtn);

                _parkBtn = new UIMenuItem("Save this parking spot",
                    "Updates where this owned vehicle should persist and respawn. Park it where you want to find it later.");
                _root.AddItem(_parkBtn);

                _replateBtn = new UIMenuItem("Change plate / tag - $" + REPLATE_COST.ToString("N0"),
                    "Generates a clean OTB plate, registers the car to you, and clears stale stolen-vehicle flags. Repaint too if cops have color/model BOLOs.");
                _root.AddItem(_replateBtn);

                _fakeTagBtn = new UIMenuItem("Chop-shop fake tag - $" + OtbVehicleRegistry.FakeTagCost.ToString("N0"),
                    "Illegal street tag. Changes the plate and hides the old BOLO, but the DMV will not return valid registration if a cop runs it.");
                _root.AddItem(_fakeTagBtn);

                _vinScrubBtn = new UIMenuItem("Chop-shop VIN scrub - $" + OtbVehicleRegistry.VinScrubCost.ToString("N0"),
                    "Illegal clean-title job. More expensive than fake tags, gives a registered-looking title, but smart cops can still catch fraud.");
                _root.AddItem(_vinScrubBtn);

                _plateTransferBtn = new UIMenuItem("Transfer plate from owned vehicle - $" + OtbVehicleRegistry.PlateTransferCost.ToString("N0"),
                    "Move a legal plate from one owned car onto this car. The old car gets a replacement tag.");
                _root.AddItem(_plateTransferBtn);

                _vehicleInsuranceBtn = new UIMenuItem("Vehicle insurance for THIS car",
                    "Buy, switch, or cancel a policy attached to this exact plate. Accident claims check this before the driver-wide policy.");
                _root.AddItem(_vehicleInsuranceBtn);

                // The description quotes the registry's payout, balance and weekly figures, so
                // changing those values updates this text on the next build.
                _titleLoanBtn = new UIMenuItem("Vehicle title loan / car note",
                    "Get $" + OtbVehicleRegistry.TitleLoanPayout.ToString("N0") + " cash now on this car. Owe $" + OtbVehicleRegistry.TitleLoanBalance.ToString("N0") +
                    ", $" + OtbVehicleRegistry.TitleLoanWeekly.ToString("N0") + "/wk. Miss too long and repo starts.");
                _root.AddItem(_titleLoanBtn);

                _moneyOwedBtn = new UIMenuItem("Pay tickets / insurance balances",
                    "Open Money Owed for traffic tickets, warrants, overdue per-car premiums, and other balances.");
                _root.AddItem(_moneyOwedBtn);

                _driverInsuranceBtn = new UIMenuItem("Driver insurance + driving record", "Open the original citywide insurance and license-points screen.");
                _root.AddItem(_driverInsuranceBtn);

                _setStashBtn = new UIMenuItem("Make THIS vehicle my stash car", "The active stash inventory moves to this car. Other owned cars stay normal/clean until you select them.");
                _root.AddItem(_setStashBtn);

                _chooseStashBtn = new UIMenuItem("Choose stash car from owned garage", "Pick any owned vehicle by plate and make it the active stash car.");
                _root.AddItem(_chooseStashBtn);

                _openStashBtn = new UIMenuItem("Open active stash", "Open the trunk stash for whichever vehicle is currently selected as your stash car.");
                _root.AddItem(_openStashBtn);

                _releaseBtn = new UIMenuItem("Release active stash car", "Stops the current vehicle from being the stash car. Owned registration stays intact.");
                _root.AddItem(_releaseBtn);

                // Summary row lists at most the first six owned vehicles by label; with none it
                // shows a fixed message, and it is disabled so it cannot be selected.
                var owned = OtbVehicleRegistry.OwnedVehicles();
                UIMenuItem ownedCount = new UIMenuItem("Owned vehicles: " + owned.Count,
                    owned.Count == 0 ? "No registered personal vehicles yet." : string.Join(", ", owned.Take(6).Select(r => OtbVehicleRegistry.VehicleLabel(r)).ToArray()));
                ownedCount.Enabled = false;
                _root.AddItem(ownedCount);

                // Subscribed once per build; since the menu object is new each time, handlers do
                // not pile up on one instance.
                _root.OnItemSelect += OnRootSelect;
                // Resets the highlighted row after all items are added.
                _root.RefreshIndex();
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.build.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Dispatches root selections by comparing the clicked row with the stored fields. Actions
        /// that change the current car are followed by RefreshInfo so the status row updates in
        /// place; actions that open another screen return without it because the root is hidden or
        /// replaced.
        /// </summary>
        static void OnRootSelect(UIMenu m, UIMenuItem item, int index)
        {
            try
            {
                if (item == _registerBtn) { RegisterCurrentCar(); RefreshInfo(); return; }
                if (item == _renewTagsBtn) { RenewCurrentTags(); RefreshInfo(); return; }
                if (item == _parkBtn) { ParkCurrentCar(); RefreshInfo(); return; }
                if (item == _replateBtn) { ChangeCurrentPlate(); RefreshInfo(); return; }
                if (item == _fakeTagBtn) { ApplyFakeTag(); RefreshInfo(); return; }
                if (item == _vinScrubBtn) { VinScrubCurrentCar(); RefreshInfo(); return; }
                // Submenu openers build their own pool and hide the root themselves.
                if (item == _plateTransferBtn) { OpenPlateTransferMenu(); return; }
                if (item == _vehicleInsuranceBtn) { OpenVehicleInsuranceMenu(); return; }
                if (item == _titleLoanBtn) { TakeTitleLoan(); RefreshInfo(); return; }
                // Money Owed and driver insurance are other menus, so the root is hidden first and
                // the other screen opened; each step is guarded separately so a failure hiding the
                // root still lets the other menu open.
                if (item == _moneyOwedBtn) { try { if (_root != null) _root.Visible = false; } catch { } try { OtbPaymentsHub.OpenMenu(); } catch { } return; }
                if (item == _driverInsuranceBtn) { try { if (_root != null) _root.Visible = false; } catch { } try { OtbAutoInsurance.OpenMenu(); } catch { } return; }
                if (item == _setStashBtn) { MakeCurrentCarStash(); RefreshInfo(); return; }
                if (item == _chooseStashBtn) { OpenOwnedMenu(); return; }
                // Hides this menu and defers to the stash vehicle object; with no stash vehicle
                // set, the player is only notified.
                if (item == _openStashBtn)
                {
                    try { if (_root != null) _root.Visible = false; } catch { }
                    try { if (LSL.pStashVehicle != null) LSL.pStashVehicle.OpenStashFromPhone(); else Notify("~o~No stash car yet.~s~ Choose one from Vehicle Services."); } catch { }
                    return;
                }
                if (item == _releaseBtn) { ReleaseStashCar(); RefreshInfo(); return; }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.select.ex", ex.Message); } catch { } }
        }

        // ---------- owned vehicles ----------
        static void OpenOwnedMenu()
        {
            // Lists every owned registration as a row; choosing one makes that car the active
            // stash and returns to the rebuilt root. The pool is replaced first so only this
            // submenu is processed from here on.
            try
            {
                _pool = new MenuPool();
                _ownedMenu = new UIMenu("Owned Vehicles", "SELECT ACTIVE STASH CAR", LSL.RightMenuOffset());
                _pool.Add(_ownedMenu);
                // Cleared before rows are added so rows from a previous opening cannot resolve to
                // stale records.
                _ownedItems.Clear();

                var owned = OtbVehicleRegistry.OwnedVehicles();
                // With no owned vehicles a single disabled row replaces the list, leaving only
                // Back selectable.
                if (owned.Count == 0)
                {
                    UIMenuItem empty = new UIMenuItem("No owned vehicles yet.", "Register a vehicle first.");
                    empty.Enabled = false;
                    _ownedMenu.AddItem(empty);
                }
                else
                {
                    foreach (var r in owned)
                    {
                        // Marks the row whose plate matches the current stash car's live plate,
                        // ignoring case.
                        string active = IsActiveStashPlate(r.Plate) ? " [ACTIVE STASH]" : "";
                        string label = OtbVehicleRegistry.VehicleLabel(r) + active;
                        // Folds parking position, registration state and insurance into one line,
                        // e.g. Parked: 120.5, -340.2. followed by the registry's labels.
                        string desc = "Parked: " + ParkingLabel(r) + ". " + OtbVehicleRegistry.RegistrationLabel(r) + ". Insurance: " + OtbVehicleRegistry.InsuranceLabel(r) +
                                      ". Select to make this the active stash car.";
                        UIMenuItem it = new UIMenuItem(label, desc);
                        _ownedMenu.AddItem(it);
                        _ownedItems[it] = r;
                    }
                }

                UIMenuItem back = new UIMenuItem("Back", "Return to Vehicle Services.");
                _ownedMenu.AddItem(back);
                // Closure over this build's back row; Back and a picked car both end by rebuilding
                // the root via OpenExternal.
                _ownedMenu.OnItemSelect += delegate (UIMenu m, UIMenuItem item, int idx)
                {
                    try
                    {
                        if (item == back) { OpenExternal(); return; }
                        OtbVehicleRegistry.RegInfo r;
                        // A null record in the map is skipped as if the row were unknown.
                        if (_ownedItems.TryGetValue(item, out r) && r != null)
                        {
                            // OpenExternal follows even when MakeOwnedCarStash only notified a
                            // failure, so the player always lands back on the root after picking a
                            // car.
                            MakeOwnedCarStash(r);
                            OpenExternal();
                        }
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("Garage.owned.select.ex", ex.Message); } catch { } }
                };

                // Root is hidden before this submenu is shown; with the pool already replaced, the
                // root would not be processed anyway.
                try { if (_root != null) _root.Visible = false; } catch { }
                _ownedMenu.RefreshIndex();
                _ownedMenu.Visible = true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.owned.open.ex", ex.Message); } catch { } }
        }

        // ---------- plate transfer ----------
        static void OpenPlateTransferMenu()
        {
            try
            {
                // The target must be in reach before the menu is built; its plate is read once
                // here to label the header and to exclude it from the source list.
                var target = TargetCar();
                if (target == null) { Notify("~o~Get in or stand next to the car receiving the plate."); return; }
                string targetPlate = OtbVehicleRegistry.CurrentPlate(target);

                _pool = new MenuPool();
                _plateTransferMenu = new UIMenu("Plate Transfer", "PICK SOURCE PLATE", LSL.RightMenuOffset());
                _pool.Add(_plateTransferMenu);
                _plateTransferItems.Clear();

                UIMenuItem header = new UIMenuItem("Target: " + SafeName(target) + " [" + targetPlate + "]", "Choose one of your owned plates to move onto this vehicle.");
                header.Enabled = false;
                _plateTransferMenu.AddItem(header);

                // Sources are owned records other than the target's own plate, compared ignoring
                // case, so a car is never offered its own plate; null records are dropped.
                var candidates = OtbVehicleRegistry.OwnedVehicles()
                    .Where(r => r != null && !string.Equals(r.Plate, targetPlate, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (candidates.Count == 0)
                {
                    UIMenuItem none = new UIMenuItem("No other owned plates.", "Register another vehicle first.");
                    none.Enabled = false;
                    _plateTransferMenu.AddItem(none);
                }
                else
                {
                    foreach (var r in candidates)
                    {
                        UIMenuItem it = new UIMenuItem(OtbVehicleRegistry.VehicleLabel(r) + " - $" + OtbVehicleRegistry.PlateTransferCost.ToString("N0"),
                            "Moves this plate to the target car. " + OtbVehicleRegistry.RegistrationLabel(r));
                        _plateTransferMenu.AddItem(it);
                        _plateTransferItems[it] = r;
                    }
                }

                UIMenuItem back = new UIMenuItem("Back", "Return to Vehicle Services.");
                _plateTransferMenu.AddItem(back);
                _plateTransferMenu.OnItemSelect += delegate (UIMenu m, UIMenuItem item, int idx)
                {
                    try
                    {
                        if (item == back) { OpenExternal(); return; }
                        OtbVehicleRegistry.RegInfo src;
                        if (!_plateTransferItems.TryGetValue(item, out src) || src == null) return;
                        // The target is resolved again at selection time, since the player may
                        // have moved; if no car is in reach then, nothing is charged.
                        var veh = TargetCar();
                        if (veh == null) { Notify("~o~Target vehicle is gone."); return; }
                        // Fee is taken before the transfer and refunded in full if the registry
                        // refuses, with the registry's error text shown.
                        if (!Charge(OtbVehicleRegistry.PlateTransferCost, "plate transfer")) return;
                        string error;
                        if (!OtbVehicleRegistry.TransferPlateFromOwned(src.Plate, veh, out error))
                        {
                            Refund(OtbVehicleRegistry.PlateTransferCost);
                            Notify("~r~Transfer failed:~s~ " + error);
                            return;
                        }
                        // After a success the parking spot and game are saved, each guarded so
                        // their failures do not stop the notice; the registry's out message is
                        // appended to that notice too.
                        try { OtbVehicleRegistry.SaveParkingSpot(veh); } catch { }
                        try { LSL.PersistRaldaLiaSave(); } catch { }
                        Notify("~g~Plate transferred.~s~ " + error);
                        OpenExternal();
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("Garage.transfer.select.ex", ex.Message); } catch { } }
                };

                try { if (_root != null) _root.Visible = false; } catch { }
                _plateTransferMenu.RefreshIndex();
                _plateTransferMenu.Visible = true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.transfer.open.ex", ex.Message); } catch { } }
        }

        // ---------- vehicle per-vehicle insurance ----------
        static void OpenVehicleInsuranceMenu()
        {
            try
            {
                // Lists the registry's policy catalogue for the car in reach, grouped under
                // carrier headers, plus cancel and back rows. Rebuilding through this method after
                // a cancel or purchase refreshes the ACTIVE marker.
                var target = TargetCar();
                if (target == null) { Notify("~o~Get in or stand next to the vehicle you want to insure."); return; }

                _pool = new MenuPool();
                _insuranceMenu = new UIMenu("Vehicle Insurance", "POLICY FOR THIS PLATE", LSL.RightMenuOffset());
                _pool.Add(_insuranceMenu);
                _policyItems.Clear();

                // Registry info may be null for a car it has no record of; the header then reads
                // uninsured and the name falls back to a generic phrase.
                var current = OtbVehicleRegistry.GetInfo(target);
                string vehicleName = current != null ? OtbVehicleRegistry.VehicleLabel(current) : "this vehicle";
                UIMenuItem header = new UIMenuItem("Current: " + (current != null ? OtbVehicleRegistry.InsuranceLabel(current) : "uninsured"),
                    "Vehicle: " + vehicleName + ". These policies attach to this plate, not every car you own.");
                header.Enabled = false;
                _insuranceMenu.AddItem(header);

                // A carrier header is added whenever the provider differs from the previous
                // plan's, so each provider's plans must sit together in the catalogue to get one
                // header apiece.
                string lastProvider = "";
                foreach (var plan in OtbVehicleRegistry.VehiclePolicyCatalog)
                {
                    if (plan.Provider != lastProvider)
                    {
                        lastProvider = plan.Provider;
                        UIMenuItem carrier = new UIMenuItem("-- " + plan.Provider.ToUpperInvariant() + " --", "Carrier.");
                        carrier.Enabled = false;
                        _insuranceMenu.AddItem(carrier);
                    }
                    // A plan counts as active only when both provider and tier match the car's
                    // current policy, ignoring case.
                    bool active = current != null && string.Equals(current.InsuranceProvider, plan.Provider, StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(current.InsuranceTier, plan.Tier, StringComparison.OrdinalIgnoreCase);
                    // Row text, e.g. a tier at 120 weekly with a 500 deductible shows as the tier
                    // name then - $120/wk, ded $500.
                    UIMenuItem it = new UIMenuItem(
                        (active ? "[ACTIVE] " : "") + plan.Tier + " - $" + plan.WeeklyPremium.ToString("N0") + "/wk, ded $" + plan.Deductible.ToString("N0"),
                        plan.Blurb + " First week is charged now.");
                    _insuranceMenu.AddItem(it);
                    _policyItems[it] = plan;
                }

                UIMenuItem cancel = new UIMenuItem("Cancel this vehicle policy", "Drop the policy attached to this plate.");
                _insuranceMenu.AddItem(cancel);
                UIMenuItem back = new UIMenuItem("Back", "Return to Vehicle Services.");
                _insuranceMenu.AddItem(back);

                _insuranceMenu.OnItemSelect += delegate (UIMenu m, UIMenuItem item, int idx)
                {
                    try
                    {
                        if (item == back) { OpenExternal(); return; }
                        // Cancel re-resolves the target, saves and notifies only when the registry
                        // reports a policy was dropped, then rebuilds this menu either way so the
                        // header shows the result.
                        if (item == cancel)
                        {
                            var veh = TargetCar();
                            if (veh != null && OtbVehicleRegistry.CancelVehicleInsurance(veh))
                            {
                                try { LSL.PersistRaldaLiaSave(); } catch { }
                                Notify("~o~Vehicle policy cancelled.~s~ This plate is uninsured.");
                            }
                            OpenVehicleInsuranceMenu();
                            return;
                        }
                        OtbVehicleRegistry.VehiclePolicyPlan plan;
                        // Rows that are not mapped plans, such as header or carrier rows, fall out
                        // here without effect.
                        if (!_policyItems.TryGetValue(item, out plan) || plan == null) return;
                        BuyVehiclePolicy(plan);
                    }
                    catch (Exception ex) { try { OtbCrashTrail.Log("Garage.ins.select.ex", ex.Message); } catch { } }
                };

                try { if (_root != null) _root.Visible = false; } catch { }
                _insuranceMenu.RefreshIndex();
                _insuranceMenu.Visible = true;
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.ins.open.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Buys the first week directly rather than through Charge: cash is read, the non-negative
        /// weekly premium deducted, and on registry failure the balance is set back to the exact
        /// amount read. Example: 2,000 cash and a 150 premium leaves 1,850; a failed apply restores
        /// 2,000.
        /// </summary>
        static void BuyVehiclePolicy(OtbVehicleRegistry.VehiclePolicyPlan plan)
        {
            try
            {
                var veh = TargetCar();
                if (veh == null) { Notify("~o~Get in or stand next to the vehicle you want to insure."); return; }
                int cash = 0;
                // If reading money throws, cash stays 0 and any positive premium is refused.
                try { cash = Game.Player.Money; } catch { }
                int weekly = Math.Max(0, plan.WeeklyPremium);
                if (cash < weekly) { Notify("~r~Need $" + weekly.ToString("N0") + "~s~ for the first week."); return; }
                // If setting money fails, the purchase stops before the policy is applied.
                try { Game.Player.Money = cash - weekly; } catch { return; }
                if (!OtbVehicleRegistry.ApplyVehicleInsurance(veh, plan))
                {
                    try { Game.Player.Money = cash; } catch { }
                    Notify("~r~Policy failed.~s~ Try registering the car first.");
                    return;
                }
                try { LSL.PersistRaldaLiaSave(); } catch { }
                Notify("~g~Vehicle insured:~s~ " + plan.Provider + " " + plan.Tier + " on " + OtbVehicleRegistry.CurrentPlate(veh) + ".");
                // Reopening rebuilds the list so the new plan shows as ACTIVE.
                OpenVehicleInsuranceMenu();
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.ins.buy.ex", ex.Message); } catch { } }
        }

        // ---------- helpers ----------
        static Vehicle TargetCar()
        {
            // Picks the vehicle the live player character is sitting in, otherwise the closest
            // vehicle within 8 units; returns null for a missing or dead character, no vehicle in
            // range, a vehicle that no longer exists, or any error.
            try
            {
                Ped p = LSL.player?.Character;
                if (p == null || !p.Exists() || !p.IsAlive) return null;
                Vehicle v = p.IsInVehicle() ? p.CurrentVehicle : World.GetClosestVehicle(p.Position, 8.0f);
                if (v == null || !v.Exists()) return null;
                return v;
            }
            catch { return null; }
        }

        static bool IsStashable(Vehicle val)
        {
            // Only cars, bikes, boats, helicopters and planes qualify; any other model type, or an
            // error reading the model, gives false.
            try
            {
                Model m = val.Model;
                return m.IsCar || m.IsBike || m.IsBoat || m.IsHelicopter || m.IsPlane;
            }
            catch { return false; }
        }

        /// <summary>
        /// Paid DMV path: charge the registration cost, ask the registry to register the car,
        /// refund on refusal, then save the parking spot and game. The target check runs before the
        /// try, so a missing car only notifies.
        /// </summary>
        static void RegisterCurrentCar()
        {
            var veh = TargetCar();
            if (veh == null) { Notify("~o~Get in or stand next to the car you want to register."); return; }
            try
            {
                if (!Charge(OtbVehicleRegistry.DmvRegistrationCost, "DMV registration")) return;
                if (!OtbVehicleRegistry.RegisterViaDmv(veh))
                {
                    Refund(OtbVehicleRegistry.DmvRegistrationCost);
                    Notify("~r~DMV registration failed.~s~ Try a different vehicle.");
                    return;
                }
                // Parking is saved unguarded here, so a failure skips the success notice and game
                // save and goes to the crash log.
                OtbVehicleRegistry.SaveParkingSpot(veh);
                Notify("~g~DMV registration complete.~s~ " + SafeName(veh) + " [" + OtbVehicleRegistry.CurrentPlate(veh) + "] has fresh tags.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.register.ex", ex.Message); } catch { } }
        }

        static void RenewCurrentTags()
        {
            var veh = TargetCar();
            if (veh == null) { Notify("~o~Get in or stand next to the vehicle you want to renew."); return; }
            try
            {
                // Renewal requires the car to already be registered to the player; this check runs
                // before charging, so an unregistered car costs nothing.
                if (!OtbVehicleRegistry.IsRegisteredToPlayer(veh)) { Notify("~o~DMV won't renew a car that isn't registered to you."); return; }
                if (!Charge(OtbVehicleRegistry.RegistrationRenewalFee, "registration renewal")) return;
                // The registry can still refuse after payment, in which case the fee is refunded.
                if (!OtbVehicleRegistry.RenewRegistration(veh))
                {
                    Refund(OtbVehicleRegistry.RegistrationRenewalFee);
                    Notify("~r~Renewal failed.~s~ This tag may be fake or not yours.");
                    return;
                }
                try { OtbVehicleRegistry.SaveParkingSpot(veh); } catch { }
                Notify("~g~Tags renewed.~s~ " + SafeName(veh) + " [" + OtbVehicleRegistry.CurrentPlate(veh) + "].");
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.renew.ex", ex.Message); } catch { } }
        }

        static void ParkCurrentCar()
        {
            var veh = TargetCar();
            if (veh == null) { Notify("~o~Get in or stand next to the car you want to park/save."); return; }
            try
            {
                // Saving a spot is free; a car not yet registered to the player is
                // force-registered first, without charge, before the spot is saved.
                if (!OtbVehicleRegistry.IsRegisteredToPlayer(veh)) OtbVehicleRegistry.ForceRegister(veh);
                if (!OtbVehicleRegistry.SaveParkingSpot(veh)) { Notify("~r~Couldn't save that parking spot."); return; }
                Notify("~g~Parking saved.~s~ " + SafeName(veh) + " will persist here.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.park.ex", ex.Message); } catch { } }
        }

        static void ChangeCurrentPlate()
        {
            // Checks cash up front but deducts REPLATE_COST only after the registry reports the
            // change succeeded, so this path needs no refund. TryChangePlate gets null and two
            // true flags and returns the old and new plates for the notice.
            var veh = TargetCar();
            if (veh == null) { Notify("~o~Get in or stand next to the car you want to replate."); return; }
            try
            {
                int cash = 0;
                try { cash = Game.Player.Money; } catch { }
                if (cash < REPLATE_COST) { Notify("~r~Need $" + REPLATE_COST.ToString("N0") + "~s~ to change the tag."); return; }
                string oldPlate;
                string newPlate;
                if (!OtbVehicleRegistry.TryChangePlate(veh, null, true, true, out oldPlate, out newPlate))
                {
                    Notify("~r~Tag change failed.~s~ Try a different vehicle.");
                    return;
                }
                // Deducted from the balance read before the plate change.
                try { Game.Player.Money = cash - REPLATE_COST; } catch { }
                OtbVehicleRegistry.SaveParkingSpot(veh);
                Notify("~g~New tag active:~s~ " + oldPlate + " -> " + newPlate + ". Vehicle registered to you.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.replate.ex", ex.Message); } catch { } }
        }

        static void ApplyFakeTag()
        {
            // Charges the fake tag fee, refunds it if the registry refuses, and reports the plate
            // swap. Unlike the legal paths, no parking spot is saved here.
            var veh = TargetCar();
            if (veh == null) { Notify("~o~Get in or stand next to the car you want tagged."); return; }
            try
            {
                if (!Charge(OtbVehicleRegistry.FakeTagCost, "fake tag")) return;
                string oldPlate;
                string newPlate;
                if (!OtbVehicleRegistry.ApplyFakeTag(veh, out oldPlate, out newPlate))
                {
                    Refund(OtbVehicleRegistry.FakeTagCost);
                    Notify("~r~Fake tag failed.~s~ Try another vehicle.");
                    return;
                }
                Notify("~o~Fake tag fitted:~s~ " + oldPlate + " -> " + newPlate + ". If a cop runs it, registration will not match.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.fake.ex", ex.Message); } catch { } }
        }

        static void VinScrubCurrentCar()
        {
            // Same charge, attempt and refund order as the fake tag but with the VIN scrub cost; a
            // success also saves the parking spot.
            var veh = TargetCar();
            if (veh == null) { Notify("~o~Get in or stand next to the car you want scrubbed."); return; }
            try
            {
                if (!Charge(OtbVehicleRegistry.VinScrubCost, "VIN scrub")) return;
                string oldPlate;
                string newPlate;
                if (!OtbVehicleRegistry.VinScrub(veh, out oldPlate, out newPlate))
                {
                    Refund(OtbVehicleRegistry.VinScrubCost);
                    Notify("~r~VIN scrub failed.~s~ Try another vehicle.");
                    return;
                }
                try { OtbVehicleRegistry.SaveParkingSpot(veh); } catch { }
                Notify("~g~VIN scrub complete:~s~ " + oldPlate + " -> " + newPlate + ". Paper looks clean unless a sharp cop catches fraud.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.vin.ex", ex.Message); } catch { } }
        }

        static void TakeTitleLoan()
        {
            // Costs nothing to request: only cars registered to the player with no outstanding
            // note balance go on to StartTitleLoan, which does the funding. The success notice
            // quotes the payout and balance values rather than anything the registry returns.
            var veh = TargetCar();
            if (veh == null) { Notify("~o~Get in or stand next to the vehicle you want to borrow against."); return; }
            try
            {
                if (!OtbVehicleRegistry.IsRegisteredToPlayer(veh)) { Notify("~o~Title loan denied.~s~ Register the vehicle to you first."); return; }
                var info = OtbVehicleRegistry.GetInfo(veh);
                // A car with no registry info passes this check and is left to StartTitleLoan to
                // accept or refuse.
                if (info != null && info.CarNoteBalance > 0)
                {
                    Notify("~o~This vehicle already has a note balance.~s~ Pay it in Money Owed first.");
                    return;
                }
                if (!OtbVehicleRegistry.StartTitleLoan(veh))
                {
                    Notify("~r~Title loan failed.~s~ Try a different owned vehicle.");
                    return;
                }
                try { LSL.PersistRaldaLiaSave(); } catch { }
                Notify("~g~Title loan funded:~s~ +$" + OtbVehicleRegistry.TitleLoanPayout.ToString("N0") +
                    ". Owe $" + OtbVehicleRegistry.TitleLoanBalance.ToString("N0") + " on " + SafeName(veh) + ".");
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.loan.ex", ex.Message); } catch { } }
        }

        static void MakeCurrentCarStash()
        {
            // Makes the car in reach the stash car; every check and side effect beyond the reach
            // test is in MakeVehicleStash.
            var veh = TargetCar();
            if (veh == null) { Notify("~o~Get in or stand next to the car you want as your stash."); return; }
            MakeVehicleStash(veh);
        }

        static void MakeOwnedCarStash(OtbVehicleRegistry.RegInfo r)
        {
            // Asks the registry for a live vehicle for the chosen plate so it can become the
            // stash; a null result tells the player to go near its saved spot.
            try
            {
                if (r == null) return;
                var veh = OtbVehicleRegistry.SpawnOrFindOwnedVehicle(r.Plate, true);
                if (veh == null)
                {
                    Notify("~o~Couldn't load " + OtbVehicleRegistry.VehicleLabel(r) + ". Go near its saved parking spot and try again.");
                    return;
                }
                MakeVehicleStash(veh);
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.owned.stash.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Switches the active stash to the given vehicle. An existing stash car that still exists
        /// with a different handle is detached first via RemoveOldCar; choosing the same car keeps
        /// it and only refreshes. The stash object is created on first use, VehicleSave binds the
        /// new car, then it is force-registered and its spot saved.
        /// </summary>
        static void MakeVehicleStash(Vehicle val)
        {
            if (val == null) { Notify("~o~No vehicle selected."); return; }
            if (!IsStashable(val)) { Notify("~o~You can't use this vehicle as a stash."); return; }
            try
            {
                var svOld = LSL.pStashVehicle;
                bool hadOld = svOld != null && svOld.drugCar != null && svOld.drugCar.Exists();
                // Sameness is decided by game handle, not by plate.
                bool same = hadOld && svOld.drugCar.Handle == val.Handle;

                if (hadOld && !same)
                {
                    try { svOld.RemoveOldCar(); } catch { }
                }
                if (LSL.pStashVehicle == null) LSL.pStashVehicle = new StashVehicle();
                LSL.pStashVehicle.VehicleSave(val);
                try { OtbVehicleRegistry.ForceRegister(val); } catch { }
                try { OtbVehicleRegistry.SaveParkingSpot(val); } catch { }
                Notify(same ? "~g~Stash car refreshed.~s~" : "~g~" + SafeName(val) + " is now your active stash car.~s~ Other owned cars stay clean.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.setStash.ex", ex.Message); } catch { } }
        }

        static void ReleaseStashCar()
        {
            // Detaches the current stash car only when one is set and still exists; the name is
            // read before RemoveOldCar so the notice can still show it. This method makes no
            // registry call.
            try
            {
                var sv = LSL.pStashVehicle;
                if (sv == null || sv.drugCar == null || !sv.drugCar.Exists()) { Notify("~o~You don't have a stash car set."); return; }
                var name = SafeName(sv.drugCar);
                sv.RemoveOldCar();
                Notify("~o~" + name + " is no longer your stash car.~s~ Registration stays in your garage.");
                try { LSL.PersistRaldaLiaSave(); } catch { }
            }
            catch (Exception ex) { try { OtbCrashTrail.Log("Garage.release.ex", ex.Message); } catch { } }
        }

        /// <summary>
        /// Right label for the info row: display name, plate and one of owned, stolen or not yours.
        /// Ownership is tested before the stolen flag, so an owned car that is also flagged reads
        /// owned.
        /// </summary>
        static string CurrentVehicleRightLabel()
        {
            try
            {
                var v = TargetCar();
                if (v == null) return "none nearby";
                string plate = OtbVehicleRegistry.CurrentPlate(v);
                string status = OtbVehicleRegistry.IsRegisteredToPlayer(v) ? "owned" : (OtbVehicleRegistry.IsStolen(v) ? "stolen" : "not yours");
                return SafeName(v) + " [" + plate + "] " + status;
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Longer status text. Example for an owned car with a 1,200 note under repo watch: Owned.
        /// then the registration label, Insurance: and its label, then Note: $1,200 REPO WATCH.
        /// Without registry info, registration reads no DMV return and insurance uninsured.
        /// </summary>
        static string CurrentVehicleDescription()
        {
            try
            {
                var v = TargetCar();
                if (v == null) return "Get in or stand near a car to register it, insure it, change its tag, or make it your stash car.";
                var info = OtbVehicleRegistry.GetInfo(v);
                string owned = OtbVehicleRegistry.IsRegisteredToPlayer(v) ? "Owned" : "Not registered to you";
                string stolen = OtbVehicleRegistry.IsStolen(v) ? " Stolen flag active." : "";
                string ins = info != null ? OtbVehicleRegistry.InsuranceLabel(info) : "uninsured";
                string reg = info != null ? OtbVehicleRegistry.RegistrationLabel(info) : "no DMV return";
                string loan = info != null && info.CarNoteBalance > 0 ? " Note: $" + info.CarNoteBalance.ToString("N0") + (info.RepoPending ? " REPO WATCH." : ".") : "";
                return owned + "." + stolen + " " + reg + ". Insurance: " + ins + "." + loan;
            }
            catch { return "Vehicle status unavailable."; }
        }

        /// <summary>
        /// True when the plate matches, ignoring case, the live plate of the current stash car;
        /// false with no stash car, one that no longer exists, or any error.
        /// </summary>
        static bool IsActiveStashPlate(string plate)
        {
            try
            {
                var sv = LSL.pStashVehicle;
                if (sv == null || sv.drugCar == null || !sv.drugCar.Exists()) return false;
                string active = OtbVehicleRegistry.CurrentPlate(sv.drugCar);
                return string.Equals(active, plate, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Saved spot as X, Y to one decimal, e.g. 120.456 and -33.0 give 120.5, -33.0; a null or
        /// unparked record reads not saved, and a formatting error falls back to saved.
        /// </summary>
        static string ParkingLabel(OtbVehicleRegistry.RegInfo r)
        {
            try
            {
                if (r == null || !r.Parked) return "not saved";
                return r.ParkX.ToString("F1") + ", " + r.ParkY.ToString("F1");
            }
            catch { return "saved"; }
        }

        /// <summary>
        /// Display name with a generic fallback for an empty name or any error, including a null
        /// vehicle.
        /// </summary>
        static string SafeName(Vehicle v) { try { return string.IsNullOrEmpty(v.DisplayName) ? "Vehicle" : v.DisplayName; } catch { return "Vehicle"; } }

        /// <summary>
        /// Updates only the info row of the latest root build.
        /// </summary>
        static void RefreshInfo()
        {
            try
            {
                if (_infoRow != null)
                {
                    _infoRow.Description = CurrentVehicleDescription();
                    _infoRow.SetRightLabel(CurrentVehicleRightLabel());
                }
            }
            catch { }
        }

        /// <summary>
        /// Posts a game notification; the tilde codes in the messages set and reset text colour.
        /// </summary>
        static void Notify(string s) { try { UI.Notify(s); } catch { } }

        /// <summary>
        /// Shared fee helper: negative amounts count as 0, and the charge fails with a notice when
        /// cash is short. Example: 300 cash against a 450 fee notifies Need $450 and returns false;
        /// 500 cash leaves 50 and returns true. If reading money throws, cash counts as 0.
        /// </summary>
        static bool Charge(int amount, string label)
        {
            try
            {
                amount = Math.Max(0, amount);
                int cash = 0;
                try { cash = Game.Player.Money; } catch { }
                if (cash < amount) { Notify("~r~Need $" + amount.ToString("N0") + "~s~ for " + label + "."); return false; }
                try { Game.Player.Money = cash - amount; } catch { return false; }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds the amount back to the live balance, ignoring negatives, mirroring the clamp in
        /// Charge.
        /// </summary>
        static void Refund(int amount) { try { Game.Player.Money = Game.Player.Money + Math.Max(0, amount); } catch { } }
    }
}
