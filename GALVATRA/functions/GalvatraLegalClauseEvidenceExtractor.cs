/*
 * Turns OCR'd deed page text into short notes for clauses that reserve a 1/4 non-participating
 * royalty interest. Extract first runs a cheap regex gate, then loads positioned words for the
 * page image and joins them with the page text into one evidence string, used as a fallback source
 * for book/page references, dates and county. Up to two clause bodies, a "SUBJECT HOWEVER" one and
 * an "AND SUBJECT TO" one, each go through TryBuildRoyaltyNote. That method pulls out the parties,
 * date, volume/page and county, and repairs party names by fuzzy matching against the layout
 * words. The result holds zero, one or two notes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TesseractOCR;

namespace GallaLor.functions;

internal static class GalvatraLegalClauseEvidenceExtractor
{
    /// <summary>
    /// One OCR word with its confidence and pixel box; BestMiddleInitial uses X, Y and Height to
    /// decide whether two words sit next to each other on one line.
    /// </summary>
    private sealed record LayoutWord(string Text, float Confidence, int X, int Y, int Width, int Height);

    /// <summary>
    /// Shared by FindDate and FindReferencedDeedDate; accepts full month names, three-letter
    /// abbreviations and "Sept".
    /// </summary>
    private static readonly string MonthPattern =
        "(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|Jun(?:e)?|Jul(?:y)?|Aug(?:ust)?|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?)";

    public static IReadOnlyList<string> Extract(Engine engine, string sourceImage, string pageText)
    {
        var text = Normalize(pageText);
        // Gate: the page needs "SUBJECT HOWEVER" or "SUBJECT TO" followed within 1800 characters
        // by a non-participating royalty interest phrase; otherwise no layout is read and the
        // result is empty.
        if (!Regex.IsMatch(text, @"(?is)\bSUBJECT\s+(?:HOWEVER|TO)\b.{0,1800}\bnon[- ]?participat\w*\s+royalty\s+interest\b"))
        {
            return Array.Empty<string>();
        }

        // Layout OCR runs only after the gate passes, so pages without a candidate clause cost
        // just the regex.
        var layout = ReadLayout(engine, sourceImage);
        var layoutText = string.Join(" ", layout.Select(word => word.Text));
        // Joining page text and layout text lets a reference or date missed by one OCR pass still
        // be found in the other.
        var allEvidence = Normalize(text + "\n" + layoutText);
        var evidence = new List<string>();

        // The lazy body of 20 to 1400 characters ends at the next "AND SUBJECT", the habendum "TO
        // HAVE AND TO HOLD", or the end of text, so it holds only this clause.
        var however = Regex.Match(
            text,
            @"(?is)\bSUBJECT\s+HOWEVER\b(?<body>.{20,1400}?)(?=\bAND\s+SUBJECT\b|\bTO\s+HAVE\s+AND\s+TO\s+HOLD\b|$)");
        if (however.Success &&
            TryBuildRoyaltyNote(however.Groups["body"].Value, allEvidence, layout, "SUBJECT HOWEVER", out var howeverNote))
        {
            evidence.Add("GALVATRA NOTE SUBJECT HOWEVER=" + howeverNote);
        }

        // "TO" is optional after "AND SUBJECT"; the body also stops at a "=====" marker or a
        // "WITNESS MY/OUR HAND" line.
        var subjectTo = Regex.Match(
            text,
            @"(?is)\bAND\s+SUBJECT\s+(?:TO\s+)?(?<body>.{20,1600}?)(?=\s*=====|\bTO\s+HAVE\s+AND\s+TO\s+HOLD\b|\bWITNESS\s+(?:MY|OUR)\s+HAND\b|$)");
        if (subjectTo.Success &&
            TryBuildRoyaltyNote(subjectTo.Groups["body"].Value, allEvidence, layout, "SUBJECT TO", out var subjectToNote))
        {
            evidence.Add("GALVATRA NOTE SUBJECT TO=" + subjectToNote);
        }

        return evidence;
    }

    /// <summary>
    /// Succeeds only when the body names 1/4 and a non-participating royalty interest, a book and
    /// page above zero are found, a county is found, and there is either a reserving party or both
    /// a from and a to party.
    /// </summary>
    private static bool TryBuildRoyaltyNote(
        string rawBody,
        string allEvidence,
        IReadOnlyList<LayoutWord> layout,
        string label,
        out string note)
    {
        note = string.Empty;
        var body = Normalize(rawBody);
        if (!Regex.IsMatch(body, @"(?i)\b1\s*/\s*4(?:th)?\b") ||
            !Regex.IsMatch(body, @"(?i)\bnon[- ]?participat\w*\s+royalty\s+interest\b"))
        {
            return false;
        }

        var reservingParty = ExtractReservedBy(body, layout);
        var fromParty = ExtractFromParty(body, layout);
        var toParty = ExtractToParty(body, layout);
        var deedDate = FindDate(body);
        var reference = FindReference(body, allEvidence, label);
        // The referenced deed's date is looked up elsewhere on the page only when the body has no
        // date of its own and a usable reference exists.
        if (deedDate is null && reference.Book > 0 && reference.Page > 0)
        {
            deedDate = FindReferencedDeedDate(allEvidence, toParty, reference.Book, reference.Page);
        }

        var county = FindCounty(body, allEvidence);
        if (reference.Book <= 0 || reference.Page <= 0 || string.IsNullOrWhiteSpace(county))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(reservingParty) && (string.IsNullOrWhiteSpace(fromParty) || string.IsNullOrWhiteSpace(toParty)))
        {
            return false;
        }

        var noteText = "1/4 non-participating royalty interest";
        if (!string.IsNullOrWhiteSpace(reservingParty))
        {
            noteText += " reserved by " + reservingParty;
        }

        if (!string.IsNullOrWhiteSpace(fromParty) && !string.IsNullOrWhiteSpace(toParty))
        {
            // A grantor ending in ", a widow" or ", a widower" gets a closing comma, giving "from
            // Jane Roe, a widow, to ..." instead of running the appositive into "to".
            var formattedFrom = Regex.IsMatch(fromParty, @"(?i),\s*a\s+widow(?:er)?$")
                ? fromParty + ","
                : fromParty;
            noteText += " in the deed from " + formattedFrom + " to " + toParty;
        }
        else if (!string.IsNullOrWhiteSpace(toParty))
        {
            noteText += " in the referenced deed to " + toParty;
        }

        if (deedDate is not null)
        {
            // Formats as "March 5, 1941" in every culture.
            noteText += ", dated " + deedDate.Value.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
        }

        // Example result: "1/4 non-participating royalty interest reserved by A. B. Doe, recorded
        // in Vol. 123, page 456, Deed Records of Harris County, Texas."
        noteText += $", recorded in Vol. {reference.Book}, page {reference.Page}, " +
                    $"Deed Records of {county} County, Texas";
        note = noteText + ".";
        return true;
    }

    private static string ExtractReservedBy(string body, IReadOnlyList<LayoutWord> layout)
    {
        // The second alternative also matches words ending in "eserv..." whose leading letter is
        // missing or different; the name is the shortest run of 2 to 120 characters that is
        // followed by " in".
        var match = Regex.Match(body, @"(?is)\b(?:reserv\w*|[A-Za-z]?eserv\w*)\s+by\s+(?<name>.{2,120}?)(?=\s+in\b)");
        if (!match.Success)
        {
            return string.Empty;
        }

        return NormalizeParty(match.Groups["name"].Value, layout);
    }

    private static string ExtractFromParty(string body, IReadOnlyList<LayoutWord> layout)
    {
        // Because of (?i), [A-Z] in the lookahead matches either case, so the name ends before any
        // " to " followed by a letter.
        var match = Regex.Match(body, @"(?is)\b(?:deed\s+)?from\s+(?:said\W+)?(?<name>.{2,140}?)(?=\s+to\s+[A-Z])");
        if (!match.Success)
        {
            return string.Empty;
        }

        return NormalizeParty(match.Groups["name"].Value, layout);
    }

    private static string ExtractToParty(string body, IReadOnlyList<LayoutWord> layout)
    {
        // The name must start with a letter and stop before "dated", "referred to", "of record",
        // "Vol" or the end of the body.
        var match = Regex.Match(
            body,
            @"(?is)\bto\s+(?<name>[A-Z][A-Za-z0-9.,'&\s-]{2,100}?)(?=\s*,?\s*(?:dated|referred\s+to|of\s+record|Vol\.?|$))");
        if (!match.Success)
        {
            return string.Empty;
        }

        return NormalizeParty(match.Groups["name"].Value, layout);
    }

    private static string NormalizeParty(string raw, IReadOnlyList<LayoutWord> layout)
    {
        var value = PdfOcrTextCleaner.CleanRawOcr(raw ?? string.Empty);
        // Collapses whitespace and trims stray OCR punctuation from both ends.
        value = Regex.Replace(value, @"\s+", " ").Trim(' ', ',', ';', ':', '.', '-', '_', '|', '\\', '`');
        // A colon between two letters becomes a space, so "Doe:Smith" becomes "Doe Smith".
        value = Regex.Replace(value, @"(?<=\p{L})\s*:\s*(?=\p{L})", " ");
        // "& widow" and "& a widow", with or without a comma before them, become ", a widow".
        value = Regex.Replace(value, @"(?i)\s*,?\s*&\s*(?:a\s+)?widow\b", ", a widow");
        value = Regex.Replace(value, @"(?i)\s+and\s+wife\s*$", " and wife");

        // Handles a name that starts with two initials; a second initial read as "8" becomes "B".
        // For example "j 8 Srnith" becomes "J. B. " plus BestSurname("Srnith") plus any tail.
        var initialSurname = Regex.Match(
            value,
            @"(?i)^(?<a>[A-Z])(?:[.,]|\s)+(?<b>[A-Z8])(?:[.,]|\s)+(?<surname>[A-Za-z]{4,20})(?<tail>.*)$");
        if (initialSurname.Success)
        {
            var surname = BestSurname(initialSurname.Groups["surname"].Value, layout);
            var middle = initialSurname.Groups["b"].Value.Equals("8", StringComparison.Ordinal)
                ? "B"
                : initialSurname.Groups["b"].Value.ToUpperInvariant();
            value = initialSurname.Groups["a"].Value.ToUpperInvariant() + ". " + middle + ". " +
                    surname + initialSurname.Groups["tail"].Value;
        }

        // Handles "<husband> and wife <First> <M> <Surname>": the surname is repaired from the
        // layout, the middle initial is confirmed from adjacent layout words, and the first name
        // is title-cased.
        var nameSurname = Regex.Match(
            value,
            @"(?i)^(?<husband>.+?\band\s+wife\s+)(?<first>[A-Za-z]{3,20})\s+(?<middle>[A-Z])\W*(?<surname>[A-Za-z]{4,20})(?<tail>.*)$");
        if (nameSurname.Success)
        {
            var surname = BestSurname(nameSurname.Groups["surname"].Value, layout);
            var middle = BestMiddleInitial(nameSurname.Groups["first"].Value, surname, nameSurname.Groups["middle"].Value, layout);
            value = nameSurname.Groups["husband"].Value +
                    CultureInfo.InvariantCulture.TextInfo.ToTitleCase(nameSurname.Groups["first"].Value.ToLowerInvariant()) +
                    $" {middle}. {surname}" + nameSurname.Groups["tail"].Value;
        }

        // A trailing "& Widow" or "a Widow" after a name is rewritten as ", a widow".
        value = Regex.Replace(value, @"(?i)\b(?<party>[A-Z][A-Za-z.' -]{2,70}?)\s*,?\s*(?:&|a)\s*Widow\b", "${party}, a widow");
        value = Regex.Replace(value, @"\s+", " ").Trim(' ', ',', ';', ':', '.', '-', '_', '|');
        return value;
    }

    private static string BestSurname(string rawSurname, IReadOnlyList<LayoutWord> layout)
    {
        // Only letters of the OCR surname are compared; seeds shorter than four letters are
        // returned unchanged.
        var seed = Regex.Replace(rawSurname ?? string.Empty, @"[^A-Za-z]", string.Empty);
        if (seed.Length < 4)
        {
            return seed;
        }

        // Each layout word contributes its last run of 4 to 20 letters. A run is kept when its
        // edit distance to the seed is at most 3 for seeds of 7 or more letters, else at most 2.
        // The closest run wins, then the higher confidence, then the shorter run. For example,
        // seed "Srnith" against "Smith" has distance 2 and is accepted.
        var candidates = layout
            .Select(word => new
            {
                Word = word,
                Token = Regex.Matches(word.Text ?? string.Empty, @"[A-Za-z]{4,20}").Cast<Match>().Select(match => match.Value).LastOrDefault() ?? string.Empty
            })
            .Where(item => item.Token.Length >= 4 && Levenshtein(seed, item.Token) <= (seed.Length >= 7 ? 3 : 2))
            .OrderBy(item => Levenshtein(seed, item.Token))
            .ThenByDescending(item => item.Word.Confidence)
            .ThenBy(item => item.Token.Length)
            .ToList();

        var value = candidates.Count > 0 ? candidates[0].Token : seed;
        // All-caps or all-lowercase picks are title-cased; mixed-case values such as "McDonald"
        // keep their casing.
        return !value.Skip(1).Any(char.IsUpper)
            ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant())
            : value;
    }

    private static string BestMiddleInitial(string firstName, string surname, string fallback, IReadOnlyList<LayoutWord> layout)
    {
        // Pairs each layout word within one edit of the first name with any word up to 899 pixels
        // to its right whose vertical center is within 65 pixels. The right-hand word must read as
        // an initial plus a surname within 3 edits. The closest surname wins, then the higher
        // confidence. The search compares every pair of layout words.
        var candidates = from first in layout
                         where Levenshtein(firstName, Regex.Replace(first.Text, @"[^A-Za-z]", string.Empty)) <= 1
                         from next in layout
                         let pair = new { first, next, dy = Math.Abs((next.Y + (next.Height / 2)) - (first.Y + (first.Height / 2))) }
                         let dx = pair.next.X - pair.first.X
                         where dx > 0 && dx < 900 && pair.dy <= 65
                         let match = Regex.Match(pair.next.Text ?? string.Empty, @"(?i)(?<middle>[A-Z])\W*(?<surname>[A-Za-z]{4,20})")
                         where match.Success && Levenshtein(surname, match.Groups["surname"].Value) <= 3
                         orderby Levenshtein(surname, match.Groups["surname"].Value), pair.next.Confidence descending
                         select match.Groups["middle"].Value.ToUpperInvariant();
        var best = candidates.ToList();
        // With no confirming pair, the initial read from the text is used, upper-cased.
        return best.Count > 0 ? best[0] : fallback.ToUpperInvariant();
    }

    private static DateTime? FindDate(string text)
    {
        // The year may have spaces between its last digits, and ordinal suffixes are allowed, so
        // "March 5th, 19 4 1" is accepted.
        var match = Regex.Match(
            text ?? string.Empty,
            @"(?i)\b(?<month>" + MonthPattern + @")\s+(?<day>\d{1,2})(?:st|nd|rd|th)?\s*,?\s*(?<year>(?:17|18|19|20)\s*\d\s*\d)\b");
        if (!match.Success)
        {
            return null;
        }

        var yearText = Regex.Replace(match.Groups["year"].Value, @"\D", string.Empty);
        var monthText = NormalizeMonth(match.Groups["month"].Value);
        if (!int.TryParse(match.Groups["day"].Value, out var day) || !int.TryParse(yearText, out var year))
        {
            return null;
        }

        // Exact parsing rejects impossible dates such as February 30, which then yield null
        // instead of an exception.
        return DateTime.TryParseExact(
            $"{monthText} {day} {year}",
            "MMMM d yyyy",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? parsed
            : null;
    }

    private static (int Book, int Page) FindReference(string body, string allEvidence, string label)
    {
        var localReferences = ParseReferences(body);
        var globalReferences = ParseReferences(allEvidence);

        // For "SUBJECT TO" clauses, the last Vol/page inside the clause body wins.
        if (!label.Equals("SUBJECT HOWEVER", StringComparison.OrdinalIgnoreCase) && localReferences.Count > 0)
        {
            return localReferences[^1];
        }

        if (label.Equals("SUBJECT HOWEVER", StringComparison.OrdinalIgnoreCase))
        {
            // For "SUBJECT HOWEVER" clauses, the first "page NNN" in the body serves as a hint.
            // Body references are tried before page-wide ones.
            var pageHint = Regex.Match(body, @"(?i)\bpage\s*(?<page>\d{2,4})\b");
            var hint = pageHint.Success && int.TryParse(pageHint.Groups["page"].Value, out var value) ? value : 0;
            var candidates = localReferences.Concat(globalReferences).ToList();
            // With no hint, this picks the first candidate; with a hint, it picks the first
            // candidate whose page equals the hint. A default tuple has Book 0, so "none found"
            // falls through.
            var exact = candidates.FirstOrDefault(candidate => hint == 0 || candidate.Page == hint);
            if (exact.Book > 0)
            {
                return exact;
            }

            if (hint > 0 && candidates.Count > 0)
            {
                // Near miss: hint 456 and candidate (123, 450) differ by 6, which is within 10,
                // giving (123, 456). The hinted page is kept and the candidate's volume is
                // borrowed.
                var nearest = candidates.OrderBy(candidate => Math.Abs(candidate.Page - hint)).ThenBy(candidate => candidate.Book).First();
                if (Math.Abs(nearest.Page - hint) <= 10)
                {
                    return (nearest.Book, hint);
                }
            }
        }

        // Fallback is the last page-wide reference; (0, 0) makes TryBuildRoyaltyNote reject the
        // clause.
        return globalReferences.Count > 0 ? globalReferences[^1] : (0, 0);
    }

    private static List<(int Book, int Page)> ParseReferences(string source)
    {
        var values = new List<(int Book, int Page)>();
        // Matches "Vol. 123 ... page 456" with up to 28 non-digit characters between; a volume
        // number followed by "%" is skipped.
        var matches = Regex.Matches(
            source ?? string.Empty,
            @"(?i)\bVol\.?\s*(?<book>\d{2,4})(?!\s*%)\D{0,28}?\bpage\s*(?<page>\d{2,4})\b");
        foreach (Match match in matches)
        {
            if (int.TryParse(match.Groups["book"].Value, out var book) &&
                int.TryParse(match.Groups["page"].Value, out var page))
            {
                values.Add((book, page));
            }
        }

        return values;
    }

    private static DateTime? FindReferencedDeedDate(string allEvidence, string toParty, int book, int page)
    {
        // First looks for "dated <date>" followed within 260 characters by "Vol" and this book
        // number.
        var sameReference = Regex.Match(
            allEvidence ?? string.Empty,
            @"(?is)dated\s+(?<date>" + MonthPattern +
            @"\s+\d{1,2}(?:st|nd|rd|th)?\s*,?\s*(?:17|18|19|20)\d{2}).{0,260}?Vol\.?\s*" +
            book + @"\b");
        if (sameReference.Success)
        {
            var sameDate = FindDate(sameReference.Groups["date"].Value);
            if (sameDate is not null)
            {
                return sameDate;
            }
        }

        // Otherwise anchors on "to ... <surname of grantee> ... dated <date> ... Vol <book>".
        // Without a surname, the search only tightens the gap to 220 characters.
        var lastName = LastName(toParty);
        var pattern = string.IsNullOrWhiteSpace(lastName)
            ? @"(?is)dated\s+(?<date>" + MonthPattern +
              @"\s+\d{1,2}(?:st|nd|rd|th)?\s*,?\s*(?:17|18|19|20)\d{2}).{0,220}?Vol\.?\s*" +
              book + @"\b"
            : @"(?is)to\s+[^\r\n]{0,80}\b" + Regex.Escape(lastName) + @"\b.{0,120}?dated\s+(?<date>" + MonthPattern +
              @"\s+\d{1,2}(?:st|nd|rd|th)?\s*,?\s*(?:17|18|19|20)\d{2}).{0,220}?Vol\.?\s*" + book + @"\b";
        var match = Regex.Match(allEvidence ?? string.Empty, pattern);
        return match.Success ? FindDate(match.Groups["date"].Value) : null;
    }

    private static string LastName(string party)
    {
        var tokens = Regex.Matches(party ?? string.Empty, @"[A-Za-z][A-Za-z'-]{2,}");
        // The last word of three or more characters is taken as the surname.
        return tokens.Count > 0 ? tokens[^1].Value : string.Empty;
    }

    private static string FindCounty(string body, string allEvidence)
    {
        // Captures one to three words before "County, Texas", from the clause body first and then
        // from the page. For example "in the HARRIS County, Texas" captures "the HARRIS", which
        // becomes "Harris".
        var match = Regex.Match(body ?? string.Empty, @"(?i)\b(?<county>(?:[A-Za-z][A-Za-z'-]{2,20}\s+){0,2}[A-Za-z][A-Za-z'-]{2,20})\s+County\s*,?\s*Texas\b");
        if (!match.Success)
        {
            match = Regex.Match(allEvidence ?? string.Empty, @"(?i)\b(?<county>(?:[A-Za-z][A-Za-z'-]{2,20}\s+){0,2}[A-Za-z][A-Za-z'-]{2,20})\s+County\s*,?\s*Texas\b");
        }

        if (!match.Success)
        {
            return string.Empty;
        }

        var county = Regex.Replace(match.Groups["county"].Value, @"\s+", " ").Trim();
        county = Regex.Replace(county, @"(?i)^(?:of|the)\s+", string.Empty);
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(county.ToLowerInvariant());
    }

    private static List<LayoutWord> ReadLayout(Engine engine, string imagePath)
    {
        // A missing image yields no layout words, so name repair and middle-initial checks fall
        // back to the OCR text alone.
        if (!File.Exists(imagePath))
        {
            return new List<LayoutWord>();
        }

        return GalvatraPageLayoutCache.ReadWords(engine, imagePath)
            .Select(word => new LayoutWord(word.Text, word.Confidence, word.X, word.Y, word.Width, word.Height))
            .ToList();
    }

    private static string Normalize(string value)
    {
        // Cleans OCR artifacts, then collapses all whitespace, including newlines, into single
        // spaces, so the regexes can span lines.
        return Regex.Replace(PdfOcrTextCleaner.CleanRawOcr(value ?? string.Empty), @"\s+", " ").Trim();
    }

    private static string NormalizeMonth(string value)
    {
        var cleaned = Regex.Replace(value ?? string.Empty, @"[^A-Za-z]", string.Empty).ToLowerInvariant();
        foreach (var (prefix, month) in new[]
        {
            ("jan", "January"), ("feb", "February"), ("mar", "March"), ("apr", "April"),
            ("may", "May"), ("jun", "June"), ("jul", "July"), ("aug", "August"),
            ("sep", "September"), ("oct", "October"), ("nov", "November"), ("dec", "December")
        })
        {
            // Prefix match maps "Sept" and "September" to "September". An unmatched value comes
            // back lowercased, and FindDate's exact parse then fails.
            if (cleaned.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return month;
            }
        }

        return cleaned;
    }

    private static int Levenshtein(string left, string right)
    {
        // Comparison ignores case. For example, "Smlth" against "SMITH" has a distance of 1.
        left = left.ToUpperInvariant();
        right = right.ToUpperInvariant();
        var costs = Enumerable.Range(0, right.Length + 1).ToArray();
        for (var i = 1; i <= left.Length; i++)
        {
            var next = new int[right.Length + 1];
            next[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var substitution = left[i - 1] == right[j - 1] ? 0 : 1;
                // Standard two-row edit distance: the minimum of insertion, deletion, and
                // substitution (free when the characters match).
                next[j] = Math.Min(Math.Min(next[j - 1] + 1, costs[j] + 1), costs[j - 1] + substitution);
            }

            costs = next;
        }

        return costs[^1];
    }
}
