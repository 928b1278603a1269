/*
 * Manages the panel drivers for one access control unit, keyed by panel id, and the client,
 * authentication and discovery helpers they share. UpdateConnectionInformation stores the unit's
 * connection info, and Start then builds a GimpClientManager and an AuthenticationManager that
 * uses it. A successful authentication starts a PanelDiscoverer. The discoverer's reports tell
 * each driver whether its panel exists. Request failures and unauthorized requests from the client
 * manager rebuild authentication while keeping the client. The removal of the unit from the
 * engine, Terminate and Dispose tear the helpers down in the reverse order of their creation.
 * State such as the authentication flag and the known panel ids is replayed onto drivers created
 * later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lantedor.IntrusionDetection.Gimp.Client;
using Lantedor.IntrusionExtensions.Common.Async;
using Lantedor.IntrusionExtensions.ICT.Common.Extensions;
using Lantedor.IntrusionExtensions.ICT.Common.Logging;
using Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper.Intrusion;
using Lantedor.IntrusionExtensions.ICT.Common.Xml;
using Lantedor.IntrusionExtensions.ICT.Driver.Common;
using Lantedor.IntrusionExtensions.ICT.Driver.Common.Authentication;
using Lantedor.IntrusionExtensions.ICT.Driver.Common.EventArgs;
using Lantedor.Sdk;
using Lantedor.Sdk.Intrusion;

namespace Lantedor.IntrusionExtensions.ICT.Driver
{
    /// <summary>
    /// Owns every Driver of one unit and forwards connection, authentication and discovery changes
    /// to all of them.
    /// </summary>
    public class UnitDriver : IDisposable
    {
        /// <summary>
        /// Holds at most one Driver per panel id. An entry is removed only when an action on its
        /// driver throws ObjectDisposedException.
        /// </summary>
        private readonly ConcurrentDictionary<string, Driver>
            m_drivers = new ConcurrentDictionary<string, Driver>();

        private readonly IEngine m_engine;
        private readonly IIntrusionManagerWrapper m_intrusionManager;

        /// <summary>
        /// Holds the panel ids from the latest discovery report, replaced as a whole on each
        /// report. It is cleared when the discoverer is disposed or the unit is terminated.
        /// CreatePanelDriver and ReCreatePanelDriver use it to tell a new driver that its panel
        /// already exists.
        /// </summary>
        private readonly HashSet<string> m_existingPanelIdsOnGimp = new HashSet<string>();

        private readonly ILogger m_logger;
        private readonly object m_authenticationManagerLock = new object();
        private readonly object m_gimpClientManagerLock = new object();
        private readonly object m_panelDiscovererLock = new object();

        private AccessControlUnitInfoXml m_accessControlUnitInfo;
        /// <summary>
        /// Set only by AccessControlUnitStillExists, which Start calls. Because it starts as false,
        /// a driver created before the first Start is told that its parent unit was removed.
        /// </summary>
        private bool m_accessControlUnitStillExists;
        private AuthenticationManager m_authenticationManager;
        private GimpClientManager m_gimpClientManager;
        private bool m_isDisposed;
        private PanelDiscoverer m_panelDiscoverer;

        /// <summary>
        /// Becomes true only after the map is empty. Entries leave the map only through an
        /// ObjectDisposedException, so stopping the drivers alone does not make this true.
        /// </summary>
        public bool CanBeSafelyDisposed => m_drivers.Count == 0;
        
        /// <summary>
        /// Passed to each new Driver. Authenticated sets it; AuthenticationFailed, ConnectionLost
        /// and Terminate clear it.
        /// </summary>
        private bool IsAuthenticated { get; set; }

        public UnitDriver(IIntrusionManagerWrapper intrusionManager, IEngine engine, string serialNumber)
        {
            m_intrusionManager = intrusionManager;
            m_engine = engine;
            m_logger = m_intrusionManager.LoggerFactory.CreateInstanceLogger(this, $"[{serialNumber}]");
            // Detached only by an explicit Dispose. The finalizer path leaves this handler
            // attached.
            m_engine.EntitiesRemoved += OnEntitiesRemoved;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Errors from Terminate are logged and not thrown, so the unsubscribe and the logger
        /// disposal still run. The m_isDisposed flag makes repeated calls do nothing.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (m_isDisposed)
                return;

            m_logger.TraceDebug($"{nameof(Dispose)}({nameof(disposing)}={disposing})");

            if (disposing)
            {
                try
                {
                    Terminate();
                }
                catch (Exception ex)
                {
                    m_logger.TraceWarning(ex, "exception in dispose");
                }

                m_engine.EntitiesRemoved -= OnEntitiesRemoved;
                // Disposed last because Terminate and the catch above still log through it.
                m_logger?.Dispose();
            }

            m_isDisposed = true;
        }

        ~UnitDriver()
        {
            Dispose(false);
        }

        #region Event Handler

        /// <summary>
        /// Acts only on remote removals and only once connection info is known. If any removed
        /// entity's guid matches the stored unit, the whole unit is torn down.
        /// </summary>
        private void OnEntitiesRemoved(object sender, EntitiesRemovedEventArgs e)
        {
            if (e.IsLocalUpdate)
                return;

            if (m_accessControlUnitInfo == null)
                return;

            if (e.Entities.Any(x => x.EntityGuid.Equals(m_accessControlUnitInfo.AccessControlUnit)))
                AccessControlUnitWasRemoved();
        }

        #endregion

        /// <summary>
        /// Reads the panel id from the enrollment XML in ExtraSettings and puts a new Driver in
        /// place of any existing one. The new driver receives the current client manager, which is
        /// null before Start, and the current authentication flag. Discovery and removal state
        /// recorded before it existed is then replayed onto it.
        /// </summary>
        public async Task<Driver> CreatePanelDriver(AddIntrusionUnitInfo addIntrusionUnitInfo)
        {
            var enrollment = EnrollmentXml.Deserialize(addIntrusionUnitInfo.ExtraSettings);
            var panelId = enrollment.PanelId;

            m_logger.TraceDebug($"Asked to created a driver for the panel id {panelId}");

            if (m_drivers.TryGetValue(panelId, out var existingDriver) &&
                !existingDriver.IsDisposed)
            {
                m_logger.TraceWarning(
                    $"There is already a driver that exist for the panelId {panelId}. Creating a new one anyway and stopping the other one.");
                // The old driver is only stopped here. AddOrUpdate below drops it from the map.
                existingDriver.Stop();
            }

            // Both factories build the same driver, so the new instance is stored whether or not
            // the key already existed.
            m_drivers.AddOrUpdate(panelId,
                _ => new Driver(addIntrusionUnitInfo, m_gimpClientManager, IsAuthenticated),
                (_, __) => new Driver(addIntrusionUnitInfo, m_gimpClientManager, IsAuthenticated));

            // The discoverer reported this panel before its driver existed, so the driver is told
            // now. Otherwise it would only learn of its panel from the next discovery report.
            if (m_existingPanelIdsOnGimp.Contains(panelId))
            {
                await ExecuteOnDriverAndRemoveIfItsBeenDisposed(panelId,
                    p => p.PanelDiscovered(), ex =>
                    {
                        m_logger.TraceError(ex,
                            $"Failed to tell the new driver for panel {panelId} that it was found in gimp.");
                    });
            }

            // The unit was found missing at the last Start, or Start has not run yet, so the new
            // driver must also consider its parent removed.
            if (!m_accessControlUnitStillExists)
            {
                await ExecuteOnDriverAndRemoveIfItsBeenDisposed(panelId,
                    p => p.ParentAccessControlUnitWasRemovedFromTheSystem(), ex =>
                    {
                        m_logger?.TraceError(ex,
                            $"Failed to tell the recreated driver for panel {panelId} that the access control unit was deleted.");
                    });
            }

            return m_drivers[panelId];
        }

        /// <summary>
        /// Works like CreatePanelDriver but builds the driver without an AddIntrusionUnitInfo. It
        /// does not stop a driver that is already in the map before replacing it.
        /// </summary>
        public async Task<Driver> ReCreatePanelDriver(string panelId)
        {
            m_logger.TraceDebug($"Asked to re-created a driver for the panel id {panelId}");

            m_drivers.AddOrUpdate(panelId,
                _ => new Driver(m_gimpClientManager, IsAuthenticated),
                (_, __) => new Driver(m_gimpClientManager, IsAuthenticated));

            if (m_existingPanelIdsOnGimp.Contains(panelId))
            {
                await ExecuteOnDriverAndRemoveIfItsBeenDisposed(panelId,
                    p => p.PanelDiscovered(), ex =>
                    {
                        m_logger?.TraceError(ex,
                            $"Failed to tell the recreated driver for panel {panelId} that it was found in gimp.");
                    });
            }

            if (!m_accessControlUnitStillExists)
            {
                await ExecuteOnDriverAndRemoveIfItsBeenDisposed(panelId,
                    p => p.ParentAccessControlUnitWasRemovedFromTheSystem(), ex =>
                    {
                        m_logger?.TraceError(ex,
                            $"Failed to tell the recreated driver for panel {panelId} that the access control unit was deleted.");
                    });
            }

            return m_drivers[panelId];
        }

        /// <summary>
        /// First checks the engine for the unit. If the unit is missing, everything is torn down
        /// and the drivers are notified instead of connecting.
        /// </summary>
        public void Start()
        {
            m_logger.TraceDebug("Asked to start with the following connection info:\n" +
                                $"{m_accessControlUnitInfo?.ToString() ?? "<NULL>"}\n");

            if (!AccessControlUnitStillExists())
            {
                AccessControlUnitWasRemoved();
                return;
            }

            // The client manager must come first. InitializeAuthenticationManager passes
            // m_gimpClientManager into the new manager when it is constructed.
            InitializeGimpClientManager();
            InitializeAuthenticationManager();
        }

        /// <summary>
        /// A null client manager is treated as already stopped, and the method only logs the
        /// drivers still held. Otherwise it stops every driver and disposes the helpers. The
        /// drivers stay in the map.
        /// </summary>
        public void Terminate()
        {
            if (m_gimpClientManager == null)
            {
                // Lists the IntrusionUnit of each remaining driver for the debug log.
                var intrusionUnitGuids = m_drivers.Values.Select(x => x.IntrusionUnit).ToList();
                var message = $"\n  {string.Join("\n  ", intrusionUnitGuids)}";
                m_logger.TraceDebug($"Is already stopped but still has {intrusionUnitGuids.Count} units:{message}\n");
                return;
            }

            m_logger.TraceDebug("Asked to stop");

            // Cleared first so drivers created during shutdown are not told that their panel was
            // discovered or that the unit is authenticated.
            m_existingPanelIdsOnGimp.Clear();
            IsAuthenticated = false;

            ExecuteOnAllDrivers(d =>
            {
                d.Stop();
            }, (ex, panelId) =>
            {
                m_logger.TraceDebug(ex, $"exception in terminate while trying to stop driver of panel {panelId}.");
            });

            // The discoverer and the authentication manager both hold the client manager, so they
            // are disposed before it.
            DisposePanelDiscoverer();
            DisposeAuthenticationManager();
            DisposeGimpClientManager();

            // While the info is null, InitializeGimpClientManager builds nothing. New info must
            // come through UpdateConnectionInformation before a later Start can connect again.
            m_accessControlUnitInfo = null;
        }

        /// <summary>
        /// Returns false and changes nothing when the new info equals the stored info. Otherwise it
        /// disposes all helpers and starts ConnectionLost without awaiting it. ConnectionLost runs
        /// up to its first incomplete await before the new info is stored. Because the client
        /// manager is already null, ConnectionLost does not rebuild authentication.
        /// </summary>
        public bool UpdateConnectionInformation(AccessControlUnitInfoXml accessControlUnitInfoXml)
        {
            if (m_accessControlUnitInfo != null && m_accessControlUnitInfo.Equals(accessControlUnitInfoXml))
            {
                m_logger.TraceDebug("The connection information is the same.");
                return false;
            }

            m_logger.TraceDebug("The connection information has changed.\n" +
                                $"Old:\n{m_accessControlUnitInfo?.ToString() ?? "<NULL>"}\n\n" +
                                $"New:\n{accessControlUnitInfoXml?.ToString() ?? "<NULL>"}\n");

            DisposePanelDiscoverer();
            DisposeAuthenticationManager();
            DisposeGimpClientManager();

            ConnectionLost()
                .FireAndForget(ex => m_logger?.TraceError(ex, $"{nameof(UpdateConnectionInformation)}: failed to disconnect."));

            m_accessControlUnitInfo = accessControlUnitInfoXml;

            return true;
        }

        private static string FixUrl(string hostname)
        {
            var fixedUrl = hostname.Trim();

            if (!fixedUrl.StartsWith("https://"))
                fixedUrl = $"https://{fixedUrl}";

            if (!fixedUrl.EndsWith("/"))
                fixedUrl = $"{fixedUrl}/";

            return fixedUrl;
        }

        /// <summary>
        /// Looks the unit up in the engine and caches the result in m_accessControlUnitStillExists.
        /// CreatePanelDriver and ReCreatePanelDriver read that cached value.
        /// </summary>
        private bool AccessControlUnitStillExists()
        {
            var acUnit = m_engine.GetEntity<Sdk.Entities.Unit>(m_accessControlUnitInfo?.AccessControlUnit ?? Guid.Empty,
                false);
            m_accessControlUnitStillExists = acUnit != null;
            return m_accessControlUnitStillExists;
        }

        /// <summary>
        /// Terminate runs only while a client manager exists. Without one, Terminate would only
        /// log. Every driver is then told that its parent unit was removed, and the notification is
        /// not awaited.
        /// </summary>
        private void AccessControlUnitWasRemoved()
        {
            m_logger.TraceInformation($"The Access Control Unit ({m_accessControlUnitInfo?.AccessControlUnit.ToString() ?? "<NULL>"}) doesn't exist in the system anymore.");

            if (m_gimpClientManager != null)
                Terminate();

            ExecuteOnAllDrivers(d => d.ParentAccessControlUnitWasRemovedFromTheSystem(), (ex, panelId) =>
            {
                // A failure for one driver is logged at debug level and does not stop the other
                // drivers from being notified.
                m_logger.TraceDebug(ex, $"exception while trying to tell the panel that the AC unit was deleted. (panelId={panelId})");
            })
                .FireAndForget(ex => m_logger?.TraceError(ex,
                    "failed to notify all drivers that the AC unit was deleted"));
        }

        /// <summary>
        /// Called by the authentication manager on success. The IsAuthenticated flag makes repeat
        /// successes do nothing. Discovery starts before the drivers are notified, and each driver
        /// receives the current client manager.
        /// </summary>
        private async Task Authenticated()
        {
            if (IsAuthenticated)
                return;

            IsAuthenticated = true;

            StartPanelDiscoverer();

            await ExecuteOnAllDrivers(d => d.Authenticated(m_gimpClientManager), (ex, panelId) =>
            {
                m_logger.TraceError(ex,
                    $"Failed to tell the driver the authentication succeeded. (panelId={panelId})");
            });
        }

        /// <summary>
        /// Called on failure. Disposing the discoverer also clears the known panel ids, so drivers
        /// created afterwards are not told their panel was discovered.
        /// </summary>
        private async Task AuthenticationFailed()
        {
            IsAuthenticated = false;

            DisposePanelDiscoverer();

            await ExecuteOnAllDrivers(d => d.AuthenticationFailed(), (ex, panelId) =>
            {
                m_logger.TraceError(ex,
                    $"Failed to tell the driver the authentication failed. (panelId={panelId})");
            });
        }

        private async Task ConnectionLost()
        {
            // The client manager is kept. Only the discoverer and the authentication manager are
            // rebuilt, and the authentication manager is rebuilt only after all drivers have
            // handled the loss, and only on a client manager; without one, Start builds it.
            IsAuthenticated = false;

            DisposePanelDiscoverer();
            DisposeAuthenticationManager();

            // All drivers handle the loss concurrently. This call completes only after every
            // driver has finished.
            await ExecuteOnAllDrivers(d => d.ConnectionLost(), (ex, panelId) =>
            {
                m_logger.TraceError(ex,
                    $"Failed to tell the driver the connection was lost. ({panelId})");
            });

            if (m_gimpClientManager != null)
                InitializeAuthenticationManager();
        }

        /// <summary>
        /// A cheap unlocked null check is followed by a recheck under the lock, so concurrent
        /// callers dispose the manager once. The handler is detached before Dispose so that a
        /// Completed event does not reach OnAuthenticationManagerCompleted and restart the manager.
        /// </summary>
        private void DisposeAuthenticationManager()
        {
            if (m_authenticationManager == null)
                return;

            lock (m_authenticationManagerLock)
            {
                if (m_authenticationManager == null)
                    return;

                m_authenticationManager.Completed -= OnAuthenticationManagerCompleted;
                m_authenticationManager?.Dispose();
                m_authenticationManager = null;
            }
        }

        /// <summary>
        /// Both handlers are detached first, so a failure raised while disposing does not trigger
        /// ConnectionLost.
        /// </summary>
        private void DisposeGimpClientManager()
        {
            if (m_gimpClientManager == null)
                return;

            lock (m_gimpClientManagerLock)
            {
                if (m_gimpClientManager == null)
                    return;

                m_gimpClientManager.ClientRequestFailed -= OnGimpClientManagerRequestFailed;
                m_gimpClientManager.UnauthorizedClientRequest -= OnGimpUnauthorizedClientRequest;
                m_gimpClientManager.Dispose();
                m_gimpClientManager = null;
            }
        }

        private void DisposePanelDiscoverer()
        {
            if (m_panelDiscoverer == null)
                return;

            lock (m_panelDiscovererLock)
            {
                if (m_panelDiscoverer == null)
                    return;

                // The ids came from this discoverer, so they are dropped together with it.
                m_existingPanelIdsOnGimp.Clear();
                m_panelDiscoverer.PanelDiscovered -= OnPanelDiscovered;
                m_panelDiscoverer.Dispose();
                m_panelDiscoverer = null;
            }
        }

        /// <summary>
        /// Iterates over a snapshot of the keys, so removals made during the loop do not affect it.
        /// A key removed meanwhile makes the indexer throw, and that exception goes to
        /// handleException.
        /// </summary>
        private void ExecuteOnAllDrivers(Action<Driver> actionOnDriver,
            Action<Exception, string> handleException = null)
        {
            foreach (var panelId in m_drivers.Keys.ToList())
                ExecuteOnDriverAndRemoveIfItsBeenDisposed(panelId, actionOnDriver, ex =>
                {
                    handleException?.Invoke(ex, panelId);
                });
        }

        /// <summary>
        /// Starts the action on every driver before awaiting any of them, then awaits them all
        /// together. With no drivers it returns an already completed task.
        /// </summary>
        private Task ExecuteOnAllDrivers(Func<Driver, Task> actionOnDriver,
            Action<Exception, string> handleException = null)
        {
            var driverTasks = new List<Task>();

            foreach (var panelId in m_drivers.Keys.ToList())
                driverTasks.Add(ExecuteOnDriverAndRemoveIfItsBeenDisposed(panelId, actionOnDriver, ex =>
                {
                    handleException?.Invoke(ex, panelId);
                }));

            if (!driverTasks.Any())
                return Task.CompletedTask;

            return Task.WhenAll(driverTasks);
        }

        /// <summary>
        /// An ObjectDisposedException removes the driver's entry without reporting it. Other
        /// exceptions go to the handler and are dropped when no handler is given.
        /// </summary>
        private void ExecuteOnDriverAndRemoveIfItsBeenDisposed(string panelId,
            Action<Driver> action, Action<Exception> handleException = null)
        {
            try
            {
                action.Invoke(m_drivers[panelId]);
            }
            catch (ObjectDisposedException)
            {
                m_drivers.TryRemove(panelId, out _);
            }
            catch (Exception ex)
            {
                handleException?.Invoke(ex);
            }
        }

        /// <summary>
        /// Unlike the synchronous overload, this one rethrows when no handler is given.
        /// OnPanelDiscovered relies on that to collect the failures.
        /// </summary>
        private async Task ExecuteOnDriverAndRemoveIfItsBeenDisposed(string panelId,
            Func<Driver, Task> action, Action<Exception> handleException = null)
        {
            try
            {
                await action.Invoke(m_drivers[panelId]);
            }
            catch (ObjectDisposedException)
            {
                m_drivers.TryRemove(panelId, out _);
            }
            catch (Exception ex)
            {
                if (handleException == null)
                    throw;

                handleException.Invoke(ex);
            }
        }

        /// <summary>
        /// The manager gets the current client manager and the Authenticated and
        /// AuthenticationFailed callbacks. Its Completed event restarts it, so authentication keeps
        /// running until the manager is disposed.
        /// </summary>
        private void InitializeAuthenticationManager()
        {
            if (m_authenticationManager != null)
                return;

            lock (m_authenticationManagerLock)
            {
                if (m_authenticationManager != null)
                    return;

                m_authenticationManager = new AuthenticationManager(m_intrusionManager.LoggerFactory,
                    m_gimpClientManager,
                    Authenticated, AuthenticationFailed);

                m_authenticationManager.Completed += OnAuthenticationManagerCompleted;
                m_authenticationManager.Start();
            }
        }

        /// <summary>
        /// Nothing is built while no connection info is stored. Both failure events are subscribed
        /// before the credentials are set on the new client.
        /// </summary>
        private void InitializeGimpClientManager()
        {
            if (m_gimpClientManager != null)
                return;

            lock (m_gimpClientManagerLock)
            {
                if (m_gimpClientManager != null)
                    return;

                if (m_accessControlUnitInfo != null)
                {
                    m_gimpClientManager = new GimpClientManager(m_intrusionManager.LoggerFactory,
                        FixUrl(m_accessControlUnitInfo.EndPointConnection.Hostname),
                        m_accessControlUnitInfo.CertificateId);

                    m_gimpClientManager.ClientRequestFailed += OnGimpClientManagerRequestFailed;
                    m_gimpClientManager.UnauthorizedClientRequest += OnGimpUnauthorizedClientRequest;

                    m_gimpClientManager.SetCredentials(m_accessControlUnitInfo.EndPointConnection.UserName,
                        m_accessControlUnitInfo.EndPointConnection.Password);
                }
            }
        }

        #region Authentication Manager Events

        /// <summary>
        /// Restarts the manager every time it completes. A restart failure is logged at debug level
        /// and swallowed. The method returns a completed task because the event expects a Task.
        /// </summary>
        private Task OnAuthenticationManagerCompleted(object source, EventArgs args)
        {
            try
            {
                m_logger?.TraceWarning("Authentication manager is stopped but we still need the authentication to work. Restarting the authentication manager.");
                m_authenticationManager.Restart();
            }
            catch (Exception ex)
            {
                m_logger?.TraceDebug(ex, "failed to restart the authentication manager");
            }
            return Task.CompletedTask;
        }

        #endregion

        #region Gimp Client Manager Events

        /// <summary>
        /// Both client failure events lead to ConnectionLost. It keeps this client manager and
        /// rebuilds only authentication and discovery.
        /// </summary>
        private async Task OnGimpClientManagerRequestFailed(object sender, EventArgs eventArgs)
        {
            m_logger.TraceDebug("Informed that the gimp client is no longer connected.");
            await ConnectionLost();
        }

        private async Task OnGimpUnauthorizedClientRequest(object sender, EventArgs eventArgs)
        {
            m_logger.TraceDebug("Informed that a gimp client request was unauthorized.");
            await ConnectionLost();
        }

        #endregion

        #region Panel Discoverer Events

        /// <summary>
        /// Splits the drivers by the reported ids. If {A, B} is reported and drivers exist for {B,
        /// C}, B is told its panel was discovered and C that its panel was removed. A is only
        /// stored for a driver created later. Failures from any driver surface through WhenAll and
        /// are logged by the catch below.
        /// </summary>
        private async Task OnPanelDiscovered(object sender, PanelDiscoveredEventArgs args)
        {
            try
            {
                m_existingPanelIdsOnGimp.Clear();
                m_existingPanelIdsOnGimp.AddRange(args.PanelIds);

                var existingDriverPanelIds = args.PanelIds.Intersect(m_drivers.Keys).ToList();
                var driversOrphaned = m_drivers.Keys.Except(existingDriverPanelIds).ToList();

                var tasks = new List<Task>();

                foreach (var panelId in existingDriverPanelIds)
                {
                    // Checked again because the map can change while the lists above are being
                    // built.
                    if (m_drivers.ContainsKey(panelId))
                        tasks.Add(ExecuteOnDriverAndRemoveIfItsBeenDisposed(panelId, async d => { await d.PanelDiscovered(); }));
                }

                foreach (var panelId in driversOrphaned)
                {
                    if (m_drivers.ContainsKey(panelId))
                        tasks.Add(ExecuteOnDriverAndRemoveIfItsBeenDisposed( panelId,
                            async d => { await d.PanelWasRemovedFromGimp(); }));
                }

                if (tasks.Any())
                    await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                m_logger.TraceError(ex, "Failed to process discovered panels");
            }
        }

        /// <summary>
        /// The discoverer is seeded with the panel ids of the current drivers, the shared client
        /// manager and the unit's serial. It reads m_accessControlUnitInfo, so that info must be
        /// set.
        /// </summary>
        private void StartPanelDiscoverer()
        {
            if (m_panelDiscoverer != null)
                return;

            lock (m_panelDiscovererLock)
            {
                if (m_panelDiscoverer != null)
                    return;

                var panelIds = m_drivers.Keys.ToList();

                m_panelDiscoverer = new PanelDiscoverer(m_intrusionManager,
                    panelIds, m_gimpClientManager, m_accessControlUnitInfo.AccessControlUnitSerial);

                m_panelDiscoverer.PanelDiscovered += OnPanelDiscovered;
                m_panelDiscoverer.Start();
            }
        }

        #endregion
    }
}
