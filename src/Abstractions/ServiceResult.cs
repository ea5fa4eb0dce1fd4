/*
 * Holds an exit code plus standard output and error text; exit code zero counts as success.
 */
namespace QuaraRel.Deploy.Core.Abstractions;

public class ServiceResult(
    int exitCode,
    string stdOut,
    string stdErr)
{
    public bool IsSuccess => ExitCode == 0;

    public int ExitCode { get; init; } = exitCode;
    public string StdOut { get; init; } = stdOut;
    public string StdErr { get; init; } = stdErr;

    /// <summary>
    /// Shortcut for exit code zero with empty output and error text.
    /// </summary>
    public static ServiceResult Success()
        => new(0, string.Empty, string.Empty);
}
