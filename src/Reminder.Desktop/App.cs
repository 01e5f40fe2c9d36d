/*
 * Starts the desktop client and wires its windows, tray and timers to one LocalClient. A named
 * mutex keyed by Paths.Key allows one normal instance: a later launch asks the running one to open
 * itself and then shuts down. Polling every 5 seconds and the daily update check start only on the
 * center window's first Opened event, which also does the first poll and runs any capture or smoke
 * runs requested on the command line. Quitting goes through ExitAsync, which closes the windows
 * only after the host has stopped or cannot be reached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Reminder.Core;

namespace Reminder.Desktop;

public class App : Avalonia.Application
{
    private LocalClient client = null!;
    private TrayIcon tray = null!;
    private DispatcherTimer timer = null!;
    private DispatcherTimer dragVerification = null!;
    private DispatcherTimer updateTimer = null!;
    /// <summary>
    /// Set while a poll is in flight, so a tick that fires before the previous poll finishes is
    /// skipped rather than overlapping it.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Held for the whole process and disposed in the Exit handler, which releases the
    /// single-instance claim.
    /// </summary>
    private Mutex instance = null!;
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // On Windows only, a style gives every Window a fixed font family.
        if (OperatingSystem.IsWindows())
        {
            Styles.Add(new Style(x => x.OfType<Window>())
            {
                Setters = { new Setter(TemplatedControl.FontFamilyProperty, new FontFamily("Microsoft YaHei UI")) },
            });
        }
    }

    private async Task ShowExisting(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            // Failures are swallowed so this instance still shuts down even if the running one
            // does not answer.
            await new LocalClient(false).Call("/api/client/open", new JsonObject());
        }
        catch {}
        desktop.Shutdown();
    }

    private static WindowIcon CreateIcon()
    {
        // A missing embedded resource makes the null stream throw IOException instead of producing
        // an empty icon.
        using var stream = typeof(App).Assembly.GetManifestResourceStream("Reminder.Desktop.AppIcon.png")
            ?? throw new IOException("Application icon is missing");
        return new(stream);
    }

    private static async Task CaptureIfRequested(IClassicDesktopStyleApplicationLifetime desktop, CenterWindow center, Window reminder)
    {
        var args = desktop.Args ?? Array.Empty<string>();
        var index = Array.IndexOf(args, "--capture-preview");
        // In design review the folder comes from --capture-preview; otherwise it needs
        // --capture-conversation plus --select-thread with a value, and that thread is selected
        // first. For example, "--capture-conversation out --select-thread t1" selects t1 and
        // writes to "out".
        if (!args.Contains("--design-review"))
        {
            index = Array.IndexOf(args, "--capture-conversation");
            var threadArg = Array.IndexOf(args, "--select-thread");
            if (index < 0 || threadArg < 0 || threadArg + 1 >= args.Length) return;
            center.SelectTask(args[threadArg + 1]);
        }
        if (index < 0 || index + 1 >= args.Length) return;
        // Waits at most 100 × 100 ms, about 10 seconds, for CaptureReady, then captures anyway.
        for (var attempt = 0; attempt < 100 && !center.CaptureReady; attempt++) await Task.Delay(100);
        if (args.Contains("--verify-queue"))
        {
            var threadArg = Array.IndexOf(args, "--select-thread");
            try { await center.VerifyQueue(args[threadArg + 1]); }
            catch (Exception queueError) { J.WriteAtomic(Path.Combine(Paths.Data, "diagnostics", "native-queue-smoke.json"), new JsonObject { ["error"] = J.Clean(queueError.Message, 300) }); }
        }
        await Task.Delay(1300);
        var folder = Path.GetFullPath(args[index + 1]);
        Directory.CreateDirectory(folder);
        var font = UI.Font;
        // Records which family the system actually resolves for a CJK character under zh-CN, next
        // to the declared font and the render scaling.
        var matched = FontManager.Current.TryMatchCharacter('中', FontStyle.Normal, FontWeight.Normal, FontStretch.Normal, font, CultureInfo.GetCultureInfo("zh-CN"), out var typeface);
        J.WriteAtomic(Path.Combine(folder, "typography.json"), new JsonObject { ["declared"] = font.Name, ["matched"] = matched ? typeface.FontFamily.Name : "unavailable", ["scale"] = center.RenderScaling });
        J.WriteAtomic(Path.Combine(folder, "layout.json"), center.LayoutSnapshot());
        J.WriteAtomic(Path.Combine(folder, "webview-layout.json"), await center.PageSnapshot());
        foreach (var (window, name) in new[] { (center, "native-shell-only.png"), (reminder, "desktop-reminder.png") })
        {
            var size = window.ClientSize;
            // Each window is rendered at its client size, truncated to whole pixels, at 96 DPI.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)size.Width, (int)size.Height), new(96, 96));
            bitmap.Render(window);
            bitmap.Save(Path.Combine(folder, name), new PngBitmapEncoderOptions());
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Lifetimes other than the classic desktop one get none of the setup below.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }
        var review = desktop.Args?.Contains("--design-review") ?? false;
        instance = new(false, "Local\\REMINDER_" + Paths.Key);
        // WaitOne(0) does not block. Design review skips the check, so it can run next to a normal
        // instance.
        if (!review && !instance.WaitOne(0))
        {
            _ = ShowExisting(desktop);
            return;
        }
        client = new LocalClient(review);
        var center = new CenterWindow(client, async () =>
        {
            try
            {
                // ToArray takes a snapshot so the awaited snooze calls cannot disturb the
                // enumeration. The first failure silently stops the remaining snoozes.
                foreach (var item in client.Active.ToArray())
                    await client.Act(J.S(item, "id", ""), "snooze");
            }
            catch {}
        }) { AllowClose = false, Icon = CreateIcon() };
        var reminder = new ReminderWindow(client) { AllowClose = false, IsPassive = true };
        ConnectionWindow? connectionWindow = null;
        // The predicate reports true while the center window is hidden.
        var updates = new DesktopUpdates(client, () => !center.IsVisible);
        void OpenConnectionWindow()
        {
            // Only one connection window exists at a time. The Closed handler clears the reference
            // so the next request builds a new one.
            if (connectionWindow is not null) { connectionWindow.Activate(); return; }
            connectionWindow = new ConnectionWindow(client, center.Load);
            connectionWindow.Closed += (_, _) => connectionWindow = null;
            connectionWindow.Show(center);
        }
        center.ConnectionRequested += () => OpenConnectionWindow();
        center.CheckUpdatesRequested += async () => await updates.Check();
        // The reminder window is passive exactly when the center window is not visible.
        center.IdleChanged += () => reminder.IsPassive = !center.IsVisible;
        center.ModeChanged += async mode =>
        {
            try { await client.Mode(mode); }
            catch (Exception failure)
            {
                var box = new Window { Title = "切换提醒模式失败", Width = 440, Height = 170, Content = UI.Box(UI.Text(failure.Message), "#FFFFFF") };
                await box.ShowDialog(center);
            }
        };
        center.ServiceChanged += async command =>
        {
            // The owned agent is stopped before the center reloads. Commands not listed here are
            // ignored.
            if (command == "reload-center")
            {
                client.StopOwnedAgent();
                await center.Load();
            }
            else if (command == "show") center.RestoreFromTray();
            else if (command == "widget") reminder.ShowPassive();
            else if (command == "update-check") await updates.Check();
            else if (command == "update-install") await updates.Apply();
        };
        var menu = new NativeMenu();
        void Add(string label, Action action)
        {
            var item = new NativeMenuItem(label);
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Add("打开提醒", () => center.RestoreFromTray());
        Add("设置", () => center.ShowConnection());
        Add("小窗", () => reminder.ShowPassive());
        Add("检查更新", () => _ = updates.Check());
        var exiting = false;
        // The exiting flag blocks re-entry from repeated clicks. Timers and the owned agent stop
        // first, then the host is asked to stop, except in review.
        async Task ExitAsync()
        {
            if (exiting) return;
            exiting = true;
            timer?.Stop();
            updateTimer?.Stop();
            client.StopOwnedAgent();
            try
            {
                if (!review) await client.StopHost();
            }
            catch (HttpRequestException)
            {
            }
            catch
            {
                // Any other failure undoes the shutdown steps: it restarts the timers, ensures the
                // agent, restores the window and returns without closing anything.
                exiting = false;
                timer?.Start();
                updateTimer?.Start();
                client.EnsureAgent();
                center.RestoreFromTray();
                var box = new Window { Title = "后台尚未停止", Width = 440, Height = 170, Content = UI.Box(UI.Text("本机后台尚未退出，请稍后从托盘重试。"), "#FFFFFF") };
                await box.ShowDialog(center);
                return;
            }
            connectionWindow?.Close();
            // Both windows were created with AllowClose false, so it must be set true before
            // Close.
            center.AllowClose = reminder.AllowClose = true;
            reminder.Close();
            center.Close();
            // Tray icons are cleared and disposed before Shutdown.
            TrayIcon.SetIcons(this, null);
            tray?.Dispose();
            desktop.Shutdown();
        }
        Add("退出", async () => await ExitAsync());
        // In review mode the tray icon stays hidden.
        tray = new TrayIcon { Icon = CreateIcon(), ToolTipText = "REMINDER 3.0", Menu = menu, IsVisible = !review };
        TrayIcon.SetIcons(this, new TrayIcons { tray });
        center.TrayClickHandler = (_, _) => center.RestoreFromTray();
        tray.Clicked += center.TrayClickHandler;
        center.MinimizeToTray = () =>
        {
            // Hiding to the tray happens only when the tray exports a native menu; otherwise the
            // window goes to the taskbar.
            if (tray.NativeMenuExporter is not null)
            {
                center.Hide();
                return;
            }
            center.MinimizeToTaskbar();
        };
        timer = new() { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += async (_, _) =>
        {
            // Poll errors are swallowed, and finally always clears the flag so the next tick can
            // poll.
            if (polling) return;
            polling = true;
            try { await client.Poll(); }
            catch {}
            finally { polling = false; }
        };
        updateTimer = new() { Interval = TimeSpan.FromHours(24) };
        updateTimer.Tick += async (_, _) => await updates.Tick();
        var startupRequested = false;
        center.Opened += async (_, _) =>
        {
            // Opened can fire more than once; this flag keeps startup to the first time. A failed
            // first poll shows a dialog, but the timers still start.
            if (startupRequested) return;
            startupRequested = true;
            try { await client.Poll(); }
            catch (Exception failure)
            {
                var box = new Window { Title = "本地后台连接", Width = 480, Height = 190, Content = UI.Box(UI.Text(failure.Message), "#FFFFFF") };
                await box.ShowDialog(center);
            }
            timer.Start();
            updateTimer.Start();
            if (desktop.Args?.Contains("--verify-drag") ?? false) dragVerification = DragVerification.Start(center);
            if (review) reminder.ShowPassive();
            if (desktop.Args?.Contains("--smoke-tray") ?? false)
            {
                // A tray smoke run returns here, skipping capture and UI smoke.
                await TraySmoke.Run(client, center, tray, menu, ExitAsync, desktop);
                return;
            }
            await CaptureIfRequested(desktop, center, reminder);
            if (desktop.Args?.Contains("--smoke-ui") ?? false) await DesktopSmoke.Run(client, center, reminder, desktop);
        };
        desktop.Exit += (_, _) =>
        {
            // Null-conditional calls cover the drag verification timer, which exists only with
            // --verify-drag.
            timer?.Stop();
            updateTimer?.Stop();
            dragVerification?.Stop();
            tray?.Dispose();
            client.Dispose();
            instance?.Dispose();
        };
        desktop.MainWindow = center;
        base.OnFrameworkInitializationCompleted();
    }
}
