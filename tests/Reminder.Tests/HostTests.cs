using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Reminder.Core;

namespace Reminder.Tests;

public sealed class HostTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("host-tests-").FullName;
    private string Home => Path.Combine(dir, "codex");
    private string Data => Path.Combine(dir, "data");
    public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

    // A tiny Codex home: a thread row and, given a status, a new turn holding the items.
    private static SqliteConnection Db(string home, string name)
    {
        Directory.CreateDirectory(home);
        var db = new SqliteConnection($"Data Source={Path.Combine(home, name)};Pooling=False"); db.Open(); return db;
    }
    private void Session(string id, string? status, params JsonObject[] items)
    {
        using (var state = Db(Home, "state_5.sqlite"))
        {
            Store.Execute(state, "CREATE TABLE IF NOT EXISTS threads(id PRIMARY KEY,title,cwd,updated_at,created_at,creator_account_id,archived,thread_source)");
            Store.Execute(state, "INSERT OR IGNORE INTO threads VALUES($0,$1,'/work/shop',$2,$2,'acct',0,'user')", id, "T" + id[..4], J.Now);
        }
        using var history = Db(Home, "thread_history_1.sqlite");
        Store.Execute(history, "CREATE TABLE IF NOT EXISTS thread_turns(thread_id,turn_id,status,started_at,completed_at,rollout_ordinal);CREATE TABLE IF NOT EXISTS thread_items(thread_id,turn_id,item_id,item_type,item_json,rollout_ordinal)");
        if (status == null) return;
        var n = (long)J.N(Store.Query(history, "SELECT coalesce(max(rollout_ordinal),0) AS n FROM thread_items WHERE thread_id=$0", id)[0], "n");
        var turn = Guid.NewGuid().ToString();
        Store.Execute(history, "INSERT INTO thread_turns VALUES($0,$1,$2,$3,$4,$5)", id, turn, status, J.Now - 5, status == "inProgress" ? 0 : J.Now, n + 1);
        foreach (var item in items) { n++; Store.Execute(history, "INSERT INTO thread_items VALUES($0,$1,$2,$3,$4,$5)", id, turn, "i" + n, J.S(item, "type"), item.ToJsonString(), n); }
    }
    private static JsonObject User(string text) => new() { ["type"] = "userMessage", ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }) };
    private static JsonObject Agent(string text) => new() { ["type"] = "agentMessage", ["text"] = text, ["phase"] = "final_answer" };
    private static JsonObject Ask(string question, string status = "inProgress") => new()
    {
        ["type"] = "dynamicToolCall", ["tool"] = "request_user_input", ["status"] = status,
        ["arguments"] = new JsonObject { ["questions"] = new JsonArray(new JsonObject { ["id"] = "q", ["question"] = question }) }
    };
    private static string G(char c) => new Guid(new string(c, 32)).ToString();
    private static readonly string Run = G('1'), Wait = G('2'), Done = G('3'), Fail = G('4'), Stop = G('5'), Empty = G('6');
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGNwaDgARAwQCgAoDgYBQzpj2gAAAABJRU5ErkJggg==");

    private Process Host(params string[] args) // the host program on this test's home and data dir
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        foreach (var a in new[] { typeof(Scheduler).Assembly.Location, "--data-dir", Data }.Concat(args)) start.ArgumentList.Add(a);
        start.Environment["CODEX_HOME"] = Home;
        return Process.Start(start)!;
    }
    private static IEnumerable<JsonObject> Events(Store store) => store.Snapshot()["events"]!.AsArray().OfType<JsonObject>();
    private static string Of(Store store, string id, string key) => J.S(Events(store).Single(x => J.S(x, "id") == id), key);

    [Fact] // H1
    public void HookWithHostDownIsQueuedAndTakenInOnNextTick()
    {
        using (var hook = Host("--hook"))
        {
            hook.StandardInput.Write("""{"hook_event_name":"PreToolUse","session_id":"s-1","turn_id":"t-1","cwd":"/work/shop","tool_name":"request_user_input","tool_use_id":"call-1","tool_input":{"questions":[{"question":"Which branch?"}]}}""");
            hook.StandardInput.Close();
            Assert.Equal("{}", hook.StandardOutput.ReadToEnd().Trim());
            Assert.True(hook.WaitForExit(30000));
        }
        Assert.Single(Directory.GetFiles(Path.Combine(Data, "outbox")));
        using var engine = new Engine(Data);
        engine.Tick();
        var e = Assert.Single(Events(engine.Store), x => J.S(x, "session_id") == "s-1"); // CODEX_HOME is process-wide
        Assert.Equal(("input", "active", "Which branch?", "shop"), (J.S(e, "kind"), J.S(e, "status"), J.S(e, "message"), J.S(e, "project")));
        Assert.Empty(Directory.GetFiles(Path.Combine(Data, "outbox")));
        Assert.Equal("input", J.S(Assert.Single(engine.Store.Receipts("s-1")), "normalized_kind"));
    }

    [Fact] // H2
    public void InstallAndRemoveHooksKeepForeignHooks()
    {
        Directory.CreateDirectory(Home);
        var path = Path.Combine(Home, "hooks.json");
        File.WriteAllText(path, """{"hooks":{"Stop":[{"hooks":[{"type":"command","command":"notify-send done"}]}]}}""");
        string Commands(string name) => string.Join("|", JsonNode.Parse(File.ReadAllText(path))!["hooks"]![name]!.AsArray().SelectMany(g => g!["hooks"]!.AsArray()).Select(h => J.S(h, "command")));
        var dll = typeof(Scheduler).Assembly.Location;
        Assert.True(J.B(HookRegistration.Change(Home, Environment.ProcessPath!, dll, false), "changed"));
        Assert.StartsWith("notify-send done|", Commands("Stop"));
        Assert.EndsWith("--hook", Commands("PermissionRequest"));
        Assert.True(J.B(HookRegistration.Change(Home, Environment.ProcessPath!, dll, true), "changed"));
        Assert.Equal("notify-send done", Commands("Stop"));
        Assert.Null(JsonNode.Parse(File.ReadAllText(path))!["hooks"]!["PermissionRequest"]);
        File.WriteAllText(path, """{"hooks":{"Stop":{"not":"a list"}}}""");
        Assert.Throws<ArgumentException>(() => HookRegistration.Change(Home, Environment.ProcessPath!, dll, false));
        Assert.Equal("""{"hooks":{"Stop":{"not":"a list"}}}""", File.ReadAllText(path));
    }

    [Fact] // H3
    public void EngineRoutesReminderToPhoneWhenAwayAndAckStopsIt()
    {
        using var engine = new Engine(Data);
        engine.UpdateSettings(new JsonObject { ["presence_mode"] = "away", ["sound_enabled"] = false });
        var id = J.S(engine.Dispatch(new JsonObject { ["kind"] = "approval", ["source"] = "manual", ["session_id"] = "s", ["turn_id"] = "t" }), "id");
        engine.Tick();
        var channels = engine.Snapshot()["deliveries"]!.AsArray().Where(d => J.S(d, "event_id") == id).Select(d => J.S(d, "channel")).ToList();
        Assert.Contains("desktop", channels); Assert.Contains("phone_loud_simulated", channels);
        Assert.Equal("phone", Of(engine.Store, id, "route_stage"));
        Assert.Equal("acknowledged", J.S(engine.Act(id, "ack"), "status"));
        Assert.DoesNotContain(engine.Store.ClaimRouted("away"), x => J.S(x, "id") == id);
    }

    [Fact] // H4
    public void CodexSessionsShowTheirStatusAndMovingOnRaisesReminders()
    {
        Session(Run, "inProgress", User("build"));
        Session(Wait, "inProgress", User("migrate"), Ask("Online or offline?"));
        Session(Done, "completed", User("fix"), Agent("fixed"));
        Session(Fail, "failed", User("upgrade"));
        Session(Stop, "interrupted", User("refactor"));
        Session(Empty, null);
        var store = new Store(Path.Combine(Data, "reminders.sqlite3"));
        var source = new CodexSource(Data, Home);
        void Tick() => store.Observe(source.Poll(store.Settings())!); // as Engine.Tick joins them
        Tick();
        var status = source.Snapshot()["tasks"]!.AsArray().ToDictionary(t => J.S(t, "id"), t => J.S(t, "status"));
        Assert.Equal(new[] { "running", "waiting", "completed", "failed", "interrupted", "unknown" }, new[] { Run, Wait, Done, Fail, Stop, Empty }.Select(i => status[i]));
        var input = Assert.Single(Events(store));
        Assert.Equal((Wait, "input", "Online or offline?"), (J.S(input, "session_id"), J.S(input, "kind"), J.S(input, "message")));
        using (var history = Db(Home, "thread_history_1.sqlite"))
            Store.Execute(history, "UPDATE thread_turns SET status='completed',completed_at=$0 WHERE thread_id=$1", J.Now, Run);
        Tick();
        Assert.Contains(Events(store), e => J.S(e, "session_id") == Run && J.S(e, "kind") == "complete" && J.S(e, "status") == "active");
    }

    [Fact] // H8
    public async Task PrepareUpdateBlocksOnActiveReminderThenBacksUp()
    {
        Session(Done, "completed", User("fix"), Agent("fixed"));
        using var host = Host("--port", "18151");
        host.BeginOutputReadLine();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18151") };
            async Task<JsonObject> Post(string path)
            {
                using var response = await http.PostAsync(path, new StringContent("{}", Encoding.UTF8, "application/json"));
                return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
            }
            var connection = Path.Combine(Data, "connection.json");
            for (var i = 0; i < 150 && !(File.Exists(connection) && await Synced()); i++) await Task.Delay(200);
            async Task<bool> Synced()
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", J.S(JsonNode.Parse(File.ReadAllText(connection)), "token"));
                try { return J.B(JsonNode.Parse(await http.GetStringAsync("/api/state"))!["source"], "available"); } catch (HttpRequestException) { return false; }
            }
            await Post("/api/demo");
            var prepared = await Post("/api/updates/prepare");
            Assert.Equal("有尚未处理的提醒", J.S(prepared, "reason"));
            await Post("/api/demo/clear");
            prepared = await Post("/api/updates/prepare");
            Assert.True(J.B(prepared, "ready"), prepared.ToJsonString());
            Assert.Single(Directory.GetFiles(Path.Combine(Data, "backups"), "*.sqlite3"));
        }
        finally { host.Kill(true); host.WaitForExit(); }
    }

    [Fact] // H10
    public void DueReminderReachesTheDesktopOnce()
    {
        using var engine = new Engine(Data);
        engine.UpdateSettings(new JsonObject { ["sound_enabled"] = false });
        var id = J.S(engine.Dispatch(new JsonObject { ["kind"] = "complete", ["source"] = "manual", ["session_id"] = "s", ["turn_id"] = "t" }), "id");
        engine.Tick(); engine.Tick();
        Assert.Single(engine.Notices, n => n == id);
        engine.Heartbeat();
        Assert.True(J.B(engine.Snapshot()["runtime"], "desktop_running"));
    }

    [Fact]
    public void PollReadsAliasesSkipsArchivedAndReportsMissingFiles()
    {
        var missing = new CodexSource(Data, Home);
        Assert.Null(missing.Poll(Store.Defaults));
        Assert.Equal((false, "未找到 Codex 本地记录"), (J.B(missing.Snapshot()["source"], "available"), J.S(missing.Snapshot()["source"], "reason")));
        Session(Run, "inProgress", User("migrate"), Ask("Online?", "completed"), Agent("**working**"));
        Session(Done, "completed", User("old"));
        using (var state = Db(Home, "state_5.sqlite")) Store.Execute(state, "UPDATE threads SET archived=1 WHERE id=$0", Done);
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "codex_source.json"), """{"acct":"Work"}""");
        var task = Assert.Single(new CodexSource(Data, Home).Poll(Store.Defaults)!);
        Assert.Equal(("running", "Work", "shop", "migrate", "**working**"), (J.S(task, "status"), J.S(task, "account"), J.S(task, "project"), J.S(task, "brief"), J.S(task, "preview")));
        Assert.Null(task["waiting"]);
    }

    [Fact]
    public void DetailPagesNewestFirstWithRenderedTextAndServedImages()
    {
        var image = Path.Combine(dir, "shot.png"); File.WriteAllBytes(image, Png);
        var first = User("see **this**"); first["content"]!.AsArray().Add(new JsonObject { ["type"] = "localImage", ["path"] = image });
        Session(Run, "completed", [first, .. Enumerable.Range(1, 64).Select(i => Agent("step " + i))]);
        var source = new CodexSource(Data, Home);
        var page = source.Detail(Run);
        var items = page["items"]!.AsArray();
        Assert.Equal((60, 6d, 65d), (items.Count, J.N(items[0], "ordinal"), J.N(items[59], "ordinal")));
        var next = source.Detail(Run, J.S(page, "next_cursor"));
        var older = next["items"]!.AsArray();
        Assert.Equal((5, null), (older.Count, next["next_cursor"]));
        Assert.Contains("<strong>this</strong>", J.S(older[0], "content_html"));
        var url = J.S(older[0]!["images"]![0], "url");
        Assert.Matches("^/media/image/[a-f0-9]{48}$", url);
        Assert.Equal(Png, source.Images.Get(url["/media/image/".Length..])!.Bytes);
        Assert.Throws<ArgumentException>(() => source.Detail("not-a-guid"));
        Assert.Throws<ArgumentException>(() => source.Detail(Run, "later"));
        Assert.Throws<KeyNotFoundException>(() => source.Detail(Empty));
    }

    [Fact]
    public void IngestAndResumeResolveEarlierEventsByRule()
    {
        double now = 1000;
        var store = new Store(Path.Combine(Data, "r.sqlite3"), () => now);
        JsonObject P(string kind, string turn, string tool = "") => new() { ["kind"] = kind, ["session_id"] = "s", ["turn_id"] = turn, ["tool_id"] = tool, ["tool_name"] = tool == "" ? "" : "request_user_input" };
        string Status(JsonObject e) => Of(store, J.S(e, "id"), "status");
        var approval = store.Ingest(P("approval", "t1", "a"));
        var input = store.Ingest(P("input", "t1", "q"));
        Assert.Equal(J.S(input, "id"), J.S(store.Ingest(P("input", "t1", "q")), "id"));
        now++; Assert.Equal(1, store.Resume(P("tool_finished", "t1", "q"), true));
        Assert.Equal(("resolved", "active"), (Status(input), Status(approval)));
        now++; var done = store.Ingest(P("complete", "t1"));
        Assert.Equal(("resolved", "active"), (Status(approval), Status(done)));
        now++; Assert.Equal(1, store.Resume(P("resume", "")));
        Assert.Equal("resolved", Status(done));
        var late = P("complete", "t0"); late["occurred_at"] = now - 10;
        Assert.Equal("resolved", J.S(store.Ingest(late), "status"));
        Assert.Throws<ArgumentException>(() => store.Ingest(P("other", "t1")));
        Assert.Throws<ArgumentException>(() => store.Ingest(P("complete", "")));
        var bad = P("complete", "t2"); bad["occurred_at"] = "soon";
        Assert.Throws<ArgumentException>(() => store.Ingest(bad));
    }

    [Fact]
    public void ClaimRoutedRepeatsAtIntervalEscalatesAndHonoursSnoozeAndAck()
    {
        double now = 1000;
        var store = new Store(Path.Combine(Data, "r.sqlite3"), () => now); // input_interval 60, input_escalation 120
        var e = J.S(store.Ingest(new JsonObject { ["kind"] = "input", ["session_id"] = "s", ["turn_id"] = "t" }), "id");
        int Claims(string presence = "attended") => store.ClaimRouted(presence).Count(x => J.S(x, "id") == e);
        string Stage() => Of(store, e, "route_stage");
        Assert.Equal((1, "desktop"), (Claims(), Stage()));
        now += 59; Assert.Equal(0, Claims());
        now += 1; Assert.Equal((1, "desktop"), (Claims(), Stage()));
        now += 60; Assert.Equal((1, "phone"), (Claims(), Stage()));
        var other = J.S(store.Ingest(new JsonObject { ["kind"] = "complete", ["session_id"] = "s2", ["turn_id"] = "t" }), "id");
        store.ClaimRouted("away");
        Assert.Equal("phone", Of(store, other, "route_stage"));
        store.Action(e, "snooze", 300);
        now += 299; Assert.Equal(0, Claims());
        now += 1; Assert.Equal(1, Claims());
        store.Action(e, "ack");
        now += 600; Assert.Equal(0, Claims());
        Assert.Throws<ArgumentException>(() => store.Action(e, "snooze", 2));
    }

    [Fact]
    public void UpdateSettingsRefusesInvalidValues()
    {
        var store = new Store(Path.Combine(Data, "r.sqlite3"));
        foreach (var bad in new[] { """{"input_interval":3}""", """{"phone_interval":"60"}""", """{"color":"red"}""", """{"sound_enabled":1}""", """{"machine_name":" "}""", """{"presence_mode":"asleep"}""" })
            Assert.Throws<ArgumentException>(() => store.UpdateSettings(JsonNode.Parse(bad)!.AsObject()));
        Assert.Equal(60, J.N(store.Settings(), "input_interval"));
        Assert.Equal(30, J.N(store.UpdateSettings(new JsonObject { ["input_interval"] = 30 }), "input_interval"));
    }

    [Fact]
    public void HookNormalizeMapsEachEvent()
    {
        JsonObject? N(string json) => Hook.Normalize(JsonNode.Parse(json)!.AsObject(), Store.Defaults);
        var stop = N("""{"hook_event_name":"Stop","session_id":"s","turn_id":"t","cwd":"C:\\work\\shop\\","last_assistant_message":"done"}""")!;
        Assert.Equal(("complete", "shop", "done"), (J.S(stop, "kind"), J.S(stop, "project"), J.S(stop, "message")));
        var approval = N("""{"hook_event_name":"PermissionRequest","session_id":"s","turn_id":"t","tool_name":"Bash","tool_use_id":"c1"}""")!;
        Assert.Equal(("approval", "c1"), (J.S(approval, "kind"), J.S(approval, "occurrence_id")));
        var input = N("""{"hook_event_name":"PreToolUse","session_id":"s","turn_id":"t","tool_name":"request_user_input","tool_input":{"questions":[{"question":"A?"},{"title":"B?"}]}}""")!;
        Assert.Equal(("input", "A?\nB?"), (J.S(input, "kind"), J.S(input, "message")));
        Assert.NotEqual("", J.S(input, "occurrence_id"));
        Assert.Equal("resume", J.S(N("""{"hook_event_name":"UserPromptSubmit","session_id":"s"}"""), "kind"));
        Assert.Equal("tool_finished", J.S(N("""{"hook_event_name":"PostToolUse","session_id":"s","turn_id":"t","tool_name":"request_user_input"}"""), "kind"));
        Assert.Null(N("""{"hook_event_name":"PostToolUse","session_id":"s","turn_id":"t","tool_name":"request_user_input_async"}"""));
        Assert.Null(N("""{"hook_event_name":"PreToolUse","session_id":"s","turn_id":"t","tool_name":"Bash"}"""));
        Assert.Null(N("""{"hook_event_name":"Stop","session_id":"s"}"""));
        Assert.Null(N("""{"hook_event_name":"Stop","turn_id":"t"}"""));
    }

    [Fact]
    public void ApplyBlockerNamesWhatIsPending()
    {
        JsonObject State(string status = "completed", string eventStatus = "resolved", string delivery = "answered", double synced = 0) => new()
        {
            ["source"] = new JsonObject { ["available"] = true, ["last_sync_at"] = J.Now - synced },
            ["tasks"] = new JsonArray(new JsonObject { ["status"] = status }),
            ["events"] = new JsonArray(new JsonObject { ["status"] = eventStatus }),
            ["message_deliveries"] = new JsonArray(new JsonObject { ["status"] = delivery })
        };
        string? B(JsonObject s, bool hidden = true, bool bridge = false) => UpdateTrust.ApplyBlocker(s, true, hidden, bridge);
        Assert.Equal("等待本机会话状态同步", B(State(synced: 20)));
        Assert.Equal("实验桥接仍在连接，稍后再安装", B(State(), bridge: true));
        Assert.Equal("还有消息正在提交或等待原会话确认", B(State(delivery: "queued")));
        Assert.Equal("还有任务正在执行或等待处理", B(State("waiting")));
        Assert.Equal("任务状态尚未确认，暂缓安装", B(State("unknown")));
        Assert.Equal("有尚未处理的提醒", B(State(eventStatus: "active")));
        Assert.Equal("关闭任务中心收起到托盘后自动安装", B(State(), hidden: false));
        Assert.Null(B(State()));
    }
}
