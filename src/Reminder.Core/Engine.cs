/*
 * Coordinates the reminder backend from one data directory: it builds the store, the task source,
 * the desktop bridge, the native control and reminder managers, and message delivery, and exposes
 * them to callers. Control, follow and send requests go to the native manager when it is
 * configured and to the desktop bridge otherwise. Snapshot merges store and source data, filters
 * events, and overlays live control state onto each task. Tick drains the outbox and hook-receipt
 * folders, polls the source, refreshes presence, and queues routed event ids into Notices. The
 * runtime status object is shared by UpdateStatus, Heartbeat, Snapshot, Tick and PlaySound, and is
 * touched only under statusLock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Reminder.Core;

public sealed class Engine : ITaskWorkspace, IDisposable
{
    /// <summary>
    /// Source is created before Native and Reminders because both receive it, and Messages is
    /// handed Source.AuthorizationIdentity as a method group rather than a computed value.
    /// </summary>
    public Engine(string dataDir)
    {
        DataDir = dataDir;
        Store = new(Path.Combine(dataDir, "reminders.sqlite3"));
        Source = new(dataDir);
        Bridge = new(dataDir);
        Native = new(dataDir, Source, Store);
        Reminders = new(dataDir, Source, Store);
        Messages = new(Store, Source, null, Source.AuthorizationIdentity);
    }

    public string DataDir { get; }
    public Store Store { get; }
    public CodexSource Source { get; }
    public MessageDelivery Messages { get; }
    public DesktopBridgeClient Bridge { get; }
    public NativeControlManager Native { get; }
    public NativeReminderManager Reminders { get; }
    /// <summary>
    /// Receives "reload-center" only after hub pairing or sign-in completes; if the hub call
    /// throws, nothing is queued.
    /// </summary>
    public ConcurrentQueue<string> Actions { get; } = new();
    /// <summary>
    /// Holds event ids claimed in Tick. Ids are skipped when already present, and new ones are
    /// dropped once 500 are queued.
    /// </summary>
    public ConcurrentQueue<string> Notices { get; } = new();
    private readonly PresenceMonitor presence = new();
    private readonly object statusLock = new();
    /// <summary>
    /// Runtime status shared across threads. It is cloned into each snapshot rather than handed
    /// out, so readers never see later changes.
    /// </summary>
    private readonly JsonObject status = new()
    {
        ["version"] = AppVersion.Value, ["backend"] = "C# / .NET 10", ["desktop_running"] = false,
        ["phone_channel"] = "simulated", ["started_at"] = JsonHelper.Now, ["effective_presence"] = "attended"
    };

    /// <summary>
    /// In native mode the bridge is never consulted for control state, even for ids the native
    /// manager does not know.
    /// </summary>
    private JsonObject ControlState(string id) => Native.Configured ? Native.Snapshot(id) : Bridge.Snapshot(id);

    /// <summary>
    /// In bridge mode native reminders are not polled at all; in native mode both native polls run
    /// concurrently and the task ends when both end.
    /// </summary>
    public Task PollControl(CancellationToken token)
    {
        return Native.Configured
            ? Task.WhenAll(Native.Poll(token), Reminders.Poll(token))
            : Bridge.Poll(token);
    }

    public JsonObject Detail(string id, string? cursor = null)
    {
        var value = Source.Detail(id, cursor);
        if (Native.Configured)
        {
            // An ArgumentException from Follow is swallowed so the detail already read is still
            // returned.
            try { Native.Follow(id); } catch (ArgumentException) { }
        }
        return value;
    }

    public JsonObject UpdateSettings(JsonObject values) => Store.UpdateSettings(values);
    public JsonObject Act(string id, string action, int seconds = 600) => Store.Action(id, action, seconds);

    public Task<JsonObject> Control(string id, string action, JsonObject body,
        CancellationToken token = default) => Native.Configured
        ? Native.Control(id, action, body, token)
        : Bridge.Control(id, action, body, token);

    public void Dispose() { presence.Dispose(); Bridge.Dispose(); Native.Dispose(); Reminders.Dispose(); }

    public async Task<JsonObject> PairHub(string url, string code)
    {
        var value = await HubPairing.Connect(DataDir, url, code, ["desktop"]);
        Actions.Enqueue("reload-center"); return value;
    }

    public JsonObject HubInfo() => HubPairing.Info(DataDir);
    public Task<JsonObject> ProbeHub(string url, string username, string password) =>
        HubPairing.Probe(url, username, password);
    public async Task<JsonObject> SignInHub(string url, string username, string password)
    {
        var value = await HubPairing.SignIn(DataDir, url, username, password);
        Actions.Enqueue("reload-center"); return value;
    }

    /// <summary>
    /// Each call replaces the whole updater object, so keys missing from this update are dropped
    /// rather than kept from earlier calls. Only the six listed keys are copied. progress and
    /// checked_at keep their JSON shape; the rest become cleaned strings of at most 400 characters.
    /// </summary>
    public void UpdateStatus(JsonObject update)
    {
        lock (statusLock)
        {
            var updater = new JsonObject();
            foreach (var key in new[]
            {
                "phase", "message", "current_version", "available_version", "progress", "checked_at"
            })
            {
                // This catches both a missing key and an explicit JSON null.
                if (update[key] is null) continue;
                updater[key] = key is "progress" or "checked_at"
                    ? update[key]!.DeepClone()
                    : JsonValue.Create(JsonHelper.Clean(JsonHelper.GetString(update, key, ""), 400));
            }
            status["updater"] = updater;
        }
    }

    public JsonObject PrepareUpdate()
    {
        // The blocker is judged against a full snapshot with fixed flags. Any non-null reason
        // stops the update before a backup is made.
        var blocker = UpdateTrust.ApplyBlocker(Snapshot(), connected: true, hidden: true, bridgeConnected: false);
        if (blocker is not null) return new() { ["ready"] = false, ["reason"] = blocker };
        // The name carries a UTC timestamp down to milliseconds, so repeated calls normally
        // produce distinct backup files.
        var path = Path.Combine(DataDir, "backups", "before-update-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".sqlite3");
        Store.Backup(path);
        return new() { ["ready"] = true, ["backup_created"] = true };
    }

    /// <summary>
    /// Each call through this overload gets a fresh GUID, so two calls never share a submission id.
    /// </summary>
    public Task<JsonObject> Send(string id, string text, CancellationToken token = default) =>
        Send(id, text, Guid.NewGuid().ToString(), token);

    public Task<JsonObject> Send(string id, string text, string submissionId,
        CancellationToken token = default) => Send(id, text, submissionId, null, token);

    public Task<JsonObject> Send(string id, string text, string submissionId, string? repeatOf,
        CancellationToken token = default) => SendCore(id, text, submissionId, repeatOf, null, token);

    /// <summary>
    /// Page context becomes the expected state only in native mode; in bridge mode it is discarded.
    /// </summary>
    public Task<JsonObject> SendFromPage(string id, string text, string submissionId, string? repeatOf,
        JsonObject context, CancellationToken token = default) =>
        SendCore(id, text, submissionId, repeatOf, Native.Configured ? context : null, token);

    /// <summary>
    /// An empty repeat_of becomes null, and the body acts as the expected state only when it
    /// carries a non-empty session_id. A missing submission_id is replaced with a new GUID.
    /// </summary>
    public Task<JsonObject> SendBound(string id, JsonObject body, CancellationToken token = default) =>
        SendCore(id, JsonHelper.GetString(body, "text", ""),
            JsonHelper.GetString(body, "submission_id", Guid.NewGuid().ToString("D")),
            JsonHelper.GetString(body, "repeat_of", "") is { Length: > 0 } repeat ? repeat : null,
            JsonHelper.GetString(body, "session_id", "") is { Length: > 0 } ? body : null, token);

    /// <summary>
    /// Cancellation is checked once before delivery starts. Messages.Send receives a check callback
    /// that refuses by throwing ArgumentException. In native mode it also receives a sender that
    /// forwards to Native.Send together with repeatOf and the expected state. In bridge mode that
    /// sender is null.
    /// </summary>
    private Task<JsonObject> SendCore(string id, string text, string submissionId, string? repeatOf,
        JsonObject? expected, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Messages.Send(id, text, submissionId, () =>
        {
            if (Native.Configured)
            {
                var status = Native.Snapshot(id);
                // The expected-state check runs before readiness, so a mismatch surfaces from
                // CheckExpected first.
                if (expected is not null) Native.CheckExpected(id, expected);
                // Sending requires a ready connection, no active turn and an empty pending list.
                // For example, ready with active_turn_id "t1" is refused.
                if (!JsonHelper.GetBool(status, "ready") || JsonHelper.GetString(status, "active_turn_id", "") != ""
                    || (status["pending"] as JsonArray)?.Count > 0)
                    throw new ArgumentException("原生连接未就绪或原会话仍在执行/等待处理");
                return;
            }
            // Bridge mode applies three refusals in order: an unverified desktop queue, pending
            // bridge requests, then any active input or approval event stored for this session.
            if (!Source.Queue.CanSend(id))
                throw new ArgumentException("此会话尚未验证桌面队列接入");
            var pending = Bridge.Snapshot(id)["pending"] as JsonArray;
            if (pending?.Count > 0) throw new ArgumentException("原会话正在等待结构化回答或审批，请处理原请求");
            if (Store.Snapshot()["events"].AsArray().Any(e => JsonHelper.GetString(e, "session_id", "") == id
                && JsonHelper.GetString(e, "status", "") == "active"
                && JsonHelper.GetString(e, "kind", "") is "input" or "approval"))
                throw new ArgumentException("会话正在等待回答或审批，请在 Codex 中处理");
        }, repeatOf, Native.Configured
            ? (thread, submission, key, cancellation) =>
                Native.Send(thread, submission, key, repeatOf!, cancellation, expected)
            : null);
    }

    public JsonObject Dispatch(JsonObject payload)
    {
        // Hook payloads are dropped only when native reminders are configured and the store says
        // they own this session under the identity's source and account keys.
        if (Reminders.Configured && JsonHelper.GetString(payload, "origin", "") == "codex_hook")
        {
            try
            {
                var identity = Source.AuthorizationIdentity(JsonHelper.GetString(payload, "session_id", ""));
                if (Store.NativeReminderOwns(JsonHelper.GetString(payload, "session_id", ""), JsonHelper.GetString(identity, "source_key", ""),
                    JsonHelper.GetString(identity, "account_key", "")))
                    return new() { ["ignored"] = true, ["reason"] = "native_reminders_own_this_conversation" };
            }
            catch (Exception e) when (e is ArgumentException or KeyNotFoundException
                or Microsoft.Data.Sqlite.SqliteException) { }
        }
        // "resume" and "tool_finished" both resolve through Store.Resume and differ only in the
        // flag; every other kind is ingested as a new event.
        return JsonHelper.GetString(payload, "kind", "") switch
        {
            "resume" => new() { ["resolved"] = Store.Resume(payload, false) },
            "tool_finished" => new() { ["resolved"] = Store.Resume(payload, true) },
            _ => Store.Ingest(payload)
        };
    }

    /// <summary>
    /// Snapshot clears desktop_running once more than 5 has passed on the JsonHelper.Now clock
    /// since this heartbeat.
    /// </summary>
    public void Heartbeat() { lock (statusLock) { status["desktop_running"] = true; status["desktop_last_poll_at"] = JsonHelper.Now; status["desktop_client"] = "Avalonia"; } }

    /// <summary>
    /// Events from a source other than codex always pass. Codex events all pass until the source
    /// has a last_sync_at above 0; after that they pass only if their session_id matches a known
    /// task id. For example, after a sync with tasks [a], a codex event for session b is filtered
    /// out.
    /// </summary>
    private static Func<JsonObject, bool> Eligible(JsonObject source)
    {
        var classified = JsonHelper.GetNumber(source["source"], "last_sync_at", 0) > 0;
        var ids = (source["tasks"] as JsonArray ?? []).Select(t => JsonHelper.GetString(t, "id")).ToHashSet();
        return e => JsonHelper.GetString(e, "source") != "codex" || !classified || ids.Contains(JsonHelper.GetString(e, "session_id"));
    }

    public JsonObject Snapshot()
    {
        var snapshot = Store.Snapshot();
        var source = Source.Snapshot();
        // Source keys overwrite store keys of the same name, and the values are deep-cloned so the
        // source's own nodes are not reparented.
        foreach (var (key, value) in source)
            snapshot[key] = value?.DeepClone();
        snapshot["message_deliveries"] = JsonHelper.Array(Store.MessageRecords());
        var eligible = Eligible(source);
        snapshot["events"] = JsonHelper.Array(snapshot["events"].AsArray().OfType<JsonObject>().Where(eligible));
        var eventIds = snapshot["events"].AsArray().Select(e => JsonHelper.GetString(e, "id")).ToHashSet();
        // Deliveries are kept only for events that survived the eligibility filter.
        snapshot["deliveries"] = JsonHelper.Array(snapshot["deliveries"].AsArray().OfType<JsonObject>()
            .Where(d => eventIds.Contains(JsonHelper.GetString(d, "event_id"))));
        lock (statusLock)
        {
            if (JsonHelper.Now - JsonHelper.GetNumber(status, "desktop_last_poll_at", 0) > 5) status["desktop_running"] = false;
            snapshot["runtime"] = status.DeepClone();
        }
        snapshot["runtime"]!["native_reminders"] = Reminders.Snapshot();
        var events = snapshot["events"] as JsonArray ?? [];
        // Grouping by session and keeping the first event in array order prevents ToDictionary
        // from throwing on duplicate session ids.
        var waiting = events.OfType<JsonObject>().Where(e => JsonHelper.GetString(e, "status") == "active"
            && JsonHelper.GetString(e, "kind") is "input" or "approval")
            .GroupBy(e => JsonHelper.GetString(e, "session_id"), StringComparer.Ordinal)
            .Select(g => g.First()).ToDictionary(e => JsonHelper.GetString(e, "session_id"));
        foreach (var t in (snapshot["tasks"] as JsonArray ?? []).OfType<JsonObject>())
            if (waiting.TryGetValue(JsonHelper.GetString(t, "id"), out var w))
            {
                // ??= keeps any waiting card the task already carries and adds one built from the
                // event only when none exists.
                t["status"] = "waiting"; t["waiting"] ??= new JsonObject
                {
                    ["kind"] = JsonHelper.GetString(w, "kind"),
                    ["text"] = JsonHelper.GetString(w, "message")
                };
            }
        foreach (var t in (snapshot["tasks"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var control = ControlState(JsonHelper.GetString(t, "id"));
            t["control"] = control;
            if (Native.Configured)
            {
                t["capabilities"] ??= new JsonObject();
                // A capability is true only when control is ready and the action appears in
                // allowed_actions, and send also needs no active turn. For example, ready, allowed
                // [send, interrupt] and active turn "t1" give interrupt true and send false.
                foreach (var action in new[] { "send", "answer", "approval", "interrupt" })
                    t["capabilities"]![action] = JsonHelper.GetBool(control, "ready")
                        && ((control["allowed_actions"] as JsonArray)?.Any(a => a?.ToString() == action) ?? false)
                        && (action != "send" || JsonHelper.GetString(control, "active_turn_id", "") == "");
            }
            // Prefer fresh native turn state over a stale local bridge/JSONL waiting
            // card. Pending native server requests remain authoritative below.
            if (JsonHelper.GetBool(control, "ready") && JsonHelper.GetString(control, "transport", "") == "native")
            {
                t["waiting"] = null;
                var completed = JsonHelper.GetString(control, "last_turn_status", "");
                // An active turn means running; otherwise a terminal last-turn status is copied,
                // and any other value keeps the task's existing status.
                t["status"] = JsonHelper.GetString(control, "active_turn_id", "") != "" ? "running" :
                    completed is "completed" or "failed" or "interrupted" ? completed :
                    JsonHelper.GetString(t, "status", "");
            }
            // The first pending request overrides everything above. requestUserInput maps to input
            // and any other method to approval. The text comes from the first question, falling
            // back to the reason and then to fixed text.
            if (!JsonHelper.GetBool(control, "ready")
                || (control["pending"] as JsonArray)?.FirstOrDefault() is not JsonObject pending) continue;
            t["status"] = "waiting";
            t["waiting"] = new JsonObject
            {
                ["kind"] = JsonHelper.GetString(pending, "method") == "item/tool/requestUserInput" ? "input" : "approval",
                ["text"] = JsonHelper.GetString(pending["questions"]?.AsArray().FirstOrDefault(), "question",
                    JsonHelper.GetString(pending, "reason", "等待处理原请求"))
            };
        }
        return snapshot;
    }

    /// <summary>
    /// Runs the periodic steps in this order: outbox, receipts, message polling, source poll,
    /// presence, routing.
    /// </summary>
    public void Tick()
    {
        var outbox = Path.Combine(DataDir, "outbox");
        var items = new List<(string File, JsonObject Payload)>();
        // At most 200 files are taken in name order. All are read before any is dispatched, so
        // dispatch can follow occurred_at order instead of file order.
        foreach (var file in Directory.Exists(outbox)
            ? Directory.GetFiles(outbox, "*.json").Order().Take(200) : [])
        {
            try
            {
                // Throwing here routes an oversized file into the same quarantine path as a parse
                // failure.
                if (new FileInfo(file).Length > 16000) throw new ArgumentException();
                items.Add((file, JsonNode.Parse(File.ReadAllText(file)) as JsonObject
                    ?? throw new ArgumentException()));
            }
            catch (Exception e) when (e is IOException or ArgumentException or System.Text.Json.JsonException)
            { Quarantine(file); }
        }
        foreach (var item in items.OrderBy(p => JsonHelper.GetNumber(p.Payload, "occurred_at")))
        {
            try
            {
                Dispatch(item.Payload);
                // The file is deleted only after Dispatch returns, so a payload that fails to
                // dispatch is not lost.
                File.Delete(item.File);
            }
            catch (Exception e) when (e is ArgumentException or System.Text.Json.JsonException)
            { Quarantine(item.File); }
        }
        var receipts = Path.Combine(DataDir, "hook-receipts");
        // Receipts are taken unsorted, capped at 200 per tick and 6000 bytes per file.
        foreach (var file in Directory.Exists(receipts)
            ? Directory.GetFiles(receipts, "*.json").Take(200) : [])
        {
            try
            {
                if (new FileInfo(file).Length > 6000) throw new ArgumentException();
                Store.RecordReceipt(JsonNode.Parse(File.ReadAllText(file)) as JsonObject
                    ?? throw new ArgumentException());
                File.Delete(file);
            }
            catch (Exception e) when (e is IOException or ArgumentException or System.Text.Json.JsonException)
            { Quarantine(file); }
        }
        Messages.Poll();
        var settings = Store.Settings();
        // lastPoll starts at 0. After that the source is polled only once 2 has elapsed on the
        // JsonHelper.Now clock, and a null result leaves the stored tasks untouched.
        if (JsonHelper.Now - lastPoll >= 2)
        {
            lastPoll = JsonHelper.Now;
            var tasks = Source.Poll(settings);
            if (tasks is not null)
            {
                if (Reminders.Configured) Reminders.UpdateTasks(tasks);
                else Store.Observe(tasks);
            }
        }
        var mode = JsonHelper.GetString(settings, "presence_mode");
        // The idle reading is taken only in auto mode, with a default threshold of 300. Other
        // modes pass an unknown reading and let Effective decide from the mode alone.
        var idle = mode == "auto"
            ? presence.Read((int)JsonHelper.GetNumber(settings, "auto_idle", 300))
            : PresenceReading.Unknown;
        var effective = idle.Effective(mode, JsonHelper.GetNumber(settings, "auto_idle"));
        lock (statusLock)
        {
            status["effective_presence"] = effective;
            status["idle_seconds"] = idle.Seconds;
            status["presence_provider"] = mode == "auto" ? idle.Provider : "manual";
            status["presence_reason"] = mode == "auto" ? idle.Reason : "手动选择值守模式";
        }
        var eligible = Eligible(Source.Snapshot());
        // Claiming and queueing happen under the store's own lock, so routed events are claimed
        // and queued as one step.
        lock (Store.Sync)
        {
            var routed = Store.ClaimRouted(effective, eligible);
            foreach (var evt in routed) if (Notices.Count < 500 && !Notices.Contains(JsonHelper.GetString(evt, "id"))) Notices.Enqueue(JsonHelper.GetString(evt, "id"));
            // At most one sound plays per tick, whenever anything was routed, even if the ids were
            // not queued because of the cap or a duplicate.
            if (routed.Count > 0 && JsonHelper.GetBool(settings, "sound_enabled")) PlaySound();
        }
    }

    /// <summary>
    /// Time of the last source poll on the JsonHelper.Now clock.
    /// </summary>
    private double lastPoll;
    private static void Quarantine(string file)
    {
        // The rename overwrites an older .invalid file and takes the file out of the *.json
        // filter. An IOException leaves the file in place, so a later tick tries it again.
        try { if (File.Exists(file)) File.Move(file, file + ".invalid", true); } catch (IOException) { }
    }
    [DllImport("kernel32.dll")] private static extern bool Beep(uint frequency, uint duration);

    public void PlaySound()
    {
        try
        {
            // Two descending tones are played on Windows. Elsewhere playback needs both the
            // freedesktop sound file and paplay, and the process is released without waiting for
            // it.
            if (OperatingSystem.IsWindows()) { Beep(880, 130); Beep(660, 180); }
            else
            {
                var sound = "/usr/share/sounds/freedesktop/stereo/message.oga";
                if (File.Exists(sound) && File.Exists("/usr/bin/paplay"))
                    Process.Start(new ProcessStartInfo("/usr/bin/paplay", sound)
                    {
                        UseShellExecute = false, CreateNoWindow = true
                    })?.Dispose();
                else throw new PlatformNotSupportedException("本平台提示音组件不可用；小窗提醒仍工作");
            }
            // On success the time is recorded and any earlier error is cleared. Any exception,
            // including the platform one thrown above, is stored trimmed to 200 characters instead
            // of propagating.
            lock (statusLock) { status["last_sound_at"] = JsonHelper.Now; status["sound_error"] = null; }
        }
        catch (Exception e) { lock (statusLock) status["sound_error"] = JsonHelper.Clean(e.Message, 200); }
    }
}
