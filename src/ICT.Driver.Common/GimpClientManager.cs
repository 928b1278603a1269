/*
 * Wraps one GimpClient for one base URL. AuthenticateAsync logs in with the credentials given to
 * SetCredentials. Every request goes through SendAsync, which raises UnauthorizedClientRequest for
 * a 401 ApiException and ClientRequestFailed for an HttpRequestException, then rethrows the
 * original. Handlers are started without being awaited, so the caller gets the exception at once,
 * while handler failures are only logged.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Lantedor.IntrusionDetection.Gimp.Client;
using Lantedor.IntrusionDetection.Gimp.v1.Client;
using Lantedor.IntrusionExtensions.Common.Async;
using Lantedor.IntrusionExtensions.ICT.Common.Logging;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Common
{
    /// <summary>
    /// Signs in to a GIMP service and sends requests to it.
    /// </summary>
    public interface IGimpClientManager
    {
        string BaseUrl { get; }

        Task AuthenticateAsync();

        Task<T> SendAsync<T>(Func<GimpClient, Task<T>> request);

        Task SendAsync(Func<GimpClient, Task> request);
    }

    /// <summary>
    /// The client of one access control unit's GIMP service, which reports requests that are refused
    /// as unauthorized or that cannot reach the service.
    /// </summary>
    public class GimpClientManager : IGimpClientManager, IDisposable
    {
        private readonly GimpClient m_client;
        private readonly ILogger m_logger;
        /// <summary>
        /// Null until SetCredentials runs, so an earlier AuthenticateAsync logs in with null user
        /// name and password.
        /// </summary>
        private string m_userName;
        private string m_password;

        public GimpClientManager(ILoggerFactory loggerFactory, string baseUrl, string certificateId)
        {
            BaseUrl = baseUrl;
            m_client = new GimpClient(baseUrl);
            m_logger = loggerFactory.CreateInstanceLogger(this, $"[{baseUrl}]");
            // The certificate id is only logged; the client is built from the base URL alone.
            m_logger.TraceDebug($"Client created with the certificate {certificateId}");
        }

        public event AsyncEventHandler<System.EventArgs> UnauthorizedClientRequest;

        public event AsyncEventHandler<System.EventArgs> ClientRequestFailed;

        public string BaseUrl { get; }

        public void SetCredentials(string userName, string password)
        {
            m_userName = userName;
            m_password = password;
        }

        public Task AuthenticateAsync()
        {
            // Not routed through SendAsync, so a refused login raises neither event; only the
            // exception reaches the caller.
            return m_client.LoginAsync(m_userName, m_password);
        }

        public async Task<T> SendAsync<T>(Func<GimpClient, Task<T>> request)
        {
            try
            {
                return await request(m_client);
            }
            catch (ApiException e) when (e.StatusCode == 401)
            {
                // Only status 401 raises the event; other ApiException codes pass through
                // untouched. The bare throw keeps the original stack trace.
                Raise(UnauthorizedClientRequest, e);
                throw;
            }
            catch (HttpRequestException e)
            {
                Raise(ClientRequestFailed, e);
                throw;
            }
        }

        public Task SendAsync(Func<GimpClient, Task> request)
        {
            // Adapts the untyped request to the generic overload with a dummy result, so both
            // share one set of catch clauses.
            return SendAsync(async client =>
            {
                await request(client);
                return true;
            });
        }

        public void Dispose()
        {
            m_logger.Dispose();
        }

        private void Raise(AsyncEventHandler<System.EventArgs> handler, Exception reason)
        {
            m_logger.TraceWarning(reason, "A request to GIMP failed");
            // The handler task is not awaited; FireAndForget gets a callback that logs any failure
            // of the handlers.
            handler.InvokeAsync(this, System.EventArgs.Empty)
                .FireAndForget(ex => m_logger.TraceError(ex, "A handler of the failed request failed"));
        }
    }
}
