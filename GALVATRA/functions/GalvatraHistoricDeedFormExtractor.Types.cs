using System.Text.RegularExpressions;
using SkiaSharp;

namespace GallaLor.functions;

internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    // Declared in the class so RapidOcrNet's and Tesseract's own WordBox/Rect are never picked up instead.
    private sealed record WordBox(string Text, float Confidence, int X, int Y, int Width, int Height);

    /// <summary>
    /// Pixel rectangle. From maps page fractions to pixels by rounding, e.g. a 2000 px wide page
    /// with relX 0.1 and relW 0.25 gives X 200 and Width 500.
    /// </summary>
    private readonly record struct Rect(int X, int Y, int Width, int Height)
    {
        public static Rect From(SKBitmap source, double relX, double relY, double relW, double relH) =>
            new((int)Math.Round(source.Width * relX), (int)Math.Round(source.Height * relY),
                (int)Math.Round(source.Width * relW), (int)Math.Round(source.Height * relH));
    }

    // Variant: detector side; +10000 = historic V6 reread; +20000+rank = V6 alternative (see BaseIdentityVariant).
    private sealed record ManuscriptRow(string Text, int X, int Y, int Width, int Height, int Variant, double Score);

    private sealed record ManuscriptIdentityMention(string First, string Middle, string Last, int X, int Y, int Variant, double Score);

    private sealed record ResolvedManuscriptIdentity(string First, string Middle, string Last, int PhysicalOccurrences, int ExactSurnameRows, int TotalDistance, int FirstRelevantY);

    private sealed record WarrantyIdentityFragment(char? FirstInitial, char? SecondInitial, string Surname, int Variant, int Rank);

    private sealed record PrintedV6IdentityEvidence(string Canonical, int Y, double Score, bool TextSupport);

    private sealed record ResolvedPrintedIdentity(string Canonical, int PhysicalRows, int TextSupport, double Score);

    private sealed record DetectedPiece(string Text, int X, int Y, int Width, int Height);

    private sealed record ManuscriptQuantityEvidence(int Value, int Variant, int UnitDistance, int QuantityQuality, double Score);

    // Historic V6 identity model readings: normalized, supported names from the primary reading and its alternatives; none when the model is absent.
    private List<string> ReadIdentityCandidates(SKBitmap source, Rect rect, int threshold = 0)
    {
        // Creation is retried on every call while the recognizer is null. The second null test
        // covers a TryCreate that returns true without assigning the recognizer.
        if (_historicIdentityRecognizer is null && !GalvatraHistoricV6Recognizer.TryCreateIdentity(out _historicIdentityRecognizer)
            || _historicIdentityRecognizer is null)
            return [];
        try
        {
            using var crop = Crop(source, rect, threshold);
            // Asks for up to 8 alternatives besides the primary reading.
            var result = _historicIdentityRecognizer.RecognizeExactWithAlternatives(crop, 0, 0, crop.Width, crop.Height, 8);
            // The primary reading comes first and Distinct keeps the first occurrence, so callers
            // using FirstOrDefault prefer the primary reading.
            return new[] { result.Reading.Text }.Concat(result.Alternatives.Select(a => a.Text))
                .Select(NormalizeTextIdentity).Where(LooksSupportedParty).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            // Any crop or recognition failure yields no candidates, and the exception is not
            // passed on.
            return [];
        }
    }

    // Two overlapping crops of one name field must agree.
    private string ResolvePairedIdentity(SKBitmap source, Rect first, Rect second)
    {
        // Candidates are tried in the first crop's rank order. The result is the first one also
        // read in the second crop, ignoring case, or empty if they share none.
        var other = ReadIdentityCandidates(source, second);
        return ReadIdentityCandidates(source, first).FirstOrDefault(v => other.Contains(v, StringComparer.OrdinalIgnoreCase)) ?? string.Empty;
    }

    private string ResolveSingleIdentity(SKBitmap source, Rect rect) =>
        ReadIdentityCandidates(source, rect).FirstOrDefault() ?? string.Empty;

    private string ResolveBestInitialedIdentity(SKBitmap source, Rect rect, int threshold) =>
        ReadIdentityCandidates(source, rect, threshold).FirstOrDefault(v => Regex.IsMatch(v, @"^[A-Z]\. [A-Z]\. ")) ?? string.Empty;

    private static bool TryGetIdentitySurname(string identity, out string surname)
    {
        // The last run of letters is the surname, so digits and punctuation split words. Null or
        // letterless input returns false.
        surname = Regex.Matches(identity ?? string.Empty, "[A-Za-z]+").Select(m => m.Value).LastOrDefault() ?? string.Empty;
        return surname.Length > 0;
    }

    private static Rect RelativeToAnchorRect(SKBitmap source, WordBox anchor, double dx, double dy, double w, double h)
    {
        // X and Y are clamped to at most size minus 2 and width and height to at least 2, so the
        // rectangle always has 2 px inside the page. For example, on a 2000 px page, anchor X 1900
        // with dx 0.06 gives 2020, clamped to 1998, and the width is clamped to 2.
        var x = Math.Clamp(anchor.X + (int)Math.Round(source.Width * dx), 0, source.Width - 2);
        var y = Math.Clamp(anchor.Y + (int)Math.Round(source.Height * dy), 0, source.Height - 2);
        return new Rect(x, y, Math.Clamp((int)Math.Round(source.Width * w), 2, source.Width - x), Math.Clamp((int)Math.Round(source.Height * h), 2, source.Height - y));
    }

    private static SKBitmap BuildWarrantyIdentityCrop(SKBitmap source, Rect rect, double scale, double heightScale, double blur)
    {
        using var crop = Crop(source, rect, 0);
        // heightScale applies only to the height, and both sides are at least 2 px.
        var output = new SKBitmap(Math.Max(2, (int)Math.Round(crop.Width * scale)), Math.Max(2, (int)Math.Round(crop.Height * scale * heightScale)), SKColorType.Bgra8888, SKAlphaType.Premul);
        // Blur scales with the output height. A 60 px high output with blur 0.03 gives sigma 1.8;
        // zero blur means no filter.
        var sigma = (float)(blur * output.Height);
        using var paint = new SKPaint { ImageFilter = sigma > 0 ? SKImageFilter.CreateBlur(sigma, sigma) : null };
        using var canvas = new SKCanvas(output);
        // White fill so the scaled crop sits on a white background.
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(crop, new SKRect(0, 0, crop.Width, crop.Height), new SKRect(0, 0, output.Width, output.Height), new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
        return output;
    }

    // From the first single-letter initial on: up to two initials, then the surname (the next word of three or more letters).
    private static IEnumerable<(char? First, char? Second, string Surname)> ExtractWarrantyIdentityFragments(string? text)
    {
        var tokens = Regex.Matches(text ?? string.Empty, "[A-Za-z]+").Select(m => m.Value).ToList();
        // With no single-letter token, FindIndex gives -1 and the search starts at token 0.
        var start = Math.Max(0, tokens.FindIndex(t => t.Length == 1));
        var last = tokens.FindIndex(start, t => t.Length >= 3 && !IsIdentityStopToken(t));
        if (last < 0) yield break;
        // Only single-letter tokens between the start and the surname count. At most two are kept,
        // uppercased.
        var initials = tokens.Skip(start).Take(last - start).Where(t => t.Length == 1).Select(t => (char?)char.ToUpperInvariant(t[0])).Take(2).ToList();
        yield return (initials.Count > 0 ? initials[0] : null, initials.Count > 1 ? initials[1] : null, TitleIdentity(tokens[last]));
    }

    /// <summary>
    /// Rank 0 weighs 10 and each later rank one less, with a floor of 1 from rank 9 on.
    /// </summary>
    private static int WarrantyIdentityRankWeight(int rank) => Math.Max(1, 10 - rank);

    private bool TryReadWrappedSurname(SKBitmap source, WordBox said, out string surname)
    {
        surname = string.Empty;
        if (_historicV6Recognizer is null) return false;
        try
        {
            using var crop = BuildWarrantyIdentityCrop(source, RelativeToAnchorRect(source, said, 0.060, 0.004, 0.160, 0.030), 1, 1, 0);
            var result = _historicV6Recognizer.RecognizeExactWithAlternatives(crop, 0, 0, crop.Width, crop.Height, 6);
            var votes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var rank = 0;
            foreach (var text in new[] { result.Reading.Text }.Concat(result.Alternatives.Take(6).Select(a => a.Text)))
            {
                // Each reading contributes only its last word of 3 to 18 letters.
                var word = Regex.Matches(text ?? string.Empty, "[A-Za-z]{3,18}").Select(m => TitleIdentity(m.Value)).LastOrDefault();
                if (word is not null && !IsIdentityStopToken(word)) votes[word] = votes.GetValueOrDefault(word) + WarrantyIdentityRankWeight(rank);
                rank++;
            }
            var ordered = votes.OrderByDescending(x => x.Value).ToList();
            // A tie for the top vote gives no surname.
            if (ordered.Count == 0 || ordered.Count > 1 && ordered[0].Value <= ordered[1].Value) return false;
            surname = ordered[0].Key;
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Lower is better; 1000 or more rejects the candidate first name.
    private static int ManuscriptFirstNameScore(string candidate, string seed)
    {
        // The candidate must have exactly the seed's length. The allowed distance is max(1,
        // length/3), e.g. 2 for a 7-letter seed.
        if (candidate.Length != seed.Length || IsIdentityStopToken(candidate)) return 1000;
        var distance = Distance(candidate, seed);
        return distance <= Math.Max(1, seed.Length / 3) ? distance : 1000;
    }

    private static string GetFirstHistoricInstrumentText(string mainText)
    {
        var lines = (mainText ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        var starts = PdfOcrInstrumentSegmenter.FindInstrumentStarts(lines);
        if (starts.Count == 0) return mainText ?? string.Empty;
        // Takes the lines from the first instrument start up to the second start, or to the end
        // when there is only one. Without any start, the whole text is returned.
        return string.Join("\n", lines[starts[0]..(starts.Count > 1 ? starts[1] : lines.Length)]);
    }

    // Metes-and-bounds start or habendum: the tract's acreage is written above it.
    private static bool IsHistoricBoundary(string text) =>
        Similar(text, "BEGINNING", 2) || Similar(text, "BOUNDED", 1) || Similar(text, "HOLD", 0);

    private static bool ContainsLocalizedTractToken(string? text) => RowContainsNearToken(text ?? string.Empty, "TRACT", 1);

    private static bool IsSupportedHistoricAcreage(string value)
    {
        // Accepts forms like "12 acres", "3.5 acre" or "40-1/2 acres". The whole part must be
        // above zero, so "0.5 acres" is rejected.
        var match = Regex.Match(value ?? string.Empty, @"^(?<whole>\d{1,3})(?:\.\d+|-[13]/[24])? acres?$");
        return match.Success && int.Parse(match.Groups["whole"].Value) > 0;
    }

    // Common OCR digit-for-letter confusions inside words.
    private static string NormalizeHistoricOcrText(string text) =>
        new((text ?? string.Empty).Select(c => c switch { '0' => 'O', '1' or '|' => 'I', '5' => 'S', '8' => 'B', _ => c }).ToArray());

    // The word lies wholly inside the page body, away from the margins that carry marginal notes and stamps.
    private static bool IsInsidePageBody(SKBitmap source, WordBox word) =>
        word.X >= source.Width * 0.04 && word.X + word.Width <= source.Width * 0.96 &&
        word.Y >= source.Height * 0.02 && word.Y + word.Height <= source.Height * 0.98;
}
