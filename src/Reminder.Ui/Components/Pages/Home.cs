/*
 * Renders the reminder task center as one routed Blazor component built by hand with
 * RenderTreeBuilder. The URL path picks a web, desktop or mobile layout and whether Review mode
 * shows sample data. Once a second a background loop replaces the snapshot from the injected
 * ITaskWorkspace, or from DesignSamples in Review mode, and rereads the selected conversation.
 * Computed properties such as Tasks, Filtered and ControlState are rebuilt from that snapshot on
 * every read. Click handlers change private fields or call the workspace, then call Refresh. A
 * JavaScript module handles conversation scrolling after render, and DisposeAsync stops the loop
 * before releasing it.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Reminder.Core;

namespace Reminder.Ui.Components.Pages;

/// <summary>
/// All six routes render this one component; OnInitialized parses the path itself, so a /desktop or
/// /mobile prefix chooses the layout and a /design-review suffix turns on Review mode.
/// </summary>
[Route("/")]
[Route("/design-review")]
[Route("/desktop")]
[Route("/desktop/design-review")]
[Route("/mobile")]
[Route("/mobile/design-review")]
public class Home : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Thread id from the ?thread= query; OnInitialized selects the matching task if there is one
    /// and, on the mobile layout, opens straight into its detail.
    /// </summary>
    [SupplyParameterFromQuery(Name = "thread")]
    public string? InitialThread { get; set; }
    [Inject]
    private IJSRuntime JavaScript { get; set; } = default!;
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;
    [Inject]
    private ITaskWorkspace Engine { get; set; } = default!;

    /// <summary>
    /// Placeholder snapshot used until the first Refresh replaces it; settings start from
    /// Store.Defaults so the Settings property's cast has an object to return before any snapshot
    /// arrives.
    /// </summary>
    private JsonObject state = new()
    {
        ["tasks"] = new JsonArray(),
        ["events"] = new JsonArray(),
        ["settings"] = Store.Defaults,
        ["source"] = new JsonObject()
    };
    /// <summary>
    /// Id of the selected task; Selected, Deliveries, the live control key and every send or stop
    /// call are resolved through it.
    /// </summary>
    private string selectedId = "";
    private string search = "";
    /// <summary>
    /// Id of the active filter tab, one of the Filters ids; Filtered gives "ended" and "waiting"
    /// their own rules and compares any other id with the task status.
    /// </summary>
    private string filter = "all";
    /// <summary>
    /// Sidebar view, "all" or "attention"; the attention view keeps waiting tasks and tasks that
    /// have active reminders.
    /// </summary>
    private string view = "all";
    private string tab = "chat";
    /// <summary>
    /// Which modal is open: "settings", "history" and "updates" have their own content, any other
    /// non-empty value shows the local test lab, and empty shows no modal.
    /// </summary>
    private string dialog = "";
    /// <summary>
    /// Working copy of the settings, edited by the settings dialog; OpenSettings deep-clones it
    /// from the snapshot and SaveSettings sends it, so edits leave state untouched until saved.
    /// </summary>
    private JsonObject draft = new();
    /// <summary>
    /// Toast text; empty hides the toast. SaveSettings clears it on success; the other writers only
    /// set it.
    /// </summary>
    private string notice = "";
    /// <summary>
    /// Key of the form "threadId:tab" that the scroll script was last bound to; OnAfterRenderAsync
    /// binds again when it differs, and Select blanks it to force that.
    /// </summary>
    private string boundConversation = "";

    /// <summary>
    /// Sequence numbers are fixed literals that keep increasing through the helper methods, so each
    /// source position keeps the same number on every render, which Blazor's diff relies on;
    /// numbers repeated inside loops are told apart by SetKey where the rows carry an id.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Codex 任务中心")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");
        builder.OpenElement(4, "div");
        // show-detail is added while mobileDetail is set; Select turns it on for mobile and the
        // back button and mobile tabs turn it off.
        builder.AddAttribute(5, "class", "task-center " + (Desktop ? "desktop-layout" : Mobile ? "mobile-layout" : "web-layout") + " " + (mobileDetail ? "show-detail" : ""));
        builder.AddAttribute(6, "data-renderer", "shared-blazor");
        builder.AddAttribute(7, "data-version", AppVersion.Value);
        BuildSidebar(builder);
        builder.AddMarkupContent(117, "\r\n    ");
        BuildHeader(builder);
        builder.AddMarkupContent(145, "\r\n    ");
        BuildTaskList(builder);
        builder.AddMarkupContent(198, "\r\n    ");
        BuildConversation(builder);
        builder.CloseElement();
        // The mobile tab bar, dialog and toast are siblings placed after the layout div, not
        // inside it.
        if (Mobile) BuildMobileTabs(builder);
        if (dialog != "") BuildDialog(builder);
        if (notice != "")
        {
            builder.OpenElement(529, "div");
            builder.AddAttribute(530, "class", "toast");
            builder.AddAttribute(531, "role", "status");
            builder.AddContent(532, notice);
            builder.CloseElement();
        }
    }

    private void BuildSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "aside");
        builder.AddAttribute(9, "class", "sidebar");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "brand");
        AddIcon(builder, 12, "bell");
        builder.OpenElement(14, "div");
        builder.AddMarkupContent(15, "<strong>Codex 任务中心</strong>");
        builder.OpenElement(16, "span");
        builder.AddContent(17, IsHub ? "多电脑工作台" : "本地工作台");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n        ");

        builder.OpenElement(19, "nav");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "nav " + (view == "all" ? "selected" : ""));
        // Switching views also resets the filter tab to "all".
        builder.AddAttribute(22, "onclick", OnClick(() => { view = "all"; filter = "all"; }));
        AddIcon(builder, 23, "tasks");
        builder.AddContent(25, Desktop ? "任务" : "任务总览");
        builder.AddContent(26, " ");
        builder.OpenElement(27, "b");
        // Counts every task, including ones built from active events, not just the rows that pass
        // the current filters.
        builder.AddContent(28, Tasks.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n            ");
        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "nav " + (view == "attention" ? "selected" : ""));
        builder.AddAttribute(32, "onclick", OnClick(() => { view = "attention"; filter = "all"; }));
        AddIcon(builder, 33, "bell");
        builder.AddContent(35, Desktop ? "待处理" : "需要我处理");
        builder.AddContent(36, " ");
        builder.OpenElement(37, "b");
        builder.AddAttribute(38, "class", "amber-count");
        builder.AddContent(39, AttentionCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n            ");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "nav");
        builder.AddAttribute(43, "onclick", OnClick(() => dialog = "history"));
        AddIcon(builder, 44, "calendar");
        builder.AddMarkupContent(46, "提醒记录");
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n            ");
        builder.OpenElement(48, "button");
        builder.AddAttribute(49, "class", "nav");
        builder.AddAttribute(50, "onclick", OnClick(OpenSettings));
        AddIcon(builder, 51, "settings");
        builder.AddContent(53, Desktop ? "设置" : "提醒设置");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n        ");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "source-filters");
        builder.AddMarkupContent(57, "<h3>来源筛选</h3>");
        // In Review mode the machine list is fixed; otherwise it holds the distinct machine names
        // of the current tasks.
        foreach (var machine in Machines)
        {
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "class", "source " + (machineFilter == machine ? "active" : ""));
            // Clicking the active machine clears the filter and clicking another replaces it, so
            // at most one machine filter applies.
            builder.AddAttribute(60, "onclick", OnClick(() => machineFilter = machineFilter == machine ? null : machine));
            AddIcon(builder, 61, "monitor");
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "title", machine);
            builder.AddContent(65, machine);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(66, "\r\n        ");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "account-filters");
        builder.AddMarkupContent(69, "<span>来源账号标签</span>");
        builder.OpenElement(70, "div");
        builder.OpenElement(71, "button");
        // A null account means no account filter, so "all accounts" is the active button.
        builder.AddAttribute(72, "class", account == null ? "active" : "");
        builder.AddAttribute(73, "onclick", OnClick(() => account = null));
        builder.AddMarkupContent(74, "全部账号");
        builder.CloseElement();
        foreach (var a in Accounts)
        {
            builder.OpenElement(75, "button");
            // Buttons compare AccountKey, which prefers account_key over the display account, so
            // two tasks sharing a name but not a key get separate buttons.
            builder.AddAttribute(76, "class", account == AccountKey(a) ? "active" : "");
            builder.AddAttribute(77, "onclick", OnClick(() => account = AccountKey(a)));
            builder.AddAttribute(78, "title", AccountKey(a));
            builder.AddContent(79, AccountLabel(a));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Download links appear only on a hub page outside the desktop layout.
        if (IsHub && !Desktop)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "client-downloads");
            builder.AddAttribute(82, "aria-label", "客户端下载");
            builder.AddMarkupContent(83, "<span>客户端下载</span>");
            builder.OpenElement(84, "a");
            builder.AddAttribute(85, "href", "/download/android");
            builder.AddAttribute(86, "target", "_blank");
            builder.AddAttribute(87, "rel", "noopener");
            // data-enhance-nav set to false makes Blazor enhanced navigation leave these links to
            // the browser as ordinary requests.
            builder.AddAttribute(88, "data-enhance-nav", "false");
            AddIcon(builder, 89, "phone");
            builder.AddMarkupContent(91, "<span>Android APP</span>");
            AddIcon(builder, 92, "download");
            builder.CloseElement();
            builder.OpenElement(94, "a");
            builder.AddAttribute(95, "href", "/download/windows");
            builder.AddAttribute(96, "target", "_blank");
            builder.AddAttribute(97, "rel", "noopener");
            builder.AddAttribute(98, "data-enhance-nav", "false");
            AddIcon(builder, 99, "monitor");
            builder.AddMarkupContent(101, "<span>Windows 客户端</span>");
            AddIcon(builder, 102, "download");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "sidebar-foot");
        if (Desktop)
        {
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "class", "test-link");
            builder.AddAttribute(108, "onclick", OnClick(() => dialog = "history"));
            AddIcon(builder, 109, "calendar");
            builder.AddMarkupContent(111, "提醒记录");
            builder.CloseElement();
        }
        // The local test lab is offered only on a local page outside Review mode.
        if (!Review && !IsHub)
        {
            builder.OpenElement(112, "button");
            builder.AddAttribute(113, "class", "test-link");
            builder.AddAttribute(114, "onclick", OnClick(() => dialog = "lab"));
            builder.AddMarkupContent(115, "本地提醒测试");
            builder.CloseElement();
        }
        builder.AddContent(116, IsHub ? "已连接个人服务端" : "本机任务与提醒");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(118, "header");
        builder.AddAttribute(119, "class", "header");
        builder.AddMarkupContent(120, "<h1>任务总览</h1>");
        builder.OpenElement(121, "label");
        builder.AddAttribute(122, "class", "search");
        AddIcon(builder, 123, "search");
        builder.OpenElement(125, "input");
        builder.AddAttribute(126, "placeholder", "搜索任务、项目或会话");
        builder.AddAttribute(127, "aria-label", "搜索任务");
        // The search text updates on every keystroke; Filtered matches it case-insensitively
        // against the title, brief and project joined together.
        AddBoundValue(builder, 128, search, value => search = value!);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "presence");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "mode-switch");
        foreach (var mode in Modes)
        {
            builder.OpenElement(134, "button");
            // The highlighted mode follows presence_mode in the current snapshot, so it changes
            // only after SetMode's Refresh reads the new value back.
            builder.AddAttribute(135, "class", J.S(Settings, "presence_mode") == mode.Id ? "active" : "");
            builder.AddAttribute(136, "onclick", OnClick(() => SetMode(mode.Id)));
            AddIcon(builder, 137, mode.Icon);
            builder.AddContent(139, mode.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(140, "<span>默认策略：电脑先提醒，超时升级手机</span>");
        builder.CloseElement();
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "class", "prototype");
        builder.AddAttribute(143, "onclick", OnClick(() => dialog = "updates"));
        builder.AddContent(144, Review ? "设计预览 · 示例" : "本地版本 " + AppVersion.Value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the list pane: the heading with the total count, filter tabs with per-tab counts from
    /// Count, the filtered and sorted rows, and a sync note taken from the snapshot's source
    /// object.
    /// </summary>
    private void BuildTaskList(RenderTreeBuilder builder)
    {
        builder.OpenElement(146, "section");
        builder.AddAttribute(147, "class", "list-pane");
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "list-heading");
        builder.OpenElement(150, "h2");
        builder.AddContent(151, view == "attention" ? "待处理事项" : "全部任务");
        builder.CloseElement();
        builder.OpenElement(152, "span");
        builder.AddContent(153, Review ? "示例：" : IsHub ? "汇总：" : "本机：");
        builder.AddContent(154, Tasks.Count);
        builder.AddMarkupContent(155, " 项");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "filter-tabs");
        // Each lambda captures its own f, because C# gives a foreach variable a fresh instance on
        // each iteration; the machine, account, task and option loops rely on the same rule.
        foreach (var f in Filters)
        {
            builder.OpenElement(158, "button");
            builder.AddAttribute(159, "class", filter == f.Id ? "active" : "");
            builder.AddAttribute(160, "onclick", OnClick(() => filter = f.Id));
            builder.AddContent(161, f.Label);
            builder.AddContent(162, " ");
            builder.OpenElement(163, "span");
            builder.AddContent(164, Count(f.Id));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(165, "\r\n        ");

        builder.OpenElement(166, "div");
        builder.AddAttribute(167, "class", "task-list");
        foreach (var t in Filtered)
        {
            builder.OpenElement(168, "button");
            // The row key is the task id, so rows keep their identity when the order changes
            // between one-second refreshes.
            builder.AddAttribute(169, "class", "task-row " + (selectedId == J.S(t, "id") ? "selected" : "") + " " + (J.B(t, "needs_attention") ? "attention" : ""));
            builder.AddAttribute(170, "onclick", OnClick(() => Select(t)));
            builder.SetKey(J.S(t, "id"));
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "status-column");
            builder.OpenElement(173, "span");
            // A pending result gets the "waiting" badge class whatever the status, matching the
            // text Label returns for it.
            builder.AddAttribute(174, "class", "badge " + (J.B(t, "result_pending") ? "waiting" : J.S(t, "status")));
            builder.AddContent(175, Label(t));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "task-copy");
            builder.OpenElement(178, "strong");
            builder.AddContent(179, J.S(t, "title"));
            builder.CloseElement();
            builder.OpenElement(180, "span");
            builder.AddContent(181, J.S(t, "machine"));
            builder.AddMarkupContent(182, " · ");
            builder.AddContent(183, J.S(t, "account"));
            builder.CloseElement();
            builder.OpenElement(184, "p");
            builder.AddContent(185, ConversationPresentation.Preview(t));
            builder.CloseElement();
            // Rows needing attention show the route of their first active reminder; otherwise only
            // the selected row shows its age, with a running prefix when it is running.
            if (J.B(t, "needs_attention"))
            {
                builder.OpenElement(186, "small");
                builder.AddAttribute(187, "class", "relay-countdown");
                AddIcon(builder, 188, "clock");
                builder.AddContent(190, Review ? "电脑提醒中 · 01:32 后升级手机" : RouteFor(t));
                builder.CloseElement();
            }
            else if (selectedId == J.S(t, "id"))
            {
                builder.OpenElement(191, "small");
                builder.AddContent(192, J.S(t, "status") == "running" ? "执行中记录 · " : "");
                builder.AddContent(193, Age(J.N(t, "updated_at")));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        // Filtered is enumerated again here, which rebuilds Tasks once more.
        if (!Filtered.Any())
            builder.AddMarkupContent(194, "<div class=\"empty-list\">没有符合筛选条件的任务</div>");
        builder.CloseElement();
        builder.OpenElement(195, "div");
        builder.AddAttribute(196, "class", "source-note");
        // Review mode shows a fixed note; otherwise an available source shows the last sync time
        // with a hub or local prefix, and an unavailable one shows its error text.
        builder.AddContent(197, Review ? "仅用于与批准的设计稿比对"
            : J.B(state["source"], "available") ? (IsHub ? "服务端已同步 · " : "本机已同步 · ") + SyncTime
            : J.S(state["source"], "error", "会话暂不可读"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the detail pane for Selected: the heading, tabs with the control status, the
    /// scrollable conversation with live control, decision card and reminder actions, then the
    /// compose bar. With nothing selected it shows an empty prompt instead.
    /// </summary>
    private void BuildConversation(RenderTreeBuilder builder)
    {
        builder.OpenElement(199, "main");
        builder.AddAttribute(200, "class", "conversation-pane");
        // Selected rebuilds Tasks on each read, so it is read once into c and reused for the rest
        // of the method.
        var c = Selected;
        if (c != null)
        {
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "conversation-heading");
            builder.OpenElement(203, "div");
            builder.OpenElement(204, "button");
            builder.AddAttribute(205, "class", "mobile-back");
            builder.AddAttribute(206, "onclick", OnClick(() => mobileDetail = false));
            builder.AddMarkupContent(207, "‹ 返回任务");
            builder.CloseElement();
            builder.OpenElement(208, "h2");
            builder.AddContent(209, J.S(c, "title"));
            builder.CloseElement();
            builder.OpenElement(210, "span");
            builder.AddContent(211, J.S(c, "machine"));
            builder.AddContent(212, " / ");
            builder.AddContent(213, J.S(c, "account"));
            builder.AddContent(214, " / ");
            builder.AddContent(215, J.S(c, "project"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(216, "span");
            builder.AddAttribute(217, "class", "badge " + (J.B(c, "result_pending") ? "waiting" : J.S(c, "status")));
            builder.AddContent(218, Label(c));
            builder.AddContent(219, Review ? "（示例）" : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(220, "\r\n        ");

            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "detail-tabs");
            builder.OpenElement(223, "button");
            builder.AddAttribute(224, "class", tab == "chat" ? "active" : "");
            builder.AddAttribute(225, "onclick", OnClick(() => tab = "chat"));
            builder.AddMarkupContent(226, "会话");
            builder.CloseElement();
            builder.OpenElement(227, "button");
            builder.AddAttribute(228, "class", tab == "files" ? "active" : "");
            builder.AddAttribute(229, "onclick", OnClick(() => tab = "files"));
            builder.AddMarkupContent(230, "文件与结果");
            builder.CloseElement();
            builder.OpenElement(231, "span");
            // Status text order: a ready control wins, then a native transport whose access is
            // enabled but not yet ready, then send support, and otherwise read-only.
            builder.AddContent(232, J.B(ControlState, "ready") ? NativeControl ? "原生同步已连接" : "原请求控制已接通"
                : NativeControl && J.B(ControlState["access"], "enabled") ? "原生连接待恢复"
                : SendSupported ? "原会话队列接入" : "会话只读");
            builder.CloseElement();
            builder.OpenElement(233, "button");
            builder.AddAttribute(234, "class", "jump-latest");
            builder.AddAttribute(235, "onclick", OnClick(JumpLatest));
            builder.AddMarkupContent(236, "最新进展 ↓");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(237, "\r\n        ");

            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "conversation-scroll");
            // The captured reference is passed to the scroll script from OnAfterRenderAsync,
            // LoadOlder, JumpLatest and DisposeAsync.
            builder.AddElementReferenceCapture(240, value => scrollElement = value);
            builder.OpenElement(241, "button");
            builder.AddAttribute(242, "class", "task-summary");
            builder.AddAttribute(243, "onclick", OnClick(() => summaryOpen = !summaryOpen));
            builder.OpenElement(244, "div");
            builder.OpenElement(245, "strong");
            AddIcon(builder, 246, "tasks");
            builder.AddMarkupContent(248, "任务内容");
            builder.CloseElement();
            builder.OpenElement(249, "span");
            builder.AddAttribute(250, "class", summaryOpen ? "" : "clamp");
            builder.AddContent(251, J.S(c, "brief", J.S(c, "preview")));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(252, "span");
            builder.AddAttribute(253, "class", "chevron");
            builder.AddContent(254, summaryOpen ? "⌃" : "⌄");
            builder.CloseElement();
            builder.CloseElement();
            // The load-older button appears only while the current detail carries a next_cursor,
            // and is disabled while LoadOlder runs.
            if (detail?["next_cursor"] != null)
            {
                builder.OpenElement(255, "button");
                builder.AddAttribute(256, "class", "load-older");
                builder.AddAttribute(257, "disabled", loadingOlder);
                builder.AddAttribute(258, "onclick", OnClick(LoadOlder));
                builder.AddContent(259, loadingOlder ? "正在读取来源电脑…" : "加载更早的记录");
                builder.CloseElement();
            }
            // The files tab keeps only items whose role is "tool", while the chat tab passes every
            // item; blocks are keyed by their id so each keeps its component instance across
            // refreshes.
            foreach (var block in ConversationPresentation.Group(Items.Where(i => tab != "files" || J.S(i, "role") == "tool")))
            {
                builder.OpenComponent<ConversationBlockView>(260);
                builder.AddComponentParameter(261, "Block", block);
                builder.AddComponentParameter(262, "Review", Review);
                builder.SetKey(block.Id);
                builder.CloseComponent();
            }
            // Live control is left out in Review mode and on a local page paired to a server,
            // where the page is view-only; keying it by selectedId gives each thread a new
            // instance.
            if (!Review && !LocalPaired)
            {
                builder.OpenComponent<LiveControl>(263);
                builder.AddComponentParameter(264, "ThreadId", selectedId);
                builder.AddComponentParameter(265, "State", ControlState);
                builder.AddComponentParameter(266, "HideInterrupt", true);
                builder.SetKey(selectedId);
                builder.CloseComponent();
            }
            // The read-only decision card appears when the task has a waiting object, except when
            // the control is ready and already reports pending requests.
            if ((!J.B(ControlState, "ready") || !((ControlState["pending"] as JsonArray)?.Count > 0))
                && c["waiting"] is JsonObject waiting)
            {
                builder.OpenElement(267, "div");
                builder.AddAttribute(268, "class", "decision-card");
                builder.AddMarkupContent(269, "<div class=\"decision-title\"><span>!</span>需要你决定</div>");
                builder.OpenElement(270, "div");
                builder.AddAttribute(271, "class", "decision-body");
                builder.OpenElement(272, "strong");
                builder.AddContent(273, J.S(waiting, "text", "请在 Codex 中查看需要处理的事项。"));
                builder.CloseElement();
                foreach (var option in waiting["options"] as JsonArray ?? new JsonArray())
                {
                    builder.OpenElement(274, "label");
                    builder.AddAttribute(275, "class", "decision-option");
                    builder.OpenElement(276, "input");
                    builder.AddAttribute(277, "type", "radio");
                    builder.AddAttribute(278, "name", "decision");
                    builder.AddAttribute(279, "disabled");
                    // Options are always disabled; in Review mode only the first option is
                    // checked, found by reference comparison against the array's first element.
                    builder.AddAttribute(280, "checked", Review && ReferenceEquals(option, waiting["options"]!.AsArray().First()));
                    builder.CloseElement();
                    builder.AddContent(281, J.S(option, "label", J.S(option, "title")));
                    builder.CloseElement();
                }
                builder.AddMarkupContent(282, "<div class=\"decision-actions\"><button disabled>提交回答</button><span>请在 Codex 中回答或审批</span></div>");
                builder.CloseElement();
                builder.CloseElement();
            }
            // One reminder bar and action row for each active event of the selected task.
            foreach (var reminder in Active(J.S(c, "id")))
            {
                builder.OpenElement(283, "div");
                builder.AddAttribute(284, "class", "reminder-bar");
                AddIcon(builder, 285, "clock");
                builder.AddContent(287, Route(reminder));
                builder.CloseElement();
                builder.OpenElement(288, "div");
                builder.AddAttribute(289, "class", "reminder-actions");
                builder.OpenElement(290, "button");
                builder.AddAttribute(291, "class", "primary");
                builder.AddAttribute(292, "onclick", OnClick(() => Act(reminder, false)));
                builder.AddMarkupContent(293, "已知晓");
                builder.CloseElement();
                builder.OpenElement(294, "button");
                builder.AddAttribute(295, "onclick", OnClick(() => Act(reminder, true)));
                builder.AddMarkupContent(296, "稍后 10 分钟");
                builder.CloseElement();
                // The reminder count is shown only on a local page.
                if (!IsHub)
                {
                    builder.OpenElement(297, "small");
                    builder.AddMarkupContent(298, "已提醒 ");
                    builder.AddContent(299, J.N(reminder, "reminder_count"));
                    builder.AddMarkupContent(300, " 次");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "recent-activity");
            builder.AddMarkupContent(303, "<span></span>");
            // Review mode shows fixed sample text; otherwise the sync time is followed by the
            // control state, then whether sending is possible.
            builder.AddContent(304, Review ? "最近活动：运行离线测试 · 8 秒前更新（示例）"
                : "最近同步：" + SyncTime + (J.B(ControlState, "ready") ? " · 原请求控制已接通" : CanSend ? " · 可追加消息" : " · 会话只读"));
            builder.AddMarkupContent(305, "<span></span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(306, "\r\n        ");

            builder.OpenElement(307, "div");
            builder.AddAttribute(308, "class", "compose");
            builder.OpenComponent<MessageDeliveryView>(309);
            builder.AddComponentParameter(310, "Records", Deliveries);
            builder.CloseComponent();
            builder.OpenElement(311, "textarea");
            builder.AddAttribute(312, "maxlength", "2000");
            // A pending delivery does not disable the textarea, only a running send or missing
            // send support does, so the next message can be drafted while CanSend keeps the send
            // button off.
            builder.AddAttribute(313, "disabled", !SendSupported || sending);
            builder.AddAttribute(314, "placeholder", SendSupported
                ? PendingSend != null ? "上一条消息仍在核对，可先编辑下一条"
                    : NativeControl ? "发送到原 Codex 会话（最多 2000 字）" : "追加到原桌面会话（最多 2000 字），消息将进入 Codex 队列"
                : J.B(ControlState, "ready") ? "正在执行或等待原请求，请在上方查看与处理"
                : NativeControl ? J.S(ControlState, "reason", "正在自动连接原会话") : "此会话只读；回答与审批请在 Codex 中完成");
            builder.AddAttribute(315, "aria-label", "追加消息");
            AddBoundValue(builder, 316, messageDraft, value => messageDraft = value!);
            builder.CloseElement();
            builder.OpenElement(318, "div");
            builder.OpenElement(319, "span");
            builder.AddAttribute(320, "role", "status");
            // Whenever stopStatus is set, the stop notice replaces the send notice in this status
            // line.
            builder.AddContent(321, stopStatus != "" ? StopNotice : SendNotice);
            builder.CloseElement();
            // The continue button shows only while a stop waits for its second click, and clears
            // all stop state.
            if (confirmStopTurn != "")
            {
                builder.OpenElement(322, "button");
                builder.AddAttribute(323, "onclick", OnClick(CancelStop));
                builder.AddMarkupContent(324, "继续执行");
                builder.CloseElement();
            }
            builder.OpenElement(325, "button");
            builder.AddAttribute(326, "disabled", !CanStop || interrupting);
            builder.AddAttribute(327, "onclick", OnClick(StopTurn));
            builder.AddAttribute(328, "title", "只中止所选原会话的当前轮次");
            // The label asks for confirmation only when the recorded confirmation matches the
            // current active turn.
            builder.AddContent(329, interrupting ? "正在中止…"
                : confirmStopTurn == J.S(ControlState, "active_turn_id") && confirmStopTurn != "" ? "确认中止本轮" : "中止");
            builder.CloseElement();
            builder.OpenElement(330, "button");
            // Sending needs CanSend, no send already running, and a draft that isn't blank.
            builder.AddAttribute(331, "disabled", !CanSend || sending || string.IsNullOrWhiteSpace(messageDraft));
            builder.AddAttribute(332, "onclick", OnClick(SendMessage));
            builder.AddContent(333, sending ? "提交中…" : RepeatCandidate != null ? "再次发送" : "发送");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(334, "div");
            builder.AddAttribute(335, "class", "empty-detail");
            AddIcon(builder, 336, "tasks");
            builder.AddMarkupContent(338, "<h2>选择任务，查看会话与进展</h2>");
            builder.AddMarkupContent(339, "<p>正在执行、等待你决策、结果待查看，都在这里。</p>");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Mobile bottom bar mirroring the sidebar views; choosing a view also closes the detail panel
    /// so the list is visible.
    /// </summary>
    private void BuildMobileTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(340, "nav");
        builder.AddAttribute(341, "class", "mobile-tabbar");
        builder.OpenElement(342, "button");
        builder.AddAttribute(343, "class", view == "all" ? "active" : "");
        builder.AddAttribute(344, "onclick", OnClick(() => { view = "all"; filter = "all"; mobileDetail = false; }));
        AddIcon(builder, 345, "tasks");
        builder.AddMarkupContent(347, "全部任务");
        builder.CloseElement();
        builder.OpenElement(348, "button");
        builder.AddAttribute(349, "class", view == "attention" ? "active" : "");
        builder.AddAttribute(350, "onclick", OnClick(() => { view = "attention"; filter = "all"; mobileDetail = false; }));
        AddIcon(builder, 351, "bell");
        builder.AddMarkupContent(353, "待处理 ");
        builder.AddContent(354, AttentionCount);
        builder.CloseElement();
        builder.OpenElement(355, "button");
        builder.AddAttribute(356, "onclick", OnClick(OpenSettings));
        AddIcon(builder, 357, "settings");
        builder.AddMarkupContent(359, "设置");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Modal for the current dialog value; clicking the backdrop closes it, and the inner section
    /// stops click propagation so clicks inside never reach the backdrop.
    /// </summary>
    private void BuildDialog(RenderTreeBuilder builder)
    {
        builder.OpenElement(360, "div");
        builder.AddAttribute(361, "class", "modal-backdrop");
        builder.AddAttribute(362, "onclick", OnClick(() => dialog = ""));
        builder.OpenElement(363, "section");
        builder.AddAttribute(364, "class", "modal");
        builder.AddEventStopPropagationAttribute(365, "onclick", true);
        builder.OpenElement(366, "header");
        builder.OpenElement(367, "h2");
        builder.AddContent(368, dialog == "settings" ? "提醒设置" : dialog == "history" ? "提醒记录" : dialog == "updates" ? "版本与自动更新" : "本地提醒接力测试");
        builder.CloseElement();
        builder.OpenElement(369, "button");
        builder.AddAttribute(370, "onclick", OnClick(() => dialog = ""));
        builder.AddAttribute(371, "aria-label", "关闭");
        builder.AddMarkupContent(372, "×");
        builder.CloseElement();
        builder.CloseElement();

        if (dialog == "settings")
        {
            foreach (var field in SettingFields)
            {
                builder.OpenElement(373, "label");
                builder.AddAttribute(374, "class", "setting-row");
                builder.OpenElement(375, "span");
                // On a hub the phone_interval row gets a different label and hint, since there it
                // applies to paired phones.
                builder.AddContent(376, IsHub && field.Key == "phone_interval" ? "手机持续提醒间隔" : field.Label);
                builder.OpenElement(377, "small");
                builder.AddContent(378, IsHub && field.Key == "phone_interval" ? "秒；配对手机持续接收时生效" : field.Hint);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(379, "input");
                builder.AddAttribute(380, "type", "number");
                // min and max only guide the browser; SetDraft stores any value that parses as an
                // int and ignores everything else.
                builder.AddAttribute(381, "min", "5");
                builder.AddAttribute(382, "max", "86400");
                builder.AddAttribute(383, "value", J.N(draft, field.Key));
                builder.AddAttribute(384, "onchange", OnChange(e => SetDraft(field.Key, e.Value)));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(385, "label");
            builder.AddAttribute(386, "class", "setting-row");
            builder.AddMarkupContent(387, "电脑声音提醒");
            builder.OpenElement(388, "input");
            builder.AddAttribute(389, "type", "checkbox");
            builder.AddAttribute(390, "checked", J.B(draft, "sound_enabled"));
            // The checkbox change value is cast straight to bool and written into the draft.
            builder.AddAttribute(391, "onchange", OnChange(e => draft["sound_enabled"] = (bool)e.Value!));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(392, "label");
            builder.AddAttribute(393, "class", "setting-row");
            builder.AddMarkupContent(394, "常驻小窗提醒");
            builder.OpenElement(395, "input");
            builder.AddAttribute(396, "type", "checkbox");
            builder.AddAttribute(397, "checked", J.B(draft, "desktop_enabled"));
            builder.AddAttribute(398, "onchange", OnChange(e => draft["desktop_enabled"] = (bool)e.Value!));
            builder.CloseElement();
            builder.CloseElement();
            // Server and account fields appear only on a local page outside Review mode.
            if (!IsHub && !Review)
            {
                builder.OpenElement(399, "details");
                builder.AddAttribute(400, "class", "server-pairing");
                builder.AddMarkupContent(401, "<summary>服务器与账号</summary>");
                builder.AddMarkupContent(402, "<p>同一账号可同时登录多台电脑和手机，操作由服务器统一转发。</p>");
                builder.OpenElement(403, "label");
                builder.AddMarkupContent(404, "服务地址");
                builder.OpenElement(405, "input");
                builder.AddAttribute(406, "placeholder", "https://你的服务地址");
                AddBoundValue(builder, 407, pairUrl, value => pairUrl = value!);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(409, "label");
                builder.AddMarkupContent(410, "账号");
                builder.OpenElement(411, "input");
                builder.AddAttribute(412, "autocomplete", "username");
                builder.AddAttribute(413, "maxlength", "80");
                AddBoundValue(builder, 414, loginUser, value => loginUser = value!);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(416, "label");
                builder.AddMarkupContent(417, "密码");
                builder.OpenElement(418, "input");
                builder.AddAttribute(419, "type", "password");
                builder.AddAttribute(420, "maxlength", "512");
                builder.AddAttribute(421, "autocomplete", "current-password");
                // The password is kept only in loginPassword; OpenSettings blanks it and
                // LoginServer clears it after a successful sign-in.
                AddBoundValue(builder, 422, loginPassword, value => loginPassword = value!);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(424, "div");
                builder.AddAttribute(425, "class", "connection-buttons");
                builder.OpenElement(426, "button");
                builder.AddAttribute(427, "disabled", pairing);
                builder.AddAttribute(428, "onclick", OnClick(ProbeServer));
                builder.AddMarkupContent(429, "测试连接");
                builder.CloseElement();
                builder.OpenElement(430, "button");
                builder.AddAttribute(431, "class", "primary");
                builder.AddAttribute(432, "disabled", pairing);
                builder.AddAttribute(433, "onclick", OnClick(LoginServer));
                builder.AddMarkupContent(434, "保存并连接");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(435, "details");
                builder.AddMarkupContent(436, "<summary>使用一次性配对码</summary>");
                builder.OpenElement(437, "label");
                builder.AddMarkupContent(438, "桌面配对码");
                builder.OpenElement(439, "input");
                builder.AddAttribute(440, "type", "password");
                builder.AddAttribute(441, "maxlength", "64");
                builder.AddAttribute(442, "autocomplete", "off");
                AddBoundValue(builder, 443, pairCode, value => pairCode = value!);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(445, "button");
                builder.AddAttribute(446, "disabled", pairing);
                builder.AddAttribute(447, "onclick", OnClick(PairServer));
                builder.AddMarkupContent(448, "配对并连接");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(449, "p");
                builder.AddAttribute(450, "role", "status");
                builder.AddContent(451, pairStatus);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(452, "footer");
            builder.OpenElement(453, "button");
            builder.AddAttribute(454, "onclick", OnClick(() => dialog = "updates"));
            builder.AddMarkupContent(455, "版本与更新");
            builder.CloseElement();
            builder.OpenElement(456, "button");
            // The sound preview does nothing in Review mode.
            builder.AddAttribute(457, "onclick", OnClick(() => { if (!Review) Engine.PlaySound(); }));
            builder.AddMarkupContent(458, "试听提示音");
            builder.CloseElement();
            builder.OpenElement(459, "button");
            builder.AddAttribute(460, "class", "primary");
            builder.AddAttribute(461, "onclick", OnClick(SaveSettings));
            builder.AddMarkupContent(462, "保存设置");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (dialog == "history")
        {
            // At most the first 60 events are listed, in snapshot order.
            foreach (var item in Events.Take(60))
            {
                builder.OpenElement(463, "div");
                builder.AddAttribute(464, "class", "history-row");
                builder.OpenElement(465, "strong");
                builder.AddContent(466, J.S(item, "title"));
                builder.CloseElement();
                builder.OpenElement(467, "p");
                builder.AddContent(468, J.S(item, "account"));
                builder.AddMarkupContent(469, " · ");
                builder.AddContent(470, J.S(item, "origin"));
                builder.AddMarkupContent(471, " · ");
                // Active events show their current route, acknowledged ones say so, and any other
                // status is shown as ended automatically.
                builder.AddContent(472, J.S(item, "status") == "active" ? Route(item)
                    : J.S(item, "status") == "acknowledged" ? "已知晓" : "已自动结束");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else if (dialog == "updates")
        {
            builder.OpenElement(473, "p");
            builder.AddAttribute(474, "class", "update-version");
            builder.AddMarkupContent(475, "当前版本 ");
            builder.OpenElement(476, "strong");
            builder.AddContent(477, AppVersion.Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(478, "p");
            builder.AddContent(479, J.S(UpdateInfo, "message", "请打开桌面客户端以检查更新"));
            builder.CloseElement();
            if (J.S(UpdateInfo, "available_version") != "")
            {
                builder.OpenElement(480, "p");
                builder.AddMarkupContent(481, "可用版本：");
                builder.AddContent(482, J.S(UpdateInfo, "available_version"));
                builder.CloseElement();
            }
            builder.OpenElement(483, "label");
            builder.AddAttribute(484, "class", "setting-row");
            builder.AddMarkupContent(485, "自动下载更新");
            builder.OpenElement(486, "input");
            builder.AddAttribute(487, "type", "checkbox");
            builder.AddAttribute(488, "checked", J.B(Settings, "updates_download_enabled", true));
            builder.AddAttribute(489, "onchange", OnChange(e => UpdateOption("updates_download_enabled", e.Value)));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(490, "label");
            builder.AddAttribute(491, "class", "setting-row");
            builder.AddMarkupContent(492, "任务空闲且收起主窗口后自动安装");
            builder.OpenElement(493, "input");
            builder.AddAttribute(494, "type", "checkbox");
            builder.AddAttribute(495, "checked", J.B(Settings, "updates_install_enabled", true));
            builder.AddAttribute(496, "onchange", OnChange(e => UpdateOption("updates_install_enabled", e.Value)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(497, "<p>只更新本程序。忙碌时暂缓，提醒记录和配置保留。</p>");
            builder.OpenElement(498, "footer");
            builder.OpenElement(499, "button");
            builder.AddAttribute(500, "onclick", OnClick(() => UpdateCommand("check")));
            // Checking is disabled in Review mode and on a hub, the same cases in which
            // UpdateCommand queues nothing.
            builder.AddAttribute(501, "disabled", Review || IsHub);
            builder.AddMarkupContent(502, "检查更新");
            builder.CloseElement();
            builder.OpenElement(503, "button");
            builder.AddAttribute(504, "class", "primary");
            builder.AddAttribute(505, "onclick", OnClick(() => UpdateCommand("install")));
            // Install is enabled only while the updater phase is "ready" or "deferred".
            builder.AddAttribute(506, "disabled", Review || J.S(UpdateInfo, "phase") is not ("ready" or "deferred"));
            builder.AddMarkupContent(507, "空闲时安装");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(508, "<p class=\"muted\">这里生成本机模拟事项。未配对时只记录模拟接力；连接服务端后，配对手机可接收这些测试提醒。</p>");
            builder.OpenElement(509, "div");
            builder.AddAttribute(510, "class", "lab-buttons");
            builder.OpenElement(511, "button");
            builder.AddAttribute(512, "class", "primary");
            builder.AddAttribute(513, "onclick", OnClick(() => Demo("input")));
            builder.AddMarkupContent(514, "模拟待决策");
            builder.CloseElement();
            builder.OpenElement(515, "button");
            builder.AddAttribute(516, "onclick", OnClick(() => Demo("approval")));
            builder.AddMarkupContent(517, "模拟待审批");
            builder.CloseElement();
            builder.OpenElement(518, "button");
            builder.AddAttribute(519, "onclick", OnClick(() => Demo("complete")));
            builder.AddMarkupContent(520, "模拟本轮结束");
            builder.CloseElement();
            builder.OpenElement(521, "button");
            builder.AddAttribute(522, "onclick", OnClick(ClearDemo));
            builder.AddMarkupContent(523, "清理模拟");
            builder.CloseElement();
            builder.CloseElement();
            // Delivery rows come from the snapshot's "deliveries" array; with none, the list is
            // empty.
            foreach (var delivery in state["deliveries"] as JsonArray ?? new JsonArray())
            {
                builder.OpenElement(524, "div");
                builder.AddAttribute(525, "class", "delivery-row");
                builder.AddContent(526, Channel(J.S(delivery, "channel")));
                builder.OpenElement(527, "span");
                builder.AddContent(528, Time(J.N(delivery, "delivered_at")));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence and sequence + 1, which is why callers skip a number after each icon.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>
    /// Hand-written equivalent of binding on oninput: it writes the formatted value, binds the
    /// input event to setter, and names value as the attribute that event updates so the renderer
    /// keeps them in step. Like AddIcon it takes two sequence numbers.
    /// </summary>
    private void AddBoundValue(RenderTreeBuilder builder, int sequence, string value, Action<string?> setter)
    {
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 1, "oninput", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// Callbacks use this component as receiver, so Blazor re-renders it after each handler, and
    /// after an async handler's Task completes.
    /// </summary>
    private EventCallback<MouseEventArgs> OnClick(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
    private EventCallback<MouseEventArgs> OnClick(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
    private EventCallback<ChangeEventArgs> OnChange(Action<ChangeEventArgs> action) => EventCallback.Factory.Create<ChangeEventArgs>(this, action);

    /// <summary>
    /// Hub mode comes from the runtime node of the latest snapshot, so it can change on any
    /// Refresh.
    /// </summary>
    private bool IsHub => J.B(state["runtime"], "hub");
    /// <summary>
    /// True only for a local page outside Review mode whose workspace reports a configured hub;
    /// such a page is view-only, enforced through RequireServer, CanStop and SendSupported.
    /// </summary>
    private bool LocalPaired => !Review && !IsHub && J.B(Engine.HubInfo(), "configured");
    /// <summary>
    /// Falls back to a new empty object when nothing is selected or the task has no control object,
    /// so callers never handle null.
    /// </summary>
    private JsonObject ControlState => Selected?["control"] as JsonObject ?? new JsonObject();
    private bool NativeControl => J.S(ControlState, "transport") == "native";

    /// <summary>
    /// Without an allowed_actions array every action is allowed; with one, only the names it lists
    /// are.
    /// </summary>
    private bool Allowed(string action) =>
        ControlState["allowed_actions"] is not JsonArray actions || actions.Any(v => v?.ToString() == action);

    /// <summary>
    /// Stopping needs a ready control that allows interrupt and names an active turn, and no
    /// interrupt already recorded for that same turn unless it was rejected or expired, so a second
    /// interrupt for a turn is not offered while one is outstanding.
    /// </summary>
    private bool CanStop => !Review && !LocalPaired
        && J.B(ControlState, "ready") && Allowed("interrupt") && J.S(ControlState, "active_turn_id") != ""
        && !((ControlState["operations"] as JsonArray ?? new JsonArray()).Any(o =>
            J.S(o, "action") == "interrupt" && J.S(o, "turn_id") == J.S(ControlState, "active_turn_id")
            && J.S(o, "status") is not ("rejected" or "expired")));

    /// <summary>
    /// On a local page, or on a hub with no queued operation, it shows the label of the control
    /// operation whose id equals stopOperation, and stopStatus until that operation appears.
    /// </summary>
    private string StopNotice
    {
        get
        {
            if (!IsHub || stopQueuedOperation == "")
            {
                var operation = (ControlState["operations"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .FirstOrDefault(o => J.S(o, "operation_id") == stopOperation);
                return operation == null ? stopStatus : DesktopBridgeClient.OperationLabel(operation);
            }
            return RemoteStopNotice;
        }
    }

    /// <summary>
    /// Follows the hub's queued operation: once it is reported, the desktop operation named by
    /// bridge_operation_id supplies the label, or else the result message. Expired gives a
    /// no-resend message; any other status, or any exception from the lookup, falls back to
    /// stopStatus. It runs on each render.
    /// </summary>
    private string RemoteStopNotice
    {
        get
        {
            try
            {
                var queued = Engine.Operation(stopQueuedOperation);
                if (J.S(queued, "status") == "reported")
                {
                    var result = queued["result"];
                    var desktop = (ControlState["operations"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        .FirstOrDefault(r => J.S(r, "operation_id") == J.S(result, "bridge_operation_id"));
                    return desktop == null ? J.S(result, "message", "来源电脑已受理，等待原轮次确认") : DesktopBridgeClient.OperationLabel(desktop);
                }
                return J.S(queued, "status") == "expired" ? "操作已过期，未自动重发" : stopStatus;
            }
            catch { return stopStatus; }
        }
    }

    /// <summary>
    /// Clears the confirmation, status and both operation ids in one assignment chain.
    /// </summary>
    private void CancelStop() => confirmStopTurn = stopStatus = stopOperation = stopQueuedOperation = "";

    /// <summary>
    /// Two-step stop: the first click only records the active turn and asks for confirmation; a
    /// click while that same turn is still active sends the interrupt. Example: with turn "t2"
    /// active, one click sets confirmStopTurn to "t2", and the next click finds them equal and
    /// sends. If the turn changes in between, the first step repeats.
    /// </summary>
    private async Task StopTurn()
    {
        if (!CanStop || interrupting) return;
        var turn = J.S(ControlState, "active_turn_id");
        if (confirmStopTurn != turn)
        {
            confirmStopTurn = turn;
            stopStatus = "再次点击只中止当前这一轮";
            return;
        }
        interrupting = true;
        try
        {
            var result = await Engine.Control(selectedId, "interrupt", new JsonObject
            {
                ["turn_id"] = turn,
                ["session_id"] = J.S(ControlState, "session_id"),
                ["expires_at"] = J.N(ControlState, "expires_at"),
                ["operation_id"] = Guid.NewGuid().ToString("D")
            });
            stopStatus = J.S(result, "message");
            stopOperation = J.S(result, "bridge_operation_id");
            // Only a hub yields a queued operation to follow, which makes StopNotice switch to
            // RemoteStopNotice.
            stopQueuedOperation = IsHub ? J.S(result, "operation_id") : "";
            confirmStopTurn = "";
            Refresh();
        }
        catch (ArgumentException ex) { stopStatus = ex.Message; }
        catch { stopStatus = "中止结果未知，请核对原会话；不会自动重发"; }
        finally { interrupting = false; }
    }

    /// <summary>
    /// Sending needs a page outside Review mode that isn't locally paired, a send capability on the
    /// selected task, and a status other than "waiting".
    /// </summary>
    private bool SendSupported => !Review && !LocalPaired && Selected?["capabilities"] is JsonObject capability
        && J.B(capability, "send") && J.S(Selected, "status") != "waiting";

    /// <summary>
    /// Message deliveries of the selected thread in snapshot order; RepeatCandidate and SendNotice
    /// treat the first entry as the most recent.
    /// </summary>
    private List<JsonObject> Deliveries
    {
        get
        {
            var list = state["message_deliveries"] as JsonArray;
            return (list ?? new JsonArray()).OfType<JsonObject>().Where(m => J.S(m, "thread_id") == selectedId).ToList();
        }
    }
    /// <summary>
    /// The first delivery that MessageDelivery.Pending accepts, if any.
    /// </summary>
    private JsonObject? PendingSend => Deliveries.FirstOrDefault(MessageDelivery.Pending);
    /// <summary>
    /// The first delivery qualifies when it is neither pending nor failed and its text equals the
    /// draft after CRLF becomes LF; SendMessage then passes that delivery's original_id (or its id)
    /// so the send is recorded as a repeat.
    /// </summary>
    private JsonObject? RepeatCandidate
    {
        get
        {
            var last = Deliveries.FirstOrDefault();
            return last != null && !MessageDelivery.Pending(last) && J.S(last, "status") != "failed"
                && J.S(last, "text") == messageDraft.Replace("\r\n", "\n") ? last : null;
        }
    }
    /// <summary>
    /// Any pending delivery on this thread blocks further sends until it settles.
    /// </summary>
    private bool CanSend => SendSupported && PendingSend == null;
    /// <summary>
    /// Order: an error kept from the last send, then the pending delivery, a repeat warning, the
    /// latest delivery's description, and finally a general hint.
    /// </summary>
    private string SendNotice
    {
        get
        {
            if (sendStatus != "") return sendStatus;
            var pending = PendingSend;
            return pending != null ? MessageDelivery.Description(pending)
                : RepeatCandidate != null ? "内容与上一条相同；点击‘再次发送’会新增一条消息"
                : Deliveries.FirstOrDefault() is { } last ? MessageDelivery.Description(last)
                : "已知晓仅停止催促；会话操作取决于当前接入能力";
        }
    }
    /// <summary>
    /// Thread and text are copied before any await, so switching threads during the send cannot mix
    /// them.
    /// </summary>
    private async Task SendMessage()
    {
        if (!CanSend || sending) return;
        var id = selectedId; var text = messageDraft;
        sending = true; stopStatus = stopOperation = confirmStopTurn = "";
        // submissionId survives while the same text is retried on the same thread, because it is
        // cleared only after a result for the still-selected thread. Example: sending "ok" throws
        // IOException; sending "ok" again reuses the id, while editing to "ok!" gets a new one.
        if (attemptedThread != id || attemptedText != text || submissionId == "")
        {
            attemptedThread = id; attemptedText = text; submissionId = Guid.NewGuid().ToString();
        }
        try
        {
            var control = new JsonObject
            {
                ["session_id"] = J.S(ControlState, "session_id"),
                ["owner_id"] = J.S(ControlState, "owner_id"),
                ["expires_at"] = J.N(ControlState, "expires_at"),
                ["source_key"] = J.S(Selected!, "source_key"),
                ["account_key"] = J.S(Selected!, "account_key")
            };
            // RepeatCandidate is evaluated against the draft before the draft is cleared below.
            var result = await Engine.SendFromPage(id, text, submissionId, RepeatCandidate is { } repeat ? J.S(repeat, "original_id", J.S(RepeatCandidate, "id")) : null, control);
            // The draft and status are updated only if the user is still on the thread that was
            // sent to.
            if (selectedId == id)
            {
                if (J.S(result, "status") != "failed") messageDraft = "";
                sendStatus = J.S(result, "status") == "failed" ? J.S(result, "message") : "";
                submissionId = "";
            }
            Refresh();
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { sendStatus = ex.Message; }
        finally { sending = false; }
    }

    private JsonObject UpdateInfo => state["runtime"]?["updater"] as JsonObject ?? new JsonObject();
    /// <summary>
    /// Queues "update-check" or "update-install" on the workspace's action queue; nothing is queued
    /// in Review mode or on a hub.
    /// </summary>
    private void UpdateCommand(string action)
    {
        if (!Review && !IsHub) Engine.Actions.Enqueue("update-" + action);
    }
    /// <summary>
    /// Any value other than boolean true is stored as false.
    /// </summary>
    private void UpdateOption(string key, object? value)
    {
        if (!RequireServer()) return;
        if (!Review) Engine.UpdateSettings(new JsonObject { [key] = value is true });
        Refresh();
    }
    /// <summary>
    /// The cast relies on every snapshot carrying a settings object.
    /// </summary>
    private JsonObject Settings => (JsonObject)state["settings"]!;
    private List<JsonObject> Events
    {
        get
        {
            var list = state["events"] as JsonArray ?? new JsonArray();
            return list.OfType<JsonObject>().ToList();
        }
    }
    /// <summary>
    /// Rebuilt on each read. Snapshot tasks are deep-cloned so Decorate can change them without
    /// touching state. Then each group of active events whose session has no task yields one
    /// event_only task built from the group's first event: a "complete" event gives a completed
    /// task with no waiting object, and any other kind gives a waiting task carrying that kind and
    /// message.
    /// </summary>
    private List<JsonObject> Tasks
    {
        get
        {
            var list = state["tasks"] as JsonArray ?? new JsonArray();
            var output = list.OfType<JsonObject>().Select(t => (JsonObject)t.DeepClone()).ToList();
            var known = output.Select(t => J.S(t, "id")).ToHashSet();
            // Grouping by session_id turns several active events of one unknown session into a
            // single task.
            output.AddRange(Events.Where(e => J.S(e, "status") == "active" && !known.Contains(J.S(e, "session_id")))
                .GroupBy(e => J.S(e, "session_id")).Select(g =>
                {
                    var first = g.First();
                    var t = new JsonObject
                    {
                        ["id"] = J.S(first, "session_id"),
                        ["title"] = J.S(first, "title"),
                        ["machine"] = J.S(first, "machine"),
                        ["account"] = J.S(first, "account"),
                        ["project"] = J.S(first, "project"),
                        ["brief"] = J.S(first, "message"),
                        ["preview"] = J.S(first, "message"),
                        ["status"] = J.S(first, "kind") == "complete" ? "completed" : "waiting",
                        ["event_only"] = true,
                        ["updated_at"] = J.N(first, "occurred_at"),
                        ["waiting"] = J.S(first, "kind") == "complete" ? null : new JsonObject
                        {
                            ["kind"] = J.S(first, "kind"),
                            ["text"] = J.S(first, "message")
                        }
                    };
                    return t;
                }));
            ConversationPresentation.Decorate(output, Events);
            return output;
        }
    }
    /// <summary>
    /// Reading it rebuilds Tasks, so hot paths copy it into a local first.
    /// </summary>
    private JsonObject? Selected => Tasks.FirstOrDefault(t => J.S(t, "id") == selectedId);
    /// <summary>
    /// A task must pass all of these: the account and machine filters, the view, the filter tab and
    /// the search. The attention view keeps waiting tasks and tasks with active reminders; "ended"
    /// covers completed, interrupted and failed; "waiting" takes needs_attention tasks or status
    /// "waiting"; other tabs match the status exactly.
    /// </summary>
    private IEnumerable<JsonObject> Filtered => Tasks.Where(t =>
        ((account == null || AccountKey(t) == account) && (machineFilter == null || J.S(t, "machine") == machineFilter))
        && (view != "attention" || J.S(t, "status") == "waiting" || Active(J.S(t, "id")).Any())
        && (filter == "all" || (filter == "ended" && J.S(t, "status") is "completed" or "interrupted" or "failed")
            || (filter == "waiting" && J.B(t, "needs_attention")) || J.S(t, "status") == filter)
        && (search == "" || (J.S(t, "title") + J.S(t, "brief") + J.S(t, "project")).Contains(search,
            StringComparison.OrdinalIgnoreCase)))
        .OrderBy(t => Review ? Desktop && J.S(t, "id") == "design-1" ? -1 : 0 : J.B(t, "needs_attention") ? 0 : J.S(t, "status") == "running" ? 1 : 2)
        .ThenBy(t => Review ? J.S(t, "id") : "");

    private IEnumerable<string> Machines => !Review
        ? Tasks.Select(t => J.S(t, "machine")).Distinct()
        : new[] { "办公室电脑", "家用电脑", "笔记本", "开发机" };

    /// <summary>
    /// Falls back to the display account when account_key is empty.
    /// </summary>
    private static string AccountKey(JsonObject task) => J.S(task, "account_key") != ""
        ? J.S(task, "account_key") : J.S(task, "account");
    /// <summary>
    /// The label gains the first 8 characters of the key only when one display name maps to more
    /// than one key. Example: two "work" tasks with keys "a1b2c3d4e5" and "f6g7h8" give "work ·
    /// a1b2c3d4" and "work · f6g7h8"; a single key gives plain "work".
    /// </summary>
    private string AccountLabel(JsonObject task) => Tasks
        .Where(t => J.S(t, "account") == J.S(task, "account")).Select(AccountKey).Distinct().Count() <= 1
        ? J.S(task, "account")
        : J.S(task, "account") + " · " + AccountKey(task)[..Math.Min(8, AccountKey(task).Length)];
    /// <summary>
    /// One representative task per account key, taken from the first task with that key.
    /// </summary>
    private IEnumerable<JsonObject> Accounts => Tasks.GroupBy(AccountKey).Select(g => g.First());
    /// <summary>
    /// Conversation items of the current detail, or none before a detail is read.
    /// </summary>
    private IEnumerable<JsonObject> Items => detail?["items"] as JsonArray is { } items
        ? items.OfType<JsonObject>() : Enumerable.Empty<JsonObject>();
    /// <summary>
    /// Uses the attention view's rule over all tasks, ignoring the account, machine, tab and search
    /// filters.
    /// </summary>
    private int AttentionCount => Tasks.Count(t => J.S(t, "status") == "waiting" || Active(J.S(t, "id")).Any());
    private string SyncTime => Time(J.N(state["source"], "last_sync_at"));

    /// <summary>
    /// The path is trimmed of trailing slashes so "/mobile/" behaves like "/mobile". Example:
    /// "/desktop/design-review" sets both Review and Desktop.
    /// </summary>
    protected override void OnInitialized()
    {
        var path = new Uri(Navigation.Uri).AbsolutePath.TrimEnd('/');
        Review = path.EndsWith("/design-review");
        Desktop = path.StartsWith("/desktop");
        Mobile = path.StartsWith("/mobile");
        Refresh();
        // Selects the task named in the query, else a fixed sample task in Review mode, else the
        // first filtered task.
        if (Tasks.Count > 0)
            Select(Tasks.FirstOrDefault(t => J.S(t, "id") == InitialThread)
                ?? (Review ? Tasks.First(t => J.S(t, "id") == (Desktop ? "design-1" : "design-0")) : Filtered.First()));
        mobileDetail = Mobile && !string.IsNullOrEmpty(InitialThread);
        // The loop task is kept so DisposeAsync can await it.
        loop = RunLoop();
    }

    /// <summary>
    /// Ticks once a second until stop is cancelled. Each tick runs through InvokeAsync on the
    /// renderer's dispatcher, so its changes never race a render. The snapshot is refreshed every
    /// tick, but the detail is reread only after more than 4 has passed on J.Now since lastDetail.
    /// </summary>
    private async Task RunLoop()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                await InvokeAsync(() =>
                {
                    Refresh();
                    if (Selected != null && J.Now - lastDetail > 4) ReadDetail(Selected);
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The session id is read before the snapshot is replaced, so a pending stop confirmation is
    /// dropped when the control is no longer ready or its session changed, and the user must
    /// confirm against the new state. The note appears only if no stop operation had been sent.
    /// </summary>
    private void Refresh()
    {
        var previous = J.S(ControlState, "session_id");
        state = Review ? DesignSamples.State() : Engine.Snapshot();
        if (!J.B(ControlState, "ready") || previous != J.S(ControlState, "session_id"))
        {
            if (confirmStopTurn != "" && stopOperation == "") stopStatus = "连接已变化，请重新核对原轮次后确认中止";
            confirmStopTurn = "";
        }
    }
    /// <summary>
    /// Resets all per-thread draft, send and stop state, and on mobile opens the detail panel.
    /// </summary>
    private void Select(JsonObject t)
    {
        if (Mobile) mobileDetail = true;
        boundConversation = "";
        selectedId = J.S(t, "id");
        messageDraft = sendStatus = confirmStopTurn = stopStatus = stopOperation = stopQueuedOperation = "";
        // Switch to the selected conversation first; stale detail is misleading.
        detail = null;
        ReadDetail(t);
    }
    /// <summary>
    /// lastDetail is stamped before the read, so a failing read waits for the next interval like a
    /// successful one. Review mode uses sample detail, event-only tasks get an empty item list, and
    /// other tasks pass the fresh read together with the current detail to HistoryPages.Merge. On
    /// failure the old detail stays and a toast is set.
    /// </summary>
    private void ReadDetail(JsonObject t)
    {
        lastDetail = J.Now;
        try
        {
            detail = Review ? DesignSamples.Detail(t)
                : J.B(t, "event_only") ? new JsonObject { ["items"] = new JsonArray() }
                : HistoryPages.Merge(Engine.Detail(J.S(t, "id")), detail);
        }
        catch { notice = "会话暂不可读，请稍后重试"; }
    }
    /// <summary>
    /// Fetches the page before next_cursor and puts its items ahead of those already shown. On a
    /// hub an IOException is retried up to 15 attempts one second apart; a local page rethrows at
    /// once. A thread switch aborts the load without touching detail.
    /// </summary>
    private async Task LoadOlder()
    {
        if (loadingOlder) return;
        var cursor = detail == null ? null : J.S(detail, "next_cursor");
        if (cursor == null || cursor.Length == 0 || Selected == null) return;
        loadingOlder = true;
        var thread = selectedId;
        try
        {
            JsonObject? page = null;
            for (int attempt = 0; attempt < 15; attempt++)
            {
                try
                {
                    page = Engine.Detail(thread, cursor);
                    break;
                }
                catch (IOException)
                {
                    if (!IsHub || attempt == 14) throw;
                    await Task.Delay(1000, stop.Token);
                }
                // Checked after each failed attempt's delay, so switching threads stops further
                // retries.
                if (selectedId != thread) return;
            }
            if (page == null || selectedId != thread) return;
            // beforePrepend runs before the new items render, and restoreOlder makes
            // OnAfterRenderAsync call afterPrepend once they have, so the two script calls
            // surround that render.
            if (scrollModule != null) await scrollModule.InvokeVoidAsync("beforePrepend", scrollElement);
            page["items"] = J.Array(page["items"]!.AsArray().OfType<JsonObject>().Concat(Items));
            detail = page;
            restoreOlder = true;
        }
        catch (OperationCanceledException) { }
        catch { notice = "来源记录尚未读到，请确认电脑在线后重试"; }
        finally { loadingOlder = false; }
    }
    /// <summary>
    /// Review mode edits the sample settings directly; otherwise the workspace stores the mode and
    /// Refresh reads it back.
    /// </summary>
    private void SetMode(string mode)
    {
        if (!RequireServer()) return;
        if (Review) state["settings"]!["presence_mode"] = mode;
        else Engine.UpdateSettings(new JsonObject { ["presence_mode"] = mode });
        Refresh();
    }
    /// <summary>
    /// Deep-cloning the settings keeps dialog edits out of state until SaveSettings; the server
    /// address and user name are prefilled from the hub info and the password starts blank.
    /// </summary>
    private void OpenSettings()
    {
        draft = (JsonObject)Settings.DeepClone();
        var hub = Engine.HubInfo();
        pairUrl = J.S(hub, "url");
        loginUser = J.S(hub, "username");
        loginPassword = "";
        dialog = "settings";
    }
    /// <summary>
    /// Only tests the connection; pairing blocks re-entry and disables the server buttons while it
    /// runs.
    /// </summary>
    private async Task ProbeServer()
    {
        if (pairing) return;
        pairing = true;
        try
        {
            await Engine.ProbeHub(pairUrl, loginUser, loginPassword);
            pairStatus = "连接成功，账号密码有效；尚未更改连接。";
        }
        catch (ArgumentException ex) { pairStatus = ex.Message; }
        catch { pairStatus = "连接失败，请检查网络和证书。"; }
        finally { pairing = false; }
    }
    /// <summary>
    /// On success the password is cleared from memory; on failure the workspace's previous
    /// connection is kept, as the status text reports.
    /// </summary>
    private async Task LoginServer()
    {
        if (pairing) return;
        pairing = true;
        try
        {
            await Engine.SignInHub(pairUrl, loginUser, loginPassword);
            loginPassword = "";
            pairStatus = "已连接。桌面客户端将切换到服务端共用界面。";
        }
        catch (ArgumentException ex) { pairStatus = ex.Message; }
        catch { pairStatus = "连接未确认，原连接已保留。"; }
        finally { pairing = false; }
    }
    /// <summary>
    /// A locally paired page is view-only: the action is refused with a toast, and every other page
    /// may continue.
    /// </summary>
    private bool RequireServer()
    {
        if (!LocalPaired) return true;
        notice = "本机仅供查看，请在已连接的服务器界面处理；可在设置中修改连接。";
        return false;
    }
    /// <summary>
    /// Pairs with a one-time code, which is cleared after success.
    /// </summary>
    private async Task PairServer()
    {
        if (pairing) return;
        pairing = true;
        try
        {
            await Engine.PairHub(pairUrl, pairCode);
            pairCode = "";
            pairStatus = "已配对。桌面客户端将切换到共用服务端界面。";
        }
        catch (ArgumentException ex) { pairStatus = ex.Message; }
        catch { pairStatus = "连接未确认，请检查服务地址和配对码。"; }
        finally { pairing = false; }
    }
    /// <summary>
    /// Input that isn't an integer is ignored and the previous value stays; "30" stores 30, while
    /// "3.5" or "" leaves the draft as it was.
    /// </summary>
    private void SetDraft(string key, object? value) { if (int.TryParse(value?.ToString(), out var n)) draft[key] = n; }
    /// <summary>
    /// An ArgumentException keeps the dialog open and shows its message.
    /// </summary>
    private void SaveSettings()
    {
        if (!RequireServer()) return;
        try
        {
            if (!Review) Engine.UpdateSettings(draft);
            dialog = ""; notice = ""; Refresh();
        }
        catch (ArgumentException ex) { notice = ex.Message; }
    }
    /// <summary>
    /// The same 600 is passed for acknowledge and snooze, matching the ten-minute snooze button.
    /// </summary>
    private void Act(JsonObject e, bool snooze)
    {
        if (!RequireServer()) return;
        if (!Review) Engine.Act(J.S(e, "id"), snooze ? "snooze" : "ack", 600);
        Refresh();
    }
    /// <summary>
    /// Ingests a demo event with a fresh random session id, then selects that session; detail is
    /// cleared and the loop reads it on a later tick.
    /// </summary>
    private void Demo(string kind)
    {
        if (Review || !RequireServer()) return;
        var e = Engine.Store.Ingest(new JsonObject
        {
            ["kind"] = kind, ["source"] = "demo", ["session_id"] = "demo-" + Guid.NewGuid().ToString("N"),
            ["turn_id"] = "1", ["project"] = "本地体验", ["title"] = kind == "complete" ? "接口兼容检查已结束" : "订单异常状态处理",
            ["message"] = "模拟事件，用于本地持续提醒验证。"
        });
        Refresh();
        selectedId = J.S(e, "session_id"); detail = null;
    }
    /// <summary>
    /// Acknowledges every active demo event and leaves other events untouched.
    /// </summary>
    private void ClearDemo()
    {
        if (!RequireServer()) return;
        foreach (var e in Events.Where(e => J.S(e, "source") == "demo" && J.S(e, "status") == "active"))
            Engine.Act(J.S(e, "id"), "ack", 600);
        Refresh();
    }
    /// <summary>
    /// Active reminder events whose session_id equals the given task id.
    /// </summary>
    private IEnumerable<JsonObject> Active(string id) => Events.Where(e => J.S(e, "session_id") == id && J.S(e, "status") == "active");
    /// <summary>
    /// Falls back to a waiting message when the task has no active reminder.
    /// </summary>
    private string RouteFor(JsonObject t) => Active(J.S(t, "id")).FirstOrDefault() is { } e ? Route(e) : "等待在 Codex 中处理";
    /// <summary>
    /// Snoozed events show the time left first. On a hub, escalation is due at the later of
    /// occurred_at and route_started_at plus the escalation setting for the event kind. Example:
    /// occurred_at 1000, route_started_at 1030 and input_escalation 120 give 1150, so at now 1100
    /// the text reports 50 until the phone takes over.
    /// </summary>
    private string Route(JsonObject e)
    {
        var now = J.N(state, "now", J.Now);
        if (J.N(e, "snoozed_until") > now) return "稍后提醒中 · " + ConversationPresentation.Duration(J.N(e, "snoozed_until") - now) + " 后恢复";
        if (IsHub)
        {
            var escalationAt = Math.Max(J.N(e, "occurred_at"), J.N(e, "route_started_at")) +
                J.N(Settings, J.S(e, "kind") == "complete" ? "complete_escalation" : "input_escalation");
            // The device id is the part of the session id before the first colon, so "pc1:abc"
            // looks up device "pc1".
            var device = (state["devices"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .FirstOrDefault(d => J.S(d, "id") == J.S(e, "session_id").Split(':')[0]);
            // The phone stage applies when presence is away globally or on the device, the device
            // was last seen 20 or more ago, or escalation time has passed.
            if (J.S(Settings, "presence_mode") == "away" || J.S(device, "presence") == "away" ||
                now - J.N(device, "last_seen") >= 20 || now >= escalationAt)
                return "手机持续提醒阶段 · 电脑继续保底";
            return "电脑先提醒 · " + ConversationPresentation.Duration(escalationAt - now) + " 后手机接力";
        }
        // Locally, demo events escalate after a fixed 10 and real ones after their kind's setting,
        // counted from route_started_at, or from now when it is absent.
        if (J.S(e, "route_stage") == "phone") return "手机接力（本地模拟）· 电脑继续保底";
        var threshold = J.S(e, "source") == "demo" ? 10d :
            J.N(Settings, J.S(e, "kind") == "complete" ? "complete_escalation" : "input_escalation");
        return "电脑提醒中 · " + ConversationPresentation.Duration(J.N(e, "route_started_at", now) + threshold - now) + " 后接力（本地模拟）";
    }
    /// <summary>
    /// Per-tab counts over all tasks, ignoring account, machine, view and search; "waiting" counts
    /// needs_attention tasks and "ended" counts completed, failed and interrupted ones.
    /// </summary>
    private int Count(string f) => f == "all" ? Tasks.Count : f == "waiting" ? Tasks.Count(t => J.B(t, "needs_attention")) : f == "ended" ? Tasks.Count(t => J.S(t, "status") is "completed" or "failed" or "interrupted") : Tasks.Count(t => J.S(t, "status") == f);
    /// <summary>
    /// A pending result overrides the status; a waiting task is labelled as an approval only when
    /// its waiting kind is "approval".
    /// </summary>
    private static string Label(JsonObject t) => J.B(t, "result_pending") ? "结果待查看" : (J.S(t, "status")) switch
    {
        "running" => "执行中", "waiting" => J.S(t["waiting"], "kind") == "approval" ? "等待审批" : "等待回答",
        "completed" => "本轮已结束", "failed" => "执行失败", "interrupted" => "已中断", _ => "状态未知"
    };
    /// <summary>
    /// Zero or negative values show a dash; others are read as Unix seconds and shown as local
    /// HH:mm:ss.
    /// </summary>
    private static string Time(double value) => value <= 0 ? "—" : DateTimeOffset.FromUnixTimeSeconds((long)value).ToLocalTime().ToString("HH:mm:ss");
    /// <summary>
    /// Elapsed time is bucketed into minutes, hours or days, truncating; 125 gives 2 minutes and
    /// 7300 gives 2 hours, while under 60 counts as just updated.
    /// </summary>
    private static string Age(double value) { var d = J.Now - value; return d < 60 ? "刚刚更新" : d < 3600 ? (int)(d / 60) + " 分钟前更新" : d < 86400 ? (int)(d / 3600) + " 小时前更新" : (int)(d / 86400) + " 天前更新"; }
    /// <summary>
    /// Unknown channels are shown by their raw name.
    /// </summary>
    private static string Channel(string c) => c switch
    {
        "desktop" => "电脑声音与小窗",
        "phone_quiet_simulated" => "手机静默同步 · 模拟",
        "phone_loud_simulated" => "手机持续提醒 · 模拟",
        _ => c
    };

    /// <summary>
    /// Nothing is selected means no scroll container, so it returns early. The module is imported
    /// once and kept. Binding is keyed on thread and tab, so it runs again after either changes. A
    /// disconnected circuit is ignored.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Selected == null) return;
        try
        {
            scrollModule ??= await JavaScript.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Reminder.Ui/conversation.js");
            var key = selectedId + ":" + tab;
            if (boundConversation != key)
            {
                await scrollModule.InvokeVoidAsync("bind", scrollElement, !Review);
                boundConversation = key;
            }
            if (restoreOlder)
            {
                restoreOlder = false;
                await scrollModule.InvokeVoidAsync("afterPrepend", scrollElement);
            }
        }
        catch (JSDisconnectedException) { }
    }

    /// <summary>
    /// Does nothing until the module has been imported.
    /// </summary>
    private async Task JumpLatest()
    {
        if (scrollModule != null) await scrollModule.InvokeVoidAsync("latest", scrollElement);
    }

    /// <summary>
    /// Cancels and awaits the loop before disposing the token source, so no tick touches state
    /// afterwards; the script is then unbound and released, ignoring a circuit that has already
    /// gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        if (loop != null) await loop;
        stop.Dispose();
        if (scrollModule != null)
        {
            try
            {
                await scrollModule.InvokeVoidAsync("unbind", scrollElement);
                await scrollModule.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
        }
    }
    /// <summary>
    /// Shared by RunLoop and LoadOlder's retry delay, and cancelled in DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Set from the path in OnInitialized; when true, data comes from DesignSamples and workspace
    /// calls that change anything are skipped.
    /// </summary>
    private bool Review;
    private bool Desktop, Mobile;
    /// <summary>
    /// Whether the mobile layout shows the conversation instead of the list.
    /// </summary>
    private bool mobileDetail;
    /// <summary>
    /// Ids are the presence_mode values that SetMode stores and the header compares.
    /// </summary>
    private readonly (string Id, string Label, string Icon)[] Modes = { ("attended", "电脑值守", "monitor"), ("away", "我已离开", "clock"), ("auto", "自动", "settings") };
    private readonly (string Id, string Label)[] Filters = { ("all", "全部"), ("running", "执行中"), ("waiting", "待处理"), ("ended", "已结束") };
    /// <summary>
    /// Keys are settings names that the numeric inputs read from and SetDraft writes into the
    /// draft.
    /// </summary>
    private readonly (string Key, string Label, string Hint)[] SettingFields =
    {
        ("input_interval", "等待回答或审批", "电脑持续提醒间隔，秒"),
        ("complete_interval", "结果待查看", "电脑持续提醒间隔，秒"),
        ("input_escalation", "无人确认后升级手机", "待处理事项，秒"),
        ("complete_escalation", "结果提醒升级手机", "本轮结束，秒"),
        ("phone_interval", "手机模拟重复提醒", "秒；当前不会向手机发送"),
        ("auto_idle", "自动模式离开阈值", "键鼠空闲时间，秒")
    };
    /// <summary>
    /// Conversation detail of the selected thread; null until read and after a thread switch.
    /// </summary>
    private JsonObject? detail;
    private string? account;
    private string? machineFilter;
    private bool summaryOpen;
    /// <summary>
    /// Thread and text of the last send attempt, and the submission id reused while they stay the
    /// same.
    /// </summary>
    private string attemptedThread = "", attemptedText = "", submissionId = "";
    /// <summary>
    /// Set by LoadOlder and consumed once by OnAfterRenderAsync.
    /// </summary>
    private bool restoreOlder;
    private bool loadingOlder;
    private ElementReference scrollElement;
    private IJSObjectReference? scrollModule;
    private string pairUrl = "", pairCode = "", pairStatus = "", loginUser = "", loginPassword = "";
    private bool pairing;
    private string messageDraft = "";
    private bool sending;
    private string sendStatus = "";
    /// <summary>
    /// confirmStopTurn holds the turn awaiting a second click, stopOperation the local control
    /// operation id, and stopQueuedOperation the hub's queued operation id.
    /// </summary>
    private string confirmStopTurn = "", stopStatus = "", stopOperation = "", stopQueuedOperation = "";
    private bool interrupting;
    private Task? loop;
    /// <summary>
    /// Time of the last detail read, compared against J.Now by RunLoop.
    /// </summary>
    private double lastDetail;
}
