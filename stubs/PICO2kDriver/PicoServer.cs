// Plain stand-in for the PICO2kDriver helper and its device (not rebuilt): a TCP server on
// 127.0.0.1 that takes "NY" packets (0x4E 0x59, int32 type, int32 payload length, payload,
// 0x4E 0x59, in the machine's byte order) and answers each with the request's type plus
// 0x10000000 and a UTF-8 JSON body. Each connection drives its own simulated device, whose
// sample count grows with the elapsed time times the configured sample rate.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MelviRix.Stubs.PICO2kDriver
{
    public class PicoServer
    {
        public const int DefaultPort = 22002;
        private const int AckFlag = 0x10000000;
        private const short AdMax = 32767;

        private readonly LoopbackServer _server = new LoopbackServer(Serve);

        public int Port => _server.Port;

        public void Start(int port) => _server.Start(port);

        public void Stop() => _server.Stop();

        private static void Serve(NetworkStream stream)
        {
            PicoDevice device = new PicoDevice();
            BinaryReader reader = new BinaryReader(stream);
            while (true)
            {
                byte[] header = reader.ReadBytes(10);
                if (header.Length < 10 || header[0] != 0x4E || header[1] != 0x59)
                {
                    break;
                }
                int type = BitConverter.ToInt32(header, 2);
                byte[] payload = reader.ReadBytes(BitConverter.ToInt32(header, 6));
                byte[] tail = reader.ReadBytes(2);
                if (tail.Length < 2 || tail[0] != 0x4E || tail[1] != 0x59)
                {
                    break;
                }
                byte[] body = device.Handle(type, payload);
                byte[] packet = new byte[] { 0x4E, 0x59 }
                    .Concat(BitConverter.GetBytes(type + AckFlag))
                    .Concat(BitConverter.GetBytes(body.Length))
                    .Concat(body)
                    .Concat(new byte[] { 0x4E, 0x59 }).ToArray();
                stream.Write(packet, 0, packet.Length);
            }
        }

        /// <summary>
        /// The simulated device behind one connection.
        /// </summary>
        private class PicoDevice
        {
            private readonly Stopwatch _acqClock = new Stopwatch();
            private bool _isOpened = false;
            private long _sampleRate = 0;
            private JsonElement[] _channels = new JsonElement[0];
            private long _latchCount = 0;

            public byte[] Handle(int type, byte[] payload)
            {
                switch (type)
                {
                    case 0x03: // OPEN_DEV
                        _isOpened = true;
                        return Json(new { Succeed = true, Model = "2204A", FirmVer = "1.2.0", SerialNo = "STANDIN-0001" });
                    case 0x04: // CLOSE_DEV
                        _acqClock.Reset();
                        _isOpened = false;
                        return Json(new { Succeed = true });
                    case 0x05: // SET_CHANNELS
                        if (_isOpened)
                        {
                            JsonElement config = JsonDocument.Parse(payload).RootElement;
                            _sampleRate = config.GetProperty("SampleRate").GetInt64();
                            _channels = config.GetProperty("ChannelConfigs").EnumerateArray().ToArray();
                        }
                        return Json(new { Succeed = _isOpened });
                    case 0x07: // GET_MINMAX
                        return Json(new { Succeed = _isOpened, Min = -AdMax, Max = AdMax });
                    case 0x08: // START_ACQ
                        if (_isOpened)
                        {
                            _latchCount = 0;
                            _acqClock.Restart();
                        }
                        return Json(new { Succeed = _isOpened });
                    case 0x09: // STOP_ACQ
                        _acqClock.Stop();
                        return Json(new { Succeed = _isOpened });
                    case 0x01: // GET_DEV_STATUS
                        return Json(new { IsOpened = _isOpened, IsAcqStarted = _acqClock.IsRunning });
                    case 0x0A: // EXE_LATCH
                        _latchCount = (long)(_acqClock.Elapsed.TotalSeconds * _sampleRate);
                        return Json(new { Succeed = _isOpened });
                    case 0x02: // GET_LATCH_COUNT
                        return Json(new { LatchCount = _latchCount });
                    case 0x0B: // GET_DATAS
                        JsonElement req = JsonDocument.Parse(payload).RootElement;
                        return Datas(req.GetProperty("StartNo").GetInt64(), req.GetProperty("EndNo").GetInt64());
                    default:
                        return Json(new { Succeed = false });
                }
            }

            private static byte[] Json(object result)
            {
                return JsonSerializer.SerializeToUtf8Bytes(result);
            }

            /// <summary>
            /// Byte 0 = 1 when data follows, bytes 4-7 the enable flags of A-D, bytes 8-11 the
            /// sample count, then the int16 samples of each enabled channel in channel order.
            /// </summary>
            private byte[] Datas(long startNo, long endNo)
            {
                int count = (int)Math.Max(0, endNo - startNo + 1);
                bool hasData = _isOpened && count > 0 && _channels.Length == 4;
                MemoryStream data = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(data);
                writer.Write((byte)(hasData ? 1 : 0));
                writer.Write(new byte[3]);
                for (int ch = 0; ch < 4; ch++)
                {
                    writer.Write((byte)(hasData && Enabled(ch) ? 1 : 0));
                }
                writer.Write(hasData ? count : 0);
                for (int ch = 0; ch < 4 && hasData; ch++)
                {
                    double rangeVolts = RangeVolts(_channels[ch].GetProperty("Range").GetString());
                    for (long i = startNo; i <= endNo && Enabled(ch); i++)
                    {
                        writer.Write(Sample(ch, rangeVolts, i));
                    }
                }
                return data.ToArray();
            }

            private bool Enabled(int ch)
            {
                return _channels[ch].GetProperty("Enable").GetBoolean();
            }

            /// <summary>
            /// A 0.4 V sine (a different phase for each channel) as A/D counts of a channel's range.
            /// </summary>
            public static short Sample(int ch, double rangeVolts, long i)
            {
                double volts = 0.4 * Math.Sin(2 * Math.PI * (i % 200) / 200.0 + ch);
                return (short)Math.Round(Math.Clamp(volts / rangeVolts, -1, 1) * AdMax);
            }

            /// <summary>
            /// "SV_500MV" gives 0.5, "SV_2V" gives 2.
            /// </summary>
            private static double RangeVolts(string rangeName)
            {
                string value = rangeName.Substring(3);
                return value.EndsWith("MV")
                    ? double.Parse(value.Substring(0, value.Length - 2)) / 1000
                    : double.Parse(value.Substring(0, value.Length - 1));
            }
        }
    }
}
