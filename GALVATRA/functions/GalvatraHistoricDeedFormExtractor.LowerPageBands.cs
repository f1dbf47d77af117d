/*
 * Finds crop rectangles in the lower part of a page image from OCR word boxes: a band around a
 * repeated-grantee row, an execution band, and footer bands for a clerk marker and for a filed or
 * recorded date line. Each builder keeps words inside a vertical fraction of the bitmap height,
 * picks an anchor word by fuzzy matching through Similar, and sizes a Rect around it with pixel
 * minimums limited to the bitmap. Most builders return null when no anchor is found.
 * BuildExecutionBand always returns a rectangle: it tries a witness word, then a SIGNED word, then
 * a fixed band.
 */
using System.Text.RegularExpressions;
using SkiaSharp;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    /// <summary>
    /// Looks only at words between 45% and 68% of the page height and keeps those that
    /// RepeatGranteeTokenScore scores above zero.
    /// </summary>
    private static Rect? BuildRepeatedGranteeBand(SKBitmap source, IReadOnlyList<WordBox> words)
    {
        var repeated = words
            .Where(w => w.Y > source.Height * 0.45 && w.Y < source.Height * 0.68)
            .Select(w => (Word: w, Score: RepeatGranteeTokenScore(w.Text)))
            .Where(x => x.Score > 0)
            .ToList();
        if (repeated.Count == 0) return null;

        // Rows are grouped by Y divided by 75. The winner is the row with the highest summed
        // score, which must be at least 2, and ties go to the upper row. For example, UNTO (2)
        // plus SAID (1) gives 3 and beats a lone HEIRS row, which scores 1 and is dropped.
        var rowY = repeated
            .GroupBy(x => x.Word.Y / 75)
            .Select(g => new { Y = g.Average(x => x.Word.Y), Score = g.Sum(x => x.Score) })
            .Where(g => g.Score >= 2)
            .OrderByDescending(g => g.Score)
            .ThenBy(g => g.Y)
            .Select(g => (double?)g.Y)
            .FirstOrDefault();
        if (rowY is null) return null;

        // Takes the SAID word closest to the row's average Y within 130; on equal distance the
        // rightmost one wins.
        var saidAnchor = words
            .Where(w => Similar(w.Text, "SAID", 1))
            .Where(w => Math.Abs(w.Y - rowY.Value) <= 130)
            .OrderBy(w => Math.Abs(w.Y - rowY.Value))
            .ThenByDescending(w => w.X)
            .FirstOrDefault();
        // With an anchor the band starts 10 above it; without one it starts 45 above the row
        // average.
        var top = saidAnchor is not null ? Math.Clamp(saidAnchor.Y - 10, 0, source.Height - 2) : Math.Clamp((int)Math.Round(rowY.Value) - 45, 0, source.Height - 2);
        // A SAID word beyond 62% of the width makes the band span 10% to 95% of the width. A word
        // between 45% and 62% starts the band 8% of the width before it. Otherwise the band starts
        // at 25% of the width. For example, at width 2000 with SAID at X 1000: left is 840 and
        // right is min(2000, 840+760) = 1600.
        var measureBlockRight = saidAnchor is not null && saidAnchor.X > source.Width * 0.62;
        var height = Math.Clamp(saidAnchor is not null ? 230 : 150, 100, source.Height - top);
        var left = measureBlockRight
            ? (int)Math.Round(source.Width * 0.10)
            : saidAnchor is not null && saidAnchor.X > source.Width * 0.45
                ? Math.Max(0, saidAnchor.X - (int)Math.Round(source.Width * 0.08))
                : (int)(source.Width * 0.25);
        var right = measureBlockRight
            ? (int)Math.Round(source.Width * 0.95)
            : Math.Min(source.Width, left + (int)Math.Round(source.Width * 0.38));
        return new Rect(left, top, Math.Max(120, right - left), height);
    }

    /// <summary>
    /// Weights favour the rarer words: PREMISES scores 3, UNTO 2, SAID and HEIRS 1, with wider
    /// match tolerance for the longer words.
    /// </summary>
    private static int RepeatGranteeTokenScore(string? value)
    {
        if (Similar(value, "PREMISES", 2)) return 3;
        if (Similar(value, "UNTO", 1)) return 2;
        if (Similar(value, "SAID", 1)) return 1;
        if (Similar(value, "HEIRS", 2)) return 1;
        return 0;
    }

    /// <summary>
    /// Strips non-letters and uppercases before matching. The exact checks for DO and CON run
    /// first, so a truncated CON scores as high as a full CONVEY.
    /// </summary>
    private static int ConveyanceTokenScore(string? value)
    {
        var compact = Regex.Replace(value ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
        if (compact == "DO") return 1;
        if (compact == "CON") return 3;
        if (Similar(compact, "CONVEY", 3)) return 3;
        if (Similar(compact, "SELL", 2)) return 2;
        if (Similar(compact, "GRANT", 2)) return 2;
        if (Similar(compact, "UNTO", 1)) return 2;
        if (Similar(compact, "SAID", 1)) return 1;
        return 0;
    }

    /// <summary>
    /// With a witness word, the band starts max(45, 2×height) above it and extends max(240,
    /// 8×height) down, capped at the page bottom. For example, Y 1800 and height 30 give y 1740 and
    /// height 240, spanning 4% to 96% of the width.
    /// </summary>
    private static Rect BuildExecutionBand(SKBitmap source, WordBox? witness, IReadOnlyList<WordBox> words)
    {
        if (witness is not null)
        {
            var y = Math.Max(0, witness.Y - Math.Max(45, witness.Height * 2));
            var height = Math.Min(source.Height - y, Math.Max(240, witness.Height * 8));
            return new Rect((int)(source.Width * 0.04), y, (int)(source.Width * 0.92), height);
        }

        var signed = BuildSignedExecutionBand(source, words);
        if (signed is not null) return signed.Value;

        // The last fallback covers 58% to 76% of the page height.
        var fallbackY = (int)Math.Round(source.Height * 0.58);
        var fallbackHeight = (int)Math.Round(source.Height * 0.18);
        return new Rect((int)(source.Width * 0.04), fallbackY, (int)(source.Width * 0.92), fallbackHeight);
    }

    private static Rect? BuildSignedExecutionBand(SKBitmap source, IReadOnlyList<WordBox> words)
    {
        // Uses the topmost SIGNED match lying between 48% and 82% of the height.
        var signed = words
            .Where(w => w.Y > source.Height * 0.48 && w.Y < source.Height * 0.82)
            .Where(w => Similar(w.Text, "SIGNED", 2))
            .OrderBy(w => w.Y)
            .FirstOrDefault();
        if (signed is null) return null;

        // For example, SIGNED at Y 2000 with height 40 gives y 1800 and bottom 2200, so the height
        // is 400. Heights under 180 are raised to 180 but never past the page bottom.
        var y = Math.Clamp(signed.Y - Math.Max(150, signed.Height * 5), 0, source.Height - 2);
        var bottom = Math.Min(source.Height, signed.Y + Math.Max(140, signed.Height * 5));
        var height = Math.Clamp(bottom - y, 180, source.Height - y);
        return new Rect((int)(source.Width * 0.04), y, (int)(source.Width * 0.92), height);
    }

    private static Rect? BuildFooterCountyClerkBand(SKBitmap source, IReadOnlyList<WordBox> words)
    {
        // Picks the lowest CLERK-like word below 82% of the height. Tokens shorter than four
        // letters are rejected before fuzzy matching.
        var marker = words
            .Where(w => w.Y > source.Height * 0.82)
            .Where(w =>
            {
                var compact = Regex.Replace(w.Text ?? string.Empty, "[^A-Za-z]", string.Empty);
                return compact.Length >= 4 && Similar(compact, "CLERK", 2);
            })
            .OrderByDescending(w => w.Y)
            .FirstOrDefault();
        if (marker is null) return null;

        // The band is a right-edge strip from 77% to 98.5% of the width, at least 80 wide. Its
        // height is at least 100 but never extends past the page.
        var left = Math.Clamp((int)Math.Round(source.Width * 0.77), 0, source.Width - 2);
        var top = Math.Clamp(marker.Y - Math.Max(20, marker.Height / 2), 0, source.Height - 2);
        var right = Math.Clamp((int)Math.Round(source.Width * 0.985), left + 80, source.Width);
        var bottom = Math.Min(source.Height, marker.Y + Math.Max(130, marker.Height * 3));
        return new Rect(left, top, right - left, Math.Min(Math.Max(bottom - top, 100), source.Height - top));
    }

    private static Rect? BuildFooterFiledDateLineBand(SKBitmap source, IReadOnlyList<WordBox> words)
    {
        // Words below 72% of the height, ordered top to bottom so the first match is the highest
        // one.
        var bottom = words.Where(w => w.Y > source.Height * 0.72).OrderBy(w => w.Y).ToList();
        if (bottom.Count == 0) return null;

        // A FILED word only counts when a record label word lies to its right on the same label
        // line.
        var labelDate = bottom
            .Where(w => Similar(NormalizeLabelWord(w), "FILED", 2))
            .Where(filedWord => bottom.Any(record =>
                record.X > filedWord.X &&
                OnSameLabelLine(filedWord, record) &&
                IsRecordLabelWord(record)))
            .OrderBy(w => w.Y)
            .FirstOrDefault();
        if (labelDate is not null)
        {
            // The band starts 2% of the width left of FILED and runs 58% of the width. Vertically
            // it reaches about 2.2% of the height above and below the word, with minimums of 180
            // by 90.
            var labelDateLeft = Math.Clamp(labelDate.X - (int)Math.Round(source.Width * 0.02), 0, source.Width - 2);
            var labelDateTop = Math.Clamp(labelDate.Y - (int)Math.Round(source.Height * 0.022), 0, source.Height - 2);
            var labelDateRight = Math.Min(source.Width, labelDateLeft + (int)Math.Round(source.Width * 0.58));
            var labelDateBottom = Math.Min(source.Height, labelDate.Y + (int)Math.Round(source.Height * 0.023));
            return new Rect(labelDateLeft, labelDateTop, Math.Max(180, labelDateRight - labelDateLeft), Math.Max(90, labelDateBottom - labelDateTop));
        }

        // As a fallback, uses a RECORDED word in the right part of the page. The band then covers
        // from 16% of the width up to 11% of the width before that word.
        var marker = bottom
            .Where(w =>
            {
                var value = NormalizeLabelWord(w);
                return value.Length >= 7 && Similar(value, "RECORDED", 2);
            })
            .Where(w => w.X > source.Width * 0.58)
            .OrderBy(w => w.Y)
            .FirstOrDefault();
        if (marker is null) return null;

        var left = Math.Clamp((int)Math.Round(source.Width * 0.16), 0, source.Width - 2);
        var top = Math.Clamp(marker.Y - (int)Math.Round(source.Height * 0.022), 0, source.Height - 2);
        var right = Math.Clamp(marker.X - (int)Math.Round(source.Width * 0.11), left + 180, source.Width);
        var bottomY = Math.Min(source.Height, marker.Y + (int)Math.Round(source.Height * 0.021));
        return new Rect(left, top, Math.Max(180, right - left), Math.Max(90, bottomY - top));
    }

    /// <summary>
    /// filed selects a chain of anchors. Each ??= step runs only if the step before found nothing.
    /// Without filed, only a RECORDED word is sought.
    /// </summary>
    private static Rect? BuildFooterDateBand(SKBitmap source, IReadOnlyList<WordBox> words, bool filed)
    {
        var bottom = words.Where(w => w.Y > source.Height * 0.72).OrderBy(w => w.Y).ToList();
        if (bottom.Count == 0) return null;

        WordBox? labelDate = null;
        if (filed)
        {
            labelDate = bottom
                .Where(w => Similar(Regex.Replace(w.Text ?? string.Empty, "[^A-Za-z]", string.Empty), "FILED", 2))
                .Where(filedWord => bottom.Any(record =>
                    record.X > filedWord.X &&
                    OnSameLabelLine(filedWord, record) &&
                    IsRecordLabelWord(record)))
                .OrderBy(w => w.Y)
                .FirstOrDefault();
            // Second try: a record label word that has FOR or FILED to its left on the same line.
            labelDate ??= bottom
                .Where(IsRecordLabelWord)
                .Where(record => bottom.Any(other =>
                    other.X < record.X &&
                    OnSameLabelLine(other, record) &&
                    (Similar(other.Text, "FOR", 1) || Similar(Regex.Replace(other.Text ?? string.Empty, "[^A-Za-z]", string.Empty), "FILED", 2))))
                .OrderBy(w => w.Y)
                .FirstOrDefault();
            // Last try: the highest word of seven or more letters that resembles RECORDED.
            labelDate ??= bottom
                .Where(w =>
                {
                    var value = Regex.Replace(w.Text ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
                    return value.Length >= 7 && Similar(value, "RECORDED", 2);
                })
                .OrderBy(w => w.Y)
                .FirstOrDefault();
        }
        else
        {
            labelDate = bottom
                .Where(w =>
                {
                    var value = Regex.Replace(w.Text ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
                    return value.Length >= 7 && Similar(value, "RECORDED", 2);
                })
                .OrderBy(w => w.Y)
                .FirstOrDefault();
        }
        if (labelDate is null) return null;

        // Spans from max(70, 3×height) above the anchor to max(130, 5×height) below it, across 3%
        // to 97% of the width. The height is at least 120 but stays within the page.
        var top = Math.Clamp(labelDate.Y - Math.Max(70, labelDate.Height * 3), 0, source.Height - 2);
        var bottomY = Math.Min(source.Height, labelDate.Y + Math.Max(130, labelDate.Height * 5));
        return new Rect((int)(source.Width * 0.03), top, (int)(source.Width * 0.94), Math.Min(Math.Max(bottomY - top, 120), source.Height - top));
    }
}
