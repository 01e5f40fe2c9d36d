/*
 * Turns raw JSON records into pieces a conversation view can display. Group folds runs of tool
 * items into single blocks placed between message blocks, and ConversationBlock derives a combined
 * status and labels for each block. Preview cleans a task's summary text, Decorate writes
 * attention flags onto tasks in place, and Duration formats elapsed time.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Reminder.Core;

public sealed record ConversationBlock(string Id, JsonObject? Message, IReadOnlyList<JsonObject> Tools)
{
    public bool IsTools => Message is null;
    /// <summary>
    /// Running outranks warning: any in-progress tool makes the block running even if another tool
    /// failed, and only when none is in progress does a failure give warning.
    /// </summary>
    public string Status => Tools.Any(i => JsonHelper.GetString(i, "status") == "inProgress") ? "running" : Tools.Any(i => JsonHelper.GetString(i, "status") == "failed") ? "warning" : "completed";
    public string Title => Tools.Count == 1 ? JsonHelper.GetString(Tools[0], "title", "执行记录") : $"{Tools.Count} 项执行记录";
    public string StatusLabel => Status switch { "running" => "执行中", "warning" => "含失败记录", _ => "已结束" };
}

public static class ConversationPresentation
{
    public static IReadOnlyList<ConversationBlock> Group(IEnumerable<JsonObject> items)
    {
        var result = new List<ConversationBlock>(); var tools = new List<JsonObject>();
        void Flush() { if (tools.Count == 0) return; result.Add(new("tools-" + JsonHelper.GetString(tools[0], "id", JsonHelper.GetString(tools[0], "ordinal")), null, tools.ToArray())); tools.Clear(); }
        foreach (var c in items)
        {
            // Consecutive tool items accumulate and any other role closes the run, so [user, tool,
            // tool, assistant] yields a message block, one two-tool block, then a message block.
            if (JsonHelper.GetString(c, "role") == "tool") { tools.Add(c); continue; }
            Flush();
            result.Add(new("message-" + JsonHelper.GetString(c, "id", JsonHelper.GetString(c, "ordinal")), c, []));
        }
        Flush();
        return result;
    }

    public static string Preview(JsonObject task)
    {
        var s = JsonHelper.GetString(task, "preview", JsonHelper.GetString(task, "brief"));
        // When the summary carries prompt scaffolding, the text after the last request heading in
        // brief replaces it, or a fixed hint if brief lacks that heading.
        if (s.Contains("# Files mentioned") || s.Contains("## My request:"))
        {
            var brief = JsonHelper.GetString(task, "brief");
            const string marker = "## My request:";
            var index = brief.LastIndexOf(marker, StringComparison.Ordinal);
            s = index < 0 ? "打开会话，查看任务内容与附件" : brief[(index + marker.Length)..];
        }
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    public static void Decorate(IEnumerable<JsonObject> tasks, IEnumerable<JsonObject> events)
    {
        var sessionEvents = events.Where(e => JsonHelper.GetString(e, "status") == "active").GroupBy(e => JsonHelper.GetString(e, "session_id")).ToDictionary(g => g.Key, g => g.First());
        // Only active events count, one per session, matched to tasks by id; result_pending needs
        // that event's kind to be complete.
        foreach (var t in tasks) { JsonObject? e; sessionEvents.TryGetValue(JsonHelper.GetString(t, "id"), out e); t["needs_attention"] = JsonHelper.GetString(t, "status") == "waiting" || e is not null; t["result_pending"] = e is not null && JsonHelper.GetString(e, "kind") == "complete"; }
    }

    /// <summary>
    /// Rounds up and clamps negatives to zero, then uses mm:ss below an hour and hh:mm:ss
    /// otherwise; 59.2 gives 01:00 and 3725 gives 01:02:05.
    /// </summary>
    public static string Duration(double seconds) { var x = (int)Math.Max(0, Math.Ceiling(seconds)); return x < 3600 ? $"{x / 60:00}:{x % 60:00}" : $"{x / 3600:00}:{x / 60 % 60:00}:{x % 60:00}"; }
}
