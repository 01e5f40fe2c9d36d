/*
 * Layout that renders the routed page's Body with no surrounding markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Reminder.Ui.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddContent(0, Body);
    }
}
