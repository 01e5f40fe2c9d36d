/*
 * Sets up routing: a Router scans this assembly for routable components and renders the matched
 * one through RouteView, with MainLayout as the default layout. When no route matches, the
 * NotFound page type is used instead. After each navigation, FocusOnNavigate moves focus to the
 * new page's h1 element.
 */
using Microsoft.AspNetCore.Components;

namespace Reminder.Ui.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The Found fragment runs for each matched route. Its routeData goes to both RouteView and
        // FocusOnNavigate, so both act on the same page.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0); __builder.AddComponentParameter(1, "AppAssembly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(Routes).Assembly)); __builder.AddComponentParameter(2, "NotFoundPage", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(Pages.NotFound))); __builder.AddAttribute(3, "Found", (RenderFragment<RouteData>)((RouteData routeData) => __builder2 => {
            // MainLayout applies only to pages that declare no layout of their own.
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(4); __builder2.AddComponentParameter(5, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData)); __builder2.AddComponentParameter(6, "DefaultLayout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(Reminder.Ui.Components.Layout.MainLayout))); __builder2.CloseComponent();
            __builder2.AddMarkupContent(7, "\r\n        ");
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(8); __builder2.AddComponentParameter(9, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData)); __builder2.AddComponentParameter(10, "Selector", (object)"h1");
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
