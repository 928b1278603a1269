using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.IntrusionDetection.Gimp.v1.Client;
using Lantedor.IntrusionExtensions.ICT.Common;
using Lantedor.Sdk;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Common.Helpers
{
    /// <summary>
    /// Converts the driver's running state to the host's.
    /// </summary>
    public static class RunningStateExtensions
    {
        public static EntityState ToSdk(this RunningState state)
        {
            switch (state)
            {
                case RunningState.Running: return EntityState.Running;
                case RunningState.Warning: return EntityState.Warning;
                default: return EntityState.Offline;
            }
        }
    }
}

namespace Lantedor.IntrusionExtensions.ICT.Driver.Common.EventArgs
{
    /// <summary>
    /// The ids of all the panels that GIMP lists for an access control unit.
    /// </summary>
    public class PanelDiscoveredEventArgs : System.EventArgs
    {
        public PanelDiscoveredEventArgs(IList<string> panelIds)
        {
            PanelIds = panelIds;
        }

        public IList<string> PanelIds { get; }
    }

    /// <summary>
    /// Why a driver core restarts.
    /// </summary>
    public class DriverCoreRestartingEventArgs : System.EventArgs
    {
        public DriverCoreRestartingEventArgs(string message, bool isRestartingBecauseThePanelIsNotRunning)
        {
            Message = message;
            IsRestartingBecauseThePanelIsNotRunning = isRestartingBecauseThePanelIsNotRunning;
        }

        public string Message { get; }

        public bool IsRestartingBecauseThePanelIsNotRunning { get; }
    }
}

namespace Lantedor.IntrusionExtensions.ICT.Driver.Common.Interfaces
{
    /// <summary>
    /// An action on one panel that executes itself through a GIMP client.
    /// </summary>
    public interface IIntrusionAction
    {
        string PanelId { get; }

        Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Executes actions on a panel.
    /// </summary>
    public interface IIntrusionActionExecuter
    {
        Task<bool> ExecuteAction(IIntrusionAction action, CancellationToken cancellationToken);
    }
}
