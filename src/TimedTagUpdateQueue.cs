namespace NationalInstruments.Skyline.TagIngestion
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

    /// <summary>
    /// Queue used to hold tag update requests until they can be broadcast.
    /// </summary>
    internal sealed class TimedTagUpdateQueue : ITagUpdateQueue, IDisposable
    {
        /// <summary>
        /// The number of tag updates that will be contained in a broadcast message before it is broadcast.
        /// </summary>
        internal const int UpdateValueCountThreshold = 50000;

        /// <summary>
        /// Thread-safe queue used to hold update requests until they are ready to be broadcast
        /// </summary>
        private readonly BlockingCollection<List<UpdateWithAggregatesAndMetadata>> _queue;

        /// <summary>
        /// Gets the amount of time left on the timer since the last time the queue was best effort emptied.
        /// </summary>
        private readonly ICountdownTimer _timer;

        /// <summary>
        /// Initializes a new instance of the <see cref="TimedTagUpdateQueue"/> class.
        /// </summary>
        /// <param name="timer">Timer for the best effort queue.</param>
        public TimedTagUpdateQueue(ICountdownTimer timer)
        {
            _timer = timer;
            _queue = new BlockingCollection<List<UpdateWithAggregatesAndMetadata>>();
        }

        /// <inheritdoc />
        public int Count
        {
            get { return _queue.Count; }
        }

        /// <inheritdoc />
        public void Add(List<UpdateWithAggregatesAndMetadata> updates, CancellationToken cancellationToken)
        {
            if (updates == null)
            {
                throw new ArgumentNullException(nameof(updates));
            }

            _queue.Add(updates, cancellationToken);
        }

        /// <inheritdoc />
        public void CollectUpdates(List<UpdateWithAggregatesAndMetadata> destination, CancellationToken cancellationToken)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            // Blocks until at least one batch is queued, so the method never returns with nothing
            // collected unless cancellation throws.
            List<UpdateWithAggregatesAndMetadata> updates = _queue.Take(cancellationToken);
            int collectedUpdateCount = 0;

            // The countdown restarts only after the first batch arrives, so the time window is
            // measured from the first update and not from when the caller began waiting.
            _timer.Reset();

            while (true)
            {
                // The threshold counts individual updates inside each batch, not batches. One
                // batch larger than 50000 is still taken whole, so a result can exceed the
                // threshold.
                collectedUpdateCount += updates.Sum(u => u.Updates.Count);
                destination.AddRange(updates);

                // Check to see if time remains or if this iteration exceeded the background
                // update threshold.
                // Passing "cancellationToken" to TryTake throws OperationCanceledException if a
                // shutdown was requested.
                int remainingTimeAmount = (int)_timer.RemainingTime.TotalMilliseconds;
                // Stops when the threshold is reached, when no time remains, or when nothing
                // arrives before the remaining time runs out. With 200 ms left, TryTake waits at
                // most 200 ms for the next batch.
                if (collectedUpdateCount >= UpdateValueCountThreshold ||
                    remainingTimeAmount == 0 ||
                    !_queue.TryTake(out updates, remainingTimeAmount, cancellationToken))
                {
                    break;
                }
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Disposing while another thread is inside Add or CollectUpdates makes that call throw
            // ObjectDisposedException.
            _queue.Dispose();
        }
    }
}
