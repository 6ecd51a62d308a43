// Stand-in for the product's web service. Start:
//   mono LanretiaServer.exe [--port 5080] [--version 1.0.0] [--outbox DIR]
// --version is the latest plug-in version the update check reports; --outbox is where support
// mail is written (default: lanretia-outbox in the temp folder).
using System;
using System.Globalization;
using System.IO;

namespace LanretiaServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 5080;
            var version = "1.0.0";
            var outbox = Path.Combine(Path.GetTempPath(), "lanretia-outbox");

            for (int i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p > 0 && p < 65536:
                        port = p;
                        i++;
                        break;
                    case "--version" when !string.IsNullOrWhiteSpace(value):
                        version = value.Trim();
                        i++;
                        break;
                    case "--outbox" when !string.IsNullOrWhiteSpace(value):
                        outbox = Path.GetFullPath(value);
                        i++;
                        break;
                    default:
                        Console.Error.WriteLine($"Unknown or incomplete argument: {args[i]}");
                        Console.Error.WriteLine("Usage: LanretiaServer.exe [--port N] [--version X.Y.Z] [--outbox DIR]");
                        return 2;
                }
            }

            Directory.CreateDirectory(outbox);
            var server = new Server(port, version, outbox);
            server.RegisterAreas();
            Console.CancelKeyPress += (s, e) => server.Stop();
            server.Run();
            return 0;
        }
    }
}
