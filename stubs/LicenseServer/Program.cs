// Entry point of the licence server stand-in (see RefusingLicenseServer.cs): takes the port to
// listen on at 127.0.0.1 (0 picks a free one) and refuses every licensing call until stopped
// with Ctrl+C.
using TalviRen.Stubs.LicenseServer;

if (args.Length != 1 || !int.TryParse(args[0], out var port) || port is < 0 or > 65535)
{
    Console.Error.WriteLine("Usage: dotnet run --project stubs/LicenseServer -- <port>");
    return 2;
}

using var server = RefusingLicenseServer.Start(port);
Console.WriteLine($"TalviRen licence server stand-in refusing every call at {server.BaseAddress} (Ctrl+C to stop).");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
