namespace Alvilix.ME.Diagnostics
{
    /// <summary>The engine parts a log message comes from.</summary>
    [Flags]
    public enum Aspects
    {
        None = 0,
        EngineCommand = 1,
        Container = 2,
        VideoRenderer = 4,
        AudioRenderer = 8,
        Events = 16,
    }

    /// <summary>
    /// Engine log, written to the trace output.
    /// </summary>
    public static class Logging
    {
        public static void LogError(object sender, Aspects aspect, string message, Exception exception)
        {
            System.Diagnostics.Trace.TraceError($"[{aspect}] {message} {exception}");
        }

        public static void LogWarning(object sender, Aspects aspect, string message)
        {
            System.Diagnostics.Trace.TraceWarning($"[{aspect}] {message}");
        }
    }
}
