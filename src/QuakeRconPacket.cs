/*
 * Builds and reads Quake-style connectionless datagrams. GetMessage writes four 0xFF bytes, then
 * "type password body" in ASCII, then a zero byte. Parse skips the four-byte header and trims the
 * rest into the Body of an rcon packet.
 */
namespace RCONPlugin {
    using System;
    using System.IO;
    using System.Text;

    public class QuakeRconPacket : EventArgs, IRconPacket {
        /// <summary>
        /// The member names are sent as they stand, so renaming one changes the command text on the
        /// wire.
        /// </summary>
        public enum PacketTypes {
            getstatus,
            getinfo,
            getchallenge,
            connect,
            rcon
        }
        public PacketTypes PacketType { get; set; } = PacketTypes.rcon;
        public string Body { get; set; }
        internal string Password { get; set; }

        public byte[] GetBytes() {
            return GetMessage(this.Body, this.Password, this.PacketType);
        }

        public override string ToString() {
            return this.Body;
        }

        public static byte[] GetMessage(string Body, string Password, PacketTypes PacketType) {
            // The enum value formats as its name, so rcon with password "pw" and body "status"
            // gives "rcon pw status".
            byte[] commandBytes = Encoding.ASCII.GetBytes($"{PacketType} {Password} {Body}");
            // The five extra bytes hold the four-byte header and the final zero, so the array is
            // filled exactly, for example 14 + 5 = 19.
            byte[] bytes = new byte[commandBytes.Length + 5];
            using (BinaryWriter bWriter = new BinaryWriter(new MemoryStream(bytes))) {
                bWriter.Write((byte)0xFF);
                bWriter.Write((byte)0xFF);
                bWriter.Write((byte)0xFF);
                bWriter.Write((byte)0xFF);
                bWriter.Write(commandBytes);
                bWriter.Write((byte)0x00);
                bWriter.Flush();
                return bytes;
            }
        }

        public static QuakeRconPacket Parse(byte[] buffer) {
            if (buffer == null || buffer.Length == 0) {
                return null;
            }
            string response = Encoding.ASCII.GetString(buffer, 4, buffer.Length-4).Trim();
            return new QuakeRconPacket() {
                PacketType = PacketTypes.rcon,
                Body = response,
            };
        }
    }
}
