/*
 * Packs data with a command and four option bytes through `PripareDataForSend`, and unpacks it
 * with `PripareDataForRead`. The reader keeps unused bytes between calls. Its status is 0 while a
 * packet is incomplete, 1 when a whole packet comes back, and 2 when it finds a damaged one.
 */
using QuaviTec;
using Xunit;

public class ProtocolTests
{
    [Fact]
    public void PacketComesBackWhole()
    {
        var protocol = new Protocol();
        byte[] frame = protocol.PripareDataForSend(new byte[] { 1, 2, 3 }, 300, 4, 5, 6, 7);

        // A fresh instance reads the frame, so a frame does not depend on the state of the
        // instance that built it.
        var packet = new Protocol().PripareDataForRead(frame, frame.Length, out int status);

        Assert.Equal(1, status);
        Assert.Equal((ushort)300, packet.Command);
        Assert.Equal(new byte[] { 4, 5, 6, 7 }, new[] { packet.Option1, packet.Option2, packet.Option3, packet.Option4 });
        Assert.Equal(new byte[] { 1, 2, 3 }, packet.Data);
    }

    [Fact]
    public void PiecesAreJoinedAndSecondPacketKept()
    {
        var protocol = new Protocol();
        byte[] first = protocol.PripareDataForSend(new byte[40], 30, 0, 0, 0, 0);
        byte[] second = protocol.PripareDataForSend(null, 6, 1, 0, 0, 0);
        byte[] stream = first.Concat(second).ToArray();

        protocol.PripareDataForRead(stream[..20], 20, out int status);
        Assert.Equal(0, status);
        // The rest of the first packet and all of the second arrive together; only the first is
        // returned.
        var packet = protocol.PripareDataForRead(stream[20..], stream.Length - 20, out status);
        Assert.Equal(1, status);
        Assert.Equal((ushort)30, packet.Command);
        Assert.Equal(40, packet.Data.Length);

        // An empty read returns the second packet from the bytes kept after the first. Its null
        // data comes back as an empty array.
        packet = protocol.PripareDataForRead(Array.Empty<byte>(), 0, out status);
        Assert.Equal(1, status);
        Assert.Equal((ushort)6, packet.Command);
        Assert.Empty(packet.Data);
    }

    [Fact]
    public void DamagedPacketIsDroppedAndNextOneRead()
    {
        var protocol = new Protocol();
        byte[] bad = protocol.PripareDataForSend(new byte[] { 9, 9 }, 2, 0, 0, 0, 0);
        bad[10] ^= 0xFF;
        byte[] good = protocol.PripareDataForSend(new byte[] { 7 }, 1, 0, 0, 0, 0);

        protocol.PripareDataForRead(bad, bad.Length, out int status);
        Assert.Equal(2, status);
        var packet = protocol.PripareDataForRead(good, good.Length, out status);
        // A damaged frame may be reported over several calls; empty reads drain it until the good
        // packet comes out.
        while (status == 2)
            packet = protocol.PripareDataForRead(Array.Empty<byte>(), 0, out status);

        Assert.Equal(1, status);
        Assert.Equal((ushort)1, packet.Command);
    }
}
