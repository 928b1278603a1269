/*
 * Receives SDK actions and forwards them to one panel through an executer, with a separate path
 * for output triggering. Output-trigger actions are not sent directly: their behavior entity is
 * fetched and registered with an OutputManager for each recipient, and that manager's Tick events
 * later produce TriggerOutputAction requests that are sent without awaiting. Every other action
 * goes through ActionConverter and then the executer under a 20-second cancellation. Disposal
 * unhooks the Tick handler and disposes the output manager and logger, after which ExecuteAction
 * throws.
 */
namespace Lantedor.IntrusionExtensions.ICT.Driver.Actions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Lantedor.IntrusionExtensions.Common;
    using Lantedor.IntrusionExtensions.Common.Async;
    using Lantedor.IntrusionExtensions.Common.Outputs;
    using Lantedor.IntrusionExtensions.ICT.Common.Extensions;
    using Lantedor.IntrusionExtensions.ICT.Common.Logging;
    using Lantedor.IntrusionExtensions.ICT.Driver.Actions;
    using Lantedor.IntrusionExtensions.ICT.Driver.Common.Actions;
    using Lantedor.IntrusionExtensions.ICT.Driver.Common.Interfaces;
    using Lantedor.Sdk;
    using Lantedor.Sdk.Entities;
    using Lantedor.Sdk.Intrusion.Interfaces;

    using Action = Lantedor.Sdk.Actions.Action;
    using TriggerOutputAction = Lantedor.Sdk.Actions.TriggerOutputAction;

    /// <summary>
    /// Handles an action initiated by Security Center and forwards it to the intrusion panel, so it can be executed on that panel
    /// </summary>
    public class ActionManager : IDisposable
    {
        /// <summary>
        /// The timeout token reaches only the executer call; the entity lookups and the conversion
        /// before it run without it.
        /// </summary>
        private static readonly TimeSpan ActionTimeout = TimeSpan.FromSeconds(20);

        private readonly IIntrusionManager m_intrusionManager;

        private readonly string m_panelId;

        private readonly ActionConverter m_actionConverter;

        private readonly DriverHelper m_driverHelper;

        private readonly ILogger m_logger;

        private readonly IIntrusionActionExecuter m_executer;

        /// <summary>
        /// Created and owned by this instance; its Tick events drive output triggering.
        /// </summary>
        private readonly OutputManager m_outputManager;

        /// <summary>
        /// Set once by Dispose and checked at the start of ExecuteAction.
        /// </summary>
        private bool m_isDisposed;

        /// <summary>
        /// Instantiates an action manager
        /// </summary>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <param name="executer">Executes an action to the intrusion panel.</param>
        /// <param name="driverHelper">A reference to the driver helper.</param>
        /// <param name="intrusionManager">An intrusion manager instance that allows to listen to request from SC.</param>
        /// <param name="panelId">The unique identifier of the panel</param>
        public ActionManager(
            ILoggerFactory loggerFactory,
            IIntrusionActionExecuter executer,
            DriverHelper driverHelper,
            IIntrusionManager intrusionManager,
            string panelId)
        {
            m_executer = executer;
            m_driverHelper = driverHelper;
            m_intrusionManager = intrusionManager;
            m_panelId = panelId;

            // The converter gets the same panel id, so converted actions and triggered outputs
            // address the same panel.
            m_actionConverter = new ActionConverter(intrusionManager, m_panelId);

            m_outputManager = new OutputManager();
            // Removed again in Dispose(true).
            m_outputManager.Tick += OnOutputManagerTick;

            // Log lines carry the extension GUID and panel id, for example "[guid][panel]". This
            // logger is disposed along with the manager.
            m_logger = loggerFactory.CreateInstanceLogger(this, $"[{driverHelper.UnitExtensionGuid}][{m_panelId}]");
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ActionManager()
        {
            // Passing false keeps the finalizer from touching the managed output manager and
            // logger; only the flag is set.
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Unhooking before disposing means a Tick raised during disposal no longer reaches
                // this instance.
                m_outputManager.Tick -= OnOutputManagerTick;
                m_outputManager.Dispose();

                m_logger.Dispose();
            }

            // Set on both paths, so later Dispose calls return early.
            m_isDisposed = true;
        }

        private void OnOutputManagerTick(object sender, OutputTrigger outputTriggerData)
        {
            try
            {
                // The driver helper maps the output entity to the physical name the panel expects.
                var action = new Common.Actions.TriggerOutputAction
                {
                    PanelId = m_panelId,
                    Active = outputTriggerData.Active,
                    OutputId = m_driverHelper.GetOutputPhysicalName(outputTriggerData.Output),
                };

                // The call is not awaited and uses no timeout. Its failures arrive through the
                // callback, so the catch blocks below only see exceptions thrown while building or
                // starting the call.
                m_executer.ExecuteAction(action, default(CancellationToken)).FireAndForget(ex =>
                {
                    // Null-conditional because the callback can run after the logger has been
                    // disposed.
                    m_logger?.TraceError(ex, $"Failed to trigger output\n  Output={outputTriggerData.Output}\n  Active={outputTriggerData.Active}");
                });
            }
            catch (OperationCanceledException)
            {
                // Expected, do nothing.
            }
            catch (Exception ex)
            {
                m_logger.TraceError(ex, $"Failed to trigger output\n  Output={outputTriggerData.Output}\n  Active={outputTriggerData.Active}");
            }
        }

        /// <summary>
        /// Executes the SDK action
        /// </summary>
        /// <param name="action">The sdk action that was requested to run.</param>
        /// <returns>true if able to successfully send the action to the driver; false otherwise</returns>
        public async Task<bool> ExecuteAction(Action action)
        {
            // Converted and output actions are both refused once disposed.
            if (m_isDisposed)
            {
                throw new ObjectDisposedException("Driver");
            }

            using (var cts = new CancellationTokenSource(ActionTimeout))
            {
                try
                {
                    // Output triggers are registered for later Ticks instead of being converted
                    // and executed here.
                    if (action.Type == ActionType.TriggerAlarmPanelOutputAction)
                    {
                        // A Type that says output trigger on an object of another class is
                        // rejected with false.
                        if (!(action is TriggerOutputAction triggerOutputAction))
                        {
                            return false;
                        }

                        // The behavior is fetched once and the same instance is registered for
                        // every recipient.
                        var behavior = await m_intrusionManager.Engine.GetEntityAsync<OutputBehavior>(triggerOutputAction.OutputBehavior);

                        foreach (var recipient in triggerOutputAction.AllRecipients)
                        {
                            // Success means registration only: three recipients register the same
                            // behavior three times, and true is returned before any output
                            // changes.
                            m_outputManager?.RegisterBehavior(recipient, behavior);
                        }

                        return true;
                    }

                    // A null result covers unsupported types and mismatched casts from the
                    // converter.
                    var intrusionAction = await m_actionConverter.Convert(action);

                    if (intrusionAction == null)
                    {
                        return false;
                    }

                    // The executer's own result is returned as is.
                    return await m_executer.ExecuteAction(intrusionAction, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Expected, do nothing.
                }
                catch (Exception ex)
                {
                    m_logger.TraceError(ex, "Failed to execute the action");
                }

                // Reached after either catch: a timeout ends here silently, any other error after
                // logging, and both give false.
                return false;
            }
        }
    }
}
