/*
 * Translates an SDK action into a driver-side intrusion action addressed to one panel. The public
 * Convert switches on the action's Type, casts the action to the matching SDK class and passes it
 * to a private overload. Each overload looks up the action's recipients as area or input entities
 * through the intrusion manager's engine and copies their physical names into a new action.
 * Unsupported types and failed casts give null rather than an exception, so callers must check the
 * result. The panel id given at construction is stamped on every action produced.
 */
namespace Lantedor.IntrusionExtensions.ICT.Driver.Actions
{
    using System.Linq;
    using System.Threading.Tasks;

    using Lantedor.IntrusionExtensions.ICT.Common;
    using Lantedor.IntrusionExtensions.ICT.Common.Extensions;
    using Lantedor.IntrusionExtensions.ICT.Common.Logging;
    using Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper;
    using Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper.Helpers;
    using Lantedor.IntrusionExtensions.ICT.Driver.Common.Actions;
    using Lantedor.IntrusionExtensions.ICT.Driver.Common.Interfaces;
    using Lantedor.Sdk;
    using Lantedor.Sdk.Actions;
    using Lantedor.Sdk.Entities;
    using Lantedor.Sdk.Intrusion.Interfaces;

    using BypassInputAction = Lantedor.Sdk.Actions.BypassInputAction;
    using UnbypassInputAction = Lantedor.Sdk.Actions.UnbypassInputAction;

    /// <summary>
    /// Converts an SDK action to its respective intrusion action
    /// </summary>
    public class ActionConverter
    {
        /// <summary>
        /// Static, so one logger is shared by every converter instance.
        /// </summary>
        private static readonly ILogger s_logger = SdkWrapper.CreateClassLogger(typeof(ActionConverter));

        /// <summary>
        /// Its Engine resolves recipient ids to the area or input entities whose physical names
        /// become the panel-side ids.
        /// </summary>
        private readonly IIntrusionManager m_intrusionManager;

        /// <summary>
        /// Copied into PanelId on every action this converter builds.
        /// </summary>
        private readonly string m_panelId;

        /// <summary>
        /// Instantiates a new action converter
        /// </summary>
        /// <param name="intrusionManager">A reference to the intrusion manager.</param>
        /// <param name="panelId">The unique physical identifier of an alarm panel</param>
        public ActionConverter(IIntrusionManager intrusionManager, string panelId)
        {
            m_intrusionManager = intrusionManager;
            m_panelId = panelId;
        }

        /// <summary>
        /// Convert the SDK action to an intrusion action that we can use to execute on the intrusion panel
        /// </summary>
        /// <param name="action">SDK action that we want to convert into an intrusion action</param>
        /// <returns>An intrusion action to execute on the intrusion panel</returns>
        public async Task<IIntrusionAction> Convert(Action action)
        {
            s_logger.TraceDebug($"Received request to convert the sdk action {action.Type}");

            // Dispatch goes by the Type property, not the runtime class. If the two disagree, the
            // as-cast below yields null, the overload returns null, and so does this method.
            switch (action.Type)
            {
                case ActionType.ArmAlarmPanelArea:
                    // Each cast's static type picks the private overload at compile time, so every
                    // case's cast target must match one of the overloads below.
                    return await Convert(action as ArmIntrusionAreaAction);

                case ActionType.DisarmAlarmPanelArea:
                    return await Convert(action as DisarmIntrusionAreaAction);

                case ActionType.AcknowledgeAlarmPanelAreaAlarm:
                    return await Convert(action as AcknowledgeIntrusionAreaAlarmAction);

                case ActionType.SilenceAlarmPanelAreaAlarm:
                    return await Convert(action as SilenceIntrusionAreaAlarmAction);

                case ActionType.TriggerAlarmPanelAreaAlarm:
                    return await Convert(action as TriggerIntrusionAlarmAction);

                case ActionType.BypassInput:
                    // BypassInputAction here is the SDK type through the using alias at the top;
                    // the overload builds the same-named Common.Actions type.
                    return await Convert(action as BypassInputAction);

                case ActionType.UnbypassInput:
                    return await Convert(action as UnbypassInputAction);

                default:
                    // Unsupported types are only logged and then fall through to the null return.
                    s_logger.TraceWarning($"The action {action.Type} is not supported.");
                    break;
            }

            // Null means nothing to execute; ActionManager reports it as a failed action.
            return null;
        }

        private async Task<IIntrusionAction> Convert(AcknowledgeIntrusionAreaAlarmAction sdkAction)
        {
            // This guard is what catches a failed as-cast from the dispatching Convert.
            if (sdkAction == null)
            {
                return null;
            }

            // All recipients are resolved in one call; the two boolean arguments are the same in
            // every overload in this class.
            var sdkAreas = await m_intrusionManager.Engine.GetEntitiesAsync<IntrusionArea>(sdkAction.AllRecipients, false, false);

            // Null entries and entities without a physical name are both dropped, so three
            // recipients with one unnamed area give two AreaIds. An action with an empty list is
            // still returned when nothing resolves.
            return new AcknowledgeAreaAlarmAction
            {
                AreaIds  = sdkAreas.Select(x => x?.PhysicalName).Where(x => x != null).ToList(),
                PanelId = m_panelId
            };
        }

        private async Task<IIntrusionAction> Convert(ArmIntrusionAreaAction sdkAction)
        {
            if (sdkAction == null)
            {
                return null;
            }

            var sdkAreas = await m_intrusionManager.Engine.GetEntitiesAsync<IntrusionArea>(sdkAction.AllRecipients, false, false);

            // Arming options are copied from ArmingData: CustomDelay passes through unchanged,
            // while Scope, Timing and Type are mapped by the ToGimp extension methods into the
            // client request's types.
            return new ArmAreaAction
            {
                AreaIds = sdkAreas.Select(x => x?.PhysicalName).Where(x => x != null).ToList(),
                PanelId = m_panelId,
                Data = new Lantedor.IntrusionDetection.Gimp.v1.Client.ArmingRequestData
                {
                    CustomDelay = sdkAction.ArmingData.CustomDelay,
                    Scope = sdkAction.ArmingData.Scope.ToGimp(),
                    Timing = sdkAction.ArmingData.Timing.ToGimp(),
                    Type = sdkAction.ArmingData.Type.ToGimp()
                }
            };
        }

        private async Task<IIntrusionAction> Convert(DisarmIntrusionAreaAction sdkAction)
        {
            if (sdkAction == null)
            {
                return null;
            }

            var sdkAreas = await m_intrusionManager.Engine.GetEntitiesAsync<IntrusionArea>(sdkAction.AllRecipients, false, false);

            return new DisarmAreaAction
            {
                AreaIds = sdkAreas.Select(x => x?.PhysicalName).Where(x => x != null).ToList(),
                PanelId = m_panelId
            };
        }

        private async Task<IIntrusionAction> Convert(BypassInputAction sdkAction)
        {
            if (sdkAction == null)
            {
                return null;
            }

            // Recipients are resolved as input devices rather than areas, and their physical names
            // become InputIds.
            var inputs = await m_intrusionManager.Engine.GetEntitiesAsync<AlarmPanelInputDevice>(sdkAction.AllRecipients, false, false);

            // The Common.Actions qualifier selects the driver-side action, distinct from the
            // aliased SDK parameter type.
            return new Common.Actions.BypassInputAction
            {
                InputIds = inputs.Select(x => x?.PhysicalName).Where(x => x != null).ToList(),
                PanelId = m_panelId
            };
        }

        private async Task<IIntrusionAction> Convert(UnbypassInputAction sdkAction)
        {
            if (sdkAction == null)
            {
                return null;
            }

            var inputs = await m_intrusionManager.Engine.GetEntitiesAsync<AlarmPanelInputDevice>(sdkAction.AllRecipients, false, false);

            // Same filtering as bypass: inputs that are null or have no physical name are left out
            // of InputIds.
            return new Common.Actions.UnbypassInputAction
            {
                InputIds = inputs.Select(x => x?.PhysicalName).Where(x => x != null).ToList(),
                PanelId = m_panelId
            };
        }

        private async Task<IIntrusionAction> Convert(SilenceIntrusionAreaAlarmAction sdkAction)
        {
            if (sdkAction == null)
            {
                return null;
            }

            var sdkAreas = await m_intrusionManager.Engine.GetEntitiesAsync<IntrusionArea>(sdkAction.AllRecipients, false, false);

            // Silence and acknowledge build the same shape of action, areas plus panel, and differ
            // only in the type created.
            return new SilenceAreaAlarmAction
            {
                AreaIds = sdkAreas.Select(x => x?.PhysicalName).Where(x => x != null).ToList(),
                PanelId = m_panelId
            };
        }

        private async Task<IIntrusionAction> Convert(TriggerIntrusionAlarmAction sdkAction)
        {
            if (sdkAction == null)
            {
                return null;
            }

            var sdkAreas = await m_intrusionManager.Engine.GetEntitiesAsync<IntrusionArea>(sdkAction.AllRecipients, false, false);

            // The SDK trigger action maps onto an area-level trigger, so recipients are looked up
            // as areas.
            return new TriggerAreaAlarmAction
            {
                AreaIds = sdkAreas.Select(x => x?.PhysicalName).Where(x => x != null).ToList(),
                PanelId = m_panelId
            };
        }
    }
}
