/*
 * Keeps one UnitDriver per access control unit serial and routes intrusion panel driver creation
 * to the matching UnitDriver. InitializeAsync subscribes to settings changes, loads the extension
 * XML (or writes defaults), and ParseNewExtensionXml reconciles the driver dictionary with it.
 * Each later settings change runs the same reconciliation. CreateDriver and RecreateDriver find or
 * add a UnitDriver under the shared lock, then await panel driver work outside it. InitializeAsync
 * must run before driver creation, because the manager wrapper handed to every UnitDriver is only
 * set there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.IntrusionExtensions.ICT.Common;
using Lantedor.IntrusionExtensions.ICT.Common.Extensions;
using Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper.Intrusion;
using Lantedor.IntrusionExtensions.ICT.Common.Xml;
using Lantedor.IntrusionExtensions.ICT.Driver.Properties;
using Lantedor.Sdk;
using Lantedor.Sdk.Diagnostics.Logging.Core;
using Lantedor.Sdk.Entities;
using Lantedor.Sdk.Intrusion;
using Lantedor.Sdk.Intrusion.Interfaces;
using Logger = Lantedor.Sdk.Diagnostics.Logging.Core.Logger;

namespace Lantedor.IntrusionExtensions.ICT.Driver
{
    public class ICTIntrusionRoleExtension : IntrusionRoleExtension, IDisposable
    {
        private readonly Logger m_logger;
        /// <summary>
        /// Serializes changes to m_unitDriversByAcUnitSerial from ParseNewExtensionXml,
        /// CreateDriver and RecreateDriver, which can run on different threads.
        /// </summary>
        private readonly object m_extensionLock = new object();
        /// <summary>
        /// Keyed by access control unit serial. A driver that was terminated but could not be
        /// disposed stays here under its key.
        /// </summary>
        private readonly Dictionary<string, UnitDriver> m_unitDriversByAcUnitSerial = new Dictionary<string, UnitDriver>();
        /// <summary>
        /// Null until InitializeAsync runs, and passed unchanged into every UnitDriver constructor.
        /// </summary>
        private IIntrusionManagerWrapper m_intrusionManagerWrapper;
        /// <summary>
        /// Makes repeated Dispose calls, including from the finalizer after a manual Dispose,
        /// return at once.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Get the unique identifier for this role extension. This unique identifier has to be unique and cannot
        /// change between sessions.
        /// </summary>
        public override Guid ExtensionId => Constants.ExtensionId;

        /// <summary>
        /// Get the certificate application ids handled by this role extension.
        /// </summary>
        public override List<string> ApplicationId { get; } = new List<string>()
        {
            Constants.CertificateApplicationId
        };

        /// <see cref="ICTIntrusionRoleExtension"/>
        public ICTIntrusionRoleExtension()
        {
            m_logger = Logger.CreateClassLogger(typeof(ICTIntrusionRoleExtension));
        }

        /// <see cref="IDisposable.Dispose"/>
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from calling Dispose(false) on an object that is already cleaned
            // up.
            GC.SuppressFinalize(this);
        }

        /// <see cref="IDisposable.Dispose"/>
        ~ICTIntrusionRoleExtension()
        {
            // On this path no drivers are disposed and the event stays subscribed; only the
            // disposed flag is set.
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_isDisposed)
            {
                return;
            }

            m_logger.TraceInformation($"{nameof(Dispose)}({nameof(disposing)}={disposing})");
            if (disposing)
            {
                // Walks a snapshot of the values. A throwing driver is logged so the rest are
                // still disposed. The dictionary itself is not cleared.
                foreach (var unitDriver in m_unitDriversByAcUnitSerial.Values.ToList())
                {
                    try
                    {
                        unitDriver?.Dispose();
                    }
                    catch (Exception e)
                    {
                        m_logger.TraceWarning(e, "exception in dispose");
                    }
                }

                // Without this the manager would keep calling OnRoleExtensionSettingsChanged on a
                // disposed instance.
                IntrusionManager.RoleExtensionSettingsChanged -= OnRoleExtensionSettingsChanged;
            }

            m_isDisposed = true;
        }

        private void OnRoleExtensionSettingsChanged(object sender, ExtensionSettingsEventArgs e)
        {
            // The event is raised for every extension's settings, so only changes for this
            // ExtensionId go further.
            if (e.Extension != Constants.ExtensionId)
            {
                return;
            }

            // Empty settings leave the current drivers untouched instead of being read as a list
            // with no units.
            if (string.IsNullOrEmpty(e.Settings))
            {
                return;
            }

            var newXml = ExtensionXml.Deserialize(e.Settings);
            // Unreadable XML is only logged; the existing drivers keep running with their old
            // settings.
            if (newXml is null)
            {
                m_logger.TraceWarning($"Failed to deserialize the {nameof(ExtensionXml)}:\n{e.Settings}");
                return;
            }

            m_logger.TraceDebug($"New extension settings:\n{newXml}\n");
            ParseNewExtensionXml(newXml);
        }

        /// <see cref="IntrusionRoleExtension.CreateDriver"/>.
        public async override Task<IntrusionUnitDriver> CreateDriver(AddIntrusionUnitInfo addUnitInfo)
        {
            try
            {
                // Any exception in this method, from deserialization, lookup or panel creation, is
                // logged and turns into a null result.
                var enrollmentXml = EnrollmentXml.Deserialize(addUnitInfo.ExtraSettings);
                m_logger.TraceDebug($"Asked to create a driver with following parameters:\n{enrollmentXml}");

                UnitDriver unitDriver;
                lock (m_extensionLock)
                {
                    // A serial missing from the settings gets a new UnitDriver here with no
                    // UpdateConnectionInformation or Start call, unlike those made in
                    // ParseNewExtensionXml.
                    if (false == m_unitDriversByAcUnitSerial.ContainsKey(enrollmentXml.AccessControlUnitSerialNumber))
                    {
                        m_logger.TraceWarning($"Could not find the unit matching the access control unit serial {enrollmentXml.AccessControlUnitSerialNumber} a new one will be created");
                        m_unitDriversByAcUnitSerial.Add(enrollmentXml.AccessControlUnitSerialNumber, new UnitDriver(m_intrusionManagerWrapper, IntrusionManager.Engine, enrollmentXml.AccessControlUnitSerialNumber));
                    }

                    unitDriver = m_unitDriversByAcUnitSerial[enrollmentXml.AccessControlUnitSerialNumber];
                }

                // Awaited outside the lock because a lock body cannot contain await; the driver
                // reference was taken while the lock was held.
                return await unitDriver.CreatePanelDriver(addUnitInfo);
            }
            catch (Exception e)
            {
                m_logger.TraceError(e, "Failed to create the driver.");
            }

            return null;
        }

        /// <see cref="IntrusionRoleExtension.InitializeAsync"/>.
        public override async Task<bool?> InitializeAsync(Guid role, IIntrusionManager manager)
        {
            m_logger.TraceDebug($"{nameof(InitializeAsync)}() *** extension version: {typeof(ICTIntrusionRoleExtension).Assembly.GetName().Version} *** =>");

            try
            {
                // Runs first because the following lines read IntrusionManager.
                await base.InitializeAsync(role, manager);

                // Sets default culture
                Resources.Culture = CultureInfo.CurrentUICulture;

                // Must exist before ParseNewExtensionXml, which builds UnitDrivers with this
                // wrapper.
                m_intrusionManagerWrapper = new ScIntrusionManagerWrapper(IntrusionManager);
                // Subscribing before the settings are read means a change made in between is still
                // delivered. The lock in ParseNewExtensionXml keeps that handler from overlapping
                // the initial parse.
                IntrusionManager.RoleExtensionSettingsChanged += OnRoleExtensionSettingsChanged;

                var xmlObj = ExtensionXml.Deserialize(IntrusionManager.GetRoleExtensionSettings(ExtensionId));
                // Missing or unreadable settings are replaced by a default ExtensionXml, which is
                // also saved so the stored settings match.
                if (xmlObj is null)
                {
                    m_logger.TraceDebug("ExtensionXml is null, setting the extension to the default values");
                    xmlObj = new ExtensionXml();
                    await IntrusionManager.SetRoleExtensionSettings(ExtensionId, xmlObj.Serialize());
                }

                ParseNewExtensionXml(xmlObj);
            }
            catch (Exception e)
            {
                m_logger.TraceFatal(e, "exception in initialize");
                // Logged as fatal and rethrown, so true is returned only when every step
                // succeeded.
                throw;
            }

            m_logger.TraceDebug($"{nameof(InitializeAsync)}() <=");
            return true;
        }

        /// <see cref="IntrusionRoleExtension.IsUnitAlreadyEnrolledAsync"/>.
        public override async Task<bool?> IsUnitAlreadyEnrolledAsync(List<Guid> unitGuids, AddIntrusionUnitInfo addUnitInfo)
        {
            var extraEnrollmentSettings = EnrollmentXml.Deserialize(addUnitInfo.ExtraSettings);
            var intrusionUnitEntities = await IntrusionManager.Engine.GetEntitiesAsync<IntrusionUnit>(unitGuids);

            // True if any loaded unit's Id equals the PanelId from the enrollment XML. An empty
            // unitGuids list gives false.
            return intrusionUnitEntities.Any(x => x.Id.Equals(extraEnrollmentSettings.PanelId));
        }

        /// <see cref="IntrusionRoleExtension.RecreateDriver"/>.
        public override async Task<IntrusionUnitDriver> RecreateDriver(Guid unitGuid)
        {
            var unit = await IntrusionManager.Engine.GetEntityAsync<IntrusionUnit>(unitGuid);
            // The unit's own XML names the linked serial that picks the UnitDriver. Failures up to
            // the try block reach the caller, unlike the ones after it.
            var xmlObj = UnitXml.Deserialize(unit.ExtensionXml);
            IntrusionUnitDriver driver = null;
            UnitDriver unitDriver;
            lock (m_extensionLock)
            {
                if (false == m_unitDriversByAcUnitSerial.ContainsKey(xmlObj.LinkedAccessControlUnitSerialNumber))
                {
                    m_logger.TraceDebug($"No unit driver match the {nameof(xmlObj.LinkedAccessControlUnitSerialNumber)}: {xmlObj.LinkedAccessControlUnitSerialNumber}, creating one");
                    m_unitDriversByAcUnitSerial.Add(xmlObj.LinkedAccessControlUnitSerialNumber, new UnitDriver(m_intrusionManagerWrapper, IntrusionManager.Engine, xmlObj.LinkedAccessControlUnitSerialNumber));
                }

                unitDriver = m_unitDriversByAcUnitSerial[xmlObj.LinkedAccessControlUnitSerialNumber];
            }

            try
            {
                driver = await unitDriver.ReCreatePanelDriver(unit.Id);
                // Both false and null from InitializeAsync count as failure and go to the catch.
                if (await driver.InitializeAsync(unitGuid, IntrusionManager) != true)
                {
                    throw new InvalidOperationException("The recreated driver failed to initialize.");
                }
            }
            catch (Exception e)
            {
                m_logger.TraceError(e, "Failed to recreate the driver, enabling deletion on the intrusion unit.");
                // The host gets no driver, so the one that failed is released here.
                driver?.Dispose();
                driver = null;
                // With no working driver the unit would stay locked against deletion, so the lock
                // is lifted and null is returned.
                await RemoveDisableDeleteCapabilityFromUnit(unit);
            }

            return driver;
        }

        /// <see cref="IntrusionRoleExtension.TestUnitConnection"/>.
        public override Task<bool> TestUnitConnection(AddIntrusionUnitInfo addUnitInfo, CancellationToken ct)
        {
            // Always reports success without contacting the unit.
            return Task.FromResult(true);
        }

        private void ParseNewExtensionXml(ExtensionXml xmlObj)
        {
            try
            {
                // Settings can arrive from the RoleExtensionSettingsChanged event and from
                // InitializeAsync. The lock keeps the two from changing the dictionary at the same
                // time. CreateDriver and RecreateDriver take it too when they change the same
                // dictionary.
                lock (m_extensionLock)
                {
                    // Ensure we always have the same drivers Id.
                    // Removes all the drivers that are no longer configured.
                    foreach(var currentConnection in m_unitDriversByAcUnitSerial.Keys.ToList())
                    {
                        // Matches with string.Equals, which is ordinal and case sensitive, so
                        // serials differing only in case count as different units.
                        var acUnitInfo = xmlObj.AccessControlUnits.FirstOrDefault(xml => xml.AccessControlUnitSerial.Equals(currentConnection));
                        if (!(acUnitInfo is null))
                        {
                            // Start runs only when UpdateConnectionInformation returns true; on
                            // false the driver is left as it was.
                            if (m_unitDriversByAcUnitSerial[currentConnection].UpdateConnectionInformation(acUnitInfo))
                            {
                                m_unitDriversByAcUnitSerial[currentConnection].Start();
                            }
                        }
                        else
                        {
                            m_logger.TraceDebug($"Terminating unit driver for {currentConnection}");
                            // A driver that cannot be disposed now is only terminated and kept
                            // under its key. A later CreateDriver or RecreateDriver for that
                            // serial gets this same instance back.
                            if (m_unitDriversByAcUnitSerial[currentConnection].CanBeSafelyDisposed)
                            {
                                m_unitDriversByAcUnitSerial[currentConnection].Dispose();
                                m_unitDriversByAcUnitSerial.Remove(currentConnection);
                            }
                            else
                            {
                                m_unitDriversByAcUnitSerial[currentConnection].Terminate();
                            }
                        }
                    }

                    // The second pass adds serials that appear only in the new XML. If the XML
                    // lists a serial twice, the first entry adds it and the second is skipped as
                    // already present.
                    foreach (var connection in xmlObj.AccessControlUnits)
                    {
                        if (!m_unitDriversByAcUnitSerial.ContainsKey(connection.AccessControlUnitSerial))
                        {
                            m_logger.TraceDebug($"Creating a new unit driver linked to ac unit serial {connection.AccessControlUnitSerial} (GUID={connection.AccessControlUnit})");
                            m_unitDriversByAcUnitSerial.Add(connection.AccessControlUnitSerial, new UnitDriver(m_intrusionManagerWrapper, IntrusionManager.Engine, connection.AccessControlUnitSerial));
                            if (m_unitDriversByAcUnitSerial[connection.AccessControlUnitSerial].UpdateConnectionInformation(connection))
                            {
                                m_unitDriversByAcUnitSerial[connection.AccessControlUnitSerial].Start();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Drivers handled before the exception keep their changes, while later entries in
                // the XML are left unprocessed.
                m_logger.TraceError(e, $"Failed to parse the new xml\n{xmlObj}");
            }
        }

        private async Task RemoveDisableDeleteCapabilityFromUnit(IntrusionUnit unit)
        {
            m_logger.TraceDebug($"Enabling delete on the unit: {unit}");
            var newCapabilities = unit.Capabilities;
            // Clears only the LockToCreation bit. For example, LockToCreation | X becomes X, and
            // every other flag is kept.
            newCapabilities &= ~IntrusionUnitCapabilities.LockToCreation;
            // Sends the full recomputed capability set for the unit, not just the cleared bit.
            await IntrusionManager.IntrusionUnitUpdater.UpdateCapabilities(unit.Guid, newCapabilities);
        }
    }
}
