// Stand-in for the TesseractOCR package over Debian's libtesseract: a leptonica Pix read from an image file.
namespace TesseractOCR.Pix;

public sealed class Image : IDisposable
{
    private IntPtr _pix;

    private Image(IntPtr pix) => _pix = pix;

    public static Image LoadFromFile(string filename)
    {
        var pix = Native.pixRead(filename);
        return pix != IntPtr.Zero ? new Image(pix) : throw new IOException($"Leptonica could not read the image '{filename}'.");
    }

    internal IntPtr Handle => _pix != IntPtr.Zero ? _pix : throw new ObjectDisposedException(nameof(Image));

    public void Dispose()
    {
        if (_pix != IntPtr.Zero) Native.pixDestroy(ref _pix);
    }
}
