/*
 * Keeps one native sync client for a single thread and publishes its readiness as a JSON state
 * object that callers read through Snapshot. Poll connects lazily, then refreshes, republishes and
 * reconciles journaled operations. On a failure it drops the client and schedules a retry with
 * growing delays. Send and Control reuse the same client to dispatch user actions, after checking
 * again that the page's session and expiry still match. The semaphore serializes Poll, Send,
 * Control and Close, while the lock guards only the cached state and its timestamp, so Snapshot
 * can run alongside them.
 */
using System.Text.Json.Nodes;
using System.Linq;

namespace Reminder.Core;

public sealed class NativeControlService : IDisposable
{
    /// <summary>
    /// Serializes Poll, Send, Control and Close so that only one of them uses client, operations or
    /// journal at a time.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards state and observed; SetState and Snapshot take it, and neither waits on the
    /// semaphore.
    /// </summary>
    readonly object sync = new();
    NativeSyncClient? client;
    NativeSyncOperations? operations;
    BridgeOperationLog? journal;
    JsonObject state = Offline("原生同步尚未连接");
    /// <summary>
    /// Time the cached state was last replaced; Snapshot treats a ready state older than 5 seconds
    /// as expired.
    /// </summary>
    double observed;
    /// <summary>
    /// Earliest RetryNow at which Poll tries again after a failure; it stays 0 until the first
    /// failure.
    /// </summary>
    double nextAttempt;
    /// <summary>
    /// Counts consecutive failed polls and sets the retry delay; a successful poll resets it to 0.
    /// </summary>
    int failures;
    string dataDirectory;
    CodexSource source;
    Store store;
    Func<CancellationToken, Task<NativeSyncClient?>>? connector;
    Func<double>? retryClock;
    string threadId;
    Action<string>? requireAuthorization;
    string? operationDataDirectory;
    /// <summary>
    /// The journal, recovery file and operation data live here, with dataDirectory as the fallback
    /// when no separate directory is given.
    /// </summary>
    string OperationData => operationDataDirectory ?? dataDirectory;
    /// <summary>
    /// Only the retry delay uses the injected clock; state timestamps and expiry checks still use
    /// JsonHelper.Now.
    /// </summary>
    double RetryNow => retryClock?.Invoke() ?? JsonHelper.Now;
    /// <summary>
    /// True when a connector is injected or a client.json exists under native-sync in
    /// dataDirectory; no connection is attempted here.
    /// </summary>
    public bool Configured => connector is not null || File.Exists(Path.Combine(dataDirectory,"native-sync","client.json"));
    /// <summary>
    /// Counts clients obtained from the connector, including ones whose later startup steps failed;
    /// every published state reports it.
    /// </summary>
    int connections;

    public NativeControlService(string dataDirectory,CodexSource source,Store store,
        Func<CancellationToken,Task<NativeSyncClient?>>? connector=null,Func<double>? retryClock=null,
        string threadId=DesktopBridgeClient.TestThread,Action<string>? requireAuthorization=null,
        string? operationDataDirectory=null)
    {
        this.dataDirectory=dataDirectory;this.source=source;this.store=store;this.connector=connector;
        this.retryClock=retryClock;this.threadId=threadId;this.requireAuthorization=requireAuthorization;
        this.operationDataDirectory=operationDataDirectory;
    }

    static JsonObject Offline(string message)=>new(){["transport"]="native",["experimental"]=true,["ready"]=false,
        ["reason"]=message,["pending"]=new JsonArray()};
    /// <summary>
    /// Returns the journal's recent rows with each row's native receipt attached by operation_id,
    /// or an empty array before the first connection creates the journal.
    /// </summary>
    JsonArray Records()
    {
        if(journal is null)return new();
        var rows=journal.Recent();
        foreach(var row in rows.OfType<JsonObject>())
            row["receipt"]=journal.NativeReceipt(JsonHelper.GetString(row,"operation_id",""));
        return rows;
    }

    /// <summary>
    /// Replaces the cached state and records the time. A recovery.json diagnostic is written only
    /// when phase, session_id or error_code changes, so steady polls do not rewrite the file.
    /// </summary>
    void SetState(JsonObject current)
    {
        lock(sync)
        {
            if(JsonHelper.GetString(state,"phase","")!=JsonHelper.GetString(current,"phase","")
                || JsonHelper.GetString(state,"session_id","")!=JsonHelper.GetString(current,"session_id","")
                || JsonHelper.GetString(state,"error_code","")!=JsonHelper.GetString(current,"error_code",""))
            {
                // The diagnostic always sets replay_allowed to false and copies only the listed
                // fields, storing null for any the state lacks.
                var diagnostic=new JsonObject{["thread_id"]=threadId,["checked_at"]=JsonHelper.Now,
                    ["replay_allowed"]=false};
                foreach(var name in new[]{"phase","reason","error_code","session_id","owner_id","discovery","connections","retry_in_seconds"})
                    diagnostic[name]=current[name]?.DeepClone();
                // A failed write does not block the state change; the state is flagged with
                // diagnostic_unavailable instead.
                try
                {
                    var file=Path.Combine(OperationData,"native-sync","recovery.json");
                    BridgeOperationLog.CheckPath(file);
                    JsonHelper.WriteAtomic(file,diagnostic);
                }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException)
                { current["diagnostic_unavailable"]=true; }
            }
            state=current;observed=JsonHelper.Now;
        }
    }

    /// <summary>
    /// Builds an offline state carrying a phase label, the journal rows and the connection count;
    /// Close uses it for the readonly phase.
    /// </summary>
    void Phase(string phase,string reason)
    {
        var current=Offline(reason);
        current["phase"]=phase;
        current["operations"]=Records();
        current["connections"]=connections;
        SetState(current);
    }

    /// <summary>
    /// Builds the live state from the client's runtime and control-gate snapshots. Both client and
    /// operations must already exist, so it runs only after Poll has connected.
    /// </summary>
    void Publish()
    {
        var runtime=client!.Snapshot();
        var gate=client.ControlGate().Snapshot();
        var recent=runtime["recent_turns"] as JsonArray ?? new JsonArray();
        var last=recent.LastOrDefault();
        // ready needs a connected transport, synced state, a ready gate and compatible controls.
        // expires_at gives callers a 30 second window, and Send and Control accept up to 31
        // seconds.
        var current=new JsonObject{["transport"]="native",["experimental"]=true,
            ["ready"]=JsonHelper.GetBool(runtime,"transport_connected",false) && JsonHelper.GetBool(runtime,"state_synced",false) &&
                JsonHelper.GetBool(gate,"ready",false) && client.ControlsCompatible,
            ["session_id"]=client.ClientId,["owner_id"]=client.OwnerId,["expires_at"]=JsonHelper.Now+30,
            ["active_turn_id"]=JsonHelper.GetString(gate,"active_turn_id",""),["last_turn_id"]=JsonHelper.GetString(last,"turn_id",""),
            ["last_turn_status"]=JsonHelper.GetString(last,"status",""),["pending"]=gate["pending"].DeepClone(),
            ["runtime_status"]=JsonHelper.GetString(runtime,"runtime_status",""),["revision"]=JsonHelper.GetNumber(runtime,"revision",0),
            ["operations"]=operations!.Records(),
            ["reason"]=client.ControlsCompatible?"原会话已自动连接":"Codex 安装版本已变化：只读同步已校验，控制协议等待兼容性核对",
            ["phase"]=client.ControlsCompatible?"ready":"compatibility_required",
            ["discovery"]=client.Discovery.DeepClone(),["connections"]=connections,
            ["read_protocol_verified"]=JsonHelper.GetBool(runtime,"read_protocol_verified",false),
            ["identity_boundary"]="同 Windows 用户、管道服务端进程与已验证安装；非账户令牌认证"};
        // Pending requests are exposed only while ready, so callers cannot act on them from a
        // degraded connection.
        if(!JsonHelper.GetBool(current,"ready",false)) current["pending"]=new JsonArray();
        SetState(current);
    }

    public async Task Poll(CancellationToken token)
    {
        // Returns at once while the retry window is open, without waiting on the semaphore.
        if(RetryNow<nextAttempt)return;
        await gate.WaitAsync(token);
        try
        {
            // A null client from either connector counts as a failure. The client is started,
            // initialized and has its owner discovered before the journal and operations are
            // created, and the journal's deadline limit is bound last.
            if(client is null)
            {
                client=(connector is not null?await connector(token):await NativeSyncConnection.Connect(dataDirectory,token,threadId,requireAuthorization!,false))
                    ??throw new IOException("native_owner_unavailable");
                connections++;
                client.Start();
                await client.Initialize(token);
                await client.DiscoverOwner(token);
                journal=new BridgeOperationLog(Path.Combine(OperationData,"native-sync","operations.sqlite3"),null,threadId);
                operations=new NativeSyncOperations(client,OperationData);
                client.BindRequestDeadlines(journal.LimitNativeRequestDeadline);
            }
            // Refresh, Publish and Reconcile run on every poll; an exception from any of them
            // drops the connection through the handler below.
            await client.Refresh(token);
            Publish();
            Reconcile();
            failures=0;
        }
        catch(Exception ex) when(ex is IOException or ArgumentException or InvalidOperationException or TimeoutException or OperationCanceledException
            or KeyNotFoundException or UnauthorizedAccessException or System.Text.Json.JsonException or Microsoft.Data.Sqlite.SqliteException
            or System.ComponentModel.Win32Exception)
        {
            // Captures the owner before dropping the client, so the journal can mark that owner's
            // session disconnected.
            var owner=client?.OwnerId??"";
            if(client is not null)await client.DisposeAsync();
            client=null;
            if(owner!="")journal?.Disconnect(owner);
            // Failures 0, 1, 2 and 3 give delays of 1, 2, 4 and 8 seconds, and any later failure
            // gives min(15, 16) = 15. Because of the post-increment, the first failure waits 1
            // second.
            var delay=Math.Min(15,Math.Pow(2,Math.Min(failures++,4)));
            nextAttempt=RetryNow+delay;
            var current=Offline("原生连接中断，稍后自动重试；未确认的操作不重放");
            // The exception message, cleaned and cut to 120 characters, becomes error_code, so a
            // new kind of failure writes a new recovery.json.
            current["phase"]="retry";current["error_code"]=JsonHelper.Clean(ex.Message,120);current["retry_in_seconds"]=delay;
            current["operations"]=Records();current["connections"]=connections;
            SetState(current);
        }
        finally{gate.Release();}
    }

    /// <summary>
    /// Returns a copy of the cached state for the matching thread; any other thread gets a fresh
    /// offline object.
    /// </summary>
    public JsonObject Snapshot(string thread){
        if(thread!=threadId)return Offline("连接会话不匹配，请重新打开原会话");
        lock(sync){
            var current=(JsonObject)state.DeepClone();
            // A ready state not refreshed for over 5 seconds is reported as not ready. This also
            // blocks Send, which checks readiness through this method.
            if(JsonHelper.GetBool(current,"ready",false) && JsonHelper.Now-observed>5)
            {
                // Preserve the protocol identifiers but expire the capability immediately.
                current["ready"]=false;current["pending"]=new JsonArray();
                current["reason"]="原生连接状态已过期，等待核对";
            }
            // When not ready, in-flight rows are shown as unknown because their outcome cannot be
            // checked offline; only the copy is changed.
            if(!JsonHelper.GetBool(current,"ready",false)){
                var offlineRows=current["operations"] as JsonArray??new JsonArray();
                foreach(var row in offlineRows.OfType<JsonObject>().Where(r=>
                    JsonHelper.GetString(r,"status","") is "reserved" or "dispatching" or "rpc_accepted"))
                { row["status"]="unknown";row["reason"]="offline_cached_evidence_only"; }
            }
            return current;
        }
    }
    /// <summary>
    /// Authorization and readiness are checked before dispatch. When expected is given, confirm is
    /// also passed to a fresh NativeSyncOperations so the checks can run again there.
    /// </summary>
    public async Task<JsonObject> Send(string thread,string text,string id,string? repeatOf,CancellationToken token,
        JsonObject? expected=null){
        if(thread!=threadId)throw new ArgumentException("仅允许本连接已授权会话");
        await gate.WaitAsync(token);
        try
        {
            requireAuthorization?.Invoke("send");
            if(!JsonHelper.GetBool(Snapshot(thread),"ready",false) || client is null) throw new ArgumentException("原生连接尚未就绪，未发送");
            void confirm()
            {
                requireAuthorization?.Invoke("send");
                // expected must carry this client's session and owner and an expires_at in (now,
                // now+31]. A page published more than 30 seconds ago, or by an earlier connection,
                // is rejected.
                if(expected is not null &&(client.ClientId!=JsonHelper.GetString(expected,"session_id","") ||
                    client.OwnerId!=JsonHelper.GetString(expected,"owner_id","") || JsonHelper.GetNumber(expected,"expires_at",0)<=JsonHelper.Now ||
                    JsonHelper.GetNumber(expected,"expires_at",0)>JsonHelper.Now+31))
                    throw new ArgumentException("发送页面或原连接已过期");
            }
            confirm();
            // CancellationToken.None means the caller's token cannot abort the dispatch once it
            // starts.
            var outcome=await (expected is null?operations!:new NativeSyncOperations(client,OperationData,confirm)).Send(id,text,CancellationToken.None,repeatOf);
            Publish();
            // A different operation_id coming back means an existing record for the same content
            // was matched, so this send is refused rather than delivered again.
            if(JsonHelper.GetString(outcome,"operation_id","")!=id)
                throw new ArgumentException("相同内容已有原生操作记录，请核对原记录，不重复投递");
            // Only rpc_accepted maps to accepted; any other status is reported as unknown.
            return new JsonObject{["thread_id"]=thread,["status"]=JsonHelper.GetString(outcome,"status","")=="rpc_accepted"?"accepted":"unknown",
                ["transport"]="native",["queued_message_id"]=id};
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Thread and action are checked before the semaphore. Every ArgumentException raised after
    /// that is replaced by one generic message.
    /// </summary>
    public async Task<JsonObject> Control(string thread,string action,JsonObject body,CancellationToken token=default)
    {
        if(thread!=threadId || action is not ("answer" or "approval" or "interrupt"))
            throw new ArgumentException("仅允许本连接已授权会话的回答、单次审批和中止");
        await gate.WaitAsync(token);
        try
        {
            void confirm()
            {
                requireAuthorization?.Invoke(action);
                var current=Snapshot(thread);
                // body must name the current client session and an expires_at in (now, now+31],
                // and the cached state must still be ready.
                if(client is null || !JsonHelper.GetBool(current,"ready",false) || JsonHelper.GetString(body,"session_id","")!=client.ClientId ||
                    JsonHelper.GetNumber(body,"expires_at",0)<=JsonHelper.Now || JsonHelper.GetNumber(body,"expires_at",0)>JsonHelper.Now+31)
                    throw new ArgumentException("连接或操作页面已过期，请刷新后核对");
            }
            confirm();
            var native=new NativeSyncOperations(client,OperationData,confirm);
            JsonObject outcome;
            if(action=="answer") outcome=await native.Answer(JsonHelper.GetString(body,"operation_id",""),body,CancellationToken.None);
            else if(action=="interrupt") outcome=await native.Interrupt(JsonHelper.GetString(body,"operation_id",""),JsonHelper.GetString(body,"turn_id",""),CancellationToken.None);
            else
            {
                // An approval goes out only for a request still pending in the control gate with
                // the same request key, turn and item. Its method comes from that pending entry,
                // not from body.
                var pending=client.ControlGate().Snapshot()["pending"] as JsonArray??new JsonArray();
                var request=pending.OfType<JsonObject>().FirstOrDefault(r=>DesktopControlGate.Key(r["request_id"])==DesktopControlGate.Key(body["request_id"])
                    && JsonHelper.GetString(r,"turn_id","")==JsonHelper.GetString(body,"turn_id","") && JsonHelper.GetString(r,"item_id","")==JsonHelper.GetString(body,"item_id",""))
                    ?? throw new ArgumentException("原审批已结束或不匹配");
                outcome=await native.Approval(JsonHelper.GetString(body,"operation_id",""),body,JsonHelper.GetString(request,"method",""),CancellationToken.None);
            }
            Publish();return DesktopBridgeClient.OperationResult(outcome);
        }
        catch(ArgumentException)
        { throw new ArgumentException("原请求已变化、过期或已处理，请刷新后核对原会话"); }
        finally{gate.Release();}
    }

    /// <summary>
    /// Moves the current owner's rpc_accepted, unknown or request_closed rows toward a final
    /// status. A row is touched only when its receipt shows the same owner handled it with a
    /// success result.
    /// </summary>
    void Reconcile()
    {
        var candidates=operations!.Records().OfType<JsonObject>().Where(r=>JsonHelper.GetString(r,"session_id","")==client!.OwnerId
            && JsonHelper.GetString(r,"status","") is "rpc_accepted" or "unknown" or "request_closed").ToArray();
        foreach(var row in candidates)
        {
            var receipt=row["receipt"];
            if(JsonHelper.GetString(receipt,"handled_by_client_id","")!=client!.OwnerId) continue;
            if(JsonHelper.GetString(receipt,"result_type","")!="success") continue;
            // Send rows are confirmed from the stored message's status, answered or interrupted;
            // otherwise they are left unchanged.
            if(JsonHelper.GetString(row,"action","")=="send")
            {
                var message=store.MessageRecords(threadId,false).FirstOrDefault(m=>JsonHelper.GetString(m,"id","")==JsonHelper.GetString(row,"operation_id",""));
                if(JsonHelper.GetString(message??new JsonObject(),"status","")=="answered")
                    operations!.Confirm(JsonHelper.GetString(row,"operation_id",""),JsonHelper.GetString(message!,"turn_id",""),"native_same_turn_final_matched");
                else if(JsonHelper.GetString(message??new JsonObject(),"status","")=="interrupted")
                    operations!.Confirm(JsonHelper.GetString(row,"operation_id",""),JsonHelper.GetString(message!,"turn_id",""),"native_matching_turn_interrupted");
                continue;
            }
            if(string.IsNullOrEmpty(JsonHelper.GetString(row,"turn_id","")))continue;
            // The history database is opened for each remaining row and closed at the end of that
            // iteration.
            using var connection=source.Open("thread_history_1.sqlite");
            var status=Store.Query(connection,"SELECT status FROM thread_turns WHERE thread_id=$0 AND turn_id=$1",threadId,JsonHelper.GetString(row,"turn_id","")).FirstOrDefault();
            // An interrupt is confirmed only when the turn is interrupted and the receipt names
            // that same turn; the next check skips any other interrupt row.
            if(JsonHelper.GetString(row,"action","")=="interrupt" && JsonHelper.GetString(status??new JsonObject(),"status","")=="interrupted" && JsonHelper.GetString(receipt,"interrupted_turn_id","")==JsonHelper.GetString(row,"turn_id",""))
                {operations!.Confirm(JsonHelper.GetString(row,"operation_id",""),JsonHelper.GetString(row,"turn_id",""),"native_matching_turn_interrupted");continue;}
            if(JsonHelper.GetString(row,"action","") is not ("answer" or "approval")) continue;
            var item=Store.Query(connection,"SELECT item_json FROM thread_items WHERE thread_id=$0 AND turn_id=$1 AND item_id=$2",
                threadId,JsonHelper.GetString(row,"turn_id",""),JsonHelper.GetString(row,"item_id","")).FirstOrDefault();
            if(item is not null && JsonHelper.GetString(JsonNode.Parse(JsonHelper.GetString(item,"item_json",""))!,"status","")=="completed")
            {operations!.Confirm(JsonHelper.GetString(row,"operation_id",""),JsonHelper.GetString(row,"turn_id",""),"native_original_item_completed");continue;}
            // A completed turn without a completed item moves the row to turn_ended, not to
            // confirmed.
            if(JsonHelper.GetString(status??new JsonObject(),"status","")=="completed")
            {journal!.Transition(JsonHelper.GetString(row,"operation_id",""),"turn_ended","native_matching_turn_completed",["rpc_accepted","unknown","request_closed"]);continue;}
            // If the request is no longer pending, the row becomes request_closed, and its reason
            // marks this as not proof of success. Rows already request_closed are not moved again
            // here.
            var pending=client.Snapshot()["pending"] as JsonArray??new JsonArray();
            if(!pending.Any(p=>JsonHelper.GetString(p,"turn_id","")==JsonHelper.GetString(row,"turn_id","") && JsonHelper.GetString(p,"item_id","")==JsonHelper.GetString(row,"item_id","") && DesktopControlGate.Key(p?["request_id"])==DesktopControlGate.Key(row["request_id"])))
                journal!.Transition(JsonHelper.GetString(row,"operation_id",""),"request_closed","original_request_closed_not_proof",["rpc_accepted","unknown"]);
        }
    }
    /// <summary>
    /// Drops the client, marks the owner from the cached state as disconnected in the journal, and
    /// publishes the readonly phase; journal rows are kept.
    /// </summary>
    public async Task Close(){await gate.WaitAsync();try{if(client is not null) await client.DisposeAsync();client=null;journal?.Disconnect(JsonHelper.GetString(state,"owner_id",""));Phase("readonly","连接已停用，保留操作记录且不重放");}finally{gate.Release();}}
    /// <summary>
    /// Blocks on Close before disposing the semaphore.
    /// </summary>
    public void Dispose(){Close().GetAwaiter().GetResult();gate.Dispose();}
}
