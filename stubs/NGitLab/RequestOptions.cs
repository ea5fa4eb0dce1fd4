// Replacement for the NGitLab client package (not served here): only the calls the library makes.
namespace NGitLab;

/// <summary>
/// Retries a request that failed with a server error up to retryCount times, waiting retryInterval
/// (growing with each try when isIncremental) between tries.
/// </summary>
public sealed class RequestOptions(int retryCount, TimeSpan retryInterval, bool isIncremental)
{
    public int RetryCount { get; } = retryCount;
    public TimeSpan RetryInterval { get; } = retryInterval;
    public bool IsIncremental { get; } = isIncremental;
    public TimeSpan HttpClientTimeout { get; set; } = TimeSpan.FromSeconds(100);
}
