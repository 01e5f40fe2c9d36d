/*
 * Runs an installed-update smoke test across two launches that share a JSON result file in the
 * data directory's diagnostics folder. The first launch requires an empty data directory and seeds
 * a setting, an acknowledged event and a pairing file. It then downloads an update, verifies the
 * package against the policy's directory and public key, records the starting state with passed
 * false, and applies the update with a restart flag. The second launch sees that flag, reloads the
 * record, checks the version, build marker, seeded data and pairing hash, and writes the verdict.
 * Any exception writes a failed record and sets exit code 1.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Velopack;
using Velopack.Locators;
using Reminder.Core;

namespace Reminder.Desktop;

internal static class UpdateSmoke {
    public static async Task Run(string[] args) {
        string resultPath = Path.Combine(Paths.Data, "diagnostics", "update-smoke.json");
        try {
            // While the hold is set, this throw goes to the catch below, so no updater call runs.
            if (UpdateTrust.SecurityHold) throw new InvalidOperationException("360 detection investigation is pending; updater execution held");
            UpdateManager manager = DesktopUpdates.FromPolicy();
            if (!manager.IsInstalled) throw new InvalidOperationException("Test must run from a real local installation");
            string before = manager.CurrentVersion.ToString();
            if (args.Contains("--update-smoke-done")) {
                JsonObject old = JsonNode.Parse(File.ReadAllText(resultPath))!.AsObject();
                old["after_version"] = before;
                old["marker"] = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "build-marker.txt")).Trim();
                Store observer = new(Path.Combine(Paths.Data, "reminders.sqlite3"));
                // Holds only if the interval seeded by the first launch survived and the seeded
                // event is still present as acknowledged.
                old["data_preserved"] = J.N(observer.Settings(), "input_interval") == 97
                                         && observer.Snapshot()["events"]!.AsArray()
                                             .Any(p => J.S(p, "id") == J.S(old, "event_id") && J.S(p, "status") == "acknowledged");
                old["pairing_preserved"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(Paths.Data, "hub-agent.json")))) == J.S(old, "pairing_sha256");
                // To pass, the running version must differ from the recorded one and equal both
                // the target and the marker file's trimmed text, and both preservation checks must
                // hold.
                old["passed"] = J.S(old, "before_version") != before && J.S(old, "target_version") == before
                                && J.S(old, "marker") == before && J.B(old, "data_preserved") && J.B(old, "pairing_preserved");
                J.WriteAtomic(resultPath, old);
                return;
            }

            // Smoke uses an isolated, explicitly empty data directory.
            if (File.Exists(Path.Combine(Paths.Data, "hub-agent.json"))) throw new InvalidOperationException("Smoke test requires an empty isolated data directory");
            Store source = new(Path.Combine(Paths.Data, "reminders.sqlite3"));
            source.UpdateSettings(new JsonObject { ["input_interval"] = 97 });
            JsonObject fixture = source.Ingest(new JsonObject { ["kind"] = "complete", ["session_id"] = "update-smoke-fixture", ["turn_id"] = "fixture", ["occurred_at"] = J.Now });
            source.Action(J.S(fixture, "id"), "ack", 600);
            J.WriteAtomic(Path.Combine(Paths.Data, "hub-agent.json"), new JsonObject { ["kind"] = "desktop", ["url"] = "https://example.invalid", ["token"] = "isolated-fixture-not-a-real-credential" });
            // A null result means the feed has nothing newer, and that becomes a failure record
            // rather than a silent pass.
            UpdateInfo info = await manager.CheckForUpdatesAsync() ?? throw new IOException("No newer package in offline feed");
            await manager.DownloadUpdatesAsync(info);
            JsonNode policy = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Data, "updates", "policy.json")))!;
            new UpdateTrust(J.S(policy, "directory"), J.S(policy, "public_key")).Verify(info.TargetFullRelease.FileName, Path.Combine(VelopackLocator.Current.PackagesDir, info.TargetFullRelease.FileName));
            // This is written before restarting because applying the update ends this process.
            // passed stays false until the second launch overwrites it.
            J.WriteAtomic(resultPath, new JsonObject { ["before_version"] = before, ["target_version"] = info.TargetFullRelease.Version.ToString(), ["downloaded"] = manager.UpdatePendingRestart != null, ["signature_and_package_verified"] = true, ["event_id"] = J.S(fixture, "id"), ["pairing_sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(Paths.Data, "hub-agent.json")))), ["passed"] = false });
            manager.ApplyUpdatesAndRestart(info, ["--update-smoke-done"]);
        } catch (Exception error) {
            J.WriteAtomic(resultPath, new JsonObject { ["passed"] = false, ["error"] = J.Clean(error.ToString(), 1500) });
            Environment.ExitCode = 1;
        }
    }
}
