using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

using MelviRix.Log;

namespace MelviRix.TMCTL
{
    /// <summary>
    /// Parses a reply, in the form of int.TryParse and Enum.TryParse.
    /// </summary>
    public delegate bool TryParseHandler<T>(string s, out T result);

    /// <summary>
    /// Session with one instrument over a TCP socket: SCPI text lines ended by LF, and IEEE 488.2
    /// definite-length blocks (#, a digit n, n digits of length, the bytes) for binary replies.
    /// </summary>
    public class TMCTLComm
    {
        private static readonly int DefaultPort = 10001;
        /// <summary>
        /// Milliseconds a Receive waits for the instrument before it fails.
        /// </summary>
        private static readonly int ReceiveTimeout = 3000;

        private Socket _socket = null;
        private readonly byte[] _rcvBuf = new byte[65536];
        private int _rcvPos = 0;
        private int _rcvLen = 0;

        /// <summary>
        /// host is "address" or "address,port". Wire types 8 and 11 both go over this socket. The
        /// model (second field of *IDN?) is handed to isModelAccepted; a refused model closes the
        /// session again.
        /// </summary>
        public bool Open(string host, int wireType, Func<string, bool> isModelAccepted)
        {
            Close();

            string[] hostParts = host.Split(',');
            int port = DefaultPort;
            bool ret = hostParts.Length == 1 || int.TryParse(hostParts[1].Trim(), out port);
            if (ret)
            {
                try
                {
                    _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _socket.ReceiveTimeout = ReceiveTimeout;
                    _socket.SendTimeout = ReceiveTimeout;
                    _socket.Connect(hostParts[0].Trim(), port);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
                      "Connect to instrument {0} failed.", host));
                    LogWriter.Instance.WriteToLog(e);
                    ret = false;
                }
            }

            string idn = "";
            if (ret && Send("*IDN?") && Receive(ref idn))
            {
                string[] fields = idn.Split(',');
                ret = fields.Length >= 2 && isModelAccepted(fields[1].Trim());
            }
            else
            {
                ret = false;
            }

            if (!ret)
            {
                Close();
            }
            return ret;
        }

        public void Close()
        {
            if (_socket != null)
            {
                try
                {
                    _socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                    // The peer may be gone already; the socket is closed below either way.
                }
                _socket.Close();
                _socket = null;
            }
            _rcvPos = 0;
            _rcvLen = 0;
        }

        public bool Send(string cmd)
        {
            bool ret = false;
            if (_socket != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(cmd + "\n");
                try
                {
                    ret = (_socket.Send(data) == data.Length);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Send to instrument failed: " + cmd);
                    LogWriter.Instance.WriteToLog(e);
                }
            }
            return ret;
        }

        /// <summary>
        /// Receives one reply line without its LF.
        /// </summary>
        public bool Receive(ref string buf)
        {
            MemoryStream line = new MemoryStream();
            while (_rcvPos < _rcvLen || FillBuffer())
            {
                int lf = Array.IndexOf(_rcvBuf, (byte)'\n', _rcvPos, _rcvLen - _rcvPos);
                int end = (lf < 0) ? _rcvLen : lf;
                line.Write(_rcvBuf, _rcvPos, end - _rcvPos);
                _rcvPos = (lf < 0) ? _rcvLen : lf + 1;
                if (lf >= 0)
                {
                    buf = Encoding.UTF8.GetString(line.ToArray());
                    return true;
                }
            }
            return false;
        }

        public bool QueryValue(string cmd, out string value)
        {
            value = "";
            bool ret = Send(cmd) && Receive(ref value);
            value = value.Trim();
            return ret;
        }

        /// <summary>
        /// value is changed only when the reply parses. The reply is parsed under the invariant
        /// culture, as instruments write numbers with '.' whatever the PC's culture.
        /// </summary>
        public bool QueryValue<T>(string cmd, TryParseHandler<T> parse, ref T value)
        {
            string reply;
            T parsed = default(T);
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            bool ret = QueryValue(cmd, out reply) && parse(reply, out parsed);
            CultureInfo.CurrentCulture = culture;
            if (ret)
            {
                value = parsed;
            }
            return ret;
        }

        /// <summary>
        /// Reads one definite-length block in reads of at most blockSize bytes, then termLength
        /// bytes after it, which with checkEnd must end in LF.
        /// </summary>
        public bool ReceiveBlockData(ref byte[] data, int termLength, int blockSize = 204800, bool checkEnd = true)
        {
            byte[] head = new byte[2];
            bool ret = ReadBytes(head, 0, 2) && head[0] == '#' && head[1] >= '1' && head[1] <= '9';

            long length = 0;
            if (ret)
            {
                byte[] digits = new byte[head[1] - '0'];
                ret = ReadBytes(digits, 0, digits.Length)
                    && long.TryParse(Encoding.ASCII.GetString(digits), out length);
            }
            if (ret)
            {
                byte[] block = new byte[length];
                for (long offset = 0; offset < length && ret; offset += blockSize)
                {
                    ret = ReadBytes(block, (int)offset, (int)Math.Min(blockSize, length - offset));
                }
                if (ret)
                {
                    data = block;
                }
            }
            if (ret && termLength > 0)
            {
                byte[] term = new byte[termLength];
                ret = ReadBytes(term, 0, termLength) && (!checkEnd || term[termLength - 1] == '\n');
            }
            return ret;
        }

        /// <summary>
        /// Drops the double quotes around a reply.
        /// </summary>
        public static string ExtractString(string str)
        {
            string ret = str.Trim();
            if (ret.Length >= 2 && ret.StartsWith("\"") && ret.EndsWith("\""))
            {
                ret = ret.Substring(1, ret.Length - 2);
            }
            return ret;
        }

        /// <summary>
        /// Quotes a string parameter of a command.
        /// </summary>
        public static string MakeParamString(string str)
        {
            return "\"" + str + "\"";
        }

        private bool ReadBytes(byte[] dest, int offset, int count)
        {
            while (count > 0 && (_rcvPos < _rcvLen || FillBuffer()))
            {
                int n = Math.Min(count, _rcvLen - _rcvPos);
                Buffer.BlockCopy(_rcvBuf, _rcvPos, dest, offset, n);
                _rcvPos += n;
                offset += n;
                count -= n;
            }
            return count == 0;
        }

        /// <summary>
        /// Waits for more bytes from the instrument; false on timeout or a closed socket.
        /// </summary>
        private bool FillBuffer()
        {
            bool ret = false;
            if (_socket != null)
            {
                try
                {
                    _rcvLen = _socket.Receive(_rcvBuf);
                    _rcvPos = 0;
                    ret = _rcvLen > 0;
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Receive from instrument failed.");
                    LogWriter.Instance.WriteToLog(e);
                }
            }
            return ret;
        }
    }
}
