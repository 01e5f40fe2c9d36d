/*
 * Renders one conversation block in one of two forms. When Block.IsTools is set, it shows a
 * collapsible execution panel: the summary has a title and a status badge, and the body lists each
 * tool item from Block.Tools. Otherwise it shows Block.Message, when present, as a user or
 * assistant article. In that case the body HTML comes from content_html or is built from text by
 * RichContent.Html. The Review flag opens the panel at first and replaces the message meta labels
 * with fixed time strings.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Reminder.Core;

namespace Reminder.Ui.Components;

public class ConversationBlockView : ComponentBase
{
    /// <summary>
    /// BuildRenderTree dereferences Block with no null check, so every parent must pass it.
    /// </summary>
    [Parameter, EditorRequired] public ConversationBlock Block { get; set; } = default!;
    [Parameter] public bool Review { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Block.IsTools)
        {
            __builder.OpenElement(0, "details");
            __builder.AddAttribute(1, "class", "execution");
            // Blazor emits a boolean attribute only when it is true, so the panel starts expanded
            // only in Review mode.
            __builder.AddAttribute(2, "open", Review);
            __builder.OpenElement(3, "summary");
            __builder.OpenElement(4, "span");
            __builder.AddAttribute(5, "class", "terminal-icon");
            __builder.OpenComponent<Icon>(6);
            __builder.AddComponentParameter(7, "Name", "terminal");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.OpenElement(8, "strong");
            __builder.AddContent(9, Block.Title);
            __builder.CloseElement();
            __builder.OpenElement(10, "span");
            // The block's Status value becomes a second CSS class, which picks the badge style;
            // the visible text comes from StatusLabel.
            __builder.AddAttribute(11, "class", "badge " + Block.Status);
            __builder.AddContent(12, Block.StatusLabel);
            __builder.CloseElement();
            __builder.OpenComponent<Icon>(13);
            __builder.AddComponentParameter(14, "Name", "down");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(15, "\n        ");
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "execution-content");
            // With zero tools the loop body never runs, leaving an empty execution-content div.
            foreach (var item in Block.Tools)
            {
                // The count test gives the same answer on every iteration. One tool is shown
                // inline with no nested collapsible; two or more each get their own details entry.
                // The two branches use separate sequence ranges, 18–22 and 23–39, so the diff
                // keeps their markup distinct.
                if (Block.Tools.Count == 1)
                {
                    __builder.OpenElement(18, "pre");
                    __builder.AddContent(19, J.S(item, "text"));
                    __builder.CloseElement();
                    // The output pre is emitted only when the value J.S returns for "output"
                    // differs from the empty string.
                    if (J.S(item, "output") != "")
                    {
                        __builder.OpenElement(20, "pre");
                        __builder.AddAttribute(21, "class", "tool-output");
                        __builder.AddContent(22, J.S(item, "output"));
                        __builder.CloseElement();
                    }
                }
                else
                {
                    __builder.OpenElement(23, "details");
                    __builder.AddAttribute(24, "class", "tool-entry");
                    __builder.OpenElement(25, "summary");
                    __builder.OpenComponent<Icon>(26);
                    __builder.AddComponentParameter(27, "Name", "terminal");
                    __builder.CloseComponent();
                    __builder.OpenElement(28, "span");
                    __builder.AddContent(29, J.S(item, "title", "执行记录"));
                    __builder.CloseElement();
                    __builder.OpenElement(30, "small");
                    // The small label comes from Status, which maps the item's own status and not
                    // the block's.
                    __builder.AddContent(31, Status(item));
                    __builder.CloseElement();
                    __builder.OpenComponent<Icon>(32);
                    __builder.AddComponentParameter(33, "Name", "down");
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(34, "\n                    ");
                    __builder.OpenElement(35, "pre");
                    __builder.AddContent(36, J.S(item, "text"));
                    __builder.CloseElement();
                    if (J.S(item, "output") != "")
                    {
                        __builder.OpenElement(37, "pre");
                        __builder.AddAttribute(38, "class", "tool-output");
                        __builder.AddContent(39, J.S(item, "output"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            // The pattern binds a non-null Message; a non-tool block with a null Message renders
            // nothing.
            if (Block.Message is { } message)
            {
                // Only the exact role "user" gets the user layout; any other role, including a
                // missing one, falls through to the assistant layout.
                if (J.S(message, "role") == "user")
                {
                    __builder.OpenElement(40, "article");
                    __builder.AddAttribute(41, "class", "message user");
                    __builder.OpenElement(42, "div");
                    __builder.AddAttribute(43, "class", "message-meta");
                    __builder.AddMarkupContent(44, "你");
                    // In Review mode a fixed time is appended after the label; otherwise an empty
                    // string is added.
                    __builder.AddContent(45, Review ? " · 10:12" : "");
                    __builder.CloseElement();
                    __builder.OpenElement(46, "div");
                    __builder.AddAttribute(47, "class", "bubble markdown");
                    // Casting to MarkupString inserts Body's HTML as raw markup instead of
                    // encoding it as text.
                    __builder.AddContent(48, (Microsoft.AspNetCore.Components.MarkupString)(Body(message)));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(49, "article");
                    __builder.AddAttribute(50, "class", "message assistant");
                    __builder.AddMarkupContent(51, "<div class=\"assistant-avatar\">✧</div>");
                    __builder.OpenElement(52, "div");
                    __builder.AddAttribute(53, "class", "assistant-copy");
                    __builder.OpenElement(54, "div");
                    __builder.AddAttribute(55, "class", "message-meta");
                    __builder.AddMarkupContent(56, "<strong>Codex</strong>");
                    __builder.OpenElement(57, "span");
                    __builder.AddMarkupContent(58, " · ");
                    // The `is` pattern binds before the conditional. Review true always yields
                    // "10:13". Otherwise, phase "final" or "final_answer" yields "结果", and any
                    // other phase yields "进展更新". For example, Review false with phase
                    // "final_answer" gives "结果".
                    __builder.AddContent(59, Review ? "10:13" : J.S(message, "phase") is "final" or "final_answer" ? "结果" : "进展更新");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(60, "div");
                    __builder.AddAttribute(61, "class", "bubble markdown");
                    __builder.AddContent(62, (Microsoft.AspNetCore.Components.MarkupString)(Body(message)));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
        }
    }

    /// <summary>
    /// The JsonObject indexer returns null for both a missing key and a JSON null. In either case
    /// the plain "text" field is converted through RichContent.Html with a null second argument.
    /// Otherwise content_html is used as it is.
    /// </summary>
    private static string Body(JsonObject message) => message["content_html"] is null ? RichContent.Html(J.S(message, "text"), null) : J.S(message, "content_html");

    /// <summary>
    /// "inProgress" and "failed" get their own labels; every other value, including an empty or
    /// missing status, shows "已结束".
    /// </summary>
    private static string Status(JsonObject item) => J.S(item, "status") switch { "inProgress" => "执行中", "failed" => "失败记录", _ => "已结束" };
}
