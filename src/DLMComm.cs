/*
 * Controls a DLM or DL-series oscilloscope by sending text commands through TMCTLComm. Open
 * accepts a model by its name prefix and records the model, the series flag and the vertical
 * divisor. Those values then choose the status bit, the extra acquisition commands, how channels
 * are listed and how raw samples are scaled. A waveform read first selects the trace and point
 * range in WORD format, then fetches the block and turns its bytes into shorts and then into
 * doubles. Queries switch the reply header off first, so each reply is a bare value. Open must
 * succeed first, and methods that check the connection return false while it is closed.
 */
using MelviRix.TMCTL;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace MelviRix.Osci
{
    public class DLMComm : IOscilloscopeComm
    {
        /// <summary>
        /// Connection handle. It is null while closed, set by Open, and cleared again by Close or
        /// by a failed Open.
        /// </summary>
        private TMCTLComm _comm;

        /// <summary>
        /// Set for DL350, DL850 and DL950 models. It chooses the record-length command, the acquire
        /// mode, the status bit tested and how channels are listed.
        /// </summary>
        private bool isDLSeries = false;

        /// <summary>
        /// Bytes per sample expected in a block reply. A value of 2 matches the WORD format that
        /// SelectWaveformSlice requests.
        /// </summary>
        private readonly int DataWidth = 2;

        /// <summary>
        /// Divisor that turns the :WAVEFORM:RANGE? reply into volts per count. Open sets it to 2400
        /// for DL-series models and 3200 for the others.
        /// </summary>
        private double division = 3200.0;

        /// <summary>
        /// Model string accepted by Open. GetSupportChList checks its prefix to limit DL350 to four
        /// slots.
        /// </summary>
        private String deviceModel = "";

        public DLMComm()
        {
            _comm = null;
        }

        #region 实现接口

        /// <summary>
        /// Only connects when no connection exists, so a second call while open returns false. The
        /// delegate accepts or rejects the reported model string and records its settings. On
        /// rejection or failure _comm goes back to null, so Open can be tried again.
        /// </summary>
        public bool Open(string host)
        {
            bool ret = false;
            if (_comm == null)
            {
                _comm = new TMCTLComm();
                ret = _comm.Open(host, 8, delegate(string modelStr)
                {
                    bool accepted = modelStr.StartsWith("710130") || modelStr.StartsWith("DLM30") || modelStr.StartsWith("DLM50") ||
                            modelStr.StartsWith("DL350") || modelStr.StartsWith("DL850") || modelStr.StartsWith("DL950");
                    if (accepted)
                    {
                        deviceModel = modelStr;
                        // DL-series prefixes return early with division 2400. The other accepted
                        // prefixes fall through and get 3200.
                        if (modelStr.StartsWith("DL350") || modelStr.StartsWith("DL850") || modelStr.StartsWith("DL950"))
                        {
                            isDLSeries = true;

                            division = 2400;
                            return accepted;
                        }

                        division = 3200;
                    }
                    return accepted;
                });
                if (!ret)
                {
                    _comm = null;
                }
            }
            return ret;
        }

        public void Close()
        {
            if (_comm != null)
            {
                _comm.Close();
                _comm = null;
            }
        }

        /// <summary>
        /// Sends a raw command and reads one reply into buf. If the send fails, buf stays empty.
        /// </summary>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            var ret = _comm.Send(cmd);
            if (ret)
            {
                ret = _comm.Receive(ref buf);
            }
            return ret;
        }

        public bool TestSendCommand(string cmd)
        {
            return _comm.Send(cmd);
        }

        public bool SetTriggereMode(string mode = "Simple")
        {
            return _comm.Send(":TRIGger:TYPE " + mode);
        }

        public bool SetTriggerPosition(double percent)
        {
            // One decimal with the invariant culture always gives a '.' separator, for example
            // 12.34 becomes "12.3".
            return _comm.Send(":TRIGGER:POSITION " + percent.ToString("F1", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The RangeType integer divided by 10000 gives volts per division. For example, 5000 gives
        /// 0.5, so "CH2" sends ":channel2:vdiv 0.500". A zero or negative result sends nothing and
        /// returns false.
        /// </summary>
        public bool SetChRange(string ch, RangeType range)
        {
            bool ret = false;
            String prefix = GetChParam(ch);
            double div = CalcDiv(range);
            if (div > 0)
            {
                ret = _comm.Send(prefix + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
            }
            return ret;
        }

        /// <summary>
        /// Joins the channel prefix into the trigger path. For example, "CH1" and 0.5 give
        /// ":TRIGger:source:channel1:level 0.5".
        /// </summary>
        public bool SetChTrigger(string ch, double level)
        {
            String prefix = GetChParam(ch);
            // The level is sent in its shortest form, unlike the fixed "F" formats used by the
            // other commands.
            return _comm.Send(":TRIGger:source" + prefix + "level " + level.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Only DL-series models receive the record length, and other models ignore recordLength.
        /// The sample rate is sent only after the record length command succeeds.
        /// </summary>
        public bool SetSampleRate(long sampleRate, long recordLength = 1000000)
        {
            bool ret = true;
            if (isDLSeries)
            {
                ret = _comm.Send(":acquire:rlength " + recordLength.ToString());
            }

            if (ret)
            {
                ret = _comm.Send(":timebase:srate " + sampleRate.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Queries the acquisition state first. If it is already running, the call returns true
        /// without sending anything. DL-series models switch to TRIGGER mode before single-trigger
        /// mode and START. A failed state query returns false.
        /// </summary>
        public bool StartSingleAcq()
        {
            bool ret = false; 
            bool isAcqing = false;
            if (_comm != null)
            {
                if (GetAcqState(out isAcqing))
                {
                    if (!isAcqing)
                    {
                        if (isDLSeries)
                        {
                            ret = _comm.Send(":acquire:mmode TRIGGER");
                        }
                        else
                        {
                            ret = true;
                        }

                        if (ret)
                        {
                            ret = _comm.Send(":TRIGger:MODE SINgle") && _comm.Send(":START");
                        }
                    }
                    else
                    {
                        ret = true;
                    }
                }
            }
            return ret;
        }

        public bool StopAcq()
        {
            bool ret = false;
            if (_comm != null)
            {
                ret = _comm.Send(":STOP");
            }
            return ret;
        }

        /// <summary>
        /// Reads the status condition register as a UInt16 after turning the header off. DL-series
        /// models test bit 0x1000 and other models test bit 0x1, for example a reply of 4096 means
        /// running on DL series.
        /// </summary>
        public bool GetAcqState(out bool isAcqing)
        {
            bool ret = false;
            isAcqing = false;
            if (_comm != null && ToggleHeaderOnOff(false))
            {
                UInt16 regVal = 0;
                if (ToggleHeaderOnOff(false) && _comm.QueryValue<UInt16>(":STATus:CONDition?", UInt16.TryParse, ref regVal))
                {
                    if (isDLSeries)
                    {
                        isAcqing = (regVal & 0x1000) > 0;
                    }
                    else
                    {
                        isAcqing = (regVal & 0x1) > 0;
                    }

                    ret = true;
                }
            }
            return ret;
        }

        public bool ForceTrigger()
        {
            return _comm != null && _comm.Send(":MTRIGGER");
        }

        /// <summary>
        /// Queries the channel's DISPLAY setting. A reply of 1 means the channel has a waveform,
        /// and any other number means it does not. The result is false only when the query itself
        /// fails.
        /// </summary>
        public bool IsChWaveformExist(string ch, out bool exist)
        {
            bool ret = false;
            exist = false;
            if (_comm != null)
            {
                int data = 0;
                if (ToggleHeaderOnOff(false) && _comm.QueryValue<int>(GetChParam(ch) + "DISPLAY?", Int32.TryParse, ref data))
                {
                    exist = data == 1;
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// The query does not send ch, so the length refers to whichever trace the device has
        /// selected at that moment.
        /// </summary>
        public bool GetWaveformDataLength(string ch, out long length)
        {
            length = 0;
            bool ret = false;
            if (_comm != null)
            {
                Int64 data = 0;
                if (ToggleHeaderOnOff(false) && _comm.QueryValue<Int64>(":WAVeform:LENGth?", Int64.TryParse, ref data))
                {
                    length = data;
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// ch is not sent here either. The unit is always "s", and the interval is the inverse of
        /// the waveform sample rate, so 1e6 S/s gives 1e-6 s. triggerPos is read as a sample count.
        /// </summary>
        public bool GetWaveformXAxisParam(string ch, out string unit, out double interval, out long triggerPos)
        {
            unit = "s";
            interval = 1;
            triggerPos = 0;
            double samplingRate = 1;
            bool ret = ToggleHeaderOnOff(false) &&
                _comm.QueryValue<double>(":WAVEFORM:SRATE?", double.TryParse, ref samplingRate) &&
                _comm.QueryValue<long>(":WAVEFORM:TRIGGER?", Int64.TryParse, ref triggerPos);
            if (ret)
            {
                interval = 1.0 / samplingRate;
            }
            return ret;
        }

        /// <summary>
        /// First selects the trace with a two-point slice, so the OFFSET and RANGE queries refer to
        /// ch. For example, a range of 10 on a non-DL model gives 10 / 3200 = 0.003125 per count.
        /// </summary>
        public bool GetWaveformYAxisParam(string ch, out double offset, out double scale)
        {
            offset = 0;
            scale = 1;
            bool ret = SelectWaveformSlice(ch, 0, 2) && ToggleHeaderOnOff(false) &&
                _comm.QueryValue<double>(":WAVEFORM:OFFSET?", double.TryParse, ref offset) &&
                _comm.QueryValue<double>(":WAVEFORM:RANGE?", double.TryParse, ref scale);
            if (ret)
            {
                scale = scale / division;
            }
            
            return ret;
        }

        /// <summary>
        /// The reply is quoted, so its first and last characters are removed. An empty unit falls
        /// back to "V", even when the query failed.
        /// </summary>
        public bool GetWaveformYAxisUnit(string ch, out string unit)
        {
            unit = "";
            bool ret = ToggleHeaderOnOff(false) && _comm.QueryValue(GetChParam(ch) + "LSCALE:UNIT?", out unit);
            if (ret)
            {
                unit = unit.Substring(1, unit.Length - 2);
            }
            if (unit.Length <= 0)
            {
                unit = "V";
            }
            return ret;
        }

        /// <summary>
        /// Selects the slice, then asks for the binary block. The reply must be exactly (end -
        /// start) * DataWidth bytes, for example 2000 bytes for start 0 and end 1000. Otherwise the
        /// call returns false and rawData stays null.
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out byte[] rawData)
        {
            rawData = null;
            bool ret = false;
            if (_comm != null)
            {
                Stopwatch span = new Stopwatch();
                span.Start();

                ret = SelectWaveformSlice(ch, start, end);
                if (ret)
                {
                    byte[] buf = null;

                    span.Restart();
                    ret = ToggleHeaderOnOff(false) && _comm.Send(":WAVeform:SEND?") &&
                        _comm.ReceiveBlockData(ref buf, 1);
                    if (ret)
                    {
                        ret = buf.Length == (end - start) * DataWidth;
                        if (ret)
                        {
                            if (DataWidth == 2)
                            {
                                rawData = buf;
                            }
                            else if (DataWidth == 1)
                            {
                                //Int16数据按宽度1传输，进行补偿
                                var mydata_short = (from b in buf select (short)(sbyte)b).ToArray();
                                // Each byte is sign-extended to a short. BlockCopy then stores the
                                // shorts two bytes each, which gives callers the same layout as
                                // the two-byte path.
                                rawData = new byte[mydata_short.Length * 2];
                                Buffer.BlockCopy(mydata_short, 0, rawData, 0, rawData.Length);
                            }
                            else
                            {
                                throw new NotSupportedException();
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Decodes each byte pair with BitConverter.ToInt16, which uses the machine's byte order.
        /// The length check in the byte overload guarantees 2 * (end - start) bytes.
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out short[] datas)
        {
            datas = null;
            bool ret = false;
            byte[] rawData = null;
            if (GetWaveformData(ch, start, end, out rawData))
            {
                datas = new short[end - start];
                for (int i = 0; i < end - start; i++)
                {
                    datas[i] = BitConverter.ToInt16(rawData, i * 2);
                }
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// The samples are read before GetWaveformYAxisParam reselects a two-point slice, so that
        /// reselection does not affect the data. Each sample becomes s * scale + offset, for
        /// example 1000 * 0.003125 + 0 = 3.125.
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out double[] datas)
        {
            datas = null;
            bool ret = false;
            if (_comm != null)
            {
                short[] shortDatas = null;
                ret = GetWaveformData(ch, start, end, out shortDatas);
                if (ret)
                {
                    double yoffset = 0;
                    double yscale = 0;

                    Stopwatch span = new Stopwatch();
                    span.Start();

                    ret = GetWaveformYAxisParam(ch, out yoffset, out yscale);

                    if (ret)
                    {
                        datas = (from s in shortDatas select (s * yscale + yoffset)).ToArray();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Checks each candidate from GetSupportChList and keeps those whose display is on. The
        /// first failed query stops the loop and returns false, and chList then holds the channels
        /// found so far.
        /// </summary>
        public bool GetWaveformChList(out List<String> chList)
        {
            chList = null;
            bool ret = false;
            if (_comm != null)
            {
                chList = new List<string>();
                List<String> validChList = GetSupportChList();
                bool exist = false;
                ret = true;
                foreach (String ch in validChList)
                {
                    //检查通道是否有数据（是否打开）
                    if (IsChWaveformExist(ch, out exist))
                    {
                        if (exist)
                        {
                            chList.Add(ch);
                        }
                    }
                    else
                    {
                        ret = false;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Requests the screen image and waits 4000 ms before reading the binary block.
        /// </summary>
        public bool GetDeviceImage(string path)
        {
            bool ret = false;
            if (_comm != null)
            {
                byte[] data = null;
                ret =  ToggleHeaderOnOff(false) && _comm.Send(":IMAGE:SEND?");
                if (ret)
                {
                    System.Threading.Thread.Sleep(4000);
                    ret = _comm.ReceiveBlockData(ref data, 1);
                }

                // Nothing is written when the reply is empty. A file write error is printed to the
                // console and returns false.
                if (ret && data != null && data.Length > 0)
                {
                    try
                    {
                        System.IO.File.WriteAllBytes(path, data);
                        ret = true;
                    }
                    catch (System.Exception e)
                    {
                        Console.WriteLine(e);
                        ret = false;
                    }
                }
            }

            return ret;
        }
        #endregion

        #region private

        /// <summary>
        /// Turns the reply header on or off. With the header off, replies carry only the value,
        /// which the parsers in QueryValue rely on.
        /// </summary>
        private bool ToggleHeaderOnOff(bool headerOn)
        {
            if (_comm != null)
            {
                return _comm.Send(String.Format(":COMMUNICATE:HEADER {0}", headerOn ? 1 : 0));
            }

            return false;
        }

        /// <summary>
        /// The device END index is inclusive, so end - 1 is sent. For example, start 0 and end 1000
        /// give START 0 and END 999, which is 1000 points. WORD format gives two-byte samples that
        /// match DataWidth.
        /// </summary>
        private bool SelectWaveformSlice(String ch, long start, long end)
        {
            bool ret = false;
            if (_comm != null)
            {
                ret = _comm.Send(String.Format(":WAVEFORM:TRACE {0}", GetChNoStr(ch))) &&
                    _comm.Send(String.Format(":WAVEFORM:START {0}", start)) &&
                    _comm.Send(String.Format(":WAVeform:END {0}", end - 1)) &&
                    _comm.Send(":WAVEFORM:FORMAT WORD");
            }

            return ret;
        }

        /// <summary>
        /// DL-series models query the module in each slot, up to 16 slots or 4 for DL350, and stop
        /// at the first failed query. Only listed modules are added, and M720254 or M720256 add two
        /// sub-channels, CHn_1 and CHn_2. Other models always list CH1 to CH4.
        /// </summary>
        private List<String> GetSupportChList()
        {
            List<String> ret = new List<String>();
            if (isDLSeries)
            {
                bool queryRet = true;
                int chCount = 16;
                if (deviceModel.StartsWith("DL350"))
                {
                    chCount = 4;
                }
                for (int ch = 1; ch <= chCount && queryRet; ++ch)
                {
                    String module = "";
                    String prefix = String.Format(":channel{0}:", ch);
                    queryRet = _comm.QueryValue(prefix + "module?", out module);
                    if (queryRet && IsSupportModule(module))
                    {
                        if (module == "M720254" || module == "M720256")
                        {
                            ret.Add(String.Format("CH{0}_1", ch));
                            ret.Add(String.Format("CH{0}_2", ch));
                        }
                        else
                        {
                            ret.Add(String.Format("CH{0}", ch));
                        }
                    }
                }
            }
            else
            {
                int chCount = 4;
                for (int ch = 1; ch <= chCount; ++ch)
                {
                    ret.Add(String.Format("CH{0}", ch));
                }
            }
            return ret;
        }
        /// <summary>
        /// Parses the digits after the first two characters. For example, "CH3_2" gives "3,2" and
        /// "CH5" gives "5". The slice number comes from the last character only, and any part that
        /// fails to parse defaults to 1.
        /// </summary>
        private static String GetChNoStr(String ch)
        {
            String ret = "";
            int pos = ch.IndexOf('_');
            if (pos > 0)
            {
                int module = 1;
                int slice = 1;
                int tmpVal = 1;
                if (Int32.TryParse(ch.Substring(2, pos - 2), out tmpVal))
                {
                    module = tmpVal;
                }

                if (Int32.TryParse(ch.Substring(ch.Length - 1), out tmpVal))
                {
                    slice = tmpVal;
                }

                ret = String.Format("{0},{1}", module, slice);
            }
            else
            {
                int module = 1;
                int tmpVal = 1;
                if (Int32.TryParse(ch.Substring(2), out tmpVal))
                {
                    module = tmpVal;
                }

                ret = String.Format("{0}", module);
            }

            return ret;
        }

        /// <summary>
        /// Uses the same parsing as GetChNoStr but builds a command prefix. For example, "CH3_2"
        /// gives ":channel3:schannel2:" and "CH5" gives ":channel5:".
        /// </summary>
        private static String GetChParam(String ch)
        {
            String ret = "";
            int pos = ch.IndexOf('_');
            if (pos > 0)
            {
                int module = 1;
                int slice = 1;
                int tmpVal = 1;
                if (Int32.TryParse(ch.Substring(2, pos - 2), out tmpVal))
                {
                    module = tmpVal;
                }

                if (Int32.TryParse(ch.Substring(ch.Length - 1), out tmpVal))
                {
                    slice = tmpVal;
                }

                ret = String.Format(":channel{0}:schannel{1}:", module, slice);
            }
            else
            {
                int module = 1;
                int tmpVal = 1;
                if (Int32.TryParse(ch.Substring(2), out tmpVal))
                {
                    module = tmpVal;
                }

                ret = String.Format(":channel{0}:", module);
            }

            return ret;
        }

        /// <summary>
        /// Requires an exact match with one of ten fixed module strings.
        /// </summary>
        private static bool IsSupportModule(String module)
        {
            String[] moduleList = new String[] {"M720212", "M720211", "M720250", "M701251", "M720256", "M720254", "M701255", "M720268", "M701260", "M701250"};
            return moduleList.Contains(module);
        }

        /// <summary>
        /// Inverse of CalcDiv, for example 0.5 gives 5000. The cast to int drops anything below
        /// 0.0001.
        /// </summary>
        private static RangeType CalcRange(double div)
        {
            return (RangeType)(int)(div * 10000);
        }

        /// <summary>
        /// The RangeType value is in units of 0.0001, so 2500 gives 0.25.
        /// </summary>
        private static double CalcDiv(RangeType range)
        {
            return (int)range / 10000.0;
        }

        #endregion
    }
}
