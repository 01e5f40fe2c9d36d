/*
 * Holds the application's version string as a compile-time constant.
 */
namespace Reminder.Core;
public static class AppVersion
{
    public const string Value = "0.9.4";
}
