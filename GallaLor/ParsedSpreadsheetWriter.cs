/*
 * Writes a list of parsed entries to a new Excel workbook through COM interop and saves it in the
 * OpenXML workbook format. WriteParsedSpreadsheet starts a hidden Excel instance and fills one
 * worksheet by calling WriteHeaders, WriteEntries and ApplyLayout in that order, then saves. Row 1
 * holds the headers and each entry fills one row below it, across the same 19 columns, A through
 * S. Date fields go through WriteDateCell and all other fields through NullToEmpty. The finally
 * block releases the worksheet, workbook and application whether or not the save succeeded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace GallaLor
{
    public class ParsedSpreadsheetWriter
    {
        public void WriteParsedSpreadsheet(string outputPath, List<ParsedEntry> entries)
        {
            // Both checks throw the base Exception type, so callers must catch Exception rather
            // than ArgumentException.
            if (string.IsNullOrWhiteSpace(outputPath))
                throw new Exception("No output path was provided.");

            // An empty list is accepted and produces a workbook with only the header row.
            if (entries == null)
                throw new Exception("Entries list is null.");

            // These are declared outside the try so the finally block can release whatever was
            // created before a failure.
            Excel.Application app = null;
            Excel.Workbook workbook = null;
            Excel.Worksheet worksheet = null;

            try
            {

                // The type is resolved from the CLSID and created late-bound, and the instance is
                // then cast to Excel.Application.
                var excelType = Type.GetTypeFromCLSID(
                    new Guid("00024500-0000-0000-C000-000000000046"));

                app = (Excel.Application)Activator.CreateInstance(excelType);

                // With alerts off, dialogs such as an overwrite prompt from SaveAs don't wait for
                // a user on the hidden instance.
                app.Visible = false;
                app.DisplayAlerts = false;

                workbook = app.Workbooks.Add();
                // Excel collections are 1-based, so index 1 is the first sheet of the new
                // workbook.
                worksheet = workbook.Worksheets[1] as Excel.Worksheet;
                worksheet.Name = "Parsed Flowchart";

                // ApplyLayout runs after the data is written so that row AutoFit measures the
                // actual text.
                WriteHeaders(worksheet);
                WriteEntries(worksheet, entries);
                ApplyLayout(worksheet);
                // Type.Missing fills each optional COM parameter with Excel's default.
                workbook.SaveAs(
                    outputPath,
                    Excel.XlFileFormat.xlOpenXMLWorkbook,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Excel.XlSaveAsAccessMode.xlNoChange,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing
                    );

            }
            finally
            {
                // Objects are released child-first: sheet, then workbook, then application.
                // Close(false) discards unsaved changes, so a failed run saves nothing.
                if (worksheet != null)
                {
                    Marshal.FinalReleaseComObject(worksheet);
                    worksheet = null;
                }

                if (workbook != null)
                {
                    workbook.Close(false);
                    Marshal.FinalReleaseComObject(workbook);
                    workbook = null;
                }

                if (app != null)
                {
                    app.Quit();
                    Marshal.FinalReleaseComObject(app);
                    app = null;
                }

                // Collecting twice lets finalizers run for COM wrappers that were never explicitly
                // released, such as those from Cells and Workbooks, so Excel can exit.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// The column order here must match the order in WriteEntries and the widths in
        /// ApplyLayout.
        /// </summary>
        private void WriteHeaders(Excel.Worksheet worksheet)
        {
            worksheet.Cells[1, 1] = "Entry Name";
            worksheet.Cells[1, 2] = "Entry Category";
            worksheet.Cells[1, 3] = "Shape Name";
            worksheet.Cells[1, 4] = "Recordation Type";
            worksheet.Cells[1, 5] = "Instrument Name";
            worksheet.Cells[1, 6] = "Instrument Type";
            worksheet.Cells[1, 7] = "Instrument Number";
            worksheet.Cells[1, 8] = "Instrument Date";
            worksheet.Cells[1, 9] = "Effective Date";
            worksheet.Cells[1, 10] = "Recorded Date";
            worksheet.Cells[1, 11] = "Book";
            worksheet.Cells[1, 12] = "Page";
            worksheet.Cells[1, 13] = "County";
            worksheet.Cells[1, 14] = "State";
            worksheet.Cells[1, 15] = "Grantor";
            worksheet.Cells[1, 16] = "Grantee";
            worksheet.Cells[1, 17] = "Tract Description";
            worksheet.Cells[1, 18] = "Abstractor's Notes";
            worksheet.Cells[1, 19] = "Raw Text";

            // A1 to S1 spans exactly the 19 header columns, since S is column 19.
            Excel.Range headerRange = worksheet.Range["A1", "S1"];
            headerRange.Font.Bold = true;
            headerRange.Font.Name = "Calibri";
            headerRange.Font.Size = 11;
            headerRange.WrapText = true;
            headerRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
            headerRange.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;

            Marshal.ReleaseComObject(headerRange);
        }

        /// <summary>
        /// Entries start on row 2, below the header, so the entry at index i lands on row i + 2;
        /// the third entry goes to row 4.
        /// </summary>
        private void WriteEntries(Excel.Worksheet worksheet, List<ParsedEntry> entries)
        {
            int row = 2;

            foreach (var entry in entries)
            {
                worksheet.Cells[row, 1] = NullToEmpty(entry.EntryName);
                worksheet.Cells[row, 2] = NullToEmpty(entry.EntryCategory);
                worksheet.Cells[row, 3] = NullToEmpty(entry.ShapeName);
                worksheet.Cells[row, 4] = NullToEmpty(entry.RecordationType);
                worksheet.Cells[row, 5] = NullToEmpty(entry.InstrumentName);
                worksheet.Cells[row, 6] = NullToEmpty(entry.InstrumentType);
                worksheet.Cells[row, 7] = NullToEmpty(entry.InstrumentNumber);
                WriteDateCell(worksheet, row, 8, entry.InstrumentDate);
                WriteDateCell(worksheet, row, 9, entry.EffectiveDate);
                WriteDateCell(worksheet, row, 10, entry.RecordedDate);
                worksheet.Cells[row, 11] = NullToEmpty(entry.Book);
                worksheet.Cells[row, 12] = NullToEmpty(entry.Page);
                worksheet.Cells[row, 13] = NullToEmpty(entry.County);
                worksheet.Cells[row, 14] = NullToEmpty(entry.State);
                worksheet.Cells[row, 15] = NullToEmpty(entry.Grantor);
                worksheet.Cells[row, 16] = NullToEmpty(entry.Grantee);
                worksheet.Cells[row, 17] = NullToEmpty(entry.TractDescription);
                worksheet.Cells[row, 18] = NullToEmpty(entry.AbstractorsNotes);
                worksheet.Cells[row, 19] = NullToEmpty(entry.RawText);

                // For row 5 this builds the range A5:S5.
                Excel.Range rowRange = worksheet.Range[$"A{row}", $"S{row}"];
                rowRange.WrapText = true;
                rowRange.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;

                Marshal.ReleaseComObject(rowRange);

                row++;
            }
        }

        private void ApplyLayout(Excel.Worksheet worksheet)
        {
            // ColumnWidth is measured in characters of the standard font.
            worksheet.Columns["A"].ColumnWidth = 14;   // Entry Name
            worksheet.Columns["B"].ColumnWidth = 18;   // Entry Category
            worksheet.Columns["C"].ColumnWidth = 16;   // Shape Name
            worksheet.Columns["D"].ColumnWidth = 16;   // Recordation Type
            worksheet.Columns["E"].ColumnWidth = 24;   // Instrument Name
            worksheet.Columns["F"].ColumnWidth = 18;   // Instrument Type
            worksheet.Columns["G"].ColumnWidth = 18;   // Instrument Number
            worksheet.Columns["H"].ColumnWidth = 13;   // Instrument Date
            worksheet.Columns["I"].ColumnWidth = 13;   // Effective Date
            worksheet.Columns["J"].ColumnWidth = 13;   // Recorded Date
            worksheet.Columns["K"].ColumnWidth = 10;   // Book
            worksheet.Columns["L"].ColumnWidth = 10;   // Page
            worksheet.Columns["M"].ColumnWidth = 14;   // County
            worksheet.Columns["N"].ColumnWidth = 10;   // State
            worksheet.Columns["O"].ColumnWidth = 32;   // Grantor
            worksheet.Columns["P"].ColumnWidth = 32;   // Grantee
            worksheet.Columns["Q"].ColumnWidth = 40;   // Tract Description
            worksheet.Columns["R"].ColumnWidth = 40;   // Abstractor's Notes
            worksheet.Columns["S"].ColumnWidth = 50;   // Raw Text

            // A:S covers whole columns, including row 1. The header keeps its bold and centred
            // horizontal alignment, but its vertical alignment becomes top.
            Excel.Range dataRange = worksheet.Range["A:S"];
            dataRange.Font.Name = "Calibri";
            dataRange.Font.Size = 11;
            dataRange.WrapText = true;
            dataRange.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
            Marshal.ReleaseComObject(dataRange);

            // AutoFit runs after the widths and wrapping are set, so row heights grow to fit the
            // wrapped text.
            Excel.Range usedRange = worksheet.UsedRange;
            usedRange.Rows.AutoFit();
            Marshal.ReleaseComObject(usedRange);

            // ActiveWindow can be null for a hidden instance. In that case freezing is skipped and
            // the header simply scrolls away.
            Excel.Window window = worksheet.Application.ActiveWindow;
            if (window != null)
            {
                // Splitting below row 1 and then freezing keeps the header row visible while
                // scrolling.
                window.SplitRow = 1;
                window.FreezePanes = true;
                Marshal.ReleaseComObject(window);
            }
        }

        /// <summary>
        /// A value that DateTime.TryParse accepts under the current culture is stored as a real
        /// date. A null value or unparseable text, such as free-form notes, is written as plain
        /// text.
        /// </summary>
        private void WriteDateCell(Excel.Worksheet worksheet, int row, int column, string? value)
        {
            Excel.Range cell = (Excel.Range)worksheet.Cells[row, column];

            try
            {
                // TryParse returns false for null, so null values fall through to the else branch
                // and become empty text.
                if (DateTime.TryParse(value, out DateTime parsedDate))
                {
                    cell.Value2 = parsedDate;
                    // The trailing @ section shows any text entered later in the cell as text.
                    cell.NumberFormat = "m/d/yyyy;@";
                }
                else
                {
                    cell.Value2 = NullToEmpty(value);
                }
            }
            finally
            {
                // The cell reference is released even if setting the value or format throws.
                Marshal.ReleaseComObject(cell);
            }
        }


        /// <summary>
        /// Null fields become empty strings, so every column gets a value of the same type.
        /// </summary>
        private string NullToEmpty(string? value)
        {
            return value ?? string.Empty;
        }
    }
}
