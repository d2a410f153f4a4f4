using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using static MelviRix.Osci.Tests.Stands;

namespace MelviRix.Osci.Tests
{
    public class DLMCommTests
    {
        /// <summary>
        /// Opens a session on the given profile, DLM by default, and fails the test at once if Open
        /// returns false.
        /// </summary>
        private static DLMComm OpenDevice(string profile = "DLM")
        {
            DLMComm dev = new DLMComm();
            Assert.True(dev.Open(Stands.Instrument(profile)));
            return dev;
        }

        [Fact]
        public void Open_AcceptsDLMAndDLModelsAndRefusesOthers()
        {
            DLMComm dev = new DLMComm();
            // The SL1000 profile is refused, while both the DLM and DL950 profiles open.
            Assert.False(dev.Open(Stands.Instrument("SL1000")));
            Assert.True(dev.Open(Stands.Instrument("DLM")));
            dev.Close();
            OpenDevice("DL950").Close();
        }

        [Fact]
        public void Settings_AreSentAndDLModelsSendTheRecordLengthFirst()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Runs under de-DE, where the decimal separator is a comma, yet the asserts still
            // expect readbacks such as "25.0" and "1.5" with a point.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            DLMComm dev = OpenDevice();
            Assert.True(dev.SetTriggereMode());
            Assert.Equal("Simple", Query(dev, ":TRIGger:TYPE?"));
            Assert.True(dev.SetTriggerPosition(25));
            Assert.Equal("25.0", Query(dev, ":TRIGger:POSition?"));
            // SV_5V gives a VDIV of 0.500, a tenth of the range.
            Assert.True(dev.SetChRange("CH2", RangeType.SV_5V));
            Assert.Equal("0.500", Query(dev, ":CHANnel2:VDIV?"));
            Assert.True(dev.SetChTrigger("CH1", 1.5));
            Assert.Equal("1.5", Query(dev, ":TRIGger:SOURce:CHANnel1:LEVel?"));
            // The DLM profile reads back a record length of 1000 rather than the 5000 passed,
            // while the DL950 profile below reads back 5000.
            Assert.True(dev.SetSampleRate(2500000, 5000));
            Assert.Equal("2500000", Query(dev, ":TIMebase:SRATe?"));
            Assert.Equal("1000", Query(dev, ":ACQuire:RLENgth?"));
            dev.Close();

            DLMComm dl = OpenDevice("DL950");
            Assert.True(dl.SetSampleRate(2500000, 5000));
            Assert.Equal("5000", Query(dl, ":ACQuire:RLENgth?"));
            // A name of the form CH1_2 addresses sub-channel 2 of channel 1, and SV_1V gives a
            // VDIV of 0.100.
            Assert.True(dl.SetChRange("CH1_2", RangeType.SV_1V));
            Assert.Equal("0.100", Query(dl, ":CHANnel1:SCHannel2:VDIV?"));
            dl.Close();
            CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void Acquisition_SingleCaptureStopsAndARunningOneIsLeftAlone()
        {
            DLMComm dev = OpenDevice();
            bool isAcqing;
            // A single capture sets the trigger mode to SINgle and has stopped by the time the
            // state is read.
            Assert.True(dev.StartSingleAcq());
            Assert.Equal("SINgle", Query(dev, ":TRIGger:MODE?"));
            Assert.True(dev.GetAcqState(out isAcqing));
            Assert.False(isAcqing);

            // With an AUTO acquisition already running, StartSingleAcq still returns true but
            // leaves the trigger mode at AUTO.
            Assert.True(dev.TestSendCommand(":TRIGger:MODE AUTO;:STARt"));
            Assert.True(dev.GetAcqState(out isAcqing));
            Assert.True(isAcqing);
            Assert.True(dev.StartSingleAcq());
            Assert.Equal("AUTO", Query(dev, ":TRIGger:MODE?"));
            Assert.True(dev.ForceTrigger());
            Assert.True(dev.StopAcq());
            Assert.True(dev.GetAcqState(out isAcqing));
            Assert.False(isAcqing);
            dev.Close();

            DLMComm dl = OpenDevice("DL950");
            Assert.True(dl.StartSingleAcq());
            // For the DL950 profile the single capture sets the acquisition mode to TRIGGER rather
            // than changing the trigger mode.
            Assert.Equal("TRIGGER", Query(dl, ":ACQuire:MMODe?"));
            Assert.True(dl.TestSendCommand(":TRIGger:MODE ONSTart;:STARt"));
            Assert.True(dl.GetAcqState(out isAcqing));
            Assert.True(isAcqing);
            dl.Close();
        }

        [Fact]
        public void GetWaveformChList_ListsDisplayedChannelsAndDLModuleSlots()
        {
            DLMComm dev = OpenDevice();
            List<string> chList;
            Assert.True(dev.GetWaveformChList(out chList));
            Assert.Equal(new[] { "CH1", "CH2" }, chList);
            dev.Close();

            DLMComm dl = OpenDevice("DL950");
            Assert.True(dl.GetWaveformChList(out chList));
            // With the DL950 profile, a dual module is listed as CH1_1 and CH1_2 beside the single
            // CH2.
            Assert.Equal(new[] { "CH1_1", "CH1_2", "CH2" }, chList);
            dl.Close();
        }

        [Fact]
        public void Waveform_IsReadAsBytesShortsAndScaledValuesWithItsAxes()
        {
            DLMComm dev = OpenDevice();
            long length;
            Assert.True(dev.GetWaveformDataLength("CH2", out length));
            Assert.Equal(1000, length);

            byte[] raw;
            short[] shorts;
            double[] values;
            Assert.True(dev.GetWaveformData("CH2", 100, 200, out raw));
            Assert.Equal(200, raw.Length);
            Assert.True(dev.GetWaveformData("CH2", 100, 200, out shorts));
            // The short overload decodes the same bytes: shorts[1] is the int16 that BitConverter
            // reads from bytes 2 and 3 of raw.
            Assert.Equal(BitConverter.ToInt16(raw, 2), shorts[1]);
            Assert.NotEqual(shorts[0], shorts[1]);
            Assert.True(dev.GetWaveformData("CH2", 100, 200, out values));
            // Scaled values are short × scale + offset; a sample of 320 gives 320 × 10/3200 + 0.5
            // = 1.5.
            Assert.Equal(shorts.Select(s => s * (10 / 3200.0) + 0.5), values);

            // A range that runs past the 1000-sample length fails and leaves raw null.
            Assert.False(dev.GetWaveformData("CH2", 990, 1010, out raw));
            Assert.Null(raw);

            string unit;
            double interval, offset, scale;
            long triggerPos;
            Assert.True(dev.GetWaveformXAxisParam("CH2", out unit, out interval, out triggerPos));
            Assert.Equal("s", unit);
            // The interval is compared to 12 decimal places, because 8E-7 parsed from text need
            // not equal the literal exactly.
            Assert.Equal(8E-7, interval, 12);
            Assert.Equal(100, triggerPos);
            Assert.True(dev.GetWaveformYAxisParam("CH2", out offset, out scale));
            Assert.Equal(0.5, offset);
            Assert.Equal(10 / 3200.0, scale);
            Assert.True(dev.GetWaveformYAxisUnit("CH2", out unit));
            Assert.Equal("A", unit);
            dev.Close();
        }

        [Fact]
        public void GetDeviceImage_WritesTheImageFile()
        {
            DLMComm dev = OpenDevice();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
            Assert.True(dev.GetDeviceImage(path));
            // The file must start with "BM", the bitmap signature; a path inside a directory that
            // does not exist makes GetDeviceImage return false.
            Assert.Equal("BM", File.ReadAllText(path).Substring(0, 2));
            File.Delete(path);
            Assert.False(dev.GetDeviceImage(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "screen.bmp")));
            dev.Close();
        }

        [Fact]
        public void RawCommands_AreSentAndAnswered()
        {
            DLMComm dev = OpenDevice();
            Assert.StartsWith("STANDIN,DLM5034,", Query(dev, "*IDN?"));
            Assert.True(dev.TestSendCommand(":TEST:VALue 5"));
            // A value written with a raw command reads back unchanged.
            Assert.Equal("5", Query(dev, ":TEST:VALue?"));
            dev.Close();
        }
    }
}
