/*
 * Carries framed request and reply exchanges over one TCP socket. Connect resolves the host, uses
 * its first IPv4 address, and sets 10-second send and receive timeouts. SendPacket frames a
 * payload with PacketMaker and sends it in one Send call. RecvPacket reads exactly the byte counts
 * a PacketFiller asks for (header, then payload, then tail) until the frame is complete, and
 * SendAndRecvPacket chains the two. Socket errors, a remote close and a rejected frame close the
 * connection, and every send and receive checks the _isConnected flag first.
 */
using System;
using System.Net;
using System.Net.Sockets;

using MelviRix.Log;

namespace MelviRix.Osci.SimplenessComm
{
  /// <summary>
  /// 全双工的TCP连接通信类。
  /// 实现了TCP连接，数据的发送和接收，传输层的打包/解包等
  /// 不是线程安全的，因此为了结构简单，对于每个连接都有一个专用的线程来使用。
  /// </summary>
  class CommConnection
  {
    /// <summary>
    /// Outside Connect, this is null whenever _isConnected is false, because Connect and Close set
    /// the two together.
    /// </summary>
    private Socket _socket;
    private bool _isConnected;

    /// <summary>
    /// 2 MiB, or 2,097,152 bytes; PacketFiller rejects any received header whose payload length
    /// exceeds it.
    /// </summary>
    public static readonly int MAX_DATA_LEN = 2 * 1024 * 1024; // 2M

    /// <summary>
    /// 构造函数。
    /// </summary>
    public CommConnection()
    {
      _socket = null;
      _isConnected = false;
    }

    /// <summary>
    /// 连接到指定的IP地址和端口。
    /// </summary>
    /// <param name="host">主机IP地址。</param>
    /// <param name="port">主机端口。</param>
    /// <returns>true：表示Connection建立成功;
    /// false：表示Connection没有建立。</returns>
    public bool Connect(string host, ushort port)
    {
        // An instance that is already connected keeps its socket and reports true, so call Close
        // first to connect to another host.
        if (!_isConnected)
        {
            try
            {
                // If resolution throws, or no IPv4 address is found and the endpoint gets a null
                // address, the outer catch logs it and the method returns false.
                IPAddress[] ipAlternatives = Dns.GetHostAddresses(host);

                // 目前只考虑单网卡的情况，即假设对方主机有且只有一个有效的IP地址而直接确定Connection采用的地址
                IPAddress newHostIP = null;

                // 实际情况中会出现多个IPv6地址和一个IPv4地址，其中IPv6不能正常访问到，遂在这里选择IPv4地址来访问
                foreach (IPAddress ip in ipAlternatives)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        newHostIP = ip;
                        break;
                    }
                }

                // 创建一个主机端点
                IPEndPoint hostEP = new IPEndPoint(newHostIP, port);

                // The socket family follows the chosen address, so this is an IPv4 socket.
                _socket = new Socket(newHostIP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    _socket.Connect(hostEP);

                    _isConnected = true;

                    // 设置收发超时时间为10秒
                    _socket.SendTimeout = 10000;
                    // With these timeouts a stalled Receive throws a SocketException, which
                    // RecvData treats as a transfer error that closes the connection.
                    _socket.ReceiveTimeout = 10000;

                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format(
                      "Connect to {0}:{1} succeed, socket: {2}.", host, port, _socket.Handle));
                }
                catch (SocketException e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
                      "Connect to {0}:{1} failed.", host, port));
                    LogWriter.Instance.WriteToLog(e);
                }
                catch (Exception e)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
                      "Connect to {0}:{1} failed.", host, port));
                    LogWriter.Instance.WriteToLog(e);
                }

                // A failed attempt closes and drops the unconnected socket, so Close and
                // IsConnected see a consistent "not connected" state.
                if (!_isConnected)
                {
                    _socket.Close();
                    _socket = null;
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
                  "Connect to {0}:{1} function execute failed.", host, port));
                LogWriter.Instance.WriteToLog(e);
            }
        }
        return _isConnected;
    }

    /// <summary>
    /// 连接是否已经连接
    /// </summary>
    /// <returns>true:表示已建立连接; false:表示未建立连接</returns>
    public bool IsConnected()
    {
      return _isConnected;
    }

    /// <summary>
    /// 关闭与 服务器 TCP 连接
    /// </summary>
    /// <returns>总是返回true</returns>
    public bool Close()
    {
      // Closing an unconnected instance does nothing. The finally block releases the socket and
      // clears the state even when Shutdown throws.
      if (_isConnected && _socket != null)
      {
          try
          {
              _socket.Shutdown(SocketShutdown.Both);
          }
          catch (Exception e)
          {
              LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
                "Shutdown connection's socket {0} failed.", _socket.Handle));
              LogWriter.Instance.WriteToLog(e);
          }
          finally
          {
              _socket.Close();
              _isConnected = false;
              _socket = null;
          }
      }
      return true;
    }

    /// <summary>
    /// 发送数据包
    /// </summary>
    /// <param name="packetType">数据包类型</param>
    /// <param name="data">数据内容，可以为null</param>
    /// <returns>true:表示成功; false:表示失败</returns>
    public bool SendPacket(int packetType, byte[] data)
    {
      bool result = false;

      if (this.IsConnected())
      {
        // A new maker is created for each call, so no frame buffer is shared between sends.
        PacketMaker packetMaker = new PacketMaker();

        if (packetMaker.MakePacket(packetType, data))
        {
          byte[] buf = packetMaker.GetPacketData();

          try
          {
            // Success needs the whole frame accepted by a single Send; a partial count returns
            // false and the rest is not retried.
            result = (_socket.Send(buf) == buf.Length);
          }
          catch (SocketException e)
          {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
              "Socket {0} send packet failed.", _socket.Handle));
            LogWriter.Instance.WriteToLog(e);
            // Socket and disposal errors drop the connection, while other exceptions are only
            // logged and leave it open.
            OnTransferError();
          }
          catch (System.ObjectDisposedException e)
          {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
              "Socket {0} send packet failed.", _socket.Handle));
            LogWriter.Instance.WriteToLog(e);
            OnTransferError();
          }
          catch (Exception e)
          {
            LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
              "Socket {0} send packet failed.", _socket.Handle));
            LogWriter.Instance.WriteToLog(e);
          }
        }
      }
      return result;
    }

    /// <summary>
    /// 从对方主机接收一个数据包。
    /// </summary>
    /// <param name="packetType">收到的数据包类型</param>
    /// <param name="data">收到的数据内容，可能为空</param>
    /// <returns>返回true表示成功接收，
    /// 返回false表示没有成功接收数据包( 接收时可能超时 )</returns>
    public bool RecvPacket(out int packetType, out byte[] data)
    {
      packetType = 0;
      data = null;

      // A fresh filler is created for each call, so bytes of an abandoned frame are not carried
      // into the next one.
      PacketFiller packetFiller = new PacketFiller();

      // 从网络一段一段的接收还未封包的数据，并对数据封包
      // Nothing is read while disconnected, as after a format error has closed the connection.
      while (this.IsConnected() && !packetFiller.IsCompleted())
      {
        // Sizes come in the order 10, payload length, 2. For example, a header announcing 3 bytes
        // leads to reads of 10, 3 and 2, which is 15 bytes in all.
        int recvLen = packetFiller.GetNextDesiredDataLength();
        byte[] recvBuf = new byte[recvLen];

        // RecvData comes back short only after the connection has been closed, so breaking here
        // leaves the tail unset and the result false.
        if (!RecvData(recvBuf, recvLen))
        {
          break;
        }

        // 数据格式错误
        if (!packetFiller.AppendData(recvBuf, recvLen))
        {
          // Closing here is what ends the loop, because the loop condition checks IsConnected.
          LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
            "Connection of socket {0} recv packet data format error.", _socket.Handle));
          OnTransferError();
        }
      }
      // Returns true only when a stored tail matches the marker. packetType is taken from any
      // stored header even when the call fails, and data is then null.
      return packetFiller.GetReceivedPacket(out packetType, out data);
    }

    /// <summary>
    /// 发送一个数据包给主机，并等待主机的应答包。
    /// 应答包将在参数 ackPacketType 和 ackData 中返回。
    /// </summary>
    /// <param name="packetType">向主机发送的数据包类型</param>
    /// <param name="data">向主机发送的数据内容</param>
    /// <param name="ackPacketType">主机的应答包类型</param>
    /// <param name="ackData">主机的应答包内容</param>
    /// <returns>返回true表示成功获取到主机的应答包，返回false表示收发失败</returns>
    public bool SendAndRecvPacket(int packetType, byte[] data,
      out int ackPacketType, out byte[] ackData)
    {
      ackPacketType = 0;
      ackData = null;

      // The reply is read only after the whole request has gone out, so a failed send does not
      // wait on a receive timeout.
      bool result = SendPacket(packetType, data);

      if (result)
      {
        result = RecvPacket(out ackPacketType, out ackData);
      }

      return result;
    }

    /// <summary>
    /// 私有方法，根据 desiredLen 指示，从 tcp 通道接收数据
    /// </summary>
    /// <param name="recvBuf">用于存储接收的数据</param>
    /// <param name="desiredLen">期望接收的数据大小</param>
    /// <returns>返回 true 表示接受成功，false 表示接受失败</returns>
    private bool RecvData(byte[] recvBuf, int desiredLen)
    {
      int recvLen = 0;

      // Receive may return fewer bytes than asked for. Each call writes at offset recvLen, so the
      // pieces land contiguously.
      while (recvLen < desiredLen)
      {
        try
        {
          int retLen = _socket.Receive(recvBuf, recvLen, desiredLen - recvLen, SocketFlags.None);
          // A zero return means the peer shut down its side, so the connection is closed and the
          // short count makes the call fail.
          if (retLen == 0)
          {
            OnRemoteClosed();
            break;
          }
          else
          {
            recvLen += retLen;
          }
        }
        catch (SocketException e)
        {
          LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
            "Connection of socket {0} recv data failed.", _socket.Handle));
          LogWriter.Instance.WriteToLog(e);
          OnTransferError();
          break;
        }
        catch (System.ObjectDisposedException e)
        {
          LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
            "Connection of socket {0} recv data failed.", _socket.Handle));
          LogWriter.Instance.WriteToLog(e);
          OnTransferError();
          break;
        }
        catch (Exception e)
        {
          LogWriter.Instance.WriteToLog(EventLogEntryType.Error, string.Format(
            "Connection of socket {0} recv data failed.", _socket.Handle));
          LogWriter.Instance.WriteToLog(e);
        }
      }

      // The result is exactly desiredLen bytes or a failure.
      return (recvLen == desiredLen);
    }

    /// <summary>
    /// 发生传输错误
    /// </summary>
    private void OnTransferError()
    {
      // 传输出错则断开TCP通信
      this.Close();
    }

    private void OnRemoteClosed()
    {
      // 由于远端关闭了连接，则断开TCP通信
      this.Close();
    }
  }
}
