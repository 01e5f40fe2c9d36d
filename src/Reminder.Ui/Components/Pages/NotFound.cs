/*
 * Page routed at /not-found that renders a fixed message and a link back to the root address.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Reminder.Ui.Components.Pages;

[Route("/not-found")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<main class=\"not-found\"><h1>页面不存在</h1><p><a href=\"/\">返回任务中心</a></p></main>");
    }
}
