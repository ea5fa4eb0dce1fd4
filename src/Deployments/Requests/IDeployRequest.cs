/*
 * Gives every deploy request a Guid that identifies its deploy.
 */
namespace QuaraRel.Deploy.Core.Deployments.Requests;

public interface IDeployRequest
{
    public Guid DeployId { get; init; }
}
