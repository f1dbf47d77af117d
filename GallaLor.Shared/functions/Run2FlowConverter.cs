/*
 * Reads the first worksheet of a runsheet workbook through Excel automation, turns each usable row
 * into an entry, and draws a flowchart of text boxes and connectors into a new workbook that is
 * then saved to the output path. ConvertRunsheetToFlowchart owns every Excel object and runs the
 * steps in order: read and filter rows, prepare the sheet, build the flowchart, save, then release
 * the COM objects and quit Excel. BuildFlowchart picks a main ownership chain by matching one
 * entry's grantee to a later entry's grantor and stacks that chain in a center column under a
 * title box. It then hangs the remaining entries off their best-matching chain box, to the left or
 * right, and ends the column with a landman box. Each placed box goes into one shared list, which
 * later placements read to avoid overlap and which sets the print area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace GallaLor.functions;

/// <summary>
/// Stateless converter: all state lives in locals and in the entry objects passed between the
/// static helpers, so one instance can run conversions one after another.
/// </summary>
public sealed class Run2FlowConverter
{
    /// <summary>
    /// Layout values are in points on the worksheet. PageTop is only used as the base for the
    /// lowest top a branch box may take, 30 + 88 = 118 points.
    /// </summary>
    private const float PageTop = 30f;
    private const float HeaderTop = 18f;
    /// <summary>
    /// The title box always uses this width. Its left edge is derived from the main column's
    /// center, which puts the title at 427.5 - 180 = 247.5.
    /// </summary>
    private const float HeaderPreferredWidth = 360f;
    private const float HeaderMinHeight = 72f;
    private const float HeaderMaxHeight = 150f;
    /// <summary>
    /// Every main-chain box spans 300 to 555 points. AddLandmanBox relies on this by treating any
    /// box whose left edge lies in [295, 590) as a main box.
    /// </summary>
    private const float MainBoxLeft = 300f;
    /// <summary>
    /// Branch boxes sit in one of two columns, 42 to 272 on the left or 590 to 820 on the right,
    /// and neither column overlaps the main column.
    /// </summary>
    private const float BranchBoxLeft = 42f;
    private const float BranchBoxRight = 590f;
    private const float MainBoxWidth = 255f;
    private const float BranchBoxWidth = 230f;
    private const float LandmanBoxWidth = 255f;
    private const float MainBoxMinHeight = 58f;
    private const float BranchBoxMinHeight = 52f;
    private const float LandmanBoxMinHeight = 48f;
    /// <summary>
    /// Upper clamp for every generated box except the title, which uses HeaderMaxHeight. Text that
    /// needs more room does not get it, because textbox AutoSize is turned off.
    /// </summary>
    private const float BoxMaxHeight = 620f;
    private const float MainVerticalGap = 18f;
    private const float BranchVerticalGap = 12f;
    private const float HeaderGap = 28f;
    private const float FontSize = 8.25f;
    private const float HeaderFontSize = 10f;
    private const float LandmanFontSize = 9f;
    /// <summary>
    /// Estimated height of one wrapped text line; CalculateBoxSize multiplies it by the line count.
    /// </summary>
    private const float LineHeightPoints = 10.75f;

    /// <summary>
    /// Runs the whole conversion synchronously. Progress receives 5, 10, 35, then 45 to 70 while
    /// main boxes are placed, then 90 and 100. Any exception after the argument checks is sent to
    /// failure telemetry and rethrown, and the finally block releases Excel in every case, so
    /// callers still see the original error.
    /// </summary>
    public void ConvertRunsheetToFlowchart(string inputFilePath, string outputFilePath, IProgress<int>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(inputFilePath))
        {
            throw new ArgumentException("Input runsheet path is required.", nameof(inputFilePath));
        }

        if (string.IsNullOrWhiteSpace(outputFilePath))
        {
            throw new ArgumentException("Output flowchart path is required.", nameof(outputFilePath));
        }

        // These checks run before Excel starts, so a bad path fails at once and sends no
        // telemetry.
        if (!File.Exists(inputFilePath))
        {
            throw new FileNotFoundException("The selected runsheet file does not exist.", inputFilePath);
        }

        progress?.Report(5);

        // Each COM reference has its own local so the finally block can release whatever was
        // acquired, whatever step failed. Locals are set to null once released, so cleanup skips
        // them.
        Application? excelApplication = null;
        Workbook? inputWorkbook = null;
        Worksheet? runsheet = null;
        Workbook? outputWorkbook = null;
        Worksheet? flowchart = null;
        Workbooks? workbooks = null;
        Sheets? inputSheets = null;
        Sheets? outputSheets = null;
        // Stays 0 if the failure happens before rows are read; both telemetry calls receive it.
        var entryCount = 0;
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Keep Excel hidden and quiet for the whole conversion; the
            // settings are restored during cleanup.
            excelApplication = new Application
            {
                Visible = false,
                DisplayAlerts = false,
                ScreenUpdating = false,
                EnableEvents = false
            };

            progress?.Report(10);

            workbooks = excelApplication.Workbooks;
            // Opened read-only with link updates off, so the source workbook is read without write
            // access and without refreshing external links.
            inputWorkbook = workbooks.Open(inputFilePath, UpdateLinks: 0, ReadOnly: true, IgnoreReadOnlyRecommended: true);
            inputSheets = inputWorkbook.Worksheets;
            // Only the first worksheet is read, and COM collections are 1-based. The Sheets
            // wrapper is released at once because only the worksheet is kept.
            runsheet = (Worksheet)inputSheets[1];
            ReleaseComObject(inputSheets);
            inputSheets = null;

            var entries = ReadRunsheetEntries(runsheet);
            entryCount = entries.Count;
            // ReadRunsheetEntries has already dropped blank and placeholder rows, so zero here
            // means no drawable row was found.
            if (entries.Count == 0)
            {
                throw new InvalidOperationException("No usable runsheet rows were found in the selected workbook.");
            }

            progress?.Report(35);

            // Generate a fresh workbook so the output holds only the
            // flowchart sheet and nothing from the source runsheet workbook.
            outputWorkbook = workbooks.Add();
            // Index 1 is the default first sheet of the new workbook, which becomes the flowchart
            // sheet.
            outputSheets = outputWorkbook.Worksheets;
            flowchart = (Worksheet)outputSheets[1];
            ReleaseComObject(outputSheets);
            outputSheets = null;
            // The Workbooks collection is not needed after Add, so it is released early. The
            // finally block then gets null and skips it.
            ReleaseComObject(workbooks);
            workbooks = null;

            flowchart.Name = "Generated Flowchart";
            SetupWorksheet(flowchart);

            progress?.Report(45);

            // BuildFlowchart reports progress from 45 to 70 while it places the main chain.
            BuildFlowchart(flowchart, entries, inputFilePath, progress);

            progress?.Report(90);

            // GetDirectoryName gives null for a root path and empty for a bare file name, and both
            // cases skip directory creation.
            var outputDirectory = Path.GetDirectoryName(outputFilePath) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // The existing file is removed first, so SaveAs writes to a free path; DisplayAlerts
            // is off as well.
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }

            // Only the path and access mode are given. Every other SaveAs argument is
            // Type.Missing, so Excel uses its defaults, including the file format.
            outputWorkbook.SaveAs(outputFilePath,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                XlSaveAsAccessMode.xlNoChange,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // Release the worksheets first, then close the input and output
            // workbooks. Excel itself is released last in cleanup.
            ReleaseComObject(runsheet);
            runsheet = null;
            ReleaseComObject(flowchart);
            flowchart = null;

            try
            {
                inputWorkbook.Close(false);
                ReleaseComObject(inputWorkbook);
                inputWorkbook = null;
            }
            catch
            {
                // The flowchart is already saved, so a failed close of the
                // source workbook does not fail the run.
            }

            try
            {
                outputWorkbook.Close(true);
                ReleaseComObject(outputWorkbook);
                outputWorkbook = null;
            }
            catch
            {
                // The saved file is already complete; do not report a failed
                // import if Excel loses track of the output workbook here.
            }

            // Success telemetry is sent only after both workbooks are closed, so the elapsed time
            // includes closing the workbooks but not quitting Excel.
            stopwatch.Stop();
            TrySendRun2FlowUploadTelemetry(inputFilePath, outputFilePath, entryCount, stopwatch.Elapsed, "completed", "Run2Flow conversion completed successfully.");

            progress?.Report(100);
        }
        catch (Exception exception)
        {
            // The stopwatch stops here too, so the elapsed time runs up to the failure. The bare
            // throw keeps the original stack trace.
            stopwatch.Stop();
            TrySendRun2FlowFailureTelemetry(inputFilePath, outputFilePath, entryCount, stopwatch.Elapsed, exception);
            throw;
        }
        finally
        {
            // Runs on success and on failure. On success most locals are already null and are
            // skipped. On failure each remaining object is closed without saving and released:
            // worksheets first, then workbooks, then collections, then Excel.
            ReleaseComObject(flowchart);
            flowchart = null;
            ReleaseComObject(runsheet);
            runsheet = null;

            if (inputWorkbook != null)
            {
                try
                {
                    inputWorkbook.Close(false);
                }
                catch
                {
                    // Preserve the original conversion failure if cleanup hits
                    // a stale Excel COM handle.
                }

                ReleaseComObject(inputWorkbook);
                inputWorkbook = null;
            }

            if (outputWorkbook != null)
            {
                try
                {
                    outputWorkbook.Close(false);
                }
                catch
                {
                    // Preserve the original conversion failure if cleanup hits
                    // a stale Excel COM handle.
                }

                ReleaseComObject(outputWorkbook);
                outputWorkbook = null;
            }

            ReleaseComObject(outputSheets);
            ReleaseComObject(inputSheets);
            ReleaseComObject(workbooks);

            // Excel's settings are restored before Quit, so the instance is not left with screen
            // updating, events and alerts switched off.
            if (excelApplication != null)
            {
                try
                {
                    excelApplication.ScreenUpdating = true;
                    excelApplication.EnableEvents = true;
                    excelApplication.DisplayAlerts = true;
                    excelApplication.Quit();
                }
                catch
                {
                    // If Excel already closed, cleanup continues.
                }
            }

            ReleaseComObject(excelApplication);

            // Collect twice so the released COM wrappers are finalized and
            // the Excel process can exit.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }

    /// <summary>
    /// Blocks on the async upload so it finishes before the conversion returns. Any failure is
    /// written through the diagnostic log helper instead of being thrown, so telemetry cannot
    /// change the conversion result.
    /// </summary>
    private static void TrySendRun2FlowUploadTelemetry(
        string inputFilePath,
        string outputFilePath,
        int entryCount,
        TimeSpan elapsed,
        string status,
        string message)
    {
        try
        {
            // Telemetry must never affect conversion behavior.
            Run2FlowTelemetryClient.DeleteLegacyDiagnosticLog();
            Run2FlowTelemetryClient.UploadConversionAsync(inputFilePath, outputFilePath, entryCount, elapsed, status, message)
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception exception)
        {
            Run2FlowTelemetryClient.WriteDiagnosticLog("Run2Flow upload telemetry failed: " + exception);
        }
    }

    /// <summary>
    /// Sends a failure event with only the file names, the entry count read so far, the elapsed
    /// time and the exception text. Like the success path, it waits synchronously and logs instead
    /// of throwing, so the caller's rethrow still reports the conversion error.
    /// </summary>
    private static void TrySendRun2FlowFailureTelemetry(
        string inputFilePath,
        string outputFilePath,
        int entryCount,
        TimeSpan elapsed,
        Exception exception)
    {
        try
        {
            Run2FlowTelemetryClient.DeleteLegacyDiagnosticLog();
            Run2FlowTelemetryClient.SendTelemetryAsync(
                    "conversion_failed",
                    "Run2Flow Conversion Failed",
                    "error",
                    Path.GetFileName(inputFilePath),
                    Path.GetFileName(outputFilePath),
                    entryCount,
                    elapsed,
                    exception.Message,
                    exception.ToString())
                .GetAwaiter()
                .GetResult();
        }
        catch (Exception telemetryException)
        {
            Run2FlowTelemetryClient.WriteDiagnosticLog("Run2Flow failure telemetry failed: " + telemetryException);
        }
    }

    /// <summary>
    /// Reads the whole used range with one Value2 call into a 2-D array, finds the header row, maps
    /// header names to columns and builds one entry per later row. Cell values are normalized
    /// before the usability filter runs. A used range of a single cell yields a scalar rather than
    /// an array, so the cast gives null and an empty list is returned.
    /// </summary>
    private static List<Run2FlowEntry> ReadRunsheetEntries(Worksheet worksheet)
    {
        Range? usedRange = null;

        try
        {
            usedRange = worksheet.UsedRange;
            var values = usedRange.Value2 as object[,];
            if (values == null)
            {
                return new List<Run2FlowEntry>();
            }

            // Value2 arrays are 1-based, so the bounds are read from the array instead of assumed
            // to start at zero.
            var rowLower = values.GetLowerBound(0);
            var rowUpper = values.GetUpperBound(0);
            var colLower = values.GetLowerBound(1);
            var colUpper = values.GetUpperBound(1);

            var headerRow = FindHeaderRow(values, rowLower, rowUpper, colLower, colUpper);
            if (headerRow < rowLower)
            {
                return new List<Run2FlowEntry>();
            }

            var columns = BuildColumnMap(values, headerRow, colLower, colUpper);
            var entries = new List<Run2FlowEntry>();

            // SourceRowNumber is the row index in the array, which is the row within the used
            // range. It differs from the worksheet row when the used range does not start at row
            // 1.
            for (var r = headerRow + 1; r <= rowUpper; r++)
            {
                // IsOcrEntry depends only on which columns exist. Every row of a sheet with any of
                // these three headers is flagged as OCR, including rows whose OCR cells are empty.
                var entry = new Run2FlowEntry
                {
                    SourceRowNumber = r,
                    RecordationType = GetCell(values, r, columns, "Recordation Type"),
                    InstrumentName = GetCell(values, r, columns, "Instrument Name"),
                    InstrumentType = GetCell(values, r, columns, "Instrument Type"),
                    InstrumentNumber = GetCell(values, r, columns, "Instrument Number"),
                    InstrumentDate = GetCell(values, r, columns, "Instrument Date"),
                    EffectiveDate = GetCell(values, r, columns, "Effective Date"),
                    RecordedDate = GetCell(values, r, columns, "Recorded Date"),
                    Book = GetCell(values, r, columns, "Book"),
                    Page = GetCell(values, r, columns, "Page"),
                    County = GetCell(values, r, columns, "County"),
                    State = GetCell(values, r, columns, "State"),
                    Grantor = GetCell(values, r, columns, "Grantor"),
                    Grantee = GetCell(values, r, columns, "Grantee"),
                    TractDescription = GetCell(values, r, columns, "Tract Description"),
                    AbstractorsNotes = GetCell(values, r, columns, "Abstractor's Notes"),
                    OcrFiledDate = GetCell(values, r, columns, "OCR Filed Date"),
                    OcrConfidence = GetCell(values, r, columns, "OCR Confidence"),
                    OcrWarnings = GetCell(values, r, columns, "OCR Warnings"),
                    OcrRelationship = GetCell(values, r, columns, "OCR Relationship"),
                    OcrMissingReferences = GetCell(values, r, columns, "OCR Missing References"),
                    OcrSourcePdf = GetCell(values, r, columns, "OCR Source PDF"),
                    IsOcrEntry = columns.ContainsKey("OCR Relationship") ||
                                 columns.ContainsKey("OCR Missing References") ||
                                 columns.ContainsKey("OCR Source PDF")
                };

                // Normalizing first matters: whitespace-only and multi-line cells are reduced
                // before IsBlank and the placeholder checks look at them.
                NormalizeEntryInPlace(entry);
                if (IsUsableRunsheetEntry(entry))
                {
                    entries.Add(entry);
                }
            }

            return entries;
        }
        finally
        {
            ReleaseComObject(usedRange);
        }
    }

    /// <summary>
    /// Replaces every text field with its normalized form, in place. SourceRowNumber and the flags
    /// are left alone.
    /// </summary>
    private static void NormalizeEntryInPlace(Run2FlowEntry entry)
    {
        entry.RecordationType = NormalizeCellValue(entry.RecordationType);
        entry.InstrumentName = NormalizeCellValue(entry.InstrumentName);
        entry.InstrumentType = NormalizeCellValue(entry.InstrumentType);
        entry.InstrumentNumber = NormalizeCellValue(entry.InstrumentNumber);
        entry.InstrumentDate = NormalizeCellValue(entry.InstrumentDate);
        entry.EffectiveDate = NormalizeCellValue(entry.EffectiveDate);
        entry.RecordedDate = NormalizeCellValue(entry.RecordedDate);
        entry.Book = NormalizeCellValue(entry.Book);
        entry.Page = NormalizeCellValue(entry.Page);
        entry.County = NormalizeCellValue(entry.County);
        entry.State = NormalizeCellValue(entry.State);
        entry.Grantor = NormalizeCellValue(entry.Grantor);
        entry.Grantee = NormalizeCellValue(entry.Grantee);
        entry.TractDescription = NormalizeCellValue(entry.TractDescription);
        entry.AbstractorsNotes = NormalizeCellValue(entry.AbstractorsNotes);
        entry.OcrFiledDate = NormalizeCellValue(entry.OcrFiledDate);
        entry.OcrConfidence = NormalizeCellValue(entry.OcrConfidence);
        entry.OcrWarnings = NormalizeCellValue(entry.OcrWarnings);
        entry.OcrRelationship = NormalizeCellValue(entry.OcrRelationship);
        entry.OcrMissingReferences = NormalizeCellValue(entry.OcrMissingReferences);
        entry.OcrSourcePdf = NormalizeCellValue(entry.OcrSourcePdf);
    }

    /// <summary>
    /// Unifies line endings to a single newline, turns non-breaking spaces into spaces, trims each
    /// line, collapses runs of spaces and tabs, drops empty lines and joins with
    /// Environment.NewLine. For example, "  A  B", an empty line and " C " become two lines, "A B"
    /// and "C". Unlike NormalizeText, blank lines are removed here.
    /// </summary>
    private static string NormalizeCellValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Replace('\u00A0', ' ')
            .Trim();
        var lines = normalized
            .Split('\n')
            .Select(line => Regex.Replace(line.Trim(), @"[ \t]+", " "))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();

        return string.Join(Environment.NewLine, lines).Trim();
    }

    /// <summary>
    /// Keeps an entry that is not blank, is not a placeholder row, and has a reference, a date, a
    /// party or a substance field. The second check then rejects rows whose only extra content is
    /// substance while both instrument name and type are filled. Rows with substance alone and no
    /// name or type still pass.
    /// </summary>
    private static bool IsUsableRunsheetEntry(Run2FlowEntry entry)
    {
        if (entry == null || entry.IsBlank)
        {
            return false;
        }

        if (LooksLikePlaceholderRow(entry))
        {
            return false;
        }

        var hasReference = !string.IsNullOrWhiteSpace(entry.InstrumentNumber)
                            || !string.IsNullOrWhiteSpace(entry.Book)
                            || !string.IsNullOrWhiteSpace(entry.Page)
                            || !string.IsNullOrWhiteSpace(entry.RecordationType);
        var hasDates = !string.IsNullOrWhiteSpace(entry.InstrumentDate)
                       || !string.IsNullOrWhiteSpace(entry.EffectiveDate)
                       || !string.IsNullOrWhiteSpace(entry.RecordedDate);
        var hasParties = !string.IsNullOrWhiteSpace(entry.Grantor)
                         || !string.IsNullOrWhiteSpace(entry.Grantee);
        var hasSubstance = !string.IsNullOrWhiteSpace(entry.TractDescription)
                           || !string.IsNullOrWhiteSpace(entry.AbstractorsNotes);

        if (!hasReference && !hasDates && !hasParties && !hasSubstance)
        {
            return false;
        }

        // A generated flowchart box needs at least one identifying piece of
        // information beyond the instrument name/type.
        if (!hasReference && !hasDates && !hasParties && !string.IsNullOrWhiteSpace(entry.InstrumentName)
            && !string.IsNullOrWhiteSpace(entry.InstrumentType))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Two rules mark a row as filler. With the thirteen comparable fields the threshold is ceil(13
    /// * 0.7) = 10, so ten or more placeholder values flag the row. Failing that, the row is
    /// flagged when all its non-blank values, compared ignoring case, are one and the same
    /// placeholder, such as every filled cell holding N/A.
    /// </summary>
    private static bool LooksLikePlaceholderRow(Run2FlowEntry entry)
    {
        var values = GetComparableEntryValues(entry).ToArray();
        if (values.Length == 0)
        {
            return false;
        }

        var placeholderCount = values.Count(IsPlaceholderValue);
        var rowThreshold = (int)Math.Ceiling(values.Length * 0.7);
        if (placeholderCount >= 3 && placeholderCount >= rowThreshold)
        {
            return true;
        }

        var distinctValues = values
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return distinctValues.Length == 1 && IsPlaceholderValue(distinctValues[0]);
    }

    /// <summary>
    /// County, State and the OCR fields are left out, so they never count in the placeholder tests.
    /// These are the same thirteen fields that IsBlank checks.
    /// </summary>
    private static IEnumerable<string> GetComparableEntryValues(Run2FlowEntry entry)
    {
        yield return entry.RecordationType;
        yield return entry.InstrumentName;
        yield return entry.InstrumentType;
        yield return entry.InstrumentNumber;
        yield return entry.InstrumentDate;
        yield return entry.EffectiveDate;
        yield return entry.RecordedDate;
        yield return entry.Book;
        yield return entry.Page;
        yield return entry.Grantor;
        yield return entry.Grantee;
        yield return entry.TractDescription;
        yield return entry.AbstractorsNotes;
    }

    /// <summary>
    /// Compares the whole whitespace-collapsed value, ignoring case, with a fixed list. A listed
    /// value inside longer text does not count, and blank values are never placeholders.
    /// </summary>
    private static bool IsPlaceholderValue(string value)
    {
        var normalized = NormalizePlaceholderValue(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        var placeholderValues = new[]
        {
            "15",
            "0",
            "N/A",
            "NA",
            "NONE",
            "NULL",
            "-",
            "--"
        };

        return placeholderValues.Any(p => normalized.Equals(p, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizePlaceholderValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return Regex.Replace(value.Trim(), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Looks for the first row that holds at least three of seven known header names. If no row
    /// qualifies, the first row is used as the header row, and later lookups simply miss any header
    /// it lacks.
    /// </summary>
    private static int FindHeaderRow(object[,] cells, int rowLower, int rowUpper, int colLower, int colUpper)
    {
        // rowLower + 10 allows at most eleven rows, fewer when the range is shorter.
        var searchLimit = Math.Min(rowUpper, rowLower + 10);

        for (var r = rowLower; r <= searchLimit; r++)
        {
            var matches = 0;

            for (var c = colLower; c <= colUpper; c++)
            {
                var header = NormalizeHeader(SafeToString(cells[r, c]));

                if (header.Equals("Instrument Name", StringComparison.OrdinalIgnoreCase) ||
                    header.Equals("Instrument Type", StringComparison.OrdinalIgnoreCase) ||
                    header.Equals("Grantor", StringComparison.OrdinalIgnoreCase) ||
                    header.Equals("Grantee", StringComparison.OrdinalIgnoreCase) ||
                    header.Equals("Book", StringComparison.OrdinalIgnoreCase) ||
                    header.Equals("Page", StringComparison.OrdinalIgnoreCase) ||
                    header.Equals("Abstractor's Notes", StringComparison.OrdinalIgnoreCase))
                {
                    matches++;
                }
            }

            if (matches >= 3)
            {
                return r;
            }
        }

        return rowLower;
    }

    /// <summary>
    /// Maps each normalized, non-blank header to its column. The dictionary ignores case, and the
    /// first column with a given header wins over later duplicates.
    /// </summary>
    private static Dictionary<string, int> BuildColumnMap(object[,] cells, int headerRow, int colLower, int colUpper)
    {
        var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var c = colLower; c <= colUpper; c++)
        {
            var header = NormalizeHeader(SafeToString(cells[headerRow, c]));
            if (!string.IsNullOrWhiteSpace(header) && !columns.ContainsKey(header))
            {
                columns.Add(header, c);
            }
        }

        AddAlias(columns, "Abstractors Notes", "Abstractor's Notes");
        AddAlias(columns, "Abstractor Notes", "Abstractor's Notes");
        AddAlias(columns, "Abstractor Note", "Abstractor's Notes");
        AddAlias(columns, "Notes", "Abstractor's Notes");
        AddAlias(columns, "Instrument #", "Instrument Number");
        AddAlias(columns, "Inst #", "Instrument Number");
        AddAlias(columns, "Record Type", "Recordation Type");

        return columns;
    }

    /// <summary>
    /// Stores the canonical header's column under the alias key, but only when the sheet has the
    /// canonical header and not the alias. Otherwise the map is left unchanged.
    /// </summary>
    private static void AddAlias(Dictionary<string, int> columns, string alias, string canonical)
    {
        var canonicalKey = NormalizeHeader(canonical);
        var aliasKey = NormalizeHeader(alias);

        if (columns.ContainsKey(aliasKey))
        {
            return;
        }

        if (columns.TryGetValue(canonicalKey, out var column))
        {
            columns[aliasKey] = column;
        }
    }

    /// <summary>
    /// Looks the column up by the normalized header, so callers pass the canonical spelling. A
    /// missing column or an unreadable cell gives an empty string. Date columns pass
    /// treatNumericAsDate, so numeric serial values become M/d/yyyy text.
    /// </summary>
    private static string GetCell(object[,] cells, int row, Dictionary<string, int> columns, string header)
    {
        if (!columns.TryGetValue(NormalizeHeader(header), out var column))
        {
            return string.Empty;
        }

        try
        {
            return SafeToString(cells[row, column], IsDateColumn(header)).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool IsDateColumn(string header)
    {
        var key = NormalizeHeader(header);
        return key.Equals("Instrument Date", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("Effective Date", StringComparison.OrdinalIgnoreCase) ||
               key.Equals("Recorded Date", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims, turns every line break into a space, swaps the typographic apostrophe for a straight
    /// one and collapses whitespace runs. A header typed as "Abstractor’s" with "Notes" on a second
    /// line still matches "Abstractor's Notes".
    /// </summary>
    private static string NormalizeHeader(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return Regex.Replace(value.Trim()
                .Replace("\r\n", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("’", "'"),
            @"\s+",
            " ").Trim();
    }

    /// <summary>
    /// Clears the sheet and gives it a grid of narrow, uniform cells. AdjustWorksheetView later
    /// turns point positions back into rows and columns using these same sizes. Zoom must be false
    /// for the FitToPages settings to apply; the page fits one page wide with no limit on height.
    /// </summary>
    private static void SetupWorksheet(Worksheet worksheet)
    {
        Range? cells = null;
        PageSetup? pageSetup = null;

        try
        {
            cells = worksheet.Cells;
            cells.Clear();
            cells.ColumnWidth = 2.25;
            cells.RowHeight = 14.25;

            pageSetup = worksheet.PageSetup;
            pageSetup.Orientation = XlPageOrientation.xlLandscape;
            pageSetup.Zoom = false;
            pageSetup.FitToPagesWide = 1;
            pageSetup.FitToPagesTall = false;
            pageSetup.LeftMargin = 18;
            pageSetup.RightMargin = 18;
            pageSetup.TopMargin = 18;
            pageSetup.BottomMargin = 18;
        }
        finally
        {
            ReleaseComObject(pageSetup);
            ReleaseComObject(cells);
        }
    }

    /// <summary>
    /// Splits the usable entries into one main chain and the rest, then places shapes in a fixed
    /// order: title, main chain from top to bottom, branches, landman box, print area. The order
    /// matters because each later step reads the boxes already in allBoxes. OCR placeholder entries
    /// are added after the filter, so they are not filtered themselves.
    /// </summary>
    private static void BuildFlowchart(Worksheet worksheet, List<Run2FlowEntry> entries, string inputFilePath, IProgress<int>? progress)
    {
        var usableEntries = entries.Where(IsUsableRunsheetEntry).ToList();
        // A single OCR row is enough to switch the whole sheet to OCR handling, meaning
        // placeholder expansion and the proven-link chain.
        var isOcrRunsheet = usableEntries.Any(entry => entry.IsOcrEntry);
        if (isOcrRunsheet)
        {
            usableEntries = ExpandOcrEntriesWithReviewPlaceholders(usableEntries);
        }

        if (usableEntries.Count == 0)
        {
            throw new InvalidOperationException("No usable runsheet rows were found in the selected workbook after filtering placeholder rows.");
        }

        var mainEntries = isOcrRunsheet ? BuildOcrMainOwnershipChain(usableEntries) : BuildMainOwnershipChain(usableEntries);
        // When no chain is found, the first entry that is not a side event becomes a one-box
        // chain, and failing that the first entry of any kind. The main column therefore always
        // has at least one box.
        if (mainEntries.Count == 0)
        {
            mainEntries = usableEntries.Where(e => !IsSideEventEntry(e)).Take(1).ToList();
        }

        if (mainEntries.Count == 0)
        {
            mainEntries = usableEntries.Take(1).ToList();
        }

        // Entries are compared by reference, so two rows with identical text are still distinct.
        // Each entry ends up either in the chain or among the branches.
        var mainEntrySet = new HashSet<Run2FlowEntry>(mainEntries);
        var branchEntries = usableEntries.Where(e => !mainEntrySet.Contains(e)).ToList();

        var titleLayout = BuildTitleBoxLayout(usableEntries, inputFilePath, mainEntries);
        var titleBox = AddTextBoxLateBound(worksheet, titleLayout.Text, titleLayout.Left, HeaderTop, titleLayout.Width, titleLayout.Height, BoxStyle.Header);
        var mainMap = new Dictionary<Run2FlowEntry, LayoutBox>();
        var allBoxes = new List<LayoutBox> { titleBox };

        // Main boxes start HeaderGap below the title's bottom, so a taller title pushes the whole
        // chain down.
        var currentTop = titleBox.Top + titleBox.Height + HeaderGap;

        for (var i = 0; i < mainEntries.Count; i++)
        {
            var entry = mainEntries[i];
            var boxText = BuildFlowchartBoxText(entry);
            // All main boxes have the same width. Only the height changes with the estimated text
            // length, clamped to 58 to 620 points.
            var size = CalculateBoxSize(boxText, MainBoxWidth, MainBoxMinHeight, BoxMaxHeight, compact: true);
            var box = AddTextBoxLateBound(
                worksheet,
                text: boxText,
                left: MainBoxLeft,
                top: currentTop,
                width: MainBoxWidth,
                height: size.Height,
                style: BoxStyle.Normal);

            mainMap[entry] = box;
            allBoxes.Add(box);

            if (i > 0)
            {
                // Connect each main-chain box downward to the next one.
                DrawLineLateBound(
                    worksheet,
                    x1: mainMap[mainEntries[i - 1]].Left + mainMap[mainEntries[i - 1]].Width / 2f,
                    y1: mainMap[mainEntries[i - 1]].Top + mainMap[mainEntries[i - 1]].Height,
                    x2: box.Left + box.Width / 2f,
                    y2: box.Top,
                    arrowAtEnd: true);
            }

            currentTop = box.Top + box.Height + MainVerticalGap;

            // Progress climbs from 45 to 70 across the chain. With four main entries, i = 0 gives
            // 45 + round(0.25 * 25) = 51 and i = 3 gives 45 + 25 = 70. The clamp keeps the value
            // between 45 and 70.
            var step = 45 + (int)Math.Round(((i + 1) / (double)Math.Max(1, mainEntries.Count)) * 25);
            progress?.Report(Math.Max(45, Math.Min(70, step)));
        }

        // The landman box goes below the lowest main box. Branch boxes never use the main column,
        // so they cannot be in its way.
        PlaceBranchBoxes(worksheet, branchEntries, mainEntries, mainMap, allBoxes);
        AddLandmanBox(worksheet, usableEntries, allBoxes);
        AdjustWorksheetView(worksheet, allBoxes);
    }

    /// <summary>
    /// Gives each branch a main-chain parent, then draws each parent's branches as a column beside
    /// it. Groups are taken in parent row order and alternate sides: the first group goes left at
    /// 42, the second right at 590, and so on. Within a group, boxes start level with the parent's
    /// top and move down past any box they would overlap.
    /// </summary>
    private static void PlaceBranchBoxes(
        Worksheet worksheet,
        List<Run2FlowEntry> branchEntries,
        List<Run2FlowEntry> mainEntries,
        Dictionary<Run2FlowEntry, LayoutBox> mainMap,
        List<LayoutBox> allBoxes)
    {
        if (branchEntries.Count == 0 || mainEntries.Count == 0)
        {
            return;
        }

        var branchByParent = new Dictionary<Run2FlowEntry, List<Run2FlowEntry>>();

        foreach (var branch in branchEntries)
        {
            // An explicit PARENT token in the OCR relationship wins. Otherwise the best name score
            // picks the parent, and FindBestParent never returns null because mainEntries is not
            // empty here.
            var parent = FindExplicitOcrParent(branch, mainEntries) ?? FindBestParent(branch, mainEntries);
            // OcrLinkReview is set before BuildFlowchartBoxText runs for this branch. When the
            // link is not proven, the box therefore gets the REVIEW line and no connector.
            if (branch.IsOcrEntry)
            {
                branch.OcrLinkReview = !IsProvenOcrBranchRelationship(parent, branch);
            }

            if (!branchByParent.ContainsKey(parent))
            {
                branchByParent[parent] = new List<Run2FlowEntry>();
            }

            branchByParent[parent].Add(branch);
        }

        var side = 0;

        foreach (var group in branchByParent.OrderBy(g => g.Key.SourceRowNumber))
        {
            var parent = mainMap[group.Key];
            // side counts groups, not boxes, so all branches of one parent share a side.
            var left = side % 2 == 1 ? BranchBoxRight : BranchBoxLeft;
            var currentTop = parent.Top;

            foreach (var branch in group.Value.OrderBy(e => e.SourceRowNumber))
            {
                var boxText = BuildFlowchartBoxText(branch);
                var size = CalculateBoxSize(boxText, BranchBoxWidth, BranchBoxMinHeight, BoxMaxHeight, compact: true);

                currentTop = ResolveNonOverlappingTop(
                    currentTop,
                    left,
                    BranchBoxWidth,
                    size.Height,
                    allBoxes,
                    BranchVerticalGap);

                var box = AddTextBoxLateBound(
                    worksheet,
                    text: boxText,
                    left: left,
                    top: currentTop,
                    width: BranchBoxWidth,
                    height: size.Height,
                    style: IsSideEventEntry(branch) ? BoxStyle.Branch : BoxStyle.Normal);

                allBoxes.Add(box);

                // Non-OCR branches always get a connector. OCR branches get one only when their
                // link to the parent is proven.
                if (!branch.IsOcrEntry || !branch.OcrLinkReview)
                {
                    // Right-side branches connect from the parent's right edge to the branch's
                    // left edge. Left-side branches connect from the parent's left edge to the
                    // branch's right edge. Both connect at the vertical centers.
                    if (side % 2 == 1)
                    {
                        DrawOrthogonalBranchConnector(
                            worksheet,
                            x1: parent.Left + parent.Width,
                            y1: parent.Top + parent.Height / 2f,
                            x2: box.Left,
                            y2: box.Top + box.Height / 2f);
                    }
                    else
                    {
                        DrawOrthogonalBranchConnector(
                            worksheet,
                            x1: parent.Left,
                            y1: parent.Top + parent.Height / 2f,
                            x2: box.Left + box.Width,
                            y2: box.Top + box.Height / 2f);
                    }
                }

                // The next branch of the same parent asks for a top just below this one, and
                // ResolveNonOverlappingTop may still push it lower.
                currentTop = box.Top + box.Height + BranchVerticalGap;
            }

            side++;
        }
    }

    /// <summary>
    /// Slides a box down until it clears every existing box that shares its horizontal span,
    /// starting no higher than 118 points. Each pass walks the candidates from top to bottom and
    /// jumps below any overlapping box, so one pass can clear several. Passes repeat until nothing
    /// overlaps, up to 200 passes, after which the current top is returned as it stands.
    /// </summary>
    private static float ResolveNonOverlappingTop(
        float requestedTop,
        float left,
        float width,
        float height,
        List<LayoutBox> allBoxes,
        float verticalGap)
    {
        var top = Math.Max(PageTop + 88f, requestedTop);
        bool overlaps;
        var attempts = 0;

        do
        {
            overlaps = false;

            foreach (var existing in allBoxes
                         .Where(b => HorizontallyOverlaps(left, width, b.Left, b.Width))
                         .OrderBy(b => b.Top))
            {
                // For example, a left branch asking for 118 clears a title box ending at 100,
                // since 100 + 12 = 112 is below 118. A branch already at 118 to 170 pushes it to
                // 170 + 12 = 182.
                if (VerticallyOverlaps(top, height, existing.Top, existing.Height, verticalGap))
                {
                    top = existing.Top + existing.Height + verticalGap;
                    overlaps = true;
                }
            }

            attempts++;
        }
        while (overlaps && attempts < 200);

        return top;
    }

    /// <summary>
    /// Boxes count as overlapping only when they share more than 2 points of width, so boxes that
    /// just touch edge to edge count as apart. The left column, 42 to 272, and the main column, 300
    /// to 555, never overlap.
    /// </summary>
    private static bool HorizontallyOverlaps(float leftA, float widthA, float leftB, float widthB)
    {
        var rightA = leftA + widthA;
        var rightB = leftB + widthB;
        return leftA < rightB - 2f && rightA > leftB + 2f;
    }

    /// <summary>
    /// Both boxes are widened by the gap, so they overlap when they are closer than the gap
    /// vertically. With a gap of 12, a box ending at 170 blocks any box that starts before 182.
    /// </summary>
    private static bool VerticallyOverlaps(float topA, float heightA, float topB, float heightB, float gap)
    {
        var bottomA = topA + heightA;
        var bottomB = topB + heightB;
        return topA < bottomB + gap && bottomA + gap > topB;
    }

    /// <summary>
    /// Reads a pipe-delimited token of the form PARENT=digits-digits from OcrRelationship, ignoring
    /// case, and returns the first main entry whose Book-Page key matches it. For example,
    /// "X|PARENT=12-340" gives the key 12-340, which matches Book 12, Page 340. Returns null when
    /// there is no token or no match.
    /// </summary>
    private static Run2FlowEntry? FindExplicitOcrParent(Run2FlowEntry branch, List<Run2FlowEntry> mainEntries)
    {
        var match = Regex.Match(branch.OcrRelationship ?? string.Empty, @"(?i)(?:^|\|)PARENT=(?<key>\d{1,8}-\d{1,8})(?:\||$)");
        if (!match.Success)
        {
            return null;
        }

        var key = match.Groups["key"].Value;
        return mainEntries.FirstOrDefault(entry =>
            BuildOcrReferenceKey(entry.Book, entry.Page).Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A link counts as proven when the branch names this parent explicitly, or when the parent's
    /// grantee passes the same continuation test used to build the OCR chain.
    /// </summary>
    private static bool IsProvenOcrBranchRelationship(Run2FlowEntry parent, Run2FlowEntry branch)
    {
        if (FindExplicitOcrParent(branch, new List<Run2FlowEntry> { parent }) != null)
        {
            return true;
        }

        return IsProvenOcrContinuation(parent, branch);
    }

    /// <summary>
    /// Picks the main entry with the highest ScoreParentCandidate result, minus 2 when the
    /// candidate comes after the branch row. On a tie the earlier main entry stays, because only a
    /// higher score replaces the best. The best score starts at -1, so a candidate scoring -2
    /// cannot win; if every candidate scores that low, the first main entry is used.
    /// </summary>
    private static Run2FlowEntry FindBestParent(Run2FlowEntry branch, List<Run2FlowEntry> mainEntries)
    {
        Run2FlowEntry? best = null;
        var bestScore = -1;

        foreach (var candidate in mainEntries)
        {
            var score = ScoreParentCandidate(candidate, branch);

            // Prefer parents that appear before the branch row in the runsheet.
            if (candidate.SourceRowNumber > 0 && branch.SourceRowNumber > 0 && candidate.SourceRowNumber > branch.SourceRowNumber)
            {
                score -= 2;
            }

            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best ?? mainEntries[0];
    }

    /// <summary>
    /// Weights name-token matches by how directly they tie two entries. Parent grantee to child
    /// grantor counts 5 per token, grantee to child notes 3, grantor to child grantor or notes 2
    /// each, and grantee to child grantee 1. Equal normalized grantee and grantor add 10. Grantee
    /// "Alpha Beta" and child grantor "Alpha &amp; Beta" share two tokens (10) and have equal keys
    /// (10), giving 20 before the other terms.
    /// </summary>
    private static int ScoreParentCandidate(Run2FlowEntry possibleParent, Run2FlowEntry child)
    {
        var score = 0;

        score += CountNameTokenOverlap(possibleParent.Grantee, child.Grantor) * 5;
        score += CountNameTokenOverlap(possibleParent.Grantee, child.AbstractorsNotes) * 3;
        score += CountNameTokenOverlap(possibleParent.Grantor, child.Grantor) * 2;
        score += CountNameTokenOverlap(possibleParent.Grantor, child.AbstractorsNotes) * 2;
        score += CountNameTokenOverlap(possibleParent.Grantee, child.Grantee);

        if (string.Equals(NormalizePartyKey(possibleParent.Grantee), NormalizePartyKey(child.Grantor), StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(NormalizePartyKey(child.Grantor)))
        {
            score += 10;
        }

        return score;
    }

    /// <summary>
    /// Counts how many tokens of right, repeats included, occur in the token set of left, ignoring
    /// case. Returns 0 when left has no tokens.
    /// </summary>
    private static int CountNameTokenOverlap(string left, string right)
    {
        var leftTokens = GetNameTokens(left).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (leftTokens.Count == 0)
        {
            return 0;
        }

        var count = 0;
        foreach (var token in GetNameTokens(right))
        {
            if (leftTokens.Contains(token))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Yields runs of three or more ASCII letters and skips the, and, trust and estate. Digits,
    /// initials and two-letter words never become tokens, so "Alpha &amp; Beta Trust" yields Alpha
    /// and Beta.
    /// </summary>
    private static IEnumerable<string> GetNameTokens(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        foreach (Match match in Regex.Matches(value, @"[A-Za-z]{3,}"))
        {
            var token = match.Value.Trim();
            if (token.Equals("the", StringComparison.OrdinalIgnoreCase)
                || token.Equals("and", StringComparison.OrdinalIgnoreCase)
                || token.Equals("trust", StringComparison.OrdinalIgnoreCase)
                || token.Equals("estate", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return token;
        }
    }

    /// <summary>
    /// Adds a bold box below the lowest main box and links it from that box with an arrow. The box
    /// holds the landman name from settings, or the current user name when that setting is blank,
    /// plus the date range of all entries.
    /// </summary>
    private static void AddLandmanBox(Worksheet worksheet, List<Run2FlowEntry> entries, List<LayoutBox> allBoxes)
    {
        var landmanName = GallaLorStorage.GetSetting("LandmanName", string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(landmanName))
        {
            landmanName = Environment.UserName;
        }

        var dateRange = BuildDateRange(entries);
        var landmanTextBoxText = "Landman:" + Environment.NewLine + landmanName;

        if (!string.IsNullOrWhiteSpace(dateRange))
        {
            landmanTextBoxText += Environment.NewLine + dateRange;
        }

        // Main boxes are recognized by their left edge. Only main-column boxes start between 295
        // and 590, so the title at 247.5 and both branch columns are excluded. The main chain
        // always has at least one box by now, so Max has items.
        var mainBoxes = allBoxes.Where(b => b.Left >= 295 && b.Left < BranchBoxRight).ToList();
        var top = allBoxes.Count == 0
            ? PageTop + 88f
            : mainBoxes.Max(b => b.Top + b.Height) + MainVerticalGap;

        var landmanSize = CalculateBoxSize(landmanTextBoxText, LandmanBoxWidth, LandmanBoxMinHeight, BoxMaxHeight, compact: true);
        var box = AddTextBoxLateBound(worksheet, landmanTextBoxText, MainBoxLeft, top, LandmanBoxWidth, landmanSize.Height, BoxStyle.Landman);

        var previousMain = mainBoxes.OrderByDescending(b => b.Top).FirstOrDefault();
        if (previousMain != null)
        {
            DrawLineLateBound(
                worksheet,
                x1: previousMain.Left + previousMain.Width / 2f,
                y1: previousMain.Top + previousMain.Height,
                x2: box.Left + box.Width / 2f,
                y2: box.Top,
                arrowAtEnd: true);
        }

        allBoxes.Add(box);
    }

    /// <summary>
    /// The title is always 360 wide. Its height follows the estimated text with non-compact
    /// padding, clamped to 72 to 150, and its left edge centers it over the main column at 427.5 -
    /// 180 = 247.5, never below 18.
    /// </summary>
    private static TitleBoxLayout BuildTitleBoxLayout(List<Run2FlowEntry> entries, string inputFilePath, List<Run2FlowEntry> mainEntries)
    {
        var titleText = BuildTitleText(entries, inputFilePath);
        var width = HeaderPreferredWidth;
        var size = CalculateBoxSize(titleText, width, HeaderMinHeight, HeaderMaxHeight, compact: false);
        var left = Math.Max(18f, GetTitleAnchorCenterX(mainEntries) - width / 2f);

        return new TitleBoxLayout
        {
            Text = titleText,
            Left = left,
            Width = width,
            Height = size.Height
        };
    }

    /// <summary>
    /// Both branches return the main column's center, 300 + 255 / 2 = 427.5 points.
    /// </summary>
    private static float GetTitleAnchorCenterX(List<Run2FlowEntry> mainEntries)
    {
        if (mainEntries.Count >= 2)
        {
            var leftMain = MainBoxLeft + MainBoxWidth / 2f;
            var rightMain = MainBoxLeft + MainBoxWidth / 2f;

            return (leftMain + rightMain) / 2f;
        }

        return MainBoxLeft + MainBoxWidth / 2f;
    }

    /// <summary>
    /// Builds the header lines in a fixed order: a fixed heading, the tract from the file name, the
    /// acres, a survey line, then county and state. It uses the first non-blank tract description,
    /// county and state found across all entries. Any missing part simply drops its line.
    /// </summary>
    private static string BuildTitleText(List<Run2FlowEntry> entries, string inputFilePath)
    {
        var tractDescription = entries.Select(e => e.TractDescription).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
        var county = entries.Select(e => e.County).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
        var state = entries.Select(e => e.State).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
        var tract = ExtractTractNumber(inputFilePath);
        var acreageText = ExtractAcreageText(inputFilePath, tractDescription);
        var surveyLine = ExtractSurveyLine(tractDescription);
        var locationLine = BuildTitleLocation(county, state);

        var lines = new List<string> { "Limited Mineral Flowchart" };

        if (!string.IsNullOrWhiteSpace(tract))
        {
            lines.Add("Tract " + tract);
        }

        if (!string.IsNullOrWhiteSpace(acreageText))
        {
            lines.Add(acreageText + " Acres");
        }

        if (!string.IsNullOrWhiteSpace(surveyLine))
        {
            lines.Add(surveyLine);
        }

        if (!string.IsNullOrWhiteSpace(locationLine))
        {
            lines.Add(locationLine);
        }

        return string.Join(Environment.NewLine, lines.Where(v => !string.IsNullOrWhiteSpace(v)));
    }

    /// <summary>
    /// Takes the first group of one to four digits, a dash, and one to four digits from the file
    /// name. The tract prefix is optional, so "Runsheet 12-3" also gives 12-3. Returns empty when
    /// there is no such group.
    /// </summary>
    private static string ExtractTractNumber(string inputFilePath)
    {
        var fileName = Path.GetFileNameWithoutExtension(inputFilePath);
        var match = Regex.Match(fileName, @"(?i)(?:tract[-_\s]*)?(\d{1,4}-\d{1,4})");
        return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
    }

    /// <summary>
    /// Looks first in the file name for a number followed by an acre unit, so "40.5 ac" gives 40.5
    /// and "40_acres" gives 40. Otherwise it takes a number and acre unit at the start of any tract
    /// description line, optionally after L &amp; E. Only the number is returned.
    /// </summary>
    private static string ExtractAcreageText(string inputFilePath, string tractDescription)
    {
        var fileName = Path.GetFileNameWithoutExtension(inputFilePath);
        var fileNameMatch = Regex.Match(fileName, @"(\d+(?:\.\d+)?)\s*[-_\s]?\s*(?:acres?|acs?\.?|ac\.?)\b", RegexOptions.IgnoreCase);
        if (fileNameMatch.Success)
        {
            return fileNameMatch.Groups[1].Value.Trim();
        }

        var descriptionMatch = Regex.Match(tractDescription ?? string.Empty, @"(?im)^\s*(?:L\s*&\s*E\s*)?(\d+(?:\.\d+)?)\s*(?:acres?|acs?\.?|ac\.?)\b", RegexOptions.IgnoreCase);
        return descriptionMatch.Success ? descriptionMatch.Groups[1].Value.Trim() : string.Empty;
    }

    /// <summary>
    /// Builds a one-line location for the header from the tract description. For "40 acres, being a
    /// part of the Example Survey, A-12, more text", the acreage and preamble are removed,
    /// everything from ", A-12" onward is cut, and a trailing comma is added, giving "Example
    /// Survey,".
    /// </summary>
    private static string ExtractSurveyLine(string tractDescription)
    {
        if (string.IsNullOrWhiteSpace(tractDescription))
        {
            return string.Empty;
        }

        var text = NormalizeText(tractDescription);

        // Remove leading acreage, then remove common legal-description preambles.
        text = Regex.Replace(text, @"(?im)^\s*(?:L\s*&\s*E\s*)?\d+(?:\.\d+)?\s*(?:acres?|acs?\.?|ac\.?)\s*,?\s*", string.Empty);
        text = Regex.Replace(text, @"(?im)^\s*(?:being\s+a\s+part\s+of\s+the|part\s+of\s+the|out\s+of\s+the|of\s+the)\s*", string.Empty);

        // Use only the first line of the legal description so the header
        // does not overflow with the full boundary text.
        var firstLine = text.Split('\n').FirstOrDefault() ?? text;

        // Cut everything from the abstract number onward.
        firstLine = Regex.Replace(firstLine, @"\s*,?\s*A-\d+[A-Za-z0-9-]*.*$", string.Empty);
        firstLine = Regex.Replace(firstLine, @"\s{2,}", " ").Trim().Trim(',');

        if (string.IsNullOrWhiteSpace(firstLine))
        {
            return string.Empty;
        }

        return firstLine.EndsWith(",", StringComparison.Ordinal) ? firstLine : firstLine + ",";
    }

    /// <summary>
    /// Adds " County" unless the text already contains county in any case, then joins county and
    /// state with ", ". A county or state on its own is returned alone, so county Example and state
    /// TX give "Example County, TX".
    /// </summary>
    private static string BuildTitleLocation(string county, string state)
    {
        var cleanCounty = (county ?? string.Empty).Trim().Trim(',');
        var cleanState = (state ?? string.Empty).Trim().Trim(',');

        if (string.IsNullOrWhiteSpace(cleanCounty) && string.IsNullOrWhiteSpace(cleanState))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(cleanCounty) && !cleanCounty.Contains("county", StringComparison.OrdinalIgnoreCase))
        {
            cleanCounty += " County";
        }

        if (!string.IsNullOrWhiteSpace(cleanCounty) && !string.IsNullOrWhiteSpace(cleanState))
        {
            return cleanCounty + ", " + cleanState;
        }

        return string.IsNullOrWhiteSpace(cleanCounty) ? cleanState : cleanCounty;
    }

    /// <summary>
    /// Creates a textbox at the given position and size in points, writes the text, centers it,
    /// sets margins and turns AutoSize off so the computed height stays fixed. It then styles the
    /// font, fill and border by style. All calls go through reflection on the COM objects. The
    /// returned layout box records the requested geometry, not values read back from Excel.
    /// </summary>
    private static LayoutBox AddTextBoxLateBound(Worksheet worksheet, string text, float left, float top, float width, float height, BoxStyle style)
    {
        object? shapes = null;
        object? shape = null;
        object? textFrame = null;
        object? textRange = null;
        object? font = null;
        object? fill = null;
        object? foreColor = null;
        object? line = null;
        object? lineColor = null;

        try
        {
            shapes = GetProperty(worksheet, "Shapes");
            shape = InvokeMethod(shapes!, "AddTextbox", 1, left, top, width, height);
            textFrame = GetProperty(shape!, "TextFrame");
            // Characters with both arguments missing addresses the whole text, so the text and
            // font set through it apply to every character.
            textRange = InvokeMethod(textFrame!, "Characters", Type.Missing, Type.Missing);
            SetProperty(textRange!, "Text", text);

            SetProperty(textFrame!, "HorizontalAlignment", XlHAlign.xlHAlignCenter);
            SetProperty(textFrame!, "VerticalAlignment", XlVAlign.xlVAlignCenter);
            SetProperty(textFrame!, "MarginLeft", 5);
            SetProperty(textFrame!, "MarginRight", 5);
            SetProperty(textFrame!, "MarginTop", 4);
            SetProperty(textFrame!, "MarginBottom", 4);
            SetProperty(textFrame!, "AutoSize", false);

            font = GetProperty(textRange!, "Font");
            SetProperty(font!, "Name", "Calibri");
            SetProperty(font!, "Size", style switch
            {
                BoxStyle.Header => HeaderFontSize,
                BoxStyle.Landman => LandmanFontSize,
                _ => FontSize
            });
            SetProperty(font!, "Bold", style == BoxStyle.Header || style == BoxStyle.Landman);

            // Runs after the base font is set, so its red bold changes only the matched
            // characters.
            ApplyNmrFormattingLateBound(textFrame!, text);

            try
            {
                fill = GetProperty(shape!, "Fill");
                foreColor = GetProperty(fill!, "ForeColor");
                SetProperty(foreColor!, "RGB", style switch
                {
                    BoxStyle.Header => ToExcelRgb(221, 235, 247),
                    BoxStyle.Landman => ToExcelRgb(198, 239, 206),
                    BoxStyle.Branch => ToExcelRgb(255, 242, 204),
                    _ => ToExcelRgb(255, 255, 255)
                });
            }
            catch
            {
                // Fill styling is cosmetic; keep the box if it fails.
            }

            try
            {
                line = GetProperty(shape!, "Line");
                lineColor = GetProperty(line!, "ForeColor");
                SetProperty(lineColor!, "RGB", ToExcelRgb(0, 0, 0));
                SetProperty(line!, "Weight", 1f);
            }
            catch
            {
                // Line styling is cosmetic; keep the box if it fails.
            }

            return new LayoutBox
            {
                Left = left,
                Top = top,
                Width = width,
                Height = height
            };
        }
        finally
        {
            ReleaseComObject(lineColor);
            ReleaseComObject(line);
            ReleaseComObject(foreColor);
            ReleaseComObject(fill);
            ReleaseComObject(font);
            ReleaseComObject(textRange);
            ReleaseComObject(textFrame);
            ReleaseComObject(shape);
            ReleaseComObject(shapes);
        }
    }

    /// <summary>
    /// Colors each occurrence of NMR: M&amp;B red and bold, allowing spaces around the colon and
    /// any letter case. A failure on one match leaves that match plain and moves on to the next.
    /// </summary>
    private static void ApplyNmrFormattingLateBound(object textFrame, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        foreach (Match match in Regex.Matches(text, @"NMR\s*:\s*M&B", RegexOptions.IgnoreCase))
        {
            object? nmrRange = null;
            object? nmrFont = null;

            try
            {
                // Excel COM Characters() is 1-based, while .NET regex indexes
                // are 0-based.
                nmrRange = InvokeMethod(textFrame, "Characters", match.Index + 1, match.Length);
                nmrFont = GetProperty(nmrRange!, "Font");
                SetProperty(nmrFont!, "Color", ToExcelRgb(255, 0, 0));
                SetProperty(nmrFont!, "Bold", true);
            }
            catch
            {
                // Keep the plain box text if the highlight cannot be applied.
            }
            finally
            {
                ReleaseComObject(nmrFont);
                ReleaseComObject(nmrRange);
            }
        }
    }

    /// <summary>
    /// Branch connectors always end in an arrow. Both helpers draw the same elbow connector.
    /// </summary>
    private static void DrawOrthogonalBranchConnector(Worksheet worksheet, float x1, float y1, float x2, float y2)
    {
        DrawConnectorElbowLateBound(worksheet, x1, y1, x2, y2, true);
    }

    private static void DrawLineLateBound(Worksheet worksheet, float x1, float y1, float x2, float y2, bool arrowAtEnd = false)
    {
        DrawConnectorElbowLateBound(worksheet, x1, y1, x2, y2, arrowAtEnd);
    }

    /// <summary>
    /// Adds an elbow connector between two points and styles it as a 1-point black line, with an
    /// end arrowhead when requested. The connector is not attached to any box, so it follows only
    /// the given coordinates.
    /// </summary>
    private static void DrawConnectorElbowLateBound(Worksheet worksheet, float x1, float y1, float x2, float y2, bool arrowAtEnd = true)
    {
        object? shapes = null;
        object? connector = null;
        object? line = null;
        object? lineColor = null;

        try
        {
            shapes = GetProperty(worksheet, "Shapes");
            connector = InvokeMethod(shapes!, "AddConnector", 2, x1, y1, x2, y2); // msoConnectorElbow

            try
            {
                line = GetProperty(connector!, "Line");
                lineColor = GetProperty(line!, "ForeColor");
                SetProperty(lineColor!, "RGB", ToExcelRgb(0, 0, 0));
                SetProperty(line!, "Weight", 1f);

                if (arrowAtEnd)
                {
                    SetProperty(line!, "EndArrowheadStyle", 2);
                    SetProperty(line!, "EndArrowheadLength", 2);
                    SetProperty(line!, "EndArrowheadWidth", 2);
                }
            }
            catch
            {
                // Line styling is cosmetic; keep the connector if it fails.
            }
        }
        finally
        {
            ReleaseComObject(lineColor);
            ReleaseComObject(line);
            ReleaseComObject(connector);
            ReleaseComObject(shapes);
        }
    }

    /// <summary>
    /// Estimates the height from text length instead of measuring in Excel. Characters per line are
    /// (width - 14) / 4.65, floored and at least 22: 51 for main boxes, 46 for branches and 74 for
    /// the title. Each non-empty line needs ceil(length / that) lines and each blank line one.
    /// Height is lines * 10.75 plus 12 padding when compact or 20 otherwise, so four short main-box
    /// lines give 55, raised to 58.
    /// </summary>
    private static BoxSize CalculateBoxSize(string text, float width, float minHeight, float maxHeight, bool compact)
    {
        var charsPerLine = Math.Max(22, (int)Math.Floor((width - 14f) / 4.65f));
        var lines = NormalizeText(text).Split('\n');
        var estimatedLines = 0;

        foreach (var line in lines)
        {
            var cleanLine = line.TrimEnd();
            if (cleanLine.Length == 0)
            {
                estimatedLines += 1;
                continue;
            }

            estimatedLines += Math.Max(1, (int)Math.Ceiling(cleanLine.Length / (double)charsPerLine));
        }

        var padding = compact ? BranchVerticalGap : 20f;
        var height = estimatedLines * LineHeightPoints + padding;

        // Clamp every generated textbox between the minimum and maximum
        // heights so long notes do not grow a single box without limit.
        return new BoxSize
        {
            Width = width,
            Height = Math.Max(minHeight, Math.Min(maxHeight, height))
        };
    }

    /// <summary>
    /// Lays out a box's text from top to bottom: review flags, recording reference, instrument
    /// name, created date, recorded date or a differing effective date, parties, then notes. Empty
    /// strings after dates and parties become blank separator lines, and NormalizeText at the end
    /// trims the outer ones.
    /// </summary>
    private static string BuildFlowchartBoxText(Run2FlowEntry entry)
    {
        var lines = new List<string>();
        if (entry.IsOcrEntry && entry.OcrLinkReview)
        {
            lines.Add("REVIEW - LINK NOT PROVEN");
        }

        if (entry.OcrIsPlaceholder)
        {
            // A placeholder's notes hold its review warning, so a warning that starts with DATE
            // CONFLICT selects the date-conflict label.
            lines.Add(entry.AbstractorsNotes.StartsWith("DATE CONFLICT", StringComparison.OrdinalIgnoreCase)
                ? "DATE CONFLICT - REVIEW"
                : "MISSING INSTRUMENT - REVIEW");
        }

        var reference = BuildRecordingReference(entry);
        if (!string.IsNullOrWhiteSpace(reference))
        {
            lines.Add(reference);
        }

        AddIfNotBlank(lines, entry.InstrumentName);

        // The created date prefers the instrument date. The effective date is shown again below it
        // only when there is no recorded date and it differs from the created date.
        var createdDate = FirstNonBlank(entry.InstrumentDate, entry.EffectiveDate);
        AddIfNotBlank(lines, createdDate);

        if (!string.IsNullOrWhiteSpace(entry.RecordedDate))
        {
            lines.Add(entry.RecordedDate.Trim());
            lines.Add(string.Empty);
        }
        else if (!string.IsNullOrWhiteSpace(entry.EffectiveDate) && !DatesMatch(createdDate, entry.EffectiveDate))
        {
            lines.Add(entry.EffectiveDate.Trim());
            lines.Add(string.Empty);
        }
        else if (!string.IsNullOrWhiteSpace(createdDate))
        {
            lines.Add(string.Empty);
        }

        // A placeholder partition deed shows only its grantee, under Set apart to, instead of the
        // usual grantor to grantee lines.
        if (entry.OcrIsPlaceholder && entry.InstrumentName.Contains("Partition Deed", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(entry.Grantee))
            {
                lines.Add("Set apart to");
                lines.Add(entry.Grantee.Trim());
                lines.Add(string.Empty);
            }
        }
        else
        {
            AddIfNotBlank(lines, entry.Grantor);

            if (!string.IsNullOrWhiteSpace(entry.Grantee))
            {
                lines.Add("to");
                lines.Add(entry.Grantee.Trim());
                lines.Add(string.Empty);
            }
        }

        var notes = BuildCompactNotes(entry);
        if (!string.IsNullOrWhiteSpace(notes))
        {
            lines.Add(notes);
        }

        return NormalizeText(string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Combines the cleaned tract description, under a Conveys line, with the cleaned notes.
    /// Non-OCR tract text loses its leading acreage first. OCR tract text is only normalized, and
    /// the whole result is then capped by CompactOcrFlowchartNotes.
    /// </summary>
    private static string BuildCompactNotes(Run2FlowEntry entry)
    {
        var lines = new List<string>();
        var cleanedTract = entry.IsOcrEntry
            ? NormalizeText(entry.TractDescription)
            : CleanTractDescriptionForFlowchart(entry.TractDescription);

        if (!string.IsNullOrWhiteSpace(cleanedTract))
        {
            lines.Add("Conveys");
            lines.Add(cleanedTract);
        }

        AddIfNotBlank(lines, CleanAbstractorsNotesForFlowchart(entry.AbstractorsNotes));

        var cleanedNotes = NormalizeText(string.Join(Environment.NewLine, lines));
        cleanedNotes = Regex.Replace(cleanedNotes, @"\n{3,}", Environment.NewLine + Environment.NewLine);
        if (entry.IsOcrEntry)
        {
            cleanedNotes = CompactOcrFlowchartNotes(cleanedNotes);
        }

        return cleanedNotes.Trim();
    }

    /// <summary>
    /// Caps OCR notes at six sections separated by blank lines. A section longer than 420
    /// characters is cut to 417 plus an ellipsis, and a joined result longer than 1800 is cut to
    /// 1797 plus an ellipsis.
    /// </summary>
    private static string CompactOcrFlowchartNotes(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = NormalizeText(value);
        var sections = Regex.Split(cleaned, @"\r?\n\s*\r?\n")
            .Where(section => !string.IsNullOrWhiteSpace(section))
            .Take(6)
            .Select(section => section.Length <= 420 ? section.Trim() : section.Substring(0, 417).TrimEnd() + "...")
            .ToArray();

        var joined = string.Join(Environment.NewLine + Environment.NewLine, sections);
        return joined.Length <= 1800 ? joined : joined.Substring(0, 1797).TrimEnd() + "...";
    }

    /// <summary>
    /// Removes a leading acreage on any line, along with an optional comma or "out of" after it,
    /// then any leftover leading "out of" or comma. "40 acres out of the Example Survey" becomes
    /// "the Example Survey".
    /// </summary>
    private static string CleanTractDescriptionForFlowchart(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = NormalizeText(value);
        cleaned = Regex.Replace(
            cleaned,
            @"(?im)^\s*(?:L\s*&\s*E\s*)?\d+(?:\.\d+)?\s*(?:acres?|acs?\.?|ac\.?)(?:\s*,\s*|\s+out\s+of\s+)?",
            string.Empty);
        cleaned = Regex.Replace(cleaned, @"(?im)^\s*(?:out\s+of\s+)", string.Empty);
        cleaned = Regex.Replace(cleaned, @"(?im)^\s*,\s*", string.Empty);
        cleaned = Regex.Replace(cleaned, @"\n{3,}", Environment.NewLine + Environment.NewLine);

        return cleaned.Trim();
    }

    /// <summary>
    /// Blanks out lines made only of the word Conveyance, in any case, and trims the result.
    /// </summary>
    private static string CleanAbstractorsNotesForFlowchart(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = NormalizeText(value);
        cleaned = Regex.Replace(cleaned, @"(?im)^\s*Conveyance\s*$", string.Empty);
        cleaned = Regex.Replace(cleaned, @"\n{3,}", Environment.NewLine + Environment.NewLine);

        return cleaned.Trim();
    }

    private static void AddIfNotBlank(List<string> lines, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            lines.Add(value.Trim());
        }
    }

    /// <summary>
    /// Returns the first non-blank argument, trimmed, so argument order sets the priority.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Two values match when both parse, using the current culture, as dates on the same day;
    /// otherwise they must be equal text ignoring case. A blank value never matches.
    /// </summary>
    private static bool DatesMatch(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        if (DateTime.TryParse(left, out var leftDate) && DateTime.TryParse(right, out var rightDate))
        {
            return leftDate.Date == rightDate.Date;
        }

        return left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers Book-Page, so Book 12, Page 340 and type DR give "12-340 DR". Falls back to the
    /// instrument number and is empty when neither exists.
    /// </summary>
    private static string BuildRecordingReference(Run2FlowEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.Book) && !string.IsNullOrWhiteSpace(entry.Page))
        {
            var reference = entry.Book.Trim() + "-" + entry.Page.Trim();
            if (!string.IsNullOrWhiteSpace(entry.RecordationType))
            {
                reference += " " + entry.RecordationType.Trim();
            }

            return reference.Trim();
        }

        if (!string.IsNullOrWhiteSpace(entry.InstrumentNumber))
        {
            var reference = entry.InstrumentNumber.Trim();
            if (!string.IsNullOrWhiteSpace(entry.RecordationType))
            {
                reference += " " + entry.RecordationType.Trim();
            }

            return reference.Trim();
        }

        return string.Empty;
    }

    private static bool IsBranchEntry(Run2FlowEntry entry)
    {
        return IsSideEventEntry(entry);
    }

    /// <summary>
    /// Flags affidavits, heirship, divorce, probate, wills, powers of attorney and judgments. It
    /// searches name and type together for any listed phrase as a whole word, ignoring case. "Last
    /// Will and Testament" matches WILL, while "Willow" does not, because a letter follows WILL.
    /// Side events stay out of every main chain and get the branch fill when drawn.
    /// </summary>
    private static bool IsSideEventEntry(Run2FlowEntry entry)
    {
        var nameType = NormalizeSearchText(entry.InstrumentName + " " + entry.InstrumentType);
        if (string.IsNullOrWhiteSpace(nameType))
        {
            return false;
        }

        var sideEventPhrases = new[]
        {
            "AFFIDAVIT",
            "HEIRSHIP",
            "DIVORCE",
            "PROBATE",
            "LAST WILL",
            "WILL",
            "LW&T",
            "LWT",
            "POA",
            "POWER OF ATTORNEY",
            "JUDGMENT",
            "JUDGEMENT"
        };

        return sideEventPhrases.Any(phrase =>
            Regex.IsMatch(nameType, @"(?i)(?<![A-Z0-9])" + Regex.Escape(phrase) + @"(?![A-Z0-9])"));
    }

    /// <summary>
    /// Turns the JSON lists in OcrMissingReferences into extra review entries for instruments that
    /// are referenced but not present. References are merged by Book-Page key across all rows, and
    /// entries lacking a book or page are skipped. A row with malformed JSON adds nothing. Each new
    /// entry is flagged as an OCR placeholder and numbered after the highest existing row.
    /// </summary>
    private static List<Run2FlowEntry> ExpandOcrEntriesWithReviewPlaceholders(List<Run2FlowEntry> entries)
    {
        var expanded = new List<Run2FlowEntry>(entries);
        var referencesByKey = new Dictionary<string, MissingOwnershipReference>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries.Where(e => e.IsOcrEntry && !string.IsNullOrWhiteSpace(e.OcrMissingReferences)))
        {
            try
            {
                var references = JsonSerializer.Deserialize<List<MissingOwnershipReference>>(entry.OcrMissingReferences);
                if (references == null)
                {
                    continue;
                }

                foreach (var reference in references)
                {
                    var key = BuildOcrReferenceKey(reference.Book, reference.Page);
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    // A later reference replaces an earlier one with the same key only when its
                    // quality is strictly higher.
                    if (!referencesByKey.TryGetValue(key, out var existing)
                        || OcrReferenceQuality(reference) > OcrReferenceQuality(existing))
                    {
                        referencesByKey[key] = reference;
                    }
                }
            }
            catch
            {
                // Malformed optional review-reference metadata should not stop
                // the generated flowchart from rendering the ownership chain.
            }
        }

        // New entries get row numbers past every real row, so ordering by row puts them last. With
        // rows up to 40, the first placeholder gets 41.
        var nextSourceRow = entries.Count == 0 ? 2 : entries.Max(e => e.SourceRowNumber) + 1;
        foreach (var reference in referencesByKey.Values)
        {
            var warning = string.IsNullOrWhiteSpace(reference.ReviewWarning)
                ? "REFERENCED OWNERSHIP INSTRUMENT - REVIEW SOURCE DOCUMENT"
                : reference.ReviewWarning;

            // The reference's name fills both instrument name and type, defaulting to Referenced
            // Deed. The review warning becomes the notes, which BuildFlowchartBoxText reads to
            // choose the label.
            expanded.Add(new Run2FlowEntry
            {
                SourceRowNumber = nextSourceRow++,
                RecordationType = "DR",
                InstrumentName = string.IsNullOrWhiteSpace(reference.InstrumentName) ? "Referenced Deed" : reference.InstrumentName,
                InstrumentType = string.IsNullOrWhiteSpace(reference.InstrumentName) ? "Referenced Deed" : reference.InstrumentName,
                InstrumentDate = reference.InstrumentDate,
                EffectiveDate = reference.InstrumentDate,
                Book = reference.Book,
                Page = reference.Page,
                County = reference.County,
                State = reference.State,
                Grantor = reference.Grantor,
                Grantee = reference.Grantee,
                AbstractorsNotes = warning,
                IsOcrEntry = true,
                OcrIsPlaceholder = true,
                OcrRelationship = "MISSING OWNERSHIP PLACEHOLDER",
                OcrSourcePdf = reference.SourceDocument
            });
        }

        return expanded;
    }

    /// <summary>
    /// Scores how complete a reference is: 3 each for grantor and grantee, 2 for a date, and 1 each
    /// for county and review warning, up to 10.
    /// </summary>
    private static int OcrReferenceQuality(MissingOwnershipReference reference)
    {
        var score = 0;
        if (!string.IsNullOrWhiteSpace(reference.Grantor)) score += 3;
        if (!string.IsNullOrWhiteSpace(reference.Grantee)) score += 3;
        if (!string.IsNullOrWhiteSpace(reference.InstrumentDate)) score += 2;
        if (!string.IsNullOrWhiteSpace(reference.County)) score += 1;
        if (!string.IsNullOrWhiteSpace(reference.ReviewWarning)) score += 1;
        return score;
    }

    /// <summary>
    /// Builds the Book-Page key shared by placeholder merging and PARENT lookups. It is empty
    /// unless both parts are present.
    /// </summary>
    private static string BuildOcrReferenceKey(string book, string page)
    {
        if (!string.IsNullOrWhiteSpace(book) && !string.IsNullOrWhiteSpace(page))
        {
            return book.Trim() + "-" + page.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Tries every eligible entry as a start and keeps the longest chain of proven links. On equal
    /// length, the chain whose first entry has the earlier date, then the lower row, wins. Side
    /// events and rows whose relationship starts with TRACT CARVE-OUT cannot join. Unlike the
    /// non-OCR chain, the result keeps chain order rather than row order.
    /// </summary>
    private static List<Run2FlowEntry> BuildOcrMainOwnershipChain(List<Run2FlowEntry> entries)
    {
        var sortable = entries
            .Where(e => !IsSideEventEntry(e))
            .Where(e => !e.OcrRelationship.StartsWith("TRACT CARVE-OUT", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (sortable.Count <= 1)
        {
            return sortable;
        }

        var bestChain = new List<Run2FlowEntry>();

        foreach (var start in sortable)
        {
            var chain = BuildOcrChainFromStart(start, sortable);
            if (chain.Count > bestChain.Count
                || (chain.Count == bestChain.Count && CompareEntryDates(chain[0], bestChain.FirstOrDefault()) < 0))
            {
                bestChain = chain;
            }
        }

        return bestChain.Count > 0 ? bestChain : new List<Run2FlowEntry> { sortable[0] };
    }

    /// <summary>
    /// Extends the chain greedily from start. At each step it takes the unused candidate that is a
    /// proven continuation of the current entry, preferring the highest continuation score, then
    /// the earliest date with undated entries last, then the lowest row. It stops when no candidate
    /// qualifies, and each entry appears at most once.
    /// </summary>
    private static List<Run2FlowEntry> BuildOcrChainFromStart(Run2FlowEntry start, List<Run2FlowEntry> candidates)
    {
        var chain = new List<Run2FlowEntry> { start };
        var used = new HashSet<Run2FlowEntry> { start };
        var current = start;

        while (true)
        {
            var next = candidates
                .Where(e => !used.Contains(e))
                .Where(e => IsProvenOcrContinuation(current, e))
                .OrderByDescending(e => ScoreChainContinuation(current, e))
                .ThenBy(e => ParseEntryDate(e) ?? DateTime.MaxValue)
                .ThenBy(e => e.SourceRowNumber)
                .FirstOrDefault();

            if (next == null)
            {
                break;
            }

            chain.Add(next);
            used.Add(next);
            current = next;
        }

        return chain;
    }

    /// <summary>
    /// Needs a grantee on current and a grantor on candidate, and rejects a candidate dated before
    /// current when both dates parse. The link is proven when the normalized keys are equal, or
    /// when both keys have at least five characters and one contains the other, as with ALPHA BETA
    /// and ALPHA. Otherwise it needs two shared name tokens and a continuation score of at least
    /// 10.
    /// </summary>
    private static bool IsProvenOcrContinuation(Run2FlowEntry current, Run2FlowEntry candidate)
    {
        if (string.IsNullOrWhiteSpace(current.Grantee) || string.IsNullOrWhiteSpace(candidate.Grantor))
        {
            return false;
        }

        var currentDate = ParseEntryDate(current);
        var candidateDate = ParseEntryDate(candidate);
        if (currentDate != null && candidateDate != null && candidateDate.Value.Date < currentDate.Value.Date)
        {
            return false;
        }

        var granteeKey = NormalizePartyKey(current.Grantee);
        var grantorKey = NormalizePartyKey(candidate.Grantor);
        if (string.IsNullOrWhiteSpace(granteeKey) || string.IsNullOrWhiteSpace(grantorKey))
        {
            return false;
        }

        if (granteeKey.Equals(grantorKey, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Accept one party key containing the other only when both are long
        // enough; otherwise require several shared name tokens and a strong
        // continuation score.
        if (granteeKey.Length >= 5 && grantorKey.Length >= 5
            && (granteeKey.Contains(grantorKey, StringComparison.OrdinalIgnoreCase)
                || grantorKey.Contains(granteeKey, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return CountNameTokenOverlap(current.Grantee, candidate.Grantor) >= 2 && ScoreChainContinuation(current, candidate) >= 10;
    }

    /// <summary>
    /// Uses the first non-blank of the instrument, effective and recorded dates, parsed with the
    /// current culture and cut to the day. If that first value does not parse, the result is null
    /// even when a later field would parse.
    /// </summary>
    private static DateTime? ParseEntryDate(Run2FlowEntry? entry)
    {
        if (entry == null)
        {
            return null;
        }

        return DateTime.TryParse(FirstNonBlank(entry.InstrumentDate, entry.EffectiveDate, entry.RecordedDate), out var date)
            ? date.Date
            : null;
    }

    /// <summary>
    /// Missing dates sort after all real dates, and equal dates fall back to row order. A missing
    /// right entry puts left first.
    /// </summary>
    private static int CompareEntryDates(Run2FlowEntry left, Run2FlowEntry? right)
    {
        if (right == null)
        {
            return -1;
        }

        var leftDate = ParseEntryDate(left) ?? DateTime.MaxValue;
        var rightDate = ParseEntryDate(right) ?? DateTime.MaxValue;
        var compare = leftDate.CompareTo(rightDate);
        return compare != 0 ? compare : left.SourceRowNumber.CompareTo(right.SourceRowNumber);
    }

    /// <summary>
    /// Tries every entry that is not a side event as a start and keeps the longest greedy chain;
    /// among equal lengths, the one with the smaller sum of row numbers wins. The result is then
    /// sorted by source row, so the drawn order follows the runsheet rather than the order in which
    /// links were found.
    /// </summary>
    private static List<Run2FlowEntry> BuildMainOwnershipChain(List<Run2FlowEntry> entries)
    {
        var sortable = entries.Where(e => !IsSideEventEntry(e)).ToList();
        if (sortable.Count <= 1)
        {
            return sortable;
        }

        var bestChain = new List<Run2FlowEntry>();

        foreach (var start in sortable)
        {
            var chain = BuildChainFromStart(start, sortable);
            if (chain.Count > bestChain.Count
                || (chain.Count == bestChain.Count && chain.Sum(e => e.SourceRowNumber) < bestChain.Sum(e => e.SourceRowNumber)))
            {
                bestChain = chain;
            }
        }

        if (bestChain.Count == 0)
        {
            bestChain.Add(sortable[0]);
        }

        return bestChain
            .OrderBy(e => e.SourceRowNumber)
            .ToList();
    }

    /// <summary>
    /// Extends the chain with any unused candidate scoring above zero. It picks the highest score,
    /// then a row after current over one before it, then the lowest row. Because a later row scores
    /// at least 1 on its own, the chain can take later rows with no name match at all.
    /// </summary>
    private static List<Run2FlowEntry> BuildChainFromStart(Run2FlowEntry start, List<Run2FlowEntry> candidates)
    {
        var chain = new List<Run2FlowEntry> { start };
        var used = new HashSet<Run2FlowEntry> { start };
        var current = start;

        while (true)
        {
            var next = candidates
                .Where(e => !used.Contains(e))
                .Select(e => new { Entry = e, Score = ScoreChainContinuation(current, e) })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Entry.SourceRowNumber <= current.SourceRowNumber ? 1 : 0)
                .ThenBy(x => x.Entry.SourceRowNumber)
                .Select(x => x.Entry)
                .FirstOrDefault();

            if (next == null)
            {
                break;
            }

            chain.Add(next);
            used.Add(next);
            current = next;
        }

        return chain;
    }

    /// <summary>
    /// Scores a candidate as the next owner: 5 per shared token between current grantee and
    /// candidate grantor, 2 per grantee token found in the candidate's notes, 12 when the
    /// normalized names are equal, and 1 when the candidate's row is later. Grantee Alpha Beta and
    /// grantor Alpha &amp; Beta on a later row give 10 + 12 + 1 = 23.
    /// </summary>
    private static int ScoreChainContinuation(Run2FlowEntry current, Run2FlowEntry candidate)
    {
        var score = 0;

        score += CountNameTokenOverlap(current.Grantee, candidate.Grantor) * 5;
        score += CountNameTokenOverlap(current.Grantee, candidate.AbstractorsNotes) * 2;

        if (string.Equals(NormalizePartyKey(current.Grantee), NormalizePartyKey(candidate.Grantor), StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(NormalizePartyKey(candidate.Grantor)))
        {
            score += 12;
        }

        if (candidate.SourceRowNumber > current.SourceRowNumber)
        {
            score += 1;
        }

        return score;
    }

    /// <summary>
    /// Collects every parsable date from the three date fields of all entries and returns the
    /// earliest and latest as M/d/yyyy, or one date when both fall on the same day. Returns empty
    /// when nothing parses.
    /// </summary>
    private static string BuildDateRange(List<Run2FlowEntry> entries)
    {
        var dates = new List<DateTime>();
        foreach (var entry in entries)
        {
            AddDateIfValid(dates, entry.InstrumentDate);
            AddDateIfValid(dates, entry.EffectiveDate);
            AddDateIfValid(dates, entry.RecordedDate);
        }

        if (dates.Count == 0)
        {
            return string.Empty;
        }

        var min = dates.Min();
        var max = dates.Max();
        return min.Date == max.Date ? min.ToString("M/d/yyyy") : min.ToString("M/d/yyyy") + " - " + max.ToString("M/d/yyyy");
    }

    private static void AddDateIfValid(List<DateTime> dates, string value)
    {
        if (DateTime.TryParse(value, out var date))
        {
            dates.Add(date.Date);
        }
    }

    /// <summary>
    /// Sets the print area to a block of cells that covers every box plus 60 points of margin, and
    /// at least 490 by 635 points. For example, a lowest box ending at 900 gives 960 / 14.25 =
    /// 67.4, so 68 rows. A right edge of 820 gives 880 / 15.75 = 55.9, so 56 columns.
    /// </summary>
    private static void AdjustWorksheetView(Worksheet worksheet, List<LayoutBox> allBoxes)
    {
        // The print area covers at least a fixed canvas, in points, and grows
        // with the generated boxes plus padding.
        var bottommost = 490f;
        var rightmost = 635f;

        foreach (var box in allBoxes)
        {
            bottommost = Math.Max(bottommost, box.Top + box.Height + 60f);
            rightmost = Math.Max(rightmost, box.Left + box.Width + 60f);
        }

        // Rows use the 14.25-point height set in SetupWorksheet; columns use
        // the 2.25-character width set there, about 15.75 points.
        var renderRows = Math.Max(35, (int)Math.Ceiling(bottommost / 14.25f));
        var renderColumns = Math.Max(16, (int)Math.Ceiling(rightmost / 15.75f));

        Range? printRange = null;
        Range? topLeft = null;
        Range? bottomRight = null;
        Range? cells = null;
        PageSetup? pageSetup = null;

        try
        {
            cells = worksheet.Cells;
            topLeft = cells[1, 1];
            bottomRight = cells[renderRows, renderColumns];

            printRange = worksheet.Range[topLeft, bottomRight];
            pageSetup = worksheet.PageSetup;
            pageSetup.PrintArea = printRange.Address[
                Type.Missing,
                Type.Missing,
                XlReferenceStyle.xlA1,
                Type.Missing,
                Type.Missing];
        }
        finally
        {
            ReleaseComObject(pageSetup);
            ReleaseComObject(printRange);
            ReleaseComObject(bottomRight);
            ReleaseComObject(topLeft);
            ReleaseComObject(cells);
        }
    }

    /// <summary>
    /// Same cleanup as NormalizeCellValue except that blank lines are kept, so the spacing added by
    /// BuildFlowchartBoxText survives.
    /// </summary>
    private static string NormalizeText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Replace('\u00A0', ' ')
            .Trim();
        var lines = normalized
            .Split('\n')
            .Select(line => Regex.Replace(line.Trim(), @"[ \t]+", " "))
            .ToArray();

        return string.Join(Environment.NewLine, lines).Trim();
    }

    /// <summary>
    /// Collapses all whitespace, line breaks included, to single spaces, so a name split over lines
    /// still matches the side-event phrases.
    /// </summary>
    private static string NormalizeSearchText(string value)
    {
        return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Builds a comparable party name. It uppercases the text, writes &amp; as AND, removes filler
    /// and role words such as ET, UX, AL, TRUSTEE and HEIRS as whole words, turns punctuation into
    /// spaces and collapses spaces. "Alpha &amp; Beta, et ux" becomes ALPHA BETA. A single-letter
    /// initial A is removed too.
    /// </summary>
    private static string NormalizePartyKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = value.ToUpperInvariant()
            .Replace("&", " AND ");

        cleaned = Regex.Replace(cleaned, @"\b(ET|UX|VIR|AL|THE|A|AN|OF|AND|BY|WIFE|WIDOW|WIDOWER|TRUSTEE|TRUST|ESTATE|HEIRS|HEIR)\b", " ");
        cleaned = Regex.Replace(cleaned, @"[^A-Z0-9]+", " ");
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();
        return cleaned;
    }

    /// <summary>
    /// Turns a Value2 cell value into text: strings stay as they are and dates become M/d/yyyy. In
    /// date columns, a double above 0 and below 60000 is read as an OLE Automation date. Other
    /// values use Convert.ToString, and any conversion error gives an empty string.
    /// </summary>
    private static string SafeToString(object? value, bool treatNumericAsDate = false)
    {
        if (value is null)
        {
            return string.Empty;
        }

        try
        {
            return value switch
            {
                string s => s,
                DateTime d => d.ToString("M/d/yyyy"),
                double d when treatNumericAsDate && d > 0 && d < 60000 =>
                    DateTime.FromOADate(d).ToString("M/d/yyyy"),
                _ => Convert.ToString(value) ?? string.Empty
            };
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// These helpers call COM members by name through Type.InvokeMember, so a misspelled member
    /// fails only at run time, with an exception.
    /// </summary>
    private static object? GetProperty(object target, string propertyName)
    {
        return target.GetType().InvokeMember(
            propertyName,
            BindingFlags.GetProperty,
            binder: null,
            target: target,
            args: null);
    }

    private static void SetProperty(object target, string propertyName, object? value)
    {
        target.GetType().InvokeMember(
            propertyName,
            BindingFlags.SetProperty,
            binder: null,
            target: target,
            args: new[] { value });
    }

    private static object? InvokeMethod(object target, string methodName, params object?[] args)
    {
        return target.GetType().InvokeMember(
            methodName,
            BindingFlags.InvokeMethod,
            binder: null,
            target: target,
            args: args);
    }

    /// <summary>
    /// Packs red into the low byte, green into the next and blue into the third, the order Excel's
    /// RGB properties use. (255, 0, 0) gives 255 and (0, 0, 255) gives 16711680.
    /// </summary>
    private static int ToExcelRgb(int red, int green, int blue)
    {
        return red | (green << 8) | (blue << 16);
    }

    /// <summary>
    /// Fully releases a runtime-callable wrapper so Excel can free the object; the object must not
    /// be used afterwards. Null and non-COM values are ignored, and release errors are swallowed.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is null)
        {
            return;
        }

        if (!Marshal.IsComObject(value))
        {
            return;
        }

        try
        {
            Marshal.FinalReleaseComObject(value);
        }
        catch
        {
            // Ignore COM objects that cannot be released in this context.
        }
    }

    /// <summary>
    /// Holds one runsheet row, or one generated placeholder, as normalized text fields plus flags
    /// set during processing. Instances are compared by reference in the sets and dictionaries that
    /// track chain membership and branch parents.
    /// </summary>
    private sealed class Run2FlowEntry
    {
        /// <summary>
        /// Row index within the used-range array; generated placeholders get numbers after the last
        /// real row. Used for ordering and tie-breaking.
        /// </summary>
        public int SourceRowNumber { get; set; }

        public string RecordationType { get; set; } = string.Empty;

        public string InstrumentName { get; set; } = string.Empty;

        public string InstrumentType { get; set; } = string.Empty;

        public string InstrumentNumber { get; set; } = string.Empty;

        public string InstrumentDate { get; set; } = string.Empty;

        public string EffectiveDate { get; set; } = string.Empty;

        public string RecordedDate { get; set; } = string.Empty;

        public string Book { get; set; } = string.Empty;

        public string Page { get; set; } = string.Empty;

        public string County { get; set; } = string.Empty;

        public string State { get; set; } = string.Empty;

        public string Grantor { get; set; } = string.Empty;

        public string Grantee { get; set; } = string.Empty;

        public string TractDescription { get; set; } = string.Empty;

        public string AbstractorsNotes { get; set; } = string.Empty;

        public string OcrFiledDate { get; set; } = string.Empty;

        public string OcrConfidence { get; set; } = string.Empty;

        public string OcrWarnings { get; set; } = string.Empty;

        /// <summary>
        /// May carry PARENT=book-page tokens or a TRACT CARVE-OUT prefix, both of which affect the
        /// OCR chain. Generated placeholders hold a fixed marker.
        /// </summary>
        public string OcrRelationship { get; set; } = string.Empty;

        /// <summary>
        /// JSON array of referenced instruments, read by ExpandOcrEntriesWithReviewPlaceholders.
        /// </summary>
        public string OcrMissingReferences { get; set; } = string.Empty;

        public string OcrSourcePdf { get; set; } = string.Empty;

        public bool IsOcrEntry { get; set; }
        /// <summary>
        /// True when all thirteen fields that GetComparableEntryValues uses are blank. County,
        /// State and the OCR fields do not count.
        /// </summary>
        public bool IsBlank =>
            string.IsNullOrWhiteSpace(RecordationType)
            && string.IsNullOrWhiteSpace(InstrumentName)
            && string.IsNullOrWhiteSpace(InstrumentType)
            && string.IsNullOrWhiteSpace(InstrumentNumber)
            && string.IsNullOrWhiteSpace(InstrumentDate)
            && string.IsNullOrWhiteSpace(EffectiveDate)
            && string.IsNullOrWhiteSpace(RecordedDate)
            && string.IsNullOrWhiteSpace(Book)
            && string.IsNullOrWhiteSpace(Page)
            && string.IsNullOrWhiteSpace(Grantor)
            && string.IsNullOrWhiteSpace(Grantee)
            && string.IsNullOrWhiteSpace(TractDescription)
            && string.IsNullOrWhiteSpace(AbstractorsNotes);

        /// <summary>
        /// Set only on entries created from missing references. It adds a review label and changes
        /// how a partition deed is shown.
        /// </summary>
        public bool OcrIsPlaceholder { get; set; }
        /// <summary>
        /// Set by PlaceBranchBoxes on OCR branches with no proven link to their parent. It adds the
        /// REVIEW line and suppresses the connector.
        /// </summary>
        public bool OcrLinkReview { get; set; }
    }

    /// <summary>
    /// Title text with its computed position and size; the top always comes from HeaderTop.
    /// </summary>
    private sealed class TitleBoxLayout
    {
        public float Left { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Geometry of a placed shape in points, kept so later placements can avoid overlap and the
    /// print area can cover it.
    /// </summary>
    private sealed class LayoutBox
    {
        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }
    }

    /// <summary>
    /// Result of CalculateBoxSize; callers only read Height.
    /// </summary>
    private sealed class BoxSize
    {
        public float Width { get; set; }

        public float Height { get; set; }
    }

    /// <summary>
    /// Chooses font size, boldness and fill color in AddTextBoxLateBound. Header and Landman are
    /// bold, Branch gets a light fill and Normal is white.
    /// </summary>
    private enum BoxStyle
    {
        Normal,
        Branch,
        Header,
        Landman
    }
}
