/*
 * Common contract for an RCON client: connect with address, port and password, send text commands,
 * and receive replies and link loss as events.
 */
namespace RCONPlugin {
    using System;
    using System.Net;
    using System.Threading.Tasks;

    public interface IRconClient {
        Task<bool> Connect(IPAddress hostname, int port, string password, string username = "");
        bool Connected { get; }
        event EventHandler<IRconPacket> RConDataReceived;
        event EventHandler<EventArgs> RConDisconnected;
        void Disconnect();
        Task<bool> Login();
        Task SendMessage(string Message);
    }
}
