// Plain stand-in for the PICO2kDriver helper and its device (not rebuilt): listens on 127.0.0.1.
//   dotnet run --project stubs/PICO2kDriver -- [port]     (port 22002 when none is given)
using System;
using System.Threading;

namespace MelviRix.Stubs.PICO2kDriver
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            PicoServer server = new PicoServer();
            server.Start(args.Length > 0 ? int.Parse(args[0]) : PicoServer.DefaultPort);
            Console.WriteLine("PICO2kDriver stand-in listening on 127.0.0.1:{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
