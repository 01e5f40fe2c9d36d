/*
 * Reads Codex's local SQLite records without writing to them and turns them into JSON for the
 * reminder. Poll lists recent threads, with each thread's status and any pending question, into a
 * cached task list. Detail pages through a thread's visible items, and ObserveMessage follows a
 * sent message until it gets a reply. Every query goes through Open, on state_5.sqlite (threads)
 * or thread_history_1.sqlite (turns and items) under homePath. The sync lock guards tasks and
 * health. Send and Detail rely on the last successful Poll, so a thread must have been polled
 * before it can be sent to. ViewItem and Waiting are the item decoders that the listing, paging
 * and history views share.
 */
using System.Data.Common; using System.Diagnostics; using System.Text.Json; using System.Text.Json.Nodes; using Microsoft.Data.Sqlite;
namespace Reminder.Core;
public sealed class CodexSource
{
 /// <summary>
 /// sync guards tasks, health and alias reads, because Poll replaces the tasks and health state
 /// while other calls read them. aliases maps a creator account id to a display label. health
 /// starts as unavailable and is updated on each Poll.
 /// </summary>
 private readonly object sync=new(); private readonly string homePath; private readonly JsonObject aliases; private string dataDir; private List<JsonObject> tasks=new(); private readonly JsonObject health=new(){["available"]=false,["mode"]="readonly_compatibility",["label"]="本机只读兼容接入",["status_source"]="本地执行记录",["phone_connected"]=false};
 /// <summary>
 /// The full path, with no trailing separator and upper-cased on Windows where paths ignore case,
 /// is keyed. On Windows, C:\Codex\ and c:\codex then give the same key.
 /// </summary>
 public string SourceKey{get{var normalized=Path.GetFullPath(homePath).TrimEnd(Path.DirectorySeparatorChar);return NativeConversationAccess.Key(OperatingSystem.IsWindows()?normalized.ToUpperInvariant():normalized);}}
 /// <summary>
 /// Queries state_5.sqlite directly rather than the cached task list, so it works before any Poll.
 /// </summary>
 public JsonObject AuthorizationIdentity(string id)
 {
  // Format D is the hyphenated 36-character GUID form, and anything else is rejected before
  // reaching SQL.
  if(!Guid.TryParseExact(id,"D",out _))throw new ArgumentException("会话编号无效");
  using var db=Open("state_5.sqlite");var row=Store.Query(db,"SELECT creator_account_id FROM threads WHERE id=$0 AND archived=0 AND thread_source IN ('user','agent_created_thread','realtime_voice')",id).SingleOrDefault()??throw new KeyNotFoundException();
  // A blank creator is refused, so no account key is formed from an empty id. The alias is read
  // under sync, as in Poll.
  var creator=JsonHelper.GetString(row,"creator_account_id");if(string.IsNullOrWhiteSpace(creator))throw new ArgumentException("来源账号未知，保持只读");string label;lock(sync)label=JsonHelper.GetString(aliases,creator,"来源账号");
  // The account key is built the same way as Poll's account_key, so one creator under two Codex
  // homes gets two different keys.
  return new(){["thread_id"]=id,["source_key"]=SourceKey,["account_key"]=NativeConversationAccess.Key(SourceKey+":"+creator),["account_label"]=label,["identity_kind"]="local_creator_account"};
 }
 /// <summary>
 /// Aliases are read only here, so later edits to codex_source.json need a new instance.
 /// </summary>
 public CodexSource(string dataDir,string? home=null){this.dataDir=dataDir;homePath=home??Paths.CodexHome;aliases=ReadAliases(this.dataDir);Images=new();Queue=new(this.dataDir);}
 public ImageStore Images{get;}public DesktopQueue Queue{get;}
 /// <summary>
 /// A missing file, malformed JSON or a root that is not an object all give an empty map. Other
 /// exception types, such as access denied, propagate out of the constructor.
 /// </summary>
 private static JsonObject ReadAliases(string directory)
 {
  try{return JsonNode.Parse(File.ReadAllText(Path.Combine(directory,"codex_source.json")))as JsonObject??new();}
  catch(Exception error) when(error is IOException or JsonException)
  {return new();}
 }
 /// <summary>
 /// The file is opened read-only with query_only as a second guard against writes. The one-second
 /// default timeout makes a locked database fail fast. A missing file throws SqliteException, which
 /// Poll catches. The caller disposes the connection.
 /// </summary>
 public SqliteConnection Open(string name)
 {
  var b=new SqliteConnectionStringBuilder{DataSource=Path.Combine(homePath,name),Mode=SqliteOpenMode.ReadOnly,DefaultTimeout=1};var c=new SqliteConnection(b.ToString());
  c.Open();Store.Execute(c,"PRAGMA query_only=ON");return c;
 }
 /// <summary>
 /// health is deep-cloned under the lock, so a later Poll cannot change the returned object.
 /// </summary>
 public JsonObject Snapshot(){lock(sync)return new(){["tasks"]=JsonHelper.Array(tasks),["source"]=health.DeepClone()};}
 /// <summary>
 /// These are the item types that Detail pages through, and each has a branch in ViewItem.
 /// </summary>
 private static readonly string[] Visible={"userMessage","agentMessage","commandExecution","mcpToolCall","dynamicToolCall","fileChange","webSearch","plan"};
 /// <summary>
 /// Scans the turn's last 80 relevant items, newest first. Meeting a userMessage first means the
 /// user has spoken since any question, so nothing is pending.
 /// </summary>
 private static JsonObject? Waiting(SqliteConnection db,string thread,string turn)
 {
  // item_json is cut at 100000 characters. A longer item then fails to parse and is skipped by the
  // catch.
  foreach(var row in Store.Query(db,"SELECT item_type,substr(item_json,1,100000) AS item_json,rollout_ordinal FROM thread_items WHERE thread_id=$0 AND turn_id=$1 AND item_type IN ('userMessage','agentMessage','dynamicToolCall','mcpToolCall') ORDER BY rollout_ordinal DESC LIMIT 80",thread,turn))
  {
   if(JsonHelper.GetString(row,"item_type")=="userMessage")return null;
   try{var node=JsonNode.Parse(JsonHelper.GetString(row,"item_json"));var questions=node?["questions"]as JsonArray;var tool=JsonHelper.GetString(node!,"tool",JsonHelper.GetString(node!,"toolName"));
    // For request_user_input, the questions sit under arguments, which may be stored as a JSON
    // string and is then parsed again. A synchronous call that has completed or failed ends the
    // search with nothing pending. Async calls are not judged by their status.
    if(tool.Contains("request_user_input")){var arguments=node?["arguments"]is JsonValue?JsonNode.Parse(JsonHelper.GetString(node!,"arguments")):node!["arguments"];questions=arguments?["questions"]as JsonArray;if(!tool.Contains("async")&&JsonHelper.GetString(node!,"status")is"completed"or"failed")return null;}
    // Only the first question is reported, and its id falls back to the rollout_ordinal. A secret
    // question gets placeholder text and no options.
    if(questions?.FirstOrDefault()is JsonObject q)return new(){["id"]=JsonHelper.GetString(node!,"id",JsonHelper.GetString(row,"rollout_ordinal")),["kind"]="input",["text"]=JsonHelper.GetBool(q,"isSecret")?"[敏感问题，请在 Codex 中回答]":JsonHelper.Clean(JsonHelper.GetString(q,"question",JsonHelper.GetString(q,"title")),600),["options"]=JsonHelper.GetBool(q,"isSecret")?null:q["options"]?.DeepClone()};}catch(JsonException){}
  }
  return null;
 }
 /// <summary>
 /// Only a thread that was in the last Poll and is not waiting can be sent to. The check holds
 /// sync, but the queue call runs outside the lock.
 /// </summary>
 public Task<JsonObject> Send(string id,string text,CancellationToken token=default)
 {lock(sync){var row=tasks.FirstOrDefault(t=>JsonHelper.GetString(t,"id")==id);if(row==null||JsonHelper.GetString(row,"status")=="waiting")throw new ArgumentException("会话不可发送或正在等待结构化回答，请在 Codex 处理");}return Queue.Send(id,text,token);}
 /// <summary>
 /// Returns null for unlisted types, and for agentMessage items whose phase is not empty,
 /// commentary or final. Text fields are clipped per type, to 12000 by default. The id falls back
 /// to the ordinal. Poll passes 0 and an empty turn because it only wants the text.
 /// </summary>
 public static JsonObject? ViewItem(JsonNode item,double ordinal,string turn)
 {
  string Clean(string key,int limit=12000)=>JsonHelper.Clean(JsonHelper.GetString(item,key),limit);
  var kind=JsonHelper.GetString(item,"type");var result=new JsonObject{["id"]=JsonHelper.GetString(item,"id",ordinal.ToString()),["ordinal"]=ordinal,["turn_id"]=turn,["type"]=kind};
  // Text and inputText parts are joined with newlines, and at most 16 localImage paths are kept.
  if(kind=="userMessage"){result["role"]="user";result["text"]=JsonHelper.Clean(string.Join("\n",((item["content"]as JsonArray)??new()).Where(c=>((c!=null)?JsonHelper.GetString(c,"type"):null)is"text"or"inputText").Select(c=>JsonHelper.GetString(c!,"text"))),12000);result["attachments"]=JsonHelper.Array(((item["content"]as JsonArray)??new()).Where(c=>((c!=null)?JsonHelper.GetString(c,"type"):null)=="localImage").Take(16).Select(c=>new JsonObject{["source"]=JsonHelper.GetString(c!,"path"),["alt"]="会话图片附件"}));}
  else if(kind=="agentMessage"&&JsonHelper.GetString(item,"phase")is""or"commentary"or"final"or"final_answer"){result["role"]="assistant";result["text"]=Clean("text");result["phase"]=item["phase"]?.DeepClone();}
  else if(kind=="commandExecution"){result["role"]="tool";result["title"]="终端执行";result["text"]=Clean("command",3000);result["output"]=Clean("aggregatedOutput",10000);result["status"]=Clean("status",60);}
  else if(kind is "mcpToolCall" or "dynamicToolCall"){result["role"]="tool";result["title"]=JsonHelper.Clean(JsonHelper.GetString(item,"tool",JsonHelper.GetString(item,"toolName","工具调用")),180);result["text"]="工具执行记录";result["status"]=Clean("status",60);}
  else if(kind=="fileChange"){result["role"]="tool";result["title"]="文件变更";result["text"]=JsonHelper.Clean(string.Join("\n",((item["changes"]as JsonArray)??new()).Take(30).Select(c=>JsonHelper.GetString(c!,"path"))),6000);result["status"]=Clean("status",60);}
  else if(kind is "webSearch" or "plan"){result["role"]="tool";result["title"]=kind=="plan"?"执行计划":"资料检索";result["text"]=kind=="plan"?Clean("text",2000):Clean("query",600);}
  else return null;
  return result;
 }
 /// <summary>
 /// Reads up to 200 of the most recently updated non-archived threads. On success the list replaces
 /// tasks and that same instance is returned. On SqliteException the old tasks stay, health becomes
 /// unavailable and the method returns null.
 /// </summary>
 public List<JsonObject>? Poll(JsonObject settings)
 {
  try
  {
   using var state=Open("state_5.sqlite");using var db=Open("thread_history_1.sqlite");var source=SourceKey;var list=new List<JsonObject>();
   foreach(var row in Store.Query(state,"SELECT id,title,cwd,updated_at,created_at,creator_account_id FROM threads WHERE archived=0 AND thread_source IN ('user','agent_created_thread','realtime_voice') ORDER BY updated_at DESC LIMIT 200"))
   {
    var id=JsonHelper.GetString(row,"id");var creator=JsonHelper.GetString(row,"creator_account_id");var turn=Store.Query(db,"SELECT turn_id,status,started_at FROM thread_turns WHERE thread_id=$0 ORDER BY rollout_ordinal DESC LIMIT 1",id).FirstOrDefault();
    // ASC picks the earliest item of the type and DESC the latest. Its ViewItem text is clipped to
    // 300 characters, and unparseable JSON gives an empty string.
    string Text(string type,string order){var item=Store.Query(db,$"SELECT item_json FROM thread_items WHERE thread_id=$0 AND item_type=$1 ORDER BY rollout_ordinal {order} LIMIT 1",id,type).FirstOrDefault();try{return JsonHelper.Clean(item!=null&&JsonNode.Parse(JsonHelper.GetString(item,"item_json"))is{} node?JsonHelper.GetString(ViewItem(node,0,""),"text"):"",300);}catch(JsonException){return "";}}
    var turnId=JsonHelper.GetString(turn,"turn_id");var waiting=JsonHelper.GetString(turn,"status")=="inProgress"?Waiting(db,id,turnId):null;var brief=Text("userMessage","ASC");string account;lock(sync)account=JsonHelper.GetString(aliases,creator,JsonHelper.GetString(settings,"account_label"));
    // An empty title falls back to the brief. project is the last cwd segment, so C:\work\orders\
    // gives orders. inProgress becomes waiting if a question is pending, else running. completed,
    // failed and interrupted pass through, and anything else, including no turn, becomes unknown.
    list.Add(new(){["id"]=id,["title"]=JsonHelper.Clean(JsonHelper.GetString(row,"title")is{Length:>0}title?title:brief,160),["machine"]=JsonHelper.GetString(settings,"machine_name"),["account"]=account,["source_key"]=source,["account_key"]=creator==""?"":NativeConversationAccess.Key(source+":"+creator),["project"]=JsonHelper.Clean(JsonHelper.GetString(row,"cwd").Replace('\\','/').TrimEnd('/').Split('/').Last(),120),["brief"]=brief,["preview"]=Text("agentMessage","DESC"),
     ["status"]=JsonHelper.GetString(turn,"status")switch{"inProgress"=>waiting==null?"running":"waiting",var s when s is"completed"or"failed"or"interrupted"=>s,_=>"unknown"},["turn_id"]=turnId,["started_at"]=JsonHelper.GetNumber(turn,"started_at",JsonHelper.GetNumber(row,"created_at")),["updated_at"]=JsonHelper.GetNumber(row,"updated_at"),["waiting"]=waiting,["capabilities"]=new JsonObject{["send"]=Queue.CanSend(id)}});
   }
   // The whole list is swapped under sync, so readers see either the old poll or the new one,
   // never a half-built list.
   lock(sync){tasks=list;health["available"]=true;health["last_sync_at"]=JsonHelper.Now;health.Remove("reason");}
   return list;
  }
  catch(SqliteException){lock(sync){health["available"]=false;health["reason"]=File.Exists(Path.Combine(homePath,"state_5.sqlite"))&&File.Exists(Path.Combine(homePath,"thread_history_1.sqlite"))?"Codex 本地记录暂不可读":"未找到 Codex 本地记录";}return null;}
 }
 /// <summary>
 /// cursor is a rollout_ordinal, and only items strictly below it are read. Without a cursor,
 /// paging starts from the newest item.
 /// </summary>
 public JsonObject Detail(string id,string? cursor=null)
 {
  if(!Guid.TryParseExact(id,"D",out _))throw new ArgumentException("会话编号无效");long below=long.MaxValue;if(cursor!=null&&!long.TryParse(cursor,out below))throw new ArgumentException("无效的分页位置");
  string cwd;using(var state=Open("state_5.sqlite"))cwd=JsonHelper.GetString(Store.Query(state,"SELECT cwd FROM threads WHERE id=$0 AND archived=0 AND thread_source IN ('user','agent_created_thread','realtime_voice')",id).SingleOrDefault()??throw new KeyNotFoundException(),"cwd");
  // A 61st row shows that older items remain.
  using var db=Open("thread_history_1.sqlite");var rows=Store.Query(db,$"SELECT turn_id,item_json,rollout_ordinal FROM thread_items WHERE thread_id=$0 AND item_type IN ('{string.Join("','",Visible)}') AND rollout_ordinal<$1 ORDER BY rollout_ordinal DESC LIMIT 61",id,below);var items=new JsonArray();
  // Items that fail to parse or that ViewItem rejects are dropped. A page can therefore hold fewer
  // than 60 items and still have a next page.
  foreach(var row in rows.Take(60).Reverse())
  {try{if(JsonNode.Parse(JsonHelper.GetString(row,"item_json"))is{} node&&ViewItem(node,JsonHelper.GetNumber(row,"rollout_ordinal"),JsonHelper.GetString(row,"turn_id"))is{} item){RichContent.Decorate(item,Images,cwd);items.Add(item);}}catch(JsonException){}}
  JsonNode? task;lock(sync)task=tasks.FirstOrDefault(t=>JsonHelper.GetString(t,"id")==id)?.DeepClone();
  // The cursor is the oldest row shown. With rows 100 down to 40, the page shows 41 to 100 and the
  // next call reads below 41. task is null if the last Poll did not list the thread.
  return new(){["task"]=task,["items"]=items,["next_cursor"]=rows.Count>60?JsonHelper.GetString(rows[59],"rollout_ordinal"):null};
 }
 /// <summary>
 /// Returns the thread's highest ordinal, or 0 when it has no items. ObserveMessage only considers
 /// user messages after this baseline.
 /// </summary>
 public long MessageBaseline(string thread)
 {
  if(!Guid.TryParseExact(thread,"D",out _))throw new ArgumentException("无效的原会话 ID");
  using var db=Open("thread_history_1.sqlite");return(long)JsonHelper.GetNumber(Store.Query(db,"SELECT coalesce(max(rollout_ordinal),0) AS ordinal FROM thread_items WHERE thread_id=$0",thread)[0],"ordinal");
 }
 /// <summary>
 /// An empty result means no match has appeared yet. Otherwise the status is unknown (with a note),
 /// received, turn_failed, interrupted, answered or completed_no_reply.
 /// </summary>
 public JsonObject ObserveMessage(JsonObject record,double now)
 {
  var thread=JsonHelper.GetString(record,"thread_id");if(!Guid.TryParseExact(thread,"D",out _))throw new ArgumentException();using var db=Open("thread_history_1.sqlite");
  var rows=Store.Query(db,"SELECT item_id,turn_id,rollout_ordinal,item_json FROM thread_items WHERE thread_id=$0 AND rollout_ordinal>$1 AND item_type='userMessage' ORDER BY rollout_ordinal LIMIT 201",thread,JsonHelper.GetNumber(record,"baseline_ordinal"));
  if(rows.Count>200)return new(){["status"]="unknown",["note"]="原会话新消息较多，请人工核对本次发送归属"};
  // A message matches when its joined text parts, with CRLF turned into LF, equal the record's
  // text exactly and, if the record has an item_id, the ids agree. Malformed item_json throws out
  // of the method.
  var matches=rows.Where(row=>string.Join("\n",((JsonNode.Parse(JsonHelper.GetString(row,"item_json"))!["content"]as JsonArray)??new()).Where(c=>JsonHelper.GetString(c!,"type")is"text"or"inputText").Select(c=>JsonHelper.GetString(c!,"text"))).Replace("\r\n","\n")==JsonHelper.GetString(record,"text")&&(JsonHelper.GetString(record,"item_id")==""||JsonHelper.GetString(record,"item_id")==JsonHelper.GetString(row,"item_id"))).ToArray();
  if(matches.Length==0)return new();if(matches.Length!=1)return new(){["status"]="unknown",["note"]="发现多条相同消息，无法唯一对应本次发送；请在 Codex 核对"};
  var selected=matches[0];var turn=JsonHelper.GetString(selected,"turn_id");var ordinal=JsonHelper.GetNumber(selected,"rollout_ordinal");var result=new JsonObject{["status"]="received",["turn_id"]=turn,["item_id"]=JsonHelper.GetString(selected,"item_id"),["user_ordinal"]=ordinal};
  if(!Guid.TryParseExact(JsonHelper.GetString(record,"queued_message_id"),"D",out _)){result["status"]="unknown";result["note"]="原会话出现匹配消息，但本次入队回执缺失；请核对，暂不判定发送成功";return result;}
  // A reply can be attributed only when this user message is the only one in its turn.
  if(JsonHelper.GetNumber(Store.Query(db,"SELECT count(*) AS n FROM thread_items WHERE thread_id=$0 AND turn_id=$1 AND item_type='userMessage'",thread,turn)[0],"n")!=1){result["status"]="unknown";result["note"]="同一轮次包含其他用户消息，需核对回复归属";return result;}
  // With no turn row, or a turn still running, the status stays received.
  var outcome=Store.Query(db,"SELECT status,completed_at FROM thread_turns WHERE thread_id=$0 AND turn_id=$1",thread,turn).FirstOrDefault();if(outcome==null)return result;
  if(JsonHelper.GetString(outcome,"status")is"failed"or"interrupted"){result["status"]=JsonHelper.GetString(outcome,"status")=="failed"?"turn_failed":"interrupted";return result;}
  if(JsonHelper.GetString(outcome,"status")!="completed")return result;
  // The newest final answer after the user message, if its text is not blank, gives a
  // 360-character preview.
  foreach(var row in Store.Query(db,"SELECT item_json FROM thread_items WHERE thread_id=$0 AND turn_id=$1 AND rollout_ordinal>$2 AND item_type='agentMessage' ORDER BY rollout_ordinal DESC",thread,turn,ordinal))
  {
   var item=JsonNode.Parse(JsonHelper.GetString(row,"item_json"))!;if(JsonHelper.GetString(item,"phase")is"final"or"final_answer"&&!string.IsNullOrWhiteSpace(JsonHelper.GetString(item,"text"))){result["status"]="answered";result["reply_preview"]=JsonHelper.Clean(JsonHelper.GetString(item,"text"),360);return result;}
  }
  // Needs a nonzero completed_at that is at least 3 behind now. With completed_at 1000, now 1002
  // stays received and now 1003 gives completed_no_reply.
  if(JsonHelper.GetNumber(outcome,"completed_at")>0&&now-JsonHelper.GetNumber(outcome,"completed_at")>=3)result["status"]="completed_no_reply";
  return result;
 }
 /// <summary>
 /// Takes turns completed since the since value, turns still in progress and the latest turn. The
 /// id comes from context unvalidated. Unlike Poll, it looks for a pending question whatever the
 /// latest turn's status.
 /// </summary>
 public JsonObject ReminderHistory(JsonObject context,double since)
 {
  using var db=Open("thread_history_1.sqlite");var thread=JsonHelper.GetString(context,"id");var latest=Store.Query(db,"SELECT turn_id FROM thread_turns WHERE thread_id=$0 ORDER BY rollout_ordinal DESC LIMIT 1",thread).FirstOrDefault();
  var turns=Store.Query(db,"SELECT turn_id,status,started_at,completed_at FROM thread_turns WHERE thread_id=$0 AND (completed_at>=$1 OR status='inProgress' OR turn_id=$2) ORDER BY rollout_ordinal",thread,since,JsonHelper.GetString(latest!,"turn_id"));
  var result=new JsonObject{["thread_id"]=thread,["turns"]=new JsonArray(turns.Select(t=>(JsonNode)new JsonObject{["turn_id"]=JsonHelper.GetString(t,"turn_id"),["status"]=JsonHelper.GetString(t,"status"),["started_at"]=JsonHelper.GetNumber(t,"started_at"),["ended_at"]=JsonHelper.GetNumber(t,"completed_at")}).ToArray()),["requests"]=new JsonArray()};var waiting=latest==null?null:Waiting(db,thread,JsonHelper.GetString(latest,"turn_id"));if(waiting!=null)result["requests"]!.AsArray().Add(new JsonObject{["request_key"]="history:"+JsonHelper.GetString(waiting,"id"),["turn_id"]=JsonHelper.GetString(latest!,"turn_id"),["item_id"]=JsonHelper.GetString(waiting,"id"),["kind"]="input",["text"]=JsonHelper.GetString(waiting,"text")});return result;
 }
}
