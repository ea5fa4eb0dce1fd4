/*
 * Controls named services; every operation returns a ServiceResult.
 */
namespace QuaraRel.Deploy.Core.Abstractions;

public interface IServiceManager
{
    ServiceResult Create(string serviceName, ServiceOptions options);
    ServiceResult Update(string serviceName, ServiceOptions options);

    ServiceResult Delete(string serviceName);
    ServiceResult Start(string serviceName);
    ServiceResult Stop(string serviceName);
    ServiceResult Restart(string serviceName);
    ServiceResult Query(string serviceName);

    /// <summary>
    /// By default, a service exists exactly when Query returns exit code zero.
    /// </summary>
    bool Exists(string serviceName) => Query(serviceName).IsSuccess;
}
