/*
 * Runs one install step against a layout, returning a result code, and undoes a step on rollback.
 */
namespace CydaNo.TunnelService.Installation;

public interface ITunnelInstallOperations
{
    ValueTask<int> ExecuteAsync(TunnelInstallStep step, TunnelInstallLayout layout, CancellationToken cancellationToken);

    ValueTask RollbackAsync(TunnelInstallStep step, TunnelInstallLayout layout, CancellationToken cancellationToken);
}
