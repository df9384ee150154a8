/*
 * Decides whether one automatic hide may run after the VPN reaches Connected. Each arrival at
 * Connected issues a ticket stamped with an arrival count and a visibility-change count. The
 * ticket can be consumed once, and only while still connected with neither count changed. For
 * example, ticket (1,0) is issued, ManualRestore raises the revision to 1, and TryConsume then
 * returns false.
 */
using CydaNo.Core.Vpn;

namespace CydaNo.App.Services;

internal readonly record struct ConnectedAutoHideTicket(long Generation, long VisibilityRevision);

/// <summary>Tracks one Connected arrival and every external or user-driven visibility change.</summary>
internal sealed class ConnectedAutoHideController
{
    private long _generation;
    private long _visibilityRevision;
    private bool _connected;
    private bool _consumedOrSuppressed;

    internal ConnectedAutoHideTicket? Observe(VpnConnectionState state)
    {
        // Leaving Connected counts as a visibility change and suppresses any outstanding ticket.
        if (state != VpnConnectionState.Connected)
        {
            if (_connected)
            {
                _visibilityRevision++;
            }

            _connected = false;
            _consumedOrSuppressed = true;
            return null;
        }

        if (_connected)
        {
            return null;
        }

        _connected = true;
        _generation++;

        _consumedOrSuppressed = false;
        return new ConnectedAutoHideTicket(_generation, _visibilityRevision);
    }

    internal void ManualRestore()
    {
        _visibilityRevision++;
        _consumedOrSuppressed = true;
    }

    internal bool TryConsume(ConnectedAutoHideTicket ticket)
    {
        if (!_connected
            || _consumedOrSuppressed
            || ticket.Generation != _generation
            || ticket.VisibilityRevision != _visibilityRevision)
        {
            return false;
        }

        _consumedOrSuppressed = true;
        return true;
    }
}
