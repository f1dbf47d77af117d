/*
 * Caches the sparse-text OCR word layout of one page per thread, so that repeated ReadWords calls
 * on the same image run Tesseract only once. BeginPage installs thread-static state for an image
 * path and returns a scope whose disposal restores the prior state, so scopes nest and should be
 * disposed in reverse order on the same thread. ReadWords matches full paths case-insensitively.
 * On a match it returns cached words or runs OCR and stores them. Otherwise it runs OCR uncached
 * and times it under the image's own folder as page 0.
 */
using TesseractOCR.Enums;
using TesseractOCR.Layout;
using TesseractOCR.Pix;

namespace GallaLor.functions
{
    public sealed record GalvatraModelDownloadProgress(long BytesDownloaded, long TotalBytes)
    {
        /// <summary>
        /// Null when the total is zero or negative. For example, 50 of 200 bytes gives 25, and an
        /// overcount such as 250 of 200 is clamped to 100.
        /// </summary>
        public double? Percent => TotalBytes > 0
            ? Math.Clamp(BytesDownloaded * 100.0 / TotalBytes, 0, 100)
            : null;
    }

    internal sealed record GalvatraPageSymbol(string Text, float Confidence, int X, int Y, int Width, int Height);

    internal sealed record GalvatraPageWord(string Text, float Confidence, int X, int Y, int Width, int Height, IReadOnlyList<GalvatraPageSymbol> Symbols);

    internal static class GalvatraPageLayoutCache
    {
        /// <summary>
        /// Each thread sees only its own state, so a page begun on one thread gives no caching on
        /// another.
        /// </summary>
        [ThreadStatic] private static State? _state;

        public static IDisposable BeginPage(string imagePath, string detailFolder, int pageNumber)
        {
            var previous = _state;
            _state = new State(Path.GetFullPath(imagePath), detailFolder, pageNumber, null);
            return new Scope(previous);
        }

        public static IReadOnlyList<GalvatraPageWord> ReadWords(TesseractOCR.Engine engine, string imagePath)
        {
            var fullImagePath = Path.GetFullPath(imagePath);
            var state = _state;
            // A cache hit needs a scope for this same path that has already stored words.
            if (state is not null && string.Equals(state.ImagePath, fullImagePath, StringComparison.OrdinalIgnoreCase) && state.Words is not null)
                return state.Words;

            // Outside a matching scope, timing goes next to the image, or to the app base folder
            // if the path has no directory.
            var timingFolder = state is not null && string.Equals(state.ImagePath, fullImagePath, StringComparison.OrdinalIgnoreCase)
                ? state.DetailFolder
                : Path.GetDirectoryName(fullImagePath) ?? AppContext.BaseDirectory;
            var pageNumber = state is not null && string.Equals(state.ImagePath, fullImagePath, StringComparison.OrdinalIgnoreCase)
                ? state.PageNumber
                : 0;
            using var timing = GalvatraPerformanceTrace.Measure(timingFolder, pageNumber, "full-page-sparse-layout");
            var words = new List<GalvatraPageWord>();
            using var image = TesseractOCR.Pix.Image.LoadFromFile(fullImagePath);
            using var page = engine.Process(image, PageSegMode.SparseText);
            foreach (var block in page.Layout)
            foreach (var paragraph in block.Paragraphs)
            foreach (var line in paragraph.TextLines)
            foreach (var word in line.Words)
            {
                // Words without a bounding box or with blank text are dropped. Symbols without a
                // box are dropped, but blank symbol text is kept.
                if (word.BoundingBox is not { } box) continue;
                var text = word.Text?.Trim() ?? string.Empty;
                if (text.Length == 0) continue;
                var symbols = new List<GalvatraPageSymbol>();
                foreach (var symbol in word.Symbols)
                {
                    if (symbol.BoundingBox is not { } symbolBox) continue;
                    symbols.Add(new GalvatraPageSymbol(symbol.Text?.Trim() ?? string.Empty, symbol.Confidence, symbolBox.X1, symbolBox.Y1, symbolBox.Width, symbolBox.Height));
                }
                words.Add(new GalvatraPageWord(text, word.Confidence, box.X1, box.Y1, box.Width, box.Height, symbols));
            }
            if (state is not null && string.Equals(state.ImagePath, fullImagePath, StringComparison.OrdinalIgnoreCase))
                _state = state with { Words = words };
            return words;
        }

        private sealed record State(string ImagePath, string DetailFolder, int PageNumber, IReadOnlyList<GalvatraPageWord>? Words);

        private sealed class Scope : IDisposable
        {
            private State? _previous;

            public Scope(State? previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                // Restores the state that was current when BeginPage ran, not simply null.
                _state = _previous;
                _previous = null;
            }
        }
    }
}
