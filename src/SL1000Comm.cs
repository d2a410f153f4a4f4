/*
 * Drives an oscilloscope-style device over a TMCTLComm connection by sending text commands and
 * parsing their replies. Open connects, changes the reply format, stops acquisition and reads
 * identity fields into Device. Close turns headers back on and drops the connection. Many other
 * methods use comm without a null check, so they need a successful Open first. ReceiveSetting
 * pulls device and per-channel settings into Device, and SendInitSetting and SendSetting push
 * Device back out, so the OsciDevice object is the state shared between reading, editing and
 * writing. Acquisition, recording, latch and raw-data methods are thin command wrappers that
 * return the send or query result.
 */
using MelviRix.TMCTL;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelviRix.Osci
{
    public class SL1000Comm : IOsciDeviceComm
    {
        /// <summary>
        /// The single connection behind every command; null before Open and after Close, which the
        /// acquisition, recording and LCD methods check before use.
        /// </summary>
        TMCTLComm comm;

        /// <summary>
        /// Holds the settings that ReceiveSetting fills and that SendInitSetting and SendSetting
        /// send; callers edit it between those calls.
        /// </summary>
        public OsciDevice Device { get; set; }

        public SL1000Comm()
        {
            // There is no connection until Open succeeds.
            comm = null;

            // These defaults are what SendInitSetting sends if it is called before any
            // ReceiveSetting overwrites them.
            Device = new OsciDevice { SampleRate = 100000, RecordTime = (long)CommonDevParams.RecordTime850, PreTrigger = 10.0, LogicType = MultiLogicType.OR };
            // Channels starts empty, so SendSetting sends only the device-level part and
            // CheckTriggerSettingReady returns false until channels are read or added.
            Device.Channels = new List<OsciChannel>();
        }

        public bool Open(string host)
        {
            comm = new TMCTLComm();
            // The predicate accepts model strings starting with 720120, the same prefix checked in
            // the *IDN? reply below.
            bool bRet = comm.Open(host, 8, modelStr => modelStr.StartsWith("720120"));
            if (bRet)
            {
                // Replies are parsed in this class as bare values, such as module? compared
                // directly with NOMODULE, which relies on the header and verbose settings sent
                // here; the results of these three sends are not checked.
                comm.Send("communicate:header off");
                comm.Send("communicate:verbose on");
                // Any running acquisition is stopped, so the session starts from a stopped device.
                comm.Send(":STOP");


                bRet = comm.Send("*IDN?");
                if (bRet)
                {
                    string recvBuf = "";
                    // bRet becomes the receive result, but the reply is parsed either way; an
                    // empty reply splits into one field, fails the length check and leaves Device
                    // untouched.
                    bRet = comm.Receive(ref recvBuf);
                    // The *IDN? reply is comma-separated, with the model in field 1, the serial
                    // number in field 2 and the firmware in field 3; the newline is removed first
                    // so it does not end up in the last field.
                    string[] recvBufSplit = recvBuf.Replace("\n", "").Split(new char[] { ',' });
                    if (recvBufSplit.Length >= 4)
                    {
                        // DevModel is set only for the expected model prefix, while any reply with
                        // four or more fields still sets SerialNo and FirmVersion.
                        if (recvBufSplit[1].StartsWith("720120"))
                        {
                            Device.DevModel = "SL1000";
                        }

                        Device.SerialNo = recvBufSplit[2];
                        // Substring(1) drops the first character of the firmware field.
                        Device.FirmVersion = recvBufSplit[3].Substring(1);
                    }
                }



            }

            // True only when the connection opened and *IDN? was both sent and answered; the three
            // setup sends do not affect it.
            return bRet;
        }
        public void Close()
        {
            // Calling Close on an object that was never opened, or already closed, does nothing.
            if (comm != null)
            {

                // Turns headers back on after Open turned them off.
                comm.Send("communicate:header on");
                comm.Send("communicate:verbose on");

                comm.Close();

                // With comm null, StartAcq, StopAcq, StartRec and StopRec return false, and the
                // LCD methods open their own temporary connection.
                comm = null;
            }
        }

        public DateTime GetDeviceTime()
        {
            // Local time is the result whenever the device time can't be read.
            DateTime dt = DateTime.Now;
            string recvbuf1 = "";
            string recvbuf2 = "";

            //Get Date 
            bool bRet = comm.Send(":system:clock:date?");
            // Date and time are asked in two separate exchanges, and each step runs only if the
            // one before it succeeded.
            if (bRet)
            {
                bRet = comm.Receive(ref recvbuf1);
            }

            //Get Time 
            if (bRet)
            {
                bRet = comm.Send(":system:clock:time?");
            }
            if (bRet)
            {
                bRet = comm.Receive(ref recvbuf2);
            }

            if (bRet)
            {
                // If either string is missing or fails to parse, dt keeps the local time set above,
                // as when a send or receive fails.
                DateTime devTime;
                // ExtractString is applied to each reply, the two parts are joined with a space
                // and the whole is parsed under the current culture's rules.
                if (DateTime.TryParse(TMCTLComm.ExtractString(recvbuf1) + " " + TMCTLComm.ExtractString(recvbuf2), out devTime))
                {
                    dt = devTime;
                }
            }

            return dt;


        }

        public bool SaveData()
        {
            // *WAI, the IEEE 488.2 wait command, holds later commands until the save completes;
            // the return value is only the send result.
            return comm.Send(":FILE:SAVE:binary;*WAI;");
        }

        public bool SetRecordToHD()
        {
            return comm.Send(":ACQuire:RTOut:MODE HD");
        }


        /// <summary>
        /// Sends one DISPlay command per channel, all shows first and then all hides, so a channel
        /// in both lists ends up hidden.
        /// </summary>
        public bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels)
        {
            bool ret = true;
            foreach (var ch in showCHannels)
            {
                string sndParam = "";
                // A positive SubChNo addresses a sub-channel: ChNo 3 with SubChNo 2 gives
                // :channel3:schannel2:DISPlay 1, while SubChNo 0 gives :channel3:DISPlay 1.
                if (ch.SubChNo > 0)
                {
                    sndParam = string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
                }
                else
                {
                    sndParam = string.Format(":channel{0}:", ch.ChNo);
                }

                comm.Send(sndParam + "DISPlay 1");
            }

            foreach (var ch in hideCHannels)
            {
                string sndParam = "";
                if (ch.SubChNo > 0)
                {
                    sndParam = string.Format(":channel{0}:schannel{1}:", ch.ChNo, ch.SubChNo);
                }
                else
                {
                    sndParam = string.Format(":channel{0}:", ch.ChNo);
                }

                comm.Send(sndParam + "DISPlay 0");
            }


            return ret;
        }


        /// <summary>
        /// Reads device-level settings, then scans slots 1 to 16 and rebuilds Device.Channels from
        /// the slots that hold a module. Each query runs only while bRet is true, so the first
        /// failed required query skips all later queries, ends the scan and makes the result false.
        /// </summary>
        public bool ReceiveSetting()
        {
            bool bRet = true;

            //Acquisition Mode Query
            AcquisitionModeType modeType = AcquisitionModeType.Schedule;
            // Mode, record length and sample rate are required: if any of them fails, bRet becomes
            // false and the remaining device queries and the whole channel scan are skipped.
            if (bRet && comm.QueryValue(":acquire:mmode?", Enum.TryParse<AcquisitionModeType>, ref modeType))
            {
                Device.AcquisitionMode = modeType;
            }
            else
                bRet = false;

            //Record time Query
            double recordTime = 1;
            if (bRet && comm.QueryValue(":acquire:rlength?", double.TryParse, ref recordTime))
            {
                // Record length and sample rate are parsed as double and truncated to long, so a
                // reply of 1.5E+5 stores 150000.
                Device.RecordTime = (long)recordTime;
            }
            else
                bRet = false;


            //Sample rate Query
            double dSampleRate = 1;
            if (bRet && comm.QueryValue(":timebase:srate?", double.TryParse, ref dSampleRate))
            {
                Device.SampleRate = (long)dSampleRate;
            }
            else
                bRet = false;



            //Device Pre Trigger
            double dPreTrigger = 10;
            // Pre-trigger is optional: when it fails, PreTrigger keeps its value and bRet is
            // unchanged, so the channel scan still runs.
            if (bRet && comm.QueryValue(":TRIGGER:POSITION?", double.TryParse, ref dPreTrigger))
            {
                Device.PreTrigger = dPreTrigger;
            }


            //Channel info clear
            Device.Channels.Clear();

            // Channels is cleared before the scan even when a required query failed, which leaves
            // it empty in that case; the loop condition stops the scan at the first failed query.
            for (int ch = 1; ch <= 16 && bRet; ch++)
            {
                string recvBuf = "";
                string pfx = string.Format(":channel{0}:", ch);

                bRet = comm.QueryValue(pfx + "module?", out recvBuf);
                // An exact NOMODULE reply marks an empty slot, which adds no channel; any other
                // reply counts as a module and becomes the channel's Module.
                if (bRet && recvBuf != "NOMODULE")//CH exist
                {
                    OsciChannel newOsciCh = new OsciChannel();
                    newOsciCh.ChNo = ch;
                    newOsciCh.Module = recvBuf;


                    bRet = comm.QueryValue(pfx + "label?", out recvBuf);
                    if (bRet)
                    {
                        newOsciCh.ChLabel = TMCTLComm.ExtractString(recvBuf);
                    }

                    //ch visible
                    if (bRet)
                    {
                        int nDisp = 1;
                        bRet = comm.QueryValue(pfx + "display?", int.TryParse, ref nDisp);
                        if (bRet)
                        {
                            // Only a reply of 1 counts as visible; any other integer marks the
                            // channel hidden.
                            newOsciCh.Visible = (nDisp == 1);
                        }
                    }

                    //ch coupling
                    if (bRet)
                    {
                        CouplingMode coupling = CouplingMode.DC1M;
                        bRet = comm.QueryValue(pfx + "coupling?", Enum.TryParse<CouplingMode>, ref coupling);
                        if (bRet)
                        {
                            newOsciCh.Coupling = coupling;
                        }
                    }

                    //ch Probe
                    if (bRet)
                    {
                        bRet = comm.QueryValue(pfx + "probe?", out recvBuf);
                        if (bRet)
                        {
                            newOsciCh.Probe = ConvertParamToProbe(recvBuf);
                        }
                    }


                    //ch Range
                    if (bRet)
                    {
                        // The probe is set before the range so that CalcRange receives the value
                        // just read.
                        Double dDivRange = 1;
                        bRet = comm.QueryValue(pfx + "vdiv?", double.TryParse, ref dDivRange);
                        if (bRet)
                        {
                            // vdiv is stored as a RangeType by scaling it by 10000, so 0.5 becomes
                            // 5000.
                            newOsciCh.Range = CalcRange(dDivRange, newOsciCh.Probe);
                        }
                    }

                    if (bRet)
                    {
                        string strAxb = "OFF";
                        bRet = comm.QueryValue(pfx + "LScale:MODE?", out strAxb);
                        if (bRet)
                        {
                            // ABModeOn is true only for an exact AXB reply. A, B and Unit are
                            // queried only in that mode and otherwise keep OsciChannel's values.
                            newOsciCh.ABModeOn = (strAxb == "AXB");
                        }
                    }

                    if (bRet && newOsciCh.ABModeOn)
                    {
                        Double logicAVal = 1;
                        bRet = comm.QueryValue(pfx + "LScale:AValue?", Double.TryParse, ref logicAVal);
                        if (bRet)
                        {
                            newOsciCh.A = logicAVal;
                        }
                    }

                    if (bRet && newOsciCh.ABModeOn)
                    {
                        Double logicBVal = 1;
                        bRet = comm.QueryValue(pfx + "LScale:BValue?", Double.TryParse, ref logicBVal);
                        if (bRet)
                        {
                            newOsciCh.B = logicBVal;
                        }
                    }

                    if (bRet && newOsciCh.ABModeOn)
                    {
                        string logicStr = "";
                        bRet = comm.QueryValue(pfx + "LScale:Unit?", out logicStr);
                        // The reply comes in double quotes, so "mV" in quotes becomes mV; a reply
                        // of two characters or fewer, such as an empty quoted string, leaves Unit
                        // unchanged.
                        if (bRet && logicStr.Length > 2)
                        {
                            newOsciCh.Unit = logicStr.Substring(1, logicStr.Length - 2); //Cut out the double quotes
                        }
                    }


                    //ch Scale
                    if (bRet)
                    {
                        Double scaleFactor = 1;
                        // Gain and offset come from the :MONITOR subtree, which is addressed by
                        // channel number rather than by the :channelN: prefix.
                        bRet = comm.QueryValue(String.Format(":MONITOR:GAIN:CHANNEL{0}?", ch), Double.TryParse, ref scaleFactor);
                        if (bRet)
                        {
                            newOsciCh.Scale = scaleFactor;
                        }
                    }


                    //ch Offset
                    if (bRet)
                    {
                        Double offSetVal = 0;
                        bRet = comm.QueryValue(String.Format(":MONITOR:OFFSET:CHANNEL{0}?", ch), Double.TryParse, ref offSetVal);
                        if (bRet)
                        {
                            newOsciCh.Offset = offSetVal;
                        }
                    }

                    //Trigger type
                    if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                    {
                        // The trigger queries below run only in Schedule acquisition mode; in
                        // other modes the channel keeps OsciChannel's trigger values and
                        // Device.LogicType is not read.
                        MultiLogicType logicType = MultiLogicType.OR;
                        // The trigger type is device-wide but is queried once for each present
                        // channel, and each read overwrites Device.LogicType.
                        bRet = comm.QueryValue(":TRIGger:TYPE?", Enum.TryParse<MultiLogicType>, ref logicType);
                        if (bRet)
                        {
                            Device.LogicType = logicType;
                        }
                    }

                    //OR Trigger
                    if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                    {
                        OrTriggerType orTrigType = OrTriggerType.Nothing;
                        // The :channelN: prefix is nested into the trigger path, so channel 2
                        // queries :TRIGGER:OR:channel2:condition?.
                        bRet = comm.QueryValue(":TRIGGER:OR" + pfx + "condition?", Enum.TryParse<OrTriggerType>, ref orTrigType);
                        if (bRet)
                        {
                            newOsciCh.OrTrigger = orTrigType;
                        }
                    }

                    //AND Trigger
                    if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                    {
                        AndTriggerType andTrigType = AndTriggerType.Off;
                        bRet = comm.QueryValue(":TRIGGER:AND" + pfx + "condition?", Enum.TryParse<AndTriggerType>, ref andTrigType);
                        if (bRet)
                        {
                            newOsciCh.AndTrigger = andTrigType;
                        }
                    }

                    //trigger level
                    if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                    {
                        double trigLevel = 0;
                        bRet = comm.QueryValue(":TRIGger:source" + pfx + "level?", double.TryParse, ref trigLevel);
                        if (bRet)
                        {
                            newOsciCh.TriggerLevel = trigLevel;
                        }
                    }

                    //trigger win
                    if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                    {
                        double trigWin = 0;
                        bRet = comm.QueryValue(":TRIGger:source" + pfx + "width?", double.TryParse, ref trigWin);
                        if (bRet)
                        {
                            newOsciCh.TriggerWin = trigWin;
                        }
                    }

                    //Add CH Info
                    Device.Channels.Add(newOsciCh);
                }
            }

            // A channel whose queries failed part way is still added with the fields read so far
            // and the loop then ends, so when this returns false the last entry may be partial.
            return bRet;
        }



        /// <summary>
        /// Same as ReceiveSetting, except that present modules not listed in allowedModel go to
        /// NotAllowedChannels with only ChNo and Module set. Both lists are rebuilt on each call.
        /// </summary>
        public bool ReceiveSetting(string[] allowedModel)
        {
            bool bRet = true;

            //Acquisition Mode Query
            AcquisitionModeType modeType = AcquisitionModeType.Schedule;
            if (bRet && comm.QueryValue(":acquire:mmode?", Enum.TryParse<AcquisitionModeType>, ref modeType))
            {
                Device.AcquisitionMode = modeType;
            }
            else
                bRet = false;

            //Record time Query
            double recordTime = 1;
            if (bRet && comm.QueryValue(":acquire:rlength?", double.TryParse, ref recordTime))
            {
                Device.RecordTime = (long)recordTime;
            }
            else
                bRet = false;


            //Sample rate Query
            double dSampleRate = 1;
            if (bRet && comm.QueryValue(":timebase:srate?", double.TryParse, ref dSampleRate))
            {
                Device.SampleRate = (long)dSampleRate;
            }
            else
                bRet = false;



            //Device Pre Trigger
            double dPreTrigger = 10;
            if (bRet && comm.QueryValue(":TRIGGER:POSITION?", double.TryParse, ref dPreTrigger))
            {
                Device.PreTrigger = dPreTrigger;
            }


            //Channel info clear
            Device.Channels.Clear();
            // NotAllowedChannels is cleared together with Channels, including when a required
            // device query failed.
            Device.NotAllowedChannels.Clear();

            for (int ch = 1; ch <= 16 && bRet; ch++)
            {
                string recvBuf = "";
                string pfx = string.Format(":channel{0}:", ch);

                bRet = comm.QueryValue(pfx + "module?", out recvBuf);
                if (bRet && recvBuf != "NOMODULE")//CH exist
                {
                    bool moduleAllowed = false;
                    // Module names are compared exactly and case-sensitively; with an empty
                    // allowedModel every present module goes to NotAllowedChannels.
                    foreach (string model in allowedModel)
                    {
                        if (model == recvBuf)
                        {
                            moduleAllowed = true;
                            break;
                        }
                    }

                    if (moduleAllowed)
                    {
                        OsciChannel newOsciCh = new OsciChannel();
                        newOsciCh.ChNo = ch;
                        newOsciCh.Module = recvBuf;


                        bRet = comm.QueryValue(pfx + "label?", out recvBuf);
                        if (bRet)
                        {
                            newOsciCh.ChLabel = TMCTLComm.ExtractString(recvBuf);
                        }

                        //ch visible
                        if (bRet)
                        {
                            int nDisp = 1;
                            bRet = comm.QueryValue(pfx + "display?", int.TryParse, ref nDisp);
                            if (bRet)
                            {
                                newOsciCh.Visible = (nDisp == 1);
                            }
                        }

                        //ch coupling
                        if (bRet)
                        {
                            CouplingMode coupling = CouplingMode.DC1M;
                            bRet = comm.QueryValue(pfx + "coupling?", Enum.TryParse<CouplingMode>, ref coupling);
                            if (bRet)
                            {
                                newOsciCh.Coupling = coupling;
                            }
                        }

                        //ch Probe
                        if (bRet)
                        {
                            bRet = comm.QueryValue(pfx + "probe?", out recvBuf);
                            if (bRet)
                            {
                                newOsciCh.Probe = ConvertParamToProbe(recvBuf);
                            }
                        }


                        //ch Range
                        if (bRet)
                        {
                            Double dDivRange = 1;
                            bRet = comm.QueryValue(pfx + "vdiv?", double.TryParse, ref dDivRange);
                            if (bRet)
                            {
                                newOsciCh.Range = CalcRange(dDivRange, newOsciCh.Probe);
                            }
                        }

                        if (bRet)
                        {
                            string strAxb = "OFF";
                            bRet = comm.QueryValue(pfx + "LScale:MODE?", out strAxb);
                            if (bRet)
                            {
                                newOsciCh.ABModeOn = (strAxb == "AXB");
                            }
                        }

                        if (bRet && newOsciCh.ABModeOn)
                        {
                            Double logicAVal = 1;
                            bRet = comm.QueryValue(pfx + "LScale:AValue?", Double.TryParse, ref logicAVal);
                            if (bRet)
                            {
                                newOsciCh.A = logicAVal;
                            }
                        }

                        if (bRet && newOsciCh.ABModeOn)
                        {
                            Double logicBVal = 1;
                            bRet = comm.QueryValue(pfx + "LScale:BValue?", Double.TryParse, ref logicBVal);
                            if (bRet)
                            {
                                newOsciCh.B = logicBVal;
                            }
                        }

                        if (bRet && newOsciCh.ABModeOn)
                        {
                            string logicStr = "";
                            bRet = comm.QueryValue(pfx + "LScale:Unit?", out logicStr);
                            if (bRet && logicStr.Length > 2)
                            {
                                newOsciCh.Unit = logicStr.Substring(1, logicStr.Length - 2); //Cut out the double quotes
                            }
                        }


                        //ch Scale
                        if (bRet)
                        {
                            Double scaleFactor = 1;
                            bRet = comm.QueryValue(String.Format(":MONITOR:GAIN:CHANNEL{0}?", ch), Double.TryParse, ref scaleFactor);
                            if (bRet)
                            {
                                newOsciCh.Scale = scaleFactor;
                            }
                        }


                        //ch Offset
                        if (bRet)
                        {
                            Double offSetVal = 0;
                            bRet = comm.QueryValue(String.Format(":MONITOR:OFFSET:CHANNEL{0}?", ch), Double.TryParse, ref offSetVal);
                            if (bRet)
                            {
                                newOsciCh.Offset = offSetVal;
                            }
                        }

                        //Trigger type
                        if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                        {
                            MultiLogicType logicType = MultiLogicType.OR;
                            bRet = comm.QueryValue(":TRIGger:TYPE?", Enum.TryParse<MultiLogicType>, ref logicType);
                            if (bRet)
                            {
                                Device.LogicType = logicType;
                            }
                        }

                        //OR Trigger
                        if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                        {
                            OrTriggerType orTrigType = OrTriggerType.Nothing;
                            bRet = comm.QueryValue(":TRIGGER:OR" + pfx + "condition?", Enum.TryParse<OrTriggerType>, ref orTrigType);
                            if (bRet)
                            {
                                newOsciCh.OrTrigger = orTrigType;
                            }
                        }

                        //AND Trigger
                        if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                        {
                            AndTriggerType andTrigType = AndTriggerType.Off;
                            bRet = comm.QueryValue(":TRIGGER:AND" + pfx + "condition?", Enum.TryParse<AndTriggerType>, ref andTrigType);
                            if (bRet)
                            {
                                newOsciCh.AndTrigger = andTrigType;
                            }
                        }

                        //trigger level
                        if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                        {
                            double trigLevel = 0;
                            bRet = comm.QueryValue(":TRIGger:source" + pfx + "level?", double.TryParse, ref trigLevel);
                            if (bRet)
                            {
                                newOsciCh.TriggerLevel = trigLevel;
                            }
                        }

                        //trigger win
                        if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                        {
                            double trigWin = 0;
                            bRet = comm.QueryValue(":TRIGger:source" + pfx + "width?", double.TryParse, ref trigWin);
                            if (bRet)
                            {
                                newOsciCh.TriggerWin = trigWin;
                            }
                        }

                        //Add CH Info
                        Device.Channels.Add(newOsciCh);
                    }
                    else
                    {
                        // No further queries are made for a rejected module, so it costs one
                        // exchange and never makes bRet false.
                        OsciChannel newOsciCh = new OsciChannel();
                        newOsciCh.ChNo = ch;
                        newOsciCh.SubChNo = 0;
                        newOsciCh.Module = recvBuf;

                        Device.NotAllowedChannels.Add(newOsciCh);
                    }
                }
            }

            // Rejected modules never make the result false; only a failed required or channel
            // query does.
            return bRet;
        }



        /// <summary>
        /// Sends device-level settings in a fixed order, each only if the previous send succeeded.
        /// Trigger commands go out only in Schedule mode, and the trigger mode depends on
        /// Device.Channels, so the channels' trigger conditions must already be set in Device when
        /// this is called.
        /// </summary>
        public bool SendInitSetting()
        {
            // Enum values are sent by name, the same names that ReceiveSetting parses back with
            // Enum.TryParse.
            bool bRet = comm.Send(":acquire:mmode " + Device.AcquisitionMode.ToString());

            if (bRet)
                bRet = comm.Send(":acquire:rlength " + Device.RecordTime.ToString());

            if (bRet)
                bRet = comm.Send(":timebase:srate " + Device.SampleRate.ToString());

            // Sets least-significant-byte-first order for the device's binary data output.
            if (bRet)
                bRet = comm.Send(":DATa:BYTeorder LSBFirst;");


            if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
            {
                // SINGle is chosen when at least one channel has a trigger condition set;
                // otherwise, and also when there are no channels, ONSTart is chosen.
                if (CheckTriggerSettingReady())
                {
                    bRet = comm.Send(":TRIGger:MODE SINGle");
                }
                else
                {
                    bRet = comm.Send(":TRIGger:MODE ONSTart");
                }
            }

            // Type and pre-trigger are sent only in Schedule mode; PreTrigger uses one decimal and
            // the invariant culture, so 12.34 is sent as 12.3 and a comma separator never reaches
            // the device.
            if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                bRet = comm.Send(":TRIGger:TYPE " + Device.LogicType.ToString());

            //Trigger pre-position


            if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                bRet = comm.Send(":TRIGGER:POSITION " + Device.PreTrigger.ToString("F1", CultureInfo.InvariantCulture));

            return bRet;
        }


        /// <summary>
        /// Sends the device-level settings, then each channel in list order; the first failed send
        /// skips every later send, ends the loop and makes the result false.
        /// </summary>
        public bool SendSetting()
        {
            bool bRet = SendInitSetting();

            for (int i = 0; i < Device.Channels.Count && bRet; i++)
            {
                OsciChannel ch = Device.Channels[i];

                string chnoStr = String.Format(":channel{0}:", ch.ChNo);


                //ch Caption
                if (bRet)
                    bRet = comm.Send(chnoStr + "label " + TMCTLComm.MakeParamString(ch.ChLabel));

                //ch display
                if (bRet)
                {
                    // Visible is sent as 1 or 0, which matches how ReceiveSetting reads display?.
                    var bVisible = ch.Visible ? 1 : 0;
                    bRet = comm.Send(chnoStr + "display " + bVisible.ToString());
                }

                //ch coupling
                if (bRet)
                    bRet = comm.Send(chnoStr + "coupling " + ch.Coupling.ToString());

                //ch probe
                if (bRet)
                {
                    // ConvertProbeToParam produces the text form that ConvertParamToProbe reads
                    // back.
                    string probeParam = ConvertProbeToParam(ch.Probe);
                    bRet = comm.Send(chnoStr + "probe " + probeParam);
                }

                //ch vdiv
                if (bRet)
                {
                    // CalcDiv reverses CalcRange: a RangeType of 5000 becomes 0.5 and is sent as
                    // 0.500 in the invariant culture.
                    Double dDiv = CalcDiv(ch.Range, ch.Probe);
                    bRet = comm.Send(chnoStr + "vdiv " + dDiv.ToString("F3", CultureInfo.InvariantCulture));
                }



                if (bRet)
                {
                    // The LScale mode is sent in both cases, so clearing ABModeOn switches the
                    // device back to OFF; A, B and Unit are sent only when it is on.
                    if (ch.ABModeOn)
                    {
                        bRet = comm.Send(chnoStr + "LScale:MODE AXB");
                    }
                    else
                    {
                        bRet = comm.Send(chnoStr + "LScale:MODE OFF");
                    }
                }

                // A and B are sent with three decimals, so 1.23456 becomes 1.235.
                if (bRet && ch.ABModeOn)
                    bRet = comm.Send(chnoStr + "LScale:AValue " + ch.A.ToString("F3", CultureInfo.InvariantCulture));

                if (bRet && ch.ABModeOn)
                    bRet = comm.Send(chnoStr + "LScale:BValue " + ch.B.ToString("F3", CultureInfo.InvariantCulture));

                // Unit is sent in double quotes with any quotes inside it removed; a null Unit
                // sends an empty quoted string.
                if (bRet && ch.ABModeOn)
                    bRet = comm.Send(chnoStr + "LScale:Unit \"" + (ch.Unit ?? "").Replace("\"", "") + "\"");



                //OR Trigger
                if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                    bRet = comm.Send(":TRIGGER:OR" + chnoStr + "condition " + ch.OrTrigger.ToString());

                //AND Trigger
                if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                    bRet = comm.Send(":TRIGGER:AND" + chnoStr + "condition " + ch.AndTrigger.ToString());

                //Trigger level
                if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                    bRet = comm.Send(":TRIGger:source" + chnoStr + "level " + ch.TriggerLevel.ToString(CultureInfo.InvariantCulture));

                //Trigger win
                if (bRet && Device.AcquisitionMode == AcquisitionModeType.Schedule)
                    bRet = comm.Send(":TRIGger:source" + chnoStr + "width " + ch.TriggerWin.ToString(CultureInfo.InvariantCulture));

            }

            return bRet;
        }



        //SL1000 testcommand
        public bool TestCommand(string cmd, out string buf)
        {
            // Intended for commands that return a reply; buf starts empty and is filled only when
            // the send succeeded.
            buf = "";

            //Send
            bool bRet = comm.Send(cmd);

            //Read
            if (bRet)
            {
                bRet = comm.Receive(ref buf);
            }

            return bRet;
        }


        public bool TestSendCommand(string cmd)
        {
            // Sends without reading any reply, for commands that return nothing.
            return comm.Send(cmd);
        }


        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            // Both outputs stay false when the status query fails.
            isAcq = false;
            isRec = false;

            bool ret = false;

            ushort statusCondCode = 0;
            if (GetDevStatusCode(out statusCondCode))
            {
                // Bit 0 of the condition code is read as acquiring and bit 1 as recording, so a
                // code of 3 sets both and a code of 2 sets only isRec.
                isAcq = ((statusCondCode & 0x01) == 1);
                isRec = ((statusCondCode & 0x02) == 2);
                ret = true;
            }

            return ret;
        }



        public bool StartAcq(bool isReadDevSampleRate = true)
        {
            // Returns false without sending when no connection is open; StopAcq, StartRec and
            // StopRec do the same.
            if (comm == null)
                return false;

            return comm.Send(":STARt");
        }


        public bool StopAcq()
        {
            if (comm == null)
                return false;

            return comm.Send(":STOP");
        }


        public bool StartRec()
        {
            if (comm == null)
                return false;

            // The MRECord commands start and stop recording separately from the :STARt and :STOP
            // acquisition commands.
            return comm.Send(":MRECord:STARt");
        }


        public bool StopRec()
        {
            if (comm == null)
                return false;

            return comm.Send(":MRECord:STOP");
        }


        /// <summary>
        /// Uses the open connection if there is one. Otherwise it opens a temporary connection with
        /// the same model filter as Open, sends the command and closes that connection again,
        /// leaving comm null.
        /// </summary>
        public bool TurnLcdOn(string host)
        {
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 1");
            }
            else
            {
                TMCTLComm comm2 = new TMCTLComm();
                bool bRet = comm2.Open(host, 8, modelStr => modelStr.StartsWith("720120"));
                if (bRet)
                {
                    bRet = comm2.Send(":SYSTem:LCD:MODE 1");
                }
                // Close runs whether or not the temporary open succeeded.
                comm2.Close();

                return bRet;
            }
        }

        /// <summary>
        /// Mirrors TurnLcdOn, sending LCD mode 0 instead of 1.
        /// </summary>
        public bool TurnLcdOff(string host)
        {
            if (comm != null)
            {
                return comm.Send(":SYSTem:LCD:MODE 0");
            }
            else
            {
                TMCTLComm comm2 = new TMCTLComm();
                bool bRet = comm2.Open(host, 8, modelStr => modelStr.StartsWith("720120"));
                if (bRet)
                {
                    bRet = comm2.Send(":SYSTem:LCD:MODE 0");
                }
                comm2.Close();

                return bRet;
            }
        }


        public bool GetAcqStartTime(out DateTime startTime)
        {
            startTime = DateTime.MinValue;
            // The reply is parsed as comma-separated year, month, day, hour, minute and second
            // followed by a six-digit fraction; the null format provider means the current culture
            // applies.
            return comm.QueryValue(":CONTrol:FREE:STIMe?", delegate(string s, out DateTime result) { return DateTime.TryParseExact(s, "yyyy,M,d,H,m,s,ffffff", null, DateTimeStyles.None, out result); }, ref startTime);
        }

        public bool ExecLatch()
        {
            // Sends the latch command; GetLatchCount then reads the latch count as a long.
            return comm.Send(":CONTrol:FREE:LATCh");
        }

        public bool GetLatchCount(out long count, out bool reachEnd)
        {
            count = 0;

            reachEnd = false;

            // The count is preset to 0 and parsed as a long.
            return comm.QueryValue(":CONTrol:FREE:LCOunt?", long.TryParse, ref count);
        }


        /// <summary>
        /// Requests data for chNo starting at lastLatchCount, with the difference from latchCount
        /// as the count. A previous count of 100 and a current count of 250 for channel 2 send
        /// :DATa:FRAW? 2, 100, 150 and set dataCount to 150. dataCount changes only when both the
        /// send and the block receive succeed.
        /// </summary>
        public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount)
        {
            bool bRet = false;

            bRet = comm.Send(string.Format(":DATa:FRAW? {0}, {1}, {2}", chNo, lastLatchCount, latchCount - lastLatchCount));
            if (bRet)
            {
                bRet = comm.ReceiveBlockData(ref data, 1, 204800);
                if (bRet)
                    dataCount = latchCount - lastLatchCount;
            }

            return bRet;
        }



        public bool SetupMode()
        {
            return true;
        }

        public bool SetRange(List<OsciChannel> newRanges)
        {
            return true;
        }

        public Int32 GetStatusCondition()
        {
            int deviceStatus = 0;
            // The query's success flag is not used; the method returns whatever deviceStatus holds
            // after the call, which starts at 0.
            comm.QueryValue(":Status:condition?", int.TryParse, ref deviceStatus);

            return deviceStatus;
        }


        public bool IsRunning()
        {
            return true;
        }


        //For Calib
        bool GetConditionBit(Int32 condition, Int32 i)
        {
            return false;
        }


        public bool SendChCmd(Int32 chIndex, CalibProperty func, string value)
        {
            return false;
        }


        public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
        {

            bool bRet = false;

            // Commands stop at the first failure. SendChCmd sends nothing on this model and
            // returns false, so only index 0 is tried and the method returns false.
            for (int i = 0; i < cmdList.Count; i++)
            {
                if (i == 0 || bRet)
                {
                    bRet = SendChCmd(cmdList[i].ChIndex, cmdList[i].CmdType, cmdList[i].Value);
                }
            }

            return bRet;
        }

        //以下是private function
        //デバイスのパラメータとPROBE情報の変換
        static string ConvertProbeToParam(ProbeType probe)
        {
            // Positive values are sent as plain integers, so 10 becomes 10. Otherwise X1 gives C1,
            // X10 gives C10 and any other value gives C100.
            string retString = "";

            if (probe > 0)
            {
                retString = ((int)probe).ToString();
            }
            else if (probe == ProbeType.X1)
            {
                retString = "C1";
            }
            else if (probe == ProbeType.X10)
            {
                retString = "C10";
            }
            else
            {
                retString = "C100";
            }

            return retString;
        }

        /// <summary>
        /// Reverses the device text form: a C-prefixed reply becomes the negated number, so C10
        /// gives -10, and a plain integer such as 10 stays 10. A reply that does not parse gives 0
        /// in both branches, and the result is cast to ProbeType without a range check.
        /// </summary>
        static ProbeType ConvertParamToProbe(string param)
        {
            int retVal = 0;

            if (param.StartsWith("C"))
            {
                if (int.TryParse(param.Substring(1, param.Length - 1), out retVal))
                {
                    retVal = -retVal;
                }
            }
            else
            {
                int.TryParse(param, out retVal);
            }

            return (ProbeType)retVal;
        }

        //OR/ANDモードで、設定が必要なチャンネルがあるか調査する
        bool CheckTriggerSettingReady()
        {
            // Becomes true at the first channel that has a condition for the current LogicType,
            // and the loop stops there. Any LogicType other than OR is checked against AndTrigger.
            bool bRet = false;

            for (int i = 0; i < Device.Channels.Count && !bRet; i++)
            {
                if (Device.LogicType == MultiLogicType.OR)
                {
                    bRet = (Device.Channels[i].OrTrigger != OrTriggerType.Nothing);
                }
                else
                {
                    // In AND mode, a channel counts as set unless its condition is Nothing or Off,
                    // the default that ReceiveSetting uses.
                    bRet = (Device.Channels[i].AndTrigger != AndTriggerType.Nothing && Device.Channels[i].AndTrigger != AndTriggerType.Off);
                }
            }

            return bRet;
        }



        //DeviceのStatusCode(condition_code)を取得する
        bool GetDevStatusCode(out ushort statusCondCode)
        {
            // Queries the same condition register as GetStatusCondition but parses it as a ushort,
            // so a negative value or one above 65535 makes the parse fail.
            statusCondCode = 0;
            return comm.QueryValue(":STATus:CONDition?", ushort.TryParse, ref statusCondCode);
        }


        /// <summary>
        /// Scales the vdiv value by 10000 and truncates toward zero, so 0.5 gives 5000 and
        /// 0.12345678 gives 1234.
        /// </summary>
        private RangeType CalcRange(Double div, ProbeType probe)
        {
            return (RangeType)(int)(div * 10000);
        }

        private Double CalcDiv(RangeType range, ProbeType probe)
        {
            // Dividing by 10000.0 keeps the fraction, so 1234 gives 0.1234; integer division by
            // 10000 would give 0. A round trip through CalcRange loses any digits past the fourth
            // decimal.
            return (int)range / 10000.0;
        }

    }
}
