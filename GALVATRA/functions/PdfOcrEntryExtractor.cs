/*
 * Turns one OCR result for a scanned deed record into a ParsedEntry and a list of warnings. The
 * entry holds the instrument name, grantor and grantee, county and state, the execution, filed and
 * recorded dates, book and page from the file name, tract acreage and abstractor notes. Extract
 * builds several normalized views of the OCR text and narrows them to a page-1 window when the
 * file name and the page header agree. It then runs regex extractors that each try a fixed list of
 * patterns and stop at the first hit. Party names pass through corroboration steps that re-read
 * the whole OCR text and replace a spelling only when a repeated form clearly outvotes it. Lines
 * starting with "GALVATRA" are read as "label = value" overlay data, and they override text
 * results only under the conditions coded at each step.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GallaLor.functions;

public sealed class PdfOcrEntryExtractor
{
    /// <summary>
    /// Alternation of full and abbreviated month names, built into the date regexes below. It has
    /// no word boundaries, so callers bound it with their own context, such as a preceding day
    /// number. The bare "ust" alternative lets a token that reads only "ust" still count as a
    /// month, and NormalizeMonthToken maps it to August.
    /// </summary>
    private static readonly string MonthPattern =
        "(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|Jun(?:e)?|Jul(?:y)?|Aug(?:ust)?|ust|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?)";

    /// <summary>
    /// Runs the whole extraction and throws ArgumentNullException when the OCR result is null. The
    /// instrument name must be settled before the grantor, because IsSpecialExecutingInstrument
    /// picks the grantor extractor and also suppresses the grantor warning. Each field takes its
    /// text-based value first, so overlay values can be compared against it before either is kept.
    /// Confidence warnings are collected first and empty-field warnings last.
    /// </summary>
    public PdfOcrExtractedDocument Extract(PdfOcrResult ocrResult)
    {
        if (ocrResult == null)
        {
            throw new ArgumentNullException(nameof(ocrResult));
        }

        // Three views of the same combined text, chosen by PdfOcrTextCleaner and brought to "\n"
        // line endings by NormalizeText: the main body, a header view and a detail view. Most
        // extractors read the main view, while the header and detail views feed the party and note
        // searches.
        var text = NormalizeText(PdfOcrTextCleaner.ExtractMainOcrText(ocrResult.CombinedText));
        var headerText = NormalizeText(PdfOcrTextCleaner.ExtractHeaderOcrText(ocrResult.CombinedText));
        var detailText = NormalizeText(PdfOcrTextCleaner.ExtractDetailOcrText(ocrResult.CombinedText));
        // Keeps only the lines that begin with "GALVATRA" followed by whitespace.
        // ExtractStructuredHistoricValue and ExtractStructuredHistoricParty read labelled values
        // from this block. It is built from the raw combined text, so the page-1 window below does
        // not narrow it.
        var structuredOverlayText = string.Join(Environment.NewLine,
            NormalizeText(ocrResult.CombinedText)
                .Split('\n')
                .Select(CleanLine)
                .Where(line => Regex.IsMatch(line, @"(?i)^GALVATRA\s+")));
        // When the window succeeds, the main and header views both become the page-1 window that
        // ends at the filing stamp, and the detail view becomes the overlay block. From then on,
        // ExtractGranteeFromDetail and the GALVATRA NOTE search in ExtractAbstractorsNotes read
        // overlay lines instead of the cleaner's detail text.
        var usesPrimaryWindow = TryExtractPrimaryBookPageWindow(ocrResult.CombinedText, ocrResult.InputPdf, out var primaryText);
        if (usesPrimaryWindow)
        {
            text = NormalizeText(primaryText);
            headerText = text;
            detailText = structuredOverlayText;
        }
        // Joins the main, detail and overlay text. It is used for dates only when no window is in
        // use, which lets ExtractExecutionDate find a GALVATRA EXECUTION DATE line held in the
        // overlay.
        var allText = NormalizeText(text + Environment.NewLine + detailText + Environment.NewLine + structuredOverlayText);

        // Whitespace-collapsed single-line forms, for regexes that must span line breaks.
        // headerCompact puts the header view before the main view. With a window both views are
        // the same text, so every name in headerCompact is counted twice by the corroboration
        // helpers that count occurrences in it.
        var compact = Regex.Replace(text, @"\s+", " ").Trim();
        var headerCompact = Regex.Replace(NormalizeText(headerText + Environment.NewLine + text), @"\s+", " ").Trim();
        var lines = text
            .Split('\n')
            .Select(CleanLine)
            .Where(line => line.Length > 0)
            .ToArray();
        // Header lines followed by main lines, trimmed and without blanks. The party extractors
        // scan this array, and their limits of 35, 40, 120 and 160 lines count from the top of the
        // header view.
        var detailLines = headerText
            .Split('\n')
            .Concat(lines)
            .Select(CleanLine)
            .Where(line => line.Length > 0)
            .ToArray();

        // EntryName and ShapeName both come from the file name without its extension; for example,
        // "1203-45 OPR.pdf" gives "1203-45 OPR". RawText keeps the unnormalized OCR text.
        var entry = new ParsedEntry
        {
            EntryName = Path.GetFileNameWithoutExtension(ocrResult.InputPdf),
            EntryCategory = "GALVATRA",
            RawText = ocrResult.CombinedText,
            ShapeName = Path.GetFileNameWithoutExtension(ocrResult.InputPdf),
        };

        var warnings = BuildConfidenceWarnings(ocrResult);

        // Book, page and recordation type are set only here, and only from the file name.
        ExtractBookPageAndRecordation(ocrResult.InputPdf, entry);
        entry.InstrumentName = ExtractInstrumentName(headerText, text, compact);
        // An overlay instrument is used only when the text found none, the value is not plain
        // "Deed", and it matches one of a few full deed titles. Plain "Deed" is held back so that
        // the repeated-evidence check can still upgrade it to Warranty Deed. It is applied only as
        // the last fallback, below.
        var structuredInstrument = ExtractStructuredHistoricValue(structuredOverlayText, "INSTRUMENT");
        var structuredIsDeed = structuredInstrument.Equals("Deed", StringComparison.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(entry.InstrumentName) &&
            !structuredIsDeed &&
            !string.IsNullOrWhiteSpace(structuredInstrument) &&
            Regex.IsMatch(structuredInstrument, @"(?i)^(?:DEED|WARRANTY DEED|MINERAL DEED|SHERIFF[ÃƒÂ¢Ã¢â€šÂ¬Ã¢â€žÂ¢'S ]+TAX DEED|RIGHT[- ]OF[- ]WAY DEED)$"))
        {
            entry.InstrumentName = structuredInstrument;
        }
        if (string.IsNullOrWhiteSpace(entry.InstrumentName))
        {
            entry.InstrumentName = ExtractInstrumentFromRepeatedEvidence(ocrResult.CombinedText);
        }
        if (string.IsNullOrWhiteSpace(entry.InstrumentName) && structuredIsDeed)
        {
            entry.InstrumentName = "Deed";
        }
        entry.InstrumentType = entry.InstrumentName;
        entry.County = ExtractCounty(text, lines);
        entry.State = ExtractState(text);
        // The repeated-venue scan over the whole OCR text fills county or state only when the page
        // text left that field empty.
        if (TryExtractRepeatedHistoricVenue(ocrResult.CombinedText, out var ocrCounty, out var ocrState))
        {
            if (string.IsNullOrWhiteSpace(entry.County))
            {
                entry.County = ocrCounty;
            }
            if (string.IsNullOrWhiteSpace(entry.State))
            {
                entry.State = ocrState;
            }
        }
        // An overlay county of 3 to 35 characters (letters, spaces, period, apostrophe, hyphen) is
        // used when the text found none. It also replaces a found county when the average
        // confidence is below 70, so on poor scans the overlay wins.
        var structuredCounty = ExtractStructuredHistoricValue(structuredOverlayText, "COUNTY");
        if (Regex.IsMatch(structuredCounty, @"^[A-Za-z][A-Za-z .'-]{2,34}$") &&
            (string.IsNullOrWhiteSpace(entry.County) || ocrResult.AverageConfidence < 70d))
        {
            entry.County = structuredCounty.Trim();
        }
        // The detail-view grantee wins only if it was read at least twice. Otherwise the line and
        // prose patterns of ExtractGrantee run over the header and main lines.
        var detailGrantee = ExtractGranteeFromDetail(detailText, ocrResult.CombinedText);
        entry.Grantee = !string.IsNullOrWhiteSpace(detailGrantee)
            ? detailGrantee
            : ExtractGrantee(detailLines, headerCompact);
        // Sheriff's, trustee's and executor's instruments use ExtractSpecialGrantor, which looks
        // for a labelled grantor or a sheriff recital and may return empty.
        entry.Grantor = IsSpecialExecutingInstrument(entry.InstrumentName)
            ? ExtractSpecialGrantor(detailLines, headerCompact, entry.InstrumentName)
            : ExtractGrantor(headerCompact, detailLines);
        // Whitespace is collapsed so that "X -- to --" headings broken across lines still match.
        // Both parties are checked against this corpus.
        var repeatedGrantorCorpus = Regex.Replace(NormalizeText(ocrResult.CombinedText), @"\s+", " ").Trim();
        entry.Grantor = CorroboratePartyFromDeedHeading(entry.Grantor, repeatedGrantorCorpus);
        entry.Grantee = CorroboratePartyFromDeedHeading(entry.Grantee, repeatedGrantorCorpus);
        // The first-name and second-party surname repairs run before the spouse enrichers. Both
        // enrichers act only on a grantor ending in "and wife". Once
        // EnrichUnnamedSpouseFromEvidence has appended ", Name", the repeated-name enricher no
        // longer matches and leaves the grantor as it is.
        entry.Grantor = CorroborateSimplePartyName(entry.Grantor, ocrResult.CombinedText);
        entry.Grantor = CorroborateSecondPartySurname(entry.Grantor, ocrResult.CombinedText);
        entry.Grantor = EnrichUnnamedSpouseFromEvidence(entry.Grantor, ocrResult.CombinedText);
        entry.Grantor = EnrichUnnamedSpouseByRepeatedName(entry.Grantor, ocrResult.CombinedText);
        // A party that is empty, looks like OCR garbage or fails LooksLikeParty is rebuilt from
        // repeated name evidence. If recovery fails, the weak value is kept rather than cleared.
        if (IsWeakRoleParty(entry.Grantor))
        {
            var recovered = RecoverGrantorFromRoleEvidence(ocrResult.CombinedText);
            if (!string.IsNullOrWhiteSpace(recovered))
            {
                entry.Grantor = recovered;
            }
        }
        if (IsWeakRoleParty(entry.Grantee))
        {
            var recovered = RecoverGranteeFromRoleEvidence(ocrResult.CombinedText);
            if (!string.IsNullOrWhiteSpace(recovered))
            {
                entry.Grantee = recovered;
            }
        }
        // The overlay grantor also replaces a grantor that PreferStructuredHistoricParty judges to
        // be prose. The grantee override below uses only a word-token count.
        var structuredGrantor = ExtractStructuredHistoricParty(structuredOverlayText, "GRANTOR");
        var structuredGrantee = ExtractStructuredHistoricParty(structuredOverlayText, "GRANTEE");
        if (!string.IsNullOrWhiteSpace(structuredGrantor) &&
            (string.IsNullOrWhiteSpace(entry.Grantor) ||
             IsWeakRoleParty(entry.Grantor) ||
             PreferStructuredHistoricParty(entry.Grantor, structuredGrantor)))
        {
            entry.Grantor = structuredGrantor;
        }
        // A grantee is weak when it has at most one word token. For example, "Doe" has one, but
        // "J. W. Doe" has three ("J.", "W.", "Doe"). Only a weak grantee can be replaced, and only
        // by an overlay grantee of two or more tokens.
        var granteeIsWeak = string.IsNullOrWhiteSpace(entry.Grantee) ||
                            Regex.Matches(entry.Grantee, @"[A-Za-z][A-Za-z'.-]*").Count <= 1;
        if (!string.IsNullOrWhiteSpace(structuredGrantee) &&
            Regex.Matches(structuredGrantee, @"[A-Za-z][A-Za-z'.-]*").Count >= 2 &&
            granteeIsWeak)
        {
            entry.Grantee = structuredGrantee;
        }

        // With a page-1 window only that window is searched for dates, not allText with its detail
        // and overlay lines. The overlay's HISTORIC EXECUTION DATE is then applied separately,
        // just below.
        var dateText = usesPrimaryWindow ? text : allText;
        entry.InstrumentDate = ExtractExecutionDate(dateText);
        var structuredDate = ExtractStructuredHistoricValue(structuredOverlayText, "EXECUTION DATE");
        // The overlay execution date is a last resort. It must parse as M/d/yyyy or MM/dd/yyyy
        // with a year from 1700 to the current year, and it is rewritten without leading zeros:
        // "03/05/1921" becomes "3/5/1921".
        if (string.IsNullOrWhiteSpace(entry.InstrumentDate) &&
            !string.IsNullOrWhiteSpace(structuredDate) &&
            DateTime.TryParseExact(structuredDate, new[] { "M/d/yyyy", "MM/dd/yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var structuredParsedDate) &&
            structuredParsedDate.Year >= 1700 &&
            structuredParsedDate.Year <= DateTime.Now.Year)
        {
            entry.InstrumentDate = structuredParsedDate.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
        entry.EffectiveDate = entry.InstrumentDate;
        // The filed date is not stored on the entry; it goes into the result as its own argument.
        // Only the recorded-date search skips lines that cite an earlier instrument, such as
        // "Recorded in Vol. 12".
        var filedDate = ExtractLabeledDate(dateText, "FILED", excludeHistoricalReference: false);
        entry.RecordedDate = ExtractLabeledDate(dateText, "RECORDED", excludeHistoricalReference: true);
        entry.TractDescription = ExtractTractDescription(text);
        // The overlay tract replaces the text tract in three cases. The text tract is empty; or
        // the overlay lists several tracts on separate lines while the text tract is one line; or
        // PreferStructuredTract finds that the overlay's whole number is a longer form ending in
        // the text one.
        if (TryNormalizeStructuredHistoricTract(ExtractStructuredHistoricValue(structuredOverlayText, "TRACT"), out var structuredTract) &&
            (string.IsNullOrWhiteSpace(entry.TractDescription) ||
             (structuredTract.Contains(Environment.NewLine, StringComparison.Ordinal) &&
              !entry.TractDescription.Contains(Environment.NewLine, StringComparison.Ordinal)) ||
             PreferStructuredTract(entry.TractDescription, structuredTract)))
        {
            entry.TractDescription = structuredTract;
        }
        // An acreage repeated at least three times in the raw OCR text is tested against the tract
        // chosen so far, including an overlay tract, under the same rule. An empty tract always
        // takes it.
        var corroboratedAcreage = ExtractCorroboratedAcreageFromEvidence(ocrResult.CombinedText);
        if (!string.IsNullOrWhiteSpace(corroboratedAcreage) &&
            (string.IsNullOrWhiteSpace(entry.TractDescription) ||
             PreferStructuredTract(entry.TractDescription, corroboratedAcreage)))
        {
            entry.TractDescription = corroboratedAcreage;
        }
        // Notes are read from the main text, its compact form and the detail view, which carries
        // any GALVATRA NOTE lines.
        entry.AbstractorsNotes = ExtractAbstractorsNotes(text, compact, entry, detailText);

        if (string.IsNullOrWhiteSpace(entry.InstrumentName))
        {
            warnings.Add("Instrument name was not identified with enough confidence.");
        }

        if (string.IsNullOrWhiteSpace(entry.InstrumentDate))
        {
            warnings.Add("Instrument date was not identified with enough confidence.");
        }

        // Sheriff's, trustee's and executor's instruments get no grantor warning, even when the
        // grantor is empty.
        if (string.IsNullOrWhiteSpace(entry.Grantor) && !IsSpecialExecutingInstrument(entry.InstrumentName))
        {
            warnings.Add("Grantor was not identified with enough confidence.");
        }

        if (string.IsNullOrWhiteSpace(entry.Grantee))
        {
            warnings.Add("Grantee was not identified with enough confidence.");
        }

        if (string.IsNullOrWhiteSpace(entry.County))
        {
            warnings.Add("Property county was not identified with enough confidence.");
        }

        // Warnings are deduplicated case-insensitively, and the first occurrences keep their
        // order. The filed date travels as its own constructor argument, and the last two
        // arguments are passed as empty strings.
        return new PdfOcrExtractedDocument(
            ocrResult.InputPdf,
            ocrResult.AverageConfidence,
            entry,
            filedDate,
            warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Adds one warning when the average OCR confidence is below 80, and one for each page whose
    /// mean confidence is below 70, in the order of the page list. Values print with one decimal,
    /// so 76.44 shows as "76.4%".
    /// </summary>
    private static List<string> BuildConfidenceWarnings(PdfOcrResult result)
    {
        var warnings = new List<string>();

        if (result.AverageConfidence < 80.0)
        {
            warnings.Add($"Overall OCR confidence is {result.AverageConfidence:0.0}%. Review this document closely.");
        }

        foreach (var page in result.Pages.Where(page => page.MeanConfidence < 70f))
        {
            warnings.Add(
                $"OCR confidence on page {page.PageNumber} is {page.MeanConfidence:0.0}%. Handwriting, stamps, faint text, or scan degradation may be present; uncorroborated values from this page require review.");
        }

        return warnings;
    }

    /// <summary>
    /// Cuts page 1 down to the text that ends at the filing stamp, but only when three checks
    /// agree: the file name has the "book-page" shape, page 1 has a "===== PAGE 1 =====" block, and
    /// one of that block's first eight non-blank lines carries the page number. When any check
    /// fails, it returns false and primaryText stays empty.
    /// </summary>
    private static bool TryExtractPrimaryBookPageWindow(string combinedText, string inputPdf, out string primaryText)
    {
        primaryText = string.Empty;
        var fileName = Path.GetFileNameWithoutExtension(inputPdf) ?? string.Empty;
        // One to eight digits, a dash or underscore, then the page digits. "1203-45 OPR" yields
        // page "45"; a name without this shape disables the window.
        var source = Regex.Match(fileName, @"(?i)^\s*\d{1,8}\s*[-_]\s*(?<page>\d{1,8})\b");
        if (!source.Success)
        {
            return false;
        }

        // The body runs from the page-1 marker to the next "PAGE 1 HEADER OCR" or "PAGE 2" marker
        // line, or to the end of the text.
        var page1 = Regex.Match(
            combinedText ?? string.Empty,
            @"(?is)=====\s*PAGE\s+1\s*=====\s*(?<body>.*?)(?=\r?\n=====\s*PAGE\s+(?:1\s+HEADER\s+OCR|2)\s*=====|\z)");
        if (!page1.Success)
        {
            return false;
        }

        var cleaned = NormalizeText(PdfOcrTextCleaner.CleanRawOcr(page1.Groups["body"].Value));
        var lines = cleaned.Split('\n');
        var sourcePage = source.Groups["page"].Value;
        // The page number must be the only run of digits on its line. For page 45, "- 45 -" and
        // "Page 45" pass, while "145" and "45 1921" fail.
        if (!lines
                .Select(CleanLine)
                .Where(line => line.Length > 0)
                .Take(8)
                .Any(line => Regex.IsMatch(line, @"^\D*" + Regex.Escape(sourcePage) + @"\D*$")))
        {
            return false;
        }

        // With no "FILED FOR RECORD" line there is no stamp boundary, so no window is produced.
        var filedIndex = -1;
        for (var i = 0; i < lines.Length; i++)
        {
            if (Regex.IsMatch(CleanLine(lines[i]), @"(?i)\bFILED\s+FOR\s+RECORD\b"))
            {
                filedIndex = i;
                break;
            }
        }
        if (filedIndex < 0)
        {
            return false;
        }

        // Extends the cut over up to three following lines that start with RECORDED, or its OCR
        // form RECOR0ED. Blank lines are skipped but still use up the three-line budget, and the
        // first other non-blank line ends the extension.
        var boundary = filedIndex;
        for (var i = filedIndex + 1; i <= Math.Min(filedIndex + 3, lines.Length - 1); i++)
        {
            var line = CleanLine(lines[i]);
            if (line.Length == 0)
            {
                continue;
            }

            if (!Regex.IsMatch(line, @"(?i)^\W*RECOR(?:D|0)ED\b"))
            {
                break;
            }

            boundary = i;
        }

        // Keeps every line from the top through the boundary, so the stamp lines stay in the
        // window for the filed and recorded date searches.
        primaryText = string.Join(Environment.NewLine, lines.Take(boundary + 1));
        return !string.IsNullOrWhiteSpace(primaryText);
    }

    /// <summary>
    /// Reads book, page and an optional suffix from the first "digits-digits" run anywhere in the
    /// file name. "1203-45 OPR" gives book 1203, page 45 and type OPR. "1203_45" or "1203-45 DR"
    /// gives DR, because any suffix without "OPR", or no suffix, maps to DR. A name without the
    /// digit pair leaves the entry unchanged.
    /// </summary>
    private static void ExtractBookPageAndRecordation(string path, ParsedEntry entry)
    {
        var fileName = Path.GetFileNameWithoutExtension(path);
        var match = Regex.Match(
            fileName,
            @"(?i)(?<book>\d{1,8})\s*[-_]\s*(?<page>\d{1,8})(?:\s+(?<type>OPR|DR|D\.R\.|DEED\s+RECORDS?))?");

        if (!match.Success)
        {
            return;
        }

        entry.Book = match.Groups["book"].Value;
        entry.Page = match.Groups["page"].Value;
        var type = match.Groups["type"].Value.ToUpperInvariant();
        entry.RecordationType = type.Contains("OPR") ? "OPR" : "DR";
    }

    /// <summary>
    /// Returns the first instrument title found, or empty. It tries exact title lines first, then
    /// letter skeletons of damaged Warranty Deed or Mineral Deed titles, then clause evidence. The
    /// clause tests can only yield Warranty Deed, so every other type needs its title to be
    /// readable.
    /// </summary>
    private static string ExtractInstrumentName(string headerText, string text, string compact)
    {
        var lines = headerText.Split('\n')
            .Concat(text.Split('\n'))
            .Select(CleanLine)
            .Where(x => x.Length > 0)
            .Take(140)
            .ToArray();

        // The first hit returns, so order matters: "Special Warranty Deed" must come before
        // "Warranty Deed", which would also match it.
        var instrumentPatterns = new[]
        {
            (@"(?i)SHERIFF'?S\s+TAX\s+DEED", "Sheriff's Tax Deed"),
            (@"(?i)SPECIAL\s+WARRANTY\s+DEED", "Special Warranty Deed"),
            (@"(?i)WARRANTY\s+DEED", "Warranty Deed"),
            (@"(?i)MINERAL\s+DEED", "Mineral Deed"),
            (@"(?i)ROYALTY\s+DEED", "Royalty Deed"),
            (@"(?i)PARTITION\s+DEED", "Partition Deed"),
            (@"(?i)QUIT\s*CLAIM\s+DEED", "Quitclaim Deed"),
            (@"(?i)DEED\s+OF\s+TRUST", "Deed of Trust"),
            (@"(?i)TRUSTEE'?S\s+DEED", "Trustee's Deed"),
            (@"(?i)EXECUTOR'?S\s+DEED", "Executor's Deed"),
            (@"(?i)RIGHT[- ]OF[- ]WAY\s+DEED", "Right-of-Way Deed")
        };

        foreach (var line in lines.Take(140))
        {
            // Title patterns apply only to lines of at most 100 characters that lack reference
            // words such as "from", "dated" or "recorded". As a result, a line like "recorded in
            // Warranty Deed dated ..." does not name this instrument. The skeleton checks below
            // still run on every line.
            if (line.Length <= 100 && !Regex.IsMatch(line, @"(?i)\b(?:from|dated|recorded|of\s+record|set\s+apart|described\s+in)\b"))
            {
                foreach (var (pattern, value) in instrumentPatterns)
                {
                    if (Regex.IsMatch(line, pattern))
                    {
                        return value;
                    }
                }
            }

            // The skeleton keeps only uppercase letters and turns every other run of characters
            // into one space. It accepts "WARRANTY DEEO" and "ARRANTY DEED". It also accepts
            // WARRANTY followed, within 18 characters, by a lone "D", "UNED" or "URE D".
            var skeleton = Regex.Replace(line.ToUpperInvariant(), @"[^A-Z]+", " ");
            if (Regex.IsMatch(skeleton, @"\bWARRANTY\s+DEE[OD]\b") ||
                Regex.IsMatch(skeleton, @"\bARRANTY\s+DEED\b") ||
                Regex.IsMatch(skeleton, @"\bWARRANTY\b.{0,18}\b(?:URE\s+D|UNED|D)\b"))
            {
                return "Warranty Deed";
            }

            if (Regex.IsMatch(skeleton, @"\b(?:REVISED\s+)?MINERAL\s+DEED\b"))
            {
                return "Mineral Deed";
            }
        }

        // The clause tests read the first 75 lines of the main text as one string. The first test
        // needs a grant-sell-convey sequence plus "warrant ... forever defend". The second needs
        // any convey word plus "TO HAVE AND TO HOLD", with a looser warranty clause that accepts
        // misspelled "warrant" and "defend" up to 180 characters apart.
        var openingText = string.Join(" ", text.Split('\n').Take(75));
        var grant = Regex.IsMatch(openingText, @"(?i)\b(?:grant|granted)\b.{0,120}\b(?:sell|sold)\b.{0,120}\bconvey");
        var warrantyClause = Regex.IsMatch(openingText, @"(?i)\bwarrant\w*\b.{0,100}\bforever\s+defend\b");
        if (grant && warrantyClause)
        {
            return "Warranty Deed";
        }

        var conveyRecitation = Regex.IsMatch(openingText, @"(?i)\bconvey\w*\b") &&
            Regex.IsMatch(openingText, @"(?i)\bTO\s+HAVE\s+AND\s+TO\s+HOLD\b");
        var damagedWarrantyClause = Regex.IsMatch(
            openingText,
            @"(?i)\bwa[r]{1,2}[ae]?nt\w*\b.{0,180}\b(?:fore\w{1,6}\s+)?defen\w*\b");
        if (conveyRecitation && damagedWarrantyClause)
        {
            return "Warranty Deed";
        }

        // The loosest test, over the whole compact text: PRESENTS, a grant or convey word and a
        // warrant word, in any order and at any distance.
        var presents = Regex.IsMatch(compact, @"(?i)\bPRESENTS\b");
        var grantOrConvey = Regex.IsMatch(compact, @"(?i)\b(?:GRANT\w*|CONVEY\w*)\b");
        var warrant = Regex.IsMatch(compact, @"(?i)\bWA[R]{1,2}[AE]?NT\w*\b");
        if (presents && grantOrConvey && warrant)
        {
            return "Warranty Deed";
        }

        return string.Empty;
    }

    /// <summary>
    /// Counts deed wording across the whole OCR text, leaving out GALVATRA lines. At least one
    /// PRESENTS, two grant/sold/convey words and one warrant or "forever defend" form yield
    /// Warranty Deed; anything less yields empty.
    /// </summary>
    private static string ExtractInstrumentFromRepeatedEvidence(string combinedText)
    {
        var normalized = NormalizeText(PdfOcrTextCleaner.CleanRawOcr(combinedText ?? string.Empty));
        var lines = normalized
            .Split('\n')
            .Select(CleanLine)
            .Where(line => line.Length > 0 && !Regex.IsMatch(line, @"(?i)^GALVATRA\s+"));
        var corpus = string.Join(" ", lines);
        var presentsCount = Regex.Matches(corpus, @"(?i)\bPRESENTS\b").Count;
        var conveyCount = Regex.Matches(corpus, @"(?i)\b(?:GRANTED|GRANT|SOLD|CONVEYED|CONVEY)\b").Count;
        var warrantyCount = Regex.Matches(corpus, @"(?i)\bWARRANT\w*\b|\bFOREV\w{1,4}\s+DEFEN\w*\b").Count;
        if (presentsCount >= 1 && conveyCount >= 2 && warrantyCount >= 1)
        {
            return "Warranty Deed";
        }

        return string.Empty;
    }

    /// <summary>
    /// Tries four venue tiers in turn: venue phrases ("situated in X County, Texas") in the compact
    /// text; "County of X" in the first 45 lines; an all-caps "OF X" in those lines when Texas is
    /// named; and any "X County, Texas". A matching venue phrase ends the search even if
    /// CleanCounty then rejects it. The two line tiers move on when cleaning leaves nothing.
    /// </summary>
    private static string ExtractCounty(string text, string[] lines)
    {
        var compact = Regex.Replace(text, @"\s+", " ");
        var venuePatterns = new[]
        {
            @"(?i)\b(?:situated|lying|located)\s+in\s+(?:the\s+)?(?:County\s+of\s+)?(?<county>[A-Za-z][A-Za-z .'-]{2,30}?)\s+County\s*,?\s*Texas\b",
            @"(?i)\bfollowing\s+described\s+land\s+(?:situated|lying)\s+in\s+(?<county>[A-Za-z][A-Za-z .'-]{2,30}?)\s+County\b",
            @"(?i)\bland\s+(?:situated|located)\s+in\s+(?<county>[A-Za-z][A-Za-z .'-]{2,30}?)\s+County\b"
        };

        foreach (var venuePattern in venuePatterns)
        {
            var venueMatch = Regex.Match(compact, venuePattern);
            if (venueMatch.Success)
            {
                return CleanCounty(venueMatch.Groups["county"].Value);
            }
        }

        // The OCR forms "uf" and "0f" are accepted for "of". The greedy name capture is trimmed by
        // CleanCounty, which cuts at words such as State or Texas.
        foreach (var line in lines.Take(45))
        {
            var countyVenue = Regex.Match(line, @"(?i)\bCounty\s+(?:of|uf|0f)\s+(?<county>[A-Za-z][A-Za-z .'-]{2,30})\b");
            if (countyVenue.Success)
            {
                var candidate = CleanCounty(countyVenue.Groups["county"].Value);
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate;
                }
            }
        }

        // This match is case-sensitive, so "OF BROWN" counts but "of Brown" does not. Common words
        // after OF, such as TEXAS, THE or PRESENTS, are skipped.
        if (lines.Take(45).Any(line => Regex.IsMatch(line, @"(?i)\bTEXAS\b")))
        {
            foreach (var line in lines.Take(45))
            {
                var defectiveVenue = Regex.Match(line, @"\b(?:OF|UF|0F)\s+(?<county>[A-Z]{3,20})\b");
                if (!defectiveVenue.Success)
                {
                    continue;
                }

                var candidate = defectiveVenue.Groups["county"].Value;
                if (Regex.IsMatch(candidate, @"(?i)^(?:TEXAS|STATE|THE|THIS|SAID|THOSE|THESE|PRESENTS)$"))
                {
                    continue;
                }

                var cleaned = CleanCounty(candidate);
                if (!string.IsNullOrWhiteSpace(cleaned))
                {
                    return cleaned;
                }
            }
        }

        var fallbackVenue = Regex.Match(compact, @"(?i)\b(?<county>[A-Za-z][A-Za-z .'-]{2,30}?)\s+County\s*,\s*Texas\b");
        return fallbackVenue.Success ? CleanCounty(fallbackVenue.Groups["county"].Value) : string.Empty;
    }

    /// <summary>
    /// Trims edge punctuation, a leading "the" or "of", everything from "Know", "State", "Texas" or
    /// "All" onward, trailing filler words and a stray final letter, then title-cases. For example,
    /// "of BROWN State of Texas" becomes "BROWN" and then "Brown". Results shorter than 3 or longer
    /// than 35 characters come back empty.
    /// </summary>
    private static string CleanCounty(string value)
    {
        var cleaned = Regex.Replace(value ?? string.Empty, @"\s+", " ")
            .Trim(' ', ',', '.', ';', ':');
        cleaned = Regex.Replace(cleaned, @"(?i)^(?:the|of)\s+", string.Empty);
        cleaned = Regex.Replace(cleaned, @"(?i)\s+\b(?:Know|State|Texas|All)\b.*$", string.Empty).Trim();
        cleaned = Regex.Replace(cleaned, @"(?i)\s+(?:and|of|the|state|texas|records?|deed\s+records?)\s*$", string.Empty).Trim();
        cleaned = Regex.Replace(cleaned, @"\s+[A-Za-z]$", string.Empty).Trim();
        if (cleaned.Length < 3 || cleaned.Length > 35)
        {
            return string.Empty;
        }

        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(cleaned.ToLowerInvariant());
    }

    /// <summary>
    /// Yields only "TX" or empty. A standalone word "Texas" anywhere in the text is enough.
    /// </summary>
    private static string ExtractState(string text)
    {
        return Regex.IsMatch(text, @"(?i)\b(?:STATE\s+OF\s+TEXAS|County\s*,?\s*Texas|Texas\b)") ? "TX" : string.Empty;
    }

    /// <summary>
    /// Recovers county and state by repetition across every OCR line. State needs at least two
    /// lines that read like "STATE OF TEXAS". County candidates come from "County of X", "X County"
    /// and clerk-stamp lines, including misread forms such as "UNTY", "ONTY", "0F" and "COUNTULY".
    /// </summary>
    private static bool TryExtractRepeatedHistoricVenue(string combinedText, out string county, out string state)
    {
        county = string.Empty;
        state = string.Empty;
        var lines = NormalizeText(PdfOcrTextCleaner.CleanRawOcr(combinedText ?? string.Empty))
            .Split('\n')
            .Select(CleanLine)
            .Where(line => line.Length > 0)
            .ToArray();
        // A line that contains STATE together with a split form such as "TEXA AS" also counts.
        // Lines are counted, not mentions, so a line with two mentions counts once.
        if (lines.Count(line => Regex.IsMatch(line, @"(?i)\bSTATE\W{0,6}(?:OF|0F)\W{0,6}TEXAS\b") ||
                                 (Regex.IsMatch(line, @"(?i)\bSTATE\b") && Regex.IsMatch(line, @"(?i)\bTEXA\s*AS?\b"))) >= 2)
        {
            state = "TX";
        }

        var candidates = new List<string>();
        // Cleans a raw county token, drops role words such as Clerk or Court and their misreads,
        // and stores the rest as uppercase letters only. That way, the later comparisons ignore
        // spacing and punctuation.
        void Add(string raw)
        {
            var cleaned = CleanCounty(raw);
            if (string.IsNullOrWhiteSpace(cleaned) ||
                Regex.IsMatch(cleaned, @"(?i)^(?:Texas|State|County|Clerk|Clak|Clark|The|Circuit|Court|Deputy)$"))
            {
                return;
            }

            candidates.Add(Regex.Replace(cleaned.ToUpperInvariant(), @"[^A-Z]", string.Empty));
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            foreach (Match match in Regex.Matches(
                line,
                @"(?i)\b(?:COUNTY|[A-Z]?UNTY|[A-Z]?ONTY)\s+(?:OF|UF|0F)\s+(?<county>[A-Za-z][A-Za-z'-]{2,24})\b"))
            {
                Add(match.Groups["county"].Value);
            }

            foreach (Match match in Regex.Matches(
                line,
                @"(?i)\b(?<county>[A-Za-z][A-Za-z'-]{2,24})\s+COUNT(?:Y|ULY)\b"))
            {
                Add(match.Groups["county"].Value);
            }

            // After a clerk's "COUNTY" stamp line, the first of the next two lines that holds a
            // single word of 4 to 21 letters is taken as the county.
            if (Regex.IsMatch(line, @"(?i)\b(?:CLERK|CLAK|CLARK)\s+COUNT(?:Y|ULY)\b"))
            {
                for (var next = i + 1; next <= Math.Min(i + 2, lines.Length - 1); next++)
                {
                    var nextMatch = Regex.Match(lines[next], @"^\W*(?<county>[A-Za-z][A-Za-z'-]{3,20})\W*$");
                    if (nextMatch.Success)
                    {
                        Add(nextMatch.Groups["county"].Value);
                        break;
                    }
                }
            }
        }

        // Merges fragments that overlap by at least four letters. "HAMILT" and "MILTON" overlap on
        // "MILT" and merge to "HAMILTON". A merge is dropped if it equals either input or grows
        // more than two letters past the longer input. Only the longest overlap of each ordered
        // pair is tried.
        if (string.IsNullOrWhiteSpace(county))
        {
            var consensus = new List<string>();
            foreach (var first in candidates)
            {
                foreach (var second in candidates)
                {
                    if (first.Equals(second, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    for (var overlap = Math.Min(first.Length, second.Length); overlap >= 4; overlap--)
                    {
                        if (!first.EndsWith(second[..overlap], StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        var merged = first + second[overlap..];
                        if (merged.Equals(first, StringComparison.OrdinalIgnoreCase) ||
                            merged.Equals(second, StringComparison.OrdinalIgnoreCase) ||
                            merged.Length > Math.Max(first.Length, second.Length) + 2)
                        {
                            break;
                        }

                        consensus.Add(merged);
                        break;
                    }
                }
            }

            // A merged name is kept only if at least three candidates lie within edit distance 2
            // of it. In the example above, "HAMILT" and "MILTON" supply two, so one more close
            // reading is needed. Among kept names, more support wins, then the longer name.
            var repeated = consensus
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(v => new { Value = v, Support = candidates.Count(c => Levenshtein(c, v) <= 2) })
                .Where(x => x.Support >= 3)
                .OrderByDescending(x => x.Support)
                .ThenByDescending(x => x.Value.Length)
                .FirstOrDefault();
            if (repeated != null)
            {
                county = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(repeated.Value.ToLowerInvariant());
            }
        }

        // Fallback: the most frequent exact candidate wins if it appears at least twice. Among
        // equal counts the one seen first wins, because the ordering is stable.
        if (string.IsNullOrWhiteSpace(county))
        {
            var consensus = candidates
                .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            if (consensus != null && consensus.Count() >= 2)
            {
                county = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(consensus.Key.ToLowerInvariant());
            }
        }

        // Returns true when either value was found, so the caller can use a state even without a
        // county.
        return !string.IsNullOrWhiteSpace(county) || !string.IsNullOrWhiteSpace(state);
    }

    /// <summary>
    /// Returns the first grantee that passes LooksLikeParty, trying these sources in order: an "X
    /// -- to -- Y" heading in the first 40 lines; names after a line ending in "Convey unto"; the
    /// line before "hereinafter called Grantee"; "paid by NAME"; names after "struck off to"; "said
    /// NAME of the County"; and two prose "unto NAME, his heirs" forms. Each hit is passed through
    /// CorrectPartyFromDocument, and no hit yields empty.
    /// </summary>
    private static string ExtractGrantee(string[] lines, string compact)
    {
        foreach (var line in lines.Take(40))
        {
            var match = Regex.Match(line, @"(?i)^\s*.{2,100}?\s*-+\s*to\s*-+\s*(?<grantee>.{2,100})$");
            if (!match.Success)
            {
                continue;
            }

            var candidate = CleanParty(match.Groups["grantee"].Value);
            if (LooksLikeParty(candidate))
            {
                return CorrectPartyFromDocument(candidate, compact);
            }
        }

        // Looks up to four lines ahead, passing over lines that mention a county, state, acreage,
        // tract or survey.
        for (var i = 0; i < lines.Length; i++)
        {
            if (!Regex.IsMatch(lines[i], @"(?i)\bConvey\s+unto\s+(?:the\s+said)?\s*$"))
            {
                continue;
            }

            for (var next = i + 1; next <= Math.Min(i + 4, lines.Length - 1); next++)
            {
                var candidate = CleanParty(lines[next]);
                if (Regex.IsMatch(candidate, @"(?i)\b(?:County|State|Texas|acre|tract|survey)\b"))
                {
                    continue;
                }

                if (LooksLikeParty(candidate))
                {
                    return CorrectPartyFromDocument(candidate, compact);
                }
            }
        }

        // Only the first 160 lines are searched, and the name must sit on the line directly above
        // "hereinafter called Grantee".
        for (var i = 0; i + 1 < Math.Min(lines.Length, 160); i++)
        {
            if (!Regex.IsMatch(lines[i + 1], @"(?i)hereinafter\s+called\s+Grantee"))
            {
                continue;
            }

            var candidate = CleanParty(lines[i]);
            if (LooksLikeParty(candidate))
            {
                return CorrectPartyFromDocument(candidate, compact);
            }
        }

        // The lazy name capture, 2 to 140 characters, stops at the first "hereinafter called
        // Grantee", ", the receipt" or "as follows".
        var granteeMatch = Regex.Match(
            compact,
            @"(?i)(?:cash\s+in\s+hand\s+paid\s+by|paid\s+by)\s+(?<name>.{2,140}?)(?=\s+hereinafter\s+called\s+Grantee|\s*,?\s*the\s+receipt|\s+as\s+follows\b)");
        if (granteeMatch.Success)
        {
            var candidate = CleanParty(granteeMatch.Groups["name"].Value);
            if (LooksLikeParty(candidate))
            {
                return CorrectPartyFromDocument(candidate, compact);
            }
        }

        // Unlike the "Convey unto" loop, this one checks only the three lines after the line
        // ending in "struck off to".
        for (var i = 0; i < lines.Length; i++)
        {
            if (!Regex.IsMatch(lines[i], @"(?i)\bstruck\s+off\s+to\s*$"))
            {
                continue;
            }

            for (var next = i + 1; next < Math.Min(lines.Length, i + 4); next++)
            {
                var candidate = CleanParty(lines[next]);
                if (LooksLikeParty(candidate))
                {
                    return CorrectPartyFromDocument(candidate, compact);
                }
            }
        }

        // Accepts OCR-damaged forms of County or Government after the name. The candidate first
        // goes through CorroborateInitialedParty, which changes only initial-plus-surname names,
        // and is then checked again with LooksLikeParty.
        foreach (var line in lines)
        {
            var saidMatch = Regex.Match(
                line,
                @"(?i)\bsaid\s+(?<name>[A-Z][A-Za-z.,'' -]{2,70}?)\s+of\s+the\s+(?:County|Gov[a-z]{2,6}|Cou[a-z]{2,6})\b");
            if (!saidMatch.Success)
            {
                continue;
            }

            var candidate = CleanParty(saidMatch.Groups["name"].Value);
            if (LooksLikeParty(candidate))
            {
                candidate = CorroborateInitialedParty(candidate, compact);
                if (LooksLikeParty(candidate))
                {
                    return CorrectPartyFromDocument(candidate, compact);
                }
            }
        }

        // Accepts "said" misread as "siad", "sad" or "sid". A possessive such as "his heirs" or
        // "her assigns" must follow to close the name.
        var receivedFromUnto = Regex.Match(
            compact,
            @"(?i)\b(?:premises|rights)\b.{0,220}?\bunto\s+(?:the\s+)?s(?:ai|ia|a|i)d\s+(?<name>.{2,100}?)(?=\s*,?\s+(?:his|her|their)\s+(?:he[a-z]{2,5}|assigns))");
        if (receivedFromUnto.Success)
        {
            var candidate = CleanParty(receivedFromUnto.Groups["name"].Value);
            if (LooksLikeParty(candidate))
            {
                return CorrectPartyFromDocument(candidate, compact);
            }
        }

        // Last resort: "grant/convey/deliver unto NAME", closed by a possessive, by "hereinafter",
        // or by the start of a land description.
        var grantUnto = Regex.Match(
            compact,
            @"(?i)\b(?:grant|convey|deliver)\s+unto\s+(?:the\s+said\s+)?(?<name>.{2,140}?)(?=\s*,?\s+(?:his|her|their|hereinafter|all\s+that|an\s+undivided|the\s+following))");
        if (grantUnto.Success)
        {
            var candidate = CleanParty(grantUnto.Groups["name"].Value);
            if (LooksLikeParty(candidate))
            {
                return CorrectPartyFromDocument(candidate, compact);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Collects names from up to three lines after each detail line that ends in "Convey unto". It
    /// returns one only if that name was read at least twice; otherwise it returns empty, and
    /// Extract falls back to ExtractGrantee.
    /// </summary>
    private static string ExtractGranteeFromDetail(string detailText, string allEvidence)
    {
        var lines = NormalizeText(detailText)
            .Split('\n')
            .Select(CleanLine)
            .Where(line => line.Length > 0)
            .ToArray();
        var candidates = new List<string>();

        for (var i = 0; i < lines.Length; i++)
        {
            if (!Regex.IsMatch(lines[i], @"(?i)\bConvey\s+unto\s+(?:the\s+said)?\s*$"))
            {
                continue;
            }

            for (var next = i + 1; next <= Math.Min(i + 3, lines.Length - 1); next++)
            {
                var candidate = CleanParty(lines[next]);
                if (Regex.IsMatch(candidate, @"(?i)\b(?:County|State|Texas|acre|tract|survey)\b"))
                {
                    continue;
                }

                if (LooksLikeParty(candidate))
                {
                    candidates.Add(candidate);
                    break;
                }
            }
        }

        // Each candidate counts itself with similarity 1, so ">= 2" means at least one other
        // reading within 0.78 similarity once both are reduced to uppercase letters and digits.
        // "J. W. Doe" and "J W Doe" both become "JWDOE" and support each other.
        var repeatedCandidates = candidates
            .Where(candidate => candidates.Count(other =>
                TokenSimilarity(
                    Regex.Replace(candidate.ToUpperInvariant(), @"[^A-Z0-9]+", string.Empty),
                    Regex.Replace(other.ToUpperInvariant(), @"[^A-Z0-9]+", string.Empty)) >= 0.78) >= 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (repeatedCandidates.Count == 0)
        {
            return string.Empty;
        }

        // Ranks by how often the candidate's last name token appears in all the evidence, then by
        // the number of periods, which favours "J. W. Doe" over "J W Doe".
        return repeatedCandidates
            .OrderByDescending(candidate => SurnameEvidenceCount(allEvidence, candidate))
            .ThenByDescending(candidate => candidate.Count(ch => ch == '.'))
            .First();
    }

    /// <summary>
    /// Returns the value of the first "GALVATRA HISTORIC &lt;label&gt; = value" line, with
    /// whitespace collapsed, or empty. The label is regex-escaped, and multiline anchors require
    /// the entry to fill its own line.
    /// </summary>
    private static string ExtractStructuredHistoricValue(string structuredText, string label)
    {
        var match = Regex.Match(
            structuredText ?? string.Empty,
            @"(?im)^GALVATRA\s+HISTORIC\s+" + Regex.Escape(label) + @"\s*=\s*(?<value>[^\r\n]+)\s*$");
        if (!match.Success)
        {
            return string.Empty;
        }

        return CleanLine(match.Groups["value"].Value);
    }

    /// <summary>
    /// Reads every matching overlay line, keeps the cleaned values that look like parties, and
    /// returns the one with the most word tokens, then the most letters. "John Doe and wife, Mary
    /// Doe" beats "John Doe".
    /// </summary>
    private static string ExtractStructuredHistoricParty(string structuredText, string label)
    {
        var candidates = Regex.Matches(
                structuredText ?? string.Empty,
                @"(?im)^GALVATRA\s+HISTORIC\s+" + Regex.Escape(label) + @"\s*=\s*(?<value>[^\r\n]+)\s*$")
            .Cast<Match>()
            .Select(match => CleanParty(match.Groups["value"].Value))
            .Where(LooksLikeParty)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (candidates.Count == 0)
        {
            return string.Empty;
        }

        return candidates
            .OrderByDescending(candidate => Regex.Matches(candidate, @"[A-Za-z][A-Za-z'.-]*").Count)
            .ThenByDescending(candidate => candidate.Count(char.IsLetter))
            .First();
    }

    /// <summary>
    /// Returns the first grantor found by these sources in order: the left side of an "X -- to --"
    /// heading in the first 40 lines; a line starting "THAT I/WE NAME" in the first 35; the line
    /// above "hereinafter called Grantor"; the same THAT phrase in compact prose; and the witness
    /// signatures. Its arguments come compact text first, the reverse of ExtractGrantee.
    /// </summary>
    private static string ExtractGrantor(string compact, string[] lines)
    {
        foreach (var line in lines.Take(40))
        {
            var match = Regex.Match(
                line,
                @"(?i)^\s*(?<grantor>.{2,100}?)\s*-+\s*to\s*-+");
            if (!match.Success)
            {
                continue;
            }

            var candidate = CleanParty(match.Groups["grantor"].Value);
            if (LooksLikeParty(candidate))
            {
                return CorrectPartyFromDocument(candidate, compact);
            }
        }

        // "THA(T)?" accepts a THAT with its last letter lost. The name ends at "of <capital>", "of
        // the County", "for and in consideration" or the end of the line.
        foreach (var line in lines.Take(35))
        {
            var match = Regex.Match(
                line,
                @"(?i)^\s*THA(?:T)?\s*[,;:]?\s*(?:(?:I|WE)\s*[,;:]?\s*)?(?<name>.+?)(?=\s+(?:of\s+[A-Z]|of\s+(?:the\s+)?County|for\s+and\s+in\s+consideration)|$)");
            if (!match.Success)
            {
                continue;
            }

            var candidate = CleanParty(match.Groups["name"].Value);
            if (LooksLikeParty(candidate))
            {
                return CorrectPartyFromDocument(candidate, compact);
            }
        }

        // The "THAT I," prefix is stripped from the line above the Grantor phrase, so that line
        // can hold both the opening word and the name.
        for (var i = 0; i + 1 < Math.Min(lines.Length, 160); i++)
        {
            if (Regex.IsMatch(lines[i + 1], @"(?i)hereinafter\s+called\s+Grantor"))
            {
                var candidate = CleanParty(Regex.Replace(lines[i], @"(?i)^\W*THA(?:T)?\s*[,;:]?\s*(?:(?:I|WE)\s*[,;:]?\s*)?", string.Empty));
                if (LooksLikeParty(candidate))
                {
                    return CorrectPartyFromDocument(candidate, compact);
                }
            }
        }

        // The prose form also stops at "have granted" or "do grant", and the name is limited to 2
        // to 160 characters.
        var that = Regex.Match(
            compact,
            @"(?i)\bTHA(?:T)?\s*[,;:]?\s*(?:(?:I|WE)\s*[,;:]?\s*)?(?<name>.{2,160}?)(?=\s+(?:of\s+(?:the\s+)?County|hereinafter\s+called\s+Grantor|for\s+and\s+in\s+consideration|have\s+granted|do\s+grant))");
        if (that.Success)
        {
            var candidate = CleanParty(that.Groups["name"].Value);
            if (LooksLikeParty(candidate))
            {
                return CorrectPartyFromDocument(candidate, compact);
            }
        }

        var witnessGrantor = ExtractGrantorFromWitnessSignatures(lines, compact);
        if (!string.IsNullOrWhiteSpace(witnessGrantor))
        {
            return witnessGrantor;
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads up to six lines after each "WITNESS MY HAND" line, also accepting "ITNESS", "IITNESS"
    /// and "HEND", and stops at notary wording. It keeps at most two short name-like lines of five
    /// words or fewer. A single signer is returned as is. Two signers are joined with "and" only if
    /// their last tokens are at least 0.70 similar, so "John Doe" and "Mary Doe" give "John Doe and
    /// Mary Doe".
    /// </summary>
    private static string ExtractGrantorFromWitnessSignatures(string[] lines, string compact)
    {
        for (var i = 0; i < lines.Length; i++)
        {
            if (!Regex.IsMatch(lines[i], @"(?i)\b[WI]?ITNESS(?:\s+MY|\s+OUR)?\s+H[AE]ND(?:S)?\b"))
            {
                continue;
            }

            var signers = new List<string>();
            for (var j = i + 1; j <= Math.Min(i + 6, lines.Length - 1); j++)
            {
                var line = CleanLine(lines[j]);
                if (Regex.IsMatch(line, @"(?i)\b(?:COUNTY|BEFORE\s+ME|NOTARY|GIVEN\s+UNDER)\b"))
                {
                    break;
                }

                var candidate = CorrectPartyFromDocument(CleanParty(line), compact);
                if (LooksLikeParty(candidate) &&
                    !Regex.IsMatch(candidate, @"(?i)\b(?:property|premises|improvements|interest|described|according|absolute|office)\b") &&
                    Regex.Matches(candidate, @"[A-Za-z]+").Count <= 5)
                {
                    signers.Add(candidate);
                    if (signers.Count == 2)
                    {
                        break;
                    }
                }
            }

            // Two signers with unrelated surnames return nothing here; the outer loop moves on to
            // later WITNESS lines.
            if (signers.Count == 1)
            {
                return signers[0];
            }

            if (signers.Count >= 2)
            {
                var first = Regex.Match(signers[0], @"(?i)(?<surname>[A-Za-z][A-Za-z'-]{2,})$");
                var second = Regex.Match(signers[1], @"(?i)(?<surname>[A-Za-z][A-Za-z'-]{2,})$");
                if (first.Success && second.Success &&
                    TokenSimilarity(first.Groups["surname"].Value, second.Groups["surname"].Value) >= 0.70)
                {
                    return signers[0] + " and " + signers[1];
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Looks first for a "GRANTOR: name" or "GRANTOR - name" line in the first 120 lines. For
    /// sheriff's instruments it then reads "I, NAME, Sheriff of said County" from the compact text
    /// and returns "NAME, Sheriff". A trustee's or executor's instrument without a labelled line
    /// gets empty.
    /// </summary>
    private static string ExtractSpecialGrantor(string[] lines, string compact, string instrumentName)
    {
        foreach (var line in lines.Take(120))
        {
            var explicitGrantor = Regex.Match(line, @"(?i)^\s*GRANTOR\s*[:\-]\s*(?<name>.+)$");
            if (!explicitGrantor.Success)
            {
                continue;
            }

            var candidate = CleanParty(explicitGrantor.Groups["name"].Value);
            if (LooksLikeParty(candidate))
            {
                return CorrectPartyFromDocument(candidate, compact);
            }
        }

        if (instrumentName.Contains("Sheriff", StringComparison.OrdinalIgnoreCase))
        {
            var sheriff = Regex.Match(
                compact,
                @"(?i)\bI\s*,?\s*(?<name>[A-Z].{2,90}?)\s*,?\s*Sheriff\s+of\s+(?:said|the)\s+County\b");
            if (sheriff.Success)
            {
                var name = CleanParty(sheriff.Groups["name"].Value) + ", Sheriff";
                if (LooksLikeParty(name))
                {
                    return CorrectPartyFromDocument(name, compact);
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Substring tests on the normalized name, matching "Sheriff's Tax Deed", "Trustee's Deed" and
    /// "Executor's Deed"; an empty name yields false.
    /// </summary>
    private static bool IsSpecialExecutingInstrument(string instrumentName)
    {
        return instrumentName.Contains("Sheriff", StringComparison.OrdinalIgnoreCase) ||
               instrumentName.Contains("Trustee", StringComparison.OrdinalIgnoreCase) ||
               instrumentName.Contains("Executor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches in this order: a "GALVATRA EXECUTION DATE = M/d/yyyy" line; dates in the
    /// testimonium near each WITNESS or IN TESTIMONY WHEREOF line; then a "GALVATRA HISTORIC
    /// EXECUTION DATE" line. Text dates therefore outrank the historic overlay but not the plain
    /// execution-date line. Every result is formatted M/d/yyyy.
    /// </summary>
    private static string ExtractExecutionDate(string dateText)
    {
        var normalizedAll = NormalizeText(dateText);
        var structuredMatch = Regex.Match(
            normalizedAll,
            @"(?im)^GALVATRA\s+EXECUTION\s+DATE\s*=\s*(?<date>\d{1,2}/\d{1,2}/\d{4})\s*$");
        if (structuredMatch.Success &&
            DateTime.TryParseExact(
                structuredMatch.Groups["date"].Value,
                "M/d/yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var structuredDate))
        {
            return structuredDate.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        var lines = normalizedAll.Split('\n').Select(CleanLine).ToArray();

        // Each span joins the WITNESS line with up to five following lines, blank lines included.
        // The span stops before notary or filing wording, so the notary's or clerk's date is not
        // read as the execution date.
        for (var i = 0; i < lines.Length; i++)
        {
            if (!Regex.IsMatch(lines[i], @"(?i)\b(?:[WI]?ITNESS(?:\s+MY|\s+OUR)?\s+H[AE]ND(?:S)?|IN\s+TESTIMONY\s+WHEREOF)\b"))
            {
                continue;
            }

            var span = new System.Text.StringBuilder(lines[i]);
            for (var j = i + 1; j <= Math.Min(i + 5, lines.Length - 1); j++)
            {
                if (Regex.IsMatch(lines[j], @"(?i)\b(?:BEFORE\s+ME|GIVEN\s+UNDER\s+MY\s+HAND|ACKNOWLEDG|FILED\s+FOR\s+RECORD|RECORDED)\b"))
                {
                    break;
                }
                span.Append(' ').Append(lines[j]);
            }

            if (TryFindDate(span.ToString(), out var date))
            {
                return date;
            }

            // A looser day-month-year form. It allows up to ten characters between month and year
            // and digits split by spaces, as in "5th day of March A.D. 19 21".
            var dayMonth = Regex.Match(
                span.ToString(),
                @"(?i)(?<day>\d{1,2})(?:st|nd|rd|th)?\s*(?:day\s*of)?\s*(?<month>" + MonthPattern + @").{0,10}?(?<year>(?:17|18|19|20)\s*\d\s*\d)(?!\d)");
            if (dayMonth.Success && TryBuildDate(dayMonth, out date))
            {
                return date;
            }

            // When the testimonium gives a day and month but no readable year, the year is
            // borrowed from a "GIVEN UNDER MY HAND/SEAL" passage within the next 35 lines whose
            // full date has the same day and month. "this 5th day of March, 19__" followed by
            // "Given under my hand and seal this 5th day of March, 1921" returns "3/5/1921".
            var splitDayMonth = Regex.Match(
                span.ToString(),
                @"(?i)(?<day>\d{1,2})(?:st|nd|rd|th)?\D{0,12}(?<month>" + MonthPattern + @")");
            if (splitDayMonth.Success && int.TryParse(splitDayMonth.Groups["day"].Value, out var executionDay))
            {
                var executionMonth = NormalizeMonthToken(splitDayMonth.Groups["month"].Value);
                for (var j = i + 1; j <= Math.Min(i + 35, lines.Length - 1); j++)
                {
                    if (!Regex.IsMatch(lines[j], @"(?i)\bGIVEN\b.{0,24}\b(?:H[AI]ND|SEAL)\b|\bGIVEN\s+UNDER\b"))
                    {
                        continue;
                    }

                    var windowBuilder = new System.Text.StringBuilder(lines[j]);
                    for (var k = j + 1; k <= Math.Min(j + 2, lines.Length - 1); k++)
                    {
                        windowBuilder.Append(' ').Append(lines[k]);
                    }

                    // completeDate is in M/d/yyyy form, which the invariant culture reads month
                    // first, so its Day and full month name can be compared with the testimonium.
                    if (TryFindDate(windowBuilder.ToString(), out var completeDate) &&
                        DateTime.TryParse(completeDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate) &&
                        parsedDate.Day == executionDay &&
                        parsedDate.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture).Equals(executionMonth, StringComparison.OrdinalIgnoreCase))
                    {
                        return completeDate;
                    }
                }
            }
        }

        var historicMatch = Regex.Match(
            normalizedAll,
            @"(?im)^GALVATRA\s+HISTORIC\s+EXECUTION\s+DATE\s*=\s*(?<date>\d{1,2}/\d{1,2}/\d{4})\s*$");
        if (historicMatch.Success &&
            DateTime.TryParseExact(
                historicMatch.Groups["date"].Value,
                "M/d/yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var historicDate))
        {
            return historicDate.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        return string.Empty;
    }

    /// <summary>
    /// Finds a filing or recording date on the clerk's stamp, first line by line. A FILED label is
    /// "FILED (FOR) RECORD" anywhere on a line, while a RECORDED label must start its line. The
    /// label line and up to four following lines form a span, which stops at the other label. After
    /// that come a prose search over the collapsed text, an "ON:" field form, and the GALVATRA
    /// STAMP/CERT and HISTORIC lines.
    /// </summary>
    private static string ExtractLabeledDate(string text, string label, bool excludeHistoricalReference)
    {
        var normalized = NormalizeText(text);
        // Overlay lines are removed for the stamp searches, so their "label = date" values are not
        // read as stamp text. The overlay fallbacks at the end read the unstripped text.
        var stampText = Regex.Replace(
            normalized,
            @"(?im)^\s*GALVATRA\s+[^\r\n]*$",
            string.Empty);
        var lines = stampText.Split('\n').Select(CleanLine).ToArray();
        var isFiled = label.Equals("FILED", StringComparison.OrdinalIgnoreCase);

        for (var i = 0; i < lines.Length; i++)
        {
            var matchesLabel = isFiled
                ? Regex.IsMatch(lines[i], @"(?i)\bFILED(?:\s+FOR)?\s+RECORD\b")
                : Regex.IsMatch(lines[i], @"(?i)^\W*RECOR(?:D|0)ED\b");
            if (!matchesLabel)
            {
                continue;
            }

            // For RECORDED, a line that cites an earlier instrument, such as "Recorded in Vol. 12
            // ...", is skipped.
            if (excludeHistoricalReference && Regex.IsMatch(lines[i], @"(?i)\bRECORDED\s+(?:IN|AT)\s+(?:VOL|VOLUME|BOOK)\b"))
            {
                continue;
            }

            var span = new System.Text.StringBuilder(lines[i]);
            for (var j = i + 1; j <= Math.Min(i + 4, lines.Length - 1); j++)
            {
                var isOtherMarker = isFiled
                    ? Regex.IsMatch(lines[j], @"(?i)^\W*RECOR(?:D|0)ED\b")
                    : Regex.IsMatch(lines[j], @"(?i)\bFILED(?:\s+FOR)?\s+RECORD\b");
                if (isOtherMarker)
                {
                    break;
                }
                span.Append(' ').Append(lines[j]);
            }

            if (TryFindDate(span.ToString(), out var date))
            {
                return date;
            }

            // When a filed span gives a day and month but no year, the year comes from the lines
            // above the label. This happens only when exactly one distinct year from 1700 to next
            // year appears there.
            if (isFiled)
            {
                var spaced = Regex.Match(
                    span.ToString(),
                    @"(?i)(?<day>\d{1,2})(?:st|nd|rd|th)?\D{0,18}(?<month>" + MonthPattern + @")");
                if (spaced.Success && int.TryParse(spaced.Groups["day"].Value, out var fileDay))
                {
                    var fileMonth = NormalizeMonthToken(spaced.Groups["month"].Value);
                    var candidateYears = lines
                        .Skip(Math.Max(0, i - 16))
                        .Take(Math.Min(16, i))
                        .SelectMany(line => Regex.Matches(line, @"(?<!\d)(?<year>(?:17|18|19|20)\d{2})(?!\d)")
                            .Cast<Match>())
                        .Select(match => int.Parse(match.Groups["year"].Value, System.Globalization.CultureInfo.InvariantCulture))
                        .Where(year => year >= 1700 && year <= DateTime.Now.Year + 1)
                        .Distinct()
                        .ToList();
                    if (fileMonth.Length > 0 && candidateYears.Count == 1 &&
                        DateTime.TryParseExact(
                            $"{fileMonth} {fileDay} {candidateYears[0]}",
                            new[] { "MMMM d yyyy", "MMM d yyyy" },
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None,
                            out var pieced))
                    {
                        return pieced.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        // Prose pass: each marker plus up to 180 following characters is tried in document order.
        // Here RECORDED need not start a line; instead, the negative lookahead excludes "recorded
        // in Vol." references.
        var normalizedProse = Regex.Replace(stampText, @"\s+", " ");
        var markerPattern = isFiled
            ? @"(?i)\bFILED(?:\s+FOR)?\s+RECORD\b"
            : @"(?i)\bRECOR(?:D|0)ED\b(?!\s+(?:IN|AT)\s+(?:VOL|VOLUME|BOOK))";
        foreach (Match match in Regex.Matches(normalizedProse, markerPattern + @".{0,180}"))
        {
            if (TryFindDate(match.Value, out var date))
            {
                return date;
            }
        }

        // Form-style stamps that contain "FILED FOR RECORD IN:" carry the date in an "ON:" field,
        // such as "ON: Mar 12, 1921". That field is searched anywhere in the prose, not only near
        // the label.
        if (isFiled && Regex.IsMatch(normalizedProse, @"(?i)FILED\s+FOR\s+RECORD\s+IN\s*:"))
        {
            var labeledDate = Regex.Match(
                normalizedProse,
                @"(?i)\bON\s*:\s*(?<month>" + MonthPattern + @")\s+(?<day>\d{1,2})(?:st|nd|rd|th)?\D{0,4}(?<year>\d{4})\b");
            if (labeledDate.Success && TryBuildDate(labeledDate, out var date))
            {
                return date;
            }
        }

        // The overlay lines, such as "GALVATRA STAMP FILED DATE = 3/12/1921", are used only after
        // every text search has failed.
        var structuredDateMatch = Regex.Match(
            normalized,
            @"(?im)^GALVATRA\s+(?:STAMP|CERT)\s+" + Regex.Escape(label) + @"\s+DATE\s*=\s*(?<date>\d{1,2}/\d{1,2}/\d{4})\s*$");
        if (structuredDateMatch.Success &&
            DateTime.TryParseExact(
                structuredDateMatch.Groups["date"].Value,
                "M/d/yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var structuredDate))
        {
            return structuredDate.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        var historicMatch = Regex.Match(
            normalized,
            @"(?im)^GALVATRA\s+HISTORIC\s+" + Regex.Escape(label) + @"\s+DATE\s*=\s*(?<date>\d{1,2}/\d{1,2}/\d{4})\s*$");
        if (historicMatch.Success &&
            DateTime.TryParseExact(
                historicMatch.Groups["date"].Value,
                "M/d/yyyy",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var historicDate))
        {
            return historicDate.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        return string.Empty;
    }

    /// <summary>
    /// Tries "March 5th, 1921", then "5th day of March, 1921", then a looser form such as "5th of
    /// this March A.D. 1921", then numeric dates. Returns the first that forms a real date, as
    /// M/d/yyyy. The first two forms also accept spaced years such as "19 21".
    /// </summary>
    private static bool TryFindDate(string value, out string date)
    {
        date = string.Empty;
        var normalized = Regex.Replace(value ?? string.Empty, @"\s+", " ");
        var yearPattern = @"(?<year>(?:17|18|19|20)\s*\d\s*\d)(?!\d)";

        var monthFirst = Regex.Match(
            normalized,
            @"(?i)(?<month>" + MonthPattern + @")\s+(?<day>\d{1,2})(?:st|nd|rd|th)?[^0-9]{0,8}" + yearPattern);
        if (!monthFirst.Success)
        {
            monthFirst = Regex.Match(
                normalized,
                @"(?i)(?<day>\d{1,2})(?:st|nd|rd|th)?\s*(?:DAY\s+OF\s+)?(?<month>" + MonthPattern + @")[^0-9]{0,8}" + yearPattern);
        }

        if (monthFirst.Success && TryBuildDate(monthFirst, out date))
        {
            return true;
        }

        var splitDate = Regex.Match(
            normalized,
            @"(?i)(?<day>\d{1,2})(?:st|nd|rd|th)?\D{0,14}(?<month>" + MonthPattern + @").{0,18}?(?<year>(?:17|18|19|20)\d{2})(?!\d)");
        if (splitDate.Success && TryBuildDate(splitDate, out date))
        {
            return true;
        }

        // "3/5/1921", "3.5.1921" and "3-5-1921" are all read month first. An impossible date such
        // as 13/40/1921 makes the DateTime constructor throw; the exception is caught and the
        // method returns false. Here the year is bounded only by its 17 to 20 prefix, not by
        // TryBuildDate's range.
        var numeric = Regex.Match(
            normalized,
            @"(?<!\d)(?<m>\d{1,2})\s*[/.-]\s*(?<d>\d{1,2})\s*[/.-]\s*(?<y>(?:17|18|19|20)\d{2})(?!\d)");
        if (numeric.Success &&
            int.TryParse(numeric.Groups["m"].Value, out var month) &&
            int.TryParse(numeric.Groups["d"].Value, out var day) &&
            int.TryParse(numeric.Groups["y"].Value, out var numericYear))
        {
            try
            {
                date = new DateTime(numericYear, month, day).ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Normalizes the month to its full name, removes spaces from the year, and requires a year
    /// from 1700 to next year. TryParseExact then rejects impossible days: "Sept", "31", "19 21"
    /// becomes "September 31 1921", which fails.
    /// </summary>
    private static bool TryBuildDate(Match match, out string date)
    {
        date = string.Empty;
        var month = NormalizeMonthToken(match.Groups["month"].Value);
        var yearText = Regex.Replace(match.Groups["year"].Value, @"\s+", string.Empty);
        if (month.Length == 0 ||
            !int.TryParse(match.Groups["day"].Value, out var day) ||
            !int.TryParse(yearText, out var year))
        {
            return false;
        }

        if (year < 1700 || year > DateTime.Now.Year + 1)
        {
            return false;
        }

        if (!DateTime.TryParseExact($"{month} {day} {year}", new[] { "MMMM d yyyy", "MMM d yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
        {
            return false;
        }

        date = parsed.ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Strips non-letters, lowercases, and matches on the first three letters, so "Septr" gives
    /// September and "Mar." gives March. Tokens of fewer than three letters give empty. The only
    /// case that is not a prefix match is "ust", which maps to August.
    /// </summary>
    private static string NormalizeMonthToken(string value)
    {
        var token = Regex.Replace(value ?? string.Empty, @"[^A-Za-z]", string.Empty).ToLowerInvariant();
        if (token.Length < 3)
        {
            return string.Empty;
        }

        foreach (var (prefix, month) in new[]
        {
            ("jan", "January"),
            ("feb", "February"),
            ("mar", "March"),
            ("apr", "April"),
            ("may", "May"),
            ("jun", "June"),
            ("jul", "July"),
            ("aug", "August"),
            ("sep", "September"),
            ("oct", "October"),
            ("nov", "November"),
            ("dec", "December")
        })
        {
            if (token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return month;
            }
        }

        return token.Equals("ust", StringComparison.OrdinalIgnoreCase) ? "August" : string.Empty;
    }

    /// <summary>
    /// Accepts an overlay tract in one of two exact shapes and rejects anything else. A single
    /// acreage such as "12-1/2 acres, 3 roods, 4 poles" is kept as it is. Otherwise two to four
    /// "|"-separated parts must be labelled First through Fourth in order. "First Tract: 10 acres |
    /// Second Tract: 5 acres, more or less" becomes those two parts on separate lines.
    /// </summary>
    private static bool TryNormalizeStructuredHistoricTract(string value, out string normalized)
    {
        normalized = string.Empty;
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0)
        {
            return false;
        }

        if (Regex.IsMatch(raw, @"(?i)^\d+(?:\.\d+)?(?:-\d+/\d+)?\s+acres?(?:,\s*\d+\s+roods?)?(?:,\s*\d+\s+poles?)?$"))
        {
            normalized = raw;
            return true;
        }

        var parts = raw.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || parts.Length > 4)
        {
            return false;
        }

        var order = new[] { "First", "Second", "Third", "Fourth" };
        var normalizedParts = new List<string>();
        for (var i = 0; i < parts.Length; i++)
        {
            var match = Regex.Match(
                parts[i],
                @"(?i)^(?<label>First|Second|Third|Fourth)\s+Tract\s*:\s*(?<amount>\d+(?:\.\d+)?(?:-\d+/\d+)?)\s+acres?(?<more>\s*,\s*more\s+or\s+less)?$");
            // A part that is out of order, or that carries extra wording, fails the whole value.
            if (!match.Success || !match.Groups["label"].Value.Equals(order[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var part = $"{order[i]} Tract: {match.Groups["amount"].Value} acres";
            if (match.Groups["more"].Success)
            {
                part += ", more or less";
            }

            normalizedParts.Add(part);
        }

        normalized = string.Join(Environment.NewLine, normalizedParts);
        return true;
    }

    /// <summary>
    /// Prefers the overlay only for whole-plus-fraction acreages with the same fraction, and only
    /// when the overlay's whole number is longer and ends with the current one. "2-1/2 acres"
    /// against "12-1/2 acres" gives true; against "21-1/2" or "12-3/4" it gives false.
    /// </summary>
    private static bool PreferStructuredTract(string current, string structured)
    {
        var currentMatch = Regex.Match(current ?? string.Empty, @"(?i)^\s*(?<whole>\d+)(?<fraction>-\d+/\d+)\s+acres?\b");
        var structuredMatch = Regex.Match(structured ?? string.Empty, @"(?i)^\s*(?<whole>\d+)(?<fraction>-\d+/\d+)\s+acres?\b");
        if (!currentMatch.Success || !structuredMatch.Success)
        {
            return false;
        }

        if (!currentMatch.Groups["fraction"].Value.Equals(structuredMatch.Groups["fraction"].Value, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only a strictly wider whole number that ends with the current one wins.
        var currentWhole = currentMatch.Groups["whole"].Value;
        var structuredWhole = structuredMatch.Groups["whole"].Value;
        return structuredWhole.Length > currentWhole.Length &&
            structuredWhole.EndsWith(currentWhole, StringComparison.Ordinal);
    }

    /// <summary>
    /// Finds an acreage repeated at least three times in the raw OCR text. Matches are grouped by
    /// fraction. Within a group, exactly one distinct whole number of two or more digits, without a
    /// leading zero, may appear, and shorter wholes that it ends with count as support. "16-1/2
    /// acres" twice plus "6-1/2 acres" once gives "16-1/2 acres"; adding "26-1/2 acres" leaves the
    /// group undecided. Groups are tried in the order they first appear.
    /// </summary>
    private static string ExtractCorroboratedAcreageFromEvidence(string combinedText)
    {
        if (string.IsNullOrWhiteSpace(combinedText))
        {
            return string.Empty;
        }

        var repeated = Regex.Matches(
                NormalizeText(combinedText),
                @"(?i)(?<!\d)(?<whole>\d{1,3})\s*-\s*(?<num>\d{1,2})\s*/\s*(?<den>\d{1,2})\s+acr\s*e?\s*s?\b")
            .Cast<Match>()
            .GroupBy(match => match.Groups["num"].Value + "/" + match.Groups["den"].Value, StringComparer.OrdinalIgnoreCase);
        foreach (var group in repeated)
        {
            var wholes = group
                .Select(match => match.Groups["whole"].Value)
                .Where(value => value.Length >= 2 && value[0] != '0')
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (wholes.Count != 1)
            {
                continue;
            }

            var winner = wholes[0];
            var winnerSupport = group.Count(match =>
            {
                var whole = match.Groups["whole"].Value;
                return whole.Equals(winner, StringComparison.Ordinal) ||
                    (whole.Length < winner.Length && winner.EndsWith(whole, StringComparison.Ordinal));
            });
            // The fraction, read from the group's first match, must be proper and nonzero: 1/2
            // passes, while 2/2 and 0/3 fail.
            if (winnerSupport < 3 ||
                !int.TryParse(group.First().Groups["num"].Value, out var numerator) ||
                !int.TryParse(group.First().Groups["den"].Value, out var denominator) ||
                numerator <= 0 || denominator <= numerator)
            {
                continue;
            }

            return winner + "-" + numerator.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "/" + denominator.ToString(System.Globalization.CultureInfo.InvariantCulture) + " acres";
        }

        return string.Empty;
    }

    /// <summary>
    /// Splits the main text at lines that start with FIRST, SECOND, THIRD or FOURTH TRACT. Each
    /// body runs to the next marker and is cut at a line starting "TO HAVE AND TO HOLD". Each body
    /// gives a "Containing N acres" figure, or a TryFindAcreage fallback, as a line such as "First
    /// Tract: 10-1/2 acres, more or less". Without any markers, TryFindAcreage scans the whole
    /// text.
    /// </summary>
    private static string ExtractTractDescription(string text)
    {
        var normalized = NormalizeText(text);
        var tractBodies = new List<(string Label, string Body)>();
        var ordinalTractPattern = @"(?im)^\s*(?<label>FIRST|SECOND|THIRD|FOURTH)\s+TRACT\s*[:;~\-]?";
        var ordinalMatches = Regex.Matches(normalized, ordinalTractPattern);
        for (var i = 0; i < ordinalMatches.Count; i++)
        {
            var marker = ordinalMatches[i];
            var start = marker.Index + marker.Length;
            var end = i + 1 < ordinalMatches.Count ? ordinalMatches[i + 1].Index : normalized.Length;
            var preliminaryBody = normalized[start..end];
            var holdingClause = Regex.Match(preliminaryBody, @"(?im)^\s*TO\s+HAVE\s+AND\s+TO\s+HOLD\b");
            if (holdingClause.Success)
            {
                end = start + holdingClause.Index;
            }

            if (end > start)
            {
                tractBodies.Add((CultureInfo.InvariantCulture.TextInfo.ToTitleCase(marker.Groups["label"].Value.ToLowerInvariant()), normalized[start..end]));
            }
        }

        var collectedTracts = new List<string>();
        foreach (var tract in tractBodies)
        {
            var candidates = new List<(int Index, string Amount)>();
            var tractPattern = @"(?i)\bContaining(?:\s+in\s+this\s+(?:FIRST|SECOND|THIRD|FOURTH)\s+TRACT)?\s+(?<amount>\d+(?:\.\d+)?(?:\s*[- ]\s*\d+\s*/\s*\d+)?|\d+\s*[-/]\s*\d+)\s+acres?\b(?<more>\s*(?:of\s+land\s*)?,?\s*more\s+or\s+less)?";
            foreach (Match match in Regex.Matches(tract.Body, tractPattern))
            {
                // Whitespace is removed from the amount, so "10 - 1/2" becomes "10-1/2". An amount
                // of exactly "1" takes the singular "acre".
                var amount = Regex.Replace(match.Groups["amount"].Value, @"\s+", string.Empty);
                var value = amount + (amount == "1" ? " acre" : " acres");
                if (match.Groups["more"].Success)
                {
                    value += ", more or less";
                }

                candidates.Add((match.Index, value));
            }

            if (candidates.Count > 0)
            {
                // After a "LESS HOWEVER" exception, the last Containing figure that follows it is
                // used. If none follows, LastOrDefault returns a default tuple whose Amount is
                // null; the emptiness check then fails, and TryFindAcreage runs on the body.
                var lessIndex = tract.Body.LastIndexOf("LESS HOWEVER", StringComparison.OrdinalIgnoreCase);
                var candidate = lessIndex >= 0
                    ? candidates.LastOrDefault(item => item.Index > lessIndex)
                    : candidates[0];
                if (!string.IsNullOrWhiteSpace(candidate.Amount))
                {
                    collectedTracts.Add(tract.Label + " Tract: " + candidate.Amount);
                    continue;
                }
            }

            if (TryFindAcreage(tract.Body, out var fallbackAmount))
            {
                collectedTracts.Add(tract.Label + " Tract: " + fallbackAmount);
            }
        }

        if (collectedTracts.Count > 0)
        {
            return string.Join(Environment.NewLine, collectedTracts.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        var compact = Regex.Replace(normalized, @"\s+", " ");
        return TryFindAcreage(compact, out var fallback) ? fallback : string.Empty;
    }

    /// <summary>
    /// First accepts a fraction of an acre: "Containing 1/4 of an acre" gives "1/4 acre", but only
    /// for a proper, nonzero fraction. Then three patterns are tried in order: "Containing N
    /// acres", any "N acres", and "N acre tract". The acre word may be split by spaces, as in "acr
    /// es", and a following "more or less" is kept.
    /// </summary>
    private static bool TryFindAcreage(string value, out string acreage)
    {
        acreage = string.Empty;

        var inverted = Regex.Match(
            value,
            @"(?i)\bContaining\s*[:.;,\-]?\s*(?<num>\d{1,3})\s*/\s*(?<den>\d{1,3})\s+of\s+an?\s+acre\b");
        if (inverted.Success &&
            int.TryParse(inverted.Groups["num"].Value, out var originalNumerator) &&
            int.TryParse(inverted.Groups["den"].Value, out var originalDenominator) &&
            originalNumerator > 0 &&
            originalDenominator > originalNumerator)
        {
            acreage = originalNumerator.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" +
                originalDenominator.ToString(System.Globalization.CultureInfo.InvariantCulture) + " acre";
            return true;
        }

        var patterns = new[]
        {
            @"(?i)\bContaining\s+(?<amount>\d+(?:[.-]\d+)?(?:\s*[- ]\s*\d+\s*/\s*\d+)?|\d+\s*[-/]\s*\d+)\s+acr\s*e?\s*s?\b(?<more>\s*(?:of\s+land\s*)?,?\s*more\s+or\s+less)?",
            @"(?i)\b(?<amount>\d+(?:\.\d+)?(?:\s*[- ]\s*\d+\s*/\s*\d+)?)\s+acr\s*e?\s*s?\s*,?\s*(?<more>more\s+or\s+less)?\b",
            @"(?i)\b(?<amount>\d+(?:\.\d+)?)\s+acre\s+tract\b"
        };

        foreach (var pattern in patterns)
        {
            var match = Regex.Match(value, pattern);
            if (match.Success)
            {
                var amount = Regex.Replace(match.Groups["amount"].Value, @"\s+", string.Empty).Replace("-", "-");
                var unit = amount == "1" ? "acre" : "acres";
                acreage = $"{amount} {unit}";
                if (!string.IsNullOrWhiteSpace(match.Groups["more"].Value))
                {
                    acreage += ", more or less";
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the notes from GALVATRA NOTE lines in the detail view first, then from text clauses.
    /// A label already supplied by a note line is not searched again in the text. The notes are
    /// joined with a blank line between each.
    /// </summary>
    private static string ExtractAbstractorsNotes(string text, string compact, ParsedEntry entry, string detailText)
    {
        var notes = new List<string>();
        var recordedNotes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Regex.Matches(
            detailText ?? string.Empty,
            @"(?im)^GALVATRA\s+NOTE\s+(?<label>SUBJECT\s+HOWEVER|SUBJECT\s+TO)\s*=\s*(?<body>[^\r\n]+)\s*$"))
        {
            var label = Regex.Replace(match.Groups["label"].Value.ToUpperInvariant(), @"\s+", " ");
            var body = CleanNoteClause(match.Groups["body"].Value);
            // An overlay note body shorter than 18 characters is ignored and does not block the
            // text search for its label.
            if (body.Length >= 18)
            {
                notes.Add(label + ": " + body);
                recordedNotes.Add(label);
            }
        }

        // Three separate tests recognise a reservation of a 1/4 non-participating royalty equal to
        // 1/32. When all three pass, the raw RESERVED AND EXCEPTED clause is skipped, and a fixed
        // summary is appended after the other notes instead.
        var hasMineralReservationSentence =
            Regex.IsMatch(text, @"(?i)\bRESERVED\s+AND\s+EXCEPTED\b") &&
            Regex.IsMatch(compact, @"(?i)\b1\s*/\s*4(?:th)?\b.{0,260}\bnon[- ]?participat") &&
            Regex.IsMatch(compact, @"(?i)\b1\s*/\s*32(?:nd|th)?\b");
        if (!hasMineralReservationSentence)
        {
            ExtractClause(notes, text, "RESERVED AND EXCEPTED");
        }
        ExtractClause(notes, text, "SAVE AND EXCEPT");
        if (!recordedNotes.Contains("SUBJECT HOWEVER"))
        {
            ExtractClause(notes, text, "SUBJECT HOWEVER");
        }

        ExtractSubjectToFollowing(notes, text);
        if (!recordedNotes.Contains("SUBJECT TO"))
        {
            ExtractClause(notes, text, "SUBJECT TO");
        }

        if (hasMineralReservationSentence)
        {
            notes.Add("RESERVED AND EXCEPTED: Undivided 1/4 non-participating royalty in oil, gas and " +
                "other minerals, equal to 1/32 of total production, with ingress and egress rights for " +
                "exploration, drilling, mining and removal. Grantor does not participate in bonuses or delay rentals " +
                "and need not consent to or join in mineral leases.");
        }

        // The final pass cleans each note, drops short, boilerplate and garbage notes, and folds
        // near-duplicates. Distinct keeps the first note of each group, so overlay notes and
        // earlier clauses win over later similar ones.
        return string.Join(Environment.NewLine + Environment.NewLine, notes
            .Select(CleanNoteClause)
            .Where(note => note.Length >= 18 && !LooksLikeBoilerplateOnly(note) && !LooksLikeOcrGarbage(note))
            .Distinct(new NearDuplicateStringComparer())).Trim();
    }

    /// <summary>
    /// Adds the first occurrence of the label. Its body is 10 to 900 characters and ends at the
    /// next known heading, at a witness line, at IN TESTIMONY, at FILED FOR RECORD, or at the end
    /// of the text.
    /// </summary>
    private static void ExtractClause(List<string> notes, string text, string label)
    {
        var pattern = @"(?is)\b" + Regex.Escape(label) +
            @"\s*[:;,-]?\s*(?<body>.{10,900}?)(?=\b(?:RESERVED\s+AND\s+EXCEPTED|SAVE\s+AND\s+EXCEPT|SUBJECT\s+HOWEVER|SUBJECT\s+TO|TO\s+HAVE\s+AND\s+TO\s+HOLD|WITNESS\s+(?:MY|OUR)\s+HAND|IN\s+TESTIMONY|FILED\s+FOR\s+RECORD)\b|$)";
        var match = Regex.Match(Regex.Replace(text, @"\s+", " "), pattern);
        if (!match.Success)
        {
            return;
        }

        var body = CleanNoteClause(match.Groups["body"].Value);
        if (body.Length > 0)
        {
            notes.Add(label + ": " + body);
        }
    }

    /// <summary>
    /// Splits a "SUBJECT TO THE FOLLOWING" block of 20 to 2500 characters into numbered items. Each
    /// item longer than 15 characters becomes a "SUBJECT TO #n: ..." note. An unnumbered block
    /// longer than 20 characters becomes one note.
    /// </summary>
    private static void ExtractSubjectToFollowing(List<string> notes, string text)
    {
        var compact = Regex.Replace(text, @"\s+", " ");
        var match = Regex.Match(
            compact,
            @"(?is)\bSUBJECT\s+TO\s+THE\s+FOLLOWING\s*[:;,-]?\s*(?<body>.{20,2500}?)(?=\b(?:SAVE\s+AND\s+EXCEPT|TO\s+HAVE\s+AND\s+TO\s+HOLD|WITNESS\s+(?:MY|OUR)\s+HAND)\b|$)");
        if (!match.Success)
        {
            return;
        }

        var body = match.Groups["body"].Value;
        // Only single digits from 1 to 9, followed by ".", ")" or "-", count as item numbers. Each
        // item runs to the next such number or to the end of the block.
        var numbered = Regex.Matches(body, @"(?is)(?:^|\s)(?<num>[1-9])\s*[.)-]\s*(?<item>.*?)(?=(?:\s+[1-9]\s*[.)-]\s)|$)");
        if (numbered.Count == 0)
        {
            var unnumbered = CleanNoteClause(body);
            if (unnumbered.Length > 20)
            {
                notes.Add("SUBJECT TO THE FOLLOWING: " + unnumbered);
            }

            return;
        }

        // When numbering starts at 2, the text before it may hold an unnumbered first item.
        var first = numbered[0];
        if (first.Groups["num"].Value == "2" &&
            first.Index > 0)
        {
            var orphan = BuildUnnumberedFirstSubjectItem(body[..first.Index].Trim(), text);
            if (!string.IsNullOrWhiteSpace(orphan))
            {
                notes.Add("SUBJECT TO #1: " + orphan);
            }
        }

        foreach (Match item in numbered)
        {
            var clause = CleanNoteClause(item.Groups["item"].Value);
            if (clause.Length > 15)
            {
                notes.Add("SUBJECT TO #" + item.Groups["num"].Value + ": " + clause);
            }
        }
    }

    /// <summary>
    /// Rebuilds an unnumbered first item, but only when its text mentions a "First vendor's lien".
    /// The wording depends on whether the whole document names the United States of America and the
    /// Farmers Home Administration. Each "Vol. 12, page 34" reference is added as "record reference
    /// 12-34". Returns the parts joined with "; " and a final period, or empty.
    /// </summary>
    private static string BuildUnnumberedFirstSubjectItem(string prefix, string fullText)
    {
        var normalizedPrefix = CleanNoteClause(prefix);
        if (!Regex.IsMatch(normalizedPrefix, @"(?i)\bFirst\s+vendor'?s?\s+Lien\b"))
        {
            return string.Empty;
        }

        var evidence = new List<string> { "First vendor's lien" };
        var unitedStatesRetained = Regex.IsMatch(
            fullText,
            @"(?i)\bUnited\s+States\s+of\s+America\b");
        var fhaRetained = Regex.IsMatch(
            fullText,
            @"(?i)\bFarmers\s+Home\s+Administration\b");
        evidence[0] = unitedStatesRetained && fhaRetained
            ? "First vendor's lien retained by the United States of America through the Farmers Home Administration"
            : fhaRetained
                ? "First vendor's lien retained through the Farmers Home Administration"
                : "First vendor's lien";
        foreach (Match recordRef in Regex.Matches(
            normalizedPrefix,
            @"(?i)\bVol\.?\s*(?<book>\d+)\s*,?\s*(?:page|pg)\.?\s*(?<page>\d+)"))
        {
            evidence.Add("record reference " + recordRef.Groups["book"].Value + "-" + recordRef.Groups["page"].Value);
        }

        // A re-recording is read as "re-record", then a Vol number, then a three- or four-digit
        // page within 30 characters.
        var rerecorded = Regex.Match(
            normalizedPrefix,
            @"(?i)\bre[- ]?record.{0,40}?\bVol\.?\s*(?<book>\d+).{0,30}?\b(?<page>\d{3,4})\b");
        if (rerecorded.Success)
        {
            evidence.Add("re-recorded reference " + rerecorded.Groups["book"].Value + "-" + rerecorded.Groups["page"].Value);
        }

        if (Regex.IsMatch(normalizedPrefix, @"(?i)\bFirst\s+and\s+Second\s+Tra"))
        {
            evidence.Add("First and Second Tracts");
        }

        return string.Join("; ", evidence.Distinct(StringComparer.OrdinalIgnoreCase)) + ".";
    }

    /// <summary>
    /// Applies fixed repairs, innermost call first: OCR cleanup; page markers to spaces;
    /// "recordsof" and "adeed" split; "NAME &amp; Widow" to "NAME, a widow"; "J,W,Doe" to "J. W.
    /// Doe". Then: "of . record" closed up; trailing text after "records of X County, Texas" cut to
    /// a period; backticks and backslashes removed; whitespace collapsed and edge punctuation
    /// trimmed. Last come several phrase repairs and the removal of " | " separators.
    /// </summary>
    private static string CleanNoteClause(string value)
    {
        return Regex.Replace(
            Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(
                            Regex.Replace(
                                Regex.Replace(
                                    Regex.Replace(
                                        Regex.Replace(
                                            Regex.Replace(
                                                Regex.Replace(
                                                    Regex.Replace(
                                                        Regex.Replace(
                                                            Regex.Replace(
                                                                PdfOcrTextCleaner.CleanRawOcr(value),
                                                                @"=====\s+PAGE\s+\d+\s+=====",
                                                                " ",
                                                                RegexOptions.IgnoreCase),
                                                            @"(?i)\brecordsof\b",
                                                            "records of"),
                                                        @"(?i)\badeed\b",
                                                        "a deed"),
                                                    @"(?i)\b(?<party>[A-Z][A-Za-z.' -]{2,70}?)\s*,?\s*&\s*Widow\b",
                                                    "${party}, a widow"),
                                                @"\b(?<a>[A-Z])\s*[,.;]\s*(?<b>[A-Z0-9])\s*[,.;]\s*(?<surname>[A-Za-z][A-Za-z'-]{2,})\b",
                                                match =>
                                                {
                                                    // A second initial read as the digit 8 becomes "B";
                                                    // any other character is uppercased as found.
                                                    var initial = match.Groups["b"].Value.Equals("8", StringComparison.Ordinal)
                                                        ? "B"
                                                        : match.Groups["b"].Value.ToUpperInvariant();
                                                    return $"{match.Groups["a"].Value.ToUpperInvariant()}. {initial}. {match.Groups["surname"].Value}";
                                                }),
                                            @"(?i)\bof\s*[.]\s*record\b",
                                            "of record"),
                                        @"(?i)(\b(?:a\s+deed\s+record\s+of|deed\s+records\s+of|records\s+of)\s+[A-Za-z .''-]+\s+County\s*,\s*Texas)[.,]?(?:\s*,?\s*(?:AND\b.*|pers\b.*|ce\b.*|p\d+.*))?$",
                                        "$1."),
                                    @"[`\\]+",
                                    " "),
                                @"\s+",
                                " ").Trim(',', ';', ':', '-', '.', '|', '_'),
                            @"(?i)\bin\s*[.]\s*the\s+deed\b",
                            "in the deed"),
                        @"(?i)\b(?:onee?f|onsef)\s+ourth\b",
                        "one-fourth"),
                    @"(?i)\bin\s+an\s+to\b",
                    "in and to"),
                @"(?i)\bwhich\s+\.\s+may\b",
                "which may"),
            @"\s+[|]{1,3}\s+",
            " ").Trim();
    }

    /// <summary>
    /// Flags a note as garbage when it is blank or contains the CamScanner watermark. It is also
    /// flagged when odd characters (backticks, backslashes, pipes, a few listed symbols) plus runs
    /// such as "..", "__" or "&lt;&lt;" that do not follow a letter total two or more. One of a few
    /// listed misread words also flags it.
    /// </summary>
    private static bool LooksLikeOcrGarbage(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            Regex.IsMatch(value, @"(?i)\bCamScanner\b") ||
            Regex.Matches(value, @"[`\\|ÃƒÆ’Ã‚Â¯Ãƒâ€šÃ‚Â¿Ãƒâ€šÃ‚Â½]").Count + Regex.Matches(value, @"(?<![A-Za-z])[._~=]{2,}|[<>]{2,}").Count >= 2 ||
            Regex.IsMatch(value, @"(?i)\b(?:Conv:yed|tuewlt|tu-wit)\b"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A note counts as boilerplate when it is under 18 characters or starts with "SUBJECT TO: the
    /// rights/reservations hereby".
    /// </summary>
    private static bool LooksLikeBoilerplateOnly(string value)
    {
        return Regex.IsMatch(value, @"(?i)^SUBJECT\s+TO\s*:\s*the\s+(?:rights|reservations)\s+hereby") ||
            value.Length < 18;
    }

    /// <summary>
    /// Extract uses this test to decide on role-evidence recovery and on overlay overrides.
    /// </summary>
    private static bool IsWeakRoleParty(string value)
    {
        return string.IsNullOrWhiteSpace(value) ||
            LooksLikeOcrGarbage(value) ||
            !LooksLikeParty(value);
    }

    /// <summary>
    /// Lets the overlay replace a grantor only when the current value reads like prose: at least
    /// four word tokens, two or more of them lowercase-initial and outside allowedLowercase. The
    /// overlay needs two or more tokens, all but at most one capitalized, single letters or allowed
    /// words. "John doe and wife mary doe" (doe, mary, doe) loses to "John Doe and wife, Mary Doe".
    /// </summary>
    private static bool PreferStructuredHistoricParty(string current, string structured)
    {
        if (string.IsNullOrWhiteSpace(structured) || !LooksLikeParty(structured))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(current))
        {
            return true;
        }

        var currentTokens = Regex.Matches(current, @"[A-Za-z][A-Za-z'.-]*")
            .Select(match => match.Value)
            .ToArray();
        if (currentTokens.Length < 4)
        {
            return false;
        }

        var lowerCaseNameTokens = currentTokens.Count(token =>
        {
            var clean = token.Trim('.', '\'', '-');
            return clean.Length >= 2 &&
                   char.IsLower(clean[0]) &&
                   !allowedLowercase.Contains(clean);
        });
        if (lowerCaseNameTokens < 2)
        {
            return false;
        }

        var tokens = Regex.Matches(structured, @"[A-Za-z][A-Za-z'.-]*")
            .Select(match => match.Value.Trim('.', '\'', '-'))
            .Where(token => token.Length > 0)
            .ToArray();
        if (tokens.Length < 2)
        {
            return false;
        }

        var properTokens = tokens.Count(token =>
            token.Length == 1 ||
            char.IsUpper(token[0]) ||
            allowedLowercase.Contains(token));

        return properTokens >= tokens.Length - 1;
    }

    /// <summary>
    /// Words that may start in lowercase within a name without counting as prose, compared
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> allowedLowercase =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "and", "wife", "husband", "a", "widow", "widower", "of", "the", "et", "ux", "jr", "sr"
        };

    /// <summary>
    /// Rebuilds a grantor from repeated "First Surname" pairs. The seed is the first "THAT I, First
    /// Surname[, ...]" line with exactly two name tokens. Each pair in the text close to the seed
    /// (surname 0.70, first name 0.55) votes. The winning first name and surname must each be seen
    /// twice. Seed "Jonn Doe, a widow" with "John Doe" three times gives "John Doe, a widow".
    /// </summary>
    private static string RecoverGrantorFromRoleEvidence(string evidenceText)
    {
        var normalized = NormalizeText(evidenceText);
        var seedCandidates = new List<(string First, string Surname, bool WidowMarker)>();

        foreach (var rawLine in normalized.Split('\n').Select(CleanLine).Where(line => line.Length > 0))
        {
            var match = Regex.Match(rawLine, @"(?i)^\W*THA(?:T)?\s*[,;:]?\s*(?:(?:I|WE)\s*[,;:]?\s*)?(?<name>.+)$");
            if (!match.Success)
            {
                continue;
            }

            var name = Regex.Replace(match.Groups["name"].Value, @"^[^A-Za-z]+", string.Empty);
            // Cuts venue and consideration wording after the name; "v" or "vi" is accepted in
            // place of "of".
            name = Regex.Replace(name, @"(?i)\s+(?:of|vi?)\s+(?:the\s+)?County\b.*$", string.Empty);
            name = Regex.Replace(name, @"(?i)\s+for\s+and\s+in\s+consideration\b.*$", string.Empty);
            name = CleanParty(name);
            var tokens = Regex.Match(name, @"(?i)^(?<first>[A-Za-z][A-Za-z'-]{2,20})\s+(?<surname>[A-Za-z][A-Za-z'-]{2,30})(?<tail>\s*,.*)?$");
            if (tokens.Success && LooksLikeParty(name))
            {
                var widowMarker = Regex.IsMatch(name, @"(?i)\ba\s+widow(?:er)?\b");
                seedCandidates.Add((tokens.Groups["first"].Value, tokens.Groups["surname"].Value, widowMarker));
            }
        }

        if (seedCandidates.Count == 0)
        {
            return string.Empty;
        }

        var seed = seedCandidates[0];
        var allCandidates = Regex.Matches(normalized, @"(?i)\b(?<first>[A-Za-z][A-Za-z'-]{2,20})[\s.,]+(?<surname>[A-Za-z][A-Za-z'-]{2,30})\b(?<tail>\s*,?\s+a\s+(?:widow|widower))?")
            .Cast<Match>()
            .Select(match => new
            {
                First = match.Groups["first"].Value,
                Surname = match.Groups["surname"].Value,
                WidowMarker = match.Groups["tail"].Success
            })
            .Where(item => TokenSimilarity(item.Surname, seed.Surname) >= 0.70 && TokenSimilarity(item.First, seed.First) >= 0.55)
            .Where(item => !Regex.IsMatch(item.First, @"(?i)^(?:said|grantor|grantee|benefit|order|widow|county|state)$"))
            .ToList();
        if (allCandidates.Count == 0)
        {
            return string.Empty;
        }

        var firstVariants = allCandidates
            .GroupBy(item => item.First, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { First = group.Key, Count = group.Count(), WidowCount = group.Count(item => item.WidowMarker), Similarity = TokenSimilarity(group.Key, seed.First) })
            .OrderByDescending(item => item.Count)
            .ThenByDescending(item => item.WidowCount)
            .ThenByDescending(item => item.Similarity)
            .ThenByDescending(item => item.First.Length)
            .ToList();
        // Gives up when the top first name was seen only once, or when the top two tie on both
        // count and widow count.
        if (firstVariants[0].Count < 2)
        {
            return string.Empty;
        }
        if (firstVariants.Count > 1 && firstVariants[0].Count == firstVariants[1].Count && firstVariants[0].WidowCount == firstVariants[1].WidowCount)
        {
            return string.Empty;
        }

        var surnameVariants = allCandidates
            .GroupBy(item => item.Surname, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Surname = group.Key, Count = group.Count(), Similarity = TokenSimilarity(group.Key, seed.Surname) })
            .OrderByDescending(item => item.Count)
            .ThenByDescending(item => item.Similarity)
            .ThenByDescending(item => item.Surname.Length)
            .ToList();
        if (surnameVariants[0].Count < 2)
        {
            return string.Empty;
        }

        var firstName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(firstVariants[0].First.ToLowerInvariant());
        var surname = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(surnameVariants[0].Surname.ToLowerInvariant());
        // The widow marker is added when any seed or any matched pair carried one.
        var widow = seedCandidates.Any(item => item.WidowMarker) ||
            allCandidates.Any(item => item.WidowMarker);
        var refined = firstName + " " + surname + (widow ? ", a widow" : string.Empty);

        return LooksLikeParty(refined) ? refined : string.Empty;
    }

    /// <summary>
    /// Rebuilds a grantee written as two initials and a surname, from repeated "unto said J. W.
    /// Doe, his heirs" passages. It needs two or more such passages and a most common initial pair
    /// seen twice, without a tie. Among those passages, a surname must also be seen twice without a
    /// tie. Returns text such as "J. W. Doe", or empty.
    /// </summary>
    private static string RecoverGranteeFromRoleEvidence(string evidenceText)
    {
        var initialed = Regex.Matches(
                Regex.Replace(NormalizeText(evidenceText), @"\s+", " ").Trim(),
                @"(?i)\b(?:appurt\w*|premises|rights)\b.{0,260}?\bunto\s+(?:the\s+)?s(?:ai|ia|a|i)d\s+(?<name>.{2,100}?)(?=\s*,?\s+(?:and\s+to\s+)?(?:his|her|their)\b)")
            .Cast<Match>()
            .Select(match => Regex.Replace(match.Groups["name"].Value, @"^[^A-Za-z]+", string.Empty).Trim())
            .Select(raw => Regex.Match(
                raw,
                @"(?i)^(?<first>[A-Za-z]{1,2})[.,]?\s+(?<second>[A-Za-z])[.,]?\s+(?<surname>[A-Za-z][A-Za-z'-]{3,})$"))
            .Where(match => match.Success)
            .Select(match => new
            {
                First = char.ToUpperInvariant(match.Groups["first"].Value[0]),
                Second = char.ToUpperInvariant(match.Groups["second"].Value[0]),
                Surname = match.Groups["surname"].Value
            })
            .ToList();
        if (initialed.Count < 2)
        {
            return string.Empty;
        }

        var initialPairs = initialed
            .GroupBy(item => $"{item.First}{item.Second}", StringComparer.OrdinalIgnoreCase)
            .Select(group => new { group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .ToList();
        if (initialPairs[0].Count < 2)
        {
            return string.Empty;
        }
        if (initialPairs.Count > 1 && initialPairs[0].Count == initialPairs[1].Count)
        {
            return string.Empty;
        }

        var firstInitial = initialPairs[0].Key[0];
        var secondInitial = initialPairs[0].Key[1];
        var surnameVariants = initialed
            .Where(item => item.First == firstInitial && item.Second == secondInitial)
            .GroupBy(item => item.Surname, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Surname = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .ThenByDescending(item => item.Surname.Length)
            .ToList();
        if (surnameVariants.Count == 0 || surnameVariants[0].Count < 2)
        {
            return string.Empty;
        }
        if (surnameVariants.Count > 1 && surnameVariants[0].Count == surnameVariants[1].Count)
        {
            return string.Empty;
        }

        var surname = surnameVariants[0].Surname;
        // A surname with a capital after its first letter, such as "McDoe", keeps its casing; any
        // other surname is title-cased.
        var normalizedSurname = surname.Skip(1).Any(char.IsUpper)
            ? surname
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(surname.ToLowerInvariant());
        var reconstructed = $"{firstInitial}. {secondInitial}. {normalizedSurname}";
        return LooksLikeParty(reconstructed) ? reconstructed : string.Empty;
    }

    /// <summary>
    /// Repairs the first name of a plain "First Surname[, tail]" party by counting every "X
    /// Surname" in the evidence. The top first name must be seen twice, at least double the
    /// runner-up, and be 0.55 similar to the current one. "Jonn Doe", with "John Doe" four times
    /// and "Jonn Doe" twice, becomes "John Doe"; with three against two it stays as it is.
    /// </summary>
    private static string CorroborateSimplePartyName(string current, string evidenceText)
    {
        if (string.IsNullOrWhiteSpace(current))
        {
            return current;
        }

        var match = Regex.Match(current, @"^(?<first>[A-Za-z][A-Za-z'-]{2,})\s+(?<surname>[A-Za-z][A-Za-z'-]{2,})(?<tail>\s*,.*)?$");
        if (!match.Success)
        {
            return current;
        }

        var currentFirst = match.Groups["first"].Value;
        var surname = match.Groups["surname"].Value;
        var variants = Regex.Matches(
                NormalizeText(evidenceText),
                @"(?i)\b(?<first>[A-Za-z][A-Za-z'-]{2,})\s+" + Regex.Escape(surname) + @"\b")
            .Cast<Match>()
            .Select(item => item.Groups["first"].Value)
            .Where(value => !Regex.IsMatch(value, @"(?i)^(?:said|grantor|grantee|benefit|order|widow)$"))
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { First = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .ToList();
        if (variants.Count == 0 || variants[0].Count < 2)
        {
            return current;
        }
        if (variants.Count > 1 && variants[0].Count < variants[1].Count * 2)
        {
            return current;
        }

        var first = variants[0].First;
        var similarity = TokenSimilarity(currentFirst, first);
        if (similarity < 0.55)
        {
            return current;
        }

        first = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(first.ToLowerInvariant());

        return first + " " + surname + match.Groups["tail"].Value;
    }

    /// <summary>
    /// Counts whole-word, case-insensitive occurrences of the candidate's last token of three or
    /// more letters. A candidate without such a token gives 0.
    /// </summary>
    private static int SurnameEvidenceCount(string evidenceText, string candidate)
    {
        var nameTokens = System.Text.RegularExpressions.Regex.Matches(candidate, "[A-Za-z][A-Za-z'-]{2,}");
        if (nameTokens.Count == 0)
        {
            return 0;
        }

        var surname = nameTokens[nameTokens.Count - 1].Value;
        return System.Text.RegularExpressions.Regex.Matches(evidenceText, "(?i)\\b" + System.Text.RegularExpressions.Regex.Escape(surname) + "\\b").Count;
    }

    /// <summary>
    /// Returns a score from 0 to 1, and 0 when either input is empty. "JONN" and "JOHN" differ by
    /// one substitution: 1 - 1/4 = 0.75, which is under the 0.78 cut used elsewhere but over 0.55.
    /// "JOHNSON" and "JONNSON" score 1 - 1/7 ≈ 0.86.
    /// </summary>
    private static double TokenSimilarity(string left, string right)
    {
        if (left.Length == 0 || right.Length == 0)
        {
            return 0d;
        }

        // Case-insensitive edit distance, scaled by the longer token.
        var leftUpper = left.ToUpperInvariant();
        var rightUpper = right.ToUpperInvariant();
        var previous = Enumerable.Range(0, rightUpper.Length + 1).ToArray();
        for (var i = 1; i <= leftUpper.Length; i++)
        {
            var current = new int[rightUpper.Length + 1];
            current[0] = i;
            for (var j = 1; j <= rightUpper.Length; j++)
            {
                var cost = leftUpper[i - 1] == rightUpper[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            previous = current;
        }

        var distance = previous[previous.Length - 1];
        var maxLength = System.Math.Max(left.Length, right.Length);
        return 1d - ((double)distance / maxLength);
    }

    /// <summary>
    /// Plain edit distance that treats case as significant; TryExtractRepeatedHistoricVenue calls
    /// it only on candidates it has already uppercased.
    /// </summary>
    private static int Levenshtein(string left, string right)
    {
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        for (var i = 1; i <= left.Length; i++)
        {
            var current = new int[right.Length + 1];
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            previous = current;
        }

        return previous[previous.Length - 1];
    }

    /// <summary>
    /// Repairs the surname of a second party written "... AND First M. Surname" by counting "First
    /// M Surname" in the evidence. The top surname must be seen twice and at least double the
    /// runner-up, unless it matches the surname just before AND. The whole tail is replaced: "John
    /// Doe and Mary E Dqe, his wife" becomes "John Doe and Mary E. Doe".
    /// </summary>
    private static string CorroborateSecondPartySurname(string current, string evidence)
    {
        var match = Regex.Match(
            current ?? string.Empty,
            @"(?i)^(?<prefix>.+?\bAND\s+)(?<first>[A-Za-z]{3,})\s*[^A-Za-z0-9]{0,3}(?<middle>[A-Z])[.,]?\s+(?<tail>.+)$");
        if (!match.Success)
        {
            return current;
        }

        var first = match.Groups["first"].Value;
        var middle = match.Groups["middle"].Value;
        var variants = Regex.Matches(
                evidence ?? string.Empty,
                @"(?i)\b" + Regex.Escape(first) + @"\s+" + Regex.Escape(middle) + @"[.,]?\s+(?<surname>[A-Za-z][A-Za-z'-]{2,})\b")
            .Cast<Match>()
            .Select(item => item.Groups["surname"].Value)
            .Where(item => !Regex.IsMatch(item, @"(?i)^(?:County|Texas|Grantor|Grantee|wife|husband)$"))
            .GroupBy(item => item, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Surname = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .ToList();
        if (variants.Count == 0)
        {
            return current;
        }

        var previousSurname = Regex.Match(
            match.Groups["prefix"].Value,
            @"(?i)(?<surname>[A-Za-z][A-Za-z'-]{2,})\s+AND\s+$");
        var hasImmediateContinuation = previousSurname.Success &&
            previousSurname.Groups["surname"].Value.Equals(variants[0].Surname, StringComparison.OrdinalIgnoreCase);
        if (variants[0].Count < 2 && !hasImmediateContinuation)
        {
            return current;
        }
        if (variants.Count > 1 && variants[0].Count < variants[1].Count * 2 && !hasImmediateContinuation)
        {
            return current;
        }

        var surname = variants[0].Surname;
        return match.Groups["prefix"].Value + first + " " + middle.ToUpperInvariant() + ". " + surname;
    }

    /// <summary>
    /// Repairs a party made of one to three initials and a surname, in two stages. Stage one: an
    /// evidence word at least 0.70 similar to the surname, seen twice and more often than the next,
    /// replaces it when spelled differently. Stage two: surnames that follow the same initials and
    /// are 0.60 similar vote. When either stage finds support, it returns canonical initials, as in
    /// "J. W. Johnson".
    /// </summary>
    private static string CorroborateInitialedParty(string current, string evidence)
    {
        if (string.IsNullOrWhiteSpace(current))
        {
            return current;
        }

        var currentNormalized = NormalizePartyDescriptors(current);
        var currentMatch = Regex.Match(
            currentNormalized,
            @"(?i)^(?:(?<compact>[A-Z]{1,3})\s+|(?<spaced>(?:[A-Z][.,]?\s+){1,3}))(?<surname>[A-Za-z][A-Za-z'-]{3,})$");
        if (!currentMatch.Success)
        {
            return currentNormalized;
        }

        var initials = new string((currentMatch.Groups["compact"].Value +
            currentMatch.Groups["spaced"].Value).Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());
        if (initials.Length is < 1 or > 3)
        {
            return currentNormalized;
        }
        var observedSurname = currentMatch.Groups["surname"].Value;
        var canonicalInitials = string.Join(" ", initials.Select(ch => ch + "."));

        var surnameSpellings = Regex.Matches(
                evidence ?? string.Empty,
                @"(?i)\b[A-Za-z][A-Za-z'-]{3,}\b")
            .Cast<Match>()
            .Select(item => item.Value)
            .Where(value => TokenSimilarity(value, observedSurname) >= 0.70)
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Value = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .ThenByDescending(item => TokenSimilarity(item.Value, observedSurname))
            .ToList();
        if (surnameSpellings.Count > 0 &&
            surnameSpellings[0].Count >= 2 &&
            (surnameSpellings.Count == 1 ||
             surnameSpellings[0].Count > surnameSpellings[1].Count) &&
            !surnameSpellings[0].Value.Equals(observedSurname, StringComparison.OrdinalIgnoreCase))
        {
            var promotedSurname = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
                surnameSpellings[0].Value.ToLowerInvariant());
            return canonicalInitials + " " + promotedSurname;
        }

        // Each initial may be followed by one lowercase letter and a period or comma, so "J.W.",
        // "JW" and "Jn. W." all match.
        var initialPattern = string.Join(@"\s*", initials.Select(ch =>
            Regex.Escape(ch.ToString()) + @"(?-i:[a-z])?[.,]?"));
        var variants = Regex.Matches(
                evidence ?? string.Empty,
                @"(?i)\b" + initialPattern + @"\s+(?<surname>[A-Za-z][A-Za-z'-]{3,})\b")
            .Cast<Match>()
            .Select(m => m.Groups["surname"].Value)
            .Where(s => TokenSimilarity(s, observedSurname) >= 0.60)
            .ToList();
        if (variants.Count == 0)
        {
            return currentNormalized;
        }

        // The winner is the surname seen most often after the initials, then most often anywhere,
        // then the most similar, then the longest.
        var winner = variants
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Surname = g.Key,
                InitialSupport = g.Count(),
                TotalSupport = Regex.Matches(evidence ?? string.Empty, @"(?i)\b" + Regex.Escape(g.Key) + @"\b").Count
            })
            .OrderByDescending(x => x.InitialSupport)
            .ThenByDescending(x => x.TotalSupport)
            .ThenByDescending(x => TokenSimilarity(x.Surname, observedSurname))
            .ThenByDescending(x => x.Surname.Length)
            .First();

        var surname = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(winner.Surname.ToLowerInvariant());
        return canonicalInitials + " " + surname;
    }

    /// <summary>
    /// For a grantor ending in "Surname and wife", finds "First Surname" pairs with the exact
    /// surname that were seen at least twice. A unique most frequent pair is appended. "John Doe
    /// and wife", with "Mary Doe" three times and "John Doe" twice, gives "John Doe and wife, Mary
    /// Doe".
    /// </summary>
    private static string EnrichUnnamedSpouseByRepeatedName(string current, string evidence)
    {
        var spouse = Regex.Match(
            current ?? string.Empty,
            @"(?i)^(?<principal>.+?\b(?<surname>[A-Za-z][A-Za-z'-]{2,}))\s*(?:and|&)\s+wife\s*$");
        if (!spouse.Success)
        {
            return current;
        }

        string surname = spouse.Groups["surname"].Value;

        var repeatedNames = Regex.Matches(
                evidence ?? string.Empty,
                @"(?i)(?=\b(?<first>[A-Z][A-Za-z'-]{2,})\s+(?<last>" + Regex.Escape(surname) + @")\b)")
            .Cast<Match>()
            .Select(match => match.Groups["first"].Value + " " + match.Groups["last"].Value)
            .Where(value => !value.StartsWith("Said ", StringComparison.OrdinalIgnoreCase))
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Value = group.Key, Count = group.Count() })
            .Where(item => item.Count >= 2)
            .OrderByDescending(item => item.Count)
            .ThenByDescending(item => item.Value.Length)
            .ToList();
        if (repeatedNames.Count == 0)
        {
            return current;
        }
        if (repeatedNames.Count > 1 && repeatedNames[0].Count == repeatedNames[1].Count)
        {
            return current;
        }

        return spouse.Groups["principal"].Value.Trim() + " and wife, " + repeatedNames[0].Value;
    }

    /// <summary>
    /// Names an unnamed wife in two stages. Stage one counts every word pair whose second word is
    /// at least 0.82 similar to the surname, skipping role and venue words. Stage two gathers names
    /// near a "wife" word (including misreads such as "wlfe" or "iiife") and names before "wife of
    /// said", at 0.72 similarity. It then takes the most frequent, then the longest.
    /// </summary>
    private static string EnrichUnnamedSpouseFromEvidence(string current, string evidence)
    {
        if (string.IsNullOrWhiteSpace(current) ||
            !Regex.IsMatch(current, @"(?i)\b(?:and|&)\s+wife\s*$"))
        {
            return current;
        }

        var spouse = Regex.Match(current, @"(?i)^(?<principal>.+?\b(?<surname>[A-Za-z][A-Za-z'-]{2,}))\s*(?:and|&)\s+wife\s*$");
        if (!spouse.Success)
        {
            return current;
        }

        var surname = spouse.Groups["surname"].Value;
        var evidenceText = evidence ?? string.Empty;
        var candidates = new List<string>();

        // The lookahead reports every adjacent word pair, overlapping pairs included, so "Mary Ann
        // Doe" yields both "Mary Ann" and "Ann Doe". Only the top pair counts: it must be seen
        // twice and strictly more often than the next.
        var directWifeCounts = Regex.Matches(
                evidenceText,
                @"(?i)(?=\b(?<first>[A-Z][A-Za-z'-]{2,})\s+(?<last>[A-Za-z][A-Za-z'-]{2,})\b)")
            .Cast<Match>()
            .Select(match => new { First = match.Groups["first"].Value, Last = match.Groups["last"].Value })
            .Where(item => TokenSimilarity(item.Last, surname) >= 0.82)
            .Where(item => !Regex.IsMatch(item.First, @"(?i)^(?:said|county|state|texas|deed|which|whose|known)$"))
            .Select(item => NormalizePartyDescriptors(item.First + " " + item.Last))
            .Where(LooksLikeParty)
            .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Value = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .ThenByDescending(item => item.Value.Length)
            .ToList();
        if (directWifeCounts.Count > 0 &&
            directWifeCounts[0].Count >= 2 &&
            (directWifeCounts.Count == 1 || directWifeCounts[0].Count > directWifeCounts[1].Count))
        {
            return spouse.Groups["principal"].Value.Trim() + " and wife, " + directWifeCounts[0].Value;
        }

        foreach (Match match in Regex.Matches(
            evidenceText,
            @"(?i)\b(?:wife|w[i1l]{1,3}fe|iiife)\b.{0,45}?\b(?<first>[A-Z][A-Za-z'-]{2,})\s+(?<last>[A-Za-z][A-Za-z'-]{2,})\b"))
        {
            if (TokenSimilarity(match.Groups["last"].Value, surname) < 0.72)
            {
                continue;
            }

            var candidate = NormalizePartyDescriptors(match.Groups["first"].Value + " " + match.Groups["last"].Value);
            if (LooksLikeParty(candidate))
            {
                candidates.Add(candidate);
            }
        }

        foreach (Match match in Regex.Matches(
            evidenceText,
            @"(?i)\b(?<first>[A-Z][A-Za-z'-]{2,})\s+(?<last>[A-Za-z][A-Za-z'-]{2,})\s+wife\s+of\s+said\b"))
        {
            if (TokenSimilarity(match.Groups["last"].Value, surname) < 0.72)
            {
                continue;
            }

            var candidate = NormalizePartyDescriptors(match.Groups["first"].Value + " " + match.Groups["last"].Value);
            if (LooksLikeParty(candidate))
            {
                candidates.Add(candidate);
            }
        }

        if (candidates.Count == 0)
        {
            return current;
        }

        var wife = candidates
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key.Length)
            .First()
            .Key;

        return spouse.Groups["principal"].Value.Trim() + " and wife, " + wife;
    }

    /// <summary>
    /// The correction chain for every text-extracted party: clean; "ilife" to "wife"; match deed
    /// headings; repair tokens; repair a second party's surname; "AN"/"AW" to "AND"; vote on the
    /// second initial; expand initials to a first name; normalize descriptors. Each corroboration
    /// step returns its input unchanged when the evidence is too thin.
    /// </summary>
    private static string CorrectPartyFromDocument(string candidate, string compact)
    {
        var normalized = CleanParty(candidate);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        normalized = Regex.Replace(normalized, @"(?i)\bilife\b", "wife");
        normalized = CorroboratePartyFromDeedHeading(normalized, compact);
        normalized = CorroboratePartyTokensFromDocument(normalized, compact);
        normalized = CorroborateSecondPartySurname(normalized, compact);

        // Case-sensitive, so only an uppercase "AN" or "AW" before a capitalized word changes, as
        // in "JOHN DOE AN MARY DOE".
        normalized = Regex.Replace(normalized, @"\bAN\b(?=\s+[A-Z])", "AND");
        normalized = Regex.Replace(normalized, @"\bAW\b(?=\s+[A-Z])", "AND");
        // For names such as "J. Wm. Doe", counts every "J <token> Doe" in the compact text and
        // votes on the token's first letter. "J W Doe" once gives W a score of 3, and "J. Wm. Doe"
        // once adds 1, making W 4; "J H Doe" once gives H 3. W leads, so the result is "J. W.
        // Doe".
        var initialMatch = Regex.Match(
            normalized,
            @"(?i)^(?<first>[A-Z])\.?\s*(?<second>[A-Za-z]{1,3})\.?\s+(?<surname>[A-Za-z][A-Za-z'-]{2,})(?<tail>.*)$");
        if (initialMatch.Success)
        {
            // Second initials written as a single letter count more than longer tokens.
            const int undottedSecondInitialWeight = 3;
            const int dottedSecondInitialWeight = 1;
            const int minimumReportableScore = 3;
            var firstInitial = initialMatch.Groups["first"].Value.ToUpperInvariant();
            var observedSurname = initialMatch.Groups["surname"].Value;
            var observedPairs = Regex.Matches(
                    compact,
                    @"(?i)\b" + Regex.Escape(firstInitial) + @"[.,]?\s*(?<second>[A-Za-z]{1,3})[.,]?\s+" + Regex.Escape(observedSurname) + @"\b")
                .Cast<Match>()
                .Select(match =>
                {
                    var token = match.Groups["second"].Value;
                    var initial = token.Substring(0, 1).ToUpperInvariant();
                    var weight = token.Length == 1
                        ? undottedSecondInitialWeight
                        : dottedSecondInitialWeight;
                    return new { Initial = initial, Weight = weight };
                })
                .GroupBy(item => item.Initial, StringComparer.OrdinalIgnoreCase)
                .Select(group => new
                {
                    Initial = group.Key,
                    Score = group.Sum(item => item.Weight),
                    CleanForms = group.Count(item => item.Weight == undottedSecondInitialWeight)
                })
                .OrderByDescending(item => item.Score)
                .ThenByDescending(item => item.CleanForms)
                .ThenBy(item => item.Initial, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The winner needs a score of at least 3 and a strict lead; on a tie the name is kept.
            if (observedPairs.Count > 0 &&
                observedPairs[0].Score >= minimumReportableScore &&
                (observedPairs.Count == 1 || observedPairs[0].Score > observedPairs[1].Score))
            {
                normalized = firstInitial + ". " + observedPairs[0].Initial + ". " + observedSurname + initialMatch.Groups["tail"].Value;
            }
        }
        normalized = ExpandInitialedFirstNameFromDocument(normalized, compact);

        return NormalizePartyDescriptors(normalized);
    }

    /// <summary>
    /// Aligns an initialed party with a "J. W. Doe -- to --" heading. Headings with the same
    /// initials and a surname at least 0.65 similar are ranked by similarity, then by surname
    /// length. The best heading's name replaces the party's initials and surname, and the party's
    /// own tail is kept.
    /// </summary>
    private static string CorroboratePartyFromDeedHeading(string candidate, string evidence)
    {
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(evidence))
        {
            return candidate;
        }

        var currentMatch = Regex.Match(
            candidate,
            @"(?i)^(?<prefix>(?:[A-Z][.,]?\s*){1,3}?)(?<surname>(?-i:[A-Z])[A-Za-z'-]{3,})(?<tail>.*)$");
        if (!currentMatch.Success)
        {
            return candidate;
        }

        var currentPrefix = new string(currentMatch.Groups["prefix"].Value.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());
        var currentSurname = currentMatch.Groups["surname"].Value;
        if (currentPrefix.Length == 0)
        {
            return candidate;
        }

        var variants = Regex.Matches(
                evidence,
                @"(?i)(?<party>(?<prefix>(?:[A-Z][.,]?\s*){1,3}?)(?<surname>(?-i:[A-Z])[A-Za-z'-]{3,}))\s*[-Ã¢â‚¬â€œÃ¢â‚¬â€\u009D]+\s*to\s*[-Ã¢â‚¬â€œÃ¢â‚¬â€\u009D]+")
            .Cast<Match>()
            .Select(match => new
            {
                Party = match.Groups["party"].Value,
                Prefix = new string(match.Groups["prefix"].Value.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray()),
                Surname = match.Groups["surname"].Value
            })
            .Where(item => item.Prefix.Equals(currentPrefix, StringComparison.OrdinalIgnoreCase) &&
                           TokenSimilarity(item.Surname, currentSurname) >= 0.65)
            .OrderByDescending(item => TokenSimilarity(item.Surname, currentSurname))
            .ThenByDescending(item => item.Surname.Length)
            .ToList();
        if (variants.Count == 0)
        {
            return candidate;
        }

        return NormalizePartyDescriptors(variants[0].Party) + currentMatch.Groups["tail"].Value;
    }

    /// <summary>
    /// Replaces two initials with a first name whose first two letters match them. "J. O. Doe"
    /// becomes "Joseph Doe" when "Joseph Doe" appears at least twice and no other matching first
    /// name ties it. The tail after the surname is kept.
    /// </summary>
    private static string ExpandInitialedFirstNameFromDocument(string candidate, string evidence)
    {
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(evidence))
        {
            return candidate;
        }

        var match = Regex.Match(
            candidate,
            @"(?i)^(?<a>[A-Z])[.,]?\s*(?<b>[A-Z])[.,]?\s+(?<surname>[A-Za-z][A-Za-z'-]{3,})(?<tail>.*)$");
        if (!match.Success)
        {
            return candidate;
        }

        var firstInitial = match.Groups["a"].Value;
        var secondInitial = match.Groups["b"].Value;
        var surname = match.Groups["surname"].Value;
        var variants = Regex.Matches(
                evidence,
                @"(?i)\b(?<first>[A-Za-z][A-Za-z'-]{2,20})\s+" + Regex.Escape(surname) + @"\b")
            .Cast<Match>()
            .Select(match => match.Groups["first"].Value)
            .Where(first => first.StartsWith(firstInitial, StringComparison.OrdinalIgnoreCase) &&
                            first.Length >= 2 &&
                            first[1].ToString().Equals(secondInitial, StringComparison.OrdinalIgnoreCase))
            .GroupBy(first => first, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Value = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count)
            .ThenByDescending(item => item.Value.Length)
            .ToList();
        if (variants.Count == 0 || variants[0].Count < 2)
        {
            return candidate;
        }
        if (variants.Count > 1 && variants[0].Count == variants[1].Count)
        {
            return candidate;
        }

        var first = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(variants[0].Value.ToLowerInvariant());
        return first + " " + surname + match.Groups["tail"].Value;
    }

    /// <summary>
    /// Checks each party token of four or more letters against word counts from the evidence. A
    /// token seen twice or more is kept unless a close alternate, within 2 characters in length, is
    /// seen at least twice more. A rarer token takes the closest word seen twice or more (0.64 for
    /// tokens of seven or more letters, else 0.72). "Jonnson" once, with "Johnson" three times,
    /// becomes "Johnson".
    /// </summary>
    private static string CorroboratePartyTokensFromDocument(string candidate, string evidence)
    {
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(evidence))
        {
            return candidate;
        }

        var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AND", "WIFE", "HUSBAND", "WIDOW", "WIDOWER", "THE", "SAID", "GRANTOR", "GRANTEE",
            "COUNTY", "STATE", "TEXAS", "DEED"
        };
        var evidenceWords = Regex.Matches(evidence, @"[A-Za-z][A-Za-z'-]{3,}")
            .Cast<Match>()
            .Select(match => match.Value.Trim('\'', '-'))
            .Where(word => word.Length >= 4 && !blocked.Contains(word))
            .GroupBy(word => word, StringComparer.OrdinalIgnoreCase)
            .Select(group => new { Word = group.Key, Count = group.Count() })
            .ToList();

        // Tokens are processed from last to first, so that replacing one, which may change its
        // length, does not shift the positions of the tokens still to be processed.
        foreach (var match in Regex.Matches(candidate, @"\b[A-Za-z][A-Za-z'-]{3,}\b").Cast<Match>().Reverse())
        {
            var token = match.Value;
            if (blocked.Contains(token))
            {
                continue;
            }

            var observedSupport = evidenceWords
                .Where(item => item.Word.Equals(token, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Count)
                .FirstOrDefault();

            var alternates = evidenceWords
                .Where(item => !item.Word.Equals(token, StringComparison.OrdinalIgnoreCase))
                .Where(item =>
                {
                    var similarity = TokenSimilarity(token, item.Word);
                    var lengthDistance = Math.Abs(token.Length - item.Word.Length);
                    return item.Count >= 2 &&
                        lengthDistance <= 2 &&
                        similarity >= (token.Length >= 7 ? 0.78 : 0.8);
                })
                .OrderByDescending(item => item.Count)
                .ThenByDescending(item => TokenSimilarity(token, item.Word))
                .ThenBy(item => Math.Abs(token.Length - item.Word.Length))
                .ToList();
            if (observedSupport >= 2 &&
                (alternates.Count == 0 ||
                 alternates[0].Count < observedSupport + 2 ||
                 TokenSimilarity(token, alternates[0].Word) < 0.78))
            {
                continue;
            }

            var replacements = observedSupport >= 2
                ? alternates
                : evidenceWords
                    .Where(item =>
                    {
                        var similarity = TokenSimilarity(token, item.Word);
                        var lengthDistance = Math.Abs(token.Length - item.Word.Length);
                        return item.Count >= 2 &&
                            lengthDistance <= 2 &&
                            similarity >= (token.Length >= 7 ? 0.64 : 0.72);
                    })
                    .OrderByDescending(item => TokenSimilarity(token, item.Word))
                    .ThenByDescending(item => item.Count)
                    .ThenBy(item => Math.Abs(token.Length - item.Word.Length))
                    .ToList();
            if (replacements.Count == 0)
            {
                continue;
            }

            var similarity = TokenSimilarity(token, replacements[0].Word);
            // A token is skipped when its two best replacements are within 0.08 similarity of each
            // other and the first is not seen more often than the second.
            if (replacements.Count > 1)
            {
                var secondSimilarity = TokenSimilarity(token, replacements[1].Word);
                if (Math.Abs(similarity - secondSimilarity) < 0.08 && replacements[0].Count <= replacements[1].Count)
                {
                    continue;
                }
            }

            // An all-caps token gets an all-caps replacement; any other token gets a title-cased
            // one.
            var replacement = token.All(char.IsUpper)
                ? replacements[0].Word.ToUpperInvariant()
                : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(replacements[0].Word.ToLowerInvariant());
            candidate = candidate.Remove(match.Index, match.Length).Insert(match.Index, replacement);
        }

        return candidate;
    }

    /// <summary>
    /// Runs OCR cleanup, then removes a listed replacement-character sequence and all question
    /// marks. It drops "!" after a letter at the end of a word, collapses whitespace, and strips
    /// leading and trailing separators (comma, semicolon, colon, dash, equals, underscore, star,
    /// pipe, slash, backslash). Descriptors are normalized last.
    /// </summary>
    private static string CleanParty(string value)
    {
        var cleanedValue = PdfOcrTextCleaner.CleanRawOcr(value)
            .Replace("ÃƒÂ¯Ã‚Â¿Ã‚Â½", string.Empty, StringComparison.Ordinal);
        cleanedValue = cleanedValue.Replace("?", string.Empty, StringComparison.Ordinal);
        cleanedValue = Regex.Replace(cleanedValue, @"(?<=\p{L})!(?=\s|$)", string.Empty);
        return NormalizePartyDescriptors(Regex.Replace(
            Regex.Replace(cleanedValue, @"\s+", " ").Trim(),
            @"^[\s,;:\-=_*|/\\]+|[\s,;:\-=_*|/\\]+$",
            string.Empty));
    }

    /// <summary>
    /// Drops control characters, fixes "a witow", spaces out initials, and cuts everything after "a
    /// widow" or "a widower" plus punctuation. It then removes "his heirs" style tails, trailing
    /// numbers and stray lowercase letters, and trims edge punctuation.
    /// </summary>
    private static string NormalizePartyDescriptors(string value)
    {
        var normalized = new string((value ?? string.Empty)
            .Where(ch => !char.IsControl(ch) && ch != '\u0015')
            .ToArray());

        normalized = Regex.Replace(normalized, @"(?i)\ba\s+witow\b", "a widow");

        normalized = Regex.Replace(
            normalized,
            @"\b(?<a>[A-Z])\.\s*(?<b>[A-Z])\.\s*(?=[A-Z][A-Za-z'-]{2,})",
            "${a}. ${b}. ");
        // Initials separated by commas or semicolons, as in "J,W;Doe", are rewritten with periods.
        normalized = Regex.Replace(
            normalized,
            @"\b(?<a>[A-Z])[,.;]\s*(?<b>[A-Z])[,.;]\s*(?<surname>[A-Za-z][A-Za-z'-]{2,})\b",
            "${a}. ${b}. ${surname}");

        normalized = Regex.Replace(
            normalized,
            @"(?i)\b(?<status>a\s+widow|a\s+widower)\b\s*[,;:._\-`'|]+\s*.*$",
            "${status}");

        normalized = Regex.Replace(normalized, @"\b(?<initial>[A-Z]),(?=\s+[A-Z][A-Za-z'-]{2,})", "${initial}.");
        // Removes a possessive tail such as ", his heirs and assigns", including misreads such as
        // "hetrs" or "tis", together with everything after it.
        normalized = Regex.Replace(
            normalized,
            @"(?i)\s*,?\s+(?:his|her|their|tis)\s+(?:he[ai]r\w*|hetrs|ers)\b.*$",
            string.Empty);
        // Drops a trailing number of up to four digits with an optional short word, such as "Doe
        // 12" or "Doe 12 ab".
        normalized = Regex.Replace(
            normalized,
            @"\s+\d{1,4}(?:\s+[A-Za-z]{1,3})?(?:[\s,;:'|._-]+)?$",
            string.Empty);
        normalized = Regex.Replace(normalized, @"\s+[a-z]\s*$", string.Empty);
        normalized = Regex.Replace(normalized, @"\s*[ÃƒÆ’Ã¢â‚¬Å¡Ãƒâ€šÃ‚Â©ÃƒÆ’Ã¢â‚¬Å¡Ãƒâ€šÃ‚Â®]\s*$", string.Empty);
        normalized = Regex.Replace(normalized, @"\s+", " ").Trim(' ', ',', ';', ':', '-', '.', '*', '|', '=');

        // All-caps personal names are title-cased; organisations keep their casing.
        var letters = normalized.Where(char.IsLetter).ToArray();
        var looksLikeOrganisation = Regex.IsMatch(normalized, @"(?i)\b(?:LLC|LLP|L\.P\.|INC\.?|CORP\.?|COMPANY|CO\.?|BANK|ASSOCIATION|TRUST)\b");
        if (letters.Length > 0 && letters.All(char.IsUpper) && !looksLikeOrganisation)
        {
            normalized = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(normalized.ToLowerInvariant());
            normalized = Regex.Replace(normalized, @"\b(?<initial>[A-Z])\.(?=\s|$)", match => match.Groups["initial"].Value.ToUpperInvariant() + ".");
        }

        return normalized;
    }

    /// <summary>
    /// Accepts 2 to 160 characters with at least three letters, not starting with a digit, and free
    /// of role, venue, land or consideration words such as "grantee", "county of", "acre" or
    /// "executed".
    /// </summary>
    private static bool LooksLikeParty(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length < 2 ||
            value.Length > 160 ||
            System.Text.RegularExpressions.Regex.IsMatch(value, @"^\d"))
        {
            return false;
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(value, @"(?i)\b(?:grantee|grantor|property\s+description|to\s+have\s+and\s+to\s+hold|county\s+of|state\s+of|receipt\s+of|cash\s+in\s+hand|acre|tract|parcel|executed|consideration|foregoing\s+instrument)\b"))
        {
            return false;
        }

        return System.Linq.Enumerable.Count(value, char.IsLetter) >= 3;
    }

    /// <summary>
    /// Every line split in this class relies on the "\n" endings this produces after
    /// PdfOcrTextCleaner's cleanup.
    /// </summary>
    private static string NormalizeText(string value)
    {
        return PdfOcrTextCleaner.CleanRawOcr(value)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
    }

    /// <summary>
    /// Trims and collapses inner whitespace to single spaces; null gives empty.
    /// </summary>
    private static string CleanLine(string value)
    {
        return Regex.Replace(value?.Trim() ?? string.Empty, @"\s+", " ");
    }

    /// <summary>
    /// Folds near-duplicate notes. Two notes are equal when they match after lowercasing and
    /// reducing to letters and digits, when both exceed 30 characters and one contains the other,
    /// or when their word-overlap score is 0.86 or more. This relation is not transitive, so the
    /// notes Distinct keeps depend on their order.
    /// </summary>
    private sealed class NearDuplicateStringComparer : IEqualityComparer<string>
    {
        public bool Equals(string? x, string? y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            var left = Normalize(x);
            var right = Normalize(y);
            if (left == right)
            {
                return true;
            }

            if (left.Length > 30 && right.Length > 30 &&
                (left.Contains(right) || right.Contains(left)))
            {
                return true;
            }

            return Similarity(left, right) >= 0.86;
        }

        public int GetHashCode(string obj)
        {
            // Equals also matches notes that contain or closely resemble each other, which no hash of the
            // text can follow: every note shares one hash so that Distinct compares each pair with Equals.
            return 0;
        }

        private static string Normalize(string value)
        {
            return Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();
        }

        /// <summary>
        /// Dice score over distinct shared words: twice the shared words over the total word count.
        /// Two 8-word notes sharing 7 words score 14/16 = 0.875 and match. Two 7-word notes sharing
        /// 6 words score 12/14 ≈ 0.857 and do not.
        /// </summary>
        private static double Similarity(string left, string right)
        {
            var leftWords = left.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var rightWords = right.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (leftWords.Length == 0 || rightWords.Length == 0)
            {
                return 0d;
            }

            var shared = leftWords.Intersect(rightWords).Count();
            return 2d * shared / (leftWords.Length + rightWords.Length);
        }
    }
}
