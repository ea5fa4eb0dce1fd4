using System.IO.Abstractions;

using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Infrastructure;
using QuaraRel.Deploy.Core.Logging;
using QuaraRel.Deploy.Core.Options;
using QuaraRel.Deploy.Core.Repositories;
using QuaraRel.Deploy.Core.Services;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace QuaraRel.Deploy.Core.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDeployServices(this IServiceCollection services)
    {
        // Creates the .seldadex folder under the user profile on every registration;
        // CreateDirectory is a no-op when it already exists.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".seldadex"));

        // Registered behind IFileSystem so consumers can be given an in-memory file system instead
        // of the real disk.
        services.AddSingleton<IFileSystem>(_ => new FileSystem());
        // Default sink discards real-time log entries; a later registration of
        // IRealTimeDeployLogSink overrides this one when resolved singly.
        services.AddSingleton<IRealTimeDeployLogSink, NullRealTimeDeployLogSink>();
        services.AddSingleton<ILoggerProvider, RealTimeDeployLoggerProvider>();

        // Configura o DataProtection para persistir chaves em disco
        var dataProtection = services
            .AddDataProtection()
            .SetApplicationName("SeldaDex");

        // Dentro do container Linux o HOME muda a cada execução,
        // então forçamos um caminho FIXO mapeado em volume.
        // Fora do container (ex.: Windows), mantemos a pasta do usuário.
        var inLinuxContainer =
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) &&
            Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";

        // Both conditions must hold: a Linux host without the container variable set to exactly
        // "true" falls through to the AppData path.
        if (inLinuxContainer)
        {
            // Dentro do container: usa o volume montado (ex.: -v /keys:/keys)
            dataProtection.PersistKeysToFileSystem(new DirectoryInfo("/keys"));
        }
        else
        {
            // Fora do container (Windows): usa AppData
            var localAppDataKeys = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SeldaDex",
                "keys"
            );

            // The key directory is created before it is handed to Data Protection, so the first
            // run on a machine does not need it to exist.
            Directory.CreateDirectory(localAppDataKeys);
            dataProtection.PersistKeysToFileSystem(new DirectoryInfo(localAppDataKeys));
        }

        // The factory defers the OS check to first resolution; on non-Windows hosts callers get
        // UnsupportedServiceManager instead of an exception at startup.
        services.AddSingleton<IServiceManager>(_ =>
        {
            if (OperatingSystem.IsWindows())
                return new WindowsServiceManager("sc.exe");

            return new UnsupportedServiceManager();
        });
        
        // Typed client: ProductRepository receives an HttpClient whose relative request paths
        // resolve against this base address.
        services.AddHttpClient<IProductRepository, ProductRepository>((provider, client) =>
        {
            client.BaseAddress = new Uri(provider.GetRequiredService<IConfiguration>()["ProductPortal:BaseAddress"] ?? "https://portal.deploy-vendor.example", UriKind.Absolute);
        });

        // Singleton, so every consumer shares one token repository instance for the process
        // lifetime.
        services.AddSingleton<ITokenRepository, TokenRepository>();

        services.AddTransient<IDockerManager, DockerManager>();
        services.AddTransient<IArtifactExtractionService, ArtifactExtractionService>();
        services.AddTransient<IZipExtractionService, ZipExtractionService>();
        services.AddTransient<AppSettingsService>();

        // Configuração do cliente GitLab
        services.AddOptions<GitLabOptions>()
            .BindConfiguration("GitLab");
        
        // Serviços relacionados ao GitLab
        services.AddTransient<IGitLabClientFactory, NGitLabClientFactory>();
        // Transient services are created per resolution; none of these hold state across deploys.
        services.AddTransient<IArtifactDownloadService, GitLabArtifactDownloadService>();
        
        // Token
        services.AddTransient<ITokenService, TokenService>();
        
        // Versões
        services.AddTransient<GitLabVersionCheckService>();

        // Deploy
        services.AddTransient<ArtifactDeploymentManager>();
        // Two deploy paths are registered side by side: artifact deployment and Docker deployment.
        services.AddTransient<ArtifactDeployService>();
        services.AddTransient<DockerDeployService>();

        return services;
    }
}
