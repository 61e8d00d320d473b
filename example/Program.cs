// The example program: does the panel's part (the panel loads this plug-in and is not part of this
// project). It connects one client, sends each line of standard input and prints each reply.
// dotnet run --project example -- <source|quake> <ip> <port> <password>
using System;
using System.Net;
using System.Threading.Tasks;
using RCONPlugin;

if (args.Length != 4 || (args[0] != "source" && args[0] != "quake")
    || !IPAddress.TryParse(args[1], out IPAddress ip) || !int.TryParse(args[2], out int port)) {
    Console.Error.WriteLine("usage: dotnet run --project example -- <source|quake> <ip> <port> <password>");
    return 2;
}

IRconClient client = args[0] == "source" ? new SourceRconClient() : new QuakeRconClient();
client.RConDataReceived += (sender, packet) => Console.WriteLine(packet.Body);
client.RConDisconnected += (sender, e) => Console.WriteLine("(disconnected)");

if (!await client.Connect(ip, port, args[3])) {
    return 1;
}

string line;
while ((line = Console.ReadLine()) != null) {
    await client.SendMessage(line);
}

// Gives the last replies a moment to arrive.
await Task.Delay(1000);
client.Disconnect();
return 0;
