/*
 * Each test brings a unit to Running, then breaks one thing on its GimpServer or panel and waits
 * for the matching Failure diagnostic and Offline. Where the break can be undone, it waits again
 * for Running.
 */
using System.Threading.Tasks;
using Lantedor.Sdk;
using Lantedor.Sdk.Intrusion;
using Xunit;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Tests
{
    /// <summary>
    /// Changes of the panel on GIMP, which the driver sees at its next poll.
    /// </summary>
    public class PanelStateTests
    {
        [Fact]
        public async Task PanelRemovedFromGimp_GoesOfflineAndReturnsWhenAddedBack()
        {
            using (var host = new TestHost("panel-removed"))
            {
                await host.StartRunningAsync();

                host.Gimp.RemovePanel(TestHost.PanelId);

                await host.WaitForDiagnostic("{0} was not found.", UnitDiagnosticResult.Failure);
                await host.WaitUntil(EntityState.Offline);

                // Adds the panel back with the same id and serial. After recovery, the unit is
                // also expected to carry the RemoveFromSystem capability.
                host.Gimp.AddPanel(TestHost.PanelId, TestHost.Serial);

                await host.WaitUntil(EntityState.Running);
                Assert.True(host.Unit.Capabilities.HasFlag(IntrusionUnitCapabilities.RemoveFromSystem));
            }
        }

        [Fact]
        public async Task PanelNotRunning_GoesOfflineAndReturnsWhenItRuns()
        {
            using (var host = new TestHost("panel-stopped"))
            {
                await host.StartRunningAsync();

                // The panel's own running flag gives a different diagnostic from a panel that is
                // missing from the server.
                host.Panel.IsRunning = false;

                await host.WaitForDiagnostic("The system is not running.", UnitDiagnosticResult.Failure);
                await host.WaitUntil(EntityState.Offline);

                host.Panel.IsRunning = true;

                await host.WaitUntil(EntityState.Running);
            }
        }

        [Fact]
        public async Task CredentialsChangedOnGimp_LoseTheConnection()
        {
            using (var host = new TestHost("connection-lost"))
            {
                await host.StartRunningAsync();

                // The stored credentials no longer match the server. No corrected settings are
                // stored, so the unit stays Offline and the authentication success item is
                // expected to be gone.
                host.Gimp.Password = "changed";

                await host.WaitForDiagnostic("Unable to parse the connection string.", UnitDiagnosticResult.Failure);
                await host.WaitUntil(EntityState.Offline);
                Assert.False(await host.HasDiagnostic("Authentication was successful.", UnitDiagnosticResult.Success));
            }
        }
    }
}
