/*
 * Implements the artifact form of the shared deploy pipeline. Deploy loads the product, builds an
 * ArtifactDeploymentContext from it and the request, and hands that context to
 * ArtifactDeploymentManager. Uninstall and restart act directly on a named service through
 * IServiceManager, with no product lookup. All three run inside the base class wrapper. Request
 * strings are trimmed, and a blank service name or branch counts as absent.
 */
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Deployments.Contexts;
using QuaraRel.Deploy.Core.Deployments.Requests;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Infrastructure;
using Microsoft.Extensions.Logging;

namespace QuaraRel.Deploy.Core.Services;

public sealed class ArtifactDeployService(
    IProductRepository productRepository,
    ArtifactDeploymentManager artifactDeploymentManager,
    IServiceManager serviceManager,
    IRealTimeDeployLogSink realTimeDeployLogSink,
    ILogger<ArtifactDeployService> logger)
    : DeployServiceBase<ArtifactDeploymentRequest, ArtifactOperationRequest>(productRepository, realTimeDeployLogSink, logger)
{
    protected override async Task ExecuteDeployAsync(
        string productKey,
        ArtifactDeploymentRequest deploymentRequest,
        CancellationToken cancellationToken)
    {
        var product = await GetRequiredProductAsync(productKey, cancellationToken);
        var deployment = product.ArtifactDeployment ?? throw new SeldaDexException("Artifact deployment not configured for this product.");

        // A blank ServiceName becomes null and a non-blank one is trimmed, so "  " means no
        // service while " api " means "api".
        var serviceName = string.IsNullOrWhiteSpace(deploymentRequest.ServiceName)
            ? null
            : deploymentRequest.ServiceName.Trim();

        // A service name is rejected unless the product's deployment reports IsService().
        if (serviceName is not null && !deployment.IsService())
        {
            throw new SeldaDexException("This product does not support service deployment.");
        }

        // Branch precedence is the request's trimmed branch, then the product's GitLab default
        // branch, then "main". A blank request branch on a product without GitLab settings gives
        // "main".
        var defaultBranch = product.GitLab?.DefaultBranch ?? "main";

        var context = new ArtifactDeploymentContext
        {
            Product = product,
            ProductKey = product.Key,
            DeployId = deploymentRequest.DeployId,
            CancellationToken = cancellationToken,
            Deployment = deployment,
            TargetDirectory = deploymentRequest.TargetDirectory,
            ServiceName = serviceName,
            Branch = string.IsNullOrWhiteSpace(deploymentRequest.Branch)
                ? defaultBranch
                : deploymentRequest.Branch.Trim(),
            EnvironmentVariables = deploymentRequest.EnvironmentVariables
        };

        await artifactDeploymentManager.RunAsync(context);
    }

    protected override Task ExecuteUninstallAsync(
        ArtifactOperationRequest uninstallRequest,
        CancellationToken cancellationToken)
    {
        var serviceName = GetRequiredServiceName(uninstallRequest.ServiceName, "uninstall");
        // Cancellation is checked only here, because the service manager calls below take no
        // token.
        cancellationToken.ThrowIfCancellationRequested();

        if (!serviceManager.Exists(serviceName))
        {
            // A missing service makes uninstall a logged no-op that still counts as success,
            // unlike restart, which throws.
            Logger.LogInformation("Service {ServiceName} does not exist. Nothing to uninstall.", serviceName);
            return Task.CompletedTask;
        }

        Logger.LogInformation("Stopping service {ServiceName}", serviceName);
        serviceManager.Stop(serviceName);

        Logger.LogInformation("Removing service {ServiceName}", serviceName);
        serviceManager.Delete(serviceName);

        Logger.LogInformation("Service {ServiceName} uninstalled successfully", serviceName);
        return Task.CompletedTask;
    }

    protected override Task ExecuteRestartAsync(
        ArtifactOperationRequest operationRequest,
        CancellationToken cancellationToken)
    {

        var serviceName = GetRequiredServiceName(operationRequest.ServiceName, "restart");
        cancellationToken.ThrowIfCancellationRequested();

        if (!serviceManager.Exists(serviceName))
        {
            throw new SeldaDexException($"Service {serviceName} does not exist.");
        }

        Logger.LogInformation("Restarting service {ServiceName}", serviceName);
        serviceManager.Restart(serviceName);
        Logger.LogInformation("Service {ServiceName} restarted successfully", serviceName);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Shared by uninstall and restart. The operation word only shapes the error text, for example
    /// "ServiceName is required for service restart.".
    /// </summary>
    private static string GetRequiredServiceName(string? serviceName, string operation)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new SeldaDexException($"ServiceName is required for service {operation}.");
        }

        return serviceName.Trim();
    }
}
