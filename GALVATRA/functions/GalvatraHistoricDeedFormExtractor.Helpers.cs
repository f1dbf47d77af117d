/*
 * Helpers for a partial extractor that reads filled-in one-page deed forms from OCR output.
 * Acreage phrases, written in words or as digit fractions, are parsed into strings such as "42-3/4
 * acres" with a quality score. Edit-distance matching lets OCR-damaged words count as form labels
 * and target tokens. RapidOCR text blocks become ManuscriptRow records in source-bitmap
 * coordinates, identity mentions are grouped into lines by Y, and integer readings from named
 * sources are voted into a consensus. Dispose releases the OCR engines held in the class fields.
 */
using PDFtoImage;
using RapidOcrNet;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using SkiaSharp;
using TesseractOCR;
using TesseractOCR.Enums;

namespace GallaLor.functions;

/// <summary>
/// Production extractor for historic deed manuscript PDFs.
/// The printed labels on these one-page forms are the field labels; the filled-in
/// script after those labels is the reusable target data.  No document names or
/// specific file paths belong in this class.
/// </summary>
internal sealed partial class GalvatraHistoricDeedFormExtractor : IDisposable
{
    /// <summary>
    /// Full English month names in calendar order, so an index plus one gives the month number.
    /// </summary>
    private static readonly string[] Months =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    ];

    /// <summary>
    /// Kept as one pipe-joined literal and split once when the type is initialized; multi-word
    /// entries such as "Deaf Smith" stay whole names.
    /// </summary>
    private static readonly string[] TexasCounties = ("Anderson|Andrews|Angelina|Aransas|Archer|Armstrong|Atascosa|Austin|Bailey|Bandera|Bastrop|Baylor|Bee|Bell|" +
        "Bexar|Blanco|Borden|Bosque|Bowie|Brazoria|Brazos|Brewster|Briscoe|Brooks|Brown|Burleson|Burnet|Caldwell|Calhoun|Callahan|Cameron|Camp|Carson|Cass|Castro|" +
        "Chambers|Cherokee|Childress|Clay|Cochran|Coke|Coleman|Collin|Collingsworth|Colorado|Comal|Comanche|Concho|Cooke|Coryell|Cottle|Crane|Crockett|Crosby|Culberson|" +
        "Dallam|Dallas|Dawson|Deaf Smith|Delta|Denton|DeWitt|Dickens|Dimmit|Donley|Duval|Eastland|Ector|Edwards|Ellis|El Paso|Erath|Falls|Fannin|Fayette|Fisher|Floyd|" +
        "Foard|Fort Bend|Franklin|Freestone|Frio|Gaines|Galveston|Garza|Gillespie|Glasscock|Goliad|Gonzales|Gray|Grayson|Gregg|Grimes|Guadalupe|Hale|Hall|Hamilton|" +
        "Hansford|Hardeman|Hardin|Harris|Harrison|Hartley|Haskell|Hays|Hemphill|Henderson|Hidalgo|Hill|Hockley|Hood|Hopkins|Houston|Howard|Hudspeth|Hunt|Hutchinson|" +
        "Irion|Jack|Jackson|Jasper|Jeff Davis|Jefferson|Jim Hogg|Jim Wells|Johnson|Jones|Karnes|Kaufman|Kendall|Kenedy|Kent|Kerr|Kimble|King|Kinney|Kleberg|Knox|" +
        "Lamar|Lamb|Lampasas|LaSalle|Lavaca|Lee|Leon|Liberty|Limestone|Lipscomb|Live Oak|Llano|Loving|Lubbock|Lynn|Madison|Marion|Martin|Mason|Matagorda|Maverick|" +
        "McCulloch|McLennan|McMullen|Medina|Menard|Midland|Milam|Mills|Mitchell|Montague|Montgomery|Moore|Morris|Motley|Nacogdoches|Navarro|Newton|Nolan|Nueces|" +
        "Ochiltree|Oldham|Orange|Palo Pinto|Panola|Parker|Parmer|Pecos|Polk|Potter|Presidio|Rains|Randall|Reagan|Real|Red River|Reeves|Refugio|Roberts|Robertson|" +
        "Rockwall|Runnels|Rusk|Sabine|San Augustine|San Jacinto|San Patricio|San Saba|Schleicher|Scurry|Shackelford|Shelby|Sherman|Smith|Somervell|Starr|Stephens|" +
        "Sterling|Stonewall|Sutton|Swisher|Tarrant|Taylor|Terrell|Terry|Throckmorton|Titus|Tom Green|Travis|Trinity|Tyler|Upshur|Upton|Uvalde|Val Verde|Van Zandt|" +
        "Victoria|Walker|Waller|Ward|Washington|Webb|Wharton|Wheeler|Wichita|Wilbarger|Willacy|Williamson|Wilson|Winkler|Wise|Wood|Yoakum|Young|Zapata|Zavala")
        .Split('|', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Tries strategies in a fixed order and returns the first that succeeds, with quality 6 for
    /// spaced digits, 5 for fractions, 4 for a spelled whole number and 3 for a plain number with a
    /// unit word. Text without acre context fails unless defaultContext is true.
    /// </summary>
    private static bool TryParseLocalizedAcreage(string text, bool defaultContext, out string acreage, out int quality)
    {
        acreage = string.Empty;
        quality = 0;
        // Whitespace is collapsed to single spaces so the patterns below can match across OCR line
        // breaks.
        string normalized = Regex.Replace(PdfOcrTextCleaner.CleanRawOcr(text ?? string.Empty), @"\s+", " ").Trim();
        if (normalized.Length == 0)
            return false;
        bool acreContext = defaultContext || ContainsLocalizedAcreToken(normalized) ||
                           RowContainsNearToken(normalized, "CONTAINING", 3);
        if (!acreContext)
            return false;
        // Only letter runs are kept, so digits and punctuation are skipped and the indexes below
        // count words.
        string[] tokens = [.. Regex.Matches(normalized, @"[A-Za-z]+").Cast<Match>().Select(match => match.Value)];
        Dictionary<string, int> tens = new(StringComparer.OrdinalIgnoreCase)
        {
            ["TWENTY"] = 20,
            ["THIRTY"] = 30,
            ["FORTY"] = 40,
            ["FIFTY"] = 50,
            ["SIXTY"] = 60,
            ["SEVENTY"] = 70,
            ["EIGHTY"] = 80,
            ["NINETY"] = 90
        };
        Dictionary<string, int> ones = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ONE"] = 1, ["TWO"] = 2, ["THREE"] = 3, ["FOUR"] = 4, ["FIVE"] = 5,
            ["SIX"] = 6, ["SEVEN"] = 7, ["EIGHT"] = 8, ["NINE"] = 9
        };
        for (int index = 0; index < tokens.Length; index++)
        {
            // A tens word may differ by one edit, so "FORTV" reads as FORTY; with no match
            // FirstOrDefault yields a pair with a null key.
            KeyValuePair<string, int> word = tens.FirstOrDefault(item => Similar(tokens[index], item.Key, 1));
            if (string.IsNullOrEmpty(word.Key))
                continue;
            int parsed = word.Value;
            // Up to three following words are scanned for a ones word, so "FORTY AND TWO" gives
            // 42. Ones words of three letters must match exactly, while longer ones may differ by
            // one letter.
            for (int next = index + 1; next <= Math.Min(index + 3, tokens.Length - 1); next++)
            {
                KeyValuePair<string, int> unit = ones.FirstOrDefault(item => Similar(tokens[next], item.Key, item.Key.Length > 3 ? 1 : 0));
                if (string.IsNullOrEmpty(unit.Key))
                    continue;
                parsed += unit.Value;
                break;
            }
            IEnumerable<string> context = tokens.Skip(index + 1).Take(6);
            // The fraction is looked for anywhere in the text, not next to the word. THREE is
            // tested before ONE, so "TWENTY FIVE AND THREE /4" gives "25-3/4 acres".
            if (Regex.IsMatch(normalized, @"/\s*4\b"))
            {
                bool three = context.Any(token => Similar(token, "THREE", 1));
                bool one = context.Any(token => Similar(token, "ONE", 0));
                if (three)
                {
                    acreage = parsed.ToString(CultureInfo.InvariantCulture) + "-3/4 acres";
                    quality = 5;
                    return true;
                }
                if (one)
                {
                    acreage = parsed.ToString(CultureInfo.InvariantCulture) + "-1/4 acres";
                    quality = 5;
                    return true;
                }
            }
            // Any "/2" gives a half, whatever numerator stands before it.
            if (Regex.IsMatch(normalized, @"/\s*2\b"))
            {
                acreage = parsed.ToString(CultureInfo.InvariantCulture) + "-1/2 acres";
                quality = 5;
                return true;
            }
            // Without a fraction, a whole number is accepted only beside an acre token; otherwise
            // the loop moves to the next tens word.
            if (ContainsLocalizedAcreToken(normalized))
            {
                acreage = parsed.ToString(CultureInfo.InvariantCulture) + " acres";
                quality = 4;
                return true;
            }
        }
        // Handles digits split by spaces: "4 2 3/4" gives tens 4 and ones 2, so the result is
        // "42-3/4 acres" at the top quality of 6.
        Match digitPair = Regex.Match(
            normalized,
            @"(?<!\d)(?<tens>\d)\s+(?<ones>\d)\s+(?<num>[13])\s*/\s*(?<den>[24])(?=\D|$)");
        // A tens digit of 1 to 9 rules out a leading zero.
        if (digitPair.Success &&
            int.TryParse(digitPair.Groups["tens"].Value, out int tensDigit) &&
            int.TryParse(digitPair.Groups["ones"].Value, out int onesDigit) &&
            tensDigit is >= 1 and <= 9 && onesDigit is >= 0 and <= 9)
        {
            int whole = tensDigit * 10 + onesDigit;
            if (TryFormatMixedAcreage(whole.ToString(CultureInfo.InvariantCulture),
                digitPair.Groups["num"].Value, digitPair.Groups["den"].Value, out acreage))
            {
                quality = 6;
                return true;
            }
        }
        // Handles a fraction written against the whole number: "423/4" splits into whole "42" and
        // numerator 3, giving "42-3/4 acres".
        Match fractionArea = Regex.Match(normalized,
            @"(?<!\d)(?<whole>\d{1,2})(?<num>[13])\s*/\s*(?<den>[24])(?=\D|$)");
        if (fractionArea.Success &&
            TryFormatMixedAcreage(
                fractionArea.Groups["whole"].Value,
                fractionArea.Groups["num"].Value,
                fractionArea.Groups["den"].Value,
                out acreage))
        {
            quality = 5;
            return true;
        }
        // Handles a whole number split from the fraction by a hyphen or a space, as in "42 - 1/2",
        // giving "42-1/2 acres".
        Match fallback = Regex.Match(normalized,
            @"(?<!\d)(?<whole>\d{1,3})\s*[- ]\s*(?<num>[13])\s*/\s*(?<den>[24])(?=\D|$)");
        if (fallback.Success && TryFormatMixedAcreage(
            fallback.Groups["whole"].Value,
            fallback.Groups["num"].Value,
            fallback.Groups["den"].Value,
            out acreage))
        {
            quality = 5;
            return true;
        }
        // Handles a half whose numerator was lost, as in "42 /2", which becomes "42-1/2 acres";
        // whitespace must come before the slash.
        Match flattenedHalf = Regex.Match(
            normalized,
            @"(?<!\d)(?<whole>\d{1,3})\s+/\s*2(?=\D|$)");
        if (flattenedHalf.Success &&
            int.TryParse(flattenedHalf.Groups["whole"].Value, out int flattenedWhole) &&
            flattenedWhole > 0 && flattenedWhole <= 999)
        {
            acreage = flattenedWhole.ToString(CultureInfo.InvariantCulture) + "-1/2 acres";
            quality = 5;
            return true;
        }
        // A last resort is a number followed by a 3 to 8 letter unit word that passes the acre
        // check. "12.5 acres" gives "12.5 acres", and only exactly "1" takes the singular.
        Match numericFallback = Regex.Match(normalized, @"(?<!\d)(?<amount>\d{1,3}(?:\.\d+)?)\.?\s+(?<unit>[A-Za-z]{3,8})\b");
        if (numericFallback.Success && ContainsLocalizedAcreToken(numericFallback.Groups["unit"].Value))
        {
            string amount = numericFallback.Groups["amount"].Value;
            acreage = amount + (amount == "1" ? " acre" : " acres");
            quality = 3;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rejects a whole number outside 1 to 999, a zero numerator, and any fraction whose
    /// denominator is not larger than its numerator, so "0" or "4/2" fail.
    /// </summary>
    private static bool TryFormatMixedAcreage(string wholeText, string numeratorText, string denominatorText, out string acreage)
    {
        acreage = string.Empty;
        if (!int.TryParse(wholeText, out int whole) ||
            !int.TryParse(numeratorText, out int numerator) ||
            !int.TryParse(denominatorText, out int denominator) ||
            whole <= 0 || whole > 999 || numerator <= 0 || denominator <= numerator)
            return false;
        acreage = whole.ToString(CultureInfo.InvariantCulture) + "-" +
                  numerator.ToString(CultureInfo.InvariantCulture) + "/" +
                  denominator.ToString(CultureInfo.InvariantCulture) + " acres";
        return true;
    }

    /// <summary>
    /// Copies each cached word into a WordBox with the same text, confidence and box.
    /// </summary>
    private static List<WordBox> ReadWords(TesseractOCR.Engine engine, string imagePath)
    {
        return GalvatraPageLayoutCache.ReadWords(engine, imagePath)
            .Select(word => new WordBox(word.Text, word.Confidence, word.X,
                word.Y, word.Width, word.Height))
            .ToList();
    }

    /// <summary>
    /// Non-letters are stripped and the value is uppercased before comparing. A value with no
    /// letters, such as "1/4", never matches, even at a large tolerance.
    /// </summary>
    private static bool Similar(string value, string expected, int maxDistance)
    {
        string clean = Regex.Replace(value ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
        string target = expected.ToUpperInvariant();
        return clean.Length > 0 && Distance(clean, target) <= maxDistance;
    }

    /// <summary>
    /// Levenshtein distance kept in two rolling rows and compared without regard to case; "FORTV"
    /// against "FORTY" gives 1, and an empty left string gives the length of the right.
    /// </summary>
    private static int Distance(string left, string right)
    {
        int[] previous = [.. Enumerable.Range(0, right.Length + 1)];
        for (int i = 1; i <= left.Length; i++)
        {
            int[] current = new int[right.Length + 1];
            current[0] = i;
            for (int j = 1; j <= right.Length; j++)
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + (char.ToUpperInvariant(left[i - 1]) == char.ToUpperInvariant(right[j - 1]) ? 0 : 1));
            previous = current;
        }
        return previous[^1];
    }

    /// <summary>
    /// The null-conditional calls skip engines that were never created.
    /// </summary>
    public void Dispose() { _recognizer?.Dispose(); _localizedOcr?.Dispose(); _historicEngine?.Dispose(); _historicV6Recognizer?.Dispose(); _historicIdentityRecognizer?.Dispose(); _historicDateRecognizer?.Dispose(); }

    private static string NormalizeLabelWord(WordBox word)
    {
        return Regex.Replace(word.Text ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
    }

    private static bool IsLabelWord(WordBox word, string target)
    {
        return NormalizeLabelWord(word).Equals(target, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares vertical centers; the allowed gap is at least 45 pixels or twice the taller box, so
    /// heights of 30 and 20 allow 60.
    /// </summary>
    private static bool OnSameLabelLine(WordBox left, WordBox right)
    {
        int maximumGap = Math.Max(45, Math.Max(left.Height, right.Height) * 2);
        return Math.Abs((left.Y + left.Height / 2) - (right.Y + right.Height / 2)) <= maximumGap;
    }

    /// <summary>
    /// A minimum of three letters keeps short fragments from matching a label within the tolerance.
    /// </summary>
    private static bool IsNearLabelWord(WordBox word, string target, int tolerance)
    {
        string clean = NormalizeLabelWord(word);
        return clean.Length >= 3 && Similar(clean, target, tolerance);
    }

    /// <summary>
    /// Detects text on input, which may be a crop or a rescaled variant, and maps each box back to
    /// source as origin plus scaled offset, clamped inside the bitmap. Rows are appended to the
    /// caller's list, so repeated calls build one combined list.
    /// </summary>
    private void DetectLocalizedRows(SKBitmap input, int originX, int originY, int variant, int detectorSide, SKBitmap source, List<ManuscriptRow> rows, double mapScaleX = 1.0, double mapScaleY = 1.0)
    {
        // Angle classification is off, and the low score thresholds keep faint handwriting;
        // LimitSideLen caps the detector's working size.
        var options = new RapidOcrOptions
        {
            DoAngle = false,
            TextScore = 0.14f,
            BoxScoreThresh = 0.16f,
            BoxThresh = 0.16f,
            UnClipRatio = 1.45f,
            MinHeight = 4,
            LimitSideLen = detectorSide
        };
        OcrResult result = GetLocalizedOcr().Detect(input, options,
            CancellationToken.None);
        foreach (TextBlock? block in result.TextBlocks)
        {
            string text = PdfOcrTextCleaner.CleanRawOcr(block.Text ?? string.Empty);
            text = Regex.Replace(text, @"\s+", " ").Trim();
            // Drops one-character noise and blocks containing the scanner watermark text.
            if (text.Length < 2 || Regex.IsMatch(text, "(?i)CamScanner"))
                continue;
            if (block.BoxScore < 0.16f)
                continue;
            // A block without character scores averages to 0 and is dropped by the 0.18 floor.
            double charAverage = block.CharScores == null || block.CharScores.Length == 0
                ? 0
                : block.CharScores.Average();
            if (charAverage < 0.18)
                continue;
            if (block.BoxPoints == null || block.BoxPoints.Length == 0)
                continue;
            // For example, a box edge at x 100 with mapScaleX 2 and originX 50 maps to 250. The
            // max bounds start at min plus one, so every box has a width and height of at least 1.
            int minX = Math.Clamp(originX + (int)Math.Round(block.BoxPoints.Min(pt => pt.X) * mapScaleX),
                0, source.Width - 1);
            int minY = Math.Clamp(originY + (int)Math.Round(block.BoxPoints.Min(pt => pt.Y) * mapScaleY),
                0, source.Height - 1);
            int maxX = Math.Clamp(originX + (int)Math.Round(block.BoxPoints.Max(pt => pt.X) * mapScaleX),
                minX + 1, source.Width);
            int maxY = Math.Clamp(originY + (int)Math.Round(block.BoxPoints.Max(pt => pt.Y) * mapScaleY),
                minY + 1, source.Height);
            // The row confidence is the lower of the box score and the character average.
            rows.Add(new ManuscriptRow(text, minX, minY,
                Math.Max(1, maxX - minX), Math.Max(1, maxY - minY), variant,
                Math.Min(block.BoxScore, (float)charAverage)));
        }
    }

    private sealed partial record PrintedV6CropCandidate(int X, int Y, int Width, int Height, int Score, string LayoutText);

    /// <summary>
    /// A row counts if it holds any form token within tolerance, with two edits allowed for tokens
    /// of six letters or more and one otherwise. Failing that, it counts only if it shows an "A.D."
    /// era mark.
    /// </summary>
    private static bool HasManuscriptTargetToken(ManuscriptRow row)
    {
        if (!new[] { "DAY", "MARCH", "COUNTY", "STATE", "WITNESS", "DEED", "ACRE", "ROOD", "POLE", "BEGINNING",
            "CONTAINING", "HANDS", "SEAL", "FOREVER", "SAID", "PERSON", "APPEARED", "BEFORE", "CLERK" }
            .Any(token => RowContainsNearToken(row.Text, token, token.Length >= 6 ? 2 : 1)))
            return Regex.IsMatch(row.Text ?? string.Empty, @"(?i)\bA\.?\s*D\.?\b");
        return true;
    }

    /// <summary>
    /// Ys are walked in ascending order, and a new line is counted when a Y is more than 55 from
    /// every Y kept so far; 100, 140 and 170 count as two lines.
    /// </summary>
    private static int CountMentionLines(IEnumerable<ManuscriptIdentityMention> source)
    {
        List<int> lineYs = [];
        foreach (int y in source.Select(m => m.Y).OrderBy(value => value))
            if (lineYs.All(existing => Math.Abs(existing - y) > 55)) lineYs.Add(y);
        return lineYs.Count;
    }

    /// <summary>
    /// Each mention joins the first group whose first, topmost Y is within 55; 100, 140 and 170
    /// give the groups [100, 140] and [170].
    /// </summary>
    private static List<List<ManuscriptIdentityMention>> GroupMentionLines(IEnumerable<ManuscriptIdentityMention> source)
    {
        List<List<ManuscriptIdentityMention>> lines = [];
        foreach (ManuscriptIdentityMention mention in source.OrderBy(m => m.Y))
        {
            List<ManuscriptIdentityMention>? line = lines.FirstOrDefault(g => Math.Abs(g[0].Y - mention.Y) <= 55);
            if (line == null) { line = []; lines.Add(line); }
            line.Add(mention);
        }
        return lines;
    }

    /// <summary>
    /// Accepts RECORD within two edits, any word ending in RECORD such as "OFRECORD", or a word of
    /// seven or more letters near RECORDED.
    /// </summary>
    private static bool IsRecordLabelWord(WordBox word)
    {
        string clean = Regex.Replace(word.Text ?? string.Empty, "[^A-Za-z]", string.Empty).ToUpperInvariant();
        if (clean.Length == 0)
            return false;
        return Similar(clean, "RECORD", 2) ||
               clean.EndsWith("RECORD", StringComparison.Ordinal) ||
               (clean.Length >= 7 && Similar(clean, "RECORDED", 2));
    }

    /// <summary>
    /// Records which named source reported a value. A null value is ignored, and a repeated source
    /// for the same value is counted once by the set.
    /// </summary>
    internal static void AddSupport(Dictionary<int, HashSet<string>> support, int? value, string source)
    {
        if (!value.HasValue) return;
        if (!support.TryGetValue(value.Value, out HashSet<string>? sources))
            support[value.Value] = sources = new(StringComparer.Ordinal);
        sources.Add(source);
    }

    /// <summary>
    /// Ranks values by distinct source count, with the smaller value first on equal counts. It
    /// fails on empty support, on a top count below minimum, or on a tie at the top. {40:{a,b},
    /// 41:{c}} with minimum 2 yields 40 from 2 sources.
    /// </summary>
    internal static bool TryGetConsensus(Dictionary<int, HashSet<string>> support, int minimum, out int value, out int sourceCount)
    {
        value = 0;
        sourceCount = 0;
        List<(int Value, int Count)> ranked = support
            .Select(pair => (Value: pair.Key, Count: pair.Value.Count))
            .OrderByDescending(x => x.Count).ThenBy(x => x.Value).ToList();
        if (ranked.Count == 0 || ranked[0].Count < minimum ||
            ranked.Count > 1 && ranked[0].Count == ranked[1].Count)
            return false;
        value = ranked[0].Value;
        sourceCount = ranked[0].Count;
        return true;
    }

    internal static bool HasAcreToken(string? text)
    {
        return ContainsLocalizedAcreToken(text);
    }

    /// <summary>
    /// A word of seven or more letters that contains "tain" and lies within five edits of
    /// CONTAINING passes, as in "Contalning". Otherwise the text passes only if it has a word
    /// starting with "contai" followed by at least two more word characters.
    /// </summary>
    internal static bool HasContainingToken(string? text)
    {
        if (!Regex.Matches(text ?? string.Empty, "[A-Za-z]{7,}").Cast<Match>().Any(match =>
            match.Value.IndexOf("tain", StringComparison.OrdinalIgnoreCase) >= 0 &&
            Similar(match.Value, "CONTAINING", 5))) return Regex.IsMatch(text ?? string.Empty, @"(?i)\bcontai\w{2,}\b");
        return true;
    }
}
