// Plain stand-in for the instruments (a device, not rebuilt): a TCP server on 127.0.0.1 that
// speaks SCPI text lines ended by LF. Each connection gets a new InstrumentSession whose state
// starts from the profile file, so runs repeat.
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace MelviRix.Stubs.Instrument
{
    public class InstrumentServer
    {
        private readonly string[] _profile;
        private readonly LoopbackServer _server;

        public InstrumentServer(string profileFile)
        {
            _profile = File.ReadAllLines(profileFile);
            _server = new LoopbackServer(Serve);
        }

        public int Port => _server.Port;

        /// <summary>
        /// Port 0 takes a free port; Port tells which.
        /// </summary>
        public void Start(int port) => _server.Start(port);

        public void Stop() => _server.Stop();

        private void Serve(NetworkStream stream)
        {
            InstrumentSession session = new InstrumentSession(_profile);
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                byte[] reply = session.Execute(line);
                stream.Write(reply, 0, reply.Length);
            }
        }
    }
}
