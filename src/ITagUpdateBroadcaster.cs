namespace NationalInstruments.Skyline.TagIngestion
{
    using System.Collections.Generic;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

    /// <summary>
    /// Provides mechanisms to broadcast tag updates.
    /// </summary>
    public interface ITagUpdateBroadcaster
    {
        /// <summary>
        /// If there currently more than one outstanding update this method will block until there is not only one update.
        /// </summary>
        void BlockUpdateIfNeeded();

        /// <summary>
        /// Broadcasts the updates.
        /// </summary>
        /// <param name="updatesWithAggregates">The updates with aggregates.</param>
        void BroadcastUpdates(List<UpdateWithAggregatesAndMetadata> updatesWithAggregates);
    }
}
