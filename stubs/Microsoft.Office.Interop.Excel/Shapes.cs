// Stand-in for the Excel interop assembly (Excel cannot be had here): the shapes that Run2FlowConverter
// adds late-bound (text boxes and elbow connectors with their text, fonts, fill and lines). They are kept
// here and SaveAs writes them into the .xlsx as a DrawingML drawing part (DrawingWriter), positions in
// points (1 pt = 12700 EMU). Member types follow the late-bound calls: ints where ints are passed, enums
// where enums are passed, optional object parameters where Type.Missing is passed, and no overloads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace Microsoft.Office.Interop.Excel;

public class Shapes
{
    internal List<Shape> Items { get; } = new();

    // Orientation 1 is msoTextOrientationHorizontal, the only one used.
    public Shape AddTextbox(int Orientation, float Left, float Top, float Width, float Height)
        => Add(new Shape(false, Left, Top, Width, Height));

    // Type 2 is msoConnectorElbow, the only one used; the connector runs from (BeginX, BeginY) to (EndX, EndY).
    public Shape AddConnector(int Type, float BeginX, float BeginY, float EndX, float EndY)
        => Add(new Shape(true, BeginX, BeginY, EndX - BeginX, EndY - BeginY));

    private Shape Add(Shape shape)
    {
        Items.Add(shape);
        return shape;
    }
}

public class Shape
{
    internal Shape(bool connector, float left, float top, float width, float height)
    {
        IsConnector = connector;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    // For a connector, Width and Height run from its begin to its end point and may be negative.
    internal bool IsConnector { get; }
    internal float Left { get; }
    internal float Top { get; }
    internal float Width { get; }
    internal float Height { get; }

    public TextFrame TextFrame { get; } = new();
    public FillFormat Fill { get; } = new();
    public LineFormat Line { get; } = new();
}

public class TextFrame
{
    internal string Text { get; set; } = string.Empty;
    internal Font Font { get; } = new();
    internal List<(int Start, int Length, Font Font)> Runs { get; } = new();

    public XlHAlign HorizontalAlignment { get; set; }
    public XlVAlign VerticalAlignment { get; set; } = XlVAlign.xlVAlignTop;
    public int MarginLeft { get; set; } = 7;
    public int MarginRight { get; set; } = 7;
    public int MarginTop { get; set; } = 4;
    public int MarginBottom { get; set; } = 4;
    public bool AutoSize { get; set; }

    // Characters() is the whole text; Characters(start, length) a part of it, 1-based as in Excel.
    public Characters Characters(object? Start = null, object? Length = null)
        => Start == null || Start == Type.Missing
            ? new Characters(this, null)
            : new Characters(this, (Convert.ToInt32(Start) - 1, Length == null || Length == Type.Missing ? int.MaxValue : Convert.ToInt32(Length)));
}

public class Characters
{
    private readonly TextFrame frame;
    private readonly (int Start, int Length)? part;

    internal Characters(TextFrame frame, (int Start, int Length)? part)
    {
        this.frame = frame;
        this.part = part;
    }

    // Setting the text replaces the whole text and its character formatting.
    public string Text
    {
        get => part is { } p ? new string(frame.Text.Skip(p.Start).Take(p.Length).ToArray()) : frame.Text;
        set
        {
            frame.Text = value ?? string.Empty;
            frame.Runs.Clear();
        }
    }

    // A part's font starts as a copy of the text's font; what is set on it applies to that part only.
    public Font Font
    {
        get
        {
            if (part is not { } p)
            {
                return frame.Font;
            }

            var font = frame.Font.Copy();
            frame.Runs.Add((p.Start, p.Length, font));
            return font;
        }
    }
}

public class FillFormat
{
    public ColorFormat ForeColor { get; } = new() { RGB = 0xFFFFFF };
}

public class LineFormat
{
    public ColorFormat ForeColor { get; } = new();
    public float Weight { get; set; } = 0.75f;

    // MsoArrowheadStyle / Length / Width values: 1 none (short, narrow), 2 triangle (medium), 3 open (long, wide) ...
    public int EndArrowheadStyle { get; set; } = 1;
    public int EndArrowheadLength { get; set; } = 2;
    public int EndArrowheadWidth { get; set; } = 2;
}

public class ColorFormat
{
    // 0xBBGGRR, as Excel has it.
    public int RGB { get; set; }
}

// Adds the kept shapes to the saved .xlsx: one drawing part a sheet with xdr:sp text boxes and
// xdr:cxnSp elbow connectors, each in an absolute anchor at its position in points.
internal static class DrawingWriter
{
    private static readonly XNamespace Xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";

    public static void Write(string path, IEnumerable<Worksheet> sheets)
    {
        var drawn = sheets.Where(s => s.Shapes.Items.Count > 0).ToList();
        if (drawn.Count == 0)
        {
            return;
        }

        using var document = SpreadsheetDocument.Open(path, true);
        var workbookPart = document.WorkbookPart!;
        foreach (var sheet in drawn)
        {
            var sheetId = workbookPart.Workbook.Descendants<X.Sheet>().First(s => s.Name == sheet.Name).Id!.Value!;
            var sheetPart = (WorksheetPart)workbookPart.GetPartById(sheetId);
            var drawingPart = sheetPart.AddNewPart<DrawingsPart>();
            using (var stream = drawingPart.GetStream(FileMode.Create))
            {
                new XDocument(new XElement(Xdr + "wsDr",
                    new XAttribute(XNamespace.Xmlns + "xdr", Xdr.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "a", A.NamespaceName),
                    sheet.Shapes.Items.Select((shape, i) => Anchor(shape, i + 2)))).Save(stream, SaveOptions.DisableFormatting);
            }

            // <drawing> goes before the elements the schema puts after it (legacyDrawing ... extLst).
            var worksheet = sheetPart.Worksheet;
            var drawing = new X.Drawing { Id = sheetPart.GetIdOfPart(drawingPart) };
            var next = worksheet.ChildElements.FirstOrDefault(e => e is X.LegacyDrawing or X.LegacyDrawingHeaderFooter
                or X.Picture or X.OleObjects or X.Controls or X.WebPublishItems or X.TableParts or X.WorksheetExtensionList);
            if (next != null)
            {
                worksheet.InsertBefore(drawing, next);
            }
            else
            {
                worksheet.Append(drawing);
            }

            worksheet.Save();
        }
    }

    private static XElement Anchor(Shape shape, int id)
    {
        float left = Math.Min(shape.Left, shape.Left + shape.Width), top = Math.Min(shape.Top, shape.Top + shape.Height);
        float width = Math.Abs(shape.Width), height = Math.Abs(shape.Height);
        var xfrm = new XElement(A + "xfrm",
            shape.Width < 0 ? new XAttribute("flipH", 1) : null,
            shape.Height < 0 ? new XAttribute("flipV", 1) : null,
            new XElement(A + "off", new XAttribute("x", Emu(left)), new XAttribute("y", Emu(top))),
            new XElement(A + "ext", new XAttribute("cx", Emu(width)), new XAttribute("cy", Emu(height))));
        var name = new XElement(Xdr + "cNvPr", new XAttribute("id", id), new XAttribute("name", (shape.IsConnector ? "Elbow Connector " : "TextBox ") + (id - 1)));
        var line = new XElement(A + "ln", new XAttribute("w", Emu(shape.Line.Weight)), SolidFill(shape.Line.ForeColor.RGB),
            shape.Line.EndArrowheadStyle > 1 ? new XElement(A + "tailEnd",
                new XAttribute("type", ArrowStyles[Math.Min(shape.Line.EndArrowheadStyle, ArrowStyles.Length - 1)]),
                new XAttribute("w", Sizes[Math.Max(0, Math.Min(shape.Line.EndArrowheadWidth - 1, 2))]),
                new XAttribute("len", Sizes[Math.Max(0, Math.Min(shape.Line.EndArrowheadLength - 1, 2))])) : null);

        var element = shape.IsConnector
            ? new XElement(Xdr + "cxnSp", new XAttribute("macro", string.Empty),
                new XElement(Xdr + "nvCxnSpPr", name, new XElement(Xdr + "cNvCxnSpPr")),
                new XElement(Xdr + "spPr", xfrm, Geometry("bentConnector3"), line))
            : new XElement(Xdr + "sp", new XAttribute("macro", string.Empty), new XAttribute("textlink", string.Empty),
                new XElement(Xdr + "nvSpPr", name, new XElement(Xdr + "cNvSpPr", new XAttribute("txBox", 1))),
                new XElement(Xdr + "spPr", xfrm, Geometry("rect"), SolidFill(shape.Fill.ForeColor.RGB), line),
                TextBody(shape.TextFrame));

        return new XElement(Xdr + "absoluteAnchor",
            new XElement(Xdr + "pos", new XAttribute("x", Emu(left)), new XAttribute("y", Emu(top))),
            new XElement(Xdr + "ext", new XAttribute("cx", Emu(width)), new XAttribute("cy", Emu(height))),
            element,
            new XElement(Xdr + "clientData"));
    }

    private static readonly string[] ArrowStyles = { "none", "none", "triangle", "arrow", "stealth", "diamond", "oval" };
    private static readonly string[] Sizes = { "sm", "med", "lg" };

    private static XElement TextBody(TextFrame frame)
    {
        // Each character's font: the text's font, or that of the last part styled over it.
        var text = frame.Text;
        var fonts = Enumerable.Repeat(frame.Font, text.Length).ToArray();
        foreach (var run in frame.Runs)
        {
            for (var i = Math.Max(0, run.Start); i < text.Length && i - run.Start < run.Length; i++)
            {
                fonts[i] = run.Font;
            }
        }

        var alignment = new XAttribute("algn", frame.HorizontalAlignment == XlHAlign.xlHAlignCenter ? "ctr" : "l");
        var paragraphs = new List<XElement>();
        var paragraph = new XElement(A + "p", new XElement(A + "pPr", alignment));
        for (var i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || text[i] == '\n' || text[i] == '\r')
            {
                if (!paragraph.Elements(A + "r").Any())
                {
                    paragraph.Add(new XElement(A + "endParaRPr", FontAttributes(frame.Font)));
                }

                paragraphs.Add(paragraph);
                paragraph = new XElement(A + "p", new XElement(A + "pPr", alignment));
                if (i + 1 < text.Length && text[i] == '\r' && text[i + 1] == '\n')
                {
                    i++;
                }

                continue;
            }

            var end = i;
            while (end + 1 < text.Length && fonts[end + 1] == fonts[i] && text[end + 1] != '\n' && text[end + 1] != '\r')
            {
                end++;
            }

            paragraph.Add(new XElement(A + "r", new XElement(A + "rPr", FontAttributes(fonts[i]), SolidFill(fonts[i].Color),
                new XElement(A + "latin", new XAttribute("typeface", fonts[i].Name))), new XElement(A + "t", text.Substring(i, end - i + 1))));
            i = end;
        }

        return new XElement(Xdr + "txBody",
            new XElement(A + "bodyPr", new XAttribute("wrap", "square"),
                new XAttribute("lIns", Emu(frame.MarginLeft)), new XAttribute("tIns", Emu(frame.MarginTop)),
                new XAttribute("rIns", Emu(frame.MarginRight)), new XAttribute("bIns", Emu(frame.MarginBottom)),
                new XAttribute("anchor", frame.VerticalAlignment == XlVAlign.xlVAlignCenter ? "ctr" : "t"),
                new XElement(A + (frame.AutoSize ? "spAutoFit" : "noAutofit"))),
            new XElement(A + "lstStyle"),
            paragraphs);
    }

    private static object[] FontAttributes(Font font) => new object[]
    {
        new XAttribute("lang", "en-US"),
        new XAttribute("sz", (int)Math.Round(font.Size * 100)),
        new XAttribute("b", font.Bold ? 1 : 0)
    };

    private static XElement Geometry(string preset) => new(A + "prstGeom", new XAttribute("prst", preset), new XElement(A + "avLst"));

    // Excel's 0xBBGGRR as DrawingML's RRGGBB.
    private static XElement SolidFill(int rgb) => new(A + "solidFill", new XElement(A + "srgbClr",
        new XAttribute("val", ((rgb & 0xFF) << 16 | (rgb & 0xFF00) | (rgb >> 16 & 0xFF)).ToString("X6", CultureInfo.InvariantCulture))));

    private static long Emu(double points) => (long)Math.Round(points * 12700);
}
