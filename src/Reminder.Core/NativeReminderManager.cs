/*
 * Keeps one follower entry per task thread and projects native thread state into reminder turns
 * and pending requests. Each follower either reads reminder history or holds a live native sync
 * client. UpdateTasks is the entry point: it merges each task with its authorization identity,
 * registers it with the store, reads history, and retires entries for tasks no longer listed. Poll
 * then starts a Refresh for each due entry, which connects and refreshes a client or backs off on
 * failure. Current re-checks the identity on every refresh and on every observer callback.
 * Entries, their phases and their timers are shared under one lock.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Reminder.Core;

public sealed class NativeReminderManager : IDisposable
{
    /// <summary>
    /// Per-thread follower state; Work holds the running Refresh, so Poll starts at most one
    /// refresh per entry at a time.
    /// </summary>
    private sealed class Entry(string scope)
    {
        /// <summary>
        /// Hash of source_key:account_key:thread, taken when the entry is made or after a failed
        /// refresh; Current rejects calls once the live identity no longer hashes to it.
        /// </summary>
        public string Scope = scope;
        public JsonObject Context = new();
        public NativeSyncClient? Client;
        public Task? Work;
        /// <summary>
        /// Clock reading before which Poll will not start another Refresh for this entry.
        /// </summary>
        public double Next;
        /// <summary>
        /// Follow pushes this 15 ahead of the clock; once it lapses, Refresh drops the client and
        /// falls back to history.
        /// </summary>
        public double ActiveUntil;
        /// <summary>
        /// Consecutive failed refreshes, which drive the retry backoff; reset to zero on success.
        /// </summary>
        public int Failures;
        /// <summary>
        /// One of waiting, history, discovering, native or retry; Snapshot counts the native and
        /// retry entries.
        /// </summary>
        public string Phase = "waiting";
        /// <summary>
        /// Result of the last history read in UpdateTasks; natively connected entries skip that
        /// read and keep their previous value.
        /// </summary>
        public bool HistoryHealthy;
    }

    private readonly string directory;
    private readonly CodexSource source;
    private readonly Store store;
    private readonly Func<string, CancellationToken, Task<NativeSyncClient>>? connector;
    private readonly Func<double> clock;
    private readonly Dictionary<string, Entry> entries = [];
    private readonly object sync = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Limits connection and client setup to four at once across all entries.
    /// </summary>
    private readonly SemaphoreSlim connecting = new(4, 4);
    private bool disposed;
    /// <summary>
    /// Active tasks whose identity lookup failed in the last UpdateTasks call; such tasks get no
    /// entry.
    /// </summary>
    private int unverifiedActive;

    public NativeReminderManager(string directory, CodexSource source, Store store,
        Func<string, CancellationToken, Task<NativeSyncClient>>? connector = null, Func<double>? clock = null)
    {
        this.directory = directory;
        this.source = source;
        this.store = store;
        this.connector = connector;
        this.clock = clock ?? (() => JsonHelper.Now);
    }

    /// <summary>
    /// True when a connector is injected; otherwise native-sync/client.json must be under 16,000
    /// bytes and have enabled set, and any path, read or parse error counts as not configured.
    /// </summary>
    public bool Configured
    {
        get
        {
            if (connector is not null)
                return true;
            try
            {
                var path = Path.Combine(directory, "native-sync", "client.json");
                BridgeOperationLog.CheckPath(path);
                return new FileInfo(path).Length < 16_000
                    && JsonHelper.GetBool(JsonNode.Parse(File.ReadAllText(path)), "enabled");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Only extends an existing entry; a thread that UpdateTasks has not added yet is ignored.
    /// </summary>
    public void Follow(string thread)
    {
        lock (sync)
        {
            if (entries.TryGetValue(thread, out var entry))
                entry.ActiveUntil = clock() + 15;
        }
    }

    /// <summary>
    /// Returns a copy of the entry's context after three checks: native sync is enabled, the
    /// identity still hashes to scope, and the entry still exists with that scope. Each failed
    /// check throws ArgumentException, which Refresh handles as a retryable error.
    /// </summary>
    private JsonObject Current(string thread, string scope)
    {
        if (!Configured)
            throw new ArgumentException("native_reminders_disabled");
        var context = source.AuthorizationIdentity(thread);
        if (NativeConversationAccess.Key(JsonHelper.GetString(context, "source_key") + ":" +
            JsonHelper.GetString(context, "account_key") + ":" + thread) != scope)
            throw new ArgumentException("native_reminder_source_changed");
        lock (sync)
        {
            if (!entries.TryGetValue(thread, out var entry) || entry.Scope != scope)
                throw new ArgumentException("native_reminder_source_retired");
            return (JsonObject)entry.Context.DeepClone();
        }
    }

    public void UpdateTasks(IEnumerable<JsonObject> tasks)
    {
        var seen = new HashSet<string>();
        var unverified = 0;
        foreach (var task in tasks)
        {
            var thread = JsonHelper.GetString(task, "id");
            // Only running or waiting tasks extend the follow window, and only they count as
            // unverified when the identity lookup fails.
            var active = JsonHelper.GetString(task, "status") is "running" or "waiting";
            var context = (JsonObject)task.DeepClone();
            try
            {
                // Identity fields overwrite same-named task fields in the copy; a failed lookup
                // skips the task, so it is not marked seen and its old entry is removed below.
                foreach (var (key, value) in source.AuthorizationIdentity(thread))
                    context[key] = value?.DeepClone();
            }
            catch (Exception ex) when (ex is ArgumentException or KeyNotFoundException or IOException or SqliteException)
            {
                if (active) unverified++;
                continue;
            }
            Entry? entry;
            lock (sync)
            {
                // An existing entry keeps its original scope and only its context is replaced, so
                // Current keeps rejecting a changed identity until a failed refresh rehashes it.
                if (!entries.TryGetValue(thread, out entry))
                    entries[thread] = entry = new Entry(NativeConversationAccess.Key(JsonHelper.GetString(context, "source_key") + ":" +
                        JsonHelper.GetString(context, "account_key") + ":" + thread));
                entry.Context = context;
                seen.Add(thread);
            }
            store.RegisterReminderSource(context);
            if (active) Follow(thread);
            // A live native connection already feeds the store, so the history read is skipped.
            if (entry.Phase == "native" && entry.Client?.NotificationConnected == true) continue;
            try
            {
                // Reads history from the start the store has recorded for this context and hands
                // it back to the store.
                store.ObserveReminder(context, source.ReminderHistory(context, store.ReminderStarted(context)), false);
                entry.HistoryHealthy = true;
            }
            catch (Exception ex) when (ex is ArgumentException or KeyNotFoundException or IOException or SqliteException or JsonException)
            {
                entry.HistoryHealthy = false;
            }
        }
        lock (sync)
        {
            // ToArray copies the stale entries so the dictionary can be changed; each client is
            // disposed only after its running Refresh finishes.
            foreach (var (thread, entry) in entries.Where(e => !seen.Contains(e.Key)).ToArray())
            {
                entries.Remove(thread);
                _ = (entry.Work ?? Task.CompletedTask).ContinueWith(_ => entry.Client?.DisposeAsync().AsTask() ?? Task.CompletedTask).Unwrap();
            }
            unverifiedActive = unverified;
        }
    }

    /// <summary>
    /// Starts a Refresh for every entry that is idle and due, then waits at most 600 ms for all
    /// running work. A timeout is swallowed, and unfinished refreshes keep running for a later
    /// poll.
    /// </summary>
    public async Task Poll(CancellationToken token = default)
    {
        if (disposed) return;
        Task[] work;
        lock (sync)
        {
            foreach (var (thread, entry) in entries)
            {
                if (entry.Work is null || entry.Work.IsCompleted)
                {
                    if (clock() >= entry.Next) entry.Work = Refresh(thread, entry, token);
                }
            }
            work = [.. entries.Values.Select(e => e.Work).OfType<Task>()];
        }
        try { await Task.WhenAll(work).WaitAsync(TimeSpan.FromMilliseconds(600), token); }
        catch (TimeoutException) { }
    }

    private async Task Refresh(string thread, Entry entry, CancellationToken token)
    {
        // Returns the task to Poll at once, so no refresh work runs while Poll holds the lock.
        await Task.Yield();
        // Refresh stops on either the poll token or Dispose.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        try
        {
            // Called only for its checks; a changed or retired identity throws into the retry
            // path.
            Current(thread, entry.Scope);
            // Outside the follow window no client is kept, and the entry is rechecked 2 later.
            if (entry.ActiveUntil < clock())
            {
                if (entry.Client is not null)
                {
                    await entry.Client.DisposeAsync();
                    entry.Client = null;
                }
                entry.Phase = "history";
                entry.Next = clock() + 2;
                return;
            }
            if (entry.Client is null)
            {
                // Setup runs in this order: connect, bind the observer, start, initialize, then
                // discover the owner.
                await connecting.WaitAsync(stop.Token);
                try
                {
                    entry.Phase = "discovering";
                    entry.Client = await (connector?.Invoke(thread, stop.Token) ??
                        NativeSyncConnection.Connect(directory, stop.Token,
                            thread, _ => Current(thread, entry.Scope)));
                    // Each native view is stored with a freshly checked context, so after an
                    // identity change the observer throws rather than storing under the old
                    // identity.
                    entry.Client.BindReminderObserver(view => store.ObserveReminder(
                        Current(thread, entry.Scope), view, true));
                    entry.Client.Start();
                    await entry.Client.Initialize(stop.Token);
                    await entry.Client.DiscoverOwner(stop.Token);
                }
                finally { connecting.Release(); }
            }
            await entry.Client.Refresh(stop.Token);
            entry.Failures = 0;
            entry.Next = clock() + 2;
            entry.Phase = "native";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or InvalidOperationException
            or KeyNotFoundException or JsonException or TimeoutException or OperationCanceledException
            or UnauthorizedAccessException or SqliteException or System.ComponentModel.Win32Exception)
        {
            if (entry.Client is not null)
            {
                await entry.Client.DisposeAsync();
                entry.Client = null;
            }
            // Rehashes the scope from the latest context, so a source change that caused this
            // failure does not fail the next attempt.
            lock (sync)
                entry.Scope = NativeConversationAccess.Key(JsonHelper.GetString(entry.Context, "source_key") + ":" +
                    JsonHelper.GetString(entry.Context, "account_key") + ":" + thread);
            // Failures 0, 1, 2 and 3 give waits of 1, 2, 4 and 8; from the fifth failure on,
            // 2^4=16 is capped to 15.
            entry.Next = clock() + Math.Min(15, Math.Pow(2, Math.Min(entry.Failures++, 4)));
            entry.Phase = "retry";
        }
    }

    /// <summary>
    /// Starts from the store's coverage and adds follower counts; a follower counts as native only
    /// while its client reports a connected notification channel.
    /// </summary>
    public JsonObject Snapshot()
    {
        var snapshot = store.ReminderCoverage();
        lock (sync)
        {
            snapshot["native_followers"] = entries.Values.Count(e => e.Phase == "native" &&
                e.Client?.NotificationConnected == true);
            snapshot["retrying"] = entries.Values.Count(e => e.Phase == "retry");
            // Counts tasks with running, waiting or unknown status that are not natively
            // connected.
            snapshot["active_native_missing"] = entries.Values.Count(e =>
                JsonHelper.GetString(e.Context, "status") is "running" or "waiting" or "unknown" &&
                !(e.Phase == "native" && e.Client?.NotificationConnected == true));
            snapshot["unverified_active"] = unverifiedActive;
            snapshot["history_failures"] = entries.Values.Count(e => !e.HistoryHealthy);
            snapshot["mode"] = "native_with_history_recovery";
            snapshot["observer_only"] = true;
        }
        return snapshot;
    }

    /// <summary>
    /// Cancels all refreshes through the lifetime token, blocks until they finish, then disposes
    /// the remaining clients synchronously.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        lifetime.Cancel();
        Task[] work;
        lock (sync) work = [.. entries.Values.Select(e => e.Work).OfType<Task>()];
        try
        {
            Task.WhenAll(work).GetAwaiter().GetResult();
            foreach (var entry in entries.Values)
                entry.Client?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        finally
        {
            lifetime.Dispose();
            connecting.Dispose();
        }
    }
}

public static class NativeReminderProjection
{
    /// <summary>
    /// Turns come first from turnHistory islands, resolved through entitiesByKey, and then from
    /// state.turns. Grouping by turnId (or id) and keeping the last means a state.turns copy
    /// replaces the history copy, and turns with neither id are dropped.
    /// </summary>
    public static JsonObject FromState(JsonObject state, string owner, long revision, double now)
    {
        var turns = new List<JsonObject>();
        if (state["turnHistory"]?["history"] is JsonNode history && history["entitiesByKey"] is JsonObject entities &&
            history["islands"] is JsonArray islands)
            foreach (var island in islands.OfType<JsonObject>())
            {
                var order = island["entries"] as JsonArray ?? [];
                foreach (var item in order.OfType<JsonObject>())
                {
                    if (entities[JsonHelper.GetString(item, "value")] is JsonObject turn) turns.Add(turn);
                }
            }
        turns.AddRange((state["turns"] as JsonArray ?? []).OfType<JsonObject>());
        var projected = turns.Where(t => JsonHelper.GetString(t, "turnId", JsonHelper.GetString(t, "id")) != "")
            .GroupBy(t => JsonHelper.GetString(t, "turnId", JsonHelper.GetString(t, "id"))).Select(g => g.Last()).Select(t =>
            {
                // Milliseconds become seconds: turnStartedAtMs 5000 and durationMs 2000 give
                // started_at 5 and ended_at min(now, 7). In-progress turns get ended_at 0, and a
                // missing start or duration makes ended_at now.
                var start = JsonHelper.GetNumber(t, "turnStartedAtMs", 0) / 1000;
                var duration = JsonHelper.GetNumber(t, "durationMs", -1) / 1000;
                return new JsonObject { ["turn_id"] = JsonHelper.GetString(t, "turnId", JsonHelper.GetString(t, "id")), ["status"] = JsonHelper.GetString(t, "status"),
                    ["started_at"] = start,
                    ["ended_at"] = JsonHelper.GetString(t, "status") == "inProgress" ? 0 :
                        start > 0 && duration >= 0 ? Math.Min(now, start + duration) : now };
            }).ToArray();
        var requests = new JsonArray();
        foreach (var request in (state["requests"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var value = request["params"];
            var method = JsonHelper.GetString(request, "method");
            // Requests that belong to other threads are skipped.
            if (JsonHelper.GetString(value, "threadId") != JsonHelper.GetString(state, "id")) continue;
            // Only user-input and approval methods produce a request; any other method is skipped.
            var kind = method is "item/tool/requestUserInput" or "mcpServer/elicitation/request"
                ? "input" : method is "item/commandExecution/requestApproval" or "item/fileChange/requestApproval"
                    or "item/permissions/requestApproval" ? "approval" : "";
            if (kind == "") continue;
            // The key hashes method, turn, item and request id, so the same pending request keeps
            // the same key across observations.
            var key = NativeConversationAccess.Key(new JsonArray(
                method, JsonHelper.GetString(value, "turnId"), JsonHelper.GetString(value, "itemId"),
                DesktopControlGate.Key(request["id"])).ToJsonString());
            // Input requests list each question cleaned to 1000 characters, with secret questions
            // replaced by a placeholder; elicitation and approval requests get a fixed notice
            // instead.
            var text = kind == "input"
                ? method == "mcpServer/elicitation/request" ? "Codex 正在等待你提供信息，请查看原会话。"
                : string.Join('\n', (value?["questions"] as JsonArray ?? []).OfType<JsonObject>()
                    .Select(q => JsonHelper.GetBool(q, "isSecret") ? "[敏感问题，请在 Codex 中回答]" :
                        JsonHelper.Clean(JsonHelper.GetString(q, "question", JsonHelper.GetString(q, "title")), 1000)))
                : "Codex 正在等待权限审批，请查看原会话。";
            var turnId = JsonHelper.GetString(value, "turnId");
            // A request without a turnId goes to the last in-progress turn, else the last turn,
            // else a request:key pseudo turn.
            if (turnId == "") turnId = JsonHelper.GetString(projected.LastOrDefault(t => JsonHelper.GetString(t, "status") == "inProgress"),
                "turn_id", JsonHelper.GetString(projected.LastOrDefault(), "turn_id", "request:" + key));
            requests.Add(new JsonObject { ["request_key"] = key,
                ["turn_id"] = turnId, ["item_id"] = JsonHelper.GetString(value, "itemId"),
                ["kind"] = kind, ["text"] = JsonHelper.Clean(text, 3000),
                ["auto_resolution_ms"] = value?["autoResolutionMs"]?.DeepClone() });
        }
        return new JsonObject { ["thread_id"] = JsonHelper.GetString(state, "id"), ["owner_id"] = owner,
            ["revision"] = revision, ["observed_at"] = now,
            ["turns"] = new JsonArray(projected), ["requests"] = requests };
    }
}
