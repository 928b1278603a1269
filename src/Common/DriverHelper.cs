using System;
using System.Threading.Tasks;
using Lantedor.Sdk;
using Lantedor.Sdk.Entities;
using Lantedor.Sdk.Intrusion.Interfaces;

namespace Lantedor.IntrusionExtensions.Common
{
    /// <summary>
    /// Writes a unit's state to the host and looks up the entities its driver acts on.
    /// </summary>
    public class DriverHelper : IDisposable
    {
        private readonly IIntrusionManager m_intrusionManager;

        public DriverHelper(IIntrusionManager intrusionManager, Guid intrusionUnit, GracePeriodConfiguration graceConfig)
        {
            m_intrusionManager = intrusionManager;
            UnitExtensionGuid = intrusionUnit;
            GraceConfig = graceConfig;
        }

        public Guid UnitExtensionGuid { get; }

        public GracePeriodConfiguration GraceConfig { get; set; }

        public Task UpdateExtensionXml(Guid unit, string xml)
        {
            return m_intrusionManager.IntrusionUnitUpdater.UpdateExtensionXml(unit, xml);
        }

        public Task UpdateState(Guid unit, EntityState state, DateTime timestampUtc, bool raiseEvent)
        {
            return m_intrusionManager.IntrusionUnitUpdater.UpdateRunningState(unit, state, timestampUtc, raiseEvent);
        }

        /// <summary>
        /// Sets the unit Offline and clears its AC, battery and tamper troubles.
        /// </summary>
        public async Task SetOfflineAndResetStatusValues()
        {
            await UpdateState(UnitExtensionGuid, EntityState.Offline, DateTime.UtcNow, true);
            await m_intrusionManager.IntrusionUnitUpdater.UpdateTroubles(UnitExtensionGuid, false, false, false);
        }

        public string GetOutputPhysicalName(Guid output)
        {
            var device = m_intrusionManager.Engine.GetEntity<AlarmPanelOutputDevice>(output, true)
                ?? throw new ArgumentException($"The output {output} does not exist.", nameof(output));
            return device.PhysicalName;
        }

        /// <summary>
        /// The helper holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
