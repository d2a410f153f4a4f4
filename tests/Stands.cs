using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.Stubs.Instrument;
using Xunit;

namespace MelviRix.Osci.Tests
{
    /// <summary>
    /// Starts the instrument stand-in of stubs/ in-process, one server a profile on a free port.
    /// Each connection starts from the profile anew.
    /// </summary>
    static class Stands
    {
        private static readonly Dictionary<string, InstrumentServer> Servers = new Dictionary<string, InstrumentServer>();

        public static string Instrument(string profile)
        {
            lock (Servers)
            {
                InstrumentServer server;
                if (!Servers.TryGetValue(profile, out server))
                {
                    server = new InstrumentServer(Path.Combine(AppContext.BaseDirectory, "profiles", profile + ".txt"));
                    server.Start(0);
                    Servers[profile] = server;
                }
                return "127.0.0.1," + server.Port;
            }
        }

        /// <summary>
        /// A raw query through the device's TestCommand.
        /// </summary>
        public static string Query(IOsciDeviceComm dev, string cmd)
        {
            string reply;
            Assert.True(dev.TestCommand(cmd, out reply));
            return reply;
        }

        public static string Query(IOscilloscopeComm dev, string cmd)
        {
            string reply;
            Assert.True(dev.TestCommand(cmd, out reply));
            return reply;
        }
    }
}
