/*
 * Stores reminder events, settings, delivery logs, hook receipts, tool completions, session
 * resumes, outbound desktop messages and native reminder scopes in one SQLite database. Each
 * event's status moves from active to resolved or acknowledged. Every public operation takes the
 * Sync lock and opens its own short-lived connection, and multi-step changes run inside a
 * transaction so they commit together. Ingest, Resume, Observe and ObserveReminder decide whether
 * an incoming signal creates, supersedes, merges or closes events. ClaimRouted is then polled to
 * pick the active events that are due and to move their schedules forward. All times come from the
 * injected clock, which defaults to JsonHelper.Now.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
namespace Reminder.Core;
/// <summary>
/// The sealed store owns one database path. Callers hold no connection of their own; each method
/// opens, uses and disposes one.
/// </summary>
public sealed class Store
{
  public string DatabasePath { get; }
  /// <summary>
  /// A new object is built on every access, so callers may change it freely. It seeds missing
  /// settings rows and is also the whitelist of keys that UpdateSettings accepts. The interval,
  /// escalation and auto_idle numbers are added directly to clock values elsewhere in this class.
  /// </summary>
  public static JsonObject Defaults => new() {
    ["updates_download_enabled"] = true,["updates_install_enabled"] = true,["input_interval"]=60,["complete_interval"]=180,["sound_enabled"]=true,["desktop_enabled"]=true,["machine_name"]=Environment.MachineName,["account_label"]="账号 A",
    ["presence_mode"]="attended", ["input_escalation"]=120, ["complete_escalation"]=300, ["phone_interval"]=60, ["auto_idle"]=300 };
  /// <summary>
  /// Guards every database access in this instance. It is public, so outside code can serialise
  /// with it. Monitor locks are reentrant, which matters because UpdateSettings, Snapshot and
  /// ReserveMessage call other locking methods while they already hold it.
  /// </summary>
  public readonly object Sync = new();
  /// <summary>
  /// Supplies the current time as a double. Every timestamp written by this class comes from here,
  /// so a test can drive scheduling by passing its own function.
  /// </summary>
  private readonly Func<double> clock;
  public Store(string path, Func<double>? clock = null) {
    DatabasePath = path; this.clock = clock ?? (() => JsonHelper.Now);
    // GetFullPath lets a bare file name still yield a containing directory to create.
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    using var db = Open();
    // The whole script runs as one command on every construction. Its statements therefore have to
    // succeed against a database that already holds the tables.
    using var schema = typeof(Store).Assembly.GetManifestResourceStream("Reminder.Core.schema.sql")!; Execute(db, new StreamReader(schema).ReadToEnd());
    // Reads the existing column names of events, so that each later ALTER runs only for a column
    // that is absent.
    var eventColumns = Query(db, "PRAGMA table_info(events)").Select(r=>JsonHelper.GetString(r,"name")).ToHashSet();
    // The names and types are fixed literals interpolated into ALTER TABLE. SQLite requires a
    // default for a NOT NULL column added to a table that may already have rows, which is why
    // those columns carry one.
    foreach (var (name,sql) in new Dictionary<string,string>{["route_stage"]="TEXT NOT NULL DEFAULT 'desktop'",["route_started_at"]="REAL",["phone_quiet_at"]="REAL",["phone_next_at"]="REAL",["origin"]="TEXT NOT NULL DEFAULT 'unspecified'",["receipt_id"]="TEXT"})
      if (!eventColumns.Contains(name)) Execute(db, $"ALTER TABLE events ADD COLUMN {name} {sql}");
    // INSERT OR IGNORE keeps any value already stored. Values are kept as JSON text: true becomes
    // true, 60 becomes 60 and a label becomes a quoted string. Settings parses them back.
    foreach (var (key,value) in Defaults) Execute(db,"INSERT OR IGNORE INTO settings VALUES ($0,$1)",key,value.ToJsonString(JsonHelper.Options));
    if (!Query(db,"PRAGMA table_info(desktop_messages)").Any(r=>JsonHelper.GetString(r,"name")=="transport")) Execute(db,"ALTER TABLE desktop_messages ADD COLUMN transport TEXT NOT NULL DEFAULT 'queue'");
    // The table info is re-read here so that the transport column added just above is included.
    var columns = Query(db,"PRAGMA table_info(desktop_messages)").Select(r=>JsonHelper.GetString(r,"name")).ToHashSet();
    foreach (var column in new[]{"source_key","account_key"}) if(!columns.Contains(column)) Execute(db,$"ALTER TABLE desktop_messages ADD COLUMN {column} TEXT NOT NULL DEFAULT ''");
  }
  /// <summary>
  /// Each call returns a new open connection that the caller must dispose. DefaultTimeout of 5
  /// gives each command a 5-second wait.
  /// </summary>
  private SqliteConnection Open() { var conn=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DatabasePath,DefaultTimeout=5}.ToString()); conn.Open(); return conn; }
  /// <summary>
  /// Returns the affected row count. Resume passes this count back to its caller.
  /// </summary>
  public static int Execute(SqliteConnection db,string sql,params object?[] args){using var cmd=Command(db,sql,args);return cmd.ExecuteNonQuery();}
  /// <summary>
  /// Arguments bind positionally as $0, $1 and so on, and null becomes DBNull. A placeholder may
  /// appear several times in one statement, as $15 does in Ingest.
  /// </summary>
  private static SqliteCommand Command(SqliteConnection db,string sql,params object?[] args){var cmd=db.CreateCommand();cmd.CommandText=sql;for(int i=0;i<args.Length;i++)cmd.Parameters.AddWithValue("$"+i,args[i]??DBNull.Value);return cmd;}
  /// <summary>
  /// Turns each row into a JsonObject keyed by column name. NULL becomes a JSON null, and any other
  /// value is serialised with JsonHelper.Options. Callers then read fields through JsonHelper
  /// getters.
  /// </summary>
  public static List<JsonObject> Query(SqliteConnection db,string sql,params object?[] args){using var cmd=Command(db,sql,args);using var reader=cmd.ExecuteReader();var rows=new List<JsonObject>();while(reader.Read()){var row=new JsonObject();for(int i=0;i<reader.FieldCount;i++)row[reader.GetName(i)]=reader.IsDBNull(i)?null:JsonSerializer.SerializeToNode(reader.GetValue(i),JsonHelper.Options);rows.Add(row);}return rows;}
  /// <summary>
  /// Parses every stored value back into a JsonNode, including rows whose key is not in Defaults.
  /// </summary>
  public JsonObject Settings(){lock(Sync){using var db=Open();var o=new JsonObject();foreach(var r in Query(db,"SELECT * FROM settings"))o[JsonHelper.GetString(r,"key")]=JsonNode.Parse(JsonHelper.GetString(r,"value"));return o;}}
  /// <summary>
  /// Uses SQLite's online backup to copy the live database into the target file while holding the
  /// lock.
  /// </summary>
  public void Backup(string path){lock(Sync){Directory.CreateDirectory(Path.GetDirectoryName(path)!);using var source=Open();using var target=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=path}.ToString());target.Open();source.BackupDatabase(target);}}
  /// <summary>
  /// Only an active event changes. Acknowledged or already-resolved events keep their state, and an
  /// unknown id changes nothing.
  /// </summary>
  public void ResolveMirror(string id){lock(Sync){using var db=Open();Execute(db,"UPDATE events SET status='resolved',resolved_reason='来源电脑已结束该事项',updated_at=$0 WHERE id=$1 AND status='active'",clock(),id);}}
  /// <summary>
  /// Sets the route start and the snooze on an active event. ClaimRouted skips the event until
  /// snoozed_until has passed and measures escalation from started.
  /// </summary>
  public void InitialMirrorSchedule(string id,double started,double snoozed){lock(Sync){using var db=Open();Execute(db,"UPDATE events SET route_started_at=$0,snoozed_until=$1 WHERE id=$2 AND status='active'",started,snoozed,id);}}

  /// <summary>
  /// Validates every key before anything is written, so one bad entry leaves the database
  /// untouched. Returns all settings with the new values merged in.
  /// </summary>
  public JsonObject UpdateSettings(JsonObject values){
    lock(Sync){ var defaults=Defaults;
      // A key outside Defaults is rejected. Defaults is therefore the complete list of settable
      // keys.
      foreach(var (k,v) in values){ if(!defaults.ContainsKey(k))throw new ArgumentException("包含不支持的设置");
        // Each interval, escalation and auto_idle value must read as an int from 5 to 86400
        // inclusive. For example, 4 and 90000 both throw.
        if((k.EndsWith("_interval")||k.EndsWith("_escalation")||k=="auto_idle")&&(v is not JsonValue j||!j.TryGetValue<int>(out var n)||n<5||n>86400))throw new ArgumentException("提醒间隔应为 5 到 86400 秒");
        // The flag is only type-checked. Its parsed value is not used.
        if(k.EndsWith("_enabled")&&(v is not JsonValue b||!b.TryGetValue<bool>(out var checkedFlag)))throw new ArgumentException("开关应为布尔值");
        // Labels must be 1 to 80 characters and not only whitespace.
        if((k=="machine_name"||k=="account_label")&&(v is not JsonValue txt||!txt.TryGetValue<string>(out var t)||string.IsNullOrWhiteSpace(t)||t.Length>80))throw new ArgumentException("标签应为 1 到 80 个字符");
        // ToString on a string JsonValue gives the raw text, so the comparison sees attended
        // rather than a quoted form.
        if(k=="presence_mode"&&v?.ToString() is not ("attended" or "away" or "auto"))throw new ArgumentException("无效的值守模式");
      }
      // A single now is taken so that every row rewritten in this call shares the same reference
      // time.
      using var db=Open();using var transaction=db.BeginTransaction();var now=clock();
      // Read through a separate connection before any write, then patched in memory below. Current
      // therefore reflects the new values without a re-read inside the transaction.
      var current=Settings();
      // DeepClone is needed because a JsonNode can have only one parent, and v still belongs to
      // values.
      foreach(var (k,v) in values){Execute(db,"UPDATE settings SET value=$0 WHERE key=$1",v.ToJsonString(JsonHelper.Options),k);current[k]=v.DeepClone();}
      // Switching to attended sends every active event back to the desktop stage and clears its
      // phone schedule. Both the route start and the next desktop time become the later of now and
      // the snooze end. For example, with now 1000 and snoozed_until 1300, both become 1300.
      if(JsonHelper.GetString(values,"presence_mode")=="attended")Execute(db,"UPDATE events SET route_stage='desktop',route_started_at=max($0,coalesce(snoozed_until,0)),phone_next_at=NULL,next_at=max($0,coalesce(snoozed_until,0)) WHERE status='active'",now);
      // Runs after the attended reset, so when both apply this next_at wins. For each active
      // event, next_at becomes the largest of the snooze end, and last reminder plus the new
      // interval (or now if the event was never reminded), but never earlier than now. For
      // example, with now 1000, last 950 and a 120-second interval, next_at becomes 1070.
      if(values.ContainsKey("input_interval")||values.ContainsKey("complete_interval"))foreach(var row in Query(db,"SELECT * FROM events WHERE status='active'"))Execute(db,"UPDATE events SET next_at=$0 WHERE id=$1",Math.Max(JsonHelper.GetNumber(row,"snoozed_until"),row["last_reminded_at"]==null?now:Math.Max(now,JsonHelper.GetNumber(row,"last_reminded_at")+Interval(row,current))),JsonHelper.GetString(row,"id"));
      transaction.Commit();return current;
    }
  }

  /// <summary>
  /// Demo events always repeat every 5. Complete events use complete_interval, and both input and
  /// approval use input_interval.
  /// </summary>
  public static double Interval(JsonNode e,JsonNode settings)=>JsonHelper.GetString(e,"source")=="demo"?5:JsonHelper.GetNumber(settings,JsonHelper.GetString(e,"kind")=="complete"?"complete_interval":"input_interval");

  /// <summary>
  /// Validates the signal and derives a deduplication key. An already-known key returns the stored
  /// row. Otherwise the rules below fix the initial status, close events this one supersedes, and
  /// insert the row.
  /// </summary>
  public JsonObject Ingest(JsonObject p){
    lock(Sync){
      // Observed is the time of receipt. It bounds occurred_at and stamps created_at and
      // updated_at.
      var observed=clock();var settings=Settings();
      var kind=JsonHelper.GetString(p,"kind");
      // Runs before any GetNumber on occurred_at, so a non-numeric time fails with its own
      // message.
      ValidateTime(p);
      if(kind is not ("complete" or "input" or "approval"))throw new ArgumentException("无效的事件类型");
      // Machine and account fall back to the configured labels and are clipped to 80 characters.
      var machine=JsonHelper.Clean(JsonHelper.GetString(p,"machine",JsonHelper.GetString(settings,"machine_name")),80);var account=JsonHelper.Clean(JsonHelper.GetString(p,"account",JsonHelper.GetString(settings,"account_label")),80);
      var session=JsonHelper.Clean(JsonHelper.GetString(p,"session_id"),180);
      var turn=JsonHelper.Clean(JsonHelper.GetString(p,"turn_id"),180);var tool=JsonHelper.Clean(JsonHelper.GetString(p,"tool_id"),180);
      var toolName=JsonHelper.Clean(JsonHelper.GetString(p,"tool_name"),180);
      var source=JsonHelper.GetString(p,"source","codex");var occurred=JsonHelper.GetNumber(p,"occurred_at",observed);
      // Occurred may lead the clock by up to 60. For example, with observed at 1000, 1060 passes
      // and 1061 throws.
      if(session==""||turn==""||source is not ("codex" or "demo" or "manual")||occurred<=0||occurred>observed+60)throw new ArgumentException("无效的事件身份或时间");
      // A SHA-256 hex digest over machine, account, session, turn, kind, tool and occurrence_id.
      // The same inputs always map to the same row, and occurrence_id lets a caller separate
      // otherwise identical signals.
      var key=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonHelper.PythonArray(machine,account,session,turn,kind,tool,JsonHelper.GetString(p,"occurrence_id")))));
      using var db=Open();
      using var transaction=db.BeginTransaction();
      // Any status counts, so a resolved or acknowledged duplicate is returned as it is rather
      // than being revived.
      var existing=Query(db,"SELECT * FROM events WHERE event_key=$0",key).FirstOrDefault();
      if(existing!=null){
        // A hook delivery with a receipt id attaches that receipt to the existing event and widens
        // its origin. codex_history becomes codex_history+hook, unspecified becomes codex_hook,
        // and any other origin is kept.
        if(JsonHelper.GetString(p,"origin")=="codex_hook"&&JsonHelper.GetString(p,"receipt_id")!="")Execute(db,"UPDATE events SET receipt_id=$0,origin=$1 WHERE id=$2",JsonHelper.GetString(p,"receipt_id"),JsonHelper.GetString(existing,"origin")=="codex_history"?"codex_history+hook":JsonHelper.GetString(existing,"origin")=="unspecified"?"codex_hook":JsonHelper.GetString(existing,"origin"),JsonHelper.GetString(existing,"id"));
        transaction.Commit();
        return Query(db,"SELECT * FROM events WHERE id=$0",JsonHelper.GetString(existing,"id"))[0];
      }
      // The same composite key that Resume writes into the sessions table.
      var sessionKey=JsonHelper.PythonArray(machine,account,session);
      var resumedSession=Query(db,"SELECT resumed_at FROM sessions WHERE session_key=$0",sessionKey).FirstOrDefault();
      // A session resumed at or after the event's own time makes the event obsolete from the
      // start. With resumed_at 500, an event at 480 is stored resolved, while one at 520 stays
      // active.
      var status=resumedSession!=null && occurred<=JsonHelper.GetNumber(resumedSession,"resumed_at")?"resolved":"active";
      string? resolvedReason=status=="resolved"?"任务已继续":null;
      // A tool completion recorded at or after the request means it was already answered. The
      // match uses tool_id, or tool_name when the stored completion has no id.
      if((kind is "input" or "approval")&&Query(db,"SELECT completed_at FROM tool_completions WHERE session_key=$0 AND turn_id=$1 AND ((tool_id<>'' AND tool_id=$2) OR (tool_id='' AND tool_name=$3)) AND completed_at>=$4",sessionKey,turn,tool,toolName,occurred).Count>0){
        status="resolved";resolvedReason="对应操作已经结束";
      }
      // A new open question in a turn resolves that turn's active completion notice, because the
      // turn is still waiting.
      if(kind=="input"&&status=="active")Execute(db,"UPDATE events SET status='resolved',resolved_reason='同轮仍有问题等待回答',updated_at=$0 WHERE machine=$1 AND account=$2 AND session_id=$3 AND turn_id=$4 AND kind='complete' AND status='active'",observed,machine,account,session,turn);
      if(kind=="complete"){
        // This and the next line make the rule symmetric. A completion that arrives while its turn
        // still has an active question is stored already resolved.
        bool questionPending=Query(db,"SELECT id FROM events WHERE machine=$0 AND account=$1 AND session_id=$2 AND turn_id=$3 AND kind='input' AND status='active'",machine,account,session,turn).Count>0;
        if(questionPending){status="resolved";resolvedReason="同轮仍有问题等待回答";}
        // Finishing a turn resolves approvals in the whole session up to this completion's time,
        // in any turn.
        Execute(db,"UPDATE events SET status='resolved',resolved_reason='本轮已结束',updated_at=$0 WHERE machine=$1 AND account=$2 AND session_id=$3 AND kind='approval' AND status='active' AND occurred_at<=$4",observed,machine,account,session,occurred);
      }
      if(status=="active"){
        // Only a still-active event supersedes older active events of other turns in the session,
        // of any kind.
        Execute(db,"UPDATE events SET status='resolved',resolved_reason='已被后续任务状态替代',updated_at=$0 WHERE machine=$1 AND account=$2 AND session_id=$3 AND turn_id<>$4 AND status='active' AND occurred_at<=$5",observed,machine,account,session,turn,occurred);
        // Any event from another turn with a later time, whatever its status, makes this one
        // stale. For example, turn B at 100 arriving after turn A at 200 is stored resolved.
        if(Query(db,"SELECT id FROM events WHERE machine=$0 AND account=$1 AND session_id=$2 AND turn_id<>$3 AND occurred_at>$4",machine,account,session,turn,occurred).Count>0){
          status="resolved";resolvedReason="已有更新的任务状态";
        }
      }
      // A 32-character hex GUID with no hyphens.
      var id=Guid.NewGuid().ToString("N");
      // $15 fills created_at, updated_at and next_at, so an active event is due on the next
      // ClaimRouted pass. Project, title and message fall back to defaults and are clipped to 120,
      // 160 and 600. Demo events default their origin to simulation.
      Execute(db,"INSERT INTO events (id,event_key,machine,account,session_id,turn_id,tool_id,tool_name,project,kind,title,message,source,status,occurred_at,created_at,updated_at,next_at,resolved_reason,origin,receipt_id) VALUES ($0,$1,$2,$3,$4,$5,$6,$7,$8,$9,$10,$11,$12,$13,$14,$15,$15,$15,$16,$17,$18)",id,key,machine,account,session,turn,tool,toolName,JsonHelper.Clean(JsonHelper.GetString(p,"project","未命名项目"),120),kind,JsonHelper.Clean(JsonHelper.GetString(p,"title",kind=="complete"?"本轮已结束，结果待查看":"Codex 等待你处理"),160),JsonHelper.Clean(JsonHelper.GetString(p,"message"),600),source,status,occurred,observed,resolvedReason,JsonHelper.GetString(p,"origin",source=="demo"?"simulation":"unspecified"),JsonHelper.GetString(p,"receipt_id"));
      transaction.Commit();
      return Query(db,"SELECT * FROM events WHERE id=$0",id)[0];
    }
  }
  /// <summary>
  /// Has two modes and returns the number of events resolved. By default it records the session
  /// resume time and resolves every active event of the session that occurred at or before it. With
  /// toolOnly it records a tool completion and resolves only the matching input or approval events
  /// of that turn.
  /// </summary>
  public int Resume(JsonObject p,bool toolOnly=false){
    lock(Sync){
      ValidateTime(p);
      var settings=Settings();var machine=JsonHelper.GetString(p,"machine",JsonHelper.GetString(settings,"machine_name"));
      var account=JsonHelper.GetString(p,"account",JsonHelper.GetString(settings,"account_label"));var session=JsonHelper.GetString(p,"session_id");
      // A missing occurred_at means the resume happened now.
      var occurred=JsonHelper.GetNumber(p,"occurred_at",clock());var now=clock();
      // Uses the same 60-second future tolerance as Ingest.
      if(session==""||occurred<=0||occurred>now+60)throw new ArgumentException("无效的继续事件");
      using var db=Open();
      using var transaction=db.BeginTransaction();
      var sessionKey=JsonHelper.PythonArray(machine,account,session);
      var sql="UPDATE events SET status='resolved',resolved_reason='任务已继续',updated_at=$0 WHERE machine=$1 AND account=$2 AND session_id=$3 AND status='active' AND occurred_at<=$4";
      var values=new List<object?>{now,machine,account,session,occurred};
      if(toolOnly){
        var turn=JsonHelper.GetString(p,"turn_id");var tool=JsonHelper.GetString(p,"tool_id");var name=JsonHelper.GetString(p,"tool_name");
        // && binds tighter than ||, so this exits when the turn is empty or when both tool id and
        // name are empty. The transaction is discarded without writes.
        if(turn==""||tool==""&&name=="")return 0;
        // The upsert keeps the latest completion time for the same key. Ingest checks this table,
        // so a request that arrives later is born resolved.
        Execute(db,"INSERT INTO tool_completions VALUES ($0,$1,$2,$3,$4,$5) ON CONFLICT(completion_key) DO UPDATE SET completed_at=max(completed_at,excluded.completed_at)",JsonHelper.PythonArray(machine,account,session,turn,tool,name),sessionKey,turn,tool,name,occurred);
        // Keeps only the 5000 most recent completions.
        Execute(db,"DELETE FROM tool_completions WHERE completion_key NOT IN (SELECT completion_key FROM tool_completions ORDER BY completed_at DESC LIMIT 5000)");
        // Extends the shared UPDATE with $5 to $7. A stored tool_id must match exactly, and events
        // without an id match by name.
        sql+=" AND turn_id=$5 AND kind IN ('input','approval') AND ((tool_id<>'' AND tool_id=$6) OR (tool_id='' AND tool_name=$7))";values.AddRange([turn,tool,name]);
        // When more than one active no-id event in the turn shares this name, the name alone
        // cannot tell which was answered. The extra condition then limits the update to events
        // that have a tool_id. For example, two pending no-id requests with the same name both
        // stay active.
        if(Query(db,"SELECT id FROM events WHERE machine=$0 AND account=$1 AND session_id=$2 AND turn_id=$3 AND status='active' AND tool_id='' AND tool_name=$4 AND occurred_at<=$5",machine,account,session,turn,name,occurred).Count>1)sql+=" AND tool_id<>''";
      }else Execute(db,"INSERT INTO sessions VALUES ($0,$1) ON CONFLICT(session_key) DO UPDATE SET resumed_at=max(resumed_at,excluded.resumed_at)",sessionKey,occurred);
      // Values line up with the placeholders assembled above, whichever branch ran.
      int changed=Execute(db,sql,values.ToArray());
      transaction.Commit();return changed;
    }
  }
  /// <summary>
  /// Checks occurred_at only when the key is present. It must then be a JSON number with a finite
  /// value, and null is rejected.
  /// </summary>
  private static void ValidateTime(JsonObject payload){if(payload.ContainsKey("occurred_at")&&(payload["occurred_at"]==null||payload["occurred_at"]!.GetValueKind()!=JsonValueKind.Number||!double.IsFinite(JsonHelper.GetNumber(payload,"occurred_at"))))throw new ArgumentException("事件时间应为有效数字");}
  /// <summary>
  /// Accepts ack, or snooze for 5 to 86400. Validation happens before the lock. An unknown id
  /// throws KeyNotFoundException, and an event that is not active is returned unchanged.
  /// </summary>
  public JsonObject Action(string id,string action,int seconds=600){
    if(action is not ("ack" or "snooze")||(action=="snooze"&&(seconds<5||seconds>86400)))throw new ArgumentException("无效的提醒操作");
    lock(Sync){
    using var db=Open();
    var current=Query(db,"SELECT * FROM events WHERE id=$0",id).FirstOrDefault()??throw new KeyNotFoundException();
    var now=clock();
    // A snooze sets the desktop time, phone time and route start all to now plus the snooze.
    // Escalation therefore restarts when the snooze ends. For example, with now 1000 and 600, all
    // three become 1600.
    if(JsonHelper.GetString(current,"status")=="active"){
      if(action=="ack")Execute(db,"UPDATE events SET status='acknowledged',acknowledged_at=$0,updated_at=$0 WHERE id=$1",now,id);
      else Execute(db,"UPDATE events SET snoozed_until=$0,next_at=$0,phone_next_at=$0,route_started_at=$0,updated_at=$1 WHERE id=$2",now+seconds,now,id);
    }
    return Query(db,"SELECT * FROM events WHERE id=$0",id)[0];
    }
  }

  /// <summary>
  /// Returns every active event first: input, then approval, then others, newest first within each
  /// group. After them come up to 100 inactive events by last update, plus settings, the clock time
  /// and the 30 latest deliveries.
  /// </summary>
  public JsonObject Snapshot(){
    lock(Sync){
    using var db=Open();
    var rows=Query(db,"SELECT * FROM events WHERE status='active' ORDER BY CASE kind WHEN 'input' THEN 0 WHEN 'approval' THEN 1 ELSE 2 END,occurred_at DESC");
    rows.AddRange(Query(db,"SELECT * FROM events WHERE status<>'active' ORDER BY updated_at DESC LIMIT 100"));
    return new JsonObject{["now"]=clock(),["events"]=JsonHelper.Array(rows),["settings"]=Settings(),["deliveries"]=JsonHelper.Array(Query(db,"SELECT * FROM delivery_log ORDER BY id DESC LIMIT 30"))};
    }
  }
  /// <summary>
  /// Walks active events whose snooze has passed. It decides desktop or phone stage, writes
  /// simulated phone deliveries to the log and pushes schedules forward. It returns the events due
  /// on the desktop, as they were read before this pass changed them.
  /// </summary>
  public List<JsonObject> ClaimRouted(string presence,Func<JsonObject,bool>? eligible=null){
    lock(Sync){
    var now=clock();var settings=Settings();var claimed=new List<JsonObject>();
    using var db=Open();
    using var transaction=db.BeginTransaction();
    // A NULL snooze counts as 0, so events that were never snoozed always qualify.
    foreach(var e in Query(db,"SELECT * FROM events WHERE status='active' AND coalesce(snoozed_until,0)<=$0",now)){
      // Each log entry records this event with the pass's shared timestamp.
      void Log(string channel)=>Execute(db,"INSERT INTO delivery_log(event_id,delivered_at,channel) VALUES ($0,$1,$2)",JsonHelper.GetString(e,"id"),now,channel);
      // Filtered-out events are left completely untouched, including their stage and route start.
      if(eligible!=null&&!eligible(e))continue;
      // The route start defaults to now and is saved at the end of the loop, so escalation is
      // measured from the first pass that saw the event.
      double started=e["route_started_at"]==null?now:JsonHelper.GetNumber(e,"route_started_at");var stage=JsonHelper.GetString(e,"route_stage");
      // Demo events escalate after 10. Complete events use complete_escalation, and other kinds
      // use input_escalation.
      double route=JsonHelper.GetString(e,"source")=="demo"?10:JsonHelper.GetNumber(settings,JsonHelper.GetString(e,"kind")=="complete"?"complete_escalation":"input_escalation");
      // Stage starts from the stored value and only ever moves to phone here. For example, with
      // started 1000 and an escalation of 120, the phone stage begins at 1120, or at once when
      // presence is away.
      if(presence=="away"||now>=started+route)stage="phone";
      // The quiet phone notice is logged once per event, on the first pass, whatever the stage.
      if(e["phone_quiet_at"]==null){Log("phone_quiet_simulated");Execute(db,"UPDATE events SET phone_quiet_at=$0 WHERE id=$1",now,JsonHelper.GetString(e,"id"));}
      if(stage=="phone"){
        // Entering the phone stage triggers at once. Afterwards it repeats every phone_interval:
        // from 1120 with 60, the next is due at 1180.
        if(JsonHelper.GetString(e,"route_stage")!="phone"||e["phone_next_at"]==null||JsonHelper.GetNumber(e,"phone_next_at")<=now){
          Log("phone_loud_simulated");Execute(db,"UPDATE events SET phone_next_at=$0,last_reminded_at=$1,reminder_count=reminder_count+1 WHERE id=$2",now+(JsonHelper.GetString(e,"source")=="demo"?5:JsonHelper.GetNumber(settings,"phone_interval")),now,JsonHelper.GetString(e,"id"));
        }
      }
      // The desktop repeat runs on its own schedule, alongside any phone reminder. It also clears
      // the snooze, and only these events are returned.
      if(JsonHelper.GetNumber(e,"next_at")<=now){
        Log("desktop");
        Execute(db,"UPDATE events SET next_at=$0,last_reminded_at=$1,reminder_count=reminder_count+1,snoozed_until=NULL WHERE id=$2",now+Interval(e,settings),now,JsonHelper.GetString(e,"id"));claimed.Add(e);
      }
      Execute(db,"UPDATE events SET route_stage=$0,route_started_at=$1 WHERE id=$2",stage,started,JsonHelper.GetString(e,"id"));
    }
    // Keeps the 2000 newest log rows by id.
    Execute(db,"DELETE FROM delivery_log WHERE id NOT IN (SELECT id FROM delivery_log ORDER BY id DESC LIMIT 2000)");
    transaction.Commit();return claimed;
    }
  }

  /// <summary>
  /// INSERT OR IGNORE keeps the first receipt stored under an id. The table is then trimmed to the
  /// 2000 most recently observed.
  /// </summary>
  public void RecordReceipt(JsonObject receipt){
    lock(Sync){using var db=Open();Execute(db,"INSERT OR IGNORE INTO hook_receipts VALUES ($0,$1,$2,$3,$4,$5,$6,$7)",JsonHelper.GetString(receipt,"id"),JsonHelper.GetNumber(receipt,"observed_at"),JsonHelper.GetString(receipt,"hook_event"),JsonHelper.GetString(receipt,"session_id"),JsonHelper.GetString(receipt,"turn_id"),JsonHelper.GetString(receipt,"tool_name"),JsonHelper.GetString(receipt,"tool_id"),JsonHelper.GetString(receipt,"normalized_kind"));Execute(db,"DELETE FROM hook_receipts WHERE id NOT IN (SELECT id FROM hook_receipts ORDER BY observed_at DESC LIMIT 2000)");}
  }
  /// <summary>
  /// Returns the 100 newest receipts, for all sessions when session is null.
  /// </summary>
  public JsonArray Receipts(string? session){lock(Sync){using var db=Open();return JsonHelper.Array(session==null?Query(db,"SELECT * FROM hook_receipts ORDER BY observed_at DESC LIMIT 100"):Query(db,"SELECT * FROM hook_receipts WHERE session_id=$0 ORDER BY observed_at DESC LIMIT 100",session));}}
  /// <summary>
  /// Compares each task with the last stored observation of its thread and turns the differences
  /// into Ingest or Resume calls, then stores the new observation. The lock is taken per step, so
  /// one task's sequence is not atomic with respect to other callers.
  /// </summary>
  public void Observe(IEnumerable<JsonObject> tasks){
    foreach(var task in tasks){JsonObject? observed;lock(Sync){using var db=Open();observed=Query(db,"SELECT * FROM source_observations WHERE thread_id=$0",JsonHelper.GetString(task,"id")).FirstOrDefault();}
      var question=task["waiting"] as JsonObject;
      var payload=new JsonObject{["session_id"]=JsonHelper.GetString(task,"id"),["turn_id"]=JsonHelper.GetString(task,"turn_id"),["machine"]=JsonHelper.GetString(task,"machine"),["account"]=JsonHelper.GetString(task,"account"),["project"]=JsonHelper.GetString(task,"project"),["origin"]="codex_history",["source"]="codex",["title"]=JsonHelper.GetString(task,"title")};
      // A question seen before, now gone, on the same turn and with a known status, is treated as
      // answered. The payload briefly carries the question id as tool_id so that only that request
      // is resolved.
      if(observed!=null&&JsonHelper.GetString(observed,"question_id") is {Length:>0}&&question==null&&JsonHelper.GetString(observed,"turn_id")==JsonHelper.GetString(task,"turn_id")&&JsonHelper.GetString(task,"status")!="unknown"){
        payload["tool_id"]=JsonHelper.GetString(observed,"question_id");
        payload["tool_name"]="request_user_input";
        Resume(payload,true);
        // Removed so that the tool fields do not leak into the Ingest or Resume calls below.
        payload.Remove("tool_id");
        payload.Remove("tool_name");
      }
      // A question id that differs from the stored one yields an input event keyed by that id.
      // Otherwise a task ending as completed, failed or interrupted yields a complete event, but
      // only when it was previously running or waiting or has moved to a new turn. A first
      // sighting never creates a completion.
      if(question!=null&&JsonHelper.GetString(question,"id")!=(observed==null?null:JsonHelper.GetString(observed,"question_id"))){payload["kind"]="input";payload["occurrence_id"]=JsonHelper.GetString(question,"id");payload["tool_id"]=JsonHelper.GetString(question,"id");payload["tool_name"]="request_user_input";payload["message"]=JsonHelper.GetString(question,"text");Ingest(payload);}
      else if(observed!=null&&JsonHelper.GetString(task,"status") is "completed" or "failed" or "interrupted"&&(JsonHelper.GetString(observed,"status") is "running" or "waiting"||JsonHelper.GetString(observed,"turn_id")!=JsonHelper.GetString(task,"turn_id"))){payload["kind"]="complete";payload["message"]=JsonHelper.GetString(task,"status")=="completed"?"本轮已结束，结果待查看。":"本轮失败或已中断，请查看会话。";Ingest(payload);}
      // Returning to running, or running on a new turn, resolves every active event of the
      // session. The payload has no occurred_at, so Resume uses the clock time.
      if(observed!=null&&JsonHelper.GetString(task,"status")=="running"&&(JsonHelper.GetString(observed,"status")!="running"||JsonHelper.GetString(observed,"turn_id")!=JsonHelper.GetString(task,"turn_id")))Resume(payload);
      // Stores the latest state. question_id is NULL when no question is waiting, which lets the
      // next pass detect a new one.
      lock(Sync){using var db=Open();Execute(db,"INSERT INTO source_observations VALUES ($0,$1,$2,$3,$4) ON CONFLICT(thread_id) DO UPDATE SET turn_id=excluded.turn_id,status=excluded.status,question_id=excluded.question_id,observed_at=excluded.observed_at",JsonHelper.GetString(task,"id"),JsonHelper.GetString(task,"turn_id"),JsonHelper.GetString(task,"status"),question==null?null:JsonHelper.GetString(question,"id"),clock());}
    }
  }
  internal double MessageNow => clock();
  /// <summary>
  /// The pending filter lists the in-flight states. Results are the 100 newest by rowid, and with a
  /// null thread no argument is bound.
  /// </summary>
  public List<JsonObject> MessageRecords(string? thread=null,bool pendingOnly=false){lock(Sync){using var db=Open();var where=thread==null?"1=1":"thread_id=$0";if(pendingOnly)where+=" AND status IN ('submitting','queued','received','unconfirmed','unknown')";return Query(db,"SELECT * FROM desktop_messages WHERE "+where+" ORDER BY rowid DESC LIMIT 100",thread==null?[]:[thread]);}}
  /// <summary>
  /// Throws KeyNotFoundException for an unknown id.
  /// </summary>
  public JsonObject MessageRecord(string id){lock(Sync){using var db=Open();return Query(db,"SELECT * FROM desktop_messages WHERE id=$0",id).FirstOrDefault()??throw new KeyNotFoundException();}}
  /// <summary>
  /// Reserves a send slot and is idempotent per id. Fresh is true only when a new row was inserted,
  /// and only then is prepare called, inside the lock and transaction. A thread never has more than
  /// one message in flight.
  /// </summary>
  internal (JsonObject Record,bool Fresh) ReserveMessage(string thread,string text,string id,Func<long> prepare,string? repeatOf=null,JsonObject? scope=null){
    lock(Sync){using var db=Open();using var transaction=db.BeginTransaction();
      var same=Query(db,"SELECT * FROM desktop_messages WHERE id=$0",id).FirstOrDefault();
      if(same!=null){
        // A known id must describe the same thread, text and, when a scope is given, the same
        // source and account.
        if(JsonHelper.GetString(same,"thread_id")!=thread||JsonHelper.GetString(same,"text")!=text||(scope!=null&&(JsonHelper.GetString(same,"source_key")!=JsonHelper.GetString(scope,"source_key")||JsonHelper.GetString(same,"account_key")!=JsonHelper.GetString(scope,"account_key"))))throw new ArgumentException("发送编号已经用于其他内容或来源账号，请刷新后核对");
        return(same,false);
      }
      var hash=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
      var active=Query(db,"SELECT * FROM desktop_messages WHERE thread_id=$0 AND status IN ('submitting','queued','received','unconfirmed','unknown')",thread).FirstOrDefault();
      // When a scope is given, any earlier record in this thread from a different source or
      // account blocks further sends.
      if(scope!=null&&Query(db,"SELECT id FROM desktop_messages WHERE thread_id=$0 AND (source_key<>$1 OR account_key<>$2)",thread,JsonHelper.GetString(scope,"source_key"),JsonHelper.GetString(scope,"account_key")).Count>0)throw new ArgumentException("此会话已有其他来源账号的发送记录，保持锁定等待核对");
      // An identical in-flight message is returned instead of being sent again, and a different
      // one is refused.
      if(active!=null){if(JsonHelper.GetString(active,"text_hash")==hash&&JsonHelper.GetString(active,"text")==text)return(active,false);throw new ArgumentException("上一条消息仍在核对中，请先查看发送记录；不会重复投递");}
      var previous=Query(db,"SELECT * FROM desktop_messages WHERE thread_id=$0 ORDER BY rowid DESC LIMIT 1",thread).FirstOrDefault();
      // The latest record in the thread has the same text and did not fail.
      bool distinctRepeat=previous!=null&&JsonHelper.GetString(previous,"text_hash")==hash&&JsonHelper.GetString(previous,"text")==text&&JsonHelper.GetString(previous,"status")!="failed";
      // An explicit repeat must name exactly that latest record.
      if(repeatOf!=null&&(!distinctRepeat||JsonHelper.GetString(previous,"id")!=repeatOf))throw new ArgumentException("重复发送依据已变化，请刷新后核对上一条消息");
      // Resending the last successful text needs repeatOf. Without it the earlier record is
      // returned and nothing new is reserved.
      if(distinctRepeat&&repeatOf==null)return(previous!,false);
      // Prepare supplies the baseline ordinal that is stored with the row.
      long baseline=prepare();var now=clock();
      Execute(db,"INSERT INTO desktop_messages(id,thread_id,text,text_hash,baseline_ordinal,status,created_at,updated_at,source_key,account_key) VALUES ($0,$1,$2,$3,$4,'submitting',$5,$5,$6,$7)",id,thread,text,hash,baseline,now,scope==null?"":JsonHelper.GetString(scope,"source_key"),scope==null?"":JsonHelper.GetString(scope,"account_key"));
      // Commits before reading back, so MessageRecord's separate connection can see the new row.
      transaction.Commit();return(MessageRecord(id),true);
    }
  }
  /// <summary>
  /// Moves submitting, unknown or unconfirmed records to queued, and keeps any later state such as
  /// received. The queued id and transport are updated in every case.
  /// </summary>
  internal void MessageQueued(string id,string queuedId,string transport="queue"){lock(Sync){using var db=Open();Execute(db,"UPDATE desktop_messages SET queued_message_id=$0,status=CASE WHEN status IN ('submitting','unknown','unconfirmed') THEN 'queued' ELSE status END,updated_at=$1,transport=$3 WHERE id=$2",queuedId,clock(),id,transport);}}
  /// <summary>
  /// Only unknown or failed are accepted, and a record changes only while it is still submitting.
  /// </summary>
  internal void MessageProblem(string id,string status,string note){if(status is not ("unknown" or "failed"))throw new ArgumentException();lock(Sync){using var db=Open();Execute(db,"UPDATE desktop_messages SET status=$0,note=$1,updated_at=$2 WHERE id=$3 AND status='submitting'",status,note,clock(),id);}}
  internal void MessageObserved(string id,JsonObject observation){
    // Records that are missing or no longer pending are left alone.
    lock(Sync){using var db=Open();var current=Query(db,"SELECT * FROM desktop_messages WHERE id=$0",id).FirstOrDefault();if(current==null||!MessageDelivery.Pending(current))return;var now=clock();string status=JsonHelper.GetString(observation,"status");
      // An empty status means nothing was seen yet, so only age can change the state. Submitting
      // becomes unknown after 20 and queued becomes unconfirmed after 40, both counted from
      // created_at. For example, created at 100 and still submitting at 125 becomes unknown.
      if(status==""){
        if(JsonHelper.GetString(current,"status")=="submitting"&&now-JsonHelper.GetNumber(current,"created_at")>=20)Execute(db,"UPDATE desktop_messages SET status='unknown',note='上次提交未留下确认回执，持续核对原会话，不自动重发',updated_at=$0 WHERE id=$1",now,id);
        else if(JsonHelper.GetString(current,"status")=="queued"&&now-JsonHelper.GetNumber(current,"created_at")>=40)Execute(db,"UPDATE desktop_messages SET status='unconfirmed',note='尚未在原会话读到消息；请在 Codex 打开原会话核查，不要重复发送',updated_at=$0 WHERE id=$1",now,id);
        return;}
      if(status is not ("received" or "answered" or "completed_no_reply" or "interrupted" or "turn_failed" or "unknown"))throw new ArgumentException();
      // Once a record is bound to a turn, observations of other turns are ignored.
      if(JsonHelper.GetString(current,"turn_id")!=""&&JsonHelper.GetString(observation,"turn_id")!=JsonHelper.GetString(current,"turn_id"))return;
      // An item id means the user message was found. Turn, item and ordinal are then bound, with
      // coalesce keeping earlier values, and received_at is set only once.
      bool hasUser=JsonHelper.GetString(observation,"item_id")!="";
      Execute(db,"UPDATE desktop_messages SET status=$0,turn_id=coalesce($1,turn_id),item_id=coalesce($2,item_id),user_ordinal=coalesce($3,user_ordinal),received_at=CASE WHEN $4 THEN coalesce(received_at,$5) ELSE received_at END,answered_at=CASE WHEN $0='answered' THEN $5 ELSE answered_at END,reply_preview=$6,note=$7,updated_at=$5 WHERE id=$8",status,hasUser?JsonHelper.GetString(observation,"turn_id"):null,hasUser?JsonHelper.GetString(observation,"item_id"):null,hasUser?JsonHelper.GetNumber(observation,"user_ordinal"):null,hasUser,now,JsonHelper.GetString(observation,"reply_preview"),JsonHelper.GetString(observation,"note"),id);
    }
  }
  // MARK: - Authoritative grouped reminders

  private static string ReminderScope(JsonObject context){
    // Source and account keys must be 64 characters and the id a hyphenated GUID. The scope key is
    // NativeConversationAccess.Key of the three joined with colons.
    if(JsonHelper.GetString(context,"source_key").Length!=64||JsonHelper.GetString(context,"account_key").Length!=64||!Guid.TryParseExact(JsonHelper.GetString(context,"id"),"D",out _))throw new ArgumentException("无效的提醒来源");
    return NativeConversationAccess.Key(JsonHelper.GetString(context,"source_key")+":"+JsonHelper.GetString(context,"account_key")+":"+JsonHelper.GetString(context,"id"));
  }
  /// <summary>
  /// INSERT OR IGNORE keeps the first registration time. Registered and last-seen both start at
  /// now, and the native time starts at 0.
  /// </summary>
  public void RegisterReminderSource(JsonObject context){
    var scope=ReminderScope(context);
    lock(Sync){using var db=Open();Execute(db,"INSERT OR IGNORE INTO native_reminder_scopes VALUES ($0,$1,$2,$2,0)",scope,JsonHelper.GetString(context,"id"),clock());}
  }
  /// <summary>
  /// True only after at least one native observation of that thread, source and account. The key is
  /// built the same way as in ReminderScope, but without its validation.
  /// </summary>
  public bool NativeReminderOwns(string thread,string source,string account){
    lock(Sync){
      using var db=Open();
      return Query(db,"SELECT 1 FROM native_reminder_scopes WHERE scope_key=$0 AND last_native_at>0 LIMIT 1",
        NativeConversationAccess.Key(source+":"+account+":"+thread)).Count>0;
    }
  }
  /// <summary>
  /// Gives the tracked scope count and the latest native time, which is 0 when there is none.
  /// </summary>
  public JsonObject ReminderCoverage(){lock(Sync){using var db=Open();return Query(db,"SELECT count(*) AS tracked_tasks,coalesce(max(last_native_at),0) AS last_native_at FROM native_reminder_scopes")[0];}}
  /// <summary>
  /// Registers the scope if needed and returns its registration time rounded down.
  /// </summary>
  public double ReminderStarted(JsonObject context){RegisterReminderSource(context);lock(Sync){using var db=Open();return Math.Floor(JsonHelper.GetNumber(Query(db,"SELECT registered_at FROM native_reminder_scopes WHERE scope_key=$0",ReminderScope(context))[0],"registered_at"));}}
  /// <summary>
  /// Reconciles one view of turns and requests with the events linked to this scope. Finished turns
  /// get complete events, new requests get request events, and earlier, unlisted or expired ones
  /// are resolved. Native views are authoritative about which requests are still open.
  /// </summary>
  public void ObserveReminder(JsonObject context,JsonObject view,bool native){
    var scope=ReminderScope(context);
    if(JsonHelper.GetString(view,"thread_id")!=JsonHelper.GetString(context,"id"))throw new ArgumentException("提醒会话不匹配");
    // Registering first guarantees that the Single below finds the scope row.
    RegisterReminderSource(context);
    lock(Sync){using var db=Open();using var t=db.BeginTransaction();
      var now=clock();var state=Query(db,"SELECT * FROM native_reminder_scopes WHERE scope_key=$0",scope).Single();
      // Only turns with ids are kept, sorted by start time, and only input or approval requests.
      var turns=(view["turns"] as JsonArray??[]).OfType<JsonObject>().Where(t=>JsonHelper.GetString(t,"turn_id")!="").OrderBy(t=>JsonHelper.GetNumber(t,"started_at")).ToArray();
      var requests=(view["requests"] as JsonArray??[]).OfType<JsonObject>().Where(r=>JsonHelper.GetString(r,"kind") is "input" or "approval").ToArray();
      var latest=turns.LastOrDefault();
      foreach(var turn in turns){
        // Turns in any other status are skipped.
        var id=JsonHelper.GetString(turn,"turn_id");var status=JsonHelper.GetString(turn,"status");if(status is not ("inProgress" or "completed" or "failed" or "interrupted"))continue;
        var previous=Query(db,"SELECT * FROM native_reminder_turns WHERE scope_key=$0 AND turn_id=$1",scope,id).SingleOrDefault();
        // A turn already stored as finished is not reopened by a later report that it is in
        // progress.
        if(previous!=null&&JsonHelper.GetString(previous,"status")!="inProgress"&&status=="inProgress")continue;
        // A running turn's end defaults to now. Non-finite or negative times, and ends more than
        // 60 ahead, are skipped.
        var started=JsonHelper.GetNumber(turn,"started_at");var ended=JsonHelper.GetNumber(turn,"ended_at",now);if(!double.IsFinite(started)||!double.IsFinite(ended)||started<0||ended<0||ended>now+60)continue;
        // max keeps the stored start and end from moving backwards.
        Execute(db,"INSERT INTO native_reminder_turns VALUES ($0,$1,$2,$3,$4) ON CONFLICT(scope_key,turn_id) DO UPDATE SET status=excluded.status,started_at=max(started_at,excluded.started_at),ended_at=max(ended_at,excluded.ended_at)",scope,id,status,started,ended);
        // A finished turn that has an unlinked complete event from the older path still gets
        // linked, even though it predates registration.
        bool legacyBackfill=status!="inProgress"&&Query(db,"SELECT 1 FROM events e WHERE source='codex' AND session_id=$0 AND turn_id=$1 AND kind='complete' AND NOT EXISTS (SELECT 1 FROM native_reminder_events n WHERE n.event_id=e.id) LIMIT 1",JsonHelper.GetString(context,"id"),id).Count>0;
        // A completion reminder is made only if the turn ended at or after the floored
        // registration time, was last stored as in progress, or needs backfill. For example, with
        // registration at 1000.7, a first-seen turn ending at 999 with no older event gets none.
        if(status!="inProgress"&&(ended>=Math.Floor(JsonHelper.GetNumber(state,"registered_at"))||(previous==null?null:JsonHelper.GetString(previous,"status"))=="inProgress"||legacyBackfill)){
          // The event starts active only for the latest turn with no request listed in this view.
          bool latestWithoutRequest=id==JsonHelper.GetString(latest,"turn_id")&&!requests.Any(r=>JsonHelper.GetString(r,"turn_id")==id);
          ReminderEvent(db,context,scope,"turn:"+id,id,"","complete",status=="completed"?"本轮已结束，结果待查看。":"本轮失败或已中断，请查看会话。",ended>0?ended:now,latestWithoutRequest,native?"codex_native":"codex_history");
        }
        // Stored open requests of a finished turn that this view no longer lists are closed.
        // Non-native views also accept a matching item and kind.
        if(status!="inProgress")foreach(var pending in Query(db,"SELECT * FROM native_reminder_requests WHERE scope_key=$0 AND turn_id=$1 AND resolved_at IS NULL",scope,id))
          if(!requests.Any(r=>JsonHelper.GetString(r,"request_key")==JsonHelper.GetString(pending,"request_key")||(!native&&JsonHelper.GetString(r,"item_id")==JsonHelper.GetString(pending,"item_id")&&JsonHelper.GetString(r,"kind")==JsonHelper.GetString(pending,"kind"))))CloseReminderRequest(db,scope,pending,now);
      }
      if(latest!=null){
        // The latest turn is taken from stored rows, which may include turns from earlier views.
        var latestTurn=Query(db,"SELECT turn_id FROM native_reminder_turns WHERE scope_key=$0 ORDER BY started_at DESC LIMIT 1",scope).FirstOrDefault();
        // Linked events of any other turn are resolved.
        Execute(db,"UPDATE events SET status='resolved',resolved_reason='原会话已有后续轮次',updated_at=$0 WHERE id IN (SELECT event_id FROM native_reminder_events WHERE scope_key=$1) AND turn_id<>$2 AND status='active'",now,scope,JsonHelper.GetString(latestTurn,"turn_id"));
        foreach(var legacy in Query(db,"SELECT e.* FROM events e WHERE source='codex' AND machine=$0 AND session_id=$1 AND status='active' AND NOT EXISTS(SELECT 1 FROM native_reminder_events n WHERE n.event_id=e.id)",JsonHelper.GetString(context,"machine"),JsonHelper.GetString(context,"id"))){
          // An unlinked active event is stale when its turn is not the latest one. In a native
          // view, a request absent from the view also makes it stale.
          bool stale=JsonHelper.GetString(legacy,"turn_id")!=JsonHelper.GetString(latestTurn,"turn_id")||(native&&JsonHelper.GetString(legacy,"kind") is "input" or "approval"&&!requests.Any(r=>JsonHelper.GetString(r,"turn_id")==JsonHelper.GetString(legacy,"turn_id")&&JsonHelper.GetString(r,"kind")==JsonHelper.GetString(legacy,"kind")&&JsonHelper.GetString(r,"item_id")==JsonHelper.GetString(legacy,"tool_id")));
          if(stale)Execute(db,"UPDATE events SET status='resolved',resolved_reason='原生状态已核对旧提醒',updated_at=$0 WHERE id=$1 AND status='active'",now,JsonHelper.GetString(legacy,"id"));
        }
      }
      foreach(var request in requests){
        var key=JsonHelper.GetString(request,"request_key");
        // A request without its own turn belongs to the latest turn.
        var turn=JsonHelper.GetString(request,"turn_id",JsonHelper.GetString(latest,"turn_id"));
        if(turn==""||key=="")continue;
        var existing=Query(db,"SELECT * FROM native_reminder_requests WHERE scope_key=$0 AND request_key=$1",scope,key).SingleOrDefault();
        // Resolved requests are skipped. New or still-open ones are processed, which includes
        // checking their deadline.
        if(existing?.ContainsKey("resolved_at")!=true||existing["resolved_at"]==null){
          if(existing==null){
            // Once a native snapshot proves the source live, a later hook for
            // that turn is a duplicate observer of the same request.  Only no-
            // native (stale/offline) state may claim the hook's transient row.
            var claimed=Query(db,"SELECT event_id FROM native_reminder_requests WHERE scope_key=$0 AND turn_id=$1 AND item_id=$2 AND kind=$3 AND resolved_at IS NULL AND ($4=0 OR request_key LIKE 'history:%') LIMIT 1",scope,turn,JsonHelper.GetString(request,"item_id"),JsonHelper.GetString(request,"kind"),native?1:0).FirstOrDefault();
            // An open request with the same turn, item and kind shares its event, so two observers
            // produce one reminder. Otherwise ReminderEvent creates or adopts an active event.
            var hookEventId=(claimed==null?null:JsonHelper.GetString(claimed,"event_id"))
              ??ReminderEvent(db,context,scope,"request:"+key,turn,JsonHelper.GetString(request,"item_id"),JsonHelper.GetString(request,"kind"),JsonHelper.GetString(request,"text"),now,true,native?"codex_native":"codex_history");
            // OR IGNORE, because a shared event may already be linked under this identity.
            Execute(db,"INSERT OR IGNORE INTO native_reminder_events VALUES ($0,$1,$2)",scope,"request:"+key,hookEventId);
            double? deadline=null;
            double auto=JsonHelper.GetNumber(request,"auto_resolution_ms",double.NaN);
            // Converts milliseconds to seconds. For example, with now 1000 and 1500, the deadline
            // is 1001.5; a missing, negative or non-finite value sets none.
            if(double.IsFinite(auto)&&auto>=0)deadline=now+auto/1000;
            Execute(db,"INSERT INTO native_reminder_requests VALUES ($0,$1,$2,$3,$4,$5,$6,$7,NULL)",scope,key,turn,JsonHelper.GetString(request,"item_id"),JsonHelper.GetString(request,"kind"),hookEventId,now,deadline);
            existing=Query(db,"SELECT * FROM native_reminder_requests WHERE scope_key=$0 AND request_key=$1",scope,key).Single();
          }
          // An expired deadline is acted on only when an observation arrives.
          if(existing["deadline"]!=null&&JsonHelper.GetNumber(existing,"deadline")<=now)CloseReminderRequest(db,scope,existing,now);
        }
      }
      if(native){
        // In a native view, any open request not listed is closed.
        var keep=requests.Select(r=>JsonHelper.GetString(r,"request_key")).ToHashSet();
        foreach(var pending in Query(db,"SELECT * FROM native_reminder_requests WHERE scope_key=$0 AND resolved_at IS NULL",scope))
          if(!keep.Contains(JsonHelper.GetString(pending,"request_key")))CloseReminderRequest(db,scope,pending,now);
      }
      // Last seen is updated on every call. The native time changes only for native views, and
      // NativeReminderOwns depends on it.
      Execute(db,"UPDATE native_reminder_scopes SET last_seen_at=$0,last_native_at=CASE WHEN $1 THEN $0 ELSE last_native_at END WHERE scope_key=$2",now,native?1:0,scope);
      t.Commit();
    }
  }
  /// <summary>
  /// Marks the request resolved, then resolves its event only if no other open request still shares
  /// it.
  /// </summary>
  private void CloseReminderRequest(SqliteConnection db,string scope,JsonObject request,double now){
    Execute(db,"UPDATE native_reminder_requests SET resolved_at=$0 WHERE scope_key=$1 AND request_key=$2 AND resolved_at IS NULL",now,scope,JsonHelper.GetString(request,"request_key"));
    Execute(db,"UPDATE events SET status='resolved',resolved_reason='原请求已经结束',updated_at=$0 WHERE id=$1 AND status='active' AND NOT EXISTS (SELECT 1 FROM native_reminder_requests WHERE event_id=$1 AND resolved_at IS NULL)",now,JsonHelper.GetString(request,"event_id"));
  }
  /// <summary>
  /// Returns the event linked to an identity. Without a link it adopts an unlinked event from the
  /// older path, preferring acknowledged rows, then the latest snooze, then the oldest. Failing
  /// that it inserts a new one, and the result is always linked.
  /// </summary>
  private string ReminderEvent(SqliteConnection db,JsonObject context,string scope,string identity,string turn,string item,string kind,string text,double occurred,bool active,string origin){
    var existing=Query(db,"SELECT event_id FROM native_reminder_events WHERE scope_key=$0 AND identity=$1",scope,identity).SingleOrDefault();
    if(existing!=null)return JsonHelper.GetString(existing,"event_id");
    var machine=JsonHelper.GetString(context,"machine");var account=JsonHelper.GetString(context,"account");var session=JsonHelper.GetString(context,"id");var now=clock();
    // Requests match on tool_id; completions match on any tool.
    var row=Query(db,"SELECT e.* FROM events e WHERE machine=$0 AND session_id=$1 AND turn_id=$2 AND kind=$3 AND source='codex' AND (tool_id=$4 OR $3='complete') AND NOT EXISTS (SELECT 1 FROM native_reminder_events n WHERE n.event_id=e.id) ORDER BY (status='acknowledged') DESC,snoozed_until DESC,created_at LIMIT 1",machine,session,turn,kind,item).FirstOrDefault();
    var id=(row==null?null:JsonHelper.GetString(row,"id"))??Guid.NewGuid().ToString("N");
    if(row==null){
      var eventKey=NativeConversationAccess.Key(scope+":"+identity);
      // The occurrence time is capped at now. next_at is now, so an active event is due on the
      // next pass, and input events get request_user_input as their tool name.
      Execute(db,"INSERT INTO events (id,event_key,machine,account,session_id,turn_id,tool_id,tool_name,project,kind,title,message,source,status,occurred_at,created_at,updated_at,next_at,origin) VALUES ($0,$1,$2,$3,$4,$5,$6,$7,$8,$9,$10,$11,'codex',$12,$13,$14,$14,$14,$15)",id,eventKey,machine,account,session,turn,item,kind=="input"?"request_user_input":"",JsonHelper.Clean(JsonHelper.GetString(context,"project"),120),kind,JsonHelper.Clean(JsonHelper.GetString(context,"title"),160),JsonHelper.Clean(text,600),active?"active":"resolved",Math.Min(now,occurred),now,origin);
    }else{
      // An adopted event takes the account from the context.
      Execute(db,"UPDATE events SET account=$0 WHERE id=$1",account,id);
      // Resolves the adopted event without changing its stored reason.
      if(!active)Execute(db,"UPDATE events SET status='resolved',updated_at=$0 WHERE id=$1 AND status='active'",now,id);
      // Other unlinked active duplicates of the same turn, kind and item are resolved, so only the
      // adopted event remains.
      Execute(db,"UPDATE events SET status='resolved',resolved_reason='已合并到同一原生提醒',updated_at=$0 WHERE id<>$1 AND source='codex' AND machine=$2 AND session_id=$3 AND turn_id=$4 AND kind=$5 AND (tool_id=$6 OR $5='complete') AND status='active' AND NOT EXISTS(SELECT 1 FROM native_reminder_events n WHERE n.event_id=events.id)",now,id,machine,session,turn,kind,item);
    }
    // A plain INSERT is enough, because the lookup above found no existing link.
    Execute(db,"INSERT INTO native_reminder_events VALUES ($0,$1,$2)",scope,identity,id);
    return id;
  }
}
