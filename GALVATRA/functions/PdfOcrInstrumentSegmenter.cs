/*
 * Splits the OCR text of a merged recorder PDF into per-instrument segments, each with its own
 * page range, confidence and flags. Boundaries come from two sources: "X -to- Y" caption lines
 * backed by nearby legal wording, and "KNOW ALL ... PRESENT" openings traced back to their
 * caption. A map built from "===== PAGE n =====" markers turns line positions into PDF page
 * numbers. Segments with no printed page number may get one inferred from a page number in the
 * filename. A segment whose witness month and year are unique among all segments may get an
 * execution-date line appended.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GallaLor.functions;

/// <summary>Splits a recorder merge into likely recorded instruments.</summary>
public sealed class PdfOcrInstrumentSegmenter
{
    /// <summary>Splits a recorder merge into instruments; grantor-only caption headers stay with the instrument body.</summary>
    public IReadOnlyList<PdfOcrInstrumentSegment> Segment(PdfOcrResult source)
    {
        // Only the main OCR text is split; the header and detail portions of CombinedText are read
        // later, and only as date evidence.
        var text = PdfOcrTextCleaner.ExtractMainOcrText(source.CombinedText);
        if (string.IsNullOrWhiteSpace(text))
        {
            // Blank text yields one placeholder segment: index 1, count 1, page 1, the whole
            // source, and no inferred page.
            return [new PdfOcrInstrumentSegment(source, 1, 1, 1, false, false, string.Empty)];
        }

        // CRLF and lone CR are both turned into LF, so the line indices used by BuildPageMap and
        // FindInstrumentStarts refer to the same lines.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var pageMap = BuildPageMap(lines);
        var starts = FindInstrumentStarts(lines);
        // If at least 18 lines come before the first start and they score as the end of an
        // instrument, that leading block becomes its own segment and is later flagged as starting
        // mid-instrument.
        var leadingTailStart = starts.Count > 0 &&
                               starts[0] >= 18 &&
                               LooksLikeInstrumentTail(lines.Take(starts[0]));
        var boundaries = new List<int>();
        if (leadingTailStart)
        {
            boundaries.Add(0);
        }

        boundaries.AddRange(starts);
        boundaries = boundaries.Distinct().OrderBy(value => value).ToList();
        // A single boundary means there is nothing to split, so the same placeholder as for blank
        // text is returned rather than the whole text.
        if (boundaries.Count <= 1)
        {
            return [new PdfOcrInstrumentSegment(source, 1, 1, 1, false, false, string.Empty)];
        }

        // Reads the number after the first dash or underscore in the file name; for example,
        // "1234_56 deed" gives 56.
        const string filenameRecordingPattern = @"^\s*\d{1,8}\s*[-_]\s*(?<page>\d{1,8})\b";
        int? filenameRecordingPage = null;
        var filenameMatch = Regex.Match(
            Path.GetFileNameWithoutExtension(source.InputPdf),
            filenameRecordingPattern);
        // The filename page is kept only when it equals the first loose number
        // TryDetectPrintedRecordPage finds in the full text, e.g. file "900-41" with a line
        // reading just "41" near the top.
        if (filenameMatch.Success &&
            int.TryParse(
                filenameMatch.Groups["page"].Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var filenameRecordingPageValue) &&
            TryDetectPrintedRecordPage(text, out var firstPrintedRecordPage) &&
            int.TryParse(
                firstPrintedRecordPage,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var firstPrintedRecordPageValue) &&
            filenameRecordingPageValue == firstPrintedRecordPageValue)
        {
            filenameRecordingPage = filenameRecordingPageValue;
        }

        // All raw texts are built before any segment, because the witness-date check compares each
        // segment with every other one.
        var rawSegmentTexts = new List<string>();
        for (var index = 0; index < boundaries.Count; index++)
        {
            var lineStart = boundaries[index];
            var lineEnd = index + 1 < boundaries.Count ? boundaries[index + 1] : lines.Length;
            rawSegmentTexts.Add(string.Join(
                "\n",
                lines.Skip(lineStart).Take(lineEnd - lineStart)).Trim());
        }

        var segments = new List<PdfOcrInstrumentSegment>();
        for (var index = 0; index < boundaries.Count; index++)
        {
            var lineStart = boundaries[index];
            var lineEnd = index + 1 < boundaries.Count ? boundaries[index + 1] : lines.Length;
            var segmentText = rawSegmentTexts[index];
            var uniqueWitnessDateEvidence = BuildUniqueWitnessDateEvidence(
                segmentText,
                source.CombinedText,
                rawSegmentTexts,
                index);
            if (!string.IsNullOrWhiteSpace(uniqueWitnessDateEvidence))
            {
                // The appended evidence line counts toward the 80-character minimum below.
                segmentText += Environment.NewLine + uniqueWitnessDateEvidence;
            }
            if (segmentText.Length < 80)
            {
                // Short fragments are dropped; segments.Count + 1 keeps the surviving indexes
                // contiguous from 1.
                continue;
            }

            var startPage = pageMap[Math.Min(lineStart, pageMap.Length - 1)];
            // The end page is read from the segment's last line and is never taken from a line
            // before lineStart.
            var endPage = pageMap[Math.Max(lineStart, Math.Min(lineEnd - 1, pageMap.Length - 1))];
            if (startPage <= 0)
            {
                startPage = 1;
            }

            if (endPage < startPage)
            {
                endPage = startPage;
            }

            var pages = source.Pages.Where(page => page.PageNumber >= startPage && page.PageNumber <= endPage).ToList();
            // Falls back to the whole document's confidence when no page record lies in the range.
            var averageConfidence = pages.Count == 0 ? source.AverageConfidence : pages.Average(page => page.MeanConfidence);
            var segmentOcr = new PdfOcrResult(
                source.InputPdf,
                source.OutputFolder,
                Math.Max(1, pages.Count),
                source.RenderDpi,
                averageConfidence,
                source.CombinedTextFile,
                source.SummaryFile,
                segmentText,
                pages);
            var startsMidInstrument = index == 0 && leadingTailStart;
            // A segment that starts after PDF page 1 and has no standalone number in its first
            // twelve non-empty lines is flagged for review.
            var needsReview = startPage > 1 &&
                              !TryDetectPrintedRecordPage(segmentText, out _);
            var inferredRecordPage = string.Empty;
            if (needsReview && filenameRecordingPage.HasValue)
            {
                // Assumes one record page per PDF page: filename page 41 and a segment starting on
                // PDF page 3 give "43".
                inferredRecordPage = (filenameRecordingPage.Value + startPage - 1).ToString(CultureInfo.InvariantCulture);
            }

            segments.Add(new PdfOcrInstrumentSegment(
                segmentOcr,
                segments.Count + 1,
                0,
                startPage,
                startsMidInstrument,
                needsReview,
                inferredRecordPage));
        }

        // The total is known only after short segments are filtered out, so each record is copied
        // with the final count.
        var total = segments.Count;
        return segments.Select(segment => segment with { SegmentCount = total }).ToList();
    }

    /// <summary>Finds the first loose printed page number in an instrument segment.</summary>
    public static bool TryDetectPrintedRecordPage(string segmentText, out string page)
    {
        // Only the first twelve non-empty lines are scanned, skipping page markers; the first line
        // made up solely of one to five digits wins.
        page = string.Empty;
        var nonEmptyLines = segmentText
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line) &&
                           !line.StartsWith("===== PAGE ", StringComparison.OrdinalIgnoreCase))
            .Take(12)
            .ToArray();
        foreach (var line in nonEmptyLines)
        {
            const string continuationNumberPattern = @"^\s*(?<page>\d{1,5})\s*$";
            var standalonePageMatch = Regex.Match(
                line,
                continuationNumberPattern);
            if (standalonePageMatch.Success)
            {
                page = standalonePageMatch.Groups["page"].Value;
                return true;
            }
        }

        return false;
    }

    internal static List<int> FindInstrumentStarts(string[] lines)
    {
        // A start is recorded in two ways. A caption line qualifies when supporting wording
        // follows it. A KNOW ALL line is moved back to the caption or state/county heading above
        // it. AddStart drops any start closer than 20 lines to the previous one.
        var starts = new List<int>();
        for (var index = 0; index < lines.Length; index++)
        {
            var line = NormalizeLine(lines[index]);
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (IsCaptionLine(line))
            {
                // FindForward includes the caption line itself, so these windows cover 13 and 25
                // lines.
                var knowAll = FindForward(lines, index, 12, value => Regex.IsMatch(value, @"(?i)\bKNOW\s+ALL\b.{0,60}\bPRESENT"));
                var county = FindForward(lines, index, 12, value => Regex.IsMatch(value, @"(?i)\b(?:STATE\s+OF\s+TEXAS|COUNTY\s+(?:OF|UF|0F))\b"));
                var granting = FindForward(lines, index, 24, value => Regex.IsMatch(value, @"(?i)\b(?:grant|granted|sell|sold|convey)\b"));
                // A caption counts with a nearby KNOW ALL, or with both a state/county line (UF
                // and 0F accepted alongside OF) and a granting verb.
                if (knowAll >= 0 || (county >= 0 && granting >= 0))
                {
                    AddStart(starts, index);
                }

                continue;
            }

            if (Regex.IsMatch(line, @"(?i)\bKNOW\s+ALL\b.{0,60}\bPRESENT"))
            {
                var captionStart = index;
                // Looks back up to seven lines; a caption or grantor-only caption ends the search,
                // while a state/county heading moves the start but lets an earlier caption still
                // take over.
                for (var checkback = 1; checkback <= 7 && index - checkback >= 0; checkback++)
                {
                    var previous = NormalizeLine(lines[index - checkback]);
                    if (IsCaptionLine(previous) || IsGrantorOnlyCaptionLine(previous))
                    {
                        captionStart = index - checkback;
                        break;
                    }

                    if (Regex.IsMatch(previous, @"(?i)^\s*(?:THE\s+STATE\s+OF\s+TEXAS|COUNTY\s+(?:OF|UF|0F)\s+[A-Z])"))
                    {
                        captionStart = index - checkback;
                    }
                }

                // If the candidate is within 20 lines after the last start, or before it, AddStart
                // ignores it, so a caption already recorded absorbs its own KNOW ALL line.
                AddStart(starts, captionStart);
            }
        }

        return starts;
    }

    private static string BuildUniqueWitnessDateEvidence(
        string segmentText,
        string fullCombinedText,
        IReadOnlyList<string> allSegments,
        int segmentIndex)
    {
        // Works only when this segment names a witness month and year.
        if (!TryGetWitnessMonthYear(segmentText, out var month, out var monthNumber, out var year))
        {
            return string.Empty;
        }

        // Another segment with the same full month name and year makes the evidence ambiguous, so
        // nothing is added.
        for (var index = 0; index < allSegments.Count; index++)
        {
            if (index == segmentIndex)
            {
                continue;
            }

            if (TryGetWitnessMonthYear(allSegments[index], out var otherMonth, out _, out var otherYear) &&
                otherYear == year &&
                otherMonth.Equals(month, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
        }

        // Whitespace is collapsed so the patterns below can match across OCR line breaks.
        var contextText = Regex.Replace(
            PdfOcrTextCleaner.ExtractHeaderOcrText(fullCombinedText) +
                Environment.NewLine +
                PdfOcrTextCleaner.ExtractDetailOcrText(fullCombinedText),
            @"\s+",
            " ");
        var candidates = new List<int>();
        // Finds phrases like "Given under my hand ... this 12th day of", allowing up to 180
        // characters between the two parts.
        var granted = Regex.Matches(
            contextText,
            @"(?i)\bGiv\w*.{0,180}?\bthis\s+(?<day>\d{1,2})(?:st|nd|rd|th)?\s+day\s+of\b");
        foreach (Match grant in granted)
        {
            if (!int.TryParse(grant.Groups["day"].Value, out var day) || day < 1 || day > 31)
            {
                continue;
            }

            // The year and month must appear within 450 characters on either side of the day
            // phrase.
            var windowStart = Math.Max(0, grant.Index - 450);
            var windowEnd = Math.Min(contextText.Length, grant.Index + grant.Length + 450);
            var window = contextText[windowStart..windowEnd];
            var yearMatch = Regex.IsMatch(
                window,
                @"(?<!\d)" + year.ToString(CultureInfo.InvariantCulture) + @"(?!\d)");
            // Also tries the three-letter form, so "September" matches "Sep"; "May" stays as it
            // is.
            var shortMonth = month.Length <= 3 ? month : month[..3];
            var monthMatch = Regex.IsMatch(
                window,
                @"(?i)\b" + Regex.Escape(month) + @"\b") ||
                Regex.IsMatch(
                    window,
                    @"(?i)\b" + Regex.Escape(shortMonth) + @"\b");
            if (yearMatch && monthMatch)
            {
                candidates.Add(day);
            }
        }

        var grouped = candidates
            .GroupBy(day => day)
            .OrderByDescending(group => group.Count())
            .ToList();
        if (grouped.Count == 0)
        {
            return string.Empty;
        }

        // Needs a strict winner: days 12, 12, 15 give 12, while 12, 15 give nothing.
        if (grouped.Count > 1 && grouped[0].Count() <= grouped[1].Count())
        {
            return string.Empty;
        }

        try
        {
            // An impossible date such as 30 February makes the constructor throw, which yields no
            // evidence.
            var inferred = new DateTime(year, monthNumber, grouped[0].Key);
            return "GALVATRA EXECUTION DATE=" + inferred.ToString(
                "M/d/yyyy",
                CultureInfo.InvariantCulture);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool TryGetWitnessMonthYear(
        string text,
        out string month,
        out int monthNumber,
        out int year)
    {
        month = string.Empty;
        monthNumber = 0;
        year = 0;
        var match = Regex.Match(
            text ?? string.Empty,
            @"(?is)\b[WI]?ITNESS\b.{0,220}?(?<month>Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|Jun(?:e)?|Jul(?:y)?|Aug(?:ust)?|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?).{0,80}?(?<year>(?:17|18|19|20)\d{2})(?!\d)");
        if (!match.Success || !int.TryParse(match.Groups["year"].Value, out year))
        {
            return false;
        }

        // The first three letters are parsed as an invariant abbreviation, which turns every
        // accepted spelling into one month.
        if (!DateTime.TryParseExact(
                match.Groups["month"].Value[..3],
                "MMM",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var parsedMonth))
        {
            return false;
        }

        month = parsedMonth.ToString("MMMM", CultureInfo.InvariantCulture);
        monthNumber = parsedMonth.Month;
        return true;
    }

    private static void AddStart(List<int> starts, int candidate)
    {
        if (candidate < 0)
        {
            return;
        }

        // Starts must come in increasing order and at least 20 lines apart; a negative, close or
        // earlier candidate is dropped.
        if (starts.Count == 0 || candidate - starts[^1] >= 20)
        {
            starts.Add(candidate);
        }
    }

    private static bool IsCaptionLine(string line)
    {
        // Captions are between 6 and 180 characters long.
        if (line.Length is < 6 or > 180)
        {
            return false;
        }

        // Lines that refer to other records, such as "deed from" or volume citations, are never
        // captions.
        if (Regex.IsMatch(line, @"(?i)\b(?:deed\s+from|recorded|dated|consideration|volume|vol\.)\b"))
        {
            return false;
        }

        // Requires a "-to-" separator with 1 to 85 characters on each side, e.g. "JOHN DOE --to--
        // JANE ROE".
        const string captionDashPattern = @"(?i)^.{1,85}?\s*-+\s*to\s*-+\s*.{1,85}$";
        return Regex.IsMatch(line, captionDashPattern);
    }

    /// <summary>
    /// Matches a caption whose grantee side is empty, e.g. "JOHN DOE -to-", with at least three
    /// letters in the party and no record-reference words.
    /// </summary>
    private static bool IsGrantorOnlyCaptionLine(string line)
    {
        if (line.Length is < 6 or > 130)
        {
            return false;
        }

        const string grantorOnlyCaptionPattern = @"(?i)^\s*(?<party>.{2,90}?)\s*-+\s*to\s*-+\s*$";
        var match = Regex.Match(line, grantorOnlyCaptionPattern);
        if (!match.Success)
        {
            return false;
        }

        var party = match.Groups["party"].Value.Trim();
        if (party.Count(char.IsLetter) < 3)
        {
            return false;
        }

        return !Regex.IsMatch(party, @"(?i)\b(?:deed|record|volume|page|county|state|consideration)\b");
    }

    private static int FindForward(string[] lines, int start, int count, Func<string, bool> predicate)
    {
        // Checks lines start through start + count inclusive, stops at the end of the array, and
        // returns -1 when nothing matches.
        for (var index = start; index < Math.Min(lines.Length, start + count + 1); index++)
        {
            if (predicate(NormalizeLine(lines[index])))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Counts four closing markers of a conveyance (granting verb, habendum clause, witness-hand
    /// clause, filing note) and needs at least two of them.
    /// </summary>
    private static bool LooksLikeInstrumentTail(IEnumerable<string> lines)
    {
        var tail = string.Join(" ", lines.Select(NormalizeLine));
        var score = 0;
        if (Regex.IsMatch(tail, @"(?i)\b(?:grant|granted|sold|conveyed)\b"))
        {
            score++;
        }

        if (Regex.IsMatch(tail, @"(?i)\bTO\s+HAVE\s+AND\s+TO\s+HOLD\b"))
        {
            score++;
        }

        if (Regex.IsMatch(tail, @"(?i)\bWITNESS\b.{0,80}\bHAND"))
        {
            score++;
        }

        if (Regex.IsMatch(tail, @"(?i)\bFILED\s+FOR\s+RECORD\b"))
        {
            score++;
        }

        return score >= 2;
    }

    /// <summary>
    /// Lines before the first marker belong to page 1; a marker line and every line after it belong
    /// to that marker's page. Only a line made up entirely of the marker counts as one.
    /// </summary>
    private static int[] BuildPageMap(string[] lines)
    {
        var map = new int[lines.Length];
        var current = 1;
        for (var i = 0; i < lines.Length; i++)
        {
            var match = Regex.Match(lines[i], @"^=====\s+PAGE\s+(?<page>\d+)\s+=====$", RegexOptions.IgnoreCase);
            if (match.Success && int.TryParse(match.Groups["page"].Value, out var page))
            {
                current = page;
            }

            map[i] = current;
        }

        return map;
    }

    /// <summary>
    /// Collapses runs of whitespace and trims; null becomes empty.
    /// </summary>
    private static string NormalizeLine(string value) => Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
}

/// <summary>PDF OCR result narrowed to one likely recorded instrument.</summary>
public sealed record PdfOcrInstrumentSegment(
    PdfOcrResult Ocr,
    int SegmentIndex,
    int SegmentCount,
    int StartPdfPage,
    bool StartsMidInstrument,
    bool RecordingPageNeedsReview,
    string InferredRecordPage);
