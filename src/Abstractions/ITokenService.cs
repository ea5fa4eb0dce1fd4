/*
 * Reads the stored token and optional registry credentials, and stores new tokens asynchronously.
 */
using QuaraRel.Deploy.Domain.Models.GitLab;

namespace QuaraRel.Deploy.Core.Abstractions;

public interface ITokenService
{
    string ReadToken();

    GitLabRegistryCredentials? ReadRegistryCredentials();
    
    Task StoreToken(string token);
}
