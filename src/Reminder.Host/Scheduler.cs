using Reminder.Core;

/// Repeats due reminders: runs the engine's tick about every second.
public sealed class Scheduler(Engine engine, ILogger<Scheduler> logger) : BackgroundService
{
  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    while (!stoppingToken.IsCancellationRequested)
    {
      // A failing tick is only logged, so one bad tick never ends the loop. The next tick runs
      // about a second later.
      try { engine.Tick(); }
      catch (Exception ex) { logger.LogError(ex, "Reminder tick failed"); }
      try { await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken); } catch (OperationCanceledException) { break; }
    }
  }
}

/// Follows the bridge or native control state of Codex sessions about every second.
public sealed class BridgeWatcher(Engine engine, ILogger<BridgeWatcher> logger) : BackgroundService
{
  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    while (!stoppingToken.IsCancellationRequested)
    {
      // Cancellation ends polling only when the host is stopping. Any other cancellation is logged
      // like a failure and polling goes on.
      try { await engine.PollControl(stoppingToken); }
      catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
      catch (Exception ex) { logger.LogError(ex, "Control poll failed"); }
      try { await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken); } catch (OperationCanceledException) { break; }
    }
  }
}
