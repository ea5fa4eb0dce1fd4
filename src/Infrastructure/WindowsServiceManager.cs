/*
 * Manages Windows services by running sc.exe with argument lists built here, returning its exit
 * code and output as a ServiceResult. For other hosts, a second implementation throws
 * PlatformNotSupportedException from every member. Service names are trimmed and rejected if they
 * are blank or hold quotes, line breaks or NUL, and option values are checked in the same way.
 * Each call blocks until sc.exe exits, and Stop also polls until the service leaves STOP_PENDING.
 */
using System.Diagnostics;
using QuaraRel.Deploy.Core.Abstractions;

namespace QuaraRel.Deploy.Core.Infrastructure;

internal sealed class UnsupportedServiceManager : IServiceManager
{
    private static PlatformNotSupportedException NotSupported() =>
        new("Only Windows hosts are supported for service management.");

    public ServiceResult Create(string serviceName, ServiceOptions options) => throw NotSupported();
    public ServiceResult Update(string serviceName, ServiceOptions options) => throw NotSupported();
    public ServiceResult Delete(string serviceName) => throw NotSupported();
    public ServiceResult Start(string serviceName) => throw NotSupported();
    public ServiceResult Stop(string serviceName) => throw NotSupported();
    public ServiceResult Restart(string serviceName) => throw NotSupported();
    public ServiceResult Query(string serviceName) => throw NotSupported();
}

internal sealed class WindowsServiceManager : IServiceManager
{
    private string scPath;

    /// <summary>
    /// Defaults to plain sc.exe, found through the normal executable search because the shell is
    /// not used.
    /// </summary>
    public WindowsServiceManager(string scPath = "sc.exe")
    {
        this.scPath = scPath;
    }

    /// <summary>
    /// create requires a binPath, while config sends binPath only when one is given. Both always
    /// add start= auto, so an update also sets the start type to automatic.
    /// </summary>
    public ServiceResult Create(string serviceName, ServiceOptions options) =>
        Run(BuildArgs("create", serviceName, options, includeRequired: true));

    public ServiceResult Update(string serviceName, ServiceOptions options) =>
        Run(BuildArgs("config", serviceName, options, includeRequired: false));

    public ServiceResult Delete(string serviceName) =>
        Run(BuildArgs("delete", serviceName));

    public ServiceResult Start(string serviceName) =>
        Run(BuildArgs("start", serviceName));

    /// <summary>
    /// sc.exe only asks the service to stop, so a successful stop waits, for up to 30 seconds, until
    /// query no longer reports STOP_PENDING.
    /// </summary>
    public ServiceResult Stop(string serviceName)
    {
        // The wait counts 250 ms steps rather than wall time, so at most 120 polls run and the
        // query calls lengthen it. A failed stop returns at once without polling.
        var result = Run(BuildArgs("stop", serviceName));
        for (var waited = 0; result.IsSuccess && waited < 30_000 &&
             Query(serviceName).StdOut.Contains("STOP_PENDING", StringComparison.Ordinal); waited += 250)
        {
            Thread.Sleep(250);
        }

        return result;
    }

    public ServiceResult Restart(string serviceName)
    {
        // The stop result is discarded, even on failure or time-out; Restart returns only the
        // start result.
        Stop(serviceName);
        return Start(serviceName);
    }

    public ServiceResult Query(string serviceName) =>
        Run(BuildArgs("query", serviceName));

    /// <summary>
    /// sc.exe takes each option name with its equals sign as one argument and the value as the
    /// next, e.g. create MySvc binPath= C:\app\svc.exe DisplayName= My Service start= auto.
    /// </summary>
    private static List<string> BuildArgs(
        string verb,
        string serviceName,
        ServiceOptions options,
        bool includeRequired)
    {
        var normalizedServiceName = NormalizeServiceName(serviceName);
        var args = new List<string>
        {
            verb,
            normalizedServiceName
        };

        if (includeRequired)
        {
            EnsureValidOptionValue(options.BinPath, nameof(options.BinPath));
        }

        // When the option is not required, a null BinPath is left out of the arguments entirely.
        if (includeRequired || options.BinPath is not null)
        {
            EnsureValidOptionValue(options.BinPath, nameof(options.BinPath));
            args.Add("binPath=");
            args.Add(options.BinPath!);
        }

        if (options.DisplayName is not null)
        {
            EnsureValidOptionValue(options.DisplayName, nameof(options.DisplayName));
            args.Add("DisplayName=");
            args.Add(options.DisplayName);
        }

        args.Add("start=");
        args.Add("auto");

        return args;
    }

    private static string[] BuildArgs(string verb, string serviceName)
    {
        var normalizedServiceName = NormalizeServiceName(serviceName);
        return [verb, normalizedServiceName];
    }

    private ServiceResult Run(IEnumerable<string> arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = scPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Each item goes into ArgumentList, so a value containing spaces reaches sc.exe as a
        // single argument.
        foreach (var argument in arguments)
        {
            psi.ArgumentList.Add(argument);
        }

        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        // Both outputs are read to the end and the process waited on before ExitCode is read,
        // since it is only available after exit.
        p.WaitForExit();

        return new ServiceResult(p.ExitCode, stdout, stderr);
    }

    private static string NormalizeServiceName(string serviceName)
    {
        // Example: "  MySvc " becomes "MySvc". Null, empty or whitespace names throw
        // ArgumentException, as does any quote, CR, LF or NUL.
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new ArgumentException("ServiceName is required.", nameof(serviceName));
        }

        var normalized = serviceName.Trim();

        if (normalized.Contains('"', StringComparison.Ordinal) ||
            normalized.Contains('\r', StringComparison.Ordinal) ||
            normalized.Contains('\n', StringComparison.Ordinal) ||
            normalized.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException("ServiceName contains invalid characters.", nameof(serviceName));
        }

        return normalized;
    }

    private static void EnsureValidOptionValue(string? value, string optionName)
    {
        // Unlike names, option values are not trimmed and may contain quotes; blank values, or
        // values with CR, LF or NUL, throw.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{optionName} is required.", optionName);
        }

        if (value.Contains('\r', StringComparison.Ordinal) ||
            value.Contains('\n', StringComparison.Ordinal) ||
            value.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException($"{optionName} contains invalid characters.", optionName);
        }
    }
}
