/*
 * Provides three parts of the desktop shell: a window for entering, testing and saving a server
 * connection; a scripted end-to-end check of the main window and reminder widget; and a
 * Velopack-based updater that reads a signed local update source. The connection window hands
 * credentials to HubPairing and only stops the local agent and reloads after a successful sign-in.
 * The smoke check drives a demo reminder through show, hide, snooze and acknowledge, writes a JSON
 * report, and then shuts the application down. DesktopUpdates shares one status object between
 * Check and Apply and publishes it to the local client after each phase change; Apply depends on
 * state that a successful Check leaves behind.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Layout;
using Reminder.Core;

namespace Reminder.Desktop;

/// <summary>
/// Form for the hub address, account and password, with a test button and a save button that both
/// report results in one status line.
/// </summary>
public sealed class ConnectionWindow : Window
{
    public ConnectionWindow(LocalClient client, Func<Task> reload)
    {
        Title = "服务器与账号"; Width = 480; Height = 585; MinWidth = 420; MinHeight = 520;
        Background = UI.Brush("#F4F7FC");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Address and account are prefilled from the saved pairing info, but the password box
        // always starts empty.
        var info = HubPairing.Info(Paths.Data);
        var url = new TextBox { Text = J.S(info, "url", ""), PlaceholderText = "https://你的服务地址" };
        var username = new TextBox { Text = J.S(info, "username", ""), PlaceholderText = "提醒中心账号", MaxLength = 80 };
        var password = new TextBox { PlaceholderText = "输入密码", PasswordChar = '●', MaxLength = 512 };
        var status = UI.Text(J.B(info, "configured") ? "已保存此设备的连接，密码不会保存在本机。" : "填写你的提醒中心地址与账号。", 13, UI.Muted);
        var test = UI.AsyncButton("测试连接", async () =>
        {
            status.Text = "正在验证连接…";
            // Probe only validates the entered values. ArgumentException messages are shown as
            // they are, and any other failure gets one generic network or certificate message.
            try { await HubPairing.Probe(url.Text ?? "", username.Text ?? "", password.Text ?? ""); status.Text = "连接成功，账号密码有效。尚未更改当前连接。"; }
            catch (ArgumentException ex) { status.Text = ex.Message; } catch { status.Text = "连接失败，请检查网络与服务器证书。"; }
        });
        var save = UI.AsyncButton("保存并连接", async () =>
        {
            status.Text = "正在连接…";
            try
            {
                // Nothing past SignIn runs unless it succeeds. On success the password is cleared,
                // the old owned agent is stopped, the caller's reload runs and the window closes.
                // On failure the window stays open with a message.
                await HubPairing.SignIn(Paths.Data, url.Text ?? "", username.Text ?? "", password.Text ?? "");
                password.Text = "";
                client.StopOwnedAgent(); await reload(); Close();
            }
            catch (ArgumentException ex) { status.Text = ex.Message; }
            catch { status.Text = "连接未完成，原连接已保留。"; }
        }, "primary");
        var scroll = new ScrollViewer();
        scroll.Content = new StackPanel
        {
            Margin = new Thickness(28), Spacing = 13,
            Children = { UI.Row(10, UI.Icon("settings", 25, UI.Blue), UI.Text("服务器与账号", 23, null, true)), UI.Text("同一账号可同时登录多台电脑和手机。", 14, UI.Muted),
                UI.Text("服务地址", 14), url, UI.Text("账号", 14), username, UI.Text("密码", 14), password, status,
                UI.Row(12, test, save), UI.Text("任务操作经服务器转发；更换连接只退出本机的旧连接。服务不可用时仍可从这里修改地址。", 12, UI.Muted) }
        };
        // The password box is also wiped when the window closes by any other route.
        Content = scroll; Closed += (_, _) => password.Text = "";
    }
}

/// <summary>
/// Scripted UI check that exits the application with code 0 on success and 1 on failure.
/// </summary>
internal static class DesktopSmoke
{
    public static async Task Run(LocalClient client, CenterWindow center, ReminderWindow reminder, Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
    {
        // "passed" stays false unless every step completes, so any exception leaves a failing
        // report.
        var report = new JsonObject { ["checked_at"] = J.Now, ["platform"] = Environment.OSVersion.ToString(), ["passed"] = false };
        string id = ""; Window? editor = null; int passiveActivations = 0;
        // Any activation of the reminder window counts as focus theft, and every popup check
        // requires the count to still be zero.
        reminder.Activated += (_, _) => passiveActivations++;
        try
        {
            // Polls up to 150 times at 100 ms intervals, which gives the shared page about 15
            // seconds to load.
            for (int attempt = 0; attempt < 150 && !center.CaptureReady; attempt++) await Task.Delay(100);
            if (!center.CaptureReady) throw new InvalidOperationException("共用 Blazor 主界面未加载");
            var snapshot = await center.PageSnapshot();
            if (J.S(snapshot, "renderer", "") != "shared-blazor" || !J.B(snapshot, "desktop") || J.B(snapshot, "horizontal_overflow")) throw new InvalidOperationException("外壳未加载共用主界面或存在横向溢出");
            report["shared_blazor_main_loaded"] = true; report["layout"] = snapshot;
            // Points at x=500 and x=280 in the title bar must count as drag areas. A point 20 px
            // from the right edge must not, because that is where the window buttons are.
            if (!center.IsTitleDragPoint(new Point(500, 20)) || !center.IsTitleDragPoint(new Point(280, 20)) || center.IsTitleDragPoint(new Point(center.ClientSize.Width - 20, 20))) throw new InvalidOperationException("标题栏空白拖动区域或窗口按钮命中不正确");
            report["blank_titlebar_is_draggable"] = true;
            // A separate focused window with a text box provides the input focus that the reminder
            // popups must leave untouched.
            var textbox = new TextBox { Text = "FOCUS_REMAINS_HERE", Margin = new Thickness(20) };
            var editorWindow = new Window { Title = "提醒焦点验证 · 独立测试", Width = 420, Height = 140, Content = textbox };
            editor = editorWindow;
            editorWindow.Show(); editorWindow.Activate();
            textbox.Focus();
            await Task.Delay(300);
            // The demo event id is kept for the snooze and acknowledge calls, and for cleanup in
            // finally.
            var created = await client.Call("/api/demo", new JsonObject { ["kind"] = "input" });
            id = J.S(created, "id", "");
            await Wait(() => reminder.IsVisible); report["due_opens_widget"] = true;
            if (reminder.IsActive || passiveActivations != 0 || !reminder.LastPassiveShowPreservedFocus || !reminder.LastPassiveShowPreservedInputFocus) throw new InvalidOperationException("首次自动提醒改变了当前输入焦点");
            report["first_popup_preserves_foreground"] = true; report["first_popup_preserves_input_focus"] = true;
            var clientSize = reminder.ClientSize;
            // Renders the widget at 96 DPI into a bitmap the size of its client area and saves it
            // as a PNG under diagnostics.
            using var image = new RenderTargetBitmap(new PixelSize((int)clientSize.Width, (int)clientSize.Height), new Vector(96, 96));
            image.Render(reminder);
            var capture = Path.Combine(Paths.Data, "diagnostics", "native-reminder-smoke.png");
            Directory.CreateDirectory(Path.GetDirectoryName(capture)!);
            image.Save(capture, new PngBitmapEncoderOptions());
            // AllowClose is not yet set here, so both windows must end up hidden after 500 ms
            // while the app keeps running. The reminder then has to come back on its own.
            center.Close(); reminder.Close(); await Task.Delay(500);
            report["close_hides_without_exit"] = !center.IsVisible && !reminder.IsVisible;
            if (!J.B(report, "close_hides_without_exit")) throw new InvalidOperationException("关闭窗口未正确收起");
            await Wait(() => reminder.IsVisible); report["repeat_reopens_widget"] = true;
            if (reminder.IsActive || passiveActivations != 0 || !reminder.LastPassiveShowPreservedFocus || !reminder.LastPassiveShowPreservedInputFocus) throw new InvalidOperationException("重复自动提醒改变了当前输入焦点");
            report["repeat_popup_preserves_foreground"] = true; report["repeat_popup_preserves_input_focus"] = true;
            // Snoozes for 5 seconds. The widget must disappear within 2 seconds and stay hidden
            // for another 2.3 seconds, then reappear within the default 9-second wait.
            await client.Call("/api/events/" + id + "/snooze", new JsonObject { ["seconds"] = 5 });
            await client.Poll();
            await Wait(() => !reminder.IsVisible, 2);
            await Task.Delay(2300);
            if (reminder.IsVisible) throw new InvalidOperationException("暂缓期间仍出现提醒");
            report["snooze_suppresses_widget"] = true;
            await Wait(() => reminder.IsVisible); report["snooze_expiry_reopens_widget"] = true;
            if (reminder.IsActive || passiveActivations != 0 || !reminder.LastPassiveShowPreservedFocus || !reminder.LastPassiveShowPreservedInputFocus) throw new InvalidOperationException("暂缓到期提醒改变了当前输入焦点");
            report["snooze_expiry_preserves_foreground"] = true; report["snooze_expiry_preserves_input_focus"] = true;
            // After acknowledging, the widget must hide. After a further 5.5 seconds, neither the
            // widget nor the event in client.Active may be present.
            await client.Act(id, "ack"); await Wait(() => !reminder.IsVisible);
            await Task.Delay(5500);
            if (reminder.IsVisible || client.Active.Any(x => J.S(x, "id", "") == id)) throw new InvalidOperationException("确认后仍重复提醒");
            report["ack_stops_repeats"] = true; report["reminder_activation_count"] = passiveActivations; report["passive_shows"] = reminder.PassiveShowCount; report["passed"] = true;
        }
        catch (Exception ex) { report["error"] = J.Clean(ex.Message); }
        finally
        {
            // The demo event is acknowledged even after a failure so it does not keep firing;
            // errors from this cleanup are ignored.
            if (id != "") try { await client.Act(id, "ack"); } catch { }
            J.WriteAtomic(Path.Combine(Paths.Data, "diagnostics", "native-ui-smoke.json"), report);
            editor?.Close();
            // AllowClose is set to true first so these Close calls really close the windows
            // instead of hiding them.
            center.AllowClose = reminder.AllowClose = true; center.Close(); reminder.Close();
            lifetime.Shutdown(J.B(report, "passed") ? 0 : 1);
        }
    }
    /// <summary>
    /// Polls every 200 ms until the deadline, then tests the condition once more, so a condition
    /// that becomes true at the last moment still passes.
    /// </summary>
    internal static async Task Wait(Func<bool> condition, int seconds = 9)
    {
        double end = J.Now + seconds;
        while (!condition() && J.Now < end) await Task.Delay(200);
        if (!condition()) throw new InvalidOperationException("界面状态未按时更新");
    }
}

/// <summary>
/// Checks, downloads and applies updates, with Check and Apply never running at the same time.
/// </summary>
public sealed class DesktopUpdates
{
    /// <summary>
    /// gate allows a single holder, and both Check and Apply take it with a zero timeout, so a call
    /// made while the other is running simply returns.
    /// </summary>
    private LocalClient client; private Func<bool> hidden; private readonly SemaphoreSlim gate = new(1, 1);
    private readonly JsonObject status = new() { ["phase"] = "unconfigured", ["current_version"] = AppVersion.Value, ["message"] = "尚未配置本地更新源" };
    private Velopack.UpdateManager? manager; private Velopack.UpdateInfo? available; private int downloadProgress; private double lastCheck;
    public DesktopUpdates(LocalClient client, Func<bool> hidden) { this.client = client; this.hidden = hidden; }
    /// <summary>
    /// Rejects a linked policy file before parsing it, then builds the manager from the policy's
    /// directory and public key.
    /// </summary>
    public static Velopack.UpdateManager FromPolicy()
    {
        var policyPath = Path.Combine(Paths.Data, "updates", "policy.json");
        UpdateTrust.RejectLinks(policyPath);
        var policy = JsonNode.Parse(File.ReadAllText(policyPath))!;
        return new Velopack.UpdateManager(new SignedLocalUpdateSource(J.S(policy, "directory", ""), J.S(policy, "public_key", "")), new Velopack.UpdateOptions { MaximumDeltasBeforeFallback = 0 });
    }
    /// <summary>
    /// Copies the latest download progress into status, then sends a deep clone so the shared
    /// status object is never handed to the request. Publishing failures are ignored.
    /// </summary>
    private async Task Publish() { try { status["progress"] = Volatile.Read(ref downloadProgress); await client.Call("/api/updates/status", (JsonObject)status.DeepClone()); } catch { } }
    public async Task Tick()
    {
        // In review mode no update work is done.
        if (client.Review) return;
        // Checks at most once every 21600 seconds (6 hours). lastCheck starts at 0, so the first
        // Tick always checks.
        if (J.Now - lastCheck > 6 * 60 * 60) await Check();
        // Install is retried on every Tick while the phase is ready or deferred, unless the
        // install setting is off (a missing setting counts as on).
        if (J.S(status, "phase", "") is "ready" or "deferred" && J.B(client.State["settings"], "updates_install_enabled", true)) await Apply();
    }
    public async Task Check()
    {
        if (!await gate.WaitAsync(0)) return;
        try
        {
            // lastCheck is stamped before any work, so a failed check also waits the full interval
            // before retrying.
            lastCheck = J.Now; downloadProgress = 0; status.Remove("available_version");
            if (UpdateTrust.SecurityHold) { Hold(); return; }
            var policyPath = Path.Combine(Paths.Data, "updates", "policy.json");
            if (!File.Exists(policyPath)) { status["phase"] = "unconfigured"; status["message"] = "尚未配置本地更新源"; return; }
            manager = FromPolicy();
            if (!manager.IsInstalled) { status["phase"] = "install_required"; status["message"] = "此副本尚未纳入安装器管理，请先安装本地发布包"; return; }
            status["current_version"] = manager.CurrentVersion?.ToString();
            status["phase"] = "checking"; status["message"] = "正在检查已签名的本地更新"; await Publish();
            // A null result means no newer release. available is kept for Apply.
            available = await manager.CheckForUpdatesAsync();
            status["checked_at"] = J.Now;
            if (available == null) { status["phase"] = "current"; status["message"] = "已是最新版本"; return; }
            status["available_version"] = available.TargetFullRelease.Version.ToString();
            if (!J.B(client.State["settings"], "updates_download_enabled", true)) { status["phase"] = "available"; status["message"] = "发现新版本，自动下载已关闭"; return; }
            status["phase"] = "downloading"; status["message"] = "后台下载并校验更新包"; await Publish();
            // The progress callback uses Interlocked because it may run on another thread, and
            // Publish reads the value with Volatile.
            await manager.DownloadUpdatesAsync(available, p => Interlocked.Exchange(ref downloadProgress, p));
            status["phase"] = "ready"; status["message"] = "下载及签名校验完成，等待空闲安装";
        }
        catch (Exception ex) { status["phase"] = "error"; status["message"] = ex is System.Security.Cryptography.CryptographicException ? "更新签名或文件校验失败，已保留当前版本" : "更新检查失败，保留当前版本并稍后重试"; }
        finally { await Publish(); gate.Release(); }
    }
    /// <summary>
    /// Reports true only when connection.json exists and a loopback TCP connect to its port
    /// succeeds within 400 ms. Socket errors mean not connected, but any other error (bad JSON,
    /// timeout) returns true, so uncertainty blocks installation.
    /// </summary>
    private static async Task<bool> BridgeConnected()
    {
        var path = Path.Combine(Paths.Data, "experimental-bridge", "connection.json");
        if (!File.Exists(path)) return false;
        try
        {
            var connection = JsonNode.Parse(File.ReadAllText(path))!;
            using var tcp = new System.Net.Sockets.TcpClient();
            await tcp.ConnectAsync("127.0.0.1", (int)J.N(connection, "port", 0)).WaitAsync(TimeSpan.FromMilliseconds(400));
            return true;
        }
        catch (System.Net.Sockets.SocketException) { return false; }
        catch { return true; }
    }
    public async Task Apply()
    {
        if (!await gate.WaitAsync(0)) return;
        try
        {
            if (UpdateTrust.SecurityHold) { Hold(); return; }
            // Returns quietly unless Check has set manager and available and the package download
            // has completed.
            if (available == null || manager == null || manager.UpdatePendingRestart == null) return;
            // Any non-null blocker text defers installation, and that text is published as the
            // message.
            var blocker = UpdateTrust.ApplyBlocker(client.State, client.Connected, hidden(), await BridgeConnected());
            if (blocker != null) { status["phase"] = "deferred"; status["message"] = blocker; return; }
            var policy = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Data, "updates", "policy.json")))!;
            var trust = new UpdateTrust(J.S(policy, "directory", ""), J.S(policy, "public_key", ""));
            var locator = Velopack.Locators.VelopackLocator.Current;
            // Verifies the downloaded package again against the policy key just before install. A
            // verification failure falls into the catch, which keeps the current version.
            trust.Verify(available.TargetFullRelease.FileName, Path.Combine(locator.PackagesDir, available.TargetFullRelease.FileName));
            // The prepare endpoint has the final say, and its reason is shown when it refuses.
            var final = await client.Call("/api/updates/prepare", new JsonObject());
            if (!J.B(final, "ready")) { status["phase"] = "deferred"; status["message"] = J.S(final, "reason", ""); return; }
            // Security hold is checked again because it may have changed while the prepare call
            // was awaited.
            if (UpdateTrust.SecurityHold) { Hold(); return; }
            status["phase"] = "installing"; status["message"] = "正在安装更新"; await Publish();
            // The agent and host are stopped before Velopack applies and restarts. If anything
            // throws, the catch tries to restart both and reports if it cannot.
            client.StopOwnedAgent(); await client.StopHost();
            manager.ApplyUpdatesAndRestart(available);
        }
        catch { status["phase"] = "error"; status["message"] = "安装未完成，保留当前版本"; try { await client.EnsureHost(); client.EnsureAgent(); } catch { status["message"] = "本地后台尚未恢复，请重新打开任务中心"; } }
        finally { await Publish(); gate.Release(); }
    }
    /// <summary>
    /// Marks updates as held. Check and Apply both stop at this point while
    /// UpdateTrust.SecurityHold is set.
    /// </summary>
    private void Hold() { status["phase"] = "held"; status["message"] = "自动更新暂缓：360 报警正在核查，当前版本继续运行"; }
}
