/*
 * Empty class whose Execute method does nothing and holds no state.
 */
namespace Reminder.Ui.Components;

public class _Imports
{
    protected void Execute()
    {
    }
}
