/*
 * Sets up one shared host for the tests. It connects to Redis, writes a per-host copy of
 * TagIngestion.json with the Redis port replaced, starts the services on a free port, and blocks
 * until the "tagInfoVersion:" key reads 2. Tests talk to the host over HTTP through ApiClient, or
 * listen on its bus with a BroadcastProbe, which queues broadcasts for WaitFor to poll. Restart
 * replaces both Host and Client, so tests must read them from the fixture after each restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using TagServiceHost;
using Xunit;

namespace TagService.Tests
{
    /// <summary>
    /// Starts the host with all four services on a free port against the Redis that .ci/run started
    /// (master port from TAG_REDIS_PORT, default 6378), and waits for TagInfo's data migration.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        /// <summary>
        /// An unset or non-numeric variable falls back to the default port.
        /// </summary>
        public static readonly int RedisPort = int.TryParse(Environment.GetEnvironmentVariable("TAG_REDIS_PORT"), out var port) ? port : 6378;

        public HostFixture()
        {
            // allowAdmin lets the StackExchange.Redis multiplexer run admin-only server commands.
            Redis = ConnectionMultiplexer.Connect($"127.0.0.1:{RedisPort},allowAdmin=true");
            Host = StartHost(RedisPort, "-th", "-tinf", "-ti", "-tcv");
            Client = new ApiClient(Host.Port);
            // A missing key casts to 0, so polling continues until the value is exactly 2. After
            // 30 seconds the Assert inside WaitFor throws and the fixture is not created.
            WaitFor(() => (int)Db.StringGet("tagInfoVersion:") == 2, TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Restart replaces this, so it has a private setter.
        /// </summary>
        public ServiceHost Host { get; private set; }

        public ApiClient Client { get; private set; }

        public ConnectionMultiplexer Redis { get; }

        public IDatabase Db => Redis.GetDatabase();

        /// <summary>Starts a host whose configuration points at the given Redis port.</summary>
        public static ServiceHost StartHost(int redisPort, params string[] services)
        {
            // Each call gets its own GUID-named directory, so the fixture's host and a test's own
            // host never share a config file.
            var config = Path.Combine(Path.GetTempPath(), "tag-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(config);
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "TagIngestion.json")));
            // "Redis.Port" is a top-level key with a dot in its name, stored as a string;
            // StartHost(1, "-th") writes "1".
            settings["Redis.Port"] = redisPort.ToString();
            File.WriteAllText(Path.Combine(config, "TagIngestion.json"), settings.ToString());
            // The service flags come first, then the port and config arguments, for example -th
            // -port 51234 -config /tmp/tag-config-….
            var args = new List<string>(services) { "-port", FreePort().ToString(), "-config", config };
            return ServiceHost.Start(args.ToArray());
        }

        /// <summary>Stops the shared host, runs the action, then starts the host again.</summary>
        public void Restart(Action whileStopped)
        {
            // The host is disposed before the action runs, so the action sees no running services.
            Host.Dispose();
            whileStopped();
            Host = StartHost(RedisPort, "-th", "-tinf", "-ti", "-tcv");
            // The new host listens on a fresh FreePort, so the old Client would point at a closed
            // port. Unlike the constructor, Restart does not wait for the migration key.
            Client = new ApiClient(Host.Port);
        }

        /// <summary>
        /// The condition is checked before any sleep, so one that already holds returns at once.
        /// Otherwise it polls every 50 ms and fails through Assert.True once the deadline has
        /// passed.
        /// </summary>
        public static void WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // The host is stopped before its Redis connection is closed.
            Host.Dispose();
            Redis.Dispose();
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the OS pick an unused loopback port; it is released at once
            // so the caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }
    }

    /// <summary>
    /// Every class marked [Collection("host")] shares one HostFixture instance, and xUnit runs
    /// those classes one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>Sends HTTP requests to the running host as a user with an API key.</summary>
    public sealed class ApiClient
    {
        /// <summary>
        /// One HttpClient is shared by all ApiClient instances, including the ones rebuilt after
        /// Restart.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _root;

        public ApiClient(int port)
        {
            _root = $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// The default key is "admin-key", and passing null sends no key header. Send does not
        /// throw on error statuses; it returns the status and the body text for the caller to
        /// check.
        /// </summary>
        public (HttpStatusCode Status, string Body) Send(string method, string url, string apiKey = "admin-key", string body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), _root + url);
            if (apiKey != null)
            {
                request.Headers.Add(WebServer.ApiKeyHeader, apiKey);
            }
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }
            using var response = Http.Send(request);
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public JToken Json(string method, string url, string apiKey = "admin-key", string body = null, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var (status, text) = Send(method, url, apiKey, body);
            // The failure message includes the body text, so a server error shows its cause in the
            // test output.
            Assert.True(expected == status, $"{method} {url}: expected {expected}, got {status} {text}");
            // An empty body gives null instead of a parse error.
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>The name of the error an error response carries.</summary>
        public static string ErrorName(string body) => (string)JObject.Parse(body)["error"]?["name"];
    }

    /// <summary>A service on the host's bus that only collects the broadcasts of the given types.</summary>
    public sealed class BroadcastProbe : ManagedServiceBase
    {
        /// <summary>
        /// Enumerating a ConcurrentQueue takes a snapshot, so WaitFor can poll while callbacks keep
        /// adding to it.
        /// </summary>
        private readonly ConcurrentQueue<GenericMessage> _received = new ConcurrentQueue<GenericMessage>();

        private BroadcastProbe(Type[] types)
            : base(new ManagedServiceBuilder("TestProbe") { NoConfigurationRequest = true }, new ManualResetEvent(false))
        {
            foreach (var type in types)
            {
                // Each broadcast of a listed type is queued and never removed.
                RegisterBroadcastSubscriberCallback(type, _received.Enqueue);
            }
            Initialize();
        }

        public static BroadcastProbe Start(MessageBroker broker, params Type[] types)
        {
            // The broker is set as MessageBroker.Current only while the probe is constructed. The
            // finally block resets it to null even if construction throws.
            MessageBroker.Current = broker;
            try
            {
                return new BroadcastProbe(types);
            }
            finally
            {
                MessageBroker.Current = null;
            }
        }

        public T WaitFor<T>(Func<T, bool> match) where T : GenericMessage
        {
            T found = null;
            // Messages stay queued, so a message that matched before matches again. The first
            // match in arrival order wins, and the wait times out after 10 seconds.
            HostFixture.WaitFor(() => (found = _received.OfType<T>().FirstOrDefault(match)) != null, TimeSpan.FromSeconds(10));
            return found;
        }

        protected override Error TrySetConfiguration(List<SectionKeyValues> sections) => null;
    }
}
