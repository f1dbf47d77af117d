namespace GallaLor.classes;

public class ParsedRichTextRun
{
    public string Text { get; set; } = string.Empty;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public string FontName { get; set; } = "Calibri";
    public double FontSize { get; set; } = 11.0;
    public string FontColorHex { get; set; } = "#000000";
}
