/*
 * Builds a one-sheet Excel runsheet with ClosedXML from a list of parsed entries and saves it to
 * the given path. WriteRunsheet checks its inputs, then on one in-memory workbook writes the
 * headers, sets the column layout, writes one row per entry and runs a final formatting pass, in
 * that order. Row 1 holds fifteen headers, row 2 stays blank and entries start at row 3, so the
 * last formatting pass works out its row range from the entry count. Text is normalized on the way
 * in: nulls become empty strings, line endings are unified and dates that parse are stored as real
 * dates.
 */
using ClosedXML.Excel;

namespace GallaLor
{
    public class RunsheetWriter
    {
        public void WriteRunsheet(string outputPath, List<ParsedEntry> entries)
        {
            // A blank or whitespace path is rejected before any workbook exists, so no file is
            // created in that case.
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new Exception("No output path was provided.");
            }

            if (entries == null)
            {
                throw new Exception("Entries list is null.");
            }

            // The using block disposes the workbook after SaveAs, and also when any earlier step
            // throws.
            using (var workbook = new XLWorkbook())
            {
                var worksheet = workbook.Worksheets.Add("Runsheet");

                WriteHeaders(worksheet);
                ApplySheetLayout(worksheet);
                WriteEntries(worksheet, entries);
                // The final pass needs the entry count to size its ranges, and it repeats the
                // layout and styles that the earlier steps set.
                ApplyFinalFormatting(worksheet, entries.Count);

                workbook.SaveAs(outputPath);
            }
        }

        private void WriteHeaders(IXLWorksheet worksheet)
        {
            // These fifteen column positions must match the indexes in WriteEntries and lastCol in
            // ApplyFinalFormatting. Adding a column means changing all three.
            worksheet.Cell(1, 1).Value = "Recordation Type";
            worksheet.Cell(1, 2).Value = "Instrument Name";
            worksheet.Cell(1, 3).Value = "Instrument Type";
            worksheet.Cell(1, 4).Value = "Instrument Number";
            worksheet.Cell(1, 5).Value = "Instrument Date";
            worksheet.Cell(1, 6).Value = "Effective Date";
            worksheet.Cell(1, 7).Value = "Recorded Date";
            worksheet.Cell(1, 8).Value = "Book";
            worksheet.Cell(1, 9).Value = "Page";
            worksheet.Cell(1, 10).Value = "County";
            worksheet.Cell(1, 11).Value = "State";
            worksheet.Cell(1, 12).Value = "Grantor";
            worksheet.Cell(1, 13).Value = "Grantee";
            worksheet.Cell(1, 14).Value = "Tract Description";
            worksheet.Cell(1, 15).Value = "Abstractor's Notes";

            var headerRange = worksheet.Range(1, 1, 1, 15);
            headerRange.Style.Font.FontName = "Calibri";
            headerRange.Style.Font.FontSize = 12;
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Alignment.WrapText = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        private void ApplySheetLayout(IXLWorksheet worksheet)
        {
            // Widths are in Excel character units. The final pass calls this method again, so
            // these values are the ones that remain in the saved file.
            worksheet.Column(1).Width = 15.0;
            worksheet.Column(2).Width = 15.6640625;
            worksheet.Column(3).Width = 20.44140625;
            worksheet.Column(4).Width = 21.44140625;
            worksheet.Column(5).Width = 14.109375;
            worksheet.Column(6).Width = 11.88671875;
            worksheet.Column(7).Width = 12.6640625;
            worksheet.Column(8).Width = 7.6640625;
            worksheet.Column(9).Width = 8.6640625;
            worksheet.Column(10).Width = 10.109375;
            worksheet.Column(11).Width = 7.109375;
            worksheet.Column(12).Width = 46.33203125;
            worksheet.Column(13).Width = 35.44140625;
            worksheet.Column(14).Width = 14.0;
            worksheet.Column(15).Width = 47.33203125;

            worksheet.Row(1).Height = 31.2;

            // Column-level styles also cover cells that no range style reaches, such as the blank
            // row 2 and the rows below the data.
            worksheet.Columns(1, 15).Style.Font.FontName = "Calibri";
            worksheet.Columns(1, 15).Style.Font.FontSize = 11;
            worksheet.Columns(1, 15).Style.Alignment.WrapText = true;
            worksheet.Columns(1, 15).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Columns(1, 15).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        private void WriteEntries(IXLWorksheet worksheet, List<ParsedEntry> entries)
        {
            // Starting at 3 leaves row 2 empty. ApplyFinalFormatting assumes this offset when it
            // computes entryCount + 2.
            int row = 3;

            foreach (var entry in entries)
            {
                worksheet.Cell(row, 1).Value = NullToEmpty(entry.RecordationType);
                worksheet.Cell(row, 2).Value = NullToEmpty(entry.InstrumentName);
                worksheet.Cell(row, 3).Value = NullToEmpty(entry.InstrumentType);
                // The instrument number and recorded date columns are always written blank,
                // whatever the entry holds.
                worksheet.Cell(row, 4).Value = string.Empty;
                WriteDateCell(worksheet.Cell(row, 5), entry.InstrumentDate);
                // A blank effective date falls back to the instrument date. For example,
                // EffectiveDate "" with InstrumentDate "3/5/2001" puts 3/5/2001 in both cells.
                WriteDateCell(worksheet.Cell(row, 6), string.IsNullOrWhiteSpace(entry.EffectiveDate) ? entry.InstrumentDate : entry.EffectiveDate);
                worksheet.Cell(row, 7).Value = string.Empty;
                worksheet.Cell(row, 8).Value = NullToEmpty(entry.Book);
                worksheet.Cell(row, 9).Value = NullToEmpty(entry.Page);
                worksheet.Cell(row, 10).Value = NullToEmpty(entry.County);
                worksheet.Cell(row, 11).Value = NormalizeState(entry.State);
                worksheet.Cell(row, 12).Value = CleanText(entry.Grantor);
                worksheet.Cell(row, 13).Value = CleanText(entry.Grantee);
                worksheet.Cell(row, 14).Value = CleanText(entry.TractDescription);
                worksheet.Cell(row, 15).Value = CleanText(entry.AbstractorsNotes);

                var rowRange = worksheet.Range(row, 1, row, 15);
                rowRange.Style.Font.FontName = "Calibri";
                rowRange.Style.Font.FontSize = 11;
                rowRange.Style.Alignment.WrapText = true;
                rowRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                rowRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

                row++;
            }
        }

        private void ApplyFinalFormatting(IXLWorksheet worksheet, int entryCount)
        {
            int firstRow = 1;
            int firstEntryRow = 3;
            // Math.Max keeps the range at least one row deep. With 0 entries the last row is 3, an
            // empty styled row. With 5 entries the last row is 7.
            int lastEntryRow = Math.Max(firstEntryRow, entryCount + 2);
            int firstCol = 1;
            int lastCol = 15;

            // This range covers header, blank row 2 and all entry rows. Later, narrower range
            // settings override it where they overlap.
            var allCells = worksheet.Range(firstRow, firstCol, lastEntryRow, lastCol);
            var headerRange = worksheet.Range(1, firstCol, 1, lastCol);
            var entryRange = worksheet.Range(firstEntryRow, firstCol, lastEntryRow, lastCol);

            allCells.Style.Font.FontName = "Calibri";
            allCells.Style.Font.FontSize = 11;
            allCells.Style.Alignment.WrapText = true;
            allCells.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            allCells.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            // The header is bolded again after allCells so that the wider 11-point styling does
            // not win.
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontSize = 12;
            headerRange.Style.Alignment.WrapText = true;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            entryRange.Style.Font.Bold = false;
            entryRange.Style.Font.FontSize = 11;
            entryRange.Style.Alignment.WrapText = true;
            entryRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            entryRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            worksheet.Row(1).Height = 31.2;

            for (int row = firstEntryRow; row <= lastEntryRow; row++)
            {
                worksheet.Row(row).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Row(row).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                worksheet.Row(row).Style.Alignment.WrapText = true;
                // AdjustToContents sizes each entry row from its wrapped content, which depends on
                // the column widths already set. Row 1 is not in this loop and keeps its fixed
                // height.
                worksheet.Row(row).AdjustToContents();
            }

            for (int col = firstCol; col <= lastCol; col++)
            {
                worksheet.Column(col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Column(col).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                worksheet.Column(col).Style.Alignment.WrapText = true;
            }

            // Re-running the layout restores the widths, the row 1 height and the column styles.
            // The range styles below are then set again so they sit on top of the column styles.
            ApplySheetLayout(worksheet);

            allCells.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            allCells.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            allCells.Style.Alignment.WrapText = true;

            headerRange.Style.Font.Bold = true;
            headerRange.Style.Font.FontSize = 12;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            entryRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            entryRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        private void WriteDateCell(IXLCell cell, string? value)
        {
            // TryParse follows the current culture and returns false for null. Years before 1900
            // are left as text, so "1/2/1890" stays a string while "2001-03-05" becomes a date
            // shown as 3/5/2001.
            if (DateTime.TryParse(value, out DateTime parsed) && parsed.Year >= 1900)
            {
                cell.Value = parsed;
                cell.Style.DateFormat.Format = "m/d/yyyy";
            }
            else
            {
                // Unparsed input is written unchanged apart from null becoming empty, so any stray
                // whitespace stays.
                cell.Value = NullToEmpty(value);
            }

            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            cell.Style.Alignment.WrapText = true;
        }

        /// <summary>
        /// Only the full name Texas, in any case and after trimming, maps to TX. For example "
        /// texas " gives "TX", and "OK" passes through as "OK".
        /// </summary>
        private string NormalizeState(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var cleaned = value.Trim();

            if (cleaned.Equals("Texas", StringComparison.OrdinalIgnoreCase))
            {
                return "TX";
            }

            return cleaned;
        }

        /// <summary>
        /// Whitespace-only input gives an empty string, and every other value is trimmed after its
        /// line endings are rewritten.
        /// </summary>
        private string CleanText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            // "_x000D_" is the Open XML escape for a carriage return and is removed. Replacing
            // "\r\n" before a lone "\r" turns "A\r\nB" into "A\nB" instead of "A\n\nB".
            return value
                .Replace("_x000D_", "")
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Trim();
        }

        /// <summary>
        /// Unlike CleanText, this only replaces null and does not trim or touch line endings.
        /// </summary>
        private string NullToEmpty(string? value)
        {
            return value ?? "";
        }
    }
}
