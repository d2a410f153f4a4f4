// Plain stand-in for the instruments (a device, not rebuilt): the state of one connection. A set
// command ("path value") stores its value under its path (a number with a unit as the plain
// number); a query ("path?" with arguments) answers what is stored, or 0. Acquisition, latches,
// clock and waveform data are computed from the state and the clock. Paths compare without case
// and without their leading ':'.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelviRix.Stubs.Instrument
{
    public class InstrumentSession
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Stopwatch _acqClock = new Stopwatch();
        private long _baseCount = 0;
        private bool _recording = false;
        private long _prevLatch = 0;
        private long _lastLatch = 0;

        public InstrumentSession(IEnumerable<string> profile)
        {
            foreach (string line in profile.Where(l => !l.StartsWith("#")))
            {
                Execute(line);
            }
        }

        /// <summary>
        /// Runs one line of ';'-separated commands and returns the replies of its queries.
        /// </summary>
        public byte[] Execute(string line)
        {
            MemoryStream reply = new MemoryStream();
            foreach (string part in line.Split(';'))
            {
                string cmd = part.Trim();
                if (cmd.Length == 0)
                {
                    continue;
                }
                int space = cmd.IndexOf(' ');
                string path = (space < 0) ? cmd : cmd.Substring(0, space);
                string arg = (space < 0) ? "" : cmd.Substring(space + 1).Trim();
                // Keys are the full paths as sent, so a SCPI short form such as DAT:SOU is stored
                // apart from DATA:SOURCE in this stub, unlike a SCPI instrument, which takes both
                // forms as one header.
                string key = path.TrimStart(':').TrimEnd('?').ToUpperInvariant();
                if (path.EndsWith("?"))
                {
                    byte[] data = Query(key, arg);
                    reply.Write(data, 0, data.Length);
                }
                else
                {
                    Set(key, arg);
                }
            }
            return reply.ToArray();
        }

        private void Set(string key, string arg)
        {
            switch (key)
            {
                // Header and verbose settings are ignored here, so replies never carry a command
                // header, unlike a SCPI instrument, which prefixes its replies with the header
                // when headers are turned on.
                case "COMMUNICATE:HEADER":
                case "COMMUNICATE:VERBOSE":
                    break;
                case "START":
                    StartAcq();
                    break;
                case "STOP":
                    StopAcq();
                    break;
                case "ACQUIRE:STATE":
                    if (arg.ToUpperInvariant() == "RUN")
                    {
                        StartAcq();
                    }
                    else
                    {
                        StopAcq();
                    }
                    break;
                case "MRECORD:START":
                    _recording = true;
                    break;
                case "MRECORD:STOP":
                    _recording = false;
                    break;
                case "CONTROL:FREE:LATCH":
                case "DATA:FDATA:LATCH":
                    _prevLatch = _lastLatch;
                    _lastLatch = SampleCount();
                    break;
                default:
                    _values[key] = PlainNumber(arg);
                    break;
            }
        }

        private byte[] Query(string key, string arg)
        {
            switch (key)
            {
                case "ACQUIRE:STATE":
                    return Line(_acqClock.IsRunning ? "1" : "0");
                case "STATUS:CONDITION":
                    return Line(((_acqClock.IsRunning ? 0x1001 : 0) | (_recording ? 2 : 0)).ToString());
                case "SYSTEM:CLOCK:DATE":
                    return Line("\"" + DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + "\"");
                case "SYSTEM:CLOCK:TIME":
                    return Line("\"" + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "\"");
                case "CONTROL:FREE:STIME":
                    return Line(_values.ContainsKey(key) ? Get(key) : "1970,1,1,0,0,0,0,0");
                case "CONTROL:FREE:LCOUNT":
                    return Line(_lastLatch.ToString());
                case "DATA:FRAW":
                {
                    long[] args = arg.Split(',').Select(a => long.Parse(a.Trim())).ToArray();
                    return Block(Samples((int)args[0], 0, args[1], args[1] + args[2] - 1, 2), true);
                }
                case "DATA:FDATA:SEND":
                    return Block(LatchedData(), true);
                case "WAVEFORM:SEND":
                {
                    long[] trace = Get("WAVEFORM:TRACE").Split(',').Select(long.Parse).ToArray();
                    double end = Math.Min(Number("WAVEFORM:END"), Number("WAVEFORM:LENGTH") - 1);
                    return Block(Samples((int)trace[0], trace.Length > 1 ? (int)trace[1] : 0,
                        (long)Number("WAVEFORM:START"), (long)end, 2), true);
                }
                case "IMAGE:SEND":
                    return Block(BlankImage(), true);
                case "CURVE":
                {
                    double stop = Math.Min(Number("DATA:STOP"), Number("HORIZONTAL:RECORDLENGTH"));
                    return Block(Samples(SourceNo(), 0, (long)Number("DATA:START") - 1, (long)stop - 1,
                        (int)Number("DATA:WIDTH")), false);
                }
                case "WFMOUTPRE":
                    return Line(Preamble());
                case "WFMOUTPRE:WFID":
                    return Line(WaveformId());
                default:
                    // A query of any path not set before answers 0 in this stub, unlike a SCPI
                    // instrument, which queues an undefined-header error and sends no reply to an
                    // unknown query.
                    return Line(Get(key));
            }
        }

        /// <summary>
        /// A number with a unit ("40Hz", "5kHz", "500mV") is kept as the plain number in that
        /// unit, as an instrument answers it.
        /// </summary>
        private static string PlainNumber(string arg)
        {
            Match m = Regex.Match(arg, @"^([-+]?[0-9.]+(?:[eE][-+]?[0-9]+)?)(k|M|m|u)?(Hz|V|s)$");
            if (!m.Success)
            {
                return arg;
            }
            double prefix = m.Groups[2].Value == "k" ? 1e3 : m.Groups[2].Value == "M" ? 1e6
                : m.Groups[2].Value == "m" ? 1e-3 : m.Groups[2].Value == "u" ? 1e-6 : 1;
            return (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * prefix).ToString(CultureInfo.InvariantCulture);
        }

        private string Get(string key)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : "0";
        }

        private double Number(string key)
        {
            double value;
            return double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static byte[] Line(string text)
        {
            return Encoding.UTF8.GetBytes(text + "\n");
        }

        /// <summary>
        /// IEEE 488.2 definite-length block, with an LF after it when withLf.
        /// </summary>
        private static byte[] Block(byte[] data, bool withLf)
        {
            string len = data.Length.ToString();
            byte[] head = Encoding.ASCII.GetBytes("#" + len.Length + len);
            return head.Concat(data).Concat(withLf ? new byte[] { (byte)'\n' } : new byte[0]).ToArray();
        }

        private long SampleCount()
        {
            return _baseCount + (long)(_acqClock.Elapsed.TotalSeconds * Number("TIMEBASE:SRATE"));
        }

        /// <summary>
        /// A start captures one record and stops in single mode; otherwise it runs freely.
        /// </summary>
        private void StartAcq()
        {
            _values["CONTROL:FREE:STIME"] = DateTime.Now.ToString("yyyy,M,d,H,m,s,ffffff", CultureInfo.InvariantCulture);
            _prevLatch = 0;
            _lastLatch = 0;
            _acqClock.Reset();
            bool single = Get("TRIGGER:MODE").ToUpperInvariant().StartsWith("SING")
                || Get("ACQUIRE:STOPAFTER").ToUpperInvariant().StartsWith("SEQ");
            _baseCount = single ? (long)Number("ACQUIRE:RLENGTH") : 0;
            if (!single)
            {
                _acqClock.Start();
            }
        }

        private void StopAcq()
        {
            _baseCount = SampleCount();
            _acqClock.Reset();
        }

        /// <summary>
        /// The wave of channel ch (sub-channel sub) at sample index i.
        /// </summary>
        public static short Sample(int ch, int sub, long i)
        {
            return (short)Math.Round(10000 * Math.Sin(2 * Math.PI * (i % 100) / 100.0 + ch + sub / 4.0));
        }

        /// <summary>
        /// Samples first to last inclusive, width bytes each, least significant byte first.
        /// </summary>
        private static byte[] Samples(int ch, int sub, long first, long last, int width)
        {
            MemoryStream data = new MemoryStream();
            for (long i = first; i <= last; i++)
            {
                short value = Sample(ch, sub, i);
                if (width == 1)
                {
                    data.WriteByte((byte)(value >> 8));
                }
                else
                {
                    data.WriteByte((byte)value);
                    data.WriteByte((byte)(value >> 8));
                }
            }
            return data.ToArray();
        }

        /// <summary>
        /// For each channel of the installed modules in slot order: a 32-byte header (slot - 1,
        /// sub-channel - 1 or 0, body length at 24) and its samples from the previous latch to the
        /// last one.
        /// </summary>
        private byte[] LatchedData()
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            for (int slot = 1; slot <= 16; slot++)
            {
                string module = Get(string.Format("CHANNEL{0}:MODULE", slot));
                if (module == "0" || module == "NOMODULE")
                {
                    continue;
                }
                int[] subs = (module == "M720254" || module == "M720256") ? new[] { 1, 2 } : new[] { 0 };
                foreach (int sub in subs)
                {
                    byte[] body = Samples(slot, sub, _prevLatch, _lastLatch - 1, 2);
                    writer.Write(slot - 1);
                    writer.Write(sub > 0 ? sub - 1 : 0);
                    writer.Write(new byte[16]);
                    writer.Write((long)body.Length);
                    writer.Write(body);
                }
            }
            return data.ToArray();
        }

        /// <summary>
        /// Channel number of DATa:SOUrce ("CH2" gives 2).
        /// </summary>
        private int SourceNo()
        {
            return int.Parse(Get("DATA:SOURCE").Substring(2));
        }

        private string Preamble()
        {
            string source = Get("DATA:SOURCE").ToUpperInvariant();
            int width = (int)Number("DATA:WIDTH");
            string header = string.Join(";", width, width * 8, "BINARY", "RI", "LSB");
            if (Get("SELECT:" + source) != "1")
            {
                return header;
            }
            return string.Join(";", header, WaveformId(), Get("HORIZONTAL:RECORDLENGTH"), "Y", "LINEAR",
                Get("WFMOUTPRE:XUNIT"), Get("WFMOUTPRE:XINCR"), Get("WFMOUTPRE:XZERO"), "0",
                Get("WFMOUTPRE:YUNIT"), Get("WFMOUTPRE:YMULT"), Get("WFMOUTPRE:YOFF"), Get("WFMOUTPRE:YZERO"));
        }

        private string WaveformId()
        {
            string source = Get("DATA:SOURCE").ToUpperInvariant();
            return string.Format("\"{0}, DC coupling, {1}V/div, {2}s/div, {3} points, Sample mode\"",
                source, Get(source + ":SCALE"), Get("HORIZONTAL:SCALE"), Get("HORIZONTAL:RECORDLENGTH"));
        }

        /// <summary>
        /// A blank 8 x 8 white 24-bit BMP file.
        /// </summary>
        private static byte[] BlankImage()
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            int pixelBytes = 8 * 8 * 3;
            writer.Write(Encoding.ASCII.GetBytes("BM"));
            writer.Write(54 + pixelBytes);
            writer.Write(0);
            writer.Write(54);
            writer.Write(40);
            writer.Write(8);
            writer.Write(8);
            writer.Write((short)1);
            writer.Write((short)24);
            writer.Write(new byte[24]);
            writer.Write(Enumerable.Repeat((byte)0xFF, pixelBytes).ToArray());
            return data.ToArray();
        }
    }
}
