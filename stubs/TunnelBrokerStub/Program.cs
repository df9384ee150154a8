// Stand-in for the Windows tunnel service (broker): serves the tunnel pipe (Linux or Windows) with the
// service's own request handling and a stand-in WireGuard device.
// Usage: dotnet run --project stubs/TunnelBrokerStub [pipe name]   (default CydaNo.Tunnel.v1)
using CydaNo.Infrastructure.Vpn;
using CydaNo.Stubs;

var pipeName = args.Length > 0 ? args[0] : TunnelIpcProtocol.PipeName;
await using var broker = TunnelBrokerStub.Start(pipeName);
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
Console.WriteLine($"Tunnel broker stub serving pipe {pipeName}; Ctrl+C stops it.");
await stopped.Task;
