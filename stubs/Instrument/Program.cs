// Plain stand-in for the instruments (a device, not rebuilt): listens on 127.0.0.1 and answers
// as the instrument of the profile file would.
//   dotnet run --project stubs/Instrument -- <profile file> <port>
using System;
using System.Threading;

namespace MelviRix.Stubs.Instrument
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Instrument <profile file> <port>");
                return 2;
            }
            InstrumentServer server = new InstrumentServer(args[0]);
            server.Start(int.Parse(args[1]));
            Console.WriteLine("Instrument stand-in ({0}) listening on 127.0.0.1:{1}", args[0], server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
