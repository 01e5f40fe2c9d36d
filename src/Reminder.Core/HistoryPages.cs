/*
 * Joins a newly fetched history page onto the previously held one, so older items remain when the
 * new page begins at a later ordinal.
 */
using System.Text.Json.Nodes;

namespace Reminder.Core;

public static class HistoryPages
{
    public static JsonObject Merge(JsonObject latest, JsonObject? previous)
    {
        var current = (latest["items"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var prior = (previous?["items"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        // The pages are merged only when both have items and the prior page starts lower. With
        // prior ordinals 1,2,3 and current 3,4, the items are 1,2 then 3,4. `latest` is changed in
        // place, and it takes over the prior cursor.
        if (current.Count == 0 || prior.Count == 0 || JsonHelper.GetNumber(prior[0],"ordinal",double.MaxValue) >= JsonHelper.GetNumber(current[0],"ordinal",double.MinValue)) return latest;
        latest["items"] = JsonHelper.Array(prior.Where(i=>JsonHelper.GetNumber(i,"ordinal",double.MaxValue)<JsonHelper.GetNumber(current[0],"ordinal",double.MinValue)).Concat(current));
        latest["next_cursor"] = previous?["next_cursor"]?.DeepClone();
        return latest;
    }
}
