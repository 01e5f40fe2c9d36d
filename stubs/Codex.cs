// Stand-in for OpenAI Codex itself: lays out a CODEX_HOME the way Codex keeps its local sessions
// (state_5.sqlite threads, thread_history_1.sqlite turns and items) and moves a session on
// (a new turn, a request_user_input question and its answer, a completion) while the host runs.
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Reminder.Core;

static class CodexStub
{
    public const string TestThread = DesktopBridgeClient.TestThread;
    public const string Account = "acct-local-1";
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGNwaDgARAwQCgAoDgYBQzpj2gAAAABJRU5ErkJggg==");

    public static int Run(string[] args)
    {
        if (args.Length < 2) return Usage();
        var home = Path.GetFullPath(args[1]);
        string Arg(int i) => args.Length > i ? args[i] : throw new ArgumentException("missing argument " + i);
        switch (args[0])
        {
            case "init": Init(home); foreach (var row in Threads(home)) Console.WriteLine(row); return 0;
            case "turn": Console.WriteLine(StartTurn(home, Arg(2), Arg(3))); return 0;
            case "ask": Ask(home, Arg(2), Arg(3)); return 0;
            case "answer": Answer(home, Arg(2), Arg(3)); return 0;
            case "finish": Finish(home, Arg(2), Arg(3), args.Length > 4 ? args[4] : null); return 0;
            default: return Usage();
        }
    }

    static int Usage()
    {
        Console.Error.WriteLine("usage: codex init <home> | turn <home> <thread> <text> | ask <home> <thread> <question> | answer <home> <thread> <text> | finish <home> <thread> completed|failed|interrupted [reply]");
        return 2;
    }

    static SqliteConnection Open(string home, string name)
    {
        Directory.CreateDirectory(home);
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(home, name) }.ToString());
        db.Open();
        return db;
    }

    public static void Init(string home)
    {
        using (var state = Open(home, "state_5.sqlite"))
            Store.Execute(state, "CREATE TABLE IF NOT EXISTS threads (id TEXT PRIMARY KEY, title TEXT, cwd TEXT, updated_at REAL, created_at REAL, creator_account_id TEXT, archived INTEGER NOT NULL DEFAULT 0, thread_source TEXT NOT NULL DEFAULT 'user')");
        using (var history = Open(home, "thread_history_1.sqlite"))
            Store.Execute(history, "CREATE TABLE IF NOT EXISTS thread_turns (thread_id TEXT, turn_id TEXT, status TEXT, started_at REAL, completed_at REAL, rollout_ordinal INTEGER, PRIMARY KEY (thread_id, turn_id));"
                + "CREATE TABLE IF NOT EXISTS thread_items (thread_id TEXT, turn_id TEXT, item_id TEXT, item_type TEXT, item_json TEXT, rollout_ordinal INTEGER, PRIMARY KEY (thread_id, rollout_ordinal))");
        var image = Path.Combine(home, "attachments", "screenshot.png");
        Directory.CreateDirectory(Path.GetDirectoryName(image)!);
        File.WriteAllBytes(image, Png);

        Thread(home, TestThread, "修复订单导出", "/work/projects/orders");
        StartTurn(home, TestThread, "请检查订单导出为什么少了一列", image);
        Item(home, TestThread, new() { ["type"] = "agentMessage", ["text"] = "先看一下导出代码。", ["phase"] = "commentary" });
        Item(home, TestThread, new() { ["type"] = "commandExecution", ["command"] = "grep -n columns export.py", ["aggregatedOutput"] = "12: columns = ['id', 'total']", ["status"] = "completed" });
        Finish(home, TestThread, "completed", "**已修复**：导出补上了 `status` 列。");

        var running = "0b6c1f52-3d1e-4c8a-9f21-6a0d5e7b2c11";
        Thread(home, running, "整理发布说明", "/work/projects/release");
        StartTurn(home, running, "列出本周的全部提交");
        for (var i = 1; i <= 70; i++)
            Item(home, running, new() { ["type"] = "commandExecution", ["command"] = $"git show --stat HEAD~{i}", ["aggregatedOutput"] = $"commit {i}", ["status"] = "completed" });
        Finish(home, running, "completed", "本周共有 70 个提交。");
        StartTurn(home, running, "把这周的改动整理成发布说明");
        Item(home, running, new() { ["type"] = "agentMessage", ["text"] = "正在汇总提交记录。", ["phase"] = "commentary" });

        var waiting = "5e2a9c3d-7b41-4f0e-8d6a-2c9b1e4f7a30";
        Thread(home, waiting, "选择数据库迁移方式", "/work/projects/db");
        StartTurn(home, waiting, "给 users 表加索引");
        Ask(home, waiting, "索引要在线创建还是停机创建？");

        var failed = "9d4e2b7a-1c3f-4a5e-b6d8-0f2a4c6e8b19";
        Thread(home, failed, "升级依赖", "/work/projects/deps");
        StartTurn(home, failed, "把依赖升级到最新版本");
        Finish(home, failed, "failed", null);

        var interrupted = "3f8a1d6c-5e2b-4c9d-a7f0-1b3e5d7c9a42";
        Thread(home, interrupted, "重构日志模块", "/work/projects/logging");
        StartTurn(home, interrupted, "重构日志模块");
        Finish(home, interrupted, "interrupted", null);
    }

    static IEnumerable<string> Threads(string home)
    {
        using var state = Open(home, "state_5.sqlite");
        return Store.Query(state, "SELECT id,title FROM threads ORDER BY created_at").Select(r => $"{JsonHelper.GetString(r, "id")}  {JsonHelper.GetString(r, "title")}").ToList();
    }

    static void Thread(string home, string id, string title, string cwd)
    {
        using var state = Open(home, "state_5.sqlite");
        Store.Execute(state, "INSERT OR REPLACE INTO threads VALUES ($0,$1,$2,$3,$3,$4,0,'user')", id, title, cwd, JsonHelper.Now, Account);
    }

    static long Next(SqliteConnection history, string thread) =>
        (long)JsonHelper.GetNumber(Store.Query(history, "SELECT coalesce(max(rollout_ordinal),0) AS n FROM thread_items WHERE thread_id=$0", thread)[0], "n") + 1;

    static string LatestTurn(SqliteConnection history, string thread) =>
        JsonHelper.GetString(Store.Query(history, "SELECT turn_id FROM thread_turns WHERE thread_id=$0 ORDER BY rollout_ordinal DESC LIMIT 1", thread).FirstOrDefault()
            ?? throw new ArgumentException("no turn in " + thread), "turn_id");

    public static void Item(string home, string thread, JsonObject item, string? turn = null)
    {
        using var history = Open(home, "thread_history_1.sqlite");
        item["id"] ??= "item-" + Guid.NewGuid().ToString("N")[..12];
        Store.Execute(history, "INSERT INTO thread_items VALUES ($0,$1,$2,$3,$4,$5)", thread, turn ?? LatestTurn(history, thread),
            JsonHelper.GetString(item, "id"), JsonHelper.GetString(item, "type"), item.ToJsonString(JsonHelper.Options), Next(history, thread));
        Touch(home, thread);
    }

    static void Touch(string home, string thread)
    {
        using var state = Open(home, "state_5.sqlite");
        Store.Execute(state, "UPDATE threads SET updated_at=$0 WHERE id=$1", JsonHelper.Now, thread);
    }

    public static string StartTurn(string home, string thread, string userText) => StartTurn(home, thread, userText, null);

    static string StartTurn(string home, string thread, string userText, string? image)
    {
        var turn = Guid.NewGuid().ToString("D");
        using (var history = Open(home, "thread_history_1.sqlite"))
            Store.Execute(history, "INSERT INTO thread_turns VALUES ($0,$1,'inProgress',$2,0,$3)", thread, turn, JsonHelper.Now, Next(history, thread));
        var content = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = userText });
        if (image != null) content.Add(new JsonObject { ["type"] = "localImage", ["path"] = image });
        Item(home, thread, new() { ["type"] = "userMessage", ["content"] = content }, turn);
        return turn;
    }

    public static void Ask(string home, string thread, string question) =>
        Item(home, thread, new()
        {
            ["type"] = "dynamicToolCall", ["tool"] = "request_user_input", ["status"] = "inProgress",
            ["arguments"] = new JsonObject { ["questions"] = new JsonArray(new JsonObject
            {
                ["id"] = "q1", ["question"] = question,
                ["options"] = new JsonArray(new JsonObject { ["label"] = "是" }, new JsonObject { ["label"] = "否" })
            }) }
        });

    public static void Answer(string home, string thread, string answer)
    {
        using (var history = Open(home, "thread_history_1.sqlite"))
        {
            var open = Store.Query(history, "SELECT rollout_ordinal,item_json FROM thread_items WHERE thread_id=$0 AND item_type='dynamicToolCall' ORDER BY rollout_ordinal DESC", thread)
                .FirstOrDefault(r => JsonHelper.GetString(JsonNode.Parse(JsonHelper.GetString(r, "item_json")), "status") == "inProgress")
                ?? throw new ArgumentException("no open question in " + thread);
            var item = JsonNode.Parse(JsonHelper.GetString(open, "item_json"))!.AsObject();
            item["status"] = "completed";
            item["answers"] = new JsonArray(JsonValue.Create(answer));
            Store.Execute(history, "UPDATE thread_items SET item_json=$0 WHERE thread_id=$1 AND rollout_ordinal=$2", item.ToJsonString(JsonHelper.Options), thread, JsonHelper.GetNumber(open, "rollout_ordinal"));
        }
        Touch(home, thread);
    }

    // A command approval decided: the command runs (a declined one is recorded as declined); cancel interrupts the turn,
    // otherwise the turn goes on and this is the reply it ends with.
    public static string? Decide(string home, string thread, string turn, string itemId, string command, string decision)
    {
        Item(home, thread, new() { ["type"] = "commandExecution", ["id"] = itemId, ["command"] = command, ["status"] = decision == "accept" ? "completed" : "declined" }, turn);
        if (decision != "cancel") return decision == "accept" ? "命令已执行。" : "已按你的决定跳过该命令。";
        Finish(home, thread, "interrupted", null);
        return null;
    }

    public static void Finish(string home, string thread, string status, string? reply)
    {
        if (status is not ("completed" or "failed" or "interrupted")) throw new ArgumentException("status must be completed, failed or interrupted");
        if (reply != null) Item(home, thread, new() { ["type"] = "agentMessage", ["text"] = reply, ["phase"] = "final_answer" });
        using (var history = Open(home, "thread_history_1.sqlite"))
            Store.Execute(history, "UPDATE thread_turns SET status=$0,completed_at=$1 WHERE thread_id=$2 AND turn_id=$3", status, JsonHelper.Now, thread, LatestTurn(history, thread));
        Touch(home, thread);
    }
}
