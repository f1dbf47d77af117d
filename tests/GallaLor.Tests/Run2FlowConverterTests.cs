using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using GallaLor.functions;
using A = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace GallaLor.Tests;

// Run2FlowConverter through the Excel stand-in: the flowchart is asserted from the saved .xlsx.
public class Run2FlowConverterTests
{
    /// <summary>
    /// The runsheet comes from RunsheetWriter, so this covers the same layout the suite itself
    /// produces.
    /// </summary>
    [Fact]
    public void Converts_a_RunsheetWriter_runsheet_into_boxes_and_arrows()
    {
        var folder = TestEnvironment.NewFolder();
        var input = Path.Combine(folder, "Tract 1018-103.xlsx");
        new RunsheetWriter().WriteRunsheet(input, new List<ParsedEntry>
        {
            new() { InstrumentName = "Warranty Deed", InstrumentDate = "1/5/1905", Book = "12", Page = "34", County = "Harris", State = "Texas", Grantor = "John Smith", Grantee = "Mary Jones", AbstractorsNotes = "NMR: M&B" },
            new() { InstrumentName = "Mineral Deed", InstrumentDate = "3/9/1921", Book = "15", Page = "2", Grantor = "Mary Jones", Grantee = "Acme Oil Company" },
            new() { InstrumentName = "Affidavit of Heirship", InstrumentDate = "6/1/1930", Book = "20", Page = "7", Grantor = "Mary Jones", Grantee = "Heirs of Mary Jones" },
        });

        // The tract name reaches the title only through the input file name; none of the entries
        // carry it.
        var (texts, arrows, printArea, rightmost) = ConvertAndRead(input, folder);

        Assert.Equal(5, texts.Count); // title, three entries, landman
        Assert.StartsWith("Limited Mineral Flowchart\nTract 1018-103", texts[0]);
        // The county and state come from the entries, with "Texas" shortened to "TX" in the title.
        Assert.EndsWith("Harris County, TX", texts[0]);
        // Each entry box starts with book-page, then instrument name and date, with grantor and
        // grantee on separate lines joined by "to".
        Assert.Contains(texts, t => t.StartsWith("12-34\nWarranty Deed\n1/5/1905") && t.Contains("John Smith\nto\nMary Jones"));
        Assert.Contains(texts, t => t.StartsWith("15-2\nMineral Deed") && t.Contains("Mary Jones\nto\nAcme Oil Company"));
        Assert.Contains(texts, t => t.StartsWith("20-7\nAffidavit of Heirship"));
        // Shapes are read in drawing order, so the title comes first and the landman box last.
        Assert.StartsWith("Landman:", texts[4]);
        // Every connector must end in a triangle arrowhead; one without a tail end would read as
        // "none".
        Assert.Equal(new[] { "triangle", "triangle", "triangle" }, arrows);
        // The sheet name is quoted because it holds a space, and both corners are absolute
        // references.
        Assert.Matches(@"^'Generated Flowchart'!\$A\$1:\$[A-Z]+\$\d+$", printArea);
        // The print area reaches past the rightmost box: columns are 2.25 characters, about 15.75 points, wide.
        var lastColumn = printArea!.Split('$')[3].Aggregate(0, (n, c) => n * 26 + c - 'A' + 1);
        // For "'Generated Flowchart'!$A$1:$AB$60" the fourth piece is "AB", so 1 * 26 + 2 = 28
        // columns, or 441 points.
        Assert.True(lastColumn * 15.75 >= rightmost, $"{printArea} ends before {rightmost} pt");
    }

    [Fact]
    public void Reads_header_below_title_rows_and_OCR_parent_links()
    {
        var folder = TestEnvironment.NewFolder();
        var input = Path.Combine(folder, "ocr.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("OCR");
            // A title row sits above the header, and the header is on row 3, so the reader has to
            // search for it.
            sheet.Cell(1, 1).Value = "OCR runsheet, Harris County";
            string[][] rows =
            {
                new[] { "Instrument Name", "Instrument Date", "Book", "Page", "Grantor", "Grantee", "OCR Relationship" },
                new[] { "Warranty Deed", "1/5/1905", "12", "34", "John Smith", "Mary Jones", "" },
                new[] { "Mineral Deed", "3/9/1921", "15", "2", "Mary Jones", "Acme Oil Company", "" },
                new[] { "Affidavit of Heirship", "6/1/1930", "20", "7", "Paul Brown", "Ann Brown", "PARENT=15-2" },
                new[] { "Probate", "6/1/1931", "21", "8", "Carl White", "Eve White", "" },
                new[] { "Release", "7/2/1935", "22", "9", "Lee Gray", "Tom Green", "PARENT=15-2" },
            };
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 3, c + 1).Value = rows[r][c];
            // Row 7 is the Probate row and column 3 is Book.
            sheet.Cell(7, 3).Value = 21000; // a numeric book is no date
            book.SaveAs(input);
        }

        var (texts, arrows, _, _) = ConvertAndRead(input, folder);

        // Title, five entries and landman.
        Assert.Equal(7, texts.Count);
        Assert.Contains(texts, t => t.StartsWith("20-7\nAffidavit of Heirship"));
        // Probate's grantor matches no earlier grantee and it has no OCR parent, so it is placed
        // but flagged.
        Assert.Contains(texts, t => t.StartsWith("REVIEW - LINK NOT PROVEN\n21000-8\nProbate"));
        Assert.Equal(4, arrows.Count); // main chain, two linked branches, landman; none to the unproven branch
        // The landman arrow comes straight down from the last main-chain box, not from the right-hand branch boxes beside it.
        using var document = SpreadsheetDocument.Open(Path.Combine(folder, "flowchart.xlsx"), false);
        // This relies on the landman connector being the last one written to the drawing.
        var landmanArrow = document.WorkbookPart!.WorksheetParts.Single().DrawingsPart!.WorksheetDrawing.Descendants<Xdr.ConnectionShape>().Last();
        // 12700 EMUs make a point, so the arrow starts 427.5 points from the left and, with zero
        // width, runs straight down.
        Assert.Equal((427.5, 0), (landmanArrow.Descendants<A.Offset>().Single().X!.Value / 12700.0, landmanArrow.Descendants<A.Extents>().Single().Cx!.Value));
    }

    [Fact]
    public void Missing_input_and_empty_runsheet_end_in_the_converters_messages()
    {
        var folder = TestEnvironment.NewFolder();
        var output = Path.Combine(folder, "out.xlsx");
        var missing = Assert.Throws<FileNotFoundException>(() =>
            new Run2FlowConverter().ConvertRunsheetToFlowchart(Path.Combine(folder, "none.xlsx"), output));
        Assert.Equal("The selected runsheet file does not exist.", missing.Message);

        var empty = Path.Combine(folder, "empty.xlsx");
        new RunsheetWriter().WriteRunsheet(empty, new List<ParsedEntry>());
        var error = Assert.Throws<InvalidOperationException>(() => new Run2FlowConverter().ConvertRunsheetToFlowchart(empty, output));
        Assert.Equal("No usable runsheet rows were found in the selected workbook.", error.Message);
        // Failing on empty input must leave no output file behind.
        Assert.False(File.Exists(output));
    }

    // Converts, then reads the text boxes' texts (paragraphs joined by \n), the connectors' end arrowheads, the print area
    // and the rightmost shape edge in points.
    private static (List<string> Texts, List<string> Arrows, string? PrintArea, double Rightmost) ConvertAndRead(string input, string folder)
    {
        var output = Path.Combine(folder, "flowchart.xlsx");
        new Run2FlowConverter().ConvertRunsheetToFlowchart(input, output);

        using var document = SpreadsheetDocument.Open(output, false);
        var workbookPart = document.WorkbookPart!;
        var sheet = workbookPart.Workbook.Descendants<Sheet>().Single();
        Assert.Equal("Generated Flowchart", sheet.Name?.Value);
        var drawing = ((WorksheetPart)workbookPart.GetPartById(sheet.Id!.Value!)).DrawingsPart!.WorksheetDrawing;

        var texts = drawing.Descendants<Xdr.Shape>()
            .Select(s => string.Join("\n", s.Descendants<A.Paragraph>().Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text)))))
            .ToList();
        var arrows = drawing.Descendants<Xdr.ConnectionShape>()
            .Select(c => c.Descendants<A.TailEnd>().SingleOrDefault()?.Type?.InnerText ?? "none")
            .ToList();
        var printArea = workbookPart.Workbook.Descendants<DefinedName>().SingleOrDefault(n => n.Name == "_xlnm.Print_Area")?.Text;
        // Offset plus extent is each shape's right edge in EMUs; dividing by 12700 gives points.
        var rightmost = drawing.Descendants<A.Transform2D>().Max(x => (x.Offset!.X!.Value + x.Extents!.Cx!.Value) / 12700.0);
        return (texts, arrows, printArea, rightmost);
    }
}
