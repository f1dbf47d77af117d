/*
 * Screens OCR-extracted deed fields before they are emitted. County is first normalized, possibly
 * snapped to a better-supported "<Name> County" spelling in the OCR text, and then checked.
 * County, grantor, grantee, tract and notes each go through a heuristic validator, and any that
 * fail are blanked with an explanatory warning. Confidence bands add review warnings. For a
 * multi-instrument segment, the entry names are tagged and Page is taken from a printed page, an
 * inferred page, or left blank. Warnings about fields that end up filled are then dropped, the
 * rest are deduplicated, and a new document is returned that carries the other values over.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GallaLor;

namespace GallaLor.functions;

public static class PdfOcrFieldQualityGate
{
    /// <summary>
    /// Fields are assigned on entry's properties and that entry is placed in the returned document.
    /// Gating uses ocr.AverageConfidence, while the returned OcrConfidence is copied unchanged from
    /// extracted.
    /// </summary>
    public static PdfOcrExtractedDocument Apply(PdfOcrResult ocr, PdfOcrExtractedDocument extracted, PdfOcrInstrumentSegment? segment = null)
    {
        var entry = extracted.Entry;
        var warnings = extracted.Warnings.ToList();
        var confidence = ocr.AverageConfidence;
        // The cleaned main text feeds only county normalization. The single-token grantee check
        // and printed-page detection search the full CombinedText instead.
        var mainText = PdfOcrTextCleaner.ExtractMainOcrText(ocr.CombinedText);

        // Normalization runs before IsSafeCounty so the validator judges the snapped, title-cased
        // value rather than the raw OCR reading.
        entry.County = NormalizeCountyCandidate(entry.County, mainText);
        if (!IsSafeCounty(entry.County))
        {
            if (!string.IsNullOrWhiteSpace(entry.County))
            {
                warnings.Add($"County value '{entry.County}' was withheld because the OCR evidence was not strong enough.");
            }
            entry.County = string.Empty;
        }

        if (!IsSafeParty(entry.Grantor))
        {
            if (!string.IsNullOrWhiteSpace(entry.Grantor))
            {
                warnings.Add("Grantor text was withheld because it contained OCR artifacts or did not resemble a defensible party name.");
            }
            entry.Grantor = string.Empty;
        }

        // Computed on the grantee as it stands before validation. It only takes effect in the
        // else-if branch, so a grantee that fails IsSafeParty gets the artifact warning rather
        // than the review warning.
        var droppedSingleTokenGrantee = confidence < 55 && IsUncorroboratedSingleTokenParty(entry.Grantee, ocr.CombinedText);
        if (!IsSafeParty(entry.Grantee))
        {
            if (!string.IsNullOrWhiteSpace(entry.Grantee))
            {
                warnings.Add("Grantee text was withheld because it contained OCR artifacts or did not resemble a defensible party name.");
            }
            entry.Grantee = string.Empty;
        }
        else if (droppedSingleTokenGrantee)
        {
            // A lone token read off a near-unreadable page that the OCR text does not repeat cannot be
            // corroborated, so it is blanked and flagged for review instead of being emitted.
            warnings.Add($"REVIEW REQUIRED: Grantee OCR suggested '{SanitizeReviewValue(entry.Grantee)}', but this single-token reading on a severely degraded page was not independently corroborated. Verify the grantee against the source image.");
            entry.Grantee = string.Empty;
        }

        if (!IsSafeTract(entry.TractDescription))
        {
            if (!string.IsNullOrWhiteSpace(entry.TractDescription))
            {
                warnings.Add("Tract description was withheld because OCR quality made the acreage/property text unreliable.");
            }
            entry.TractDescription = string.Empty;
        }

        entry.AbstractorsNotes = SanitizeNotes(entry.AbstractorsNotes);
        if (!IsSafeNotes(entry.AbstractorsNotes))
        {
            if (!string.IsNullOrWhiteSpace(entry.AbstractorsNotes))
            {
                warnings.Add("Abstractor's Notes were withheld because the extracted clause contained too many OCR artifacts.");
            }
            entry.AbstractorsNotes = string.Empty;
        }

        if (confidence < 55)
        {
            // A <55% OCR average means most of the page is handwriting or severe noise.
            // Name/tract/notes artifacts are already suppressed field-by-field above, but dates
            // are not guarded by that pass and must be reviewed manually.
            warnings.Add($"REVIEW REQUIRED: OCR confidence is {confidence:0.0}%. This document is likely handwritten or severely degraded. Populated fields were retained because they have field-level OCR evidence; verify them against the source image.");
        }
        else if (confidence < 65)
        {
            // Covers confidence from 55 up to but not including 65. Fields are kept, and only this
            // advisory is added.
            warnings.Add($"REVIEW REQUIRED: OCR confidence is {confidence:0.0}%. Treat uncorroborated names, dates, acreage and handwritten content as provisional.");
        }

        // A segment with SegmentCount of 1 is handled exactly like having no segment.
        if (segment is not null && segment.SegmentCount > 1)
        {
            warnings.Add($"Instrument segment {segment.SegmentIndex} of {segment.SegmentCount} was detected inside a multi-instrument PDF; verify the segment boundary against the scanned deed-book page.");
            // For example, segment 2 turns an EntryName of "Deed" into "Deed [Instrument 2]",
            // keeping entries from the same PDF distinguishable.
            entry.EntryName += $" [Instrument {segment.SegmentIndex}]";
            entry.ShapeName += $" [Instrument {segment.SegmentIndex}]";
            if (segment.StartsMidInstrument)
            {
                warnings.Add("This segment begins before the first complete instrument heading visible in the PDF. The instrument may have started on a preceding deed-book page.");
            }

            // OCR on a continuation scan can still see the top deed-book page number. Accept it only
            // when the text actually contains one; otherwise calculate the record page from the
            // confirmed start of the instrument rather than pretending the continuation starts at record 1.
            if (segment.StartPdfPage > 1)
            {
                // A page number printed in the OCR text takes precedence over the inferred one.
                // Only the inferred and blank outcomes add a warning.
                if (PdfOcrInstrumentSegmenter.TryDetectPrintedRecordPage(ocr.CombinedText, out var printedPage))
                {
                    entry.Page = printedPage;
                }
                else if (!string.IsNullOrWhiteSpace(segment.InferredRecordPage))
                {
                    entry.Page = segment.InferredRecordPage;
                    warnings.Add($"Deed-record page {segment.InferredRecordPage} was inferred from the confirmed first record page plus the scanned PDF page offset; verify against the deed-book image.");
                }
                else
                {
                    entry.Page = string.Empty;
                    warnings.Add("The instrument starts on a later scanned PDF page and the printed deed-record page number could not be proven; Page was intentionally left blank.");
                }
            }
        }

        // This runs after every blanking step, so a "not identified" warning survives for any
        // field the gate just cleared.
        RemoveResolvedWarnings(entry, ref warnings);

        return new PdfOcrExtractedDocument(
            extracted.InputPdf,
            extracted.OcrConfidence,
            entry,
            extracted.FiledDate,
            warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            extracted.OcrRelationship,
            extracted.OcrMissingReferencesJson);
    }

    private static string SanitizeReviewValue(string value)
    {
        // A review warning echoes back the value we declined to use, so strip control and replacement
        // characters before it lands in the user-visible warning rather than printing raw OCR noise.
        var sanitized = new string((value ?? string.Empty).Where(ch => !char.IsControl(ch) && ch != '\uFFFD').ToArray());
        sanitized = System.Text.RegularExpressions.Regex.Replace(sanitized, @"\s+", " ").Trim();
        // The echoed value is capped at 80 characters after whitespace runs are collapsed to
        // single spaces.
        return sanitized.Length > 80 ? sanitized[..80] : sanitized;
    }

    /// <summary>
    /// A warning is removed only when both its prefix matches and the matching field is non-blank.
    /// Because of ref, the caller's list variable is replaced with the filtered list.
    /// </summary>
    private static void RemoveResolvedWarnings(ParsedEntry entry, ref List<string> warnings)
    {
        warnings = warnings
            .Where(w => !(w.StartsWith("Instrument name was not identified", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.InstrumentName)))
            .Where(w => !(w.StartsWith("Instrument date was not identified", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.InstrumentDate)))
            .Where(w => !(w.StartsWith("Grantor was not identified", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.Grantor)))
            .Where(w => !(w.StartsWith("Grantee was not identified", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.Grantee)))
            .Where(w => !(w.StartsWith("Property county was not identified", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.County)))
            .ToList();
    }

    /// <summary>
    /// Strips one trailing filler word, then looks for "&lt;word&gt; County" phrases in the text
    /// that are within edit distance 2 of the value or share a prefix with it. Ranking is by how
    /// often the candidate occurs as a whole word, then by distance, then by length. Example: value
    /// "Hariss" with "Harris County" twice in the text and "Hariss" once gives Harris support 2 and
    /// distance 2. Since 2 ≥ 2 and 2 &gt; 1, the result becomes "Harris".
    /// </summary>
    private static string NormalizeCountyCandidate(string value, string text)
    {
        var county = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
        // The $ anchor removes only the final trailing word, so "Harris of Texas" loses "Texas"
        // but keeps "of".
        county = Regex.Replace(county, @"(?i)\s+(?:and|of|the|state|texas|records?)\s*$", string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(county))
        {
            return string.Empty;
        }

        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "the", "said", "state", "texas", "deed", "record", "records", "county" };
        // The captured name must be at least three characters and start with a letter. Generic
        // words such as "said" or "the" in front of "County" are excluded.
        var candidates = Regex.Matches(text ?? string.Empty, @"(?i)\b(?<county>[A-Za-z][A-Za-z'-]{2,})\s+County\b")
            .Cast<Match>()
            .Select(match => match.Groups["county"].Value)
            .Where(candidate => !blocked.Contains(candidate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()
            .Select(candidate => new
            {
                Value = candidate,
                Support = Regex.Matches(text ?? string.Empty, @"(?i)\b" + Regex.Escape(candidate) + @"\b").Count,
                Distance = CountyEditDistance(candidate, county)
            })
            .Where(item => item.Distance <= 2
                || county.StartsWith(item.Value, StringComparison.OrdinalIgnoreCase)
                || item.Value.StartsWith(county, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Support)
            .ThenBy(item => item.Distance)
            .ThenByDescending(item => item.Value.Length)
            .ToList();

        if (candidates.Count > 0)
        {
            var currentSupport = Regex.Matches(text ?? string.Empty, @"(?i)\b" + Regex.Escape(county) + @"\b").Count;
            // Distance 0 means the same name up to case, so it is always adopted and only
            // normalizes casing. Any other replacement needs at least two occurrences and more
            // support than the current spelling.
            if (candidates[0].Distance == 0 || (candidates[0].Support >= 2 && candidates[0].Support > currentSupport))
            {
                county = candidates[0].Value;
            }
        }

        // Lower-casing first matters because ToTitleCase leaves all-caps words unchanged, so
        // "HARRIS" becomes "Harris" only after ToLowerInvariant.
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(county.ToLowerInvariant());
    }

    /// <summary>
    /// Levenshtein distance with case-insensitive character comparison, keeping only two rows. For
    /// example, "Hariss" versus "Harris" is 2: insert an r, then drop the final s.
    /// </summary>
    private static int CountyEditDistance(string left, string right)
    {
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        for (var i = 1; i <= left.Length; i++)
        {
            var current = new int[right.Length + 1];
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var cost = char.ToUpperInvariant(left[i - 1]) == char.ToUpperInvariant(right[j - 1]) ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            previous = current;
        }
        return previous[^1];
    }

    /// <summary>
    /// A blank county counts as safe so that no withheld-value warning is raised. Otherwise the
    /// value must be 3–35 characters of letters, spaces, periods, apostrophes or hyphens, and must
    /// not be one of the listed filler words.
    /// </summary>
    private static bool IsSafeCounty(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var county = value.Trim();
        if (county.Length < 3 || county.Length > 35)
        {
            return false;
        }

        if (!Regex.IsMatch(county, @"^[A-Za-z][A-Za-z .'-]*$"))
        {
            return false;
        }

        return !new[] { "AS", "OF", "THE", "STATE", "TEXAS", "COUNTY", "DEED", "RECORD", "RECORDS", "UNKNOWN" }
            .Contains(county.ToUpperInvariant(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank counts as safe. A non-blank value is rejected at the first rule it breaks: bad length,
    /// artifact or punctuation characters, deed boilerplate words, list or label punctuation, too
    /// few alphanumerics, several legal-phrase tokens, or too many vowelless long tokens.
    /// </summary>
    private static bool IsSafeParty(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var party = value.Trim();
        if (party.Length < 2 || party.Length > 160)
        {
            return false;
        }

        if (Regex.IsMatch(party, @"[\uFFFD|_=~<>\[\]{}]"))
        {
            return false;
        }

        if (party.Any(char.IsControl) || Regex.IsMatch(party, "[!@#$%^*`~]"))
        {
            return false;
        }

        if (Regex.IsMatch(party, @"(?i)\b(?:executed|purposes|consideration|foregoing|instrument|receipt|described|property|premises)\b"))
        {
            return false;
        }

        if (Regex.IsMatch(party, @"(?i)\b(?:CamScanner|follows|tu-?wit)\b|\bto\s+wit\b"))
        {
            return false;
        }

        if (Regex.IsMatch(party, "[:;]|[?]{2,}|[.]{4,}|[,]{3,}"))
        {
            return false;
        }

        var letters = party.Count(char.IsLetter);
        var digits = party.Count(char.IsDigit);
        var nonWhiteSpace = party.Count(ch => !char.IsWhiteSpace(ch));
        // At least 62% of non-whitespace characters must be letters or digits. "A&B" gives 2/3 ≈
        // 0.67 and passes, while "J. & K." gives 2/5 = 0.4 and fails.
        if (letters < 2 || nonWhiteSpace == 0 || (double)(letters + digits) / nonWhiteSpace < 0.62)
        {
            return false;
        }

        var tokens = Regex.Matches(party, "[A-Za-z][A-Za-z'.-]*")
            .Cast<Match>()
            .Select(match => match.Value.Trim('.', '\'', '-'))
            .Where(token => token.Length > 0)
            .ToArray();
        if (tokens.Length == 0)
        {
            return false;
        }

        var legalPartyTokens = new[] { "KNOW", "ALL", "MEN", "THESE", "PRESENTS", "COUNTY", "STATE", "TEXAS", "GRANT", "SELL", "CONVEY", "UNTO", "SAID", "PREMISES", "HEIRS", "ASSIGNS", "FOREVER", "LAND", "TRACT", "SURVEY", "ACRE" };
        // A single legal word such as "County" is tolerated. Two or more, as in "Said County",
        // mark text taken from the deed body.
        if (tokens.Count(token => legalPartyTokens.Contains(token, StringComparer.OrdinalIgnoreCase)) >= 2)
        {
            return false;
        }

        if ((tokens.Any(token => token.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                && tokens.Any(token => Regex.IsMatch(token, "(?i)^(?:THAT|UHAT)$")))
            || Regex.IsMatch(party, @"(?i)^\s*and\s+Sta(?:te|le)\s+of\b"))
        {
            return false;
        }

        var allowedNoVowel = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "LLC", "LLP", "LP", "INC", "CO", "JR", "SR", "III", "IV", "TR", "ET", "UX" };
        // Counts tokens of four or more letters with no vowel (Y counts as a vowel) that are not
        // in the allowed list. With three tokens the limit is Max(1, 0) = 1, so one such token
        // passes and two fail.
        return tokens.Count(token => token.Length >= 4 && !allowedNoVowel.Contains(token) && !Regex.IsMatch(token, "[AEIOUYaeiouy]"))
            <= Math.Max(1, tokens.Length / 4);
    }

    /// <summary>
    /// Returns true only for a value with exactly one letter token that is either shorter than
    /// three characters or appears fewer than twice as a standalone word in the evidence. For
    /// example, "Smith" seen once in the OCR text is uncorroborated, and seen twice it is
    /// corroborated.
    /// </summary>
    private static bool IsUncorroboratedSingleTokenParty(string value, string evidence)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var tokens = Regex.Matches(value, @"\p{L}[\p{L}'.-]*")
            .Cast<Match>()
            .Select(match => match.Value.Trim('.', '\'', '-'))
            .Where(token => token.Length > 0)
            .ToArray();
        if (tokens.Length != 1)
        {
            return false;
        }

        var token = tokens[0];
        if (token.Length < 3)
        {
            return true;
        }

        return Regex.Matches(evidence ?? string.Empty, "(?i)(?<![A-Za-z])" + Regex.Escape(token) + "(?![A-Za-z])").Count < 2;
    }

    /// <summary>
    /// Blank counts as safe. Otherwise the value must be at most 500 characters, contain no
    /// artifact characters, and contain one of the whole words listed, so "lots" alone would not
    /// qualify.
    /// </summary>
    private static bool IsSafeTract(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (value.Length > 500 || Regex.IsMatch(value, @"[\uFFFD|_=~<>\[\]{}]"))
        {
            return false;
        }

        return Regex.IsMatch(value, @"(?i)\b(?:acre|acres|tract|lot|survey|abstract|parcel)\b");
    }

    /// <summary>
    /// Keeps tabs and line breaks but drops other control characters and U+FFFD, straightens curly
    /// quotes, and replaces runs of artifact symbols with a space. It then collapses spaces,
    /// normalizes line breaks to Environment.NewLine, and limits blank lines to one.
    /// </summary>
    private static string SanitizeNotes(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = new string(value
                .Where(ch => !char.IsControl(ch) || ch is '\t' or '\n' or '\r')
                .Where(ch => ch != '\uFFFD')
                .ToArray())
            .Replace('‘', '\'')
            .Replace('’', '\'')
            .Replace('“', '"')
            .Replace('”', '"');
        cleaned = Regex.Replace(cleaned, @"[`\\|_=~<>\[\]{}]+", " ");
        cleaned = Regex.Replace(cleaned, @"[ \t]+", " ");
        // Trims spaces around each break first, so the following rule sees consecutive breaks with
        // nothing between them.
        cleaned = Regex.Replace(cleaned, @" *\r?\n *", Environment.NewLine);
        cleaned = Regex.Replace(cleaned, @"(?:\r?\n){3,}", Environment.NewLine + Environment.NewLine);
        return cleaned.Trim();
    }

    private static bool IsSafeNotes(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (Regex.IsMatch(value, @"[\uFFFD|_=~<>\[\]{}]"))
        {
            return false;
        }

        if (value.Contains('`') || value.Contains('\\') || value.Contains('‘'))
        {
            return false;
        }

        // Rejects a volume or book reference whose number runs into % or @, such as "Vol. 12 %".
        if (Regex.IsMatch(value, @"(?i)\b(?:Vol(?:ume)?|Book)\.?\s*\d{0,6}\s*[%@]"))
        {
            return false;
        }

        // Two or more words starting with a detached apostrophe, such as "'the" and "'said", are
        // treated as OCR noise.
        if (Regex.Matches(value, "(?<![A-Za-z])'[A-Za-z]{2,}").Count >= 2)
        {
            return false;
        }

        var nonWhiteSpace = value.Count(ch => !char.IsWhiteSpace(ch));
        if (nonWhiteSpace == 0)
        {
            return true;
        }

        // Quotation marks and any punctuation outside the listed set count as symbols. At most 5%
        // is allowed: a note with 100 non-whitespace characters passes with four double quotes
        // (0.04) and fails with six.
        var symbols = value.Count(ch => !char.IsLetterOrDigit(ch)
            && !char.IsWhiteSpace(ch)
            && ch is not ('.' or ',' or ';' or ':' or '\'' or '-' or '/' or '(' or ')' or '#'));
        return (double)symbols / nonWhiteSpace <= 0.05;
    }
}
