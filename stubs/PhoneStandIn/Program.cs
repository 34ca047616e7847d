// Stand-in for the phone the app updates over USB: the entry point. It plays the phone's modes
// (see stubs/PROTOCOL.md) from the app's folder, its working folder, until it gets SIGTERM/SIGINT.
// Usage: mono PhoneStandIn.exe FASTBOOT_PORT [download]
using System;
using System.Diagnostics;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace PhoneStandIn
{
    public static class Program
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly object LogGate = new object();

        // One line per event, flushed at once so a run can be followed.
        public static void Log(string text)
        {
            lock (LogGate)
            {
                Console.Out.WriteLine("[{0,8:F3}] {1}", Clock.Elapsed.TotalSeconds, text);
                Console.Out.Flush();
            }
        }

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono PhoneStandIn.exe FASTBOOT_PORT [download]");
                return 2;
            }
            bool download = args.Length > 1 && args[1].Equals("download", StringComparison.OrdinalIgnoreCase);

            Phone phone = new Phone(port);
            phone.Start(download ? Mode.Download : Mode.Os);

            // Unplugged: on SIGTERM or SIGINT the phone leaves its mode (keys, links, ptys gone).
            UnixSignal[] signals = { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) };
            UnixSignal.WaitAny(signals, -1);
            Log("signal: unplugged, shutting down");
            phone.Shutdown();
            Log("exit");
            return 0;
        }
    }
}
