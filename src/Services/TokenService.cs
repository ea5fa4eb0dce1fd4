/*
 * Reads the stored GitLab token and username through the token repository, and checks a new token
 * against GitLab before saving it with the username GitLab reports for it.
 */
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Exceptions;
using QuaraRel.Deploy.Domain.Models.GitLab;
using Microsoft.Extensions.Logging;

namespace QuaraRel.Deploy.Core.Services;

public sealed class TokenService(
    ITokenRepository tokenRepository,
    IGitLabClientFactory gitLabClientFactory,
    ILogger<TokenService> logger
) : ITokenService
{
    public string? ReadToken()
    {
        var token = tokenRepository.ReadToken();

        // A blank or whitespace-only stored token counts as absent.
        if (!string.IsNullOrWhiteSpace(token))
        {
            return token;
        }

        return null;
    }

    public GitLabRegistryCredentials? ReadRegistryCredentials()
    {
        var token = ReadToken();
        var username = tokenRepository.ReadUsername();

        // Registry credentials are only returned when both parts are present; either one missing
        // yields null.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(username))
        {
            return null;
        }

        return new GitLabRegistryCredentials(username, token);
    }

    public async Task StoreToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new SeldaDexException("Token is required.");
        }

        try
        {
            // Asking GitLab for the current user both validates the token and supplies the
            // username that is stored alongside it.
            var currentUser = await gitLabClientFactory.Create(token).Users.GetCurrentUserAsync(CancellationToken.None);
            tokenRepository.SaveToken(token, currentUser.Username);
            logger.LogInformation("Hello {UserName}, your token has been registered successfully!", currentUser.Name);
        }
        catch
        {
            // Every failure in the try block, including network errors and a failed file write, is
            // reported as "Invalid token." and the original exception is dropped.
            throw new SeldaDexException("Invalid token.");
        }
    }
}
