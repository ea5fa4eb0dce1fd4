/*
 * Logs a 50-column text progress bar with a percentage and raw counts.
 */
using Microsoft.Extensions.Logging;

namespace QuaraRel.Deploy.Core.Extensions;

public static class LogExtensions
{
    public static void Progress(this ILogger logger, double current, long total)
    {
        // Example: current 30 and total 120 give ratio 0.25 and 12.5 cells, cut to 12 hashes and
        // 38 spaces, logged as 25.00% (30/120).
        var ratio = current / total;
        var completed = (int)(50 * ratio);
        var progressBar = "[" + new string('#', completed) + new string(' ', 50 - completed) + "]";

        logger.LogInformation(
            "\r{ProgressBar} {ProgressRatio:0.00}% ({Current}/{Total})",
            progressBar,
            ratio * 100,
            current,
            total);
    }
}
