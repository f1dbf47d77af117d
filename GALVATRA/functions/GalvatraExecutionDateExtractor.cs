/*
 * Turns the OCR words of one page image into a line of the form "GALVATRA EXECUTION
 * DATE=M/d/yyyy", or an empty string when any part can't be settled. It anchors on a WITNESS word,
 * then a THIS word to its right on the same line, and looks for the day, month and year near those
 * anchors among the words from GalvatraPageLayoutCache. When a part isn't readable there, it crops
 * small regions around the anchors and writes binarized, 4x upscaled PNGs into the detail folder.
 * It re-reads those crops with the Tesseract engine for digits or with a lazily built RapidOCR
 * instance, and accepts a value only when the readings agree by vote. The RapidOCR instance is the
 * only state kept between calls, and Dispose releases it. A caller may pass an already decoded
 * bitmap; it is only read here and never disposed.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SkiaSharp;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Pix;
using RapidOcrNet;
namespace GallaLor.functions;

/// <summary>
/// Reads the GALVATRA EXECUTION DATE from the "WITNESS THIS ... DAY OF ..." clause,
/// falling back to OCR consensus over narrow crops around the clause.
/// </summary>
internal sealed class GalvatraExecutionDateExtractor : IDisposable
{
    /// <summary>
    /// Months are matched by their first three letters only, and the full spelling is what the
    /// "MMMM" pattern in Extract parses.
    /// </summary>
    private static readonly string[] Months =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    ];

    /// <summary>
    /// Coordinates are pixels with X,Y at the top left; vertical centers are taken as Y + Height /
    /// 2 using integer division.
    /// </summary>
    private sealed record WordBox(string Text, float Confidence, int X, int Y, int Width, int Height);

    /// <summary>
    /// Built on first use by GetLocalizedOcr, reused by later crops and calls, and released in
    /// Dispose.
    /// </summary>
    private RapidOcrNet.RapidOcr? _localizedOcr;

    public string Extract(Engine engine, string sourceImage, string detailFolder, int pageNumber, SKBitmap? sharedSource = null)
    {
        if (!File.Exists(sourceImage)) return string.Empty;

        var words = ReadWords(engine, sourceImage);
        if (words.Count == 0) return string.Empty;

        // The printed term starts with WITNESS; the typed date is the adjacent
        // relative term, e.g. WITNESS THIS 20TH DAY OF FEBRUARY, 20 22.
        var witness = words
            .Where(word => SimilarWord(word.Text, "WITNESS", 2))
            .OrderByDescending(word => word.Confidence)
            .FirstOrDefault();
        if (witness == null) return string.Empty;

        // THIS must lie right of WITNESS with its center within max(55, 2 × WITNESS height)
        // pixels; for a 20 px high word that window is 55 px.
        var witnessCenter = witness.Y + witness.Height / 2;
        var thisWord = words
            .Where(word => word.X > witness.X &&
                           Math.Abs((word.Y + word.Height / 2) - witnessCenter) <= Math.Max(55, witness.Height * 2) &&
                           SimilarWord(word.Text, "THIS", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        if (thisWord == null) return string.Empty;

        // A missing inline day falls back to crop voting, which returns 0 when no value wins, and
        // 0 then fails the range check.
        var day = FindInlineDay(words, thisWord) ?? ReadDayConsensus(engine, sourceImage, sharedSource, detailFolder, pageNumber, thisWord);
        if (day is < 1 or > 31) return string.Empty;

        // A recognized month word leads to a year search on its line and then a year vote; without
        // one, the month is voted from crops and the year must come from words.
        var monthWord = FindMonthWord(words, thisWord);
        string month;
        int year;
        if (monthWord != null && TryNormalizeMonth(monthWord.Text, out month))
        {
            year = FindYear(words, monthWord);
            // Zero means no four-digit or split year was found among the words on the month's
            // line.
            if (year == 0)
                year = ReadLocalYearConsensus(sourceImage, sharedSource, detailFolder, pageNumber, monthWord);
        }
        else if (!TryReadLocalMonthAndYear(words, thisWord, sourceImage, sharedSource, detailFolder, pageNumber, out month, out year))
        {
            return string.Empty;
        }

        // This also rejects the 0 returned when the year vote fails; the upper bound is next
        // calendar year.
        if (year is < 1700 || year > DateTime.Now.Year + 1) return string.Empty;
        // Exact parsing also rejects impossible dates such as February 30; "February 20 2022"
        // becomes 2/20/2022.
        if (!DateTime.TryParseExact($"{month} {day} {year}", "MMMM d yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var executionDate))
            return string.Empty;

        return FormattableString.Invariant($"GALVATRA EXECUTION DATE={executionDate:M/d/yyyy}");
    }

    /// <summary>
    /// Walks THIS, then DAY, then OF, then a four-digit year word along one line, with a tolerance
    /// of max(80, 3 × THIS height). It takes the year from the text and reads the month by voting
    /// over RapidOCR reads of crops between OF and the year.
    /// </summary>
    private bool TryReadLocalMonthAndYear(
        IReadOnlyList<WordBox> words, WordBox thisWord, string sourceImage, SKBitmap? sharedSource, string detailFolder, int pageNumber,
        out string month, out int year)
    {
        month = string.Empty;
        year = 0;

        var center = thisWord.Y + thisWord.Height / 2;
        var tolerance = Math.Max(80, thisWord.Height * 3);
        var dayLabel = words
            .Where(word => word.X > thisWord.X && Math.Abs((word.Y + word.Height / 2) - center) <= tolerance && SimilarWord(word.Text, "DAY", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        if (dayLabel == null) return false;

        var ofWord = words
            .Where(word => word.X > dayLabel.X + dayLabel.Width && Math.Abs((word.Y + word.Height / 2) - center) <= tolerance && SimilarWord(word.Text, "OF", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        if (ofWord == null) return false;

        var yearWord = words
            .Where(word => word.X > ofWord.X + ofWord.Width && Math.Abs((word.Y + word.Height / 2) - center) <= tolerance)
            .Where(word =>
            {
                // Non-digits are stripped, so "2022," counts as 2022; years split across two words
                // are not found on this path.
                var digits = Regex.Replace(word.Text ?? string.Empty, @"\D", string.Empty);
                return digits.Length == 4 && int.TryParse(digits, out var parsed) && parsed is >= 1700 and <= 2200;
            })
            .OrderBy(word => word.X)
            .FirstOrDefault();
        if (yearWord == null) return false;
        if (!int.TryParse(Regex.Replace(yearWord.Text ?? string.Empty, @"\D", string.Empty), out year)) return false;

        using var disposableBitmap = sharedSource == null ? SKBitmap.Decode(sourceImage) : null;
        var bitmap = sharedSource ?? disposableBitmap;
        if (bitmap == null) return false;

        // The crop runs from half a scale before the end of OF to a third of a scale past the
        // start of the year word. With a scale of 30, OF ending at 500 and the year word at 800,
        // the crop spans 485 to 810, which is 325 px wide.
        var scale = Math.Max(28, Math.Max(dayLabel.Height, ofWord.Height));
        var left = Math.Max(0, ofWord.X + ofWord.Width - scale / 2);
        var right = Math.Min(bitmap.Width, yearWord.X + scale / 3);
        var top = Math.Max(0, Math.Min(ofWord.Y, yearWord.Y) - scale * 2);
        var height = Math.Min(bitmap.Height - top, Math.Max(120, scale * 4));
        // Too small a crop can't hold a handwritten month, so no reads are attempted.
        if (right - left < 100 || height < 80) return false;

        var votes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var attempt = 0;
        // Four horizontal shifts, two vertical shifts and four thresholds give up to 32 crops;
        // threshold 0 keeps the colors and skips binarization.
        foreach (var dx in new[] { -scale, -(scale / 2), 0, scale / 2 })
        foreach (var dy in new[] { -(scale / 2), 0 })
        foreach (var threshold in new[] { 0, 140, 170, 200 })
        {
            // Clamping leaves room for a crop of at least 2 px; width is recomputed because a
            // negative dx moves the left edge out and widens the crop.
            var cropX = Math.Clamp(left + dx, 0, bitmap.Width - 2);
            var cropY = Math.Clamp(top + dy, 0, bitmap.Height - 2);
            var width = Math.Min(right - cropX, bitmap.Width - cropX);
            var cropHeight = Math.Min(height, bitmap.Height - cropY);
            if (width < 100 || cropHeight < 80) continue;

            // The counter advances only for crops that pass the size check, so file numbers stay
            // consecutive; the same names are overwritten on a later run for the same page.
            var output = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-execution-month-local-{++attempt:00}.png");
            if (!CreateCandidate(bitmap, output, cropX, cropY, width, cropHeight, threshold)) continue;
            try
            {
                // A very low text score keeps faint handwriting boxes, and angle classification is
                // turned off.
                var result = GetLocalizedOcr().Detect(output, RapidOcrOptions.Default with
                {
                    TextScore = 0.02f,
                    DoAngle = false,
                    ImgResize = 1024,
                    MaxSideLen = 2048
                });
                // Every block holding a month token adds one vote, so one crop can vote more than
                // once.
                foreach (var block in result.TextBlocks)
                {
                    if (!TryResolveMonthToken(block.Text, out var candidateMonth)) continue;
                    votes[candidateMonth] = votes.GetValueOrDefault(candidateMonth) + 1;
                }
            }
            catch { }
        }

        // The winner needs at least 3 votes and, if there is a runner-up, a lead of at least 2.
        // {March:5, May:4} is rejected, while {March:5, May:3} and {March:3} are accepted; equal
        // counts are ordered by name.
        if (votes.Count == 0) return false;
        var candidates = votes.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).ToList();
        var second = candidates.Count > 1 ? candidates[1].Value : 0;
        if (candidates[0].Value < 3 || (second > 0 && candidates[0].Value < second + 2))
            return false;

        month = candidates[0].Key;
        return true;
    }

    /// <summary>
    /// Looser than TryNormalizeMonth: it looks at each 3 to 12 letter run, accepts any run that
    /// contains a month's three-letter prefix anywhere, and checks months in calendar order. For
    /// example, "SMARCH" resolves to March.
    /// </summary>
    private static bool TryResolveMonthToken(string raw, out string month)
    {
        month = string.Empty;
        foreach (Match match in Regex.Matches(raw ?? string.Empty, @"[A-Za-z]{3,12}"))
        {
            var text = match.Value.ToUpperInvariant();
            foreach (var candidate in Months)
            {
                var prefix = candidate[..3].ToUpperInvariant();
                if (!text.StartsWith(prefix, StringComparison.Ordinal) &&
                    !text.Contains(prefix, StringComparison.Ordinal))
                    continue;
                month = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// DAY must start past the end of THIS, within max(45, 2 × THIS height) vertically. Words
    /// between the two are tried by descending confidence, and the first one or two digit value
    /// from 1 to 31 wins. "20TH" gives 20 and "(5th" gives 5, while "120" is rejected.
    /// </summary>
    private static int? FindInlineDay(IReadOnlyList<WordBox> words, WordBox thisWord)
    {
        var center = thisWord.Y + thisWord.Height / 2;
        var tolerance = Math.Max(45, thisWord.Height * 2);
        var dayLabel = words
            .Where(word => word.X > thisWord.X + thisWord.Width &&
                           Math.Abs((word.Y + word.Height / 2) - center) <= tolerance &&
                           SimilarWord(word.Text, "DAY", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        if (dayLabel == null) return null;

        foreach (var word in words
            .Where(word => word.X >= thisWord.X + thisWord.Width &&
                           word.X < dayLabel.X &&
                           Math.Abs((word.Y + word.Height / 2) - center) <= tolerance)
            .OrderByDescending(word => word.Confidence))
        {
            var match = Regex.Match(word.Text ?? string.Empty, @"(?i)^\D*(?<day>\d{1,2})(?:ST|ND|RD|TH)?\D*$");
            if (match.Success && int.TryParse(match.Groups["day"].Value, out var day) && day is >= 1 and <= 31)
                return day;
        }

        return null;
    }

    /// <summary>
    /// The band runs from 20 px above THIS to max(240, 8 × height) below it, so the month may sit
    /// on a later line. The word nearest to two THIS heights below THIS is preferred: with Y = 1000
    /// and height 30, the band is 980 to 1240 and the target is 1060.
    /// </summary>
    private static WordBox? FindMonthWord(IReadOnlyList<WordBox> words, WordBox thisWord)
    {
        var minY = thisWord.Y - 20;
        var maxY = thisWord.Y + Math.Max(240, thisWord.Height * 8);
        return words
            .Where(word => word.Y >= minY && word.Y <= maxY)
            .Where(word => TryNormalizeMonth(word.Text, out _))
            .OrderBy(word => Math.Abs(word.Y - (thisWord.Y + thisWord.Height * 2)))
            .ThenByDescending(word => word.Confidence)
            .FirstOrDefault();
    }

    /// <summary>
    /// Scans the whole month line, including words left of the month, first for any four-digit year
    /// from 1700 to 2200. It then looks for a split year: a word of exactly 17, 18, 19 or 20
    /// followed by a two-digit word within max(220, 5 × height) to its right and max(50, height)
    /// vertically, so "20" and "22," give 2022.
    /// </summary>
    private static int FindYear(IReadOnlyList<WordBox> words, WordBox monthWord)
    {
        var center = monthWord.Y + monthWord.Height / 2;
        var lineWords = words
            .Where(word => Math.Abs(((word.Y + word.Height / 2) - center)) <= Math.Max(65, monthWord.Height * 2))
            .OrderBy(word => word.X)
            .ToList();

        foreach (var word in lineWords)
        {
            var digits = Regex.Replace(word.Text ?? string.Empty, @"\D", string.Empty);
            if (digits.Length == 4 && int.TryParse(digits, out var year) && year is >= 1700 and <= 2200)
                return year;
        }

        for (var i = 0; i < lineWords.Count; i++)
        {
            var first = Regex.Replace(lineWords[i].Text ?? string.Empty, @"\D", string.Empty);
            if (first is not ("17" or "18" or "19" or "20"))
                continue;

            for (var j = i + 1; j < lineWords.Count; j++)
            {
                var second = Regex.Replace(lineWords[j].Text ?? string.Empty, @"\D", string.Empty);
                if (second.Length != 2) continue;
                var gap = lineWords[j].X - (lineWords[i].X + lineWords[i].Width);
                if (gap < 0 || gap > Math.Max(220, monthWord.Height * 5)) continue;
                if (Math.Abs((lineWords[j].Y + lineWords[j].Height / 2) - (lineWords[i].Y + lineWords[i].Height / 2)) > Math.Max(50, monthWord.Height)) continue;
                if (int.TryParse(first + second, out var year) && year is >= 1700 and <= 2200)
                    return year;
            }
        }

        return 0;
    }

    /// <summary>
    /// Reads one crop that starts a little left of and above the month word and is at least 900 px
    /// wide, at four thresholds. The full recognized text is searched for a century plus two
    /// digits, allowing separators between them, so "20 2.2" and "19'95" give 2022 and 1995; the
    /// lookarounds reject digits inside longer runs.
    /// </summary>
    private int ReadLocalYearConsensus(string sourceImage, SKBitmap? sharedSource, string detailFolder, int pageNumber, WordBox monthWord)
    {
        using var disposableBitmap = sharedSource == null ? SKBitmap.Decode(sourceImage) : null;
        var bitmap = sharedSource ?? disposableBitmap;
        if (bitmap == null) return 0;

        var left = Math.Max(0, monthWord.X - Math.Max(40, monthWord.Width / 3));
        var top = Math.Max(0, monthWord.Y - Math.Max(35, monthWord.Height));
        var width = Math.Min(bitmap.Width - left, Math.Max(900, monthWord.Height * 15));
        var height = Math.Min(bitmap.Height - top, Math.Max(180, monthWord.Height * 4));
        if (width < 150 || height < 80) return 0;

        var observations = new List<int>();
        var attempt = 0;
        foreach (var threshold in new[] { 0, 140, 170, 200 })
        {
            var output = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-execution-year-{++attempt:00}.png");
            if (!CreateCandidate(bitmap, output, left, top, width, height, threshold)) continue;
            try
            {
                var result = GetLocalizedOcr().Detect(output, RapidOcrOptions.Default with
                {
                    TextScore = 0.01f,
                    DoAngle = false,
                    ImgResize = 2048,
                    MaxSideLen = 4096
                });
                foreach (Match match in Regex.Matches(result.StrRes ?? string.Empty, @"(?<!\d)(?<century>17|18|19|20)[\s.,'_-]*(?<a>\d)[\s.,'_-]*(?<b>\d)(?!\d)"))
                {
                    if (int.TryParse(match.Groups["century"].Value + match.Groups["a"].Value + match.Groups["b"].Value,
                            out var year) && year is >= 1700 and <= 2200)
                        observations.Add(year);
                }
            }
            catch { }
        }

        // A year needs at least 3 readings and at least 60% of all readings, rounded up: 4
        // readings need 3, and 5 need 3. On a tie the smaller year is chosen.
        if (observations.Count < 3) return 0;
        var winner = observations.GroupBy(value => value).OrderByDescending(group => group.Count()).ThenBy(group => group.Key).First();
        return winner.Count() >= 3 && winner.Count() >= Math.Ceiling(observations.Count * 0.6) ? winner.Key : 0;
    }

    /// <summary>
    /// Throws FileNotFoundException when any model file is missing under models/v5; both callers
    /// call this inside a catch-all, so every crop then fails and their votes come back empty.
    /// </summary>
    private RapidOcrNet.RapidOcr GetLocalizedOcr()
    {
        if (_localizedOcr != null) return _localizedOcr;
        var modelDir = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        var detectionModel = Path.Combine(modelDir, "ch_PP-OCRv5_mobile_det.onnx");
        var clsModel = Path.Combine(modelDir, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx");
        var recModel = Path.Combine(modelDir, "latin_PP-OCRv5_rec_mobile_infer.onnx");
        var keysFile = Path.Combine(modelDir, "ppocrv5_latin_dict.txt");
        if (!File.Exists(detectionModel) || !File.Exists(clsModel) || !File.Exists(recModel) || !File.Exists(keysFile))
            throw new FileNotFoundException("GALVATRA localized handwriting OCR models were not found beside the application.");
        _localizedOcr = new RapidOcrNet.RapidOcr();
        _localizedOcr.InitModels(detectionModel, clsModel, recModel, keysFile);
        return _localizedOcr;
    }

    /// <summary>
    /// The crop starts 2.5 line heights right of THIS and 1.3 heights above it, and is about 3.35
    /// heights square with a minimum of 90 px. For a line height of 40: offset 100, lift 52, size
    /// 134, and shift 7. Three shifts times four thresholds give up to 12 crops, each read for
    /// digits by Tesseract.
    /// </summary>
    private static int ReadDayConsensus(
        Engine engine, string sourceImage, SKBitmap? sharedSource, string detailFolder, int pageNumber, WordBox thisWord)
    {
        using var disposableBitmap = sharedSource == null ? SKBitmap.Decode(sourceImage) : null;
        var bitmap = sharedSource ?? disposableBitmap;
        if (bitmap == null) return 0;

        var lineHeight = Math.Max(24, thisWord.Height);
        var baseX = thisWord.X + thisWord.Width + (int)Math.Round(lineHeight * 2.5);
        var top = Math.Max(0, thisWord.Y - (int)Math.Round(lineHeight * 1.3));
        var width = Math.Max(90, (int)Math.Round(lineHeight * 3.35));
        var height = Math.Min(bitmap.Height - top, Math.Max(90, (int)Math.Round(lineHeight * 3.35)));
        var stride = Math.Max(4, (int)Math.Round(lineHeight * 0.17));

        var observations = new List<int>();
        var attempt = 0;
        foreach (var dx in new[] { -stride, 0, stride })
        foreach (var threshold in new[] { 0, 140, 170, 200 })
        {
            var left = baseX + dx;
            if (left < 0 || left >= bitmap.Width - 5) continue;
            var cropWidth = Math.Min(width, bitmap.Width - left);
            if (cropWidth < 50) continue;

            // The counter advances before the file is written, so numbers count only crops that
            // pass the bounds checks.
            attempt++;
            var output = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-execution-day-{attempt:00}.png");
            if (!CreateCandidate(bitmap, output, left, top, cropWidth, height, threshold)) continue;

            var value = ReadNumericCandidate(engine, output);
            if (value is >= 1 and <= 31)
                observations.Add(value.Value);
        }

        // Same rule as the year vote: at least 3 readings, a winner with at least 3 and at least
        // 60% rounded up, with the smaller day chosen on a tie.
        if (observations.Count < 3) return 0;
        var winner = observations.GroupBy(value => value)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .First();
        return winner.Count() >= 3 && winner.Count() >= Math.Ceiling(observations.Count * 0.6)
            ? winner.Key
            : 0;
    }

    /// <summary>
    /// Restricts the shared engine to digits and clears the restriction in finally, so later reads
    /// on the same engine aren't limited even if OCR throws. The crop is read in single-word and
    /// raw-line modes; when the two disagree, the stable ordering keeps the single-word reading.
    /// </summary>
    private static int? ReadNumericCandidate(Engine engine, string path)
    {
        try
        {
            engine.SetVariable("tessedit_char_whitelist", "0123456789");
            var observations = new List<int>();
            foreach (var psm in new[] { PageSegMode.SingleWord, PageSegMode.RawLine })
            {
                // The image is loaded again for each mode and disposed after that pass.
                using var image = Image.LoadFromFile(path);
                using var page = engine.Process(image, psm);
                var digits = Regex.Replace(page.Text ?? string.Empty, @"\D", string.Empty);
                if (digits.Length is 1 or 2 && int.TryParse(digits, out var value) && value is >= 1 and <= 31)
                    observations.Add(value);
            }

            if (observations.Count == 0) return null;
            return observations.GroupBy(value => value)
                .OrderByDescending(group => group.Count())
                .First()
                .Key;
        }
        finally
        {
            engine.SetVariable("tessedit_char_whitelist", string.Empty);
        }
    }

    /// <summary>
    /// Copies the region onto a white canvas, so any part outside the source stays white, then
    /// optionally binarizes, scales up 4x and writes a PNG. It returns true once the file is
    /// written; failures surface as exceptions.
    /// </summary>
    private static bool CreateCandidate(
        SKBitmap source, string output, int x, int y, int width, int height, int threshold)
    {
        using var output1x = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(output1x))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(source, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height));
        }

        if (threshold > 0)
        {
            for (var py = 0; py < output1x.Height; py++)
            {
                for (var px = 0; px < output1x.Width; px++)
                {
                    var pixel = output1x.GetPixel(px, py);
                    // Integer Rec. 601 luminance: pure red (255,0,0) gives 76, which turns black
                    // at any of the thresholds used.
                    var luminance = (pixel.Red * 299 + pixel.Green * 587 + pixel.Blue * 114) / 1000;
                    output1x.SetPixel(px, py, luminance < threshold ? SKColors.Black : SKColors.White);
                }
            }
        }

        // Scaling up 4x gives the OCR engines larger glyphs than the page itself provides.
        using var upscaled = new SKBitmap(output1x.Width * 4, output1x.Height * 4, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(upscaled))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(output1x, new SKRect(0, 0, upscaled.Width, upscaled.Height));
        }

        using var image = SKImage.FromBitmap(upscaled);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Open(output, FileMode.Create, FileAccess.Write, FileShare.Read);
        data.SaveTo(stream);
        return true;
    }

    /// <summary>
    /// Copies the cached layout words into the local record so the rest of the code needs no other
    /// type.
    /// </summary>
    private static List<WordBox> ReadWords(Engine engine, string imagePath)
        => GalvatraPageLayoutCache.ReadWords(engine, imagePath)
            .Select(word => new WordBox(word.Text, word.Confidence, word.X, word.Y, word.Width, word.Height))
            .ToList();

    /// <summary>
    /// Strips non-letters, needs at least 3 letters, and matches on a leading month prefix ignoring
    /// case, so "Feb." gives February and "Marching" gives March.
    /// </summary>
    private static bool TryNormalizeMonth(string value, out string month)
    {
        month = string.Empty;
        var letters = Regex.Replace(value ?? string.Empty, "[^A-Za-z]", string.Empty);
        if (letters.Length < 3) return false;

        foreach (var candidate in Months)
        {
            if (!letters.StartsWith(candidate[..3], StringComparison.OrdinalIgnoreCase)) continue;
            month = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Levenshtein distance over uppercase letters only, using two rolling rows. "WITNES5" becomes
    /// "WITNES", at distance 1 from WITNESS; a word with no letters never matches.
    /// </summary>
    private static bool SimilarWord(string value, string expected, int maxDistance)
    {
        var actual = Regex.Replace(value ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
        var expectedUpper = expected.ToUpperInvariant();
        if (actual.Length == 0) return false;

        var previous = Enumerable.Range(0, expectedUpper.Length + 1).ToArray();
        for (var i = 1; i <= actual.Length; i++)
        {
            var current = new int[expectedUpper.Length + 1];
            current[0] = i;
            for (var j = 1; j <= expectedUpper.Length; j++)
            {
                var cost = actual[i - 1] == expectedUpper[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            previous = current;
        }

        return previous[^1] <= maxDistance;
    }

    /// <summary>
    /// Releases the RapidOCR instance if one was created; the Tesseract engine belongs to the
    /// caller.
    /// </summary>
    public void Dispose() => _localizedOcr?.Dispose();
}
