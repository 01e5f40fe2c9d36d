/*
 * Starts the desktop app after Velopack's startup handling. The two smoke flags instead run
 * UpdateSmoke to completion and return Environment.ExitCode without opening any window.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Linq;
using Velopack;

namespace Reminder.Desktop;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        if (args.Contains("--update-smoke") || args.Contains("--update-smoke-done"))
        {
            UpdateSmoke.Run(args).GetAwaiter().GetResult();
            return Environment.ExitCode;
        }
        // With OnExplicitShutdown, hiding or closing every window does not end the app; only an
        // explicit shutdown does.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
