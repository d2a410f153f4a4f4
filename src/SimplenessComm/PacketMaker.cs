/*
 * Builds one outgoing frame in a single buffer: the 10-byte header with marker, type and payload
 * length, then the payload, then the 2-byte marker tail. The buffer is kept until GetPacketData
 * returns it for sending.
 */
namespace MelviRix.Osci.SimplenessComm
{
  /// <summary>
  /// 这是一个私有类。该类通过调用其方法，把指定格式的数据打包并保存供发送。
  /// </summary>
  class PacketMaker
  {
    byte[] _packedData = null;

    public PacketMaker()
    {
    }

    public bool MakePacket(int packetType, byte[] data)
    {
      // A null payload gives a 12-byte frame with only a header and a tail.
      int dataLen = data == null ? 0 : data.Length;

      byte[] header = MakePacketHeader(packetType, dataLen);
      byte[] tail = MakePacketTail();

      // For example, 3 payload bytes give 10 + 3 + 2 = 15 bytes, with the tail copied to offsets
      // 13 and 14.
      int totalLen = dataLen + header.Length + tail.Length;

      byte[] buffer = new byte[totalLen];

      System.Buffer.BlockCopy(header, 0, buffer, 0, header.Length);

      if (data != null)
      {
        System.Buffer.BlockCopy(data, 0, buffer, header.Length, data.Length);
      }

      System.Buffer.BlockCopy(tail, 0, buffer, totalLen - tail.Length, tail.Length);

      _packedData = buffer;

      return true;
    }

    public byte[] GetPacketData()
    {
      return _packedData;
    }

    private byte[] MakePacketHeader(int packetType, int dataLen)
    {
      // 包头标识 "NY" (4E 59)
      // Packet type = 类型码，四字节，即 4 byte
      // Length = 数据长度，四字节，即 4 byte
      byte[] header = new byte[10];
      header[0] = 0x4E;
      header[1] = 0x59;

      // BitConverter uses host byte order, the order PacketFiller expects when it reads the header
      // back.
      byte[] typeArray = System.BitConverter.GetBytes(packetType);
      System.Buffer.BlockCopy(typeArray, 0, header, 2, 4);

      byte[] lenArray = System.BitConverter.GetBytes(dataLen);
      System.Buffer.BlockCopy(lenArray, 0, header, 6, 4);

      return header;
    }

    private byte[] MakePacketTail()
    {
      // 包尾标识 "NY" (4E 59)
      byte[] tail = { 0x4E, 0x59 };

      return tail;
    }
  }
}
