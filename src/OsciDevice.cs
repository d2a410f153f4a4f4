using System.Collections.Generic;

namespace MelviRix.Osci
{
    /// <summary>
    /// The device settings that the Comm classes read from and write to an instrument.
    /// </summary>
    public class OsciDevice
    {
        public long SampleRate { get; set; }
        public long RecordTime { get; set; }
        /// <summary>
        /// Pre-trigger position in percent.
        /// </summary>
        public double PreTrigger { get; set; }
        public MultiLogicType LogicType { get; set; }
        public AcquisitionModeType AcquisitionMode { get; set; }
        public string DevModel { get; set; }
        public string SerialNo { get; set; }
        public string FirmVersion { get; set; }
        public List<OsciChannel> Channels { get; set; }
        /// <summary>
        /// Channels whose module is not in the allowed list of ReceiveSetting(allowedModel).
        /// </summary>
        public List<OsciChannel> NotAllowedChannels { get; set; } = new List<OsciChannel>();
    }

    /// <summary>
    /// One channel (or sub-channel) of a device.
    /// </summary>
    public class OsciChannel
    {
        public int ChNo { get; set; }
        public int SubChNo { get; set; }
        public string ChLabel { get; set; }
        public bool Visible { get; set; }
        public CouplingMode Coupling { get; set; }
        public ProbeType Probe { get; set; }
        public RangeType Range { get; set; }
        public double Offset { get; set; }
        public double Scale { get; set; }
        public int SampleRateRatio { get; set; }
        public string Unit { get; set; }
        public string Module { get; set; }
        /// <summary>
        /// Linear scaling A * x + B is on.
        /// </summary>
        public bool ABModeOn { get; set; }
        public double A { get; set; }
        public double B { get; set; }
        public OrTriggerType OrTrigger { get; set; }
        public AndTriggerType AndTrigger { get; set; }
        public double TriggerLevel { get; set; }
        public double TriggerWin { get; set; }
        public int ConType { get; set; }
        public string SerialNo { get; set; }
        /// <summary>
        /// Bandwidth limit times 1000, 0 meaning FULL.
        /// </summary>
        public int BWidth { get; set; }
    }

    /// <summary>
    /// One calibration command for SendCmdList.
    /// </summary>
    public class CalibChannelSet
    {
        public int ChIndex { get; set; }
        public CalibProperty CmdType { get; set; }
        public string Value { get; set; }
    }

    public static class CommonDevParams
    {
        public const int RecordTime850 = 100000;
    }

    /// <summary>
    /// Full-scale range in millivolts.
    /// </summary>
    public enum RangeType
    {
        SV_20MV = 20,
        SV_50MV = 50,
        SV_100MV = 100,
        SV_200MV = 200,
        SV_500MV = 500,
        SV_1V = 1000,
        SV_2V = 2000,
        SV_5V = 5000,
        SV_10V = 10000,
        SV_20V = 20000,
    }

    /// <summary>
    /// Current probes are held as the negated ratio ("C10" is -10).
    /// </summary>
    public enum ProbeType
    {
        X1 = -1,
        X10 = -10,
    }

    public enum CouplingMode
    {
        AC,
        DC,
        Dc,
        DC1M,
    }

    public enum AcquisitionModeType
    {
        Normal,
        Schedule,
    }

    public enum MultiLogicType
    {
        OR,
        Or,
        A2D04B2D04,
    }

    public enum OrTriggerType
    {
        Dont,
        Nothing,
    }

    public enum AndTriggerType
    {
        Dont,
        Off,
        Nothing,
    }

    public enum CalibProperty
    {
        Range,
        ExtRange,
        ExtRatio,
        BWidth,
    }
}
