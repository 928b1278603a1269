using System;
using Lantedor.IntrusionExtensions.ICT.Common.Logging;
using Lantedor.Sdk.Intrusion.Interfaces;

namespace Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper.Intrusion
{
    /// <summary>
    /// What the unit drivers need of the intrusion role.
    /// </summary>
    public interface IIntrusionManagerWrapper
    {
        ILoggerFactory LoggerFactory { get; }
    }

    /// <summary>
    /// The <see cref="IIntrusionManagerWrapper"/> of the host's intrusion role.
    /// </summary>
    public class ScIntrusionManagerWrapper : IIntrusionManagerWrapper
    {
        public ScIntrusionManagerWrapper(IIntrusionManager intrusionManager)
        {
        }

        public ILoggerFactory LoggerFactory { get; } = new SdkUnitLoggerFactory(Guid.Empty);
    }
}
