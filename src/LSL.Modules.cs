/*
 * Wires the script's partial hooks to a large set of static modules for start-up, save loading,
 * saving, per-frame updates, key presses and shutdown. Nearly every module call has its own
 * try/catch, so one module's exception does not stop the rest. Most failures are swallowed
 * silently; only a few are logged through OtbCrashTrail. StartModules runs before the save is
 * read, so INI values are in place when LoadModules restores state from the save root. The
 * GedDossier, BlockTakeover and TurfAI sections are written by SaveModules in the same shape
 * LoadModules reads them.
 */
using System;
using System.Windows.Forms;
using System.Xml.Linq;
using GTA;
using GTA.Native;
using RaldaLia.HeatBars;

namespace RaldaLia
{
    // The joins between the main script and every module: INI, start-up hooks, the save sections,
    // the per-frame ticks that PremiumLiveDialog.Tick does not already make, keys and shutdown.
    public partial class LSL
    {
        /// <summary>
        /// Called once from the constructor, after iniSettings is loaded and before the save file
        /// is read. Every LoadFromIni call reads the same shared ScriptSettings instance.
        /// </summary>
        static partial void StartModules()
        {
            // Copied into a local so the lambda passed to OtbPerfProbe closes over this settings
            // instance.
            ScriptSettings ini = iniSettings;
            // PremiumLiveDialog first: it also loads OtbSafeMode, OtbCopSearchBehavior, OtbDisguise and OtbLicense.
            try { PremiumLiveDialog.LoadFromIni(ini); } catch (Exception ex) { OtbCrashTrail.Danger("PremiumLiveDialog.LoadFromIni", ex.ToString()); }
            // OtbPerfProbe takes a section/key lookup delegate instead of ScriptSettings. A
            // missing key comes back as the empty string.
            try { OtbPerfProbe.LoadFromIni((s, k) => ini.GetValue<string>(s, k, "")); } catch { }
            try { HeatBarSettings.LoadFromIni(ini); } catch { }
            try { OtbAccidentInvestigation.LoadFromIni(ini); } catch { }
            try { OtbAutoDrive.LoadFromIni(ini); } catch { }
            try { OtbAutoInsurance.LoadFromIni(ini); } catch { }
            try { OtbBackupCall.LoadFromIni(ini); } catch { }
            try { OtbBanking.LoadFromIni(ini); } catch { }
            try { OtbBills.LoadFromIni(ini); } catch { }
            try { OtbBlockTakeover.LoadFromIni(ini); } catch { }
            try { OtbBlueBoost.LoadFromIni(ini); } catch { }
            try { OtbCarCollision.LoadFromIni(ini); } catch { }
            try { OtbCityLife.LoadFromIni(ini); } catch { }
            try { OtbConversationCamera.LoadFromIni(ini); } catch { }
            try { OtbCore.LoadFromIni(ini); } catch { }
            try { OtbCoroner.LoadFromIni(ini); } catch { }
            try { OtbCrimeScene.LoadFromIni(ini); } catch { }
            try { OtbCrimeSceneManager.LoadFromIni(ini); } catch { }
            try { OtbDrugLab.LoadFromIni(ini); } catch { }
            try { OtbDrugMarket.LoadFromIni(ini); } catch { }
            try { OtbFactionHeat.LoadFromIni(ini); } catch { }
            try { OtbGangDripDebug.LoadFromIni(ini); } catch { }
            try { OtbGangIntent.LoadFromIni(ini); } catch { }
            try { OtbGangWar.LoadFromIni(ini); } catch { }
            try { OtbHomeRespawn.LoadFromIni(ini); } catch { }
            try { OtbHoodLoiter.LoadFromIni(ini); } catch { }
            try { OtbInteriors.LoadFromIni(ini); } catch { }
            try { OtbJailSystem.LoadFromIni(ini); } catch { }
            try { OtbOpenLoops.LoadFromIni(ini); } catch { }
            try { OtbPaymentsHub.LoadFromIni(ini); } catch { }
            try { OtbPerformanceMode.LoadFromIni(ini); } catch { }
            try { OtbPursuit.LoadFromIni(ini); } catch { }
            try { OtbRadarDetector.LoadFromIni(ini); } catch { }
            try { OtbRapStudio.LoadFromIni(ini); } catch { }
            try { OtbRidePickup.LoadFromIni(ini); } catch { }
            try { OtbRoadFlow.LoadFromIni(ini); } catch { }
            try { OtbStickup.LoadFromIni(ini); } catch { }
            try { OtbStoreBlips.LoadFromIni(ini); } catch { }
            try { OtbTracers.LoadFromIni(ini); } catch { }
            try { OtbTurfAI.LoadFromIni(ini); } catch { }
            try { OtbVisionPerception.LoadFromIni(ini); } catch { }
            try { OtbWorldBusinesses.LoadFromIni(ini); } catch { }
            try { PremiumAmbientDealers.LoadFromIni(ini); } catch { }
            try { PremiumCustomerMemory.LoadFromIni(ini); } catch { }
            try { PremiumDynamicEvents.LoadFromIni(ini); } catch { }
            try { PremiumPersistentRegulars.LoadFromIni(ini); } catch { }
            try { PremiumProduction.LoadFromIni(ini); } catch { }
            try { PremiumStatsHud.LoadFromIni(ini); } catch { }
            try { PremiumTurfWars.LoadFromIni(ini); } catch { }
            try { RivalEventManager.LoadFromIni(ini); } catch { }
            // These one-time setup calls come after every LoadFromIni, so they run with each
            // module's INI values already read.
            try { OtbLlmWorker.EnsureThreadPoolBumped(); } catch { }
            try { OtbEventBus.WireDefaultSubscribers(); } catch { }
            try { OtbCanon.EnsureLoadedFromDisk(); } catch { }
            try { OtbPartnerJealousy.EnsureCanonSubscribed(); } catch { }
            try { OtbUiSprites.PreloadAll(); } catch { }
            // Gives OtbReactions a delegate for the entity the player is free-aiming at. The
            // OutputArgument is read only when the native returns true; otherwise the delegate
            // returns 0.
            try { OtbReactions.SetLookAtHandleAccessor(() => { OutputArgument oa = new OutputArgument(); return Function.Call<bool>(Hash.GET_ENTITY_PLAYER_IS_FREE_AIMING_AT, Game.Player, oa) ? oa.GetResult<int>() : 0; }); } catch { }
            try { OtbLicense.StartBackgroundValidation(); } catch { }
            // The web server is started only when the phone uses the web overlay; AbortModules
            // stops it on shutdown.
            try { if (OtbPhoneApp.UseWebOverlayForPhone) OtbWebServer.Start(); } catch { }
        }

        /// <summary>
        /// Called from the constructor with RaldaLiaSave.Root, which LoadSave guarantees exists.
        /// Element returns null for a section the file lacks, so each module can receive null for
        /// its section.
        /// </summary>
        static partial void LoadModules(XElement root)
        {
            try { OtbCore.Load(root?.Element("OtbCore")); } catch (Exception ex) { OtbCrashTrail.Danger("OtbCore.Load", ex.ToString()); }
            try { OtbPlayerProfile.Load(root?.Element("OtbPlayerProfile")); } catch { }
            try { OtbIncidentLedger.Load(root?.Element("OtbIncidentLedger")); } catch { }
            // Several element names differ from the module names (OppAI, PoliceAI, AutoIns,
            // OtbCook, VehReg). Each name must match the element the module's Save method
            // produces, or existing saves stop restoring that state.
            try { OtbAdaptiveOppAI.Load(root?.Element("OppAI")); } catch { }
            try { OtbAdaptivePoliceAI.Load(root?.Element("PoliceAI")); } catch { }
            try { OtbAutoInsurance.Load(root?.Element("AutoIns")); } catch { }
            try { OtbBanking.Load(root?.Element("Banking")); } catch { }
            try { OtbBills.Load(root?.Element("Bills")); } catch { }
            try { OtbCriminalRecord.Load(root?.Element("CriminalRecord")); } catch { }
            try { OtbDrugEffects.Load(root?.Element("OtbDrugEffects")); } catch { }
            try { OtbDrugLab.Load(root?.Element("OtbCook")); } catch { }
            try { OtbHeadlines.Load(root?.Element("OtbHeadlines")); } catch { }
            try { OtbImpoundSystem.Load(root?.Element("Impound")); } catch { }
            try { OtbKilledPedRegistry.Load(root?.Element("KilledPedRegistry")); } catch { }
            try { OtbPhoneApp.Load(root?.Element("OtbPhoneApp")); } catch { }
            try { OtbVehicleRegistry.Load(root?.Element("VehReg")); } catch { }
            try { OtbWarrantSystem.Load(root?.Element("Warrants")); } catch { }
            try { OtbWorldBusinesses.Load(root?.Element("WorldBusinesses")); } catch { }
            try { OtbHotZones.FromXml(root?.Element("HotZones")); } catch { }
            try { OtbSuspectProfile.FromXml(root?.Element("SuspectProfiles")); } catch { }
            try { PremiumCustomerMemory.Load(root?.Element("CustomerMemory")); } catch { }
            try { PremiumPersistentRegulars.Load(root?.Element("PersistentRegulars")); } catch { }
            try { PremiumProduction.Load(root?.Element("Production")); } catch { }
            try { PremiumStatsHud.Load(root?.Element("PremiumStats")); } catch { }
            try { PremiumTurfWars.Load(root?.Element("TurfWars")); } catch { }
            // A missing GedDossier element casts to a null string, and the ?? turns it into the
            // empty string before deserializing.
            try { OtbGangEnforcementDivision.DeserializeDossier((string)root?.Element("GedDossier") ?? ""); } catch { }
            // Both imports share one try, so a throw during the BlockTakeover import also skips
            // the TurfAI clear and import.
            try
            {
                // Each registry is cleared before importing, so a reload replaces in-memory state
                // instead of merging with it. Each Captured or Owner element passes its code and
                // set attributes; a missing attribute arrives as null.
                OtbBlockTakeover.ClearForLoad();
                // With no BlockTakeover section, the empty array makes this loop do nothing, and
                // the registry stays cleared.
                foreach (XElement c in root?.Element("BlockTakeover")?.Elements("Captured") ?? new XElement[0])
                    OtbBlockTakeover.ImportCaptured((string)c.Attribute("code"), (string)c.Attribute("set"));
                OtbTurfAI.ClearForLoad();
                foreach (XElement o in root?.Element("TurfAI")?.Elements("Owner") ?? new XElement[0])
                    OtbTurfAI.ImportOwner((string)o.Attribute("code"), (string)o.Attribute("set"));
            }
            catch { }
            // These three run only after every section has been restored.
            try { OtbBills.OnHouseHandlerReady(); } catch { }
            try { PremiumLiveDialog.Start(); } catch { }
            try { OtbEdition.NotifyEditionBanner(); } catch { }
        }

        /// <summary>
        /// Called from PersistRaldaLiaSave with a scratch element. The caller then moves each
        /// section added here into the live save, replacing any element of the same name.
        /// </summary>
        static partial void SaveModules(XElement root)
        {
            // Sections are added to the file in this order. A builder that returns null adds
            // nothing.
            Func<XElement>[] sections =
            {
                OtbCore.Save, OtbPlayerProfile.Save, OtbIncidentLedger.Save, OtbAdaptiveOppAI.Save, OtbAdaptivePoliceAI.Save, OtbAutoInsurance.Save, OtbBanking.Save,
                OtbBills.Save, OtbCriminalRecord.Save, OtbDrugEffects.Save, OtbDrugLab.Save, OtbHeadlines.Save,
                OtbImpoundSystem.Save, OtbKilledPedRegistry.Save, OtbPhoneApp.Save, OtbVehicleRegistry.Save,
                OtbWarrantSystem.Save, OtbWorldBusinesses.Save, OtbHotZones.ToXml, OtbSuspectProfile.ToXml,
                PremiumCustomerMemory.Save, PremiumPersistentRegulars.Save, PremiumProduction.Save, PremiumStatsHud.Save,
                PremiumTurfWars.Save,
            };
            foreach (Func<XElement> save in sections)
            {
                // A section that throws is logged and skipped, so the others are still written.
                // Because nothing replaces it, the live save keeps that section's previous copy.
                try { XElement el = save(); if (el != null) root.Add(el); } catch (Exception ex) { OtbCrashTrail.Danger("save", ex.ToString()); }
            }
            // The dossier is stored as the text content of GedDossier, which is the string
            // LoadModules reads back.
            try { root.Add(new XElement("GedDossier", OtbGangEnforcementDivision.SerializeDossier())); } catch { }
            try
            {
                // Each exported key/value pair becomes one Captured element, with the key in its
                // code attribute and the value in its set attribute.
                XElement bt = new XElement("BlockTakeover");
                foreach (var kv in OtbBlockTakeover.ExportCaptured())
                    bt.Add(new XElement("Captured", new XAttribute("code", kv.Key), new XAttribute("set", kv.Value)));
                XElement turf = new XElement("TurfAI");
                foreach (var kv in OtbTurfAI.ExportOwners())
                    turf.Add(new XElement("Owner", new XAttribute("code", kv.Key), new XAttribute("set", kv.Value)));
                // Both elements are added together only after both loops finish. If either export
                // throws, neither is replaced in this pass, and the previous copies in the live
                // save stay.
                root.Add(bt, turf);
            }
            catch { }
        }

        /// <summary>
        /// Called every frame from OnTickInner, after the dealing tick and before the menu pool is
        /// processed. It measures its own duration with Environment.TickCount.
        /// </summary>
        static partial void TickModules()
        {
            int startedAt = Environment.TickCount;
            try { OtbPerfProbe.FrameStart(); } catch { }
            // Drained before PremiumLiveDialog and every module tick below run this frame.
            try { OtbMainThread.Drain(); } catch { }
            // This is the only tick here whose exceptions are logged; the failures of all the
            // ticks below are swallowed.
            try { PremiumLiveDialog.Tick(); } catch (Exception ex) { OtbCrashTrail.Danger("PremiumLiveDialog.Tick", ex.ToString()); }
            try { OtbCanon.OnTick(); } catch { }
            try { OtbDebugOverlay.OnTick(); } catch { }
            try { BarHandler.Tick(); } catch { }
            try { RivalEventManager.OnTick(); } catch { }
            // Each Premium* tick returns at once without IsPremium; Caribbean's is only called when premium.
            try { PremiumAmbientDealers.Tick(); } catch { }
            if (IsPremium) try { PremiumCaribbean.Tick(); } catch { }
            try { PremiumDynamicEvents.Tick(); } catch { }
            try { PremiumNpcWitnessAI.Tick(); } catch { }
            try { PremiumPersistentRegulars.Tick(); } catch { }
            try { PremiumProduction.Tick(); } catch { }
            try { PremiumStatsHud.Tick(); } catch { }
            try { PremiumTurfWars.Tick(); } catch { }
            // Menu pumps: their pools only draw and take input while ProcessMenus runs each frame.
            try { OtbAutoInsurance.PumpEveryFrame(); } catch { }
            try { OtbBanking.PumpEveryFrame(); } catch { }
            try { OtbDrugToggleMenu.PumpEveryFrame(); } catch { }
            try { OtbPaymentsHub.PumpEveryFrame(); } catch { }
            try { OtbPlayerClique.PumpEveryFrame(); } catch { }
            try { OtbWorldBusinesses.PumpEveryFrame(); } catch { }
            // The phone menu, inbox panel and side panel tick as three separate calls, so a throw
            // in one still lets the others run.
            try { OtbPhoneMenu.Tick(); } catch { }
            try { OtbPhoneMenu.TickInboxPanel(); } catch { }
            try { OtbPhoneMenu.TickSidePanel(); } catch { }
            try { OtbEmotes.TickMenuKey(); } catch { }
            try { OtbHotCoffee.TickSpitGameKey(); } catch { }
            // The remaining ticks are listed alphabetically and run in this sequence within the
            // frame. A module that reads another module's per-frame state only sees this frame's
            // update if it comes later in the list.
            try { OtbAccidentInvestigation.OnTick(); } catch { }
            try { OtbActionCommitment.OnTick(); } catch { }
            try { OtbAdaptivePoliceAI.OnTick(); } catch { }
            try { OtbAfterglow.OnTick(); } catch { }
            try { OtbAmbientActing.OnTick(); } catch { }
            try { OtbAmbientBehavior.OnTick(); } catch { }
            try { OtbAmbientEncounters.OnTick(); } catch { }
            try { OtbAmbientPolicePresence.OnTick(); } catch { }
            try { OtbAttentionField.OnTick(); } catch { }
            try { OtbAttentionMemory.OnTick(); } catch { }
            try { OtbAutoDrive.OnTick(); } catch { }
            try { OtbAutoInsurance.OnTick(); } catch { }
            try { OtbBackupCall.OnTick(); } catch { }
            try { OtbBanking.OnTick(); } catch { }
            try { OtbBills.OnTick(); } catch { }
            try { OtbBlockTakeover.OnTick(); } catch { }
            try { OtbBlueBoost.OnTick(); } catch { }
            try { OtbCarCollision.OnTick(); } catch { }
            try { OtbCarIntimacyMenu.OnTick(); } catch { }
            try { OtbCityLife.OnTick(); } catch { }
            try { OtbCling.OnTick(); } catch { }
            try { OtbCopTactics.OnTick(); } catch { }
            try { OtbCoroner.OnTick(); } catch { }
            try { OtbCrewCommand.OnTick(); } catch { }
            try { OtbCrewTacticalAssist.OnTick(); } catch { }
            try { OtbCrimeScene.OnTick(); } catch { }
            try { OtbCrimeSceneManager.OnTick(); } catch { }
            try { OtbDailyRoutine.OnTick(); } catch { }
            try { OtbDanceActions.OnTick(); } catch { }
            try { OtbDismemberment.Tick(); } catch { }
            try { OtbDropPin.OnTick(); } catch { }
            try { OtbDrugLab.Tick(); } catch { }
            try { OtbDrugToggleMenu.OnTick(); } catch { }
            try { OtbEmotes.Tick(); } catch { }
            try { OtbFinePayment.OnTick(); } catch { }
            try { OtbFuel.Tick(); } catch { }
            try { OtbGangColors.Tick(); } catch { }
            try { OtbGangDripDebug.OnTick(); } catch { }
            try { OtbGangEnforcementDivision.OnTick(); } catch { }
            try { OtbGangInitiation.OnTick(); } catch { }
            try { OtbGangTerritory.Tick(); } catch { }
            try { OtbGangWar.OnTick(); } catch { }
            try { OtbGasPump.OnTick(); } catch { }
            try { OtbHangoutActions.OnTick(); } catch { }
            try { OtbHealthState.OnTick(); } catch { }
            try { OtbHomeRespawn.OnTick(); } catch { }
            try { OtbHomieRecruitOffers.OnTick(); } catch { }
            try { OtbHoodLoiter.OnTick(); } catch { }
            try { OtbHotCoffee.Tick(); } catch { }
            try { OtbImpoundSystem.OnTick(); } catch { }
            try { OtbInteriors.OnTick(); } catch { }
            try { OtbJailSystem.OnTick(); } catch { }
            try { OtbK9Unit.OnTick(); } catch { }
            try { OtbLEDispatch.OnTick(); } catch { }
            try { OtbLifeDirector.OnTick(); } catch { }
            try { OtbLipMovement.Tick(); } catch { }
            try { OtbLocationLeak.OnTick(); } catch { }
            try { OtbMaterialistic.OnTick(); } catch { }
            try { OtbMoreGore.Tick(); } catch { }
            try { OtbNearbyCache.OnTick(); } catch { }
            try { OtbOnboarding.OnTick(); } catch { }
            try { OtbPartnerJealousy.OnTick(); } catch { }
            try { OtbPaymentsHub.OnTick(); } catch { }
            try { OtbPedTrafficSafety.OnTick(); } catch { }
            try { OtbPimpEncounter.OnTick(); } catch { }
            try { OtbPlayerArrestTransport.OnTick(); } catch { }
            try { OtbPlayerClique.OnTick(); } catch { }
            try { OtbPoliceBrandishing.OnTick(); } catch { }
            try { OtbPursuitDirector.OnTick(); } catch { }
            try { OtbRadarDetector.OnTick(); } catch { }
            try { OtbRapStudio.OnTick(); } catch { }
            try { OtbReactionPropagator.OnTick(); } catch { }
            try { OtbReminderTicker.OnTick(); } catch { }
            try { OtbRidePickup.OnTick(); } catch { }
            try { OtbRoadFlow.OnTick(); } catch { }
            try { OtbScreamingInjured.Tick(); } catch { }
            try { OtbSextape.OnTick(); } catch { }
            try { OtbSitAnywhere.Tick(); } catch { }
            try { OtbSocialTemperature.OnTick(); } catch { }
            try { OtbStable.OnTick(); } catch { }
            try { OtbStoreBlips.OnTick(); } catch { }
            try { OtbStyleProgression.Tick(); } catch { }
            try { OtbSugarContract.OnTick(); } catch { }
            try { OtbSupporterGate.TickBlockedNotice(); } catch { }
            try { OtbTracers.OnTick(); } catch { }
            try { OtbTrafficStopFlow.OnTick(); } catch { }
            // The defend tick runs before the general TurfAI tick each frame.
            try { OtbTurfAI.OnDefendTick(); } catch { }
            try { OtbTurfAI.Tick(); } catch { }
            try { OtbTwitterFeed.TickAmbient(); } catch { }
            try { OtbVehicleRegistry.OnTick(); } catch { }
            try { OtbVisualPolish.OnTick(); } catch { }
            try { OtbWarrantSystem.OnTick(); } catch { }
            try { OtbWorldBusinesses.OnTick(); } catch { }
            // The span includes every call above, including ones that threw. Subtracting two int
            // TickCount values still gives the right span when the counter wraps.
            try { OtbDebugOverlay.NoteTickDurationMs(Environment.TickCount - startedAt); } catch { }
        }

        /// <summary>
        /// Runs from OnKeyDown for each key press. N reaches the live dialog only with no Shift,
        /// Ctrl or Alt held.
        /// </summary>
        static partial void KeyDownModules(KeyEventArgs e)
        {
            // The phone's open key is polled by the phone itself; nothing else here takes it.
            if (OtbInput.IsKeyboardPhoneOpenKey(e)) return;
            if (e.KeyCode == Keys.N && !e.Shift && !e.Control && !e.Alt) PremiumLiveDialog.ConsumeNkeyFromKeyDown();
            // Only Shift is tested, so Shift+F7 with Ctrl or Alt also held still calls the mask
            // hotkey handler.
            if (e.KeyCode == Keys.F7 && e.Shift) OtbDisguise.OnMaskHotkeyPressed();
        }

        /// <summary>
        /// Called first in OnAborted, before the save is written and before tracked entities are
        /// deleted. Each step is isolated, so a failing one does not stop the web server from being
        /// stopped.
        /// </summary>
        static partial void AbortModules()
        {
            try { OtbAudioPool.Shutdown(); } catch { }
            try { PremiumProduction.ClearAllBlips(); } catch { }
            try { OtbPolicePrecinct.ClearAllUnits(); } catch { }
            try { OtbWebServer.Stop(); } catch { }
        }
    }
}
