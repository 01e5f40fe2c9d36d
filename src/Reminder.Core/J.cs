/*
 * Each member forwards to JsonHelper unchanged. The fallbacks (empty string, 0, false) and Clean's
 * limit of 600 are what a caller gets by omitting those arguments.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Reminder.Core;

/// <summary>Short name of <see cref="JsonHelper"/> used by the host, agent, page and desktop.</summary>
public static class J
{
    public static JsonSerializerOptions Options => JsonHelper.Options;
    /// <summary>
    /// Now is a property, so every read asks JsonHelper.Now again instead of keeping one value.
    /// </summary>
    public static double Now => JsonHelper.Now;
    public static string S(JsonNode? n, string key, string fallback = "") => JsonHelper.GetString(n, key, fallback);
    public static double N(JsonNode? n, string key, double fallback = 0) => JsonHelper.GetNumber(n, key, fallback);
    public static bool B(JsonNode? n, string key, bool fallback = false) => JsonHelper.GetBool(n, key, fallback);
    public static JsonArray Array(IEnumerable<JsonNode?> nodes) => JsonHelper.Array(nodes);
    public static string Clean(object? value, int limit = 600) => JsonHelper.Clean(value, limit);
    public static void WriteAtomic(string path, JsonNode value) => JsonHelper.WriteAtomic(path, value);
}
