// Starts the WINOSE LIMS stand-in on 127.0.0.1, port 5080 unless another is given:
//   dotnet run --project stubs/WinoseStandIn -- [port]
using WinoseStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : WinoseServer.DefaultPort;
await using WinoseServer server = await WinoseServer.StartAsync(port);
Console.WriteLine($"WINOSE stand-in listening on {server.Url} (Ctrl+C stops it)");
await server.App.WaitForShutdownAsync();
