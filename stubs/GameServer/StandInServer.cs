// A plain stand-in game server, not part of this project: it runs no game. On 127.0.0.1 it answers
// Source RCON over TCP and Quake rcon over UDP on one port number, echoing each command it is told
// to run. It reads and writes the wire bytes itself, apart from the project's packet classes.
namespace GameServer {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public class StandInServer {
        private readonly int port;
        private readonly string password;
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private TcpListener listener;
        private UdpClient udpClient;
        private CancellationTokenSource cancellation;

        public StandInServer(int port, string password) {
            this.port = port;
            this.password = password;
        }

        public void Start() {
            this.cancellation = new CancellationTokenSource();
            this.listener = new TcpListener(IPAddress.Loopback, this.port);
            this.listener.Start();
            this.udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, this.port));
            _ = this.AcceptSource(this.cancellation.Token);
            _ = this.ServeQuake(this.cancellation.Token);
        }

        /// <summary>
        /// Stops listening and closes every open connection, as a restarting server does.
        /// </summary>
        public void Stop() {
            this.cancellation.Cancel();
            this.listener.Stop();
            this.udpClient.Close();
            lock (this.connections) {
                foreach (TcpClient connection in this.connections) {
                    connection.Close();
                }
                this.connections.Clear();
            }
        }

        private async Task AcceptSource(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                TcpClient connection;
                try {
                    connection = await this.listener.AcceptTcpClientAsync(token);
                } catch (Exception) {
                    return;
                }
                lock (this.connections) {
                    this.connections.Add(connection);
                }
                _ = Task.Run(() => this.ServeSource(connection));
            }
        }

        /// <summary>
        /// Packet: int32 size (bytes after it), int32 ID, int32 type, body, 00, 00. An auth packet
        /// (type 3) gets, as from a real server, an empty type 0 reply with the request's ID, then a
        /// type 2 reply with the request's ID, or -1 for a wrong password; a command (type 2) gets a
        /// type 0 reply with the request's ID and the command as body.
        /// </summary>
        private void ServeSource(TcpClient connection) {
            try {
                using (connection) {
                    NetworkStream stream = connection.GetStream();
                    BinaryReader reader = new BinaryReader(stream);
                    while (true) {
                        int size = reader.ReadInt32();
                        int id = reader.ReadInt32();
                        int type = reader.ReadInt32();
                        byte[] rest = reader.ReadBytes(size - 8);
                        if (rest.Length < size - 8) {
                            return;
                        }
                        string body = Encoding.ASCII.GetString(rest, 0, rest.Length - 2);
                        if (type == 3) {
                            WriteSourcePacket(stream, id, 0, "");
                            WriteSourcePacket(stream, body == this.password ? id : -1, 2, "");
                        } else if (type == 2) {
                            WriteSourcePacket(stream, id, 0, body);
                        }
                    }
                }
            } catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
                // The client or Stop closed the connection.
            }
        }

        private static void WriteSourcePacket(Stream stream, int id, int type, string body) {
            byte[] bodyBytes = Encoding.ASCII.GetBytes(body);
            MemoryStream packet = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(packet);
            writer.Write(bodyBytes.Length + 10);
            writer.Write(id);
            writer.Write(type);
            writer.Write(bodyBytes);
            writer.Write((short)0);
            stream.Write(packet.ToArray());
        }

        /// <summary>
        /// Datagram FF FF FF FF "rcon password command" is answered with FF FF FF FF "print\n" and
        /// the command, or with "print\nBad rconpassword.\n" for a wrong password.
        /// </summary>
        private async Task ServeQuake(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                UdpReceiveResult request;
                try {
                    request = await this.udpClient.ReceiveAsync(token);
                } catch (SocketException) {
                    continue;
                } catch (Exception) {
                    return;
                }
                byte[] datagram = request.Buffer;
                if (datagram.Length < 4) {
                    continue;
                }
                string[] words = Encoding.ASCII.GetString(datagram, 4, datagram.Length - 4).TrimEnd('\0').Split(' ', 3);
                if (words.Length < 2 || words[0] != "rcon") {
                    continue;
                }
                string answer = words[1] == this.password ? $"print\n{(words.Length > 2 ? words[2] : "")}\n" : "print\nBad rconpassword.\n";
                byte[] reply = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(Encoding.ASCII.GetBytes(answer)).ToArray();
                await this.udpClient.SendAsync(reply, request.RemoteEndPoint, token);
            }
        }
    }
}
