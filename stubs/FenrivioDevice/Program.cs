// Stands in for the FENRIVIO sensor head: serves its shell and console ports on this machine.
// Usage: FenrivioDevice --shell 127.0.0.1:2323 --console 127.0.0.1:2324 --data DIR
using System;
using System.Threading;

namespace FenrivioDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string shell = "127.0.0.1:2323", console = "127.0.0.1:2324", data = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--shell": shell = args[i + 1]; break;
                    case "--console": console = args[i + 1]; break;
                    case "--data": data = args[i + 1]; break;
                }
            }
            if (data == null)
            {
                Console.Error.WriteLine("usage: FenrivioDevice --shell HOST:PORT --console HOST:PORT --data DIR");
                return 2;
            }

            using (var server = new HeadServer(data))
            {
                server.Start(shell, console);
                Console.WriteLine("FENRIVIO head stand-in: shell on {0}, console on {1}, data in {2}", server.ShellEndPoint, server.ConsoleEndPoint, data);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
