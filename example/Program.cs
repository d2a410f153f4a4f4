// Drives one device as a measuring program would, and prints what came back.
//   dotnet run --project example -- <DL950|SL1000|PICO2000|DLM|DPO4000B> <host>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelviRix.Osci.Example
{
    public static class Program
    {
        /// <summary>
        /// Exit code 2 means a wrong argument count or an unknown device name, 1 means the run
        /// reached the device but failed, and 0 means it succeeded.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example <DL950|SL1000|PICO2000|DLM|DPO4000B> <host>");
                return 2;
            }
            bool isOK;
            switch (args[0])
            {
                // The three recorder names share RunRecorder through IOsciDeviceComm. DLM and
                // DPO4000B use RunOscilloscope through IOscilloscopeComm.
                case "DL950": isOK = RunRecorder(new DL950Comm(), args[1]); break;
                case "SL1000": isOK = RunRecorder(new SL1000Comm(), args[1]); break;
                case "PICO2000": isOK = RunRecorder(new PICO2000Comm(), args[1]); break;
                case "DLM": isOK = RunOscilloscope(new DLMComm(), args[1]); break;
                case "DPO4000B": isOK = RunOscilloscope(new DPO4000BComm(), args[1]); break;
                default: Console.Error.WriteLine("unknown device " + args[0]); return 2;
            }
            Console.WriteLine(isOK ? "done" : "failed");
            return isOK ? 0 : 1;
        }

        private static bool RunRecorder(IOsciDeviceComm dev, string host)
        {
            // Device is read only after Open and ReceiveSetting have both returned true. The ||
            // stops at the first failure, so ReceiveSetting is never sent to a device that did not
            // open.
            if (!dev.Open(host) || !dev.ReceiveSetting())
            {
                return false;
            }
            OsciDevice d = dev.Device;
            Console.WriteLine("{0} serial {1} firmware {2}: {3} mode, {4} S/s, record {5}, pre-trigger {6}%",
                d.DevModel, d.SerialNo, d.FirmVersion, d.AcquisitionMode, d.SampleRate, d.RecordTime, d.PreTrigger);
            foreach (OsciChannel ch in d.Channels)
            {
                Console.WriteLine("  CH{0}.{1} {2,-8} {3,-8} {4} {5} probe {6} scale {7} unit {8}", ch.ChNo, ch.SubChNo,
                    ch.ChLabel, ch.Module, ch.Range, ch.Coupling, ch.Probe, ch.Scale, ch.Unit);
            }

            bool isOK = dev.StartAcq();
            // This gives the running acquisition half a second to gather samples before ExecLatch
            // fixes the count that every channel read below uses.
            Thread.Sleep(500);
            long count = 0;
            bool reachEnd;
            // The && chain latches and counts only when StartAcq succeeded. Otherwise count stays
            // 0 and the channel loop exits at once.
            isOK = isOK && dev.ExecLatch() && dev.GetLatchCount(out count, out reachEnd);
            Console.WriteLine("acquiring: {0}, latch count {1}", isOK, count);
            foreach (OsciChannel ch in d.Channels)
            {
                // After one channel read fails, the remaining channels are skipped, but StopAcq
                // below still runs.
                if (!isOK)
                {
                    break;
                }
                byte[] data = null;
                long dataCount = 0;
                isOK = dev.GetRawData(ch.ChNo, ch.SubChNo, 1, 0, count, ref data, ref dataCount);
                // The preview reads at most five 16-bit values from data in the machine's byte
                // order, two bytes each. With dataCount 3 it prints three values; with 0 it prints
                // none.
                Console.WriteLine("  CH{0}.{1}: {2} samples {3} ...", ch.ChNo, ch.SubChNo, dataCount,
                    string.Join(" ", Enumerable.Range(0, (int)Math.Min(dataCount, 5)).Select(i => BitConverter.ToInt16(data, i * 2))));
            }
            // StopAcq comes before && so that a failed read cannot short-circuit it away, and its
            // own failure still turns the result false.
            isOK = dev.StopAcq() && isOK;
            dev.Close();
            return isOK;
        }

        private static bool RunOscilloscope(IOscilloscopeComm dev, string host)
        {
            List<string> chList;
            if (!dev.Open(host) || !dev.GetWaveformChList(out chList) || !dev.StartSingleAcq())
            {
                return false;
            }
            bool isOK = true;
            foreach (string ch in chList)
            {
                if (!isOK)
                {
                    break;
                }
                long length = 0;
                double[] values = null;
                string unit = "", xUnit = "";
                double interval = 0;
                long triggerPos = 0;
                isOK = dev.GetWaveformDataLength(ch, out length)
                    && dev.GetWaveformXAxisParam(ch, out xUnit, out interval, out triggerPos)
                    && dev.GetWaveformYAxisUnit(ch, out unit);
                // GetWaveformData is reached through the concrete class. Any device that is not a
                // DLMComm is cast to DPO4000BComm, and that cast throws for any other
                // IOscilloscopeComm.
                isOK = isOK && (dev is DLMComm dlm ? dlm.GetWaveformData(ch, 0, length, out values)
                    : ((DPO4000BComm)dev).GetWaveformData(ch, 0, length, out values));
                Console.WriteLine("{0}: {1} points, {2} {3} apart, trigger at {4}: {5} {6} ...", ch, length, interval, xUnit,
                    triggerPos, string.Join(" ", (values ?? new double[0]).Take(5).Select(v => v.ToString("G4"))), unit);
            }
            dev.Close();
            return isOK;
        }
    }
}
