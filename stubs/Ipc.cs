// Stand-in for the Codex desktop app's local IPC (the owner of its conversations), on Unix only:
// listens on <temp>/codex-ipc/ipc-<uid>.sock, answers initialize and thread-owner-discovery, streams the
// conversation state of a Codex stand-in session (snapshot, then patches as its history changes) to followers,
// and carries out their start-turn / submit-user-input / approval / interrupt requests by writing them into that
// CODEX_HOME's history. A line `approval <thread> <command>` on stdin raises a command approval in a running turn.
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Reminder.Core;

static class IpcStub
{
    public static async Task<int> Run(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: ipc <CODEX_HOME> [<thread>...]   (stdin: approval <thread> <command>)");
            return 2;
        }
        var uid = getuid();
        var path = Path.Combine(Path.GetTempPath(), "codex-ipc", uid == 0 ? "ipc.sock" : $"ipc-{uid}.sock");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Delete(path);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        var owner = new IpcOwner(Path.GetFullPath(args[0]), args[1..]);
        Console.WriteLine($"listening on {path} as owner {owner.Id}");
        _ = Task.Run(() => { for (string? line; (line = Console.ReadLine()) != null;) Console.WriteLine(owner.Command(line)); });
        await owner.Serve(listener, CancellationToken.None);
        return 0;
    }

    [DllImport("libc")] static extern uint getuid();
}

public sealed class IpcOwner(string home, string[] threads)
{
    sealed class Peer
    {
        public string Id = "";
        public readonly HashSet<string> Following = [];
        public readonly Channel<JsonObject> Out = Channel.CreateUnbounded<JsonObject>();
    }

    public string Id { get; } = Guid.NewGuid().ToString("D");
    readonly object sync = new();
    readonly List<Peer> peers = [];
    readonly Dictionary<string, (JsonObject State, long Revision)> published = [];
    readonly List<JsonObject> approvals = [];
    int approvalIds = 1000;
    CancellationToken stopping;

    public async Task Serve(Socket listener, CancellationToken token)
    {
        stopping = token;
        _ = Watch(token);
        while (!token.IsCancellationRequested)
            _ = Connection(await listener.AcceptAsync(token), token);
    }

    async Task Watch(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await Task.Delay(300, token);
            try { lock (sync) foreach (var thread in peers.SelectMany(p => p.Following).Distinct().ToArray()) Publish(thread); }
            catch (SqliteException ex) { Console.Error.WriteLine(ex.Message); }
        }
    }

    async Task Connection(Socket socket, CancellationToken token)
    {
        var peer = new Peer();
        await using var stream = new NetworkStream(socket, true);
        var writer = Task.Run(async () =>
        {
            await foreach (var frame in peer.Out.Reader.ReadAllAsync(token)) await NativeSyncClient.WriteFrame(stream, frame, token);
        }, token);
        lock (sync) peers.Add(peer);
        try
        {
            while (true)
            {
                var frame = await NativeSyncClient.ReadFrame(stream, token);
                lock (sync)
                {
                    if (JsonHelper.GetString(frame, "type") == "request") peer.Out.Writer.TryWrite(Handle(peer, frame));
                    else if (JsonHelper.GetString(frame, "method") == "thread-stream-following-changed" && JsonHelper.GetString(frame, "sourceClientId") == peer.Id)
                        Follow(peer, JsonHelper.GetString(frame["params"], "conversationId"), JsonHelper.GetBool(frame["params"], "following"));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or System.Text.Json.JsonException or SqliteException) { }
        finally
        {
            lock (sync) peers.Remove(peer);
            peer.Out.Writer.TryComplete();
            try { await writer; } catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        }
    }

    void Follow(Peer peer, string thread, bool following)
    {
        if (!following || !Owned(thread)) { peer.Following.Remove(thread); return; }
        Publish(thread);
        peer.Following.Add(thread);
        var (state, revision) = published[thread];
        peer.Out.Writer.TryWrite(Broadcast(peer, thread, new JsonObject
        { ["type"] = "snapshot", ["revision"] = revision, ["conversationState"] = state.DeepClone() }));
    }

    void Publish(string thread)
    {
        var current = State(thread);
        if (published.TryGetValue(thread, out var last) && JsonNode.DeepEquals(last.State, current)) return;
        var revision = last.State == null ? 0 : last.Revision + 1;
        published[thread] = (current, revision);
        if (last.State == null) return;
        var patches = new JsonArray();
        Diff(last.State, current, [], patches);
        foreach (var peer in peers.Where(p => p.Following.Contains(thread)))
            peer.Out.Writer.TryWrite(Broadcast(peer, thread, new JsonObject
            { ["type"] = "patches", ["baseRevision"] = last.Revision, ["revision"] = revision, ["patches"] = patches.DeepClone() }));
    }

    JsonObject Broadcast(Peer peer, string thread, JsonObject change) => new()
    {
        ["type"] = "broadcast", ["method"] = "thread-stream-state-changed", ["sourceClientId"] = Id,
        ["targetClientIds"] = new JsonArray(peer.Id), ["version"] = 11,
        ["params"] = new JsonObject { ["hostId"] = "local", ["conversationId"] = thread, ["change"] = change }
    };

    static void Diff(JsonNode? before, JsonNode? after, JsonArray path, JsonArray patches)
    {
        JsonArray At(JsonNode key) { var result = (JsonArray)path.DeepClone(); result.Add(key); return result; }
        if (before is JsonObject a && after is JsonObject b)
        {
            foreach (var key in a.Where(p => !b.ContainsKey(p.Key)).Select(p => p.Key).ToArray())
                patches.Add(new JsonObject { ["op"] = "remove", ["path"] = At(key) });
            foreach (var (key, value) in b)
                if (!a.ContainsKey(key)) patches.Add(new JsonObject { ["op"] = "add", ["path"] = At(key), ["value"] = value?.DeepClone() });
                else Diff(a[key], value, At(key), patches);
        }
        else if (before is JsonArray x && after is JsonArray y)
        {
            for (var i = 0; i < Math.Min(x.Count, y.Count); i++) Diff(x[i], y[i], At(i), patches);
            for (var i = x.Count - 1; i >= y.Count; i--) patches.Add(new JsonObject { ["op"] = "remove", ["path"] = At(i) });
            for (var i = x.Count; i < y.Count; i++) patches.Add(new JsonObject { ["op"] = "add", ["path"] = At(i), ["value"] = y[i]?.DeepClone() });
        }
        else if (!JsonNode.DeepEquals(before, after))
            patches.Add(new JsonObject { ["op"] = "replace", ["path"] = path.DeepClone(), ["value"] = after?.DeepClone() });
    }

    JsonObject Handle(Peer peer, JsonObject frame)
    {
        var method = JsonHelper.GetString(frame, "method");
        var p = frame["params"] as JsonObject ?? [];
        var thread = JsonHelper.GetString(p, "conversationId");
        JsonObject Reply(string handler, JsonObject result) => new()
        {
            ["type"] = "response", ["requestId"] = JsonHelper.GetString(frame, "requestId"), ["resultType"] = "success",
            ["method"] = method, ["handledByClientId"] = handler, ["result"] = result
        };
        JsonObject Error(string error) => new()
        { ["type"] = "response", ["requestId"] = JsonHelper.GetString(frame, "requestId"), ["resultType"] = "error", ["error"] = error };
        var version = method switch { "initialize" => 0, "thread-follower-interrupt-turn" => 4, "thread-follower-start-turn" => 2, _ => 1 };
        if (JsonHelper.GetNumber(frame, "version", -1) != version) return Error("request-version-mismatch");
        if (method == "initialize")
        {
            peer.Id = Guid.NewGuid().ToString("D");
            return Reply(peer.Id, new JsonObject { ["clientId"] = peer.Id });
        }
        if (peer.Id == "" || JsonHelper.GetString(frame, "sourceClientId") != peer.Id) return Error("client-not-initialized");
        if (!Owned(thread)) return Error("no-client-found");
        if (method == "thread-owner-discovery") return Reply(Id, []);
        if (JsonHelper.GetString(frame, "targetClientId") != Id) return Error("no-client-found");
        try
        {
            var result = Act(method, thread, p);
            Console.WriteLine($"{method} {thread} -> {result.ToJsonString(JsonHelper.Options)}");
            Publish(thread);
            return Reply(Id, result);
        }
        catch (ArgumentException ex) { return Error(ex.Message); }
    }

    JsonObject Act(string method, string thread, JsonObject p)
    {
        var state = State(thread);
        var active = (state["turns"] as JsonArray)!.OfType<JsonObject>().LastOrDefault(t => JsonHelper.GetString(t, "status") == "inProgress");
        var turn = JsonHelper.GetString(active, "turnId");
        JsonObject Request(string kind) => (state["requests"] as JsonArray)!.OfType<JsonObject>().FirstOrDefault(r =>
            JsonHelper.GetString(r, "method") == kind && r["id"]?.ToJsonString() == p["requestId"]?.ToJsonString())
            ?? throw new ArgumentException("request-not-found");
        switch (method)
        {
            case "thread-follower-start-turn":
                var text = string.Join("\n", (p["turnStart"]?["request"]?["input"] as JsonArray ?? []).Where(i => JsonHelper.GetString(i, "type") == "text").Select(i => JsonHelper.GetString(i, "text")));
                if (active != null) throw new ArgumentException("thread-busy");
                if (JsonHelper.GetString(p["turnStart"]?["request"], "threadId") != thread || text == "") throw new ArgumentException("invalid-turn-start");
                turn = CodexStub.StartTurn(home, thread, text);
                Continue(thread, turn, "已收到：" + text);
                return new JsonObject { ["turnId"] = turn };
            case "thread-follower-submit-user-input":
                Request("item/tool/requestUserInput");
                var answer = string.Join("; ", (p["response"]?["answers"] as JsonObject ?? []).SelectMany(a => (a.Value?["answers"] as JsonArray ?? []).Select(v => v?.ToString())));
                if (answer == "") throw new ArgumentException("empty-answer");
                CodexStub.Answer(home, thread, answer);
                Continue(thread, turn, "按你的回答继续：" + answer);
                return [];
            case "thread-follower-command-approval-decision":
                var approval = Request("item/commandExecution/requestApproval");
                var decision = JsonHelper.GetString(p, "decision");
                if (decision is not ("accept" or "decline" or "cancel")) throw new ArgumentException("invalid-decision");
                approvals.RemoveAll(a => a["id"]?.ToJsonString() == approval["id"]?.ToJsonString());
                if (CodexStub.Decide(home, thread, turn, JsonHelper.GetString(approval["params"], "itemId"), JsonHelper.GetString(approval["params"], "command"), decision) is { } reply)
                    Continue(thread, turn, reply);
                return [];
            case "thread-follower-interrupt-turn":
                if (active == null || JsonHelper.GetString(p, "expectedTurnId") != turn) throw new ArgumentException("turn-not-active");
                CodexStub.Finish(home, thread, "interrupted", null);
                return new JsonObject { ["interruptedTurnId"] = turn };
            default:
                throw new ArgumentException("no-handler-for-request");
        }
    }

    // After a follower's action the turn goes on and, while nothing else is asked, ends with a reply.
    void Continue(string thread, string turn, string reply) => _ = Task.Delay(1500, stopping).ContinueWith(_ =>
    {
        lock (sync)
        {
            var state = State(thread);
            if ((state["requests"] as JsonArray)!.Count == 0 && (state["turns"] as JsonArray)!.OfType<JsonObject>()
                .Any(t => JsonHelper.GetString(t, "turnId") == turn && JsonHelper.GetString(t, "status") == "inProgress"))
                CodexStub.Finish(home, thread, "completed", reply);
        }
    }, TaskContinuationOptions.OnlyOnRanToCompletion);

    public string Command(string line)
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || parts[0] != "approval") return "usage: approval <thread> <command>";
        lock (sync)
        {
            if (!Owned(parts[1])) return "unknown thread " + parts[1];
            var turn = (State(parts[1])["turns"] as JsonArray)!.OfType<JsonObject>().LastOrDefault(t => JsonHelper.GetString(t, "status") == "inProgress");
            if (turn == null) return "no running turn in " + parts[1];
            var request = new JsonObject
            {
                ["id"] = ++approvalIds, ["method"] = "item/commandExecution/requestApproval",
                ["params"] = new JsonObject
                {
                    ["threadId"] = parts[1], ["turnId"] = JsonHelper.GetString(turn, "turnId"), ["itemId"] = "item-" + Guid.NewGuid().ToString("N")[..12],
                    ["command"] = parts[2], ["reason"] = "需要执行命令", ["availableDecisions"] = new JsonArray("accept", "decline", "cancel")
                }
            };
            approvals.Add(request);
            return "approval requested: " + request.ToJsonString(JsonHelper.Options);
        }
    }

    bool Owned(string thread)
    {
        if (!Guid.TryParseExact(thread, "D", out _) || threads.Length > 0 && !threads.Contains(thread)) return false;
        using var state = Open("state_5.sqlite");
        return Store.Query(state, "SELECT 1 FROM threads WHERE id=$0", thread).Count > 0;
    }

    SqliteConnection Open(string name)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(home, name), Mode = SqliteOpenMode.ReadWrite }.ToString());
        db.Open();
        return db;
    }

    JsonObject State(string thread)
    {
        using var state = Open("state_5.sqlite");
        using var history = Open("thread_history_1.sqlite");
        var row = Store.Query(state, "SELECT title,cwd FROM threads WHERE id=$0", thread).Single();
        var turns = Store.Query(history, "SELECT turn_id,status,started_at,completed_at FROM thread_turns WHERE thread_id=$0 ORDER BY rollout_ordinal", thread)
            .Select(t => new JsonObject
            {
                ["turnId"] = JsonHelper.GetString(t, "turn_id"), ["status"] = JsonHelper.GetString(t, "status"),
                ["turnStartedAtMs"] = JsonHelper.GetNumber(t, "started_at") * 1000,
                ["durationMs"] = JsonHelper.GetNumber(t, "completed_at") > 0 ? (JsonHelper.GetNumber(t, "completed_at") - JsonHelper.GetNumber(t, "started_at")) * 1000 : null
            }).ToArray();
        var active = JsonHelper.GetString(turns.LastOrDefault(t => JsonHelper.GetString(t, "status") == "inProgress"), "turnId");
        var requests = new JsonArray();
        foreach (var item in Store.Query(history, "SELECT item_id,item_json FROM thread_items WHERE thread_id=$0 AND turn_id=$1 AND item_type='dynamicToolCall' ORDER BY rollout_ordinal", thread, active))
        {
            var node = JsonNode.Parse(JsonHelper.GetString(item, "item_json"));
            if (JsonHelper.GetString(node, "tool") == "request_user_input" && JsonHelper.GetString(node, "status") == "inProgress")
                requests.Add(new JsonObject
                {
                    ["id"] = JsonHelper.GetString(item, "item_id"), ["method"] = "item/tool/requestUserInput",
                    ["params"] = new JsonObject
                    {
                        ["threadId"] = thread, ["turnId"] = active, ["itemId"] = JsonHelper.GetString(item, "item_id"),
                        ["questions"] = node!["arguments"]?["questions"]?.DeepClone()
                    }
                });
        }
        foreach (var approval in approvals.Where(a => JsonHelper.GetString(a["params"], "threadId") == thread && JsonHelper.GetString(a["params"], "turnId") == active))
            requests.Add(approval.DeepClone());
        return new JsonObject
        {
            ["id"] = thread, ["title"] = JsonHelper.GetString(row, "title"), ["cwd"] = JsonHelper.GetString(row, "cwd"), ["sessionId"] = thread,
            ["latestModel"] = "codex-stand-in", ["latestReasoningEffort"] = "medium",
            ["currentPermissions"] = new JsonObject
            {
                ["approvalPolicy"] = "on-request", ["approvalsReviewer"] = "user",
                ["sandboxPolicy"] = new JsonObject { ["type"] = "workspaceWrite", ["networkAccess"] = false }
            },
            ["latestCollaborationMode"] = new JsonObject { ["mode"] = "default" },
            ["threadRuntimeStatus"] = new JsonObject { ["type"] = active == "" ? "idle" : "active" },
            ["turns"] = new JsonArray([.. turns]), ["requests"] = requests
        };
    }
}
