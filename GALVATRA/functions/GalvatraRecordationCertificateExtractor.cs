/*
 * Finds a certificate's filed and recorded dates and returns them as invariant "GALVATRA CERT ...
 * DATE=M/d/yyyy" marker strings, so the result holds zero, one or two entries. Both dates are
 * looked for in the page text first. Only a missing recorded date falls back to the page image:
 * OCR words starting with RECORDED anchor a row that supplies the month and year, and the day
 * comes from a majority vote over many thresholded crops left of the year. The single Tesseract
 * engine is shared by every read, and its digit whitelist is set and cleared around each numeric
 * read. Crop images are written into detailFolder.
 */
namespace GallaLor.functions;

using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Pix;

internal static class GalvatraRecordationCertificateExtractor
{
    /// <summary>
    /// TryMonth scans this table in order and accepts the first token found anywhere in the
    /// letters-only text, so "JUNE" gives 6 and "15MAY" gives 5.
    /// </summary>
    private static readonly (string Token, int Value)[] Months =
    {
        ("JAN", 1), ("FEB", 2), ("MAR", 3), ("APR", 4), ("MAY", 5), ("JUN", 6),
        ("JUL", 7), ("AUG", 8), ("SEP", 9), ("OCT", 10), ("NOV", 11), ("DEC", 12),
    };

    /// <summary>
    /// The day-of form of the filed date is tried only when the "IN ... ON" form fails, and it
    /// reassigns filedDate. Image OCR runs only when the text has no recorded date; sharedSource
    /// saves decoding the image again.
    /// </summary>
    public static IReadOnlyList<string> Extract(
        Engine engine,
        string sourceImage,
        string detailFolder,
        int pageNumber,
        string pageText,
        SKBitmap? sharedSource = null)
    {
        var markers = new List<string>();
        if (TryExtractFiledFromText(pageText, out var filedDate)
            || TryExtractExplicitClerkDateFromText(pageText, filedDate: true, out filedDate))
        {
            markers.Add(FormattableString.Invariant($"GALVATRA CERT FILED DATE={filedDate:M/d/yyyy}"));
        }

        if (TryExtractExplicitClerkDateFromText(pageText, filedDate: false, out var recordedDate)
            || TryExtractRecordedFromImage(engine, sourceImage, detailFolder, pageNumber, sharedSource, out recordedDate))
        {
            markers.Add(FormattableString.Invariant($"GALVATRA CERT RECORDED DATE={recordedDate:M/d/yyyy}"));
        }

        return markers;
    }

    private static bool TryExtractFiledFromText(string? text, out DateTime date)
    {
        date = default;
        // Collapsing whitespace runs to one space lets labels and dates that were split across
        // lines still match.
        var normalized = Regex.Replace(text ?? string.Empty, @"\s+", " ");
        // Matches "FILED FOR RECORD IN", then at most 240 characters taken lazily, then ON with an
        // optional colon or semicolon, a full or short month name, the day and a year from 1700 to
        // 2099. For example, "Filed for record in the county on: March 5, 2019" gives 2019-03-05.
        var match = Regex.Match(
            normalized,
            @"(?i)\bFILED\s+FOR\s+RECORD\s+IN\b.{0,240}?\bON\s*[:;]?\s*(?<month>JAN(?:UARY)?|FEB(?:RUARY)?|MAR(?:CH)?|APR(?:IL)?|MAY|JUN(?:E)?|JUL(?:Y)?|AUG(?:UST)?|SEP(?:T(?:EMBER)?)?|OCT(?:OBER)?|NOV(?:EMBER)?|DEC(?:EMBER)?)\W*(?<day>\d{1,2})\D{0,8}(?<year>(?:17|18|19|20)\d{2})\b");
        if (!match.Success)
        {
            return false;
        }

        return TryMonth(match.Groups["month"].Value, out var month)
               && int.TryParse(match.Groups["day"].Value, out var day)
               && int.TryParse(match.Groups["year"].Value, out var year)
               && TryCreateDate(year, month, day, out date);
    }

    private static bool TryExtractExplicitClerkDateFromText(string? text, bool filedDate, out DateTime date)
    {
        date = default;
        var normalized = Regex.Replace(text ?? string.Empty, @"\s+", " ");
        // The recorded label also accepts a zero in place of the second D, as in "RECOR0ED".
        var label = filedDate
            ? @"FILED\s+FOR\s+RECORD"
            : @"RECOR(?:D|0)ED";
        var monthPattern = @"JAN(?:UARY)?|FEB(?:RUARY)?|MAR(?:CH)?|APR(?:IL)?|MAY|JUN(?:E)?|JUL(?:Y)?|AUG(?:UST)?|SEP(?:T(?:EMBER)?)?|OCT(?:OBER)?|NOV(?:EMBER)?|DEC(?:EMBER)?";
        // Day-of form, e.g. "Recorded the 5th day of March, A.D. 2019" gives day 5, March, 2019;
        // \W{0,12} absorbs ", " before the optional A.D. Doubled braces escape the interpolated
        // string.
        var match = Regex.Match(
            normalized,
            $@"(?i)\b(?:{label})\b\s+(?:THE\s+)?(?<day>\d{{1,2}})(?:ST|ND|RD|TH)?\s+DAY\s+OF\s+(?<month>{monthPattern})\W{{0,12}}(?:A\.?\s*D\.?\s*)?(?<year>(?:17|18|19|20)\d{{2}})\b");
        if (!match.Success)
        {
            return false;
        }

        return TryMonth(match.Groups["month"].Value, out var month)
               && int.TryParse(match.Groups["day"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var day)
               && int.TryParse(match.Groups["year"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var year)
               && TryCreateDate(year, month, day, out date);
    }

    private static bool TryExtractRecordedFromImage(
        Engine engine,
        string sourceImage,
        string detailFolder,
        int pageNumber,
        SKBitmap? sharedSource,
        out DateTime date)
    {
        date = default;
        // A missing image file yields false before any OCR runs.
        if (!File.Exists(sourceImage))
        {
            return false;
        }

        var words = ReadWords(engine, sourceImage);
        if (words.Count == 0)
        {
            return false;
        }

        // Each word whose letters start with RECORDED is tried, highest OCR confidence first,
        // until one of them yields a valid date.
        foreach (var anchor in words
                     .Where(word => NormalizeLetters(word.Text).StartsWith("RECORDED", StringComparison.Ordinal))
                     .OrderByDescending(word => word.Confidence))
        {
            var center = anchor.Y + anchor.Height / 2;
            // The row spans from 10 px left of the anchor to 900 px right of it. Word centres must
            // lie within max(70, 2 × anchor height) of the anchor's centre, so a 30 px anchor
            // allows 70 px and a 40 px anchor allows 80 px.
            var row = words
                .Where(word => word.X >= anchor.X - 10
                               && word.X <= anchor.X + 900
                               && Math.Abs(word.Y + word.Height / 2 - center) <= Math.Max(70, anchor.Height * 2))
                .OrderBy(word => word.X)
                .ToList();
            // Month and year are the left-most row words that parse, because the row is sorted by
            // X.
            var month = row.FirstOrDefault(word => TryMonth(word.Text, out _));
            var year = row.FirstOrDefault(word => TryYear(word.Text, out _));
            if (month == null || year == null || !TryMonth(month.Text, out var monthNumber) || !TryYear(year.Text, out var yearNumber))
            {
                continue;
            }

            var day = ReadRecordedDayConsensus(engine, sourceImage, detailFolder, pageNumber, anchor, year, sharedSource);
            // A day of 0 means the crops gave no stable majority, so this anchor is skipped.
            if (day is < 1 or > 31)
            {
                continue;
            }

            if (TryCreateDate(yearNumber, monthNumber, day, out date))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// OCR reads the small day field from the "RECORDED <day> <year>" row, left of the year.
    /// Several crop boundaries and thresholds are combined with single-word and raw-line modes;
    /// only a stable majority result is returned.
    /// </summary>
    private static int ReadRecordedDayConsensus(
        Engine engine,
        string sourceImage,
        string detailFolder,
        int pageNumber,
        WordBox anchor,
        WordBox yearWord,
        SKBitmap? sharedSource)
    {
        // The image is decoded only when no shared bitmap is given. Only that owned copy is
        // disposed; the caller's bitmap is left alone.
        using var owned = sharedSource == null ? SKBitmap.Decode(sourceImage) : null;
        var source = sharedSource ?? owned;
        if (source == null)
        {
            return 0;
        }

        // Vertical crop, worked for a 40 px anchor: the cell is 40, the crop starts 30 px above
        // the year's top, and its height is max(100, 130) = 130, clipped at the image bottom.
        // Cells never drop below 28 px.
        var cellHeight = Math.Max(28, anchor.Height);
        var cropY = Math.Max(0, yearWord.Y - (int)Math.Round(cellHeight * 0.75));
        var cropHeight = Math.Min(source.Height - cropY, Math.Max(100, (int)Math.Round(cellHeight * 3.25)));
        // 3 offsets × 2 widths × 5 thresholds give at most 30 crops; threshold 0 keeps the
        // greyscale crop without binarizing it.
        int[] leftOffsets = { -82, -72, -62 };
        int[] widths = { 100, 110 };
        int[] thresholds = { 0, 150, 170, 190, 210 };
        var observations = new List<int>();
        var candidateNumber = 0;
        foreach (var leftOffset in leftOffsets)
        {
            foreach (var width in widths)
            foreach (var threshold in thresholds)
            {
                var cropX = yearWord.X + leftOffset;
                // Crops that start left of the image or within 5 px of its right edge are skipped.
                // Widths are clipped to the image, and a width under 50 px is dropped.
                if (cropX < 0 || cropX >= source.Width - 5)
                {
                    continue;
                }

                var cropWidth = Math.Min(width, source.Width - cropX);
                if (cropWidth < 50)
                {
                    continue;
                }

                // Only crops that pass the bounds checks are counted, so files are numbered 01
                // upward, e.g. page-007-galvatra-recorded-cert-day-03.png, and each run overwrites
                // the previous one's files.
                candidateNumber++;
                var candidatePath = Path.Combine(
                    detailFolder,
                    $"page-{pageNumber:000}-galvatra-recorded-cert-day-{candidateNumber:00}.png");
                if (!CreateCandidate(source, candidatePath, cropX, cropY, cropWidth, cropHeight, threshold))
                {
                    continue;
                }

                var value = ReadNumericCandidate(engine, candidatePath);
                if (value is >= 1 and <= 31)
                {
                    observations.Add(value.Value);
                }
            }
        }

        // Worked example: with 10 observations, 7 reading 15 passes, because 7 ≥ 4 and 7 ≥
        // ceil(6). A top count of 5 fails and returns 0.
        if (observations.Count < 4)
        {
            return 0;
        }

        // The most frequent value wins, and a tie goes to the smaller day.
        var consensus = observations
            .GroupBy(value => value)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .First();

        // A lone recurring smudge must never look like an answer. Require a
        // meaningful, stable majority instead of any digit that happens to
        // repeat once or twice.
        return consensus.Count() < 4 || consensus.Count() < Math.Ceiling(observations.Count * 0.6)
            ? 0
            : consensus.Key;
    }

    /// <summary>
    /// The whitelist is set on the shared engine and cleared in finally, so later reads are not
    /// limited to digits even after an exception. SingleWord and RawLine each read a fresh copy of
    /// the image. When they disagree, GroupBy keeps first-seen order and the sort is stable, so the
    /// SingleWord value wins.
    /// </summary>
    private static int? ReadNumericCandidate(Engine engine, string imagePath)
    {
        try
        {
            engine.SetVariable("tessedit_char_whitelist", "0123456789");
            var results = new List<int>();
            foreach (var mode in new[] { PageSegMode.SingleWord, PageSegMode.RawLine })
            {
                using var pix = Image.LoadFromFile(imagePath);
                using var page = engine.Process(pix, mode);
                // Non-digits are stripped, so "1 5" becomes 15; only one or two digits in 1–31
                // count.
                var digits = Regex.Replace(page.Text ?? string.Empty, @"\D", string.Empty);
                if (digits.Length is 1 or 2
                    && int.TryParse(digits, out var value)
                    && value is >= 1 and <= 31)
                {
                    results.Add(value);
                }
            }

            return results.Count == 0
                ? null
                : results.GroupBy(value => value).OrderByDescending(group => group.Count()).First().Key;
        }
        finally
        {
            engine.SetVariable("tessedit_char_whitelist", string.Empty);
        }
    }

    private static bool CreateCandidate(
        SKBitmap source,
        string outputPath,
        int x,
        int y,
        int width,
        int height,
        int threshold)
    {
        using var crop = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(crop))
        {
            // The canvas is cleared to white, then the source region is copied at 1:1 scale.
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(source, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height));
        }

        if (threshold > 0)
        {
            for (var py = 0; py < crop.Height; py++)
            for (var px = 0; px < crop.Width; px++)
            {
                var color = crop.GetPixel(px, py);
                // Integer luminance with weights 299/587/114: grey (200,200,200) gives 200, which
                // turns white at threshold 190 and black at 210.
                var luminance = (color.Red * 299 + color.Green * 587 + color.Blue * 114) / 1000;
                var value = luminance < threshold ? (byte)0 : (byte)255;
                crop.SetPixel(px, py, new SKColor(value, value, value));
            }
        }

        using var image = SKImage.FromBitmap(crop);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // Any existing file is overwritten. The method returns true whenever it completes, and I/O
        // exceptions propagate to Extract.
        using var file = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        data.SaveTo(file);
        return true;
    }

    /// <summary>
    /// Converts the words from GalvatraPageLayoutCache.ReadWords into local WordBox records.
    /// </summary>
    private static List<WordBox> ReadWords(Engine engine, string imagePath)
        => GalvatraPageLayoutCache.ReadWords(engine, imagePath)
            .Select(word => new WordBox(word.Text, word.Confidence, word.X, word.Y, word.Width, word.Height))
            .ToList();

    private static bool TryMonth(string? text, out int month)
    {
        month = 0;
        var value = NormalizeLetters(text);
        foreach (var item in Months)
        {
            if (value.StartsWith(item.Token, StringComparison.Ordinal)
                || value.Contains(item.Token, StringComparison.Ordinal))
            {
                month = item.Value;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Digits are joined before the search, so "3/15/2019" becomes "3152019". The first run
    /// starting with 17–20 is then "2019".
    /// </summary>
    private static bool TryYear(string? text, out int year)
    {
        year = 0;
        var digits = Regex.Replace(text ?? string.Empty, @"\D", string.Empty);
        var match = Regex.Match(digits, @"(?:17|18|19|20)\d{2}");
        return match.Success && int.TryParse(match.Value, NumberStyles.None, CultureInfo.InvariantCulture, out year);
    }

    private static bool TryCreateDate(int year, int month, int day, out DateTime date)
    {
        date = default;
        // Years must fall between 1700 and the next calendar year on the local clock. Impossible
        // dates such as February 30 throw in the DateTime constructor and return false.
        if (year < 1700 || year > DateTime.Now.Year + 1 || month is < 1 or > 12 || day is < 1 or > 31)
        {
            return false;
        }

        try
        {
            date = new DateTime(year, month, day);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps only ASCII letters and upper-cases them, so "Recorded:" becomes "RECORDED".
    /// </summary>
    private static string NormalizeLetters(string? value)
        => Regex.Replace(value ?? string.Empty, @"[^A-Za-z]", string.Empty).ToUpperInvariant();

    /// <summary>
    /// Pixel box of an OCR word; Y is the top edge, as the centre sums Y + Height / 2 show.
    /// </summary>
    private sealed record WordBox(string Text, float Confidence, int X, int Y, int Width, int Height);
}
