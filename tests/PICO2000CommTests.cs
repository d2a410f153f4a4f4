/*
 * Runs PICO2000Comm against a PicoServer helper that each test starts on the fixed default port
 * and stops at the end, which is why these tests cannot run side by side. Every test opens the
 * device with a settings string; the tests check the device model it builds, the acquisition
 * state, latched raw data and the settings or connection failures that make Open return false.
 */
using System.Threading;
using MelviRix.Stubs.PICO2kDriver;
using Xunit;

namespace MelviRix.Osci.Tests
{
    /// <summary>
    /// PICO2000Comm reaches its helper on port 22002; the tests of this class run one at a time.
    /// </summary>
    public class PICO2000CommTests
    {
        /// <summary>
        /// The fields are separated by semicolons: the sample rate first, then one field per
        /// channel A to D, each holding enabled, coupling, range and a last value, split by bars;
        /// only A and B are enabled here.
        /// </summary>
        private const string Settings = "10k;A|Y|DC|1V|0;B|Y|AC|500MV|0;C|N|DC|1V|0;D|N|DC|1V|0";

        /// <summary>
        /// The helper must already be listening before Open is called, or Open returns false, as
        /// the last test shows.
        /// </summary>
        private static PicoServer StartHelper()
        {
            PicoServer helper = new PicoServer();
            helper.Start(PicoServer.DefaultPort);
            return helper;
        }

        [Fact]
        public void Open_BuildsTheDeviceWithItsEnabledChannelsAndTheirScale()
        {
            PicoServer helper = StartHelper();
            PICO2000Comm dev = new PICO2000Comm();
            Assert.True(dev.Open(Settings));
            Assert.Equal("2204A", dev.Device.DevModel);
            Assert.Equal(10000, dev.Device.SampleRate);
            Assert.Equal(2, dev.Device.Channels.Count);
            // Channels lists only the enabled channels, and ChNo is zero-based here, so A is 0 and
            // B is 1.
            OsciChannel a = dev.Device.Channels[0], b = dev.Device.Channels[1];
            Assert.Equal(0, a.ChNo);
            Assert.Equal(RangeType.SV_1V, a.Range);
            // The scale is the range in volts over 32767, so 1V gives 1/32767 and B's 500MV gives
            // 0.5/32767.
            Assert.Equal(1.0 / 32767, a.Scale);
            Assert.Equal(1, b.ChNo);
            Assert.Equal(CouplingMode.AC, b.Coupling);
            Assert.Equal(0.5 / 32767, b.Scale);
            dev.Close();
            helper.Stop();
        }

        [Fact]
        public void State_FollowsStartAndStop()
        {
            PicoServer helper = StartHelper();
            PICO2000Comm dev = new PICO2000Comm();
            Assert.True(dev.Open(Settings));
            bool isAcq, isRec;
            Assert.True(dev.GetDevStatus(out isAcq, out isRec));
            Assert.False(isAcq);
            Assert.False(dev.IsRunning());
            Assert.True(dev.StartAcq());
            Assert.True(dev.GetDevStatus(out isAcq, out isRec));
            Assert.True(isAcq);
            Assert.True(dev.IsRunning());
            Assert.True(dev.StopAcq());
            Assert.False(dev.IsRunning());
            dev.Close();
            helper.Stop();
        }

        [Fact]
        public void LatchedData_OneRequestServesEveryChannelOfTheRange()
        {
            PicoServer helper = StartHelper();
            PICO2000Comm dev = new PICO2000Comm();
            Assert.True(dev.Open(Settings));
            Assert.True(dev.StartAcq());
            // The pause lets the running acquisition collect samples, so the latch count is above
            // zero.
            Thread.Sleep(100);
            Assert.True(dev.ExecLatch());
            long count;
            bool reachEnd;
            Assert.True(dev.GetLatchCount(out count, out reachEnd));
            Assert.True(count > 0);

            byte[] a = null, b = null, c = null;
            // cCount starts at -1 so the later check for 0 proves that GetRawData overwrote it.
            long aCount = 0, bCount = 0, cCount = -1;
            Assert.True(dev.GetRawData(0, 0, 1, 0, count, ref a, ref aCount));
            // The helper is stopped after the first read, so the reads of channels 1 and 2 can
            // succeed only from data that the channel-0 request already fetched for the whole
            // range.
            helper.Stop();
            Assert.True(dev.GetRawData(1, 0, 1, 0, count, ref b, ref bCount));
            Assert.True(dev.GetRawData(2, 0, 1, 0, count, ref c, ref cCount));
            Assert.Equal(count, aCount);
            Assert.Equal(count * 2, a.Length);
            Assert.Equal(count, bCount);
            Assert.NotEqual(a, b);
            // Channel 2 (C) is disabled, so its read still succeeds but returns no data and a
            // count of zero.
            Assert.Null(c);
            Assert.Equal(0, cCount);
            // One sample past the latched count cannot be served from what was fetched, and with
            // the helper gone the call fails.
            Assert.False(dev.GetRawData(0, 0, 1, 0, count + 1, ref a, ref aCount));
        }

        [Fact]
        public void Open_RefusesAMalformedSettingBeforeConnectingAndFailsWithoutAHelper()
        {
            PICO2000Comm dev = new PICO2000Comm();
            // With no helper listening, Open returns false even for a valid setting.
            Assert.False(dev.Open(Settings));

            PicoServer helper = StartHelper();
            bool isAcq, isRec;
            // A 3V range for B and a setting that lists only channel A both make Open return
            // false.
            Assert.False(dev.Open("10k;A|Y|DC|1V|0;B|Y|AC|3V|0;C|N|DC|1V|0;D|N|DC|1V|0"));
            Assert.False(dev.Open("10k;A|Y|DC|1V|0"));
            // After these failed opens no session is usable, so the status query also fails.
            Assert.False(dev.GetDevStatus(out isAcq, out isRec));
            helper.Stop();
        }
    }
}
