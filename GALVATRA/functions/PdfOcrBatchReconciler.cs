using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GallaLor.functions;

/// <summary>
/// Cross-checks the instruments of one OCR batch by the book/page references in their text.
/// A reference to another instrument of the batch becomes "PARENT=book-page" in OcrRelationship
/// (pipe-separated, best first); a reference to a conveyance that is not in the batch becomes a
/// MissingOwnershipReference in OcrMissingReferencesJson, which Run2FlowConverter turns into a
/// placeholder row for review.
/// </summary>
public sealed class PdfOcrBatchReconciler
{
    /// <summary>
    /// Two phrasings: book first ("Volume 12, Page 34") and page first ("Page 34 of Volume 12").
    /// Each number has 1 to 6 digits. The text is matched after whitespace has been collapsed to
    /// single spaces.
    /// </summary>
    private static readonly Regex[] ReferencePatterns =
    [
        new(@"(?i)\b(?:Vol(?:ume)?|Book|Bk)\s*\.?\s*(?:No\.?\s*)?(?<book>\d{1,6})\s*[,;.]?\s*(?:at\s+|on\s+)?(?:Page|Pg|P)s?\s*\.?\s*(?<page>\d{1,6})\b"),
        new(@"(?i)\b(?:Page|Pg)\s*\.?\s*(?<page>\d{1,6})\s*[,;]?\s*(?:of|in)\s+(?:the\s+)?(?:Vol(?:ume)?|Book)\s*\.?\s*(?<book>\d{1,6})\b")
    ];

    /// <summary>
    /// Returns new records in input order and leaves the inputs unchanged. A document without a
    /// numeric book and page can still cite others, but it can never be a parent.
    /// </summary>
    public List<PdfOcrBatchDocumentResult> Reconcile(List<PdfOcrBatchDocumentResult> documents)
    {
        var keyed = documents
            .Select(document => (Document: document, Key: ParseKey(document.Extracted.Entry.Book, document.Extracted.Entry.Page)))
            .Where(item => item.Key is not null)
            .ToList();

        var reconciled = new List<PdfOcrBatchDocumentResult>(documents.Count);
        foreach (var document in documents)
        {
            var entry = document.Extracted.Entry;
            var ownKey = ParseKey(entry.Book, entry.Page);
            var text = Regex.Replace(PdfOcrTextCleaner.ExtractMainOcrText(document.Ocr.CombinedText), @"\s+", " ");
            var parents = new List<(string Token, int Score, int Position)>();
            var missing = new List<MissingOwnershipReference>();
            var seen = new HashSet<(int Book, int Page)>();

            foreach (var reference in FindReferences(text))
            {
                // Each key is handled once per document, at its first position in the text. A
                // citation that repeats, or that both patterns match, therefore counts once. A
                // null own key never equals a reference.
                if (reference.Key == ownKey || !seen.Add(reference.Key))
                {
                    continue;
                }

                // The parent is the first other batch document with this key. When there is none,
                // Document of the default tuple is null.
                var parent = keyed.FirstOrDefault(item => item.Key == reference.Key && !ReferenceEquals(item.Document, document)).Document;
                if (parent is not null)
                {
                    var parentEntry = parent.Extracted.Entry;
                    // A parent is dropped only when both dates parse and the parent's is later; a
                    // missing or unparseable date keeps the link.
                    if (!IsDatedAfter(parentEntry, entry))
                    {
                        // The score counts name words shared by the parent's grantee and this
                        // grantor, so a link with matching parties sorts first. Ties go to the
                        // earlier citation.
                        parents.Add(($"PARENT={parentEntry.Book.Trim()}-{parentEntry.Page.Trim()}", SharedNameTokens(parentEntry.Grantee, entry.Grantor), reference.Index));
                    }
                }
                else if (IsOwnershipReference(text, reference.Index, reference.Length))
                {
                    missing.Add(BuildMissingReference(text, reference, document));
                }
            }

            // Relationship tokens already present stay first; repeats are dropped, ignoring case.
            var relationship = string.Join("|", SplitTokens(document.Extracted.OcrRelationship)
                .Concat(parents.OrderByDescending(parent => parent.Score).ThenBy(parent => parent.Position).Select(parent => parent.Token))
                .Distinct(StringComparer.OrdinalIgnoreCase));
            // Existing missing-reference JSON is replaced only when this pass found at least one
            // missing reference.
            var missingJson = missing.Count == 0 ? document.Extracted.OcrMissingReferencesJson : JsonSerializer.Serialize(missing);
            reconciled.Add(document with
            {
                Extracted = document.Extracted with { OcrRelationship = relationship, OcrMissingReferencesJson = missingJson }
            });
        }

        return reconciled;
    }

    private static IEnumerable<(int Index, int Length, (int Book, int Page) Key)> FindReferences(string text) =>
        ReferencePatterns
            .SelectMany(pattern => pattern.Matches(text))
            .Select(match => (match.Index, match.Length, Key: ParseKey(match.Groups["book"].Value, match.Groups["page"].Value)))
            .Where(reference => reference.Key is not null)
            .OrderBy(reference => reference.Index)
            .Select(reference => (reference.Index, reference.Length, reference.Key!.Value));

    /// <summary>
    /// Both parts must be unsigned digits after trimming and greater than zero. " 12 " and "012"
    /// parse to 12; "-3", "1,200" and "0" do not.
    /// </summary>
    private static (int Book, int Page)? ParseKey(string? book, string? page) =>
        int.TryParse(book?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var bookNumber) &&
        int.TryParse(page?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var pageNumber) &&
        bookNumber > 0 && pageNumber > 0
            ? (bookNumber, pageNumber)
            : null;

    // Conveyance language before the reference; no plat, map, lien, easement or lease record near it.
    private static bool IsOwnershipReference(string text, int index, int length)
    {
        // Windows are clipped at the text edges: 300 characters before the citation for conveyance
        // words, 100 characters for excluded kinds, and up to 80 characters after for the record
        // series. For example, "of the Plat Records" yields the series "Plat".
        var before = text[Math.Max(0, index - 300)..index];
        var near = text[Math.Max(0, index - 100)..index];
        var series = Regex.Match(
            text.Substring(index + length, Math.Min(80, text.Length - index - length)),
            @"(?i)^\W*(?:of\s+the\s+)?(?<series>[A-Za-z.' ]{0,40}?)\s*Records\b").Groups["series"].Value;
        return Regex.IsMatch(before, @"(?i)\b(?:convey\w*|deed|grant\w*|sold|transferr\w*|vested|same\s+(?:land|property|tract))\b") &&
               !Regex.IsMatch(near + " " + series, @"(?i)\b(?:Plat|Map|Deed\s+of\s+Trust|Mortgage|Easement|Right[\s-]+of[\s-]+Way|Oil\s+and\s+Gas|Lease)\b");
    }

    // Parties, date, name and county as the citing text gives them, e.g. "conveyed to A by B by Warranty Deed
    // dated March 1, 1920, recorded in Volume 12, Page 34 of the Deed Records of Smith County".
    private static MissingOwnershipReference BuildMissingReference(
        string text,
        (int Index, int Length, (int Book, int Page) Key) reference,
        PdfOcrBatchDocumentResult source)
    {
        var entry = source.Extracted.Entry;
        var before = text[Math.Max(0, reference.Index - 300)..reference.Index];
        var after = text.Substring(reference.Index + reference.Length, Math.Min(120, text.Length - reference.Index - reference.Length));
        var book = reference.Key.Book.ToString(CultureInfo.InvariantCulture);
        var page = reference.Key.Page.ToString(CultureInfo.InvariantCulture);
        const string partyEnd = @"\s*(?:,|;|\bby\s+(?:a\s+)?(?:\w+\s+)?deed\b|\bin\s+(?:a\s+)?(?:\w+\s+)?deed\b|\bdated\b|\brecorded\b|\bof\s+record\b|$)";
        var parties = Regex.Matches(before, @"(?i)\bconveyed\s+(?:to|unto)\s+(?<grantee>[^,;]{3,80}?)\s+by\s+(?!(?:a\s+)?(?:\w+\s+)?deed\b)(?<grantor>[^,;]{3,80}?)" + partyEnd)
            .Concat(Regex.Matches(before, @"(?i)\bconveyed\s+by\s+(?<grantor>[^,;]{3,80}?)\s+(?:to|unto)\s+(?<grantee>[^,;]{3,80}?)" + partyEnd))
            .OrderBy(match => match.Index)
            .LastOrDefault();
        var dated = Regex.Matches(before, @"(?i)\bdated\s+(?:the\s+)?(?<date>[A-Z][a-z]+\.?\s+\d{1,2}(?:st|nd|rd|th)?,?\s+\d{4}|\d{1,2}/\d{1,2}/\d{4})").LastOrDefault();
        var date = dated?.Groups["date"].Value ?? string.Empty;
        // Ordinal suffixes are removed before parsing, so "1st" reads as 1. A date that still
        // fails to parse is kept as written.
        if (DateTime.TryParse(Regex.Replace(date, @"(?<=\d)(?:st|nd|rd|th)\b", string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsedDate))
        {
            date = parsedDate.ToString("M/d/yyyy", CultureInfo.InvariantCulture);
        }

        var name = Regex.Matches(before, @"(?i)\b(?:(?:General|Special)\s+)?Warranty\s+Deed|\bQuit\s*claim\s+Deed|\bMineral\s+Deed|\bPartition\s+Deed").LastOrDefault();
        // Only a county named within 120 characters after the citation is used; otherwise the
        // citing document's county applies. The state always comes from the citing document.
        var county = Regex.Match(after, @"\bof\s+(?<county>[A-Z][A-Za-z]+(?:\s+[A-Z][A-Za-z]+)?)\s+County\b");
        var sourceDocument = Path.GetFileName(source.Extracted.InputPdf);
        return new MissingOwnershipReference(
            book,
            page,
            parties?.Groups["grantor"].Value.Trim() ?? string.Empty,
            parties?.Groups["grantee"].Value.Trim() ?? string.Empty,
            date,
            county.Success ? county.Groups["county"].Value : entry.County,
            entry.State,
            name is null ? string.Empty : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.Value.ToLowerInvariant()),
            sourceDocument,
            $"REFERENCED OWNERSHIP INSTRUMENT - REVIEW SOURCE DOCUMENT: Volume {book}, Page {page} is cited by {sourceDocument} but is not in this OCR batch.");
    }

    private static bool IsDatedAfter(ParsedEntry parent, ParsedEntry child) =>
        TryParseDate(parent, out var parentDate) && TryParseDate(child, out var childDate) && parentDate > childDate;

    private static bool TryParseDate(ParsedEntry entry, out DateTime date)
    {
        // Uses the first non-blank of instrument, effective and recorded date; if all are blank,
        // it returns false.
        var value = new[] { entry.InstrumentDate, entry.EffectiveDate, entry.RecordedDate }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
    }

    private static int SharedNameTokens(string? left, string? right)
    {
        // Distinct uppercased words of 3+ letters. "ABLE BAKER ET UX" and "Able Baker" share 2.
        static IEnumerable<string> Tokens(string? value) =>
            Regex.Matches((value ?? string.Empty).ToUpperInvariant(), "[A-Z]{3,}").Select(match => match.Value);

        return Tokens(left).Intersect(Tokens(right)).Count();
    }

    private static IEnumerable<string> SplitTokens(string? relationship) =>
        (relationship ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
