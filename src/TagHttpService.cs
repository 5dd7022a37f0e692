using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using StackExchange.Redis;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagHttpMessages;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.Skyline.SkylineMessageLibrary.HttpMessages;

namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// TagHttpService managed service responsible for multiplexing
    /// incoming GenericMessages to the appropriate http handler,
    /// and routing outgoing responses.  It also initializes the redis
    /// database connection.  This service handles "foreground tasks" which
    /// are short jobs which block the service while processing.
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-th")]
    public class TagHttpService : ManagedServiceBase
    {
        /// <summary>
        /// Used as the service name, the message subscriber name and export metadata.
        /// </summary>
        public const string Name = "TagHttp";

        private IConnectionMultiplexer _redis;
        private TagHttpHandler _handler;
        private bool _disposed;

        /// <summary>
        /// Asks for the TagIngestion configuration section at startup and authenticates work
        /// messages by API key.
        /// </summary>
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
                        return new ApiKeyAuthHandler(traceLoggerProvider);
                    },
                }
            };
        }
        /// <summary>
        /// Constructor for TagHttpService
        /// </summary>
        /// <param name="shutdownEvent">ManualResetEvent for notifying when shutdown has occurred</param>
        [ImportingConstructor]
        public TagHttpService([Import] ManualResetEvent shutdownEvent) : base(GetServiceBuilder(), shutdownEvent)
        {
            // A generic HttpRequest is dispatched through the handler's route table; selection
            // messages have their own typed callbacks.
            RegisterWorkSubscriberCallback(typeof(HttpRequest), HandleHttpRequest);
            RegisterWorkSubscriberCallback(typeof(TagHttpGetSelectionsRequest), HandleGetSelections);
            RegisterWorkSubscriberCallback(typeof(TagHttpGetSelectionRequest), HandleGetSelection);
            RegisterWorkSubscriberCallback(typeof(TagHttpCreateSelectionRequest), HandleCreateSelection);
            RegisterWorkSubscriberCallback(typeof(TagHttpUpdateSelectionRoutedMessage), HandleUpdateSelection);
            RegisterWorkSubscriberCallback(typeof(TagHttpDeleteSelectionRoutedMessage), HandleDeleteSelection);

            // Timer responses arrive on the instance subscriber, so each running instance ages
            // selections on its own.
            RegisterInstanceSubscriberCallback(typeof(TimerCallbackResponseRoutedMessage), HandleTimerCallbackResponse);

            // Called only after all callbacks are registered, so no message type arrives without a
            // handler.
            Initialize();
        }
        /// <summary>
        /// Initializes all of the Redis and TagHandler variables for the http service upon startup and re-registration
        /// of the service with the management service.
        /// </summary>
        /// <param name="sections">Configuration for the tag http service received from the Configuration Management Service</param>
        /// <returns>Null if there are no errors</returns>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            // read configuration into dictionary of KVPs
            var tagIngestionConfig = ConfigurationManagerService.GetSection(sections, "TagIngestion");
            if (tagIngestionConfig == null)
            {
                TraceLogger.Error("Tag Configuration Missing. Please check TagIngestion.json in Config directory");
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            // Falls back to 1000 values per second when the setting is absent.
            var valuesPerSecond = ConfigurationManagerService.GetValue(tagIngestionConfig, "Throttling.ValuesPerSecond", 1000);
            // log into redis
            try
            {
                // A RedisConnectionException turns into an InvalidConfiguration error, not a
                // crash; other exceptions are not caught here.
                var previousRedis = _redis;
                _redis = TagUtility.GetRedisConnection(tagIngestionConfig);
                // A configuration delivered again replaces the connection; the previous one is closed.
                previousRedis?.Dispose();
            }
            catch (RedisConnectionException e)
            {
                TraceLogger.Error($"Unable to authenticate connection to Redis database. Please check KeyValueDatabase.json in Config directory: {e.Message}");
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            var serviceCommunicator = new AmqpServiceCommunicator(WorkSubscriber, InstanceSubscriber, MessageService);
            // Replaced on every reconfiguration, so callbacks always use the handler built from
            // the latest settings.
            _handler = new TagHttpHandler(_redis, serviceCommunicator, TraceLogger, valuesPerSecond);

            // Register a timer for aging selections
            PublishRoutedMessage(new TimerRegisterCallbackRoutedMessage(TimerCallbackType.Interval, 1.0));
            // Null tells the base class the configuration was accepted.
            return null;
        }

        /// <summary>
        /// The first timer fires after 1 second. Each firing then registers a new 10-second
        /// interval, so aging keeps repeating on its own.
        /// </summary>
        private void HandleTimerCallbackResponse(GenericMessage msg)
        {
            _handler.AgeSelections();
            PublishRoutedMessage(new TimerRegisterCallbackRoutedMessage(TimerCallbackType.Interval, 10.0));
            // Acknowledges the timer callback after the new interval has been registered.
            PublishGenericResponse(msg.ToTimerCallbackResponseRoutedMessage());
        }

        private void HandleHttpRequest(GenericMessage generic)
        {
            var httpRequest = generic.ToHttpRequest();
            PublishResponse(_handler.ExecuteRoute(httpRequest));
        }

        private void HandleGetSelections(GenericMessage generic)
        {
            var request = generic.ToTagHttpGetSelectionsRequest();
            PublishResponse(_handler.GetSelections(request));
        }

        private void HandleGetSelection(GenericMessage generic)
        {
            var request = generic.ToTagHttpGetSelectionRequest();
            PublishResponse(_handler.GetSelection(request));
        }

        private void HandleCreateSelection(GenericMessage generic)
        {
            var request = generic.ToTagHttpCreateSelectionRequest();
            PublishResponse(_handler.CreateSelection(request));
        }

        private void HandleUpdateSelection(GenericMessage generic)
        {
            var msg = generic.ToTagHttpUpdateSelectionRoutedMessage();
            // Update and delete arrive as routed messages, so the reply goes through the generic
            // response channel and not as an HTTP response.
            PublishGenericResponse(msg, _handler.UpdateSelection(msg));
        }

        private void HandleDeleteSelection(GenericMessage generic)
        {
            var msg = generic.ToTagHttpDeleteSelectionRoutedMessage();
            PublishGenericResponse(msg, _handler.DeleteSelection(msg));
        }

        /// <summary>
        /// Disposes the TagHttpService
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Guards against disposing the Redis connection twice; base disposal still runs on
            // every call.
            if (disposing && !_disposed)
            {
                _redis?.Dispose();
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
