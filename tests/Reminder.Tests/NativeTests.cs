/*
 * Exercises native desktop sync end to end, and its parts one at a time. The async tests start a
 * child process from Reminder.Stubs.dll in ipc mode under a per-test temp folder and point TMPDIR
 * and CODEX_HOME there. They then drive an Engine by calling Tick and PollControl in a loop until
 * a task row reaches the expected state. The synchronous tests call NativeSyncClient,
 * NativeSyncCompatibility, DesktopControlGate and NativeConversationAccess directly with
 * hand-built JSON. Dispose kills the child, disposes each engine Start created, restores TMPDIR
 * and deletes the folder.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Reminder.Core;

namespace Reminder.Tests;

public sealed class NativeTests : IDisposable
{
    /// <summary>
    /// Session ids the async tests look up among the engine's task rows. The tests expect Waiting
    /// to surface one pending question and Running to report an active turn.
    /// </summary>
    const string Waiting = "5e2a9c3d-7b41-4f0e-8d6a-2c9b1e4f7a30", Running = "0b6c1f52-3d1e-4c8a-9f21-6a0d5e7b2c11";
    /// <summary>
    /// Each test instance gets its own folder, so sockets and data never mix between tests. Dispose
    /// deletes it recursively.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "native-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read when the instance is constructed, before Start overwrites the process-wide TMPDIR, so
    /// Dispose can put the old value back.
    /// </summary>
    readonly string? temp = Environment.GetEnvironmentVariable("TMPDIR");
    /// <summary>
    /// Every engine Start creates goes here so Dispose can dispose it.
    /// </summary>
    readonly List<Engine> engines = [];
    Process? ipc;

    string Home => Path.Combine(root, "codex");
    string Data => Path.Combine(root, "data");

    public void Dispose()
    {
        StopIpc();
        foreach (var engine in engines) engine.Dispose();
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>
    /// Kills and waits only when a child exists and is still running. That makes a second call
    /// harmless, as when the disconnect test stops it and Dispose runs later.
    /// </summary>
    void StopIpc() { if (ipc is { HasExited: false }) { ipc.Kill(); ipc.WaitForExit(); } }

    // The Codex stand-in's home and the IPC stand-in as the desktop owner on the socket NativeSyncConnection.Connect
    // opens under the temp dir, which points into this test's folder; native sync enabled as a user enables it.
    Engine Start()
    {
        CodexStub.Init(Home);
        JsonHelper.WriteAtomic(Path.Combine(Data, "native-sync", "client.json"), new JsonObject { ["enabled"] = true });
        // TMPDIR is set on this process as well as on the child, so the socket path both sides
        // derive from the temp dir is the same one.
        Environment.SetEnvironmentVariable("TMPDIR", root);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Reminder.Stubs.dll"), "ipc", Home }) start.ArgumentList.Add(arg);
        start.Environment["TMPDIR"] = root;
        ipc = Process.Start(start)!;
        // Blocks until the child prints its first line, which must name a path under root. This
        // confirms the socket lives in this test's folder before the engine is built.
        Assert.StartsWith("listening on " + root, ipc.StandardOutput.ReadLine());
        // The rest of stdout and stderr is drained in the background so the child does not stall
        // on a full pipe.
        _ = ipc.StandardOutput.ReadToEndAsync();
        _ = ipc.StandardError.ReadToEndAsync();
        Environment.SetEnvironmentVariable("CODEX_HOME", Home);
        var engine = new Engine(Data);
        engines.Add(engine);
        return engine;
    }

    /// <summary>
    /// Throws unless exactly one row in the snapshot's tasks array has this id, so a missing or
    /// duplicated session fails right here.
    /// </summary>
    static JsonObject Row(Engine engine, string id) =>
        engine.Snapshot()["tasks"]!.AsArray().OfType<JsonObject>().Single(t => JsonHelper.GetString(t, "id") == id);

    /// <summary>
    /// Polls at most 60 rounds, 200 ms apart, which is roughly 12 seconds plus the work each round
    /// does. Each round calls Tick, awaits PollControl, re-reads the row and returns it once done
    /// accepts it. On timeout, the last row's JSON becomes the exception message.
    /// </summary>
    static async Task<JsonObject> Until(Engine engine, string id, Func<JsonObject, bool> done)
    {
        for (var i = 0; i < 60; i++)
        {
            engine.Tick();
            await engine.PollControl(CancellationToken.None);
            var task = Row(engine, id);
            if (done(task)) return task;
            await Task.Delay(200);
        }
        throw new TimeoutException(Row(engine, id).ToJsonString());
    }

    /// <summary>
    /// Adds session_id and expires_at from the current control state, plus a fresh operation_id so
    /// every call is a distinct operation. It mutates values and returns the same object.
    /// </summary>
    static JsonObject Body(JsonObject control, JsonObject values)
    {
        values["session_id"] = JsonHelper.GetString(control, "session_id");
        values["expires_at"] = JsonHelper.GetNumber(control, "expires_at");
        values["operation_id"] = Guid.NewGuid().ToString("D");
        return values;
    }

    [Fact]
    public async Task AnswersAWaitingQuestionNativelyAndResolvesItsReminder()
    {
        var engine = Start();
        engine.Tick();
        engine.Detail(Waiting);
        // Waits for three conditions together: control ready, exactly one pending request, and a
        // runtime count of two native followers.
        var task = await Until(engine, Waiting, t => JsonHelper.GetBool(t["control"], "ready") && t["control"]!["pending"]!.AsArray().Count == 1
            && JsonHelper.GetNumber(engine.Snapshot()["runtime"]!["native_reminders"], "native_followers") == 2);
        Assert.Equal(("waiting", "native"), (JsonHelper.GetString(task, "status"), JsonHelper.GetString(task["control"], "transport")));
        // The reminder is the single input-kind event for this session. The end of the test
        // expects this same event id to change from active to resolved.
        var reminder = engine.Snapshot()["events"]!.AsArray().Single(e => JsonHelper.GetString(e, "session_id") == Waiting && JsonHelper.GetString(e, "kind") == "input");
        Assert.Equal("active", JsonHelper.GetString(reminder, "status"));

        // The answer echoes the pending request's turn, item and request ids. request_id is
        // deep-cloned because a JsonNode can belong to only one parent.
        var pending = task["control"]!["pending"]![0]!;
        await engine.Control(Waiting, "answer", Body(task["control"]!.AsObject(), new JsonObject
        {
            ["turn_id"] = JsonHelper.GetString(pending, "turn_id"), ["item_id"] = JsonHelper.GetString(pending, "item_id"),
            ["request_id"] = pending["request_id"]!.DeepClone(), ["answers"] = new JsonObject { ["q1"] = new JsonArray("是") }
        }));
        // Matching on the reminder's event id, not the session, means no other event for this
        // session can satisfy the wait.
        await Until(engine, Waiting, _ => engine.Snapshot()["events"]!.AsArray().Any(e =>
            JsonHelper.GetString(e, "id") == JsonHelper.GetString(reminder, "id") && JsonHelper.GetString(e, "status") == "resolved"));
    }

    [Fact]
    public async Task SendsToAnIdleSessionAndInterruptsARunningTurn()
    {
        var engine = Start();
        engine.Tick();
        engine.Detail(CodexStub.TestThread);
        engine.Detail(Running);
        await Until(engine, CodexStub.TestThread, t => JsonHelper.GetBool(t["control"], "ready"));
        // The send reports queued over the native transport. Its id is then used to read the
        // stored message record until that record says answered.
        var sent = await engine.Send(CodexStub.TestThread, "再导出一次");
        Assert.Equal(("queued", "native"), (JsonHelper.GetString(sent, "status"), JsonHelper.GetString(sent, "transport")));
        await Until(engine, CodexStub.TestThread, _ => JsonHelper.GetString(engine.Store.MessageRecord(JsonHelper.GetString(sent, "id")), "status") == "answered");

        // The interrupt has to carry a turn id, so this waits until the control state names an
        // active turn.
        var running = await Until(engine, Running, t => JsonHelper.GetString(t["control"], "active_turn_id") != "");
        await engine.Control(Running, "interrupt", Body(running["control"]!.AsObject(),
            new JsonObject { ["turn_id"] = JsonHelper.GetString(running["control"], "active_turn_id") }));
        await Until(engine, Running, t => JsonHelper.GetString(t, "status") == "interrupted");
    }

    [Fact]
    public async Task WhenTheDesktopStopsControlRetriesAndUnconfirmedOperationsStayUnknown()
    {
        var engine = Start();
        engine.Tick();
        engine.Detail(CodexStub.TestThread);
        await Until(engine, CodexStub.TestThread, t => JsonHelper.GetBool(t["control"], "ready"));
        var sent = await engine.Send(CodexStub.TestThread, "导出前先备份");
        // Kills the desktop process right after the send, with no Tick or PollControl in between.
        StopIpc();
        var control = (await Until(engine, CodexStub.TestThread, t => JsonHelper.GetString(t["control"], "phase") == "retry"))["control"]!;
        Assert.False(JsonHelper.GetBool(control, "ready"));
        Assert.True(JsonHelper.GetNumber(control, "retry_in_seconds") > 0);
        // The send's id is also its operation id. With the desktop gone, that operation is
        // reported as unknown with the no-replay reason.
        var operation = control["operations"]!.AsArray().Single(o => JsonHelper.GetString(o, "operation_id") == JsonHelper.GetString(sent, "id"));
        Assert.Equal(("unknown", "desktop_disconnected_no_replay"), (JsonHelper.GetString(operation, "status"), JsonHelper.GetString(operation, "reason")));
    }

    [Fact]
    public void PatchesAddReplaceAndRemoveAndRefuseWhatDoesNotFit()
    {
        var state = JsonNode.Parse("""{"id":"c","turns":[{"status":"inProgress"}],"requests":[1,2],"title":"a"}""")!.AsObject();
        JsonArray Ops(string json) => JsonNode.Parse(json)!.AsArray();
        // Traced in order: turns[0].status becomes completed, and a second turn is added at index
        // 1, which equals the array length. requests [1,2] loses index 0 and leaves [2], title is
        // removed and cwd is added.
        var result = NativeSyncClient.ApplyPatches(state, Ops("""
            [{"op":"replace","path":["turns",0,"status"],"value":"completed"},{"op":"add","path":["turns",1],"value":{"status":"inProgress"}},
             {"op":"remove","path":["requests",0]},{"op":"remove","path":["title"]},{"op":"add","path":["cwd"],"value":"/w"}]
            """));
        Assert.Equal("""{"id":"c","turns":[{"status":"completed"},{"status":"inProgress"}],"requests":[2],"cwd":"/w"}""", result.ToJsonString());
        // The input still has its title, so ApplyPatches returns a changed copy and leaves state
        // as it was.
        Assert.Equal("a", JsonHelper.GetString(state, "title"));
        // Each of these must throw: replacing or removing an absent key, removing index 2 or
        // adding at index 3 of the two-item requests array, an unknown op, an empty path, a path
        // through an absent parent, the __proto__ key, changing id, and an op that is not an
        // object.
        foreach (var bad in new[]
        {
            """[{"op":"replace","path":["missing"],"value":1}]""", """[{"op":"remove","path":["missing"]}]""",
            """[{"op":"remove","path":["requests",2]}]""", """[{"op":"add","path":["requests",3],"value":1}]""",
            """[{"op":"move","path":["title"]}]""", """[{"op":"add","path":[],"value":1}]""", """[{"op":"add","path":["none","x"],"value":1}]""",
            """[{"op":"add","path":["__proto__"],"value":1}]""", """[{"op":"replace","path":["id"],"value":"other"}]""", """[1]"""
        })
            Assert.Throws<ArgumentException>(() => NativeSyncClient.ApplyPatches(state, Ops(bad)));
    }

    [Fact]
    public void ConversationStateAndRequestsMustHaveTheShapeTheClientReads()
    {
        const string thread = CodexStub.TestThread;
        // Builds a state with the three fields every case shares, appends extra, and checks it
        // against the expected thread. The id argument changes only the state's own id.
        void Check(string extra, string id = thread) => NativeSyncCompatibility.RequireState(JsonNode.Parse(
            "{\"id\":\"" + id + "\",\"currentPermissions\":{},\"threadRuntimeStatus\":{\"type\":\"idle\"}" + extra + "}")!.AsObject(), thread);
        // Both accepted shapes: a turns array whose requests may use number or string ids, or a
        // turnHistory whose history has entitiesByKey and islands holding entries arrays.
        Check(""","turns":[],"requests":[{"id":7,"method":"m","params":{}},{"id":"x","method":"m","params":{}}]""");
        Check(""","turnHistory":{"history":{"entitiesByKey":{},"islands":[{"entries":[]}]}}""");
        // Refused states: no turn data at all, turns as an object, a turn that is not an object,
        // and a history with empty islands and no entitiesByKey.
        foreach (var bad in new[] { "", ""","turns":{}""", ""","turns":[1]""", ""","turnHistory":{"history":{"islands":[]}}""" })
            Assert.Equal("native_state_schema_incompatible", Assert.Throws<ArgumentException>(() => Check(bad)).Message);
        // A well-formed state is still refused when its id is not the expected thread.
        Assert.Equal("native_state_schema_incompatible", Assert.Throws<ArgumentException>(() => Check(""","turns":[]""", Guid.NewGuid().ToString())).Message);
        // Refused requests: one missing method, an object id, one missing params, and a bare
        // number.
        foreach (var bad in new[] { """{"id":7,"params":{}}""", """{"id":{},"method":"m","params":{}}""", """{"id":7,"method":"m"}""", "3" })
            Assert.Equal("native_request_schema_incompatible", Assert.Throws<ArgumentException>(() => Check(""","turns":[],"requests":[""" + bad + "]")).Message);
    }

    [Fact]
    public async Task FramesAreLengthPrefixedAndBounded()
    {
        var stream = new MemoryStream();
        await NativeSyncClient.WriteFrame(stream, new JsonObject { ["type"] = "ping" }, default);
        // The prefix is the body length as a little-endian 32-bit count. {"type":"ping"} written
        // compactly is 15 UTF-8 bytes.
        Assert.Equal(15u, BinaryPrimitives.ReadUInt32LittleEndian(stream.ToArray()));
        stream.Position = 0;
        Assert.Equal("ping", JsonHelper.GetString(await NativeSyncClient.ReadFrame(stream, default), "type"));
        // Both 0 and one past MaximumFrameBytes are refused, so valid lengths run from 1 to the
        // maximum. Only the first 4 of the 8 header bytes carry the length.
        foreach (var length in new uint[] { 0, NativeSyncClient.MaximumFrameBytes + 1 })
        {
            var header = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(header, length);
            Assert.Equal("invalid_native_frame_length", (await Assert.ThrowsAsync<IOException>(() => NativeSyncClient.ReadFrame(new MemoryStream(header), default))).Message);
        }
        // A length of 2 followed by the body [] is framed correctly but holds an array, and a
        // frame must hold a JSON object.
        var array = new MemoryStream([2, 0, 0, 0, (byte)'[', (byte)']']);
        Assert.Equal("invalid_native_frame_object", (await Assert.ThrowsAsync<IOException>(() => NativeSyncClient.ReadFrame(array, default))).Message);
    }

    [Fact]
    public void TheGateRefusesAnswersAndApprovalsThatDoNotMatchTheOpenRequest()
    {
        const string thread = CodexStub.TestThread;
        var now = 100.0;
        // The clock closes over now, so the test moves time by changing that local.
        var gate = new DesktopControlGate(thread, () => now);
        // The gate is brought up in this order: connect, initialize, natively resume this thread
        // with its model and approval settings, then observe turn t, which the requests below
        // refer to.
        gate.Connected();
        gate.Initialized();
        gate.NativeResume(new JsonObject { ["thread"] = new JsonObject { ["id"] = thread }, ["model"] = "m", ["sandbox"] = new JsonObject(), ["approvalPolicy"] = "on-request", ["approvalsReviewer"] = "user" });
        gate.Observe(new JsonObject { ["method"] = "turn/started", ["params"] = new JsonObject { ["threadId"] = thread, ["turn"] = new JsonObject { ["id"] = "t" } } });
        void Ask(int id, string method, string extra) => gate.Observe(JsonNode.Parse($$$"""{"id":{{{id}}},"method":"{{{method}}}","params":{"threadId":"{{{thread}}}","turnId":"t","itemId":"i{{{id}}}"{{{extra}}}}}""")!.AsObject());
        // Request 1 is a question with options yes and no. Request 2 is a command approval listing
        // only decline. Request 3 is a permissions approval with no listed decisions. Request 4 is
        // a secret question with id s and a 1000 ms auto-resolution.
        Ask(1, "item/tool/requestUserInput", ""","questions":[{"id":"q","question":"?","options":[{"label":"yes"},{"label":"no"}]}]""");
        Ask(2, "item/commandExecution/requestApproval", ""","availableDecisions":["decline"]""");
        Ask(3, "item/permissions/requestApproval", "");
        Ask(4, "item/tool/requestUserInput", ""","questions":[{"id":"s","question":"key?","isSecret":true}],"autoResolutionMs":1000""");
        JsonObject Body(int id, string turn = "t", string? item = null) => new() { ["thread_id"] = thread, ["turn_id"] = turn, ["request_id"] = id, ["item_id"] = item ?? "i" + id };
        JsonObject Answer(string value, JsonObject? body = null) { body ??= Body(1); body["answers"] = new JsonObject { ["q"] = new JsonArray(value) }; return body; }
        JsonObject Decide(string decision, int id) { var body = Body(id); body["decision"] = decision; return body; }

        // Refused answers: an option that was not offered, the wrong turn, the wrong item,
        // answering approval request 2, answering secret request 4 with key q, and a body with no
        // answers.
        foreach (var refused in new[] { Answer("maybe"), Answer("yes", Body(1, "other")), Answer("yes", Body(1, item: "i9")), Answer("yes", Body(2)), Answer("yes", Body(4)), Body(1) })
            Assert.Throws<ArgumentException>(() => gate.Answer(refused));
        // Refused decisions: accept or acceptForSession where only decline is listed, accept on
        // the permissions request, and a decision on question request 1.
        foreach (var refused in new[] { Decide("accept", 2), Decide("acceptForSession", 2), Decide("accept", 3), Decide("decline", 1) })
            Assert.Throws<ArgumentException>(() => gate.Approve(refused));
        // A valid answer comes back under result.answers.q.answers. The request is then closed, so
        // sending the same answer again is refused.
        Assert.Equal("yes", gate.Answer(Answer("yes"))["result"]!["answers"]!["q"]!["answers"]![0]!.ToString());
        Assert.Throws<ArgumentException>(() => gate.Answer(Answer("yes")));
        Assert.Equal("decline", JsonHelper.GetString(gate.Approve(Decide("decline", 2))["result"], "decision"));
        // Moves the clock from 100 to 102, which is past request 4's 1000 ms window if the clock
        // counts seconds.
        now += 2;
        Assert.Throws<ArgumentException>(() => gate.Answer(Answer("x", Body(4))));
    }

    [Fact]
    public void AccessRefusesActionsOnceTheSourceAccountChanges()
    {
        const string thread = CodexStub.TestThread;
        var account = "a";
        // The lookup builds its record from the current account each time it runs, so changing
        // that local acts as the source account switching.
        var access = new NativeConversationAccess(id => new JsonObject
        {
            ["thread_id"] = id, ["source_key"] = NativeConversationAccess.Key("home"), ["account_key"] = NativeConversationAccess.Key(account)
        }, () => true);
        // Two actions on the same account give the same scope_key, and passing that key back is
        // accepted.
        var scope = JsonHelper.GetString(access.Require(thread, "answer"), "scope_key");
        Assert.Equal(scope, JsonHelper.GetString(access.Require(thread, "send", scope), "scope_key"));
        account = "b";
        // After the switch, the old scope is refused, while a call without a scope gets a new,
        // different key.
        Assert.Throws<ArgumentException>(() => access.Require(thread, "send", scope));
        Assert.NotEqual(scope, JsonHelper.GetString(access.Require(thread, "send"), "scope_key"));
        // The delete action is refused no matter which account is current.
        Assert.Throws<ArgumentException>(() => access.Require(thread, "delete"));
    }
}
