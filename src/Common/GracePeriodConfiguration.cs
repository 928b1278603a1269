/*
 * Holds three grace periods in seconds, fixed at construction because the properties only have
 * getters. No range is checked, so zero or negative values are kept as given.
 */
namespace Lantedor.IntrusionExtensions.Common
{
    /// <summary>
    /// The grace periods of a unit, in seconds.
    /// </summary>
    public class GracePeriodConfiguration
    {
        public GracePeriodConfiguration(int gracePeriod, int alarmGracePeriod, int persistenceGracePeriod)
        {
            GracePeriod = gracePeriod;
            AlarmGracePeriod = alarmGracePeriod;
            PersistenceGracePeriod = persistenceGracePeriod;
        }

        public int GracePeriod { get; }

        public int AlarmGracePeriod { get; }

        public int PersistenceGracePeriod { get; }
    }
}
