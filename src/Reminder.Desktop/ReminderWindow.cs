/*
 * Shows the active reminders from LocalClient as a fixed-size list, with snooze and acknowledge
 * buttons that call client.Act. Each client.Updated event re-renders the list and may hide the
 * window, and closing only hides it unless AllowClose is set. ShowPassive re-renders, places the
 * window at the bottom-right of the screen, shows it without activating it and records whether
 * focus stayed where it was.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Reminder.Core;

namespace Reminder.Desktop;

public sealed class ReminderWindow : Window
{
    private readonly LocalClient client;
    private readonly StackPanel list = UI.Stack(12);
    /// <summary>
    /// These hold the due and active counts from the previous Updated event, so the handler can
    /// tell a drop from a steady state.
    /// </summary>
    private int lastDue, lastActive;
    public bool AllowClose;
    /// <summary>
    /// IsPassive is only Topmost under another name, with no further effect.
    /// </summary>
    public bool IsPassive { get => Topmost; set => Topmost = value; }
    public int PassiveShowCount { get; private set; }
    public bool LastPassiveShowPreservedFocus { get; private set; }
    public bool LastPassiveShowPreservedInputFocus { get; private set; }

    public ReminderWindow(LocalClient client)
    {
        this.client = client;
        Title = "Codex 提醒"; Width = 380; Height = 360; CanResize = false; ShowInTaskbar = false; ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Content = new ScrollViewer { Content = UI.Box(list, "#FFFFFF", new Thickness(18)) };
        client.Updated += state =>
        {
            Render(state);
            var active = client.Active;
            // An entry counts as due once snoozed_until is at or before now. A missing value reads
            // as 0, so entries that were never snoozed count as due.
            var due = active.Count(e => J.N(e, "snoozed_until") <= J.Now);
            // Hides only while the window is visible, nothing is due, and either something was due
            // before or the active list shrank. For example, (due 1, active 2) → (0, 2) hides and
            // (0, 3) → (0, 2) hides, but (0, 2) → (0, 2) leaves an open window alone.
            if (IsVisible && due == 0 && (lastDue > 0 || active.Count < lastActive)) Hide();
            (lastDue, lastActive) = (due, active.Count);
        };
        Closing += (_, e) =>
        {
            if (AllowClose) return;
            // Cancelling the close keeps this same instance for later ShowPassive calls; set
            // AllowClose first to close it for real.
            e.Cancel = true;
            Hide();
        };
    }

    private void Render(JsonObject state)
    {
        var settings = state["settings"] ?? Store.Defaults;
        var active = client.Active;
        var tasks = client.Tasks;
        Title = active.Count == 0 ? "Codex 提醒" : "Codex 提醒 · " + UI.RouteShort(active[0], settings);
        // The list is rebuilt on every render. Each button captures its entry's id, so an action
        // goes to the entry it was drawn for.
        list.Children.Clear();
        list.Children.Add(UI.Row(10, UI.Icon("bell", 22, UI.Blue), UI.Text(active.Count == 0 ? "暂无待处理提醒" : "待处理提醒 · " + active.Count, 17, null, true)));
        foreach (var e in active)
        {
            var id = J.S(e, "id");
            // An entry whose session_id matches no task gets an empty JsonObject instead of null.
            var task = tasks.FirstOrDefault(t => J.S(t, "id") == J.S(e, "session_id")) ?? new JsonObject();
            list.Children.Add(UI.Box(UI.Stack(8,
                UI.Row(8, UI.Badge(task), UI.Ellipsis(J.S(e, "title"), 14, null, true)),
                UI.Text(J.S(e, "message"), 13, UI.TextColor),
                UI.Text(UI.Route(e, settings), 12, UI.Muted),
                UI.Row(10, UI.AsyncButton("稍后", () => client.Act(id, "snooze")), UI.AsyncButton("知道了", () => client.Act(id, "ack"), "primary"))), "#F7FAFF", null, "#E1E8F1"));
        }
    }

    public void ShowPassive()
    {
        Render(client.State);
        // Only the app's own windows are searched, so foreground is null when no other window of
        // this app is active.
        var foreground = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault(w => w != this && w.IsActive);
        var focused = foreground?.FocusManager?.GetFocusedElement();
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is not null)
            Position = new PixelPoint(screen.WorkingArea.Right - (int)((Width + 16) * screen.Scaling), screen.WorkingArea.Bottom - (int)((Height + 48) * screen.Scaling));
        // An already visible window is only re-rendered and moved, not shown again.
        if (!IsVisible) Show();
        PassiveShowCount++;
        // Focus counts as preserved when this window did not become active and any earlier
        // foreground window is still active. Input focus counts as preserved when that window
        // still has the same focused element.
        LastPassiveShowPreservedFocus = !IsActive && (foreground is null || foreground.IsActive);
        LastPassiveShowPreservedInputFocus = foreground?.FocusManager?.GetFocusedElement() == focused;
    }
}
