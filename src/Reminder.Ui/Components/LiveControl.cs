/*
 * Renders the live controls for an original session from a JSON `State` snapshot: a connection
 * banner for native transport, one card per pending request (a question form or approval buttons),
 * a two-step interrupt control, a status line and an operation history. Clicks go through `Submit`
 * or `Interrupt` into `Perform`, which calls `Workspace.Control` and keeps the returned operation
 * ids. Each later `OnParametersSet` polls `Workspace.Operation` with those ids and inspects the
 * new `State` to turn them into a status message. The `answers` dictionary, the `busy` flag and
 * the `sent*` fields are the state shared between rendering, submission and that follow-up.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Reminder.Core;
namespace Reminder.Ui.Components;
public class LiveControl : ComponentBase
{
    [Parameter, EditorRequired] public string ThreadId {get;set;}=""; [Parameter, EditorRequired] public JsonObject State {get;set;}=new();
    /// <summary>
    /// Draft answers keyed by `QuestionKey`. They are cleared in `OnParametersSet` when the session
    /// changes or goes not-ready, so drafts never carry over to another session.
    /// </summary>
    private readonly Dictionary<string,string> answers=new();
    /// <summary>
    /// `confirmTurn` holds the turn awaiting interrupt confirmation. `sentTurn` and `sentRequest`
    /// identify the last submission so its outcome can be detected in `State`. `operationId` is
    /// polled until it is reported or expired. `bridgeOperationId` is looked up in `Operations`.
    /// `lastSession` detects session switches.
    /// </summary>
    private string status="",confirmTurn="",sentTurn="",sentRequest="",operationId="",bridgeOperationId="",lastSession="";
    [Parameter] public bool HideInterrupt {get;set;}
    /// <summary>
    /// Merges remote and local operation lists, keeps one entry per `operation_id` (the one with
    /// the largest `updated_at`) and orders them newest `created_at` first. For example, two
    /// entries for id X with `updated_at` 5 and 9 collapse to the one with 9. This is a lazy query,
    /// so each access re-enumerates.
    /// </summary>
    private IEnumerable<JsonObject> Operations=>(State["operations"] as JsonArray??new()).Concat(State["local_operations"] as JsonArray??new()).OfType<JsonObject>().GroupBy(o=>J.S(o,"operation_id")).Select(g=>g.OrderByDescending(o=>J.N(o,"updated_at")).First()).OrderByDescending(o=>J.N(o,"created_at"));
    private IEnumerable<JsonObject> Pending=>(State["pending"] as JsonArray??new()).OfType<JsonObject>();
    /// <summary>
    /// A request counts as locked while some operation for the same turn and item is in any status
    /// other than `rejected` or `expired`. A rejected or expired attempt therefore allows another
    /// try, while a pending or completed one blocks resubmission.
    /// </summary>
    private bool Locked(JsonObject r)=>Operations.Any(o=>J.S(o,"turn_id")==J.S(r,"turn_id")&&J.S(o,"item_id")==J.S(r,"item_id")&&J.S(o,"status") is not "rejected" and not "expired");
    /// <summary>
    /// Includes the session id, so identical turn/item/request ids in another session get separate
    /// drafts. The key also serves as the radio-group name in the markup.
    /// </summary>
    private string QuestionKey(JsonObject r,JsonObject q)=>J.S(State,"session_id")+":"+J.S(r,"turn_id")+":"+J.S(r,"item_id")+":"+DesktopControlGate.Key(r["request_id"])+":"+J.S(q,"id");
    private string Answer(JsonObject r,JsonObject q)=>answers.GetValueOrDefault(QuestionKey(r,q),"");
    private void SetAnswer(JsonObject r,JsonObject q,string text)=>answers[QuestionKey(r,q)]=text;
    /// <summary>
    /// When `allowed_actions` is missing or not an array, every action is allowed. Otherwise the
    /// action must match one element's string form exactly.
    /// </summary>
    private bool Allowed(string action)=>State["allowed_actions"] is not JsonArray a || a.Any(v=>v?.ToString()==action);
    /// <summary>
    /// Needs at least one question, no secret question, and a non-blank draft for every question. A
    /// single secret question therefore makes the whole request unanswerable here.
    /// </summary>
    private bool CanAnswer(JsonObject r)=>Allowed("answer") && !busy && !Locked(r) && (r["questions"] as JsonArray)?.Count>0 && r["questions"].AsArray().OfType<JsonObject>().All(q=>!J.B(q,"secret") && !string.IsNullOrWhiteSpace(Answer(r,q)));
    private async Task Submit(JsonObject r,string action,string decision=null)
    {
        // `request_id` is deep-cloned because a `JsonNode` can belong to only one parent, and
        // attaching the node still owned by `r` would throw.
        var body=new JsonObject{["turn_id"]=J.S(r,"turn_id"),["item_id"]=J.S(r,"item_id"),["request_id"]=r["request_id"].DeepClone()};
        // Each answer is sent as a one-element array under its question id. Non-answer actions
        // carry only the `decision` string.
        if(action=="answer"){var ans=new JsonObject();foreach(var q in r["questions"].AsArray().OfType<JsonObject>())ans[J.S(q,"id")]=new JsonArray(Answer(r,q));body["answers"]=ans;}else body["decision"]=decision;
        // The turn and request key are recorded before the call so that `OnParametersSet` can
        // later find this request in `resolved_requests`.
        sentTurn=J.S(r,"turn_id");sentRequest=DesktopControlGate.Key(r["request_id"]);await Perform(action,body);
    }
    /// <summary>
    /// An empty `sentRequest` is what tells `OnParametersSet` to check for an interrupted turn
    /// instead of a resolved request. Clearing `confirmTurn` returns the UI to the single interrupt
    /// button.
    /// </summary>
    private async Task Interrupt(){sentTurn=confirmTurn;sentRequest="";confirmTurn="";await Perform("interrupt",new JsonObject{["turn_id"]=sentTurn});}
    private bool busy;
    /// <summary>
    /// Adds the session id, expiry and a fresh GUID `operation_id` to the body, so every call,
    /// including a manual retry, is a distinct operation. An `ArgumentException` shows its own
    /// message. Any other failure shows a notice that the result is unknown and will not be resent
    /// automatically.
    /// </summary>
    private async Task Perform(string action,JsonObject body)
    {
        // Calls made while another is in flight are dropped rather than queued. The same flag also
        // disables buttons during the await.
        if(busy)return;busy=true;
        try{body["session_id"]=J.S(State,"session_id");body["expires_at"]=J.N(State,"expires_at");body["operation_id"]=Guid.NewGuid().ToString("D");var r=await Workspace.Control(ThreadId,action,body);status=J.S(r,"message");operationId=J.S(r,"operation_id");bridgeOperationId=J.S(r,"bridge_operation_id");}
        catch(ArgumentException ex){status=ex.Message;}
        catch{status="操作结果未知，请在原会话核对；不会自动重发";}finally{busy=false;}
    }
    [Inject] private ITaskWorkspace Workspace {get;set;}=default!;
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Only native transport shows the banner. `ready` picks the connected or offline class,
        // and phase `compatibility_required` gets its own read-only hint.
        if(J.S(State,"transport")=="native"){
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "native-connection " + (J.B(State, "ready") ? "connected" : "offline"));
            __builder.AddAttribute(2, "role", "status");
            __builder.AddAttribute(3, "data-native-ready", J.B(State,"ready").ToString().ToLowerInvariant());
            __builder.AddAttribute(4, "data-native-phase", J.S(State,"phase"));
            __builder.AddMarkupContent(5, "<span></span>");
            __builder.AddContent(6, J.S(State,"reason"));
            __builder.OpenElement(7, "small");
            __builder.AddContent(8, J.B(State,"ready") ? "操作作用于原会话" : J.S(State,"phase")=="compatibility_required" ? "只读同步保留；控制待版本核对" : "连接恢复前不能提交操作");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Request cards and the interrupt control exist only while the session is ready. The
        // status line and history below render regardless.
        if(J.B(State,"ready")){
            __builder.OpenElement(9, "section");
            __builder.AddAttribute(10, "class", "live-control");
            __builder.AddAttribute(11, "aria-label", "原会话操作");
            foreach(var request in Pending){
                __builder.OpenElement(12, "div");
                __builder.AddAttribute(13, "class", "decision-card");
                // Keying by request id keeps each card's DOM and inputs attached to the right
                // request as the pending list changes between renders.
                __builder.SetKey(DesktopControlGate.Key(request["request_id"]));
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "decision-title");
                __builder.AddMarkupContent(16, "<span>!</span>");
                __builder.AddContent(17, J.S(request,"method") == "item/tool/requestUserInput" ? "需要你决定" : "需要你审批");
                __builder.CloseElement();
                __builder.AddMarkupContent(18, "\r\n            ");
                __builder.OpenElement(19, "div");
                __builder.AddAttribute(20, "class", "decision-body");
                if(J.S(request,"method") == "item/tool/requestUserInput"){
                    foreach(var q in (request["questions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()){
                        __builder.OpenElement(21, "fieldset");
                        __builder.AddAttribute(22, "class", "answer-question");
                        // Secret questions stay disabled, alongside the busy, not-allowed and
                        // locked cases, because they must be answered in Codex.
                        __builder.AddAttribute(23, "disabled", busy || !Allowed("answer") || Locked(request) || J.B(q,"secret"));
                        __builder.OpenElement(24, "legend");
                        __builder.AddContent(25, J.S(q,"question"));
                        __builder.CloseElement();
                        // The option label is both the displayed text and the stored answer, so a
                        // radio is checked when the draft equals its label.
                        foreach(var o in (q["options"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()){var value=J.S(o,"label");
                            __builder.OpenElement(26, "label");
                            __builder.AddAttribute(27, "class", "decision-option");
                            __builder.OpenElement(28, "input");
                            __builder.AddAttribute(29, "type", "radio");
                            __builder.AddAttribute(30, "name", QuestionKey(request,q));
                            __builder.AddAttribute(31, "checked", Answer(request,q)==value);
                            __builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ()=>SetAnswer(request,q,value)));
                            __builder.CloseElement();
                            __builder.AddContent(33, value);
                            __builder.OpenElement(34, "small");
                            __builder.AddContent(35, J.S(o,"description"));
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        // The free-text box appears for non-secret questions that allow other
                        // input or that have no options. It shares the same draft slot as the
                        // radios, so typing replaces a chosen option and picking an option
                        // replaces the text.
                        if(!J.B(q,"secret") && (J.B(q,"allow_other") || (q["options"] as JsonArray)?.Count is 0 or null)){
                            __builder.OpenElement(36, "textarea");
                            __builder.AddAttribute(37, "aria-label", J.S(q,"question"));
                            __builder.AddAttribute(38, "maxlength", "4000");
                            __builder.AddAttribute(39, "placeholder", "填写回答");
                            __builder.AddAttribute(40, "value", Answer(request,q));
                            // Updates on every keystroke; a null event value is stored as an empty
                            // string, which keeps `CanAnswer` false.
                            __builder.AddAttribute(41, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e=>SetAnswer(request,q,e.Value?.ToString()??string.Empty)));
                            __builder.CloseElement();
                        }
                        if(J.B(q,"secret")){
                            __builder.AddMarkupContent(42, "<p>此问题包含敏感信息，请在 Codex 中回答。</p>");
                        }
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(43, "div");
                    __builder.AddAttribute(44, "class", "decision-actions");
                    __builder.OpenElement(45, "button");
                    __builder.AddAttribute(46, "class", "primary");
                    __builder.AddAttribute(47, "disabled", !CanAnswer(request));
                    __builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ()=>Submit(request,"answer")));
                    __builder.AddMarkupContent(49, "提交回答");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(50, "<span>回复原请求；已知晓不会替你回答</span>");
                    __builder.CloseElement();
                } else {
                    if(J.S(request,"command") != ""){
                        __builder.OpenElement(51, "pre");
                        __builder.AddAttribute(52, "class", "approval-command");
                        __builder.AddContent(53, J.S(request,"command"));
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(54, "p");
                    __builder.AddContent(55, J.S(request,"reason"));
                    __builder.CloseElement();
                    if(J.S(request,"method") == "item/permissions/requestApproval"){
                        __builder.AddMarkupContent(56, "<p>额外权限请在 Codex 中检查，这里仅可拒绝。</p>");
                    }
                    __builder.OpenElement(57, "div");
                    __builder.AddAttribute(58, "class", "decision-actions");
                    // Renders one button per offered decision string: `accept` becomes the primary
                    // "allow once", `decline` becomes "decline", and any other value is labelled
                    // as cancelling the request.
                    foreach(var decision in (request["decisions"] as JsonArray ?? new JsonArray()).Select(x=>x.ToString())){
                        __builder.OpenElement(59, "button");
                        __builder.AddAttribute(60, "class", decision=="accept" ? "primary" : "");
                        __builder.AddAttribute(61, "disabled", busy || !Allowed("approval") || Locked(request));
                        __builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ()=>Submit(request,"approval",decision)));
                        __builder.AddContent(63, decision=="accept" ? "仅允许这一次" : decision=="decline" ? "拒绝" : "取消本次请求");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if(!HideInterrupt && Allowed("interrupt") && J.S(State,"active_turn_id")!=""){
                __builder.OpenElement(64, "div");
                __builder.AddAttribute(65, "class", "interrupt-controls");
                // Two-step confirmation: the first click stores the active turn in `confirmTurn`.
                // If the active turn changes before confirming, the ids no longer match and the
                // single button returns.
                if(confirmTurn==J.S(State,"active_turn_id")){
                    __builder.AddMarkupContent(66, "<span>中止当前这一轮执行？</span>");
                    __builder.OpenElement(67, "button");
                    __builder.AddAttribute(68, "disabled", busy);
                    __builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Interrupt));
                    __builder.AddMarkupContent(70, "确认中止本轮");
                    __builder.CloseElement();
                    __builder.OpenElement(71, "button");
                    __builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ()=>confirmTurn=""));
                    __builder.AddMarkupContent(73, "继续执行");
                    __builder.CloseElement();
                } else {
                    __builder.OpenElement(74, "button");
                    __builder.AddAttribute(75, "disabled", busy);
                    __builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ()=>confirmTurn=J.S(State,"active_turn_id")));
                    __builder.AddMarkupContent(77, "中止当前轮次");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        if(status!=""){
            __builder.OpenElement(78, "p");
            __builder.AddAttribute(79, "class", "operation-status");
            __builder.AddAttribute(80, "role", "status");
            __builder.AddContent(81, status);
            __builder.CloseElement();
        }
        // The summary shows the total count, but only the ten newest operations are listed.
        if(Operations.Any()){
            __builder.OpenElement(82, "details");
            __builder.AddAttribute(83, "class", "send-history");
            __builder.OpenElement(84, "summary");
            __builder.AddMarkupContent(85, "原会话操作记录 · ");
            __builder.AddContent(86, Operations.Count());
            __builder.CloseElement();
            foreach(var operation in Operations.Take(10)) {
                __builder.OpenElement(87, "p");
                __builder.AddAttribute(88, "data-operation-id", J.S(operation,"operation_id"));
                __builder.AddAttribute(89, "data-operation-state", J.S(operation,"status"));
                __builder.OpenElement(90, "strong");
                // Any action other than the four named ones falls through to the last label.
                __builder.AddContent(91, J.S(operation,"action") == "answer" ? "结构化回答" : J.S(operation,"action") == "approval" ? "单次审批" : J.S(operation,"action") == "interrupt" ? "中止" : J.S(operation,"action") == "send" ? "发送消息" : "测试权限收紧");
                __builder.CloseElement();
                __builder.AddMarkupContent(92, " · ");
                __builder.AddContent(93, DesktopBridgeClient.OperationLabel(operation));
                __builder.AddMarkupContent(94, "<br>");
                __builder.OpenElement(95, "small");
                __builder.AddContent(96, J.S(operation,"operation_id"));
                __builder.AddMarkupContent(97, " · ");
                __builder.AddContent(98, J.S(operation,"turn_id"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
    }
    protected override void OnParametersSet(){
        // Drops pending confirmation and drafts whenever the session is not ready or its id
        // changed since the last parameter set.
        if(!J.B(State,"ready") || lastSession!=J.S(State,"session_id")){confirmTurn="";answers.Clear();}lastSession=J.S(State,"session_id");
        // Polls the queued operation synchronously on each parameter update. `reported` takes the
        // bridge id and message, with a fallback text, and stops polling. `expired` stops polling
        // with a no-resend notice. Other statuses, and any exception, leave `operationId` set so
        // it is retried next time.
        if(operationId!=""){try{var r=Workspace.Operation(operationId);if(J.S(r,"status")=="reported"){bridgeOperationId=J.S(r["result"],"bridge_operation_id");status=J.S(r["result"],"message","来源电脑已接收操作，等待原会话确认");operationId="";}else if(J.S(r,"status")=="expired"){status="来源电脑未及时领取，操作已过期；未自动重发";operationId="";}}catch{}}
        // Once the bridge operation shows up in `Operations`, its label wins as the status and the
        // resolution checks below are skipped for this pass.
        if(bridgeOperationId!=""){var local=Operations.FirstOrDefault(o=>J.S(o,"operation_id")==bridgeOperationId);if(local!=null){status=DesktopBridgeClient.OperationLabel(local);return;}}
        // Nothing was submitted, or its outcome has already been reported.
        if(sentTurn=="")return;
        // Answers and approvals are resolved when the same turn and request key appear in
        // `resolved_requests`. Interrupts are resolved when the last turn matches and is marked
        // interrupted. Clearing `sentTurn` ends further checks.
        if(sentRequest!="" && (State["resolved_requests"] as JsonArray??new()).Any(r=>J.S(r,"turn_id")==sentTurn && DesktopControlGate.Key(r["request_id"])==sentRequest)){status="原请求已回答或被清理；请核对本次操作结果";sentTurn="";}
        else if(sentRequest=="" && J.S(State,"last_turn_id")==sentTurn && J.S(State,"last_turn_status")=="interrupted"){status="原会话当前轮次已中止";sentTurn="";}
    }
}
