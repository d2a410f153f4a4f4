/*
 * Drives a networked recorder over a text command connection: it opens a session, reads and writes
 * acquisition and per-channel settings, and controls free-run acquisition and recording. Device
 * holds the settings. ReceiveSetting fills it from the instrument, and SendSetting pushes it back
 * through SendInitSetting and then SendChSetting for each channel. Module strings returned by each
 * slot's module query decide which private reader builds an OsciChannel, and how many. During
 * acquisition, GetLatchCount pulls one binary block, slices it into per-channel buffers in
 * chDataList, and numbers it with latchCount. GetRawData then serves those buffers until the next
 * block.
 */
using MelviRix.Log;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace MelviRix.Osci
{
    public class DL950Comm : IOsciDeviceComm
    {
        /// <summary>
        /// Connection used by almost every method. Open creates it and Close sets it back to null.
        /// Only StartAcq, StopAcq, StartRec, StopRec, the LCD methods and SendCmdList check it for
        /// null first; the other methods call it directly.
        /// </summary>
        private TMCTL.TMCTLComm comm = null;
        public OsciDevice Device { get; set; }

        /// <summary>
        /// Sequence number handed out by GetLatchCount. StartAcq resets it to 1, and each block
        /// that yields channel slices returns it and then increments it, so the first block after a
        /// start reports 1.
        /// </summary>
        private long latchCount = 1;

        /// <summary>
        /// Per-channel sample bytes from the most recent GetLatchCount block. The key is the first
        /// and second 32-bit values of each slice header. GetRawData builds the key as (chNo - 1,
        /// max(subChNo - 1, 0)).
        /// </summary>
        private Dictionary<Tuple<int, int>, byte[]> chDataList = new Dictionary<Tuple<int, int>, byte[]>();

        /// <summary>
        /// Sets default acquisition values for use before any ReceiveSetting call: a sample rate of
        /// 100000, a pre-trigger of 10, OR trigger logic and an empty channel list.
        /// </summary>
        public DL950Comm()
        {
            comm = null;

            this.Device = new OsciDevice();
            this.Device.SampleRate = 100000;
            this.Device.RecordTime = (long)CommonDevParams.RecordTime850;
            this.Device.PreTrigger = 10;
            this.Device.LogicType = MultiLogicType.Or;
            this.Device.Channels = new List<OsciChannel>();
        }

        #region IOsciDeviceComm

        /// <summary>
        /// Returns false if the connection cannot be opened or the identity query fails. Any
        /// earlier connection object is replaced without being closed. The lambda passed to
        /// comm.Open receives a model string and accepts only those with the given prefix.
        /// </summary>
        public bool Open(string host)
        {
            comm = new TMCTL.TMCTLComm();

            bool ret = false;

            // The wire-type argument depends only on the host suffix: a host ending in ",50010"
            // opens with 11 and any other host with 8.
            if (!host.EndsWith(",50010"))
            {
                ret = comm.Open(host, 8, (modelStr) => { return modelStr.StartsWith("DL950"); });
            }
            else
            {
                ret = comm.Open(host, 11, (modelStr) => { return modelStr.StartsWith("DL950"); });
            }

            if (ret)
            {
                // Headers are turned off and verbose mode on so that replies are bare, full-word
                // values. The enum TryParse calls and the string comparisons in the channel
                // readers rely on that. The results of these three sends are not checked.
                comm.Send("communicate:header off");
                comm.Send("communicate:verbose on");
                comm.Send(":STOP");

                // On success, ret ends up as the result of Receive. The identity fields are set
                // only when the reply splits into at least four comma-separated fields.
                ret = comm.Send("*IDN?");
                if (ret)
                {
                    string rcvStr = "";
                    ret = comm.Receive(ref rcvStr);

                    // The newline is removed before splitting, so the last field carries no
                    // trailing line break. Fields 1, 2 and 3 become model, serial number and
                    // firmware version.
                    string[] paramList = rcvStr.Replace("\n", "").Split(',');
                    if (paramList.Length >= 4)
                    {
                        Device.DevModel = paramList[1];
                        Device.SerialNo = paramList[2];
                        // The first character of the fourth field is dropped before it is stored
                        // as the firmware version.
                        Device.FirmVersion = paramList[3].Substring(1);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Restores header output before closing, undoing the header-off setting made by Open.
        /// Calling Close again does nothing because comm is null by then.
        /// </summary>
        public void Close()
        {
            if (comm != null)
            {
                comm.Send("communicate:header on");
                comm.Send("communicate:verbose on");
                comm.Close();
                comm = null;
            }
        }

        /// <summary>
        /// Falls back to the local clock if either query or receive fails, or if the combined text
        /// does not parse. The date and time replies are unquoted with ExtractString, joined by a
        /// single space and parsed with the current culture.
        /// </summary>
        public DateTime GetDeviceTime()
        {
            DateTime ret = DateTime.Now;

            string strDateResp = "";
            string strTimeResp = "";
            bool isOK = comm.Send(":system:clock:date?");
            if (isOK)
            {
                isOK = comm.Receive(ref strDateResp);
            }
            if (isOK)
            {
                isOK = comm.Send(":system:clock:time?");
            }
            if (isOK)
            {
                isOK = comm.Receive(ref strTimeResp);
            }
            // Each step runs only if the previous one succeeded, so one failure skips the rest and
            // keeps DateTime.Now.
            if (isOK)
            {
                DateTime devTime;
                if (DateTime.TryParse(TMCTL.TMCTLComm.ExtractString(strDateResp)
                                     + " "
                                     + TMCTL.TMCTLComm.ExtractString(strTimeResp), out devTime))
                {
                    ret = devTime;
                }
            }            

            return ret;
        }


        /// <summary>
        /// The *WAI in the same command line makes the instrument finish the binary save before it
        /// handles later commands.
        /// </summary>
        public bool SaveData()
        {
            return comm.Send(":FILE:SAVE:binary;*WAI;");
        }

        public bool SetRecordToHD()
        {
            return comm.Send(":ACQuire:RTOut:MODE HD");
        }

        /// <summary>
        /// Show commands are all sent before hide commands, so a channel that appears in both lists
        /// ends up hidden. A sub-channel number above 0 selects the schannel form of the prefix.
        /// </summary>
        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            bool ret = true;

            foreach (OsciChannel cinfo in showCHannels)
            {
                string command;
                if (cinfo.SubChNo > 0)
                {
                    command = string.Format(":channel{0}:schannel{1}:", cinfo.ChNo, cinfo.SubChNo);
                }
                else
                {
                    command = string.Format(":channel{0}:", cinfo.ChNo);
                }

                comm.Send(command + "DISPlay 1");
            }

            foreach (OsciChannel cinfo in hideCHannels)
            {
                string command;
                if (cinfo.SubChNo > 0)
                {
                    command = string.Format(":channel{0}:schannel{1}:", cinfo.ChNo, cinfo.SubChNo);
                }
                else
                {
                    command = string.Format(":channel{0}:", cinfo.ChNo);
                }

                comm.Send(command + "DISPlay 0");
            }
            // ret is never changed after it is set to true, so the results of the individual sends
            // do not affect the return value.
            return ret;
        }

        /// <summary>
        /// Reads the acquisition mode, record length and sample rate in that order. The first
        /// failure stops the remaining reads, including the channel scan, and makes the method
        /// return false.
        /// </summary>
        public bool ReceiveSetting()
        {
            bool isOK = true;
            AcquisitionModeType tmpMode = AcquisitionModeType.Normal;
            if (isOK && comm.QueryValue(":acquire:mmode?", AcquisitionModeType.TryParse, ref tmpMode))
            {
                this.Device.AcquisitionMode = tmpMode;
            }
            else
            {
                isOK = false;
            }

            // Record time and sample rate are read as doubles and truncated to long, so a reply of
            // 1.5E+3 is stored as 1500.
            double tmpRecTime = 1;
            if (isOK && comm.QueryValue(":acquire:rlength?", double.TryParse, ref tmpRecTime))
            {
                this.Device.RecordTime = (long)tmpRecTime;
            }
            else
            {
                isOK = false;
            }
            double tmpSampleRate = 1;
            if (isOK && comm.QueryValue(":timebase:srate?", double.TryParse, ref tmpSampleRate))
            {
                this.Device.SampleRate = (long)tmpSampleRate;
            }
            else
            {
                isOK = false;
            }

            // A failed pre-trigger query leaves the previous PreTrigger in place and does not
            // clear isOK.
            double tmpPreTrigger = 10;
            if (isOK && comm.QueryValue(":TRIGGER:POSITION?", double.TryParse, ref tmpPreTrigger))
            {
                this.Device.PreTrigger = tmpPreTrigger;
            }

            // The channel list is cleared before the scan. If a module query fails midway, Device
            // keeps only the channels read so far and the method returns false.
            this.Device.Channels.Clear();
            // Scans slots 1 to 16. A slot that reports NOMODULE adds nothing.
            for (int chNo = 1; chNo <= 16 && isOK; chNo++)
            {
                string mod = "";
                string pfx = string.Format(":channel{0}:", chNo);
                isOK = comm.QueryValue(pfx + "module?", out mod);

                // A slot whose channel reader fails is skipped without changing isOK. Only a
                // failed module query stops the scan.
                if (isOK && mod != "NOMODULE")
                {
                    // These two module strings add one channel for each of sub-channels 1 and 2,
                    // and the channel prefixes use the schannel form.
                    if (mod == "M720254" || mod == "M720256")
                    {
                        // M720254/M720256 === 2 channels  
                        for (int subChNo = 1; subChNo <= 2; subChNo++)
                        {
                            OsciChannel ch = null;
                            if (ReceiveDualChSetting(chNo, subChNo, out ch))
                            {
                                this.Device.Channels.Add(ch);
                            }
                        }
                    }
                    else if (mod == "M701275")
                    {
                        OsciChannel ch = null;
                        if (ReceiveM701275ChSetting(chNo, out ch))
                        {
                            this.Device.Channels.Add(ch);
                        }
                    }
                    else
                    {
                        OsciChannel ch = null;
                        if (ReceiveSingleChSetting(chNo, out ch))
                        {
                            this.Device.Channels.Add(ch);
                        }
                    }
                }
            }

            return isOK;
        }
        /// <summary>
        /// Works like ReceiveSetting, except that modules not found in allowedModel are not read.
        /// For those, placeholder channels that carry only slot, sub-channel and module go into
        /// NotAllowedChannels. An empty allowedModel array makes every fitted module a placeholder.
        /// </summary>
        public bool ReceiveSetting(string[] allowedModel)
        {
            bool isOK = true;
            AcquisitionModeType tmpMode = AcquisitionModeType.Normal;
            if (isOK && comm.QueryValue(":acquire:mmode?", AcquisitionModeType.TryParse, ref tmpMode))
            {
                this.Device.AcquisitionMode = tmpMode;
            }
            else
            {
                isOK = false;
            }

            double tmpRecTime = 1;
            if (isOK && comm.QueryValue(":acquire:rlength?", double.TryParse, ref tmpRecTime))
            {
                this.Device.RecordTime = (long)tmpRecTime;
            }
            else
            {
                isOK = false;
            }
            double tmpSampleRate = 1;
            if (isOK && comm.QueryValue(":timebase:srate?", double.TryParse, ref tmpSampleRate))
            {
                this.Device.SampleRate = (long)tmpSampleRate;
            }
            else
            {
                isOK = false;
            }

            double tmpPreTrigger = 10;
            if (isOK && comm.QueryValue(":TRIGGER:POSITION?", double.TryParse, ref tmpPreTrigger))
            {
                this.Device.PreTrigger = tmpPreTrigger;
            }

            this.Device.Channels.Clear();
            // Both lists are cleared together, so after a call each fitted slot is in exactly one
            // of them, unless its reader failed, in which case it is in neither.
            this.Device.NotAllowedChannels.Clear();
            for (int chNo = 1; chNo <= 16 && isOK; chNo++)
            {
                string mod = "";
                string pfx = string.Format(":channel{0}:", chNo);
                isOK = comm.QueryValue(pfx + "module?", out mod);

                if (isOK && mod != "NOMODULE")
                {
                    // Comparison is ordinal and case-sensitive against the exact reply of the
                    // module query.
                    bool allowed = false;
                    foreach(string m in allowedModel){
                        if(m == mod){
                            allowed = true;
                            break;
                        }
                    }

                    if (mod == "M720254" || mod == "M720256")
                    {
                        // M720254/M720256 === 2 channels  
                        if(allowed){
                            for (int subChNo = 1; subChNo <= 2; subChNo++)
                            {
                                OsciChannel ch = null;
                                if (ReceiveDualChSetting(chNo, subChNo, out ch))
                                {
                                    this.Device.Channels.Add(ch);
                                }
                            }
                        }
                        else
                        {
                            // A disallowed dual module still takes two placeholder entries, with
                            // sub-channels 1 and 2, so the slot's layout stays visible to callers.
                            for(int subChNo = 1; subChNo <= 2; subChNo++)
                            {
                                var ch = new OsciChannel();
                                ch.ChNo = chNo;
                                ch.SubChNo = subChNo;
                                ch.Module = mod;
                                this.Device.NotAllowedChannels.Add(ch);
                            }
                        }
                    }
                    else
                    {
                        if(allowed){
                            OsciChannel ch = null;
                            // The one single-slot module string that has its own reader is sent to
                            // ReceiveM701275ChSetting. Every other single-slot module goes to
                            // ReceiveSingleChSetting.
                            if (mod == "M701275" ? ReceiveM701275ChSetting(chNo, out ch) : ReceiveSingleChSetting(chNo, out ch))
                            {
                                this.Device.Channels.Add(ch);
                            }
                        }
                        else
                        {
                            var ch = new OsciChannel();
                            ch.ChNo = chNo;
                            ch.SubChNo = 0;
                            ch.Module = mod;
                            this.Device.NotAllowedChannels.Add(ch);
                        }
                    }
                }
            }

            return isOK;
        }


        /// <summary>
        /// Writes Device's acquisition settings in a fixed order and stops at the first failed
        /// send. The trigger mode, trigger logic and pre-trigger commands are sent only in Normal
        /// acquisition mode.
        /// </summary>
        public bool SendInitSetting()
        {
            // Real-time output is switched off before the mode, record length and rate are
            // written.
            bool isOK = comm.Send(":ACQuire:RTOut:MODE OFF ");
            if (isOK)
            {
                isOK = comm.Send(":acquire:mmode " + Device.AcquisitionMode.ToString());
            }
            if (isOK)
            {
                isOK = comm.Send(":SYSTem:INPut:OGADjust OFF");
            }
            if (isOK)
            {
                isOK = comm.Send(":acquire:rlength " + Device.RecordTime.ToString());
            }
            if (isOK)
            {
                isOK = comm.Send(":timebase:srate " + Device.SampleRate.ToString());
            }
            // SINGle is chosen only when at least one channel has a trigger condition for the
            // selected logic. Otherwise ONSTart is sent, so the device is never armed waiting for
            // a trigger that no channel defines.
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                if (CheckTriggerSettingReady())
                {
                    isOK = comm.Send(":TRIGger:MODE SINGle");
                }
                else
                {
                    isOK = comm.Send(":TRIGger:MODE ONSTart");
                }
            }
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                isOK = comm.Send(":TRIGger:TYPE " + Device.LogicType.ToString());
            }
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                // Formatting is fixed to one decimal place with a period, so a PreTrigger of 10 is
                // sent as "10.0" on every locale.
                isOK = comm.Send(":TRIGGER:POSITION " + Device.PreTrigger.ToString("F1", CultureInfo.InvariantCulture));
            }

            return isOK;
        }

        /// <summary>
        /// Channel settings are sent after the acquisition settings, and the loop ends at the first
        /// channel whose send fails, leaving the later channels unsent.
        /// </summary>
        public bool SendSetting()
        {
            bool isOK = SendInitSetting();
            for (int i = 0; i < Device.Channels.Count && isOK; i++)
            {
                OsciChannel cinfo = Device.Channels[i];
                isOK = SendChSetting(cinfo);
            }
            return isOK;
        }

        /// <summary>
        /// Sends any command and then reads one reply into buf. buf stays empty when the send
        /// fails.
        /// </summary>
        public bool TestCommand(string cmd, out string buf)
        {
            buf = "";
            bool isOK = comm.Send(cmd);
            if (isOK)
            {
                isOK = comm.Receive(ref buf);
            }
            return isOK;
        }

        public bool TestSendCommand(string cmd)
        {
            return comm.Send(cmd);
        }

        /// <summary>
        /// Both flags stay false and the method returns false when the status code cannot be read.
        /// </summary>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            isAcq = false;
            isRec = false;

            bool retOK = false;
            ushort statusCondCode = 0;
            if (GetDevStatusCode(out statusCondCode))
            {
                // Bit 0 of the condition code sets isAcq and bit 1 sets isRec. For example, 3 sets
                // both flags and 2 sets only isRec.
                isAcq = ((statusCondCode & 1) == 1);
                isRec = ((statusCondCode & 2) == 2);
                retOK = true;
            }

            return retOK;
        }

        /// <summary>
        /// Switches the device to free-run mode and starts it. Returns false without sending
        /// anything when there is no connection.
        /// </summary>
        public bool StartAcq(bool isReadDevSampleRate = true)
        {
            bool isOK = false;
            if (comm != null)
            {
                // The device is stopped before the mode change. Only after a successful stop is
                // latchCount reset to 1, so block numbering restarts with this acquisition.
                isOK = comm.Send(":STOP");
                if (isOK)
                {
                    latchCount = 1;
                    Thread.Sleep(50);

                    double srate = 1;
                    // When isReadDevSampleRate is true, the current rate is read before the mode
                    // change and written back after it, so the rate in effect before the switch is
                    // the one used for free run. When it is false, the rate is neither read nor
                    // rewritten.
                    if (isReadDevSampleRate)
                    {
                        isOK = comm.QueryValue(":timebase:srate?", double.TryParse, ref srate);
                    }
                    if (isOK)
                    {
                        isOK = comm.Send(":ACQuire:MMODE FREErun");
                    }

                    // The rate is formatted with the invariant culture, so a value such as 1000000
                    // is sent without group separators.
                    if (isOK && isReadDevSampleRate)
                    {
                        isOK = comm.Send(":timebase:srate " + srate.ToString(CultureInfo.InvariantCulture));
                    }
                    if (isOK)
                    {
                        isOK = comm.Send(":STARt");
                    }
                }
            }
            return isOK;
        }

        /// <summary>
        /// After stopping, polls the status condition until bits 0, 1 and 12 are all clear, at most
        /// three times with 500 ms sleeps in between, so the wait lasts about 1.5 s at most.
        /// Trigger mode is restored whether or not the bits cleared.
        /// </summary>
        public bool StopAcq()
        {
            bool isOK = (comm != null);
            if (isOK)
            {
                isOK = comm.Send(":STOP");
            }
            if (isOK)
            {
                bool isRunning = true;
                bool isTrigRdy = true;
                bool isWait = true;

                int cond = 0;

                // In the loop, bit 0 is the trigger-ready flag, bit 1 the running flag and bit 12
                // the waiting flag. For example, a condition of 4096 keeps the loop going because
                // of bit 12 alone.
                for (int i = 0; i < 3 && (isTrigRdy || isWait || isRunning); i++)
                {
                    cond = GetStatusCondition();
                    isTrigRdy = GetConditionBit(cond, 0);
                    isRunning = GetConditionBit(cond, 1);
                    isWait = GetConditionBit(cond, 12);

                    if (!(isTrigRdy || isWait || isRunning))
                        break;

                    Thread.Sleep(500);
                }

                // This result replaces isOK, so the return value reflects only this last send.
                isOK = comm.Send(":ACQuire:MMODE TRIGger");
            }

            return isOK;
        }

        /// <summary>
        /// Short-circuit evaluation means no send is tried when there is no connection.
        /// </summary>
        public bool StartRec()
        {
            return (comm != null) && comm.Send(":MRECord:STARt");
        }

        public bool StopRec()
        {
            return (comm != null) && comm.Send(":MRECord:STOP");
        }

        /// <summary>
        /// When not connected, a temporary session is opened just for this command and then closed.
        /// It accepts only DL950 models, as Open does.
        /// </summary>
        public bool TurnLcdOn(string host)
        {
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 1");
            }

            TMCTL.TMCTLComm sendComm = new TMCTL.TMCTLComm();

            bool mainOK = sendComm.Open(host, 8, (modelStr) => { return modelStr.StartsWith("DL950"); });
            if (mainOK)
            {
                mainOK = sendComm.Send(":SYSTem:LCD:MODE 1");
            }
            sendComm.Close();

            return mainOK;
        }

        /// <summary>
        /// Same as TurnLcdOn, but sends mode 0. Without an open connection, a temporary session is
        /// opened with wire type 8 and then closed.
        /// </summary>
        public bool TurnLcdOff(string host)
        {
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 0");
            }

            TMCTL.TMCTLComm sendComm = new TMCTL.TMCTLComm();

            bool mainOK = sendComm.Open(host, 8, (modelStr) => { return modelStr.StartsWith("DL950"); });
            if (mainOK)
            {
                mainOK = sendComm.Send(":SYSTem:LCD:MODE 0");
            }
            sendComm.Close();

            return mainOK;

        }

        /// <summary>
        /// Reads the acquisition start time. While the reply equals the fixed "1970,1,1,0,0,0,0,0"
        /// value, the query is repeated up to 20 more times, 100 ms apart. The method returns true
        /// in every case and uses DateTime.Now, with an error log entry, when no usable time
        /// arrives.
        /// </summary>
        public bool GetAcqStartTime(out DateTime startTime)
        {
            bool ret = false;

            startTime = DateTime.MinValue;

            string rest = "";
            comm.QueryValue(":CONTrol:FREE:STIMe?", out rest);
            // The query results are not checked. A failed query leaves whatever value rest holds,
            // and the loop condition compares only the string.
            for (int i = 1; rest == "1970,1,1,0,0,0,0,0" && i <= 20; i++)
            {
                Thread.Sleep(100);
                comm.QueryValue(":CONTrol:FREE:STIMe?", out rest);
            }

            if (rest == "1970,1,1,0,0,0,0,0")
            {
                startTime = DateTime.Now;
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "Can not get AcqStartTime in DL950Comm!");
                ret = true;
            }
            else
            {
                List<string> split = rest.Split(',').ToList();

                // An eight-field reply loses its last field, leaving the seven fields the format
                // string expects.
                if (split.Count == 8)
                {
                    split.RemoveAt(split.Count - 1);
                }
                // The seventh field is left-padded to six digits so that "ffffff" reads it as a
                // count of microseconds. For example, "123" becomes "000123", which is 123 µs.
                if (split.Count >= 7)
                {
                    split[6] = split[6].PadLeft(6, '0');
                }

                // A null format provider means the current culture. Replies with the wrong field
                // count or out-of-range values fail here and fall back to DateTime.Now.
                ret = DateTime.TryParseExact(String.Join(",", split), "yyyy,M,d,H,m,s,ffffff", null, DateTimeStyles.None, out startTime);
                if(!ret)
                {
                    startTime = DateTime.Now;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, "AcqStartTime is not valid in DL950Comm!");
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Sends the latch command without reading a reply.
        /// </summary>
        public bool ExecLatch()
        {
            return comm.Send("Data:FData:Latch");
        }

        /// <summary>
        /// Fetches one binary block and splits it into per-channel buffers in chDataList. Returns
        /// true whenever a block is received, even if it held too few bytes to split. In that case
        /// count stays 0 and latchCount does not advance.
        /// </summary>
        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            count = 0;
            reachEnd = false;

            // binary data
            bool ret = comm.Send("DATa:FData:Send?");
            if (ret)
            {
                Byte[] allbytes = null;
                // Arguments 1 and 800 * 256 go to ReceiveBlockData as they stand. A null buffer
                // counts as failure, just like a failed receive.
                ret = (comm.ReceiveBlockData(ref allbytes, 1, 800 * 256, false) && allbytes != null);
                if (ret)
                {
                    // The previous block's buffers are discarded before the split, so after a
                    // short or empty block GetRawData finds nothing.
                    chDataList.Clear();
                    int chMax = Device.Channels.Count;

                    // The block is split into equal slices, one per known channel. Each slice is a
                    // 32-byte header followed by the body. With no channels there is no slice.
                    int perSize = chMax > 0 ? allbytes.Length / chMax : 0;
                    if (perSize - 32 > 0)
                    {
                        for (int chIndex = 0; chIndex < chMax; chIndex++)
                        {
                            // Example: 3 channels and 3000 bytes give perSize 1000, so slice 1 has
                            // its header at bytes 1000 to 1031 and its body from byte 1032 onward.
                            byte[] headerBuf = allbytes.Skip(chIndex * perSize).
                                                Take(32).ToArray();
                            // The header holds a little-endian on common platforms int at offset 0
                            // and another at offset 4, which together form the dictionary key, and
                            // a long at offset 24 that gives the body length.
                            int csn = BitConverter.ToInt32(headerBuf, 0);
                            int chNo = BitConverter.ToInt32(headerBuf, 4);
                            long size = BitConverter.ToInt64(headerBuf, 24);


                            // Take stops at the end of the array, so a size field larger than the
                            // remaining bytes yields a shorter body. Two slices with the same
                            // header key make Dictionary.Add throw ArgumentException.
                            byte[] body = allbytes.Skip(chIndex * perSize + 32).
                                                   Take((int)size).ToArray();
                            chDataList.Add(new Tuple<int,int>(csn, chNo), body);
                        }

                        // The number returned is the value before the increment, so blocks after
                        // StartAcq are numbered 1, 2, 3 and so on.
                        count = latchCount;
                        latchCount++;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the buffer stored by the latest GetLatchCount for the requested channel. The
        /// lookup uses only chNo and subChNo. data refers to the stored array itself, so changing
        /// it changes chDataList.
        /// </summary>
        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount,
                                ref Byte[] data, ref long dataCount)
        {
            bool ret = false;
            if (chDataList.Count > 0)
            {
                Byte[] orgBytes = null;

                // Slot numbers start at 1 and the header key starts at 0. A sub-channel of 0 or 1
                // maps to key 0 and a sub-channel of 2 maps to key 1. For example, slot 3 with
                // sub-channel 2 looks up (2, 1).
                int csn = chNo - 1;
                int ch = (subChNo - 1) > 0 ? (subChNo - 1) : 0;
                if (chDataList.TryGetValue(new Tuple<int,int>(csn, ch), out orgBytes) && orgBytes != null)
                {
                    data = orgBytes;
                    // Each sample takes two bytes, so 2000 bytes give a dataCount of 1000. An odd
                    // trailing byte is not counted.
                    dataCount = data.Length / 2;
                    ret = true;
                }
                
            }
            return ret;
        }

        /// <summary>
        /// Always returns true and sends nothing.
        /// </summary>
        public bool SetupMode()
        {
            return true;
        }

        /// <summary>
        /// Sends a vdiv command for each channel whose range converts to a positive
        /// volts-per-division value. Returns the result of the last send, or false when the list is
        /// empty or nothing was sent.
        /// </summary>
        public bool SetRange(List<OsciChannel> newRanges)
        {
            bool retOK = false;
            foreach (OsciChannel ch in newRanges)
            {
                // The prefix always uses the plain slot form, even for channels with a sub-channel
                // number.
                string pfx = string.Format(":channel{0}:", ch.ChNo);
                double div = CalcDiv(ch.Range);
                if (div > 0)
                {
                    retOK = comm.Send(pfx + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            return retOK;
        }

        /// <summary>
        /// Reads the status condition register as an int. cond starts at 0 and the query result is
        /// not checked.
        /// </summary>
        public int GetStatusCondition()
        {
            int cond = 0;
            comm.QueryValue(":Status:condition?", int.TryParse, ref cond);
            return cond;
        }

        /// <summary>
        /// True only when bit 12 (mask 4096) of the condition register is set.
        /// </summary>
        public bool IsRunning()
        {
            bool retOK = false;

            int cond = GetStatusCondition();
            if (GetConditionBit(cond, 12))
            {
                retOK = true;
            }

            return retOK;
        }

        #endregion

        #region Calibrator

        /// <summary>
        /// Applies one calibration setting to the channel at a zero-based index, using the
        /// connection object passed in rather than the field, so it works on either the main or a
        /// temporary session. Unknown func values send nothing and return true. Malformed numbers
        /// make the Convert calls throw FormatException.
        /// </summary>
        public bool SendChCmd(TMCTL.TMCTLComm calibComm, int chIndex, CalibProperty func, string value)
        {
            bool retOK = true;

            string chPrefix = string.Format(":channel{0}:", (chIndex + 1));

            if (func == CalibProperty.Range)
            {
                // The text is upper-cased first, so "mV" and "MV" both match. For example, "500mV"
                // gives 500 and "2V" gives 2000, which CalcDiv turns into a vdiv of "0.200".
                int val = 0;
                if (value.ToUpper().EndsWith("MV"))
                {
                    val = Convert.ToInt32(Convert.ToDouble(value.ToUpper().Replace("MV", "")));
                }
                else
                {
                    val = Convert.ToInt32(Convert.ToDouble(value.ToUpper().Replace("V", "")) * 1000);
                }
                RangeType range = (RangeType)val;

                double div = CalcDiv(range);

                if (div > 0)
                {
                    retOK = calibComm.Send(chPrefix + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.ExtRange)
            {
                int val = 0;
                // "EXT" is removed first. The character before the last one decides the unit: "m"
                // drops two trailing characters, and otherwise one character is dropped and the
                // result is multiplied by 1000.
                value = value.Replace("EXT", "");
                if (value.Substring(value.Length - 2, 1) == "m")
                {
                    val = Convert.ToInt32(value.Substring(0, value.Length - 2));
                }
                else
                {
                    val = Convert.ToInt32(value.Substring(0, value.Length - 1)) * 1000;
                }
                RangeType range = (RangeType)val;

                double div = CalcDiv(range);

                if (div > 0)
                {
                    retOK = calibComm.Send(chPrefix + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            else if (func == CalibProperty.ExtRatio)
            {
                // A ratio of 1000 turns linear scaling off and any other value selects AXB. The A
                // value is always sent afterwards as 1000 divided by the ratio. For example, a
                // ratio of 100 sends 10 and a ratio of 1000 sends 1.
                double val = Convert.ToDouble(value);
                if (val == 1000)
                {
                    retOK = calibComm.Send(chPrefix + "LScale:MODE OFF");
                }
                else
                {
                    retOK = calibComm.Send(chPrefix + "LScale:MODE AXB");
                }

                if(retOK)
                {
                    retOK = calibComm.Send(chPrefix + "LScale:AValue " + (1000d / val).ToString(CultureInfo.InvariantCulture));
                }

            }
            else if (func == CalibProperty.BWidth)
            {
                // value must be an integer in the units used by CalcBWidth, with 0 meaning FULL.
                // For example, "40000" is sent as "40Hz".
                retOK = calibComm.Send(chPrefix + "BWIDTH " + CMakeBWidth(Convert.ToInt32(value)));
            }
            
            return retOK;
        }

        /// <summary>
        /// Applies a list of calibration commands through SendChCmd, on the open connection if
        /// there is one and otherwise on a temporary session. An empty list returns true when
        /// connected, or the result of opening the session when not.
        /// </summary>
        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {
            TMCTL.TMCTLComm sendComm = null;

            bool retOK = (comm != null);

            if (retOK)
            {
                // Commands stop at the first failure but the loop still runs to the end. With no
                // connection, a temporary DL950 session is opened and always closed.
                for (int i = 0; i < cmdList.Count; i++)
                {
                    if (retOK)
                    {
                        retOK = SendChCmd(comm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                    }
                }
            }
            else
            {

                sendComm = new TMCTL.TMCTLComm();

                retOK = sendComm.Open(host, 8, (modelStr) => { return modelStr.StartsWith("DL950"); });
                if (retOK)
                {
                    for (int i = 0; i < cmdList.Count; i++)
                    {
                        if (retOK)
                        {
                            retOK = SendChCmd(sendComm, cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                        }
                    }
                }
                sendComm.Close();
            }

            return retOK;
        }

        #endregion

        #region PRIVATE

        // single ch : M720251, M720281, M720252
        private bool ReceiveSingleChSetting(int chNo, out OsciChannel ch)
        {
            // Builds a single-slot channel record by reading about twenty settings in a fixed
            // order. The label result is overwritten by the module query result, so a failed label
            // read alone does not stop the sequence. After that, each read runs only while every
            // read before it has succeeded.
            ch = new OsciChannel();
            ch.ChNo = chNo;
            ch.SubChNo = 0;
            ch.ConType = 2;

            string tmp = "";

            string pfx = string.Format(":channel{0}:", chNo);

            bool isOK = comm.QueryValue(pfx + "label?", out tmp);
            if (isOK)
            {
                ch.ChLabel = TMCTL.TMCTLComm.ExtractString(tmp);
            }

            isOK = comm.QueryValue(pfx + "module?", out tmp);
            if (isOK)
            {
                ch.Module = tmp;
            }

            var msgPrefix = pfx;
            var pfxForChannel = pfx;
            // For this one module string, the scale, linear-scale and input queries use the FREQ
            // and FREQ:INPUt sub-trees instead of the plain slot prefix. Label, display, serial
            // number, unit and trigger queries keep the plain prefix.
            if(ch.Module == "M720281")
            {
                msgPrefix = string.Format(":channel{0}:FREQ:", chNo);
                pfxForChannel = string.Format(":channel{0}:FREQ:INPUt:", chNo);
                
            }

            if (isOK)
            {
                tmp = "";
                // The serial number sits under the :SYSTem tree for the same slot. Every double
                // quote is removed from the reply.
                isOK = comm.QueryValue(":SYSTem" + pfx + "SNUMber?", out tmp);
                if (isOK)
                {
                    ch.SerialNo = tmp.Replace("\"", "");
                }
            }
            if (isOK)
            {
                int tmpCC = 1;
                isOK = comm.QueryValue<int>(pfx + "display?", int.TryParse, ref tmpCC);
                if (isOK)
                {
                    ch.Visible = (tmpCC == 1);
                }
            }
            if (isOK)
            {
                CouplingMode tmpCD = CouplingMode.Dc;
                isOK = comm.QueryValue<CouplingMode>(pfxForChannel + "coupling?", CouplingMode.TryParse, ref tmpCD);
                if (isOK)
                {
                    ch.Coupling = tmpCD;
                }
            }
            if (isOK)
            {
                // The probe is queried only for the listed module strings. For any other module,
                // Probe keeps its default.
                if (ch.Module == "M701260" || ch.Module == "M701250" || ch.Module == "M720212" || ch.Module == "M720281" || ch.Module == "M720250")
                {
                    isOK = comm.QueryValue(pfxForChannel + "probe?", out tmp);
                    if (isOK)
                    {
                        ch.Probe = ConvertParamToProbe(tmp);
                    }
                }
            }
            if (isOK)
            {
                string tmpBW = "FULL";
                isOK = comm.QueryValue(pfxForChannel + "BWIDTH?", out tmpBW);
                if (isOK)
                {
                    // FULL becomes 0. Any other reply is read as an invariant-culture number and
                    // multiplied by 1000.
                    ch.BWidth = CalcBWidth(tmpBW);
                }
            }
            if (isOK)
            {
                double tmpRange = 1;
                isOK = comm.QueryValue<double>(msgPrefix + "vdiv?", double.TryParse, ref tmpRange);
                if (isOK)
                {
                    // The volts-per-division reply is stored as an integer range through
                    // CalcRange. For example, 0.2 becomes 2000.
                    ch.Range = CalcRange(tmpRange);
                }
            }
            if (isOK)
            {
                string tmpMode = "OFF";
                isOK = comm.QueryValue(msgPrefix + "LScale:MODE?", out tmpMode);
                if (isOK)
                {
                    ch.ABModeOn = (tmpMode == "AXB");
                }
            }
            if (isOK && ch.ABModeOn)
            {
                double tmpA = 1;
                isOK = comm.QueryValue(msgPrefix + "LScale:AValue?", double.TryParse, ref tmpA);
                if (isOK)
                {
                    ch.A = tmpA;
                }
            }
            if (isOK && ch.ABModeOn)
            {
                double tmpB = 1;
                isOK = comm.QueryValue(msgPrefix + "LScale:BValue?", double.TryParse, ref tmpB);
                if (isOK)
                {
                    ch.B = tmpB;
                }
            }
            if (isOK)
            {
                if (ch.ABModeOn)
                {
                    tmp = "";
                    isOK = comm.QueryValue(msgPrefix + "LScale:Unit?", out tmp);
                    // Replies are expected in quotes. The first and last characters are cut off,
                    // so "mV" with its quotes becomes mV, and replies of two characters or fewer
                    // leave Unit unchanged.
                    if (isOK && tmp.Length > 2)
                    {
                        ch.Unit = tmp.Substring(1, tmp.Length - 2);
                    }
                }
                else if (ch.Module == "M720281")
                {
                    tmp = "";
                    isOK = comm.QueryValue(pfx + "Unit?", out tmp);
                    if (isOK && tmp.Length > 2)
                    {
                        ch.Unit = tmp.Substring(1, tmp.Length - 2);
                    }
                }
            }
            if (isOK)
            {
                double tmpGain = 1;
                // Monitor gain and offset are read from separate per-slot commands outside the
                // channel prefix.
                isOK = comm.QueryValue(string.Format(":MONITOR:GAIN:CHANNEL{0}?", chNo), double.TryParse, ref tmpGain);
                if (isOK)
                {
                    ch.Scale = tmpGain;
                }
            }
            if (isOK)
            {
                double tmpOffset = 0;
                isOK = comm.QueryValue(string.Format(":MONITOR:OFFSET:CHANNEL{0}?", chNo), double.TryParse, ref tmpOffset);
                if (isOK)
                {
                    ch.Offset = tmpOffset;
                }
            }
            // Trigger logic is read once per channel, so with several channels the last successful
            // read decides Device.LogicType. None of the trigger queries runs outside Normal mode.
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                MultiLogicType tmpLogic = MultiLogicType.Or;
                isOK = comm.QueryValue<MultiLogicType>(":TRIGger:TYPE?", MultiLogicType.TryParse, ref tmpLogic);
                if (isOK)
                {
                    Device.LogicType = tmpLogic;
                }
            }
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                OrTriggerType tmpOr = OrTriggerType.Dont;
                isOK = comm.QueryValue<OrTriggerType>(":TRIGGER:OR" + pfx + "condition?", OrTriggerType.TryParse, ref tmpOr);
                if (isOK)
                {
                    ch.OrTrigger = tmpOr;
                }
            }
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                AndTriggerType tmpAnd = AndTriggerType.Dont;
                isOK = comm.QueryValue<AndTriggerType>(":TRIGGER:AND" + pfx + "condition?", AndTriggerType.TryParse, ref tmpAnd);
                if (isOK)
                {
                    ch.AndTrigger = tmpAnd;
                }
            }
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                double tmpHL = 0;
                isOK = comm.QueryValue(":TRIGger:source" + pfx + "level?", double.TryParse, ref tmpHL);
                if (isOK)
                {
                    ch.TriggerLevel = tmpHL;
                }
            }
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                double tmpWin = 0;
                isOK = comm.QueryValue(":TRIGger:source" + pfx + "width?", double.TryParse, ref tmpWin);
                if (isOK)
                {
                    ch.TriggerWin = tmpWin;
                }
            }

            // A false result makes ReceiveSetting leave this channel out of the list, even though
            // ch is already partly filled.
            return isOK;
        }

        // dual ch : M720254
        private bool ReceiveDualChSetting(int mainChNo, int subChNo, out OsciChannel ch)
        {
            // Reads one half of a dual-channel module. The module string comes from the main-slot
            // prefix, and every other setting comes from the schannel prefix. Nothing after the
            // module query is read if that query fails.
            ch = new OsciChannel();
            ch.ChNo = mainChNo;
            ch.SubChNo = subChNo;

            string tmp = "";

            string pfxMain = string.Format(":channel{0}:", mainChNo);
            string pfx = string.Format(":channel{0}:schannel{1}:", mainChNo, subChNo);

            bool isOK = comm.QueryValue(pfxMain + "module?", out tmp);
            if (isOK)
            {
                ch.Module = tmp;
            }

            if (isOK)
            {
                isOK = comm.QueryValue(pfx + "label?", out tmp);
                if (isOK)
                {
                    ch.ChLabel = TMCTL.TMCTLComm.ExtractString(tmp);
                }
                if (isOK)
                {
                    int tmpCC = 1;
                    isOK = comm.QueryValue<int>(pfx + "display?", int.TryParse, ref tmpCC);
                    if (isOK)
                    {
                        ch.Visible = (tmpCC == 1);
                    }
                }
                if (isOK)
                {
                    CouplingMode tmpCD = CouplingMode.Dc;
                    isOK = comm.QueryValue<CouplingMode>(pfx + "coupling?", CouplingMode.TryParse, ref tmpCD);
                    if (isOK)
                    {
                        ch.Coupling = tmpCD;
                    }
                }

                if (isOK)
                {
                    // The probe is read only for the listed module strings, through the
                    // sub-channel prefix.
                    if (ch.Module == "M720254" || ch.Module == "M701250" || ch.Module == "M720256" || ch.Module == "M720250")
                    {
                        isOK = comm.QueryValue(pfx + "probe?", out tmp);
                        if (isOK)
                        {
                            ch.Probe = ConvertParamToProbe(tmp);
                        }
                    }
                }
                if (isOK)
                {
                    string tmpBW = "FULL";
                    isOK = comm.QueryValue(pfx + "BWIDTH?", out tmpBW);
                    if (isOK)
                    {
                        ch.BWidth = CalcBWidth(tmpBW);
                    }
                }
                if (isOK)
                {
                    double tmpRange = 1;
                    isOK = comm.QueryValue<double>(pfx + "vdiv?", double.TryParse, ref tmpRange);
                    if (isOK)
                    {
                        ch.Range = CalcRange(tmpRange);
                    }
                }
                if (isOK)
                {
                    string tmpMode = "OFF";
                    isOK = comm.QueryValue(pfx + "LScale:MODE?", out tmpMode);
                    if (isOK)
                    {
                        ch.ABModeOn = (tmpMode == "AXB");
                    }
                }
                if (isOK && ch.ABModeOn)
                {
                    double tmpA = 1;
                    isOK = comm.QueryValue(pfx + "LScale:AValue?", double.TryParse, ref tmpA);
                    if (isOK)
                    {
                        ch.A = tmpA;
                    }

                }
                if (isOK && ch.ABModeOn)
                {
                    double tmpB = 1;
                    isOK = comm.QueryValue(pfx + "LScale:BValue?", double.TryParse, ref tmpB);
                    if (isOK)
                    {
                        ch.B = tmpB;
                    }
                }
                // Unlike the single-slot reader, the unit is read only when AXB scaling is on.
                if (isOK && ch.ABModeOn)
                {
                    tmp = "";
                    isOK = comm.QueryValue(pfx + "LScale:Unit?", out tmp);
                    if (isOK && tmp.Length > 2)
                    {
                        ch.Unit = tmp.Substring(1, tmp.Length - 2);
                    }
                }
                if (isOK)
                {
                    double tmpGain = 1;
                    // Monitor gain and offset are addressed by both slot and sub-channel.
                    isOK = comm.QueryValue(string.Format(":MONITOR:GAIN:CHANNEL{0}:SCHANNEL{1}?", mainChNo, subChNo), double.TryParse, ref tmpGain);
                    if (isOK)
                    {
                        ch.Scale = tmpGain;
                    }
                }
                if (isOK)
                {
                    double tmpOffset = 0;
                    isOK = comm.QueryValue(string.Format(":MONITOR:OFFSET:CHANNEL{0}:SCHANNEL{1}?", mainChNo, subChNo), double.TryParse, ref tmpOffset);
                    if (isOK)
                    {
                        ch.Offset = tmpOffset;
                    }
                }
                if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
                {
                    MultiLogicType tmpLogic = MultiLogicType.Or;
                    isOK = comm.QueryValue<MultiLogicType>(":TRIGger:TYPE?", MultiLogicType.TryParse, ref tmpLogic);
                    if (isOK)
                    {
                        Device.LogicType = tmpLogic;
                    }
                }
                if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
                {
                    OrTriggerType tmpOr = OrTriggerType.Dont;
                    isOK = comm.QueryValue<OrTriggerType>(":TRIGGER:OR" + pfx + "condition?", OrTriggerType.TryParse, ref tmpOr);
                    if (isOK)
                    {
                        ch.OrTrigger = tmpOr;
                    }
                }
                if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
                {
                    AndTriggerType tmpAnd = AndTriggerType.Dont;
                    isOK = comm.QueryValue<AndTriggerType>(":TRIGGER:AND" + pfx + "condition?", AndTriggerType.TryParse, ref tmpAnd);
                    if (isOK)
                    {
                        ch.AndTrigger = tmpAnd;
                    }
                }
                if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
                {
                    double tmpHL = 0;
                    isOK = comm.QueryValue(":TRIGger:source" + pfx + "level?", double.TryParse, ref tmpHL);
                    if (isOK)
                    {
                        ch.TriggerLevel = tmpHL;
                    }
                }
                if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
                {
                    double tmpWin = 0;
                    isOK = comm.QueryValue(":TRIGger:source" + pfx + "width?", double.TryParse, ref tmpWin);
                    if (isOK)
                    {
                        ch.TriggerWin = tmpWin;
                    }
                }
            }

            return isOK;
        }


        // M701275 
        private bool ReceiveM701275ChSetting(int chNo, out OsciChannel ch)
        {
            // Reads a shorter set of fields for this module: label, module, display, coupling,
            // monitor gain and offset. Range, bandwidth, probe, scaling and trigger fields keep
            // their defaults. As in the single-slot reader, the label result is overwritten by the
            // module query result.
            ch = new OsciChannel();
            ch.ChNo = chNo;
            ch.SubChNo = 0;

            string tmp = "";

            string pfx = string.Format(":channel{0}:", chNo);

            bool isOK = comm.QueryValue(pfx + "label?", out tmp);
            if (isOK)
            {
                ch.ChLabel = TMCTL.TMCTLComm.ExtractString(tmp);
            }

            isOK = comm.QueryValue(pfx + "module?", out tmp);
            if (isOK)
            {
                ch.Module = tmp;
            }

            if (isOK)
            {
                int tmpCC = 1;
                isOK = comm.QueryValue<int>(pfx + "display?", int.TryParse, ref tmpCC);
                if (isOK)
                {
                    ch.Visible = (tmpCC == 1);
                }
            }
            if (isOK)
            {
                CouplingMode tmpCD = CouplingMode.Dc;
                isOK = comm.QueryValue<CouplingMode>(pfx + "coupling?", CouplingMode.TryParse, ref tmpCD);
                if (isOK)
                {
                    ch.Coupling = tmpCD;
                }
            }
            if (isOK)
            {
                double tmpGain = 1;
                isOK = comm.QueryValue(string.Format(":MONITOR:GAIN:CHANNEL{0}?", chNo), double.TryParse, ref tmpGain);
                if (isOK)
                {
                    ch.Scale = tmpGain;
                }
            }
            if (isOK)
            {
                double tmpOffset = 0;
                isOK = comm.QueryValue(string.Format(":MONITOR:OFFSET:CHANNEL{0}?", chNo), double.TryParse, ref tmpOffset);
                if (isOK)
                {
                    ch.Offset = tmpOffset;
                }
            }

            return isOK;
        }

        #endregion

        #region PRIVATE

        /// <summary>
        /// Writes one channel's settings in a fixed order and stops at the first failed send. It
        /// mirrors the readers: the schannel prefix is used when SubChNo is above 0, and the FREQ
        /// sub-trees for the same module string as in ReceiveSingleChSetting.
        /// </summary>
        private bool SendChSetting(OsciChannel ch)
        {
            string pfx;
            if (ch.SubChNo > 0)
            {
                pfx = string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
            }
            else
            {
                pfx = string.Format(":channel{0}:", ch.ChNo);
            }

            var msgPrefix = pfx;
            var pfxForChannel = pfx;
            if(ch.Module == "M720281")
            {
                msgPrefix = string.Format(":channel{0}:FREQ:", ch.ChNo);
                pfxForChannel = string.Format(":channel{0}:FREQ:INPUt:", ch.ChNo);
                
            }

            bool isOK = true;
            if (isOK)
            {
                // MakeParamString formats the label for the command line, the opposite of the
                // ExtractString call the readers use.
                isOK = comm.Send(pfx + "label " + TMCTL.TMCTLComm.MakeParamString(ch.ChLabel));
            }
            if (isOK)
            {
                int tmpCC = ch.Visible ? 1 : 0;
                isOK = comm.Send(pfx + "display " + tmpCC.ToString());
            }
            if (isOK)
            {
                isOK = comm.Send(pfxForChannel + "coupling " + ch.Coupling.ToString());
            }
            if (isOK)
            {
                isOK = comm.Send(pfxForChannel + "BWIDTH " + CMakeBWidth(ch.BWidth));
            }
            if (isOK)
            {
                // The probe is sent only for the listed module strings. Other modules send no
                // probe command.
                if (ch.Module == "M720254" || ch.Module == "M701260" || ch.Module == "M701250" || ch.Module == "M720250")
                {
                    string probe = ConvertProbeToParam(ch.Probe);
                    isOK = comm.Send(pfxForChannel + "probe " + probe);
                }
            }
            if (isOK)
            {
                // A zoom of 0.5 is sent to every channel before vdiv, whatever its stored
                // settings.
                isOK = comm.Send(msgPrefix + "zoom 0.5");
            }
            if (isOK)
            {
                // A range that converts to zero or less skips the vdiv command but does not count
                // as a failure.
                double div = CalcDiv(ch.Range);
                if (div > 0)
                {
                    isOK = comm.Send(msgPrefix + "vdiv " + div.ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            if (isOK)
            {
                if (ch.ABModeOn)
                {
                    isOK = comm.Send(msgPrefix + "LScale:MODE AXB");
                }
                else
                {
                    isOK = comm.Send(msgPrefix + "LScale:MODE OFF");
                }
            }
            if (isOK && ch.ABModeOn)
            {
                isOK = comm.Send(msgPrefix + "LScale:AValue " + ch.A.ToString("F3", CultureInfo.InvariantCulture));
            }
            if (isOK && ch.ABModeOn)
            {
                isOK = comm.Send(msgPrefix + "LScale:BValue " + ch.B.ToString("F3", CultureInfo.InvariantCulture));
            }
            if (isOK && ch.ABModeOn)
            {
                // The unit is wrapped in double quotes, matching the quote stripping done when it
                // is read back.
                isOK = comm.Send(msgPrefix + "LScale:Unit \"" + ch.Unit + "\"");
            }
            // Trigger conditions, level and width are sent only in Normal acquisition mode. Level
            // and width use invariant formatting.
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                isOK = comm.Send(":TRIGGER:OR" + pfx + "condition " + ch.OrTrigger.ToString());
            }
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                isOK = comm.Send(":TRIGGER:AND" + pfx + "condition " + ch.AndTrigger.ToString());
            }
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                isOK = comm.Send(":TRIGger:source" + pfx + "level " + ch.TriggerLevel.ToString(CultureInfo.InvariantCulture));
            }
            if (isOK && Device.AcquisitionMode == AcquisitionModeType.Normal)
            {
                isOK = comm.Send(":TRIGger:source" + pfx + "width " + ch.TriggerWin.ToString(CultureInfo.InvariantCulture));
            }
            return isOK;
        }

        /// <summary>
        /// Positive probe values are sent as plain integers. X1 and X10 map to "C1" and "C10", and
        /// every other zero or negative value maps to "C100".
        /// </summary>
        private static string ConvertProbeToParam(ProbeType probe)
        {
            string ret = "";
            if ((int)probe > 0)
            {
                ret = ((int)probe).ToString();
            }
            else if (probe == ProbeType.X1)
            {
                ret = "C1";
            }
            else if (probe == ProbeType.X10)
            {
                ret = "C10";
            }
            else
            {
                ret = "C100";
            }
            return ret;
        }

        /// <summary>
        /// Reverses ConvertProbeToParam: a "C" prefix gives the negated number, so "C10" becomes
        /// -10, and a bare number keeps its sign, so "10" becomes 10. Text that does not parse
        /// gives 0.
        /// </summary>
        private static ProbeType ConvertParamToProbe(string param)
        {
            int probe = 0;
            if (param.StartsWith("C"))
            {
                if (int.TryParse(param.Substring(1, param.Length - 1), out probe))
                {
                    probe = -probe;
                }
            }
            else
            {
                int.TryParse(param, out probe);
            }
            return (ProbeType)probe;
        }

        /// <summary>
        /// True as soon as one channel has a trigger condition other than Dont for the logic type
        /// in Device. An empty channel list gives false.
        /// </summary>
        private bool CheckTriggerSettingReady()
        {
            bool isReady = false;

            for (int i = 0; i < Device.Channels.Count && !isReady; i++)
            {
                if (Device.LogicType == MultiLogicType.Or)
                {
                    isReady = (Device.Channels[i].OrTrigger != OrTriggerType.Dont);
                }
                else
                {
                    isReady = (Device.Channels[i].AndTrigger != AndTriggerType.Dont);
                }
            }
            return isReady;
        }

        /// <summary>
        /// Same register as GetStatusCondition, read as an unsigned 16-bit value for GetDevStatus.
        /// </summary>
        private bool GetDevStatusCode(out ushort statusCondCode)
        {
            statusCondCode = 0;
            return comm.QueryValue(":STATus:CONDition?", ushort.TryParse, ref statusCondCode);
        }

        /// <summary>
        /// Scales volts per division by 10000 and truncates. For example, 0.05 gives 500 and 0.2
        /// gives 2000. Binary rounding can make the truncation come out one lower than expected.
        /// </summary>
        private RangeType CalcRange(double div)
        {
            return (RangeType)(int)(div * 10000);
        }
        /// <summary>
        /// Inverse of CalcRange: 2000 gives 0.2 and 500 gives 0.05. SendChCmd and SendChSetting
        /// format the result with three decimals.
        /// </summary>
        private double CalcDiv(RangeType range)
        {
            return (int)range / 10000.0;
        }
        /// <summary>
        /// Joins slot and sub-channel with a comma, such as "3,2", or returns just the slot, such
        /// as "3", when subChNo is 0 or less.
        /// </summary>
        private string MakeChNoParam(int chNo, int subChNo)
        {
            string chNoParam = "";
            if (subChNo > 0)
            {
                chNoParam = string.Format("{0},{1}", chNo, subChNo);
            }
            else
            {
                chNoParam = chNo.ToString();
            }
            return chNoParam;
        }

        private int CalcBWidth(string strBWidth)
        {

            int ret = 0;

            if (strBWidth == "FULL")
            {
                ret = 0;
            }
            else
            {
                // Invariant parsing keeps a reply such as "40" or "5E+3" independent of locale,
                // giving 40000 and 5000000. Text that is not a number throws FormatException.
                ret = (int)(Convert.ToDouble(strBWidth, CultureInfo.InvariantCulture) * 1000);
            }

            return ret;
        }

        /// <summary>
        /// 0 means FULL. Any other value is divided by 1000 to undo CalcBWidth's scaling, and the
        /// unit string is then picked by range.
        /// </summary>
        private string CMakeBWidth(int bWidth)
        {
            string ret = "FULL";

            if (bWidth == 0)
            {
                ret = "FULL";
            }
            else
            {
                double value = 0.0;
                string unit = "Hz";

                // Reverses CalcBWidth and picks a unit by magnitude. 40000 gives "40Hz", 5000000
                // gives "5kHz" and 2000000000 gives "2MHz", with '.' as the decimal separator.
                if (bWidth < 1000000)
                {
                    value = bWidth / 1000.0;
                    unit = "Hz";
                }
                else if (bWidth >= 1000000 && bWidth < 1000000000)
                {
                    value = bWidth / 1000000.0;
                    unit = "kHz";
                }
                else if (bWidth >= 1000000000)
                {
                    value = bWidth / 1000000000.0;
                    unit = "MHz";
                }
                ret = value.ToString(CultureInfo.InvariantCulture) + unit;
            }
            return ret;
        }

        /// <summary>
        /// Tests bit i of the condition value. For example, i = 12 gives a mask of 4096, so a
        /// condition of 4097 reports true for bits 0 and 12.
        /// </summary>
        private bool GetConditionBit(int condition, int i)
        {
            int mask = (int)(Math.Pow(2, i));
            return ((condition & mask) == mask);
        }


        #endregion
    }


}
