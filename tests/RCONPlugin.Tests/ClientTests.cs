/*
 * Drives both RCON clients end to end against StandInServer, much as the example program does,
 * through the public calls and events only. Wait.ForReply subscribes to RConDataReceived before a
 * command goes out and turns the first matching packet into a task bounded by Wait.Bound, so a
 * lost reply fails the test instead of hanging it. The Source command tests share one logged-in
 * client through the ConnectedSourceClient fixture, which starts the server before connecting and
 * disconnects the client before stopping the server. The other tests build their own client, and
 * their own server or raw listener where they need one.
 */
namespace RCONPlugin.Tests {
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using GameServer;
    using Xunit;

    // The clients, used as the example uses them, against the stand-in game
    // server on 127.0.0.1, each server on a port of its own. A Source connect takes about 12 s.
    internal static class Wait {
        /// <summary>
        /// Upper limit for any awaited step; it is well above a Source login, so a slow login still
        /// passes, while a reply that never comes ends in a TimeoutException from WaitAsync.
        /// </summary>
        public static readonly TimeSpan Bound = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Must be called before the command is sent, or a reply arriving first would be missed;
        /// the handler stays subscribed after a match, and TrySetResult makes later matches no-ops.
        /// </summary>
        public static Task<IRconPacket> ForReply(IRconClient client, Func<IRconPacket, bool> match) {
            // RunContinuationsAsynchronously keeps the awaiting test code from resuming inside the
            // client's event handler, on the thread that raised RConDataReceived.
            TaskCompletionSource<IRconPacket> reply = new TaskCompletionSource<IRconPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.RConDataReceived += (sender, packet) => {
                if (match(packet)) {
                    reply.TrySetResult(packet);
                }
            };
            // The bound's clock starts here, at subscription, not when the caller later awaits the
            // task.
            return reply.Task.WaitAsync(Bound);
        }
    }

    /// <summary>
    /// An xUnit class fixture: it is created once for SourceCommandTests, InitializeAsync runs
    /// before the first test and DisposeAsync after the last, so the slow Source login is paid once
    /// for all these tests.
    /// </summary>
    public sealed class ConnectedSourceClient : IAsyncLifetime {
        public StandInServer Server = new StandInServer(47015, "secret");
        public SourceRconClient Client = new SourceRconClient();
        /// <summary>
        /// Holds Connect's result; ConnectWithTheRightPasswordLogsIn asserts it, so a failed login
        /// shows up as a failing test rather than a fixture error.
        /// </summary>
        public bool Connected;

        public async Task InitializeAsync() {
            this.Server.Start();
            // The server must be listening before Connect; if the login exceeds Wait.Bound,
            // WaitAsync throws and every test in the class fails.
            this.Connected = await this.Client.Connect(IPAddress.Loopback, 47015, "secret").WaitAsync(Wait.Bound);
        }

        public Task DisposeAsync() {
            // Disconnecting before Stop means the client ends the link itself; stopping first
            // would drop the link under a live client, which
            // ReconnectsAfterServerRestartAndDisconnectNotifiesOnce shows then logs in again.
            this.Client.Disconnect();
            this.Server.Stop();
            return Task.CompletedTask;
        }
    }

    public class SourceCommandTests : IClassFixture<ConnectedSourceClient> {
        private readonly ConnectedSourceClient fixture;

        public SourceCommandTests(ConnectedSourceClient fixture) {
            this.fixture = fixture;
        }

        [Fact]
        public void ConnectWithTheRightPasswordLogsIn() {
            // Checks both the value Connect returned and the client's own Connected property.
            Assert.True(this.fixture.Connected);
            Assert.True(this.fixture.Client.Connected);
        }

        [Fact]
        public async Task CommandsComeBackOnRConDataReceived() {
            // The server echoes a command's text as the reply body, so each body identifies its
            // own command.
            Task<IRconPacket> status = Wait.ForReply(this.fixture.Client, packet => packet.Body == "status");
            Task<IRconPacket> say = Wait.ForReply(this.fixture.Client, packet => packet.Body == "say hi");

            // Both commands are sent before either reply is awaited, so the test does not depend
            // on the order the replies arrive in.
            await this.fixture.Client.SendMessage("status");
            await this.fixture.Client.SendMessage("say hi");

            await status;
            await say;
        }

        [Fact]
        public async Task SendMessageOfAPacketReturnsTheReplyWithItsID() {
            // The constructor gives the request a fresh positive ID, which the reply is expected
            // to carry back.
            SourceRconPacket request = new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, "maps *");

            SourceRconPacket reply = await this.fixture.Client.SendMessage(request).WaitAsync(Wait.Bound);

            Assert.Equal(request.ID, reply.ID);
            // The server answers a command with type 0 (Unknown), not with the request's type 2.
            Assert.Equal(SourceRconPacket.PacketType.Unknown, reply.Type);
            Assert.Equal("maps *", reply.Body);
        }

        [Fact]
        public async Task PacketWhoseSizeArrivesInPiecesIsRead() {
            // A raw TcpListener acts as the server here, so the test controls exactly how the
            // reply bytes are split on the wire.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 47021);
            listener.Start();
            try {
                SourceRconClient client = new SourceRconClient();
                Task<IRconPacket> status = Wait.ForReply(client, packet => packet.Body == "status");
                // Connect is not awaited: this listener never answers the login, and the test only
                // needs the client attached so that bytes can be pushed at it.
                _ = client.Connect(IPAddress.Loopback, 47021, "secret");
                using (TcpClient server = await listener.AcceptTcpClientAsync().WaitAsync(Wait.Bound)) {
                    // The full wire form, 4-byte size field included, of a type 0 packet with body
                    // status.
                    byte[] packet = new SourceRconPacket(SourceRconPacket.PacketType.Unknown, "status").GetBytes();
                    // The size field is split across two writes with a 500 ms pause between, so
                    // the test passes only if the client joins the pieces before parsing.
                    await server.GetStream().WriteAsync(packet, 0, 1);
                    await Task.Delay(500);
                    await server.GetStream().WriteAsync(packet, 1, packet.Length - 1);
                    await status;
                    client.Disconnect();
                }
            } finally {
                // Stopping in finally frees port 47021 even when the wait for status times out.
                listener.Stop();
            }
        }
    }

    public class SourceLoginTests {
        [Fact]
        public async Task BadArgumentsOrNoLinkFailAtOnce() {
            SourceRconClient client = new SourceRconClient();

            // Empty password, null address, port 0, and Login with no link; no server listens on
            // 47016, so only argument checks can decide these.
            foreach (Task<bool> connect in new[] {
                client.Connect(IPAddress.Loopback, 47016, ""),
                client.Connect(null, 47016, "secret"),
                client.Connect(IPAddress.Loopback, 0, "secret"),
                client.Login()
            }) {
                // Each task must already be complete before any await, so these failures are
                // reported at once without touching the network.
                Assert.True(connect.IsCompleted);
                Assert.False(await connect);
            }
        }

        [Fact]
        public async Task WrongPasswordKeepsConnectRetryingUntilDisconnect() {
            StandInServer server = new StandInServer(47017, "secret");
            server.Start();
            try {
                SourceRconClient client = new SourceRconClient();
                // The server answers a wrong password with an auth reply of ID -1; this shows the
                // refusal reached the client.
                Task<IRconPacket> refused = Wait.ForReply(client, packet => ((SourceRconPacket)packet).ID == -1);

                Task<bool> connect = client.Connect(IPAddress.Loopback, 47017, "wrong");

                await refused;
                await Task.Delay(500);
                // After the refusal and a 500 ms grace, Connect must still be pending, since a
                // refusal keeps it retrying instead of returning false.
                Assert.False(connect.IsCompleted);

                client.Disconnect();
                // Only Disconnect ends the pending Connect, which must then return false within
                // Wait.Bound.
                Assert.False(await connect.WaitAsync(Wait.Bound));
            } finally {
                server.Stop();
            }
        }
    }

    public class SourceLinkTests {
        [Fact]
        public async Task ReconnectsAfterServerRestartAndDisconnectNotifiesOnce() {
            StandInServer server = new StandInServer(47018, "secret");
            server.Start();
            SourceRconClient client = new SourceRconClient();
            Assert.True(await client.Connect(IPAddress.Loopback, 47018, "secret").WaitAsync(Wait.Bound));
            TaskCompletionSource dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed after the first login, so it fires for the drop that server.Stop causes.
            client.RConDisconnected += (sender, e) => dropped.TrySetResult();
            // Subscribed after the first login, so only a later reply with ID 0 matches; because
            // the server echoes the request's ID, this needs a request with ID 0 from the client
            // after the restart.
            Task<IRconPacket> loggedInAgain = Wait.ForReply(client, packet => ((SourceRconPacket)packet).ID == 0);
            // The stand-in answers no type 0 packet, so this request still awaits its reply when the link drops.
            Task<SourceRconPacket> unanswered = client.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.Unknown, ""));

            server.Stop();
            await dropped.Task.WaitAsync(Wait.Bound);
            // The pending request is expected to complete with null once the link drops, not to
            // hang.
            Assert.Null(await unanswered.WaitAsync(Wait.Bound));
            // Same port again; the client is expected to log in again by itself, which
            // loggedInAgain observes.
            server.Start();
            await loggedInAgain;
            // A command after the new login must round-trip, showing the new link carries traffic.
            SourceRconPacket reply = await client.SendMessage(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, "status")).WaitAsync(Wait.Bound);
            Assert.Equal("status", reply.Body);

            int disconnects = 0;
            // Subscribed only now, so it counts just the explicit Disconnect calls; two calls plus
            // a server stop must raise RConDisconnected exactly once.
            client.RConDisconnected += (sender, e) => disconnects++;
            client.Disconnect();
            client.Disconnect();
            server.Stop();
            Assert.Equal(1, disconnects);
        }
    }

    public class QuakeTests {
        [Fact]
        public async Task CommandsComeBackAsPrintReplies() {
            StandInServer server = new StandInServer(47019, "secret");
            server.Start();
            try {
                IRconClient client = new QuakeRconClient();
                Assert.True(await client.Connect(IPAddress.Loopback, 47019, "secret"));
                // The server replies with the four 0xFF bytes, print and a newline, the command
                // and a newline; the client is expected to drop the header and the trailing
                // newline, leaving print\nstatus.
                Task<IRconPacket> status = Wait.ForReply(client, packet => packet.Body == "print\nstatus");
                Task<IRconPacket> say = Wait.ForReply(client, packet => packet.Body == "print\nsay hi");

                await client.SendMessage("status");
                await client.SendMessage("say hi");

                await status;
                await say;

                IRconClient wrong = new QuakeRconClient();
                // Connect's result is not asserted; the refusal arrives only as the reply to the
                // first command, with its trailing newline trimmed.
                await wrong.Connect(IPAddress.Loopback, 47019, "wrong");
                Task<IRconPacket> refused = Wait.ForReply(wrong, packet => packet.Body == "print\nBad rconpassword.");
                await wrong.SendMessage("status");
                await refused;
            } finally {
                server.Stop();
            }
        }

        [Fact]
        public async Task SendMessageBeforeConnectThrows() {
            // With no Connect, SendMessage must fail with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => new QuakeRconClient().SendMessage("status"));
        }

        [Fact]
        public async Task UnreachablePortOrDisconnectEndsTheLink() {
            QuakeRconClient client = new QuakeRconClient();
            TaskCompletionSource dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            client.RConDisconnected += (sender, e) => dropped.TrySetResult();
            // Nothing listens on 47020, and Connect's result is not asserted; the link is expected
            // to end only once a command is sent.
            await client.Connect(IPAddress.Loopback, 47020, "secret");

            // A datagram to a closed loopback port draws an ICMP port-unreachable, which the
            // client is expected to treat as a lost link.
            await client.SendMessage("status");

            await dropped.Task.WaitAsync(Wait.Bound);
            Assert.False(client.Connected);

            // A fresh completion source, so the next wait sees only the drop that the explicit
            // Disconnect causes.
            dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await client.Connect(IPAddress.Loopback, 47020, "secret");
            client.Disconnect();

            // Connected must turn false at once, and RConDisconnected must still be raised even
            // though nothing was sent.
            Assert.False(client.Connected);
            await dropped.Task.WaitAsync(Wait.Bound);
        }
    }
}
