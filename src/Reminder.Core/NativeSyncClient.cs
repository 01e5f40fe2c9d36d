/*
 * Acts as a follower client on a local message stream, exchanging length-prefixed JSON frames,
 * caching one conversation's state from its owner's broadcasts and forwarding a limited set of
 * owner-handled requests. Start launches a read loop that routes each frame: responses complete
 * waiting requests by id, inbound discovery and requests get refusals, and broadcasts update the
 * cached state under the sync lock through full snapshots or revision-checked patch batches. The
 * expected order is Start, Initialize, DiscoverOwner, then Follow or Refresh; InvokeOwned and
 * ControlGate need state received within the last five seconds. Snapshot, ControlGate and
 * RestrictedSettings build their output from that cache, and an optional observer receives a
 * reminder projection when turns or requests change.
 */
namespace Reminder.Core;

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

/// <summary>
/// DisposeAsync disposes the transport stream passed to the constructor, so callers should not keep
/// using it after disposal.
/// </summary>
public sealed class NativeSyncClient : IAsyncDisposable
{
    public string ThreadId { get; }
    /// <summary>
    /// Applies to frames in both directions: 32 * 1024 * 1024 = 33,554,432 bytes of JSON body, not
    /// counting the 4-byte length prefix.
    /// </summary>
    public const int MaximumFrameBytes = 32 * 1024 * 1024;
    public const string ClientType = "codex-reminder-native-sync";

    private Stream transport;
    private Action? mutationGuard;
    private Func<double>? clock;
    private Action<string>? authorizeAction;
    private bool observerOnly;
    /// <summary>
    /// Serializes Send so the header and body of a reply from the read loop cannot interleave with
    /// a frame written by a caller.
    /// </summary>
    private readonly SemaphoreSlim write = new(1, 1);

    /// <summary>
    /// Times are in seconds: the code compares them against 5-second freshness windows and adds
    /// autoResolutionMs / 1000 to them.
    /// </summary>
    private double Now => clock?.Invoke() ?? JsonHelper.Now;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Keyed by request GUID; Request adds an entry before sending and removes it in its finally
    /// block, and the read loop removes it when the matching response arrives.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> pending = new();
    private readonly object sync = new();
    /// <summary>
    /// Absolute deadlines keyed by RequestIdentity strings; the map is cleared only when the
    /// discovered owner changes and holds at most 10,000 keys.
    /// </summary>
    private readonly Dictionary<string, double> requestDeadlines = new();
    public JsonObject Discovery { get; }
    /// <summary>
    /// True when discovery has no compatibility node; otherwise controls_allowed must be present
    /// and true, because its default is false.
    /// </summary>
    public bool ControlsCompatible => Discovery["compatibility"] == null || JsonHelper.GetBool(Discovery["compatibility"], "controls_allowed", false);
    /// <summary>
    /// Fresh means state arrived within 5 seconds: with receivedAt 100, Now 105 gives true and Now
    /// 105.1 gives false.
    /// </summary>
    public bool NotificationConnected { get { lock (sync) return connected && conversation != null && Now - receivedAt <= 5; } }

    /// <summary>
    /// Only a client built with observerOnly may register an observer. HandleBroadcast calls it on
    /// the read loop after releasing the lock.
    /// </summary>
    public void BindReminderObserver(Action<JsonObject> observer)
    {
        if (!observerOnly) throw new ArgumentException("native_observer_requires_readonly_client");
        reminderObserver = observer;
    }
    /// <summary>
    /// The callback receives the owner id, the request key and a proposed absolute deadline, and
    /// returns the deadline that is stored.
    /// </summary>
    public void BindRequestDeadlines(Func<string, string, double, double>? limit) => requestDeadline = limit;
    public void RequireControlsCompatible()
    {
        if (!ControlsCompatible) throw new ArgumentException("native_version_requires_adapter_validation");
    }
    /// <summary>
    /// Compatibility is checked first; the optional authorizer then receives the action name and
    /// can throw to refuse it.
    /// </summary>
    public void RequireAction(string action)
    {
        RequireControlsCompatible();
        authorizeAction?.Invoke(action);
    }
    public NativeSyncClient(Stream transport, Action? mutationGuard = null, Func<double>? clock = null,
        JsonObject? discovery = null, string threadId = DesktopBridgeClient.TestThread,
        Action<string>? authorizeAction = null, bool observerOnly = false)
    {
        this.transport = transport;
        this.mutationGuard = mutationGuard;
        this.clock = clock;
        this.authorizeAction = authorizeAction;
        this.observerOnly = observerOnly;
        // Accepts only the hyphenated 36-character "D" GUID form, so braces or a bare 32-digit
        // form are rejected.
        if (!Guid.TryParseExact(threadId, "D", out _)) throw new ArgumentException("Invalid conversation ID");
        ThreadId = threadId;
        // Deep-cloned so later changes to the caller's object do not reach Discovery.
        Discovery = discovery == null ? new JsonObject() : discovery.DeepClone().AsObject();
    }
    public string ClientId => clientId;
    public string OwnerId => ownerId;
    private string clientId = "";
    private string ownerId = "";
    private JsonObject? conversation;
    /// <summary>
    /// -1 marks "no state"; every path that clears conversation also resets this.
    /// </summary>
    private long revision = -1;
    private double receivedAt;
    private int snapshots, patches, ignored;
    /// <summary>
    /// Starts true and is set false only in the read loop's catch, which also clears the state, so
    /// a disconnected client stays disconnected.
    /// </summary>
    private bool connected = true;
    /// <summary>
    /// Read by Refresh as the message of the exception it throws when the transport has dropped.
    /// </summary>
    private string failureCode = "native_transport_closed";
    private Func<string, string, double, double>? requestDeadline;
    private Action<JsonObject>? reminderObserver;
    private string lastReminderState = "";
    private Task? reader;
    /// <summary>
    /// ??= creates a single read loop; later calls leave the running task in place.
    /// </summary>
    public void Start() => reader ??= ReadLoop();
    private async Task ReadLoop()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                JsonObject frame = await ReadFrame(transport, lifetime.Token);
                // A response whose requestId is not pending matches none of the branches and is
                // dropped.
                if (JsonHelper.GetString(frame, "type") == "response" &&
                    pending.TryRemove(JsonHelper.GetString(frame, "requestId"), out TaskCompletionSource<JsonObject>? result))
                    result.TrySetResult(frame);
                else if (JsonHelper.GetString(frame, "type") == "client-discovery-request")
                    await Send(new JsonObject
                    {
                        ["type"] = "client-discovery-response",
                        ["requestId"] = JsonHelper.GetString(frame, "requestId"),
                        ["response"] = new JsonObject { ["canHandle"] = false }
                    }, lifetime.Token);
                else if (JsonHelper.GetString(frame, "type") == "request")
                    await Send(new JsonObject
                    {
                        ["type"] = "response",
                        ["requestId"] = JsonHelper.GetString(frame, "requestId"),
                        ["resultType"] = "error",
                        ["error"] = "reminder-is-follower-only"
                    }, lifetime.Token);
                else if (JsonHelper.GetString(frame, "type") == "broadcast") HandleBroadcast(frame);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException or UnauthorizedAccessException or SqliteException)
        {
            // The two schema messages are kept as failure codes so callers can tell incompatible
            // state from a plain transport loss; every other failure becomes
            // native_transport_closed.
            lock (sync) { connected = false; conversation = null; revision = -1; failureCode = ex.Message is "native_state_schema_incompatible" or "native_request_schema_incompatible" ? ex.Message : "native_transport_closed"; }
            // Fails every outstanding request at once instead of leaving each caller to wait out
            // its 10-second timeout.
            foreach (TaskCompletionSource<JsonObject> value in pending.Values) value.TrySetException(new IOException("native_transport_closed"));
        }
    }
    /// <summary>
    /// Frame layout is a 4-byte little-endian unsigned length followed by that many bytes of UTF-8
    /// JSON; for example, header bytes 10 00 00 00 announce a 16-byte body. The length is validated
    /// before the body buffer is allocated.
    /// </summary>
    public static async Task<JsonObject> ReadFrame(Stream stream, CancellationToken token)
    {
        byte[] header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length == 0 || length > MaximumFrameBytes) throw new IOException("invalid_native_frame_length");
        byte[] bytes = new byte[checked((int)length)];
        await stream.ReadExactlyAsync(bytes, token);
        // Nesting deeper than 128 levels fails parsing, and a top-level array or scalar is
        // rejected because only an object is accepted.
        return JsonNode.Parse(bytes, documentOptions: new() { MaxDepth = 128 }) as JsonObject
            ?? throw new IOException("invalid_native_frame_object");
    }
    public static async Task WriteFrame(Stream stream, JsonObject frame, CancellationToken token)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(frame.ToJsonString(JsonHelper.Options));
        // The limit is checked on the encoded UTF-8 byte count, which can exceed the character
        // count for non-ASCII text.
        if (bytes.Length == 0 || bytes.Length > MaximumFrameBytes) throw new ArgumentException("native_frame_too_large");
        byte[] header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, checked((uint)bytes.Length));
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(bytes, token);
        // Flushed after every frame so the peer receives the whole frame without waiting for later
        // writes.
        await stream.FlushAsync(token);
    }
    private async Task Send(JsonObject frame, CancellationToken token)
    {
        await write.WaitAsync(token);
        try { await WriteFrame(transport, frame, token); }
        finally { write.Release(); }
    }
    /// <summary>
    /// Sends one request envelope and waits for the read loop to deliver its matching response,
    /// then checks the response's result and identity.
    /// </summary>
    private async Task<JsonObject> Request(string method, int version, JsonObject parameters, string? target, CancellationToken token)
    {
        // Only initialize may run before a client id is assigned; its envelope uses a placeholder
        // source id.
        if (method != "initialize" && clientId == "") throw new ArgumentException("native_not_initialized");
        string id = Guid.NewGuid().ToString("D");
        // RunContinuationsAsynchronously keeps the caller's continuation off the read loop thread
        // when TrySetResult completes it, so reading is not held up.
        TaskCompletionSource<JsonObject> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so a response that arrives quickly still finds its entry.
        pending[id] = completion;
        try
        {
            JsonObject envelope = new()
            {
                ["type"] = "request", ["requestId"] = id,
                ["sourceClientId"] = clientId == "" ? "reminder-initializing" : clientId,
                ["version"] = version, ["method"] = method, ["params"] = parameters, ["timeoutMs"] = 8000
            };
            if (target != null) envelope["targetClientId"] = target;
            await Send(envelope, token);
            JsonObject response = await completion.Task.WaitAsync(TimeSpan.FromSeconds(10), token);
            // Three known error codes are passed through unchanged; any other non-success result
            // becomes native_request_rejected.
            if (JsonHelper.GetString(response, "resultType") != "success") throw new IOException(JsonHelper.GetString(response, "error") is "no-client-found" or "request-version-mismatch" or "request-timeout" ? JsonHelper.GetString(response, "error") : "native_request_rejected");
            // The response must echo the method and name a GUID handler, and when a target was
            // given the handler must be that target.
            if (JsonHelper.GetString(response, "method") != method || !Guid.TryParse(JsonHelper.GetString(response, "handledByClientId"), out _) ||
                (target != null && JsonHelper.GetString(response, "handledByClientId") != target))
                throw new IOException("native_response_identity_mismatch");
            return response;
        }
        finally { pending.TryRemove(id, out _); }
    }
    /// <summary>
    /// Can succeed only once. The assigned id must be a GUID equal to the responding handler's id,
    /// so a result naming some other client is rejected.
    /// </summary>
    public async Task Initialize(CancellationToken token = default)
    {
        if (clientId != "") throw new ArgumentException("native_already_initialized");
        JsonObject response = await Request("initialize", 0, new JsonObject { ["clientType"] = ClientType }, null, token);
        string candidate = JsonHelper.GetString(response["result"], "clientId");
        if (!Guid.TryParse(candidate, out _) || candidate != JsonHelper.GetString(response, "handledByClientId")) throw new IOException("native_invalid_assigned_identity");
        clientId = candidate;
    }
    public async Task DiscoverOwner(CancellationToken token = default)
    {
        // The owner is whichever client handled the discovery request.
        string candidate = JsonHelper.GetString(await Request("thread-owner-discovery", 1, new JsonObject { ["hostId"] = "local", ["conversationId"] = ThreadId }, null, token), "handledByClientId");
        if (candidate == clientId) throw new IOException("native_cannot_own_original_thread");
        lock (sync)
        {
            // Deadlines survive rediscovering the same owner but are dropped for a new one; the
            // cached state is cleared either way, so a fresh snapshot is required.
            if (ownerId != candidate) requestDeadlines.Clear();
            ownerId = candidate;
            conversation = null;
            revision = -1;
        }
    }

    /// <summary>
    /// Sends a broadcast addressed only to the owner without waiting for a reply; it requires both
    /// Initialize and DiscoverOwner to have run.
    /// </summary>
    public Task Follow(bool following, CancellationToken token = default)
    {
        if (clientId == "" || ownerId == "") throw new ArgumentException("native_owner_not_discovered");
        return Send(new JsonObject
        {
            ["type"] = "broadcast", ["method"] = "thread-stream-following-changed",
            ["sourceClientId"] = clientId, ["targetClientIds"] = new JsonArray(ownerId), ["version"] = 1,
            ["params"] = new JsonObject { ["hostId"] = "local", ["conversationId"] = ThreadId, ["following"] = following }
        }, token);
    }
    /// <summary>
    /// Records the snapshot count before following, then polls up to 100 times at 100 ms (about 10
    /// seconds) until a newer snapshot has arrived, so a cached older snapshot does not count.
    /// </summary>
    public async Task Refresh(CancellationToken token = default)
    {
        double before = JsonHelper.GetNumber(Snapshot(), "snapshots");
        await Follow(true, token);
        for (int i = 0; i < 100; i++)
        {
            JsonObject snapshot = Snapshot();
            if (!JsonHelper.GetBool(snapshot, "transport_connected")) throw new IOException(failureCode);
            if (JsonHelper.GetBool(snapshot, "state_synced") && JsonHelper.GetNumber(snapshot, "snapshots") > before) return;
            await Task.Delay(100, token);
        }
        throw new IOException("native_fresh_snapshot_not_received");
    }

    /// <summary>
    /// Checks run in order: observer-only client, compatibility, method and parameter scope,
    /// start-turn thread, state freshness, action authorization, mutation guard; then the request
    /// is sent to the owner.
    /// </summary>
    public async Task<JsonObject> InvokeOwned(string method, JsonObject parameters, CancellationToken token = default)
    {
        if (observerOnly) throw new ArgumentException("native_notification_observer_cannot_mutate");
        RequireControlsCompatible();
        // Parameters must name this conversation and leave hostId out, and the method must be one
        // of the seven follower methods listed.
        if (JsonHelper.GetString(parameters, "conversationId") != ThreadId || parameters["hostId"] != null ||
            method is not ("thread-follower-start-turn" or "thread-follower-submit-user-input" or
                "thread-follower-command-approval-decision" or "thread-follower-file-approval-decision" or "thread-follower-update-thread-settings" or
                "thread-follower-permissions-request-approval-response" or "thread-follower-interrupt-turn"))
            throw new ArgumentException("native_action_scope_not_allowed");
        // A start-turn request must also target this thread inside turnStart.request.
        if (method == "thread-follower-start-turn" && JsonHelper.GetString(parameters["turnStart"]?["request"], "threadId") != ThreadId)
            throw new ArgumentException("native_start_scope_not_allowed");
        lock (sync) if (!connected || conversation == null || Now - receivedAt > 5) throw new ArgumentException("native_state_stale");
        // Maps each method to an action name; the command, file and permissions approval methods
        // all map to "approval".
        RequireAction(method == "thread-follower-start-turn" ? "send" : method == "thread-follower-submit-user-input" ? "answer" : method == "thread-follower-interrupt-turn" ? "interrupt" : method == "thread-follower-update-thread-settings" ? "connect" : "approval");
        mutationGuard?.Invoke();
        // Protocol versions per method: interrupt uses 4, start-turn and settings updates use 2,
        // and all others use 1.
        int version = method == "thread-follower-interrupt-turn" ? 4 :
            method is "thread-follower-start-turn" or "thread-follower-update-thread-settings" ? 2 : 1;
        return await Request(method, version, parameters, ownerId, token);
    }
    /// <summary>
    /// Gathers turns from turnHistory islands by looking up each entry's value in entitiesByKey,
    /// then appends the flat turns array. Grouping by turnId (or id) keeps the last copy, so a flat
    /// entry replaces a history entry with the same id, and turns with neither id are dropped.
    /// </summary>
    private JsonObject[] Turns()
    {
        List<JsonObject> result = new();
        if (conversation?["turnHistory"]?["history"] is JsonObject history && history["entitiesByKey"] is JsonObject entities &&
            history["islands"] is JsonArray islands)
        foreach (JsonObject island in islands.OfType<JsonObject>())
            foreach (JsonObject entry in (island["entries"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                if (entities[JsonHelper.GetString(entry, "value")] is JsonObject turn) result.Add(turn);
        result.AddRange((conversation?["turns"] as JsonArray ?? new JsonArray()).OfType<JsonObject>());
        return result.Where(t => JsonHelper.GetString(t, "turnId", JsonHelper.GetString(t, "id")) != "").GroupBy(t => JsonHelper.GetString(t, "turnId", JsonHelper.GetString(t, "id"))).Select(g => g.Last()).ToArray();
    }
    /// <summary>
    /// Builds a new gate from the cached state under the lock and throws if the state is missing,
    /// disconnected or older than 5 seconds.
    /// </summary>
    public DesktopControlGate ControlGate()
    {
        lock (sync)
        {
            if (conversation == null || !connected || Now - receivedAt > 5) throw new ArgumentException("native_state_stale");
            DesktopControlGate result = new(ThreadId, () => Now);
            result.Connected();
            result.Initialized();
            JsonNode? permissions = conversation["currentPermissions"];
            // Permission nodes are cloned because a System.Text.Json node can belong to only one
            // parent.
            result.NativeResume(new JsonObject { ["thread"] = new JsonObject { ["id"] = ThreadId }, ["model"] = JsonHelper.GetString(conversation, "latestModel"), ["sandbox"] = permissions?["sandboxPolicy"]?.DeepClone(), ["approvalPolicy"] = permissions?["approvalPolicy"]?.DeepClone(), ["approvalsReviewer"] = permissions?["approvalsReviewer"]?.DeepClone() });
            JsonObject[] active = Turns().Where(t => JsonHelper.GetString(t, "status") == "inProgress").ToArray();
            // A turn/started event is replayed only when exactly one turn is in progress; with
            // none or several, no turn is marked.
            if (active.Length == 1) result.Observe(new JsonObject
            {
                ["method"] = "turn/started", ["params"] = new JsonObject
                { ["threadId"] = ThreadId, ["turn"] = new JsonObject { ["id"] = JsonHelper.GetString(active[0], "turnId", JsonHelper.GetString(active[0], "id")) } }
            });
            // Only this thread's control requests that already have a tracked deadline are
            // replayed to the gate.
            foreach (JsonNode? request in conversation["requests"] as JsonArray ?? new JsonArray())
                if (request is JsonObject item && IsControlRequest(item) &&
                    requestDeadlines.TryGetValue(RequestIdentity(item), out var deadline))
                {
                    JsonObject timed = (JsonObject)item.DeepClone();
                    // Replaced with the remaining time in milliseconds, floored at 0: a deadline
                    // of 130 at Now 100 gives 30000.
                    timed["params"]!["autoResolutionMs"] = Math.Max(0, deadline - Now) * 1000;
                    result.Observe(timed);
                }
            return result;
        }
    }
    /// <summary>
    /// Produces read-only, no-network settings that keep the latest model and reasoning effort. It
    /// works only on the test thread, needs cached state with no turn in progress, and accepts only
    /// the modes plan and default.
    /// </summary>
    public JsonObject RestrictedSettings(string mode)
    {
        if (ThreadId != DesktopBridgeClient.TestThread)
            throw new ArgumentException("测试权限设置仅允许专用验证会话");
        lock (sync)
        {
            if (conversation == null || Turns().Any(t => JsonHelper.GetString(t, "status") == "inProgress") || mode is not ("plan" or "default")) throw new ArgumentException("native_settings_require_idle_test");
            return new JsonObject
            {
                ["approvalPolicy"] = "on-request", ["approvalsReviewer"] = "user",
                ["activePermissionProfile"] = null, ["sandboxPolicy"] = new JsonObject { ["type"] = "readOnly", ["networkAccess"] = false },
                ["collaborationMode"] = new JsonObject
                {
                    ["mode"] = mode, ["settings"] = new JsonObject
                    {
                        ["model"] = JsonHelper.GetString(conversation, "latestModel"),
                        ["reasoning_effort"] = conversation["latestReasoningEffort"]?.DeepClone(),
                        ["developer_instructions"] = null
                    }
                }
            };
        }
    }
    public string WorkingDirectory { get { lock (sync) return JsonHelper.GetString(conversation, "cwd"); } }
    /// <summary>
    /// Counts as a control request only if it targets this thread and has one of four input or
    /// approval methods.
    /// </summary>
    private bool IsControlRequest(JsonObject request) =>
        JsonHelper.GetString(request["params"], "threadId") == ThreadId && JsonHelper.GetString(request, "method") is
            "item/tool/requestUserInput" or "item/commandExecution/requestApproval" or
            "item/fileChange/requestApproval" or "item/permissions/requestApproval";
    /// <summary>
    /// Serializes method, turnId, itemId and the gate key of id as a JSON array string, so requests
    /// differing in any of those four parts get separate deadlines.
    /// </summary>
    private static string RequestIdentity(JsonObject request) => new JsonArray(JsonHelper.GetString(request, "method"),
        JsonHelper.GetString(request["params"], "turnId"), JsonHelper.GetString(request["params"], "itemId"), DesktopControlGate.Key(request["id"])).ToJsonString();
    /// <summary>
    /// Runs under the lock after each accepted snapshot or patch batch, recording a deadline for
    /// every control request in the state.
    /// </summary>
    private void TrackRequestDeadlines()
    {
        foreach (JsonObject request in (conversation?["requests"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (!IsControlRequest(request)) continue;
            string key = RequestIdentity(request);
            double remaining = JsonHelper.GetNumber(request["params"], "autoResolutionMs", double.NaN);
            // A finite numeric autoResolutionMs becomes seconds clamped to 0–600; 45000 gives 45,
            // 900000 gives 600, and a missing or non-numeric value gives 600.
            double limit = request["params"]?["autoResolutionMs"] is JsonValue { } v && v.GetValueKind() == JsonValueKind.Number && double.IsFinite(remaining)
                ? Math.Clamp(remaining / 1000, 0, 600) : 600;
            double candidate = requestDeadline?.Invoke(ownerId, key, Now + limit) ?? Now + limit;
            // Keeps the earlier deadline, so later state can only shorten it: existing 130 with
            // candidate 160 stays 130.
            if (requestDeadlines.TryGetValue(key, out double existing)) requestDeadlines[key] = Math.Min(existing, candidate);
            else
            {
                // Throws when a new key would exceed 10,000 entries; the read loop's catch then
                // marks the transport closed.
                if (requestDeadlines.Count >= 10_000) throw new IOException("native_request_history_full");
                requestDeadlines.Add(key, candidate);
            }
        }
    }
    private void HandleBroadcast(JsonObject frame)
    {
        JsonNode? p = frame["params"];
        string method = JsonHelper.GetString(frame, "method");
        // Counts and drops frames for another conversation or host, frames not sent by the owner,
        // and frames whose explicit target list omits this client.
        if (JsonHelper.GetString(p, "conversationId") != ThreadId || JsonHelper.GetString(p, "hostId") != "local" ||
            JsonHelper.GetString(frame, "sourceClientId") != ownerId ||
            (frame["targetClientIds"] is JsonArray targets && !targets.Any(t => t?.ToString() == clientId))) { Interlocked.Increment(ref ignored); return; }
        // Everything other than a version-11 state change carrying a change object is dropped
        // without being counted.
        if (method != "thread-stream-state-changed" || JsonHelper.GetNumber(frame, "version") != 11 || p?["change"] is not JsonObject change) return;
        JsonObject? publish = null;
        lock (sync)
        {
            // A snapshot needs state whose id is this thread and a revision of 0 or more.
            if (JsonHelper.GetString(change, "type") == "snapshot" &&
                change["conversationState"] is JsonObject state && JsonHelper.GetString(state, "id") == ThreadId && JsonHelper.GetNumber(change, "revision", -1) >= 0)
            {
                // An older revision is ignored while state is cached; an equal revision is
                // accepted, and any revision is accepted when no state is cached.
                if (conversation != null && JsonHelper.GetNumber(change, "revision") < revision) return;
                // Checked before anything is replaced, so a failure leaves the previous state in
                // place and the exception leaves HandleBroadcast.
                NativeSyncCompatibility.RequireState(state, ThreadId);
                conversation = (JsonObject)state.DeepClone();
                revision = (long)JsonHelper.GetNumber(change, "revision");
                receivedAt = Now;
                TrackRequestDeadlines();
                snapshots++;
            }
            else if (JsonHelper.GetString(change, "type") == "patches")
            {
                // A batch must start at the cached revision and move forward: with revision 7,
                // base 7 and revision 8 apply, while base 6 drops the state until the next
                // snapshot. A missing baseRevision defaults to -2 and never matches.
                if (conversation == null || revision != JsonHelper.GetNumber(change, "baseRevision", -2) || JsonHelper.GetNumber(change, "revision") <= revision)
                { conversation = null; revision = -1; return; }
                try
                {
                    // Any ArgumentException from patching or the schema check discards the cached
                    // state instead of keeping a partial one.
                    JsonObject result = ApplyPatches(conversation, change["patches"] as JsonArray ?? throw new ArgumentException());
                    NativeSyncCompatibility.RequireState(result, ThreadId);
                    conversation = result;
                    revision = (long)JsonHelper.GetNumber(change, "revision");
                    receivedAt = Now;
                    TrackRequestDeadlines();
                    patches++;
                }
                catch (ArgumentException) { conversation = null; revision = -1; }
            }
            // The projection is built under the lock so it reflects one consistent state.
            if (conversation != null && reminderObserver != null)
            {
                JsonObject projection = NativeReminderProjection.FromState(conversation, ownerId, revision, Now);
                string summary = new JsonArray(projection["turns"]!.DeepClone(), projection["requests"]!.DeepClone()).ToJsonString(JsonHelper.Options);
                // A snapshot always publishes; a patch publishes only when the serialized turns
                // and requests differ from the last published summary.
                if (JsonHelper.GetString(change, "type") == "snapshot" || summary != lastReminderState) { publish = projection; lastReminderState = summary; }
            }
        }
        // Invoked after the lock is released, so the observer's work does not block other threads
        // waiting on the lock.
        if (publish != null) reminderObserver!(publish);
    }
    /// <summary>
    /// Applies add, replace and remove operations whose path is an array of segments rather than a
    /// pointer string. The work is done on a deep clone, and every failure throws, so the original
    /// is never modified.
    /// </summary>
    public static JsonObject ApplyPatches(JsonObject original, JsonArray patches)
    {
        if (patches.Any(p => p is not JsonObject)) throw new ArgumentException("invalid_native_patch");
        JsonObject root = (JsonObject)original.DeepClone();
        foreach (JsonObject patch in patches.OfType<JsonObject>())
        {
            JsonArray? path = patch["path"] as JsonArray;
            // A path must have 1 to 64 segments.
            if (path == null || path.Count == 0 || path.Count > 64 ||
                !(JsonHelper.GetString(patch, "op") is "add" or "replace" or "remove")) throw new ArgumentException("invalid_native_patch");
            JsonNode node = root;
            // Walks every segment except the last; a missing parent fails the whole batch.
            for (int i = 0; i < path.Count - 1; i++) node = Child(node, path[i]) ?? throw new ArgumentException("missing_native_patch_parent");
            JsonNode? key = path[^1];
            JsonNode? value = patch["value"]?.DeepClone();
            if (node is JsonObject obj)
            {
                string name = key?.GetValue<string>() ?? throw new ArgumentException();
                // These three property names are rejected as targets.
                if (name is "__proto__" or "prototype" or "constructor") throw new ArgumentException();
                // Remove and replace require an existing property; add creates the property or
                // overwrites it.
                if (JsonHelper.GetString(patch, "op") == "remove")
                {
                    if (!obj.Remove(name)) throw new ArgumentException();
                }
                else
                {
                    if (JsonHelper.GetString(patch, "op") == "replace" && !obj.ContainsKey(name)) throw new ArgumentException();
                    obj[name] = value;
                }
            }
            else if (node is JsonArray arr && int.TryParse(key?.ToString(), out int index) && index >= 0 && index <= arr.Count)
            {
                if (JsonHelper.GetString(patch, "op") == "add") arr.Insert(index, value);
                else if (index == arr.Count) throw new ArgumentException();
                else if (JsonHelper.GetString(patch, "op") == "remove") arr.RemoveAt(index);
                else arr[index] = value;
            }
            else throw new ArgumentException("invalid_native_patch_path");
        }
        // A patch batch may not change the conversation id.
        if (JsonHelper.GetString(root, "id") != JsonHelper.GetString(original, "id")) throw new ArgumentException("native_patch_changed_conversation");
        return root;
    }
    /// <summary>
    /// Looks up an object member by string key (a null key becomes ""), or an array element by an
    /// in-range index; anything else yields null.
    /// </summary>
    private static JsonNode? Child(JsonNode node, JsonNode? key) => node switch
    {
        JsonObject obj => obj[key?.GetValue<string>() ?? ""],
        JsonArray arr when int.TryParse(key?.ToString(), out int index) && index >= 0 && index < arr.Count => arr[index],
        _ => null
    };
    /// <summary>
    /// Returns a diagnostic view of connection counters and the cached state, built under the lock.
    /// Pending entries come from ControlGate only while the state is under 5 seconds old;
    /// ControlGate re-enters the same lock on this thread.
    /// </summary>
    public JsonObject Snapshot()
    {
        lock (sync)
        {
            JsonObject? state = conversation;
            JsonObject[] turns = Turns();
            return new()
            {
                ["experimental"] = true, ["thread_id"] = ThreadId, ["transport_connected"] = connected,
                ["client_type"] = ClientType, ["client_id"] = clientId, ["owner_id"] = ownerId,
                ["state_synced"] = connected && state != null, ["revision"] = revision, ["received_at"] = receivedAt,
                ["snapshots"] = snapshots, ["patch_batches"] = patches, ["discarded_frames"] = ignored,
                ["title"] = JsonHelper.Clean(JsonHelper.GetString(state, "title"), 200), ["session_id"] = JsonHelper.GetString(state, "sessionId"),
                ["turn_count"] = turns.Length, ["runtime_status"] = state == null ? null : JsonHelper.GetString(state["threadRuntimeStatus"], "type"),
                ["collaboration_mode"] = state == null ? null : JsonHelper.GetString(state["latestCollaborationMode"], "mode"),
                ["approval_policy"] = state == null ? null : JsonHelper.GetString(state["currentPermissions"], "approvalPolicy"),
                ["sandbox_type"] = state?["currentPermissions"] == null ? null : JsonHelper.GetString(state["currentPermissions"]!["sandboxPolicy"], "type"),
                ["next_approval_policy"] = state == null ? null : JsonHelper.GetString(state["latestThreadSettings"], "approvalPolicy"),
                ["next_sandbox_type"] = state?["latestThreadSettings"] == null ? null : JsonHelper.GetString(state["latestThreadSettings"]!["sandboxPolicy"], "type"),
                ["next_collaboration_mode"] = state?["latestThreadSettings"] == null ? null : JsonHelper.GetString(state["latestThreadSettings"]!["collaborationMode"], "mode"),
                ["pending"] = state == null || Now - receivedAt > 5 ? new JsonArray() : ControlGate().Snapshot()["pending"]?.DeepClone(),
                ["state_keys"] = new JsonArray(state?.Select(p => (JsonNode?)JsonValue.Create(p.Key)).ToArray() ?? Array.Empty<JsonNode?>()),
                ["state_schema"] = new JsonObject(new[] { "requests", "turnHistory", "paginatedHistory", "currentPermissions", "latestThreadSettings", "threadRuntimeStatus", "latestCollaborationMode" }.Select(k => KeyValuePair.Create(k, Shape(state?[k], 2)))),
                ["recent_turns"] = new JsonArray(turns.TakeLast(5).Select(t => (JsonNode?)new JsonObject
                { ["turn_id"] = JsonHelper.GetString(t, "turnId", JsonHelper.GetString(t, "id")), ["status"] = JsonHelper.GetString(t, "status"),
                  ["keys"] = new JsonArray(t.Select(p => (JsonNode?)JsonValue.Create(p.Key)).ToArray()) }).ToArray()),
                ["discovery"] = Discovery.DeepClone(), ["read_protocol_verified"] = connected && state != null,
                ["controls_compatible"] = ControlsCompatible, ["automatic_control_enablement"] = false
            };
        }
    }
    /// <summary>
    /// Summarizes structure without values: objects list up to 30 key names and recurse into their
    /// first 15 members, and arrays report a count and the shape of their first element. Recursion
    /// stops when depth reaches 0, so depth 2 reaches grandchildren.
    /// </summary>
    private static JsonNode? Shape(JsonNode? node, int depth) => node switch
    {
        JsonObject obj => new JsonObject
        {
            ["kind"] = "object", ["keys"] = new JsonArray(obj.Take(30).Select(p => (JsonNode?)JsonValue.Create(p.Key)).ToArray()),
            ["children"] = depth <= 0 ? null : new JsonObject(obj.Take(15).Select(p => KeyValuePair.Create(p.Key, Shape(p.Value, depth - 1))))
        },
        JsonArray arr => new JsonObject { ["kind"] = "array", ["count"] = arr.Count, ["first_shape"] = arr.Count == 0 || depth <= 0 ? null : Shape(arr[0], depth - 1) },
        _ => new JsonObject { ["kind"] = node?.GetValueKind().ToString() ?? "null" }
    };
    /// <summary>
    /// Unlike Refresh, this accepts any cached state, including one received before the call; it
    /// polls up to 100 times at 100 ms.
    /// </summary>
    public async Task WaitForSnapshot(CancellationToken token)
    {
        for (int attempt = 0; attempt < 100; attempt++)
        {
            if (JsonHelper.GetBool(Snapshot(), "state_synced")) return;
            await Task.Delay(100, token);
        }
        throw new IOException("native_snapshot_not_received");
    }
    public async ValueTask DisposeAsync()
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(1));
        // Tries to unfollow within one second, ignoring transport and timeout failures, and only
        // when an owner is known and the transport is still up.
        try { if (ownerId != "" && connected) await Follow(false, timeout.Token); }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        // Cancelling and then disposing the stream wakes a read that is blocked so the reader task
        // can finish.
        lifetime.Cancel();
        transport.Dispose();
        if (reader != null) { try { await reader; } catch (OperationCanceledException) { } }
        // Requests still pending after the reader stops are cancelled rather than left waiting.
        foreach (var value in pending.Values) value.TrySetCanceled();
        // Disposed only after the reader has finished, so the loop no longer uses the token or the
        // write lock.
        lifetime.Dispose();
        write.Dispose();
    }
}
