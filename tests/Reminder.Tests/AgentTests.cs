using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Reminder.Core;

/// <summary>
/// xUnit builds a new instance for each test, so Dispose runs after every test and deletes every
/// directory registered so far; the list is static, so it is shared across instances.
/// </summary>
public sealed class AgentTests : IDisposable
{
    // The hub stand-in program (stubs/Hub.cs) on 127.0.0.1:port, keeping its state in `Dir`; driven through /admin.
    sealed class Hub : IDisposable
    {
        /// <summary>
        /// Killed together with its child processes in Dispose, before the HTTP client is released.
        /// </summary>
        readonly Process process;
        readonly HttpClient http;
        public readonly string Dir, Url;
        /// <summary>
        /// Passing an existing dir restarts a hub on the same state, as the key-change test does;
        /// without one, a fresh temp dir is made and registered for cleanup.
        /// </summary>
        public Hub(int port, string? dir = null)
        {
            Dir = dir ?? Temp();
            Url = $"http://127.0.0.1:{port}";
            process = Run(Dir, "Reminder.Stubs.dll", "hub", Dir, port.ToString());
            // Blocks until the stub prints its banner, so no request is sent before it listens;
            // any other first line fails the test here.
            Assert.Equal("hub stand-in on " + Url, process.StandardOutput.ReadLine());
            // The rest of stdout is read in the background and discarded, so the child never
            // blocks on a full pipe.
            _ = process.StandardOutput.ReadToEndAsync();
            http = new HttpClient { BaseAddress = new Uri(Url) };
        }
        /// <summary>
        /// Sends GET when body is null and POST with the JSON body otherwise. A non-empty token
        /// adds a bearer header, which lets a test call the hub's device API, such as
        /// /api/settings, as a paired device. A non-success status throws, and the reply must parse
        /// as JSON.
        /// </summary>
        public async Task<JsonNode> Admin(string path, JsonObject? body = null, string token = "")
        {
            using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path) { Content = body == null ? null : JsonContent.Create(body) };
            if (token != "") request.Headers.Authorization = new("Bearer", token);
            using var response = await http.SendAsync(request);
            return JsonNode.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;
        }
        /// <summary>
        /// Asks the hub for a one-time pairing code of the given kind and returns its "code" field.
        /// </summary>
        public async Task<string> Code(string kind = "agent") => J.S(await Admin("/admin/codes", new JsonObject { ["kind"] = kind }), "code");
        /// <summary>
        /// WaitForExit after the kill makes sure the port is free before a later Hub binds it
        /// again.
        /// </summary>
        public void Dispose() { process.Kill(true); process.WaitForExit(); process.Dispose(); http.Dispose(); }
    }

    static readonly List<string> dirs = [];
    /// <summary>
    /// Directories handed to child programs are registered too, so Dispose removes them.
    /// </summary>
    static string Temp() { var dir = Directory.CreateTempSubdirectory("agent-test-").FullName; dirs.Add(dir); return dir; }
    public void Dispose() { foreach (var dir in dirs) Directory.Delete(dir, true); dirs.Clear(); }

    // A program from the build output, on the data dir `dir` (and a Codex home inside it).
    static Process Run(string dir, string dll, params string[] args)
    {
        // Both streams are redirected. stderr is drained here, while stdout is left to the caller,
        // who must read or drain it.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) info.ArgumentList.Add(a);
        // Points the child at the test directory for its data, and at a codex subfolder for
        // Codex's home.
        info.Environment["CODEX_REMINDER_DATA"] = dir;
        info.Environment["CODEX_HOME"] = Path.Combine(dir, "codex");
        var process = Process.Start(info)!;
        _ = process.StandardError.ReadToEndAsync();
        return process;
    }

    // Reminder.Agent --pair URL --code-file F, as a user pairs it; its exit code.
    static async Task<int> Pair(string dir, string url, string code)
    {
        // The code is passed through a file, as --code-file expects; the file lives in the data
        // dir and is deleted with it.
        var file = Path.Combine(dir, "code.txt");
        File.WriteAllText(file, code);
        using var agent = Run(dir, "Reminder.Agent.dll", "--pair", url, "--code-file", file);
        // stdout is drained so the agent cannot stall on output before exiting; only the exit code
        // is returned.
        _ = agent.StandardOutput.ReadToEndAsync();
        await agent.WaitForExitAsync();
        return agent.ExitCode;
    }

    // The host program on `port` once it has written connection.json, and a client with its token.
    static async Task<(Process, HttpClient)> Host(string dir, int port)
    {
        var host = Run(dir, "Reminder.Host.dll", "--data-dir", dir, "--port", port.ToString());
        _ = host.StandardOutput.ReadToEndAsync();
        var connection = Path.Combine(dir, "connection.json");
        // Polls up to 150 times at 200 ms each, about 30 seconds. If the file never appears,
        // ReadAllText below throws and the test fails.
        for (var i = 0; i < 150 && !File.Exists(connection); i++) await Task.Delay(200);
        var local = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        // The token from connection.json becomes the default bearer header, so every request on
        // this client is authorized.
        local.DefaultRequestHeaders.Authorization = new("Bearer", J.S(JsonNode.Parse(File.ReadAllText(connection)), "token"));
        return (host, local);
    }

    /// <summary>
    /// After a successful pair, the profile holds the hub URL with a trailing slash and a token
    /// that the hub lists as an agent device. A second pair into the same dir must fail, leave the
    /// profile byte-for-byte unchanged, and leave the second code unspent on the hub.
    /// </summary>
    [Fact]
    public async Task Pair_WritesProfileOnceAndRefusesASecondPair()
    {
        var dir = Temp();
        using var hub = new Hub(18520);
        Assert.Equal(0, await Pair(dir, hub.Url, await hub.Code()));
        var profile = File.ReadAllText(Path.Combine(dir, "hub-agent.json"));
        Assert.Equal(hub.Url + "/", J.S(JsonNode.Parse(profile), "url"));
        Assert.Equal("agent", J.S((await hub.Admin("/admin/state"))["devices"]![J.S(JsonNode.Parse(profile), "token")], "kind"));
        var second = await hub.Code();
        Assert.NotEqual(0, await Pair(dir, hub.Url, second));
        Assert.NotNull((await hub.Admin("/admin/state"))["codes"]![second]); // refused before asking the hub
        Assert.Equal(profile, File.ReadAllText(Path.Combine(dir, "hub-agent.json")));
    }

    /// <summary>
    /// A demo reminder is raised on the host, the agent is paired, an ack for that reminder is
    /// queued on the hub, and presence is set to away through the device API. The long-running
    /// agent must then post a snapshot listing the reminder, run the ack against the host, apply
    /// the away setting, and copy the feed package into the directory named by updates/policy.json.
    /// </summary>
    [Fact]
    public async Task Agent_PostsSnapshotRunsHubOperationAppliesSettingsAndMirrorsTheFeed()
    {
        var dir = Temp();
        // Polls up to 300 times at 200 ms each, about 60 seconds, and returns quietly on timeout,
        // so the assertions that follow report what is missing.
        async Task Until(Func<Task<bool>> done) { for (var i = 0; i < 300 && !await done(); i++) await Task.Delay(200); }
        using var hub = new Hub(18522);
        // Placed in the hub's feed folder before anything starts, for the mirror check at the end.
        File.WriteAllText(Path.Combine(hub.Dir, "feed", "app-1.0.0-full.nupkg"), "package-bytes");
        var (host, local) = await Host(dir, 18521);
        Process? agent = null;
        try
        {
            // Creates an input-kind demo reminder; its id and session_id build the hub operation
            // below.
            var reminder = JsonNode.Parse(await (await local.PostAsJsonAsync("/api/demo", new JsonObject { ["kind"] = "input" })).Content.ReadAsStringAsync())!;
            Assert.Equal(0, await Pair(dir, hub.Url, await hub.Code()));
            // The returned operation id is the key under which the hub records the agent's result.
            var op = J.S(await hub.Admin("/admin/operations", new JsonObject { ["action"] = "ack", ["thread_id"] = J.S(reminder, "session_id"), ["body"] = new JsonObject { ["event_id"] = J.S(reminder, "id") } }), "id");
            var token = J.S(JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "hub-agent.json"))), "token");
            await hub.Admin("/api/settings", new JsonObject { ["presence_mode"] = "away" }, token); // as the hub's page sets them
            agent = Run(dir, "Reminder.Agent.dll");
            _ = agent.StandardOutput.ReadToEndAsync();
            JsonNode hubState = new JsonObject();
            // Waits until the hub holds a result for the operation, keeping the last state read
            // for the snapshot and result checks.
            await Until(async () => (hubState = await hub.Admin("/admin/state"))["results"]![op] != null);
            // A second agent on the same data dir must print the expected message and exit while
            // the first is still running.
            using (var second = Run(dir, "Reminder.Agent.dll"))
            {
                Assert.Contains("同一运行目录已有同步程序", await second.StandardOutput.ReadToEndAsync());
                await second.WaitForExitAsync();
            }
            var state = JsonNode.Parse(await local.GetStringAsync("/api/state"))!;
            // At least one snapshot the agent posted must list the reminder among its events.
            Assert.Contains(hubState["snapshots"]!.AsObject(), s => s.Value!["events"]!.AsArray().Any(e => J.S(e, "id") == J.S(reminder, "id")));
            Assert.Equal("acknowledged", J.S(hubState["results"]![op]![0], "status"));
            Assert.Equal("acknowledged", J.S(state["events"]!.AsArray().Single(e => J.S(e, "id") == J.S(reminder, "id")), "status"));
            Assert.Equal("away", J.S(state["settings"], "presence_mode"));
            // The policy names the mirror directory, and the package there must have the same
            // bytes as the hub's feed copy.
            var policy = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "updates", "policy.json")))!;
            Assert.Equal("package-bytes", File.ReadAllText(Path.Combine(J.S(policy, "directory"), "app-1.0.0-full.nupkg")));
        }
        finally
        {
            // Kills the agent and host with their child processes; the hub is disposed by its
            // using declaration.
            agent?.Kill(true);
            agent?.Dispose();
            host.Kill(true);
            local.Dispose();
        }
    }

    /// <summary>
    /// The page's pair endpoint must answer 400 to an agent code and accept a desktop code. After
    /// that, the host reports the hub as configured, and the hub lists the new token as a desktop
    /// device.
    /// </summary>
    [Fact]
    public async Task HubPairFromThePage_RefusesAnAgentCodeAndPairsWithADesktopCode()
    {
        var dir = Temp();
        using var hub = new Hub(18527);
        var (host, local) = await Host(dir, 18526);
        try
        {
            Task<HttpResponseMessage> Pair(string code) => local.PostAsJsonAsync("/api/hub/pair", new JsonObject { ["url"] = hub.Url, ["code"] = code });
            Assert.Equal(HttpStatusCode.BadRequest, (await Pair(await hub.Code("agent"))).StatusCode);
            Assert.True(J.B(JsonNode.Parse(await (await Pair(await hub.Code("desktop"))).EnsureSuccessStatusCode().Content.ReadAsStringAsync()), "paired"));
            var info = JsonNode.Parse(await local.GetStringAsync("/api/hub/connection"))!;
            Assert.Equal((true, hub.Url + "/"), (J.B(info, "configured"), J.S(info, "url")));
            var token = J.S(JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "hub-agent.json"))), "token");
            Assert.Equal("desktop", J.S((await hub.Admin("/admin/state"))["devices"]![token], "kind"));
        }
        finally { host.Kill(true); local.Dispose(); }
    }

    /// <summary>
    /// Runs Engine in-process. A wrong password throws ArgumentException from both ProbeHub and
    /// SignInHub, and only the correct sign-in writes hub-agent.json and makes HubInfo report
    /// configured.
    /// </summary>
    [Fact]
    public async Task HubLogin_ProbesSignsInAndRefusesAWrongPassword()
    {
        var dir = Temp();
        using var hub = new Hub(18523);
        await hub.Admin("/admin/users", new JsonObject { ["username"] = "amy", ["password"] = "right" });
        using var engine = new Engine(dir);
        Assert.True(J.B(await engine.ProbeHub(hub.Url, "amy", "right"), "ok"));
        await Assert.ThrowsAsync<ArgumentException>(() => engine.ProbeHub(hub.Url, "amy", "wrong"));
        await Assert.ThrowsAsync<ArgumentException>(() => engine.SignInHub(hub.Url, "amy", "wrong"));
        // The probe and the failed calls leave no profile behind.
        Assert.False(File.Exists(Path.Combine(dir, "hub-agent.json")));
        var info = await engine.SignInHub(hub.Url, "amy", "right");
        Assert.Equal("amy", J.S(info, "username"));
        Assert.True(J.B(engine.HubInfo(), "configured"));
    }

    [Fact]
    public async Task Pairing_RefusesPlainRemoteUrlsBadCodesAndAChangedUpdateKey()
    {
        var dir = Temp();
        // Not a using declaration because the hub is replaced mid-test; the finally disposes
        // whichever instance is current.
        var hub = new Hub(18524);
        try
        {
            await hub.Admin("/admin/users", new JsonObject { ["username"] = "amy", ["password"] = "pw" });
            var code = await hub.Code();
            // plain HTTP is for 127.0.0.1 and localhost only; [::1] is refused yet stays on this machine
            await Assert.ThrowsAsync<ArgumentException>(() => HubPairing.Connect(dir, "http://[::1]:18524", code, ["agent"]));
            // Dropping the first character makes the code one character short, and the error
            // message must contain 64.
            Assert.Contains("64", (await Assert.ThrowsAsync<ArgumentException>(() => HubPairing.Connect(dir, hub.Url, code[1..], ["agent"]))).Message);
            // This sign-in writes the profile that the later refused sign-in must leave untouched.
            await HubPairing.SignIn(dir, hub.Url, "amy", "pw");
            var before = File.ReadAllText(Path.Combine(dir, "hub-agent.json"));
            hub.Dispose(); // the hub comes back with another update key
            // Deleting the key file before restarting on the same dir makes the hub come up with a
            // new update key, while its device records remain.
            File.Delete(Path.Combine(hub.Dir, "update-key.pem"));
            hub = new Hub(18524, hub.Dir);
            // Signing in again fails because the hub's key now differs from the one in the saved
            // profile; the message must contain the expected text.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => HubPairing.SignIn(dir, hub.Url, "amy", "pw"));
            Assert.Contains("密钥", error.Message);
            Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "hub-agent.json")));
            Assert.Equal([J.S(JsonNode.Parse(before), "token")], (await hub.Admin("/admin/state"))["devices"]!.AsObject().Select(d => d.Key)); // the refused sign-in was revoked
        }
        finally { hub.Dispose(); }
    }

    /// <summary>
    /// A fake local call records paths, waits, and fails on chosen bodies, so each outcome can be
    /// seen. Duplicate ids run once, 400 and 404 errors become "rejected", transport errors throw,
    /// and recorded results survive a new executor on the same dir.
    /// </summary>
    [Fact]
    public async Task Executor_RunsEachOperationIdOnce()
    {
        var dir = Temp();
        var calls = new List<string>();
        async Task<JsonObject> Local(string path, JsonObject body, CancellationToken token)
        {
            lock (calls) calls.Add(path);
            // The delay keeps the first call in flight while the duplicate with the same id
            // arrives.
            await Task.Delay(50, token);
            // Errors carrying a 400 or 404 status come back as rejected outcomes. The status-less
            // "down" error propagates to the caller instead.
            if (J.S(body, "text") == "refused") throw new HttpRequestException("bad request", null, HttpStatusCode.BadRequest);
            if (J.S(body, "text") == "down") throw new HttpRequestException("down");
            if (J.S(body, "event_id") == "gone") throw new HttpRequestException("not found", null, HttpStatusCode.NotFound);
            return new JsonObject { ["ran"] = path };
        }
        var executor = new HubCommandExecutor(dir, Local);
        // Every operation targets thread "t 1", and the space appears percent-encoded in the paths
        // asserted below.
        JsonObject Op(string id, string action, JsonObject? body = null) => new() { ["id"] = id, ["action"] = action, ["thread_id"] = "t 1", ["body"] = body ?? new JsonObject() };
        // Two concurrent executions of id 1 with different bodies call the fake only once, and
        // both get identical results.
        var twice = await Task.WhenAll(executor.Execute(Op("1", "send", new() { ["text"] = "hi" }), default), executor.Execute(Op("1", "send"), default));
        Assert.Equal(new[] { "/api/tasks/t%201/send" }, calls);
        Assert.Equal(twice[0].ToJsonString(), twice[1].ToJsonString());
        // approval maps to /api/tasks/{thread}/control/approval, and snooze maps to
        // /api/events/{event_id}/snooze.
        await executor.Execute(Op("2", "approval"), default);
        await executor.Execute(Op("3", "snooze", new() { ["event_id"] = "e1", ["seconds"] = 60 }), default);
        Assert.Equal(new[] { "/api/tasks/t%201/control/approval", "/api/events/e1/snooze" }, calls.Skip(1));
        // An action the executor has no mapping for, such as delete, is rejected.
        Assert.Equal("rejected", J.S(await executor.Execute(Op("4", "delete"), default), "outcome"));
        Assert.Equal("rejected", J.S(await executor.Execute(Op("5", "send", new() { ["text"] = "refused" }), default), "outcome"));
        Assert.Equal("rejected", J.S(await executor.Execute(Op("7", "ack", new() { ["event_id"] = "gone" }), default), "outcome"));
        // The transport failure propagates, yet op 6 is still recorded: after the restart it
        // reports "unknown" instead of running again.
        await Assert.ThrowsAsync<HttpRequestException>(() => executor.Execute(Op("6", "send", new() { ["text"] = "down" }), default));
        calls.Clear();
        // A new executor on the same dir reads the recorded ids. Op 1 returns its stored result
        // and op 6 reports "unknown", and neither calls the fake, so calls stays empty.
        var restarted = new HubCommandExecutor(dir, Local);
        Assert.Equal("unknown", J.S(await restarted.Execute(Op("6", "send", new() { ["text"] = "again" }), default), "outcome"));
        Assert.Equal("/api/tasks/t%201/send", J.S(await restarted.Execute(Op("1", "send"), default), "ran"));
        Assert.Empty(calls);
    }

    /// <summary>
    /// Sync checks the hub's feed against the given public key. A key that did not sign it throws
    /// CryptographicException before any policy.json is written, and the paired key succeeds. A
    /// different key for a dir that already synced throws ArgumentException.
    /// </summary>
    [Fact]
    public async Task UpdateMirror_RefusesAFeedSignedByAnotherKeyAndAKeyChange()
    {
        using var hub = new Hub(18525);
        File.WriteAllText(Path.Combine(hub.Dir, "feed", "app-1.0.0-full.nupkg"), "package-bytes");
        var dir = Temp();
        await HubPairing.Connect(dir, hub.Url, await hub.Code(), ["agent"]);
        var profile = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "hub-agent.json")))!;
        using var http = new HttpClient { BaseAddress = new Uri(hub.Url) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", J.S(profile, "token"));
        // A fresh 2048-bit key that never signed this feed.
        using var other = RSA.Create(2048);
        // A dir with no earlier sync, so the signature failure is seen apart from the key-change
        // check at the end.
        var elsewhere = Temp();
        await Assert.ThrowsAsync<CryptographicException>(() => UpdateMirror.Sync(http, elsewhere, other.ExportSubjectPublicKeyInfoPem()));
        Assert.False(File.Exists(Path.Combine(elsewhere, "updates", "policy.json")));
        await UpdateMirror.Sync(http, dir, J.S(profile, "update_public_key"));
        // The same foreign key, used on the dir that already synced with the paired key, is
        // refused as a key change.
        await Assert.ThrowsAsync<ArgumentException>(() => UpdateMirror.Sync(http, dir, other.ExportSubjectPublicKeyInfoPem()));
    }
}
