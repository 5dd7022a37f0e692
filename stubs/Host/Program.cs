// The stand-in service host's start: runs the services until Ctrl+C, then disposes them.
using System;

namespace TagServiceHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ServiceHost host;
            try
            {
                host = ServiceHost.Start(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }

            using (host)
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    host.ShutdownEvent.Set();
                };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => host.ShutdownEvent.Set();
                foreach (var service in host.Services)
                {
                    Console.Out.WriteLine($"{service.ServiceName}: {(service.ConfigurationError == null ? "running" : service.ConfigurationError.ToString())}");
                }
                Console.Out.WriteLine($"Listening on http://127.0.0.1:{host.Port}/nitag (Ctrl+C stops)");
                host.ShutdownEvent.WaitOne();
            }
            return 0;
        }
    }
}
