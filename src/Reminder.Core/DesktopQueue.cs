/*
 * Posts text to /control/{thread}/send through DesktopBridgeClient. CanSend is true only if the
 * bridge configuration loads without throwing and the thread is DesktopBridgeClient.TestThread;
 * Send itself does not check it.
 */
using System.Text.Json.Nodes;

namespace Reminder.Core;

public sealed class DesktopQueue(string dataDir)
{
    private readonly DesktopBridgeClient bridge = new(dataDir);

    public bool CanSend(string thread)
    {
        try { bridge.Configuration(); return thread == DesktopBridgeClient.TestThread; }
        catch { return false; }
    }

    public Task<JsonObject> Send(string thread, string text, CancellationToken token = default) =>
        bridge.Request(bridge.Configuration(), $"/control/{thread}/send", new JsonObject { ["text"] = text }, token);
}
