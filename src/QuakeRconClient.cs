namespace RCONPlugin {
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using ModuleShared;

    public class QuakeRconClient : IRconClient {
        private UdpClient client;
        private string Password { get; set; } = "";
        private IPAddress Host { get; set; } = IPAddress.Loopback;
        private int Port { get; set; }

        public async Task<bool> Connect(IPAddress hostname, int port, string password, string username = "") {
            this.Host = hostname;
            this.Port = port;
            this.Password = password;
            // Passing host and port connects the socket, so SendAsync needs no endpoint and only
            // datagrams from that server are received.
            client = new UdpClient(this.Host.ToString(), this.Port);
            // Not awaited; the receive loop runs in the background until the client becomes null.
            this.ReceivePackets();
            return true;
        }

        private async void ReceivePackets() {
            UdpClient receiving = this.client;
            // The loop ends once the client is no longer the one it started with, either from
            // Disconnect (or a new Connect) or from a failed receive below.
            while (this.client == receiving) {
                try {
                    UdpReceiveResult udpReceiveResult = await receiving.ReceiveAsync();
                    QuakeRconPacket quakeRconPacket = QuakeRconPacket.Parse(udpReceiveResult.Buffer);
                    if (quakeRconPacket != null) {
                        RConDataReceived.InvokeSafe(this, quakeRconPacket);
                    }
                } catch {
                    // Any receive or parse failure (also Disconnect closing the socket) closes the
                    // socket and ends the loop, which then raises RConDisconnected.
                    receiving.Close();
                    Interlocked.CompareExchange(ref this.client, null, receiving);
                }
            }
            RConDisconnected.InvokeSafe(this, EventArgs.Empty);
        }

        public bool Connected => this.client != null;

        public event EventHandler<IRconPacket> RConDataReceived;
        public event EventHandler<EventArgs> RConDisconnected;

        public void Disconnect() {
            // Closing ends a pending receive, so the loop stops and raises RConDisconnected.
            this.client?.Close();
            this.client = null;
        }

        /// <summary>
        /// No separate login step here; the password travels inside every packet.
        /// </summary>
        public async Task<bool> Login() {
            return true;
        }

        public async Task SendMessage(string Message) {
            if (this.client == null) {
                throw new InvalidOperationException("The client is not connected.");
            }
            QuakeRconPacket sendingPacket = new QuakeRconPacket() {
                Body = Message,
                Password = this.Password,
                PacketType = QuakeRconPacket.PacketTypes.rcon
            };
            byte[] dgram = sendingPacket.GetBytes();
            int sent = await this.client.SendAsync(dgram, dgram.Length);
            if (sent != dgram.Length) {
                System.Diagnostics.Debug.WriteLine("Short message send");
            }
        }
    }
}
