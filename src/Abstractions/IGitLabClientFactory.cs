/*
 * Turns a private token into an NGitLab client for GitLab calls.
 */
using NGitLab;

namespace QuaraRel.Deploy.Core.Abstractions;

public interface IGitLabClientFactory
{
    IGitLabClient Create(string privateToken);
}
