/*
 * Renders a collapsible send-history panel from a list of JSON message records, treating the first
 * record as the latest. The latest record's status drives the summary badge, the panel's data
 * attribute and the summary timestamp. Below the summary, up to ten records are listed, each with
 * a badge, timestamp, text, description, optional reply preview, shortened message id and storage
 * location. Status strings serve both as CSS class suffixes and as data attributes. Nothing is
 * rendered when the list is empty.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Reminder.Core;

namespace Reminder.Ui.Components;

public class MessageDeliveryView : ComponentBase
{
    /// <summary>
    /// Index 0 is read as the most recent record. The empty-list default makes an unset parameter
    /// render nothing.
    /// </summary>
    [Parameter] public List<JsonObject> Records { get; set; } = new();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Returning early also keeps Records[0] below from throwing on an empty list.
        if (Records.Count is 0) return;
        var latest = Records[0];
        // Sequence numbers are fixed per source position so diffing can match elements. Loop items
        // reuse 14 to 36 and are told apart by their key.
        __builder.OpenElement(0, "details"); __builder.AddAttribute(1, "class", "send-history");
        __builder.AddAttribute(2, "data-send-state", J.S(latest, "status", ""));
        __builder.OpenElement(3, "summary"); __builder.AddMarkupContent(4, "<strong>发送记录</strong>");
        __builder.OpenElement(5, "span"); __builder.AddAttribute(6, "class", "send-badge " + J.S(latest, "status", "")); __builder.AddAttribute(7, "role", "status");
        __builder.AddContent(8, MessageDelivery.Label(latest));
        __builder.CloseElement();
        __builder.OpenElement(9, "small"); __builder.AddContent(10, Time(J.N(latest, "created_at", 0d))); __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n        ");
        __builder.OpenElement(12, "div"); __builder.AddAttribute(13, "class", "send-history-list");
        // Only the first ten records are listed. The summary still reflects Records[0] even when
        // it is among them.
        foreach (var item in Records.Take(10))
        {
            __builder.OpenElement(14, "article");
            __builder.AddAttribute(15, "data-message-id", J.S(item, "id", "")); __builder.AddAttribute(16, "data-send-state", J.S(item, "status", ""));
            // Keying by id keeps each article tied to its record when the list shifts. The keys
            // must be distinct within this loop.
            __builder.SetKey(J.S(item, "id", ""));
            __builder.OpenElement(17, "header");
            __builder.OpenElement(18, "span"); __builder.AddAttribute(19, "class", "send-badge " + J.S(item, "status", ""));
            __builder.AddContent(20, MessageDelivery.Label(item));
            __builder.CloseElement();
            __builder.OpenElement(21, "small"); __builder.AddContent(22, Time(J.N(item, "created_at", 0d))); __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\r\n                ");
            __builder.OpenElement(24, "p"); __builder.AddAttribute(25, "class", "sent-text");
            __builder.AddContent(26, J.S(item, "text", ""));
            __builder.CloseElement();
            __builder.AddMarkupContent(27, "\r\n                ");
            __builder.OpenElement(28, "p"); __builder.AddContent(29, MessageDelivery.Description(item)); __builder.CloseElement();
            if (J.S(item, "reply_preview", "") != "")
            {
                __builder.OpenElement(30, "blockquote"); __builder.AddContent(31, J.S(item, "reply_preview", "")); __builder.CloseElement();
            }
            // The original_id is preferred, with id as the fallback. The id is cut to 8
            // characters, so "abcdef123456" shows as "abcdef12".
            var messageId = J.S(item, "original_id", J.S(item, "id", ""));
            __builder.OpenElement(32, "small"); __builder.AddMarkupContent(33, "消息编号 "); __builder.AddContent(34, messageId.Length > 8 ? messageId.Substring(0, 8) : messageId);
            __builder.AddMarkupContent(35, " · ");
            // Only the exact value "server" shows the synced text. Any other value, including a
            // missing one, shows the local text.
            __builder.AddContent(36, J.S(item, "record_location", "") == "server" ? "记录已同步至服务器" : "记录保存在本机");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
    /// <summary>
    /// Treats the value as Unix seconds. Zero, negatives and NaN (since !(NaN &gt; 0) is true) give
    /// a dash. Fractions are truncated by the cast, and the result is shown in the local time zone.
    /// </summary>
    static string Time(double value)
    {
        if (!(value > 0)) return "—";
        return DateTimeOffset.FromUnixTimeSeconds((long)value).ToLocalTime().ToString("MM-dd HH:mm:ss");
    }
}
