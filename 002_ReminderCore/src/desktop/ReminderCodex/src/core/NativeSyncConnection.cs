using System.Text.Json.Nodes;

namespace Reminder.Core;

public static class NativeSyncConnection
{
    public static Task<NativeSyncClient> Connect(string directory, CancellationToken token, string thread,
        Action<string> authorize, bool observerOnly = true) => throw new NotImplementedException("SKELETON");
}

public static class NativeSyncCompatibility
{
    public static void RequireState(JsonObject state, string thread) => throw new NotImplementedException("SKELETON");
}
