/*
 * Runs a background loop that raises Initializing once, then every five seconds reads the panel
 * through the GIMP client manager and pushes Running or Stopped to the SDK wrapper. m_isReady
 * records whether Ready has been raised since the last setback. It turns true, raising Ready, the
 * first time the panel is seen running. It turns false when a read fails or
 * PanelIsNotRunningInGimp is called, and both of those raise Restarting. Actions bypass the loop
 * and go straight to the client manager.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.IntrusionDetection.Gimp.v1.Client;
using Lantedor.IntrusionExtensions.Common.Async;
using Lantedor.IntrusionExtensions.ICT.Common;
using Lantedor.IntrusionExtensions.ICT.Common.Logging;
using Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper;
using Lantedor.IntrusionExtensions.ICT.Driver.Common.EventArgs;
using Lantedor.IntrusionExtensions.ICT.Driver.Common.Interfaces;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Common
{
    /// <summary>
    /// Watches a panel through GIMP, reports its running state and executes actions on it.
    /// </summary>
    public class DriverCore : IIntrusionActionExecuter, IDisposable
    {
        /// <summary>
        /// The delay starts after each poll ends, so rounds are five seconds plus the request time.
        /// </summary>
        private static readonly TimeSpan s_pollInterval = TimeSpan.FromSeconds(5);

        private readonly IGimpClientManager m_gimpClientManager;
        private readonly SdkWrapper m_sdkWrapper;
        private readonly ILogger m_logger;
        private readonly CancellationTokenSource m_cancellation = new CancellationTokenSource();
        /// <summary>
        /// Written by the polling thread and by callers of PanelIsNotRunningInGimp, hence volatile.
        /// </summary>
        private volatile bool m_isReady;

        public DriverCore(IGimpClientManager gimpClientManager, SdkWrapper sdkWrapper)
        {
            m_gimpClientManager = gimpClientManager;
            m_sdkWrapper = sdkWrapper;
            m_logger = sdkWrapper.LoggerFactory.CreateInstanceLogger(this);
        }

        public event AsyncEventHandler<System.EventArgs> Initializing;

        public event AsyncEventHandler<System.EventArgs> Ready;

        public event AsyncEventHandler<DriverCoreRestartingEventArgs> Restarting;

        /// <summary>
        /// Starts watching the panel; returns at once.
        /// </summary>
        public void Initialize()
        {
            // Every call starts another loop; all of them share m_cancellation, so Dispose stops
            // them together.
            var token = m_cancellation.Token;
            Task.Run(() => RunAsync(token));
        }

        /// <summary>
        /// Restarts the core because its panel does not run.
        /// </summary>
        public Task PanelIsNotRunningInGimp()
        {
            m_isReady = false;
            // Passes true here, where a failed read passes false.
            return Restarting.InvokeAsync(this, new DriverCoreRestartingEventArgs($"The panel {m_sdkWrapper.PanelId} is not running in GIMP.", true));
        }

        public async Task<bool> ExecuteAction(IIntrusionAction action, CancellationToken cancellationToken)
        {
            // Any exception from the action or SendAsync propagates, so the result is true
            // whenever it returns at all.
            await m_gimpClientManager.SendAsync(client => action.ExecuteAsync(client, cancellationToken));
            return true;
        }

        public void Dispose()
        {
            m_cancellation.Cancel();
            m_logger.Dispose();
        }

        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                // Raised once per loop, before the first poll. If a handler throws, the generic
                // catch logs it and no poll ever runs. Cancellation of the loop's own token ends
                // it quietly; any other exception, including one from Ready or UpdateRunningState
                // handlers, stops polling for good and is only logged.
                await Initializing.InvokeAsync(this, System.EventArgs.Empty);
                while (true)
                {
                    await PollAsync(token);
                    await Task.Delay(s_pollInterval, token);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Disposed.
            }
            catch (Exception e)
            {
                m_logger.TraceError(e, "The driver core stopped");
            }
        }

        private async Task PollAsync(CancellationToken token)
        {
            PanelInfo panel;
            try
            {
                panel = await m_gimpClientManager.SendAsync(client => client.GetPanelAsync(m_sdkWrapper.PanelId, token));
            }
            catch (Exception e) when (!token.IsCancellationRequested)
            {
                // Errors raised after cancellation skip this handler and reach RunAsync instead.
                m_logger.TraceWarning(e, "Failed to read the panel");
                m_isReady = false;
                // Returns without updating the running state, so the last reported state stays
                // until a read succeeds five seconds later or after.
                await Restarting.InvokeAsync(this, new DriverCoreRestartingEventArgs(e.Message, false));
                return;
            }

            // Checked after the read, so a disposed core neither raises Ready nor reports a state.
            token.ThrowIfCancellationRequested();
            // Ready fires only on the change to ready. A panel seen running at polls 1, 2 and 3
            // raises it once, at poll 1. A stopped panel does not clear m_isReady; only a failed
            // read or PanelIsNotRunningInGimp does.
            if (panel.IsRunning && !m_isReady)
            {
                m_isReady = true;
                await Ready.InvokeAsync(this, System.EventArgs.Empty);
            }

            // Sent on every poll, even when the state has not changed.
            await m_sdkWrapper.UpdateRunningState(panel.IsRunning ? RunningState.Running : RunningState.Stopped);
        }
    }
}
