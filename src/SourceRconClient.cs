/*
 * Keeps one TCP link to a Source RCON server and runs commands over it. Connect stores the target
 * and password, retries the TCP connect every five seconds, starts the background ReadSocket loop,
 * then repeats Login until the server accepts the password. ReadSocket frames each incoming packet
 * by its four-byte length prefix, parses it and raises the receive events. SendMessage and
 * SendMismatchedMessage catch replies by adding a handler to DataReceived, kept in PacketQueue
 * under the request ID, and AwaitReply removes that handler when the shared
 * CancellationTokenSource is cancelled. Disconnect cancels that token and closes the socket, and
 * read failures call Reconnect, which runs Disconnect and then Connect with the stored settings.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;
using ModuleShared.Utilities;

namespace RCONPlugin
{
  public class SourceRconClient : IRconClient
  {
    //events
    public event EventHandler<SourceRconPacket> DataReceived;
    public event EventHandler<IRconPacket> RConDataReceived;
    /// <summary>
    /// ExecCommand is raised for packets of type ExecCommandOrAuthResponse, and Response for
    /// packets of type Unknown; a packet raises at most one of the two.
    /// </summary>
    public event EventHandler<SourceRconPacket> ExecCommand;
    public event EventHandler<SourceRconPacket> Response;
    /// <summary>
    /// Raised only by SendPacket, after a failed write or flush has closed the stream.
    /// </summary>
    public event EventHandler<ErrorEventArgs> Error;
    /// <summary>
    /// Raised by Disconnect only when the client still reported connected, even if closing it
    /// threw.
    /// </summary>
    public event EventHandler<EventArgs> RConDisconnected;

    //public props
    public bool Connected => client.Connected;

    //private props
    private TcpClient client = new TcpClient();
    /// <summary>
    /// Network stream of the current TcpClient, replaced on each Connect; ReadSocket reads from it
    /// and SendPacket writes to it.
    /// </summary>
    private Stream stream;
    /// <summary>
    /// Connect stores these three before validating them, so Reconnect reuses the last values
    /// given, even those of a call that was refused.
    /// </summary>
    private string Password { get; set; } = "";
    private IPAddress Host { get; set; } = IPAddress.Loopback;
    private int Port { get; set; }

    /// <summary>
    /// Capacity one: a second Connect, such as one started by Reconnect, waits here until the
    /// running one finishes or fails.
    /// </summary>
    private SemaphoreSlim ConnectSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Maps a request ID to its pending reply handler so the handler can be removed from
    /// DataReceived later; TryAdd keeps the first handler stored for an ID.
    /// </summary>
    private ConcurrentDictionary<int, EventHandler<SourceRconPacket>> PacketQueue;
    /// <summary>
    /// True only while the body of Disconnect runs; Connect, Login, the send methods and Reconnect
    /// check it and back off.
    /// </summary>
    private bool Disconnecting;
    /// <summary>
    /// Created anew by each Connect; cancelling it ends the ReadSocket loop, interrupts the login
    /// delay and releases every AwaitReply waiter.
    /// </summary>
    private CancellationTokenSource CancellationTokenSource;

    //a little safeguard
    private const int MaxPacketLen = 262144;

    /// <summary>
    /// Returns false at once when disconnecting, when the password is blank or whitespace, when the
    /// host is null, or when the port is outside 1 to 65535. The TCP connect loop has no attempt
    /// limit, so with an unreachable host this call does not return.
    /// </summary>
    public async Task<bool> Connect(IPAddress hostname, int port, string password, string username = "")
    {
      this.Host = hostname;
      this.Port = port;
      this.Password = password;

      if (this.Disconnecting)
      {
        DefaultLogger.Warning("Source RCON is disconnecting, not connecting...");
        return false;
      }
      if (string.IsNullOrWhiteSpace(this.Password))
      {
        DefaultLogger.Warning("Source RCON password is empty, not connecting...");
        return false;
      }

      if (this.Host == null)
      {
        DefaultLogger.Warning("Source RCON hostname is empty, not connecting...");
        return false;
      }

      if (this.Port < 1 || this.Port > 65535)
      {
        DefaultLogger.Warning("Source RCON port is invalid, not connecting...");
        return false;
      }

      if (this.ConnectSemaphore.CurrentCount == 0)
      {
        DefaultLogger.Debug("Source RCON is waiting for semaphore...");
      }

      await this.ConnectSemaphore.WaitAsync();

      // A fresh table drops handlers left over from an earlier link.
      this.PacketQueue = new ConcurrentDictionary<int, EventHandler<SourceRconPacket>>();

      DefaultLogger.Debug($"Source RCON connecting to {hostname}:{port}...");
      // A new TcpClient is needed because Disconnect closes the old one, and a closed client
      // cannot connect again.
      this.client = new TcpClient();
      while (!this.client.Connected)
      {
        // The delay runs before every attempt, including the first one.
        await Task.Delay(5000);
        try
        {
          DefaultLogger.Debug($"Source RCON connecting...");
          await this.client.ConnectAsync(hostname, port);
        }
        catch
        {
          DefaultLogger.Debug($"Source RCON failed to connect, retrying...");
        }
      }

      DefaultLogger.Debug($"Source RCON getting stream...");

      this.stream = this.client.GetStream();
      this.stream.ReadTimeout = 10000;
      this.stream.WriteTimeout = 10000;

      try
      {
        this.CancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = this.CancellationTokenSource.Token;
        // ReadSocket is async void and is not awaited, so it keeps reading in the background. It
        // must start before Login, because the login reply only arrives through the DataReceived
        // event it raises.
        this.ReadSocket(cancellationToken);

        DefaultLogger.Debug($"Source RCON connected successfully");

        await Task.Delay(2000);

        var loginStatus = false;
        // Loops until the login packet is answered with a matching ID, so a wrong password keeps
        // Connect retrying every five seconds, until Disconnect (also on a dropped link) cancels
        // the delay and Connect returns false below.
        while (!loginStatus)
        {
          // When Disconnect cancels the token, this delay throws, and the outer catch releases the
          // semaphore and returns false.
          await Task.Delay(5000, cancellationToken);
          try
          {
            DefaultLogger.Debug($"Attempting login method...");
            loginStatus = await this.Login();
          }
          catch
          {
            DefaultLogger.Debug($"Source RCON failed to login, retrying...");
          }
        }

        DefaultLogger.Debug($"Source RCON logged in successfully");

        // The semaphore is released on both the success and failure paths, so the next Connect is
        // not blocked.
        this.ConnectSemaphore.Release();

        return true;
      }
      catch
      {
        DefaultLogger.Debug($"Source RCON failed to setup socket");
        this.ConnectSemaphore.Release();
        return false;
      }
    }

    /// <summary>
    /// Setting the flag first stops ReadSocket from calling Reconnect on the read errors that
    /// closing the stream causes.
    /// </summary>
    public void Disconnect()
    {
      DefaultLogger.Debug($"Source RCON disconnecting...");
      this.Disconnecting = true;

      // Cancelling ends the ReadSocket loop and completes pending AwaitReply calls with null.
      this.CancellationTokenSource?.Cancel();
      Task.Delay(2000);
      if (this.client.Connected)
      {
        try
        {
          //the only way to stop beforedata read is to close the stream 
          this.client.GetStream().Close();
          this.client.Close();
          DefaultLogger.Debug($"Source RCON disconnected");
        }
        catch
        {
          DefaultLogger.Debug($"Source RCON failed to disconnect");
        }

        this.RConDisconnected.InvokeSafe(this, EventArgs.Empty);
      }
      else
      {
        // A link whose read failed reports not connected; its stream, which owns the socket, is
        // still closed.
        this.stream?.Close();
      }

      // Reset at the end so that the Connect run by Reconnect, and any later call, is not refused.
      this.Disconnecting = false;
    }

    /// <summary>
    /// Called by ReadSocket on read or parse failures. It is skipped while a Disconnect is running,
    /// and its Connect waits on the semaphore if another Connect holds it.
    /// </summary>
    private async void Reconnect()
    {
      DefaultLogger.Debug($"Source RCON reconnecting method...");
      if (!this.Disconnecting)
      {
        DefaultLogger.Debug($"Source RCON disconnecting...");
        this.Disconnect();
        DefaultLogger.Info("RCON disconnected mid-session, reconnecting...");
        await this.Connect(this.Host, this.Port, this.Password);

        DefaultLogger.Debug($"Source RCON reconnected...");
      }
    }

    /// <summary>
    /// Each packet is a little-endian Int32 length followed by that many bytes. For example, the
    /// prefix 0A 00 00 00 gives len 10, and the next ten bytes are then read and passed to
    /// SourceRconPacket.TryParse.
    /// </summary>
    private async void ReadSocket(CancellationToken cancellationToken)
    {
      if (this.stream == null)
      {
        DefaultLogger.Debug($"Source RCON stream is null, reconnecting...");
        if (!this.Disconnecting && !cancellationToken.IsCancellationRequested)
        {
          this.Reconnect();
        }
        return;
      }

      DefaultLogger.Debug($"Source RCON inside ReadSocket...");

      // The loop runs only while the client is connected and neither Disconnecting nor the token
      // says stop; Connect starts a new loop with a new token.
      while (this.client.Connected && !this.Disconnecting && !cancellationToken.IsCancellationRequested)
      {
        DefaultLogger.Debug($"Source RCON inside ReadSocket loop...");
        if (this.stream == null)
        {
          DefaultLogger.Debug($"Source RCON stream is null, reconnecting...");
          if (!this.Disconnecting && !cancellationToken.IsCancellationRequested)
          {
            this.Reconnect();
          }
          return;
        }

        byte[] packetLen = new byte[4];
        try
        {
          if (this.stream == null)
          {
            DefaultLogger.Debug($"Source RCON stream is null, reconnecting...");
            if (!this.Disconnecting && !cancellationToken.IsCancellationRequested)
            {
              this.Reconnect();
            }
            break;
          }

          DefaultLogger.Debug($"Source RCON ReadSocket reading packet length...");
          // Loops as the data read below does, as one ReadAsync may return fewer than four bytes; a
          // return of 0 means the peer closed.
          int lenRead = 0;
          while (lenRead < 4)
          {
            int count = await this.stream.ReadAsync(packetLen, lenRead, 4 - lenRead);
            if (count == 0)
            {
              break;
            }
            lenRead += count;
          }
        }
        catch (ObjectDisposedException)
        {
          DefaultLogger.Debug($"Source RCON ReadSocket failed to read packet length due to object being disposed of early. If the server was stopped, this is normal.");
          break;
        }
        catch
        {
          DefaultLogger.Debug($"Source RCON failed to read packet length. Closing connection...");
          if (!this.Disconnecting && !cancellationToken.IsCancellationRequested)
          {
            this.Reconnect();
          }
          break;
        }

        // BitConverter reads in host byte order, which is little-endian on common platforms. If
        // the peer closes before sending anything, packetLen stays all zeros and len is 0, so the
        // empty-data branch below reconnects.
        int len = BitConverter.ToInt32(packetLen, 0);

        // Only the four length bytes are consumed here; the next loop treats the bytes that follow
        // them as a new length.
        if (len > MaxPacketLen || len < 0)
        {
          DefaultLogger.Debug($"Source RCON received malformed packet. Length too long or too short. Skipping packet...");
          continue;
        }

        byte[] data = new byte[len];

        if (this.stream != null)
        {
          try
          {
            DefaultLogger.Debug($"Source RCON reading data from packet...");

            int read = 0;
            // Loops until len bytes have arrived; on a return of 0 it stops, and the remaining
            // bytes stay zero.
            while (read < len)
            {
              int count = await this.stream.ReadAsync(data, read, len - read);
              if (count == 0)
              {
                break;
              }
              read += count;
            }
          }
          catch
          {
            DefaultLogger.Debug($"Source RCON failed to read packet data. Reconnecting...");
            if (!this.Disconnecting && !cancellationToken.IsCancellationRequested)
            {
              this.Reconnect();
            }
            break;
          }
        }

        // Only reached with a zero length, since data has exactly len bytes.
        if (data.Length == 0)
        {
          DefaultLogger.Debug($"Source RCON packet data empty. Reconnecting...");
          if (!this.Disconnecting && !cancellationToken.IsCancellationRequested)
          {
            this.Reconnect();
          }
          return;
        }

        if (!SourceRconPacket.TryParse(data, out var packet))
        {
          DefaultLogger.Debug($"Source RCON unable to parse packet. Reconnecting...");
          if (!this.Disconnecting && !cancellationToken.IsCancellationRequested)
          {
            this.Reconnect();
          }
          return;
        }


        if (packet == null)
        {
          DefaultLogger.Debug($"Source RCON packet is null. Reconnecting... (How did this even happen?)");
          if (!this.Disconnecting && !cancellationToken.IsCancellationRequested)
          {
            this.Reconnect();
          }
          return;
        }

        // DataReceived fires first, so reply waiters finish before the type-specific events run.
        this.DataReceived.InvokeSafe(this, packet);
        this.RConDataReceived.InvokeSafe(this, packet);

        //is this a server response?
        if (packet.Type == SourceRconPacket.PacketType.Unknown)
        {
          DefaultLogger.Debug($"Source RCON packet response matched...");
          this.Response.InvokeSafe(this, packet);
        }
        if (packet.Type == SourceRconPacket.PacketType.ExecCommandOrAuthResponse)
        {
          DefaultLogger.Debug($"Source RCON Exec command or auth response packet...");
          this.ExecCommand.InvokeSafe(this, packet);
        }
      }
    }

    public async Task SendMessage(string Message)
    {
      // A null message is sent as an empty body. This overload does not wait for a reply.
      await this.SendPacket(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, Message ?? ""));
    }

    /// <summary>
    /// Returns quietly when not connected or when there is no stream. Write errors are reported
    /// through Error and are not rethrown.
    /// </summary>
    private async Task SendPacket(SourceRconPacket data)
    {
      if (!this.client.Connected)
      {
        DefaultLogger.Debug($"Source RCON tried to send packet when disconnected. Not sending...");
        return;
      }

      byte[] buffer = data.GetBytes();

      if (this.stream != null)
      {
        try
        {
          DefaultLogger.Debug($"Source RCON writing packet to stream...");
          await this.stream.WriteAsync(buffer, 0, buffer.Length);
          DefaultLogger.Debug($"Source RCON flushing after packet send...");
          await this.stream.FlushAsync();
        }
        catch (Exception e)
        {
          DefaultLogger.Debug($"Source RCON failed to send packet. Closing stream...");
          this.stream.Close();
          this.Error.InvokeSafe(this, new ErrorEventArgs(e));
        }
      }
    }

    /// <summary>
    /// Sends without waiting for a reply, so it returns after the write and yields no packet.
    /// </summary>
    public async Task PostMessage(SourceRconPacket data)
    {
      await this.SendMessage(data, true);
    }

    /// <summary>
    /// Returns null when disconnecting, when not connected or when ignoreResponse is set. Otherwise
    /// it gives the first received packet whose ID equals data.ID, of any type.
    /// </summary>
    public async Task<SourceRconPacket> SendMessage(SourceRconPacket data, bool ignoreResponse = false)
    {
      if (this.Disconnecting)
      {
        DefaultLogger.Debug($"Source RCON is disconnecting, not sending message...");
        return null;
      }

      if (!this.Connected)
      {
        DefaultLogger.Debug($"Source RCON not connected when sending message. Not sending...");
        return null;
      }

      var tcs = new TaskCompletionSource<SourceRconPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
      //setup temporary hook to catch server response, also checking ID
      if (!ignoreResponse)
      {
        // The handler is added before sending, so a reply that arrives quickly is not missed.
        DefaultLogger.Debug($"Source RCON waiting for response for sent message...");
        EventHandler<SourceRconPacket> handler = (s, e) =>
        {
          // The stored entry is this same lambda, so removing queued detaches this handler.
          if (e.ID == data.ID)
          {
            DefaultLogger.Debug($"Source RCON found message to send...");
            this.PacketQueue.TryRemove(data.ID, out var queued);
            this.DataReceived -= queued;
            _ = tcs.TrySetResult(e);
          }
        };
        this.PacketQueue.TryAdd(data.ID, handler);

        this.DataReceived += handler;
      }

      //send the data along
      DefaultLogger.Debug($"Source RCON sending message as packet...");
      await this.SendPacket(data);

      if (ignoreResponse)
      {
        DefaultLogger.Debug($"Source RCON response ignored...");
        return null;
      }

      DefaultLogger.Debug($"Source RCON done sending message...");

      // There is no timeout; if no packet with this ID arrives while the link stays up, this await
      // never completes.
      return await this.AwaitReply(tcs, data.ID);
    }

    /// <summary>
    /// Unlike SendMessage, it throws InvalidOperationException when not connected, which Login
    /// catches and turns into false.
    /// </summary>
    private async Task<SourceRconPacket> SendMismatchedMessage(SourceRconPacket data, int AlternateID)
    {
      if (this.Disconnecting)
      {
        DefaultLogger.Debug($"Source RCON is disconnecting, not sending mismatched message...");
        return null;
      }

      if (!this.Connected)
      {
        DefaultLogger.Debug($"Source RCON not connected when sending mismatched message. Not sending...");
        throw new InvalidOperationException("Can't send a message while not connected");
      }

      var tcs = new TaskCompletionSource<SourceRconPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
      //setup temporary hook to catch server response; first match on either ID is the response
      DefaultLogger.Debug($"Source RCON waiting for response from mismatched message...");
      EventHandler<SourceRconPacket> handler = (s, e) =>
      {
        // Only an auth response (type 2) matching either ID completes the wait; the empty response
        // value a server sends first with the request's ID is skipped.
        if ((e.ID == data.ID || e.ID == AlternateID) && e.Type == SourceRconPacket.PacketType.ExecCommandOrAuthResponse)
        {
          DefaultLogger.Debug($"Source RCON sending mismatched message...");
          this.PacketQueue.TryRemove(data.ID, out var queued);
          this.DataReceived -= queued;
          _ = tcs.TrySetResult(e);
        }
      };
      this.PacketQueue.TryAdd(data.ID, handler);

      this.DataReceived += handler;

      //send the data along
      DefaultLogger.Debug($"Source RCON sending packet for mismatched message...");
      await this.SendPacket(data);
      DefaultLogger.Debug($"Source RCON done sending mismatched message...");

      // Waits without timeout; Connect's login loop blocks here if the server never answers the
      // auth packet while the link stays up.
      return await this.AwaitReply(tcs, data.ID);
    }

    /// <summary>
    /// Waits for the reply that the handler queued under this ID sets; when the link is closed
    /// first (Disconnect, or a reconnect after it dropped), detaches that handler and gives null.
    /// </summary>
    private async Task<SourceRconPacket> AwaitReply(TaskCompletionSource<SourceRconPacket> tcs, int id)
    {
      // If the token is already cancelled, Register runs the callback at once and the wait gives
      // null. Disposing the registration after a reply keeps the callback from running later.
      using (this.CancellationTokenSource.Token.Register(() =>
      {
        this.PacketQueue.TryRemove(id, out var queued);
        this.DataReceived -= queued;
        tcs.TrySetResult(null);
      }))
      {
        return await tcs.Task;
      }
    }

    public async Task<bool> Login()
    {
      if (this.Disconnecting)
      {
        DefaultLogger.Debug($"Source RCON is disconnecting, not logging in...");
        return false;
      }

      if (!this.Connected)
      {
        DefaultLogger.Debug($"Source RCON not connected, cannot login...");
        return false;
      }

      DefaultLogger.Debug($"Source RCON sending login packet...");

      // The auth packet always uses ID 0, so the handler is queued and matched under 0.
      var loginPacket = new SourceRconPacket
      {
        Type = SourceRconPacket.PacketType.Auth,
        Body = Password,
        ID = 0
      };

      try
      {
        // Login succeeds only when the first auth response carrying ID 0 or -1 keeps ID 0; a reply
        // with -1 means the password was rejected.
        return (await this.SendMismatchedMessage(loginPacket, -1)).ID == loginPacket.ID;
      }
      catch (InvalidOperationException)
      {
        DefaultLogger.Debug("Tried to send a login packet while not connected. Connection was probably dropped very quickly.");
        return false;
      }
      catch
      {
        // This also covers a null reply from a cancelled wait: reading ID on null throws, and
        // Login then returns false.
        return false;
      }
    }
  }
}
