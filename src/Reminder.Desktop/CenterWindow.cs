/*
 * Hosts the task center web page inside a native web view, in a borderless window with its own
 * title bar. On first open the window fits itself to the screen's working area and calls Load.
 * Load prepares the local host and agent, picks either a shared desktop page or the local origin,
 * and navigates there. Navigation is limited to that origin, and image links open in a native
 * viewer. After each completed navigation, WaitForContent polls the page until the task center
 * element appears and sets CaptureReady. Closing the window hides or minimizes it unless
 * AllowClose is set, and several members expose page and drag state for diagnostics.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Reminder.Core;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Reminder.Desktop;

public sealed class CenterWindow:Window
{
    private readonly LocalClient client;
    private readonly NativeWebView web=new();
    private readonly Border titleDragRegion;
    private readonly TextBlock brandLabel=UI.Text("Codex 任务中心",16,null,true);
    private readonly ContentControl body=new();
    /// <summary>
    /// Null until Load or LoadLocal sets it. While it is null, every navigation is cancelled and
    /// Navigate does nothing.
    /// </summary>
    private Uri? origin;
    private bool fitted;
    /// <summary>
    /// Set when a shared page is loaded while a task is selected. The next completed navigation
    /// calls Navigate once to apply that selection, then clears the flag.
    /// </summary>
    private bool selectAfterLogin;
    /// <summary>
    /// Opened can fire again after the window is hidden and shown, so fitting and loading run only
    /// on the first open.
    /// </summary>
    private bool openedOnce;
    /// <summary>
    /// An empty value means the URL gets no thread query.
    /// </summary>
    private string selected="";
    public Action? ShowReminder,OpenConnectionSettings,HideRequested;
    public bool AllowClose;
    private PixelPoint dragOrigin;
    private double dragStartedAt;
    public bool CaptureReady{get;private set;}
    public NativeWebView WebView => web;
    public CenterWindow(LocalClient client)
    {
        this.client=client;
        Title=client.Review?"Codex 任务中心 · 设计预览":"Codex 任务中心";Width=1200;Height=896;MinWidth=1000;MinHeight=680;WindowStartupLocation=WindowStartupLocation.CenterScreen;WindowDecorations=WindowDecorations.BorderOnly;
        var root=new Grid{RowDefinitions=new RowDefinitions("46,*")};
        // The first column stretches to hold the drag region, and the four fixed 46-pixel columns
        // hold the caption buttons.
        var title=new Grid{ColumnDefinitions=new ColumnDefinitions("*,46,46,46,46"),Background=UI.Brush("#F4F8FE")};
        var brand=UI.Row(10,UI.Icon("bell",26,UI.Blue),brandLabel);brand.Margin=new Thickness(16,0);brand.VerticalAlignment=VerticalAlignment.Center;
        titleDragRegion=UI.DragSurface(this,brand,ToggleMaximize,BeginPointerDrag);title.Children.Add(titleDragRegion);
        Add(UI.Caption("settings","服务器与账号",()=>OpenConnectionSettings?.Invoke()),1);
        Add(UI.Caption("minimize","最小化到任务栏",MinimizeToTaskbar),2);
        Add(UI.Caption("maximize","最大化 / 还原",ToggleMaximize),3);
        var closeAction=UI.Caption("close","收起到右下角托盘（后台继续提醒）",CloseToTray);closeAction.Classes.Add("close-caption");
        Add(closeAction,4);
        root.Children.Add(title);Grid.SetRow(body,1);root.Children.Add(body);Content=root;
        body.Content=UI.Box(UI.Text("正在连接本机任务中心…",15,UI.Muted),"#FFFFFF",new Thickness(28),null,7);
        // Only the Windows WebView2 environment gets a data folder under the app data path and a
        // zh-CN language.
        web.EnvironmentRequested+=(_,e)=>{if(e is Avalonia.Platform.WindowsWebView2EnvironmentRequestedEventArgs windows){windows.UserDataFolder=Path.Combine(Paths.Data,"webview");windows.Language="zh-CN";}};
        // Cancels every navigation until an origin is known, and any request that
        // ShellNavigation.Allowed rejects.
        web.NavigationStarted+=(_,e)=>{if(origin is null||!ShellNavigation.Allowed(origin,e.Request))e.Cancel=true;};
        // Every new-window request is marked handled, so the web view opens no window of its own.
        // Same-origin /media/image/ paths are fetched through the client and shown in a native
        // window. Https links without user info go to the default browser, and all other requests
        // are dropped.
        web.NewWindowRequested+=async (_,e)=>{e.Handled=true;
            if(origin is not null&&e.Request is{} request&&request.Authority==origin.Authority&&request.Scheme==origin.Scheme&&request.AbsolutePath.StartsWith("/media/image/",StringComparison.Ordinal))
            {
                // If fetching the image throws, the error is swallowed and no window opens.
                try{var bmp=await client.Image(request.AbsolutePath,origin);var window=new Window{Title="会话图片",Width=900,Height=680,Content=new ScrollViewer{Content=new Image{Source=bmp,Stretch=Stretch.Uniform}}};window.Show(this);}catch{}
            }else if(e.Request is{Scheme:"https",UserInfo.Length:0} external)Process.Start(new ProcessStartInfo(external.AbsoluteUri){UseShellExecute=true});
        };
        // Any exception, including WaitForContent's timeout, replaces the web view with the
        // failure panel.
        web.NavigationCompleted+=async(_,_)=>{try
        {
            await WaitForContent();
            if(selectAfterLogin){selectAfterLogin=false;Navigate();}
        }catch{ShowFailure();}};
        // Unless AllowClose is set, a close request is cancelled and turned into CloseToTray.
        Closing+=(_,e)=>{if(!AllowClose){e.Cancel=true;CloseToTray();}};
        Opened+=async(_,_)=>{if(openedOnce)return;openedOnce=true;FitWorkingArea();await Load();};
        PositionChanged+=(_,_)=>ObservePointerDrag();
        void Add(Control c,int column){Grid.SetColumn(c,column);title.Children.Add(c);}
    }

    public event Action? ConnectionRequested{add=>OpenConnectionSettings+=value;remove=>OpenConnectionSettings-=value;}
    public event Action<string>? ServiceChanged{add=>client.Command+=value;remove=>client.Command-=value;}
    public event Action? IdleChanged,CheckUpdatesRequested;
    public event Action<string>? ModeChanged;
    public Action? MinimizeToTray{get=>HideRequested;set=>HideRequested=value;}
    public EventHandler? TrayClickHandler;
    /// <summary>
    /// Adds a context menu to the title drag region whose items raise the mode, snooze and update
    /// actions.
    /// </summary>
    public CenterWindow(LocalClient client,Func<Task> snoozeAll):this(client)
    {
        titleDragRegion.ContextMenu=new ContextMenu{ItemsSource=new[]{Item("全部稍后",()=>_=snoozeAll()),Item("电脑值守",()=>ModeChanged?.Invoke("attended")),Item("我已离开",()=>ModeChanged?.Invoke("away")),Item("自动判断",()=>ModeChanged?.Invoke("auto")),Item("检查更新",()=>CheckUpdatesRequested?.Invoke())}};
        // Raises IdleChanged whenever IsVisible changes.
        PropertyChanged+=(_,e)=>{if(e.Property==IsVisibleProperty)IdleChanged?.Invoke();};
        static MenuItem Item(string header,Action action){var item=new MenuItem{Header=header};item.Click+=(_,_)=>action();return item;}
    }
    public void ShowConnection(){RestoreFromTray();OpenConnectionSettings?.Invoke();}

    public void CloseToTray()
    {
        // Falls back to minimizing to the taskbar when no hide handler is attached.
        if(HideRequested is not null)HideRequested();
        else MinimizeToTaskbar();
    }
    public void MinimizeToTaskbar()
    {
        ShowInTaskbar=true;
        // A hidden window is shown first so that it can appear minimized in the taskbar.
        if(!IsVisible)Show();
        WindowState=WindowState.Minimized;
    }
    public void RestoreFromTray()
    {
        if(!IsVisible)Show();
        if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;
        Activate();
    }

    public async Task Load()
    {
        CaptureReady=false;
        try
        {
            // The host is ensured and connected, and the agent ensured, before the shared page is
            // requested.
            await client.EnsureHost();await client.ConnectHost();client.EnsureAgent();
            var page=await client.SharedDesktopPage();
            // For a shared page, only its scheme, host and port are kept as the origin.
            origin=page is null?ShellNavigation.LocalOrigin(client.Url):new Uri(page.GetLeftPart(UriPartial.Authority));
            body.Content=web;
            // The selection is applied on the next completed navigation rather than here, because
            // the shared page is set directly without a thread query.
            selectAfterLogin=page is not null&&selected!="";
            if(page is null)Navigate();else web.Source=page;
        }
        catch{ShowFailure();}
    }

    private void Navigate()
    {
        if(origin is null)return;
        CaptureReady=false;
        // Because && binds tighter than ||, the bare id is used when the origin is plain http with
        // the client URL's authority, or when there is no hub device id. Otherwise it is prefixed,
        // so device "d1" and thread "t9" give "d1:t9".
        var selectedId=origin.Authority==new Uri(client.Url).Authority&&origin.Scheme=="http"||client.HubDeviceId==""?selected:client.HubDeviceId+":"+selected;
        web.Source=new Uri(origin,(client.Review?"/desktop/design-review":"/desktop")+(selected==""?"":"?thread="+Uri.EscapeDataString(selectedId)));
    }
    /// <summary>
    /// Skips host and agent setup and the shared page, and always opens the local /desktop page;
    /// the failure panel offers it.
    /// </summary>
    private async Task LoadLocal()
    {
        await client.ConnectHost();
        origin=ShellNavigation.LocalOrigin(client.Url);
        body.Content=web;
        web.Source=new Uri(origin,"/desktop");
    }
    private void ShowFailure()=>body.Content=UI.Box(UI.Stack(15,UI.Text("主界面暂时无法加载",20,null,true),UI.Text("请检查服务器连接。本机任务仍可查看。",14,UI.Muted),UI.Button("服务器与账号",()=>OpenConnectionSettings?.Invoke(),"primary"),UI.AsyncButton("重新加载",Load),UI.AsyncButton("查看本机任务",LoadLocal)),"#FFFFFF",new Thickness(28),null,7);
    private async Task WaitForContent()
    {
        // 100 polls at 100 ms give about ten seconds before the IOException.
        for(var i=0;i<100;i++)
        {
            await Task.Delay(100);
            // The script result is tested with Contains rather than equality, so surrounding
            // characters such as quotes do not stop a match.
            if((await web.InvokeScript("document.querySelector('.task-center') ? 'ready' : 'waiting'"))?.Contains("ready",StringComparison.Ordinal)==true){CaptureReady=true;return;}
        }
        throw new IOException("Blazor page not ready");
    }
    public void SelectTask(string id){selected=id;Navigate();}

    public async Task VerifyQueue(string id)
    {
        // Only the local test thread is accepted, outside review mode and without a hub device id.
        if(id!=DesktopBridgeClient.TestThread||client.Review||client.HubDeviceId!="")throw new ArgumentException("Only the original local desktop test chat is authorized");
        // Keeps one report file per app version.
        var diagnostics=Path.Combine(Paths.Data,"diagnostics","native-send-cycle-"+AppVersion.Value+".json");
        if(File.Exists(diagnostics))
        {
            var earlier=J.S(JsonNode.Parse(File.ReadAllText(diagnostics)),"phase","");
            // Refuses to send again while the earlier report's phase is not one of the listed
            // final phases.
            if(!(earlier is "answered" or "completed_no_reply" or "turn_failed" or "interrupted" or "failed"))throw new IOException("An earlier native test remains unconfirmed. Observe it without resending.");
        }
        var marker="DESKTOP_SHELL_SEND_"+Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        var submissionId=Guid.NewGuid().ToString();
        JsonObject report=new(){["thread_id"]=id,["marker"]=marker,["submission_id"]=submissionId,["phase"]="submitting",["native_client_version"]=AppVersion.Value};
        // The report is written before the send, so an interrupted run leaves a "submitting" phase
        // that blocks the next attempt.
        J.WriteAtomic(diagnostics,report);
        var queued=await client.Call("/api/tasks/"+Uri.EscapeDataString(id)+"/send",new JsonObject{["text"]="仅回复标记 "+marker+"，不调用工具、不修改文件。",["submission_id"]=submissionId});
        report["queue"]=queued.DeepClone();
        report["phase"]=J.S(queued,"status","");
        J.WriteAtomic(diagnostics,report);
        // Re-reads the message record up to 60 times, one second apart, while
        // MessageDelivery.Pending reports it pending, and saves the report after each read.
        for(var attempt=0;attempt<60&&MessageDelivery.Pending(queued);attempt++)
        {
            await Task.Delay(1000);
            queued=await client.Call("/api/messages/"+Uri.EscapeDataString(J.S(queued,"id",""))
                ,null);
            report["phase"]=J.S(queued,"status","");
            report["record"]=queued.DeepClone();
            J.WriteAtomic(diagnostics,report);
        }
        await Task.Delay(1200);
        report["native_page"]=await PageSnapshot();
        J.WriteAtomic(diagnostics,report);
    }
    public async Task<JsonObject> PageSnapshot()
    {
        var json=await web.InvokeScript("JSON.stringify(window.reminderShell?.layout() ?? {})");
        if(json is null)return new JsonObject();
        // The script result may arrive as a JSON string that wraps the JSON, so a string value is
        // parsed a second time.
        var parsed=JsonNode.Parse(json);if(parsed is JsonValue rendered&&rendered.TryGetValue<string>(out var raw))parsed=JsonNode.Parse(raw);
        var result=parsed as JsonObject??new JsonObject();
        // Collects the page version, connection text and readiness, the decision and compose
        // buttons with their disabled state, and every element's operation id and state.
        var controls=await web.InvokeScript("JSON.stringify({version:document.querySelector('.task-center')?.dataset.version??'',connection:document.querySelector('.native-connection')?.textContent??'',ready:document.querySelector('.native-connection')?.dataset.nativeReady??'',controls:Array.from(document.querySelectorAll('.decision-actions button,.compose button')).map(b=>({label:b.innerText,disabled:b.disabled})),operations:Array.from(document.querySelectorAll('[data-operation-id]')).map(e=>({id:e.dataset.operationId,state:e.dataset.operationState}))})");
        if(controls is not null)
        {
            var node=JsonNode.Parse(controls);if(node is JsonValue c&&c.TryGetValue<string>(out var text))node=JsonNode.Parse(text);
            result["native_controls"]=node;
        }
        var messageState=await web.InvokeScript("JSON.stringify({state:document.querySelector('.send-history')?.dataset.sendState ?? '',text:document.querySelector('.send-history summary')?.innerText ?? '',version:document.querySelector('.task-center')?.dataset.version ?? ''})");
        if(messageState is not null)
        {
            var node=JsonNode.Parse(messageState);if(node is JsonValue c&&c.TryGetValue<string>(out var text))node=JsonNode.Parse(text);result["message_delivery"]=node;
        }
        return result;
    }
    public JsonObject LayoutSnapshot()=>new(){["width"]=ClientSize.Width,["height"]=ClientSize.Height,["renderer"]="Avalonia NativeWebView + shared Blazor Home",["ready"]=CaptureReady,["selected_thread"]=selected};
    private void FitWorkingArea()
    {
        // Runs only once per window.
        if(fitted)return;fitted=true;
        var screen=Screens.ScreenFromWindow(this)??Screens.Primary;if(screen is null)return;
        var area=screen.WorkingArea;double scale=screen.Scaling;
        // Converts the working area to device-independent units and leaves a 24-unit margin, with
        // floors of 600 by 480. A 1920×1040 area at scale 1.5 gives 1256 by about 669.3, so the
        // height of 896 and the minimum height of 680 both drop to about 669.3.
        double maxWidth=Math.Max(600,area.Width/scale-24),maxHeight=Math.Max(480,area.Height/scale-24);
        MinWidth=Math.Min(MinWidth,maxWidth);MinHeight=Math.Min(MinHeight,maxHeight);
        Width=Math.Min(Width,maxWidth);Height=Math.Min(Height,maxHeight);
        // Centers the window in physical pixels by scaling the size back up.
        Position=new PixelPoint(area.X+(area.Width-(int)(Width*scale))/2,area.Y+(area.Height-(int)(Height*scale))/2);
    }
    public int PointerDragStarts{get;private set;}
    public double PointerDragDistance{get;private set;}
    public void SetDragVerification(bool passed)
    {
        Title=passed?"Codex 任务中心 · 拖动验证通过":"Codex 任务中心 · 拖动验证（示例）";
        brandLabel.Text=passed?"Codex 任务中心 · 拖动已验证":"Codex 任务中心 · 请拖动标题栏";
    }
    private void BeginPointerDrag()
    {
        // Remembers where and when a title-bar drag began, and counts it.
        dragOrigin=Position;dragStartedAt=J.Now;PointerDragStarts++;
    }
    private void ObservePointerDrag()
    {
        // Ignores moves when no drag has started, when more than 10 J.Now units have passed since
        // it began, or when the window is not in its normal state.
        if(PointerDragStarts==0||J.Now-dragStartedAt>10||WindowState!=WindowState.Normal)return;
        var dx=Position.X-dragOrigin.X;var dy=Position.Y-dragOrigin.Y;
        // Keeps the largest straight-line distance seen, so moving back toward the start does not
        // lower it.
        PointerDragDistance=Math.Max(PointerDragDistance,Math.Sqrt((double)dx*dx+(double)dy*dy));
    }
    private void ToggleMaximize()=>WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;
    public bool IsTitleDragPoint(Point point)
    {
        var hit=this.InputHitTest(point) as Visual;
        // True when the hit element is the drag region itself or any element inside it.
        return hit is not null&&(hit==titleDragRegion||hit.GetVisualAncestors().Contains(titleDragRegion));
    }
}
