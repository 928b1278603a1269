using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lantedor.IntrusionExtensions.ICT.Common
{
    /// <summary>
    /// The fixed identity of the extension.
    /// </summary>
    public static class Constants
    {
        public static readonly Guid ExtensionId = new Guid("e345d36d-0a9c-4c2c-b660-f47c3fd0ea8d");

        public const string CertificateApplicationId = "f0320254-a900-44b6-aa5a-f7176a89e45f";
    }

    /// <summary>
    /// The running state of a panel, as the driver sees it.
    /// </summary>
    public enum RunningState
    {
        Stopped,
        Running,
        Warning
    }
}

namespace Lantedor.IntrusionExtensions.ICT.Common.Interfaces
{
    /// <summary>
    /// Sets the running state of a unit when its rules allow it.
    /// </summary>
    public interface IIntrusionUnitRunningStateManager
    {
        Task TryToSetRunningStateOfUnit(RunningState targetState, DateTime timestampUtc, bool alsoRaiseEvent);
    }
}

namespace Lantedor.IntrusionExtensions.ICT.Common.Extensions
{
    /// <summary>
    /// Helpers for collections.
    /// </summary>
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
