// Part of the plain stand-ins in stubs/ (not the real devices): a TCP listener on 127.0.0.1 that
// serves each connection on a thread of its own with the given handler, until Stop.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MelviRix.Stubs
{
    internal class LoopbackServer
    {
        private readonly Action<NetworkStream> _serve;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        public int Port { get; private set; }

        public LoopbackServer(Action<NetworkStream> serve)
        {
            _serve = serve;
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

        /// <summary>
        /// Stops listening and closes the open connections.
        /// </summary>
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
            try
            {
                _serve(client.GetStream());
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
