using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Reminder.Core;

public class AgentTests
{
    static readonly string Code = new('a', 64);

    // A hub of the test's own on 127.0.0.1: every request goes through `handle`, and is recorded.
    sealed class Hub : IDisposable
    {
        readonly HttpListener listener = new();
        public readonly List<string> Requests = [];
        public string Url { get; }
        public Hub(int port, Func<string, string, string, (int, string)> handle)
        {
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var c = await listener.GetContextAsync();
                    var body = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                    (int status, string reply) r;
                    lock (Requests) { Requests.Add(c.Request.Url!.AbsolutePath); r = handle(c.Request.Url.AbsolutePath, body, c.Request.Headers["Authorization"] ?? ""); }
                    var bytes = Encoding.UTF8.GetBytes(r.reply);
                    c.Response.StatusCode = r.status;
                    await c.Response.OutputStream.WriteAsync(bytes);
                    c.Response.Close();
                }
            });
        }
        public void Dispose() => listener.Close();
    }

    static string Temp() => Directory.CreateTempSubdirectory("agent-test-").FullName;
    static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    static string Device(string kind, string key = "") => new JsonObject { ["kind"] = kind, ["token"] = Hex(32), ["device_id"] = Hex(16), ["update_public_key"] = key }.ToJsonString();

    [Fact]
    public async Task Pair_WritesProfileOnceAndRefusesASecondPair()
    {
        var dir = Temp();
        var codes = new HashSet<string> { Code };
        using var hub = new Hub(18520, (path, body, _) => codes.Remove(J.S(JsonNode.Parse(body), "code")) ? (200, Device("agent")) : (400, "{}"));
        var paired = await HubPairing.Connect(dir, hub.Url, Code, ["agent", "desktop"]);
        var profile = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "hub-agent.json")))!;
        Assert.True(J.B(paired, "paired"));
        Assert.Equal(hub.Url, J.S(profile, "url"));
        Assert.Equal(64, J.S(profile, "token").Length);
        await Assert.ThrowsAsync<ArgumentException>(() => HubPairing.Connect(dir, hub.Url, Code, ["agent", "desktop"]));
        Assert.Single(hub.Requests);
    }

    [Fact]
    public async Task Agent_PostsSnapshotRunsHubOperationAndAppliesSettings()
    {
        var dir = Temp();
        var bin = AppContext.BaseDirectory;
        Process Start(string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(bin, dll));
            foreach (var a in args) info.ArgumentList.Add(a);
            info.Environment["CODEX_REMINDER_DATA"] = dir;
            info.Environment["CODEX_HOME"] = Path.Combine(dir, "codex");
            var process = Process.Start(info)!;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }
        async Task Until(Func<Task<bool>> done) { for (var i = 0; i < 300 && !await done(); i++) await Task.Delay(200); }
        using var host = Start("Reminder.Host.dll", "--data-dir", dir, "--port", "18521");
        Process? agent = null;
        try
        {
            var connection = Path.Combine(dir, "connection.json");
            await Until(() => Task.FromResult(File.Exists(connection)));
            using var local = new HttpClient { BaseAddress = new Uri(J.S(JsonNode.Parse(File.ReadAllText(connection)), "url")) };
            local.DefaultRequestHeaders.Authorization = new("Bearer", J.S(JsonNode.Parse(File.ReadAllText(connection)), "token"));
            var reminder = JsonNode.Parse(await (await local.PostAsJsonAsync("/api/demo", new JsonObject { ["kind"] = "input" })).Content.ReadAsStringAsync())!;
            JsonNode? snapshot = null, result = null;
            using var hub = new Hub(18522, (path, body, auth) =>
            {
                if (path == "/api/agent/results/op-1") result = JsonNode.Parse(body);
                if (path != "/api/agent/snapshot") return (200, "{}");
                snapshot ??= JsonNode.Parse(body);
                var ops = new JsonArray();
                if (result == null) ops.Add(new JsonObject { ["id"] = "op-1", ["action"] = "ack", ["thread_id"] = J.S(reminder, "session_id"), ["body"] = new JsonObject { ["event_id"] = J.S(reminder, "id") } });
                return (200, new JsonObject { ["settings"] = new JsonObject { ["revision"] = 1, ["values"] = new JsonObject { ["presence_mode"] = "away" } }, ["operations"] = ops }.ToJsonString());
            });
            File.WriteAllText(Path.Combine(dir, "hub-agent.json"), new JsonObject { ["url"] = hub.Url, ["token"] = Hex(32), ["device_id"] = Hex(16), ["update_public_key"] = "" }.ToJsonString());
            agent = Start("Reminder.Agent.dll");
            await Until(() => Task.FromResult(result != null));
            var state = JsonNode.Parse(await local.GetStringAsync("/api/state"))!;
            Assert.Equal(J.S(reminder, "id"), J.S(snapshot!["events"]![0], "id"));
            Assert.Equal("acknowledged", J.S(result, "status"));
            Assert.Equal("acknowledged", J.S(state["events"]!.AsArray().Single(e => J.S(e, "id") == J.S(reminder, "id")), "status"));
            Assert.Equal("away", J.S(state["settings"], "presence_mode"));
        }
        finally
        {
            agent?.Kill(true);
            agent?.Dispose();
            host.Kill(true);
        }
    }

    [Fact]
    public async Task HubLogin_ProbesSignsInAndRefusesAWrongPassword()
    {
        var dir = Temp();
        using var hub = new Hub(18523, (path, body, _) => J.S(JsonNode.Parse(body), "password") != "right" ? (401, "{}")
            : path == "/api/auth/probe" ? (200, "{\"ok\":true}") : (200, Device("desktop")));
        using var engine = new Engine(dir);
        Assert.True(J.B(await engine.ProbeHub(hub.Url, "amy", "right"), "ok"));
        await Assert.ThrowsAsync<ArgumentException>(() => engine.ProbeHub(hub.Url, "amy", "wrong"));
        await Assert.ThrowsAsync<ArgumentException>(() => engine.SignInHub(hub.Url, "amy", "wrong"));
        Assert.False(File.Exists(Path.Combine(dir, "hub-agent.json")));
        var info = await engine.SignInHub(hub.Url, "amy", "right");
        Assert.Equal("amy", J.S(info, "username"));
        Assert.True(J.B(engine.HubInfo(), "configured"));
    }

    [Fact]
    public async Task Pairing_RefusesPlainRemoteUrlsBadCodesAndAChangedUpdateKey()
    {
        var dir = Temp();
        var key = "key-1";
        using var hub = new Hub(18524, (path, _, _) => path == "/api/device/revoke" ? (200, "{}") : (200, Device("desktop", key)));
        await Assert.ThrowsAsync<ArgumentException>(() => HubPairing.Connect(dir, "http://example.com", Code, ["agent"]));
        await Assert.ThrowsAsync<ArgumentException>(() => HubPairing.SignIn(dir, "http://10.0.0.1:8080", "amy", "pw"));
        foreach (var code in new[] { Code[1..], Code + "a", Code[1..] + "g" })
            await Assert.ThrowsAsync<ArgumentException>(() => HubPairing.Connect(dir, hub.Url, code, ["agent"]));
        Assert.Empty(hub.Requests);
        await HubPairing.SignIn(dir, hub.Url, "amy", "pw");
        var before = File.ReadAllText(Path.Combine(dir, "hub-agent.json"));
        key = "key-2";
        var error = await Assert.ThrowsAsync<ArgumentException>(() => HubPairing.SignIn(dir, hub.Url, "amy", "pw"));
        Assert.Contains("密钥", error.Message);
        Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "hub-agent.json")));
        Assert.Equal("/api/device/revoke", hub.Requests[^1]);
    }

    [Fact]
    public async Task Executor_RunsEachOperationIdOnce()
    {
        var dir = Temp();
        var calls = new List<string>();
        async Task<JsonObject> Local(string path, JsonObject body, CancellationToken token)
        {
            lock (calls) calls.Add(path);
            await Task.Delay(50, token);
            if (J.S(body, "text") == "refused") throw new HttpRequestException("bad request", null, HttpStatusCode.BadRequest);
            if (J.S(body, "text") == "down") throw new HttpRequestException("down");
            return new JsonObject { ["ran"] = path };
        }
        var executor = new HubCommandExecutor(dir, Local);
        JsonObject Op(string id, string action, JsonObject? body = null) => new() { ["id"] = id, ["action"] = action, ["thread_id"] = "t 1", ["body"] = body ?? new JsonObject() };
        var twice = await Task.WhenAll(executor.Execute(Op("1", "send", new() { ["text"] = "hi" }), default), executor.Execute(Op("1", "send"), default));
        Assert.Equal(new[] { "/api/tasks/t%201/send" }, calls);
        Assert.Equal(twice[0].ToJsonString(), twice[1].ToJsonString());
        await executor.Execute(Op("2", "approval"), default);
        await executor.Execute(Op("3", "snooze", new() { ["event_id"] = "e1", ["seconds"] = 60 }), default);
        Assert.Equal(new[] { "/api/tasks/t%201/control/approval", "/api/events/e1/snooze" }, calls.Skip(1));
        Assert.Equal("rejected", J.S(await executor.Execute(Op("4", "delete"), default), "outcome"));
        Assert.Equal("rejected", J.S(await executor.Execute(Op("5", "send", new() { ["text"] = "refused" }), default), "outcome"));
        await Assert.ThrowsAsync<HttpRequestException>(() => executor.Execute(Op("6", "send", new() { ["text"] = "down" }), default));
        calls.Clear();
        var restarted = new HubCommandExecutor(dir, Local);
        Assert.Equal("unknown", J.S(await restarted.Execute(Op("6", "send", new() { ["text"] = "again" }), default), "outcome"));
        Assert.Equal("/api/tasks/t%201/send", J.S(await restarted.Execute(Op("1", "send"), default), "ran"));
        Assert.Empty(calls);
    }

    [Fact]
    public void Lease_HoldsOneAgentPerDataDir()
    {
        var dir = Temp();
        var first = AgentInstanceLease.TryAcquire(dir);
        Assert.NotNull(first);
        Assert.Null(AgentInstanceLease.TryAcquire(dir));
        first!.Dispose();
        using var second = AgentInstanceLease.TryAcquire(dir);
        Assert.NotNull(second);
    }

    [Fact]
    public async Task UpdateMirror_MirrorsTheSignedFeedAndRefusesUnsignedOrTampered()
    {
        using var rsa = RSA.Create(2048);
        var package = Encoding.UTF8.GetBytes("package-bytes");
        var manifest = new JsonObject { ["format"] = 1, ["files"] = new JsonObject { ["app-1.0.0-full.nupkg"] = new JsonObject { ["size"] = package.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(package)) } } }.ToJsonString();
        var signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        var served = manifest;
        var signed = true;
        using var hub = new Hub(18525, (path, _, _) => path.Split('/')[^1] switch
        {
            "manifest.json" => (200, served),
            "manifest.sig" => signed ? (200, signature) : (404, ""),
            "app-1.0.0-full.nupkg" => (200, "package-bytes"),
            _ => (404, ""),
        });
        using var http = new HttpClient { BaseAddress = new Uri(hub.Url) };
        var key = rsa.ExportSubjectPublicKeyInfoPem();
        var dir = Temp();
        await UpdateMirror.Sync(http, dir, key);
        var policy = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "updates", "policy.json")))!;
        Assert.Equal("package-bytes", File.ReadAllText(Path.Combine(J.S(policy, "directory"), "app-1.0.0-full.nupkg")));
        served = manifest.Replace("\"format\":1", "\"format\":1,\"extra\":1");
        await Assert.ThrowsAsync<CryptographicException>(() => UpdateMirror.Sync(http, Temp(), key));
        served = manifest;
        signed = false;
        var unsigned = Temp();
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateMirror.Sync(http, unsigned, key));
        Assert.False(File.Exists(Path.Combine(unsigned, "updates", "policy.json")));
    }
}
