/*
 * Finds the execution date on a page that has a TESTIMONY heading, an execution clause of the form
 * THIS ... THE ... DAY beside it, and a later acknowledgment clause starting with GIVEN. It
 * returns the date as a GALVATRA EXECUTION DATE= line, or an empty string when any part is missing
 * or the two clauses disagree. Word boxes come from the shared page layout cache, and fuzzy label
 * matching anchors each clause. The acknowledgment day is settled by a Tesseract vote, while the
 * execution slot only gives loose numeric reads that must support that day. Crops are written as
 * PNG files into the detail folder and read back by Tesseract and by a lazily built RapidOcr
 * engine, which Dispose releases.
 */
using RapidOcrNet;
using SkiaSharp;
using TesseractOCR;
using TesseractOCR.Enums;

namespace GallaLor.functions;

internal sealed class GalvatraTestimonyExecutionDateExtractor : IDisposable
{
    /// <summary>
    /// Canonical month names. Their array order breaks score ties in ReadMonthBelow, because only a
    /// strictly higher score replaces the current best.
    /// </summary>
    private static readonly string[] Months =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    ];

    /// <summary>
    /// Built on first use by GetLocalizedOcr and then reused for every later crop on this instance.
    /// </summary>
    private RapidOcr? _localizedOcr;

    /// <summary>
    /// sharedSource lets a caller pass an already decoded page so that each helper does not decode
    /// the file again. When it is null, each helper decodes and disposes its own copy.
    /// </summary>
    public string Extract(Engine engine, string sourceImage, string detailFolder, int pageNumber, SKBitmap? sharedSource = null)
    {
        if (!File.Exists(sourceImage))
        {
            return string.Empty;
        }

        var words = ReadWords(engine, sourceImage);
        if (words.Count == 0)
        {
            return string.Empty;
        }

        // Picks the highest-confidence word within two edits of TESTIMONY after non-letters are
        // stripped. For example, TESTIM0NY becomes TESTIMNY, which is one deletion away and
        // matches.
        var testimony = words
            .Where(word => SimilarWord(word.Text, "TESTIMONY", 2))
            .OrderByDescending(word => word.Confidence)
            .FirstOrDefault();
        if (testimony == null)
        {
            return string.Empty;
        }

        // Both blocks are read in full before the comparison below. Day, month and year all come
        // from the acknowledgment block, and the execution block only has to agree with it.
        var execution = ReadExecutionBlock(engine, sourceImage, detailFolder, pageNumber, words, testimony, sharedSource);
        var acknowledgment = ReadAcknowledgmentBlock(engine, sourceImage, detailFolder, pageNumber, words, testimony, sharedSource);
        // The execution block always carries Day 0, so its day is checked indirectly through
        // ExecutionDaySupports against the acknowledgment day.
        if (execution == null || acknowledgment == null ||
            execution.Year != acknowledgment.Year ||
            !execution.Month.Equals(acknowledgment.Month, StringComparison.OrdinalIgnoreCase) ||
            acknowledgment.Day is < 1 or > 31 ||
            !ExecutionDaySupports(execution, acknowledgment.Day))
        {
            return string.Empty;
        }

        // An invalid calendar date is rejected outright.
        if (!DateTime.TryParseExact(
                $"{acknowledgment.Month} {acknowledgment.Day} {acknowledgment.Year}",
                "MMMM d yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var executionDate))
        {
            return string.Empty;
        }

        // For example, March 5, 2021 gives GALVATRA EXECUTION DATE=3/5/2021, with no zero padding
        // and invariant digits.
        return FormattableString.Invariant($"GALVATRA EXECUTION DATE={executionDate:M/d/yyyy}");
    }

    private DateBlock? ReadExecutionBlock(Engine engine, string sourceImage, string detailFolder, int pageNumber, IReadOnlyList<WordBox> words, WordBox testimony, SKBitmap? sharedSource)
    {
        // THIS must lie right of TESTIMONY, with its vertical center within max(80, 2 × the
        // heading height) pixels of the heading's center. For a 30 px heading the band is ±80 px.
        var center = testimony.Y + (testimony.Height / 2);
        var thisWord = words
            .Where(word => word.X > testimony.X && Math.Abs((word.Y + (word.Height / 2)) - center) <= Math.Max(80, testimony.Height * 2))
            .Where(word => SimilarWord(word.Text, "THIS", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        if (thisWord == null)
        {
            return null;
        }

        // THE and DAY are searched along the row of THIS, not the heading row, with tolerances of
        // 55 and 70 pixels. The leftmost match in each case wins.
        var theWord = words
            .Where(word => word.X > thisWord.X && Math.Abs((word.Y + (word.Height / 2)) - (thisWord.Y + (thisWord.Height / 2))) <= 55)
            .Where(word => SimilarWord(word.Text, "THE", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        // The null check inside the filter keeps the lambda from touching theWord when it was not
        // found. In that case the query simply returns nothing.
        var dayWord = words
            .Where(word => theWord != null && word.X > theWord.X && Math.Abs((word.Y + (word.Height / 2)) - (thisWord.Y + (thisWord.Height / 2))) <= 70)
            .Where(word => SimilarWord(word.Text, "DAY", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        if (theWord == null || dayWord == null)
        {
            return null;
        }

        // OCR-only day extraction. The acknowledgment day (the verification
        // source) never uses this path.
        var dayEvidence = ReadExecutionDayEvidence(engine, sourceImage, detailFolder, pageNumber, words, theWord, dayWord, sharedSource);
        var month = ReadMonthBelow(engine, sourceImage, detailFolder, pageNumber, dayWord, "testimony-month", sharedSource);
        var year = FindYearBelow(words, dayWord);
        // A null result here makes Extract return empty. An unaccepted month or no year found
        // below DAY is enough for that, even when day evidence exists.
        return !month.Accepted || year == 0
            ? null
            : new DateBlock(0, month.Month, year, dayEvidence);
    }

    private DateBlock? ReadAcknowledgmentBlock(Engine engine, string sourceImage, string detailFolder, int pageNumber, IReadOnlyList<WordBox> words, WordBox testimony, SKBitmap? sharedSource)
    {
        // Only words whose top lies more than four heading heights below the TESTIMONY top are
        // considered, which skips the execution clause. The topmost GIVEN wins.
        var given = words
            .Where(word => word.Y > testimony.Y + (testimony.Height * 4))
            .Where(word => SimilarWord(word.Text, "GIVEN", 1))
            .OrderBy(word => word.Y)
            .FirstOrDefault();
        if (given == null)
        {
            return null;
        }

        // All three labels are matched against the GIVEN row center, so a skewed line can drift
        // out of the 60 or 70 pixel band.
        var rowCenter = given.Y + (given.Height / 2);
        var thisWord = words
            .Where(word => word.X > given.X && Math.Abs((word.Y + (word.Height / 2)) - rowCenter) <= 60)
            .Where(word => SimilarWord(word.Text, "THIS", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        var theWord = words
            .Where(word => thisWord != null && word.X > thisWord.X && Math.Abs((word.Y + (word.Height / 2)) - rowCenter) <= 60)
            .Where(word => SimilarWord(word.Text, "THE", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        var dayWord = words
            .Where(word => theWord != null && word.X > theWord.X && Math.Abs((word.Y + (word.Height / 2)) - rowCenter) <= 70)
            .Where(word => SimilarWord(word.Text, "DAY", 1))
            .OrderBy(word => word.X)
            .FirstOrDefault();
        if (thisWord == null || theWord == null || dayWord == null)
        {
            return null;
        }

        // Returns 0 when the vote is inconclusive, and that 0 is rejected by the range check that
        // follows.
        var day = ReadAcknowledgmentDay(engine, sourceImage, detailFolder, pageNumber, theWord, dayWord, sharedSource);
        if (day is < 1 or > 31)
        {
            return null;
        }

        var month = ReadMonthBelow(engine, sourceImage, detailFolder, pageNumber, dayWord, "ack-month", sharedSource);
        var year = FindYearBelow(words, dayWord);
        // The empty evidence list is a placeholder, because only the execution block's evidence is
        // ever consulted.
        return !month.Accepted || year == 0 ? null : new DateBlock(day, month.Month, year, []);
    }

    /// <summary>
    /// OCR-only execution-day list. Collects numeric reads of the slot from
    /// Tesseract and the localized engine.
    /// </summary>
    private List<string> ReadExecutionDayEvidence(Engine engine, string sourceImage, string detailFolder, int pageNumber, IReadOnlyList<WordBox> words, WordBox theWord, WordBox dayWord, SKBitmap? sharedSource)
    {
        var evidence = new List<string>();
        // When no shared bitmap is given, the page is decoded here and disposed on return. When
        // one is given, this variable stays null and the caller keeps ownership of the shared
        // bitmap.
        using var bitmap = sharedSource == null ? SKBitmap.Decode(sourceImage) : null;
        var source = sharedSource ?? bitmap;
        if (source == null)
        {
            return evidence;
        }

        // Confined to the blank between "THE" and "DAY", keeping a small margin
        // from either label.
        const int wordGap = 8;
        // Example: THE at X=400 with width 60 and DAY at X=700 gives left=468 and right=692, a 224
        // px wide slot. Gaps narrower than 50 px yield no evidence at all.
        var left = theWord.X + theWord.Width + wordGap;
        var right = dayWord.X - wordGap;
        var top = Math.Max(0, Math.Min(theWord.Y, dayWord.Y) - 35);
        // The height is at least 100 px or three DAY heights, and is capped so the crop does not
        // run past the bottom of the page.
        var height = Math.Min(source.Height - top, Math.Max(100, dayWord.Height * 3));
        if (right - left < 50)
        {
            return evidence;
        }

        var slots = new List<(int X, int Y, int Width, int Height)>
        {
            (left, top, right - left, height),
        };

        const int slotMargin = 2;
        // The largest word box lying between the labels on the DAY row, and not itself THE or DAY,
        // is taken as the printed or written day. It gets two extra tighter crops, one widened by
        // the margin and one narrowed by it.
        var slot = words
            .Where(word => word.X >= left - 5
                && word.X + word.Width <= dayWord.X + 5
                && Math.Abs((word.Y + (word.Height / 2)) - (dayWord.Y + (dayWord.Height / 2))) <= 70
                && !SimilarWord(word.Text, "THE", 1)
                && !SimilarWord(word.Text, "DAY", 1))
            .OrderByDescending(word => word.Width * word.Height)
            .FirstOrDefault();
        if (slot != null)
        {
            slots.Add((
                Math.Max(0, slot.X - slotMargin),
                Math.Max(0, slot.Y - 6),
                slot.Width + (2 * slotMargin),
                slot.Height + (2 * wordGap)));
            // The narrowed variant never drops below 50 px wide, so a tiny word box still gets a
            // usable crop.
            slots.Add((Math.Max(0, slot.X + slotMargin), Math.Max(0, slot.Y - 6), Math.Max(50, slot.Width - (2 * slotMargin)), slot.Height + (2 * wordGap)));
        }
        var variants = 0;
        foreach (var slotCrop in slots)
        {
            variants++;
            // The crop files are named by variant index and overwrite any file of the same name
            // from an earlier run on that page.
            var crop = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-testimony-day-{variants:00}.png");
            // Width and height are clipped to the page here. An X past the right edge gives a
            // non-positive width, which CreateCrop rejects.
            if (CreateCrop(source, crop, slotCrop.X, slotCrop.Y, Math.Min(slotCrop.Width, source.Width - slotCrop.X), Math.Min(slotCrop.Height, source.Height - slotCrop.Y)))
            {
                evidence.AddRange(ReadNumericStrings(engine, crop));
                try
                {
                    // The very low TextScore keeps faint detections. GetLocalizedOcr throws when
                    // its model files are absent, and that exception is swallowed below, so
                    // Tesseract reads remain the only evidence.
                    var result = GetLocalizedOcr().Detect(crop, RapidOcrOptions.Default with { TextScore = 0.01f, DoAngle = false, ImgResize = 2048, MaxSideLen = 4096 });
                    evidence.AddRange(result.TextBlocks.Select(block => System.Text.RegularExpressions.Regex.Replace(block.Text ?? string.Empty, @"\D", string.Empty)).Where(value => value.Length > 0));
                }
                catch
                {
                    // Multiple OCR engines contribute independent evidence.
                }
            }
        }

        // Duplicates are dropped because ExecutionDaySupports only asks whether a matching value
        // exists, not how often it appears.
        return evidence.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Reads the acknowledgment day from the slot between "THE" and "DAY"
    /// over a sweep of thresholded crops. Every read votes; the leading value
    /// needs at least three votes and twice the runner-up's, otherwise
    /// nothing is returned.
    /// </summary>
    private static int ReadAcknowledgmentDay(Engine engine, string sourceImage, string detailFolder, int pageNumber, WordBox theWord, WordBox dayWord, SKBitmap? sharedSource)
    {
        using var bitmap = sharedSource == null ? SKBitmap.Decode(sourceImage) : null;
        var source = sharedSource ?? bitmap;
        if (source == null)
        {
            return 0;
        }

        var fontHeight = Math.Max(theWord.Height, dayWord.Height);
        // The slot margins scale with the larger label height, with pixel minimums. For a 40 px
        // font, left sits 16 px after THE and right sits 30 px before DAY.
        var left = theWord.X + theWord.Width + Math.Max(12, (int)Math.Round(fontHeight * 0.4));
        var right = dayWord.X - Math.Max(24, (int)Math.Round(fontHeight * 0.75));
        // The crop starts well above the labels, at least 60 px or 2.1 font heights, so a day
        // written above the baseline is still included.
        var top = Math.Max(0, Math.Min(theWord.Y, dayWord.Y) - Math.Max(60, (int)Math.Round(fontHeight * 2.1)));
        var width = Math.Max(60, right - left);
        var height = Math.Min(source.Height - top, Math.Max(120, (int)Math.Round(fontHeight * 3.8)));
        // When the labels overlap or sit too close, width is forced up to 60 px rather than
        // rejected. Only a slot starting past the right edge of the page is refused.
        if (left >= source.Width || width <= 0)
        {
            return 0;
        }

        width = Math.Min(width, source.Width - left);

        var votes = new Dictionary<int, int>();
        // A threshold of 0 keeps the plain crop. The other thresholds binarize it more and more
        // aggressively, so that faint and heavy strokes each get a read.
        foreach (var threshold in new[] { 0, 130, 150, 170, 190, 210 })
        {
            var crop = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-ack-day-{threshold:000}.png");
            if (!CreateThresholdCrop(source, crop, left, top, width, height, threshold))
            {
                continue;
            }

            // Each crop is read in three page segmentation modes, so up to 18 reads vote, and
            // repeated values count once per read.
            foreach (var raw in ReadNumericStrings(engine, crop, includeSingleLine: true))
            {
                if (!int.TryParse(raw, out var value))
                {
                    continue;
                }

                if (value is < 1 or > 31)
                {
                    continue;
                }

                votes[value] = votes.GetValueOrDefault(value) + 1;
            }
        }

        if (votes.Count == 0)
        {
            return 0;
        }

        // Example: reads of 12, 12, 12 and 17 give 12 three votes against one, so 12 is returned.
        // Three votes for 12 against two for 17 fail the twice-the-runner-up rule and return 0, as
        // does any tie for first place.
        var best = votes.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).First();
        var runnerUp = votes.Where(pair => pair.Key != best.Key).Select(pair => pair.Value).DefaultIfEmpty(0).Max();
        return best.Value >= 3 && best.Value >= runnerUp * 2 ? best.Key : 0;
    }

    private MonthEvidence ReadMonthBelow(Engine engine, string sourceImage, string detailFolder, int pageNumber, WordBox dayWord, string label, SKBitmap? sharedSource)
    {
        using var source = sharedSource == null ? SKBitmap.Decode(sourceImage) : null;
        var bitmap = sharedSource ?? source;
        if (bitmap == null)
        {
            return MonthEvidence.Empty;
        }

        // The search band starts 10 px above DAY and is at least 125 px or four DAY heights tall.
        var top = Math.Max(0, dayWord.Y - 10);
        var height = Math.Min(bitmap.Height - top, Math.Max(125, dayWord.Height * 4));
        // The crop spans a fixed horizontal band of the page, from 18% to 52% of its width,
        // regardless of where DAY sits. A 2550 px wide page gives left=459 and width=867.
        var left = Math.Max(0, (int)Math.Round(bitmap.Width * 0.18));
        var width = Math.Min(bitmap.Width - left, (int)Math.Round(bitmap.Width * 0.34));
        if (width < 100 || height < 40)
        {
            return MonthEvidence.Empty;
        }

        var crop = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-{label}.png");
        if (!CreateCrop(bitmap, crop, left, top, width, height))
        {
            return MonthEvidence.Empty;
        }

        var raw = new List<string>();
        try
        {
            using var image = TesseractOCR.Pix.Image.LoadFromFile(crop);
            using var page = engine.Process(image, PageSegMode.SparseText);
            // Both engines add their tokens to the same list. Each engine is tried independently,
            // so a failure in one still leaves the other's tokens.
            raw.AddRange((page.Text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }
        catch
        {
            // Localized OCR supplies the independent second opinion.
        }

        try
        {
            var result = GetLocalizedOcr().Detect(crop, RapidOcrOptions.Default with { TextScore = 0.01f, DoAngle = false, ImgResize = 2048, MaxSideLen = 4096 });
            raw.AddRange(result.TextBlocks.Select(block => block.Text));
        }
        catch
        {
            // Tesseract alone may be used when Latin OCR is unavailable.
        }

        var best = MonthEvidence.Empty;
        foreach (var token in raw)
        {
            // Each token is reduced to upper-case letters, and only tokens of 3 to 12 letters are
            // compared with every month.
            var value = System.Text.RegularExpressions.Regex.Replace(token ?? string.Empty, @"[^A-Za-z]", string.Empty).ToUpperInvariant();
            if (value.Length is < 3 or > 12)
            {
                continue;
            }

            foreach (var month in Months)
            {
                var score = Similarity(value, month.ToUpperInvariant());
                if (score > best.Score)
                {
                    best = new MonthEvidence(month, score, token ?? string.Empty);
                }
            }
        }

        // Example: JANURY against JANUARY is one edit over seven letters, which scores 0.857 and
        // is accepted. Anything scoring below 0.60 is returned but not accepted.
        return best with { Accepted = best.Score >= 0.60 };
    }

    private static int FindYearBelow(IReadOnlyList<WordBox> words, WordBox dayWord)
    {
        // Words anywhere across the page width whose top lies between 10 px above DAY and max(180,
        // 5 × height) below it are scanned top to bottom, then left to right.
        var minY = dayWord.Y - 10;
        var maxY = dayWord.Y + Math.Max(180, dayWord.Height * 5);
        foreach (var word in words.Where(word => word.Y >= minY && word.Y <= maxY).OrderBy(word => word.Y).ThenBy(word => word.X))
        {
            // Digits are pulled out of the whole token first, so Dec.2019 yields 2019. The first
            // 17xx to 20xx run that is not later than next year wins.
            var match = System.Text.RegularExpressions.Regex.Match(System.Text.RegularExpressions.Regex.Replace(word.Text ?? string.Empty, @"\D", string.Empty), @"(?:17|18|19|20)\d{2}");
            if (match.Success && int.TryParse(match.Value, out var year) && year <= DateTime.Now.Year + 1)
            {
                return year;
            }
        }

        return 0;
    }

    private static bool ExecutionDaySupports(DateBlock execution, int acknowledgedDay)
    {
        // The day is compared as invariant text, so the acknowledged day 7 matches only the read
        // 7, never 07.
        var day = acknowledgedDay.ToString(System.Globalization.CultureInfo.InvariantCulture);
        foreach (var value in execution.DayEvidence)
        {
            var parsed = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"\D", string.Empty);
            if (parsed == day)
            {
                return true;
            }

            // A two-digit read one edit away from a two-digit day counts. For day 17, both 11 and
            // 18 support it.
            if (parsed.Length == 2 && day.Length == 2 && EditDistance(parsed, day) <= 1)
            {
                return true;
            }

            // A single leading digit of a two-digit day counts only when a
            // two-digit execution read lies within one edit of the day.
            if (day.Length == 2 && parsed.Length == 1 && parsed[0] == day[0] &&
                execution.DayEvidence.Any(other =>
                {
                    var value = System.Text.RegularExpressions.Regex.Replace(other ?? string.Empty, @"\D", string.Empty);
                    return value.Length == 2 && EditDistance(value, day) <= 1;
                }))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> ReadNumericStrings(Engine engine, string path, bool includeSingleLine = false)
    {
        var values = new List<string>();
        try
        {
            // The digit whitelist is cleared in the finally block, so the later sparse-text month
            // read on the same engine is not limited to digits.
            engine.SetVariable("tessedit_char_whitelist", "0123456789");
            var modes = includeSingleLine
                ? new[] { PageSegMode.SingleWord, PageSegMode.RawLine, PageSegMode.SingleLine }
                : new[] { PageSegMode.SingleWord, PageSegMode.RawLine };
            foreach (var mode in modes)
            {
                // The image is reloaded for each mode. Only reads of one or two digits are kept,
                // and duplicates are kept because callers vote on them.
                using var image = TesseractOCR.Pix.Image.LoadFromFile(path);
                using var page = engine.Process(image, mode);
                var digits = System.Text.RegularExpressions.Regex.Replace(page.Text ?? string.Empty, @"\D", string.Empty);
                if (digits.Length is 1 or 2)
                {
                    values.Add(digits);
                }
            }
        }
        finally
        {
            engine.SetVariable("tessedit_char_whitelist", string.Empty);
        }

        return values;
    }

    private static bool CreateCrop(SKBitmap source, string path, int x, int y, int width, int height)
    {
        // A crop whose origin lies off the page or whose size is not positive is refused. An
        // oversized crop is clipped to the page edge instead.
        if (x < 0 || y < 0 || width <= 0 || height <= 0 || x >= source.Width || y >= source.Height)
        {
            return false;
        }

        width = Math.Min(width, source.Width - x);
        height = Math.Min(height, source.Height - y);
        using var crop = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(crop))
        {
            // The white fill matters only where the drawn bitmap has transparency.
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(source, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height));
        }

        return Save(crop, path);
    }

    /// <summary>
    /// The plain crop is saved first, then decoded again from disk, binarized in place and saved
    /// over the same path.
    /// </summary>
    private static bool CreateThresholdCrop(SKBitmap source, string path, int x, int y, int width, int height, int threshold)
    {
        if (!CreateCrop(source, path, x, y, width, height))
        {
            return false;
        }

        if (threshold <= 0)
        {
            return true;
        }

        using var bitmap = SKBitmap.Decode(path);
        if (bitmap == null)
        {
            return false;
        }

        for (var row = 0; row < bitmap.Height; row++)
        {
            for (var column = 0; column < bitmap.Width; column++)
            {
                var color = bitmap.GetPixel(column, row);
                // Integer luma uses the 299/587/114 weights. Pixels darker than the threshold
                // become black and all others become white.
                var luminance = ((color.Red * 299) + (color.Green * 587) + (color.Blue * 114)) / 1000;
                bitmap.SetPixel(column, row, luminance < threshold ? SKColors.Black : SKColors.White);
            }
        }

        return Save(bitmap, path);
    }

    /// <summary>
    /// The method either returns true or throws. Encoding or file errors are not turned into false.
    /// </summary>
    private static bool Save(SKBitmap bitmap, string path)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var output = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        data.SaveTo(output);
        return true;
    }

    /// <summary>
    /// Any missing model file throws before an engine is created, so the field stays null and every
    /// call checks the files again.
    /// </summary>
    private RapidOcr GetLocalizedOcr()
    {
        if (_localizedOcr != null)
        {
            return _localizedOcr;
        }

        var folder = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        var detection = Path.Combine(folder, "ch_PP-OCRv5_mobile_det.onnx");
        var classification = Path.Combine(folder, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx");
        var recognition = Path.Combine(folder, "latin_PP-OCRv5_rec_mobile_infer.onnx");
        var dictionary = Path.Combine(folder, "ppocrv5_latin_dict.txt");
        if (!File.Exists(detection) || !File.Exists(classification) || !File.Exists(recognition) || !File.Exists(dictionary))
        {
            throw new FileNotFoundException("GALVATRA localized OCR models were not found beside the application.");
        }

        _localizedOcr = new RapidOcr();
        _localizedOcr.InitModels(detection, classification, recognition, dictionary, 0);
        return _localizedOcr;
    }

    /// <summary>
    /// Copies the cached layout words into this class's own record, so the helpers here depend only
    /// on text, confidence and box.
    /// </summary>
    private static List<WordBox> ReadWords(Engine engine, string imagePath) =>
        GalvatraPageLayoutCache.ReadWords(engine, imagePath)
            .Select(word => new WordBox(word.Text, word.Confidence, word.X, word.Y, word.Width, word.Height))
            .ToList();

    /// <summary>
    /// Non-letters are stripped before comparing, so a token made only of digits or punctuation
    /// never matches a label.
    /// </summary>
    private static bool SimilarWord(string value, string expected, int maxDistance)
    {
        var normalized = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"[^A-Za-z]", string.Empty).ToUpperInvariant();
        var target = expected.ToUpperInvariant();
        return normalized.Length > 0 && EditDistance(normalized, target) <= maxDistance;
    }

    private static double Similarity(string left, string right)
    {
        if (left.Length == 0 || right.Length == 0)
        {
            return 0;
        }

        // The edit distance is scaled by the longer length, giving 1 for identical strings and 0
        // when every position differs.
        return 1.0 - ((double)EditDistance(left, right) / Math.Max(left.Length, right.Length));
    }

    /// <summary>
    /// Levenshtein distance computed with two rolling rows. Insertion, deletion and substitution
    /// each cost one.
    /// </summary>
    private static int EditDistance(string left, string right)
    {
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        for (var row = 1; row <= left.Length; row++)
        {
            var current = new int[right.Length + 1];
            current[0] = row;
            for (var column = 1; column <= right.Length; column++)
            {
                var cost = left[row - 1] == right[column - 1] ? 0 : 1;
                current[column] = Math.Min(Math.Min(current[column - 1] + 1, previous[column] + 1), previous[column - 1] + cost);
            }

            previous = current;
        }

        return previous[^1];
    }

    /// <summary>
    /// Only the lazily built RapidOcr engine is owned here. The Tesseract engine belongs to the
    /// caller.
    /// </summary>
    public void Dispose() => _localizedOcr?.Dispose();

    private sealed record WordBox(string Text, float Confidence, int X, int Y, int Width, int Height);
    private sealed record DateBlock(int Day, string Month, int Year, IReadOnlyList<string> DayEvidence);
    /// <summary>
    /// Accepted defaults to false and is set only by ReadMonthBelow once the score reaches 0.60.
    /// </summary>
    private sealed record MonthEvidence(string Month, double Score, string Raw, bool Accepted = false)
    {
        public static MonthEvidence Empty { get; } = new(string.Empty, 0, string.Empty);
    }
}
