/*
 * Shared JSON utilities: serializer options with relaxed escaping, a Unix-seconds clock, getters
 * that tolerate missing or mistyped values, deep-cloned arrays, a text cleaner that masks secrets
 * and truncates, and an atomic file write.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Reminder.Core;

public static class JsonHelper
{
    public static readonly JsonSerializerOptions Options=new()
    {
        Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented=false
    };
    /// <summary>
    /// Milliseconds divided by 1000 give fractional seconds, so 1500 ms becomes 1.5.
    /// </summary>
    public static double Now=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0;
    /// <summary>
    /// A missing key, a JSON null or a null node yields `fallback`.
    /// </summary>
    public static string GetString(this JsonNode? n,string key,string fallback="")=>n?[key]?.ToString()??fallback;
    /// <summary>
    /// Numbers and booleans are parsed from the node's text, with numbers using the invariant
    /// culture, and unparsable text yields `fallback`.
    /// </summary>
    public static double GetNumber(this JsonNode? n,string key,double fallback=0)=>
        double.TryParse(n?[key]?.ToString(),CultureInfo.InvariantCulture,out var v)?v:fallback;
    public static bool GetBool(this JsonNode? n,string key,bool fallback=false)=>
        bool.TryParse(n?[key]?.ToString(),out var v)?v:fallback;
    public static JsonArray Array(IEnumerable<JsonNode?> nodes)=>
        new(nodes.Select(n=>n!.DeepClone()).ToArray());
    /// <summary>
    /// Removes NULs and in-app browser context blocks, then masks PEM private keys, bearer tokens,
    /// key-and-value secrets and `sk-` keys. Truncation to `limit` characters happens after
    /// masking, so the mask text counts toward the limit.
    /// </summary>
    public static string Clean(object? value,int limit=600)
    {
        var s=(value?.ToString()??"").Replace("\0","");
        s=Regex.Replace(s,@"<in-app-browser-context\b[\s\S]*?</in-app-browser-context>","");
        s=Regex.Replace(s,@"-----BEGIN [^-]*PRIVATE KEY-----[\s\S]*?-----END [^-]*PRIVATE KEY-----","[私钥已隐藏]");
        s=Regex.Replace(s,@"(?i)(bearer\s+)[\w.\-]+","$1[已脱敏]");
        s=Regex.Replace(s,@"(?i)((?:secret[_-]?key|client[_-]?secret|access[_-]?token|refresh[_-]?token|api[_-]?key|password|secret|token|密钥|密码)[""']?\s*(?:[（(][^）)\r\n]{0,40}[）)])?\s*[：:=]\s*[""']?)[^\s,;""'，；]+","$1[已脱敏]");
        s=Regex.Replace(s,@"\bsk-[A-Za-z0-9_-]{12,}\b","[已脱敏]");
        return s.Length<=limit?s:s[..limit];
    }
    /// <summary>
    /// Each value is serialised as a JSON string literal and the literals are joined with ", "
    /// inside brackets.
    /// </summary>
    public static string PythonArray(params string[] values)=>
        "["+string.Join(", ",values.Select(v=>JsonSerializer.Serialize(v,Options)))+"]";

    public static void WriteAtomic(string path,JsonNode value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target with a random suffix. The overwriting move
        // then replaces the target in one step, so a reader sees either the old content or the
        // new.
        var temp=path+".tmp-"+Guid.NewGuid().ToString("N");
        File.WriteAllText(temp,value.ToJsonString(Options));
        File.Move(temp,path,true);
    }
}
