/*
 * Turns an image source, either a base64 data URL or a local file path, into a random
 * `/media/image/{id}` URL and later serves its bytes by id. `Register` loads bytes through `Read`,
 * confirms the format from leading bytes through `Mime`, and caches the result under a source key.
 * Both dictionaries and the byte total are touched only under `gate`, and the total is held to
 * four times the per-image limit.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Reminder.Core;

public sealed record ImageAsset(byte[] Bytes,string ContentType);

/// Serves one local image under an unguessable URL; the page is never a path oracle.
public sealed class ImageStore
{
    /// <summary>
    /// Each image may be up to 10 MiB; the cache as a whole is capped at 40 MiB.
    /// </summary>
    public const int MaximumBytes=10*1024*1024;
    readonly object gate=new();
    /// <summary>
    /// `bySource` maps a source key to an id and asset, `byId` maps an id to the same asset, and
    /// `cachedBytes` is the sum of cached asset lengths.
    /// </summary>
    readonly Dictionary<string,(string Id,ImageAsset Asset)> bySource=new();
    readonly Dictionary<string,ImageAsset> byId=new();
    long cachedBytes;
    public ImageAsset? Get(string id){lock(gate)return byId.GetValueOrDefault(id);}
    public string? Register(string source,string? directory)
    {
        byte[]? bytes;string key;
        // Only the listed exceptions become null; any other exception propagates to the caller.
        try{bytes=Read(source,directory,out key);}catch(Exception e)when(e is IOException or UnauthorizedAccessException or ArgumentException or FormatException or NotSupportedException){return null;}
        if(bytes==null||Mime(bytes)is not{} mime)return null;
        lock(gate)
        {
            // A source key seen before returns its existing URL, so registering the same source
            // again does not grow the cache.
            if(bySource.TryGetValue(key,out var cached))return "/media/image/"+cached.Id;
            // Evicts entries in dictionary enumeration order until the new image fits. For
            // example, 38 MiB cached plus 5 MiB new is 43 MiB, which is over 40, so entries are
            // dropped one by one.
            while(cachedBytes+bytes.Length>MaximumBytes*4&&bySource.Count>0)
            {
                var (oldKey,(oldId,oldAsset))=bySource.First();
                bySource.Remove(oldKey);byId.Remove(oldId);cachedBytes-=oldAsset.Bytes.Length;
            }
            // 24 random bytes give 48 lowercase hex characters.
            var id=Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            var asset=new ImageAsset(bytes,mime);bySource[key]=(id,asset);byId[id]=asset;cachedBytes+=bytes.Length;
            return "/media/image/"+id;
        }
    }
    byte[]? Read(string source,string? directory,out string key)
    {
        key="";
        if(source.StartsWith("data:image/",StringComparison.OrdinalIgnoreCase)){
            // Only base64 data URLs are accepted. Base64 of 10 MiB is about 4/3 of that size, and
            // the extra 100 characters allow for the prefix. Bad base64 throws a
            // `FormatException`, which `Register` catches.
            var comma=source.IndexOf(',');if(comma<0||!source[..comma].EndsWith(";base64",StringComparison.OrdinalIgnoreCase)||source.Length>MaximumBytes*4/3+100)return null;
            var bytes=Convert.FromBase64String(source[(comma+1)..]);if(bytes.Length>MaximumBytes)return null;
            // Hashing the decoded bytes lets identical images sent in different data URLs share
            // one entry.
            key="data-"+Convert.ToHexString(SHA256.HashData(bytes));return bytes;
        }
        // Strips `\\?\` only before a drive letter and colon, so `\\?\C:\a.png` becomes
        // `C:\a.png`. Other `\\?\` forms fall to the UNC check below.
        var path=source.Trim();if(path.StartsWith(@"\\?\")&&path.Length>6&&char.IsLetter(path[4])&&path[5]==':')path=path[4..];
        if(path.StartsWith("file:",StringComparison.OrdinalIgnoreCase)){
            // A `file:` URI is reduced to its local path, and UNC hosts are rejected. Any other
            // absolute URI is rejected unless the text looks like a drive path such as `C:x`,
            // which `Uri` would otherwise parse as a scheme.
            var uri=new Uri(path);if(!uri.IsFile||uri.IsUnc)return null;path=uri.LocalPath;
        }else if(Uri.TryCreate(path,UriKind.Absolute,out var remote)&&!remote.IsFile&&
            (path.Length<=2||!char.IsLetter(path[0])||path[1]!=':'))return null;
        if(path.StartsWith(@"\\")||path.StartsWith("//")||path.Contains('\0'))return null;
        // Relative paths resolve against `directory`, or the current directory when it is null.
        var full=Path.GetFullPath(path,directory??Environment.CurrentDirectory);
        // The extension allowlist is compared case-insensitively; the content is still checked by
        // `Mime`.
        if(!new[]{".png",".jpg",".jpeg",".gif",".webp"}.Contains(Path.GetExtension(full),
            StringComparer.OrdinalIgnoreCase))return null;
        // Never open arbitrary UNC/network shares merely because a page requests
        // an image: a LAN host could otherwise coerce credentials or latency.
        if(OperatingSystem.IsWindows()&&new DriveInfo(Path.GetPathRoot(full)!).DriveType==DriveType.Network)return null;
        // Reject a path containing any reparse point: symlinks and junctions can
        // redirect reads after a target check.
        for(var item=(FileSystemInfo?)new FileInfo(full);item!=null;item=item is FileInfo f?f.Directory:((DirectoryInfo)item).Parent)
            if((item.Attributes&FileAttributes.ReparsePoint)!=0)return null;
        var info=new FileInfo(full);if(!info.Exists||info.Length>MaximumBytes||info.Length==0)return null;
        // The key includes the write time and length, so an edited file gets a new entry and a new
        // id.
        key=full+"|"+info.LastWriteTimeUtc.Ticks+"|"+info.Length;
        // On a cache hit the file is not reopened, and `Register` then returns the existing URL.
        lock(gate)if(bySource.TryGetValue(key,out var cached))return cached.Asset.Bytes;
        // Read in bounded chunks so a file that grows after the size check cannot fill memory.
        using var file=new FileStream(full,FileMode.Open,FileAccess.Read,
            FileShare.ReadWrite|FileShare.Delete);
        using var buffer=new MemoryStream();var chunk=new byte[81920];
        while(true){
            var read=file.Read(chunk);if(read==0)break;
            // Returns null as soon as the accumulated bytes would exceed 10 MiB.
            if(buffer.Length+read>MaximumBytes)return null;
            buffer.Write(chunk,0,read);
        }
        return buffer.ToArray();
    }
    /// <summary>
    /// PNG needs 24 bytes to reach the big-endian width and height at offsets 16 and 20. Their
    /// product must be at most 40 million, so 8000×5000 passes and 8001×5000 fails. The `ulong`
    /// cast keeps the product from overflowing.
    /// </summary>
    static string? Mime(byte[] data)
    {
        if(data.Length>=24&&data.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})){
            var width=BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16,4));
            var height=BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20,4));
            return width>0&&height>0&&(ulong)width*height<=40_000_000?"image/png":null;
        }
        // JPEG, GIF and WebP are recognised by fixed header bytes only, with the minimum lengths
        // shown.
        if(data.Length>=3&&data[0]==0xFF&&data[1]==0xD8&&data[2]==0xFF)return "image/jpeg";
        if(data.Length>=10&&(data.AsSpan(0,6).SequenceEqual("GIF87a"u8)||data.AsSpan(0,6).SequenceEqual("GIF89a"u8)))return "image/gif";
        return data.Length>=12&&data.AsSpan(0,4).SequenceEqual("RIFF"u8)&&data.AsSpan(8,4).SequenceEqual("WEBP"u8)?"image/webp":null;
    }
}
