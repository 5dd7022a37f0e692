namespace NationalInstruments.Skyline.TagIngestion
{
    using System.Collections.Generic;
    using System.Threading;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

    /// <summary>
    /// A queue of tag updates.
    /// </summary>
    internal interface ITagUpdateQueue
    {
        /// <summary>
        /// Gets the number of updates that are in the queue.
        /// </summary>
        /// <remarks>This is only used for unit testing.</remarks>
        int Count { get; }

        /// <summary>
        /// Adds the updates.
        /// </summary>
        /// <param name="updates">The updates to add.</param>
        /// <param name="cancellationToken">A token to signal a cancellation.</param>
        void Add(List<UpdateWithAggregatesAndMetadata> updates, CancellationToken cancellationToken);

        /// <summary>
        /// Adds items that are queued into the specified destination until a cancellation is requested.
        /// </summary>
        /// <param name="destination">The destination.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void CollectUpdates(List<UpdateWithAggregatesAndMetadata> destination, CancellationToken cancellationToken);
    }
}
