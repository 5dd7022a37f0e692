/*
 * Moves batches of ingested tag updates from a shared queue to a service-bus broadcast on one
 * background thread that the constructor starts. Producers call BlockUpdateIfNeeded to wait while
 * the queue holds ten or more batches, then call BroadcastUpdates to enqueue. The thread collects
 * the pending batches, merges them into one entry per path and workspace, publishes a single
 * TagNewTagsIngestedBroadcast and records throughput. Both sides share one CancellationTokenSource
 * that stops waiting, enqueuing and collecting, and Dispose uses it to end the thread before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Broadcasts updates for all ingested tags
    /// </summary>
    sealed class BulkTagUpdateBroadcaster : IDisposable, ITagUpdateBroadcaster
    {
        /// <summary>
        /// Block if the number of messages in this queue exceeds this threshold
        /// </summary>
        internal const int MessageInUpdateQueueThreshold = 10;

        /// <summary>
        ///  Interval between check for bulk write diagnostics.
        /// </summary>
        const int LogWriteInterval = 1000;

        /// <summary>
        /// Set only at the end of Dispose, after the thread has been joined; the public methods
        /// check it to refuse work once disposal has finished.
        /// </summary>
        bool _disposed;

        readonly ITagUpdateQueue _broadcastUpdateQueue;
        /// <summary>
        /// Shared by producers and the write thread: cancelling it ends BlockUpdateIfNeeded waits
        /// and the collect loop, and it is handed to every queue add.
        /// </summary>
        readonly CancellationTokenSource _cancellation;
        readonly IAmqpServiceCommunicator _communicator;
        readonly ITraceLogger _logger;
        readonly TracePoint _traceInfo;
        /// <summary>
        /// Runs from construction until Dispose joins it.
        /// </summary>
        readonly Thread _writeThread;

        /// <summary>
        /// BroadcastUpdate Constructor
        /// </summary>
        /// <param name="communicator">interface to communicate on the service bus</param>
        /// <param name="queue">the queue used to collect updates to be broadcast</param>
        /// <param name="logger">Logger interface</param>
        public BulkTagUpdateBroadcaster(IAmqpServiceCommunicator communicator, ITagUpdateQueue queue, ITraceLogger logger)
        {
            _communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
            _broadcastUpdateQueue = queue ?? throw new ArgumentNullException(nameof(queue));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _traceInfo = _logger.MakeTracePoint("Info");
            _cancellation = new CancellationTokenSource();

            // The thread starts at once, and every field it reads is assigned above, so starting
            // it must stay the last step.
            _writeThread = new Thread(BulkBroadcastThread) { Name = "TagIngestionBulkWriteThread" };
            _writeThread.Start();
        }

        #region ITagUpdateBroadcaster Implementation

        /// <summary>
        /// Block if the size of the update broadcast queue exceeds the configured limit.
        /// </summary>
        public void BlockUpdateIfNeeded()
        {
            if (_disposed)
                throw new OperationCanceledException("Broadcaster has been disposed");

            CancellationToken cancel = _cancellation.Token;
            // Spin-waits instead of blocking on a signal: each pass rechecks the count and yields
            // the processor, so a producer is released as soon as the write thread drains the
            // queue below ten batches.
            while (_broadcastUpdateQueue.Count >= MessageInUpdateQueueThreshold)
            {
                // Lets Dispose release a producer that is still waiting, because a queue that is
                // never drained would otherwise keep it spinning.
                cancel.ThrowIfCancellationRequested();
                Thread.Yield();
            }
        }

        /// <summary>
        /// Broadcast updates for a tag
        /// </summary>
        /// <param name="updatesWithAggregates">the updates to broadcast</param>
        public void BroadcastUpdates(List<UpdateWithAggregatesAndMetadata> updatesWithAggregates)
        {
            if (_disposed)
                throw new OperationCanceledException("Broadcaster has been disposed");

            // Passes the token along with the batch, so the add uses the same cancellation as the
            // write thread.
            _broadcastUpdateQueue.Add(updatesWithAggregates, _cancellation.Token);
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Cancelling must come before Join: the thread leaves its loop only on cancellation,
            // so joining first would never return.
            _cancellation.Cancel();
            _writeThread.Join();
            // Disposed only after Join, because the thread reads the token until it exits.
            _cancellation.Dispose();
            _disposed = true;
        }
        #endregion

        void BulkBroadcastThread()
        {
            // One list is reused for every batch: CollectUpdates fills it and it is cleared at the
            // end of each pass.
            List<UpdateWithAggregatesAndMetadata> updates = new List<UpdateWithAggregatesAndMetadata>();

            BulkBroadcastStatistics statistics = new BulkBroadcastStatistics(_logger, _traceInfo);

            while (!_cancellation.IsCancellationRequested)
            {
                // Pull messages from the queue
                try
                {
                    // Cancellation while collecting ends the thread, and anything already
                    // collected into the list is not broadcast.
                    _broadcastUpdateQueue.CollectUpdates(updates, _cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    break; // If we're cancelling break out of the while loop
                }

                try
                {
                    List<UpdateWithAggregatesAndMetadata> collapsedUpdates = CollapseUpdatesByPath(updates);

                    _logger.Log(_traceInfo, $"Broadcasting {collapsedUpdates.Count} ingested tags");

                    _communicator.PublishBroadcast(new TagNewTagsIngestedBroadcast(collapsedUpdates));

                    // Counts values across all merged tags; for example, two tags with 3 and 4
                    // updates add 7 values and 2 tags.
                    statistics.AddValues(collapsedUpdates.Sum(u => u.Updates.Count), collapsedUpdates.Count);
                }
                catch (SkylineException ex)
                {
                    // Only SkylineException is caught here; the failed batch is logged, then
                    // dropped by the Clear below, and the loop goes on to the next collection.
                    _logger.Error(ex.Error);
                }

                // Clearing outside the try means a batch is never re-sent, whether its publish
                // succeeded or failed.
                updates.Clear();
            }
        }

        /// <summary>
        /// Group updates by path into one update message for each tag path
        /// </summary>
        /// <param name="updates">The unsorted updates</param>
        /// <returns>A list of one update message with all updates for each tag</returns>
        List<UpdateWithAggregatesAndMetadata> CollapseUpdatesByPath(IEnumerable<UpdateWithAggregatesAndMetadata> updates)
        {
            // The key includes the workspace, so one path in two workspaces stays as two entries;
            // groups keep the order in which their keys first appear.
            ILookup<(string Path, string Workspace), UpdateWithAggregatesAndMetadata> lookup = updates.ToLookup(u => (u.Tag.Path, u.Tag.Workspace));

            List<UpdateWithAggregatesAndMetadata> collapse = new List<UpdateWithAggregatesAndMetadata>(lookup.Count);

            foreach (IGrouping<(string Path, string Workspace), UpdateWithAggregatesAndMetadata> group in lookup)
            {
                UpdateWithAggregatesAndMetadata combined = null;
                // Each group has at least one element, so combined is always set before the sort
                // below.
                foreach (UpdateWithAggregatesAndMetadata current in group)
                {
                    if (combined == null)
                    {
                        // The first update object is reused as the merged result, so its Updates
                        // list is extended in place rather than copied.
                        combined = current;
                    }
                    else
                    {
                        combined.Updates.AddRange(current.Updates); // This does copy all the element references.
                    }
                }
                // Restores time order after merging; for example, batches [t3, t1] and [t2] for
                // one tag become [t1, t2, t3]. List.Sort is not stable, so updates with equal
                // timestamps may change their relative order.
                combined.Updates.Sort((u1, u2) => u1.Timestamp.CompareTo(u2.Timestamp));
                collapse.Add(combined);
            }

            return collapse;
        }

        /// <summary>
        /// Accumulates write and value counts on the write thread and logs one summary line per
        /// interval of just over a second.
        /// </summary>
        class BulkBroadcastStatistics
        {
            ITraceLogger TraceLogger { get; }
            TracePoint TraceInfo { get; }
            /// <summary>
            /// Environment.TickCount, in milliseconds, at the start of the current interval.
            /// </summary>
            int TickCount { get; set; }
            int ValueCount { get; set; }
            int WriteCount { get; set; }

            public BulkBroadcastStatistics(ITraceLogger traceLogger, TracePoint traceInfo)
            {
                TraceLogger = traceLogger;
                TraceInfo = traceInfo;

                // Starts the first interval at construction time.
                ClearValues();
            }

            public void AddValues(int valueCount, int tagCount)
            {
                WriteCount++;
                ValueCount += valueCount;

                // Elapsed milliseconds since the last clear; int subtraction keeps the difference
                // correct across a TickCount wrap. For example, with a start of 5000 and writes at
                // 5400 and 6100, the second call sees 1100 > 1000 and logs 2 writes.
                if (System.Environment.TickCount - TickCount > LogWriteInterval)
                {
                    // The tag count logged belongs to the latest batch only, while writes and
                    // values are totals for the interval.
                    TraceLogger.Log
                    (
                        TraceInfo,
                        "{0} writes    {1} distinct tags, {2} total values in {3} msecs",
                        WriteCount,
                        tagCount,
                        ValueCount,
                        System.Environment.TickCount - TickCount
                    );
                    // Restarts the interval from now, so no count carries into the next summary.
                    ClearValues();
                }
            }

            void ClearValues()
            {
                TickCount = System.Environment.TickCount;
                WriteCount = 0;
                ValueCount = 0;
            }
        }
    }
}
