/*
 * Builds a div with id components-reconnect-modal that holds a retry message and a lost-connection
 * message, whose link reloads the current address.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Reminder.Ui.Components.Layout;

/// The element blazor.web.js shows while the page's connection to the host is lost (app.css shows it by its state classes).
public class ReconnectModal : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sequence numbers are fixed literals for render tree diffing, so keep each one unique
        // and in source order when editing.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", "components-reconnect-modal");
        __builder.AddAttribute(2, "class", "reconnect");
        __builder.AddMarkupContent(3, "<p class=\"reconnect-retry\">与本机服务的连接已断开，正在重新连接…</p>");
        __builder.OpenElement(4, "p");
        __builder.AddAttribute(5, "class", "reconnect-lost");
        __builder.AddContent(6, "连接未能恢复。");
        __builder.OpenElement(7, "a");
        // Navigation.Uri is read at render time, so the link points at the page address from the
        // last render.
        __builder.AddAttribute(8, "href", Navigation.Uri);
        // Turns off Blazor's enhanced navigation for this link, so clicking it does a full page
        // load.
        __builder.AddAttribute(9, "data-enhance-nav", "false");
        __builder.AddContent(10, "重新加载页面");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
