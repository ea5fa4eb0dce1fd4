/*
 * Builds NGitLab clients for a private token, using the configured base address and timeout.
 */
using QuaraRel.Deploy.Core.Abstractions;
using QuaraRel.Deploy.Core.Options;
using Microsoft.Extensions.Options;
using NGitLab;

namespace QuaraRel.Deploy.Core.Services;

internal sealed class NGitLabClientFactory(IOptions<GitLabOptions> gitLabOptions) : IGitLabClientFactory
{
    public IGitLabClient Create(string privateToken)
    {
        return new GitLabClient(
            NormalizeBaseUrl(gitLabOptions.Value.BaseAddress),
            privateToken,
            new RequestOptions(0, TimeSpan.Zero, false)
            {
                HttpClientTimeout = gitLabOptions.Value.RequestTimeout
            }
        );
    }

    private static string NormalizeBaseUrl(string baseAddress)
    {
        // A relative or malformed BaseAddress throws UriFormatException here, on every Create
        // call.
        var gitLabUri = new Uri(baseAddress, UriKind.Absolute);

        if (gitLabUri.AbsolutePath.IndexOf("/api/", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return baseAddress.TrimEnd('/');
        }

        return gitLabUri.GetLeftPart(UriPartial.Authority);
    }
}
