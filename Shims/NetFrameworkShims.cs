/*
 * Members newer than net48 that the code calls and that no served package (Polyfill and the rest)
 * supplies. Compiled into every project through Directory.Build.props.
 */
static class NetFrameworkShims
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
    extension(Environment)
    {
        /// <summary>Milliseconds since the system started.</summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }
    extension(DateTimeOffset)
    {
        public static DateTimeOffset UnixEpoch => new(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
    }
}
