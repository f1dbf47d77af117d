// Stand-in for the TesseractOCR package over Debian's libtesseract: one TessBaseAPI, initialised with a tessdata folder and language.
using TesseractOCR.Enums;

namespace TesseractOCR;

public sealed class Engine : IDisposable
{
    private IntPtr _handle;

    public Engine(string dataPath, Language language = Language.English, EngineMode engineMode = EngineMode.Default)
    {
        _handle = Native.TessBaseAPICreate();
        // Only English maps to a language code in this stub and any other value throws, while the
        // package accepts its other languages.
        if (Native.TessBaseAPIInit2(_handle, dataPath, language switch { Language.English => "eng", _ => throw new ArgumentOutOfRangeException(nameof(language)) }, (int)engineMode) != 0)
        {
            Dispose();
            throw new InvalidOperationException($"Tesseract could not be initialised with language data in '{dataPath}'.");
        }
    }

    public void SetVariable(string name, string value)
    {
        if (Native.TessBaseAPISetVariable(Handle, name, value) == 0)
            throw new ArgumentException($"Tesseract has no variable '{name}'.", nameof(name));
    }

    /// <summary>Recognises the image with the given page segmentation mode; the page's results last until it is disposed.</summary>
    public Page Process(Pix.Image image, PageSegMode pageSegMode = PageSegMode.Auto)
    {
        Native.TessBaseAPISetPageSegMode(Handle, (int)pageSegMode);
        Native.TessBaseAPISetImage2(Handle, image.Handle);
        if (Native.TessBaseAPIRecognize(Handle, IntPtr.Zero) != 0)
        {
            Native.TessBaseAPIClear(Handle);
            throw new InvalidOperationException("Tesseract failed to recognise the image.");
        }

        return new Page(Handle);
    }

    private IntPtr Handle => _handle != IntPtr.Zero ? _handle : throw new ObjectDisposedException(nameof(Engine));

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        Native.TessBaseAPIEnd(_handle);
        Native.TessBaseAPIDelete(_handle);
        _handle = IntPtr.Zero;
    }
}
