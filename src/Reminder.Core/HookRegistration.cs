/*
 * Edits hooks.json under the given home so that this program's entries, recognized by Marker in
 * statusMessage, are stripped and, unless removing, added back as one group per event. Unrelated
 * hooks are kept. An incompatible shape is refused, and the file is written only when the
 * serialized result differs. Also in this file is HubCommandExecutor, which runs hub operations
 * one at a time and records each outcome by operation id in a JSON ledger, so a repeated id gets
 * the stored result back.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Reminder.Core;

public static class HookRegistration
{
    public const string Marker = "Codex Reminder: local notifications";

    public static JsonObject Change(string home, string executable, string hostDll, bool remove = false)
    {
        var path = Path.Combine(home,"hooks.json");
        var original = File.Exists(path) ? File.ReadAllText(path) : null;
        // Existing configuration belongs to the user. Preserve every unrelated
        // hook, but refuse to guess when the file is unreadable or its
        // shape is incompatible. The atomic replacement
        // below only writes a complete generated document; nothing is sent back to
        // the helper or to a remote service.
        var root = original == null ? new JsonObject() : JsonNode.Parse(original.TrimStart('\uFEFF')) as JsonObject ?? throw new ArgumentException("现有 hooks.json 格式不兼容");
        // These checks throw before anything is written, which leaves the original file untouched.
        if (root["hooks"] != null && root["hooks"] is not JsonObject) throw new ArgumentException("现有 Hook 分组不兼容，已保留原文件");
        var hooks = root["hooks"] as JsonObject ?? new JsonObject();
        if (root["hooks"] == null) root["hooks"] = hooks;
        foreach (var pair in hooks)
        {
            if (pair.Value is not JsonArray groupArray || groupArray.Any(group => group is not JsonObject || group["hooks"] is not JsonArray)) throw new ArgumentException("现有 Hook 分组不兼容，已保留原文件");
        }
        var beforeRemoval = root.ToJsonString();
        // Each group is cloned and our entries are filtered out. A group that held only our
        // entries is dropped, while a group that was already empty is kept. An event key with no
        // groups left is removed.
        foreach (var pair in hooks.ToArray())
        {
            var groups = new JsonArray();
            foreach (var group in pair.Value!.AsArray())
            {
                var copy = (JsonObject)group!.DeepClone();
                var list = copy["hooks"]!.AsArray();
                var others = list.Where(h => (h == null ? null : JsonHelper.GetString(h, "statusMessage")) != Marker).Select(h => h!.DeepClone()).ToArray();
                if (others.Length > 0 || list.Count == 0) { copy["hooks"] = new JsonArray(others); groups.Add(copy); }
            }
            if (groups.Count == 0) hooks.Remove(pair.Key); else hooks[pair.Key] = groups;
        }

        // On Windows, embedded double quotes are stripped inside the double quotes. Elsewhere each
        // single quote becomes '\'' inside single quotes.
        string Quote(string value) => OperatingSystem.IsWindows()
            ? "\"" + value.Replace("\"", "") + "\""
            : "'" + value.Replace("'", "'\\''") + "'";

        if (!remove)
        {
            if (!File.Exists(hostDll) || !File.Exists(executable)) throw new ArgumentException("请先发布 C# 后台");
            var helper = Path.Combine(Path.GetDirectoryName(hostDll)!, OperatingSystem.IsWindows() ? "Reminder.Host.exe" : "Reminder.Host");
            // The standalone helper is used when it sits beside hostDll. Otherwise the executable
            // runs hostDll. A Windows path containing whitespace goes through PowerShell's & with
            // single quotes doubled.
            var command = File.Exists(helper)
                ? OperatingSystem.IsWindows()
                    ? helper.Any(char.IsWhiteSpace) ? "powershell.exe -NoProfile -NonInteractive -Command \"& '" + helper.Replace("'","''") + "' --hook\"" : helper + " --hook"
                    : Quote(helper) + " --hook"
                : OperatingSystem.IsWindows()
                    ? "powershell.exe -NoProfile -NonInteractive -Command \"& '" + executable.Replace("'","''") + "' '" + hostDll.Replace("'","''") + "' --hook\""
                    : Quote(executable) + " " + Quote(hostDll) + " --hook";
            foreach (var eventName in new[] { "Stop", "PermissionRequest", "UserPromptSubmit", "PreToolUse", "PostToolUse" })
            {
                var group = new JsonObject { ["hooks"] = new JsonArray(new JsonObject { ["type"] = "command", ["command"] = command, ["timeout"] = 5, ["statusMessage"] = Marker }) };
                // Only PreToolUse gets a matcher, limiting it to request_user_input. The other
                // four events fire on every occurrence.
                if (eventName == "PreToolUse") group["matcher"] = "request_user_input";
                if (hooks[eventName] == null) hooks[eventName] = new JsonArray();
                hooks[eventName]!.AsArray().Add(group);
            }
        }

        // Reinstalling over entries that already sit last in each event list reproduces the same
        // JSON, so nothing is written. If our entries were earlier, moving them to the end counts
        // as a change.
        var changed = beforeRemoval != root.ToJsonString();
        string? backup = null;

        if (changed)
        {
            Directory.CreateDirectory(home);
            var beforeReplace = File.Exists(path) ? File.ReadAllText(path) : null;
            // Re-reading and comparing to the first read catches edits made by another program
            // while this method ran.
            if (beforeReplace != original) throw new IOException("Hook 配置已被其他程序修改，请重新核对后重试");
            // The backup name carries the local time down to ten-thousandths of a second.
            // File.Copy throws if that name already exists.
            if (File.Exists(path)) { backup = path + ".backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-ffff"); File.Copy(path,backup); }
            JsonHelper.WriteAtomic(path,root);
        }
        return new JsonObject { ["changed"] = changed, ["path"] = path, ["backup"] = backup, ["note"] = remove ? "本程序 Hook 已移除，其他定义保留" : "请在官方 /hooks 管理中检查并信任这五个提醒处理器；它们仅记录事件，不批准任何操作。" };
    }
}

/// <summary>
/// Only one operation runs at a time. The ledger loaded at construction is the memory of which ids
/// have finished.
/// </summary>
public sealed class HubCommandExecutor
{
    private readonly SemaphoreSlim gate = new(1,1);
    private readonly string path;
    private readonly Func<string,JsonObject,CancellationToken,Task<JsonObject>> local;
    private readonly JsonObject ledger;

    public HubCommandExecutor(string directory, Func<string,JsonObject,CancellationToken,Task<JsonObject>> local)
    {
        this.local = local;
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "hub-agent-operations.json");
        BridgeOperationLog.CheckPath(path);
        ledger = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
    }

    public async Task<JsonObject> Execute(JsonObject op, CancellationToken token)
    {
        var id = JsonHelper.GetString(op, "id");
        var action = JsonHelper.GetString(op, "action");
        var body = op["body"] as JsonObject ?? new JsonObject();
        // Waiting on the gate before the ledger lookup means two calls with the same id cannot
        // both reach the local service.
        await gate.WaitAsync(token);
        try
        {
            // A known id returns a copy of its stored result without calling the local service
            // again.
            if (ledger[id] is JsonObject known) return (JsonObject)known.DeepClone();
            // "unknown" is persisted before the call. If the call throws anything other than 400
            // or 404, that entry stays, and later calls with this id return it instead of
            // resending.
            Save(id, Unknown());
            // Thread and event ids are escaped before being placed in the path. An unlisted action
            // maps to null and is rejected without a call.
            var target = action switch
            {
                "send" => "/api/tasks/" + Uri.EscapeDataString(JsonHelper.GetString(op, "thread_id")) + "/send",
                "answer" or "approval" or "interrupt" => "/api/tasks/" + Uri.EscapeDataString(JsonHelper.GetString(op, "thread_id")) + "/control/" + action,
                "ack" or "snooze" => "/api/events/" + Uri.EscapeDataString(JsonHelper.GetString(body, "event_id")) + "/" + action,
                _ => null
            };
            JsonObject result;
            if (target == null) result = new() { ["outcome"]="rejected", ["message"]="来源电脑不支持此操作" };
            else try { result = await local(target, (JsonObject)body.DeepClone(), token); }
            catch (HttpRequestException e) when (e.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.NotFound) { result = new() { ["outcome"]="rejected", ["message"]=JsonHelper.Clean(e.Message, 600) }; }
            Save(id, result);
            return result;
        }
        finally { gate.Release(); }
    }

    private static JsonObject Unknown() => new() { ["outcome"]="unknown", ["message"]="来源电脑未确认结果，持续核对原会话；不会自动重发" };

    /// <summary>
    /// The whole ledger is rewritten atomically on every save. A clone is stored so later changes
    /// to the returned object do not alter it.
    /// </summary>
    private void Save(string id, JsonObject result)
    {
        ledger[id] = result.DeepClone();
        JsonHelper.WriteAtomic(path, ledger);
    }
}
