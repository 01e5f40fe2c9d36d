namespace Reminder.Core;

public sealed class AgentInstanceLease : IDisposable
{
    public static AgentInstanceLease? TryAcquire(string dataDir) => throw new NotImplementedException("SKELETON");
    public void Dispose() => throw new NotImplementedException("SKELETON");
}
