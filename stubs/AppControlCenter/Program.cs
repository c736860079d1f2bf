// Stand-in for the backend server: dotnet run --project stubs/AppControlCenter -- --urls http://127.0.0.1:5080 [--api-key KEY]
using AppControlCenter.StandIn;

await using var server = await StandInServer.StartAsync(args);
Console.WriteLine($"stand-in listening on {server.BaseUrl} (api key \"{server.ApiKey}\")");
await server.App.WaitForShutdownAsync();
