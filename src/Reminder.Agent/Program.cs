/*
 * Runs a desktop agent that either pairs with a remote hub and exits, or, once paired, loops every
 * two seconds mirroring a local service's state to that hub. Each pass reads the local /api/state,
 * attaches detail for one task chosen in rotation, posts the snapshot to the hub, applies any
 * newer settings revision locally, and runs each operation the hub returns, posting each result
 * back. Local calls go through LocalJson, which rereads connection.json on every call, while hub
 * calls share one client carrying the paired bearer token. Images found in task detail are fetched
 * locally, keyed by SHA-256 and uploaded to the hub once per run.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Reminder.Core;

class Program {
    static async Task Main(string[] args) {
        string data = Paths.Data;
        string target = Path.Combine(data, "hub-agent.json");
        // Redirects are not followed on either client, so a 3xx reply reaches
        // EnsureSuccessStatusCode and fails the call.
        using var hub = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) {
            Timeout = TimeSpan.FromSeconds(12)
        };
        using var local = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) {
            Timeout = TimeSpan.FromSeconds(5)
        };
        // Pairing needs the hub address after --pair and a file after --code-file whose trimmed
        // text is the code; Arg throws if either value is missing, and no sync loop starts.
        if (args.Contains("--pair")) {
            await HubPairing.Connect(
                data,
                Arg(args, "--pair"),
                File.ReadAllText(Arg(args, "--code-file")).Trim(),
                ["agent", "desktop"]);
            Console.WriteLine("电脑已配对，凭证保存在本机运行目录。未发送会话数据。");
            return;
        }
        if (!File.Exists(target)) { Console.WriteLine("请先使用 --pair <HTTPS地址> --code-file <配对码文件> 配对。"); return; }
        // The lease is per data directory; null means another agent already holds it, and the
        // using keeps it for the whole run.
        using var instance = AgentInstanceLease.TryAcquire(data);
        if (instance == null) { Console.WriteLine("同一运行目录已有同步程序。"); return; }
        var config = JsonNode.Parse(File.ReadAllText(target))!;
        // Url guarantees a trailing "/", so relative paths such as "api/agent/snapshot" resolve
        // below the hub root.
        hub.BaseAddress = Url(J.S(config, "url"));
        hub.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", J.S(config, "token"));
        using var cancel = new CancellationTokenSource();
        // Ctrl+C cancels the token instead of ending the process, so the loop stops at its next
        // await and the lease and clients are disposed.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
        Console.WriteLine("电脑同步已启动；仅连接已配对服务端，不启动或重启 Codex。");
        // Starting at 0 makes the first pass run the update sync.
        double lastUpdate = 0;
        int detailIndex = 0;
        // The callback ignores its token; LocalJson always uses cancel.Token.
        var executor = new HubCommandExecutor(data, (path, body, ct) => LocalJson(path, body));
        // Kept only in memory, so after a restart every image is uploaded again.
        var uploadedMedia = new HashSet<string>();
        async Task<JsonObject> Detail(string id, string? cursor = null) {
            var detail = await LocalJson("/api/tasks/" + Uri.EscapeDataString(id) +
                (cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(cursor)));
            foreach (var item in (detail["items"] as JsonArray ?? []).OfType<JsonObject>()) {
                var blobs = new JsonArray();
                // At most 16 images per item; any failure on one image drops just that image
                // through the empty catch.
                foreach (var image in (item["images"] as JsonArray ?? []).OfType<JsonObject>().Take(16)) {
                    try {
                        string url = J.S(image, "url");
                        // Only paths of the form /media/image/ plus 48 lowercase hex characters
                        // are fetched from the local server.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(url, "^/media/image/[a-f0-9]{48}$")) continue;
                        var connection = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "connection.json")))!;
                        using var response = await local
                            .GetAsync(J.S(connection, "url").TrimEnd('/') + url, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                        response.EnsureSuccessStatusCode();
                        // A declared length over the limit is skipped here; content without a
                        // declared length is bounded by the loop below.
                        if (response.Content.Headers.ContentLength is > ImageStore.MaximumBytes) continue;
                        await using var input = await response.Content.ReadAsStreamAsync(cancel.Token);
                        using var output = new MemoryStream();
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, cancel.Token)) > 0) {
                            // The check runs before writing, so the buffer never exceeds
                            // MaximumBytes; the throw lands in the empty catch and skips the
                            // image.
                            if (output.Length + read > ImageStore.MaximumBytes) throw new IOException();
                            output.Write(buffer, 0, read);
                        }
                        var bytes = output.ToArray();
                        string hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
                        if (!uploadedMedia.Contains(hash)) {
                            using var payload = new ByteArrayContent(bytes);
                            using var uploaded = await hub.PutAsync("api/agent/media/" + hash, payload, cancel.Token);
                            uploaded.EnsureSuccessStatusCode();
                            uploadedMedia.Add(hash);
                        }
                        // attachment is true when the item text does not contain the source
                        // verbatim (ordinal, case-sensitive); an empty source always counts as
                        // contained, giving false.
                        blobs.Add(new JsonObject {
                            ["source"] = J.S(image, "source"),
                            ["media_key"] = hash,
                            ["attachment"] = !J.S(item, "text").Contains(J.S(image, "source"), StringComparison.Ordinal),
                        });
                    } catch { }
                }
                // The raw image, attachment and HTML fields are removed so the detail sent on
                // carries media keys instead.
                item.Remove("images");
                item.Remove("attachments");
                item.Remove("content_html");
                item["image_blobs"] = blobs;
            }
            return detail;
        }
        double settingsRevision = 0;
        string settingsReceiptPath = Path.Combine(data, "hub-agent-settings.json");
        var savedSettings = File.Exists(settingsReceiptPath) ? JsonNode.Parse(File.ReadAllText(settingsReceiptPath)) : null;
        // The stored revision is reused only if the receipt names the same device_id; otherwise it
        // starts at 0 and the hub's settings are applied again.
        if (J.S(savedSettings, "device_id") == J.S(config, "device_id")) settingsRevision = J.N(savedSettings, "revision");
        while (!cancel.IsCancellationRequested) {
            try {
                if (J.Now - lastUpdate > 21_600) {
                    // lastUpdate is set before the attempt, so a failed update sync also waits the
                    // full interval before retrying.
                    lastUpdate = J.Now;
                    try { await UpdateMirror.Sync(hub, data, J.S(config, "update_public_key"), cancel.Token); }
                    catch { Console.WriteLine("更新源同步未完成，保留当前版本。"); }
                }
                var state = await LocalJson("/api/state");
                var tasks = (state["tasks"] as JsonArray ?? []).OfType<JsonObject>().Take(200).ToArray();
                if (tasks.Length > 0) {
                    // Masking with int.MaxValue keeps the index non-negative after detailIndex
                    // wraps; with 5 tasks and detailIndex 7 the third task (index 2) is chosen.
                    var active = tasks[(detailIndex++ & int.MaxValue) % tasks.Length];
                    try {
                        active["detail"] = await Detail(J.S(active, "id"));
                    } catch { }
                }
                // Nodes from state are deep-cloned because a JsonNode can belong to only one
                // parent.
                var snapshot = new JsonObject {
                    ["tasks"] = J.Array(tasks),
                    ["events"] = state["events"]?.DeepClone(),
                    ["source"] = state["source"]?.DeepClone(),
                    ["source_now"] = J.N(state, "now", J.Now),
                    ["message_deliveries"] = state["message_deliveries"]?.DeepClone(),
                    ["presence"] = state["runtime"]?["effective_presence"]?.DeepClone(),
                };
                using var response = await hub.PostAsJsonAsync("api/agent/snapshot", snapshot, cancel.Token);
                response.EnsureSuccessStatusCode();
                string replyText = await response.Content.ReadAsStringAsync(cancel.Token);
                var reply = JsonNode.Parse(replyText)!;
                // Only a strictly higher revision is applied, and the revision and receipt change
                // only after the local POST succeeds, so a failed apply is retried next pass.
                if (reply["settings"] is JsonObject desired && J.N(desired, "revision") > settingsRevision) {
                    if (desired["values"] is JsonObject values) {
                        await LocalJson("/api/settings", values);
                        settingsRevision = J.N(desired, "revision");
                        J.WriteAtomic(settingsReceiptPath, new JsonObject { ["revision"] = settingsRevision, ["device_id"] = J.S(config, "device_id") });
                    }
                }
                var operations = reply["operations"] as JsonArray ?? [];
                // Operations run one after another; an exception skips the rest of this reply's
                // operations until the next pass.
                foreach (var operation in operations.OfType<JsonObject>()) await Execute(operation);
            } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
                // Only our own cancellation ends the loop; a timeout's OperationCanceledException
                // falls through to the general catch and the loop retries.
                break;
            } catch {
                Console.WriteLine("同步暂不可用，保留本地提醒；稍后重连。");
            }
            try { await Task.Delay(2000, cancel.Token); } catch (OperationCanceledException) { break; }
        }

        // Sends GET when body is null, otherwise a POST with JSON; the reply must be a JSON object
        // or the AsObject call throws.
        async Task<JsonObject> LocalJson(string path, JsonObject? body = null) {
            var connection = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "connection.json")))!;
            var origin = ShellNavigation.LocalOrigin(J.S(connection, "url"));
            // Reading connection.json on every call picks up a changed local address or token
            // without a restart.
            local.DefaultRequestHeaders.Authorization = new("Bearer", J.S(connection, "token"));
            using var response = body == null
                ? await local.GetAsync(new Uri(origin, path), cancel.Token)
                : await local.PostAsJsonAsync(new Uri(origin, path), body, cancel.Token);
            response.EnsureSuccessStatusCode();
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel.Token))!.AsObject();
        }
        // Detail requests are answered here, with an empty cursor meaning the first page; a read
        // failure becomes an "unavailable" outcome instead of an exception, and a failed result
        // upload does throw to the main loop.
        async Task Execute(JsonObject op) {
            string id = J.S(op, "id");
            JsonObject outcome;
            if (J.S(op, "action") == "detail") {
                string cursor = J.S(op["body"], "cursor");
                try {
                    outcome = new JsonObject {
                        ["detail"] = await Detail(J.S(op, "thread_id"), cursor == "" ? null : cursor),
                    };
                } catch {
                    outcome = new JsonObject { ["outcome"] = "unavailable", ["message"] = "会话暂不可读" };
                }
            } else outcome = await executor.Execute(op, cancel.Token);
            using var uploaded = await hub.PostAsJsonAsync("api/agent/results/" + Uri.EscapeDataString(id), outcome, cancel.Token);
            uploaded.EnsureSuccessStatusCode();
        }
    }
    static string Arg(string[] args, string key) {
        int index = Array.IndexOf(args, key);
        // Throws when the key is absent or is the last argument, naming the key in the exception.
        if (index < 0 || index + 1 >= args.Length) throw new ArgumentException(key);
        return args[index + 1];
    }
    static Uri Url(string value) {
        if (!Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out var uri) || uri.UserInfo != "" || uri.AbsolutePath != "/" ||
            (uri.Scheme != "https" && !(uri.Scheme == "http" && (uri.Host == "127.0.0.1" || uri.Host == "localhost"))))
            throw new ArgumentException("服务端必须是 HTTPS；本机测试允许回环 HTTP");
        return uri;
    }
}
