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

/// <summary>
/// One measured value of a benchmark run.
/// </summary>
public sealed record BenchmarkSample(string Name, BenchmarkMetricKind Kind, double Value, string Unit, BenchmarkResult Result = BenchmarkResult.Success);

/// <summary>
/// The run a sample belongs to.
/// </summary>
public sealed record BenchmarkSinkContext(string RunId, DateTime StartedUtc);
