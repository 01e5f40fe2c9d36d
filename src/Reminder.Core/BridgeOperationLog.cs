/*
 * Keeps a durable SQLite journal of bridge operations bound to one conversation ID, so each write
 * action is reserved before it is sent and its outcome is tracked afterwards. Reserve deduplicates
 * new operations by operation_id, then by a per-session identity, comparing an HMAC fingerprint of
 * the request body. Later calls move rows between statuses: Transition, Observe (incoming event
 * frames), Synchronize, ConfirmNativeTerminal, Disconnect and BeginSession. Every status change
 * goes through Change, which also appends an audit row, and most writing methods open their own
 * connection and transaction inside one shared lock. Get, Recent and the static Inspect read rows
 * back through Public, which exposes only the listed columns.
 */
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Reminder.Core;

public sealed class BridgeOperationLog
{
    private readonly string path;
    /// <summary>
    /// The only conversation this journal accepts; the constructor records it in bridge_meta and
    /// refuses a database already bound to another one.
    /// </summary>
    private readonly string threadId;
    /// <summary>
    /// Supplies the timestamps written to created_at, updated_at and occurred_at; the constructor
    /// falls back to JsonHelper.Now when none is given.
    /// </summary>
    private readonly Func<double> clock;
    /// <summary>
    /// Shared by Public, Get, Recent and Inspect; identity and fingerprint are not listed, so they
    /// never appear in returned records.
    /// </summary>
    private const string Columns = "operation_id,session_id,thread_id,action,turn_id,item_id,request_id,status,reason,created_at,updated_at";
    /// <summary>
    /// Serializes this instance's database work; as an instance lock it does not coordinate
    /// separate instances or processes.
    /// </summary>
    private readonly object sync = new();

    public BridgeOperationLog(string path, Func<double>? clock = null, string threadId = DesktopBridgeClient.TestThread)
    {
        // The "D" format requires hyphenated 8-4-4-4-12 hex groups, so braced or bare 32-digit
        // forms are rejected.
        if (!Guid.TryParseExact(threadId, "D", out _)) throw new ArgumentException("Invalid conversation ID");
        this.threadId = threadId;
        this.path = Path.GetFullPath(path);
        this.clock = clock ?? (static () => JsonHelper.Now);
        Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
        // Runs before Open so that the database file is not created or opened through a path that
        // CheckPath rejects.
        CheckPath(this.path);
        using var db = Open();
        // journal_mode=WAL is stored in the database file, but synchronous is per connection,
        // which is why Open sets it again on every writable connection.
        Store.Execute(db, "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");
        // Every statement uses IF NOT EXISTS, so reopening an existing journal keeps its data; the
        // bridge_identity index serves the identity lookup in Reserve.
        Store.Execute(db, """
        CREATE TABLE IF NOT EXISTS bridge_meta(key TEXT PRIMARY KEY,value TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS bridge_operations(
            operation_id TEXT PRIMARY KEY,session_id TEXT NOT NULL,thread_id TEXT NOT NULL,
            action TEXT NOT NULL,turn_id TEXT NOT NULL,item_id TEXT NOT NULL,request_id TEXT,
            identity TEXT NOT NULL,fingerprint TEXT NOT NULL,status TEXT NOT NULL,reason TEXT NOT NULL,
            created_at REAL NOT NULL,updated_at REAL NOT NULL);
        CREATE INDEX IF NOT EXISTS bridge_identity ON bridge_operations(session_id,identity);
        CREATE TABLE IF NOT EXISTS bridge_audit(
            sequence INTEGER PRIMARY KEY,operation_id TEXT NOT NULL,status TEXT NOT NULL,
            reason TEXT NOT NULL,occurred_at REAL NOT NULL);
        CREATE TABLE IF NOT EXISTS native_receipts(operation_id TEXT PRIMARY KEY,body TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS native_request_deadlines(owner_id TEXT NOT NULL,identity TEXT NOT NULL,deadline REAL NOT NULL,PRIMARY KEY(owner_id,identity));
        """);
        // INSERT OR IGNORE keeps the first random 32-byte key, so fingerprints stay comparable
        // across restarts; replacing it would make every stored fingerprint mismatch.
        Store.Execute(db, "INSERT OR IGNORE INTO bridge_meta VALUES ('fingerprint_key',$0)", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        Store.Execute(db, "INSERT OR IGNORE INTO bridge_meta VALUES ('thread_id',$0)", threadId);
        // The thread_id seeded on first creation must equal this instance's, and no operation row
        // may name another thread; otherwise construction throws instead of reusing the file.
        if (JsonHelper.GetString(Store.Query(db, "SELECT value FROM bridge_meta WHERE key='thread_id'").Single(), "value") != threadId || Store.Query(db, "SELECT operation_id FROM bridge_operations WHERE thread_id<>$0 LIMIT 1", threadId).Count != 0)
            throw new ArgumentException("操作日志属于其他原会话");
    }

    /// <summary>
    /// Always checks the parent directory for links; the target itself is checked only when it is a
    /// link or already exists, so a path that is not there yet passes on its directory alone.
    /// </summary>
    public static void CheckPath(string path)
    {
        UpdateTrust.RejectLinks(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (new FileInfo(path).LinkTarget is not null || File.Exists(path) || Directory.Exists(path)) UpdateTrust.RejectLinks(path);
    }

    private SqliteConnection Open(bool readOnly = false)
    {
        // Each call returns a new open connection that the caller must dispose; DefaultTimeout
        // sets the command timeout to 5 seconds.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, DefaultTimeout = 5 }.ToString());
        db.Open();
        if (!readOnly) Store.Execute(db, "PRAGMA synchronous=FULL");
        return db;
    }

    /// <summary>
    /// Rebuilds JSON with object keys in ordinal order at every depth, so {"b":1,"a":2} and
    /// {"a":2,"b":1} both serialize as {"a":2,"b":1}. Arrays keep their order, and leaves are
    /// cloned because a JsonNode can have only one parent.
    /// </summary>
    private static JsonNode? Canonical(JsonNode? node) => node switch
    {
        JsonObject obj => new JsonObject(obj.OrderBy(static p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, Canonical(p.Value)))),
        JsonArray arr => new JsonArray(arr.Select(Canonical).ToArray()),
        _ => node?.DeepClone()
    };

    private string Fingerprint(SqliteConnection db, string action, JsonObject body)
    {
        var clone = (JsonObject)body.DeepClone();
        // Works on a clone so the caller's body is untouched; dropping operation_id and expires_at
        // gives a retry with a new ID or deadline but the same content the same fingerprint.
        foreach (var name in new[] { "operation_id", "expires_at" }) clone.Remove(name);
        var key = Convert.FromHexString(JsonHelper.GetString(Store.Query(db, "SELECT value FROM bridge_meta WHERE key='fingerprint_key'").Single(), "value"));
        // The HMAC input is the action, a colon, then the canonical JSON, so the same body under
        // two different actions yields different fingerprints.
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(action + ":" + Canonical(clone)!.ToJsonString())));
    }

    private void Audit(SqliteConnection db, string id, string status, string reason) =>
        Store.Execute(db, "INSERT INTO bridge_audit(operation_id,status,reason,occurred_at) VALUES ($0,$1,$2,$3)", id, status, reason, clock());

    public void BeginSession(string session)
    {
        lock (sync) { using var db = Open(); using var tx = db.BeginTransaction();
            // No session filter: in-flight rows left by any earlier session become unknown and are
            // not retried, in the same transaction that records the new session.
            foreach (var row in Store.Query(db, "SELECT operation_id FROM bridge_operations WHERE status IN ('reserved','dispatching','submitted','rpc_accepted')")) Change(db, JsonHelper.GetString(row, "operation_id"), "unknown", "previous_bridge_stopped");
            Store.Execute(db, "INSERT OR REPLACE INTO bridge_meta VALUES ('last_session',$0)", session); tx.Commit(); }
    }

    /// <summary>
    /// Returns the stored record and whether this call created it; duplicates are detected first by
    /// operation_id, then by identity within the session.
    /// </summary>
    public (JsonObject Record, bool New) Reserve(string session, string action, JsonObject body)
    {
        if (!Guid.TryParseExact(JsonHelper.GetString(body, "operation_id"), "D", out _)) throw new ArgumentException("operation_id must be a UUID");
        if ((action is not ("answer" or "approval" or "interrupt" or "restrict-settings" or "send")) || JsonHelper.GetString(body, "thread_id") != threadId) throw new ArgumentException("Only the fixed original test conversation is authorized");
        // Only answer and approval carry a request key; other actions use an empty key, which is
        // stored as NULL.
        var key = action is "answer" or "approval" ? DesktopControlGate.Key(body["request_id"]) : "";
        // Examples: restrict-settings uses its own operation_id, so it never deduplicates by
        // content; interrupt on turn T gives "interrupt:T"; answer on turn T with key K gives
        // "T:K".
        var identity = action == "restrict-settings" ? JsonHelper.GetString(body, "operation_id") : action == "interrupt" ? "interrupt:" + JsonHelper.GetString(body, "turn_id") : JsonHelper.GetString(body, "turn_id") + ":" + key;
        lock (sync) { using var db = Open(); using var tx = db.BeginTransaction();
            var fingerprint = Fingerprint(db, action, body);
            // A send identity needs the fingerprint, which needs the stored key, so it is set
            // here; two sends with identical content in one session collapse into one.
            if (action == "send") identity = "send:" + fingerprint;
            var known = Store.Query(db, "SELECT * FROM bridge_operations WHERE operation_id=$0", JsonHelper.GetString(body, "operation_id")).SingleOrDefault();
            if (known is not null)
            {
                // Reusing an ID is accepted only for the same session and fingerprint; the repeat
                // is audited as an inspection and returned with New=false.
                if (JsonHelper.GetString(known, "session_id") != session || JsonHelper.GetString(known, "fingerprint") != fingerprint) throw new ArgumentException("operation_id was already used for different content or session");
                Audit(db, JsonHelper.GetString(known, "operation_id"), JsonHelper.GetString(known, "status"), "duplicate_inspection"); tx.Commit(); return (Public(known), false);
            }
            // Rejected or expired rows don't block a new reservation with the same identity; when
            // several live rows match, the oldest is taken.
            var identityRow = Store.Query(db, "SELECT * FROM bridge_operations WHERE session_id=$0 AND identity=$1 AND status NOT IN ('rejected','expired') ORDER BY created_at LIMIT 1", session, identity).SingleOrDefault();
            if (identityRow is not null)
            {
                if (JsonHelper.GetString(identityRow, "fingerprint") != fingerprint) throw new ArgumentException("The original request already has a different submitted decision");
                Audit(db, JsonHelper.GetString(identityRow, "operation_id"), JsonHelper.GetString(identityRow, "status"), "duplicate_inspection"); tx.Commit(); return (Public(identityRow), false);
            }
            // The 10,000-row cap counts every session and status; this class never deletes
            // operation rows, so reaching it stops all new reservations.
            if (JsonHelper.GetNumber(Store.Query(db, "SELECT count(*) AS n FROM bridge_operations")[0], "n") >= 10_000) throw new IOException("Operation journal is full; manual review required");
            var now = clock();
            // The positional insert must follow the table's column order; status and reason are
            // literals, and created_at and updated_at both receive now.
            Store.Execute(db,
                "INSERT INTO bridge_operations VALUES ($0,$1,$2,$3,$4,$5,$6,$7,$8,'reserved','reserved_before_write',$9,$9)",
                JsonHelper.GetString(body, "operation_id"), session, JsonHelper.GetString(body, "thread_id"), action, JsonHelper.GetString(body, "turn_id"), JsonHelper.GetString(body, "item_id"),
                key == "" ? null : key, identity, fingerprint, now);
            Audit(db, JsonHelper.GetString(body, "operation_id"), "reserved", "reserved_before_write"); tx.Commit();
            // Get runs after the commit on a read-only connection, so the returned record already
            // includes the new audit row.
            return (Get(JsonHelper.GetString(body, "operation_id")), true);
        }
    }

    private static JsonObject Public(JsonObject row)
    {
        var result = new JsonObject();
        foreach (var key in Columns.Split(',')) result[key] = row[key]?.DeepClone();
        // request_id is stored as JSON text and parsed back, so a stored text 7 is returned as the
        // number 7.
        if (result["request_id"] != null) result["request_id"] = JsonNode.Parse(JsonHelper.GetString(result, "request_id"));
        return result;
    }

    /// <summary>
    /// Updates and audits unconditionally; callers must already hold the lock and an open
    /// transaction and do any allowed-status checks themselves.
    /// </summary>
    private void Change(SqliteConnection db, string id, string status, string reason)
    {
        Store.Execute(db, "UPDATE bridge_operations SET status=$0,reason=$1,updated_at=$2 WHERE operation_id=$3", status, reason, clock(), id);
        Audit(db, id, status, reason);
    }

    public void Transition(string id, string status, string reason, params string[] from)
    {
        // Compare-and-set: the row moves only when its current status is listed in from; an
        // unknown id, a status outside from or an empty from changes nothing and raises no error.
        lock (sync) { using var db = Open(); using var tx = db.BeginTransaction(); var row = Store.Query(db, "SELECT status FROM bridge_operations WHERE operation_id=$0", id).SingleOrDefault(); if (row is not null && from.Contains(JsonHelper.GetString(row, "status"))) Change(db, id, status, reason); tx.Commit(); }
    }

    public void Disconnect(string session)
    {
        lock (sync) { using var db = Open(); using var tx = db.BeginTransaction();
            // Same sweep as BeginSession, limited to one session and with its own reason.
            foreach (var row in Store.Query(db, "SELECT operation_id FROM bridge_operations WHERE session_id=$0 AND status IN ('reserved','dispatching','submitted','rpc_accepted')", session))
                Change(db, JsonHelper.GetString(row, "operation_id"), "unknown", "desktop_disconnected_no_replay");
            tx.Commit(); }
    }

    /// <summary>
    /// The deadline for an owner and identity only ever shrinks. Stored 100 and a call with 120
    /// returns 100 and writes nothing; a call with 80 writes and returns 80.
    /// </summary>
    public double LimitNativeRequestDeadline(string owner, string identity, double deadline)
    {
        // The owner check uses Guid.TryParse, which accepts more formats than the "D" checks
        // elsewhere; NaN and infinities are rejected before any comparison.
        if (!Guid.TryParse(owner, out _) || identity.Length > 2048 || !double.IsFinite(deadline)) throw new ArgumentException("Invalid native request lifetime");
        lock (sync)
        {
            using var db = Open(); using var tx = db.BeginTransaction();
            var existing = Store.Query(db, "SELECT deadline FROM native_request_deadlines WHERE owner_id=$0 AND identity=$1", owner, identity).SingleOrDefault();
            if (existing != null) deadline = Math.Min(deadline, JsonHelper.GetNumber(existing, "deadline"));
            else if (JsonHelper.GetNumber(Store.Query(db, "SELECT count(*) AS n FROM native_request_deadlines")[0], "n") >= 10_000) throw new IOException("native_request_history_full");
            if (existing == null || deadline < JsonHelper.GetNumber(existing, "deadline")) Store.Execute(db, "INSERT OR REPLACE INTO native_request_deadlines VALUES ($0,$1,$2)", owner, identity, deadline);
            tx.Commit();
            return deadline;
        }
    }

    public void Observe(string session, JsonObject frame)
    {
        var p = frame["params"];
        // Frames for another thread, or with other methods, return before any database work.
        if (JsonHelper.GetString(p, "threadId") != threadId) return;
        var method = JsonHelper.GetString(frame, "method");
        if (method is not ("serverRequest/resolved" or "turn/completed" or "turn/started" or "item/completed")) return;
        lock (sync)
        {
            using var db = Open(); using var tx = db.BeginTransaction();
            // Rows already marked unknown or request_closed are included, so a later event can
            // still move them to a final status.
            foreach (var row in Store.Query(db, "SELECT * FROM bridge_operations WHERE session_id=$0 AND status IN ('dispatching','submitted','rpc_accepted','unknown','request_closed')", session))
            {
                var (status, reason) = ("", "");
                // At most one branch applies per row, in order: a resolved request matches by the
                // same key Reserve stored; an item match needs a non-empty item_id and always
                // gives item_completed, with the reason carrying completed, declined, failed or
                // other; a completed turn counts as interrupted only for an interrupt whose turn
                // was interrupted; a send with no turn adopts the started turn; any other started
                // turn ends operations tied to a different turn, except restrict-settings.
                if (method == "serverRequest/resolved" && p?["requestId"] != null && JsonHelper.GetString(row, "request_id") == DesktopControlGate.Key(p["requestId"])) (status, reason) = ("request_closed", "server_answered_or_cleared");
                else if (method == "item/completed" && JsonHelper.GetString(row, "turn_id") == JsonHelper.GetString(p, "turnId") && JsonHelper.GetString(row, "item_id") == JsonHelper.GetString(p?["item"], "id") && JsonHelper.GetString(row, "item_id") != "")
                    (status, reason) = ("item_completed", JsonHelper.GetString(p?["item"], "status") switch { "completed" => "item_completed_observed", "declined" => "item_declined_observed", "failed" => "item_failed_observed", _ => "item_terminal_observed" });
                else if (method == "turn/completed" && JsonHelper.GetString(row, "turn_id") == JsonHelper.GetString(p?["turn"], "id"))
                    (status, reason) = JsonHelper.GetString(row, "action") == "interrupt" && JsonHelper.GetString(p?["turn"], "status") == "interrupted"
                        ? ("interrupted", "matching_turn_interrupted")
                        : ("turn_ended", "turn_ended_without_operation_confirmation");
                else if (method == "turn/started" && JsonHelper.GetString(row, "action") == "send" && JsonHelper.GetString(row, "turn_id") == "") Store.Execute(db, "UPDATE bridge_operations SET turn_id=$0 WHERE operation_id=$1", JsonHelper.GetString(p?["turn"], "id"), JsonHelper.GetString(row, "operation_id"));
                else if (method == "turn/started" && JsonHelper.GetString(row, "action") != "restrict-settings" && JsonHelper.GetString(row, "turn_id") != JsonHelper.GetString(p?["turn"], "id")) (status, reason) = ("turn_ended", "another_turn_started_no_replay");
                // An empty status leaves the row alone, so adopting a turn_id for a send writes no
                // audit row.
                if (status != "") Change(db, JsonHelper.GetString(row, "operation_id"), status, reason);
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Read-only lookup returning the public record plus its audit trail in sequence order; an
    /// unknown id throws.
    /// </summary>
    public JsonObject Get(string id)
    {
        lock (sync)
        {
            using var db = Open(true);
            var row = Public(Store.Query(db, $"SELECT {Columns} FROM bridge_operations WHERE operation_id=$0", id).SingleOrDefault() ?? throw new ArgumentException("Unknown operation_id"));
            row["audit"] = JsonHelper.Array(Store.Query(db, "SELECT sequence,status,reason,occurred_at FROM bridge_audit WHERE operation_id=$0 ORDER BY sequence", id));
            return row;
        }
    }

    public JsonArray Recent()
    {
        // Newest 50 by created_at, with rowid breaking ties between rows that share a timestamp.
        lock (sync) { using var db = Open(true); return JsonHelper.Array(Store.Query(db, $"SELECT {Columns} FROM bridge_operations ORDER BY created_at DESC,rowid DESC LIMIT 50").Select(Public)); }
    }

    public void Synchronize(JsonObject record)
    {
        var status = JsonHelper.GetString(record, "status");
        var reason = JsonHelper.GetString(record, "reason");
        // Bad input is dropped silently. reason may hold up to 100 ASCII letters, digits or
        // underscores, so "turn_ended_x" passes and "turn ended" does not; reserved and
        // dispatching are not accepted, so a row is never moved back to them.
        if (status is not ("submitted" or "rpc_accepted" or "request_closed" or "item_completed" or "interrupted" or "rejected" or "expired" or "unknown" or "turn_ended")
            || reason.Length > 100 || reason.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '_')) return;
        lock (sync)
        {
            using var db = Open(); using var tx = db.BeginTransaction();
            var row = Store.Query(db, "SELECT * FROM bridge_operations WHERE operation_id=$0", JsonHelper.GetString(record, "operation_id")).SingleOrDefault();
            // Every identifying field must match, with request_id compared as JSON text and a
            // missing one treated as empty; the row is written only when status or reason differs,
            // so repeated reports add no audit rows.
            if (row is not null && JsonHelper.GetString(row, "session_id") == JsonHelper.GetString(record, "session_id") && JsonHelper.GetString(row, "thread_id") == JsonHelper.GetString(record, "thread_id")
                && JsonHelper.GetString(row, "turn_id") == JsonHelper.GetString(record, "turn_id") && JsonHelper.GetString(row, "item_id") == JsonHelper.GetString(record, "item_id") && JsonHelper.GetString(row, "action") == JsonHelper.GetString(record, "action")
                && JsonHelper.GetString(row, "request_id") == (record["request_id"]?.ToJsonString() ?? "")
                && (JsonHelper.GetString(row, "status") != status || JsonHelper.GetString(row, "reason") != reason)) Change(db, JsonHelper.GetString(row, "operation_id"), status, reason);
            tx.Commit();
        }
    }

    public void ConfirmNativeTerminal(string id, string owner, string turn, string status, string reason)
    {
        // Only two statuses and four reasons are allowed, in any pairing.
        if (status is not ("item_completed" or "interrupted") || reason is not ("native_same_turn_final_matched" or "native_approval_cancel_interrupted" or "native_matching_turn_interrupted" or "native_original_item_completed")) throw new ArgumentException("Invalid native terminal evidence");
        lock (sync)
        {
            using var db = Open(); using var tx = db.BeginTransaction();
            var row = Store.Query(db, "SELECT * FROM bridge_operations WHERE operation_id=$0", id).SingleOrDefault() ?? throw new ArgumentException("Unknown operation");
            // The row must belong to this thread and owner, turn must parse as a GUID and equal
            // the stored turn, except that a send with no turn yet accepts any turn.
            if (JsonHelper.GetString(row, "thread_id") != threadId || JsonHelper.GetString(row, "session_id") != owner || !Guid.TryParse(turn, out _) || (JsonHelper.GetString(row, "turn_id") != turn && !(JsonHelper.GetString(row, "action") == "send" && JsonHelper.GetString(row, "turn_id") == ""))) throw new ArgumentException("Native evidence does not match original operation");
            // Any other status can be overridden here, including unknown and turn_ended.
            if (JsonHelper.GetString(row, "status") is "rejected" or "expired") throw new ArgumentException("An unsubmitted operation cannot be confirmed");
            // A send adopts the confirmed turn in the same transaction as its status change.
            if (JsonHelper.GetString(row, "action") == "send" && JsonHelper.GetString(row, "turn_id") == "") Store.Execute(db, "UPDATE bridge_operations SET turn_id=$0 WHERE operation_id=$1", turn, id);
            if (JsonHelper.GetString(row, "status") != status || JsonHelper.GetString(row, "reason") != reason) Change(db, id, status, reason);
            tx.Commit();
        }
    }
    public void SaveNativeReceipt(string id, JsonObject receipt)
    {
        var body = new JsonObject();
        // Keeps a fixed set of receipt fields, and missing ones become null.
        foreach (var key in new[] { "method", "handled_by_client_id", "result_type", "interrupted_turn_id", "applied" }) body[key] = receipt[key]?.DeepClone();
        lock (sync) { using var db = Open();
            // Single() throws for an unknown id; a receipt is stored only when the handling client
            // is the operation's session and the result type is success.
            if (JsonHelper.GetString(Store.Query(db, "SELECT session_id FROM bridge_operations WHERE operation_id=$0", id).Single(), "session_id") != JsonHelper.GetString(body, "handled_by_client_id") || JsonHelper.GetString(body, "result_type") != "success") throw new ArgumentException("Native receipt owner mismatch");
            // INSERT OR REPLACE means a later receipt for the same operation overwrites the
            // earlier one.
            Store.Execute(db, "INSERT OR REPLACE INTO native_receipts VALUES ($0,$1)", id, body.ToJsonString()); }
    }
    public JsonObject? NativeReceipt(string id)
    { lock (sync) { using var db=Open(true); var row=Store.Query(db,"SELECT body FROM native_receipts WHERE operation_id=$0",id).SingleOrDefault(); return row==null?null:JsonNode.Parse(JsonHelper.GetString(row,"body"))!.AsObject(); } }

    /// <summary>
    /// Static read that needs no instance, so it skips the thread check and schema setup; the
    /// result is marked not ready, with replay disallowed.
    /// </summary>
    public static JsonObject Inspect(string path, bool checkIntegrity = true)
    {
        var result = new JsonObject { ["experimental"] = true, ["ready"] = false, ["offline_inspection"] = true, ["replay_allowed"] = false, ["thread_id"] = DesktopBridgeClient.TestThread, ["operations"] = new JsonArray() };
        CheckPath(path);
        // A missing file returns the skeleton with an empty operations array and no integrity
        // entry.
        if (!File.Exists(path)) return result;
        // ReadOnly mode opens the existing file without creating it.
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());
        db.Open();
        result["operations"] = JsonHelper.Array(Store.Query(db, $"SELECT {Columns} FROM bridge_operations ORDER BY created_at DESC,rowid DESC LIMIT 50").Select(Public));
        if (checkIntegrity) result["integrity"] = Store.Query(db, "PRAGMA quick_check").Single().First().Value?.ToString();
        return result;
    }
}
