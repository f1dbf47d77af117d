/*
 * Reads the filed and recorded dates from a stamp image by finding each row's landmark words in an
 * OCR word layout, then re-reading the day and month regions from cropped, recolored image copies.
 * Extract finds a FILED and a RECORDED anchor word, and ReadRow locates THE, DAY, OF and the year
 * on that row to place the crop boxes. ReadDay and ReadMonth run several OCR passes over those
 * crops and vote on the answer. The Tesseract character whitelist is set before each pass and
 * cleared afterward. The RapidOcr instance is created on the first month read and released by
 * Dispose.
 */
using System.Text.RegularExpressions;
using RapidOcrNet;
using SkiaSharp;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Pix;

namespace GallaLor.functions;

internal sealed class GalvatraClassicRecordingStampExtractor : IDisposable
{
  /// <summary>
  /// Calendar order matters: BuildDate parses the full names with "MMMM", and AddMonthVote keeps
  /// the earlier month when two score equally.
  /// </summary>
  private static readonly string[] Months =
  [
    "January","February","March","April","May","June","July","August","September","October","November","December"
  ];
  /// <summary>
  /// Stays null until a month read reaches the RapidOcr pass.
  /// </summary>
  private RapidOcr? _rapid;

  /// <summary>
  /// Returns an empty list when the image is missing, no words are found, either row is missing,
  /// either date cannot be settled, or the recorded date falls before the filed date. Otherwise it
  /// returns eight lines, filed first.
  /// </summary>
  public IReadOnlyList<string> Extract(Engine engine, string stampImagePath, string detailFolder, int pageNumber, string samePageText)
  {
    if (!File.Exists(stampImagePath)) return Array.Empty<string>();
    var words = ReadWords(engine, stampImagePath);
    if (words.Count == 0) return Array.Empty<string>();
    var filed = ReadRow(engine, stampImagePath, detailFolder, pageNumber, words, true, samePageText);
    var recorded = ReadRow(engine, stampImagePath, detailFolder, pageNumber, words, false, samePageText);
    if (filed is null || recorded is null) return Array.Empty<string>();
    var filedDate = BuildDate(filed);
    var recordedDate = BuildDate(recorded);
    // Only the filed date gets this fallback: an unread month is inferred from its day and year,
    // bounded by the page's execution date, when present, and the recorded date.
    if (filedDate is null && recordedDate is not null)
      filedDate = ResolveBoundedDate(filed, FindStructuredExecutionDate(samePageText), recordedDate.Value);
    // The comparison is by date, so a document filed and recorded on the same day passes.
    if (filedDate is null || recordedDate is null || recordedDate.Value.Date < filedDate.Value.Date) return Array.Empty<string>();
    return
    [
      $"GALVATRA STAMP FILED DAY={filedDate.Value.Day}",
      FormattableString.Invariant($"GALVATRA STAMP FILED MONTH={filedDate.Value:MMMM}"),
      $"GALVATRA STAMP FILED YEAR={filedDate.Value.Year}",
      FormattableString.Invariant($"GALVATRA STAMP FILED DATE={filedDate.Value:M/d/yyyy}"),
      $"GALVATRA STAMP RECORDED DAY={recordedDate.Value.Day}",
      FormattableString.Invariant($"GALVATRA STAMP RECORDED MONTH={recordedDate.Value:MMMM}"),
      $"GALVATRA STAMP RECORDED YEAR={recordedDate.Value.Year}",
      FormattableString.Invariant($"GALVATRA STAMP RECORDED DATE={recordedDate.Value:M/d/yyyy}"),
    ];
  }

  /// <summary>
  /// Returns null when the anchor, THE, DAY or the year is missing, when no digit-bearing word lies
  /// between THE and DAY, when the day cannot be read, or when the month box is under 55 pixels
  /// wide. The month can still come back empty, which BuildDate treats as unknown.
  /// </summary>
  private RowEvidence? ReadRow(
    Engine engine,
    string source,
    string detailFolder,
    int pageNumber,
    IReadOnlyList<WordBox> words,
    bool filed,
    string samePageText)
  {
    // FILED allows one edit. When several words qualify, the most confident one is the anchor.
    var anchor = words
      .Where(w => filed ? Similar(w.Text, "FILED", 1) : IsRecordedAnchor(w.Text))
      .OrderByDescending(w => w.Confidence)
      .FirstOrDefault();
    if (anchor is null) return null;
    var center = anchor.Y + anchor.Height / 2;
    // A word joins the row if it starts no more than 20 px left of the anchor and its vertical
    // center is within max(60, twice the anchor height). For example, an anchor 40 px tall gives
    // an 80 px band.
    var row = words
      .Where(w => w.X >= anchor.X - 20 && Math.Abs(w.Y + w.Height / 2 - center) <= Math.Max(60, anchor.Height * 2))
      .OrderBy(w => w.X)
      .ToList();
    // Each landmark must start right of the one before it, so THE, DAY and the year are found in
    // that order.
    var theWord = row.FirstOrDefault(w => w.X > anchor.X && Math.Abs(w.Y + w.Height / 2 - center) <= 50 && Similar(w.Text, "THE", 2));
    var dayWord = row.FirstOrDefault(w => w.X > (theWord?.X ?? anchor.X) && Math.Abs(w.Y + w.Height / 2 - center) <= 55 && Similar(w.Text, "DAY", 1));
    var yearWord = row.FirstOrDefault(w => w.X > (dayWord?.X ?? anchor.X) && Math.Abs(w.Y + w.Height / 2 - center) <= 55 && TryYear(w.Text, out _));
    if (theWord is null || dayWord is null || yearWord is null || !TryYear(yearWord.Text, out var year) || row.FirstOrDefault(w =>
          w.X > theWord.X + theWord.Width && w.X < dayWord.X && Regex.IsMatch(w.Text ?? string.Empty, @"\d")) is null) return null;
    // Both crops span 120 px, starting 42 px above the anchor's top edge.
    var rowTop = Math.Max(0, anchor.Y - 42);
    var rowHeight = 120;
    // The day box starts 17 px past the end of THE and runs to 2 px past the start of DAY, clamped
    // to 125–240. For example, if THE ends at 300 and DAY starts at 380, the box starts at 317 and
    // its width of 65 is raised to 125.
    var dayStart = theWord.X + theWord.Width + 17;
    var dayWidth = Math.Clamp(dayWord.X - dayStart + 2, 125, 240);
    var day = ReadDay(engine, source, detailFolder, pageNumber, filed ? "filed" : "recorded", dayStart, rowTop, dayWidth, rowHeight);
    if (day < 1 || day > 31) return null;
    var ofWord = row.FirstOrDefault(w => w.X >= dayWord.X + dayWord.Width - 5 && Similar(w.Text, "OF", 1));
    // Without OF, the month box starts 75 px past the end of DAY.
    var monthLeft = ofWord is not null ? ofWord.X + ofWord.Width + 8 : dayWord.X + dayWord.Width + 75;
    var adWord = row.FirstOrDefault(w => w.X > monthLeft && w.X < yearWord.X && IsAd(w.Text));
    // The right edge stops 8 px before an A.D. word, or 100 px before the year without one, and
    // never comes closer than 20 px to the year.
    var monthRight = Math.Min(adWord is null ? yearWord.X - 100 : adWord.X - 8, yearWord.X - 20);
    if (monthRight - monthLeft < 55) return null;
    var month = ReadMonth(engine, source, detailFolder, pageNumber, filed ? "filed" : "recorded", monthLeft, rowTop, monthRight - monthLeft, rowHeight, samePageText);
    return new RowEvidence(day, year, month);
  }

  /// <summary>
  /// Returns null for an empty month or an impossible day, such as February 30, because the exact
  /// parse rejects it.
  /// </summary>
  private static DateTime? BuildDate(RowEvidence row)
  {
    if (string.IsNullOrWhiteSpace(row.Month)) return null;
    return DateTime.TryParseExact(
      $"{row.Month} {row.Day} {row.Year}",
      "MMMM d yyyy",
      System.Globalization.CultureInfo.InvariantCulture,
      System.Globalization.DateTimeStyles.None,
      out var date) ? date : null;
  }

  private static DateTime? FindStructuredExecutionDate(string text)
  {
    // Matches a whole line of the page text, in any case, of the form GALVATRA EXECUTION DATE =
    // M/D/YYYY.
    var match = Regex.Match(text ?? string.Empty, @"(?im)^GALVATRA\s+EXECUTION\s+DATE\s*=\s*(?<date>\d{1,2}/\d{1,2}/\d{4})\s*$");
    return match.Success && DateTime.TryParseExact(
      match.Groups["date"].Value,
      "M/d/yyyy",
      System.Globalization.CultureInfo.InvariantCulture,
      System.Globalization.DateTimeStyles.None,
      out var date)
      ? date
      : null;
  }

  /// <summary>
  /// Tries the row's day and year in each month and returns a date only when exactly one remains
  /// inside the bounds. For example, with day 31 of 2020 and bounds Oct 5 to Dec 10, Oct 31 fits,
  /// Nov 31 does not exist and Dec 31 is too late, so Oct 31 is returned.
  /// </summary>
  private static DateTime? ResolveBoundedDate(RowEvidence row, DateTime? lowerBound, DateTime upperBound)
  {
    var candidates = new List<DateTime>();
    for (var month = 1; month <= 12; month++)
    {
      DateTime candidate;
      // The constructor throws for a day the month lacks, and the catch skips that month.
      try { candidate = new DateTime(row.Year, month, row.Day); }
      catch { continue; }
      if (lowerBound is not null && candidate.Date < lowerBound.Value.Date) continue;
      if (candidate.Date <= upperBound.Date) candidates.Add(candidate);
    }
    return candidates.Count == 1 ? candidates[0] : null;
  }

  /// <summary>
  /// The first pass reads the crop as placed: four images times three modes, up to 12 votes, with
  /// at least 2 needed. If that fails, copies shifted 8 px left and right are read and need 3 votes
  /// and 1.5× dominance. Returns 0 when there is no consensus.
  /// </summary>
  private static int ReadDay(Engine engine, string sourcePath, string detailFolder, int pageNumber, string prefix, int x, int y, int width, int height)
  {
    using var bitmap = SKBitmap.Decode(sourcePath);
    if (bitmap is null) return 0;
    var votes = new Dictionary<int, (int Count, double Score)>();
    ReadDayOffset(engine, bitmap, detailFolder, pageNumber, prefix, x, y, width, height, 0, 1, votes);
    var selected = SelectDayConsensus(votes, 2, 1.2);
    if (selected is >= 1 and <= 31) return selected;
    var expandedVotes = new Dictionary<int, (int Count, double Score)>();
    // Bases 20 and 40 keep these file names apart from the first pass's 01–04.
    ReadDayOffset(engine, bitmap, detailFolder, pageNumber, prefix, x, y, width, height, -8, 20, expandedVotes);
    ReadDayOffset(engine, bitmap, detailFolder, pageNumber, prefix, x, y, width, height, 8, 40, expandedVotes);
    return SelectDayConsensus(expandedVotes, 3, 1.5);
  }

  private static void ReadDayOffset(
    Engine engine,
    SKBitmap source,
    string detailFolder,
    int pageNumber,
    string prefix,
    int x,
    int y,
    int width,
    int height,
    int dx,
    int variantBase,
    Dictionary<int, (int Count, double Score)> votes)
  {
    // The finally clears the whitelist even if OCR throws, so later reads on the shared engine are
    // not limited to digits.
    try
    {
      engine.SetVariable("tessedit_char_whitelist", "0123456789");
      var number = variantBase;
      // Threshold 0 keeps the grayscale image; the other values turn it into black and white.
      foreach (var threshold in new[] { 0, 150, 190, 220 })
      {
        var variant = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-classic-{prefix}-day-{number++:00}.png");
        if (!CreateVariant(source, variant, x + dx, y, width, height, threshold, true)) continue;
        foreach (var mode in new[] { PageSegMode.SingleChar, PageSegMode.SingleWord, PageSegMode.RawLine })
        {
          using var image = Image.LoadFromFile(variant);
          using var page = engine.Process(image, mode);
          // All non-digits are stripped, so "1 5" reads as 15, and values outside 1–31 are
          // dropped.
          if (!int.TryParse(Regex.Replace(page.Text ?? string.Empty, @"\D", string.Empty), out var day) || day is < 1 or > 31) continue;
          var existing = votes.GetValueOrDefault(day);
          // Summed mean confidence breaks ties between equal counts.
          votes[day] = (existing.Count + 1, existing.Score + page.MeanConfidence);
        }
      }
    }
    finally
    {
      engine.SetVariable("tessedit_char_whitelist", string.Empty);
    }
  }

  /// <summary>
  /// The leader needs the minimum count and at least ceil(second × dominance) votes. For example, 3
  /// against 2 passes at both 1.2 (ceil 2.4 = 3) and 1.5 (ceil 3.0 = 3), while 3 against 3 fails.
  /// </summary>
  private static int SelectDayConsensus(Dictionary<int, (int Count, double Score)> votes, int minimumVotes, double dominance)
  {
    if (votes.Count == 0) return 0;
    var ranked = votes.Select(v => new { Value = v.Key, Count = v.Value.Count, Score = v.Value.Score })
      .OrderByDescending(v => v.Count).ThenByDescending(v => v.Score).ToList();
    var secondCount = ranked.Count > 1 ? ranked[1].Count : 0;
    return ranked[0].Count >= minimumVotes && (secondCount == 0 || ranked[0].Count >= Math.Ceiling(secondCount * dominance))
      ? ranked[0].Value
      : 0;
  }

  /// <summary>
  /// Tesseract reads three images in two modes, and RapidOcr adds votes from each saved image. A
  /// month also named in the page text wins with 2 votes; otherwise the leader needs 3 votes and
  /// 1.5× dominance over the runner-up.
  /// </summary>
  private string ReadMonth(Engine engine, string sourcePath, string detailFolder, int pageNumber, string prefix, int x, int y, int width, int height, string samePageText)
  {
    using var bitmap = SKBitmap.Decode(sourcePath);
    if (bitmap is null) return string.Empty;
    var votes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    var attempt = 0;
    var variants = new List<string>();
    foreach (var threshold in new[] { 0, 170, 210 })
    {
      var variant = Path.Combine(detailFolder, $"page-{pageNumber:000}-galvatra-classic-{prefix}-month-{++attempt:00}.png");
      if (!CreateVariant(bitmap, variant, x, y, width, height, threshold, true)) continue;
      variants.Add(variant);
      try
      {
        engine.SetVariable("tessedit_char_whitelist", "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz");
        foreach (var mode in new[] { PageSegMode.SingleWord, PageSegMode.RawLine })
        { using var image = Image.LoadFromFile(variant); using var page = engine.Process(image, mode); AddMonthVote(page.Text, votes, scores); }
      }
      finally { engine.SetVariable("tessedit_char_whitelist", string.Empty); }
    }
    foreach (var variant in variants.Take(3))
    {
      try
      {
        // A low text score keeps faint detections, and any failure is swallowed so the Tesseract
        // votes still count.
        var result = GetRapid().Detect(variant, RapidOcrOptions.Default with { TextScore = 0.04f, DoAngle = false, ImgResize = 2048, MaxSideLen = 4096 });
        foreach (var block in result.TextBlocks) AddMonthVote(block.Text, votes, scores);
      }
      catch { }
    }
    var contextMonths = ContextMonths(samePageText);
    if (votes.Count == 0) return string.Empty;
    var ranked = votes.Select(v => new { Month = v.Key, Count = v.Value, Score = scores.GetValueOrDefault(v.Key) })
      .OrderByDescending(v => v.Count).ThenByDescending(v => v.Score).ToList();
    // Candidates are checked in ranked order, so the best-ranked month named in the page text
    // wins.
    foreach (var item in ranked) if (item.Count >= 2 && contextMonths.Contains(item.Month)) return item.Month;
    var top = ranked[0];
    var second = ranked.Count > 1 ? ranked[1].Count : 0;
    return top.Count >= 3 && (second == 0 || top.Count >= Math.Ceiling(second * 1.5)) ? top.Month : string.Empty;
  }

  /// <summary>
  /// Only the first three letters of each letter run are compared: the score is 1 − distance/3, so
  /// one edit (0.67) passes and two (0.33) fail. For example, "JUNE" scores 1.0 for June and 0.67
  /// for July, so June wins.
  /// </summary>
  private static void AddMonthVote(string raw, Dictionary<string, int> votes, Dictionary<string, double> scores)
  {
    foreach (Match match in Regex.Matches(raw ?? string.Empty, @"[A-Za-z]{2,12}"))
    {
      var value = match.Value.ToUpperInvariant();
      string? best = null;
      var bestScore = 0.0;
      foreach (var month in Months)
      {
        var prefix = month[..3].ToUpperInvariant();
        var score = value.Length >= 3 ? 1 - Levenshtein(value[..3], prefix) / 3.0 : 0;
        if (score > bestScore) { bestScore = score; best = month; }
      }
      if (best is null || bestScore < 0.6) continue;
      votes[best] = votes.GetValueOrDefault(best) + 1;
      scores[best] = scores.GetValueOrDefault(best) + bestScore;
    }
  }

  /// <summary>
  /// Any word that starts with a month's three letters counts, so "Market" adds March.
  /// </summary>
  private static HashSet<string> ContextMonths(string text)
  {
    var months = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var month in Months)
      if (Regex.IsMatch(text ?? string.Empty, @"(?i)\b" + Regex.Escape(month[..3]) + @"[a-z]*\b")) months.Add(month);
    return months;
  }

  /// <summary>
  /// Clamps the crop inside the bitmap, then converts it to gray with weights 299/587/114. When
  /// rules are removed, any row more than 72% dark is whitened together with its neighbors, which
  /// erases printed lines. Always saves the PNG and returns true.
  /// </summary>
  private static bool CreateVariant(SKBitmap source, string outputPath, int x, int y, int width, int height, int threshold, bool removeRules)
  {
    x = Math.Clamp(x, 0, source.Width - 1);
    y = Math.Clamp(y, 0, source.Height - 1);
    width = Math.Clamp(width, 1, source.Width - x);
    height = Math.Clamp(height, 1, source.Height - y);
    using var output = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
    for (var row = 0; row < height; row++)
      for (var column = 0; column < width; column++)
      {
        var p = source.GetPixel(x + column, y + row);
        var gray = (p.Red * 299 + p.Green * 587 + p.Blue * 114) / 1000;
        if (threshold > 0) gray = gray < threshold ? 0 : 255;
        output.SetPixel(column, row, new SKColor((byte)gray, (byte)gray, (byte)gray));
      }
    if (removeRules)
    {
      for (var row = 0; row < height; row++)
      {
        var dark = 0;
        for (var column = 0; column < width; column++) if (output.GetPixel(column, row).Red < 80) dark++;
        if (dark <= width * 0.72) continue;
        for (var cleanRow = Math.Max(0, row - 1); cleanRow <= Math.Min(height - 1, row + 1); cleanRow++)
          for (var column = 0; column < width; column++) output.SetPixel(column, cleanRow, SKColors.White);
      }
    }
    using var image = SKImage.FromBitmap(output);
    using var data = image.Encode(SKEncodedImageFormat.Png, 100);
    using var stream = File.Create(outputPath);
    data.SaveTo(stream);
    return true;
  }

  /// <summary>
  /// Copies the cached layout words into this class's own records.
  /// </summary>
  private static List<WordBox> ReadWords(Engine engine, string imagePath)
    => GalvatraPageLayoutCache.ReadWords(engine, imagePath)
      .Select(word => new WordBox(word.Text, word.Confidence, word.X, word.Y, word.Width, word.Height))
      .ToList();

  /// <summary>
  /// Loads the detection, orientation and Latin recognition models from models/v5 under the app
  /// folder on the first call, then reuses the instance.
  /// </summary>
  private RapidOcr GetRapid()
  {
    if (_rapid is not null) return _rapid;
    var root = Path.Combine(AppContext.BaseDirectory, "models", "v5");
    _rapid = new RapidOcr();
    _rapid.InitModels(
      Path.Combine(root, "ch_PP-OCRv5_mobile_det.onnx"),
      Path.Combine(root, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
      Path.Combine(root, "latin_PP-OCRv5_rec_mobile_infer.onnx"),
      Path.Combine(root, "ppocrv5_latin_dict.txt"),
      0);
    return _rapid;
  }

  /// <summary>
  /// Requires at least seven letters after stripping, so the six-letter "RECORD" never qualifies,
  /// and allows two edits from RECORDED.
  /// </summary>
  private static bool IsRecordedAnchor(string value)
  {
    var normalized = Regex.Replace(value ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
    return normalized.Length >= 7 && normalized != "RECORD" && Levenshtein(normalized, "RECORDED") <= 2;
  }

  private static bool Similar(string value, string expected, int distance)
    => Levenshtein(Regex.Replace(value ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant(), expected) <= distance;

  /// <summary>
  /// Punctuation is stripped first, so "A.D." matches.
  /// </summary>
  private static bool IsAd(string value)
  {
    var normalized = Regex.Replace(value ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
    return normalized is "A" or "D" or "AD";
  }

  /// <summary>
  /// Requires exactly four digits after stripping, read as a year from 1700 to 2200.
  /// </summary>
  private static bool TryYear(string value, out int year)
  {
    year = 0;
    var digits = Regex.Replace(value ?? string.Empty, @"\D", string.Empty);
    return digits.Length == 4 && int.TryParse(digits, out year) && year is >= 1700 and <= 2200;
  }

  /// <summary>
  /// Edit distance kept in two rolling rows, so memory grows with the length of b only.
  /// </summary>
  private static int Levenshtein(string a, string b)
  {
    var previous = Enumerable.Range(0, b.Length + 1).ToArray();
    for (var i = 1; i <= a.Length; i++)
    {
      var current = new int[b.Length + 1];
      current[0] = i;
      for (var j = 1; j <= b.Length; j++)
        current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
      previous = current;
    }
    return previous[^1];
  }

  public void Dispose() => _rapid?.Dispose();
  private sealed record WordBox(string Text, float Confidence, int X, int Y, int Width, int Height);
  private sealed record RowEvidence(int Day, int Year, string Month);
}
