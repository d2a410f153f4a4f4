/*
 * Tests SL1000Comm against in-process instrument servers that Stands starts for named profiles,
 * and Stands.Instrument returns the "host,port" address that Open takes. Each test opens its own
 * session through OpenDevice and closes it at the end. Query sends a raw command through
 * TestCommand and returns the reply, so the tests check what the device model reads as well as
 * what commands actually left on the wire. The tests that change settings rely on each connection
 * starting again from the profile, as Stands states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using static MelviRix.Osci.Tests.Stands;

namespace MelviRix.Osci.Tests
{
    public class SL1000CommTests
    {
        private static SL1000Comm OpenDevice()
        {
            SL1000Comm dev = new SL1000Comm();
            // The SL1000 profile's server is created on first use and shared by later calls, but
            // every Open gets a fresh connection.
            Assert.True(dev.Open(Stands.Instrument("SL1000")));
            return dev;
        }

        [Fact]
        public void Open_NamesModel720120SL1000AndRefusesOtherModels()
        {
            SL1000Comm dev = OpenDevice();
            Assert.Equal("SL1000", dev.Device.DevModel);
            Assert.Equal("91X000002", dev.Device.SerialNo);
            Assert.Equal("2.01", dev.Device.FirmVersion);
            dev.Close();
            // Once the session is closed, commands fail instead of reaching the device.
            Assert.False(dev.StartAcq());

            // Open refuses a session whose instrument reports another model, here the DL950
            // profile.
            Assert.False(new SL1000Comm().Open(Stands.Instrument("DL950")));
        }

        [Fact]
        public void GetDeviceTime_ReadsTheDeviceClock()
        {
            SL1000Comm dev = OpenDevice();
            // The device clock is read over the connection and must lie within five seconds of
            // local time.
            Assert.InRange(dev.GetDeviceTime(), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
            dev.Close();
        }

        [Fact]
        public void ReceiveSetting_ReadsTheDeviceTheChannelsAndTheScheduleTriggers()
        {
            SL1000Comm dev = OpenDevice();
            Assert.True(dev.ReceiveSetting());
            OsciDevice d = dev.Device;
            Assert.Equal(AcquisitionModeType.Schedule, d.AcquisitionMode);
            Assert.Equal(50000, d.RecordTime);
            Assert.Equal(20, d.PreTrigger);
            Assert.Equal(MultiLogicType.OR, d.LogicType);
            // Channel numbers are one-based on this device, unlike the zero-based PICO channels.
            Assert.Equal(new[] { 1, 2, 3 }, d.Channels.Select(c => c.ChNo));

            OsciChannel ch1 = d.Channels[0];
            Assert.Equal("Press1", ch1.ChLabel);
            Assert.Equal(ProbeType.X10, ch1.Probe);
            Assert.Equal(RangeType.SV_5V, ch1.Range);
            Assert.True(ch1.ABModeOn);
            Assert.Equal(-1, ch1.B);
            Assert.Equal("kPa", ch1.Unit);
            Assert.Equal(0.25, ch1.TriggerLevel);
            Assert.Equal(AndTriggerType.Off, ch1.AndTrigger);
            Assert.False(d.Channels[1].Visible);
            Assert.Equal(CouplingMode.AC, d.Channels[1].Coupling);

            // ReceiveSetting is called twice with the same list to show that it rebuilds the
            // channel split rather than adding to it: afterwards only channel 1 is in Channels and
            // channels 2 and 3 are in NotAllowedChannels, with no duplicates.
            Assert.True(dev.ReceiveSetting(new[] { "M720210" }));
            Assert.True(dev.ReceiveSetting(new[] { "M720210" }));
            Assert.Equal(new[] { 1 }, d.Channels.Select(c => c.ChNo));
            Assert.Equal(new[] { 2, 3 }, d.NotAllowedChannels.Select(c => c.ChNo));
            dev.Close();
        }

        [Fact]
        public void SendSetting_WritesWhatReadsBack()
        {
            SL1000Comm dev = OpenDevice();
            Assert.True(dev.ReceiveSetting());
            // Record time, a channel label, range and visibility, and the trigger logic are
            // changed in the model, then written by SendSetting and read back.
            dev.Device.RecordTime = 80000;
            dev.Device.Channels[1].ChLabel = "Main";
            dev.Device.Channels[1].Range = RangeType.SV_10V;
            dev.Device.Channels[1].Visible = true;
            dev.Device.LogicType = MultiLogicType.A2D04B2D04;
            Assert.True(dev.SendSetting());
            // After SendSetting with this logic type, the device reports trigger mode ONSTart.
            Assert.Equal("ONSTart", Query(dev, ":TRIGger:MODE?"));

            Assert.True(dev.ReceiveSetting());
            Assert.Equal(80000, dev.Device.RecordTime);
            Assert.Equal("Main", dev.Device.Channels[1].ChLabel);
            Assert.Equal(RangeType.SV_10V, dev.Device.Channels[1].Range);
            Assert.True(dev.Device.Channels[1].Visible);
            // Channel 0 was not edited, so its unit must survive the round trip unchanged.
            Assert.Equal("kPa", dev.Device.Channels[0].Unit);
            // SendSetting also leaves the data byte order set to LSBFirst.
            Assert.Equal("LSBFirst", Query(dev, ":DATa:BYTeorder?"));
            dev.Close();
        }

        [Fact]
        public void ChannelsShowOrHide_SetsTheDisplay()
        {
            SL1000Comm dev = OpenDevice();
            // The first list is shown and the second hidden; only ChNo of each OsciChannel is used
            // to build the display commands.
            Assert.True(dev.ChannelsShowOrHide(new List<OsciChannel> { new OsciChannel { ChNo = 2 } },
                new List<OsciChannel> { new OsciChannel { ChNo = 1 } }));
            Assert.Equal("1", Query(dev, ":CHANnel2:DISPlay?"));
            Assert.Equal("0", Query(dev, ":CHANnel1:DISPlay?"));
            dev.Close();
        }

        [Fact]
        public void AcquisitionAndRecording_FollowTheDeviceState()
        {
            SL1000Comm dev = OpenDevice();
            bool isAcq, isRec;
            DateTime start;
            // Before any acquisition has started, no start time is available and the call returns
            // false.
            Assert.False(dev.GetAcqStartTime(out start));
            Assert.True(dev.StartAcq());
            Assert.True(dev.GetDevStatus(out isAcq, out isRec));
            Assert.True(isAcq);
            Assert.False(isRec);
            // Bit 0 of the status condition is set while acquiring.
            Assert.Equal(1, dev.GetStatusCondition() & 1);
            Assert.True(dev.StartRec());
            Assert.True(dev.GetDevStatus(out isAcq, out isRec));
            Assert.True(isRec);
            Assert.True(dev.StopRec());
            // The start time is recorded by StartAcq and must lie within the last five seconds.
            Assert.True(dev.GetAcqStartTime(out start));
            Assert.InRange(start, DateTime.Now.AddSeconds(-5), DateTime.Now);

            Assert.True(dev.StopAcq());
            Assert.True(dev.GetDevStatus(out isAcq, out isRec));
            Assert.False(isAcq);
            Assert.False(isRec);
            dev.Close();
        }

        [Fact]
        public void LatchedData_IsReadFromTheRequestedRange()
        {
            SL1000Comm dev = OpenDevice();
            Assert.True(dev.StartAcq());
            Thread.Sleep(100);
            Assert.True(dev.ExecLatch());
            long count;
            bool reachEnd;
            Assert.True(dev.GetLatchCount(out count, out reachEnd));
            // More than 20 samples are needed, because the partial read below asks for samples 10
            // to 20.
            Assert.True(count > 20);

            byte[] all = null;
            long allCount = 0;
            Assert.True(dev.GetRawData(1, 0, 1, 0, count, ref all, ref allCount));
            Assert.Equal(count, allCount);
            Assert.Equal(count * 2, all.Length);

            byte[] part = null;
            long partCount = 0;
            // The fourth and fifth arguments are a start and an end sample index with the end
            // excluded, so 10 and 20 give 10 samples.
            Assert.True(dev.GetRawData(1, 0, 1, 10, 20, ref part, ref partCount));
            Assert.Equal(10, partCount);
            // At two bytes per sample, samples 10 to 19 are bytes 20 to 39 of the full read, hence
            // Skip(20).Take(20).
            Assert.Equal(all.Skip(20).Take(20), part);

            byte[] other = null;
            // The same range on channel 3 must return that channel's own data, not channel 1's.
            Assert.True(dev.GetRawData(3, 0, 1, 10, 20, ref other, ref partCount));
            Assert.NotEqual(part, other);
            dev.StopAcq();
            dev.Close();
        }

        [Fact]
        public void SaveData_AndRecordToHD_AreSent()
        {
            SL1000Comm dev = OpenDevice();
            Assert.True(dev.SaveData());
            Assert.True(dev.SetRecordToHD());
            // SetRecordToHD switches the real-time output mode to HD.
            Assert.Equal("HD", Query(dev, ":ACQuire:RTOut:MODE?"));
            dev.Close();
        }

        [Fact]
        public void Lcd_IsSwitchedWithAndWithoutASession()
        {
            SL1000Comm dev = OpenDevice();
            // With an open session TurnLcdOff needs no address and is given null.
            Assert.True(dev.TurnLcdOff(null));
            Assert.Equal("0", Query(dev, ":SYSTem:LCD:MODE?"));
            dev.Close();

            // TurnLcdOn given an address opens its own connection without Open and refuses an
            // instrument of another model.
            Assert.True(new SL1000Comm().TurnLcdOn(Stands.Instrument("SL1000")));
            Assert.False(new SL1000Comm().TurnLcdOn(Stands.Instrument("DL950")));
        }

        [Fact]
        public void RawCommands_AreSentAndAnswered()
        {
            SL1000Comm dev = OpenDevice();
            Assert.StartsWith("STANDIN,720120,", Query(dev, "*IDN?"));
            // TestSendCommand only sends, so the value is checked with a separate query.
            Assert.True(dev.TestSendCommand(":TEST:VALue 5"));
            Assert.Equal("5", Query(dev, ":TEST:VALue?"));
            dev.Close();
        }
    }
}
