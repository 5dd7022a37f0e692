// Stand-in for the message bus runtime and the managed service framework: an in-process broker in
// place of the AMQP broker (work, request/reply, routed, broadcast and per-instance delivery), the
// managed service base class the services derive from, the API key auth handler, the configuration
// service (reads Config/<section>.json) and a console trace logger.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);

        void Log(TracePoint tracePoint, string format, params object[] args);

        void Error(string format, params object[] args);

        void Error(Error error);
    }

    public interface IAmqpServiceCommunicator
    {
        /// <summary>Sends the message to every broadcast subscriber of its type.</summary>
        void PublishBroadcast(GenericMessage message);

        /// <summary>Sends the message to a service and waits for the reply; null when none comes.</summary>
        GenericResponse PublishRequest(GenericMessage message);

        GenericResponse PublishRequest(GenericMessage message, int timeout);

        /// <summary>Sends the message to a service without waiting.</summary>
        void PublishRouted(GenericMessage message);

        void PublishRouted(GenericMessage message, bool persistent);
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>Writes errors to standard error and the enabled trace points to standard output.</summary>
    /// <remarks>TAG_TRACE holds the trace point names to switch on, comma separated, or "*".</remarks>
    public sealed class ConsoleTraceLogger : ITraceLogger
    {
        private static readonly string[] Enabled = (Environment.GetEnvironmentVariable("TAG_TRACE") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        private readonly string _source;

        public ConsoleTraceLogger(string source)
        {
            _source = source;
        }

        public TracePoint MakeTracePoint(string name)
        {
            return new TracePoint(name, Enabled.Contains("*") || Enabled.Contains(name));
        }

        public void Log(TracePoint tracePoint, string format, params object[] args)
        {
            if (tracePoint != null && tracePoint.Enabled)
            {
                Console.Out.WriteLine($"[{_source}] {tracePoint.Name}: {Format(format, args)}");
            }
        }

        public void Error(string format, params object[] args)
        {
            Console.Error.WriteLine($"[{_source}] error: {Format(format, args)}");
        }

        public void Error(Error error)
        {
            Error("{0}", error);
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }

    /// <summary>Authenticates a work message before its callback runs.</summary>
    public interface IAuthHandler
    {
        void Authenticate(GenericMessage message);
    }

    /// <summary>Sets a message's AuthResult from its API key, using the stand-in user directory.</summary>
    public sealed class ApiKeyAuthHandler : IAuthHandler
    {
        private readonly ITraceLogger _logger;

        public ApiKeyAuthHandler(ITraceLogger logger)
        {
            _logger = logger;
        }

        public void Authenticate(GenericMessage message)
        {
            message.AuthResult = UserDirectory.Authenticate(message.Header.ApiKey);
            if (message.AuthResult.Status != AuthResultStatus.Allowed && message.Header.ApiKey != null)
            {
                _logger?.Error("Unknown API key on {0}", message.GetType().Name);
            }
        }
    }

    public sealed class MessageSubscriberBuilder
    {
        public MessageSubscriberBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Func<ITraceLogger, IAuthHandler> CreateAuthHandler { get; set; }
    }

    public sealed class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public bool NoConfigurationRequest { get; set; }

        public List<string> ConfigurationSections { get; set; } = new List<string>();

        public MessageSubscriberBuilder WorkSubscriberBuilder { get; set; }

        public int NumberOfWorkConsumers { get; set; } = 1;
    }

    /// <summary>
    /// The broker that stands in for the AMQP server: one per host process. A work message goes to
    /// one service that registered a callback for its type, a broadcast to every broadcast
    /// subscriber of its type, and an instance message to the one subscriber it names.
    /// </summary>
    public sealed class MessageBroker
    {
        public const int DefaultTimeout = 30000;

        private readonly object _lock = new object();
        private readonly Dictionary<Type, List<MessageSubscriber>> _work = new Dictionary<Type, List<MessageSubscriber>>();
        private readonly Dictionary<Type, List<MessageSubscriber>> _broadcast = new Dictionary<Type, List<MessageSubscriber>>();
        private readonly Dictionary<string, MessageSubscriber> _instances = new Dictionary<string, MessageSubscriber>();
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<GenericResponse>> _pending = new ConcurrentDictionary<Guid, TaskCompletionSource<GenericResponse>>();
        private int _next;

        /// <summary>The broker that services constructed now attach to; the host sets it.</summary>
        public static MessageBroker Current { get; set; }

        internal void Attach(MessageSubscriber subscriber)
        {
            lock (_lock)
            {
                if (subscriber.IsInstance)
                {
                    _instances[subscriber.Id] = subscriber;
                    return;
                }
                foreach (var type in subscriber.WorkTypes)
                {
                    Add(_work, type, subscriber);
                }
                foreach (var type in subscriber.BroadcastTypes)
                {
                    Add(_broadcast, type, subscriber);
                }
            }
        }

        internal void Detach(MessageSubscriber subscriber)
        {
            lock (_lock)
            {
                _instances.Remove(subscriber.Id);
                foreach (var list in _work.Values.Concat(_broadcast.Values))
                {
                    list.Remove(subscriber);
                }
            }
        }

        /// <summary>Delivers a work message to one subscriber of its type; false when there is none.</summary>
        public bool Route(GenericMessage message)
        {
            MessageSubscriber target;
            lock (_lock)
            {
                if (!_work.TryGetValue(message.GetType(), out var list) || list.Count == 0)
                {
                    return false;
                }
                target = list[(_next++ & int.MaxValue) % list.Count];
            }
            return target.Enqueue(message);
        }

        /// <summary>Delivers a work message and waits for its reply; null when none comes in time.</summary>
        public GenericResponse Request(GenericMessage message, int timeout)
        {
            var id = Guid.NewGuid();
            message.Header.CorrelationId = id;
            var reply = new TaskCompletionSource<GenericResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = reply;
            try
            {
                if (!Route(message) || !reply.Task.Wait(timeout))
                {
                    return null;
                }
                return reply.Task.Result;
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        /// <summary>Hands a reply to the request waiting for it; a reply nobody waits for is dropped.</summary>
        public void Reply(GenericMessage response)
        {
            if (response is GenericResponse reply && _pending.TryRemove(response.Header.CorrelationId, out var waiting))
            {
                waiting.TrySetResult(reply);
            }
        }

        public void Broadcast(GenericMessage message)
        {
            List<MessageSubscriber> targets;
            lock (_lock)
            {
                targets = _broadcast.TryGetValue(message.GetType(), out var list) ? list.ToList() : new List<MessageSubscriber>();
            }
            foreach (var target in targets)
            {
                target.Enqueue(message);
            }
        }

        /// <summary>Delivers a message to one instance subscriber by its id.</summary>
        public bool SendToInstance(string instanceId, GenericMessage message)
        {
            MessageSubscriber target;
            lock (_lock)
            {
                _instances.TryGetValue(instanceId ?? string.Empty, out target);
            }
            return target != null && target.Enqueue(message);
        }

        private static void Add(Dictionary<Type, List<MessageSubscriber>> map, Type type, MessageSubscriber subscriber)
        {
            if (!map.TryGetValue(type, out var list))
            {
                map[type] = list = new List<MessageSubscriber>();
            }
            list.Add(subscriber);
        }
    }

    /// <summary>A queue of one service with its own consumer threads and callbacks by message type.</summary>
    public sealed class MessageSubscriber
    {
        private readonly Dictionary<Type, Action<GenericMessage>> _callbacks = new Dictionary<Type, Action<GenericMessage>>();
        private readonly HashSet<Type> _broadcastTypes = new HashSet<Type>();
        private readonly BlockingCollection<GenericMessage> _queue = new BlockingCollection<GenericMessage>();
        private readonly List<Thread> _threads = new List<Thread>();
        private readonly IAuthHandler _authHandler;
        private readonly ManagedServiceBase _service;
        private readonly int _consumers;

        internal MessageSubscriber(ManagedServiceBase service, string name, bool isInstance, IAuthHandler authHandler, int consumers)
        {
            _service = service;
            Name = name;
            IsInstance = isInstance;
            Id = name + "." + Guid.NewGuid().ToString("N");
            _authHandler = authHandler;
            _consumers = Math.Max(1, consumers);
        }

        public string Name { get; }

        public string Id { get; }

        internal bool IsInstance { get; }

        internal IEnumerable<Type> WorkTypes => _callbacks.Keys.Where(t => !_broadcastTypes.Contains(t));

        internal IEnumerable<Type> BroadcastTypes => _broadcastTypes;

        internal void Register(Type type, Action<GenericMessage> callback, bool broadcast)
        {
            _callbacks[type] = callback;
            if (broadcast)
            {
                _broadcastTypes.Add(type);
            }
        }

        internal bool Enqueue(GenericMessage message)
        {
            try
            {
                _queue.Add(message);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        internal void Start()
        {
            for (var i = 0; i < _consumers; i++)
            {
                var thread = new Thread(Consume) { Name = Id + "#" + i, IsBackground = true };
                _threads.Add(thread);
                thread.Start();
            }
        }

        internal void Stop()
        {
            _queue.CompleteAdding();
            foreach (var thread in _threads)
            {
                thread.Join(TimeSpan.FromSeconds(10));
            }
        }

        private void Consume()
        {
            foreach (var message in _queue.GetConsumingEnumerable())
            {
                if (!_callbacks.TryGetValue(message.GetType(), out var callback))
                {
                    continue;
                }
                _authHandler?.Authenticate(message);
                _service.Dispatch(message, callback, IsInstance);
            }
        }
    }

    /// <summary>Publishes on behalf of one service; messages carry the service's name as Origin.</summary>
    public sealed class AmqpServiceCommunicator : IAmqpServiceCommunicator
    {
        private readonly MessageSubscriber _workSubscriber;
        private readonly MessageSubscriber _instanceSubscriber;
        private readonly MessageBroker _broker;

        public AmqpServiceCommunicator(MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, MessageBroker messageService)
        {
            _workSubscriber = workSubscriber;
            _instanceSubscriber = instanceSubscriber;
            _broker = messageService;
        }

        public void PublishBroadcast(GenericMessage message) => _broker.Broadcast(Stamp(message));

        public GenericResponse PublishRequest(GenericMessage message) => PublishRequest(message, MessageBroker.DefaultTimeout);

        public GenericResponse PublishRequest(GenericMessage message, int timeout) => _broker.Request(Stamp(message), timeout);

        public void PublishRouted(GenericMessage message) => _broker.Route(Stamp(message));

        /// <summary>The in-process broker keeps nothing on disk, so persistent delivery is the same.</summary>
        public void PublishRouted(GenericMessage message, bool persistent) => PublishRouted(message);

        private GenericMessage Stamp(GenericMessage message)
        {
            message.Origin = _workSubscriber.Name;
            message.Header.ReplyTo = _instanceSubscriber.Id;
            return message;
        }
    }

    /// <summary>The configuration service: reads each requested section from Config/&lt;section&gt;.json.</summary>
    public static class ConfigurationService
    {
        /// <summary>The folder that holds one JSON file of settings per section.</summary>
        public static string Directory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Config");

        /// <summary>Reads the requested sections; a section without a file is left out.</summary>
        public static List<SectionKeyValues> Read(IEnumerable<string> names)
        {
            var sections = new List<SectionKeyValues>();
            foreach (var name in names ?? Enumerable.Empty<string>())
            {
                var file = Path.Combine(Directory, name + ".json");
                if (File.Exists(file))
                {
                    var values = JObject.Parse(File.ReadAllText(file)).Properties()
                        .ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Null ? null : p.Value.ToString());
                    sections.Add(new SectionKeyValues(name, values));
                }
            }
            return sections;
        }
    }

    public static class ConfigurationManagerService
    {
        /// <summary>The key values of the named section, or null when it is missing.</summary>
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name)
        {
            return sections?.FirstOrDefault(s => s.Name == name)?.KeyValues;
        }

        /// <summary>The value of the key converted to T, or the default when it is absent or empty.</summary>
        public static T GetValue<T>(Dictionary<string, string> section, string key, T defaultValue)
        {
            if (section == null || !section.TryGetValue(key, out var value) || string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Base of every service: builds its work and instance subscribers, applies its configuration
    /// and publishes replies. A service whose configuration failed answers every work message
    /// with that error.
    /// </summary>
    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;
        private bool _stopped;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder ?? throw new ArgumentNullException(nameof(builder));
            ServiceName = builder.ServiceName;
            TraceLogger = new ConsoleTraceLogger(ServiceName);
            MessageService = MessageBroker.Current ?? throw new InvalidOperationException("No message broker is running.");
            var subscriberBuilder = builder.WorkSubscriberBuilder ?? new MessageSubscriberBuilder(ServiceName);
            WorkSubscriber = new MessageSubscriber(this, subscriberBuilder.Name, false, subscriberBuilder.CreateAuthHandler?.Invoke(TraceLogger), builder.NumberOfWorkConsumers);
            InstanceSubscriber = new MessageSubscriber(this, subscriberBuilder.Name, true, null, 1);
        }

        public string ServiceName { get; }

        /// <summary>The error of the last configuration, null when it was accepted.</summary>
        public Error ConfigurationError { get; private set; }

        protected ITraceLogger TraceLogger { get; }

        protected MessageSubscriber WorkSubscriber { get; }

        protected MessageSubscriber InstanceSubscriber { get; }

        protected MessageBroker MessageService { get; }

        protected abstract Error TrySetConfiguration(List<SectionKeyValues> sections);

        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            WorkSubscriber.Register(messageType, callback, false);
        }

        protected void RegisterInstanceSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            InstanceSubscriber.Register(messageType, callback, false);
        }

        /// <summary>Receives every broadcast of the type (used by the stand-in services).</summary>
        protected void RegisterBroadcastSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            WorkSubscriber.Register(messageType, callback, true);
        }

        /// <summary>Starts the instance subscriber, applies the configuration, then takes work.</summary>
        protected void Initialize()
        {
            MessageService.Attach(InstanceSubscriber);
            InstanceSubscriber.Start();
            if (!_builder.NoConfigurationRequest)
            {
                ConfigurationError = TrySetConfiguration(ConfigurationService.Read(_builder.ConfigurationSections));
                if (ConfigurationError != null)
                {
                    TraceLogger.Error("Configuration failed: {0}", ConfigurationError);
                }
            }
            MessageService.Attach(WorkSubscriber);
            WorkSubscriber.Start();
        }

        internal void Dispatch(GenericMessage message, Action<GenericMessage> callback, bool instance)
        {
            if (ConfigurationError != null && !instance)
            {
                PublishGenericResponse(message, ConfigurationError);
                return;
            }
            try
            {
                callback(message);
            }
            catch (Exception e)
            {
                TraceLogger.Error("{0} failed: {1}", message.GetType().Name, e);
                PublishGenericResponse(message, new Error(ErrorCode.Unknown, e.Message));
            }
        }

        protected void PublishResponse(GenericMessage message)
        {
            MessageService.Reply(message);
        }

        protected void PublishGenericResponse(GenericMessage request, Error error)
        {
            MessageService.Reply(new GenericResponse(request, error));
        }

        protected void PublishGenericResponse(GenericMessage message)
        {
            PublishGenericResponse(message, null);
        }

        protected void PublishRoutedMessage(GenericMessage message)
        {
            message.Origin = WorkSubscriber.Name;
            message.Header.ReplyTo = InstanceSubscriber.Id;
            MessageService.Route(message);
        }

        /// <summary>Reports the migration's progress as this service's status.</summary>
        protected void UpdateStatusOnMigration(AsyncDataMigrationManager manager)
        {
            manager.StatusChanged += status => Console.Out.WriteLine($"[{ServiceName}] migration: {status}");
        }

        /// <summary>Stops taking messages; running callbacks finish first.</summary>
        protected virtual void Shutdown()
        {
            _stopped = true;
            MessageService.Detach(WorkSubscriber);
            MessageService.Detach(InstanceSubscriber);
            WorkSubscriber.Stop();
            InstanceSubscriber.Stop();
        }

        public void Dispose()
        {
            if (!_stopped)
            {
                Shutdown();
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
