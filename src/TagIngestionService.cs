/*
 * Receives routed tag-value update messages from the work subscriber, passes each one to a
 * TagIngestionStore and publishes the store's Error, or null on success, as the response. The
 * store and its collaborators exist only after TrySetConfiguration succeeds. That method opens the
 * Redis connection and builds a timer-driven update queue, a broadcaster that reads from that
 * queue, and the store that writes to Redis and hands results to the broadcaster. Dispose releases
 * the broadcaster, then the queue, then the Redis connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using StackExchange.Redis;
using System.Collections.Concurrent;

namespace NationalInstruments.Skyline.TagIngestion
{
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-ti")]
    public class TagIngestionService : ManagedServiceBase
    {
        /// <summary>
        /// Serves as the export metadata name, the builder name and the configuration section that
        /// TrySetConfiguration looks up, so these three always match.
        /// </summary>
        public const string Name = "TagIngestion";
        // Bulk updates are no more frequent than this
        private static readonly TimeSpan BroadcastInterval = TimeSpan.FromMilliseconds(100);

        // variables for Redis methods
        private IConnectionMultiplexer _redis;
        /// <summary>
        /// The store, queue and broadcaster are rebuilt each time a configuration is applied.
        /// </summary>
        private TagIngestionStore _store;
        private TimedTagUpdateQueue _updateQueue;
        private BulkTagUpdateBroadcaster _updateBroadcaster;
        private bool _disposed;

        [ImportingConstructor]
        public TagIngestionService(
            [Import] ManualResetEvent shutdownEvent) :
            base(GetServiceBuilder(), shutdownEvent)
        {
            RegisterWorkSubscriberCallback(typeof(TagUpdateValuesRoutedMessage), HandleUpdateValues);
            Initialize();
        }

        private static ManagedServiceBuilder GetServiceBuilder()
        {
            // ConfigurationSections lists the same section that TrySetConfiguration reads with
            // GetSection, and NoConfigurationRequest = false is what lets that method be called
            // with it.
            return new ManagedServiceBuilder(Name)
            {
                NumberOfWorkConsumers = 2,
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string>() { Name },
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler = traceLoggerProvider => new ApiKeyAuthHandler(traceLoggerProvider)
                }
            };
        }

        /// <summary>
        /// Returning null accepts the configuration; any Error rejects it, and the store is then
        /// left as it was before.
        /// </summary>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var configuration = ConfigurationManagerService.GetSection(sections, Name);
            if (configuration == null)
            {
                TraceLogger.Error("Tag Configuration Missing. Please check TagIngestion.json in Config directory");
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            // When the key is absent, the limit defaults to 1000 values per second, which is then
            // passed to the store.
            var throttlingLimit = ConfigurationManagerService.GetValue(configuration, "Throttling.ValuesPerSecond", 1000);

            try
            {
                // The old connection is kept until the new one is assigned. If GetRedisConnection
                // throws, _redis still holds the old connection and nothing is disposed.
                var previousRedis = _redis;
                _redis = TagUtility.GetRedisConnection(configuration);
                // A configuration delivered again replaces the connection; the previous one is closed.
                previousRedis?.Dispose();
            }
            catch (RedisConnectionException ex)
            {
                TraceLogger.Error("Unable to authenticate connection to Redis database. Please check KeyValueDatabase.json in Config directory: " + ex.Message);
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            var baseCommunicator = new AmqpServiceCommunicator(WorkSubscriber, InstanceSubscriber, MessageService);
            var timer = new ClockCountdownTimer(BroadcastInterval);
            _updateQueue = new TimedTagUpdateQueue(timer);
            _updateBroadcaster = new BulkTagUpdateBroadcaster(baseCommunicator, _updateQueue, TraceLogger);
            _store = new TagIngestionStore(_redis, baseCommunicator, _updateBroadcaster, TraceLogger, throttlingLimit);

            return null;
        }

        /// <summary>
        /// Called with a list of updated tag IDs
        /// </summary>
        /// <param name="generic">generic message that has ons of input</param>
        private void HandleUpdateValues(GenericMessage generic)
        {
            // Relies on _store, which is assigned only by a successful TrySetConfiguration.
            var request = generic.ToTagUpdateValuesRoutedMessage();
            var response = _store.UpdateValues(request);
            PublishGenericResponse(request, response);
        }

        protected override void Dispose(bool disposing)
        {
            // The _disposed flag makes a repeated Dispose skip the release calls. The base Dispose
            // still runs every time.
            if (disposing && !_disposed)
            {
                _updateBroadcaster?.Dispose();
                _updateQueue?.Dispose();
                _redis?.Dispose();

                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
