using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static MelviRix.Osci.Tests.Stands;

namespace MelviRix.Osci.Tests
{
    public class DPO4000BCommTests
    {
        /// <summary>
        /// Opens a session on the DPO4054B profile and fails the test at once if Open returns
        /// false.
        /// </summary>
        private static DPO4000BComm OpenDevice()
        {
            DPO4000BComm dev = new DPO4000BComm();
            Assert.True(dev.Open(Stands.Instrument("DPO4054B")));
            return dev;
        }

        [Fact]
        public void Open_AcceptsTheDPO4054BOnly()
        {
            DPO4000BComm dev = new DPO4000BComm();
            // The DLM profile is refused.
            Assert.False(dev.Open(Stands.Instrument("DLM")));
            Assert.True(dev.Open(Stands.Instrument("DPO4054B")));
            dev.Close();
        }

        [Fact]
        public void Settings_AreSent()
        {
            DPO4000BComm dev = OpenDevice();
            Assert.True(dev.SetTriggereMode());
            Assert.Equal("EDGe", Query(dev, "TRIGger:A:TYPe?"));
            Assert.True(dev.SetTriggerPosition(30));
            Assert.Equal("30.0", Query(dev, "HORizontal:POSition?"));
            // Unlike the DLM readback, SV_500MV sets CH1:SCAle to 0.500, the range value itself
            // rather than a tenth of it.
            Assert.True(dev.SetChRange("CH1", RangeType.SV_500MV));
            Assert.Equal("0.500", Query(dev, "CH1:SCAle?"));
            // Setting a trigger level on CH2 also makes CH2 the edge source.
            Assert.True(dev.SetChTrigger("CH2", 1.2));
            Assert.Equal("CH2", Query(dev, "TRIGger:A:EDGE:SOUrce?"));
            Assert.Equal("1.2", Query(dev, "TRIGger:A:LEVel:CH2?"));
            // A rate of 1000000 reads back as a record length of 1000000 and a horizontal scale of
            // 0.1.
            Assert.True(dev.SetSampleRate(1000000));
            Assert.Equal("1000000", Query(dev, "HORizontal:RECOrdlength?"));
            Assert.Equal("0.1", Query(dev, "HORizontal:SCAle?"));
            dev.Close();
        }

        [Fact]
        public void Acquisition_SingleSequenceStopsAndIsRefusedWhileRunning()
        {
            DPO4000BComm dev = OpenDevice();
            bool isAcqing;
            Assert.True(dev.StartSingleAcq());
            // A single sequence sets STOPAfter to SEQuence and has stopped by the time the state
            // is read.
            Assert.Equal("SEQuence", Query(dev, "ACQuire:STOPAfter?"));
            Assert.True(dev.GetAcqState(out isAcqing));
            Assert.False(isAcqing);

            Assert.True(dev.TestSendCommand("ACQuire:STOPAfter RUNSTop;ACQuire:STATE RUN"));
            Assert.True(dev.GetAcqState(out isAcqing));
            Assert.True(isAcqing);
            // Unlike DLMComm, StartSingleAcq returns false while a run-stop acquisition is
            // running.
            Assert.False(dev.StartSingleAcq());
            Assert.True(dev.ForceTrigger());
            Assert.True(dev.StopAcq());
            Assert.True(dev.GetAcqState(out isAcqing));
            Assert.False(isAcqing);
            dev.Close();
        }

        [Fact]
        public void GetWaveformChList_ListsTheChannelsWithAPreamble()
        {
            DPO4000BComm dev = OpenDevice();
            List<string> chList;
            Assert.True(dev.GetWaveformChList(out chList));
            Assert.Equal(new[] { "CH1", "CH2" }, chList);
            dev.Close();
        }

        [Fact]
        public void Waveform_IsReadThroughCurveWithItsAxes()
        {
            DPO4000BComm dev = OpenDevice();
            long length;
            Assert.True(dev.GetWaveformDataLength("CH2", out length));
            // CH2 reports 10000 points, which bounds the ranges read below.
            Assert.Equal(10000, length);

            byte[] raw;
            short[] shorts;
            double[] values;
            Assert.True(dev.GetWaveformData("CH2", 0, 100, out raw));
            Assert.Equal(200, raw.Length);
            Assert.True(dev.GetWaveformData("CH2", 0, 100, out shorts));
            Assert.Equal(BitConverter.ToInt16(raw, 2), shorts[1]);
            Assert.NotEqual(shorts[0], shorts[1]);
            Assert.True(dev.GetWaveformData("CH2", 0, 100, out values));
            // With no Y offset, values are short × 0.0001 + 0.25; a sample of 1000 gives 0.35.
            Assert.Equal(shorts.Select(s => s * 0.0001 + 0.25), values);
            // A range that runs past the 10000-point length fails.
            Assert.False(dev.GetWaveformData("CH2", 9990, 10010, out raw));

            string unit;
            double interval, offset, scale;
            long triggerPos;
            Assert.True(dev.GetWaveformXAxisParam("CH2", out unit, out interval, out triggerPos));
            Assert.Equal("s", unit);
            Assert.Equal(1E-06, interval);
            Assert.Equal(500, triggerPos);
            Assert.True(dev.GetWaveformYAxisParam("CH2", out offset, out scale));
            Assert.Equal(0.25, offset);
            Assert.Equal(0.0001, scale);
            // With a YOFf of 100 the offset is subtracted before scaling, so a sample of 1100
            // gives (1100 − 100) × 0.0001 + 0.25 = 0.35. Both sides are rounded to 9 places to
            // absorb floating-point error.
            Assert.True(dev.TestSendCommand("WFMOutpre:YOFf 100"));
            Assert.True(dev.GetWaveformData("CH2", 0, 100, out values));
            Assert.Equal(shorts.Select(s => Math.Round((s - 100) * 0.0001 + 0.25, 9)), values.Select(v => Math.Round(v, 9)));
            Assert.True(dev.GetWaveformYAxisUnit("CH2", out unit));
            Assert.Equal("V", unit);
            dev.Close();
        }

        [Fact]
        public void RawCommands_AreSentAndAnswered()
        {
            DPO4000BComm dev = OpenDevice();
            // The identity answer must contain the model, and a value written with a raw command
            // reads back unchanged.
            Assert.Contains(",DPO4054B,", Query(dev, "*IDN?"));
            Assert.True(dev.TestSendCommand("TEST:VALue 5"));
            Assert.Equal("5", Query(dev, "TEST:VALue?"));
            dev.Close();
        }
    }
}
