/*
 * Runs the desktop app end to end against a real host process on a fixed local port. Headless
 * Avalonia tests start App under a Lifetime that records shutdown instead of ending the process,
 * drive its reminder window, tray menu and main window, and read the results back through the
 * host's HTTP API. Process tests run the built desktop binary under a virtual display and check
 * the report files it writes into the data dir. Each test gets a fresh temp data dir and
 * CODEX_HOME through environment variables set in the constructor, and Dispose kills any host
 * still running and deletes that dir. The feed test checks the signed update source on its own,
 * with a throwaway RSA key.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Reminder.Core;
using Velopack.Logging;

[assembly: AvaloniaTestApplication(typeof(Reminder.Desktop.Tests.TestApp))]

namespace Reminder.Desktop.Tests;

/// <summary>
/// Named by the assembly attribute above, so every AvaloniaFact runs App on Avalonia's headless
/// platform.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

// The classic desktop lifetime Program starts the app in, less its main loop and dispatcher shutdown, which belong to
// the headless session: Shutdown is recorded and raises Exit, and Windows lists the open windows.
public sealed class Lifetime : ClassicDesktopStyleApplicationLifetime, IClassicDesktopStyleApplicationLifetime
{
    /// <summary>
    /// Static, so windows opened by any App instance in the run are tracked. The class handlers are
    /// registered once, in the static constructor, and add a window when it opens and remove it
    /// when it closes, so the list holds only open windows.
    /// </summary>
    private static readonly List<Window> open = [];
    static Lifetime()
    {
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (window, _) => open.Add((Window)window!));
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (window, _) => open.Remove((Window)window!));
    }
    /// <summary>
    /// Set by Shutdown and TryShutdown; tests poll it to know that quitting happened, since nothing
    /// here ends the process.
    /// </summary>
    public bool ShutDown { get; private set; }
    /// <summary>
    /// The class lists IClassicDesktopStyleApplicationLifetime again, so calls made through that
    /// interface map to these new members rather than to the base ones.
    /// </summary>
    public new IReadOnlyList<Window> Windows => open;
    public new event EventHandler<ControlledApplicationLifetimeExitEventArgs>? Exit;
    /// <summary>
    /// Always succeeds and returns true, without asking any window whether it may close.
    /// </summary>
    public new bool TryShutdown(int exitCode = 0) { Shutdown(exitCode); return true; }
    /// <summary>
    /// ShutDown is set before Exit is raised, and Exit runs synchronously on the caller's thread
    /// with the given exit code.
    /// </summary>
    public new void Shutdown(int exitCode = 0) { ShutDown = true; Exit?.Invoke(this, new ControlledApplicationLifetimeExitEventArgs(exitCode)); }
}

// One class: the desktop reads its data dir from the process environment, so these run one after another.
public sealed class DesktopTests : IDisposable
{
    private readonly string data = Directory.CreateTempSubdirectory("desktop-test-").FullName;

    public DesktopTests()
    {
        // Set before any App or client is created, because the desktop reads its data dir from the
        // environment. Processes started later inherit it, so the host and the desktop binary use
        // the same dir.
        Environment.SetEnvironmentVariable("CODEX_REMINDER_DATA", data);
        // Kept under the data dir so the recursive delete in Dispose removes it too.
        Environment.SetEnvironmentVariable("CODEX_HOME", Directory.CreateDirectory(Path.Combine(data, "codex")).FullName);
    }

    private Process? host;

    public void Dispose()
    {
        // Kills only a host that is still running; the tests that quit through the tray expect the
        // host to have exited on its own by then.
        if (host is { HasExited: false }) { host.Kill(); host.WaitForExit(); }
        Directory.Delete(data, true);
    }

    // The host program on port 18650, as the desktop finds it running; a client of the test's own. It waits on the
    // host's health and not EnsureHost, which would start a second host while this one is still coming up.
    private async Task<LocalClient> Host()
    {
        // Written first, with a fresh random 32-byte token as 64 hex characters, so the file
        // exists before the host process and the client below start.
        J.WriteAtomic(Path.Combine(data, "connection.json"), new JsonObject { ["url"] = "http://127.0.0.1:18650", ["token"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)) });
        var start = ComponentLaunch.For(Path.Combine(AppContext.BaseDirectory, "Reminder.Host.dll"));
        start.ArgumentList.Add("--port");
        start.ArgumentList.Add("18650");
        host = Process.Start(start)!;
        var client = new LocalClient(false);
        // Polls /api/health every 200 ms. The exception filter swallows failures only until 20
        // seconds have passed; after that, the failure leaves Host and fails the test.
        for (var end = J.Now + 20; ; await Task.Delay(200))
        {
            try { await client.Call("/api/health"); return client; }
            catch when (J.Now < end) { }
        }
    }

    // The app as Program starts it: initialised, then the lifetime shows its main window.
    private static (App, Lifetime) Start()
    {
        var lifetime = new Lifetime();
        var app = new App { ApplicationLifetime = lifetime };
        // Initialize runs before OnFrameworkInitializationCompleted, as Avalonia orders them.
        // MainWindow can be null, as the second-start test expects, hence the null-conditional
        // Show.
        app.Initialize();
        app.OnFrameworkInitializationCompleted();
        lifetime.MainWindow?.Show();
        return (app, lifetime);
    }

    // 退出 in the tray menu.
    private static async Task Quit(App app, Lifetime lifetime)
    {
        // Finds the tray item by its exact header and raises its click the way the platform menu
        // would. Single fails if the label is missing or appears twice.
        var item = TrayIcon.GetIcons(app)![0].Menu!.Items.OfType<NativeMenuItem>().Single(i => i.Header == "退出");
        ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
        await Until(() => lifetime.ShutDown);
    }

    // The desktop program itself in a virtual display, as the README runs it on a machine without one.
    private static Process Desktop(params string[] args)
    {
        // xvfb-run -a picks a free display, and dbus-run-session gives the binary its own session
        // bus. The test's arguments follow the binary path, and both tools must be installed.
        var start = new ProcessStartInfo("xvfb-run");
        foreach (var arg in (string[])["-a", "dbus-run-session", Path.Combine(AppContext.BaseDirectory, "Reminder.Desktop"), .. args]) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    private static async Task Until(Func<bool> condition, int seconds = 10)
    {
        // The condition is checked first, so one that already holds returns at once. Otherwise it
        // is checked every 100 ms, and TimeoutException is thrown once more than `seconds` have
        // passed (10 by default).
        for (var end = J.Now + seconds; !condition(); await Task.Delay(100))
            if (J.Now > end) throw new TimeoutException();
    }

    /// <summary>
    /// Matches only buttons whose content is a TextBlock with exactly this text; a button whose
    /// content is a plain string is skipped.
    /// </summary>
    private static Button ButtonOf(Window window, string label)
        => window.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock t && t.Text == label);

    private static IEnumerable<string?> Texts(Window window) => window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public async Task DueReminderPopsUpAndSnoozeAndAcknowledgeHideIt()
    {
        using var client = await Host();
        var (app, lifetime) = Start();
        try
        {
            // The returned event carries the id and title used to find the popup and, later, the
            // host's record of it.
            var demo = await client.Call("/api/demo", new JsonObject { ["kind"] = "input" });
            await Until(() => lifetime.Windows.OfType<ReminderWindow>().Any(w => w.IsVisible), 20); // the host's due notice, at the desktop's poll
            var reminder = lifetime.Windows.OfType<ReminderWindow>().Single();
            Assert.Contains(J.S(demo, "title"), Texts(reminder));
            // Re-reads the host state on each call. Single fails if the demo event is missing or
            // listed twice.
            async Task<JsonNode> Event() => (await client.Call("/api/state"))["events"]!.AsArray().Single(e => J.S(e, "id") == J.S(demo, "id"))!;

            // The snooze click must hide the window and make the host store snoozed_until more
            // than 500 past J.Now.
            ButtonOf(reminder, "稍后").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => !reminder.IsVisible);
            Assert.True(J.N(await Event(), "snoozed_until") > J.Now + 500);

            // Close must leave the window hidden yet reusable: it is shown again right after and
            // must still handle the 知道了 click.
            reminder.ShowPassive();
            reminder.Close();
            Assert.False(reminder.IsVisible);
            reminder.ShowPassive();
            ButtonOf(reminder, "知道了").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => !reminder.IsVisible);
            Assert.Equal("acknowledged", J.S(await Event(), "status"));
        }
        finally { await Quit(app, lifetime); }
        // Runs only if the body and Quit did not throw.
        Assert.True(host!.WaitForExit(10_000)); // 退出 stops the host
    }

    [AvaloniaFact]
    public async Task SecondStartBringsTheRunningDesktopForward()
    {
        // The client is unused, but the desktop must find a host running.
        using var _ = await Host();
        var (app, lifetime) = Start();
        try
        {
            var center = lifetime.MainWindow!;
            // Hidden first, so the visibility check below proves that the second start brought it
            // back.
            center.Hide();
            var second = new Lifetime();
            var again = new App { ApplicationLifetime = second };
            again.Initialize();
            await Task.Run(again.OnFrameworkInitializationCompleted); // off the thread holding the instance mutex, as another process
            // The second app must shut itself down and never create a main window.
            await Until(() => second.ShutDown);
            Assert.Null(second.MainWindow);
            await Until(() => center.IsVisible, 15); // the running desktop, at its next poll
        }
        finally { await Quit(app, lifetime); }
    }

    [Fact]
    public async Task CapturePreviewWritesTheSampleViewsAsPngAndJson()
    {
        using var _ = await Host();
        var folder = Path.Combine(data, "capture");
        // The run counts as done once desktop-reminder.png exists, waiting up to 90 s. The finally
        // kills the whole process tree either way, before the other files are checked.
        using var desktop = Desktop("--design-review", "--capture-preview", folder);
        try { await Until(() => File.Exists(Path.Combine(folder, "desktop-reminder.png")), 90); }
        finally { desktop.Kill(true); }
        Assert.True(J.B(JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "layout.json"))), "ready"));
        Assert.Equal("shared-blazor", J.S(JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "webview-layout.json"))), "renderer"));
        Assert.True(new FileInfo(Path.Combine(folder, "native-shell-only.png")).Length > 0);
    }

    [Fact]
    public async Task SmokeTrayChecksTheMenuThenQuitsWithTheHost()
    {
        using var _ = await Host();
        using var desktop = Desktop("--smoke-tray");
        // --smoke-tray must exit on its own within 90 s. Kill(true) in the finally clears a run
        // that hung.
        try { Assert.True(desktop.WaitForExit(90_000)); }
        finally { desktop.Kill(true); }
        var report = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "diagnostics", "native-tray-smoke.json")));
        Assert.True(J.B(report, "passed"), report!.ToJsonString());
        // The smoke run quits through the tray menu, which must stop the host as well.
        Assert.True(host!.WaitForExit(10_000));
    }

    [AvaloniaFact]
    public async Task VerifyDragPassesOnceTheTitleBarMovesTheWindow()
    {
        // Built directly, with no host started, so only the window and the drag check are
        // exercised.
        var center = new CenterWindow(new LocalClient(true), () => Task.CompletedTask);
        center.Show();
        // Start writes the report at once with passed false, which the next assert relies on.
        var timer = DragVerification.Start(center);
        var report = Path.Combine(data, "diagnostics", "native-drag-check.json");
        Assert.False(J.B(JsonNode.Parse(File.ReadAllText(report)), "passed"));

        // A press and release on the title-bar area, followed by a 40-pixel move, is what turns
        // the report to passed, sets the title and stops the timer within 5 s.
        center.MouseDown(new Point(300, 20), MouseButton.Left);
        center.MouseUp(new Point(300, 20), MouseButton.Left);
        center.Position = new PixelPoint(center.Position.X + 40, center.Position.Y);
        await Until(() => J.B(JsonNode.Parse(File.ReadAllText(report)), "passed"), 5);
        Assert.Contains("拖动验证通过", center.Title);
        Assert.False(timer.IsEnabled);
        // Without AllowClose, Close would not be expected to really close the window.
        center.AllowClose = true;
        center.Close();
    }

    [Fact]
    public async Task SignedFeedServesPackagesAndRefusesOneWhoseHashDiffers()
    {
        var feed = Directory.CreateDirectory(Path.Combine(data, "feed")).FullName;
        var package = RandomNumberGenerator.GetBytes(4096);
        // The feed lists one full package whose SHA256 and size match the random bytes written
        // next to it.
        var releases = Encoding.UTF8.GetBytes(new JsonObject { ["Assets"] = new JsonArray(new JsonObject { ["PackageId"] = "Reminder", ["Version"] = "1.0.1", ["Type"] = "Full", ["FileName"] = "Reminder-1.0.1-full.nupkg", ["SHA256"] = Convert.ToHexStringLower(SHA256.HashData(package)), ["Size"] = package.Length }) }.ToJsonString());
        File.WriteAllBytes(Path.Combine(feed, "Reminder-1.0.1-full.nupkg"), package);
        File.WriteAllBytes(Path.Combine(feed, "releases.stable.json"), releases);
        // The manifest records the size and SHA256 of both feed files; only the manifest is
        // signed, so the other files are checked through it.
        var manifest = Encoding.UTF8.GetBytes(new JsonObject { ["format"] = 1, ["files"] = new JsonObject
        {
            ["Reminder-1.0.1-full.nupkg"] = new JsonObject { ["size"] = package.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(package)) },
            ["releases.stable.json"] = new JsonObject { ["size"] = releases.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(releases)) },
        } }.ToJsonString());
        using var key = RSA.Create(2048);
        File.WriteAllBytes(Path.Combine(feed, "manifest.json"), manifest);
        // RSA-PSS with SHA-256 over the exact manifest bytes, stored as base64. The source
        // receives only the public key, as SubjectPublicKeyInfo PEM.
        File.WriteAllText(Path.Combine(feed, "manifest.sig"), Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        var source = new SignedLocalUpdateSource(feed, key.ExportSubjectPublicKeyInfoPem());
        var logger = new NullVelopackLogger();

        var asset = Assert.Single((await source.GetReleaseFeed(logger, "Reminder", "stable")).Assets);
        var local = Path.Combine(data, "download.nupkg");
        await source.DownloadReleaseEntry(logger, asset, local, _ => { });
        Assert.Equal(package, File.ReadAllBytes(local));

        package[0] ^= 1;
        // One bit of the package is flipped, so its hash no longer matches. The download must
        // throw CryptographicException and leave no file at the target path.
        File.WriteAllBytes(Path.Combine(feed, "Reminder-1.0.1-full.nupkg"), package);
        var tampered = Path.Combine(data, "tampered.nupkg");
        await Assert.ThrowsAsync<CryptographicException>(() => source.DownloadReleaseEntry(logger, asset, tampered, _ => { }));
        Assert.False(File.Exists(tampered));
        // A single appended space changes the hash of releases.stable.json against the signed
        // manifest, so even reading the feed must fail.
        File.AppendAllText(Path.Combine(feed, "releases.stable.json"), " ");
        await Assert.ThrowsAsync<CryptographicException>(() => source.GetReleaseFeed(logger, "Reminder", "stable"));
    }
}
