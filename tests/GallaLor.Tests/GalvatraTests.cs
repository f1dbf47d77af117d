using System.Globalization;
using System.Text.Json;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using GallaLor.functions;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace GallaLor.Tests;

// GALVATRA's OCR jobs on deed PDFs rendered by the test and read by Tesseract with Debian's tessdata.
// One class, so its tests never run side by side: GALLALOR_TESSDATA is process-wide.
public class GalvatraOcrTests
{
    private const string Tessdata = "/usr/share/tesseract-ocr/5/tessdata";

    /// <summary>
    /// xUnit makes a new instance per test, so this resets the variable after a test that points it
    /// elsewhere.
    /// </summary>
    public GalvatraOcrTests() => Environment.SetEnvironmentVariable("GALLALOR_TESSDATA", Tessdata);

    [Fact]
    public async Task Batch_writes_runsheet_rows_linked_by_book_and_page_flowchart_and_summary()
    {
        var input = TestEnvironment.NewFolder();
        // Scans are named by the book and page they are filed under, which is where PdfOcrEntryExtractor reads them.
        DeedPdf.Write(Path.Combine(input, "12-34 DR.pdf"), DeedPdf.WarrantyDeed);
        DeedPdf.Write(Path.Combine(input, "15-2 DR.pdf"), DeedPdf.MineralDeed);

        var result = await new PdfOcrBatchProcessor().ProcessDirectoryAsync(input, string.Empty);

        // An empty FlowchartError means the flowchart was written.
        Assert.Equal((2, 2, string.Empty), (result.PdfCount, result.InstrumentCount, result.FlowchartError));
        using (var book = new XLWorkbook(result.RunsheetPath))
        {
            var sheet = book.Worksheet("Runsheet");
            // Columns are found by header text, so the runsheet's column order may change without
            // breaking the test.
            var column = sheet.Row(1).CellsUsed().ToDictionary(c => c.GetString(), c => c.Address.ColumnNumber);
            string[] Row(int row) => new[] { "Instrument Name", "Grantor", "Grantee", "Instrument Date", "OCR Filed Date", "Recorded Date", "Book", "Page", "County", "OCR Relationship" }
                .Select(header => sheet.Cell(row, column[header]).GetString()).ToArray();
            // Dates are written as M/d/yyyy without leading zeros. The first deed has no
            // relationship.
            Assert.Equal(new[] { "Warranty Deed", "John Smith", "Mary Jones", "1/5/1905", "1/10/1905", "1/11/1905", "12", "34", "Harris", "" }, Row(2));
            // The mineral deed cites Volume 12, Page 34, the book and page of the other scan, so
            // it is linked as its child.
            Assert.Equal(new[] { "Mineral Deed", "Mary Jones", "Paul Brown", "3/9/1921", "3/12/1921", "3/14/1921", "15", "2", "Harris", "PARENT=12-34" }, Row(3));
        }

        Assert.Equal(Path.Combine(input, "GALVATRA Output", "GALVATRA Flowchart.xlsx"), result.FlowchartPath);
        using (var flowchart = SpreadsheetDocument.Open(result.FlowchartPath, false))
        {
            // Each shape's paragraphs are joined with "\n" to give one text per flowchart box.
            var boxes = flowchart.WorkbookPart!.WorksheetParts.Single().DrawingsPart!.WorksheetDrawing.Descendants<Xdr.Shape>()
                .Select(s => string.Join("\n", s.Descendants<A.Paragraph>().Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text)))))
                .ToList();
            // A box opens with the file name stem, the instrument name, the instrument date and
            // the recorded date; the filed date is not shown.
            Assert.Contains(boxes, b => b.StartsWith("12-34 DR\nWarranty Deed\n1/5/1905\n1/11/1905") && b.Contains("John Smith\nto\nMary Jones"));
            Assert.Contains(boxes, b => b.StartsWith("15-2 DR\nMineral Deed\n3/9/1921\n3/14/1921") && b.Contains("Mary Jones\nto\nPaul Brown"));
        }

        using var summary = JsonDocument.Parse(File.ReadAllText(result.SummaryPath));
        // The summary lists the documents in this order.
        Assert.Equal(new[] { "12-34 DR.pdf", "15-2 DR.pdf" },
            summary.RootElement.GetProperty("documents").EnumerateArray().Select(d => Path.GetFileName(d.GetProperty("inputPdf").GetString())));
    }

    [Fact]
    public async Task One_pdf_writes_its_text_summary_and_rendered_page()
    {
        var folder = TestEnvironment.NewFolder();
        var pdf = Path.Combine(folder, "deed.pdf");
        // A reserved royalty whose deed is cited by book and page only, beside a deed dated and recorded in a volume whose number starts alike.
        DeedPdf.Write(pdf, [.. DeedPdf.WarrantyDeed[..3],
            "SUBJECT HOWEVER to the 1/4 non-participating royalty interest reserved by Tom White in the deed to Mary Jones of record in Vol. 12, page 34 of the Deed Records of Harris County, Texas.",
            DeedPdf.WarrantyDeed[3],
            "The said land was conveyed to Mary Jones by Tom White by Warranty Deed dated May 2, 1890, recorded in Vol. 123, page 9 of the Deed Records of Harris County, Texas.",
            .. DeedPdf.WarrantyDeed[4..]]);
        var output = Path.Combine(folder, "ocr");
        // The date markers keep their slashes under a culture whose date separator is no slash.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");

        var result = await new PdfOcrProcessor().ProcessAsync(pdf, output);

        Assert.Equal(1, result.PageCount);
        // Average confidence is on a 0 to 100 scale.
        Assert.InRange(result.AverageConfidence, 80, 100);
        Assert.Equal(result.CombinedText, File.ReadAllText(Path.Combine(output, "ocr.txt")));
        Assert.StartsWith("===== PAGE 1 =====", result.CombinedText);
        Assert.Contains("That John Smith of the County of Harris", result.CombinedText);
        // This value is read from "Filed for record the 10th day of January, 1905".
        Assert.Contains("GALVATRA CERT FILED DATE=1/10/1905", result.CombinedText);
        // Within the note, "in the deed to" becomes "in the referenced deed to" and "of record in
        // Vol. 12" becomes "recorded in Vol. 12".
        Assert.Contains("GALVATRA NOTE SUBJECT HOWEVER=1/4 non-participating royalty interest reserved by Tom White in the referenced deed to Mary Jones, recorded in Vol. 12, page 34,", result.CombinedText);
        using var summary = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "ocr-summary.json")));
        Assert.Equal(1, summary.RootElement.GetProperty("pageCount").GetInt32());
        Assert.Equal(result.AverageConfidence, summary.RootElement.GetProperty("averageConfidence").GetDouble());
        Assert.Equal(Path.Combine(output, "rendered-pages", "page-001.png"), result.Pages.Single().RenderedImage);
        using var page = SKBitmap.Decode(result.Pages.Single().RenderedImage);
        // 8.5 in at 400 dpi is 3400 px. The range allows a few pixels lost to rounding.
        Assert.InRange(page.Width, 3390, 3400); // 8.5 in at 400 dpi
    }

    [Fact]
    public async Task Empty_or_missing_folder_and_missing_tessdata_end_in_their_messages()
    {
        var batch = new PdfOcrBatchProcessor();
        var empty = TestEnvironment.NewFolder();
        // An empty folder is refused before the tessdata check is reached.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => batch.ProcessDirectoryAsync(empty, string.Empty));
        Assert.Equal("No PDF files were found in the selected folder.", none.Message);

        var missing = Path.Combine(empty, "missing");
        // A missing folder is refused with DirectoryNotFoundException, not the empty-folder
        // message.
        var notFound = await Assert.ThrowsAsync<DirectoryNotFoundException>(() => batch.ProcessDirectoryAsync(missing, string.Empty));
        Assert.Equal("The selected OCR source folder does not exist: " + missing, notFound.Message);

        DeedPdf.Write(Path.Combine(empty, "deed.pdf"), DeedPdf.WarrantyDeed);
        // The tessdata check only runs once a PDF is present, so a deed is written first and the
        // variable points at an empty folder.
        Environment.SetEnvironmentVariable("GALLALOR_TESSDATA", TestEnvironment.NewFolder());
        var noTessdata = await Assert.ThrowsAsync<FileNotFoundException>(() => batch.ProcessDirectoryAsync(empty, string.Empty));
        Assert.Equal("Tesseract English language data (eng.traineddata) was not found. Place it in a 'tessdata' folder beside GallaLor.exe or set GALLALOR_TESSDATA.", noTessdata.Message);
    }
}

// The text rules after OCR, on PdfOcrResults built by hand.
public class GalvatraTextRuleTests
{
    /// <summary>
    /// Every page gets the document's confidence and the whole text's length, so page rules see the
    /// same values as the document.
    /// </summary>
    private static PdfOcrResult Ocr(string pdf, string text, double confidence = 92, int pages = 1) =>
        new(pdf, "/out", pages, 400, confidence, "/out/ocr.txt", "/out/ocr-summary.json", text,
            Enumerable.Range(1, pages).Select(p => new PdfOcrPageResult(p, (float)confidence, text.Length, $"page-{p:000}.png", $"page-{p:000}.txt")).ToList());

    private static string Lines(params string[] lines) => string.Join("\n", lines);

    [Fact]
    public void Extractor_reads_caption_parties_file_name_book_page_and_detail_dates_and_warns_on_unreadable_text()
    {
        // The file name "20-7 OPR" gives book 20, page 7 and recordation type OPR.
        var deed = Ocr("/in/20-7 OPR.pdf", Lines(
            "===== PAGE 1 =====",
            "PAUL BROWN -to- ANN BROWN",
            "THE STATE OF TEXAS",
            "COUNTY OF BRAZOS",
            "KNOW ALL MEN BY THESE PRESENTS: That I, Paul Brown, have granted, sold and conveyed",
            "unto the said Ann Brown all that land lying in Brazos County, Texas,",
            "and I warrant and forever defend the same, subject to a prior oil and gas lease of record in Volume 9, Page 4.",
            "===== PAGE 1 DETAIL OCR =====",
            "GALVATRA NOTE SUBJECT HOWEVER = to a prior oil and gas lease of record in Volume 9, Page 4",
            "GALVATRA EXECUTION DATE=6/1/1930",
            "GALVATRA CERT FILED DATE=6/3/1930",
            "GALVATRA CERT RECORDED DATE=6/4/1930"));

        var extracted = new PdfOcrEntryExtractor().Extract(deed);

        var e = extracted.Entry;
        Assert.Equal(("Warranty Deed", "Paul Brown", "Ann Brown", "Brazos", "TX"), (e.InstrumentName, e.Grantor, e.Grantee, e.County, e.State));
        Assert.Equal(("20", "7", "OPR"), (e.Book, e.Page, e.RecordationType));
        // All three dates come from the GALVATRA markers in the detail section.
        Assert.Equal(("6/1/1930", "6/3/1930", "6/4/1930"), (e.InstrumentDate, extracted.FiledDate, e.RecordedDate));
        // The spaces around "=" in the note marker are dropped and the note is written as "SUBJECT
        // HOWEVER: ...".
        Assert.Equal("SUBJECT HOWEVER: to a prior oil and gas lease of record in Volume 9, Page 4", e.AbstractorsNotes);
        Assert.Empty(extracted.Warnings);

        var unreadable = new PdfOcrEntryExtractor().Extract(Ocr("/in/scan.pdf", "===== PAGE 1 =====\nilli ~~ 4a", confidence: 41));
        // At 41 the warnings are, in this order, the overall one, the page one, then one for each
        // field not found. Percentages have one decimal.
        Assert.Equal(new[]
        {
            "Overall OCR confidence is 41.0%. Review this document closely.",
            "OCR confidence on page 1 is 41.0%. Handwriting, stamps, faint text, or scan degradation may be present; uncorroborated values from this page require review.",
            "Instrument name was not identified with enough confidence.",
            "Instrument date was not identified with enough confidence.",
            "Grantor was not identified with enough confidence.",
            "Grantee was not identified with enough confidence.",
            "Property county was not identified with enough confidence.",
        }, unreadable.Warnings);
    }

    [Fact]
    public void Quality_gate_withholds_artifacts_corrects_county_flags_low_confidence_and_infers_segment_page()
    {
        var ocr = Ocr("/in/12-34.pdf", Lines("===== PAGE 2 =====", "land in Brazos County, Texas, recorded in the Brazos County records"), confidence: 50, pages: 2);
        var entry = new ParsedEntry { Grantor = "KNOW ALL MEN BY THESE PRESENTS", Grantee = "Ann | Brown", County = "Brazo", TractDescription = "{{ 4a ~~", Page = "34", EntryName = "12-34" };
        // This is segment 2 of 2, starting on PDF page 2, with inferred record page 35, which
        // replaces the entry's page 34.
        var segment = new PdfOcrInstrumentSegment(ocr, 2, 2, 2, false, true, "35");

        var gated = PdfOcrFieldQualityGate.Apply(ocr, new PdfOcrExtractedDocument(ocr.InputPdf, 50, entry, "", [], "", ""), segment);

        var e = gated.Entry;
        // "Brazo" is corrected to "Brazos" found in the text. The boilerplate grantor and the
        // piped grantee are withheld. The entry name gains " [Instrument 2]".
        Assert.Equal(("", "", "Brazos", "", "35", "12-34 [Instrument 2]"), (e.Grantor, e.Grantee, e.County, e.TractDescription, e.Page, e.EntryName));
        Assert.Equal(new[]
        {
            "Grantor text was withheld because it contained OCR artifacts or did not resemble a defensible party name.",
            "Grantee text was withheld because it contained OCR artifacts or did not resemble a defensible party name.",
            "Tract description was withheld because OCR quality made the acreage/property text unreliable.",
            "REVIEW REQUIRED: OCR confidence is 50.0%. This document is likely handwritten or severely degraded. Populated fields were retained because they have field-level OCR evidence; verify them against the source image.",
            "Instrument segment 2 of 2 was detected inside a multi-instrument PDF; verify the segment boundary against the scanned deed-book page.",
            "Deed-record page 35 was inferred from the confirmed first record page plus the scanned PDF page offset; verify against the deed-book image.",
        }, gated.Warnings);
    }

    [Fact]
    public void Segmenter_splits_two_instruments_of_one_pdf_at_their_captions()
    {
        // Each instrument opens with an upper-case "GRANTOR -to- GRANTEE" caption, where the split
        // is expected.
        static IEnumerable<string> Instrument(string grantor, string grantee) =>
            new[] { $"{grantor.ToUpperInvariant()} -to- {grantee.ToUpperInvariant()}", "THE STATE OF TEXAS", "COUNTY OF HARRIS", "KNOW ALL MEN BY THESE PRESENTS:" }
                .Concat(Enumerable.Range(1, 20).Select(i => $"That {grantor} grants, sells and conveys unto {grantee} tract {i} in Harris County, Texas."));
        var text = Lines(new[] { "===== PAGE 1 =====", "34" }.Concat(Instrument("John Smith", "Mary Jones"))
            .Append("===== PAGE 2 =====").Concat(Instrument("Paul Brown", "Ann Brown")).ToArray());

        var segments = new PdfOcrInstrumentSegmenter().Segment(Ocr("/in/12-34.pdf", text, pages: 2));

        // Only the second segment needs review, because its record page is inferred.
        Assert.Equal(new[] { (1, 2, 1, false), (2, 2, 2, true) },
            segments.Select(s => (s.SegmentIndex, s.SegmentCount, s.StartPdfPage, s.RecordingPageNeedsReview)));
        Assert.StartsWith("JOHN SMITH -to- MARY JONES", segments[0].Ocr.CombinedText);
        Assert.DoesNotContain("Paul Brown", segments[0].Ocr.CombinedText);
        Assert.StartsWith("PAUL BROWN -to- ANN BROWN", segments[1].Ocr.CombinedText);
        Assert.Equal("35", segments[1].InferredRecordPage); // file name's page 34, printed on page 1, plus one scanned page
    }

    [Fact]
    public void Text_cleaner_normalises_lines_and_splits_main_header_and_detail_sections()
    {
        // This line holds curly quotes, an em dash, a BEL character, leading and repeated spaces,
        // an artifact-only line and two blank lines.
        var raw = Lines("===== PAGE 1 =====", "  \u201CWARRANTY\u201D   DEED \u2014 Smith\u0007", "___ ~~~", "", "", "GALVATRA HISTORIC GRANTOR=John  Smith",
            "===== PAGE 1 HEADER OCR =====", "WARRANTY DEED", "===== PAGE 1 DETAIL OCR =====", "Filed for record", "===== PAGE 2 =====", "page two", "");

        // Quotes and dashes become ASCII, the control character goes and runs of spaces shrink to
        // one. The artifact line goes and the two blanks become one, but the marker line keeps its
        // double space. The trailing empty line is dropped and lines are joined with
        // Environment.NewLine.
        Assert.Equal(string.Join(Environment.NewLine, "===== PAGE 1 =====", "\"WARRANTY\" DEED - Smith", "", "GALVATRA HISTORIC GRANTOR=John  Smith",
            "===== PAGE 1 HEADER OCR =====", "WARRANTY DEED", "===== PAGE 1 DETAIL OCR =====", "Filed for record", "===== PAGE 2 =====", "page two"), PdfOcrTextCleaner.CleanRawOcr(raw));
        // Main text drops the HEADER and DETAIL sections up to the next PAGE marker.
        Assert.Equal(string.Join(Environment.NewLine, "===== PAGE 1 =====", "\"WARRANTY\" DEED - Smith", "", "GALVATRA HISTORIC GRANTOR=John  Smith", "===== PAGE 2 =====", "page two"),
            PdfOcrTextCleaner.ExtractMainOcrText(raw));
        Assert.Equal("WARRANTY DEED", PdfOcrTextCleaner.ExtractHeaderOcrText(raw));
        Assert.Equal("Filed for record", PdfOcrTextCleaner.ExtractDetailOcrText(raw));
    }

    [Fact]
    public void Reconciler_links_a_parent_in_the_batch_and_lists_a_conveyance_missing_from_it()
    {
        static PdfOcrBatchDocumentResult Document(string book, string page, string grantor, string grantee, string date, string text)
        {
            var pdf = $"/in/{book}-{page}.pdf";
            var entry = new ParsedEntry { Book = book, Page = page, Grantor = grantor, Grantee = grantee, InstrumentDate = date, County = "Harris", State = "TX" };
            return new(Ocr(pdf, "===== PAGE 1 =====\n" + text), new PdfOcrExtractedDocument(pdf, 92, entry, "", [], "", ""));
        }

        var parent = Document("12", "34", "John Smith", "Mary Jones", "1/5/1905", "recorded in Volume 12, Page 34 of the Deed Records");
        var child = Document("15", "2", "Mary Jones", "Paul Brown", "3/9/1921",
            "being the same land conveyed to Mary Jones by John Smith by Warranty Deed dated January 5, 1905, recorded in Volume 12, Page 34 " +
            "of the Deed Records of Harris County, Texas, and conveyed to John Smith by Tom White by Warranty Deed dated May 2, 1890, " +
            "recorded in Volume 3, Page 9 of the Deed Records of Harris County, Texas; subject to an easement recorded in Volume 7, Page 1 of the Deed Records.");

        // The parent cites its own Volume 12, Page 34. The child cites 12-34, the 3-9 deed from
        // Tom White, and an easement at 7-1.
        var reconciled = new PdfOcrBatchReconciler().Reconcile([parent, child]);

        // The parent's citation of its own book and page makes no relationship.
        Assert.Equal(("", ""), (reconciled[0].Extracted.OcrRelationship, reconciled[0].Extracted.OcrMissingReferencesJson));
        Assert.Equal("PARENT=12-34", reconciled[1].Extracted.OcrRelationship);
        // Only the 3-9 deed, not present in the batch, is listed; the easement is not. The date
        // "May 2, 1890" is written as 5/2/1890, and the source is the file name only.
        var missing = Assert.Single(JsonSerializer.Deserialize<List<MissingOwnershipReference>>(reconciled[1].Extracted.OcrMissingReferencesJson)!);
        Assert.Equal(("3", "9", "Tom White", "John Smith", "5/2/1890", "Harris", "Warranty Deed", "15-2.pdf"),
            (missing.Book, missing.Page, missing.Grantor, missing.Grantee, missing.InstrumentDate, missing.County, missing.InstrumentName, missing.SourceDocument));
    }
}

// Renders typed deed text onto a one-page Letter PDF, as a scanner-free stand-in for a recorded deed.
internal static class DeedPdf
{
    public static readonly string[] WarrantyDeed =
    {
        "WARRANTY DEED",
        "THE STATE OF TEXAS, COUNTY OF HARRIS",
        "That John Smith of the County of Harris, State of Texas, for and in consideration of the sum of Ten Dollars cash in hand paid by Mary Jones, the receipt of which is hereby acknowledged, has granted, sold and conveyed, and does grant, sell and convey unto the said Mary Jones all that certain tract of land situated in Harris County, Texas, being 40 acres out of the William Brown Survey, Abstract 12.",
        "TO HAVE AND TO HOLD the above described premises unto the said Mary Jones, her heirs and assigns forever, and I bind myself and my heirs to warrant and forever defend the title to the said premises.",
        "WITNESS my hand this 5th day of January, 1905.",
        "John Smith",
        "BEFORE ME, the undersigned authority, on this day personally appeared John Smith, known to me to be the person whose name is subscribed to the foregoing instrument.",
        "Filed for record the 10th day of January, 1905, and recorded the 11th day of January, 1905, in Volume 12, Page 34 of the Deed Records of Harris County, Texas.",
    };

    public static readonly string[] MineralDeed =
    {
        "MINERAL DEED",
        "THE STATE OF TEXAS, COUNTY OF HARRIS",
        "That Mary Jones of the County of Harris, State of Texas, for and in consideration of the sum of Ten Dollars cash in hand paid by Paul Brown, the receipt of which is hereby acknowledged, has granted, sold and conveyed, and does grant, sell and convey unto the said Paul Brown an undivided one-half interest in the oil, gas and other minerals in and under all that certain tract of land situated in Harris County, Texas, being 40 acres out of the William Brown Survey, Abstract 12, being the same land conveyed to Mary Jones by John Smith by Warranty Deed dated January 5, 1905, recorded in Volume 12, Page 34 of the Deed Records of Harris County, Texas.",
        "TO HAVE AND TO HOLD the said interest unto the said Paul Brown, his heirs and assigns forever, and I bind myself and my heirs to warrant and forever defend the title to the said interest.",
        "WITNESS my hand this 9th day of March, 1921.",
        "Mary Jones",
        "BEFORE ME, the undersigned authority, on this day personally appeared Mary Jones, known to me to be the person whose name is subscribed to the foregoing instrument.",
        "Filed for record the 12th day of March, 1921, and recorded the 14th day of March, 1921, in Volume 15, Page 2 of the Deed Records of Harris County, Texas.",
    };

    // The first line is the centred title; the others are paragraphs wrapped to 6.5 inches.
    public static void Write(string path, string[] deed)
    {
        using var stream = File.Create(path);
        using var document = SKDocument.CreatePdf(stream);
        // 612 by 792 points is Letter size, 8.5 by 11 in at 72 points per inch.
        var canvas = document.BeginPage(612, 792);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var body = new SKFont(SKTypeface.FromFamilyName("DejaVu Serif"), 12);
        using var title = new SKFont(SKTypeface.FromFamilyName("DejaVu Serif", SKFontStyle.Bold), 16);
        // x = 306 is the page's horizontal centre.
        canvas.DrawText(deed[0], 306, 80, SKTextAlign.Center, title, ink);
        var y = 120f;
        foreach (var paragraph in deed.Skip(1))
        {
            var line = string.Empty;
            // A single word wider than the limit still goes alone on its line, because a break
            // needs a non-empty line.
            foreach (var word in paragraph.Split(' '))
            {
                // 468 points is 6.5 in. With the 72-point left margin, this leaves one inch on the
                // right.
                if (line.Length > 0 && body.MeasureText(line + " " + word) > 468)
                {
                    // Lines step down 17 points for the 12-point body font. Paragraphs end with a
                    // further 28.
                    canvas.DrawText(line, 72, y, SKTextAlign.Left, body, ink);
                    (line, y) = (word, y + 17);
                }
                else
                {
                    line = line.Length == 0 ? word : line + " " + word;
                }
            }

            canvas.DrawText(line, 72, y, SKTextAlign.Left, body, ink);
            y += 28;
        }

        document.EndPage();
        // Close finishes the PDF before the stream is disposed.
        document.Close();
    }
}
