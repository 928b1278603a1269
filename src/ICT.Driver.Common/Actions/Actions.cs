/*
 * Each panel command is an IIntrusionAction whose ExecuteAsync makes one GimpClient call with its
 * PanelId and target ids. Area and input actions share their id lists through abstract bases; the
 * output action carries one output id and the wanted state. DriverCore.ExecuteAction runs
 * ExecuteAsync inside IGimpClientManager.SendAsync, so refused or unreachable requests are
 * reported there.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.IntrusionDetection.Gimp.v1.Client;
using Lantedor.IntrusionExtensions.ICT.Driver.Common.Interfaces;

namespace Lantedor.IntrusionExtensions.ICT.Driver.Common.Actions
{
    /// <summary>
    /// An action on areas of a panel.
    /// </summary>
    public abstract class AreaAction : IIntrusionAction
    {
        /// <summary>
        /// Starts as an empty list, so ExecuteAsync passes a list, not null, unless the setter is
        /// given null.
        /// </summary>
        public List<string> AreaIds { get; set; } = new List<string>();

        /// <summary>
        /// Passed to the client unchecked, so it must be set before ExecuteAsync.
        /// </summary>
        public string PanelId { get; set; }

        public abstract Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken);
    }

    public class ArmAreaAction : AreaAction
    {
        /// <summary>
        /// Has no default; it is handed unchanged to ArmAreasAsync, so it must be set before
        /// execution.
        /// </summary>
        public ArmingRequestData Data { get; set; }

        /// <summary>
        /// The client's task is returned without awaiting, so its exceptions surface to whoever
        /// awaits ExecuteAsync.
        /// </summary>
        public override Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken) => client.ArmAreasAsync(PanelId, AreaIds, Data, cancellationToken);
    }

    public class DisarmAreaAction : AreaAction
    {
        public override Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken) => client.DisarmAreasAsync(PanelId, AreaIds, cancellationToken);
    }

    public class AcknowledgeAreaAlarmAction : AreaAction
    {
        public override Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken) => client.AcknowledgeAreaAlarmsAsync(PanelId, AreaIds, cancellationToken);
    }

    public class SilenceAreaAlarmAction : AreaAction
    {
        public override Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken) => client.SilenceAreaAlarmsAsync(PanelId, AreaIds, cancellationToken);
    }

    public class TriggerAreaAlarmAction : AreaAction
    {
        public override Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken) => client.TriggerAreaAlarmsAsync(PanelId, AreaIds, cancellationToken);
    }

    /// <summary>
    /// An action on inputs of a panel.
    /// </summary>
    public abstract class InputAction : IIntrusionAction
    {
        public List<string> InputIds { get; set; } = new List<string>();

        public string PanelId { get; set; }

        public abstract Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken);
    }

    public class BypassInputAction : InputAction
    {
        public override Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken) => client.BypassInputsAsync(PanelId, InputIds, cancellationToken);
    }

    public class UnbypassInputAction : InputAction
    {
        public override Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken) => client.UnbypassInputsAsync(PanelId, InputIds, cancellationToken);
    }

    /// <summary>
    /// Turns an output of a panel on or off.
    /// </summary>
    public class TriggerOutputAction : IIntrusionAction
    {
        public string PanelId { get; set; }

        public string OutputId { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Active true asks for the output on, false for off.
        /// </summary>
        public Task ExecuteAsync(GimpClient client, CancellationToken cancellationToken) => client.SetOutputAsync(PanelId, OutputId, Active, cancellationToken);
    }
}
