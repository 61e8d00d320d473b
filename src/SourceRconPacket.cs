namespace RCONPlugin {
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;

    public class SourceRconPacket : EventArgs, IRconPacket {
        public enum PacketType {
            Unknown = 0,
            ExecCommandOrAuthResponse = 2,
            Auth = 3
        }

        private static int lastID;

        public int ID { get; set; }
        public PacketType Type { get; set; }
        public string Body { get; set; } = "";

        /// <summary>
        /// Each new packet takes the next positive ID, so that replies can be matched to it.
        /// </summary>
        public SourceRconPacket() {
            this.ID = Interlocked.Increment(ref lastID);
        }

        public SourceRconPacket(PacketType type, string body) : this() {
            this.Type = type;
            this.Body = body;
        }

        /// <summary>
        /// The whole packet as sent: size (the count of bytes after it), ID, type, body and two NULs,
        /// integers in little-endian order.
        /// </summary>
        public byte[] GetBytes() {
            byte[] bodyBytes = Encoding.ASCII.GetBytes(this.Body);
            using (MemoryStream memoryStream = new MemoryStream()) {
                using (BinaryWriter bWriter = new BinaryWriter(memoryStream)) {
                    bWriter.Write(bodyBytes.Length + 10);
                    bWriter.Write(this.ID);
                    bWriter.Write((int)this.Type);
                    bWriter.Write(bodyBytes);
                    bWriter.Write((byte)0x00);
                    bWriter.Write((byte)0x00);
                    bWriter.Flush();
                    return memoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads a packet without its size field; data shorter than an empty packet's 10 bytes
        /// gives false.
        /// </summary>
        public static bool TryParse(byte[] data, out SourceRconPacket packet) {
            packet = null;
            if (data.Length < 10) {
                return false;
            }
            using (BinaryReader bReader = new BinaryReader(new MemoryStream(data))) {
                packet = new SourceRconPacket() {
                    ID = bReader.ReadInt32(),
                    Type = (PacketType)bReader.ReadInt32(),
                    Body = Encoding.ASCII.GetString(data, 8, data.Length - 10)
                };
            }
            return true;
        }
    }
}
