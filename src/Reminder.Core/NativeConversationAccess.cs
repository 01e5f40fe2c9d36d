/*
 * Decides whether a thread may use native actions. It validates the thread id and the identity
 * returned for it, then derives a scope key that ties source, account and thread together. It
 * reports the allowed actions only while native sync is enabled. Require turns that snapshot into
 * a guard that throws unless the thread is available, enabled and in the expected scope, and the
 * action is known.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Reminder.Core;

public sealed class NativeConversationAccess
{
    public static readonly string[] Actions=["send","answer","approval","interrupt"];
    readonly Func<string,JsonObject> identity;
    readonly Func<bool> enabled;

    public NativeConversationAccess(Func<string,JsonObject> identity,Func<bool> enabled)
    { this.identity=identity;this.enabled=enabled; }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters, the same length Snapshot
    /// requires of source_key and account_key.
    /// </summary>
    public static string Key(string value)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    public JsonObject Snapshot(string thread)
    {
        try
        {
            // Only the hyphenated 8-4-4-4-12 GUID form is accepted.
            if(!Guid.TryParseExact(thread,"D",out _)) throw new ArgumentException("会话编号无效");
            var current=(JsonObject)identity(thread).DeepClone();
            if(JsonHelper.GetString(current,"thread_id","")!=thread || JsonHelper.GetString(current,"source_key","").Length!=64 ||JsonHelper.GetString(current,"account_key","").Length!=64)
                throw new ArgumentException("来源身份无效");
            // Hashes source_key, account_key and thread joined by colons, so a change in any of
            // them changes the key that Require compares.
            current["scope_key"]=Key(JsonHelper.GetString(current,"source_key","")+":"+JsonHelper.GetString(current,"account_key","")+":"+thread);
            current["available"]=true;current["enabled"]=enabled();
            current["allowed_actions"]=JsonHelper.GetBool(current,"enabled",false)?new JsonArray(Actions.Select(a=>JsonValue.Create(a)!).ToArray()):new JsonArray();
            current["reason"]=JsonHelper.GetBool(current,"enabled",false)?"已接入当前来源，无需逐会话授权":"原生同步未启用";
            return current;
        }
        catch(Exception ex) when(ex is ArgumentException or KeyNotFoundException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Any listed failure, including the validation errors above, yields an unavailable,
            // disabled result instead of an exception.
            return new JsonObject{["available"]=false,["enabled"]=false,["allowed_actions"]=new JsonArray(),
                ["reason"]="来源会话或账号暂不可核对，请稍后重试"};
        }
    }
    public JsonObject Require(string thread,string action,string? scope=null)
    {
        var current=Snapshot(thread);
        // connect is accepted in addition to the four entries in Actions.
        if(!JsonHelper.GetBool(current,"available",false) || !JsonHelper.GetBool(current,"enabled",false) ||
            (scope is not null && JsonHelper.GetString(current,"scope_key","")!=scope) ||(action!="connect" && !Actions.Contains(action)))
            throw new ArgumentException("来源账号或连接已变化，请等待重新连接后操作；未执行请求");
        return current;
    }
}
