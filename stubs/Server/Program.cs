// Stand-in for the sign-in server and the XMLA engine, run as a console program.
using System;
using System.Threading;

namespace CalmeRelServerStandIn
{
    /// <summary>
    /// CalmeRelServerStandIn.exe --port 18080 --user alice@example.com --access-seconds 300
    /// --refresh-seconds 3600 [--model path]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new ServerOptions();
            try
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    string value = args[i + 1];
                    switch (args[i])
                    {
                        case "--port": options.Port = int.Parse(value); break;
                        case "--user": options.User = value; break;
                        case "--access-seconds": options.AccessTokenLifetime = TimeSpan.FromSeconds(int.Parse(value)); break;
                        case "--refresh-seconds": options.RefreshTokenLifetime = TimeSpan.FromSeconds(int.Parse(value)); break;
                        case "--model": options.ModelPath = value; break;
                        default: throw new ArgumentException("Unknown option " + args[i]);
                    }
                }
                if (args.Length % 2 != 0) throw new ArgumentException("Missing value for " + args[args.Length - 1]);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("Usage: CalmeRelServerStandIn.exe --port 18080 --user alice@example.com --access-seconds 300 --refresh-seconds 3600 [--model path]");
                return 2;
            }

            var server = new StandInServer(options);
            server.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{options.Port}/ as {options.User} " +
                $"(access {options.AccessTokenLifetime.TotalSeconds:0} s, refresh {options.RefreshTokenLifetime.TotalSeconds:0} s). Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
