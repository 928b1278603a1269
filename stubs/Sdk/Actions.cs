// Stand-in for the host SDK's actions and arming options: the requests the host hands to a driver.
using System;
using System.Collections.Generic;
using Lantedor.Sdk.Intrusion.Enumerations;

namespace Lantedor.Sdk.Intrusion.Enumerations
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
}

namespace Lantedor.Sdk.Actions
{
    /// <summary>
    /// An action that the host asks a driver to execute on its recipients.
    /// </summary>
    public class Action
    {
        public Action(ActionType type)
        {
            Type = type;
        }

        public ActionType Type { get; }

        public List<Guid> AllRecipients { get; } = new List<Guid>();
    }

    /// <summary>
    /// The options of an arming request.
    /// </summary>
    public class ArmingData
    {
        public int CustomDelay { get; set; }

        public ArmingScope Scope { get; set; }

        public ArmingTiming Timing { get; set; }

        public ArmingType Type { get; set; }
    }

    public class ArmIntrusionAreaAction : Action
    {
        public ArmIntrusionAreaAction() : base(ActionType.ArmAlarmPanelArea)
        {
        }

        public ArmingData ArmingData { get; set; } = new ArmingData();
    }

    public class DisarmIntrusionAreaAction : Action
    {
        public DisarmIntrusionAreaAction() : base(ActionType.DisarmAlarmPanelArea)
        {
        }
    }

    public class AcknowledgeIntrusionAreaAlarmAction : Action
    {
        public AcknowledgeIntrusionAreaAlarmAction() : base(ActionType.AcknowledgeAlarmPanelAreaAlarm)
        {
        }
    }

    public class SilenceIntrusionAreaAlarmAction : Action
    {
        public SilenceIntrusionAreaAlarmAction() : base(ActionType.SilenceAlarmPanelAreaAlarm)
        {
        }
    }

    public class TriggerIntrusionAlarmAction : Action
    {
        public TriggerIntrusionAlarmAction() : base(ActionType.TriggerAlarmPanelAreaAlarm)
        {
        }
    }

    public class BypassInputAction : Action
    {
        public BypassInputAction() : base(ActionType.BypassInput)
        {
        }
    }

    public class UnbypassInputAction : Action
    {
        public UnbypassInputAction() : base(ActionType.UnbypassInput)
        {
        }
    }

    public class TriggerOutputAction : Action
    {
        public TriggerOutputAction() : base(ActionType.TriggerAlarmPanelOutputAction)
        {
        }

        public Guid OutputBehavior { get; set; }
    }
}
