/*
 * Writes a list of run sheet entries to a new Excel workbook with one sheet, using ClosedXML.
 * Export runs three steps in a fixed order: the styled header goes in row 1, then one styled row
 * per entry from row 2. Sheet-wide formatting runs last, so its used-range filter and font cover
 * both header and data. All three steps share the column positions, so a column added in one must
 * be added in the others.
 */
using ClosedXML.Excel;
using GallaLor.classes;
using System.Collections.Generic;

namespace GallaLor
{
    public static class RunSheetExporter
    {
        public static void Export(
            string outputPath,
            List<RunSheetEntry> entries)
        {
            // Disposing the workbook happens only after SaveAs has written the file; exceptions
            // from the save propagate to the caller.
            using (var workbook = new XLWorkbook())
            {
                var ws = workbook.Worksheets.Add("Runsheet");

                BuildHeader(ws);
                BuildRows(ws, entries);
                ApplySheetFormatting(ws);

                workbook.SaveAs(outputPath);
            }
        }

        private static void BuildHeader(IXLWorksheet ws)
        {
            ws.Cell("A1").Value = "#";

            ws.Cell("B1").Value = "Instrument Date";
            ws.Cell("C1").Value = "Recorded Date";
            ws.Cell("D1").Value = "Book/Page";

            ws.Cell("E1").Value = "Document Type";

            ws.Cell("F1").Value = "Grantor";
            ws.Cell("G1").Value = "Grantee";

            ws.Cell("H1").Value = "Action";
            ws.Cell("I1").Value = "Description";
            ws.Cell("J1").Value = "Notes";

            // The ten header cells in columns A to J match the column numbers 1 to 10 that
            // BuildRows writes.
            var headerRange = ws.Range("A1:J1");

            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontColor = XLColor.White;

            headerRange.Style.Fill.BackgroundColor =
                XLColor.FromHtml("#1F4E78");

            headerRange.Style.Alignment.Horizontal =
                XLAlignmentHorizontalValues.Center;

            headerRange.Style.Alignment.Vertical =
                XLAlignmentVerticalValues.Center;

            headerRange.Style.Alignment.WrapText = true;

            headerRange.Style.Border.OutsideBorder =
                XLBorderStyleValues.Thin;

            headerRange.Style.Border.InsideBorder =
                XLBorderStyleValues.Thin;

            ws.Row(1).Height = 30;
        }

        private static void BuildRows(
            IXLWorksheet ws,
            List<RunSheetEntry> entries)
        {
            // Row 1 holds the header, so the entry at list position i lands in row i + 2, and the
            // first entry goes to row 2. The # column shows entry.Number, not this position.
            int row = 2;

            foreach (var entry in entries)
            {
                ws.Cell(row, 1).Value = entry.Number;

                ws.Cell(row, 2).Value =
                    entry.InstrumentDate;

                ws.Cell(row, 3).Value =
                    entry.RecordedDate;

                ws.Cell(row, 4).Value =
                    entry.BookPage;

                ws.Cell(row, 5).Value =
                    entry.DocumentType;

                ws.Cell(row, 6).Value =
                    entry.Grantor;

                ws.Cell(row, 7).Value =
                    entry.Grantee;

                ws.Cell(row, 8).Value =
                    entry.Action;

                ws.Cell(row, 9).Value =
                    entry.Description;

                ws.Cell(row, 10).Value =
                    entry.Notes;

                var range = ws.Range(row, 1, row, 10);

                range.Style.Alignment.Vertical =
                    XLAlignmentVerticalValues.Top;

                range.Style.Alignment.WrapText = true;

                range.Style.Border.OutsideBorder =
                    XLBorderStyleValues.Thin;

                range.Style.Border.InsideBorder =
                    XLBorderStyleValues.Thin;

                // Every data row gets a fixed height of 75 points, so rows do not resize to fit
                // their wrapped text.
                ws.Row(row).Height = 75;

                row++;
            }
        }

        private static void ApplySheetFormatting(IXLWorksheet ws)
        {
            // Widths are in Excel character units; the widest go to grantor, grantee, description
            // and notes.
            ws.Column(1).Width = 6;

            ws.Column(2).Width = 14;
            ws.Column(3).Width = 14;
            ws.Column(4).Width = 16;

            ws.Column(5).Width = 16;

            ws.Column(6).Width = 32;
            ws.Column(7).Width = 32;

            ws.Column(8).Width = 16;

            ws.Column(9).Width = 50;
            ws.Column(10).Width = 45;

            ws.SheetView.FreezeRows(1);

            // RangeUsed spans from A1 to the last filled cell; with no entries it is just the
            // header row, and the null check covers a sheet with nothing in it.
            var used = ws.RangeUsed();

            if (used != null)
            {
                used.SetAutoFilter();

                used.Style.Font.FontName = "Calibri";
                used.Style.Font.FontSize = 11;
            }

            ws.PageSetup.PageOrientation =
                XLPageOrientation.Landscape;

            ws.PageSetup.PaperSize =
                XLPaperSize.LetterPaper;

            ws.PageSetup.Margins.Top = 0.5;
            ws.PageSetup.Margins.Bottom = 0.5;
            ws.PageSetup.Margins.Left = 0.25;
            ws.PageSetup.Margins.Right = 0.25;

            // FitToPages(1, 0) scales the printout to one page wide and leaves the number of pages
            // down unrestricted.
            ws.PageSetup.FitToPages(1, 0);
            ws.PageSetup.CenterHorizontally = true;
        }
    }
}
