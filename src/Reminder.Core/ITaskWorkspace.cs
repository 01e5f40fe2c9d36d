/*
 * Defines what a task workspace host exposes: a store, an action queue, snapshot, detail,
 * settings, act, send and control calls, and sound. Default members let implementers override only
 * what they support. Each richer `Send` overload falls back to a simpler one, and the hub members
 * default to an empty object or an `ArgumentException` with a user-facing message.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Reminder.Core;

public interface ITaskWorkspace
{
    Store Store{get;}
    ConcurrentQueue<string> Actions{get;}
    JsonObject Snapshot();
    JsonObject Detail(string id,string?cursor=null);
    JsonObject UpdateSettings(JsonObject values);
    JsonObject Act(string id,string action,int seconds=600);
    Task<JsonObject> Send(string id,string text,CancellationToken token=default);
    // Older embedders compose the base method; unrelated local stores remain local.
    Task<JsonObject> Send(string id,string text,string submissionId,
        CancellationToken token=default)=>Send(id,text,token);
    Task<JsonObject> Send(string id,string text,string submissionId,string repeatOf,
        CancellationToken token=default)=>Send(id,text,submissionId,token);
    /// <summary>
    /// `SendFromPage` drops `context`, then `repeatOf`, then `submissionId`, ending at the
    /// two-argument `Send` unless an implementer overrides a step.
    /// </summary>
    Task<JsonObject> SendFromPage(string id,string text,string submissionId,string repeatOf,
        JsonObject context,CancellationToken token=default)=>Send(id,text,submissionId,repeatOf,token);
    JsonObject Operation(string id)=>new();
    /// <summary>
    /// The pairing and sign-in defaults throw `ArgumentException`, which callers can show as an
    /// input error rather than a crash.
    /// </summary>
    Task<JsonObject> PairHub(string url,string code)=>
        throw new ArgumentException("请在来源电脑上配对");
    JsonObject HubInfo()=>new();
    Task<JsonObject> ProbeHub(string url,string username,string password)=>
        throw new ArgumentException("请打开此客户端的连接设置");
    Task<JsonObject> SignInHub(string url,string username,string password)=>
        throw new ArgumentException("请打开此客户端的连接设置");
    Task<JsonObject> Control(string id,string action,JsonObject body,
        CancellationToken token=default);
    void PlaySound();
}
