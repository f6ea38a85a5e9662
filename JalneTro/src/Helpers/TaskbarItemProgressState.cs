/*
 * Taskbar progress states: none, indeterminate, normal, error or paused.
 */
namespace JalneTro.Helpers
{
    public enum TaskbarItemProgressState
    {
        None = 0,
        Indeterminate = 1,
        Normal = 2,
        Error = 3,
        Paused = 4,
    }
}
