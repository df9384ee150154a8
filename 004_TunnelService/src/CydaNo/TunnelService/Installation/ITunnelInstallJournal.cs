/*
 * Records a result code against each install step as it is reached.
 */
namespace CydaNo.TunnelService.Installation;

public interface ITunnelInstallJournal
{
    ValueTask WriteAsync(TunnelInstallStep step, int resultCode, CancellationToken cancellationToken);
}
