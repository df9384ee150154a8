/*
 * Chooses one mode from the command line: pinging the broker, running the native tunnel, hosting
 * the broker as a Windows service, or a pipe-creation self-test, each ending with an exit code.
 * Non-Windows hosts get 1 and unrecognised arguments 64.
 */
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using CydaNo.Core.Vpn;
using CydaNo.TunnelService;
using CydaNo.TunnelService.Startup;

if (!OperatingSystem.IsWindows())
{
    return 1;
}

if (args.Length == 1 && string.Equals(args[0], "--ping", StringComparison.Ordinal))
{
    try
    {
        await new CydaNo.Infrastructure.Vpn.NamedPipeVpnTunnelClient().PingAsync(CancellationToken.None);
        Console.WriteLine("BROKER_PING_OK version=1");
        return 0;
    }
    catch
    {
        // Any failure, whether refused access or no broker listening, collapses to exit code 5 and
        // one generic line.
        Console.WriteLine("BROKER_PING_DENIED_OR_UNAVAILABLE");
        return 5;
    }
}

// Tested before service mode, so a two-argument /service call always takes the native path and
// returns its result.
if (args.Length == 2 && string.Equals(args[0], "/service", StringComparison.Ordinal))
{
    var result = NativeTunnelEntrypoint.Run(args[1]);
    NativeTunnelDiagnostics.WriteNativeReturn(result);
    return result;
}

if (BrokerServiceCommandLine.IsServiceMode(args))
{
    // Markers are written in startup order, so the last one in the journal shows how far startup
    // reached.
    var journal = new BrokerStartupJournal(@"C:\ProgramData\CydaNo-Installer\broker-startup.journal");
    journal.Write(BrokerStartupMarker.ProcessEntry);
    journal.Write(BrokerStartupMarker.ServiceModeSelected);
    return WindowsServiceHost.Run(async (ready, cancellationToken) => {
        RegistryKey? settingsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CydaNo");
        try
        {
            var clientIdentity = settingsKey?.GetValue("ClientSid") as string;
            // A missing key or value, a non-string value and a blank string all stop startup here,
            // before the engine or pipe exists.
            if (string.IsNullOrWhiteSpace(clientIdentity))
            {
                throw new InvalidDataException("Broker identity is unavailable.");
            }
            journal.Write(BrokerStartupMarker.RegistryLoaded);
            var engine = new OfficialWireGuardEngine();
            journal.Write(BrokerStartupMarker.OfficialEngineSelected);
            var server = new TunnelPipeServer(clientIdentity, engine, CydaNo.Infrastructure.Vpn.TunnelIpcProtocol.PipeName, new BrokerIpcJournal(@"C:\ProgramData\CydaNo-Installer\broker-ipc-server.journal"));
            journal.Write(BrokerStartupMarker.PipeAclCreated);
            await server.RunAsync(() =>
            {
                // ready() runs only inside the callback handed to RunAsync, after the listening
                // marker is written.
                journal.Write(BrokerStartupMarker.PipeListening);
                ready();
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            settingsKey?.Dispose();
        }
    }, journal);
}

if (args.Length == 1 && string.Equals(args[0], "--diagnose-startup", StringComparison.Ordinal))
{
    try
    {
        var user = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException();
        // Creating and at once disposing a pipe secured for the current user checks that the pipe
        // security can be built and applied, without serving clients.
        using var pipe = TunnelPipeServer.CreatePipe(
            $"CydaNo.Diagnostic.{Environment.ProcessId}",
            CydaNo.Infrastructure.Vpn.TunnelPipeSecurity.Create(user));
        Console.WriteLine("BROKER_STARTUP_DIAGNOSTIC_OK");
        return 0;
    }
    catch (Exception exception)
    {
        Console.WriteLine($"BROKER_STARTUP_DIAGNOSTIC_FAILED class={exception.GetType().Name} code={WindowsServiceHost.ErrorCode(exception)}");
        return 1;
    }
}

return 64;
