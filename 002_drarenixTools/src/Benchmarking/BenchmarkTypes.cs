using System.Threading;
using System.Threading.Tasks;

namespace drarenix.Tools.Benchmarking;

/// <summary>
/// Describes what a benchmark measurement represents.
/// </summary>
public enum BenchmarkMetricKind
{
    Throughput,
    Latency,
    Duration,
    Count,
    Size,
    Memory,
    Percentage,
    Score,
    Other
}

public enum BenchmarkResult
{
    Success,
    Failed,
    Cancelled,
    Skipped
}

public interface IBenchmarkSink
{
    /// <summary>
    /// Called once per sample with its context; honours cancellation.
    /// </summary>
    Task WriteAsync(BenchmarkSample sample, BenchmarkSinkContext context, CancellationToken cancellationToken);
}
