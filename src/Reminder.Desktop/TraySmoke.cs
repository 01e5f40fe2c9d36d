/*
 * Exercises the tray from inside the running app: once the center window is ready, it checks the
 * icon and menu, then clicks each item and waits for the window or updater state that item
 * produces. Each passed step sets a flag in a JSON report, which is written whether the run passed
 * or not, and a failed run makes the app exit with code 1.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Reminder.Core;

namespace Reminder.Desktop;

internal static class TraySmoke
{
    public static async Task Run(LocalClient client, CenterWindow center, TrayIcon tray, NativeMenu menu, Func<Task> exit, IClassicDesktopStyleApplicationLifetime lifetime)
    {
        var report = new JsonObject { ["checked_at"] = J.Now, ["platform"] = Environment.OSVersion.ToString(), ["passed"] = false };
        var items = menu.Items.OfType<NativeMenuItem>().ToList();
        // Raises the item's Clicked event through the exporter bridge interface, as a platform
        // menu click would. First throws when no item has that header.
        void Click(string label) => ((INativeMenuItemExporterEventsImplBridge)items.First(i => i.Header == label)).RaiseClicked();
        try
        {
            await DesktopSmoke.Wait(() => center.CaptureReady, 15);
            report["menu"] = new JsonArray(items.Select(i => (JsonNode?)i.Header).ToArray());
            // The menu must have exactly these five headers in this order; any other set, a hidden
            // tray or a missing icon fails the run.
            if (!tray.IsVisible || tray.Icon is null || tray.Menu != menu || !items.Select(i => i.Header).SequenceEqual(["打开提醒", "设置", "小窗", "检查更新", "退出"])) throw new InvalidOperationException("托盘图标或菜单项不完整");
            report["tray_menu_complete"] = true;
            // The center window is hidden first so that seeing it visible again proves the open
            // item restored it.
            center.Hide();
            Click("打开提醒");
            await DesktopSmoke.Wait(() => center.IsVisible); report["open_restores_center"] = true;
            Click("设置");
            await DesktopSmoke.Wait(() => lifetime.Windows.OfType<ConnectionWindow>().Any(w => w.IsVisible)); report["settings_opens_connection"] = true;
            lifetime.Windows.OfType<ConnectionWindow>().First().Close();
            Click("小窗");
            await DesktopSmoke.Wait(() => lifetime.Windows.OfType<ReminderWindow>().Any(w => w.IsVisible)); report["widget_opens_reminder"] = true;
            Click("检查更新");
            // Any non-empty updater phase passes this step, and the phase is copied into the
            // report.
            await DesktopSmoke.Wait(() => J.S(client.State["runtime"]?["updater"], "phase") != "");
            report["update_phase"] = J.S(client.State["runtime"]?["updater"], "phase"); report["passed"] = true;
        }
        catch (Exception ex) { report["error"] = J.Clean(ex.Message); }
        J.WriteAtomic(Path.Combine(Paths.Data, "diagnostics", "native-tray-smoke.json"), report);
        // The handler is attached before exit() is awaited, so the failure exit code is set when
        // the lifetime raises Exit.
        if (!J.B(report, "passed")) lifetime.Exit += (_, e) => e.ApplicationExitCode = 1;
        await exit();
    }
}
