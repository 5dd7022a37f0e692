/*
 * Runs the tag information service, exported for composition under the name TagInfo with option
 * -tinf. It answers create, update, delete and query requests for tags from its work subscriber,
 * using a store built on a Redis connection. The constructor registers the five message handlers
 * and then initializes the base service. The store those handlers call is assigned only in
 * TrySetConfiguration, alongside the Redis connection and a migration manager. The manager is kept
 * only when BeginMigration returns true, so Shutdown can cancel it and Dispose can release it.
 */
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using StackExchange.Redis;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Manages setup and shutdown of Tag service which provides RPC and HTTP API to access tag data.
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-tinf")]
    public class TagInfoService : ManagedServiceBase
    {
        private const string Name = "TagInfo";

        /// <summary>
        /// Replaced on each successful configuration, and released in Dispose.
        /// </summary>
        private IConnectionMultiplexer _redis;
        private TagInfoStore _store;
        /// <summary>
        /// Non-null only while BeginMigration has returned true for the current configuration.
        /// Otherwise it is disposed and cleared at once.
        /// </summary>
        private MigrationManager _migrationManager;
        private readonly IUserServicesFacadeFactory _userServicesFacadeFactory;
        private readonly TracePoint _migrationInfo;
        /// <summary>
        /// Prevents Dispose from releasing the Redis connection and migration manager twice.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Asks for the TagIngestion configuration section and authenticates incoming work messages
        /// by API key.
        /// </summary>
        private static ManagedServiceBuilder GetServiceBuilder()
        {
            return new ManagedServiceBuilder(Name)
            {
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> { "TagIngestion" },
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler = traceLoggerProvider => new ApiKeyAuthHandler(traceLoggerProvider)
                }
            };
        }

        /// <summary>
        /// Instantiates a Tag Db service
        /// </summary>
        /// <param name="shutdownEvent">global shutdown task</param>
        [ImportingConstructor]
        public TagInfoService([Import] ManualResetEvent shutdownEvent)
            : base(GetServiceBuilder(), shutdownEvent)
        {
            _userServicesFacadeFactory = new UserServicesFacadeFactory(TraceLogger);
            _migrationInfo = TraceLogger.MakeTracePoint("MigrationInfo");

            RegisterWorkSubscriberCallback(typeof(TagInfoCreateTagRoutedMessage), HandleCreateTag);
            RegisterWorkSubscriberCallback(typeof(TagInfoCreateOrUpdateTagsRequest), HandleCreateOrUpdateTags);
            RegisterWorkSubscriberCallback(typeof(TagInfoUpdateTagRoutedMessage), HandleUpdateTag);
            RegisterWorkSubscriberCallback(typeof(TagInfoDeleteTagsRoutedMessage), HandleDeleteTags);
            RegisterWorkSubscriberCallback(typeof(TagInfoQueryTagsRequest), HandleQueryTags);
            // Initialize runs after every handler is registered, so no message type arrives
            // without a callback.
            Initialize();
        }

        /// <inheritdoc />
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            // Success is signaled by returning null, and any failure returns an
            // InvalidConfiguration error.
            var appConfig = ConfigurationManagerService.GetSection(sections, "TagIngestion");

            if (appConfig == null)
            {
                TraceLogger.Error("Tag Configuration Missing. Please check TagIngestion.json in Config directory");
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            try
            {
                var previousRedis = _redis;
                // If connecting throws, the assignment never happens, so _redis keeps the previous
                // connection and nothing is disposed.
                _redis = TagUtility.GetRedisConnection(appConfig);
                // A configuration delivered again replaces the connection; the previous one is closed.
                previousRedis?.Dispose();
            }
            catch (RedisConnectionException ex)
            {
                TraceLogger.Error("Unable to authenticate connection to Redis database. Please check KeyValueDatabase.json in Config directory: " + ex.Message);
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            var communicator = new AmqpServiceCommunicator(WorkSubscriber, InstanceSubscriber, MessageService);
            _store = new TagInfoStore(_redis, communicator);
            
            // Defaults to null when the configuration has no WhitelistedApiKey entry.
            var apiKey = ConfigurationManagerService.GetValue(appConfig, "WhitelistedApiKey", (string)null);

            _migrationManager = new MigrationManager(_redis, _userServicesFacadeFactory, apiKey, TraceLogger, _migrationInfo);
            // Hooked to the new manager before BeginMigration is called.
            UpdateStatusOnMigration(_migrationManager);

            // When no migration starts, the latest data version is logged and the manager is
            // dropped, leaving the null-conditional calls in Shutdown and Dispose with nothing to
            // do.
            if (!_migrationManager.BeginMigration())
            {
                TraceLogger.Log(_migrationInfo, "Data migration skipped: data is at version {0}", _migrationManager.LatestVersion);
                _migrationManager.Dispose();
                _migrationManager = null;
            }

            return null;
        }

        /// <inheritdoc />
        protected override void Shutdown()
        {
            // Any running migration is cancelled before the base shutdown runs.
            _migrationManager?.CancelMigration();
            base.Shutdown();
        }

        /// <summary>
        /// Each handler follows the same pattern: convert the generic message to its typed request,
        /// call the matching store method, then publish the result.
        /// </summary>
        private void HandleCreateTag(GenericMessage generic)
        {
            var request = generic.ToTagInfoCreateTagRoutedMessage();
            var error = _store.CreateTag(request);
            // The store's error result is passed through as the response for this routed message.
            PublishGenericResponse(request, error);
        }

        private void HandleCreateOrUpdateTags(GenericMessage generic)
        {
            var request = generic.ToTagInfoCreateOrUpdateTagsRequest();
            var entry = _store.CreateOrUpdateTags(request);
            // Unlike the single-tag handlers, the store's result is wrapped in a typed response
            // together with the originating request.
            PublishResponse(new TagInfoCreateOrUpdateTagsResponse(request, entry));
        }

        private void HandleUpdateTag(GenericMessage generic)
        {
            var request = generic.ToTagInfoUpdateTagRoutedMessage();
            var error = _store.UpdateTag(request);
            PublishGenericResponse(request, error);
        }

        private void HandleDeleteTags(GenericMessage generic)
        {
            var request = generic.ToTagInfoDeleteTagsRoutedMessage();
            var error = _store.DeleteTags(request);
            PublishGenericResponse(request, error);
        }

        private void HandleQueryTags(GenericMessage generic)
        {
            var request = generic.ToTagInfoQueryTagsRequest();
            var response = _store.QueryTags(request);
            PublishResponse(response);
        }


        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Managed resources are released at most once, but base.Dispose is called on every
            // call.
            if (disposing && !_disposed)
            {
                _migrationManager?.Dispose();
                _redis?.Dispose();
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
