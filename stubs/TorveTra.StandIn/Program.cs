// Stands in for TorveTra's update feed, installer download and review server (see StandInServer.cs).
// Usage: dotnet run --project stubs/TorveTra.StandIn -- <folder> <port>
using TorveTra.StandIn;

if (args.Length != 2 || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("usage: TorveTra.StandIn <folder> <port>");
    return 2;
}
using var server = StandInServer.Start(args[0], port);
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on http://127.0.0.1:{port}/ (update, files/, reviews); Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
