/*
 * Drives ICTIntrusionRoleExtension and its drivers through TestHost in the host's order: store
 * settings in the role, initialize the extension, create a driver from an enrollment, initialize
 * it on an IntrusionUnit, then watch the unit's RunningState and the driver's diagnostics. Each
 * test builds its own TestHost with its own hostname, GimpServer, role and engine. The driver
 * changes the unit's state asynchronously, so most checks poll through TestHost.WaitUntil, which
 * allows each state about 30 seconds. Diagnostics are matched by exact text and result, with any
 * {0} placeholder left as it stands.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Lantedor.IntrusionExtensions.ICT.Common;
using Lantedor.IntrusionExtensions.ICT.Common.Xml;
using Lantedor.Sdk;
using Lantedor.Sdk.Actions;
using Lantedor.Sdk.Entities;
using Lantedor.Sdk.Intrusion;
using Lantedor.Sdk.Intrusion.Enumerations;
using Xunit;
using SdkAction = Lantedor.Sdk.Actions.Action;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Tests
{
    /// <summary>
    /// The extension's jobs, driven the way the host drives them.
    /// </summary>
    public class ExtensionJobTests
    {
        [Fact]
        public async Task Start_WithoutStoredSettings_WritesDefaultSettings()
        {
            // A new role holds no settings, so initialization has to write defaults; these must
            // deserialize to an ExtensionXml with no access control units.
            var role = new IntrusionDetectionRole();
            using (var extension = new ICTIntrusionRoleExtension())
            {
                Assert.True(await extension.InitializeAsync(Guid.NewGuid(), role));

                var settings = ExtensionXml.Deserialize(role.GetRoleExtensionSettings(Constants.ExtensionId));
                Assert.NotNull(settings);
                Assert.Empty(settings.AccessControlUnits);
            }
        }

        [Fact]
        public async Task Enrol_WritesTheUnitAndRecognisesEnrolledPanels()
        {
            using (var host = new TestHost("enrol"))
            {
                await host.StartAsync();
                var enrolled = host.Add(new IntrusionUnit { Id = TestHost.PanelId });
                var other = host.Add(new IntrusionUnit { Id = "PANEL-2" });
                // Only Id is set on these units: the enrollment names PANEL-1, so a list holding
                // only PANEL-2 gives false, and adding the PANEL-1 unit gives true.
                Assert.False(await host.Extension.IsUnitAlreadyEnrolledAsync(new List<Guid> { other.Guid }, TestHost.Enrollment()));
                Assert.True(await host.Extension.IsUnitAlreadyEnrolledAsync(new List<Guid> { other.Guid, enrolled.Guid }, TestHost.Enrollment()));

                // A unit the host no longer holds cannot be written, so initialization fails.
                var orphan = await host.Extension.CreateDriver(TestHost.Enrollment());
                Assert.False(await orphan.InitializeAsync(Guid.NewGuid(), host.Role));
                // A driver that failed to initialize still answers DiagnoseUnit and reports that
                // failure as a Failure item.
                Assert.Contains(await orphan.DiagnoseUnit(), item => item.Message == "The driver failed to initialize." && item.Result == UnitDiagnosticResult.Failure);

                await host.EnrolAsync();

                // These values come from TestHost.Enrollment: its IpEndPoint gives the loopback
                // address and port 4443, and its Product gives the model. Driver.InitializeAsync
                // writes them onto a unit that was created with only a Name.
                Assert.Equal(IPAddress.Loopback, host.Unit.IpAddress);
                Assert.Equal(4443, host.Unit.CommandPort);
                Assert.Equal("Panel model", host.Unit.Model);
                Assert.Equal(TestHost.PanelId, host.Unit.Id);
                Assert.True(host.Unit.Capabilities.HasFlag(IntrusionUnitCapabilities.LockToCreation));
                // The unit's ExtensionXml records the serial of the access control unit the panel
                // was enrolled under.
                Assert.Equal(TestHost.Serial, UnitXml.Deserialize(host.Unit.ExtensionXml).LinkedAccessControlUnitSerialNumber);

                // If the extra settings are not EnrollmentXml, CreateDriver returns null instead
                // of throwing.
                Assert.Null(await host.Extension.CreateDriver(TestHost.Enrollment("not xml")));
            }
        }

        [Fact]
        public async Task Discovery_StartsTheCoreOfAnEnrolledPanel()
        {
            using (var host = new TestHost("discovery"))
            {
                await host.StartRunningAsync();

                // StartRunningAsync has already waited for Running. These items record the steps
                // that led there: authentication, finding the panel and activation.
                Assert.True(await host.HasDiagnostic("Authentication was successful.", UnitDiagnosticResult.Success));
                Assert.True(await host.HasDiagnostic("{0} was found.", UnitDiagnosticResult.Success));
                Assert.True(await host.HasDiagnostic("The driver is active.", UnitDiagnosticResult.Success));
            }
        }

        [Fact]
        public async Task AreaAndInputActions_ChangeThePanel()
        {
            using (var host = new TestHost("actions"))
            {
                await host.StartRunningAsync();
                var area = host.Add(new IntrusionArea { PhysicalName = "Area1" }).Guid;
                var input = host.Add(new AlarmPanelInputDevice { PhysicalName = "Input1" }).Guid;

                // Adds the single recipient and requires ExecuteAction to report success, so a
                // false result fails the test at that action.
                async Task Execute(SdkAction action, Guid recipient)
                {
                    action.AllRecipients.Add(recipient);
                    Assert.True(await host.Driver.ExecuteAction(action));
                }

                // Each option is set away from its enum default (Master, Delayed, Normal, delay
                // 0), so the area text shows that all four reached the panel.
                var arming = new ArmingData { Scope = ArmingScope.Perimeter, Timing = ArmingTiming.Custom, Type = ArmingType.Forced, CustomDelay = 30 };
                await Execute(new ArmIntrusionAreaAction { ArmingData = arming }, area);
                // The panel keys areas and inputs by the entities' PhysicalName.
                Assert.Equal("Armed Perimeter Custom Forced 30s", host.Panel.Areas["Area1"]);
                // Each later action replaces the area's text, so every step checks only the newest
                // state.
                await Execute(new DisarmIntrusionAreaAction(), area);
                Assert.Equal("Disarmed", host.Panel.Areas["Area1"]);
                await Execute(new TriggerIntrusionAlarmAction(), area);
                Assert.Equal("Alarm", host.Panel.Areas["Area1"]);
                await Execute(new SilenceIntrusionAreaAlarmAction(), area);
                Assert.Equal("Silenced", host.Panel.Areas["Area1"]);
                await Execute(new AcknowledgeIntrusionAreaAlarmAction(), area);
                Assert.Equal("Acknowledged", host.Panel.Areas["Area1"]);
                await Execute(new BypassInputAction(), input);
                Assert.Contains("Input1", host.Panel.BypassedInputs);
                await Execute(new UnbypassInputAction(), input);
                Assert.DoesNotContain("Input1", host.Panel.BypassedInputs);

                // This has the arm ActionType but is a plain Action, not an
                // ArmIntrusionAreaAction, so it carries no ArmingData. The driver is expected to
                // refuse it and return false.
                var mismatched = new SdkAction(ActionType.ArmAlarmPanelArea);
                mismatched.AllRecipients.Add(area);
                Assert.False(await host.Driver.ExecuteAction(mismatched));
            }
        }

        [Fact]
        public async Task TriggerOutput_WithPulse_TurnsTheOutputOnThenOff()
        {
            using (var host = new TestHost("outputs"))
            {
                await host.StartRunningAsync();
                var output = host.Add(new AlarmPanelOutputDevice { PhysicalName = "Output1" });
                // A one-second Pulse: the output should go on and then back off about a second
                // later, so the two states are awaited in that order.
                var pulse = host.Add(new OutputBehavior { Type = OutputBehaviorType.Pulse, Duration = TimeSpan.FromSeconds(1) });
                var action = new TriggerOutputAction { OutputBehavior = pulse.Guid };
                action.AllRecipients.Add(output.Guid);

                Assert.True(await host.Driver.ExecuteAction(action));

                Task<bool> OutputIs(bool on)
                {
                    // Outputs is read under a lock on the panel object. A missing key makes the
                    // check false for both on and off.
                    lock (host.Panel)
                    {
                        return Task.FromResult(host.Panel.Outputs.TryGetValue("Output1", out var active) && active == on);
                    }
                }

                await TestHost.WaitUntil(() => OutputIs(true), "output on");
                await TestHost.WaitUntil(() => OutputIs(false), "output off");
            }
        }

        [Fact]
        public async Task WrongPassword_FailsAuthenticationUntilTheSettingsAreCorrected()
        {
            using (var host = new TestHost("password"))
            {
                // The stored settings carry the password "wrong", while the GimpServer was created
                // with "secret", so authentication fails once the panel is enrolled.
                await host.StartAsync("wrong");
                await host.EnrolAsync();
                await host.WaitForDiagnostic("Communication with the {0} failed. Please verify your driver username and password.", UnitDiagnosticResult.Failure);
                Assert.NotEqual(EntityState.Running, host.Unit.RunningState);

                // Storing corrected settings raises RoleExtensionSettingsChanged. The unit is
                // expected to reach Running with the same driver, without enrolling again.
                await host.Role.SetRoleExtensionSettings(Constants.ExtensionId, host.Settings().Serialize());

                await host.WaitUntil(EntityState.Running);
            }
        }

        [Fact]
        public async Task AccessControlUnitDeleted_StopsTheDriver()
        {
            using (var host = new TestHost("acunit-deleted"))
            {
                await host.StartRunningAsync();

                // Removes the Unit whose Guid the stored settings name as AccessControlUnit; the
                // settings themselves stay unchanged.
                host.Role.Engine.Remove(host.AccessControlUnit.Guid);

                await host.WaitForDiagnostic("AcUnit extension was deleted and will no longer work", UnitDiagnosticResult.Failure);
                await host.WaitUntil(EntityState.Offline);
            }
        }

        [Fact]
        public async Task SettingsWithoutTheAccessControlUnit_ReportTheConnectionDeleted()
        {
            using (var host = new TestHost("connection-deleted"))
            {
                await host.StartRunningAsync();

                // An empty ExtensionXml drops the access control unit entry that the running panel
                // was enrolled under.
                await host.Role.SetRoleExtensionSettings(Constants.ExtensionId, new ExtensionXml().Serialize());

                await host.WaitForDiagnostic("The connection was deleted and cannot be found on the Server.", UnitDiagnosticResult.Failure);
                await host.WaitUntil(EntityState.Offline);

                // A panel enrolled on the stopped unit is not told that it is signed in.
                var enrollment = new EnrollmentXml { PanelId = "PANEL-2", AccessControlUnitSerialNumber = TestHost.Serial };
                var driver = await host.Extension.CreateDriver(TestHost.Enrollment(enrollment.Serialize()));
                // Initialization alone still returns true here; only the diagnostics show the
                // difference.
                Assert.True(await driver.InitializeAsync(host.Add(new IntrusionUnit { Name = "PANEL-2" }).Guid, host.Role));
                Assert.DoesNotContain(await driver.DiagnoseUnit(), item => item.Message == "Authentication was successful.");
            }
        }

        [Fact]
        public async Task RecreateDriver_AfterARestart_BringsTheUnitBackToRunning()
        {
            using (var host = new TestHost("recreate"))
            {
                await host.StartRunningAsync();
                // Disposing the extension alone takes the unit Offline. The role, its engine and
                // the stored settings remain, and the restarted extension reads them.
                host.Extension.Dispose();
                await host.WaitUntil(EntityState.Offline);

                using (var restarted = new ICTIntrusionRoleExtension())
                {
                    await restarted.InitializeAsync(Guid.NewGuid(), host.Role);
                    // No enrollment is passed, only the unit's Guid, so the new driver has to
                    // rebuild from the unit and the stored settings. host.Driver still refers to
                    // the old driver; the wait below reads the unit, which the new driver updates.
                    Assert.NotNull(await restarted.RecreateDriver(host.Unit.Guid));

                    await host.WaitUntil(EntityState.Running);
                }
            }
        }

        [Fact]
        public async Task Troubles_GiveWarnings()
        {
            using (var host = new TestHost("troubles"))
            {
                await host.StartRunningAsync();

                // Sets all three trouble flags on the unit at once. Each flag is expected to give
                // its own Warning diagnostic and to move the unit to Warning.
                await host.Role.UpdateTroubles(host.Unit.Guid, true, true, true);

                await host.WaitUntil(EntityState.Warning);
                Assert.True(await host.HasDiagnostic("The panel is not powered.", UnitDiagnosticResult.Warning));
                Assert.True(await host.HasDiagnostic("The panel's battery is low.", UnitDiagnosticResult.Warning));
                Assert.True(await host.HasDiagnostic("A device on the {0} panel has been tampered.", UnitDiagnosticResult.Warning));
            }
        }
    }
}
