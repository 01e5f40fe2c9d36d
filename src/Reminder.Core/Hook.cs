/*
 * Turns a single hook payload from standard input into a normalized reminder event. It first saves
 * a receipt, then queues the event in the outbox, then tries to post it to the loopback service. A
 * queued file is deleted only when the post succeeds, so unsent events stay on disk. Every failure
 * is swallowed, and "{}" is always written to standard output at the end.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Reminder.Core;

public static class Hook
{
    public static JsonObject? Normalize(JsonObject hook, JsonObject settings)
    {
        // Without a session the payload is ignored.
        var session = JsonHelper.GetString(hook,"session_id"); if (session == "") return null;
        var name = JsonHelper.GetString(hook,"hook_event_name"); var tool = JsonHelper.GetString(hook,"tool_name"); var turn = JsonHelper.GetString(hook,"turn_id");
        // The project is the last path segment of cwd, with backslashes treated as separators. An
        // empty cwd splits into nothing, so the fixed fallback name is used.
        var project = JsonHelper.GetString(hook,"cwd").Replace('\\','/').TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "未命名项目";
        // The environment variables override the stored settings for machine and account.
        var o = new JsonObject {
            ["machine"] = Environment.GetEnvironmentVariable("CODEX_REMINDER_MACHINE") ?? JsonHelper.GetString(settings,"machine_name"),
            ["account"] = Environment.GetEnvironmentVariable("CODEX_REMINDER_ACCOUNT") ?? JsonHelper.GetString(settings,"account_label"),
            ["session_id"] = session, ["turn_id"] = turn, ["tool_id"] = JsonHelper.GetString(hook,"tool_use_id"), ["tool_name"] = tool,
            ["project"] = JsonHelper.Clean(project,120), ["occurred_at"] = JsonHelper.Now, ["source"] = "codex", ["origin"] = "codex_hook"
        };
        // UserPromptSubmit is the only event accepted without a turn id. Any other event with an
        // empty turn id returns null.
        if (name == "UserPromptSubmit") o["kind"] = "resume";
        else if (turn == "") return null;
        else if (name == "Stop") { o["kind"] = "complete"; o["title"] = project + " · 本轮已结束"; o["message"] = JsonHelper.Clean(JsonHelper.GetString(hook,"last_assistant_message","本轮执行结束，请查看结果。"),600); }
        else if (name == "PermissionRequest") { o["kind"] = "approval"; o["occurrence_id"] = JsonHelper.GetString(o,"tool_id") == "" ? Guid.NewGuid().ToString("N") : JsonHelper.GetString(o,"tool_id"); o["title"] = project + " · 等待审批"; o["message"] = "Codex 正在请求 " + JsonHelper.Clean(tool,80) + " 的权限，请在原会话中查看。"; }
        else if (name == "PreToolUse" && tool.Contains("request_user_input")) { o["kind"] = "input"; o["occurrence_id"] = JsonHelper.GetString(o,"tool_id") == "" ? Guid.NewGuid().ToString("N") : JsonHelper.GetString(o,"tool_id"); o["title"] = project + " · 等待你回答"; var questions = hook["tool_input"]?["questions"] as JsonArray ?? []; o["message"] = JsonHelper.Clean(string.Join('\n',questions.Select(x=>JsonHelper.GetString(x,"question",JsonHelper.GetString(x,"title")))),600); }
        else if (name == "PostToolUse" && !tool.Contains("request_user_input_async")) o["kind"] = "tool_finished";
        else return null;
        return o;
    }

    public static async Task RunAsync(string dataDir)
    {
        try
        {
            using var input = Console.OpenStandardInput(); using var bytes = new MemoryStream(); var buffer = new byte[8192]; int count;
            // The input is capped at 1 MiB. Exceeding the cap throws, which the outer catch turns
            // into a plain "{}" reply.
            while ((count = await input.ReadAsync(buffer)) > 0) { if (bytes.Length + count > 1024 * 1024) throw new ArgumentException(); bytes.Write(buffer,0,count); }
            // A leading byte order mark is stripped before parsing. A payload that is not a JSON
            // object is rejected.
            var hook = JsonNode.Parse(Encoding.UTF8.GetString(bytes.ToArray()).TrimStart('\uFEFF')) as JsonObject ?? throw new ArgumentException();
            var settings = new Store(Path.Combine(dataDir,"reminders.sqlite3")).Settings();
            var local = Normalize(hook,settings);
            var receiptId = Guid.NewGuid().ToString("N");
            // A receipt is written even when normalization returned null, with normalized_kind
            // left null.
            var receipt = Path.Combine(dataDir,"hook-receipts",receiptId + ".json");
            // Persist this receipt before accessing the network. The receipt contains no token.
            JsonHelper.WriteAtomic(receipt, new JsonObject { ["id"]=receiptId, ["observed_at"]=JsonHelper.Now, ["hook_event"]=JsonHelper.GetString(hook,"hook_event_name"), ["session_id"]=JsonHelper.GetString(hook,"session_id"), ["turn_id"]=JsonHelper.GetString(hook,"turn_id"), ["tool_name"]=JsonHelper.GetString(hook,"tool_name"), ["tool_id"]=JsonHelper.GetString(hook,"tool_use_id"), ["normalized_kind"]=local == null ? null : JsonHelper.GetString(local,"kind") });
            // The receipt id links the queued event to its receipt.
            if (local != null)
            {
                local["receipt_id"] = receiptId;
                // The name starts with the UTC milliseconds, and the receipt id keeps names from
                // colliding within the same millisecond.
                var queued = Path.Combine(dataDir,"outbox",DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "-" + receiptId + ".json");
                JsonHelper.WriteAtomic(queued, local);
                try
                {
                    var connection = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(dataDir,"connection.json")));
                    var uri = new Uri(JsonHelper.GetString(connection,"url"));
                    // A hook only reads its own loopback service and never sends connection
                    // credentials outside the PC.
                    if (uri.Scheme != Uri.UriSchemeHttp || uri.Host is not ("127.0.0.1" or "localhost") || uri.AbsolutePath != "/") return;
                    // The short timeout keeps the hook quick. A timeout lands in the inner catch
                    // and leaves the event queued.
                    using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(700) };
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", JsonHelper.GetString(connection,"token"));
                    using var response = await client.PostAsync(uri + "api/events", new StringContent(local.ToJsonString(JsonHelper.Options), Encoding.UTF8, "application/json"));
                    if (response.IsSuccessStatusCode) File.Delete(queued);
                }
                catch { }
            }
        }
        catch { }
        finally { Console.WriteLine("{}"); }
    }
}
