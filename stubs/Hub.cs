// Stands in for the hub server that pairs agents and desktops, signs desktops in, keeps what
// agents post, hands them queued operations and serves a feed signed with RSA-PSS over manifest.json.
// Plain HTTP on 127.0.0.1: `hub <STATE_DIR> [port]` writes STATE_DIR/hub.json {url}; update files go in
// STATE_DIR/feed. A run drives it through POST /admin/codes {kind} → {code}, POST /admin/users
// {username,password}, POST /admin/operations {id?,action,thread_id,body} → {id} and GET /admin/state.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Reminder.Core;

static class HubStub
{
    public static async Task<int> Run(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Reminder.Stubs hub <STATE_DIR> [port]"); return 2; }
        string dir = Path.GetFullPath(args[0]), feed = Path.Combine(dir, "feed"), media = Path.Combine(dir, "media");
        string statePath = Path.Combine(dir, "hub-state.json"), keyPath = Path.Combine(dir, "update-key.pem");
        int port = args.Length > 1 ? int.Parse(args[1]) : 18500;
        Directory.CreateDirectory(feed);
        Directory.CreateDirectory(media);
        var state = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject() : new JsonObject();
        foreach (var key in new[] { "codes", "users", "devices", "tickets", "snapshots", "results", "media" }) state[key] ??= new JsonObject();
        state["operations"] ??= new JsonArray();
        using var rsa = RSA.Create(2048);
        if (File.Exists(keyPath)) rsa.ImportFromPem(File.ReadAllText(keyPath));
        else File.WriteAllText(keyPath, rsa.ExportRSAPrivateKeyPem());
        string publicKey = rsa.ExportSubjectPublicKeyInfoPem();

        string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
        JsonObject Issue(string kind, string label)
        {
            var device = new JsonObject { ["kind"] = kind, ["token"] = Hex(32), ["device_id"] = Hex(16), ["update_public_key"] = publicKey };
            state["devices"]![J.S(device, "token")] = new JsonObject { ["kind"] = kind, ["device_id"] = J.S(device, "device_id"), ["label"] = label };
            return device;
        }
        byte[] Manifest()
        {
            var files = new JsonObject();
            foreach (var file in Directory.GetFiles(feed).Order(StringComparer.Ordinal))
                files[Path.GetFileName(file)] = new JsonObject { ["size"] = new FileInfo(file).Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))) };
            return Encoding.UTF8.GetBytes(new JsonObject { ["format"] = 1, ["files"] = files }.ToJsonString());
        }
        (int, object) Handle(string method, string path, string query, string auth, byte[] bytes)
        {
            JsonObject Body() => bytes.Length == 0 ? new JsonObject() : JsonNode.Parse(bytes)!.AsObject();
            var parts = path.Trim('/').Split('/');
            var device = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? state["devices"]![auth[7..]] as JsonObject : null;
            switch (method, path)
            {
                case ("POST", "/api/pair"):
                    string code = J.S(Body(), "code");
                    if (state["codes"]![code] is not JsonObject pending) return (400, new JsonObject { ["error"] = "配对码无效或已使用" });
                    state["codes"]!.AsObject().Remove(code);
                    return (200, Issue(J.S(pending, "kind"), "paired"));
                case ("POST", "/api/auth/probe" or "/api/auth/login"):
                    var login = Body();
                    if (state["users"]![J.S(login, "username")] is not JsonValue hash || hash.ToString() != Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(J.S(login, "password")))))
                        return (401, new JsonObject { ["error"] = "账号或密码错误" });
                    return (200, parts[2] == "probe" ? new JsonObject { ["ok"] = true, ["username"] = J.S(login, "username") } : Issue("desktop", J.S(login, "label")));
                case ("GET", "/desktop/login"):
                    string ticket = query.StartsWith("?ticket=", StringComparison.Ordinal) ? query[8..] : "";
                    if (state["tickets"]![ticket] is not JsonObject valid || J.N(valid, "expires_at") < J.Now) return (403, "<!doctype html><p>登录入口已失效</p>");
                    state["tickets"]!.AsObject().Remove(ticket);
                    var rows = state["snapshots"]!.AsObject().SelectMany(s => s.Value!["tasks"] as JsonArray ?? [])
                        .Select(t => "<li>" + WebUtility.HtmlEncode(J.S(t, "title")) + " · " + WebUtility.HtmlEncode(J.S(t, "status")) + "</li>");
                    return (200, "<!doctype html><meta charset=utf-8><title>提醒中心</title><main class=\"task-center\"><ul>" + string.Concat(rows) + "</ul></main>");
                case ("POST", "/admin/codes"):
                    string fresh = Hex(32);
                    state["codes"]![fresh] = new JsonObject { ["kind"] = J.S(Body(), "kind", "agent") };
                    return (200, new JsonObject { ["code"] = fresh });
                case ("POST", "/admin/users"):
                    var user = Body();
                    state["users"]![J.S(user, "username")] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(J.S(user, "password"))));
                    return (200, new JsonObject { ["ok"] = true });
                case ("POST", "/admin/operations"):
                    var op = Body();
                    op["id"] = J.S(op, "id", Guid.NewGuid().ToString("N"));
                    op["body"] ??= new JsonObject();
                    op["done"] = false;
                    state["operations"]!.AsArray().Add(op);
                    return (200, new JsonObject { ["id"] = J.S(op, "id") });
                case ("GET", "/admin/state"):
                    return (200, state.DeepClone());
            }
            if (device == null) return (401, new JsonObject { ["error"] = "设备未登录或已撤销" });
            switch (method, parts)
            {
                case ("POST", ["api", "device", "revoke"]):
                    state["devices"]!.AsObject().Remove(auth[7..]);
                    return (200, new JsonObject { ["ok"] = true });
                case ("POST", ["api", "agent", "snapshot"]):
                    var snapshot = Body();
                    snapshot["received_at"] = J.Now;
                    state["snapshots"]![J.S(device, "device_id")] = snapshot;
                    return (200, new JsonObject
                    {
                        ["settings"] = state["settings"]?.DeepClone(),
                        ["operations"] = J.Array(state["operations"]!.AsArray().Where(o => !J.B(o, "done")).Select(o => new JsonObject { ["id"] = J.S(o, "id"), ["action"] = J.S(o, "action"), ["thread_id"] = J.S(o, "thread_id"), ["body"] = o!["body"]!.DeepClone() })),
                    });
                case ("POST", ["api", "agent", "results", var id]):
                    foreach (var queued in state["operations"]!.AsArray().Where(o => J.S(o, "id") == id)) queued!["done"] = true;
                    if (state["results"]![id] is not JsonArray reports) state["results"]![id] = reports = [];
                    reports.Add(Body());
                    return (200, new JsonObject { ["ok"] = true });
                case ("PUT", ["api", "agent", "media", var hash]):
                    if (!Regex.IsMatch(hash, "^[a-f0-9]{64}$") || Convert.ToHexStringLower(SHA256.HashData(bytes)) != hash) return (400, new JsonObject { ["error"] = "媒体校验失败" });
                    File.WriteAllBytes(Path.Combine(media, hash), bytes);
                    state["media"]![hash] = bytes.Length;
                    return (200, new JsonObject { ["ok"] = true });
                case ("GET", ["api", "agent", "update-feed", var name]):
                    if (name == "manifest.json") return (200, Manifest());
                    if (name == "manifest.sig") return (200, Encoding.UTF8.GetBytes(Convert.ToBase64String(rsa.SignData(Manifest(), HashAlgorithmName.SHA256, RSASignaturePadding.Pss))));
                    var served = Path.Combine(feed, name);
                    return Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9_.-]*$") && File.Exists(served) ? (200, File.ReadAllBytes(served)) : (404, new JsonObject { ["error"] = "没有此更新文件" });
                case ("POST", ["api", "desktop", "ticket"]):
                    string issued = Hex(32);
                    state["tickets"]![issued] = new JsonObject { ["device_id"] = J.S(device, "device_id"), ["expires_at"] = J.Now + 60 };
                    return (200, new JsonObject { ["path"] = "/desktop/login?ticket=" + issued });
                case ("POST", ["api", "source-events", var eventId, "ack" or "snooze"]):
                    var source = state["snapshots"]!.AsObject().SelectMany(s => s.Value!["events"] as JsonArray ?? []).FirstOrDefault(e => J.S(e, "id") == eventId)
                        ?? throw new KeyNotFoundException();
                    var queuedOp = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["action"] = parts[3], ["thread_id"] = J.S(source, "session_id"), ["body"] = new JsonObject { ["event_id"] = eventId, ["seconds"] = (int)J.N(Body(), "seconds", 600) }, ["done"] = false };
                    state["operations"]!.AsArray().Add(queuedOp);
                    return (200, new JsonObject { ["ok"] = true, ["operation_id"] = J.S(queuedOp, "id") });
                case ("POST", ["api", "settings"]):
                    var values = state["settings"]?["values"]?.DeepClone().AsObject() ?? new JsonObject();
                    foreach (var (k, v) in Body()) values[k] = v?.DeepClone();
                    state["settings"] = new JsonObject { ["revision"] = J.N(state["settings"], "revision") + 1, ["values"] = values };
                    return (200, state["settings"]!.DeepClone());
            }
            return (404, new JsonObject { ["error"] = "未知接口" });
        }

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        J.WriteAtomic(Path.Combine(dir, "hub.json"), new JsonObject { ["url"] = $"http://127.0.0.1:{port}" });
        Console.WriteLine($"hub stand-in on http://127.0.0.1:{port}");
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(async () =>
            {
                using var input = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(input);
                (int status, object reply) result;
                lock (state)
                {
                    try { result = Handle(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Url.Query, context.Request.Headers["Authorization"] ?? "", input.ToArray()); }
                    catch (KeyNotFoundException) { result = (404, new JsonObject { ["error"] = "事件不存在" }); }
                    catch (Exception e) { result = (400, new JsonObject { ["error"] = e.Message }); }
                    J.WriteAtomic(statePath, state);
                }
                var (type, body) = result.reply switch
                {
                    string html => ("text/html; charset=utf-8", Encoding.UTF8.GetBytes(html)),
                    byte[] raw => ("application/octet-stream", raw),
                    JsonNode json => ("application/json", Encoding.UTF8.GetBytes(json.ToJsonString(J.Options))),
                    _ => ("text/plain", Array.Empty<byte>()),
                };
                context.Response.StatusCode = result.status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            });
        }
    }
}
