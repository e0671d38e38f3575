/*
 * Self-hosts the admin API with Nancy at the one URL given on the command line and blocks until
 * Ctrl+C; exit code 2 means wrong usage, 0 a normal stop.
 */
using System;
using System.Threading;
using Nancy.Hosting.Self;
using Sony.Norraro.AdminAPI;

namespace Sony.Norraro.AdminApi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Sony.Norraro.AdminApi.exe <url, e.g. http://localhost:8080/>");
                return 2;
            }

            using (var host = Start(new Uri(args[0])))
            {
                Console.WriteLine($"Admin API listening on {args[0]}; stop with Ctrl+C.");
                var stopped = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling the event keeps the process alive, so the host below is stopped
                    // and disposed.
                    e.Cancel = true;
                    stopped.Set();
                };
                stopped.WaitOne();
                host.Stop();
            }

            return 0;
        }

        public static NancyHost Start(Uri url)
        {
            // With RewriteLocalhost off, Nancy binds exactly the given URL instead of turning
            // localhost into a wildcard host.
            var host = new NancyHost(new Bootstrapper(), new HostConfiguration { RewriteLocalhost = false }, url);
            host.Start();
            return host;
        }
    }
}
