/*
 * Abstracts wall-clock time, a monotonic timestamp for measuring elapsed spans, and cancellable
 * delays.
 */
namespace CydaNo.Core.Workflows;

public interface IWorkflowClock
{
    DateTimeOffset UtcNow { get; }

    long MonotonicTimestamp { get; }

    TimeSpan GetElapsedTime(long startingTimestamp);

    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
