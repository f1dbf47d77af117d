// Stand-in for the TesseractOCR package over Debian's libtesseract: the page layout that Page.Layout reads from the result iterator.
namespace TesseractOCR.Layout;

public sealed class Block
{
    public List<Paragraph> Paragraphs { get; } = [];
}

public sealed class Paragraph
{
    public List<TextLine> TextLines { get; } = [];
}

public sealed class TextLine
{
    public List<Word> Words { get; } = [];
}

public sealed class Word(string text, float confidence, BoundingBox? boundingBox)
{
    public string Text { get; } = text;

    /// <summary>0..100.</summary>
    public float Confidence { get; } = confidence;

    public BoundingBox? BoundingBox { get; } = boundingBox;

    public List<Symbol> Symbols { get; } = [];
}

public sealed class Symbol(string text, float confidence, BoundingBox? boundingBox)
{
    public string Text { get; } = text;

    /// <summary>0..100.</summary>
    public float Confidence { get; } = confidence;

    public BoundingBox? BoundingBox { get; } = boundingBox;
}
