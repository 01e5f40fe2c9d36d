/*
 * Mirrors a signed update feed from the server into a local folder and gates every use of its
 * files on the manifest's RSA signature. Sync downloads manifest.json and manifest.sig with byte
 * caps and writes them into a folder named by the manifest's SHA-256. It then builds an
 * UpdateTrust over that folder, which must exist before the file list is read. Each listed file is
 * downloaded or reused, and its hash is checked. policy.json is rewritten only at the very end.
 * UpdateTrust also supplies ApplyBlocker, which turns session state into a reason to postpone
 * installation, or null.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Reminder.Core;
public static class UpdateMirror
{
    public static async Task Sync(HttpClient http, string directory, string publicKey, CancellationToken token = default)
    {
        // Returns without work when no key is given or a security hold exists. It rejects PEM text
        // holding a private key and keys under 2048 bits before anything is downloaded.
        if (publicKey == "" || UpdateTrust.SecurityHold) return; using var key = RSA.Create(); if (publicKey.Contains("PRIVATE KEY", StringComparison.Ordinal)) throw new ArgumentException(); key.ImportFromPem(publicKey); if (key.KeySize < 2048) throw new ArgumentException();
        string root = Path.Combine(directory, "updates"); Directory.CreateDirectory(root);
        string policyPath = Path.Combine(root, "policy.json");
        // Once policy.json records a key, a different key throws instead of replacing it. The two
        // keys are compared after removing carriage returns and outer whitespace.
        if (File.Exists(policyPath) && JsonHelper.GetString(JsonNode.Parse(File.ReadAllText(policyPath)), "public_key", "").Replace("\r", "").Trim() != publicKey.Replace("\r", "").Trim()) throw new ArgumentException("保留原更新发布密钥，不能自动换钥");
        // Buffers the whole response in memory. It throws IOException if the declared
        // Content-Length or the bytes actually read exceed the limit.
        async Task<byte[]> DownloadBounded(string name, int limit)
        {
            using var r = await http.GetAsync("api/agent/update-feed/" + Uri.EscapeDataString(name), HttpCompletionOption.ResponseHeadersRead, token); r.EnsureSuccessStatusCode();
            if (r.Content.Headers.ContentLength > limit) throw new IOException();
            using var input = await r.Content.ReadAsStreamAsync(token); using var bytes = new MemoryStream(); var buffer = new byte[81920]; int count; while ((count = await input.ReadAsync(buffer, token)) > 0) { if (bytes.Length + count > limit) throw new IOException(); bytes.Write(buffer, 0, count); }
            return bytes.ToArray();
        }
        // The limit is the manifest's declared size, and the body must match it exactly. A short
        // or long body throws, which leaves a partial file that a later run's Verify rejects and
        // downloads again.
        async Task DownloadToFile(string name, string path, long limit)
        {
            using var r = await http.GetAsync("api/agent/update-feed/" + Uri.EscapeDataString(name), HttpCompletionOption.ResponseHeadersRead, token); r.EnsureSuccessStatusCode();
            if (r.Content.Headers.ContentLength > limit) throw new IOException();
            using var input = await r.Content.ReadAsStreamAsync(token); await using var output = File.Create(path); var buffer = new byte[81920]; long count = 0; int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0) { count += read; if (count > limit) throw new IOException(); await output.WriteAsync(buffer.AsMemory(0, read), token); }
            if (count != limit) throw new IOException();
        }
        // These caps of 1 MiB and 4096 bytes match the ones UpdateTrust's constructor applies when
        // it reads the same files back.
        var document = await DownloadBounded("manifest.json", 1048576); var signature = await DownloadBounded("manifest.sig", 4096);
        // Each distinct manifest gets its own folder, so rerunning with an unchanged manifest
        // reuses the files already verified there.
        string hash = Convert.ToHexStringLower(SHA256.HashData(document)), target = Path.Combine(root, "server-feed", hash); Directory.CreateDirectory(target);
        File.WriteAllBytes(Path.Combine(target, "manifest.json"), document); File.WriteAllBytes(Path.Combine(target, "manifest.sig"), signature);
        // The constructor throws unless the signature verifies, so nothing in the file list is
        // acted on before this point.
        var trust = new UpdateTrust(target, publicKey);
        var files = JsonNode.Parse(document)?["files"] as JsonObject ?? throw new ArgumentException();
        // Allows at most 100 entries and 1 GiB of declared total size; for example, three 400 MiB
        // files total 1200 MiB and throw.
        if (files.Count > 100 || files.Sum(p => JsonHelper.GetNumber(p.Value, "size")) > 1073741824) throw new IOException("更新源超出缓存上限");
        foreach (var p in files)
        {
            string name = p.Key; double size = JsonHelper.GetNumber(p.Value, "size");
            // A name starts with a letter or digit and is at most 200 characters, and it must end
            // in .nupkg or look like releases.win-x64.json. The size must be a non-negative whole
            // number.
            if (!Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9_.-]{0,199}$") || (!name.EndsWith(".nupkg", StringComparison.Ordinal) && !Regex.IsMatch(name, @"^releases\.[a-z0-9-]+\.json$")) || size < 0 || size != Math.Truncate(size)) throw new ArgumentException("不支持的更新文件");
            string path = Path.Combine(target, name);
            // Only a CryptographicException, meaning a size or hash mismatch, falls through to a
            // fresh download; other errors propagate.
            bool ok = false; if (File.Exists(path)) try { trust.Verify(name, path); ok = true; } catch (CryptographicException) { }
            if (ok) continue; await DownloadToFile(name, path, (long)size); trust.Verify(name, path);
        }
        // Checked again because a hold may have appeared during the downloads; policy then stays
        // on the previous folder.
        if (UpdateTrust.SecurityHold) return;
        JsonHelper.WriteAtomic(policyPath, new JsonObject { ["directory"] = target, ["public_key"] = publicKey });
    }
}
public sealed class UpdateTrust
{
    /// <summary>
    /// The "files" object of a manifest whose signature has been verified; names are looked up here
    /// before any path is trusted.
    /// </summary>
    private readonly JsonObject files;
    /// <summary>
    /// Evaluated on every read: a hold exists if security-hold.json is present under Paths.Data or
    /// under a fixed per-user data folder, LocalApplicationData on Windows and ~/.local/share
    /// elsewhere.
    /// </summary>
    public static bool SecurityHold => File.Exists(Path.Combine(Paths.Data, "updates", "security-hold.json")) || File.Exists(Path.Combine(OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexReminder") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "codex-reminder"), "updates", "security-hold.json"));
    public string DirectoryPath { get; }
    public UpdateTrust(string directory, string publicKey)
    {
        // Paths starting with two backslashes, which are network shares, are refused.
        DirectoryPath = Path.GetFullPath(directory); if (DirectoryPath.StartsWith(@"\\", StringComparison.Ordinal) || !Directory.Exists(DirectoryPath)) throw new ArgumentException("本地更新源必须是本机目录");
        RejectLinks(DirectoryPath); byte[] manifest = ReadBounded(Path.Combine(DirectoryPath, "manifest.json"), 1048576), signature = ReadBounded(Path.Combine(DirectoryPath, "manifest.sig"), 4096);
        // The signature file is trimmed base64 text, checked with RSA-PSS and SHA-256 over the raw
        // manifest bytes.
        using var key = RSA.Create(); key.ImportFromPem(publicKey); if (key.KeySize < 2048 || !key.VerifyData(manifest, Convert.FromBase64String(Encoding.UTF8.GetString(signature).Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new CryptographicException("更新签名无效");
        JsonObject m = JsonNode.Parse(manifest)!.AsObject(); if (JsonHelper.GetNumber(m, "format") != 1 || m["files"] is not JsonObject f) throw new ArgumentException("更新清单格式不兼容");
        files = f;
    }
    private static byte[] ReadBounded(string path, int limit)
    {
        RejectLinks(path); if (new FileInfo(path).Length > limit) throw new IOException("更新清单过大"); return File.ReadAllBytes(path);
    }
    public static void RejectLinks(string path)
    {
        // Walks from the path up to the root, throwing if any level is a symlink or junction.
        // File.GetAttributes needs every level to exist.
        for (string? p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p)) if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("更新源不接受符号链接或重解析点");
    }
    public string PathFor(string name)
    {
        // Besides the name pattern, the name must be a key in the signed files object whose value
        // is an object.
        if (!Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9_.-]{0,199}$") || name is "." or ".." || files[name] is not JsonObject) throw new ArgumentException("文件不在签名清单内"); string path = Path.Combine(DirectoryPath, name); RejectLinks(path); return path;
    }
    public void Verify(string name, string path)
    {
        // PathFor runs only for its name checks; the caller's path is what gets hashed.
        PathFor(name); RejectLinks(path); var node = files[name]!;
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Opened with FileShare.Read so no writer can change the file while its length and
        // streamed SHA-256 are compared with the manifest entry.
        if (file.Length != JsonHelper.GetNumber(node, "size") || file.Length > 1073741824L || Convert.ToHexStringLower(SHA256.HashData(file)) != JsonHelper.GetString(node, "sha256"))
            throw new CryptographicException("更新文件校验失败");
    }
    public string ReadFeed(string name)
    {
        // Index files are read whole, capped at 2 MiB, and hashed in memory.
        byte[] b = ReadBounded(PathFor(name), 2097152); JsonNode node = files[name]!;
        if (b.Length != JsonHelper.GetNumber(node, "size") || Convert.ToHexStringLower(SHA256.HashData(b)) != JsonHelper.GetString(node, "sha256")) throw new CryptographicException("更新索引被修改");
        return Encoding.UTF8.GetString(b).TrimStart('\uFEFF');
    }
    public static string? ApplyBlocker(JsonObject state, bool connected, bool hidden, bool bridgeConnected)
    {
        // Checks run in order and return the first reason found. Here the session source must be
        // available and last_sync_at no more than 15 behind JsonHelper.Now.
        if (!connected || !JsonHelper.GetBool(state["source"], "available") || JsonHelper.Now - JsonHelper.GetNumber(state["source"], "last_sync_at") > 15) return "等待本机会话状态同步";
        if (bridgeConnected) return "实验桥接仍在连接，稍后再安装";
        var tasks = state["tasks"] as JsonArray ?? new JsonArray();
        // Native-transport operations still reserved, dispatching or unknown hold back
        // installation.
        if (tasks.OfType<JsonObject>().Any(t => JsonHelper.GetString(t["control"], "transport") == "native" && (t["control"]?["operations"] as JsonArray ?? new JsonArray()).Any(o => { string s = JsonHelper.GetString(o, "status"); return s is "reserved" or "dispatching" or "unknown"; }))) return "还有原生操作结果待核对，暂缓安装";
        var deliveries = state["message_deliveries"] as JsonArray ?? new JsonArray(); if (deliveries.Any(m => m != null && MessageDelivery.Pending(m))) return "还有消息正在提交或等待原会话确认";
        if (tasks.Any(t => JsonHelper.GetString(t, "status") is "running" or "waiting")) return "还有任务正在执行或等待处理";
        // Any other status, including a missing one, counts as unconfirmed; running and waiting
        // tasks were already reported just above.
        if (tasks.Any(t => JsonHelper.GetString(t, "status") is not ("completed" or "failed" or "interrupted"))) return "任务状态尚未确认，暂缓安装";
        var events = state["events"] as JsonArray ?? new JsonArray();
        if (events.Any(e => JsonHelper.GetString(e, "status") == "active")) return "有尚未处理的提醒";
        // When everything is settled, installation proceeds only while the window is hidden to the
        // tray.
        return hidden ? null : "关闭任务中心收起到托盘后自动安装";
    }
}
