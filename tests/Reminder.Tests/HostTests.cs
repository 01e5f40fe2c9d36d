/*
 * The host program and its core classes are tested against a Codex stub home inside a per-test
 * temp dir. Host starts the host assembly with dotnet, redirecting all three streams and pointing
 * --data-dir and CODEX_HOME at the test folders. Other tests build Engine, Store, CodexSource,
 * Hook and UpdateTrust in-process. Several Store tests pass a clock function, so intervals,
 * snoozes and late events can be stepped to the exact second. Events and Of read events by id from
 * the store snapshot.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Reminder.Core;

namespace Reminder.Tests;

/// <summary>
/// xUnit builds one instance per test, so each test gets its own dir. Dispose ignores IOException
/// when files are still held.
/// </summary>
public sealed class HostTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("host-tests-").FullName;
    private string Home => Path.Combine(dir, "codex");
    private string Data => Path.Combine(dir, "data");
    public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

    private const string Running = "0b6c1f52-3d1e-4c8a-9f21-6a0d5e7b2c11", Waiting = "5e2a9c3d-7b41-4f0e-8d6a-2c9b1e4f7a30",
        Failed = "9d4e2b7a-1c3f-4a5e-b6d8-0f2a4c6e8b19", Interrupted = "3f8a1d6c-5e2b-4c9d-a7f0-1b3e5d7c9a42"; // sessions of the Codex stand-in

    private Process Host(params string[] args) // the host program on this test's home and data dir
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory };
        // The host assembly comes first, then --data-dir, then the test's own arguments.
        foreach (var a in new[] { typeof(Scheduler).Assembly.Location, "--data-dir", Data }.Concat(args)) start.ArgumentList.Add(a);
        start.Environment["CODEX_HOME"] = Home;
        return Process.Start(start)!;
    }
    private static IEnumerable<JsonObject> Events(Store store) => store.Snapshot()["events"]!.AsArray().OfType<JsonObject>();
    /// <summary>
    /// Single throws unless exactly one event has the id.
    /// </summary>
    private static string Of(Store store, string id, string key) => J.S(Events(store).Single(x => J.S(x, "id") == id), key);

    /// <summary>
    /// With no host listening, the hook mode prints {} and leaves the event as one outbox file. The
    /// next Engine.Tick takes it in, empties the outbox and records a receipt with the normalized
    /// kind.
    /// </summary>
    [Fact]
    public void HookWithHostDownIsQueuedAndTakenInOnNextTick()
    {
        using (var hook = Host("--hook"))
        {
            hook.StandardInput.Write("""{"hook_event_name":"PreToolUse","session_id":"s-1","turn_id":"t-1","cwd":"/work/shop","tool_name":"request_user_input","tool_use_id":"call-1","tool_input":{"questions":[{"question":"Which branch?"}]}}""");
            // Closing stdin ends the input the hook reads, so it can answer and exit.
            hook.StandardInput.Close();
            Assert.Equal("{}", hook.StandardOutput.ReadToEnd().Trim());
            // Gives the hook 30 seconds to exit.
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

    /// <summary>
    /// Install and remove must touch only the host's own hooks. The foreign Stop command stays
    /// first, and alone after removal, and PermissionRequest disappears. A file whose Stop is not a
    /// list makes install fail with the file left as written.
    /// </summary>
    [Fact]
    public void InstallAndRemoveHooksKeepForeignHooks()
    {
        Directory.CreateDirectory(Home);
        var path = Path.Combine(Home, "hooks.json");
        File.WriteAllText(path, """{"hooks":{"Stop":[{"hooks":[{"type":"command","command":"notify-send done"}]}]}}""");
        string Commands(string name) => string.Join("|", JsonNode.Parse(File.ReadAllText(path))!["hooks"]![name]!.AsArray().SelectMany(g => g!["hooks"]!.AsArray()).Select(h => J.S(h, "command")));
        JsonNode? Run(string flag) // the printed result, or null when the host refused
        {
            using var host = Host(flag);
            var output = host.StandardOutput.ReadToEnd();
            // stderr is also read to its end so the child cannot block on it before exiting.
            host.StandardError.ReadToEnd();
            host.WaitForExit();
            return host.ExitCode == 0 ? JsonNode.Parse(output) : null;
        }
        Assert.True(J.B(Run("--install-hooks"), "changed"));
        Assert.StartsWith("notify-send done|", Commands("Stop"));
        Assert.EndsWith("--hook", Commands("PermissionRequest"));
        Assert.True(J.B(Run("--remove-hooks"), "changed"));
        Assert.Equal("notify-send done", Commands("Stop"));
        Assert.Null(JsonNode.Parse(File.ReadAllText(path))!["hooks"]!["PermissionRequest"]);
        File.WriteAllText(path, """{"hooks":{"Stop":{"not":"a list"}}}""");
        Assert.Null(Run("--install-hooks"));
        Assert.Equal("""{"hooks":{"Stop":{"not":"a list"}}}""", File.ReadAllText(path));
    }

    /// <summary>
    /// In away mode, one tick routes an approval to desktop and to the simulated loud phone
    /// channel, with route stage "phone". After ack, ClaimRouted no longer returns it.
    /// </summary>
    [Fact]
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

    /// <summary>
    /// The stub's five sessions map to five statuses, and only the waiting one raises an input
    /// event. Finishing the running session must raise an active complete reminder within 30 ticks,
    /// 200 ms apart.
    /// </summary>
    [Fact]
    public void CodexSessionsShowTheirStatusAndMovingOnRaisesReminders()
    {
        CodexStub.Init(Home);
        Environment.SetEnvironmentVariable("CODEX_HOME", Home);
        using var engine = new Engine(Data);
        engine.Tick();
        var status = engine.Snapshot()["tasks"]!.AsArray().ToDictionary(t => J.S(t, "id"), t => J.S(t, "status"));
        Assert.Equal(new[] { "running", "waiting", "completed", "failed", "interrupted" }, new[] { Running, Waiting, CodexStub.TestThread, Failed, Interrupted }.Select(i => status[i]));
        var input = Assert.Single(Events(engine.Store));
        Assert.Equal((Waiting, "input", "索引要在线创建还是停机创建？"), (J.S(input, "session_id"), J.S(input, "kind"), J.S(input, "message")));
        CodexStub.Finish(Home, Running, "completed", "发布说明已整理");
        bool Completed() => Events(engine.Store).Any(e => J.S(e, "session_id") == Running && J.S(e, "kind") == "complete" && J.S(e, "status") == "active");
        for (var i = 0; i < 30 && !Completed(); i++) { Thread.Sleep(200); engine.Tick(); } // the tick reads Codex every 2 s
        Assert.True(Completed());
    }

    /// <summary>
    /// The stub's running and waiting sessions are finished first so that only the demo reminder
    /// can block. Prepare must then refuse while the reminder is active, and succeed once it is
    /// cleared, leaving exactly one sqlite backup.
    /// </summary>
    [Fact]
    public async Task PrepareUpdateBlocksOnActiveReminderThenBacksUp()
    {
        CodexStub.Init(Home);
        CodexStub.Finish(Home, Running, "completed", null);
        CodexStub.Answer(Home, Waiting, "在线");
        CodexStub.Finish(Home, Waiting, "completed", null);
        using var host = Host("--port", "18151");
        // Asynchronous reads drain both streams so the host never blocks on output.
        host.BeginOutputReadLine();
        host.BeginErrorReadLine();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:18151") };
            async Task<JsonObject> Post(string path)
            {
                using var response = await http.PostAsync(path, new StringContent("{}", Encoding.UTF8, "application/json"));
                return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
            }
            var connection = Path.Combine(Data, "connection.json");
            // Waits up to about 30 seconds; the && keeps Synced from running before
            // connection.json exists.
            for (var i = 0; i < 150 && !(File.Exists(connection) && await Synced()); i++) await Task.Delay(200);
            async Task<bool> Synced()
            {
                // The token is read again on each try and kept as the default header for the posts
                // that follow.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", J.S(JsonNode.Parse(File.ReadAllText(connection)), "token"));
                // A failed request counts as not yet synced.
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

    [Fact]
    public void DueReminderReachesTheDesktopOnce()
    {
        // Restored in finally so later tests run under the machine's own culture.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE"); // a decimal comma: stored times still read as written
        try { DueReminder(); } finally { CultureInfo.CurrentCulture = culture; }
    }
    private void DueReminder()
    {
        using var engine = new Engine(Data);
        engine.UpdateSettings(new JsonObject { ["sound_enabled"] = false });
        var id = J.S(engine.Dispatch(new JsonObject { ["kind"] = "complete", ["source"] = "manual", ["session_id"] = "s", ["turn_id"] = "t" }), "id");
        // Two ticks, yet Notices holds the id only once.
        engine.Tick(); engine.Tick();
        Assert.Single(engine.Notices, n => n == id);
        // A heartbeat marks the desktop as running in the runtime snapshot.
        engine.Heartbeat();
        Assert.True(J.B(engine.Snapshot()["runtime"], "desktop_running"));
    }

    /// <summary>
    /// Before Init there is no Codex data, so Poll returns null and the source is unavailable with
    /// the expected reason. Afterward, the archived thread is skipped, codex_source.json names the
    /// account, and an answered question moves its thread back to running with no waiting field.
    /// </summary>
    [Fact]
    public void PollReadsAliasesSkipsArchivedAndReportsMissingFiles()
    {
        var missing = new CodexSource(Data, Home);
        Assert.Null(missing.Poll(Store.Defaults));
        Assert.Equal((false, "未找到 Codex 本地记录"), (J.B(missing.Snapshot()["source"], "available"), J.S(missing.Snapshot()["source"], "reason")));
        CodexStub.Init(Home);
        CodexStub.Answer(Home, Waiting, "在线");
        // With pooling off, disposing the connection closes it, so no handle on state_5.sqlite
        // stays open.
        using (var state = new SqliteConnection($"Data Source={Path.Combine(Home, "state_5.sqlite")};Pooling=False"))
        {
            state.Open();
            Store.Execute(state, "UPDATE threads SET archived=1 WHERE id=$0", Failed);
        }
        Directory.CreateDirectory(Data);
        // Maps the account id acct-local-1 to the name Work, which the completed task reports as
        // its account.
        File.WriteAllText(Path.Combine(Data, "codex_source.json"), """{"acct-local-1":"Work"}""");
        var tasks = new CodexSource(Data, Home).Poll(Store.Defaults)!;
        Assert.DoesNotContain(tasks, t => J.S(t, "id") == Failed);
        var task = tasks.Single(t => J.S(t, "id") == CodexStub.TestThread);
        Assert.Equal(("completed", "Work", "orders", "请检查订单导出为什么少了一列", "**已修复**：导出补上了 `status` 列。"), (J.S(task, "status"), J.S(task, "account"), J.S(task, "project"), J.S(task, "brief"), J.S(task, "preview")));
        var answered = tasks.Single(t => J.S(t, "id") == Waiting);
        Assert.Equal("running", J.S(answered, "status"));
        Assert.Null(answered["waiting"]);
    }

    /// <summary>
    /// The first page holds 60 items with ordinals 15 to 74, and its cursor leads to the remaining
    /// 14 with no further cursor. Markdown is rendered to HTML, and image URLs carry a 48-hex key
    /// that returns the attachment's exact bytes.
    /// </summary>
    [Fact]
    public void DetailPagesNewestFirstWithRenderedTextAndServedImages()
    {
        CodexStub.Init(Home);
        var source = new CodexSource(Data, Home);
        var page = source.Detail(Running);
        var items = page["items"]!.AsArray();
        Assert.Equal((60, 15d, 74d), (items.Count, J.N(items[0], "ordinal"), J.N(items[59], "ordinal")));
        var next = source.Detail(Running, J.S(page, "next_cursor"));
        Assert.Equal((14, null), (next["items"]!.AsArray().Count, next["next_cursor"]));
        var shown = source.Detail(CodexStub.TestThread)["items"]!.AsArray();
        Assert.Contains("<strong>已修复</strong>", J.S(shown[^1], "content_html"));
        var url = J.S(shown[0]!["images"]![0], "url");
        Assert.Matches("^/media/image/[a-f0-9]{48}$", url);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Home, "attachments", "screenshot.png")), source.Images.Get(url["/media/image/".Length..])!.Bytes);
        // A non-GUID id or an unreadable cursor throws ArgumentException, while an unknown GUID
        // throws KeyNotFoundException.
        Assert.Throws<ArgumentException>(() => source.Detail("not-a-guid"));
        Assert.Throws<ArgumentException>(() => source.Detail(Running, "later"));
        Assert.Throws<KeyNotFoundException>(() => source.Detail(Guid.NewGuid().ToString()));
    }

    [Fact]
    public void IngestAndResumeResolveEarlierEventsByRule()
    {
        // The clock reads this variable, so now++ orders each later step after the last.
        double now = 1000;
        var store = new Store(Path.Combine(Data, "r.sqlite3"), () => now);
        JsonObject P(string kind, string turn, string tool = "") => new() { ["kind"] = kind, ["session_id"] = "s", ["turn_id"] = turn, ["tool_id"] = tool, ["tool_name"] = tool == "" ? "" : "request_user_input" };
        string Status(JsonObject e) => Of(store, J.S(e, "id"), "status");
        var approval = store.Ingest(P("approval", "t1", "a"));
        var input = store.Ingest(P("input", "t1", "q"));
        // Ingesting the same input again returns the existing event's id.
        Assert.Equal(J.S(input, "id"), J.S(store.Ingest(P("input", "t1", "q")), "id"));
        // With true, tool_finished for tool q resolves only the input, and the approval for tool a
        // stays active.
        now++; Assert.Equal(1, store.Resume(P("tool_finished", "t1", "q"), true));
        Assert.Equal(("resolved", "active"), (Status(input), Status(approval)));
        now++; var done = store.Ingest(P("complete", "t1"));
        Assert.Equal(("resolved", "active"), (Status(approval), Status(done)));
        // A resume with no turn resolves one event, the complete, and leaves the approval alone.
        now++; Assert.Equal(1, store.Resume(P("resume", "")));
        Assert.Equal("resolved", Status(done));
        // A complete from turn t0, dated 10 seconds before now, is stored already resolved.
        var late = P("complete", "t0"); late["occurred_at"] = now - 10;
        Assert.Equal("resolved", J.S(store.Ingest(late), "status"));
        // Unknown kinds, an empty turn for complete, and a non-numeric occurred_at are refused.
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
        // Worked timeline: the event is claimed at 1000, not at 1059, and again at 1060, still on
        // desktop. At 1120 it is claimed on phone. A 300 s snooze holds it until 1420, after an
        // ack nothing is claimed, and a 2 s snooze is refused.
        Assert.Equal((1, "desktop"), (Claims(), Stage()));
        now += 59; Assert.Equal(0, Claims());
        now += 1; Assert.Equal((1, "desktop"), (Claims(), Stage()));
        now += 60; Assert.Equal((1, "phone"), (Claims(), Stage()));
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
        // An interval of 3, a string interval, an unknown key, an integer for a boolean, a blank
        // name and an unknown presence mode are each refused.
        foreach (var bad in new[] { """{"input_interval":3}""", """{"phone_interval":"60"}""", """{"color":"red"}""", """{"sound_enabled":1}""", """{"machine_name":" "}""", """{"presence_mode":"asleep"}""" })
            Assert.Throws<ArgumentException>(() => store.UpdateSettings(JsonNode.Parse(bad)!.AsObject()));
        // The refusals left the stored input_interval at 60.
        Assert.Equal(60, J.N(store.Settings(), "input_interval"));
        Assert.Equal(30, J.N(store.UpdateSettings(new JsonObject { ["input_interval"] = 30 }), "input_interval"));
    }

    /// <summary>
    /// Stop maps to complete, with the last folder of cwd as the project. PermissionRequest maps to
    /// approval keyed by tool_use_id with a default project name. request_user_input questions map
    /// to input, joining question or title by newlines. UserPromptSubmit maps to resume, and
    /// PostToolUse of request_user_input to tool_finished. Other tools, or a Stop missing its
    /// session or turn, give null.
    /// </summary>
    [Fact]
    public void HookNormalizeMapsEachEvent()
    {
        JsonObject? N(string json) => Hook.Normalize(JsonNode.Parse(json)!.AsObject(), Store.Defaults);
        var stop = N("""{"hook_event_name":"Stop","session_id":"s","turn_id":"t","cwd":"C:\\work\\shop\\","last_assistant_message":"done"}""")!;
        Assert.Equal(("complete", "shop", "done"), (J.S(stop, "kind"), J.S(stop, "project"), J.S(stop, "message")));
        var approval = N("""{"hook_event_name":"PermissionRequest","session_id":"s","turn_id":"t","tool_name":"Bash","tool_use_id":"c1"}""")!;
        Assert.Equal(("approval", "c1", "未命名项目"), (J.S(approval, "kind"), J.S(approval, "occurrence_id"), J.S(approval, "project")));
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
        // The default state is clean; each call below changes one field, and synced is how many
        // seconds ago the last sync happened.
        JsonObject State(string status = "completed", string eventStatus = "resolved", string delivery = "answered", double synced = 0) => new()
        {
            ["source"] = new JsonObject { ["available"] = true, ["last_sync_at"] = J.Now - synced },
            ["tasks"] = new JsonArray(new JsonObject { ["status"] = status }),
            ["events"] = new JsonArray(new JsonObject { ["status"] = eventStatus }),
            ["message_deliveries"] = new JsonArray(new JsonObject { ["status"] = delivery })
        };
        // The second argument is true in every call. By default the window is hidden and no bridge
        // is connecting, and in that case the clean state gives null.
        string? B(JsonObject s, bool hidden = true, bool bridge = false) => UpdateTrust.ApplyBlocker(s, true, hidden, bridge);
        // A sync 20 seconds old already blocks with its own reason.
        Assert.Equal("等待本机会话状态同步", B(State(synced: 20)));
        Assert.Equal("实验桥接仍在连接，稍后再安装", B(State(), bridge: true));
        Assert.Equal("还有消息正在提交或等待原会话确认", B(State(delivery: "queued")));
        Assert.Equal("还有任务正在执行或等待处理", B(State("waiting")));
        Assert.Equal("任务状态尚未确认，暂缓安装", B(State("unknown")));
        Assert.Equal("关闭任务中心收起到托盘后自动安装", B(State(), hidden: false));
        Assert.Null(B(State()));
    }
}
