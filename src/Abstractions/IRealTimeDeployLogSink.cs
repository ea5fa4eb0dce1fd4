/*
 * Receives live deploy log entries, plus a completion signal per deploy id.
 */
using QuaraRel.Deploy.Core.Logging;

namespace QuaraRel.Deploy.Core.Abstractions;

public interface IRealTimeDeployLogSink
{
    void Publish(RealTimeDeployLogEntry logEntry);

    void Complete(Guid deployId);
}
