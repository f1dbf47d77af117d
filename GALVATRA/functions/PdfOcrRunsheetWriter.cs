/*
 * Builds an Excel workbook from OCR-extracted recording documents and saves it to the given path.
 * Write fills a "Runsheet" sheet with one row per document: fifteen visible recording fields, then
 * six hidden OCR metadata columns. It then calls WriteReviewSheet, which adds an "OCR Review"
 * sheet repeating key fields with confidence and warnings laid out for checking. Both sheets live
 * in one in-memory workbook that is saved only after the second sheet is added. The records
 * declared alongside carry OCR progress, per-page results and run totals.
 */
using ClosedXML.Excel;
using PDFtoImage;
using RapidOcrNet;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace GallaLor.functions;

public sealed record PdfOcrProgress(int Percent, string Status, int CurrentPage, int PageCount);

public sealed record PdfOcrPageResult(
    int PageNumber,
    float MeanConfidence,
    int CharacterCount,
    string RenderedImage,
    string TextFile
);

public sealed record PdfOcrResult(
    string InputPdf,
    string OutputFolder,
    int PageCount,
    int RenderDpi,
    double AverageConfidence,
    string CombinedTextFile,
    string SummaryFile,
    string CombinedText,
    IReadOnlyList<PdfOcrPageResult> Pages
);

public sealed class PdfOcrRunsheetWriter
{
    /// <summary>
    /// Header order fixes columns 1–15 used by the hard-coded cell indexes in Write and by the
    /// widths array, so inserting or reordering a header shifts all of them.
    /// </summary>
    private static readonly string[] Headers = new[]
    {
        "Recordation Type", "Instrument Name", "Instrument Type", "Instrument Number",
        "Instrument Date", "Effective Date", "Recorded Date", "Book", "Page", "County", "State",
        "Grantor", "Grantee", "Tract Description", "Abstractor's Notes"
    };

    public void Write(string outputPath, IReadOnlyList<PdfOcrExtractedDocument> documents)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Runsheet");

        for (var col = 1; col <= Headers.Length; col++) sheet.Cell(1, col).Value = Headers[col - 1];
        var metaHeaders = new[] { "OCR Filed Date", "OCR Confidence", "OCR Warnings", "OCR Relationship", "OCR Missing References", "OCR Source PDF" };
        // Metadata headers start at column 16, right after the fifteen Headers; the six entries
        // fill columns 16–21, which are later hidden.
        for (var i = 0; i < metaHeaders.Length; i++) sheet.Cell(1, 16 + i).Value = metaHeaders[i];

        var row = 2;
        foreach (var doc in documents)
        {
            var e = doc.Entry;
            sheet.Cell(row, 1).Value = e.RecordationType;
            sheet.Cell(row, 2).Value = e.InstrumentName;
            sheet.Cell(row, 3).Value = e.InstrumentType;
            sheet.Cell(row, 4).Value = e.InstrumentNumber;
            sheet.Cell(row, 5).Value = e.InstrumentDate;
            sheet.Cell(row, 6).Value = e.EffectiveDate;
            sheet.Cell(row, 7).Value = e.RecordedDate;
            sheet.Cell(row, 8).Value = e.Book;
            sheet.Cell(row, 9).Value = e.Page;
            sheet.Cell(row, 10).Value = e.County;
            sheet.Cell(row, 11).Value = e.State;
            sheet.Cell(row, 12).Value = e.Grantor;
            sheet.Cell(row, 13).Value = e.Grantee;
            sheet.Cell(row, 14).Value = e.TractDescription;
            sheet.Cell(row, 15).Value = e.AbstractorsNotes;
            sheet.Cell(row, 16).Value = doc.FiledDate;
            sheet.Cell(row, 17).Value = doc.OcrConfidence;
            // Warnings share one cell, separated by " | "; an empty list gives an empty string.
            sheet.Cell(row, 18).Value = string.Join(" | ", doc.Warnings);
            sheet.Cell(row, 19).Value = doc.OcrRelationship;
            sheet.Cell(row, 20).Value = doc.OcrMissingReferencesJson;
            sheet.Cell(row, 21).Value = Path.GetFileName(doc.InputPdf);
            row++;
        }

        // Row ends one past the last written row, so row - 1 is the last data row; with no
        // documents row stays 2 and the range covers only the header row.
        var full = sheet.Range(1, 1, Math.Max(1, row - 1), 21);
        full.Style.Font.FontName = "Calibri";
        full.Style.Font.FontSize = 11;
        full.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        full.Style.Alignment.WrapText = true;
        sheet.Range(1, 1, 1, 21).Style.Font.Bold = true;
        sheet.Range(1, 1, 1, 21).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        sheet.SheetView.FreezeRows(1);

        // One width per visible column; the 14.0 literal makes the array double so the integer
        // literals convert.
        var widths = new[] { 14.0, 22, 20, 16, 14, 14, 14, 10, 10, 16, 9, 30, 30, 30, 55 };
        for (var i = 1; i <= 15; i++) sheet.Column(i).Width = widths[i - 1];
        // Columns 16–21 keep OCR metadata in the file without showing it on the runsheet.
        for (var i = 16; i <= 21; i++) sheet.Column(i).Hide();

        WriteReviewSheet(workbook, documents);
        // GetFullPath makes a bare file name resolve against the current directory, so
        // GetDirectoryName yields a folder rather than null.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        workbook.SaveAs(outputPath);
    }

    private static void WriteReviewSheet(XLWorkbook workbook, IReadOnlyList<PdfOcrExtractedDocument> documents)
    {
        var sheet = workbook.Worksheets.Add("OCR Review");
        var headers = new[]
        {
            "Source PDF", "OCR Confidence", "Instrument", "Book", "Page", "County", "State",
            "Grantor", "Grantee", "Instrument Date", "Filed Date", "Recorded Date",
            "Relationship", "Warnings / Review", "Missing Ownership References"
        };
        for (var i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];

        for (var i = 0; i < documents.Count; i++)
        {
            var row = i + 2;
            var d = documents[i];
            var e = d.Entry;
            sheet.Cell(row, 1).Value = Path.GetFileName(d.InputPdf);
            // Confidence is divided by 100 so the "0.0%" format reads right: 87.5 becomes 0.875
            // and shows as 87.5%. Runsheet column 17 holds the raw, unscaled value.
            sheet.Cell(row, 2).Value = d.OcrConfidence / 100d;
            sheet.Cell(row, 2).Style.NumberFormat.Format = "0.0%";
            sheet.Cell(row, 3).Value = e.InstrumentName;
            sheet.Cell(row, 4).Value = e.Book;
            sheet.Cell(row, 5).Value = e.Page;
            sheet.Cell(row, 6).Value = e.County;
            sheet.Cell(row, 7).Value = e.State;
            sheet.Cell(row, 8).Value = e.Grantor;
            sheet.Cell(row, 9).Value = e.Grantee;
            sheet.Cell(row, 10).Value = e.InstrumentDate;
            sheet.Cell(row, 11).Value = d.FiledDate;
            sheet.Cell(row, 12).Value = e.RecordedDate;
            sheet.Cell(row, 13).Value = d.OcrRelationship;
            // Joined with newlines and wrapped, each warning shows on its own line in the cell.
            sheet.Cell(row, 14).Value = string.Join(Environment.NewLine, d.Warnings);
            sheet.Cell(row, 15).Value = d.OcrMissingReferencesJson;
        }

        // Documents.Count + 1 is the last data row; with zero documents the range is the header
        // row alone.
        var full = sheet.Range(1, 1, Math.Max(1, documents.Count + 1), headers.Length);
        full.Style.Font.FontName = "Calibri";
        full.Style.Font.FontSize = 10;
        full.Style.Alignment.WrapText = true;
        full.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
        sheet.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        sheet.Column(1).Width = 28;
        sheet.Column(2).Width = 13;
        sheet.Columns(3, 13).Width = 20;
        // This runs after the 3–13 setting, so Grantor and Grantee end at 32 instead of 20;
        // reversing the two lines would narrow them.
        sheet.Columns(8, 9).Width = 32;
        sheet.Column(14).Width = 65;
        sheet.Column(15).Width = 50;
    }
}
