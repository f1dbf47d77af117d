/*
 * Times a named stage and, on disposal, appends one tab-separated line to galvatra-timing.log in
 * the given folder. The variable GALLALOR_GALVATRA_TIMING is read on every Measure call, and only
 * the exact value "1" enables logging. Any other value returns a shared scope that does nothing.
 */
using System.Diagnostics;

namespace GallaLor.functions
{
    internal static class GalvatraPerformanceTrace
    {
        private static readonly object Sync = new();

        public static IDisposable Measure(string detailFolder, int pageNumber, string stage)
        {
            if (!string.Equals(Environment.GetEnvironmentVariable("GALLALOR_GALVATRA_TIMING"), "1", StringComparison.Ordinal))
                return NoopScope.Instance;
            return new Scope(detailFolder, pageNumber, stage);
        }

        private sealed class Scope : IDisposable
        {
            private readonly string _detailFolder;
            private readonly int _pageNumber;
            private readonly string _stage;
            /// <summary>
            /// Starts on construction, so the time covers the span from Measure to Dispose.
            /// </summary>
            private readonly Stopwatch _watch = Stopwatch.StartNew();

            public Scope(string detailFolder, int pageNumber, string stage)
            {
                _detailFolder = detailFolder;
                _pageNumber = pageNumber;
                _stage = stage;
            }

            public void Dispose()
            {
                _watch.Stop();
                try
                {
                    var path = Path.Combine(_detailFolder, "galvatra-timing.log");
                    // Produces a line such as a local timestamp, then page=3, the stage name and
                    // 1234ms, with milliseconds rounded to whole numbers.
                    var line = $"{DateTime.Now:O}\tpage={_pageNumber}\t{_stage}\t{_watch.Elapsed.TotalMilliseconds:F0}ms{Environment.NewLine}";
                    // Serializes directory creation and appends across threads in this process.
                    // The folder is created if it is missing.
                    lock (Sync)
                    {
                        Directory.CreateDirectory(_detailFolder);
                        File.AppendAllText(path, line);
                    }
                }
                catch
                {
                    // Timing logs must never alter conversion results.
                }
            }
        }

        private sealed class NoopScope : IDisposable
        {
            /// <summary>
            /// One shared instance is enough because Dispose has no state to clear.
            /// </summary>
            public static readonly NoopScope Instance = new();
            public void Dispose() { }
        }
    }
}
