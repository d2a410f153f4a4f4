/*
 * Drives a PICO 2000 oscilloscope through a separate driver process on the local machine,
 * exchanging request/ack packet pairs over a SimplenessComm connection whose payloads are mostly
 * UTF-8 JSON. Open must come first: it launches the driver executable if present, takes its port
 * from cfg.ini, parses a semicolon-separated settings string, connects, opens the device, stops
 * acquisition, pushes the channel settings and builds Device from the replies. Every later
 * exchange goes through TryCommExecute, which runs only while the connection is live and drops the
 * connection on any exception. GetRawData caches the last fetched latch window so that per-channel
 * calls for the same window share one request. Many interface members return fixed values without
 * contacting the driver.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MelviRix.Log;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace MelviRix.Osci
{
    public class PICO2000Comm : IOsciDeviceComm
    {
        /// <summary>
        /// Codes sent as the packet type of a request. Each has an ack in AckPacketType equal to
        /// the request value plus 0x10000000, e.g. GET_DATAS 0x0000000B is answered by 0x1000000B.
        /// </summary>
        enum ReqPacketType
        {
            PACKETTYPE_GET_DEV_STATUS_REQ = 0x00000001,
            PACKETTYPE_GET_LATCH_COUNT_REQ = 0x00000002,
            PACKETTYPE_OPEN_DEV_REQ = 0x00000003,
            PACKETTYPE_CLOSE_DEV_REQ = 0x00000004,
            PACKETTYPE_SET_CHANNELS_REQ = 0x00000005,
            PACKETTYPE_GET_CHANNELS_REQ = 0x00000006,
            PACKETTYPE_GET_MINMAX_REQ = 0x00000007,
            PACKETTYPE_START_ACQ_REQ = 0x00000008,
            PACKETTYPE_STOP_ACQ_REQ = 0x00000009,
            PACKETTYPE_EXE_LATCH_REQ = 0x0000000A,
            PACKETTYPE_GET_DATAS_REQ = 0x0000000B,
            PACKETTYPE_TEST_REQ = 0x01000000,
        }

        /// <summary>
        /// Every exchange compares the received packet type with the ack expected for its request;
        /// any other type is treated as a failed call, not as an error.
        /// </summary>
        enum AckPacketType
        {
            PACKETTYPE_GET_DEV_STATUS_ACK = 0x10000001,
            PACKETTYPE_GET_LATCH_COUNT_ACK = 0x10000002,
            PACKETTYPE_OPEN_DEV_ACK = 0x10000003,
            PACKETTYPE_CLOSE_DEV_ACK = 0x10000004,
            PACKETTYPE_SET_CHANNELS_ACK = 0x10000005,
            PACKETTYPE_GET_CHANNELS_ACK = 0x10000006,
            PACKETTYPE_GET_MINMAX_ACK = 0x10000007,
            PACKETTYPE_START_ACQ_ACK = 0x10000008,
            PACKETTYPE_STOP_ACQ_ACK = 0x10000009,
            PACKETTYPE_EXE_LATCH_ACK = 0x1000000A,
            PACKETTYPE_GET_DATAS_ACK = 0x1000000B,
            PACKETTYPE_TEST_ACK = 0x11000000,
        }

        /// <summary>
        /// Null whenever there is no usable link; set by Open, cleared by Close and by
        /// TryCommExecute when an exchange throws.
        /// </summary>
        SimplenessComm.CommConnection _commConnection = null;
        /// <summary>
        /// Result of the last successful GetRawData fetch, keyed by its pair of latch counts; null
        /// means nothing is cached.
        /// </summary>
        PreGotDataInfo _preGotDataInfo = null;

        /// <summary>
        /// Assigned only when Open completes every step; stays null until then.
        /// </summary>
        public OsciDevice Device { get; set; }

        public PICO2000Comm() { }

        /// <summary>
        /// Not handled by this driver; always reports false.
        /// </summary>
        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            return false;
        }

        /// <summary>
        /// Sends a close request if connected, then tears the link down; afterwards every other
        /// call does nothing until Open reconnects.
        /// </summary>
        public void Close()
        {
            bool ret = false;
            TryCommExecute((conn) => {
                int packetType = 0;
                byte[] packetData = null;
                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_CLOSE_DEV_REQ, null, out packetType, out packetData)
                    && (AckPacketType)packetType == AckPacketType.PACKETTYPE_CLOSE_DEV_ACK)
                {
                    ExecuteResult result = null;
                    if (ParseJsonResultPacket<ExecuteResult>(packetData, out result) && result != null)
                    {
                        ret = result.Succeed;
                    }
                }
            });

            // If the close exchange threw, TryCommExecute has already cleared the connection and
            // this block is skipped.
            if (_commConnection != null)
            {
                if (_commConnection.IsConnected()) _commConnection.Close();
                _commConnection = null;
            }
        }

        /// <summary>
        /// True only when an EXE_LATCH ack arrives and its JSON has Succeed set; no connection, a
        /// wrong ack type or bad JSON all give false.
        /// </summary>
        public bool ExecLatch()
        {
            bool ret = false;
            TryCommExecute((conn) => {
                int packetType = 0;
                byte[] packetData = null;
                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_EXE_LATCH_REQ, null, out packetType, out packetData)
                    && (AckPacketType)packetType == AckPacketType.PACKETTYPE_EXE_LATCH_ACK)
                {
                    ExecuteResult result = null;
                    if (ParseJsonResultPacket<ExecuteResult>(packetData, out result) && result != null)
                    {
                        ret = result.Succeed;
                    }
                }
            });

            return ret;
        }

        /// <summary>
        /// Reports the local clock, not a device value, and always succeeds.
        /// </summary>
        public bool GetAcqStartTime(out DateTime startTime)
        {
            startTime = DateTime.Now;
            return true;
        }

        public DateTime GetDeviceTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// isAcq needs both IsOpened and IsAcqStarted from the status reply; isRec is always false
        /// because DevSts carries no recording flag.
        /// </summary>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            isAcq = false;
            isRec = false;
            bool ret = false;

            DevSts devSts = null;

            TryCommExecute((conn) => {
                int packetType = 0;
                byte[] packetData = null;
                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_DEV_STATUS_REQ, null, out packetType, out packetData)
                    && (AckPacketType)packetType == AckPacketType.PACKETTYPE_GET_DEV_STATUS_ACK
                    && ParseJsonResultPacket<DevSts>(packetData, out devSts))
                {
                    ret = true;
                }
            });

            if (ret && devSts != null)
            {
                isAcq = devSts.IsOpened && devSts.IsAcqStarted;
                isRec = false;
            }

            return ret;
        }

        /// <summary>
        /// count stays 0 when the exchange fails; reachEnd is never set to true here.
        /// </summary>
        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            bool ret = false;
            reachEnd = false;
            count = 0;

            LatchCountResult result = null;

            TryCommExecute((conn) => {
                int packetType = 0;
                byte[] packetData = null;
                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_LATCH_COUNT_REQ, null, out packetType, out packetData)
                    && (AckPacketType)packetType == AckPacketType.PACKETTYPE_GET_LATCH_COUNT_ACK
                    && ParseJsonResultPacket<LatchCountResult>(packetData, out result)
                    && result != null)
                {
                    ret = true;
                }
            });

            if (ret && result != null)
            {
                count = result.LatchCount;
            }

            // Traced on failure as well, where it shows 0.
            Trace.WriteLine($"PICO  GetLatchCount: {count}.");

            return ret;
        }

        /// <summary>
        /// Returns a channel's samples for the latch window from lastLatchCount up to latchCount;
        /// one driver request fetches all four channels and later calls for other channels of the
        /// same window are served from _preGotDataInfo.
        /// </summary>
        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            bool ret = false;

            // Cache hit only when both counts match, e.g. asking for channel A and then channel B
            // of window 100..200 sends one request.
            if (_preGotDataInfo == null
                || _preGotDataInfo.LastLatchCount != lastLatchCount
                || _preGotDataInfo.LatchCount != latchCount)
            {
                // Cleared before fetching so that a failed fetch returns false instead of data
                // from an older window.
                _preGotDataInfo = null;

                TryCommExecute((conn) => {
                    // The window is half-open: counts 100 and 200 request samples 100 through 199.
                    var reqPacket = new ReqDataPacket {
                        StartNo = lastLatchCount,
                        EndNo = latchCount - 1,
                    };

                    Trace.WriteLine($"PICO GetRawData: {lastLatchCount} ~ {latchCount}.");

                    var jsonData = MakeJsonPacketData(reqPacket);
                    int packetType = 0;
                    byte[] packetData = null;
                    // The reply is binary, not JSON: byte 0 must be 1, bytes 4–7 are enable flags
                    // for channels A–D, bytes 8–11 hold the per-channel sample count as Int32 in
                    // machine byte order, and samples start at byte 12.
                    if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_DATAS_REQ, jsonData, out packetType, out packetData)
                        && (AckPacketType)packetType == AckPacketType.PACKETTYPE_GET_DATAS_ACK
                        && packetData[0] == 1 && packetData.Length > 12)
                    {
                        _preGotDataInfo = new PreGotDataInfo();
                        _preGotDataInfo.LastLatchCount = lastLatchCount;
                        _preGotDataInfo.LatchCount = latchCount;
                        _preGotDataInfo.ChannelDatas = new List<byte[]>();
                        bool[] chsEnable = new bool[4];
                        for (int i = 0; i < 4; i++)
                        {
                            chsEnable[i] = packetData[4 + i] == 1;
                        }
                        int dataCnt = BitConverter.ToInt32(packetData, 8);
                        int dataIdx = 12;
                        for (int i = 0; i < 4; i++)
                        {
                            byte[] chData = null;
                            if (chsEnable[i])
                            {
                                // Two bytes per sample, with enabled channels packed back to back
                                // in A–D order; with A and C enabled and 1000 samples, A occupies
                                // bytes 12–2011 and C bytes 2012–4011.
                                chData = new byte[dataCnt * 2];
                                Array.Copy(packetData, dataIdx, chData, 0, dataCnt * 2);
                                dataIdx += dataCnt * 2;
                            }
                            // A disabled channel gets a null entry so the list index always equals
                            // the channel number.
                            _preGotDataInfo.ChannelDatas.Add(chData);
                        }
                    }
                });
            }

            if (_preGotDataInfo != null)
            {
                // chNo must be 0–3; data becomes the cached array itself and dataCount is its
                // length in samples, or 0 for a disabled channel.
                data = _preGotDataInfo.ChannelDatas[chNo];
                dataCount = data != null ? data.Length / 2 : 0;
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Always reports condition 0.
        /// </summary>
        public int GetStatusCondition()
        {
            return 0;
        }

        /// <summary>
        /// Uses the same status request as GetDevStatus but returns only the combined
        /// opened-and-acquiring flag, false on any failure.
        /// </summary>
        public bool IsRunning()
        {
            bool isRunning = false;

            TryCommExecute((conn) => {
                int packetType = 0;
                byte[] packetData = null;
                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_DEV_STATUS_REQ, null, out packetType, out packetData)
                    && (AckPacketType)packetType == AckPacketType.PACKETTYPE_GET_DEV_STATUS_ACK)
                {
                    DevSts devSts = null;
                    if (ParseJsonResultPacket<DevSts>(packetData, out devSts) && devSts != null)
                    {
                        isRunning = devSts.IsOpened && devSts.IsAcqStarted;
                    }
                }
            });

            return isRunning;
        }

        /// <summary>
        /// host is not a network address but the settings string read by ParseDeviceParams; the
        /// connection always goes to localhost.
        /// </summary>
        public bool Open(string host)
        {
            ushort portNo;
            // The driver is launched on every Open if its executable exists; portNo comes from
            // cfg.ini, otherwise it keeps the default set in StartPICODriverProcess.
            if (StartPICODriverProcess(out portNo))
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, $"PICO2000 driver portNo: {portNo}.");

                // Pause after a launch so the freshly started driver has a moment to begin
                // listening before the connect below.
                System.Threading.Thread.Sleep(1000);
            }

            DeviceConfigPacket devCfg;
            // Bad settings return false here, after the driver process may already have been
            // started.
            if (!ParseDeviceParams(host, out devCfg) || devCfg == null) return false;

            bool ret = false;

            // A live connection is reused; a failed connect leaves it null, and every later step
            // then silently does nothing and Open returns false.
            if (_commConnection == null || !_commConnection.IsConnected())
            {
                _commConnection = new SimplenessComm.CommConnection();

                try
                {
                    if (!_commConnection.Connect("localhost", portNo))
                        _commConnection = null;
                }
                catch (System.Exception e)
                {
                    _commConnection = null;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, "Open PICO2000 driver connection failed.");
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            OpenDevResult openResult = null;

            // The open request carries no payload; its reply also supplies model, firmware and
            // serial number for Device.
            TryCommExecute((conn) => {
                int packetType = 0;
                byte[] packetData = null;
                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_OPEN_DEV_REQ, null, out packetType, out packetData)
                    && (AckPacketType)packetType == AckPacketType.PACKETTYPE_OPEN_DEV_ACK
                    && ParseJsonResultPacket<OpenDevResult>(packetData, out openResult)
                    && openResult != null)
                {
                    ret = openResult.Succeed;
                }
            });

            if (ret)
            {
                // Acquisition is stopped before the channels are reconfigured; its result is
                // ignored.
                StopAcq();

                // Reset so Open succeeds only if the configuration and min/max steps succeed as
                // well.
                ret = false;

                ADMinMaxResult minMaxResult = null;

                TryCommExecute((conn) => {
                    var jsonData = MakeJsonPacketData(devCfg);

                    int packetType = 0;
                    byte[] packetData = null;
                    ExecuteResult result = null;
                    // Chained with && so GET_MINMAX is sent only after SET_CHANNELS succeeded;
                    // packetType and packetData are reused for the second exchange.
                    if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_SET_CHANNELS_REQ, jsonData, out packetType, out packetData)
                        && (AckPacketType)packetType == AckPacketType.PACKETTYPE_SET_CHANNELS_ACK
                        && ParseJsonResultPacket<ExecuteResult>(packetData, out result) && result != null && result.Succeed
                        && conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_GET_MINMAX_REQ, null, out packetType, out packetData)
                        && (AckPacketType)packetType == AckPacketType.PACKETTYPE_GET_MINMAX_ACK
                        && ParseJsonResultPacket<ADMinMaxResult>(packetData, out minMaxResult)
                        && minMaxResult != null && minMaxResult.Succeed)
                    {
                        ret = true;
                    }
                });

                if (ret)
                {
                    // Built only after every exchange succeeded; mode, logic type, pretrigger and
                    // record time are fixed here, while sample rate and identity come from the
                    // settings and the open reply.
                    Device = new OsciDevice {
                        AcquisitionMode = AcquisitionModeType.Normal,
                        DevModel = openResult.Model,
                        FirmVersion = openResult.FirmVer,
                        LogicType = MultiLogicType.A2D04B2D04,
                        SampleRate = devCfg.SampleRate,
                        SerialNo = openResult.SerialNo,
                        PreTrigger = 0,
                        RecordTime = 100000000,
                        Channels = new List<OsciChannel>(),
                        NotAllowedChannels = new List<OsciChannel>(),
                    };
                    // Labels are indexed like ChannelConfigs, so slot 0 is A.
                    var chLabels = new string[] { "A", "B", "C", "D" };
                    for (int i = 0; i < 4; i++)
                    {
                        // Only enabled channels are added, so a position in Device.Channels need
                        // not equal ChNo.
                        if (devCfg.ChannelConfigs[i].Enable)
                        {
                            // Scale is the range enum's integer value divided by 1000 and by the
                            // driver's maximum AD count; a value of 2000 with Max 32000 gives
                            // 0.0000625 per count, and Max 0 yields infinity because the division
                            // is floating point.
                            Device.Channels.Add(new OsciChannel {
                                ChNo = i,
                                SubChNo = 0,
                                ChLabel = chLabels[i],
                                Visible = true,
                                Coupling = devCfg.ChannelConfigs[i].Coupling,
                                Probe = ProbeType.X10,
                                Range = devCfg.ChannelConfigs[i].Range,
                                Offset = 0,
                                Scale = (int)devCfg.ChannelConfigs[i].Range / 1000.0 / minMaxResult.Max,
                                SampleRateRatio = 1,
                                Unit = "V"
                            });
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Both ReceiveSetting overloads report success without any exchange.
        /// </summary>
        public bool ReceiveSetting()
        {
            return true;
        }

        public bool ReceiveSetting(string[] allowedModel)
        {
            return true;
        }

        /// <summary>
        /// Recording and saving are not handled; these return false.
        /// </summary>
        public bool SaveData()
        {
            return false;
        }

        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            return false;
        }

        /// <summary>
        /// Setting, range and mode calls report success without contacting the driver.
        /// </summary>
        public bool SendInitSetting()
        {
            return true;
        }

        public bool SendSetting()
        {
            return true;
        }

        public bool SetRange(List<OsciChannel> newRanges)
        {
            return true;
        }

        public bool SetRecordToHD()
        {
            return false;
        }

        public bool SetupMode()
        {
            return true;
        }

        /// <summary>
        /// True only when a START_ACQ ack arrives with Succeed set.
        /// </summary>
        public bool StartAcq(bool isReadDevSampleRate = true)
        {
            bool ret = false;
            TryCommExecute((conn) => {
                int packetType = 0;
                byte[] packetData = null;
                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_START_ACQ_REQ, null, out packetType, out packetData)
                    && (AckPacketType)packetType == AckPacketType.PACKETTYPE_START_ACQ_ACK)
                {
                    ExecuteResult result = null;
                    if (ParseJsonResultPacket<ExecuteResult>(packetData, out result) && result != null)
                    {
                        ret = result.Succeed;
                    }
                }
            });

            return ret;
        }

        public bool StartRec()
        {
            return false;
        }

        /// <summary>
        /// Also called by Open before channels are configured.
        /// </summary>
        public bool StopAcq()
        {
            bool ret = false;
            TryCommExecute((conn) => {
                int packetType = 0;
                byte[] packetData = null;
                if (conn.SendAndRecvPacket((int)ReqPacketType.PACKETTYPE_STOP_ACQ_REQ, null, out packetType, out packetData)
                    && (AckPacketType)packetType == AckPacketType.PACKETTYPE_STOP_ACQ_ACK)
                {
                    ExecuteResult result = null;
                    if (ParseJsonResultPacket<ExecuteResult>(packetData, out result) && result != null)
                    {
                        ret = result.Succeed;
                    }
                }
            });

            return ret;
        }

        public bool StopRec()
        {
            return false;
        }

        /// <summary>
        /// Test commands are not handled; buf is set empty and false returned.
        /// </summary>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            return false;
        }

        public bool TestSendCommand(string cmd)
        {
            return false;
        }

        public bool TurnLcdOff(string host)
        {
            return false;
        }

        public bool TurnLcdOn(string host)
        {
            return false;
        }

        /// <summary>
        /// Returns whether the action ran without throwing, not whether the device succeeded;
        /// callers read their own flags instead. With no live connection the action is skipped
        /// entirely.
        /// </summary>
        private bool TryCommExecute(Action<SimplenessComm.CommConnection> action)
        {
            bool ret = false;

            if (_commConnection != null && _commConnection.IsConnected())
            {
                try
                {
                    action(_commConnection);
                    ret = true;
                }
                catch (System.Exception e)
                {
                    LogWriter.Instance.WriteToLog(e);
                    // Any exception drops the connection, so every later call is a no-op until
                    // Open reconnects.
                    if (_commConnection.IsConnected()) _commConnection.Close();
                    _commConnection = null;
                }
            }

            return ret;
        }

        /// <summary>
        /// 解析 JSON 格式结果包
        /// </summary>
        private bool ParseJsonResultPacket<T>(byte[] data, out T resultPacket)
        {
            bool ret = false;
            resultPacket = default(T);
            try
            {
                string json = Encoding.UTF8.GetString(data);
                resultPacket = JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings {}) ;
                ret = true;
            }
            catch (Exception) { }

            return ret;
        }

        /// <summary>
        /// 生成 JSON 格式数据包
        /// </summary>
        private byte[] MakeJsonPacketData(object obj)
        {
            byte[] data = null;
            try
            {
                string json = JsonConvert.SerializeObject(obj);
                data = Encoding.UTF8.GetBytes(json);
            }
            catch (Exception) { }
            return data;
        }

        /// <summary>
        /// Expects five ';'-separated fields: a sample rate with an optional k/K or m/M suffix,
        /// then four channel specs of the form letter|Y|DC|range|offset. For example
        /// "10k;A|Y|DC|1V|0;B|N|AC|2V|0;C|N|DC|1V|0;D|N|DC|1V|0" gives SampleRate 10000 with only A
        /// enabled.
        /// </summary>
        private bool ParseDeviceParams(string host, out DeviceConfigPacket devConfig)
        {
            bool ret = false;
            devConfig = null;
            var strArray = host.Split(';');
            // Any other field count returns false without logging.
            if (strArray.Length == 5)
            {
                try
                {
                    devConfig = new DeviceConfigPacket();

                    var freqStr = strArray[0];
                    int coef = 1;
                    if (freqStr.EndsWith("k") || freqStr.EndsWith("K"))
                    {
                        coef = 1000;
                        freqStr = freqStr.Substring(0, freqStr.Length - 1);
                    }
                    else if (freqStr.EndsWith("m") || freqStr.EndsWith("M"))
                    {
                        coef = 1000000;
                        freqStr = freqStr.Substring(0, freqStr.Length - 1);
                    }
                    // "2M" becomes 2 × 1000000 = 2000000.
                    devConfig.SampleRate = int.Parse(freqStr) * coef;
                    devConfig.ChannelConfigs = new List<ChannelConfig>();
                    for (int i = 0; i < 4; i++)
                    {
                        // Four default configs exist before parsing, so a skipped spec leaves its
                        // channel disabled.
                        devConfig.ChannelConfigs.Add(new ChannelConfig());
                    }
                    var rangeDict = new Dictionary<string, RangeType> {
                        {"20MV", RangeType.SV_20MV },
                        {"50MV", RangeType.SV_50MV },
                        {"100MV", RangeType.SV_100MV },
                        {"200MV", RangeType.SV_200MV },
                        {"500MV", RangeType.SV_500MV },
                        {"1V", RangeType.SV_1V },
                        {"2V", RangeType.SV_2V },
                        {"5V", RangeType.SV_5V },
                        {"10V", RangeType.SV_10V },
                        {"20V", RangeType.SV_20V },
                    };
                    for (int i = 0; i < 4; i++)
                    {
                        // A channel spec without exactly five parts is skipped.
                        var chStrArray = strArray[i + 1].Split('|');
                        if (chStrArray.Length == 5)
                        {
                            // The first letter picks the slot, so specs may appear in any order
                            // and a repeated letter overwrites the earlier one; an empty spec
                            // throws and is caught below.
                            int chNo = chStrArray[0][0] - 'A';
                            if (chNo >= 0 && chNo < 4)
                            {
                                devConfig.ChannelConfigs[chNo].Enable = chStrArray[1] == "Y";
                                // Anything other than exactly "DC" means AC.
                                devConfig.ChannelConfigs[chNo].Coupling = chStrArray[2] == "DC" ? CouplingMode.DC : CouplingMode.AC;
                                // Keys are matched case-sensitively; an unknown range throws
                                // KeyNotFoundException, which fails the whole parse.
                                devConfig.ChannelConfigs[chNo].Range = rangeDict[chStrArray[3]];
                                // Parsed with the current culture's number format.
                                devConfig.ChannelConfigs[chNo].Offset = float.Parse(chStrArray[4]);
                            }
                        }
                    }

                    ret = true;
                }
                catch (Exception e)
                {
                    // Any parse exception leaves devConfig partly filled but returns false.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, $"Parse host to PICO device config failed. host: {host}");
                    LogWriter.Instance.WriteToLog(e);
                }
            }

            return ret;
        }

        /// <summary>
        /// Looks for PICO2kDriver\PICO2kDriver.exe beside the running assembly and returns true
        /// only if it was started and cfg.ini, when present, parsed; portNo keeps this default
        /// unless cfg.ini sets it.
        /// </summary>
        private bool StartPICODriverProcess(out ushort portNo)
        {
            portNo = 22002;
            bool ret = false;

            var progPaths = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var progFilename = System.IO.Path.Combine(progPaths, "PICO2kDriver", "PICO2kDriver.exe");
            if (System.IO.File.Exists(progFilename))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(progFilename);
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = true;
                try
                {
                    Process.Start(startInfo);
                    LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, $"Start PICO2kDriver succeed.");

                    var cfgFilename = System.IO.Path.Combine(progPaths, "PICO2kDriver", "cfg.ini");
                    if (System.IO.File.Exists(cfgFilename))
                    {
                        var lines = System.IO.File.ReadAllLines(cfgFilename);
                        foreach (var line in lines)
                        {
                            // Any line starting with PortNo is read as key=value with the value
                            // trimmed, e.g. "PortNo = 23000" gives 23000; the last such line wins.
                            if (line.StartsWith("PortNo"))
                            {
                                var parts = line.Split('=');
                                portNo = ushort.Parse(parts[1].Trim());
                            }
                        }
                    }

                    ret = true;
                }
                catch (System.Exception ex)
                {
                    // A bad port value lands here too, so false can be returned even though the
                    // process was started.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, $"Start PICO2kDriver failed.");
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.SuccessAudit, $"Can't find the PICO driver executable file: {progFilename}");
            }

            return ret;
        }

        /// <summary>
        /// JSON shape of the status ack; properties absent from the reply stay false.
        /// </summary>
        private class DevSts
        {
            public bool IsOpened { get; set; }
            public bool IsAcqStarted { get; set; }

            public DevSts()
            {
            }
        }


        /// <summary>
        /// JSON shape of the plain success ack used by close, latch, start, stop and channel setup.
        /// </summary>
        private class ExecuteResult
        {
            public bool Succeed { get; set; }
        }

        private class OpenDevResult
        {
            public bool Succeed { get; set; }
            public string Model { get; set; }
            public string FirmVer { get; set; }
            public string SerialNo { get; set; }
        }

        /// <summary>
        /// JSON shape of the min/max ack; Max feeds the channel Scale in Open.
        /// </summary>
        private class ADMinMaxResult
        {
            public bool Succeed { get; set; }
            public Int16 Min { get; set; }
            public Int16 Max { get; set; }
        }

        /// <summary>
        /// JSON shape of the latch-count ack.
        /// </summary>
        private class LatchCountResult
        {
            public long LatchCount { get; set; }
        }

        /// <summary>
        /// Request body for GET_DATAS; both bounds are inclusive sample numbers.
        /// </summary>
        private class ReqDataPacket
        {
            public long StartNo { get; set; }
            public long EndNo { get; set; }
        }

        /// <summary>
        /// One channel's settings as sent in SET_CHANNELS, with coupling and range serialized by
        /// name.
        /// </summary>
        private class ChannelConfig
        {
            public bool Enable { get; set; }
            [JsonConverter(typeof(StringEnumConverter))]
            public CouplingMode Coupling { get; set; }
            [JsonConverter(typeof(StringEnumConverter))]
            public RangeType Range { get; set; }
            public float Offset { get; set; }
        }

        /// <summary>
        /// Sent as the SET_CHANNELS payload; ChannelConfigs always holds four entries in A–D order.
        /// </summary>
        private class DeviceConfigPacket
        {
            public long SampleRate { get; set; }
            public List<ChannelConfig> ChannelConfigs { get; set; }
        }

        /// <summary>
        /// ChannelDatas has four entries, null for channels the reply marked disabled.
        /// </summary>
        private class PreGotDataInfo
        {
            public long LastLatchCount { get; set; }
            public long LatchCount { get; set; }
            public List<byte[]> ChannelDatas { get; set; }
        }
    }
}
