/*
 * Polls the window's pointer-drag counters every 200 ms and rewrites a JSON diagnostics record,
 * marking the window verified and stopping once a drag covers at least 4 pixels.
 */
using System;
using System.IO;
using Avalonia.Threading;
using System.Text.Json.Nodes;
using Reminder.Core;
namespace Reminder.Desktop;
internal static class DragVerification{
 public static DispatcherTimer Start(CenterWindow center){
  var path=Path.Combine(Paths.Data,"diagnostics","native-drag-check.json");
  var started=J.Now;
  center.SetDragVerification(false);
  Write(false);
  var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(200)};
  int lastStarts=0;
  double lastDistance=0;
  timer.Tick+=(_,_)=>{
   // Skips ticks with no drag yet or unchanged counters, so the file is rewritten only after new
   // movement.
   if(center.PointerDragStarts==0||(center.PointerDragStarts==lastStarts&&center.PointerDragDistance==lastDistance))return;
   lastStarts=center.PointerDragStarts;
   lastDistance=center.PointerDragDistance;
   // A 3.5-pixel drag writes a failing record and polling continues.
   bool passed=lastDistance>=4;
   Write(passed);
   if(passed){
    center.SetDragVerification(true);
    timer.Stop();
   }
  };
  timer.Start();
  return timer;
  // Each record reuses the captured start time but reads the counters fresh.
  void Write(bool passed)=>J.WriteAtomic(path,new JsonObject{
   ["version"]=AppVersion.Value,
   ["started_at"]=started,
   ["checked_at"]=J.Now,
   ["passed"]=passed,
   ["phase"]=passed?"pointer_drag_moved_window":"awaiting_pointer_drag",
   ["pointer_drag_starts"]=center.PointerDragStarts,
   ["distance_pixels"]=center.PointerDragDistance,
   ["method"]="pointer_event_and_window_position"
  });
 }
}
