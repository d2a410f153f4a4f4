/*
 * Rebuilds one received frame in three stages: a 10-byte header, a payload of the length the
 * header gives, and a 2-byte tail. Each stage is stored once its exact byte count is appended.
 * GetNextDesiredDataLength returns 0 both for a finished frame and for a rejected header, so only
 * GetReceivedPacket's tail check shows success.
 */
namespace MelviRix.Osci.SimplenessComm
{
  /// <summary>
  /// 这是一个私有的类。完成组合数据格式正确的数据包
  /// </summary>
  class PacketFiller
  {
    /// <summary>
    /// The header holds a two-byte marker, then a 4-byte type at offset 2 and a 4-byte length at
    /// offset 6, as PacketMaker writes it.
    /// </summary>
    private static readonly int HeaderSize = 10;
    private static readonly int TailSize = 2;

    private byte[] _header = null;
    private byte[] _data = null;
    private byte[] _tail = null;

    public PacketFiller()
    {
    }

    public void Reset()
    {
      _header = null;
      _data = null;
      _tail = null;
    }

    /// <summary>
    /// The stage is inferred from which arrays are still null, so header, data and tail must be
    /// filled in that order.
    /// </summary>
    public int GetNextDesiredDataLength()
    {
      int len = 0;

      if (_header == null)
      {
        len = HeaderSize;
      }
      else if (_data == null)
      {
        int pktType = 0;
        int dataLen = 0;

        if (ExtractPacketHeader(_header, out pktType, out dataLen))
        {
          len = dataLen;
          // An empty payload has no data section to read, so the tail comes next.
          if (dataLen == 0)
          {
            // This is a side effect of a length query: an empty payload is stored here, so the
            // next request is for the tail.
            _data = new byte[0];
            len = TailSize;
          }
        }
        else
        {
          // A bad marker or an out-of-range length yields 0, the same value a finished frame
          // gives.
          len = 0;
        }
      }
      else if (_tail == null)
      {
        len = TailSize;
      }
      return len;
    }

    public bool AppendData(byte[] buffer, int len)
    {
      bool result = false;

      // The expected size is recomputed here, so a buffer of any other length is refused and
      // nothing is stored.
      if (len == GetNextDesiredDataLength())
      {
        if (_header == null)
        {
          _header = new byte[len];
          System.Buffer.BlockCopy(buffer, 0, _header, 0, len);
        }
        else if (_data == null)
        {
          _data = new byte[len];
          System.Buffer.BlockCopy(buffer, 0, _data, 0, len);
        }
        else if (_tail == null)
        {
          _tail = new byte[len];
          System.Buffer.BlockCopy(buffer, 0, _tail, 0, len);
        }
        result = true;
      }

      return result;
    }

    public bool IsCompleted()
    {
      return (GetNextDesiredDataLength() == 0);
    }

    public bool GetReceivedPacket(out int packetType, out byte[] data)
    {
      bool result = false;

      packetType = ExtractPacketType();

      data = null;

      if (_tail != null && CheckPacketTail(_tail))
      {
        data = _data;
        result = true;
      }

      return result;
    }

    private bool ExtractPacketHeader(byte[] header, out int packetType, out int length)
    {
      bool result = false;

      length = 0;
      packetType = 0;

      // 检查包头是否合格
      if (header[0] == 0x4E && header[1] == 0x59)
      {
        // Integers are read with BitConverter in host byte order, the order PacketMaker writes
        // them in.
        int dataLen = System.BitConverter.ToInt32(header, 6);

        // 数据长度必须在允许范围内
        if (dataLen >= 0 && dataLen <= CommConnection.MAX_DATA_LEN)
        {
          packetType = System.BitConverter.ToInt32(header, 2);
          length = dataLen;
          result = true;
        }
      }

      return result;
    }

    private int ExtractPacketType()
    {
      int packetType = 0;

      if (_header != null && _header.Length == HeaderSize)
      {
        packetType = System.BitConverter.ToInt32(_header, 2);
      }

      return packetType;
    }

    private bool CheckPacketTail(byte[] tail)
    {
      bool result = false;

      if (tail[0] == 0x4E && tail[1] == 0x59)
      {
        result = true;
      }

      return result;
    }
  }
}
