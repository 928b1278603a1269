// Stand-in for the host's intrusion role: it holds the engine and the extensions' settings in memory
// and writes the intrusion units' properties. The host program itself is not rebuilt.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;
using Lantedor.Sdk.Entities;
using Lantedor.Sdk.Intrusion.Interfaces;

namespace Lantedor.Sdk.Intrusion
{
    /// <summary>
    /// The intrusion role that loads the extensions.
    /// </summary>
    public class IntrusionDetectionRole : IIntrusionManager, IIntrusionUnitUpdater
    {
        private readonly ConcurrentDictionary<Guid, string> m_settings = new ConcurrentDictionary<Guid, string>();

        public event EventHandler<ExtensionSettingsEventArgs> RoleExtensionSettingsChanged;

        public Engine Engine { get; } = new Engine();

        IEngine IIntrusionManager.Engine => Engine;

        public IIntrusionUnitUpdater IntrusionUnitUpdater => this;

        public string GetRoleExtensionSettings(Guid extension)
        {
            return m_settings.TryGetValue(extension, out var settings) ? settings : null;
        }

        public Task SetRoleExtensionSettings(Guid extension, string settings)
        {
            m_settings[extension] = settings;
            RoleExtensionSettingsChanged?.Invoke(this, new ExtensionSettingsEventArgs { Extension = extension, Settings = settings });
            return Task.CompletedTask;
        }

        public Task UpdateCapabilities(Guid unit, IntrusionUnitCapabilities capabilities) => Update(unit, u => u.Capabilities = capabilities);

        public Task UpdateIpAddress(Guid unit, IPAddress ipAddress) => Update(unit, u => u.IpAddress = ipAddress);

        public Task UpdateCommandPort(Guid unit, ushort commandPort) => Update(unit, u => u.CommandPort = commandPort);

        public Task UpdateModel(Guid unit, string model) => Update(unit, u => u.Model = model);

        public Task UpdateId(Guid unit, string id) => Update(unit, u => u.Id = id);

        public Task UpdateExtensionXml(Guid unit, string extensionXml) => Update(unit, u => u.ExtensionXml = extensionXml);

        public Task UpdateRunningState(Guid unit, EntityState state, DateTime timestampUtc, bool raiseEvent) => Update(unit, u => u.RunningState = state);

        public Task UpdateTroubles(Guid unit, bool acFailure, bool batteryFailure, bool tamper)
        {
            return Update(unit, u =>
            {
                u.ACFailure = acFailure;
                u.BatteryFailure = batteryFailure;
                u.Tamper = tamper;
            });
        }

        private Task Update(Guid unit, Action<IntrusionUnit> write)
        {
            var intrusionUnit = Engine.GetEntity<IntrusionUnit>(unit, false);
            if (intrusionUnit == null)
            {
                return Task.FromException(new InvalidOperationException($"The intrusion unit {unit} does not exist."));
            }

            write(intrusionUnit);
            return Task.CompletedTask;
        }
    }
}
