/*
 * Deploys products as containers and stops, removes or restarts containers by name through
 * IDockerManager. Deploy resolves ports from the request, falling back to product defaults, then
 * builds and validates a DockerDeployContext. It then reads registry credentials and runs the
 * image. The run call is made whether or not a container with that name exists. Uninstall
 * tolerates a missing container, while restart requires one. The overrides check and trim names,
 * then delegate to private overloads of the same name.
 */
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Deployments.Contexts;
using QuaraRel.Deploy.Core.Deployments.Requests;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Domain.Models.Products;
using Microsoft.Extensions.Logging;

namespace QuaraRel.Deploy.Core.Services;

public sealed class DockerDeployService(
    IProductRepository productRepository,
    IDockerManager dockerManager,
    ITokenService tokenService,
    IRealTimeDeployLogSink realTimeDeployLogSink,
    ILogger<DockerDeployService> logger)
    : DeployServiceBase<DockerDeploymentRequest, ContainerRequest>(productRepository, realTimeDeployLogSink, logger)
{
    protected override async Task ExecuteDeployAsync(
        string productKey,
        DockerDeploymentRequest dockerRequest,
        CancellationToken cancellationToken)
    {
        var product = await GetRequiredProductAsync(productKey, cancellationToken);
        var deployment = product.DockerDeployment ?? throw new SeldaDexException("Docker deployment not configured for this product.");
        // Request ports override the product defaults for each side independently. A request
        // ExternalPort of null with DefaultExternalPort 8080 gives 8080, while an explicit 0 stays
        // 0 and is rejected by validation.
        var (externalPort, internalPort) = ResolvePorts(dockerRequest, deployment);

        var context = new DockerDeployContext
        {
            ProductKey = product.Key,
            DeployId = dockerRequest.DeployId,
            CancellationToken = cancellationToken,
            Deployment = deployment,
            ContainerName = dockerRequest.ContainerName,
            ExternalPort = externalPort,
            InternalPort = internalPort,
            EnvironmentVariables = dockerRequest.EnvironmentVariables
        };

        // Validation sees the resolved ports, so a product default can satisfy the required
        // internal port.
        ValidateDockerContext(context);
        await ExecuteDeployAsync(context);
    }

    protected override async Task ExecuteUninstallAsync(
        ContainerRequest uninstallRequest,
        CancellationToken cancellationToken)
    {
        var containerName = GetRequiredContainerName(uninstallRequest.ContainerName);
        await ExecuteUninstallAsync(containerName, cancellationToken);
    }

    protected override async Task ExecuteRestartAsync(
        ContainerRequest restartRequest,
        CancellationToken cancellationToken)
    {
        var containerName = GetRequiredContainerName(restartRequest.ContainerName);
        await ExecuteRestartAsync(containerName, cancellationToken);
    }

    private async Task ExecuteDeployAsync(DockerDeployContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();

        // Trimming relies on ValidateDockerContext having already rejected a null or blank name.
        var containerName = context.ContainerName.Trim();

        var dockerImage = BuildDockerImage(context.Deployment);
        if (string.IsNullOrWhiteSpace(dockerImage))
        {
            throw new SeldaDexException("DockerImage not configured for this product.");
        }

        // Registry credentials are read on every deploy, and a null result stops the deploy before
        // Docker is contacted.
        var registryCredentials = tokenService.ReadRegistryCredentials()
            ?? throw new SeldaDexException("Token not configured!");

        var existingContainer = await dockerManager.GetContainerAsync(containerName, context.CancellationToken);
        // The existence check only feeds the log; RunContainerAsync is called the same way for a
        // new name and for an existing container.
        var isUpdate = existingContainer is not null;

        Logger.LogInformation(
            "Running docker deploy for product {ProductName} in container {ContainerName} with image {DockerImage}. Update: {IsUpdate}",
            context.ProductKey,
            containerName,
            dockerImage,
            isUpdate);

        var containerId = await dockerManager.RunContainerAsync(
            dockerImage,
            containerName,
            registryCredentials,
            context.ExternalPort,
            context.InternalPort,
            context.EnvironmentVariables,
            context.Deployment.Volumes,
            context.CancellationToken);

        Logger.LogInformation(
            "Docker deploy completed. Container {ContainerName} is running with id {ContainerId}",
            containerName,
            containerId);
    }

    private async Task ExecuteUninstallAsync(string containerName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var existingContainer = await dockerManager.GetContainerAsync(containerName, cancellationToken);
        // A missing container makes uninstall a successful no-op, whereas restart throws.
        if (existingContainer is null)
        {
            Logger.LogInformation("Container {ContainerName} does not exist. Nothing to uninstall.", containerName);
            return;
        }

        // Only a running container is stopped first. Both calls use the id from the lookup, not
        // the name.
        if (existingContainer.IsRunning)
        {
            Logger.LogInformation("Stopping container {ContainerName}", containerName);
            await dockerManager.StopContainerAsync(existingContainer.Id, cancellationToken);
        }

        Logger.LogInformation("Removing container {ContainerName}", containerName);
        await dockerManager.RemoveContainerAsync(existingContainer.Id, cancellationToken);
    }

    private async Task ExecuteRestartAsync(string containerName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var existingContainer = await dockerManager.GetContainerAsync(containerName, cancellationToken)
            ?? throw new SeldaDexException($"Container {containerName} does not exist.");

        Logger.LogInformation("Restarting container {ContainerName}", containerName);
        await dockerManager.RestartContainerAsync(existingContainer.Id, cancellationToken);
    }

    private static void ValidateDockerContext(DockerDeployContext context)
    {
        if (string.IsNullOrWhiteSpace(context.ContainerName))
        {
            throw new SeldaDexException("ContainerName is required for docker deployment.");
        }

        if (string.IsNullOrWhiteSpace(context.Deployment.DockerImage))
        {
            throw new SeldaDexException("DockerImage not configured for this product.");
        }

        // "is not > 0" rejects null, zero and negatives, so the internal port is mandatory. "is <=
        // 0" is false for null, so the external port may be omitted but must be positive when
        // given: null passes, while 0 and -1 fail.
        if (context.InternalPort is not > 0)
        {
            throw new SeldaDexException("InternalPort is required for docker deployment.");
        }

        if (context.ExternalPort is <= 0)
        {
            throw new SeldaDexException("ExternalPort must be greater than zero when informed.");
        }
    }

    /// <summary>
    /// Used by uninstall and restart, which take the name straight from the request.
    /// </summary>
    private static string GetRequiredContainerName(string? containerName)
    {
        if (string.IsNullOrWhiteSpace(containerName))
        {
            throw new SeldaDexException("ContainerName is required for docker operation.");
        }

        return containerName.Trim();
    }

    private static string BuildDockerImage(DockerDeployment deployment)
    {
        // DockerImage "app" with Tag "1.2" yields "app:1.2", and a blank tag leaves "app" as it
        // is.
        return string.IsNullOrWhiteSpace(deployment.Tag)
            ? deployment.DockerImage!
            : $"{deployment.DockerImage}:{deployment.Tag}";
    }

    private static (int? ExternalPort, int? InternalPort) ResolvePorts(
        DockerDeploymentRequest dockerRequest,
        DockerDeployment deployment)
    {
        var externalPort = dockerRequest.ExternalPort ?? deployment.DefaultExternalPort;
        var internalPort = dockerRequest.InternalPort ?? deployment.DefaultInternalPort;
        return (externalPort, internalPort);
    }
}
