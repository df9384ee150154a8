/*
 * Drives the signed-in home view model through AppHarness: loading locations, account and
 * activity; choosing a location; opening the portal; turning protection on and off; restoring it
 * on the next load; signing out; and the errors shown with no session or no network. Each call to
 * app.Home() builds a fresh view model over the same harness, so a second instance shows what the
 * first one left in the preferences and session store.
 */
using CydaNo.Core.Authentication;
using CydaNo.Core.Locations;
using CydaNo.Core.Vpn;
using CydaNo.Stubs.Api;
using CydaNo.Tests.Support;

namespace CydaNo.Tests.App;

/// <summary>
/// The signed-in home's view model driven as its page drives it, with the real services against
/// the backend and tunnel stand-ins.
/// </summary>
public sealed class AuthenticatedHomeTests
{
    [Fact]
    public async Task SignedInLoadShowsLocationsAccountActivityAndRemembersTheSelection()
    {
        await using var app = await AppHarness.StartAsync();
        await app.SignInAsync();
        var home = app.Home();

        await home.LoadCommand.ExecuteAsync();

        // Here the unavailable gb-lon comes last, and nothing is selected on a first load.
        Assert.Equal(["fr-par", "it-mil", "us-nyc", "gb-lon"], home.Locations.Select(l => l.Code));
        Assert.Null(home.SelectedLocation);
        Assert.Equal((CydaNoApiStubServer.SeededEmail, 1), (home.Account?.Email, home.Account?.DevicesUsed));
        Assert.Equal("Signed in", Assert.Single(home.Activity).Title);
        Assert.Null(home.LocationsError ?? home.AccountError ?? home.ActivityError);

        home.SelectedSectionIndex = (int)AuthenticatedSection.Locations;
        var london = home.Locations.Single(l => l.Code == "gb-lon");
        // Selecting the unavailable location is ignored and leaves the Locations section showing;
        // selecting an available one marks only it as selected and switches back to Home.
        home.SelectLocationCommand.Execute(london);
        Assert.Null(home.SelectedLocation);
        Assert.Equal((int)AuthenticatedSection.Locations, home.SelectedSectionIndex);
        home.SelectLocationCommand.Execute(home.Locations[0]);
        Assert.True(home.Locations[0].IsSelected && !london.IsSelected);
        Assert.Equal((int)AuthenticatedSection.Home, home.SelectedSectionIndex);

        await home.OpenPortalCommand.ExecuteAsync();
        Assert.StartsWith("https://account.cydano.example/portal/", Assert.Single(app.Browser.Opened).AbsoluteUri);

        // A new view model loads with fr-par already selected, so the choice outlives the instance
        // that made it, and the tunnel starts disconnected.
        var again = app.Home();
        await again.LoadCommand.ExecuteAsync();
        Assert.Equal("fr-par", again.SelectedLocation?.Code);
        Assert.Equal(VpnConnectionState.Disconnected, again.VpnStatus.State);
    }

    [Fact]
    public async Task ProtectionTurnsOnAndOffRestoresAtLoadAndSignOutDisconnects()
    {
        await using var app = await AppHarness.StartAsync();
        await app.SignInAsync(paid: true);
        // Set before the load, so connecting goes to it-mil.
        app.Preferences.LocationCode = "it-mil";
        var home = app.Home();
        List<VpnConnectionState> applied = [];
        // Records each state the view model hands to its page, so the last entry shows the page
        // was told about Connected.
        home.VpnStateApplied += (_, status) => applied.Add(status.State);
        await home.LoadCommand.ExecuteAsync();
        Assert.False(home.IsProtectionOn);

        await home.ConnectCommand.ExecuteAsync();
        Assert.Equal((VpnConnectionState.Connected, "it-mil", "203.0.113.12"), (home.VpnStatus.State, home.VpnStatus.LocationCode, home.VpnStatus.PublicIp));
        Assert.True(home.IsProtectionOn);
        Assert.Equal(VpnConnectionState.Connected, applied[^1]);

        // The same command toggles: run while connected, it disconnects and clears the Desired
        // preference.
        await home.ConnectCommand.ExecuteAsync();
        Assert.Equal(VpnConnectionState.Disconnected, home.VpnStatus.State);
        Assert.False(app.Preferences.Desired);

        // Protection left on when the tunnel went down is brought back by the next load.
        app.Preferences.Desired = true;
        home.Cancel();
        home = app.Home();
        await home.LoadCommand.ExecuteAsync();
        // With Desired set by hand, the load reconnects and shows no error.
        Assert.Equal((VpnConnectionState.Connected, (string?)null), (home.VpnStatus.State, home.VpnStatus.ErrorMessage));

        await home.SignOutCommand.ExecuteAsync();
        Assert.Equal(VpnConnectionState.Disconnected, home.VpnStatus.State);
        // Sign-out disconnects the tunnel, counts one sign-out, clears the stored session and
        // empties the location list.
        Assert.Equal(1, app.SignedOut);
        Assert.Null(app.Store.Session);
        Assert.Empty(home.Locations);
    }

    [Fact]
    public async Task LoadWithoutSessionSignsOutAndOfflineLoadShowsNetworkWording()
    {
        await using var app = await AppHarness.StartAsync();
        // With no stored session, the load signs out once instead of showing data.
        await app.Home().LoadCommand.ExecuteAsync();
        Assert.Equal(1, app.SignedOut);

        await using var offline = await AppHarness.StartAsync(offline: true);
        // A hand-made session makes the load try the network; against the offline harness all
        // three sections fail with the same network message and no sign-out happens.
        offline.Store.Session = new StoredAuthenticationSession("Bearer", "access", "refresh",
            DateTimeOffset.UtcNow.AddMinutes(15), DateTimeOffset.UtcNow.AddDays(30), "ses", "device-1", "windows", "a@b.c");
        var home = offline.Home();
        await home.LoadCommand.ExecuteAsync();

        Assert.Equal(0, offline.SignedOut);
        Assert.Empty(home.Locations);
        Assert.All([home.LocationsError, home.AccountError, home.ActivityError],
            error => Assert.Equal("Check your internet connection and try again.", error));
    }
}
