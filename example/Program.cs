using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.DependencyInjection;
using QuaraRel.Deploy.Core.Deployments.Requests;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Core.Logging;
using QuaraRel.Deploy.Core.Services;

// One job per verb; see the README. Deploy entries are printed live by ConsoleDeployLogSink.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = [], ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddDeployServices();
builder.Services.AddSingleton<IRealTimeDeployLogSink, ConsoleDeployLogSink>();
using var host = builder.Build();
var services = host.Services;

var verb = args.ElementAtOrDefault(0);
var arg = (int index) => args.ElementAtOrDefault(index) ?? throw new SeldaDexException("Missing argument; see the README.");
var variables = (IEnumerable<string> pairs) => pairs.Where(p => p.Contains('='))
    .ToDictionary(p => p[..p.IndexOf('=')], p => p[(p.IndexOf('=') + 1)..]);
var options = (string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

try
{
    switch (verb)
    {
        case "token":
            await services.GetRequiredService<ITokenService>().StoreToken(arg(1));
            Console.WriteLine("Token stored for " + services.GetRequiredService<ITokenService>().ReadRegistryCredentials()?.Username);
            break;
        case "products":
            var repository = services.GetRequiredService<IProductRepository>();
            var products = args.Length > 1 ? [await repository.FindByKeyAsync(args[1])] : await repository.GetAllAsync();
            foreach (var product in products)
                Console.WriteLine(product is null ? "Product not found." : $"{product.Key}\t{product.Name}");
            break;
        case "version":
            var versions = services.GetRequiredService<GitLabVersionCheckService>();
            var branch = args.ElementAtOrDefault(3) ?? "main";
            Console.WriteLine("Latest commit: " + (await versions.GetLatestCommitFromGitLab(arg(1), branch) ?? "(no such branch)"));
            Console.WriteLine("Up to date: " + await versions.IsLatestVersion(arg(1), arg(2), branch));
            break;
        case "deploy":
            await services.GetRequiredService<ArtifactDeployService>().DeployAsync(arg(1), new ArtifactDeploymentRequest
            {
                TargetDirectory = new DirectoryInfo(arg(2)),
                ServiceName = options("--service"),
                Branch = options("--branch"),
                EnvironmentVariables = variables(args.Skip(3)),
                DeployId = Guid.NewGuid()
            });
            break;
        case "restart-service":
            await services.GetRequiredService<ArtifactDeployService>().RestartAsync(new ArtifactOperationRequest { ServiceName = arg(1), DeployId = Guid.NewGuid() });
            break;
        case "uninstall-service":
            await services.GetRequiredService<ArtifactDeployService>().UninstallAsync(new ArtifactOperationRequest { ServiceName = arg(1), DeployId = Guid.NewGuid() });
            break;
        case "docker":
            await services.GetRequiredService<DockerDeployService>().DeployAsync(arg(1), new DockerDeploymentRequest
            {
                ContainerName = arg(2),
                ExternalPort = int.TryParse(options("--port"), out var port) ? port : null,
                EnvironmentVariables = variables(args.Skip(3)),
                DeployId = Guid.NewGuid()
            });
            break;
        case "restart-container":
            await services.GetRequiredService<DockerDeployService>().RestartAsync(new ContainerRequest { ContainerName = arg(1) });
            break;
        case "uninstall-container":
            await services.GetRequiredService<DockerDeployService>().UninstallAsync(new ContainerRequest { ContainerName = arg(1) });
            break;
        default:
            Console.WriteLine("Verbs: token, products, version, deploy, restart-service, uninstall-service, docker, restart-container, uninstall-container");
            return 1;
    }

    return 0;
}
catch (Exception exception) when (exception is SeldaDexException or PlatformNotSupportedException)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

/// <summary>
/// Prints each entry of a deploy as it is logged.
/// </summary>
sealed class ConsoleDeployLogSink : IRealTimeDeployLogSink
{
    public void Publish(RealTimeDeployLogEntry logEntry) => Console.WriteLine($"[{logEntry.Level}] {logEntry.Message}");

    public void Complete(Guid deployId) => Console.WriteLine($"Deploy {deployId} finished.");
}
