// Stand-in for the host SDK's entities: plain property bags that the in-memory engine holds.
using System;
using System.Net;
using Lantedor.Sdk.Intrusion;

namespace Lantedor.Sdk.Entities
{
    /// <summary>
    /// Any entity of the system.
    /// </summary>
    public class Entity
    {
        public Guid Guid { get; set; } = Guid.NewGuid();

        public string Name { get; set; }
    }

    /// <summary>
    /// An access control unit.
    /// </summary>
    public class Unit : Entity
    {
    }

    /// <summary>
    /// An intrusion panel enrolled in the intrusion role.
    /// </summary>
    public class IntrusionUnit : Entity
    {
        public string Id { get; set; }

        public IntrusionUnitCapabilities Capabilities { get; set; }

        public bool ACFailure { get; set; }

        public bool BatteryFailure { get; set; }

        public bool Tamper { get; set; }

        public EntityState RunningState { get; set; } = EntityState.Offline;

        public string ExtensionXml { get; set; }

        public IPAddress IpAddress { get; set; }

        public ushort CommandPort { get; set; }

        public string Model { get; set; }
    }

    /// <summary>
    /// An area of an intrusion panel.
    /// </summary>
    public class IntrusionArea : Entity
    {
        public string PhysicalName { get; set; }
    }

    /// <summary>
    /// An input of an intrusion panel.
    /// </summary>
    public class AlarmPanelInputDevice : Entity
    {
        public string PhysicalName { get; set; }
    }

    /// <summary>
    /// An output of an intrusion panel.
    /// </summary>
    public class AlarmPanelOutputDevice : Entity
    {
        public string PhysicalName { get; set; }
    }

    /// <summary>
    /// The kinds of output behaviors.
    /// </summary>
    public enum OutputBehaviorType
    {
        Active,
        Inactive,
        Pulse
    }

    /// <summary>
    /// How an output is driven when it is triggered.
    /// </summary>
    public class OutputBehavior : Entity
    {
        public OutputBehaviorType Type { get; set; }

        public TimeSpan Duration { get; set; }
    }
}
