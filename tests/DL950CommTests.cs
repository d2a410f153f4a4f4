using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;
using static MelviRix.Osci.Tests.Stands;

namespace MelviRix.Osci.Tests
{
    public class DL950CommTests
    {
        /// <summary>
        /// Opens a session on the DL950 profile and fails the test at once if Open returns false,
        /// so no later assert runs against an unopened device.
        /// </summary>
        private static DL950Comm OpenDevice()
        {
            DL950Comm dev = new DL950Comm();
            Assert.True(dev.Open(Stands.Instrument("DL950")));
            return dev;
        }

        [Fact]
        public void Open_FillsTheIdentityOfADL950AndRefusesOtherModels()
        {
            DL950Comm dev = OpenDevice();
            // The identity fields are filled by Open itself, before any ReceiveSetting call.
            Assert.Equal("DL950", dev.Device.DevModel);
            Assert.Equal("91Z000001", dev.Device.SerialNo);
            Assert.Equal("1.10", dev.Device.FirmVersion);
            dev.Close();

            // Open returns false for the DLM profile, so DL950Comm refuses a model other than
            // DL950.
            Assert.False(new DL950Comm().Open(Stands.Instrument("DLM")));
        }

        [Fact]
        public void GetDeviceTime_ReadsTheDeviceClock()
        {
            DL950Comm dev = OpenDevice();
            // The device clock must be within five seconds of the local clock on either side.
            Assert.InRange(dev.GetDeviceTime(), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
            dev.Close();
        }

        [Fact]
        public void ReceiveSetting_ReadsTheDeviceAndEveryModuleKind()
        {
            DL950Comm dev = OpenDevice();
            Assert.True(dev.ReceiveSetting());
            OsciDevice d = dev.Device;
            Assert.Equal(AcquisitionModeType.Normal, d.AcquisitionMode);
            Assert.Equal(100000, d.RecordTime);
            Assert.Equal(10000, d.SampleRate);
            Assert.Equal(10, d.PreTrigger);
            // A dual module gives sub-channels 1 and 2 under channel 1, while single modules
            // report SubChNo 0, as the entries "2.0" to "4.0" show.
            Assert.Equal(new[] { "1.1", "1.2", "2.0", "3.0", "4.0" }, d.Channels.Select(c => c.ChNo + "." + c.SubChNo));

            // Channel 1.1 covers the linear scaling of a dual module (A value, unit, scale) and
            // its trigger fields; 1.2 covers coupling and bandwidth.
            OsciChannel dual1 = d.Channels[0];
            Assert.Equal("Strain1", dual1.ChLabel);
            Assert.Equal(RangeType.SV_5V, dual1.Range);
            Assert.Equal(ProbeType.X10, dual1.Probe);
            Assert.True(dual1.ABModeOn);
            Assert.Equal(2.5, dual1.A);
            Assert.Equal("mm", dual1.Unit);
            Assert.Equal(1.5, dual1.Scale);
            Assert.Equal(0.5, dual1.TriggerLevel);
            Assert.Equal(OrTriggerType.Dont, dual1.OrTrigger);
            Assert.Equal(CouplingMode.AC, d.Channels[1].Coupling);
            Assert.Equal(40000, d.Channels[1].BWidth);

            Assert.Equal("S72021101", d.Channels[2].SerialNo);
            Assert.Equal(RangeType.SV_20V, d.Channels[2].Range);

            OsciChannel freq = d.Channels[3];
            Assert.Equal(CouplingMode.AC, freq.Coupling);
            Assert.Equal(RangeType.SV_2V, freq.Range);
            Assert.Equal("Hz", freq.Unit);
            Assert.False(freq.Visible);

            // The unfiltered values of channel 4.0 are kept to compare against the filtered read
            // further down.
            OsciChannel shortRead = d.Channels[4];
            Assert.Equal("Can4", shortRead.ChLabel);
            Assert.Equal(3, shortRead.Scale);
            Assert.Equal(0.25, shortRead.Offset);

            // Listing modules keeps only their channels: M720254 and M720211 leave 1.1, 1.2 and
            // 2.0, and the other two modules go to NotAllowedChannels in channel order.
            Assert.True(dev.ReceiveSetting(new[] { "M720254", "M720211" }));
            Assert.Equal(new[] { "1.1", "1.2", "2.0" }, d.Channels.Select(c => c.ChNo + "." + c.SubChNo));
            Assert.Equal(new[] { "M720281", "M701275" }, d.NotAllowedChannels.Select(c => c.Module));
            // Keeping only M701275 leaves a single channel equal in every member to the unfiltered
            // 4.0. NotAllowedChannels holds one entry per excluded channel, so M720254 appears
            // twice. The list is rebuilt rather than appended to, so it has four entries, not six.
            Assert.True(dev.ReceiveSetting(new[] { "M701275" }));
            Assert.Equivalent(shortRead, d.Channels.Single(), true);
            Assert.Equal(new[] { "M720254", "M720254", "M720211", "M720281" }, d.NotAllowedChannels.Select(c => c.Module));
            dev.Close();
        }

        [Fact]
        public void ReceiveSetting_StopsAtAFailedQuery()
        {
            DL950Comm dev = OpenDevice();
            // Once a raw command switches the device to free-run acquisition, ReceiveSetting
            // returns false and leaves Device.Channels empty.
            Assert.True(dev.TestSendCommand(":ACQuire:MMODe FREErun"));
            Assert.False(dev.ReceiveSetting());
            Assert.Empty(dev.Device.Channels);
            dev.Close();
        }

        [Fact]
        public void SendSetting_WritesWhatReadsBack()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Runs under de-DE, where the decimal separator is a comma, so the round trip checks
            // that values such as the 1.5 scale come back unchanged. The culture is set back at
            // the end of the test.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            DL950Comm dev = OpenDevice();
            Assert.True(dev.ReceiveSetting());
            dev.Device.SampleRate = 20000;
            dev.Device.Channels[0].A = 4;
            dev.Device.Channels[2].ChLabel = "Main";
            dev.Device.Channels[2].Range = RangeType.SV_10V;
            dev.Device.Channels[3].Range = RangeType.SV_500MV;
            Assert.True(dev.SendSetting());

            Assert.True(dev.ReceiveSetting());
            Assert.Equal(20000, dev.Device.SampleRate);
            Assert.Equal(4, dev.Device.Channels[0].A);
            Assert.Equal("Main", dev.Device.Channels[2].ChLabel);
            Assert.Equal(RangeType.SV_10V, dev.Device.Channels[2].Range);
            Assert.Equal(RangeType.SV_500MV, dev.Device.Channels[3].Range);
            // Scale was not edited and must survive the send unchanged.
            Assert.Equal(1.5, dev.Device.Channels[0].Scale);
            // Channel 2 at SV_10V reads back a VDIV of 1.000, a tenth of the 10 V range.
            Assert.Equal("1.000", Query(dev, ":CHANnel2:VDIV?"));
            // After SendSetting the real-time output mode reads OFF and the trigger mode reads
            // ONSTart.
            Assert.Equal("OFF", Query(dev, ":ACQuire:RTOut:MODE?"));
            Assert.Equal("ONSTart", Query(dev, ":TRIGger:MODE?"));
            dev.Close();
            CultureInfo.CurrentCulture = culture;
        }

        [Fact]
        public void ChannelsShowOrHide_SetsTheDisplayOfChannelsAndSubChannels()
        {
            DL950Comm dev = OpenDevice();
            // The first list is shown and the second is hidden: channel 3 display reads 1, and
            // sub-channel 2 of channel 1 reads 0.
            Assert.True(dev.ChannelsShowOrHide(new List<OsciChannel> { new OsciChannel { ChNo = 3 } },
                new List<OsciChannel> { new OsciChannel { ChNo = 1, SubChNo = 2 } }));
            Assert.Equal("1", Query(dev, ":CHANnel3:DISPlay?"));
            Assert.Equal("0", Query(dev, ":CHANnel1:SCHannel2:DISPlay?"));
            dev.Close();
        }

        [Fact]
        public void AcquisitionAndRecording_FollowTheDeviceState()
        {
            DL950Comm dev = OpenDevice();
            bool isAcq, isRec;
            // StartAcq switches the acquisition mode to FREErun. The status, IsRunning and bit
            // 0x1000 of the status condition then all report a running acquisition.
            Assert.True(dev.StartAcq());
            Assert.Equal("FREErun", Query(dev, ":ACQuire:MMODe?"));
            Assert.True(dev.GetDevStatus(out isAcq, out isRec));
            Assert.True(isAcq);
            Assert.False(isRec);
            Assert.True(dev.IsRunning());
            Assert.Equal(0x1000, dev.GetStatusCondition() & 0x1000);

            // Recording is a separate flag and is reported only after StartRec.
            Assert.True(dev.StartRec());
            Assert.True(dev.GetDevStatus(out isAcq, out isRec));
            Assert.True(isRec);
            Assert.True(dev.StopRec());

            DateTime start;
            // With no start time set explicitly, the reported start falls within the last five
            // seconds.
            Assert.True(dev.GetAcqStartTime(out start));
            Assert.InRange(start, DateTime.Now.AddSeconds(-5), DateTime.Now);
            // Sets the free-run start time with a raw command; its seventh field, 5000, reads back
            // as 5 milliseconds of the DateTime.
            Assert.True(dev.TestSendCommand(":CONTrol:FREE:STIMe 2026,12,13,0,5,3,5000,0"));
            Assert.True(dev.GetAcqStartTime(out start));
            Assert.Equal(new DateTime(2026, 12, 13, 0, 5, 3, 5), start);

            Assert.True(dev.StopAcq());
            Assert.True(dev.GetDevStatus(out isAcq, out isRec));
            Assert.False(isAcq);
            Assert.False(dev.IsRunning());
            // StopAcq returns the acquisition mode to TRIGger.
            Assert.Equal("TRIGger", Query(dev, ":ACQuire:MMODe?"));
            dev.Close();
        }

        [Fact]
        public void LatchedData_IsReadForEveryChannelAndSubChannel()
        {
            DL950Comm dev = OpenDevice();
            // ReceiveSetting fills Device.Channels first, so that every channel can be read below.
            Assert.True(dev.ReceiveSetting());
            Assert.True(dev.StartAcq());
            // The 200 ms pause lets the acquisition run before the latch. The second session below
            // latches straight after StartAcq and reads a count of 0.
            Thread.Sleep(200);
            Assert.True(dev.ExecLatch());
            long count;
            bool reachEnd;
            // Each ExecLatch adds one to the latch count: 1 here and 2 after the next latch.
            Assert.True(dev.GetLatchCount(out count, out reachEnd));
            Assert.Equal(1, count);

            List<byte[]> datas = new List<byte[]>();
            foreach (OsciChannel ch in dev.Device.Channels)
            {
                byte[] data = null;
                long dataCount = 0;
                // The raw read must succeed for every channel and sub-channel and return samples
                // of two bytes each, so dataCount × 2 equals data.Length.
                Assert.True(dev.GetRawData(ch.ChNo, ch.SubChNo, 1, 0, count, ref data, ref dataCount));
                Assert.True(dataCount > 0);
                Assert.Equal(data.Length, dataCount * 2);
                datas.Add(data);
            }
            // Comparing the Base64 forms checks that no two channels returned the same bytes.
            Assert.Equal(datas.Count, datas.Select(Convert.ToBase64String).Distinct().Count());

            Assert.True(dev.ExecLatch());
            Assert.True(dev.GetLatchCount(out count, out reachEnd));
            Assert.Equal(2, count);
            dev.StopAcq();
            dev.Close();

            dev = OpenDevice();
            Assert.True(dev.StartAcq());
            Assert.True(dev.ExecLatch());
            Assert.True(dev.GetLatchCount(out count, out reachEnd));
            Assert.Equal(0, count);
            dev.StopAcq();
            dev.Close();
        }

        [Fact]
        public void SaveData_AndRecordToHD_AreSent()
        {
            DL950Comm dev = OpenDevice();
            Assert.True(dev.SaveData());
            Assert.True(dev.SetRecordToHD());
            // SetRecordToHD sets the real-time output mode to HD, in place of the OFF left by
            // SendSetting.
            Assert.Equal("HD", Query(dev, ":ACQuire:RTOut:MODE?"));
            dev.Close();
        }

        [Fact]
        public void Lcd_IsSwitchedWithAndWithoutASession()
        {
            DL950Comm dev = OpenDevice();
            // A null argument works on the session that is already open. The calls further down
            // pass a profile to a fresh DL950Comm instead; that succeeds for DL950 and fails for
            // SL1000.
            Assert.True(dev.TurnLcdOff(null));
            Assert.Equal("0", Query(dev, ":SYSTem:LCD:MODE?"));
            Assert.True(dev.TurnLcdOn(null));
            Assert.Equal("1", Query(dev, ":SYSTem:LCD:MODE?"));
            dev.Close();

            Assert.True(new DL950Comm().TurnLcdOn(Stands.Instrument("DL950")));
            Assert.True(new DL950Comm().TurnLcdOff(Stands.Instrument("DL950")));
            Assert.False(new DL950Comm().TurnLcdOff(Stands.Instrument("SL1000")));
        }

        [Fact]
        public void Calibration_SendsRangesAndCommandLists()
        {
            DL950Comm dev = OpenDevice();
            Assert.True(dev.SetupMode());
            Assert.True(dev.SetRange(new List<OsciChannel> { new OsciChannel { ChNo = 2, Range = RangeType.SV_2V } }));
            // SetRange with SV_2V on channel 2 gives a VDIV of 0.200, a tenth of the 2 V range.
            Assert.Equal("0.200", Query(dev, ":CHANnel2:VDIV?"));

            // ChIndex counts from zero: index 1 reaches channel 2 (500mV gives VDIV 0.050) and
            // index 2 reaches channel 3 (EXT5V gives 0.500). ExtRatio 100 sets the scaling mode to
            // AXB with A value 10, and a BWidth of 40000 reads back as 40.
            List<CalibChannelSet> cmds = new List<CalibChannelSet> {
                new CalibChannelSet { ChIndex = 1, CmdType = CalibProperty.Range, Value = "500mV" },
                new CalibChannelSet { ChIndex = 2, CmdType = CalibProperty.ExtRange, Value = "EXT5V" },
                new CalibChannelSet { ChIndex = 1, CmdType = CalibProperty.ExtRatio, Value = "100" },
                new CalibChannelSet { ChIndex = 1, CmdType = CalibProperty.BWidth, Value = "40000" },
            };
            Assert.True(dev.SendCmdList(null, cmds));
            Assert.Equal("0.050", Query(dev, ":CHANnel2:VDIV?"));
            Assert.Equal("0.500", Query(dev, ":CHANnel3:VDIV?"));
            Assert.Equal("AXB", Query(dev, ":CHANnel2:LSCale:MODE?"));
            Assert.Equal("10", Query(dev, ":CHANnel2:LSCale:AVALue?"));
            Assert.Equal("40", Query(dev, ":CHANnel2:BWIDth?"));
            dev.Close();

            // The command list can also be sent on a connection opened from a profile, and it
            // fails for the SL1000 profile.
            Assert.True(new DL950Comm().SendCmdList(Stands.Instrument("DL950"), cmds));
            Assert.False(new DL950Comm().SendCmdList(Stands.Instrument("SL1000"), cmds));
        }

        [Fact]
        public void RawCommands_AreSentAndAnswered()
        {
            DL950Comm dev = OpenDevice();
            Assert.StartsWith("STANDIN,DL950,", Query(dev, "*IDN?"));
            Assert.True(dev.TestSendCommand(":TEST:VALue 5"));
            // A value written with a raw command reads back unchanged.
            Assert.Equal("5", Query(dev, ":TEST:VALue?"));
            dev.Close();
        }
    }
}
