/*
 * Controls a DPO4054B oscilloscope by sending text commands through TMCTLComm, and Open accepts
 * only that model prefix. Channel names such as "CH1" go into commands unchanged. A waveform read
 * selects the source and a 1-based inclusive point range in signed binary at DataWidth bytes, then
 * fetches a CURVe? block. That block is decoded to shorts and scaled with the WFMOutpre Y
 * parameters. Queries switch the header off first so replies are bare values. Methods that check
 * the connection return false while it is closed.
 */
using MelviRix.TMCTL;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace MelviRix.Osci
{
    public class DPO4000BComm : IOscilloscopeComm
    {
        /// <summary>
        /// Connection handle. It is null while closed, set by Open, and cleared by Close or by a
        /// failed Open.
        /// </summary>
        private TMCTLComm _comm;

        /// <summary>
        /// Bytes per sample. The same value is sent as DATa:WIDTH, so the block length and the
        /// decoding agree.
        /// </summary>
        private readonly int DataWidth = 2;

        public DPO4000BComm()
        {
            _comm = null;
        }

        #region 实现接口

        /// <summary>
        /// Only connects when no connection exists. If the model is rejected or the connection
        /// fails, _comm goes back to null so Open can be tried again.
        /// </summary>
        public bool Open(string host)
        {
            bool ret = false;
            if (_comm == null)
            {
                _comm = new TMCTLComm();
                ret = _comm.Open(host, 8, delegate(string modelStr)
                {
                    return modelStr.StartsWith("DPO4054B");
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

        public bool SetTriggereMode(string mode = "EDGe")
        {
            return _comm.Send("TRIGger:A:TYPe " + mode);
        }

        public bool SetTriggerPosition(double percent)
        {
            // The percent is sent with one decimal and a '.' separator, for example 50 becomes
            // "50.0".
            return _comm.Send("HORizontal:POSition " + percent.ToString("F1", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The RangeType integer divided by 1000 gives the channel scale. For example, 500 sends
        /// "CH1:SCALE 0.500".
        /// </summary>
        public bool SetChRange(string ch, RangeType range)
        {
            double val = (int)range / 1000.0;
            return _comm.Send(ch + ":SCALE " + val.ToString("F3", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sets the edge source first, then sets that channel's level only if the source command
        /// succeeded. For example, "CH2" and 1.24 send "TRIGger:A:LEVel:CH2 1.2".
        /// </summary>
        public bool SetChTrigger(string ch, double level)
        {
            bool ret = _comm.Send("TRIGGER:A:EDGE:SOURCE " + ch);
            if (ret)
            {
                return _comm.Send("TRIGger:A:LEVel:" + ch + " " + level.ToString("F1", CultureInfo.InvariantCulture));
            }
            return ret;
        }

        public bool SetSampleRate(long sampleRate, long recordLength = 1000000)
        {
            // Sets the record length, then the horizontal scale that spreads it over the 10
            // divisions at sampleRate. For example, 1e6 points at 1e6 S/s give 0.1 s/div.
            double scale = recordLength / (10.0 * sampleRate);
            // The record length is sent first, and the scale only if that succeeds.
            return _comm.Send("HORizontal:RECOrdlength " + recordLength) &&
                _comm.Send("HORizontal:SCAle " + scale.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sends commands only when the state query succeeds and the scope is idle. If it is
        /// already acquiring, the call returns false. Stop-after SEQuence followed by RUN starts a
        /// single acquisition.
        /// </summary>
        public bool StartSingleAcq()
        {
            bool ret = false;
            bool isAcqing = false;
            if (_comm != null)
            {
                if (GetAcqState(out isAcqing) && !isAcqing)
                {
                    ret= _comm.Send("ACQuire:STOPAfter SEQuence") &&
                     _comm.Send("ACQuire:STATE RUN");
                }
            }
            return ret;
        }

        public bool StopAcq()
        {
            bool ret = false;
            if (_comm != null)
            {
                ret = _comm.Send("ACQuire:STATE STOP");
            }
            return ret;
        }

        /// <summary>
        /// A reply of exactly "1" means running. Any other text means idle.
        /// </summary>
        public bool GetAcqState(out bool isAcqing)
        {
            bool ret = false;
            isAcqing = false;
            if (_comm != null && ToggleHeaderOnOff(false))
            {
                String val = "";
                if (_comm.QueryValue("ACQuire:STATE?", out val))
                {
                    isAcqing = (val == "1");
                    ret = true;
                }
            }
            return ret;
        }

        public bool ForceTrigger()
        {
            return _comm != null && _comm.Send("TRIGger FORCe");
        }

        /// <summary>
        /// Selects the source, then reads the output preamble. More than four ';' separators counts
        /// as a waveform being present, so a reply with five separators sets exist.
        /// </summary>
        public bool IsChWaveformExist(string ch, out bool exist)
        {
            bool ret = false;
            exist = false;
            if (_comm != null && _comm.Send(String.Format("DATa:SOUrce {0}", ch)))
            {
                string buf = "";
                if (_comm.QueryValue("WFMOutpre?", out buf))
                {
                    exist = buf.Count(c => c == ';') > 4;
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Strips the quotes from the WFId reply and splits it on commas. The fifth field, minus
        /// its last 7 characters, must parse as Int64. Fewer than five fields, or a fifth field
        /// shorter than 7 characters, throws.
        /// </summary>
        public bool GetWaveformDataLength(string ch, out long length)
        {
            length = 0;
            bool ret = false;
            if (_comm != null && _comm.Send(String.Format("DATa:SOUrce {0}", ch)) &&
                ToggleHeaderOnOff(false))
            {
                string buf;
                if (_comm.QueryValue("WFMOutpre:WFId?", out buf))
                {
                    buf = buf.Substring(1, buf.Length - 2); //remove leading '"' and trailing '"'
                    var ss = buf.Split(',');
                    ret = Int64.TryParse(ss[4].Substring(0, ss[4].Length - 7), out length);
                }
            }

            return ret;
        }

        /// <summary>
        /// Selects a one-point slice, then reads XZEro, XINcr and XUNit. The unit reply must be
        /// exactly "s" in quotes, or the call fails. The trigger index is round(-XZEro / XINcr),
        /// for example -0.002 / 1e-6 = 2000.
        /// </summary>
        public bool GetWaveformXAxisParam(string ch, out string unit, out double interval, out long triggerPos)
        {
            unit = "";
            interval = 1;
            triggerPos = 0;
            bool ret = SelectWaveformSlice(ch, 0, 1);
            if (ret)
            {
                double offset = 0;
                double scale = 0;
                string str = "";
                ret = ToggleHeaderOnOff(false) && 
                    _comm.QueryValue<double>(":WFMOutpre:XZEro?", double.TryParse, ref offset) &&
                    _comm.QueryValue<double>(":WFMOutpre:XINcr?", double.TryParse, ref scale) &&
                    _comm.QueryValue(":WFMOutpre:XUNit?", out str);
                if (ret)
                {
                    ret = str == "\"s\"";
                    if (ret)
                    {
                        unit = str.Substring(1, str.Length - 2);
                        interval = scale;
                        triggerPos = (long)Math.Round((0 - offset) / scale);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// For example, YZEro 0, YMUlt 0.001 and YOFf 100 give an offset of -0.1. A level of 1000
        /// then maps to 0.9, which equals (1000 - 100) * 0.001.
        /// </summary>
        public bool GetWaveformYAxisParam(string ch, out double offset, out double scale)
        {
            offset = 0;
            scale = 1;
            bool ret = SelectWaveformSlice(ch, 0, 1);
            if (ret)
            {
                // A value is (level - YOFf) * YMUlt + YZEro, so the offset in levels is folded into
                // offset.
                double levelOffset = 0;
                ret = ToggleHeaderOnOff(false) &&
                _comm.QueryValue<double>(":WFMOutpre:YZEro?", double.TryParse, ref offset) &&
                _comm.QueryValue<double>(":WFMOutpre:YMUlt?", double.TryParse, ref scale) &&
                _comm.QueryValue<double>(":WFMOutpre:YOFf?", double.TryParse, ref levelOffset);
                offset -= levelOffset * scale;
            }
            return ret;
        }

        /// <summary>
        /// Selects the trace, then strips the surrounding quotes from the YUNit reply.
        /// </summary>
        public bool GetWaveformYAxisUnit(string ch, out string unit)
        {
            unit = "";
            bool ret = SelectWaveformSlice(ch, 0, 1);
            if (ret)
            {
                ret = ToggleHeaderOnOff(false) && _comm.QueryValue(":WFMOutpre:YUNit?", out unit);
                if (ret)
                {
                    unit = unit.Substring(1, unit.Length - 2);
                }
            }

            return ret;
        }

        /// <summary>
        /// Selects the slice and sends CURVe?. The block must be exactly (end - start) * DataWidth
        /// bytes, for example 2000 bytes for 1000 points, or the call returns false with rawData
        /// null.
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
                    ret = ToggleHeaderOnOff(false) && _comm.Send("CURVe?") &&
                        _comm.ReceiveBlockData(ref buf, 0);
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
        /// Decodes each byte pair with BitConverter.ToInt16 in the machine's byte order, giving one
        /// short per point.
        /// </summary>
        public bool GetWaveformData(string ch, long start, long end, out short[] datas)
        {
            datas = null;
            bool ret = false;
            byte[] rawData = null;
            if (GetWaveformData(ch, start, end, out rawData))
            {
                datas = new short[end - start];
                for (int i = 0; i < end - start;i++) 
                {
                    datas[i] = BitConverter.ToInt16(rawData, i * 2);
                } 
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// The samples are read before GetWaveformYAxisParam reselects a one-point slice, so that
        /// reselection does not affect the data. Each value is s * YMUlt + the folded offset.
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
        /// Keeps each fixed channel that reports a waveform. The first failed check stops the loop
        /// and returns false, leaving the channels found so far in chList.
        /// </summary>
        public bool GetWaveformChList(out List<string> chList)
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
        /// Writes nothing and always returns false.
        /// </summary>
        public bool GetDeviceImage(string path)
        {
            return false;
        }
        #endregion

        #region private

        private bool ToggleHeaderOnOff(bool headerOn)
        {
            if (_comm != null)
            {
                // HEADER 0 makes replies carry only the value, which the parsers in QueryValue
                // rely on.
                return _comm.Send(String.Format("HEADER {0}", headerOn ? 1 : 0));
            }

            return false;
        }

        /// <summary>
        /// Device points are 1-based and STOP is inclusive, so start + 1 and end are sent. For
        /// example, start 0 and end 1000 give points 1 to 1000. The data is signed binary at
        /// DataWidth bytes per point.
        /// </summary>
        private bool SelectWaveformSlice(String ch, long start, long end)
        {
            bool ret = false;
            if (_comm != null)
            {
                ret = _comm.Send(String.Format("DATa:SOUrce {0}", ch)) &&
                    _comm.Send(String.Format("DATa:STARt {0}", start + 1)) &&
                    _comm.Send(String.Format("DATa:STOP {0}", end)) &&
                //':DATa:STARt' sets the starting waveform data point to be transferred.
                //':DATa:STOP' sets the ending waveform data point to be transferred.
                   _comm.Send("DATa:ENCdg SRIbinary") &&
                    _comm.Send(String.Format("DATa:WIDTH {0}", DataWidth));
            }

            return ret;
        }

        /// <summary>
        /// A fixed list of four analog channels, checked one by one by GetWaveformChList.
        /// </summary>
        private List<String> GetSupportChList()
        {
            return new List<String>() { "CH1", "CH2", "CH3", "CH4" };
        }
        #endregion
    }
}
