// Stand-in for the Windows tunnel service (broker), on Linux and for hand runs on Windows: accepts
// connections on the tunnel pipe and hands each one to the service's own
// TunnelPipeServer.ServeAsync (framing, validation, dispatch), which drives StubTunnelEngine in
// place of the WireGuard engine. No caller check: the pipe ACL and client SID check belong to the
// service's own accept loop.
using System.IO.Pipes;
using CydaNo.Infrastructure.Vpn;
using CydaNo.TunnelService;

namespace CydaNo.Stubs;

public sealed class TunnelBrokerStub : IAsyncDisposable
{
    private readonly string _pipeName;
    private readonly TunnelPipeServer _server;
    private readonly CancellationTokenSource _stop = new();
    private Task _acceptLoop = Task.CompletedTask;

    private TunnelBrokerStub(string pipeName)
    {
        _pipeName = pipeName;
        _server = new TunnelPipeServer(ClientIdentity(), new StubTunnelEngine(), pipeName, NullTunnelIpcDiagnosticJournal.Instance);
    }

    /// <summary>
    /// Listens on the pipe before it returns, so a client may connect at once.
    /// </summary>
    public static TunnelBrokerStub Start(string pipeName = TunnelIpcProtocol.PipeName)
    {
        var broker = new TunnelBrokerStub(pipeName);
        broker._acceptLoop = broker.AcceptAsync(broker.CreatePipe());
        return broker;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _acceptLoop.ConfigureAwait(false);
        _stop.Dispose();
    }

    /// <summary>
    /// On Windows the server builds its pipe ACL from a SID, so it gets the current user's;
    /// elsewhere nothing reads it.
    /// </summary>
    private static string ClientIdentity()
        => OperatingSystem.IsWindows() ? System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value : "stub-client";

    private NamedPipeServerStream CreatePipe() => new(
        _pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task AcceptAsync(NamedPipeServerStream pipe)
    {
        var connections = new List<Task>();
        try
        {
            while (true)
            {
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                // The next instance exists before this one is served and closed: off Windows the
                // last instance to close also closes the listening socket, resetting clients that
                // are already queued on it.
                var next = CreatePipe();
                connections.Add(ServeAsync(pipe));
                pipe = next;
            }
        }
        catch (OperationCanceledException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
        await Task.WhenAll(connections).ConfigureAwait(false);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using (pipe.ConfigureAwait(false))
        {
            try
            {
                await _server.ServeAsync(pipe, _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
