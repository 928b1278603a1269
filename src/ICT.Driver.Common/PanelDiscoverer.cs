/*
 * Polls GIMP in a background loop for the panels listed under one access control unit serial. Each
 * round logs which ids appeared or vanished against the previous listing and raises
 * PanelDiscovered with the full current list. m_panelIds starts as the constructor's list and is
 * replaced after each successful listing. DiscoverAsync swallows its own errors, so only
 * cancellation ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.IntrusionExtensions.Common.Async;
using Lantedor.IntrusionExtensions.ICT.Common.Logging;
using Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper.Intrusion;
using Lantedor.IntrusionExtensions.ICT.Driver.Common.EventArgs;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Common
{
    /// <summary>
    /// Lists, every 5 seconds, the panels that GIMP holds for an access control unit.
    /// </summary>
    public class PanelDiscoverer : IDisposable
    {
        /// <summary>
        /// The wait starts after each round ends, event handlers included.
        /// </summary>
        private static readonly TimeSpan s_interval = TimeSpan.FromSeconds(5);

        private readonly IGimpClientManager m_gimpClientManager;
        private readonly string m_accessControlUnitSerial;
        private readonly ILogger m_logger;
        private readonly CancellationTokenSource m_cancellation = new CancellationTokenSource();
        /// <summary>
        /// On the first round, the list passed to the constructor is the baseline; afterwards this
        /// field holds the list built by the last successful round.
        /// </summary>
        private List<string> m_panelIds;

        public PanelDiscoverer(IIntrusionManagerWrapper intrusionManager, List<string> panelIds, IGimpClientManager gimpClientManager, string accessControlUnitSerial)
        {
            m_panelIds = panelIds;
            m_gimpClientManager = gimpClientManager;
            m_accessControlUnitSerial = accessControlUnitSerial;
            m_logger = intrusionManager.LoggerFactory.CreateInstanceLogger(this, $"[{accessControlUnitSerial}]");
        }

        /// <summary>
        /// Raised after each listing with the ids of all the panels listed.
        /// </summary>
        public event AsyncEventHandler<PanelDiscoveredEventArgs> PanelDiscovered;

        public void Start()
        {
            var token = m_cancellation.Token;
            Task.Run(() => RunAsync(token));
        }

        public void Dispose()
        {
            m_cancellation.Cancel();
            m_logger.Dispose();
        }

        /// <summary>
        /// Only the delay can throw here, because DiscoverAsync catches everything. Its
        /// OperationCanceledException after Dispose ends the loop.
        /// </summary>
        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    await DiscoverAsync(token);
                    await Task.Delay(s_interval, token);
                }
            }
            catch (OperationCanceledException)
            {
                // Disposed.
            }
        }

        private async Task DiscoverAsync(CancellationToken token)
        {
            try
            {
                var panels = await m_gimpClientManager.SendAsync(client => client.GetPanelsAsync(m_accessControlUnitSerial, token));
                var panelIds = panels.Select(panel => panel.Id).ToList();
                // Except is a set difference that also collapses duplicates. With previous [P1,
                // P2] and current [P2, P3], P3 is logged as appeared and P1 as vanished.
                foreach (var panelId in panelIds.Except(m_panelIds))
                {
                    m_logger.TraceInformation($"The panel {panelId} appeared in GIMP.");
                }

                foreach (var panelId in m_panelIds.Except(panelIds))
                {
                    m_logger.TraceInformation($"The panel {panelId} vanished from GIMP.");
                }

                // Replaced before the event, so if a PanelDiscovered handler throws, the same
                // change is not logged again next round.
                m_panelIds = panelIds;
                // No event is raised after Dispose, even when the listing itself succeeded.
                token.ThrowIfCancellationRequested();
                await PanelDiscovered.InvokeAsync(this, new PanelDiscoveredEventArgs(panelIds));
            }
            catch (Exception e)
            {
                // Failures after cancellation go unlogged; anything else, including a handler's
                // exception, is logged as a warning, and the next round tries again.
                if (!token.IsCancellationRequested)
                {
                    m_logger.TraceWarning(e, "Failed to discover the panels");
                }
            }
        }
    }
}
