// Stand-in for the TesseractOCR package over Debian's libtesseract: the results of one recognition.
using TesseractOCR.Layout;

namespace TesseractOCR;

public sealed class Page : IDisposable
{
    private const int RilBlock = 0, RilPara = 1, RilTextLine = 2, RilWord = 3, RilSymbol = 4;
    private IntPtr _handle;
    private string? _text;
    private IReadOnlyList<Block>? _layout;

    internal Page(IntPtr handle) => _handle = handle;

    public string Text => _text ??= Native.TakeText(Native.TessBaseAPIGetUTF8Text(Handle));

    /// <summary>Mean word confidence, 0..1.</summary>
    public float MeanConfidence => Native.TessBaseAPIMeanTextConf(Handle) / 100f;

    /// <summary>Blocks, paragraphs, text lines, words and symbols in reading order.</summary>
    public IReadOnlyList<Block> Layout => _layout ??= ReadLayout();

    private IReadOnlyList<Block> ReadLayout()
    {
        var blocks = new List<Block>();
        var iterator = Native.TessBaseAPIGetIterator(Handle);
        if (iterator == IntPtr.Zero) return blocks;
        try
        {
            var page = Native.TessResultIteratorGetPageIterator(iterator);
            Native.TessPageIteratorBegin(page);
            do
            {
                var symbolText = Native.TakeText(Native.TessResultIteratorGetUTF8Text(iterator, RilSymbol));
                if (symbolText.Length == 0) continue;
                if (blocks.Count == 0 || Native.TessPageIteratorIsAtBeginningOf(page, RilBlock) != 0) blocks.Add(new Block());
                var block = blocks[^1];
                if (block.Paragraphs.Count == 0 || Native.TessPageIteratorIsAtBeginningOf(page, RilPara) != 0) block.Paragraphs.Add(new Paragraph());
                var paragraph = block.Paragraphs[^1];
                if (paragraph.TextLines.Count == 0 || Native.TessPageIteratorIsAtBeginningOf(page, RilTextLine) != 0) paragraph.TextLines.Add(new TextLine());
                var line = paragraph.TextLines[^1];
                if (line.Words.Count == 0 || Native.TessPageIteratorIsAtBeginningOf(page, RilWord) != 0)
                    line.Words.Add(new Word(Native.TakeText(Native.TessResultIteratorGetUTF8Text(iterator, RilWord)),
                        Native.TessResultIteratorConfidence(iterator, RilWord), Box(page, RilWord)));
                line.Words[^1].Symbols.Add(new Symbol(symbolText, Native.TessResultIteratorConfidence(iterator, RilSymbol), Box(page, RilSymbol)));
            }
            while (Native.TessPageIteratorNext(page, RilSymbol) != 0);
        }
        finally
        {
            Native.TessResultIteratorDelete(iterator);
        }

        return blocks;
    }

    private static BoundingBox? Box(IntPtr page, int level) =>
        Native.TessPageIteratorBoundingBox(page, level, out var left, out var top, out var right, out var bottom) != 0
            ? new BoundingBox(left, top, right - left, bottom - top)
            : null;

    private IntPtr Handle => _handle != IntPtr.Zero ? _handle : throw new ObjectDisposedException(nameof(Page));

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        Native.TessBaseAPIClear(_handle);
        _handle = IntPtr.Zero;
    }
}
