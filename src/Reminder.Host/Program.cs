/*
 * Starts a reminder engine behind a web host that only answers on the loopback address, or runs
 * one of two one-shot modes and exits. The --data-dir option is read first, so every mode uses the
 * same directory. The hook mode and the hook-registration mode both return before any server is
 * built. In server mode, a single middleware checks the host, the origin and a bearer token for
 * /api, adds security headers, and turns exceptions into JSON errors. The endpoints hand their
 * work to the singleton Engine. Once the server has started, the URL and token are saved so later
 * launches reuse the token.
 */
using System.Text.Json.Nodes;
using Reminder.Core;

public class Program
{
  private static async Task Main(string[] args)
  {
    var dataDir = Paths.Data;
    // The bound Length - 1 guarantees args[i + 1] exists, so a trailing --data-dir with no value
    // is ignored; if the option repeats, the last one wins.
    for (var i = 0; i < args.Length - 1; i++) if (args[i] == "--data-dir") dataDir = Path.GetFullPath(args[i + 1]);
    Directory.CreateDirectory(dataDir);
    // This is checked before the port and token are read, so hook runs never start a server.
    if (args.Contains("--hook")) { await Hook.RunAsync(dataDir); return; }
    if (args.Contains("--install-hooks") || args.Contains("--remove-hooks"))
    {
      var host = Environment.ProcessPath!;
      // Builds the host DLL path by swapping the file name in the core assembly's location, which
      // assumes both assemblies sit in the same directory.
      var dll = typeof(Engine).Assembly.Location.Replace("Reminder.Core.dll", "Reminder.Host.dll");
      // Passing true removes the hooks instead of adding them; the JSON result is printed to
      // stdout.
      Console.WriteLine(HookRegistration.Change(Paths.CodexHome, host, dll, args.Contains("--remove-hooks")).ToJsonString(J.Options));
      return;
    }
    var port = 17432;
    // int.Parse throws on a non-numeric value, which aborts startup.
    for (var i = 0; i < args.Length - 1; i++) if (args[i] == "--port") port = int.Parse(args[i + 1]);
    var connectionPath = Path.Combine(dataDir, "connection.json");
    // An existing connection.json supplies the token, so clients keep working across restarts;
    // otherwise 32 random bytes become 64 lowercase hex characters.
    string token = File.Exists(connectionPath) ? J.S(JsonNode.Parse(File.ReadAllText(connectionPath)), "token", "") : Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    var url = $"http://127.0.0.1:{port}";
    var builder = WebApplication.CreateBuilder(args);
    // Kestrel rejects request bodies larger than 16,000 bytes.
    builder.WebHost.UseUrls(url).ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 16_000);
    builder.WebHost.UseStaticWebAssets();
    builder.Services.AddRazorComponents().AddInteractiveServerComponents();
    builder.Services.AddSingleton(new Engine(dataDir));
    // Resolves to the same Engine instance rather than registering a second one.
    builder.Services.AddSingleton<ITaskWorkspace>(s => s.GetRequiredService<Engine>());
    builder.Services.AddHostedService<Scheduler>();
    builder.Services.AddHostedService<BridgeWatcher>();
    var app = builder.Build();
    app.Use(async (context, next) =>
    {
      var host = context.Request.Host.Value;
      var origin = context.Request.Headers.Origin.ToString();
      if ((host != $"127.0.0.1:{port}" && host != $"localhost:{port}") || (origin != "" && origin != "http://" + host))
      { context.Response.StatusCode = 403; await context.Response.WriteAsJsonAsync(new { error = "仅允许本机同源访问" }); return; }
      // OnStarting applies these headers just before the response headers are sent, after
      // downstream components have run, so they overwrite any values set later.
      context.Response.OnStarting(() =>
      {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.XFrameOptions = "DENY";
        return Task.CompletedTask;
      });
      context.Response.Headers.XContentTypeOptions = "nosniff";
      context.Response.Headers["Referrer-Policy"] = "no-referrer";
      context.Response.Headers.ContentSecurityPolicy = "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self' ws://127.0.0.1:" + port + " ws://localhost:" + port + "; frame-ancestors 'none'; base-uri 'self'; form-action 'self'";
      // /api/health is the only /api path exempt from the token. The comparison is exact, so the
      // header must be "Bearer " followed by the token with nothing else.
      if (context.Request.Path.StartsWithSegments("/api") && context.Request.Path != "/api/health" && context.Request.Headers.Authorization != "Bearer " + token)
      { context.Response.StatusCode = 401; await context.Response.WriteAsJsonAsync(new { error = "缺少有效的本地访问令牌" }); return; }
      // Exceptions from downstream map as follows: argument or JSON errors give 400 with the
      // message trimmed through J.Clean, missing keys give 404, and anything else gives 500.
      try { await next(); }
      catch (Exception ex) when (ex is ArgumentException or System.Text.Json.JsonException)
      { context.Response.StatusCode = 400; await context.Response.WriteAsJsonAsync(new { error = J.Clean(ex.Message, 600) }); }
      catch (KeyNotFoundException) { context.Response.StatusCode = 404; await context.Response.WriteAsJsonAsync(new { error = "会话或事件不存在" }); }
      catch (Exception ex)
      {
        // Only the exception type name is logged, not its message.
        app.Logger.LogError("Local request failed: {Type}", ex.GetType().Name);
        context.Response.StatusCode = 500; await context.Response.WriteAsJsonAsync(new { error = "本地操作失败，待办已保留" });
      }
    });
    // Empty-bodied error statuses from later components are re-executed at /not-found.
    app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
    app.UseAntiforgery();
    app.MapStaticAssets();
    app.MapGet("/app.css", () => Results.Redirect("/_content/Reminder.Ui/app.css"));
    app.MapGet("/api/health", () => new { ok = true, name = "codex-reminder", version = AppVersion.Value, backend = "C#", stable_hub = true, protocol = 1, desktop_shell = 1 });
    app.MapGet("/api/state", (Engine e) => e.Snapshot());
    app.MapPost("/api/updates/status", (Engine e, JsonObject body) => { e.UpdateStatus(body); return new { ok = true }; });
    app.MapPost("/api/updates/{action}", (Engine e, string action) =>
    {
      // Only check and install are accepted; anything else becomes a 400 through the middleware.
      // The literal routes status and prepare take precedence over this parameter route.
      if (action != "check" && action != "install") throw new ArgumentException("不支持的更新操作");
      // Queued as "update-check" or "update-install" for the desktop poll to pick up.
      e.Actions.Enqueue("update-" + action);
      return new { ok = true };
    });
    app.MapPost("/api/updates/prepare", (Engine e) => e.PrepareUpdate());
    app.MapGet("/api/tasks/{id}", (Engine e, string id, string? cursor) => e.Detail(id, cursor));
    app.MapPost("/api/tasks/{id}/send", (Engine e, string id, JsonObject body, CancellationToken token) => e.SendBound(id, body, token));
    app.MapGet("/api/tasks/{id}/messages", (Engine e, string id) => new { items = e.Store.MessageRecords(id, false) });
    app.MapGet("/api/messages/{id}", (Engine e, string id) => e.Store.MessageRecord(id));
    app.MapPost("/api/tasks/{id}/control/{action}", (Engine e, string id, string action, JsonObject body, CancellationToken token) => e.Control(id, action, body, token));
    app.MapGet("/media/image/{id}", (Engine e, string id) =>
    {
      var image = e.Source.Images.Get(id);
      // An unknown image id returns 404.
      return image is null ? Results.NotFound() : Results.Bytes(image.Bytes, image.ContentType);
    });
    app.MapGet("/api/diagnostics/receipts", (Engine e, string? session_id) => new { items = e.Store.Receipts(session_id) });
    app.MapPost("/api/events", (Engine e, JsonObject body) => e.Dispatch(body));
    app.MapPost("/api/events/{id}/{action}", (Engine e, string id, string action, JsonObject body) =>
    {
      // If seconds is present it must be an integer JSON value: 300 passes, while 300.5 or "300"
      // gives a 400. If it is missing, the default is 600.
      if (body.ContainsKey("seconds"))
      {
        var value = body["seconds"] as JsonValue;
        if (value?.TryGetValue<int>(out _) != true) throw new ArgumentException("稍后提醒秒数应为整数");
      }
      return e.Store.Action(id, action, (int)J.N(body, "seconds", 600d));
    });
    app.MapPost("/api/settings", (Engine e, JsonObject body) => e.Store.UpdateSettings(body));
    app.MapPost("/api/hub/pair", (Engine e, JsonObject body) => e.PairHub(J.S(body, "url", ""), J.S(body, "code", "")));
    app.MapGet("/api/hub/connection", (Engine e) => e.HubInfo());
    app.MapPost("/api/hub/probe", (Engine e, JsonObject p) => e.ProbeHub(J.S(p, "url", ""), J.S(p, "username", ""), J.S(p, "password", "")));
    app.MapPost("/api/hub/login", (Engine e, JsonObject p) => e.SignInHub(J.S(p, "url", ""), J.S(p, "username", ""), J.S(p, "password", "")));
    app.MapPost("/api/test-sound", (Engine e) => { e.PlaySound(); return new { ok = true }; });
    app.MapPost("/api/client/open", (Engine e) => { e.Actions.Enqueue("show"); return new { ok = true }; });
    app.MapPost("/api/widget/show", (Engine e) => { e.Actions.Enqueue("widget"); return new { ok = true }; });
    // Records a heartbeat, then drains both queues completely, so each queued action or notice
    // reaches only one poll.
    app.MapPost("/api/desktop/poll", (Engine e) =>
    {
      e.Heartbeat();
      var snapshot = e.Snapshot();
      var actions = new JsonArray();
      while (e.Actions.TryDequeue(out var action)) actions.Add(action);
      var notices = new JsonArray();
      while (e.Notices.TryDequeue(out var notice)) notices.Add(notice);
      snapshot["desktop_actions"] = actions;
      snapshot["desktop_notices"] = notices;
      return snapshot;
    });
    app.MapPost("/api/demo", (Engine e, JsonObject body) => Ingest(e, J.S(body, "kind", "input")));
    app.MapPost("/api/demo/clear", (Engine e) =>
    {
      // Acknowledges every active demo event, leaving other sources and statuses alone.
      foreach (var r in e.Store.Snapshot()["events"]!.AsArray().Where(r => J.S(r, "source", "") == "demo" && J.S(r, "status", "") == "active"))
        e.Store.Action(J.S(r, "id", ""), "ack", 600);
      return new { ok = true };
    });
    app.MapPost("/api/shutdown", (Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime) => { lifetime.StopApplication(); return new { ok = true }; });
    app.MapRazorComponents<Reminder.Ui.Components.App>().AddInteractiveServerRenderMode();
    // Written only after the server is listening, so a client that reads the file can connect to
    // the URL right away.
    app.Lifetime.ApplicationStarted.Register(() => J.WriteAtomic(connectionPath, new JsonObject { ["url"] = url, ["token"] = token, ["backend"] = "C#", ["version"] = AppVersion.Value }));
    await app.RunAsync();
  }
  /// <summary>
  /// Each call uses a fresh session id, so demo events never share a session. The title is chosen
  /// by kind: complete, approval, or anything else.
  /// </summary>
  internal static JsonObject Ingest(Engine e, string kind) => e.Store.Ingest(new JsonObject
  {
    ["kind"] = kind, ["source"] = "demo", ["session_id"] = "demo-" + Guid.NewGuid().ToString("N"), ["turn_id"] = "1",
    ["project"] = "本地体验", ["title"] = kind == "complete" ? "接口兼容检查已结束" : kind == "approval" ? "隔离环境联调检查" : "订单异常状态处理",
    ["message"] = "这是本地模拟事件，用于验证电脑提醒和手机模拟接力。实际操作请在 Codex 完成。"
  });
}
