/*
 * Converts the host SDK's arming scope, timing and type enums to the GIMP client's enums of the
 * same names, member by member, as ToGimp extension methods. Any value without a case, such as
 * (Host.ArmingScope)7, throws ArgumentOutOfRangeException carrying that value instead of mapping
 * to a default.
 */
using System;
using Gimp = Lantedor.IntrusionDetection.Gimp.v1.Client;
using Host = Lantedor.Sdk.Intrusion.Enumerations;

namespace Lantedor.IntrusionExtensions.ICT.Common.SdkWrapper.Helpers
{
    /// <summary>
    /// Converts the host's arming options to those of the GIMP client.
    /// </summary>
    public static class ArmingExtensions
    {
        public static Gimp.ArmingScope ToGimp(this Host.ArmingScope scope)
        {
            switch (scope)
            {
                case Host.ArmingScope.Master: return Gimp.ArmingScope.Master;
                case Host.ArmingScope.Perimeter: return Gimp.ArmingScope.Perimeter;
                default: throw new ArgumentOutOfRangeException(nameof(scope), scope, null);
            }
        }

        public static Gimp.ArmingTiming ToGimp(this Host.ArmingTiming timing)
        {
            switch (timing)
            {
                case Host.ArmingTiming.Delayed: return Gimp.ArmingTiming.Delayed;
                case Host.ArmingTiming.Immediate: return Gimp.ArmingTiming.Immediate;
                // Only the enum value is converted. The GIMP request's CustomDelay, which goes
                // with Custom timing, must be set separately.
                case Host.ArmingTiming.Custom: return Gimp.ArmingTiming.Custom;
                default: throw new ArgumentOutOfRangeException(nameof(timing), timing, null);
            }
        }

        public static Gimp.ArmingType ToGimp(this Host.ArmingType type)
        {
            switch (type)
            {
                case Host.ArmingType.Normal: return Gimp.ArmingType.Normal;
                case Host.ArmingType.Forced: return Gimp.ArmingType.Forced;
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
