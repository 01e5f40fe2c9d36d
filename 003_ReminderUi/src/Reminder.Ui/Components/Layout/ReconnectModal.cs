using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Reminder.Ui.Components.Layout;

/// The element blazor.web.js shows while the page's connection to the host is lost.
public class ReconnectModal : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<div id=\"components-reconnect-modal\" class=\"reconnect\"><p>与本机服务的连接已断开，正在重新连接…</p></div>");
    }
}
