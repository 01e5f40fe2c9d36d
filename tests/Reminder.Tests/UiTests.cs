/*
 * Runs the host program once per test class and checks its HTTP surface. UiHost starts it on port
 * 18410, waits for connection.json, and gives the shared client a bearer token built from that
 * file. UiTests uses the client to poll the state API, fetch the rendered desktop page and load
 * static assets.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Reminder.Core;

namespace Reminder.Tests;

// The host program, started as a user starts it, on a Codex stand-in home and its own data dir.
public sealed class UiHost : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "ui-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The port must match the --port argument passed to the host below.
    /// </summary>
    public readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:18410") };
    readonly Process process;

    public UiHost()
    {
        CodexStub.Init(Path.Combine(Dir, "home"));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Reminder.Host.dll"), "--data-dir", Path.Combine(Dir, "data"), "--port", "18410" })
            start.ArgumentList.Add(arg);
        start.Environment["CODEX_HOME"] = Path.Combine(Dir, "home");
        process = Process.Start(start)!;
        // Empty handlers plus asynchronous reads keep the child's output pipes drained.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var connection = Path.Combine(Dir, "data", "connection.json");
        // Waits up to 300 × 100 ms, about 30 seconds, for the host to write connection.json. If
        // the file never appears, the read below throws and the fixture fails.
        for (var i = 0; i < 300 && !File.Exists(connection); i++) Thread.Sleep(100);
        // The parsed file and the key token go to J.S, and its result becomes the bearer
        // credential for every request.
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", J.S(JsonNode.Parse(File.ReadAllText(connection)), "token"));
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree before the directory is deleted.
        process.Kill(true);
        process.WaitForExit();
        Http.Dispose();
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// IClassFixture gives both tests the same UiHost, so they share one host process and its data.
/// </summary>
public class UiTests(UiHost host) : IClassFixture<UiHost>
{
    [Fact]
    public async Task DesktopPageListsTheEngineTasksAndSelectsOne()
    {
        JsonArray tasks = new();
        // Polls /api/state up to 100 times, 200 ms apart, until the engine reports at least one
        // task.
        for (var i = 0; i < 100 && tasks.Count == 0; i++)
        {
            await Task.Delay(200);
            tasks = JsonNode.Parse(await host.Http.GetStringAsync("/api/state"))!["tasks"]!.AsArray();
        }
        Assert.NotEmpty(tasks);
        var html = WebUtility.HtmlDecode(await host.Http.GetStringAsync("/desktop"));
        Assert.Contains("class=\"task-center desktop-layout", html);
        // The page must show the task count in bold and every task title. The regex also requires
        // a conversation heading with a non-empty h2.
        Assert.Contains("<b>" + tasks.Count + "</b>", html);
        foreach (var task in tasks) Assert.Contains(J.S(task, "title"), html);
        Assert.Matches("class=\"conversation-heading\"><div>.*<h2>[^<]+</h2>", html);
    }

    [Fact]
    public async Task PageScriptsAndStylesAreServedAndUnknownPathsShowTheNotFoundPage()
    {
        // Each asset must return 200 with the listed media type and a non-empty body.
        foreach (var (path, type) in new[] { ("_framework/blazor.web.js", "text/javascript"), ("_content/Reminder.Ui/shell.js", "text/javascript"),
            ("_content/Reminder.Ui/conversation.js", "text/javascript"), ("_content/Reminder.Ui/app.css", "text/css"), ("_content/Reminder.Ui/brand/app-icon-v1.png", "image/png") })
        {
            using var response = await host.Http.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(type, response.Content.Headers.ContentType?.MediaType);
            Assert.NotEmpty(await response.Content.ReadAsByteArrayAsync());
        }
        // An unknown path must return 404 along with the not-found page text.
        using var missing = await host.Http.GetAsync("/no/such/page");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("页面不存在", WebUtility.HtmlDecode(await missing.Content.ReadAsStringAsync()));
    }
}
