/*
 * Builds everything a test needs around the extension: a GimpServer reached through the hostname
 * with user operator and password secret, one panel PANEL-1 under serial AC-1, a role whose engine
 * holds an access control Unit named AC-1, and an extension. StartAsync stores settings that point
 * at that server and initializes the extension. EnrolAsync then creates the driver and its
 * IntrusionUnit, and StartRunningAsync does both and waits for Running. Unit and Driver stay null
 * until EnrolAsync runs, so waits on the unit and diagnostic checks must come after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Lantedor.IntrusionDetection.Gimp.Client;
using Lantedor.IntrusionExtensions.ICT.Common;
using Lantedor.IntrusionExtensions.ICT.Common.Xml;
using Lantedor.Sdk;
using Lantedor.Sdk.Entities;
using Lantedor.Sdk.Intrusion;
using Xunit;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Tests
{
    /// <summary>
    /// Does the host's part for a test: a GIMP service of its own, the role, the extension and one
    /// panel enrolled the way the host enrols it.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// This one serial names the access control Unit, the panel on the server, the enrollment
        /// and the settings, so all four agree.
        /// </summary>
        public const string Serial = "AC-1";
        public const string PanelId = "PANEL-1";

        private readonly string m_hostname;

        /// <summary>
        /// hostname both addresses the GimpServer and becomes the endpoint Hostname in Settings,
        /// which is how the extension is pointed at this host's server.
        /// </summary>
        public TestHost(string hostname)
        {
            m_hostname = hostname;
            Gimp = new GimpServer($"https://{hostname}/", "operator", "secret");
            Panel = Gimp.AddPanel(PanelId, Serial);
            // Role is set by its property initializer before this body runs, so its engine is
            // ready here.
            AccessControlUnit = Role.Engine.Add(new Unit { Name = Serial });
        }

        public IntrusionDetectionRole Role { get; } = new IntrusionDetectionRole();

        public GimpServer Gimp { get; }

        public GimpPanel Panel { get; }

        public Unit AccessControlUnit { get; }

        public ICTIntrusionRoleExtension Extension { get; } = new ICTIntrusionRoleExtension();

        public IntrusionUnit Unit { get; private set; }

        public IntrusionUnitDriver Driver { get; private set; }

        /// <summary>
        /// With no argument, the extra settings enroll PANEL-1 under AC-1. Any other text, valid or
        /// not, is passed through unchanged.
        /// </summary>
        public static AddIntrusionUnitInfo Enrollment(string extraSettings = null)
        {
            return new AddIntrusionUnitInfo
            {
                ExtraSettings = extraSettings ?? new EnrollmentXml { PanelId = PanelId, AccessControlUnitSerialNumber = Serial }.Serialize(),
                IpEndPoint = new IPEndPoint(IPAddress.Loopback, 4443),
                Product = "Panel model"
            };
        }

        public static async Task WaitUntil(Func<Task<bool>> condition, string what)
        {
            // Makes up to 300 tries 100 ms apart, about 30 seconds in all. The condition is then
            // checked once more, so a late success still passes and a failure reports what.
            for (var i = 0; i < 300 && !await condition(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(await condition(), what);
        }

        public Task WaitUntil(EntityState state)
        {
            // Reads Unit, so EnrolAsync must have run first.
            return WaitUntil(() => Task.FromResult(Unit.RunningState == state), $"unit {state}");
        }

        /// <summary>
        /// password defaults to the one the GimpServer was created with; any other value makes
        /// authentication fail.
        /// </summary>
        public ExtensionXml Settings(string password = "secret")
        {
            var settings = new ExtensionXml();
            settings.AccessControlUnits.Add(new AccessControlUnitInfoXml
            {
                AccessControlUnit = AccessControlUnit.Guid,
                AccessControlUnitSerial = Serial,
                CertificateId = "certificate",
                EndPointConnection = new EndPointConnectionXml { Hostname = m_hostname, UserName = "operator", Password = password }
            });
            return settings;
        }

        public async Task StartAsync(string password = "secret")
        {
            // Settings are stored before InitializeAsync, so the extension reads them instead of
            // writing defaults.
            await Role.SetRoleExtensionSettings(Constants.ExtensionId, Settings(password).Serialize());
            Assert.True(await Extension.InitializeAsync(Guid.NewGuid(), Role));
        }

        public async Task EnrolAsync()
        {
            // The driver is created before its IntrusionUnit exists. The unit is added afterwards,
            // named after the panel, and InitializeAsync then writes the enrolled values onto it.
            Driver = await Extension.CreateDriver(Enrollment());
            Unit = Role.Engine.Add(new IntrusionUnit { Name = PanelId });
            Assert.True(await Driver.InitializeAsync(Unit.Guid, Role));
        }

        public async Task StartRunningAsync()
        {
            await StartAsync();
            await EnrolAsync();
            await WaitUntil(EntityState.Running);
        }

        public async Task<bool> HasDiagnostic(string message, UnitDiagnosticResult result)
        {
            return (await Driver.DiagnoseUnit()).Any(item => item.Message == message && item.Result == result);
        }

        public Task WaitForDiagnostic(string message, UnitDiagnosticResult result)
        {
            return WaitUntil(() => HasDiagnostic(message, result), message);
        }

        public T Add<T>(T entity) where T : Entity
        {
            return Role.Engine.Add(entity);
        }

        public void Dispose()
        {
            // Disposes the extension first, then the server.
            Extension.Dispose();
            Gimp.Dispose();
        }
    }
}
