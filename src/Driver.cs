/*
 * Runs one intrusion unit by starting a driver core only while three conditions hold: the driver
 * is initialized, authenticated, and the panel is known to exist in Gimp. Outside notifications
 * change these flags, then either call CheckIfDriverShouldBeStarted to create the DriverCore and
 * ActionManager, or call StopDriverCoreAndSetEntitiesOffline to tear them down and mark the unit
 * stopped. A DiagnosticsCache, grouped by context, collects status items from these notifications
 * and from driver core events. DiagnoseUnit reports those items, and the running-state calculation
 * turns any cached Failure into a Warning state. The public InitializeAsync must run first: it
 * builds the helper and SDK wrapper, listens for role extension setting changes and, for a newly
 * added unit, writes enrollment data to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.Sdk;
using Lantedor.Sdk.Actions;
using Lantedor.Sdk.Entities;
using Lantedor.Sdk.Intrusion;
using Lantedor.Sdk.Intrusion.Enumerations;
using Lantedor.Sdk.Intrusion.Interfaces;

using Lantedor.IntrusionDetection.Gimp.v1.Client;

using Lantedor.IntrusionExtensions.Common;
using Lantedor.IntrusionExtensions.Common.Async;
using Lantedor.IntrusionExtensions.ICT.Common;
using Lantedor.IntrusionExtensions.ICT.Common.Extensions;
using Lantedor.IntrusionExtensions.ICT.Common.Interfaces;
using Lantedor.IntrusionExtensions.ICT.Common.Logging;
using Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper;
using Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper.Helpers;
using Lantedor.IntrusionExtensions.ICT.Common.Xml;
using Lantedor.IntrusionExtensions.ICT.Driver.Actions;
using Lantedor.IntrusionExtensions.ICT.Driver.Common;
using Lantedor.IntrusionExtensions.ICT.Driver.Common.EventArgs;
using Lantedor.IntrusionExtensions.ICT.Driver.Common.Helpers;

namespace Lantedor.IntrusionExtensions.ICT.Driver
{
    public class Driver : IntrusionUnitDriver, IIntrusionUnitRunningStateManager
    {
        /// <summary>
        /// Static, so every Driver instance shares this one lock. It guards the creation and
        /// teardown of m_driverCore, and callers check the field again inside the lock.
        /// </summary>
        private static readonly object s_startDriverCodeLock = new object();

        /// <summary>
        /// Set only by the first constructor. InitializeAsync passes whether it is non-null as the
        /// firstTime flag, so its presence alone selects FirstTimeInitialize.
        /// </summary>
        private readonly AddIntrusionUnitInfo m_addIntrusionUnitInfo;
        /// <summary>
        /// Created with the object, so notifications such as ConnectionLost can record items before
        /// initialization has run.
        /// </summary>
        private readonly DiagnosticsCache m_diagnosticsCache = new DiagnosticsCache();

        /// <summary>
        /// Non-null only while the core is running: it is created right after m_driverCore and
        /// disposed with it.
        /// </summary>
        private ActionManager m_actionManager;
        private DriverCore m_driverCore;
        private DriverHelper m_driverHelper;
        private IGimpClientManager m_gimpClientManager;
        private ILogger m_logger;
        private SdkWrapper m_sdkWrapper;
        private ILoggerFactory m_loggerFactory;

        public override Guid ExtensionId => ICT.Common.Constants.ExtensionId;
        public bool IsAuthenticated { get; private set; }
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Three states: null means unknown (AuthenticationFailed and Stop reset it to this), true
        /// comes from PanelDiscovered, and false from PanelWasRemovedFromGimp. The core starts only
        /// on true.
        /// </summary>
        public bool? PanelExistInGimp { get; private set; }

        /// <summary>
        /// Used for a unit being added: the add info later supplies the address, port, model and
        /// enrollment XML that FirstTimeInitialize writes.
        /// </summary>
        public Driver(AddIntrusionUnitInfo addIntrusionUnitInfo, IGimpClientManager gimpClientManager, bool isAuthenticated)
        {
            m_addIntrusionUnitInfo = addIntrusionUnitInfo;
            m_gimpClientManager = gimpClientManager;
            IsAuthenticated = isAuthenticated;
        }

        /// <summary>
        /// Used for an existing unit; with no add info, initialization skips the first-time writes.
        /// </summary>
        public Driver(IGimpClientManager gimpClientManager, bool isAuthenticated)
        {
            m_gimpClientManager = gimpClientManager;
            IsAuthenticated = isAuthenticated;
        }

        /// <summary>
        /// Removes the settings-changed handler before the helper and wrapper are disposed, so
        /// ProcessExtensionXml cannot run against disposed objects. The base Dispose runs in
        /// finally, so it still happens if one of the member disposals throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                m_logger?.TraceDebug($"{nameof(Dispose)}({nameof(disposing)}={disposing})");

                if (disposing)
                {
                    if (IntrusionManager != null)
                    {
                        IntrusionManager.RoleExtensionSettingsChanged -= OnRoleExtensionSettingsChanged;
                    }

                    UnsubscribeFromDriverCoreEvents();
                    m_driverCore?.Dispose();
                    m_driverCore = null;

                    m_actionManager?.Dispose();
                    m_actionManager = null;

                    m_driverHelper?.Dispose();

                    (m_sdkWrapper as ScSdkWrapper)?.Dispose();
                    m_logger?.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// An async void event handler. Settings events for other extensions are ignored by
        /// comparing the extension id with this driver's id.
        /// </summary>
        private async void OnRoleExtensionSettingsChanged(object sender, ExtensionSettingsEventArgs e)
        {
            if (e.Extension != ExtensionId)
            {
                return;
            }

            await ProcessExtensionXml(e.Settings);
        }

        /// <summary>
        /// Stores the new client manager before the start check, so a DriverCore created there uses
        /// it. If the driver is not yet initialized, InitializeAsync runs the same check once it
        /// succeeds.
        /// </summary>
        public Task Authenticated(IGimpClientManager gimpClientManager)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(Driver));
            }

            IsAuthenticated = true;
            m_gimpClientManager = gimpClientManager;

            if (!IsInitialized)
            {
                return Task.CompletedTask;
            }

            CheckIfDriverShouldBeStarted();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Also resets PanelExistInGimp to null, so after authentication comes back the panel must
        /// be discovered again before the core can start. A failure while stopping is logged and
        /// not rethrown.
        /// </summary>
        public async Task AuthenticationFailed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(Driver));
            }

            IsAuthenticated = false;
            PanelExistInGimp = null;

            if (!IsInitialized)
            {
                return;
            }

            try
            {
                await StopDriverCoreAndSetEntitiesOffline();
            }
            catch (Exception exception)
            {
                m_logger?.TraceError(exception, "failed to stop driver core");
            }
        }

        /// <summary>
        /// The Connection failure item stays until the core raises Initializing again, which clears
        /// that context. Everything after recording it follows the authentication-failed path.
        /// </summary>
        public Task ConnectionLost()
        {
            m_diagnosticsCache.AddDiagnostic(DiagnosticContexts.Connection, new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_ERROR_CONNECTIONLOST, UnitDiagnosticResult.Failure));
            return AuthenticationFailed();
        }

        /// <summary>
        /// Builds the report in four steps: the cached items, then the authentication result, then
        /// panel presence (only when authenticated and presence is known), then hardware warnings
        /// read from the unit entity. Example: authenticated, panel unknown, unit tampered gives
        /// the cached items, an authentication success and a tamper warning.
        /// </summary>
        public override async Task<IList<IntrusionUnitDiagnosticItem>> DiagnoseUnit()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(Driver));
            }

            // ToList makes a separate list, so the items added below do not go into the cache.
            var diagnostics = m_diagnosticsCache.GetItems().ToList();
            diagnostics.Add(IsAuthenticated
                ? new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_SUCCESS_AUTHENTICATION, UnitDiagnosticResult.Success)
                : new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_ERROR_AUTHENTICATION, UnitDiagnosticResult.Failure));


            if (IsAuthenticated)
            {
                if (PanelExistInGimp.HasValue)
                {
                    diagnostics.Add(PanelExistInGimp.Value
                                        ? new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_SUCCESS_UNITFOUND, UnitDiagnosticResult.Success)
                                        : new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_ERROR_UNITNOTFOUND, UnitDiagnosticResult.Failure, Properties.Resources.STE_DIAGNOSTIC_DETAILS_CANDELETE));
                }
            }

            var intrusionUnit = await IntrusionManager.Engine.GetEntityAsync<IntrusionUnit>(IntrusionUnit);
            if (intrusionUnit != null)
            {
                if (intrusionUnit.ACFailure)
                {
                    diagnostics.Add(new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_WARNING_ACFAIL, UnitDiagnosticResult.Warning));
                }

                if (intrusionUnit.BatteryFailure)
                {
                    diagnostics.Add(new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_WARNING_BATTERYFAIL, UnitDiagnosticResult.Warning));
                }

                if (intrusionUnit.Tamper)
                {
                    diagnostics.Add(new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_WARNING_TAMPER, UnitDiagnosticResult.Warning));
                }
            }
            return diagnostics;
        }

        /// <summary>
        /// Returns false instead of throwing when no core is running, because the action manager
        /// exists only while the core does.
        /// </summary>
        public override Task<bool> ExecuteAction(Lantedor.Sdk.Actions.Action action)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(Driver));
            }

            if (m_actionManager == null)
            {
                return Task.FromResult(false);
            }

            return m_actionManager.ExecuteAction(action);
        }

        /// <summary>
        /// The logger is created before the try block so the catch can log failures from both the
        /// base and the inner initialization. Either failure records an Initialization failure
        /// diagnostic and returns false.
        /// </summary>
        public override async Task<bool?> InitializeAsync(Guid intrusionUnit, IIntrusionManager intrusionManager)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(Driver));
            }

            m_loggerFactory = new SdkUnitLoggerFactory(intrusionUnit);
            m_logger = m_loggerFactory.CreateInstanceLogger(this);
            try
            {
                await base.InitializeAsync(intrusionUnit, intrusionManager);
                // The inner InitializeAsync logs and rethrows its exceptions, so a failure there,
                // like one in the base initialization, returns false.
                await InitializeAsync(m_addIntrusionUnitInfo != null);
            }
            catch (Exception exception)
            {
                m_diagnosticsCache.AddDiagnostic(DiagnosticContexts.Initialization, Properties.Resources.STE_DIAGNOSTIC_ERROR_INITIALIZATION, exception);
                m_logger.TraceError(exception, "Driver initialization failure");
                return false;
            }

            // Set before the start check, because CheckIfDriverShouldBeStarted returns at once
            // while IsInitialized is false. Authentication or discovery may have arrived earlier
            // and only now take effect.
            IsInitialized = true;
            CheckIfDriverShouldBeStarted();
            m_diagnosticsCache.AddDiagnostic(DiagnosticContexts.Initialization, new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_SUCCESS_INITIALIZATION, UnitDiagnosticResult.Success));
            return true;
        }

        /// <summary>
        /// Returns early when presence is already true, so repeated discoveries do not repeat the
        /// capability update and start check. Before initialization it only records that the panel
        /// is present.
        /// </summary>
        public async Task PanelDiscovered()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(Driver));
            }

            if (PanelExistInGimp == true)
            {
                return;
            }

            PanelExistInGimp = true;
            if (!IsInitialized)
            {
                return;
            }

            // Sets the RemoveFromSystem capability on the unit, which the log calls disabling
            // delete.
            await AddDisableDeleteCapabilityToUnitIfNecessary();
            CheckIfDriverShouldBeStarted();
        }

        /// <summary>
        /// After stopping the core, clears the RemoveFromSystem capability (logged as enabling
        /// delete), since the panel no longer exists.
        /// </summary>
        public async Task PanelWasRemovedFromGimp()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(Driver));
            }

            PanelExistInGimp = false;
            if (!IsInitialized)
            {
                return;
            }

            await StopDriverCoreAndSetEntitiesOffline();
            await RemoveDisableDeleteCapabilityFromUnit();
        }

        /// <summary>
        /// The diagnostic is recorded before the initialization check, so it appears even on a
        /// driver that never finished initializing. PanelExistInGimp is left unchanged; only the
        /// authenticated flag drops.
        /// </summary>
        public async Task ParentAccessControlUnitWasRemovedFromTheSystem()
        {
            m_diagnosticsCache.AddDiagnostic(DiagnosticContexts.AccessControlUnit, new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_ERROR_ACUNITDELETED, UnitDiagnosticResult.Failure, Properties.Resources.STE_DIAGNOSTIC_DETAILS_CANDELETE));
            IsAuthenticated = false;
            if (!IsInitialized)
            {
                return;
            }

            await StopDriverCoreAndSetEntitiesOffline();
            await RemoveDisableDeleteCapabilityFromUnit();
        }

        /// <summary>
        /// Synchronous: the stop task is not awaited, and a failure in it is only logged.
        /// </summary>
        public void Stop()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(Driver));
            }

            m_logger?.TraceInformation("Driver was told it should stop.");

            IsAuthenticated = false;
            PanelExistInGimp = null;

            StopDriverCoreAndSetEntitiesOffline().FireAndForget(ex => m_logger?.TraceError(ex, "failed to stop"));
        }

        private static GracePeriodConfiguration ConvertGraceConfig(GracePeriodConfigurationXml xmlObj)
        {
            return new GracePeriodConfiguration(xmlObj.GracePeriod, xmlObj.AlarmGracePeriod, xmlObj.PersistenceGracePeriod);
        }

        /// <summary>
        /// If deserialization returns null, a default ExtensionXml is used, so the grace
        /// configuration comes from that object's defaults.
        /// </summary>
        private static GracePeriodConfigurationXml ExtractGraceConfigFromExtensionXml(string xml)
        {
            return (ExtensionXml.Deserialize(xml) ?? new ExtensionXml()).GracePeriodConfiguration;
        }

        /// <summary>
        /// ORs the flag into the current capabilities and writes only if that changed the value.
        /// Example: capabilities without RemoveFromSystem differ after the OR and are written; if
        /// the flag is already set, nothing is written.
        /// </summary>
        private async Task AddDisableDeleteCapabilityToUnitIfNecessary()
        {
            if (!IsInitialized)
            {
                return;
            }

            var intrusionUnit = await IntrusionManager.Engine.GetEntityAsync<IntrusionUnit>(IntrusionUnit);
            if (intrusionUnit != null)
            {
                var caps = intrusionUnit.Capabilities;
                caps |= IntrusionUnitCapabilities.RemoveFromSystem;
                if (intrusionUnit.Capabilities != caps)
                {
                    m_logger.TraceDebug($"Disabling delete on the unit: {intrusionUnit}");
                    await IntrusionManager.IntrusionUnitUpdater.UpdateCapabilities(intrusionUnit.Guid, caps);
                }
            }
            else
            {
                m_logger.TraceWarning("Unit is null, can't disable delete on the unit");
            }
        }

        /// <summary>
        /// Uses double-checked locking: the unlocked null check skips the lock when a core already
        /// runs, and the check inside the lock stops a second thread that waited on the lock from
        /// creating another core.
        /// </summary>
        private void CheckIfDriverShouldBeStarted()
        {
            if (!IsInitialized)
            {
                return;
            }

            if (m_driverCore != null)
            {
                return;
            }

            lock (s_startDriverCodeLock)
            {
                if (m_driverCore != null)
                {
                    return;
                }

                m_logger.TraceDebug($"Checking if the driver core should be started {nameof(IsInitialized)}={IsInitialized}, {nameof(IsAuthenticated)}={IsAuthenticated}, and {nameof(PanelExistInGimp)}={(!PanelExistInGimp.HasValue ? "<NULL>" : $"{PanelExistInGimp.Value}")}");

                // A core is created only when all three conditions hold. A null or false
                // PanelExistInGimp leaves the driver stopped.
                if (IsInitialized && IsAuthenticated)
                {
                    if (PanelExistInGimp.HasValue)
                    {
                        if (PanelExistInGimp.Value)
                        {
                            m_driverCore = new DriverCore(m_gimpClientManager, m_sdkWrapper);
                            // Handlers are attached before Initialize, so events raised while it
                            // runs are not missed. The ActionManager is created last, from the
                            // same wrapper, helper and core.
                            SubscribeToDriverCoreEvents();
                            m_driverCore.Initialize();
                            m_actionManager = new ActionManager(m_sdkWrapper.LoggerFactory, m_driverCore, m_driverHelper, IntrusionManager, m_sdkWrapper.PanelId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the enrollment XML from the add info's extra settings, then writes the unit's
        /// address, port, model, default capabilities, id, and an extension XML holding the linked
        /// access control unit serial number.
        /// </summary>
        private async Task FirstTimeInitialize()
        {
            var xml = EnrollmentXml.Deserialize(m_addIntrusionUnitInfo.ExtraSettings);
            var unitXml = new UnitXml
            {
                LinkedAccessControlUnitSerialNumber = xml.AccessControlUnitSerialNumber
            };

            // These updates are independent and run concurrently. If any of them fails, WhenAll
            // throws and InitializeAsync fails.
            var tasks = new List<Task>
            {
                IntrusionManager.IntrusionUnitUpdater.UpdateIpAddress(IntrusionUnit, m_addIntrusionUnitInfo.IpEndPoint.Address),
                IntrusionManager.IntrusionUnitUpdater.UpdateCommandPort(IntrusionUnit, (ushort) m_addIntrusionUnitInfo.IpEndPoint.Port),
                IntrusionManager.IntrusionUnitUpdater.UpdateModel(IntrusionUnit, m_addIntrusionUnitInfo.Product),
                m_sdkWrapper.SetDefaultUnitCapabilities(),
                IntrusionManager.IntrusionUnitUpdater.UpdateId(IntrusionUnit, xml.PanelId),
                m_driverHelper.UpdateExtensionXml(IntrusionUnit, unitXml.Serialize())
            };

            // The updates are independent and run concurrently.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Implemented explicitly and delegating to the private overload. Afterwards, a Stopped
        /// target tells the core the panel is not running in Gimp. Any other target clears the
        /// Server context, so the panel-not-running failure no longer forces a Warning state.
        /// </summary>
        async Task IIntrusionUnitRunningStateManager.TryToSetRunningStateOfUnit(RunningState targetState, DateTime timestampUtc, bool alsoRaiseEvent)
        {
            await TryToSetRunningStateOfUnit(targetState, timestampUtc, alsoRaiseEvent);
            
            if (targetState == RunningState.Stopped)
            {
                m_driverCore.PanelIsNotRunningInGimp().FireAndForget(ex => m_logger?.TraceError(ex, $"failed to notify the driver core that is should restart"));
            }
            else
            {
                m_diagnosticsCache.ClearContext(DiagnosticContexts.Server);
            }
        }

        /// <summary>
        /// Builds the helper before the SDK wrapper, because the wrapper takes the helper. The
        /// settings handler is attached before the current settings are processed. Errors are
        /// logged and rethrown so the public InitializeAsync can report them.
        /// </summary>
        private async Task InitializeAsync(bool firstTime)
        {
            using (new LogWrapper(m_logger, LogSeverity.TraceEntry, $"Driver initialization (firstTime={firstTime})"))
            {
                try
                {
                    var extensionSettings = IntrusionManager.GetRoleExtensionSettings(ICT.Common.Constants.ExtensionId);
                    var xmlObj = ExtractGraceConfigFromExtensionXml(extensionSettings);
                    m_logger.TraceDebug($"Initial grace period config:\n{xmlObj}\n");
                    m_driverHelper = new DriverHelper(IntrusionManager, IntrusionUnit, ConvertGraceConfig(xmlObj));
                    m_sdkWrapper = new ScSdkWrapper(IntrusionUnit, IntrusionManager, m_driverHelper, this);
                    IntrusionManager.RoleExtensionSettingsChanged += OnRoleExtensionSettingsChanged;

                    if (firstTime)
                    {
                        await FirstTimeInitialize();
                    }

                    await ProcessExtensionXml(extensionSettings);
                }
                catch (Exception exception)
                {
                    m_logger.TraceError(exception, $"Exception in {nameof(InitializeAsync)}()");
                    throw;
                }
            }
        }


        /// <summary>
        /// A new start attempt clears any earlier connection-lost failure and marks the driver as
        /// starting with a warning item.
        /// </summary>
        private Task OnDriverCoreInitializing(object sender, EventArgs args)
        {
            m_diagnosticsCache.ClearContext(DiagnosticContexts.Connection);
            m_diagnosticsCache.AddWarningDiagnostic(DiagnosticContexts.Driver, Properties.Resources.STE_DIAGNOSTIC_SUCCESS_DRIVERSTARTING);
            return Task.CompletedTask;
        }


        /// <summary>
        /// Records the connected message, formatted with the client manager's base URL.
        /// </summary>
        private Task OnDriverCoreReady(object sender, EventArgs args)
        {
            m_diagnosticsCache.AddDiagnostic(DiagnosticContexts.Driver, string.Format(Properties.Resources.STE_DIAGNOSTIC_SUCCESS_DRIVERCONNECTED, m_gimpClientManager.BaseUrl));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Records the restart reason as a Driver failure, and also a Server failure when the panel
        /// is not running. Because cached failures exist, a later recomputed state is Warning and
        /// not Running.
        /// </summary>
        private Task OnDriverCoreRestarting(object sender, DriverCoreRestartingEventArgs args)
        {
            m_diagnosticsCache.AddDiagnostic(DiagnosticContexts.Driver, new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_ERROR_DRIVERRESTARTING, UnitDiagnosticResult.Failure, args.Message));
            if (args.IsRestartingBecauseThePanelIsNotRunning)
            {
                m_diagnosticsCache.AddDiagnostic(DiagnosticContexts.Server, new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_ERROR_PANELNOTRUNNING, UnitDiagnosticResult.Failure));
            }

            return TryToSetRunningStateOfUnit(RunningState.Stopped);
        }

        /// <summary>
        /// Settings that fail to deserialize to an object are ignored. If this unit's linked access
        /// control unit serial number is not among the listed units, the link counts as deleted:
        /// the capability is cleared and a failure is recorded. Otherwise any earlier Extension
        /// item is cleared.
        /// </summary>
        private async Task ProcessExtensionXml(string xml)
        {
            var xmlObj = ExtensionXml.Deserialize(xml);
            if (xmlObj == null)
            {
                return;
            }

            try
            {
                var myUnitSerialNumber = m_sdkWrapper.UnitXml.LinkedAccessControlUnitSerialNumber;

                if (xmlObj.AccessControlUnits.Any(x => x.AccessControlUnitSerial.Equals(myUnitSerialNumber)))
                {
                    m_diagnosticsCache.ClearContext(DiagnosticContexts.Extension);
                }
                else
                {
                    await RemoveDisableDeleteCapabilityFromUnit();
                    m_diagnosticsCache.AddDiagnostic(DiagnosticContexts.Extension, new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_ERROR_CONNECTIONDELETED, UnitDiagnosticResult.Failure, Properties.Resources.STE_DIAGNOSTIC_DETAILS_CANDELETE));
                }

                var gracePeriodConfigurationXml = xmlObj.GracePeriodConfiguration;
                // The grace configuration is replaced only when at least one of the three periods
                // differs from the current one.
                if (m_driverHelper.GraceConfig.GracePeriod != gracePeriodConfigurationXml.GracePeriod ||
                    m_driverHelper.GraceConfig.AlarmGracePeriod != gracePeriodConfigurationXml.AlarmGracePeriod ||
                    m_driverHelper.GraceConfig.PersistenceGracePeriod != gracePeriodConfigurationXml.PersistenceGracePeriod)
                {
                    m_logger.TraceDebug($"New grace period config:\n{gracePeriodConfigurationXml}\n");
                    m_driverHelper.GraceConfig = ConvertGraceConfig(gracePeriodConfigurationXml);
                }
            }
            catch (Exception exception)
            {
                // Any exception here is logged together with the reserialized settings, and is not
                // rethrown to the event handler or to initialization.
                m_logger.TraceError(exception, $"Failed to parse the new xml\n{xmlObj.Serialize()}");
            }
        }
        /// <summary>
        /// Clears the flag only when it is set. Example: capabilities with RemoveFromSystem are
        /// ANDed with its complement and written, and the other flags stay as they were.
        /// </summary>
        private async Task RemoveDisableDeleteCapabilityFromUnit()
        {
            if (IntrusionManager == null)
            {
                return;
            }

            var intrusionUnit = await IntrusionManager.Engine.GetEntityAsync<IntrusionUnit>(IntrusionUnit);
            if (intrusionUnit != null)
            {
                if (intrusionUnit.Capabilities.HasFlag(IntrusionUnitCapabilities.RemoveFromSystem))
                {
                    m_logger.TraceDebug($"Enabling delete on the unit: {intrusionUnit}");
                    var caps = intrusionUnit.Capabilities;
                    caps &= ~IntrusionUnitCapabilities.RemoveFromSystem;
                    await IntrusionManager.IntrusionUnitUpdater.UpdateCapabilities(intrusionUnit.Guid, caps);
                }
            }
            else
            {
                m_logger.TraceWarning("Unit is null, can't enable delete on the unit");
            }
        }

        /// <summary>
        /// Uses the same double-checked locking as the start path. Returning early when no core
        /// exists means a repeated stop adds no second "stopped" diagnostic and makes no state
        /// update.
        /// </summary>
        private Task StopDriverCoreAndSetEntitiesOffline()
        {
            if (m_driverCore == null)
            {
                return Task.CompletedTask;
            }

            lock (s_startDriverCodeLock)
            {
                if (m_driverCore == null)
                {
                    return Task.CompletedTask;
                }

                UnsubscribeFromDriverCoreEvents();
                m_driverCore.Dispose();
                m_driverCore = null;

                m_actionManager?.Dispose();
                m_actionManager = null;
            }

            // Runs after the lock is released. With m_driverCore now null,
            // TryToSetRunningStateOfUnit always resolves to Stopped, so the unit is set offline.
            m_diagnosticsCache.AddDiagnostic(DiagnosticContexts.Driver, new IntrusionUnitDiagnosticItem(Properties.Resources.STE_DIAGNOSTIC_ERROR_DRIVERSTOPPED, UnitDiagnosticResult.Failure));
            m_diagnosticsCache.ClearContext(DiagnosticContexts.Server);
            return TryToSetRunningStateOfUnit(RunningState.Stopped);
        }

        private void SubscribeToDriverCoreEvents()
        {
            if (m_driverCore != null)
            {
                m_driverCore.Initializing += OnDriverCoreInitializing;
                m_driverCore.Ready += OnDriverCoreReady;
                m_driverCore.Restarting += OnDriverCoreRestarting;
            }
        }

        /// <summary>
        /// Uses the current UTC time and keeps the default of raising the event.
        /// </summary>
        private Task TryToSetRunningStateOfUnit(RunningState targetState)
        {
            return TryToSetRunningStateOfUnit(targetState, DateTime.UtcNow);
        }

        /// <summary>
        /// Computes the state the unit should have. Any missing condition (not authenticated, panel
        /// not confirmed, no core) forces Stopped. Otherwise a hardware fault or any cached Failure
        /// gives Warning, and none gives Running. Example: Running requested with everything up but
        /// the unit tampered ends as Warning.
        /// </summary>
        private async Task TryToSetRunningStateOfUnit(RunningState targetState, DateTime timestampUtc, bool alsoRaiseEvent = true)
        {
            if (!IsInitialized)
            {
                return;
            }

            var intrusionUnit = await IntrusionManager.Engine.GetEntityAsync<IntrusionUnit>(IntrusionUnit);
            if (intrusionUnit == null)
            {
                return;
            }

            if (!IsAuthenticated || PanelExistInGimp != true || m_driverCore == null)
            {
                targetState = RunningState.Stopped;
            }

            if (targetState != RunningState.Stopped)
            {
                var intrusionUnitInError = intrusionUnit.ACFailure || intrusionUnit.BatteryFailure || intrusionUnit.Tamper || m_diagnosticsCache.GetItems().Any(x => x.Result == UnitDiagnosticResult.Failure);
                targetState = intrusionUnitInError ? RunningState.Warning : RunningState.Running;
            }

            // Nothing is written when the SDK state already matches, which avoids repeated updates
            // and events.
            if (intrusionUnit.RunningState == targetState.ToSdk())
            {
                return;
            }

            m_logger.TraceDebug($"Updating the running state of the unit to {targetState} (current={intrusionUnit.RunningState})");
            // Stopped goes through the helper's offline reset, which also resets status values.
            // Other states update only the running state, with the given timestamp and event flag.
            if (targetState == RunningState.Stopped)
            {
                await m_driverHelper.SetOfflineAndResetStatusValues();
            }
            else
            {
                await m_driverHelper.UpdateState(IntrusionUnit, targetState.ToSdk(), timestampUtc, alsoRaiseEvent);
            }
        }

        /// <summary>
        /// Called before the core is disposed, so its events no longer reach this driver's handlers
        /// after teardown.
        /// </summary>
        private void UnsubscribeFromDriverCoreEvents()
        {
            if (m_driverCore != null)
            {
                m_driverCore.Initializing -= OnDriverCoreInitializing;
                m_driverCore.Ready -= OnDriverCoreReady;
                m_driverCore.Restarting -= OnDriverCoreRestarting;
            }
        }
    }
}
