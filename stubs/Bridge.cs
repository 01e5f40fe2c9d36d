// Stand-in for the experimental Codex desktop bridge: a loopback HTTP server for the one bridged session
// that writes DATA/experimental-bridge/connection.json, follows that session in the Codex stand-in's history
// (running turn, open request_user_input question), reports it in /control/state (control_format 2) and
// takes answer / approval / interrupt / send as DesktopBridgeClient and DesktopQueue post them, writing what
// happens back into the history. `POST /stub/approval {command, reason}` raises an approval in the running turn.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Reminder.Core;

static class BridgeStub
{
    public static async Task<int> Run(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: bridge <DATA_DIR> <CODEX_HOME> [port]");
            return 2;
        }
        using var bridge = new BridgeServer(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 0);
        Console.WriteLine($"bridge for {CodexStub.TestThread} on {bridge.Url}");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
        return 0;
    }
}

sealed class BridgeServer : IDisposable
{
    const string Thread = CodexStub.TestThread;
    readonly string home, session = Guid.NewGuid().ToString("D"), token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    readonly HttpListener listener = new();
    readonly DesktopControlGate gate = new(Thread);
    readonly BridgeOperationLog log;
    readonly CancellationTokenSource stop = new();
    readonly object sync = new();
    readonly Queue<string> queued = new();
    (string Turn, double At, string Text) replying = ("", 0, "");
    string active = "";
    public string Url { get; }

    public BridgeServer(string dataDir, string codexHome, int port)
    {
        home = Path.GetFullPath(codexHome);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        var dir = Path.Combine(Path.GetFullPath(dataDir), "experimental-bridge");
        log = new(Path.Combine(dir, "bridge-operations.sqlite3"));
        log.BeginSession(session);
        // The gate serves only a resumed conversation; the stand-in has no model settings to report.
        gate.Connected(); gate.Initialized();
        gate.NativeResume(new() { ["thread"] = new JsonObject { ["id"] = Thread }, ["model"] = "stand-in", ["sandbox"] = new JsonObject(), ["approvalPolicy"] = "on-request", ["approvalsReviewer"] = "user" });
        lock (sync) Look();
        J.WriteAtomic(Path.Combine(dir, "connection.json"), new JsonObject { ["thread_id"] = Thread, ["port"] = port, ["control_token"] = token });
        _ = Follow();
        _ = Serve();
    }

    async Task Follow()
    {
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(300, stop.Token); lock (sync) Look(); }
            catch (OperationCanceledException) { }
            catch (Exception e) { Console.Error.WriteLine("history not followed: " + e.Message); }
        }
    }

    void Emit(string method, JsonObject parameters)
    {
        parameters["threadId"] = Thread;
        var frame = new JsonObject { ["method"] = method, ["params"] = parameters };
        gate.Observe(frame);
        log.Observe(session, frame);
    }

    // Reads the session's latest turn and open question, starts a queued message when idle, replies to it a moment later.
    void Look()
    {
        using var db = new SqliteConnection($"Data Source={Path.Combine(home, "thread_history_1.sqlite")};Mode=ReadOnly");
        db.Open();
        string Status(string turn) => J.S(Store.Query(db, "SELECT status FROM thread_turns WHERE thread_id=$0 AND turn_id=$1", Thread, turn).FirstOrDefault(), "status");
        if (active != "" && Status(active) is var ended and not "inProgress")
        {
            Emit("turn/completed", new() { ["turn"] = new JsonObject { ["id"] = active, ["status"] = ended } });
            active = "";
        }
        var latest = Store.Query(db, "SELECT turn_id,status FROM thread_turns WHERE thread_id=$0 ORDER BY rollout_ordinal DESC LIMIT 1", Thread).FirstOrDefault();
        if (J.S(latest, "status") == "inProgress" && J.S(latest, "turn_id") != active)
            Emit("turn/started", new() { ["turn"] = new JsonObject { ["id"] = active = J.S(latest, "turn_id") } });
        if (active == "")
        {
            if (queued.TryDequeue(out var text)) replying = (CodexStub.StartTurn(home, Thread, text), J.Now + 1.5, "已收到：" + text);
            return;
        }
        foreach (var row in Store.Query(db, "SELECT item_id,item_json FROM thread_items WHERE thread_id=$0 AND turn_id=$1 AND item_type='dynamicToolCall'", Thread, active))
            if (JsonNode.Parse(J.S(row, "item_json")) is { } item && J.S(item, "tool") == "request_user_input" && J.S(item, "status") == "inProgress")
                gate.Observe(new() { ["id"] = J.S(row, "item_id"), ["method"] = "item/tool/requestUserInput", ["params"] = new JsonObject {
                    ["threadId"] = Thread, ["turnId"] = active, ["itemId"] = J.S(row, "item_id"), ["questions"] = item["arguments"]?["questions"]?.DeepClone() } });
        if (replying.Turn == active && J.Now >= replying.At && gate.Snapshot()["pending"]!.AsArray().Count == 0)
            CodexStub.Finish(home, Thread, "completed", replying.Text);
    }

    async Task Serve()
    {
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            var (code, reply) = (200, (JsonNode?)null);
            try { lock (sync) reply = Handle(context.Request); }
            catch (Exception e) when (e is ArgumentException or System.Text.Json.JsonException) { (code, reply) = (400, new JsonObject { ["error"] = e.Message }); }
            catch (UnauthorizedAccessException) { (code, reply) = (401, new JsonObject { ["error"] = "bridge token and control format 2 required" }); }
            catch (KeyNotFoundException) { (code, reply) = (404, new JsonObject { ["error"] = "not found" }); }
            catch (Exception e) { (code, reply) = (500, new JsonObject { ["error"] = e.Message }); }
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.Close(System.Text.Encoding.UTF8.GetBytes(reply!.ToJsonString(J.Options)), false);
        }
    }

    JsonObject Handle(HttpListenerRequest request)
    {
        if (request.Headers["Authorization"] != "Bearer " + token || request.Headers["X-Reminder-Control-Format"] != "2") throw new UnauthorizedAccessException();
        var path = request.Url!.AbsolutePath.Trim('/').Split('/');
        JsonObject Body() => JsonNode.Parse(request.InputStream) as JsonObject ?? throw new ArgumentException("JSON object expected");
        Look();
        return (request.HttpMethod, path) switch
        {
            ("GET", ["control", "state"]) => State(),
            ("GET", ["control", "operations", var id]) => log.Get(id),
            ("POST", ["control", var thread, var action]) => Control(thread, action, Body()),
            ("POST", ["stub", "approval"]) => Approval(Body()),
            _ => throw new KeyNotFoundException()
        };
    }

    JsonObject State()
    {
        var state = gate.Snapshot();
        state["control_format"] = 2;
        state["session_id"] = session;
        state["expires_at"] = J.Now + 60;
        state["operations"] = log.Recent();
        return state;
    }

    JsonObject Control(string thread, string action, JsonObject body)
    {
        if (thread != Thread) throw new ArgumentException("only the bridged test session can be controlled");
        if (action == "send")
        {
            var text = J.S(body, "text");
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("empty message");
            queued.Enqueue(text);
            Look();
            return new() { ["thread_id"] = Thread, ["status"] = "queued", ["queued_message_id"] = Guid.NewGuid().ToString("D") };
        }
        if (J.S(body, "session_id") != session || J.N(body, "expires_at") < J.Now) throw new ArgumentException("bridge session changed or the request expired");
        body["thread_id"] = thread;
        var (record, fresh) = log.Reserve(session, action, body);
        var id = J.S(record, "operation_id");
        if (fresh)
        {
            log.Transition(id, "dispatching", "bridge_dispatching", "reserved");
            JsonNode? resolved = null;
            try
            {
                switch (action)
                {
                    case "answer":
                        var answer = gate.Answer(body);
                        var answered = string.Join("\n", answer["result"]!["answers"]!.AsObject().Select(a => a.Value!["answers"]![0]!.GetValue<string>()));
                        CodexStub.Answer(home, Thread, answered);
                        replying = (active, J.Now + 1.5, "按你的回答继续：" + answered);
                        resolved = answer["id"];
                        break;
                    case "approval":
                        var asked = gate.Snapshot()["pending"]!.AsArray().FirstOrDefault(p => p!["request_id"]?.ToJsonString() == body["request_id"]?.ToJsonString());
                        resolved = gate.Approve(body)["id"];
                        if (CodexStub.Decide(home, Thread, active, J.S(asked, "item_id"), J.S(asked, "command"), J.S(body, "decision")) is { } reply)
                            replying = (active, J.Now + 1.5, reply);
                        break;
                    case "interrupt":
                        gate.Interrupt(body);
                        CodexStub.Finish(home, Thread, "interrupted", null);
                        break;
                    default: throw new ArgumentException("unsupported bridge action");
                }
            }
            catch (ArgumentException) { log.Transition(id, "rejected", "bridge_refused", "dispatching"); throw; }
            log.Transition(id, "rpc_accepted", "written_to_codex", "dispatching");
            if (resolved != null) Emit("serverRequest/resolved", new() { ["requestId"] = resolved.DeepClone() });
            Look();
        }
        var result = log.Get(id);
        result["operations"] = new JsonObject { [id] = log.Get(id) };
        return result;
    }

    JsonObject Approval(JsonObject body)
    {
        if (active == "") throw new ArgumentException("no running turn to ask approval in");
        var item = "item-" + Guid.NewGuid().ToString("N")[..12];
        gate.Observe(new() { ["id"] = item, ["method"] = "item/commandExecution/requestApproval", ["params"] = new JsonObject {
            ["threadId"] = Thread, ["turnId"] = active, ["itemId"] = item, ["command"] = J.S(body, "command", "make"), ["reason"] = J.S(body, "reason") } });
        return State();
    }

    public void Dispose() { stop.Cancel(); listener.Close(); }
}
