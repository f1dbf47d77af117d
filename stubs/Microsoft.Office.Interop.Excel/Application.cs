// Stand-in for the Excel interop assembly (Excel cannot be had here): Application, Workbooks,
// Workbook, Sheets, Worksheet and the enums that Run2FlowConverter and ParsedSpreadsheetWriter use.
// Workbooks are read and written with ClosedXML; SaveAs then adds the sheets' shapes as a drawing part.
using System;
using System.Collections.Generic;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public enum XlSaveAsAccessMode { xlNoChange = 1 }
public enum XlPageOrientation { xlLandscape = 2 }
public enum XlReferenceStyle { xlA1 = 1 }
public enum XlHAlign { xlHAlignCenter = -4108 }
public enum XlVAlign { xlVAlignCenter = -4108, xlVAlignTop = -4160 }
public enum XlFileFormat { xlOpenXMLWorkbook = 51 }

public class Application
{
    public Application() => Workbooks = new Workbooks();

    public bool Visible { get; set; }
    public bool DisplayAlerts { get; set; }
    public bool ScreenUpdating { get; set; }
    public bool EnableEvents { get; set; }
    public Workbooks Workbooks { get; }

    // Kept only: nothing that runs here reads the window settings back.
    public Window ActiveWindow { get; } = new Window();

    /// <summary>
    /// Does nothing in this stub, whereas Excel's Quit ends the Excel application.
    /// </summary>
    public void Quit() { }
}

public class Window
{
    public int SplitRow { get; set; }
    public bool FreezePanes { get; set; }
}

public class Workbooks
{
    /// <summary>
    /// ReadOnly is ignored in this stub; Excel opens the workbook read-only when it is true.
    /// </summary>
    public Workbook Open(string Filename, object? UpdateLinks = null, object? ReadOnly = null, object? IgnoreReadOnlyRecommended = null)
        => new Workbook(new XLWorkbook(Filename));

    public Workbook Add(object? Template = null)
    {
        var book = new XLWorkbook();
        book.Worksheets.Add("Sheet1");
        return new Workbook(book);
    }
}

public class Workbook
{
    private readonly XLWorkbook book;
    private readonly Dictionary<IXLWorksheet, Worksheet> sheets = new();

    internal Workbook(XLWorkbook book)
    {
        this.book = book;
        Worksheets = new Sheets(this);
    }

    public Sheets Worksheets { get; }

    internal Worksheet Sheet(IXLWorksheet sheet)
    {
        if (!sheets.TryGetValue(sheet, out var wrapper))
        {
            sheets[sheet] = wrapper = new Worksheet(sheet);
        }

        return wrapper;
    }

    internal XLWorkbook Book => book;

    public void SaveAs(object Filename, object? FileFormat = null, object? Password = null, object? WriteResPassword = null,
        object? ReadOnlyRecommended = null, object? CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
        object? ConflictResolution = null, object? AddToMru = null, object? TextCodepage = null, object? TextVisualLayout = null, object? Local = null)
    {
        var path = Convert.ToString(Filename)!;
        book.SaveAs(path);
        DrawingWriter.Write(path, sheets.Values);
    }

    /// <summary>
    /// SaveChanges is ignored in this stub and nothing is saved, whereas Excel saves the workbook
    /// when it is true.
    /// </summary>
    public void Close(object? SaveChanges = null) => book.Dispose();
}

public class Sheets
{
    private readonly Workbook workbook;

    internal Sheets(Workbook workbook) => this.workbook = workbook;

    public object this[object Index] => workbook.Sheet(Index is string name
        ? workbook.Book.Worksheet(name)
        : workbook.Book.Worksheet(Convert.ToInt32(Index)));
}

public class Worksheet
{
    private readonly IXLWorksheet sheet;

    internal Worksheet(IXLWorksheet sheet)
    {
        this.sheet = sheet;
        Range = new RangeIndex(sheet);
        PageSetup = new PageSetup(sheet);
    }

    public string Name { get => sheet.Name; set => sheet.Name = value; }
    public Shapes Shapes { get; } = new Shapes();
    public PageSetup PageSetup { get; }
    public RangeIndex Range { get; }
    public Application Application { get; } = new Application();
    public Range UsedRange => new(sheet.RangeUsed() ?? sheet.Range(1, 1, 1, 1));
    public Range Cells => new(sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber));
    public Range Columns => Cells;

    // Worksheet.Range["A1", "S1"], Range["A:S"], Range[topLeft, bottomRight].
    public class RangeIndex
    {
        private readonly IXLWorksheet sheet;

        internal RangeIndex(IXLWorksheet sheet) => this.sheet = sheet;

        public Range this[object Cell1, object? Cell2 = null]
        {
            get
            {
                var first = Resolve(Cell1);
                var last = Cell2 == null ? first : Resolve(Cell2);
                return new Range(sheet.Range(first.RangeAddress.FirstAddress, last.RangeAddress.LastAddress));
            }
        }

        private IXLRange Resolve(object cell) => cell is Range range ? range.Cells : sheet.Range(Convert.ToString(cell));
    }
}
