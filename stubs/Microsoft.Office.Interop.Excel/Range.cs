// Stand-in for the Excel interop assembly (Excel cannot be had here): Range, Font and PageSetup over
// ClosedXML. Value2 gives what Excel gives (one cell: its value; more: a 1-based object[,]; numbers and
// dates as double, text as string, empty as null); page settings go into the sheet that SaveAs writes.
using System;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

public class Range
{
    internal Range(IXLRange cells)
    {
        Cells = cells;
        Address = new AddressIndex(cells);
    }

    internal IXLRange Cells { get; }

    // cells[row, col] (1-based within the range) and Columns["A"].
    public dynamic this[object RowIndex, object? ColumnIndex = null]
    {
        get => ColumnIndex == null
            ? new Range(Cells.Worksheet.Column(RowIndex is string letter ? XLHelper.GetColumnNumberFromLetter(letter) : Convert.ToInt32(RowIndex)).AsRange())
            : new Range(Cells.Cell(Convert.ToInt32(RowIndex), Convert.ToInt32(ColumnIndex)).AsRange());
        set => new Range(Cells.Cell(Convert.ToInt32(RowIndex), Convert.ToInt32(ColumnIndex ?? 1)).AsRange()).Value2 = value;
    }

    public object? Value2
    {
        get
        {
            int rows = Cells.RowCount(), columns = Cells.ColumnCount();
            if (rows == 1 && columns == 1)
            {
                return Read(Cells.FirstCell());
            }

            var values = (object?[,])Array.CreateInstance(typeof(object), new[] { rows, columns }, new[] { 1, 1 });
            foreach (var cell in Cells.CellsUsed())
            {
                values[cell.Address.RowNumber - Cells.RangeAddress.FirstAddress.RowNumber + 1,
                    cell.Address.ColumnNumber - Cells.RangeAddress.FirstAddress.ColumnNumber + 1] = Read(cell);
            }

            return values;
        }
        set => Cells.Value = value switch
        {
            null => Blank.Value,
            string text => text,
            DateTime date => date,
            bool flag => flag,
            _ => Convert.ToDouble(value)
        };
    }

    // Worksheet.Cells: a width or height set on it becomes the sheet's default.
    private bool IsWholeSheet => Cells.RowCount() == XLHelper.MaxRowNumber && Cells.ColumnCount() == XLHelper.MaxColumnNumber;

    public double ColumnWidth
    {
        get => Cells.Worksheet.Column(Cells.RangeAddress.FirstAddress.ColumnNumber).Width;
        set
        {
            if (IsWholeSheet)
            {
                Cells.Worksheet.ColumnWidth = value;
            }
            else
            {
                Cells.Worksheet.Columns(Cells.RangeAddress.FirstAddress.ColumnNumber, Cells.RangeAddress.LastAddress.ColumnNumber).Width = value;
            }
        }
    }

    public double RowHeight
    {
        get => Cells.Worksheet.Row(Cells.RangeAddress.FirstAddress.RowNumber).Height;
        set
        {
            if (IsWholeSheet)
            {
                Cells.Worksheet.RowHeight = value;
            }
            else
            {
                Cells.Worksheet.Rows(Cells.RangeAddress.FirstAddress.RowNumber, Cells.RangeAddress.LastAddress.RowNumber).Height = value;
            }
        }
    }

    // Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo] -> "$A$1:$X$99".
    public AddressIndex Address { get; }

    public Font Font => new() { Style = Cells.Style };
    public bool WrapText { get => Cells.Style.Alignment.WrapText; set => Cells.Style.Alignment.WrapText = value; }
    public string NumberFormat { get => Cells.Style.NumberFormat.Format; set => Cells.Style.NumberFormat.Format = value; }
    public Range Rows => this;

    public object HorizontalAlignment
    {
        get => Cells.Style.Alignment.Horizontal;
        set => Cells.Style.Alignment.Horizontal = XlHAlign.xlHAlignCenter.Equals(value) ? XLAlignmentHorizontalValues.Center : XLAlignmentHorizontalValues.General;
    }

    public object VerticalAlignment
    {
        get => Cells.Style.Alignment.Vertical;
        set => Cells.Style.Alignment.Vertical = XlVAlign.xlVAlignTop.Equals(value) ? XLAlignmentVerticalValues.Top : XLAlignmentVerticalValues.Center;
    }

    public void Clear() => Cells.Clear();

    public void AutoFit() => Cells.Worksheet.Rows(Cells.RangeAddress.FirstAddress.RowNumber, Cells.RangeAddress.LastAddress.RowNumber).AdjustToContents();

    private static object? Read(IXLCell cell)
    {
        var value = cell.Value;
        return value.Type switch
        {
            XLDataType.Blank => null,
            XLDataType.Text => value.GetText(),
            XLDataType.Number => value.GetNumber(),
            XLDataType.DateTime => value.GetDateTime().ToOADate(),
            XLDataType.TimeSpan => value.GetTimeSpan().TotalDays,
            XLDataType.Boolean => value.GetBoolean(),
            _ => value.ToString()
        };
    }

    public class AddressIndex
    {
        private readonly IXLRange cells;

        internal AddressIndex(IXLRange cells) => this.cells = cells;

        public string this[object? RowAbsolute = null, object? ColumnAbsolute = null, object? ReferenceStyle = null, object? External = null, object? RelativeTo = null]
        {
            get
            {
                var first = cells.RangeAddress.FirstAddress.ToStringFixed();
                var last = cells.RangeAddress.LastAddress.ToStringFixed();
                return first == last ? first : first + ":" + last;
            }
        }
    }
}

// Font of a cell range (written into the cells' style) or of a text box's characters (written by SaveAs).
public class Font
{
    private string name = "Calibri";
    private float size = 11;
    private bool bold;
    private int color;

    internal IXLStyle? Style { get; set; }

    public string Name { get => name; set { name = value; if (Style != null) Style.Font.FontName = value; } }
    public float Size { get => size; set { size = value; if (Style != null) Style.Font.FontSize = value; } }
    public bool Bold { get => bold; set { bold = value; if (Style != null) Style.Font.Bold = value; } }

    // 0xBBGGRR, as Excel has it.
    public int Color
    {
        get => color;
        set
        {
            color = value;
            if (Style != null) Style.Font.FontColor = XLColor.FromArgb(value & 0xFF, (value >> 8) & 0xFF, (value >> 16) & 0xFF);
        }
    }

    internal Font Copy() => new() { name = name, size = size, bold = bold, color = color };
}

public class PageSetup
{
    private readonly IXLWorksheet sheet;
    private object? pagesWide, pagesTall;
    private string printArea = string.Empty;

    internal PageSetup(IXLWorksheet sheet) => this.sheet = sheet;

    public XlPageOrientation Orientation
    {
        get => (XlPageOrientation)(sheet.PageSetup.PageOrientation == XLPageOrientation.Landscape ? 2 : 1);
        set => sheet.PageSetup.PageOrientation = value == XlPageOrientation.xlLandscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
    }

    // A number is the print scale; false leaves the page count to FitToPagesWide/Tall.
    public object Zoom
    {
        get => sheet.PageSetup.Scale;
        set { if (value is not bool) sheet.PageSetup.Scale = Convert.ToInt32(value); }
    }

    public object? FitToPagesWide { get => pagesWide; set { pagesWide = value; Fit(); } }
    public object? FitToPagesTall { get => pagesTall; set { pagesTall = value; Fit(); } }

    // Excel keeps margins in points, ClosedXML in inches.
    public double LeftMargin { get => sheet.PageSetup.Margins.Left * 72; set => sheet.PageSetup.Margins.Left = value / 72; }
    public double RightMargin { get => sheet.PageSetup.Margins.Right * 72; set => sheet.PageSetup.Margins.Right = value / 72; }
    public double TopMargin { get => sheet.PageSetup.Margins.Top * 72; set => sheet.PageSetup.Margins.Top = value / 72; }
    public double BottomMargin { get => sheet.PageSetup.Margins.Bottom * 72; set => sheet.PageSetup.Margins.Bottom = value / 72; }

    public string PrintArea
    {
        get => printArea;
        set
        {
            printArea = value;
            sheet.PageSetup.PrintAreas.Clear();
            sheet.PageSetup.PrintAreas.Add(value.Replace("$", string.Empty));
        }
    }

    // Excel's false (no limit) is ClosedXML's 0.
    private void Fit() => sheet.PageSetup.FitToPages(Pages(pagesWide), Pages(pagesTall));

    private static int Pages(object? value) => value is null or bool ? 0 : Convert.ToInt32(value);
}
