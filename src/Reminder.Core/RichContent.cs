/*
 * Converts chat message text into HTML by walking a Markdown syntax tree of blocks and inlines,
 * HTML-encoding every piece of text it emits. Decorate is the entry point for a message object. It
 * renders the text through Html with a resolver that registers each image source with an
 * ImageStore and records it, then appends attachment images not already shown. Resolver state
 * lives only inside one Decorate call, so repeated sources share one URL and each message has its
 * own image cap. Links and image fallbacks become clickable only when ExternalLink accepts them.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Reminder.Core;

public static class RichContent
{
    /// <summary>
    /// Shared and built once, with raw HTML parsing off and the table, task list and extra emphasis
    /// extensions on, which is why the renderer below handles Table, TaskList and the extra
    /// emphasis delimiters.
    /// </summary>
    public static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseTaskLists()
        .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough | EmphasisExtraOptions.Subscript | EmphasisExtraOptions.Superscript | EmphasisExtraOptions.Inserted | EmphasisExtraOptions.Marked)
        .UseAutoLinks()
        .DisableHtml()
        .Build();

    public static MarkdownDocument Parse(string text)
    {
        return Markdown.Parse(text, Pipeline);
    }

    public static bool ExternalLink(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https" && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Only user and assistant messages are changed. For them it writes content_html and an images
    /// array recording each registered image's source, trimmed alt text, served URL and whether the
    /// source is an external link.
    /// </summary>
    public static void Decorate(JsonObject message, ImageStore images, string? directory = null)
    {
        if (JsonHelper.GetString(message, "role", "") is not ("user" or "assistant")) return;
        JsonArray references = new();
        Dictionary<string, string> mapped = new();
        // Returns the stored URL for a source seen before. Otherwise it registers the source
        // unless 16 images are already recorded, in which case it returns null so the caller
        // renders a fallback. Null results are not cached, so later references to the same source
        // meet the cap again.
        string? Resolve(string source, string alt)
        {
            if (mapped.TryGetValue(source, out string? url)) return url;
            if (references.Count >= 16) return null;
            url = images.Register(source, directory);
            mapped[source] = url;
            // Data URIs are reported under a fixed placeholder instead of their full content.
            references.Add(new JsonObject
            {
                ["source"] = source.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? "embedded-image" : source,
                ["alt"] = JsonHelper.Clean(alt, 180),
                ["url"] = url,
                ["external"] = ExternalLink(source)
            });
            return url;
        }
        var html = Html(JsonHelper.GetString(message, "text", ""), Resolve);
        JsonArray attachments = message["attachments"] as JsonArray ?? [];
        foreach (JsonNode? item in attachments)
        {
            string source = JsonHelper.GetString(item, "source", "");
            // Attachments whose source already appeared as an inline image in the text are not
            // rendered a second time.
            if (mapped.ContainsKey(source)) continue;
            string alt = JsonHelper.GetString(item, "alt", "会话附件");
            string? url = Resolve(source, alt);
            // Attachment images go after the rendered text, in attachment order, and use a default
            // label when alt is absent.
            html += ImageHtml(source, alt, url);
        }
        message["content_html"] = html;
        message["images"] = references;
    }

    /// <summary>
    /// Without a resolver every image renders as its fallback, because the resolved URL is always
    /// null.
    /// </summary>
    public static string Html(string text, Func<string, string, string?>? resolveImage = null)
    {
        var result = new StringBuilder();
        Blocks(Parse(text), result, resolveImage);
        return result.ToString();
    }

    /// <summary>
    /// Case order matters: the specific block types must come before the general ContainerBlock and
    /// LeafBlock cases, which would otherwise catch them and drop their tags.
    /// </summary>
    private static void Blocks(ContainerBlock blocks, StringBuilder result, Func<string, string, string?>? resolveImage)
    {
        foreach (Block block in blocks)
        {
            switch (block)
            {
                case HeadingBlock heading:
                    result.Append($"<h{heading.Level}>");
                    Inlines(heading.Inline, result, resolveImage);
                    result.Append($"</h{heading.Level}>");
                    break;
                case ParagraphBlock paragraph:
                    result.Append("<p>"); Inlines(paragraph.Inline, result, resolveImage); result.Append("</p>");
                    break;
                // Code lines are emitted as encoded text, with no inline markup parsing.
                case CodeBlock code:
                    result.Append("<pre><code>").Append(E(code.Lines.ToString())).Append("</code></pre>");
                    break;
                case QuoteBlock quote:
                    result.Append("<blockquote>"); Blocks(quote, result, resolveImage); result.Append("</blockquote>");
                    break;
                case ListBlock list:
                {
                    string tag = list.IsOrdered ? "ol" : "ul";
                    result.Append('<').Append(tag).Append('>');
                    Blocks(list, result, resolveImage);
                    result.Append("</").Append(tag).Append('>');
                    break;
                }
                case ListItemBlock item:
                    result.Append("<li>"); Blocks(item, result, resolveImage); result.Append("</li>");
                    break;
                case Table table:
                    result.Append("<div class=\"markdown-table\"><table>");
                    Blocks(table, result, resolveImage);
                    result.Append("</table></div>");
                    break;
                case TableRow row:
                    result.Append("<tr>");
                    // Cells are handled only here, so the row's header flag decides between th and
                    // td.
                    foreach (TableCell cell in row.OfType<TableCell>())
                    {
                        string tag = row.IsHeader ? "th" : "td";
                        result.Append('<').Append(tag).Append('>');
                        Blocks(cell, result, resolveImage);
                        result.Append("</").Append(tag).Append('>');
                    }
                    result.Append("</tr>");
                    break;
                case ThematicBreakBlock:
                    result.Append("<hr>");
                    break;
                // Any other container renders only its children, with no wrapping tag.
                case ContainerBlock container:
                    Blocks(container, result, resolveImage);
                    break;
                // Other leaf blocks with inline content render those inlines bare, and leaves
                // without inlines produce nothing.
                case LeafBlock leaf and { Inline: not null }:
                    Inlines(leaf.Inline, result, resolveImage);
                    break;
            }
        }
    }

    /// <summary>
    /// As in Blocks, LinkInline and EmphasisInline are themselves containers, so their cases must
    /// come before the general ContainerInline case.
    /// </summary>
    private static void Inlines(ContainerInline? container, StringBuilder result, Func<string, string, string?>? resolveImage)
    {
        if (container is null) return;
        foreach (Inline inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    result.Append(E(literal.Content.ToString()));
                    break;
                case LineBreakInline:
                    result.Append("<br>");
                    break;
                case CodeInline code:
                    result.Append("<code>").Append(E(code.Content)).Append("</code>");
                    break;
                case EmphasisInline emphasis:
                    // "~~x~~" has two tildes and becomes del, "~x~" becomes sub, "**x**" becomes
                    // strong and "*x*" becomes em.
                    string tag = emphasis.DelimiterChar switch
                    {
                        '~' => emphasis.DelimiterCount >= 2 ? "del" : "sub",
                        '^' => "sup", '+' => "ins", '=' => "mark",
                        _ => emphasis.DelimiterCount >= 2 ? "strong" : "em"
                    };
                    result.Append('<').Append(tag).Append('>');
                    Inlines(emphasis, result, resolveImage);
                    result.Append("</").Append(tag).Append('>');
                    break;
                case LinkInline link when link.IsImage:
                    // The alt text is the image label flattened to plain text. The resolver's
                    // result decides whether a real image or a fallback appears.
                    string alt = Plain(link);
                    string source = link.Url ?? "";
                    result.Append(ImageHtml(source, alt, resolveImage?.Invoke(source, alt)));
                    break;
                case LinkInline link:
                    // Keep destinations only when they are already absolute remote URLs. Relative paths,
                    // local files and non-browser schemes retain their visible label without gaining
                    // an unusable destination (or leaking a desktop filesystem path).
                    bool external = ExternalLink(link.Url);
                    if (external)
                        result.Append("<a href=\"").Append(E(link.Url)).Append("\" target=\"_blank\" rel=\"noopener noreferrer\">");
                    Inlines(link, result, resolveImage);
                    if (external) result.Append("</a>");
                    break;
                case AutolinkInline auto:
                    if (ExternalLink(auto.Url))
                        result.Append("<a href=\"").Append(E(auto.Url)).Append("\" target=\"_blank\" rel=\"noopener noreferrer\">").Append(E(auto.Url)).Append("</a>");
                    else
                        result.Append(E(auto.Url));
                    break;
                case HtmlEntityInline entity:
                    result.Append(E(entity.Transcoded.ToString()));
                    break;
                case TaskList task:
                    result.Append(task.Checked ? "<span class=\"task-check\">☑</span> " : "<span class=\"task-check\">☐</span> ");
                    break;
                case ContainerInline nested:
                    Inlines(nested, result, resolveImage);
                    break;
                // Any inline HTML tag is shown as visible encoded text, not as markup.
                case HtmlInline html:
                    result.Append(E(html.Tag));
                    break;
            }
        }
    }

    /// <summary>
    /// With no resolved URL, an external source becomes a text link to the original and anything
    /// else becomes an unavailable notice. Otherwise the image is wrapped in a link to its served
    /// URL, with a caption only when the alt text is non-empty.
    /// </summary>
    private static string ImageHtml(string source, string alt, string? url)
    {
        if (url is null)
            return ExternalLink(source)
                ? "<a class=\"external-image\" href=\"" + E(source) + "\" target=\"_blank\" rel=\"noopener noreferrer\">打开外部图片：" + E(alt) + "</a>"
                : "<span class=\"image-unavailable\">图片暂不可用：" + E(alt) + "</span>";
        return "<figure class=\"message-image\"><a href=\"" + E(url) + "\" target=\"_blank\" rel=\"noopener noreferrer\"><img loading=\"lazy\" src=\"" + E(url) + "\" alt=\"" + E(alt) + "\"></a>" + (alt.Length > 0 ? "<figcaption>" + E(alt) + "</figcaption>" : "") + "</figure>";
    }

    /// <summary>
    /// Flattens inline content to text by joining literals, code spans and nested container text;
    /// any other inline contributes an empty string.
    /// </summary>
    public static string Plain(ContainerInline container) => string.Concat(container.Select(i => i switch
    {
        LiteralInline literal => literal.Content.ToString(),
        ContainerInline nested => Plain(nested),
        CodeInline code => code.Content,
        _ => ""
    }));

    /// <summary>
    /// Used for both element text and attribute values, because HtmlEncode also escapes quote
    /// characters.
    /// </summary>
    private static string E(string text) => WebUtility.HtmlEncode(text);
}
