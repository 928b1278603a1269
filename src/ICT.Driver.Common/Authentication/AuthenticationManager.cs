/*
 * Runs a background loop that logs in through IGimpClientManager.AuthenticateAsync, awaits the
 * success or failure callback for the outcome, then waits a minute before the next try. Start and
 * Restart cancel any running loop and launch a new one with a fresh token; Dispose cancels it for
 * good. If the loop ends any other way, such as a callback throwing, it raises Completed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.IntrusionExtensions.Common.Async;
using Lantedor.IntrusionExtensions.ICT.Common.Logging;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Common.Authentication
{
    /// <summary>
    /// Signs in to GIMP now and every minute after, and reports each success or failure.
    /// </summary>
    public class AuthenticationManager : IDisposable
    {
        /// <summary>
        /// The wait starts after the callback finishes, so one round lasts a minute plus the login
        /// and callback time.
        /// </summary>
        private static readonly TimeSpan s_interval = TimeSpan.FromMinutes(1);

        private readonly IGimpClientManager m_gimpClientManager;
        private readonly Func<Task> m_authenticated;
        private readonly Func<Task> m_authenticationFailed;
        private readonly ILogger m_logger;
        private CancellationTokenSource m_cancellation;

        public AuthenticationManager(ILoggerFactory loggerFactory, IGimpClientManager gimpClientManager, Func<Task> authenticated, Func<Task> authenticationFailed)
        {
            m_gimpClientManager = gimpClientManager ?? throw new ArgumentNullException(nameof(gimpClientManager));
            // Neither callback is null-checked here; calling a null one throws inside RunAsync,
            // which ends the loop and raises Completed.
            m_authenticated = authenticated;
            m_authenticationFailed = authenticationFailed;
            m_logger = loggerFactory.CreateInstanceLogger(this, $"[{gimpClientManager.BaseUrl}]");
        }

        /// <summary>
        /// Raised when the loop ends other than by <see cref="Dispose"/>.
        /// </summary>
        public event AsyncEventHandler<System.EventArgs> Completed;

        public void Start()
        {
            // The old loop stops at its next token check or delay, not at once. A login it has in
            // flight may finish, but its callback is skipped, because the token is checked first.
            m_cancellation?.Cancel();
            m_cancellation = new CancellationTokenSource();
            var token = m_cancellation.Token;
            // Not awaited, so Start returns at once; failures show up only through logging and
            // Completed.
            Task.Run(() => RunAsync(token));
        }

        public void Restart()
        {
            Start();
        }

        public void Dispose()
        {
            m_cancellation?.Cancel();
            m_logger.Dispose();
        }

        private async Task RunAsync(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    bool authenticated;
                    try
                    {
                        await m_gimpClientManager.AuthenticateAsync();
                        authenticated = true;
                    }
                    catch (Exception e)
                    {
                        m_logger.TraceWarning(e, "Authentication failed");
                        authenticated = false;
                    }

                    // Checked between the login and the callbacks, so a login that ends after
                    // Dispose or Restart reports nothing.
                    token.ThrowIfCancellationRequested();
                    await (authenticated ? m_authenticated() : m_authenticationFailed());
                    await Task.Delay(s_interval, token);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends quietly. An
                // OperationCanceledException from elsewhere, such as a callback, is logged as an
                // error and raises Completed.
                return;
            }
            catch (Exception e)
            {
                m_logger.TraceError(e, "The authentication loop stopped");
            }

            await Completed.InvokeAsync(this, System.EventArgs.Empty);
        }
    }
}
