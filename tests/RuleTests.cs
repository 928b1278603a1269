/*
 * Checks two rules directly instead of through a running driver. ExtensionXml must survive
 * serialization with access control units that compare by value. OutputManager must stop a pulse
 * that is still playing when the pulse is replaced or the manager is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lantedor.IntrusionExtensions.Common.Outputs;
using Lantedor.IntrusionExtensions.ICT.Common.Xml;
using Lantedor.Sdk.Entities;
using Xunit;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Tests
{
    /// <summary>
    /// Rules the jobs rest on, where a fault would hide from the job tests.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SettingsXml_RoundTripsAndComparesAccessControlUnitsByValue()
        {
            // Each call builds a fresh instance, so the asserts below compare by value. Equals and
            // GetHashCode must agree across separate instances, and a different password alone
            // must make two units unequal.
            AccessControlUnitInfoXml Unit(string password) => new AccessControlUnitInfoXml
            {
                AccessControlUnit = new Guid("9a1d1c55-5ef0-4f6e-a3a4-8b0f0a2f7d11"),
                AccessControlUnitSerial = "AC-1",
                CertificateId = "certificate",
                EndPointConnection = new EndPointConnectionXml { Hostname = "gimp1", UserName = "operator", Password = password }
            };
            // Only PersistenceGracePeriod, set to 3, is checked after the round trip.
            var settings = new ExtensionXml { GracePeriodConfiguration = { GracePeriod = 1, AlarmGracePeriod = 2, PersistenceGracePeriod = 3 } };
            settings.AccessControlUnits.Add(Unit("secret"));

            var read = ExtensionXml.Deserialize(settings.Serialize());

            Assert.Equal(Unit("secret"), Assert.Single(read.AccessControlUnits));
            Assert.Equal(Unit("secret").GetHashCode(), read.AccessControlUnits[0].GetHashCode());
            Assert.NotEqual(Unit("other"), read.AccessControlUnits[0]);
            Assert.Equal(3, read.GracePeriodConfiguration.PersistenceGracePeriod);
            // Both empty text and malformed text give null instead of an exception.
            Assert.Null(ExtensionXml.Deserialize(""));
            Assert.Null(ExtensionXml.Deserialize("<ExtensionXml><unclosed"));
        }

        [Fact]
        public async Task OutputManager_ANewBehaviorOrDisposeCancelsAPulseStillPlaying()
        {
            var ticks = new List<string>();
            var first = Guid.NewGuid();
            var second = Guid.NewGuid();
            var pulse = new OutputBehavior { Type = OutputBehaviorType.Pulse, Duration = TimeSpan.FromMilliseconds(200) };
            var manager = new OutputManager();
            // Each tick is recorded as the output's label and its Active flag, under a lock on the
            // list.
            manager.Tick += (sender, trigger) =>
            {
                lock (ticks)
                {
                    ticks.Add($"{(trigger.Output == first ? "first" : "second")} {trigger.Active}");
                }
            };

            // first starts a 200 ms pulse, and an Active behavior replaces it at once. second
            // starts the same pulse, and Dispose follows before that pulse can end.
            manager.RegisterBehavior(first, pulse);
            manager.RegisterBehavior(first, new OutputBehavior { Type = OutputBehaviorType.Active });
            manager.RegisterBehavior(second, pulse);
            manager.Dispose();
            // Waits three times the pulse length, so any off tick still due has time to arrive.
            await Task.Delay(600);

            // Only the three on ticks are expected, in this order. The absence of any False tick
            // means neither the replaced pulse nor the disposed one turned its output off.
            Assert.Equal(new[] { "first True", "first True", "second True" }, ticks);
        }
    }
}
