using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Reminder.Core;
using Velopack.Logging;

[assembly: AvaloniaTestApplication(typeof(Reminder.Desktop.Tests.TestApp))]

namespace Reminder.Desktop.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

// One class: the desktop reads its data dir from the process environment, so these run one after another.
public sealed class DesktopTests : IDisposable
{
    private readonly string data = Directory.CreateTempSubdirectory("desktop-test-").FullName;

    public DesktopTests()
    {
        Environment.SetEnvironmentVariable("CODEX_REMINDER_DATA", data);
        Environment.SetEnvironmentVariable("CODEX_HOME", Directory.CreateDirectory(Path.Combine(data, "codex")).FullName);
    }

    public void Dispose() => Directory.Delete(data, true);

    private static async Task Until(Func<bool> condition, int seconds = 10)
    {
        for (var end = J.Now + seconds; !condition(); await Task.Delay(100))
            if (J.Now > end) throw new TimeoutException();
    }

    private static Button ButtonOf(Window window, string label)
        => window.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock t && t.Text == label);

    private static IEnumerable<string?> Texts(Window window) => window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public async Task DueReminderPopsUpAndSnoozeAndAcknowledgeHideIt()
    {
        J.WriteAtomic(Path.Combine(data, "connection.json"), new JsonObject { ["url"] = "http://127.0.0.1:18650", ["token"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)) });
        var start = ComponentLaunch.For(Path.Combine(AppContext.BaseDirectory, "Reminder.Host.dll"));
        start.ArgumentList.Add("--port");
        start.ArgumentList.Add("18650");
        using var host = Process.Start(start)!;
        using var client = new LocalClient(false);
        try
        {
            for (var end = J.Now + 20; ; await Task.Delay(200))
            {
                try { await client.EnsureHost(); break; }
                catch when (J.Now < end) { }
            }
            var widget = false;
            client.Command += command => widget |= command == "widget";
            var reminder = new ReminderWindow(client);
            var demo = await client.Call("/api/demo", new JsonObject { ["kind"] = "input" });
            for (var end = J.Now + 10; !widget && J.Now < end; await Task.Delay(300)) await client.Poll();
            reminder.ShowPassive();
            Assert.True(reminder.IsVisible);
            Assert.Contains(J.S(demo, "title"), Texts(reminder));

            ButtonOf(reminder, "稍后").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => !reminder.IsVisible);
            Assert.True(J.N(client.Active.Single(), "snoozed_until") > J.Now + 500);

            reminder.ShowPassive();
            reminder.Close();
            Assert.False(reminder.IsVisible);
            reminder.ShowPassive();
            ButtonOf(reminder, "知道了").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => client.Active.Count == 0 && !reminder.IsVisible);

            await client.StopHost();
            Assert.True(host.WaitForExit(10_000));
        }
        finally
        {
            if (!host.HasExited) host.Kill();
        }
    }

    [AvaloniaFact]
    public void DesignReviewPopUpListsTheSampleReminders()
    {
        var reminder = new ReminderWindow(new LocalClient(true));
        reminder.ShowPassive();
        Assert.True(reminder.IsVisible);
        Assert.Contains("订单异常状态处理", Texts(reminder));
        Assert.Contains("隔离环境联调检查", Texts(reminder));
    }

    [AvaloniaFact]
    public async Task VerifyDragPassesOnceTheTitleBarMovesTheWindow()
    {
        var center = new CenterWindow(new LocalClient(true), () => Task.CompletedTask);
        center.Show();
        var timer = DragVerification.Start(center);
        var report = Path.Combine(data, "diagnostics", "native-drag-check.json");
        Assert.False(J.B(JsonNode.Parse(File.ReadAllText(report)), "passed"));

        center.MouseDown(new Point(300, 20), MouseButton.Left);
        center.MouseUp(new Point(300, 20), MouseButton.Left);
        center.Position = new PixelPoint(center.Position.X + 40, center.Position.Y);
        await Until(() => J.B(JsonNode.Parse(File.ReadAllText(report)), "passed"), 5);
        Assert.Contains("拖动验证通过", center.Title);
        Assert.False(timer.IsEnabled);
        center.AllowClose = true;
        center.Close();
    }

    [Fact]
    public async Task SignedFeedServesPackagesAndRefusesOneWhoseHashDiffers()
    {
        var feed = Directory.CreateDirectory(Path.Combine(data, "feed")).FullName;
        var package = RandomNumberGenerator.GetBytes(4096);
        var releases = Encoding.UTF8.GetBytes(new JsonObject { ["Assets"] = new JsonArray(new JsonObject { ["PackageId"] = "Reminder", ["Version"] = "1.0.1", ["Type"] = "Full", ["FileName"] = "Reminder-1.0.1-full.nupkg", ["SHA256"] = Convert.ToHexStringLower(SHA256.HashData(package)), ["Size"] = package.Length }) }.ToJsonString());
        File.WriteAllBytes(Path.Combine(feed, "Reminder-1.0.1-full.nupkg"), package);
        File.WriteAllBytes(Path.Combine(feed, "releases.stable.json"), releases);
        var manifest = Encoding.UTF8.GetBytes(new JsonObject { ["format"] = 1, ["files"] = new JsonObject
        {
            ["Reminder-1.0.1-full.nupkg"] = new JsonObject { ["size"] = package.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(package)) },
            ["releases.stable.json"] = new JsonObject { ["size"] = releases.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(releases)) },
        } }.ToJsonString());
        using var key = RSA.Create(2048);
        File.WriteAllBytes(Path.Combine(feed, "manifest.json"), manifest);
        File.WriteAllText(Path.Combine(feed, "manifest.sig"), Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
        var source = new SignedLocalUpdateSource(feed, key.ExportSubjectPublicKeyInfoPem());
        var logger = new NullVelopackLogger();

        var asset = Assert.Single((await source.GetReleaseFeed(logger, "Reminder", "stable")).Assets);
        var local = Path.Combine(data, "download.nupkg");
        await source.DownloadReleaseEntry(logger, asset, local, _ => { });
        Assert.Equal(package, File.ReadAllBytes(local));

        package[0] ^= 1;
        File.WriteAllBytes(Path.Combine(feed, "Reminder-1.0.1-full.nupkg"), package);
        var tampered = Path.Combine(data, "tampered.nupkg");
        await Assert.ThrowsAsync<CryptographicException>(() => source.DownloadReleaseEntry(logger, asset, tampered, _ => { }));
        Assert.False(File.Exists(tampered));
        File.AppendAllText(Path.Combine(feed, "releases.stable.json"), " ");
        await Assert.ThrowsAsync<CryptographicException>(() => source.GetReleaseFeed(logger, "Reminder", "stable"));
    }
}
