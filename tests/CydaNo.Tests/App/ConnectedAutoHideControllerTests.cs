/*
 * Checks ConnectedAutoHideController's tickets: each arrival at Connected yields one ticket that
 * can be consumed once, and a repeated Connected yields none. A manual restore voids the pending
 * ticket, and a ticket from an earlier connection stays void after the state leaves Connected and
 * returns.
 */
using CydaNo.App.Services;
using CydaNo.Core.Vpn;

namespace CydaNo.Tests.App;

public sealed class ConnectedAutoHideControllerTests
{
    [Fact]
    public void HidesOncePerConnectedArrivalAndNotAfterManualRestore()
    {
        ConnectedAutoHideController controller = new();

        ConnectedAutoHideTicket first = controller.Observe(VpnConnectionState.Connected)!.Value;
        Assert.Null(controller.Observe(VpnConnectionState.Connected));
        Assert.True(controller.TryConsume(first));
        Assert.False(controller.TryConsume(first));

        Assert.Null(controller.Observe(VpnConnectionState.Disconnected));
        ConnectedAutoHideTicket second = controller.Observe(VpnConnectionState.Connected)!.Value;
        controller.ManualRestore();
        Assert.False(controller.TryConsume(second));

        // A ticket from an earlier connection is void once the state left Connected.
        controller.Observe(VpnConnectionState.Disconnected);
        ConnectedAutoHideTicket third = controller.Observe(VpnConnectionState.Connected)!.Value;
        Assert.False(controller.TryConsume(second));
        Assert.True(controller.TryConsume(third));
    }
}
