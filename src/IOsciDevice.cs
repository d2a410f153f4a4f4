using System;
using System.Collections.Generic;

namespace MelviRix.Osci
{
  /// <summary>
  /// This is the control interface for recorder devices: acquisition, recording, latching, raw data
  /// and calibration settings. The boolean results report whether the exchange with the device
  /// succeeded.
  /// </summary>
  public interface IOsciDeviceComm
  {
    /// <summary>
    /// 要操作的 Osci 设备
    /// </summary>
    OsciDevice Device { get; set; }

    bool Open(string host);

    void Close();

    DateTime GetDeviceTime();

    bool SaveData();
    bool SetRecordToHD();

    bool ChannelsShowOrHide(List<OsciChannel> showCHannels, List<OsciChannel> hideCHannels);

    bool ReceiveSetting();
    /// <summary>
    /// allowedModel is a list of model names that ReceiveSetting accepts.
    /// </summary>
    bool ReceiveSetting(string[] allowedModel);
    bool SendInitSetting();
    bool SendSetting();

    bool TestCommand(string cmd, out string buf);
    bool TestSendCommand(string cmd);

    bool GetDevStatus(out bool isAcq, out bool isRec);
    /// <summary>
    /// By default the device's own sample rate is read when acquisition starts.
    /// </summary>
    bool StartAcq(bool isReadDevSampleRate = true);
    bool StopAcq();
    bool StartRec();
    bool StopRec();

    bool TurnLcdOn(string host);
    bool TurnLcdOff(string host);

    bool GetAcqStartTime(out DateTime startTime);

    bool IsRunning();
    bool ExecLatch();
    /// <summary>
    /// reachEnd is returned alongside the latch count from the device.
    /// </summary>
    bool GetLatchCount(out long count, out bool reachEnd);

    /// <summary>
    /// The caller owns data and dataCount, which are passed by ref so the implementation can fill
    /// or replace them. lastLatchCount and latchCount bound the requested span.
    /// </summary>
    bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long lastLatchCount, long latchCount, ref byte[] data, ref long dataCount);

    // 校准相关
    bool SetupMode();
    /// <summary>
    /// This is part of the calibration group and takes the channels carrying the new ranges.
    /// </summary>
    bool SetRange(List<OsciChannel> newRanges);

    int GetStatusCondition();
    bool SendCmdList(string host, List<CalibChannelSet> cmdList);
  }

  /// <summary>
  /// Scope 相关设备通讯接口
  /// </summary>
  public interface IOscilloscopeComm
  {
    /// <summary>
    /// 连接
    /// </summary>
    bool Open(string host);
    /// <summary>
    /// 断开
    /// </summary>
    void Close();

    /// <summary>
    /// 开始一次采集
    /// </summary>
    bool StartSingleAcq();
    /// <summary>
    /// 结束采集
    /// </summary>
    bool StopAcq();
    /// <summary>
    /// 获取采集状态
    /// </summary>
    bool GetAcqState(out bool isAcqing);
    /// <summary>
    /// 触发器强制触发
    /// </summary>
    bool ForceTrigger();

    /// <summary>
    /// 发送测试命令并返回收到的结果
    /// </summary>
    /// <param name="cmd">测试命令字符串</param>
    /// <param name="buf">接收到的结果</param>
    /// <returns>执行是否成功</returns>
    bool TestCommand(string cmd, out string buf);

    /// <summary>
    /// 发送命令
    /// </summary>
    /// <param name="cmd">要发送的命令</param>
    /// <returns>执行是否正常</returns>
    bool TestSendCommand(string cmd);

    #region 初始化设置相关
    // 设置部分
    bool SetTriggereMode(string mode = "Simple");
    /// <summary>
    /// The position is given as a percentage.
    /// </summary>
    bool SetTriggerPosition(double percent);
    bool SetChRange(string ch, RangeType range);
    bool SetChTrigger(string ch, double level);
    /// <summary>
    /// When no record length is given, 1000000 points are requested.
    /// </summary>
    bool SetSampleRate(long sampleRate, long recordLength = 1000000);
    #endregion

    // 取波形数据包含了部分设置
    #region 取波形相关数据
    /// <summary>
    /// 取波形通道列表
    /// </summary>
    bool GetWaveformChList(out List<string> chList);
    /// <summary>
    /// 取波形数据长度
    /// </summary>
    bool GetWaveformDataLength(string ch, out long length);
    /// <summary>
    /// 取波形数据
    /// </summary>
    /// <param name="ch">指定通道</param>
    /// <param name="start">起始点</param>
    /// <param name="end">终止点</param>
    /// <param name="rawData">返回的原始数据</param>
    bool GetWaveformData(string ch, long start, long end, out byte[] rawData);
    /// <summary>
    /// 取波形 X 轴参数
    /// </summary>
    /// <param name="ch">指定通道</param>
    /// <param name="unit">单位</param>
    /// <param name="interval">采样间隔</param>
    /// <param name="triggerPos">触发位置</param>
    bool GetWaveformXAxisParam(string ch, out string unit, out double interval, out long triggerPos);
    /// <summary>
    /// 取波形 Y 轴参数
    /// </summary>
    /// <param name="ch">指定通道</param>
    /// <param name="offset">位移</param>
    /// <param name="scale">缩放</param>
    bool GetWaveformYAxisParam(string ch, out double offset, out double scale);
    /// <summary>
    /// 取波形 Y 轴单位
    /// </summary>
    /// <param name="ch">指定通道</param>
    /// <param name="unit">单位</param>
    bool GetWaveformYAxisUnit(string ch, out string unit);
    #endregion

    /// <summary>
    /// 取设备内图片
    /// </summary>
    /// <param name="path">图片保存路径</param>
    bool GetDeviceImage(string path);
  }
}
