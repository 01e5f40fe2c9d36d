/*
 * Handles the desktop app's traffic with a local HTTP backend and, when a pairing record exists, a
 * remote hub. Every local call first runs Connect, which re-reads connection.json to set the URL
 * and bearer token. Poll fetches the state snapshot and raises Updated and Command, and Tasks and
 * Active build lists from that snapshot. Image fetches session pictures from either origin, with a
 * size cap and a weak-reference cache. Other members start and stop the host and agent processes,
 * and review mode substitutes sample data for most network work.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Media.Imaging;
using Reminder.Core;

namespace Reminder.Desktop;

public sealed class LocalClient : IDisposable
{
    /// <summary>
    /// Shared client for local calls. Connect overwrites its Authorization header before each use,
    /// and the 4-second timeout bounds every poll.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Single-permit gate, so overlapping Poll calls wait rather than interleave their State
    /// writes.
    /// </summary>
    private readonly SemaphoreSlim pollGate = new(1, 1);
    /// <summary>
    /// Keyed by origin authority plus path. Weak references let unused bitmaps be collected, so
    /// every hit is confirmed with TryGetTarget.
    /// </summary>
    private readonly Dictionary<string, WeakReference<Bitmap>> images = [];
    /// <summary>
    /// Only the process started by EnsureAgent is tracked here and killed by StopOwnedAgent.
    /// </summary>
    private Process? ownedAgent;
    /// <summary>
    /// Set only after SharedDesktopPage accepts a ticket and cleared when it starts; while null,
    /// Image rejects every remote origin.
    /// </summary>
    private Uri? hubOrigin;
    private string hubToken = "";

    public async Task<Bitmap> Image(string path, Uri? imageOrigin = null)
    {
        // Requires /media/image/ followed by exactly 48 lowercase hex characters, so no query or
        // other route can be requested.
        if (!System.Text.RegularExpressions.Regex.IsMatch(path, "^/media/image/[a-f0-9]{48}$")) throw new ArgumentException("无效的会话图片");
        Connect();
        var origin = imageOrigin ?? new Uri(Url);
        var remote = origin.GetLeftPart(UriPartial.Authority) != new Uri(Url).GetLeftPart(UriPartial.Authority);
        // A remote image is accepted only from the paired hub's authority; any other host is
        // refused before a request is built.
        if (remote && (hubOrigin == null || origin.GetLeftPart(UriPartial.Authority) != hubOrigin.GetLeftPart(UriPartial.Authority))) throw new ArgumentException("图片来源未配对");
        var key = origin.GetLeftPart(UriPartial.Authority) + path;
        if (images.TryGetValue(key, out var cached) && cached.TryGetTarget(out var hit)) return hit;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(origin, path));
        // No redirects and no proxy, so the hub token reaches only the origin that was checked.
        using var remoteHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(12) };
        if (remote) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", hubToken);
        using var response = await (remote ? remoteHttp : http).SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Refuses early when the declared length exceeds the cap. A missing Content-Length
        // compares false here, so the read loop enforces the same limit.
        if (response.Content.Headers.ContentLength > ImageStore.MaximumBytes) throw new IOException("图片过大");
        await using var input = await response.Content.ReadAsStreamAsync();
        await using var output = new MemoryStream();
        var buffer = new byte[81_920];
        int read;
        while ((read = await input.ReadAsync(buffer)) > 0)
        {
            // The check runs before writing, so the buffer never grows past
            // ImageStore.MaximumBytes even if the server sends more than it declared.
            if (output.Length + read > ImageStore.MaximumBytes) throw new IOException("图片过大");
            output.Write(buffer, 0, read);
        }
        output.Position = 0;
        var bitmap = Bitmap.DecodeToWidth(output, 1280);
        // Another call may have cached the same key during the awaits. The earlier bitmap wins,
        // and this one is disposed so only one instance is shared.
        if (images.TryGetValue(key, out cached) && cached.TryGetTarget(out hit))
        {
            bitmap.Dispose();
            return hit;
        }
        // Once the cache holds more than 256 entries, only keys whose bitmaps were collected are
        // removed, so the count can stay above 256.
        if (images.Count > 256) foreach (var stale in images.Where(p => !p.Value.TryGetTarget(out _)).Select(p => p.Key).ToArray()) images.Remove(stale);
        images[key] = new(bitmap);
        return bitmap;
    }
    /// <summary>
    /// Empty snapshot shape, so Tasks and Active find arrays before the first poll.
    /// </summary>
    public JsonObject State { get; private set; } = new() { ["tasks"] = new JsonArray(), ["events"] = new JsonArray(), ["settings"] = Store.Defaults, ["source"] = new JsonObject() };
    public bool Review { get; }
    public bool HubConfigured => !Review && File.Exists(Path.Combine(Paths.Data, "hub-agent.json"));
    public bool Connected { get; private set; }
    public string HubDeviceId { get; private set; } = "";
    public event Action<JsonObject>? Updated;
    public event Action<string>? Command;
    public string? Selected { get; set; }
    public string Url { get; private set; } = "http://127.0.0.1:17432";
    public LocalClient(bool review)
    {
        Review = review;
        if (review) State = DesignSamples.State();
    }
    void Connect()
    {
        var c = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Data, "connection.json")))!;
        var origin = new Uri(J.S(c, "url"));
        if (origin.Scheme != Uri.UriSchemeHttp || origin.Host is not ("127.0.0.1" or "localhost") || origin.AbsolutePath != "/") throw new InvalidOperationException("仅连接本机服务");
        // The trailing slash is trimmed because callers append paths that begin with a slash.
        Url = J.S(c, "url").TrimEnd('/');
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", J.S(c, "token"));
    }
    public Task ConnectHost()
    {
        Connect();
        return Task.CompletedTask;
    }
    public async Task<Uri?> SharedDesktopPage()
    {
        // Pairing fields are cleared first, so any later return or exception leaves remote images
        // refused.
        HubDeviceId = "";
        hubOrigin = null;
        hubToken = "";
        var path = Path.Combine(Paths.Data, "hub-agent.json");
        if (Review || !File.Exists(path)) return null;
        UpdateTrust.RejectLinks(path);
        if (new FileInfo(path).Length > 16_000) throw new IOException("配对配置无效");
        var record = JsonNode.Parse(File.ReadAllText(path))!;
        if (J.S(record, "kind") != "desktop") return null;
        var origin = ShellNavigation.TrustedHubOrigin(J.S(record, "url"));
        using var remote = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(6) };
        remote.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", J.S(record, "token"));
        using var response = await remote.PostAsync(new Uri(origin, "/api/desktop/ticket"), new StringContent("{}", Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        var ticket = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        var requested = new Uri(origin, J.S(ticket, "path"));
        // The ticket path is resolved against the hub origin and must equal /desktop/login, so the
        // reply cannot send the shell to another page.
        if (!ShellNavigation.Allowed(origin, requested) || requested.AbsolutePath != "/desktop/login") throw new IOException("服务端登录入口无效");
        // Pairing state is published only after the ticket check passes.
        HubDeviceId = J.S(record, "device_id");
        hubOrigin = origin;
        hubToken = J.S(record, "token");
        return requested;
    }
    public async Task<JsonObject> Call(string path, JsonObject? body = null)
    {
        Connect();
        // A null body means GET; any body, even an empty object, means a JSON POST.
        using var response = body == null ? await http.GetAsync(Url + path) : await http.PostAsync(Url + path, new StringContent(body.ToJsonString(J.Options), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        // A reply that is valid JSON but not an object becomes an empty object; invalid JSON still
        // throws.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject ?? new JsonObject();
    }
    public async Task Poll()
    {
        await pollGate.WaitAsync();
        try
        {
            if (Review)
            {
                Connected = true;
                Updated?.Invoke(State);
                return;
            }
            // Each desktop_actions entry is raised as a Command. If desktop_enabled is set and a
            // desktop_notices id matches an active event whose snoozed_until has passed, "widget"
            // is raised as well. Any failure marks the client disconnected but still raises
            // Updated with the previous State.
            try { State = await Call("/api/desktop/poll", new JsonObject()); Connected = true; Updated?.Invoke(State); foreach (var a in State["desktop_actions"] as JsonArray ?? []) Command?.Invoke(a!.ToString()); if (J.B(State["settings"], "desktop_enabled", false) && (State["desktop_notices"] as JsonArray ?? []).Any(n => Active.Any(e => J.S(e, "id") == n?.ToString() && J.N(e, "snoozed_until") <= J.Now))) Command?.Invoke("widget"); }
            catch { Connected = false; Updated?.Invoke(State); }
        }
        finally
        {
            // Released in finally, so a throwing handler cannot block later polls.
            pollGate.Release();
        }
    }
    public Task<JsonObject> Detail(JsonObject t, string? cursor = null)
    {
        // Event-only rows have no backend session, so they get an empty items list without a
        // request.
        return Review ? Task.FromResult(DesignSamples.Detail(t)) : J.B(t, "event_only") ? Task.FromResult(new JsonObject { ["items"] = new JsonArray() }) : Call("/api/tasks/" + Uri.EscapeDataString(J.S(t, "id")) + (cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(cursor)));
    }
    async Task HubOrLocal(string localPath, string hubPath, JsonObject body)
    {
        var path = Path.Combine(Paths.Data, "hub-agent.json");
        // With a pairing record present, the action is posted only to the hub and the local
        // backend is not called.
        if (!File.Exists(path)) { await Call(localPath, body); return; }
        UpdateTrust.RejectLinks(path);
        var record = JsonNode.Parse(File.ReadAllText(path))!;
        using var remote = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };
        remote.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", J.S(record, "token"));
        using var response = await remote.PostAsync(new Uri(ShellNavigation.TrustedHubOrigin(J.S(record, "url")), hubPath), new StringContent(body.ToJsonString(J.Options), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }
    public async Task Act(string id, string action)
    {
        // Posts a seconds value of 600, then polls so the UI reflects the change.
        if (!Review) await HubOrLocal("/api/events/" + Uri.EscapeDataString(id) + "/" + action, "/api/source-events/" + Uri.EscapeDataString(id) + "/" + action, new JsonObject { ["seconds"] = 600 });
        await Poll();
    }
    public async Task Mode(string mode)
    {
        // In review mode only the in-memory sample settings change.
        if (!Review) await HubOrLocal("/api/settings", "/api/settings", new JsonObject { ["presence_mode"] = mode }); else State["settings"]!["presence_mode"] = mode;
        await Poll();
    }
    public List<JsonObject> Tasks
    {
        get
        {
            // Tasks are deep-cloned so that Decorate and callers can modify the list without
            // altering State.
            var tasks = (State["tasks"] as JsonArray ?? []).OfType<JsonObject>().Select(t => (JsonObject)t.DeepClone()).ToList();
            // Each active event whose session_id has no matching task becomes an event_only row.
            // Kind complete maps to status completed with a null waiting value; any other kind
            // maps to waiting, with the kind and message attached.
            foreach (var e in Active) if (tasks.All(t => J.S(t, "id") != J.S(e, "session_id"))) tasks.Add(new JsonObject { ["id"] = J.S(e, "session_id"), ["title"] = J.S(e, "title"), ["machine"] = J.S(e, "machine"), ["account"] = J.S(e, "account"), ["project"] = J.S(e, "project"), ["brief"] = J.S(e, "message"), ["preview"] = J.S(e, "message"), ["status"] = J.S(e, "kind") == "complete" ? "completed" : "waiting", ["event_only"] = true, ["waiting"] = J.S(e, "kind") == "complete" ? null : new JsonObject { ["kind"] = J.S(e, "kind"), ["text"] = J.S(e, "message") } });
            ConversationPresentation.Decorate(tasks, Active);
            return tasks;
        }
    }
    public List<JsonObject> Active => (State["events"] as JsonArray ?? []).OfType<JsonObject>().Where(e => J.S(e, "status") == "active").ToList();
    public async Task EnsureHost()
    {
        if (!Review) NativeAdapterCatalog.InitializeDesktop(Paths.Data);
        JsonObject? health = null;
        try { health = await Call("/api/health"); } catch { }
        if (health != null)
        {
            // A reachable backend must report C# and desktop_shell 1. Any other running backend is
            // left in place and an error is thrown, rather than starting a second one.
            if (J.S(health, "backend") == "C#" && J.N(health, "desktop_shell") == 1) return;
            throw new InvalidOperationException("当前本地后台尚不支持共用桌面页面；请先完成本程序的版本迁移，现有后台继续运行。");
        }
        var host = FindHost() ?? throw new FileNotFoundException("请先运行 Start-Reminder 构建本地后台");
        var info = ComponentLaunch.For(host);
        info.ArgumentList.Add("--port");
        // The port comes from Url, which Connect may have updated from connection.json.
        info.ArgumentList.Add(new Uri(Url).Port.ToString(CultureInfo.InvariantCulture));
        // The handle is disposed at once, so the host keeps running untracked.
        Process.Start(info)?.Dispose();
        // Waits up to 30 × 300 ms, about 9 seconds plus call time, for a matching health reply.
        for (var i = 0; i < 30; i++)
        {
            await Task.Delay(300);
            try { var ready = await Call("/api/health"); if (J.S(ready, "backend") == "C#" && J.N(ready, "desktop_shell") == 1) return; } catch { }
        }
        throw new IOException("本地后台未能启动");
    }
    public async Task StopHost()
    {
        await Call("/api/shutdown", new JsonObject());
        // After the shutdown request, a connection failure or timeout on the health check counts
        // as an exit. 50 × 100 ms allows about 5 seconds plus call time.
        for (var i = 0; i < 50; i++)
        {
            await Task.Delay(100);
            try { await Call("/api/health"); }
            catch (HttpRequestException) { Connected = false; return; }
            catch (TaskCanceledException) { Connected = false; return; }
        }
        throw new IOException("本地后台尚未退出，暂缓更新");
    }
    public void EnsureAgent()
    {
        // Returns early when there is no pairing record or the agent started earlier is still
        // running, so repeated calls do not launch duplicates.
        if (Review || !File.Exists(Path.Combine(Paths.Data, "hub-agent.json")) || ownedAgent is { HasExited: false }) return;
        foreach (var directory in new[] { Path.Combine(AppContext.BaseDirectory, "agent"), Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "agent")) })
        {
            var assembly = Path.Combine(directory, "Reminder.Agent.dll");
            if (!File.Exists(assembly)) continue;
            ownedAgent = Process.Start(ComponentLaunch.For(assembly));
            return;
        }
    }
    public void StopOwnedAgent()
    {
        // Kill can throw if the process exits in between; the exception is ignored and the handle
        // is still released.
        try { if (ownedAgent is { HasExited: false }) ownedAgent.Kill(); } catch (InvalidOperationException) { }
        ownedAgent?.Dispose();
        ownedAgent = null;
    }
    /// <summary>
    /// Search order is the packaged host folder, then the sibling host folder, then any ancestor
    /// holding the solution file, preferring Release over Debug. Returns null if none is found.
    /// </summary>
    static string? FindHost()
    {
        var packaged = Path.Combine(AppContext.BaseDirectory, "host", "Reminder.Host.dll");
        if (File.Exists(packaged)) return packaged;
        var releaseLayout = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "host", "Reminder.Host.dll"));
        if (File.Exists(releaseLayout)) return releaseLayout;
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (!File.Exists(Path.Combine(directory.FullName, "CodexReminder.slnx"))) continue;
            foreach (var configuration in new[] { "Release", "Debug" })
            {
                var candidate = Path.Combine(directory.FullName, "src", "Reminder.Host", "bin", configuration, "net10.0", "Reminder.Host.dll");
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }
    public void Dispose()
    {
        StopOwnedAgent();
        http.Dispose();
        // Only bitmaps still alive are disposed; collected ones need no cleanup.
        foreach (var reference in images.Values) if (reference.TryGetTarget(out var bitmap)) bitmap.Dispose();
    }
}
