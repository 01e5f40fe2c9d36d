/*
 * Uses an exclusive handle (FileShare.None) on hub-agent.lock in the data directory as a
 * single-instance lease: TryAcquire returns null when opening fails with IOException, and Dispose
 * releases it.
 */
namespace Reminder.Core;

public sealed class AgentInstanceLease : IDisposable
{
    private readonly FileStream file;
    private AgentInstanceLease(FileStream file) => this.file = file;

    public static AgentInstanceLease? TryAcquire(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        try { return new(new FileStream(Path.Combine(dataDir, "hub-agent.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
        catch (IOException) { return null; }
    }

    public void Dispose() => file.Dispose();
}
