/*
 * Draws one stroked SVG line icon, 22 pixels square, on a 24-unit viewBox. The stroke takes the
 * surrounding text colour, so the icon follows its container's colour. The Name parameter selects
 * which path string PathData supplies to the single path element.
 */
using Microsoft.AspNetCore.Components;

namespace Reminder.Ui.Components;

public class Icon : ComponentBase
{
    /// <summary>
    /// The default "tasks" has no arm of its own. It, like any unknown or null name, reaches the
    /// discard arm and draws the fallback path.
    /// </summary>
    [Parameter] public string Name { get; set; } = "tasks";
    private string PathData => Name switch
    {
        "terminal" => "M4 6l6 6l-6 6 M13 18h7",
        "down" => "M6 9l6 6l6-6",
        "monitor" => "M3 4h18v12H3z M8 21h8 M12 16v5",
        "phone" => "M7 2h10v20H7z M10 18h4",
        "download" => "M12 3v12 M7 10l5 5 5-5 M4 16v5h16v-5",
        "bell" => "M18 8a6 6 0 0 0-12 0c0 7-3 7-3 9h18c0-2-3-2-3-9 M10 21h4",
        "clock" => "M22 12a10 10 0 1 1-20 0a10 10 0 0 1 20 0 M12 6v6l4 3",
        "calendar" => "M4 5h16v16H4z M8 3v4 M16 3v4 M4 10h16 M8 14h3 M8 17h6",
        "search" => "M15 15l6 6 M17 10a7 7 0 1 1-14 0a7 7 0 0 1 14 0",
        "settings" => "M9 3h6l1 3 3 1 2 5-2 5-3 1-1 3H9l-1-3-3-1-2-5 2-5 3-1z M16 12a4 4 0 1 1-8 0a4 4 0 0 1 8 0",
        _ => "M5 3h14v18H5z M8 8h8 M8 12h8 M8 16h5",
    };
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
__builder.OpenElement(0, "svg");
__builder.AddAttribute(1, "class", "icon");
__builder.AddAttribute(2, "width", "22");
__builder.AddAttribute(3, "height", "22");
__builder.AddAttribute(4, "viewBox", "0 0 24 24");
__builder.AddAttribute(5, "fill", "none");
__builder.AddAttribute(6, "stroke", "currentColor");
__builder.AddAttribute(7, "stroke-width", "1.7");
__builder.AddAttribute(8, "stroke-linecap", "round");
__builder.AddAttribute(9, "stroke-linejoin", "round");
// aria-hidden keeps the icon out of the accessibility tree, so it serves only as decoration beside
// visible text.
__builder.AddAttribute(10, "aria-hidden", "true");
__builder.OpenElement(11, "path");
// PathData is evaluated on each render, so changing Name redraws the new shape.
__builder.AddAttribute(12, "d", PathData);
__builder.CloseElement();
__builder.CloseElement();
    }
}
