/*
 * Each public entry point wraps its protected abstract counterpart in a lambda and passes it to
 * one wrapper. This gives deploy, uninstall and restart the same log scope, outcome logging and
 * completion signal. Derived services implement the three abstract operations and call
 * GetRequiredProductAsync when they need a product. Uninstall and restart carry no product key, so
 * their scope gets an empty one.
 */
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Deployments.Requests;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Extensions;
using QuaraRel.Deploy.Core.Logging;
using Microsoft.Extensions.Logging;

namespace QuaraRel.Deploy.Core.Services;

/// <summary>
/// Shared orchestration for deployment runs: resolves the product, configures logging scope,
/// handles completion notification, and logs errors.
/// </summary>
public abstract class DeployServiceBase<TDeployRequest, TOperationRequest>(
    IProductRepository productRepository,
    IRealTimeDeployLogSink realTimeDeployLogSink,
    ILogger logger)
    where TDeployRequest : IDeployRequest
    where TOperationRequest : IDeployRequest
{
    /// <summary>
    /// Exposed to derived services so their log entries fall inside the scope that ExecuteAsync
    /// opens.
    /// </summary>
    protected ILogger Logger { get; } = logger;

    public Task DeployAsync(
        string productKey,
        TDeployRequest deploymentRequest,
        CancellationToken cancellationToken = default)
    {
        // The subclass call is deferred in a lambda so it starts inside the scope and the try
        // block. An exception thrown synchronously by a non-async override is therefore still
        // logged and still completes the sink.
        return ExecuteAsync(
            productKey,
            deploymentRequest,
            () => ExecuteDeployAsync(productKey, deploymentRequest, cancellationToken));
    }

    public Task UninstallAsync(
        TOperationRequest uninstallRequest,
        CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(
            string.Empty,
            uninstallRequest,
            () => ExecuteUninstallAsync(uninstallRequest, cancellationToken));
    }

    public Task RestartAsync(
        TOperationRequest restartRequest,
        CancellationToken cancellationToken = default)
    {
        return ExecuteAsync(
            string.Empty,
            restartRequest,
            () => ExecuteRestartAsync(restartRequest, cancellationToken));
    }

    protected async Task<Domain.Models.Products.Product> GetRequiredProductAsync(
        string productKey,
        CancellationToken cancellationToken)
    {
        // The key is trimmed for the lookup, but the error message quotes it as given.
        return await productRepository.FindByKeyAsync(productKey.Trim(), cancellationToken)
            ?? throw new SeldaDexException($"Product '{productKey}' not found.");
    }

    private async Task ExecuteAsync(
        string productKey,
        IDeployRequest request,
        Func<Task> action)
    {
        var scopeState = new DeployLogScope(productKey, request.DeployId);
        using var scope = Logger.BeginScope(scopeState);

        try
        {
            await action();
            Logger.LogInformation("Operation completed successfully.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation and access-denied failures are caught ahead of the general handler so
            // each gets its own log level. All three handlers rethrow.
            Logger.LogWarning("Operation cancelled.");
            throw;
        }
        catch (UnauthorizedAccessException)
        {
            Logger.LogError(
                "Operation failed. The application does not have permission to perform this operation.");
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogCritical(ex, "Operation failed. Message: {Message}", ex.Message);
            throw;
        }
        finally
        {
            // Runs once per call, on success, cancellation or failure, after the outcome message
            // has been logged.
            realTimeDeployLogSink.Complete(request.DeployId);
        }
    }

    protected abstract Task ExecuteDeployAsync(
        string productKey,
        TDeployRequest deploymentRequest,
        CancellationToken cancellationToken);

    protected abstract Task ExecuteUninstallAsync(
        TOperationRequest uninstallRequest,
        CancellationToken cancellationToken);

    protected abstract Task ExecuteRestartAsync(
        TOperationRequest restartRequest,
        CancellationToken cancellationToken);
}
