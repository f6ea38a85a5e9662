/*
 * Forwards log events at Error level or above that carry an exception to
 * DesktopInsights.RecordError, and drops all others.
 */
using log4net.Appender;
using log4net.Core;

namespace JalneTro.Classes;

internal sealed class InsightsLogAppender : AppenderSkeleton
{
    protected override void Append(LoggingEvent loggingEvent)
    {
        if (loggingEvent.Level >= Level.Error && loggingEvent.ExceptionObject is { } error)
            DesktopInsights.RecordError(error);
    }
}
