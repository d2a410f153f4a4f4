// Plain stand-in for the instruments (a device, not rebuilt): a TCP server on 127.0.0.1 that
// speaks SCPI text lines ended by LF. Each connection gets a new InstrumentSession whose state
// starts from the profile file, so runs repeat.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MelviRix.Stubs.Instrument
{
    public class InstrumentServer
    {
        private readonly string[] _profile;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        public int Port { get; private set; }

        public InstrumentServer(string profileFile)
        {
            _profile = File.ReadAllLines(profileFile);
        }

        /// <summary>
        /// Port 0 takes a free port; Port tells which.
        /// </summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Close());
                _clients.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            InstrumentSession session = new InstrumentSession(_profile);
            try
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    byte[] reply = session.Execute(line);
                    stream.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception)
            {
                // The caller went away or the server stopped.
            }
            client.Close();
            lock (_clients)
            {
                _clients.Remove(client);
            }
        }
    }
}
