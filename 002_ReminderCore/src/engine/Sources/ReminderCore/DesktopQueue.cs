using System.Text.Json.Nodes;

namespace Reminder.Core;

public sealed class DesktopQueue(string dataDir)
{
    public bool CanSend(string thread) => throw new NotImplementedException("SKELETON");
    public Task<JsonObject> Send(string thread, string text, CancellationToken token = default) => throw new NotImplementedException("SKELETON");
}
