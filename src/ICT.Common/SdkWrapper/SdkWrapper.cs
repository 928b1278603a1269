using System;
using System.Threading.Tasks;
using Lantedor.IntrusionExtensions.Common;
using Lantedor.IntrusionExtensions.ICT.Common.Interfaces;
using Lantedor.IntrusionExtensions.ICT.Common.Logging;
using Lantedor.IntrusionExtensions.ICT.Common.Xml;
using Lantedor.Sdk.Entities;
using Lantedor.Sdk.Intrusion;
using Lantedor.Sdk.Intrusion.Interfaces;

namespace Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper
{
    /// <summary>
    /// What a panel's driver core needs of the host.
    /// </summary>
    public abstract class SdkWrapper
    {
        public abstract ILoggerFactory LoggerFactory { get; }

        /// <summary>
        /// The panel's id: the Id of the intrusion unit.
        /// </summary>
        public abstract string PanelId { get; }

        /// <summary>
        /// The extension's XML stored on the intrusion unit.
        /// </summary>
        public abstract UnitXml UnitXml { get; }

        public static ILogger CreateClassLogger(Type type)
        {
            return new SdkLogger(type, null);
        }

        public abstract Task SetDefaultUnitCapabilities();

        public abstract Task UpdateRunningState(RunningState state);
    }

    /// <summary>
    /// The <see cref="SdkWrapper"/> of an intrusion unit of the host.
    /// </summary>
    public class ScSdkWrapper : SdkWrapper, IDisposable
    {
        private readonly Guid m_intrusionUnit;
        private readonly IIntrusionManager m_intrusionManager;
        private readonly IIntrusionUnitRunningStateManager m_runningStateManager;

        public ScSdkWrapper(Guid intrusionUnit, IIntrusionManager intrusionManager, DriverHelper driverHelper, IIntrusionUnitRunningStateManager runningStateManager)
        {
            m_intrusionUnit = intrusionUnit;
            m_intrusionManager = intrusionManager;
            m_runningStateManager = runningStateManager;
            LoggerFactory = new SdkUnitLoggerFactory(intrusionUnit);
        }

        public override ILoggerFactory LoggerFactory { get; }

        public override string PanelId => Unit?.Id;

        public override UnitXml UnitXml => UnitXml.Deserialize(Unit?.ExtensionXml);

        private IntrusionUnit Unit => m_intrusionManager.Engine.GetEntity<IntrusionUnit>(m_intrusionUnit, false);

        public override Task SetDefaultUnitCapabilities()
        {
            return m_intrusionManager.IntrusionUnitUpdater.UpdateCapabilities(m_intrusionUnit, IntrusionUnitCapabilities.LockToCreation);
        }

        public override Task UpdateRunningState(RunningState state)
        {
            return m_runningStateManager.TryToSetRunningStateOfUnit(state, DateTime.UtcNow, true);
        }

        /// <summary>
        /// The wrapper holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
