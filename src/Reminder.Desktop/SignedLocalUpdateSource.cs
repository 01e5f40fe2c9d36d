/*
 * Velopack update source that reads from a local directory through UpdateTrust. The feed is
 * releases.<channel>.json read by ReadFeed, and each package is copied to localFile and then
 * checked by Verify, which deletes the copy when it fails.
 */
using Velopack;
using Velopack.Logging;
using Velopack.Sources;
using Reminder.Core;

namespace Reminder.Desktop;

public sealed class SignedLocalUpdateSource(string directory, string publicKey) : IUpdateSource {
    public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
        => Task.FromResult(VelopackAssetFeed.FromJson(new UpdateTrust(directory, publicKey).ReadFeed("releases." + channel + ".json")));

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default) {
        UpdateTrust trust = new(directory, publicKey);
        // The using block closes both streams before Verify runs.
        await using (FileStream input = File.OpenRead(trust.PathFor(releaseEntry.FileName)), output = File.Create(localFile)) await input.CopyToAsync(output, cancelToken);
        try { trust.Verify(releaseEntry.FileName, localFile); } catch { File.Delete(localFile); throw; }
        // Progress is reported once, at 100, and only after verification passes.
        progress(100);
    }
}
