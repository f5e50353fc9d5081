namespace QuaviTec;

/// <summary>
/// Frames the packets exchanged with the heat computer, in both directions:
///
///   offset  size  field
///   0       1     start byte 0x5A
///   1       2     length N of the data (little-endian)
///   3       2     command (little-endian)
///   5       4     Option1, Option2, Option3, Option4
///   9       N     data
///   9 + N   2     CRC-16 CCITT (CRCclass, initial 0xFFFF) of bytes 0 .. 8 + N, low byte first
///
/// A link may deliver a packet in pieces (Bluetooth notifications, serial reads) or several packets
/// at once: PripareDataForRead keeps the bytes it has not used and joins them with the next piece.
/// </summary>
public class Protocol
{
    public const byte StartByte = 0x5A;
    public const int HeaderLength = 9;
    public const int CrcLength = 2;
    public const int MaxDataLength = 16384;

    public struct DataPacketStruct
    {
        public ushort Command;
        public byte Option1;
        public byte Option2;
        public byte Option3;
        public byte Option4;
        public byte[] Data;
    }

    private readonly CRCclass CRC = new CRCclass(CRCclass.InitialCrcValue.NonZero1);
    private readonly List<byte> Received = new List<byte>();

    public byte[] PripareDataForSend(byte[] Data, ushort Command, byte Option1, byte Option2, byte Option3, byte Option4)
    {
        int length = Data?.Length ?? 0;
        byte[] packet = new byte[HeaderLength + length + CrcLength];
        packet[0] = StartByte;
        packet[1] = (byte)length;
        packet[2] = (byte)(length >> 8);
        packet[3] = (byte)Command;
        packet[4] = (byte)(Command >> 8);
        packet[5] = Option1;
        packet[6] = Option2;
        packet[7] = Option3;
        packet[8] = Option4;
        Data?.CopyTo(packet, HeaderLength);
        ushort crc = CRC.ComputeChecksum(packet, HeaderLength + length);
        packet[HeaderLength + length] = (byte)crc;
        packet[HeaderLength + length + 1] = (byte)(crc >> 8);
        return packet;
    }

    /// <summary>
    /// Adds length bytes of buffer to what is kept and takes the first packet out. Status: 0 no
    /// whole packet yet (the bytes are kept), 1 a packet is returned, 2 a damaged packet or bytes
    /// that start no packet were dropped.
    /// </summary>
    public DataPacketStruct PripareDataForRead(byte[] buffer, int length, out int status)
    {
        DataPacketStruct packet = new DataPacketStruct();
        lock (Received)
        {
            for (int i = 0; i < length; i++) Received.Add(buffer[i]);

            int skipped = Received.IndexOf(StartByte);
            if (Received.Count == 0)
            {
                status = 0;
                return packet;
            }
            if (skipped != 0)
            {
                Received.RemoveRange(0, skipped < 0 ? Received.Count : skipped);
                status = 2;
                return packet;
            }
            if (Received.Count < HeaderLength)
            {
                status = 0;
                return packet;
            }
            int dataLength = Received[1] | (Received[2] << 8);
            if (dataLength > MaxDataLength)
            {
                Received.RemoveAt(0);
                status = 2;
                return packet;
            }
            int total = HeaderLength + dataLength + CrcLength;
            if (Received.Count < total)
            {
                status = 0;
                return packet;
            }
            byte[] frame = Received.GetRange(0, total).ToArray();
            ushort crc = CRC.ComputeChecksum(frame, HeaderLength + dataLength);
            if (frame[total - CrcLength] != (byte)crc || frame[total - 1] != (byte)(crc >> 8))
            {
                Received.RemoveAt(0);
                status = 2;
                return packet;
            }
            Received.RemoveRange(0, total);
            packet.Command = (ushort)(frame[3] | (frame[4] << 8));
            packet.Option1 = frame[5];
            packet.Option2 = frame[6];
            packet.Option3 = frame[7];
            packet.Option4 = frame[8];
            packet.Data = frame[HeaderLength..(HeaderLength + dataLength)];
            status = 1;
            return packet;
        }
    }
}
