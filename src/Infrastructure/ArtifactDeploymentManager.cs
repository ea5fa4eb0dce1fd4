/*
 * Deploys a product artifact into a target directory and manages whatever runs from it. RunAsync
 * works in a fixed order. First it ensures the directory exists and decides whether this is an
 * update. Next it stops the running service or takes the site offline, then extracts the artifact.
 * Last it merges environment variables and either configures and starts the Windows-style service
 * or brings the site back online. The `ArtifactData` record carries the path and the update flag
 * from the first step to the two overridable hooks.
 */
using Microsoft.Extensions.Logging;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Deployments.Contexts;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Helpers;
using QuaraRel.Deploy.Core.Services;
using System.IO;
using System.IO.Abstractions;

namespace QuaraRel.Deploy.Core.Infrastructure;

public class ArtifactDeploymentManager
{
    private readonly IArtifactExtractionService _artifactExtractionService;
    private readonly IServiceManager _serviceManager;

    public ArtifactDeploymentManager(
        IArtifactExtractionService artifactExtractionService,
        AppSettingsService appSettingsService,
        IServiceManager serviceManager,
        IFileSystem fileSystem,
        ILogger<ArtifactDeploymentManager> logger)
    {
        _artifactExtractionService = artifactExtractionService;
        AppSettingsService = appSettingsService;
        _serviceManager = serviceManager;
        FileSystem = fileSystem;
        Logger = logger;
    }

    /// <summary>
    /// Exposed as protected so subclasses overriding the virtual before and after hooks can reach
    /// the settings service, file system and logger.
    /// </summary>
    protected AppSettingsService AppSettingsService { get; }
    protected IFileSystem FileSystem { get; }
    protected ILogger Logger { get; }
    public async Task RunAsync(ArtifactDeploymentContext context)
    {
        // Must run before BeforeDeploymentAsync, because the update flag it computes decides
        // whether anything is stopped or taken offline.
        var runtime = PrepareTargetDirectory(context);
        await BeforeDeploymentAsync(context, runtime);
        await _artifactExtractionService.ExtractAsync(context.Product, context.TargetDirectory, context.Branch, context.CancellationToken);
        await AfterDeploymentAsync(context, runtime);
    }

    protected virtual async Task BeforeDeploymentAsync(ArtifactDeploymentContext context, ArtifactData runtime)
    {
        // Each phase checks the token on entry, so a cancelled deployment stops between phases
        // rather than partway through one.
        context.CancellationToken.ThrowIfCancellationRequested();

        // A service is stopped only when a name is given, the directory already held visible files
        // and the service manager reports it as existing; a first install has nothing to stop.
        if (context.ServiceName != null && runtime.IsUpdate && _serviceManager.Exists(context.ServiceName))
        {
            Logger.LogInformation("Stopping {DeployName} service.", context.DeployName);
            _serviceManager.Stop(context.ServiceName);
        }

        if (context.UsesAppOffline(runtime.IsUpdate))
        {
            Logger.LogInformation("Stopping {DeployName} with app_offline.htm", context.DeployName);
            // Runs after the service stop, so both mechanisms can be active for one deployment
            // when the context asks for app_offline.
            await AppOfflineHelper.SetSiteOfflineAsync(FileSystem, runtime.TargetPath);
        }
    }

    protected virtual Task AfterDeploymentAsync(ArtifactDeploymentContext context, ArtifactData runtime)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        // Environment variables are merged before the service is started or the site comes back
        // online, so the process starts with the new settings.
        AppSettingsService.MergeEnvironmentVariables(context.EnvironmentVariables, runtime.TargetPath);

        // This uses IsNullOrWhiteSpace, while BeforeDeploymentAsync only checks for null. A
        // whitespace-only name therefore skips service setup here and falls through to the
        // app_offline branch.
        if (!string.IsNullOrWhiteSpace(context.ServiceName))
        {
            ConfigureAndStartService(context, runtime.TargetPath);
            // Returning here means the app_offline step below runs only for deployments without a
            // service name.
            return Task.CompletedTask;
        }

        if (context.UsesAppOffline(runtime.IsUpdate))
        {
            AppOfflineHelper.SetSiteOnline(FileSystem, runtime.TargetPath);
            Logger.LogInformation("Site online.");
        }

        return Task.CompletedTask;
    }

    protected ArtifactData PrepareTargetDirectory(ArtifactDeploymentContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();

        var targetPath = context.TargetDirectory.FullName;
        if (!FileSystem.Directory.Exists(targetPath))
        {
            FileSystem.Directory.CreateDirectory(targetPath);
        }

        // Only top-level files are checked, and hidden files are ignored. A directory holding just
        // a hidden file counts as a fresh install, while one visible file marks it as an update.
        var isUpdate = FileSystem.DirectoryInfo.New(targetPath)
                .GetFiles().Any(file => !file.Attributes.HasFlag(FileAttributes.Hidden));

        return new ArtifactData(targetPath, isUpdate);
    }

    protected sealed record ArtifactData(string TargetPath, bool IsUpdate);

    private void ConfigureAndStartService(ArtifactDeploymentContext context, string targetPath)
    {
        // Throws before any service call, so a missing assembly name leaves the service untouched.
        if (context.Deployment.AssemblyName is null)
        {
            throw new SeldaDexException("AssemblyName is required for service deployment.");
        }

        Logger.LogInformation(
            "Running service deploy for [{ServiceName}] at {TargetPath} for assembly {AssemblyName}",
            context.ServiceName,
            targetPath,
            context.Deployment.AssemblyName);

        // For example, target "C:\apps\svc" and assembly "Svc.exe" give "C:\apps\svc\Svc.exe".
        var binPath = Path.Combine(targetPath, context.Deployment.AssemblyName);

        var serviceOptions = new ServiceOptions
        {
            BinPath = binPath,
            DisplayName = context.ServiceName!
        };

        // Existence decides between create and update, so rerunning a deployment reuses the
        // registered service instead of creating a duplicate.
        if (!_serviceManager.Exists(context.ServiceName!))
        {
            Logger.LogInformation("Creating service {ServiceName}.", context.ServiceName);
            var createResult = _serviceManager.Create(context.ServiceName!, serviceOptions);
            // A failed create or update is only logged as a warning, not thrown, and execution
            // continues to Start.
            if (!createResult.IsSuccess)
            {
                Logger.LogWarning(
                    "Service not installed:\nStdErr: {StdErr}\nStdOut: {StdOut}",
                    createResult.StdErr, createResult.StdOut);
            }
        }
        else
        {
            Logger.LogInformation("Updating service {ServiceName}.", context.ServiceName);
            var updateResult = _serviceManager.Update(context.ServiceName!, serviceOptions);
            if (!updateResult.IsSuccess)
            {
                Logger.LogWarning(
                    "Service not updated:\nStdErr: {StdErr}\nStdOut: {StdOut}",
                    updateResult.StdErr, updateResult.StdOut);
            }
        }

        // Start is called whatever the outcome of the create or update above.
        _serviceManager.Start(context.ServiceName!);
    }
}
