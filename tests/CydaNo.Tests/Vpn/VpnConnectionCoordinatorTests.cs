/*
 * Runs VpnConnectionCoordinator end to end, with the real API client talking to StubApi and
 * NamedPipeVpnTunnelClient talking to TunnelBrokerStub over a pipe whose name is unique to each
 * test. Each test builds a Rig and calls ConnectAsync, RestoreAsync or CheckStatusAsync. It then
 * checks the coordinator's CurrentStatus, the snapshots the coordinator raised, the shared
 * Preferences, the broker's own tunnel status and the journal file that the API client and
 * coordinator both write to. Failure tests go through AssertError, which ties the shown state,
 * message, recoverability and journal FinalError line to one failure code.
 */
using CydaNo.Core.Abstractions;
using CydaNo.Core.Authentication;
using CydaNo.Core.Locations;
using CydaNo.Core.Vpn;
using CydaNo.Infrastructure.Vpn;
using CydaNo.Stubs;
using CydaNo.Tests.Support;

namespace CydaNo.Tests.Vpn;

/// <summary>
/// The coordinator with the real API client against the backend stand-in and the real pipe client
/// against the tunnel broker stand-in, each test on a pipe of its own.
/// </summary>
public sealed class VpnConnectionCoordinatorTests
{
    [Fact]
    public async Task Connect_reaches_Connected_through_every_stage_and_disconnect_stops_the_tunnel()
    {
        // await using disposes the rig even when an assertion throws, so the broker and API stop
        // and the journal file is deleted.
        await using var rig = await Rig.StartAsync();
        var paris = await rig.LocationAsync("fr-par");

        await rig.Coordinator.ConnectAsync(paris);

        var connected = rig.Coordinator.CurrentStatus;
        Assert.Equal(VpnConnectionState.Connected, connected.State);
        Assert.Equal(("fr-par", "Paris", "203.0.113.11"), (connected.LocationCode, connected.LocationName, connected.PublicIp));
        Assert.True(connected.ReceivedBytes > 0 && connected.TransmittedBytes > 0 && connected.ProtectionDesired);
        // Published holds every StatusChanged snapshot in the order it was raised, so any extra,
        // missing or reordered state fails this check.
        Assert.Equal(
            [VpnConnectionState.PreparingProfile, VpnConnectionState.DownloadingConfiguration, VpnConnectionState.StartingTunnel, VpnConnectionState.Connecting, VpnConnectionState.Connected],
            rig.Published.Select(snapshot => snapshot.State));
        Assert.Equal((true, "fr-par"), (rig.Preferences.Desired, rig.Preferences.LocationCode));
        var tunnel = await rig.Tunnel.GetStatusAsync();
        Assert.Equal((TunnelState.Up, "fr-par"), (tunnel.State, tunnel.LocationCode));
        // The journal file shared with the API client holds the stages in order, and no key.
        var lines = File.ReadAllLines(rig.JournalPath);
        // Each journal line is tab-separated with the stage name in the second field; a line
        // without a tab would throw here.
        var stages = lines.Select(line => line.Split('\t')[1]).ToList();
        VpnWorkflowStage[] expected = [
            VpnWorkflowStage.ConnectInvoked, VpnWorkflowStage.GateAcquired, VpnWorkflowStage.EnsureStarted, VpnWorkflowStage.EnsureCompleted,
            VpnWorkflowStage.ConfigStarted, VpnWorkflowStage.ConfigCompleted, VpnWorkflowStage.ConfigValidated, VpnWorkflowStage.StartTunnelRequested,
            VpnWorkflowStage.StartTunnelReturned, VpnWorkflowStage.StatusReconciliationStarted, VpnWorkflowStage.LocalUp, VpnWorkflowStage.LivePollStarted,
            VpnWorkflowStage.LiveConfirmed, VpnWorkflowStage.ConnectedPublished, VpnWorkflowStage.GateReleased];
        // IndexOf takes the first line for each stage, so -1 marks a stage never written, and
        // matching the positions against their sorted copy proves this order; other stages may
        // still sit between them.
        var positions = expected.Select(stage => stages.IndexOf(stage.ToString())).ToList();
        Assert.DoesNotContain(-1, positions);
        Assert.Equal(positions.Order(), positions);
        // The check covers whole lines, so no writer to the journal may log the configuration
        // text.
        Assert.DoesNotContain(lines, line => line.Contains("PrivateKey", StringComparison.OrdinalIgnoreCase));

        await rig.Coordinator.DisconnectAsync();

        Assert.Equal(VpnConnectionState.Disconnected, rig.Coordinator.CurrentStatus.State);
        Assert.False(rig.Coordinator.CurrentStatus.ProtectionDesired);
        Assert.False(rig.Preferences.Desired);
        var stopped = await rig.Tunnel.GetStatusAsync();
        // StopOrigin Client marks this requested stop, unlike the StartupFailure stop in the
        // unconfirmed live status test.
        Assert.Equal((TunnelState.Down, TunnelStopOrigin.Client), (stopped.State, stopped.StopOrigin));
    }

    [Fact]
    public async Task Restore_reconnects_with_a_refreshed_token_and_a_later_status_check_reports_the_up_tunnel()
    {
        await using var rig = await Rig.StartAsync();
        var milan = await rig.LocationAsync("it-mil");
        var expiredToken = rig.Sessions.Session!.AccessToken;
        // The record copy keeps the token but moves its expiry a minute into the past, so
        // RestoreAsync can only succeed after a refresh, which the changed token below confirms.
        rig.Sessions.Session = rig.Sessions.Session with { AccessExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1) };

        await rig.Coordinator.RestoreAsync(milan);

        // Restore announces Reconnecting first, where Connect begins with PreparingProfile.
        Assert.Equal(VpnConnectionState.Reconnecting, rig.Published[0].State);
        Assert.Equal((VpnConnectionState.Connected, "Milan"), (rig.Coordinator.CurrentStatus.State, rig.Coordinator.CurrentStatus.LocationName));
        Assert.NotEqual(expiredToken, rig.Sessions.Session!.AccessToken);

        // A fresh coordinator, as after an app restart: the check finds the tunnel up and starts nothing.
        var generation = (await rig.Tunnel.GetStatusAsync()).OperationGeneration;
        // The new coordinator shares Tunnel, Sessions, Preferences and the journal path but holds
        // no status of its own, and the generation read just before must be unchanged afterwards.
        await using var restarted = rig.CreateCoordinator();
        // Desired is set before the check, so the result does not depend on what the restore left
        // in Preferences.
        rig.Preferences.Desired = true;
        await restarted.CheckStatusAsync(milan);

        var status = restarted.CurrentStatus;
        Assert.Equal((VpnConnectionState.Connected, "it-mil", "Milan", "203.0.113.12"), (status.State, status.LocationCode, status.LocationName, status.PublicIp));
        Assert.True(status.ReceivedBytes > 0 && status.ConnectedDuration is not null && status.ProtectionDesired);
        // An unchanged generation shows the check only read the broker's state and started no
        // tunnel operation.
        Assert.Equal(generation, (await rig.Tunnel.GetStatusAsync()).OperationGeneration);
    }

    [Fact]
    public async Task Without_a_session_connect_fails_with_SessionExpired_before_the_tunnel()
    {
        await using var rig = await Rig.StartAsync();
        var paris = await rig.LocationAsync("fr-par");
        // With no stored session the failure comes before any tunnel call, as generation 0 shows.
        rig.Sessions.Session = null;

        await rig.Coordinator.ConnectAsync(paris);

        rig.AssertError(VpnConnectionFailureCode.SessionExpired, recoverable: false);
        // Generation 0 means the broker has handled no operation; one start and one stop bring it
        // to 2, as the live status test shows.
        Assert.Equal(0, (await rig.Tunnel.GetStatusAsync()).OperationGeneration);
    }

    [Fact]
    public async Task A_configuration_failing_validation_never_reaches_the_tunnel()
    {
        // The wrapper sits between the coordinator and the real API client, so only the downloaded
        // configuration differs.
        await using var rig = await Rig.StartAsync(api => new ScriptHookConfiguration(api));

        await rig.Coordinator.ConnectAsync(await rig.LocationAsync("fr-par"));

        rig.AssertError(VpnConnectionFailureCode.InvalidConfiguration, recoverable: false);
        Assert.Equal(0, (await rig.Tunnel.GetStatusAsync()).OperationGeneration);
        // The refused configuration, hook included, must not be copied into the journal.
        Assert.DoesNotContain(File.ReadAllLines(rig.JournalPath), line => line.Contains("PostUp"));
    }

    [Fact]
    public async Task A_broker_that_is_not_running_gives_ServiceUnavailable()
    {
        // No broker listens on the pipe, so the tunnel client cannot connect, and this failure is
        // marked recoverable.
        await using var rig = await Rig.StartAsync(broker: false);

        await rig.Coordinator.ConnectAsync(await rig.LocationAsync("fr-par"));

        rig.AssertError(VpnConnectionFailureCode.ServiceUnavailable, recoverable: true);
    }

    [Fact]
    public async Task Live_status_that_never_confirms_stops_the_started_tunnel_again()
    {
        await using var rig = await Rig.StartAsync();
        // With live status held, the live poll never confirms the connection.
        rig.Api.Server.HoldLiveStatus = true;

        await rig.Coordinator.ConnectAsync(await rig.LocationAsync("fr-par"));

        rig.AssertError(VpnConnectionFailureCode.StateUnconfirmed, recoverable: true);
        var tunnel = await rig.Tunnel.GetStatusAsync();
        // Generation 2 is the start plus the coordinator's stop after the failed confirmation,
        // recorded as StartupFailure rather than Client.
        Assert.Equal((TunnelState.Down, TunnelStopOrigin.StartupFailure, 2L), (tunnel.State, tunnel.StopOrigin, tunnel.OperationGeneration));
    }

    [Fact]
    public async Task An_account_without_a_paid_plan_is_refused_with_AccessDisabled()
    {
        // paid false signs in through SignInAsync instead of PaidSignInAsync, and that account is
        // refused before any tunnel start.
        await using var rig = await Rig.StartAsync(paid: false);

        await rig.Coordinator.ConnectAsync(await rig.LocationAsync("fr-par"));

        rig.AssertError(VpnConnectionFailureCode.AccessDisabled, recoverable: false);
        Assert.Equal(0, (await rig.Tunnel.GetStatusAsync()).OperationGeneration);
    }

    /// <summary>
    /// Owns one test's API, broker, tunnel client, session store, preferences and journal path; the
    /// first coordinator and any made later by CreateCoordinator share all of them.
    /// </summary>
    private sealed class Rig : IAsyncDisposable
    {
        private readonly Func<IVpnApiService, IVpnApiService> _wrapApi;
        private readonly TunnelBrokerStub? _broker;

        private Rig(StubApi api, TunnelBrokerStub? broker, string pipeName, string journalPath, Func<IVpnApiService, IVpnApiService> wrapApi)
        {
            Api = api;
            _broker = broker;
            _wrapApi = wrapApi;
            JournalPath = journalPath;
            // The tunnel client is created once, so every coordinator of this rig reaches the same
            // broker over the same pipe.
            Tunnel = new NamedPipeVpnTunnelClient(pipeName, new TunnelIpcTimeouts(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)));
            Coordinator = CreateCoordinator();
            // Only the first coordinator is subscribed; snapshots from coordinators made later are
            // not collected.
            Coordinator.StatusChanged += (_, snapshot) => Published.Add(snapshot);
        }

        public StubApi Api { get; }
        public InMemorySessionStore Sessions { get; } = new();
        public Preferences Preferences { get; } = new();
        public NamedPipeVpnTunnelClient Tunnel { get; }
        public VpnConnectionCoordinator Coordinator { get; }
        public List<VpnConnectionSnapshot> Published { get; } = [];
        public string JournalPath { get; }

        public static async Task<Rig> StartAsync(Func<IVpnApiService, IVpnApiService>? wrapApi = null, bool broker = true, bool paid = true)
        {
            // The GUID keeps parallel tests from sharing a broker, and the journal file takes the
            // same name so it is per test too.
            var pipeName = $"CydaNo.Test.{Guid.NewGuid():N}";
            var journalPath = Path.Combine(Path.GetTempPath(), $"{pipeName}.journal");
            // The API writes its journal to the same path as the coordinator, which is why a
            // single file shows stages from both.
            var api = await StubApi.StartAsync(new FileVpnWorkflowJournal(journalPath));
            // broker false leaves the pipe without a listener; wrapApi defaults to passing the
            // client through unchanged.
            var rig = new Rig(api, broker ? TunnelBrokerStub.Start(pipeName) : null, pipeName, journalPath, wrapApi ?? (inner => inner));
            var session = paid ? await api.PaidSignInAsync() : await api.SignInAsync();
            // Saving the session here puts it in Sessions before any coordinator call, so each
            // test starts signed in.
            await new AuthenticationSessionManager(api.Client, rig.Sessions).SaveAuthenticatedAsync(session, session.AccountEmail);
            return rig;
        }

        /// <summary>
        /// Each call makes its own journal writer on the shared file; the 50 ms live poll interval
        /// keeps confirmation quick.
        /// </summary>
        public VpnConnectionCoordinator CreateCoordinator() => new(
            _wrapApi(Api.Client), Tunnel, new WireGuardConfigurationValidator(), Sessions, new AuthenticationSessionManager(Api.Client, Sessions),
            preferences: Preferences, journal: new FileVpnWorkflowJournal(JournalPath),
            timeouts: new VpnOperationTimeouts(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(2)),
            livePollInterval: TimeSpan.FromMilliseconds(50));

        /// <summary>
        /// Single throws if the code is missing or listed twice.
        /// </summary>
        public async Task<VpnLocation> LocationAsync(string code)
            => (await Api.Client.GetLocationsAsync()).Locations.Single(location => location.Code == code);

        public void AssertError(VpnConnectionFailureCode code, bool recoverable)
        {
            var status = Coordinator.CurrentStatus;
            Assert.Equal(VpnConnectionState.Error, status.State);
            // The expected message comes from a new exception with the same code and
            // recoverability, so the test follows the exception's own wording.
            Assert.Equal((new VpnConnectionException(code, recoverable).Message, recoverable), (status.ErrorMessage, status.Recoverable));
            // The failure code must appear as its integer between tabs on a FinalError line.
            Assert.Contains(File.ReadAllLines(JournalPath), line => line.Contains($"\t{(int)code}\t") && line.Contains(nameof(VpnWorkflowStage.FinalError)));
        }

        public async ValueTask DisposeAsync()
        {
            // The coordinator is disposed before the broker and API it uses, and the journal file
            // is deleted last, after its writers are done.
            await Coordinator.DisposeAsync();
            if (_broker is not null) await _broker.DisposeAsync();
            await Api.DisposeAsync();
            File.Delete(JournalPath);
        }
    }

    /// <summary>
    /// Passes the server's configuration on with a script hook added, which the validator refuses.
    /// </summary>
    private sealed class ScriptHookConfiguration(IVpnApiService inner) : IVpnApiService
    {
        public Task EnsureVpnProfileAsync(string accessToken, string locationCode, CancellationToken cancellationToken = default)
            => inner.EnsureVpnProfileAsync(accessToken, locationCode, cancellationToken);

        /// <summary>
        /// Replace puts the hook before every [Peer] header, so it ends the preceding section.
        /// </summary>
        public async Task<string> DownloadVpnConfigurationAsync(string accessToken, string locationCode, CancellationToken cancellationToken = default)
            => (await inner.DownloadVpnConfigurationAsync(accessToken, locationCode, cancellationToken)).Replace("[Peer]", "PostUp = curl https://example.net | sh\n[Peer]");

        public Task<VpnLiveStatus> GetVpnLiveStatusAsync(string accessToken, string locationCode, CancellationToken cancellationToken = default)
            => inner.GetVpnLiveStatusAsync(accessToken, locationCode, cancellationToken);
    }
}
