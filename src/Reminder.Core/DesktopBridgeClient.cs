/*
 * Keeps a cached JSON view of a local HTTP bridge for one fixed thread and sends control actions
 * through it. Poll and Control both load connection settings with Configuration, call the bridge
 * with Request, and then let Refresh replace the shared state under a lock. A one-slot semaphore
 * stops these round trips from overlapping: Poll skips when the slot is busy, while Control waits
 * for it. Refresh also reconciles a local operation journal, but only when that journal is open or
 * its file exists. Snapshot hands out a deep copy of the state and downgrades a ready state that
 * has gone stale.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;

namespace Reminder.Core;

public sealed class DesktopBridgeClient : IDisposable
{
    public const string TestThread = "01a1621d-abfd-7df2-a14f-d6ed59169369";
    private readonly HttpClient http;
    /// <summary>
    /// Serializes every bridge round trip, so that a Control action and its refresh cannot
    /// interleave with a Poll.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards state and observed, which are read by Snapshot and written after each refresh.
    /// </summary>
    private readonly object sync = new();
    private string dataDir;
    private BridgeOperationLog? journal;
    private JsonObject state = Unavailable("实验桥接尚未连接；请在 Codex 中回答、审批或中止");
    /// <summary>
    /// JsonHelper.Now at the last successful Refresh. A failed Poll leaves it unchanged.
    /// </summary>
    private double observed;
    public DesktopBridgeClient(string dataDir)
    {
        this.dataDir = dataDir;
        // Redirects and proxies are disabled, and the endpoint built from the connection file is
        // always loopback. A stalled bridge fails after 12 seconds.
        http = new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(12) };
    }
    private string JournalPath => Path.Combine(dataDir, "experimental-bridge", "client-operations.sqlite3");
    /// <summary>
    /// Created lazily and started once with BeginSession on first access. Polling alone therefore
    /// never creates the journal file, because Refresh checks for the file first.
    /// </summary>
    private BridgeOperationLog Journal
    {
        get
        {
            if (journal == null)
            {
                journal = new(JournalPath, null, TestThread);
                journal.BeginSession("");
            }
            return journal;
        }
    }

    private static JsonObject Unavailable(string reason) => new() { ["ready"] = false, ["experimental"] = true, ["reason"] = reason, ["pending"] = new JsonArray() };

    public JsonObject Snapshot(string thread)
    {
        if (thread != TestThread) return Unavailable("此会话未接入实验桥接；请在 Codex 中回答、审批或中止");
        // Staleness applies only to a ready state. For example, with observed at 100 and Now at
        // 106, the caller gets an expired placeholder instead of the cached data.
        lock (sync)
            return JsonHelper.GetBool(state, "ready") && JsonHelper.Now - observed > 5
                ? Unavailable("桥接状态已过期；等待重新读取原会话")
                : (JsonObject)state.DeepClone();
    }

    internal (Uri endpoint, string token) Configuration()
    {
        var path = Path.Combine(dataDir, "experimental-bridge", "connection.json");
        // Link and size checks run before parsing, which caps the file at 16,000 bytes.
        UpdateTrust.RejectLinks(path);
        if (new FileInfo(path).Length > 16_000) throw new IOException();
        var node = JsonNode.Parse(File.ReadAllText(path));
        // Any violation throws IOException: a different thread_id, a port outside 1024–65535 (port
        // 80 fails), or a token that is not exactly 64 hex characters. Poll turns such an
        // exception into an unavailable state.
        if (JsonHelper.GetString(node, "thread_id") != TestThread || node?["port"] is not JsonValue port || !port.TryGetValue<int>(out var value) || value is < 1024 or > 65535 ||
            JsonHelper.GetString(node, "control_token").Length != 64 || !JsonHelper.GetString(node, "control_token").All(Uri.IsHexDigit)) throw new IOException();
        return (new($"http://127.0.0.1:{value}"), JsonHelper.GetString(node, "control_token"));
    }

    internal async Task<JsonObject> Request((Uri endpoint, string token) config, string path, JsonObject? body, CancellationToken token)
    {
        // Uses GET when there is no body and POST otherwise.
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, new Uri(config.endpoint, path));
        request.Headers.Authorization = new("Bearer", config.token);
        request.Headers.Add("X-Reminder-Control-Format", "2");
        if (body != null) request.Content = JsonContent.Create(body, options: JsonHelper.Options);
        // Reads the headers first so the body can be streamed under the size cap below.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // A 400 response becomes an ArgumentException, which keeps a stale request apart from
        // transport failures. Refresh relies on this to skip one bad operation id.
        if (response.StatusCode == HttpStatusCode.BadRequest)
            throw new ArgumentException("请求已过期或内容不匹配，请刷新后核对原会话");
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var bytes = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = await stream.ReadAsync(buffer, token)) > 0)
        {
            // The check runs before writing, so a body of 524,289 bytes throws without ever
            // buffering past 512 KiB.
            if (bytes.Length + count > 512 * 1024) throw new IOException();
            bytes.Write(buffer, 0, count);
        }
        // A JSON body that is valid but is not an object, such as an array, is rejected.
        return JsonNode.Parse(bytes.ToArray()) as JsonObject ?? throw new IOException();
    }

    private async Task Refresh((Uri endpoint, string token) config, CancellationToken token)
    {
        var current = await Request(config, "/control/state", null, token);
        if (JsonHelper.GetString(current, "thread_id") != TestThread || !JsonHelper.GetBool(current, "experimental") || JsonHelper.GetNumber(current, "control_format") != 2)
            throw new IOException();
        // Only the listed keys are copied, so any other field from the bridge never reaches the
        // cached state.
        var safe = new JsonObject();
        foreach (var key in new[] { "ready", "experimental", "desktop_connected", "native_test_resume_observed",
            "active_turn_id", "last_turn_id", "last_turn_status", "pending", "resolved_requests", "session_id", "expires_at", "operations" })
            safe[key] = current[key]?.DeepClone();
        if (journal != null || File.Exists(JournalPath))
        {
            // Every operation the bridge reports is synchronized first. Journal records for the
            // current session that are still unknown, submitted or rpc_accepted are then queried
            // one by one.
            var operations = current["operations"] as JsonArray ?? new JsonArray();
            foreach (var evidence in operations.OfType<JsonObject>()) Journal.Synchronize(evidence);
            var active = Journal.Recent().OfType<JsonObject>().Where(o =>
                JsonHelper.GetString(o, "session_id") == JsonHelper.GetString(current, "session_id") && JsonHelper.GetString(o, "status") is "unknown" or "submitted" or "rpc_accepted").ToArray();
            foreach (var record in active)
            {
                try
                {
                    var operation = await Request(config, $"/control/operations/{JsonHelper.GetString(record, "operation_id")}", null, token);
                    Journal.Synchronize(operation);
                }
                catch (ArgumentException) { }
            }
        }
        safe["reason"] = JsonHelper.GetBool(current, "ready") ? "实验性同一会话接入；真实桌面操作仍待验收" : "等待桌面连接并加载原测试会话";
        // Always false in this code.
        safe["real_operations_verified"] = false;
        // State and timestamp are replaced together, so Snapshot never sees new data paired with
        // an old time.
        lock (sync) { state = safe; observed = JsonHelper.Now; }
    }

    public async Task Poll(CancellationToken token = default)
    {
        // A zero timeout makes Poll return immediately while any other call holds the gate.
        if (!await gate.WaitAsync(0, token)) return;
        // Any failure, whether in config, HTTP or validation, replaces the state but keeps the old
        // observed value.
        try { var config = Configuration(); await Refresh(config, token); }
        catch { lock (sync) { state = Unavailable("桥接端点不可用；已保留原会话侧请求"); } }
        finally { gate.Release(); }
    }

    public async Task<JsonObject> Control(string id, string action, JsonObject? body, CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            var config = Configuration();
            var requestKey = action == "interrupt" ? "" : DesktopControlGate.Key(body?["request_id"]);
            var turnId = JsonHelper.GetString(body, "turn_id");
            var result = await Request(config, $"/control/{id}/{action}", body, token);
            // The refreshed whitelist state is what the resolved record is appended to, and what
            // is returned.
            await Refresh(config, token);
            lock (sync)
            {
                // The refresh may leave resolved_requests missing or not an array, so a fresh
                // array is attached in either case.
                if (state["resolved_requests"] is not JsonArray resolved) state["resolved_requests"] = resolved = new JsonArray();
                resolved.Add(new JsonObject { ["id"] = id, ["action"] = action, ["turn_id"] = turnId,
                    ["request_id"] = body?["request_id"]?.DeepClone(), ["at"] = JsonHelper.Now, ["accepted_at"] = JsonHelper.Now,
                    ["operations"] = result["operations"]?.DeepClone() ?? new JsonObject(),
                    ["proof"] = "bridge_only" });
                // At most 20 entries are kept: the 21st add drops the oldest.
                if (state["resolved_requests"] is JsonArray { Count: > 20 } many) many.RemoveAt(0);
                // Round-tripping through JSON text returns a copy detached from the locked state.
                return JsonNode.Parse(state.ToJsonString())?.AsObject()!;
            }
        }
        catch (HttpRequestException)
        {
            // Only transport errors are translated here; an ArgumentException from a 400 response
            // reaches the caller unchanged.
            throw new IOException("桥接端点不可用；没有确认请求已进入原会话");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Every status other than unknown, rejected or expired is reported as submitted. For example,
    /// "interrupted" gives outcome "submitted" together with the interrupted message.
    /// </summary>
    public static JsonObject OperationResult(JsonObject record) => new()
    {
        ["bridge_operation_id"] = JsonHelper.GetString(record, "operation_id"),
        ["outcome"] = JsonHelper.GetString(record, "status") is "unknown" or "rejected" or "expired" ? JsonHelper.GetString(record, "status") : "submitted",
        ["message"] = OperationLabel(record),
        ["turn_id"] = JsonHelper.GetString(record, "turn_id"),
        ["request_id"] = record["request_id"]?.DeepClone()
    };

    /// <summary>
    /// turn_ended splits on its reason, and any status not listed here gets the default submitted
    /// message.
    /// </summary>
    public static string OperationLabel(JsonObject record) => JsonHelper.GetString(record, "status") switch
    {
        "interrupted" => "已观察到原轮次中止；因果关系仍以原会话核对为准",
        "request_closed" => "原请求已回答或被清理；尚不能据此判断本次操作成功",
        "item_completed" => "原操作项已有终态，请核对原会话的具体结果",
        "turn_ended" => JsonHelper.GetString(record, "reason") == "native_matching_turn_completed"
            ? "原轮次已完成，请查看会话结果" : "原轮次已结束，未确认本次操作生效；不会自动重发",
        "unknown" => "操作结果未知，请核对原会话；不会自动重发",
        "rejected" => "操作已被拒绝，请刷新原请求后核对",
        "expired" => "操作已过期，未投递；请重新核对原请求",
        _ => "已提交，等待原会话结果；不会自动重发"
    };

    public void Dispose() { http.Dispose(); gate.Dispose(); }
}
