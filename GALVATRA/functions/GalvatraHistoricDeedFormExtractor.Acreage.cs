/*
 * Reads acreage figures from a scanned historic deed page by locating a boundary word, running a
 * text detector over the band of the page above it, and rereading promising rows with a separate
 * handwriting recognizer. Detector rows are mapped back to page coordinates and kept as candidates
 * when they hold an acre-like word or a wide tract word; a tract row with no acre word can also
 * pull in a nearby following acre row as a wrapped candidate. Each candidate is reread over one to
 * three crop rectangles, and matching readings are tallied into one value per row. Values read
 * near the same height are merged, and the results become a single acreage or a two-tract string.
 * The recognizer is created lazily and kept in `_historicV6Recognizer` across calls, while the
 * detector may be released after each call in low memory mode.
 */
using RapidOcrNet;
using SkiaSharp;
using System.Text.RegularExpressions;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    /// <summary>
    /// Returns false with an empty `tract` whenever no boundary, no detector rows, no candidates,
    /// no recognizer or no agreeing value is found, so callers only need to check the return value.
    /// </summary>
    private bool TryExtractLocalizedHistoricAcreages(
        SKBitmap source,
        IReadOnlyList<WordBox> words,
        string detailFolder,
        int pageNumber,
        out string tract)
    {
        tract = string.Empty;
        if (words.Count == 0)
        {
            return false;
        }

        // Prefers a boundary word whose right edge lies in the right 28% of the page and whose top
        // lies between 22% and 72% of the height; of those, the leftmost sets the Y. An empty
        // match yields 0, which the check below treats as not found.
        int boundaryY = words
            .Where(word => word.X + word.Width >= source.Width * 0.72 &&
                word.Y > source.Height * 0.22 &&
                word.Y < source.Height * 0.72)
            .Where(word => IsHistoricBoundary(word.Text))
            .OrderBy(word => word.X)
            .Select(word => word.Y)
            .FirstOrDefault();

        // Fallback: the topmost boundary word anywhere across the width with a top between 22% and
        // 62% of the height.
        if (boundaryY <= 0)
        {
            boundaryY = words
                .Where(word => word.Y > source.Height * 0.22 &&
                    word.Y <= source.Height * 0.62)
                .Where(word => IsHistoricBoundary(word.Text))
                .OrderBy(word => word.Y)
                .Select(word => word.Y)
                .FirstOrDefault();
        }

        if (boundaryY <= 0)
        {
            return false;
        }

        // The search band spans 4% to 96% of the width and ends 12 px above the boundary, reaching
        // 30% of the page height above it and always at least 100 px tall. For a 2000×3000 page
        // with boundary Y 1500, this gives Rect(80, 600, 1840, 888).
        int minX = (int)Math.Round(source.Width * 0.04);
        int maxX = (int)Math.Round(source.Width * 0.96);
        int minY = Math.Max(0, boundaryY - (int)Math.Round(source.Height * 0.30));
        int maxY = Math.Max(minY + 100, boundaryY - 12);
        Rect searchBounds = new(minX, minY, Math.Max(2, maxX - minX), Math.Max(2, maxY - minY));
        List<ManuscriptRow> localizedRows = [];

        using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "historic-acreage-localized-detect"))
        using (SKBitmap localizedSource = Crop(source, searchBounds, 0))
        using (SKBitmap? boundedInput = CreateBoundedDetectorInput(localizedSource, maxSide: 1_800))
        {
            // When no downscaled copy is returned, the crop itself goes to the detector, and both
            // scales below are then 1.
            SKBitmap detectorInput = boundedInput ?? localizedSource;
            // These ratios convert detector box points back to crop pixels before the crop's
            // offset is added; the Max guards against division by zero.
            double detectorXScale = localizedSource.Width / (double)Math.Max(1, detectorInput.Width);
            double detectorYScale = localizedSource.Height / (double)Math.Max(1, detectorInput.Height);
            RapidOcrOptions options = new()
            {
                DoAngle = false,
                TextScore = 0.12f,
                BoxScoreThresh = 0.14f,
                BoxThresh = 0.14f,
                UnClipRatio = 1.45f,
                MinHeight = 4,
                LimitSideLen = Math.Max(detectorInput.Width, detectorInput.Height) + 32
            };

            try
            {
                OcrResult detected = GetLocalizedOcr().Detect(detectorInput, options, CancellationToken.None);
                foreach (TextBlock block in detected.TextBlocks)
                {
                    if (block.BoxPoints is not { Length: > 0 })
                    {
                        continue;
                    }

                    string blockText = PdfOcrTextCleaner.CleanRawOcr(block.Text ?? string.Empty);
                    blockText = Regex.Replace(blockText, @"\s+", " ").Trim();
                    // Drops fragments shorter than two characters and any block mentioning the
                    // scanner app's watermark text.
                    if (blockText.Length < 2 ||
                        Regex.IsMatch(blockText, @"(?i)CamScanner"))
                    {
                        continue;
                    }

                    // A block without character scores gets a mean of 0, so the check below always
                    // rejects it.
                    double meanCharacterScore = block.CharScores is { Length: > 0 }
                        ? block.CharScores.Average()
                        : 0;
                    if (block.BoxScore < 0.14f ||
                        meanCharacterScore < 0.16)
                    {
                        continue;
                    }

                    int left = searchBounds.X +
                        (int)Math.Floor(block.BoxPoints.Min(point => point.X) * detectorXScale);
                    int top = searchBounds.Y +
                        (int)Math.Floor(block.BoxPoints.Min(point => point.Y) * detectorYScale);
                    int right = searchBounds.X +
                        (int)Math.Ceiling(block.BoxPoints.Max(point => point.X) * detectorXScale);
                    int bottom = searchBounds.Y +
                        (int)Math.Ceiling(block.BoxPoints.Max(point => point.Y) * detectorYScale);
                    // Clamping keeps each row at least 1 px wide and tall and inside the page,
                    // even when scaling rounds a box past the edge.
                    left = Math.Clamp(left, 0, source.Width - 2);
                    top = Math.Clamp(top, 0, source.Height - 2);
                    right = Math.Clamp(right, left + 1, source.Width);
                    bottom = Math.Clamp(bottom, top + 1, source.Height);

                    // The row's confidence is the weaker of the box score and the mean character
                    // score.
                    localizedRows.Add(new ManuscriptRow(
                        blockText,
                        left,
                        top,
                        right - left,
                        bottom - top,
                        0,
                        Math.Min(block.BoxScore, (float)meanCharacterScore)));
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on success and failure alike, so low memory mode frees the detector even
                // when detection throws.
                if (GalvatraRuntimeTuning.LowMemoryMode)
                {
                    ReleaseLocalizedDetector();
                }
            }
        }

        if (localizedRows.Count == 0)
        {
            return false;
        }

        // Sorting top to bottom, then left to right, is what the forward scan for wrapped acre
        // lines below relies on.
        localizedRows = localizedRows
            .OrderBy(row => row.Y)
            .ThenBy(row => row.X)
            .ToList();

        List<(ManuscriptRow Row, bool Wrapped)> candidates = [];
        for (int index = 0; index < localizedRows.Count; index++)
        {
            ManuscriptRow current = localizedRows[index];
            bool containsAcreToken = ContainsLocalizedAcreToken(current.Text);
            bool containsTract = ContainsLocalizedTractToken(current.Text);

            // A tract word alone qualifies a row only when the row spans at least 18% of the page
            // width.
            if (containsAcreToken ||
                (containsTract && current.Width >= source.Width * 0.18))
            {
                candidates.Add((current, false));
            }

            // Only a tract row with no acre word and no word near "LAND" looks ahead for a wrapped
            // continuation.
            if (!containsTract ||
                containsAcreToken ||
                RowContainsNearToken(current.Text, "LAND", 2))
            {
                continue;
            }

            // Looks at later rows whose tops are at most 72 px below this one and takes the first
            // with an acre word. That row may already be an unwrapped candidate; it is added again
            // with the wrapped flag and gets the wrapped reread rectangles.
            ManuscriptRow? followingWrapped = localizedRows
                .Skip(index + 1)
                .TakeWhile(next => next.Y - current.Y <= 72)
                .FirstOrDefault(next => ContainsLocalizedAcreToken(next.Text));
            if (followingWrapped is not null)
            {
                candidates.Add((followingWrapped, true));
            }
        }

        // Candidates sharing a top, left edge and wrapped flag collapse to the one with the
        // largest area. At most the eight highest on the page are then kept, to bound the number
        // of recognizer calls.
        candidates = candidates
            .GroupBy(candidate => (
                Y: candidate.Row.Y,
                X: Math.Min(candidate.Row.X, candidate.Row.X),
                Correction: candidate.Wrapped))
            .Select(group => group
                .OrderByDescending(candidate => candidate.Row.Width * candidate.Row.Height)
                .First())
            .OrderBy(candidate => candidate.Row.Y)
            .Take(8)
            .ToList();

        if (candidates.Count == 0)
        {
            return false;
        }

        // The recognizer is created on first use and stored in the field, so a later call skips
        // creation.
        if (_historicV6Recognizer is null &&
            !GalvatraHistoricV6Recognizer.TryCreate(out _historicV6Recognizer))
        {
            return false;
        }

        if (_historicV6Recognizer is null)
        {
            return false;
        }

        List<(int Y, string Value, int Quality)> accepted = [];
        using (GalvatraPerformanceTrace.Measure(detailFolder, pageNumber, "historic-acreage-v6"))
        foreach (var (row, wrapped) in candidates)
        {
            bool acreageContext = ContainsLocalizedAcreToken(row.Text) || ContainsLocalizedTractToken(row.Text);
            // True when the detector text already parses as an acreage. The rereads are then only
            // used to confirm or refine it, and a reread is accepted only if it shares the same
            // whole number.
            bool requestedDecimal = TryParseLocalizedAcreage(
                row.Text,
                acreageContext,
                out string? detectorAcreage,
                out int detectorQuality);
            // Per distinct acreage (case-insensitive), this holds the summed quality, the number
            // of rereads that produced it, and the highest single quality.
            Dictionary<string, (int Score, int Hits, int Best)> candidateTallies = new(StringComparer.OrdinalIgnoreCase);
            List<Rect> rereads = BuildLocalizedAcreageRereads(source, row, wrapped);
            // A parsed row is reread only over the second rectangle, which for an unwrapped row is
            // the one trimmed 10% from the left. Otherwise up to three are tried; a wrapped row
            // has only two.
            foreach (Rect marker in (requestedDecimal
                    ? rereads.Skip(1).Take(1)
                    : rereads.Take(3)))
            {
                try
                {
                    // Wrapped rows ask for 10 alternative readings instead of 6. The main reading
                    // comes first, so on equal quality it wins in the selection below.
                    HistoricV6Result readings = _historicV6Recognizer.RecognizeWithAlternatives(
                        source,
                        marker.X,
                        marker.Y,
                        marker.Width,
                        marker.Height,
                        wrapped ? 10 : 6);
                    List<string> candidateReadings = [readings.Reading.Text];
                    candidateReadings.AddRange(readings.Alternatives.Select(a => a.Text));
                    if (!TrySelectLocalizedAcreage(
                        candidateReadings,
                        acreageContext,
                        out string acreage,
                        out int quality))
                    {
                        continue;
                    }

                    if (candidateTallies.TryGetValue(acreage, out var tally))
                    {
                        candidateTallies[acreage] = (tally.Score + quality, tally.Hits + 1, Math.Max(tally.Best, quality));
                    }
                    else
                    {
                        candidateTallies[acreage] = (quality, 1, quality);
                    }

                    // Stops rereading once a reading reaches quality 5 or more and, for a parsed
                    // row, agrees on the whole number with the detector value.
                    if (quality >= 5 &&
                        (!requestedDecimal || SharesLocalizedAcreageWhole(detectorAcreage, acreage)))
                    {
                        break;
                    }
                }
                catch
                {
                }
            }

            string value = string.Empty;
            int qualityScore = 0;
            // For a parsed row, only tallies with the detector's whole number count, ranked by
            // summed score and then best score. If none remains, the detector value itself is
            // kept.
            if (requestedDecimal)
            {
                var selected = candidateTallies
                    .Where(pair => SharesLocalizedAcreageWhole(detectorAcreage, pair.Key))
                    .OrderByDescending(pair => pair.Value.Score)
                    .ThenByDescending(pair => pair.Value.Best)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(selected.Key))
                {
                    value = selected.Key;
                    // Best dominates and Hits breaks ties, so best 6 with 2 hits scores 62.
                    qualityScore = (selected.Value.Best * 10) + selected.Value.Hits;
                }
                else
                {
                    // When no matching reading survives, keep the detector reading as a
                    // low-quality fallback.
                    value = detectorAcreage!;
                    // The +1 stands in for a single hit. For example, detector quality 4 gives 41,
                    // which ranks below any reread value with best quality 5 or more.
                    qualityScore = detectorQuality * 10 + 1;
                }
            }
            else if (candidateTallies.Count > 0)
            {
                // Without a detector value, agreement across rereads (Hits) outranks summed and
                // best quality, and only values that pass `IsSupportedHistoricAcreage` are
                // considered.
                var selected = candidateTallies
                    .Where(pair => IsSupportedHistoricAcreage(pair.Key))
                    .OrderByDescending(pair => pair.Value.Hits)
                    .ThenByDescending(pair => pair.Value.Score)
                    .ThenByDescending(pair => pair.Value.Best)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(selected.Key))
                {
                    value = selected.Key;
                    qualityScore = (selected.Value.Best * 10) + selected.Value.Hits;
                }
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                accepted.Add((row.Y, value, qualityScore));
            }
        }

        if (accepted.Count == 0)
        {
            return false;
        }

        // Items are processed top first and, at equal Y, highest quality first. An item matching
        // an already merged value within 72 px replaces it only when its quality is strictly
        // higher.
        List<(int Y, string Value, int Quality)> merged = [];
        foreach (var item in accepted.OrderBy(item => item.Y).ThenByDescending(item => item.Quality))
        {
            int sameValue = merged.FindIndex(existing =>
                Math.Abs(existing.Y - item.Y) <= 72 &&
                string.Equals(existing.Value, item.Value, StringComparison.OrdinalIgnoreCase));
            if (sameValue < 0)
            {
                merged.Add(item);
            }
            else if (item.Quality > merged[sameValue].Quality)
            {
                merged[sameValue] = item;
            }
        }

        // A single merged value is returned as is, without the tract labels.
        if (merged.Count == 1)
        {
            tract = merged[0].Value;
            return true;
        }

        merged = merged.OrderBy(item => item.Y).ToList();
        // Any detector row below the first value's height that carries a tract word is taken as a
        // second tract section. The first two values by height then become the labelled pair.
        bool hasWrappedCorrection = localizedRows.Any(row =>
            row.Y > merged[0].Y &&
            ContainsLocalizedTractToken(row.Text));
        if (merged.Count >= 2 && hasWrappedCorrection)
        {
            tract = "First Tract: " + merged[0].Value + " | Second Tract: " + merged[1].Value;
            return true;
        }

        // Several values that all read the same (case-insensitive) still collapse to one;
        // otherwise they disagree and nothing is returned.
        if (merged.Select(item => item.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
        {
            tract = merged[0].Value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the crop rectangles for rereading one candidate row, in the order the caller indexes
    /// them: two for a wrapped row and three otherwise.
    /// </summary>
    private static List<Rect> BuildLocalizedAcreageRereads(
        SKBitmap source,
        ManuscriptRow row,
        bool wrapped)
    {
        List<Rect> rereads = [];
        if (wrapped)
        {
            // A wrapped band starts 14 px above the row and is up to 140 px tall, clipped at the
            // page bottom.
            int wrappedTop = Math.Max(0, row.Y - 14);
            int wrappedHeight = Math.Min(source.Height - wrappedTop, 140);
            // The first wrapped rectangle skips at least 20 px into the row and is at least 220 px
            // or 11% of the page wide. For a 2000 px page and a row at X 300 with width 400, it is
            // at X 320 and 220 wide.
            int wrappedLeft = row.X + Math.Max(20, (int)Math.Round(row.Width * 0.013));
            wrappedLeft = Math.Clamp(wrappedLeft, 0, source.Width - 2);
            int wrappedWidth = Math.Min(
                source.Width - wrappedLeft,
                Math.Max(220, (int)Math.Round(source.Width * 0.11)));
            rereads.Add(new Rect(wrappedLeft, wrappedTop, wrappedWidth, wrappedHeight));

            // The second wrapped rectangle moves 25 px back left, but never left of the row, and
            // widens to at least 14% of the page; in the same example, X 300 and width 280.
            int left = Math.Max(row.X, wrappedLeft - 25);
            int width = Math.Min(source.Width - left, Math.Max(wrappedWidth, (int)Math.Round(source.Width * 0.14)));
            rereads.Add(new Rect(left, wrappedTop, width, wrappedHeight));
            return rereads;
        }

        {
            // Padding is at least 50 px sideways and 18 px vertically. A row at (400, 800) sized
            // 1000×60 gives an expanded box (350, 782, 1100, 96).
            int horizontalPad = Math.Max(50, row.Width / 20);
            int verticalPad = Math.Max(18, row.Height / 5);
            int expandedTop = Math.Max(0, row.Y - verticalPad);
            int expandedBottom = Math.Min(source.Height, row.Y + row.Height + verticalPad);
            int expandedLeft = Math.Max(0, row.X - horizontalPad);
            int expandedRight = Math.Min(source.Width, row.X + row.Width + horizontalPad);
            rereads.Add(new Rect(
                expandedLeft,
                expandedTop,
                expandedRight - expandedLeft,
                expandedBottom - expandedTop));

            // The second rectangle drops the first 10% of the row and is at least 220 px wide. In
            // the example it starts at 500 and is 880 wide, over the same vertical band as the
            // first.
            int decimalLeft = row.X + (int)Math.Round(row.Width * 0.10);
            int decimalWidth = (int)Math.Round(row.Width * 0.88);
            decimalLeft = Math.Clamp(decimalLeft, 0, source.Width - 2);
            decimalWidth = Math.Min(Math.Max(decimalWidth, 220), source.Width - decimalLeft);
            rereads.Add(new Rect(decimalLeft, expandedTop, decimalWidth, expandedBottom - expandedTop));

            // The third rectangle is similar but taller upward: from 50 px above the row to 20 px
            // below it. In the example it runs from 750 to 880.
            int compactLeft = row.X + (int)Math.Round(row.Width * 0.095);
            int compactWidth = (int)Math.Round(row.Width * 0.90);
            compactLeft = Math.Clamp(compactLeft, 0, source.Width - 2);
            compactWidth = Math.Min(Math.Max(compactWidth, 220), source.Width - compactLeft);
            int compactTop = Math.Max(0, row.Y - 50);
            int compactBottom = Math.Min(source.Height, row.Y + row.Height + 20);
            rereads.Add(new Rect(compactLeft, compactTop, compactWidth, compactBottom - compactTop));
        }
        return rereads;
    }

    /// <summary>
    /// True when any run of three or more letters is a listed misreading of "acre" or "acres", or
    /// starts with "ac", has four or more letters and passes `Similar` against ACRE or ACRES with
    /// the argument 2.
    /// </summary>
    private static bool ContainsLocalizedAcreToken(string? text)
    {
        foreach (Match token in Regex.Matches(text ?? string.Empty, @"[A-Za-z]{3,}"))
        {
            string value = token.Value;
            if (Regex.IsMatch(value, @"(?i)^(?:acres?|aeres?|acree?s?|aces|acus|acues)$"))
            {
                return true;
            }

            if (value.Length >= 4 &&
                value.StartsWith("ac", StringComparison.OrdinalIgnoreCase) &&
                (Similar(value, "ACRE", 2) || Similar(value, "ACRES", 2)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps the parse with the strictly highest quality among non-blank readings, so the earliest
    /// reading wins ties. A parse with quality 0 or less is never kept.
    /// </summary>
    private static bool TrySelectLocalizedAcreage(
        IReadOnlyList<string> readings,
        bool defaultContext,
        out string acreage,
        out int quality)
    {
        acreage = string.Empty;
        quality = 0;
        foreach (string reading in readings.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            if (TryParseLocalizedAcreage(reading, defaultContext, out string? parsed, out int parsedQuality) &&
                parsedQuality > quality)
            {
                acreage = parsed!;
                quality = parsedQuality;
            }
        }

        return !string.IsNullOrWhiteSpace(acreage);
    }

    /// <summary>
    /// Compares the leading run of up to three digits of each value. "12.5" and "12.75" match,
    /// while "120" and "12" do not. Null or non-numeric input on either side gives false.
    /// </summary>
    private static bool SharesLocalizedAcreageWhole(string? left, string? right)
    {
        Match leftMatch = Regex.Match(left ?? string.Empty, @"^\s*(?<whole>\d{1,3})");
        Match rightMatch = Regex.Match(right ?? string.Empty, @"^\s*(?<whole>\d{1,3})");
        return leftMatch.Success &&
            rightMatch.Success &&
            leftMatch.Groups["whole"].Value.Equals(rightMatch.Groups["whole"].Value, StringComparison.Ordinal);
    }
}
