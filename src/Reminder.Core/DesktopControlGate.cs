/*
 * Tracks the state of one conversation thread and the server requests in it that are waiting for a
 * human decision, and turns checked user input into response frames. Connected, Initialized and a
 * valid NativeResume must happen in that order before Observe records anything. Observe follows
 * turn and request notifications: it adds eligible requests to a pending map with a deadline and
 * retires them when turns change or when the server resolves them. Answer, Approve, Interrupt and
 * RestrictSettings check the thread and turn against this state before building payloads, and
 * Snapshot reports the state. Every public member locks one shared object.
 */
namespace Reminder.Core;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The constructor rejects any thread ID that does not parse as a GUID. Deadlines are the value of
/// clock() plus a number of seconds, so an injected clock must count in seconds.
/// </summary>
public sealed class DesktopControlGate(string threadId, Func<double>? clock = null)
{
    /// <summary>
    /// Private helpers such as Retire and Request take no lock, so they rely on the public caller
    /// already holding this one.
    /// </summary>
    private readonly object sync = new();
    public string ThreadId { get; } = Guid.TryParse(threadId, out _) ? threadId : throw new ArgumentException("Invalid test thread ID");
    private readonly Func<double> clock = clock ?? (() => JsonHelper.Now);
    /// <summary>
    /// The key is the Key() string of the request ID, and the value is a deep clone of the whole
    /// request frame. Observe stops adding entries once there are 64.
    /// </summary>
    private readonly Dictionary<string, JsonObject> pending = [];
    /// <summary>
    /// This ledger holds retired keys so that a reused request ID is never accepted again.
    /// Connected clears it and Disconnected keeps it.
    /// </summary>
    private readonly HashSet<string> consumed = [];
    /// <summary>
    /// This maps each accepted request to its request, turn and item IDs. An entry moves into the
    /// resolved list only when the server reports that request as resolved.
    /// </summary>
    private readonly Dictionary<string, JsonObject> identities = [];
    /// <summary>
    /// This history is capped at 64 entries, and the oldest entry is dropped first.
    /// </summary>
    private readonly List<JsonObject> resolved = [];
    private readonly Dictionary<string, double> deadlines = [];
    /// <summary>
    /// This stays null until a valid NativeResume. Ready needs it, and RestrictSettings reads the
    /// model from it.
    /// </summary>
    private JsonObject? baseline;
    private bool online, initialized;
    private string activeTurn = "", lastTurn = "", lastStatus = "";

    /// <summary>
    /// The key is the raw JSON text, so the string "5" gives a quoted key and the number 5 gives 5,
    /// which keeps the two IDs apart. Values that are not strings and cannot be read as int or long
    /// throw.
    /// </summary>
    public static string Key(JsonNode? id) => id is JsonValue v && (v.TryGetValue<string>(out _) || v.TryGetValue<int>(out _) || v.TryGetValue<long>(out _)) ? id.ToJsonString() : throw new ArgumentException("A string or integer request ID is required");
    /// <summary>
    /// A new connection wipes all tracked state, including the consumed ledger and the resolved
    /// history. It also leaves the gate uninitialized until Initialized is called.
    /// </summary>
    public void Connected() { lock (sync) { online = true; initialized = false; baseline = null; activeTurn = lastTurn = lastStatus = ""; pending.Clear(); consumed.Clear(); identities.Clear(); resolved.Clear(); deadlines.Clear(); } }
    /// <summary>
    /// This only counts while connected, so a late call after Disconnected leaves initialized
    /// false.
    /// </summary>
    public void Initialized() { lock (sync) initialized = online; }
    /// <summary>
    /// This drops pending requests and the baseline but keeps the consumed, identity, resolved and
    /// deadline records and the last turn's details.
    /// </summary>
    public void Disconnected() { lock (sync) { online = initialized = false; baseline = null; activeTurn = ""; pending.Clear(); } }
    public void NativeResume(JsonObject result)
    {
        lock (sync)
        {
            // The result is ignored unless the gate is connected and initialized, the result is
            // for this thread, it names a model, it has a sandbox object and it has both approval
            // fields.
            if (!online || !initialized || JsonHelper.GetString(result["thread"], "id") != ThreadId ||
                JsonHelper.GetString(result, "model") == "" || result["sandbox"] is not JsonObject ||
                result["approvalPolicy"] is null || result["approvalsReviewer"] is null) return;
            baseline = [];
            // Keys that are absent are stored as null. The values are cloned so that later changes
            // to the result do not change the baseline.
            foreach (var key in new[] { "model", "reasoningEffort", "approvalPolicy", "approvalsReviewer", "sandbox", "activePermissionProfile" }) baseline[key] = result[key]?.DeepClone();
            var active = (result["thread"]?["turns"] as JsonArray)?.OfType<JsonObject>().Where(t => JsonHelper.GetString(t, "status") == "inProgress").ToArray() ?? [];
            // An active turn is adopted only when exactly one turn is in progress. With zero or
            // several, the previous activeTurn value stays.
            if (active.Length == 1) activeTurn = JsonHelper.GetString(active[0], "id");
        }
    }
    public void Observe(JsonObject frame)
    {
        lock (sync)
        {
            // Frames without a params object, frames that arrive before Ready and frames for
            // another thread are dropped silently.
            if (frame["params"] is not JsonObject p || !Ready || JsonHelper.GetString(p, "threadId") != ThreadId) return;
            switch (JsonHelper.GetString(frame, "method"))
            {
                case "turn/started":
                    activeTurn = JsonHelper.GetString(p["turn"], "id");
                    // Starting a turn retires every pending request, so none of their IDs can be
                    // answered or re-added afterwards.
                    foreach (var k in pending.Keys.ToArray()) Retire(k);
                    break;
                case "turn/completed":
                    lastTurn = JsonHelper.GetString(p["turn"], "id"); lastStatus = JsonHelper.GetString(p["turn"], "status");
                    // Completing any other turn only updates the last-turn fields and leaves the
                    // active turn and pending requests alone.
                    if (lastTurn == activeTurn) { activeTurn = ""; foreach (var k in pending.Keys.ToArray()) Retire(k); }
                    break;
                case "serverRequest/resolved":
                    if (p["requestId"] is { } id)
                    {
                        var key = Key(id);
                        // Only requests that were accepted into pending have an identity, so
                        // resolutions of unknown IDs are not added to the history.
                        if (identities.Remove(key, out var identity))
                        {
                            resolved.Add(identity);
                            if (resolved.Count > 64) resolved.RemoveAt(0);
                        }
                        // The key is retired even when it is not pending, so a request frame that
                        // arrives later with the same ID is refused.
                        Retire(key);
                    }
                    break;
                case "item/tool/requestUserInput":
                case "item/commandExecution/requestApproval":
                case "item/fileChange/requestApproval":
                case "item/permissions/requestApproval":
                    // A request counts only if it belongs to the current active turn and carries
                    // an item ID and a request ID.
                    if (activeTurn == "" || JsonHelper.GetString(p, "turnId") != activeTurn || JsonHelper.GetString(p, "itemId") == "" || frame["id"] is null) return;
                    var requestKey = Key(frame["id"]);
                    // Duplicate IDs keep the first frame stored. Consumed IDs and requests beyond
                    // 64 pending are dropped.
                    if (!consumed.Contains(requestKey) && pending.Count < 64 && pending.TryAdd(requestKey, (JsonObject)frame.DeepClone()))
                    {
                        var value = JsonHelper.GetNumber(p, "autoResolutionMs", double.NaN); // protocol is milliseconds
                        // For example, 30000 ms gives a deadline 30 seconds out and 900000 ms is
                        // clamped to 600 seconds. A negative value gives 0, which means the
                        // request has already expired. A missing, non-numeric or non-finite value
                        // gives 600 seconds.
                        deadlines[requestKey] = clock() + (p["autoResolutionMs"] is JsonValue { } raw && raw.GetValueKind() == JsonValueKind.Number && double.IsFinite(value)
                            ? Math.Clamp(value / 1000, 0, 600) : 600);
                        identities.TryAdd(requestKey, new JsonObject { ["request_id"] = frame["id"]!.DeepClone(), ["turn_id"] = activeTurn, ["item_id"] = JsonHelper.GetString(p, "itemId") });
                    }
                    break;
            }
        }
    }
    private bool Ready => online && initialized && baseline is not null;
    /// <summary>
    /// Passing any turn string, even an empty one, requires it to equal a non-empty active turn.
    /// Only a null turn skips that check.
    /// </summary>
    private void Require(string thread, string? turn = null)
    {
        if (!Ready || thread != ThreadId) throw new ArgumentException("Desktop must load the authorized test conversation first");
        if (turn is not null && (activeTurn == "" || turn != activeTurn)) throw new ArgumentException("Turn is no longer active");
    }
    /// <summary>
    /// Removes the request from pending and deadlines and records its key as consumed.
    /// </summary>
    private void Retire(string key)
    {
        pending.Remove(key); deadlines.Remove(key); consumed.Add(key);
        if (consumed.Count > 10000) { online = false; pending.Clear(); } // ID ledger saturated
    }
    public JsonObject Snapshot()
    {
        // Pending entries whose deadline has passed are left out here but stay in the pending map
        // until they are retired.
        lock (sync) return new JsonObject
        {
            ["experimental"] = true, ["thread_id"] = ThreadId, ["desktop_connected"] = online, ["native_test_resume_observed"] = baseline is not null,
            ["ready"] = Ready, ["active_turn_id"] = activeTurn, ["last_turn_id"] = lastTurn, ["last_turn_status"] = lastStatus,
            ["real_operations_verified"] = false, ["baseline"] = baseline?.DeepClone(),
            ["pending"] = new JsonArray([.. pending.Where(p => deadlines[p.Key] > clock()).Select(p => { var v = Present(p.Value); v["expires_at"] = deadlines[p.Key]; return (JsonNode?)v; })]),
            ["resolved_requests"] = JsonHelper.Array(resolved)
        };
    }
    /// <summary>
    /// Builds a display view from a stored frame. Text is passed through Clean with length limits,
    /// and secret questions get placeholder text and null options.
    /// </summary>
    private static JsonObject Present(JsonObject f)
    {
        var p = f["params"]!; var result = new JsonObject { ["request_id"] = f["id"]!.DeepClone(), ["method"] = JsonHelper.GetString(f, "method"), ["turn_id"] = JsonHelper.GetString(p, "turnId"), ["item_id"] = JsonHelper.GetString(p, "itemId") };
        if (JsonHelper.GetString(f, "method") == "item/tool/requestUserInput") result["questions"] = new JsonArray([.. (p["questions"] as JsonArray ?? []).OfType<JsonObject>().Select(q =>
        {
            var question = new JsonObject { ["id"] = JsonHelper.GetString(q, "id"), ["question"] = JsonHelper.GetBool(q, "isSecret") ? "[secret question: answer in Codex]" : JsonHelper.Clean(JsonHelper.GetString(q, "question"), 4000), ["secret"] = JsonHelper.GetBool(q, "isSecret"), ["allow_other"] = JsonHelper.GetBool(q, "isOther") };
            question["options"] = JsonHelper.GetBool(q, "isSecret") ? null : new JsonArray([.. (q["options"] as JsonArray ?? []).OfType<JsonObject>().Select(o => (JsonNode?)new JsonObject { ["label"] = JsonHelper.Clean(JsonHelper.GetString(o, "label"), 1000), ["description"] = JsonHelper.Clean(JsonHelper.GetString(o, "description"), 2000) })]);
            return (JsonNode?)question;
        })]);
        else
        {
            result["command"] = JsonHelper.Clean(JsonHelper.GetString(p, "command"), 4000); result["reason"] = JsonHelper.Clean(JsonHelper.GetString(p, "reason"), 1000);
            // Permission requests offer only decline. Other requests offer accept, decline and
            // cancel, filtered by availableDecisions when that is an array, so ["accept","cancel"]
            // yields accept and cancel.
            result["decisions"] = new JsonArray([.. (JsonHelper.GetString(f, "method") == "item/permissions/requestApproval" ? (IEnumerable<string>)["decline"] : new[] { "accept", "decline", "cancel" }.Where(d => !(p["availableDecisions"] is JsonArray a) || a.Any(v => v?.ToString() == d)))
                .Select(d => (JsonNode?)JsonValue.Create(d))]);
        }
        return result;
    }
    /// <summary>
    /// Checks run in this order: thread and turn, then expiry, then whether the request is pending
    /// with the expected method and item ID.
    /// </summary>
    private JsonObject Request(JsonObject body, string expectedMethod)
    {
        Require(JsonHelper.GetString(body, "thread_id"), JsonHelper.GetString(body, "turn_id"));
        var id = Key(body["request_id"]);
        // An expired request throws here but stays in pending, because nothing retires it on this
        // path.
        if (deadlines.TryGetValue(id, out var expires) && clock() >= expires) throw new ArgumentException("Original request expired; inspect Codex before acting");
        if (!pending.TryGetValue(Key(body["request_id"]), out var request) || JsonHelper.GetString(request, "method") != expectedMethod ||
            JsonHelper.GetString(request["params"], "itemId") != JsonHelper.GetString(body, "item_id")) throw new ArgumentException("Request is stale, already answered, or does not match");
        return request;
    }
    public JsonObject Answer(JsonObject body)
    {
        lock (sync)
        {
            var r = Request(body, "item/tool/requestUserInput"); var questions = r["params"]!["questions"]?.AsArray().OfType<JsonObject>().ToArray() ?? [];
            // A request with no questions, or with any secret question, cannot be answered through
            // the gate.
            if (questions.Length == 0 || questions.Any(q => JsonHelper.GetBool(q, "isSecret"))) throw new ArgumentException("Secret questions must be answered in Codex");
            // The count must match and each question ID is then looked up, so extra or misnamed
            // answer keys fail.
            if (body["answers"] is not JsonObject answers || answers.Count != questions.Length) throw new ArgumentException("Answer every question by original question ID");
            var converted = new JsonObject();
            foreach (var q in questions)
            {
                // Each answer must be an array holding exactly one non-blank string of at most
                // 4000 characters.
                if (answers[JsonHelper.GetString(q, "id")] is not JsonArray { Count: 1 } a || a[0] is not JsonValue v || !v.TryGetValue<string>(out var value) || string.IsNullOrWhiteSpace(value) || value.Length > 4000) throw new ArgumentException("Each answer must contain one bounded text value");
                var options = (q["options"] as JsonArray)?.OfType<JsonObject>().Select(o => JsonHelper.GetString(o, "label")).ToArray() ?? [];
                // When free text is not allowed and options exist, the value must equal one option
                // label exactly.
                if (!JsonHelper.GetBool(q, "isOther") && options.Length != 0 && !options.Contains(value)) throw new ArgumentException("Select an original option");
                converted[JsonHelper.GetString(q, "id")] = new JsonObject { ["answers"] = new JsonArray(value) };
            }
            // Retiring before the return means a second Answer with the same ID fails as stale.
            Retire(Key(r["id"]));
            return new JsonObject { ["id"] = r["id"]!.DeepClone(), ["result"] = new JsonObject { ["answers"] = converted } };
        }
    }
    public JsonObject Approve(JsonObject body)
    {
        lock (sync)
        {
            Require(JsonHelper.GetString(body, "thread_id"), JsonHelper.GetString(body, "turn_id"));
            var key = Key(body["request_id"]);
            // The pending frame is read first so that its own method can be passed to Request as
            // the expected one.
            if (!pending.TryGetValue(key, out var active)) throw new ArgumentException("Approval is stale or already answered");
            var method = JsonHelper.GetString(active, "method"); if (method is not ("item/commandExecution/requestApproval" or "item/fileChange/requestApproval" or "item/permissions/requestApproval")) throw new ArgumentException("Not an approval request");
            var request = Request(body, method); var decision = JsonHelper.GetString(body, "decision");
            if (decision is not ("accept" or "decline" or "cancel")) throw new ArgumentException("Only one-time decisions are supported");
            JsonObject result;
            if (method == "item/permissions/requestApproval")
            {
                if (decision != "decline") throw new ArgumentException("Additional permission grants are not enabled; decline or use Codex");
                // Declining grants an empty permission set scoped to the turn.
                result = new JsonObject { ["permissions"] = new JsonObject(), ["scope"] = "turn" };
            }
            else
            {
                // When the server listed availableDecisions, the chosen decision must appear among
                // those strings.
                if (request["params"]?["availableDecisions"] is JsonArray offered && !offered.Any(d => d is JsonValue v && v.TryGetValue<string>(out var s) && s == decision)) throw new ArgumentException("Decision not offered by the server");
                result = new JsonObject { ["decision"] = decision };
            }
            Retire(key);
            return new JsonObject { ["id"] = request["id"]!.DeepClone(), ["result"] = result };
        }
    }
    /// <summary>
    /// Returns false for an already consumed ID. Otherwise it returns true and retires the ID if it
    /// was pending, so a later gate answer for it fails.
    /// </summary>
    public bool ForwardNativeResponse(JsonNode? id)
    {
        lock (sync)
        {
            var key = Key(id);
            if (consumed.Contains(key)) return false;
            if (pending.ContainsKey(key)) Retire(key);
            return true;
        }
    }
    /// <summary>
    /// The turn ID in the payload is the gate's active turn, which Require has just matched against
    /// the body.
    /// </summary>
    public JsonObject Interrupt(JsonObject body) { lock (sync) { Require(JsonHelper.GetString(body, "thread_id"), JsonHelper.GetString(body, "turn_id")); return new JsonObject { ["threadId"] = ThreadId, ["turnId"] = activeTurn }; } }
    public JsonObject RestrictSettings(JsonObject body)
    {
        lock (sync)
        {
            // Require has made sure that baseline is not null, which makes the dereference below
            // valid.
            Require(JsonHelper.GetString(body, "thread_id"));
            if (activeTurn != "") throw new ArgumentException("Wait for the test turn to finish before changing settings");
            // The policy is fixed at on-request approvals reviewed by the user, with a read-only
            // sandbox and no network access, whatever the caller sends.
            var payload = new JsonObject { ["threadId"] = ThreadId, ["approvalPolicy"] = "on-request", ["approvalsReviewer"] = "user", ["sandboxPolicy"] = new JsonObject { ["type"] = "readOnly", ["networkAccess"] = false } };
            // If the body gives no mode, default is used.
            var mode = JsonHelper.GetString(body, "mode", "default");
            if (mode is not ("plan" or "default")) throw new ArgumentException("Mode must be plan or default");
            payload["collaborationMode"] = new JsonObject { ["mode"] = mode, ["settings"] = new JsonObject { ["model"] = baseline!["model"]!.DeepClone(), ["reasoning_effort"] = baseline["reasoningEffort"]?.DeepClone(), ["developer_instructions"] = null } };
            return payload;
        }
    }
}
