/*
 * Hosts the tag current-value service, exported through MEF as a ManagedServiceBase under its name
 * and the -tcv option. It receives the TagIngestion configuration section and uses it to open a
 * Redis connection and build a TagCurrentValueStore around it. After that it answers current-value
 * queries and aggregate resets by handing each message to the store and publishing what the store
 * returns. The Redis connection is owned here and is closed on reconfiguration and on disposal.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using StackExchange.Redis;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <inheritdoc/>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-tcv")]
    public class TagCurrentValueService : ManagedServiceBase
    {
        private const string Name = "TagCurrentValue";
        /// <summary>
        /// Replaced on each successful configuration; this service owns the connection and disposes
        /// it.
        /// </summary>
        private IConnectionMultiplexer _redis = null;
        /// <summary>
        /// Rebuilt on every successful configuration; both handlers call it, so it stays null until
        /// the first configuration succeeds.
        /// </summary>
        private TagCurrentValueStore _store;
        private bool _disposed;

        private static ManagedServiceBuilder GetServiceBuilder()
        {
            return new ManagedServiceBuilder(Name)
            {
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> { "TagIngestion" },
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler = (traceLoggerProvider) =>
                    {
                        // Work messages are authenticated by API key before they reach the
                        // handlers.
                        return new ApiKeyAuthHandler(traceLoggerProvider);
                    },
                },
            };
        }

        /// <summary>
        /// Initializes the <see cref="TagCurrentValueService"/> class using the specified TagCurrentValueService <see cref="ManagedServiceBuilder"/>.
        /// </summary>
        /// <param name="shutdownEvent">The event used to stop the ManagedServiceBase instance.</param>
        [ImportingConstructor]
        public TagCurrentValueService(
            [Import]
            ManualResetEvent shutdownEvent)
            : base(GetServiceBuilder(), shutdownEvent)
        {
            // Maps each request message type to its handler; Initialize runs only after both are
            // registered.
            RegisterWorkSubscriberCallback(typeof(TagCvQueryCurrentValuesByPathRequest), HandleQueryCurrentValuesByPath);
            RegisterWorkSubscriberCallback(typeof(TagCvResetAggregatesRoutedMessage), HandleResetAggregates);
            Initialize();
        }

        /// <inheritdoc />
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var tagSection = ConfigurationManagerService.GetSection(sections, "TagIngestion");
            if (tagSection == null)
            {
                TraceLogger.Error("Tag Configuration Missing. Please check TagIngestion.json in Config directory");
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            try
            {
                // If GetRedisConnection throws, _redis keeps the previous connection and _store is
                // not rebuilt.
                var previousRedis = _redis;
                _redis = TagUtility.GetRedisConnection(tagSection);
                // A configuration delivered again replaces the connection; the previous one is closed.
                previousRedis?.Dispose();
            }
            catch (RedisConnectionException e)
            {
                TraceLogger.Error("Unable to authenticate connection to Redis database. Please check KeyValueDatabase.json in Config directory: " +
                    e.Message);
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            // A fresh communicator and store are built around the new connection each time
            // configuration succeeds; returning null reports success.
            var communicator = new AmqpServiceCommunicator(WorkSubscriber, InstanceSubscriber, MessageService);
            _store = new TagCurrentValueStore(_redis, communicator, TraceLogger);
            return null;
        }

        private void HandleQueryCurrentValuesByPath(GenericMessage message)
        {
            var request = message.ToTagCvQueryCurrentValuesByPathRequest();
            PublishResponse(_store.QueryCurrentValuesByPath(request));
        }

        private void HandleResetAggregates(GenericMessage message)
        {
            var request = message.ToTagCvResetAggregatesRoutedMessage();
            // The reset reply is published as a generic response tied to its request, while the
            // query publishes the store's typed response directly.
            PublishGenericResponse(request, _store.ResetAggregates(request));
        }




        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // The _disposed flag makes a repeated Dispose close the connection only once, while
            // the base class is still called every time.
            if (disposing && !_disposed)
            {
                _redis?.Dispose();
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
