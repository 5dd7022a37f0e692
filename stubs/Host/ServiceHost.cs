// Stand-in for the service host that loads the services: reads the options, composes the services
// of the src assembly with MEF and starts the ones picked by their "Option" metadata, together
// with the timer and tag subscription stand-ins and the web server, all on one in-process broker.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.TagIngestion;

namespace TagServiceHost
{
    public sealed class ServiceHost : IDisposable
    {
        public const string Usage = "usage: TagServiceHost [-th] [-tinf] [-ti] [-tcv] [-port N] [-config DIR] [-keys FILE]";
        private static readonly object StartLock = new object();
        private readonly List<ManagedServiceBase> _services = new List<ManagedServiceBase>();
        private WebServer _webServer;

        private ServiceHost()
        {
        }

        public ManualResetEvent ShutdownEvent { get; } = new ManualResetEvent(false);

        public MessageBroker Broker { get; } = new MessageBroker();

        public int Port { get; private set; } = 8080;

        public IReadOnlyList<ManagedServiceBase> Services => _services;

        /// <summary>Starts the services the options name (all four when none is named).</summary>
        public static ServiceHost Start(params string[] args)
        {
            var host = new ServiceHost();
            var options = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-port" when i + 1 < args.Length:
                        host.Port = int.Parse(args[++i]);
                        break;
                    case "-config" when i + 1 < args.Length:
                        ConfigurationService.Directory = args[++i];
                        break;
                    case "-keys" when i + 1 < args.Length:
                        UserDirectory.FilePath = args[++i];
                        break;
                    case "-th":
                    case "-tinf":
                    case "-ti":
                    case "-tcv":
                        options.Add(args[i]);
                        break;
                    default:
                        throw new ArgumentException($"unknown option '{args[i]}'\n{Usage}");
                }
            }
            if (options.Count == 0)
            {
                options.AddRange(new[] { "-th", "-tinf", "-ti", "-tcv" });
            }

            lock (StartLock)
            {
                MessageBroker.Current = host.Broker;
                try
                {
                    host._services.Add(new TimerService(host.ShutdownEvent));
                    host._services.Add(new TagSubscriptionService(host.ShutdownEvent));
                    var container = new CompositionContainer(new AssemblyCatalog(typeof(TagHttpService).Assembly));
                    container.ComposeExportedValue(host.ShutdownEvent);
                    var exports = container.GetExports<ManagedServiceBase, IDictionary<string, object>>().ToList();
                    foreach (var option in options.Distinct())
                    {
                        host._services.Add(exports.Single(e => Equals(e.Metadata["Option"], option)).Value);
                    }
                }
                finally
                {
                    MessageBroker.Current = null;
                }
            }
            host._webServer = new WebServer(host.Broker, host.Port);
            return host;
        }

        /// <summary>Stops the web server, then stops and disposes the services, last started first.</summary>
        public void Dispose()
        {
            _webServer?.Dispose();
            foreach (var service in Enumerable.Reverse(_services))
            {
                service.Dispose();
            }
            _services.Clear();
        }
    }
}
