/*
 * Builds the root HTML document for the app. The head holds the meta tags, base href, stylesheets,
 * icon link and a HeadOutlet. The body hosts the Routes component in interactive server render
 * mode, followed by a ReconnectModal and two scripts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Reminder.Ui.Components;

public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
__builder.AddMarkupContent(0, @"<!DOCTYPE html>");
__builder.OpenElement(1, "html");
__builder.AddAttribute(2, "lang", "zh-CN");
__builder.OpenElement(3, "head");
__builder.AddMarkupContent(4, @"<meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1""><base href=""/""><link rel=""stylesheet"" href=""_content/Reminder.Ui/app.css""><link rel=""stylesheet"" href=""_content/Reminder.Ui/Reminder.Ui.bundle.scp.css""><link rel=""icon"" href=""_content/Reminder.Ui/brand/app-icon-v1.png"">");
// The HeadOutlet sits inside head so routed components can add head content, such as a page title,
// at runtime.
__builder.OpenComponent<HeadOutlet>(5);
__builder.CloseComponent();
__builder.CloseElement();
__builder.OpenElement(6, "body");
__builder.OpenComponent<Routes>(7);
// Only Routes gets a render mode, so interactivity starts at the router and applies to the pages
// beneath it.
global::Microsoft.AspNetCore.Components.IComponentRenderMode renderMode = (global::Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer);
__builder.AddComponentRenderMode(renderMode);
__builder.CloseComponent();
__builder.OpenComponent<global::Reminder.Ui.Components.Layout.ReconnectModal>(8);
__builder.CloseComponent();
// shell.js is placed ahead of blazor.web.js, so it loads first.
__builder.AddMarkupContent(9, "<script src=\"_content/Reminder.Ui/shell.js\"></script><script src=\"_framework/blazor.web.js\"></script>");
__builder.CloseElement();
__builder.CloseElement();
    }
}
