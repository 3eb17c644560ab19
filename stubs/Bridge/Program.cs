// Stand-in (not the real service) for the RenteZo bridge, the IM object storage and the update manifest, in memory.
// Run alone: dotnet run --project stubs/Bridge -- <port> [--Call:WsUrl=ws://127.0.0.1:7880 ...]   (port 0 = any free port)
var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await RenteZo.Stubs.BridgeStub.StartAsync(port, args.Skip(1).ToArray());
Console.WriteLine($"RENTEZO_BRIDGE_URL={server.BridgeUrl}");
Console.WriteLine($"RENTEZO_IM_API_URL={server.ImApiUrl}");
Console.WriteLine($"RENTEZO_UPDATE_URL={server.UpdateUrl}");
await server.WaitForShutdownAsync();
