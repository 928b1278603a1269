/*
 * Turns output behaviors into timed on/off ticks. Active and Inactive raise their tick at once;
 * Pulse raises on now and off after the behavior's Duration. m_playing keeps one cancellation
 * source per output under m_lock, so a new behavior on an output cancels a pending pulse-off
 * there, and Dispose cancels them all.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Sdk.Entities;

namespace Lantedor.IntrusionExtensions.Common.Outputs
{
    /// <summary>
    /// One change of an output: on or off.
    /// </summary>
    public class OutputTrigger
    {
        public Guid Output { get; set; }

        public bool Active { get; set; }
    }

    /// <summary>
    /// Plays output behaviors over time and raises a tick for each change of an output.
    /// </summary>
    public class OutputManager : IDisposable
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<Guid, CancellationTokenSource> m_playing = new Dictionary<Guid, CancellationTokenSource>();

        public event EventHandler<OutputTrigger> Tick;

        /// <summary>
        /// Plays a behavior on an output, cancelling the one still playing there.
        /// </summary>
        public void RegisterBehavior(Guid output, OutputBehavior behavior)
        {
            var cancellation = new CancellationTokenSource();
            lock (m_lock)
            {
                if (m_playing.Remove(output, out var previous))
                {
                    previous.Cancel();
                }

                m_playing[output] = cancellation;
            }

            // A behavior type without a case raises no tick, but it still cancels what was playing
            // on that output.
            switch (behavior.Type)
            {
                case OutputBehaviorType.Active:
                    RaiseTick(output, true);
                    break;

                case OutputBehaviorType.Inactive:
                    RaiseTick(output, false);
                    break;

                case OutputBehaviorType.Pulse:
                    RaiseTick(output, true);
                    // OnlyOnRanToCompletion means a cancelled delay raises no off tick. For
                    // example, a 2 s pulse followed by Active after 1 s leaves the output on.
                    Task.Delay(behavior.Duration, cancellation.Token).ContinueWith(_ => RaiseTick(output, false),
                        cancellation.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
                    break;
            }
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                foreach (var cancellation in m_playing.Values)
                {
                    cancellation.Cancel();
                }

                m_playing.Clear();
            }
        }

        private void RaiseTick(Guid output, bool active)
        {
            // Raised outside the lock, on the caller's thread for an immediate tick and on a
            // thread-pool thread for a pulse's off tick.
            Tick?.Invoke(this, new OutputTrigger { Output = output, Active = active });
        }
    }
}
