/*
 * Checks both wire formats byte for byte through the public packet calls, with no socket involved.
 * A Quake request is the four 0xFF header bytes, the rcon line and a NUL; a parsed reply loses the
 * header and its trailing newline. Source packets are compared as GetBytes output, then parsed
 * back after dropping the 4-byte size field, which TryParse does not expect.
 */
namespace RCONPlugin.Tests {
    using System.Linq;
    using System.Text;
    using Xunit;

    // The packet formats, as public calls.
    public class PacketTests {
        [Fact]
        public void QuakeMessageIsHeaderRconPasswordCommandAndNul() {
            byte[] bytes = QuakeRconPacket.GetMessage("status", "pw", QuakeRconPacket.PacketTypes.rcon);

            byte[] expected = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }
                .Concat(Encoding.ASCII.GetBytes("rcon pw status")).Concat(new byte[] { 0 }).ToArray();
            Assert.Equal(expected, bytes);
        }

        [Fact]
        public void QuakeParseSkipsHeaderAndTrimsOrGivesNullForNoData() {
            byte[] reply = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(Encoding.ASCII.GetBytes("print\nmap: q3dm17\n")).ToArray();

            Assert.Equal("print\nmap: q3dm17", QuakeRconPacket.Parse(reply).Body);
            Assert.Null(QuakeRconPacket.Parse(null));
            // Null and empty input both give a null packet rather than an exception.
            Assert.Null(QuakeRconPacket.Parse(new byte[0]));
        }

        [Fact]
        public void SourcePacketBytesRoundTripWithoutSizeField() {
            SourceRconPacket packet = new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, "status") { ID = 7 };

            byte[] bytes = packet.GetBytes();

            // Size 16 is the 6 bytes of status plus 4 for ID, 4 for type and 2 NULs; ID 7 and type
            // 2 follow, little-endian.
            byte[] expected = new byte[] { 16, 0, 0, 0, 7, 0, 0, 0, 2, 0, 0, 0 }
                .Concat(Encoding.ASCII.GetBytes("status")).Concat(new byte[] { 0, 0 }).ToArray();
            Assert.Equal(expected, bytes);
            Assert.True(SourceRconPacket.TryParse(bytes.Skip(4).ToArray(), out SourceRconPacket parsed));
            Assert.Equal(7, parsed.ID);
            Assert.Equal(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, parsed.Type);
            Assert.Equal("status", parsed.Body);
        }

        [Fact]
        public void SourceTryParseRefusesDataShorterThanAnEmptyPacket() {
            // Nine bytes is one short of the 10 that an empty body still needs: ID, type and two
            // NULs.
            Assert.False(SourceRconPacket.TryParse(new byte[9], out _));
        }
    }
}
