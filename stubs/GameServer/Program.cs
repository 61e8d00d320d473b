// The stand-in game server's start (not part of this project; see StandInServer):
// dotnet run --project stubs/GameServer -- <port> <password>
using System;
using System.Threading.Tasks;
using GameServer;
using ModuleShared.Utilities;

if (args.Length != 2 || !int.TryParse(args[0], out int port)) {
    Console.Error.WriteLine("usage: dotnet run --project stubs/GameServer -- <port> <password>");
    return 2;
}

StandInServer server = new StandInServer(port, args[1]);
server.Start();
DefaultLogger.Info($"Stand-in game server on 127.0.0.1:{port} (Source RCON over TCP, Quake rcon over UDP); Ctrl+C or the end of standard input stops it");

TaskCompletionSource stopped = new TaskCompletionSource();
Console.CancelKeyPress += (sender, e) => {
    e.Cancel = true;
    stopped.TrySetResult();
};
_ = Task.Run(() => {
    while (Console.ReadLine() != null) {
    }
    stopped.TrySetResult();
});
await stopped.Task;
server.Stop();
return 0;
