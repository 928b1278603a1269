// Stand-in for the GIMP service's client: it calls the in-memory GimpServer registered under its base
// URL, answering as the service would (401, 404, 503, or no answer at all).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.IntrusionDetection.Gimp.Client;

namespace Lantedor.IntrusionDetection.Gimp.v1.Client
{
    public enum ArmingScope
    {
        Master,
        Perimeter
    }

    public enum ArmingTiming
    {
        Delayed,
        Immediate,
        Custom
    }

    public enum ArmingType
    {
        Normal,
        Forced
    }

    /// <summary>
    /// The options of an arming request.
    /// </summary>
    public class ArmingRequestData
    {
        public int CustomDelay { get; set; }

        public ArmingScope Scope { get; set; }

        public ArmingTiming Timing { get; set; }

        public ArmingType Type { get; set; }
    }

    /// <summary>
    /// What the service tells of a panel.
    /// </summary>
    public class PanelInfo
    {
        public string Id { get; set; }

        public bool IsRunning { get; set; }
    }

    /// <summary>
    /// A client of the GIMP service at one base URL.
    /// </summary>
    public class GimpClient
    {
        private readonly string m_baseUrl;
        private string m_userName;
        private string m_password;

        public GimpClient(string baseUrl)
        {
            m_baseUrl = baseUrl;
        }

        public Task LoginAsync(string userName, string password, CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                var server = Reach();
                if (server.UserName != userName || server.Password != password)
                {
                    throw new ApiException(401, "The user name or password is wrong.");
                }

                m_userName = userName;
                m_password = password;
            }, cancellationToken);
        }

        public Task<ICollection<PanelInfo>> GetPanelsAsync(string accessControlUnitSerial, CancellationToken cancellationToken = default)
        {
            return Send(server => (ICollection<PanelInfo>)server.Panels
                .Where(panel => panel.AccessControlUnitSerial == accessControlUnitSerial)
                .Select(panel => new PanelInfo { Id = panel.Id, IsRunning = panel.IsRunning })
                .ToList(), cancellationToken);
        }

        public Task<PanelInfo> GetPanelAsync(string panelId, CancellationToken cancellationToken = default)
        {
            return Send(server =>
            {
                var panel = server.GetPanel(panelId);
                return new PanelInfo { Id = panel.Id, IsRunning = panel.IsRunning };
            }, cancellationToken);
        }

        public Task ArmAreasAsync(string panelId, IEnumerable<string> areaIds, ArmingRequestData data, CancellationToken cancellationToken = default)
        {
            var state = $"Armed {data.Scope} {data.Timing} {data.Type}" + (data.Timing == ArmingTiming.Custom ? $" {data.CustomDelay}s" : string.Empty);
            return SetAreas(panelId, areaIds, state, cancellationToken);
        }

        public Task DisarmAreasAsync(string panelId, IEnumerable<string> areaIds, CancellationToken cancellationToken = default)
        {
            return SetAreas(panelId, areaIds, "Disarmed", cancellationToken);
        }

        public Task AcknowledgeAreaAlarmsAsync(string panelId, IEnumerable<string> areaIds, CancellationToken cancellationToken = default)
        {
            return SetAreas(panelId, areaIds, "Acknowledged", cancellationToken);
        }

        public Task SilenceAreaAlarmsAsync(string panelId, IEnumerable<string> areaIds, CancellationToken cancellationToken = default)
        {
            return SetAreas(panelId, areaIds, "Silenced", cancellationToken);
        }

        public Task TriggerAreaAlarmsAsync(string panelId, IEnumerable<string> areaIds, CancellationToken cancellationToken = default)
        {
            return SetAreas(panelId, areaIds, "Alarm", cancellationToken);
        }

        public Task BypassInputsAsync(string panelId, IEnumerable<string> inputIds, CancellationToken cancellationToken = default)
        {
            return Act(panelId, panel => panel.BypassedInputs.UnionWith(inputIds), cancellationToken);
        }

        public Task UnbypassInputsAsync(string panelId, IEnumerable<string> inputIds, CancellationToken cancellationToken = default)
        {
            return Act(panelId, panel => panel.BypassedInputs.ExceptWith(inputIds), cancellationToken);
        }

        public Task SetOutputAsync(string panelId, string outputId, bool active, CancellationToken cancellationToken = default)
        {
            return Act(panelId, panel => panel.Outputs[outputId] = active, cancellationToken);
        }

        private Task SetAreas(string panelId, IEnumerable<string> areaIds, string state, CancellationToken cancellationToken)
        {
            return Act(panelId, panel =>
            {
                foreach (var areaId in areaIds)
                {
                    panel.Areas[areaId] = state;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Writes an action's effect on a running panel.
        /// </summary>
        private Task Act(string panelId, Action<GimpPanel> write, CancellationToken cancellationToken)
        {
            return Send(server =>
            {
                var panel = server.GetPanel(panelId);
                if (!panel.IsRunning)
                {
                    throw new ApiException(503, $"The panel {panelId} is not running.");
                }

                lock (panel)
                {
                    write(panel);
                }

                return true;
            }, cancellationToken);
        }

        /// <summary>
        /// Runs a request that needs the credentials of a login that the service still accepts.
        /// </summary>
        private Task<T> Send<T>(Func<GimpServer, T> request, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var server = Reach();
                if (m_userName == null || server.UserName != m_userName || server.Password != m_password)
                {
                    throw new ApiException(401, "The request is not authorized.");
                }

                return request(server);
            }, cancellationToken);
        }

        private GimpServer Reach()
        {
            return GimpServer.Find(m_baseUrl) ?? throw new HttpRequestException($"No GIMP service answers at {m_baseUrl}.");
        }
    }
}
