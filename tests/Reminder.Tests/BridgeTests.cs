/*
 * An in-process Engine, built on a Codex stub home and optionally backed by a BridgeServer on a
 * fixed port, sends messages and control operations into a Codex session and follows their status.
 * Setup sets the process-wide CODEX_HOME before building the Engine, which is why test parallelism
 * is off for the assembly. Until polls a probe with retries. The last tests use MessageDelivery,
 * BridgeOperationLog and DesktopBridgeClient directly to pin down deduplication, status
 * transitions, and the outcomes and labels derived from log records.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Reminder.Core;

namespace Reminder.Tests;

public class BridgeTests
{
    /// <summary>
    /// Thread is the session the bridge may send to and control; Waiting is a stub session it must
    /// refuse.
    /// </summary>
    const string Thread = DesktopBridgeClient.TestThread, Waiting = "5e2a9c3d-7b41-4f0e-8d6a-2c9b1e4f7a30";

    // A Codex stand-in home, the bridge stand-in on one of this class's ports, and an Engine as the host builds it.
    sealed class Setup : IDisposable
    {
        /// <summary>
        /// A unique directory for each Setup, holding both the home and data folders, deleted in
        /// Dispose.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "bridge-test-" + Guid.NewGuid().ToString("N"));
        public string Home => Path.Combine(Dir, "home");
        public string Data => Path.Combine(Dir, "data");
        public readonly Engine Engine;
        public readonly BridgeServer? Server;
        /// <summary>
        /// With port 0 no server is started; the store and log tests use this.
        /// </summary>
        public Setup(int port = 0)
        {
            CodexStub.Init(Home);
            if (port != 0) Server = new(Data, Home, port);
            Environment.SetEnvironmentVariable("CODEX_HOME", Home); // the engine reads Codex's home from there
            Engine = new(Data);
        }
        /// <summary>
        /// Engine and server are disposed and SQLite pools cleared first, so no open connection
        /// holds files when the directory is deleted.
        /// </summary>
        public void Dispose() { Engine.Dispose(); Server?.Dispose(); SqliteConnection.ClearAllPools(); Directory.Delete(Dir, true); }
    }

    /// <summary>
    /// Calls the probe up to 100 times at 100 ms each, about 10 seconds. It returns the first
    /// non-null result and throws TimeoutException otherwise.
    /// </summary>
    static async Task<JsonObject> Until(Func<JsonObject?> probe)
    {
        for (var i = 0; i < 100; i++) { if (probe() is { } found) return found; await Task.Delay(100); }
        throw new TimeoutException();
    }

    [Fact]
    public async Task SentMessageIsFollowedFromQueuedToAnswered()
    {
        using var s = new Setup(18251);
        s.Engine.Tick();
        var sent = await s.Engine.SendBound(Thread, new JsonObject { ["text"] = "请补一条导出测试" });
        Assert.Equal("queued", J.S(sent, "status"));
        // Each probe ticks the engine so it reads Codex again, until the message record reaches
        // "answered".
        var row = await Until(() => { s.Engine.Tick(); var r = s.Engine.Store.MessageRecord(J.S(sent, "id")); return J.S(r, "status") == "answered" ? r : null; });
        Assert.Contains("请补一条导出测试", J.S(row, "reply_preview"));
        JsonObject Again(string? repeatOf = null) => new() { ["text"] = "请补一条导出测试", ["repeat_of"] = repeatOf };
        // The same text without repeat_of is held as a duplicate carrying the first message's id.
        // A repeat_of naming an unknown id throws, while naming the first message sends it again.
        var held = await s.Engine.SendBound(Thread, Again());
        Assert.Equal((J.S(sent, "id"), true), (J.S(held, "id"), J.B(held, "duplicate_prevented")));
        await Assert.ThrowsAsync<ArgumentException>(() => s.Engine.SendBound(Thread, Again(Guid.NewGuid().ToString("D"))));
        Assert.False(J.B(await s.Engine.SendBound(Thread, Again(J.S(sent, "id"))), "duplicate_prevented"));
    }

    /// <summary>
    /// A pending question is read from the stub session, answered with the request's ids plus the
    /// control session and expiry, and then the turn is interrupted. Each Control call carries a
    /// fresh operation_id.
    /// </summary>
    [Fact]
    public async Task PendingQuestionIsAnsweredAndTurnInterruptedThroughTheBridge()
    {
        using var s = new Setup(18252);
        CodexStub.StartTurn(s.Home, Thread, "继续修复");
        CodexStub.Ask(s.Home, Thread, "要同时更新文档吗？");
        s.Engine.Tick();
        await s.Engine.PollControl(default);
        var task = s.Engine.Snapshot()["tasks"]!.AsArray().First(t => J.S(t, "id") == Thread)!;
        Assert.Equal("waiting", J.S(task, "status"));
        var control = task["control"]!;
        var request = control["pending"]![0]!;
        // request_id is copied with DeepClone because a JsonNode may have only one parent, and it
        // already belongs to the pending request.
        var result = await s.Engine.Control(Thread, "answer", new JsonObject
        {
            ["turn_id"] = J.S(request, "turn_id"), ["item_id"] = J.S(request, "item_id"), ["request_id"] = request["request_id"]!.DeepClone(),
            ["answers"] = new JsonObject { ["q1"] = new JsonArray("是") },
            ["session_id"] = J.S(control, "session_id"), ["expires_at"] = J.N(control, "expires_at"), ["operation_id"] = Guid.NewGuid().ToString("D")
        });
        // Answering closes the request: nothing stays pending, and the operation ends as
        // request_closed.
        Assert.Empty(result["pending"]!.AsArray());
        Assert.Equal("request_closed", J.S(result["operations"]![0], "status"));
        var stop = await s.Engine.Control(Thread, "interrupt", new JsonObject
        {
            ["turn_id"] = J.S(request, "turn_id"), ["session_id"] = J.S(control, "session_id"), ["expires_at"] = J.N(control, "expires_at"), ["operation_id"] = Guid.NewGuid().ToString("D")
        });
        Assert.Equal("interrupted", J.S(stop["operations"]![0], "status"));
    }

    /// <summary>
    /// Only Thread can be sent to or controlled, and any other session reports not ready with a
    /// non-empty reason. Once the server is disposed, polling marks the bridge not ready, and a
    /// control call throws IOException.
    /// </summary>
    [Fact]
    public async Task BridgeControlsOnlyItsSessionAndReportsOutages()
    {
        using var s = new Setup(18253);
        Assert.True(s.Engine.Source.Queue.CanSend(Thread));
        Assert.False(s.Engine.Source.Queue.CanSend(Waiting));
        await s.Engine.PollControl(default);
        Assert.True(J.B(s.Engine.Bridge.Snapshot(Thread), "ready"));
        var other = s.Engine.Bridge.Snapshot(Waiting);
        Assert.False(J.B(other, "ready"));
        Assert.NotEqual("", J.S(other, "reason"));
        await Assert.ThrowsAsync<ArgumentException>(() => s.Engine.SendBound(Waiting, new JsonObject { ["text"] = "你好" }));
        // A control body with a random session id and a 60 s expiry, used after the server is
        // gone.
        var stale = new JsonObject { ["turn_id"] = "", ["session_id"] = Guid.NewGuid().ToString("D"), ["expires_at"] = J.Now + 60, ["operation_id"] = Guid.NewGuid().ToString("D") };
        s.Server!.Dispose();
        await s.Engine.PollControl(default);
        Assert.False(J.B(s.Engine.Bridge.Snapshot(Thread), "ready"));
        await Assert.ThrowsAsync<IOException>(() => s.Engine.Control(Thread, "interrupt", stale));
    }

    /// <summary>
    /// The submit callback only counts calls. Blank text, 2001 characters, a non-sendable session
    /// and a second text while one is queued are all refused, and the same text is held as a
    /// duplicate, so submitted ends at 1.
    /// </summary>
    [Fact]
    public async Task DeliveryRefusesBadTextAndSecondSendAndHoldsRepeats()
    {
        using var s = new Setup();
        var submitted = 0;
        var delivery = new MessageDelivery(s.Engine.Store, new CodexSource(s.Data, s.Home), (thread, _, _) =>
        {
            submitted++;
            return Task.FromResult(new JsonObject { ["thread_id"] = thread, ["status"] = "queued", ["queued_message_id"] = Guid.NewGuid().ToString("D") });
        });
        Task<JsonObject> Send(string text, string thread = Thread) => delivery.Send(thread, text, Guid.NewGuid().ToString("D"), () => { });
        await Assert.ThrowsAsync<ArgumentException>(() => Send(" \n "));
        await Assert.ThrowsAsync<ArgumentException>(() => Send(new string('长', 2001)));
        await Assert.ThrowsAsync<ArgumentException>(() => Send("你好", thread: Waiting));
        var first = await Send("检查导出");
        Assert.Equal("queued", J.S(first, "status"));
        await Assert.ThrowsAsync<ArgumentException>(() => Send("另一条"));
        var again = await Send("检查导出");
        Assert.Equal((J.S(first, "id"), true), (J.S(again, "id"), J.B(again, "duplicate_prevented")));
        Assert.Equal(1, submitted);
    }

    [Fact]
    public void OperationLogReservesOnceAndMovesOnlyFromListedStatuses()
    {
        using var s = new Setup();
        // The log's clock is fixed at 100.
        var log = new BridgeOperationLog(Path.Combine(s.Data, "ops.sqlite3"), () => 100);
        JsonObject Body(string decision, string? id = null) => new()
        {
            ["operation_id"] = id ?? Guid.NewGuid().ToString("D"), ["thread_id"] = Thread, ["turn_id"] = "t1", ["item_id"] = "i1", ["request_id"] = "r1", ["decision"] = decision
        };
        var body = Body("accept");
        // The first reservation is new and in status "reserved". The same body, or the same
        // decision with a fresh operation_id, returns the existing record. A different decision,
        // the existing id with another decision, an operation_id of op-1, or another thread
        // throws.
        var (record, fresh) = log.Reserve("s1", "approval", body);
        var id = J.S(record, "operation_id");
        Assert.True(fresh);
        Assert.Equal("reserved", J.S(record, "status"));
        Assert.False(log.Reserve("s1", "approval", body).New);
        var twice = log.Reserve("s1", "approval", Body("accept"));
        Assert.False(twice.New);
        Assert.Equal(id, J.S(twice.Record, "operation_id"));
        Assert.Throws<ArgumentException>(() => log.Reserve("s1", "approval", Body("decline")));
        Assert.Throws<ArgumentException>(() => log.Reserve("s1", "approval", Body("decline", id)));
        Assert.Throws<ArgumentException>(() => log.Reserve("s1", "approval", Body("accept", "op-1")));
        var foreign = Body("accept");
        foreign["thread_id"] = Waiting;
        Assert.Throws<ArgumentException>(() => log.Reserve("s1", "approval", foreign));
        // Transition moves only from a listed status. Reserved is not in the first list, so
        // nothing changes; the second list includes reserved, so the status becomes dispatching.
        log.Transition(id, "submitted", "skipped", "dispatching");
        Assert.Equal("reserved", J.S(log.Get(id), "status"));
        log.Transition(id, "dispatching", "sending", "reserved");
        Assert.Equal("dispatching", J.S(log.Get(id), "status"));
        // Beginning session s2 marks the old session's operation with reason
        // previous_bridge_stopped, and a decline can then be reserved fresh under s2.
        log.BeginSession("s2");
        Assert.Equal("previous_bridge_stopped", J.S(log.Get(id), "reason"));
        Assert.True(log.Reserve("s2", "approval", Body("decline")).New);

        // A send starts with an empty turn_id, which the next turn/started notification for its
        // thread fills in.
        var send = Body("");
        send["turn_id"] = "";
        var sent = J.S(log.Reserve("s2", "send", send).Record, "operation_id");
        log.Transition(sent, "rpc_accepted", "written_to_codex", "reserved");
        JsonObject Started(string turn) => new() { ["method"] = "turn/started", ["params"] = new JsonObject { ["threadId"] = Thread, ["turn"] = new JsonObject { ["id"] = turn } } };
        log.Observe("s2", Started("t2")); // the turn the send started
        Assert.Equal(("rpc_accepted", "t2"), (J.S(log.Get(sent), "status"), J.S(log.Get(sent), "turn_id")));
        // A later turn/started for another turn leaves the send unconfirmed, with reason
        // another_turn_started_no_replay.
        log.Observe("s2", Started("t3"));
        Assert.Equal("another_turn_started_no_replay", J.S(log.Get(sent), "reason"));
    }

    /// <summary>
    /// An interrupted operation is reported only as "submitted"; submitted and rpc_accepted share
    /// one label, and turn_ended labels vary with the reason.
    /// </summary>
    [Fact]
    public void OperationOutcomesClaimNoMoreThanTheEvidence()
    {
        JsonObject Op(string status, string reason = "") => new() { ["operation_id"] = "o", ["status"] = status, ["reason"] = reason };
        Assert.Equal("expired", J.S(DesktopBridgeClient.OperationResult(Op("expired")), "outcome"));
        Assert.Equal("submitted", J.S(DesktopBridgeClient.OperationResult(Op("interrupted")), "outcome"));
        Assert.Equal(DesktopBridgeClient.OperationLabel(Op("submitted")), DesktopBridgeClient.OperationLabel(Op("rpc_accepted")));
        Assert.Contains("已完成", DesktopBridgeClient.OperationLabel(Op("turn_ended", "native_matching_turn_completed")));
        Assert.Contains("未确认", DesktopBridgeClient.OperationLabel(Op("turn_ended", "another_turn_started_no_replay")));
        Assert.Contains("不会自动重发", DesktopBridgeClient.OperationLabel(Op("unknown")));
    }
}
