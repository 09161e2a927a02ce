// Stand-in for the licence server (see RefusingLicenseServer.cs), run by hand:
//   dotnet run --project stubs/LicenseServer -- [port]
// then set license.server_url to the address it prints.
using LicenseServer;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
using var server = new RefusingLicenseServer(port, Console.Out);
Console.WriteLine($"Licence server stand-in on {server.Url} (refuses every activation and validation; no updates).");
Console.WriteLine("Set license.server_url to that address. Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
