// Stand-in for the GIMP service, the REST service that commands the intrusion panels of an access
// control unit: an in-memory server with its panels, reachable by its base URL while it is alive.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.IntrusionDetection.Gimp.Client
{
    /// <summary>
    /// A GIMP service at one base URL, with its credentials and panels.
    /// </summary>
    public class GimpServer : IDisposable
    {
        private static readonly ConcurrentDictionary<string, GimpServer> s_servers = new ConcurrentDictionary<string, GimpServer>();

        private readonly string m_baseUrl;
        private readonly ConcurrentDictionary<string, GimpPanel> m_panels = new ConcurrentDictionary<string, GimpPanel>();

        public GimpServer(string baseUrl, string userName, string password)
        {
            m_baseUrl = baseUrl;
            UserName = userName;
            Password = password;
            s_servers[baseUrl] = this;
        }

        public string UserName { get; set; }

        public string Password { get; set; }

        internal IEnumerable<GimpPanel> Panels => m_panels.Values;

        public GimpPanel AddPanel(string panelId, string accessControlUnitSerial)
        {
            return m_panels[panelId] = new GimpPanel(panelId, accessControlUnitSerial);
        }

        public void RemovePanel(string panelId)
        {
            m_panels.TryRemove(panelId, out _);
        }

        public void Dispose()
        {
            s_servers.TryRemove(new KeyValuePair<string, GimpServer>(m_baseUrl, this));
        }

        internal static GimpServer Find(string baseUrl)
        {
            return s_servers.TryGetValue(baseUrl, out var server) ? server : null;
        }

        internal GimpPanel GetPanel(string panelId)
        {
            return m_panels.TryGetValue(panelId, out var panel)
                ? panel
                : throw new ApiException(404, $"The panel {panelId} was not found.");
        }
    }

    /// <summary>
    /// An intrusion panel that a GIMP service commands, with the state its actions leave.
    /// </summary>
    public class GimpPanel
    {
        public GimpPanel(string id, string accessControlUnitSerial)
        {
            Id = id;
            AccessControlUnitSerial = accessControlUnitSerial;
        }

        public string Id { get; }

        public string AccessControlUnitSerial { get; }

        public bool IsRunning { get; set; } = true;

        /// <summary>
        /// The state text of each area, by area id.
        /// </summary>
        public Dictionary<string, string> Areas { get; } = new Dictionary<string, string>();

        public HashSet<string> BypassedInputs { get; } = new HashSet<string>();

        /// <summary>
        /// Whether each output is on, by output id.
        /// </summary>
        public Dictionary<string, bool> Outputs { get; } = new Dictionary<string, bool>();

        public override string ToString()
        {
            lock (this)
            {
                var areas = string.Join(", ", Areas.OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}"));
                var outputs = string.Join(", ", Outputs.OrderBy(x => x.Key).Select(x => $"{x.Key}={(x.Value ? "on" : "off")}"));
                var bypassed = string.Join(", ", BypassedInputs.OrderBy(x => x));
                return $"{Id} [{(IsRunning ? "running" : "stopped")}] areas: {areas}; bypassed: {bypassed}; outputs: {outputs}";
            }
        }
    }

    /// <summary>
    /// An error answered by the GIMP service.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
