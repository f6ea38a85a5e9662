/*
 * Export states: in progress, finished, error, fail or cancelled.
 */
namespace JalneTro.Helpers
{
    public enum ExportStatus
    {
        InProgress = 0,
        Finished = 1,
        Error = 2,
        Fail = 3,
        Cancelled = 4,
    }
}
