// Starts the stand-in provider (StubServer.cs) on a loopback address:
//   dotnet run --project stubs -- 8080 [127.0.0.1]
using StubProvider;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
string host = args.Length > 1 ? args[1] : "127.0.0.1";
using var server = new StubServer(Path.Combine(AppContext.BaseDirectory, "provider.json"));
server.Start(host, port);
Console.WriteLine($"Stand-in provider on {server.Url}  (login demo / demo; update document at {server.Url}/update.json)");
Console.WriteLine("Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
