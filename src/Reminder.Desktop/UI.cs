/*
 * Builds the desktop app's Avalonia controls in code: shared brushes and a font, factory helpers
 * for text, stroked icons, buttons, stacks and boxes, and helpers that turn task and reminder JSON
 * into status labels, colored chips and countdown strings. Buttons pass their text through a
 * private Label helper, which swaps a leading glyph character for an icon row; their style string
 * both picks the label color and is added as a style class. Disclosure is a bordered panel whose
 * header button shows or hides a body, rotates a chevron and raises ExpandedChanged each time its
 * state is set.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using System.Text.Json.Nodes;
using Reminder.Core;

namespace Reminder.Desktop;

internal static class UI {
    public static readonly IBrush Ink = Brush("#25314A");
    public static readonly IBrush TextColor = Brush("#526078");
    public static readonly IBrush Muted = Brush("#78869D");
    public static readonly IBrush Line = Brush("#E1E8F1");
    public static readonly IBrush Blue = Brush("#0875FF");
    public static readonly IBrush Pale = Brush("#E7F2FF");
    /// <summary>
    /// Chosen once, when the type is initialized: one family on Windows and another elsewhere.
    /// Every text helper below assigns this font.
    /// </summary>
    public static readonly FontFamily Font = new(OperatingSystem.IsWindows() ? "Microsoft YaHei UI" : "Noto Sans CJK SC");

    /// <summary>
    /// Each call creates a new brush. Chip and Box call this for every control they build rather
    /// than reusing one.
    /// </summary>
    public static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
    /// <summary>
    /// Text wraps by default and sets line height to 1.5 times the font size, so size 16 gives 24.
    /// A null color falls back to Ink.
    /// </summary>
    public static TextBlock Text(string text, double size = 15, IBrush? color = null, bool bold = false)
        => new() { Text = text, FontFamily = Font, FontSize = size, Foreground = color ?? Ink, FontWeight = bold ? FontWeight.Bold : FontWeight.Normal, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.5 };
    /// <summary>
    /// Starts from Text and then overrides wrapping to a single trimmed line, so the 1.5
    /// line-height rule still applies.
    /// </summary>
    public static TextBlock Ellipsis(string text, double size = 12, IBrush? color = null, bool bold = false)
    {
        TextBlock block = Text(text, size, color, bold);
        block.MaxLines = 1;
        block.TextWrapping = TextWrapping.NoWrap;
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        return block;
    }

    /// <summary>
    /// Names not listed fall through to the default path, including "settings", which Label asks
    /// for. Paths are drawn on a 24 by 24 canvas that the Viewbox scales to size, so the stroke
    /// scales too: at size 16 the 1.6 stroke renders at about 1.07.
    /// </summary>
    public static Control Icon(string name, double size = 20, IBrush? color = null) {
        string data = name switch {
            "bell" => "M18 8a6 6 0 0 0-12 0c0 7-3 7-3 9h18c0-2-3-2-3-9 M10 21h4",
            "monitor" => "M3 4h18v12H3z M8 21h8 M12 16v5",
            "tasks" => "M8 4H5v17h14V4h-3 M8 2h8v4H8z M8 11h8 M8 15h6",
            "clock" => "M12 2a10 10 0 1 0 0 20a10 10 0 1 0 0-20 M12 6v6l4 2",
            "person" => "M12 2a4 4 0 1 0 0 8a4 4 0 1 0 0-8 M4 22v-4a8 8 0 0 1 16 0v4z",
            "history" => "M4 5h16v16H4z M8 3v4 M16 3v4 M4 10h16 M8 14h7 M8 17h4",
            "search" => "M15 15l6 6 M17 10a7 7 0 1 1-14 0a7 7 0 0 1 14 0",
            "close" => "M6 6l12 12 M18 6L6 18",
            "minimize" => "M5 12h14",
            "maximize" => "M5 5h14v14H5z",
            "restore" => "M8 4h12v12 M4 8h12v12H4z",
            "down" => "M6 9l6 6l6-6",
            "right" => "M9 6l6 6l-6 6",
            "phone" => "M7 2h10v20H7z M10 18h4",
            "robot" => "M4 8h16v13H4z M12 8V3 M9 3h6 M1 12v5 M23 12v5 M8 12v3 M16 12v3 M9 18h6",
            "warning" => "M12 2L1 21h22z M12 8v6 M12 17v1",
            "play" => "M8 5l10 7l-10 7z",
            "sparkle" => "M12 2l3 7l7 3l-7 3l-3 7l-3-7l-7-3l7-3z",
            "check" => "M5 12l4 4l10-10",
            "terminal" => "M4 6l6 6l-6 6 M13 18h7",
            _ => "M9 3h6l1 3 3 1 2 5-2 5-3 1-1 3H9l-1-3-3-1-2-5 2-5 3-1z M16 12a4 4 0 1 1-8 0a4 4 0 0 1 8 0"
        };
        return new Viewbox { Width = size, Height = size, Child = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(data), Stroke = color ?? Ink, StrokeThickness = 1.6, StrokeLineCap = PenLineCap.Round, Width = 24, Height = 24 } };
    }
    /// <summary>
    /// Text color is white for "primary", Blue for "active" or "tab-active", and Ink for everything
    /// else. If the first character is one of the five glyphs, that character is dropped and the
    /// trimmed rest is shown at size 16 beside a 24-pixel icon; otherwise the whole text is shown
    /// at the default size. Empty text skips the lookup.
    /// </summary>
    private static object Label(string text, string? style) {
        IBrush color = style == "primary" ? Brushes.White : style == "active" || style == "tab-active" ? Blue : Ink;
        var glyphs = new Dictionary<char, string> { ['▤'] = "tasks", ['◷'] = "clock", ['⚙'] = "settings", ['▣'] = "monitor", ['♙'] = "person" };
        return text.Length > 0 && glyphs.TryGetValue(text[0], out string? icon) ? Row(10, Icon(icon, 24, color), Text(text[1..].Trim(), 16, color)) : Text(text, color: color);
    }

    /// <summary>
    /// A non-null style does two things: it keys the label color and becomes a style class. The
    /// action runs synchronously inside the click handler.
    /// </summary>
    public static Button Button(string text, Action action, string? style = null) {
        Button button = new() { Content = Label(text, style), FontFamily = Font };
        if (style != null) button.Classes.Add(style);
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// The button disables itself while the awaited action runs, so further clicks are ignored
    /// until it finishes. On success it rebuilds the original label, which clears any earlier retry
    /// text. On failure it shows a small retry text with the error message shortened by J.Clean to
    /// 35. The catch keeps exceptions from escaping the async handler, and finally always
    /// re-enables the button.
    /// </summary>
    public static Button AsyncButton(string text, Func<Task> action, string? style = null)
    {
        Button button = new() { Content = Label(text, style), FontFamily = Font };
        if (style != null) button.Classes.Add(style);
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try
            {
                await action();
                button.Content = Label(text, style);
            }
            catch (Exception error)
            {
                button.Content = Text("重试 · " + J.Clean(error.Message, 35), 12);
            }
            finally
            {
                button.IsEnabled = true;
            }
        };
        return button;
    }
    /// <summary>
    /// The content is only an icon, so the label is used both as the tooltip and as the accessible
    /// name. The button is a fixed 46 by 46 and is not focusable.
    /// </summary>
    public static Button Caption(string icon, string label, Action action) {
        Button button = new() { Content = Icon(icon, 16), Width = 46, Height = 46, Padding = new Thickness(), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Focusable = false };
        button.Classes.Add("caption");
        ToolTip.SetTip(button, label);
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Only the left button reacts, and the event is marked handled so parent controls do not react
    /// as well. A double click runs doubleClick when one is given. Otherwise onDrag runs first and
    /// then the window starts a move drag, so with no doubleClick a double click also starts a
    /// drag.
    /// </summary>
    public static Border DragSurface(Window window, Control child, Action? doubleClick = null, Action? onDrag = null) {
        Border border = new() { Name = "TitleDragRegion", Background = Brushes.Transparent, Child = child };
        border.PointerPressed += (_, e) => {
            if (!e.GetCurrentPoint(window).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            if (e.ClickCount == 2 && doubleClick != null) doubleClick(); else { onDrag?.Invoke(); window.BeginMoveDrag(e); }
        };
        return border;
    }

    /// <summary>
    /// Children are added in argument order. Row reuses Stack and then switches orientation, so its
    /// spacing applies horizontally.
    /// </summary>
    public static StackPanel Stack(double spacing = 10, params Control[] children) { StackPanel panel = new() { Spacing = spacing }; foreach (Control child in children) panel.Children.Add(child); return panel; }
    public static StackPanel Row(double spacing = 8, params Control[] children) { StackPanel panel = Stack(spacing, children); panel.Orientation = Orientation.Horizontal; return panel; }
    /// <summary>
    /// A null border gives no brush and zero thickness, while any border color gives a 1-pixel
    /// edge. Padding defaults to 14 on every side.
    /// </summary>
    public static Border Box(Control child, string bg = "#FFFFFF", Thickness? padding = null, string? border = null, double radius = 7)
        => new() { Child = child, Background = Brush(bg), Padding = padding ?? new Thickness(14), BorderBrush = border == null ? null : Brush(border), BorderThickness = border == null ? new Thickness() : new Thickness(1), CornerRadius = new CornerRadius(radius) };
    public static Border Rule() => new() { Background = Line, Height = 1, Margin = new Thickness(0, 4) };

    /// <summary>
    /// A pending result takes precedence over any status. For "waiting", the nested waiting
    /// object's kind separates approval from a question. Missing or unknown statuses get the
    /// default text.
    /// </summary>
    public static string Label(JsonObject task) => J.B(task, "result_pending") ? "结果待查看" : J.S(task, "status") switch {
        "waiting" => task["waiting"] is { } waiting && J.S(waiting, "kind") == "approval" ? "等待审批" : "等待回答",
        "running" => "执行中", "completed" => "本轮已结束", "interrupted" => "已中断", "failed" => "执行失败", _ => "状态未知"
    };
    /// <summary>
    /// The state picks a foreground and background pair, with "waiting" and "warning" sharing one.
    /// Running and completed get a white icon inside a rounded box filled with the foreground
    /// color. Waiting and warning get a warning icon. Any other state gets the neutral pair and no
    /// icon. All children are centered vertically so the icon lines up with the bold 13-size label.
    /// </summary>
    public static Border Chip(string label, string state = "running")
    {
        var (color, bg) = state switch
        {
            "waiting" or "warning" => ("#D78A12", "#FFF0CE"),
            "completed" => ("#287C67", "#E0F2E9"),
            "running" => ("#0875FF", "#E1F0FF"),
            _ => ("#74839B", "#F0F3F8")
        };
        StackPanel content = Row(6);
        if (state == "running" || state == "completed")
            content.Children.Add(Box(Icon(state == "running" ? "play" : "check", 11, Brushes.White), color, new Thickness(2), radius: 9));
        else if (state == "waiting" || state == "warning")
            content.Children.Add(Icon("warning", 16, Brush(color)));
        content.Children.Add(Text(label, 13, Brush(color), true));
        foreach (Control child in content.Children) child.VerticalAlignment = VerticalAlignment.Center;
        return new Border { Background = Brush(bg), BorderThickness = new Thickness(), Padding = new Thickness(9, 4), CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Child = content };
    }
    /// <summary>
    /// A pending result forces the "waiting" palette, matching the text Label chooses. Otherwise
    /// the raw status picks the palette, so "failed" and "interrupted" fall to the neutral pair.
    /// </summary>
    public static Border Badge(JsonObject task) => Chip(Label(task), J.B(task, "result_pending") ? "waiting" : J.S(task, "status"));
    /// <summary>
    /// Checks run in order: active snooze first, then the phone stage, then the countdown. The
    /// delay is 10 for demo events; otherwise it is the complete_escalation setting for kind
    /// "complete" and input_escalation for any other kind. The remaining value is route_started_at
    /// (now if missing) plus the delay minus now. For example, a start of now minus 30 with a delay
    /// of 120 gives 90. Once overdue the value is negative and is passed to Duration as is.
    /// </summary>
    public static string Route(JsonObject e, JsonNode settings) {
        if (J.N(e, "snoozed_until") > J.Now) return "稍后提醒 · " + ConversationPresentation.Duration(J.N(e, "snoozed_until") - J.Now) + " 后恢复";
        if (J.S(e, "route_stage") == "phone") return "接力阶段（本地模拟）· 电脑持续提醒";
        double seconds = J.S(e, "source") == "demo" ? 10 : J.N(settings, J.S(e, "kind") == "complete" ? "complete_escalation" : "input_escalation");
        return "电脑提醒中 · " + ConversationPresentation.Duration(J.N(e, "route_started_at", J.Now) + seconds - J.Now) + " 后接力（模拟）";
    }
    /// <summary>
    /// Uses the same branch order and arithmetic as Route but returns shorter texts, so a change to
    /// either should be mirrored in the other.
    /// </summary>
    public static string RouteShort(JsonObject e, JsonNode settings) {
        if (J.N(e, "snoozed_until") > J.Now) return "稍后 " + ConversationPresentation.Duration(J.N(e, "snoozed_until") - J.Now);
        if (J.S(e, "route_stage") == "phone") return "接力中（模拟）";
        double seconds = J.S(e, "source") == "demo" ? 10 : J.N(settings, J.S(e, "kind") == "complete" ? "complete_escalation" : "input_escalation");
        return ConversationPresentation.Duration(J.N(e, "route_started_at", J.Now) + seconds - J.Now) + " 后接力";
    }
    /// <summary>
    /// A missing or unrecognized presence_mode falls to the default label.
    /// </summary>
    public static string Mode(JsonNode settings) => J.S(settings, "presence_mode") switch { "away" => "我已离开", "auto" => "自动判断", _ => "电脑值守" };
}

/// <summary>
/// A collapsible card: a header button with a chevron sits above a body that is shown only while
/// expanded.
/// </summary>
internal sealed class Disclosure : Border {
    private readonly Border body;
    private readonly Control chevron;
    public bool IsExpanded { get; private set; }
    public event Action<bool>? ExpandedChanged;
    /// <summary>
    /// The header sits in the star column and the chevron in the fixed 22-pixel column, and the
    /// whole row forms the trigger button. The initial SetExpanded runs before Click is wired and
    /// before any caller could subscribe to ExpandedChanged.
    /// </summary>
    public Disclosure(Control header, Control content, bool expanded = false) {
        Background = Brushes.White; BorderBrush = UI.Line; BorderThickness = new Thickness(1); CornerRadius = new CornerRadius(8);
        Grid layout = new() { ColumnDefinitions = new ColumnDefinitions("*,22") };
        layout.Children.Add(header);
        chevron = UI.Icon("down", 16, UI.Muted); Grid.SetColumn(chevron, 1); layout.Children.Add(chevron);
        Button trigger = new() { Content = layout, Padding = new Thickness(14, 12), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch }; trigger.Classes.Add("disclosure");
        body = new Border { Child = content, Padding = new Thickness(14), Background = UI.Brush("#FAFCFF"), BorderBrush = UI.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        Child = UI.Stack(0, trigger, body);
        SetExpanded(expanded);
        trigger.Click += (_, _) => SetExpanded(!IsExpanded);
    }
    /// <summary>
    /// Hiding the body instead of removing it keeps the content's controls and their state. The
    /// chevron turns 180 degrees about its center. The event fires on every call, even when the
    /// value does not change.
    /// </summary>
    private void SetExpanded(bool expanded) { IsExpanded = expanded; body.IsVisible = expanded; chevron.RenderTransform = new Avalonia.Media.RotateTransform(expanded ? 180 : 0); chevron.RenderTransformOrigin = RelativePoint.Center; ExpandedChanged?.Invoke(expanded); }
}
