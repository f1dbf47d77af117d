// Stand-in for the TesseractOCR package over Debian's libtesseract: the P/Invoke declarations of libtesseract's C API and leptonica.
using System.Runtime.InteropServices;

namespace TesseractOCR;

internal static partial class Native
{
    private const string Tess = "libtesseract.so.5";
    private const string Lept = "liblept.so.5";

    static Native()
    {
        // libtesseract's OpenMP threads spin while they wait: beside other busy threads a page then takes minutes
        // instead of seconds. One thread unless the process environment says otherwise; libgomp reads it when
        // libtesseract is loaded, which is after this.
        setenv("OMP_THREAD_LIMIT", "1", 0);

        // Debian 13 names leptonica libleptonica.so.6.
        NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, _, _) =>
            name == Lept && !NativeLibrary.TryLoad(Lept, out _) && NativeLibrary.TryLoad("libleptonica.so.6", out var handle) ? handle : IntPtr.Zero);
    }

    [LibraryImport("libc.so.6", StringMarshalling = StringMarshalling.Utf8)] private static partial int setenv(string name, string value, int overwrite);

    [LibraryImport(Tess)] internal static partial IntPtr TessBaseAPICreate();
    [LibraryImport(Tess)] internal static partial void TessBaseAPIDelete(IntPtr handle);
    [LibraryImport(Tess)] internal static partial void TessBaseAPIEnd(IntPtr handle);
    [LibraryImport(Tess, StringMarshalling = StringMarshalling.Utf8)] internal static partial int TessBaseAPIInit2(IntPtr handle, string datapath, string language, int oem);
    [LibraryImport(Tess)] internal static partial void TessBaseAPISetPageSegMode(IntPtr handle, int mode);
    [LibraryImport(Tess, StringMarshalling = StringMarshalling.Utf8)] internal static partial int TessBaseAPISetVariable(IntPtr handle, string name, string value);
    [LibraryImport(Tess)] internal static partial void TessBaseAPISetImage2(IntPtr handle, IntPtr pix);
    [LibraryImport(Tess)] internal static partial int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);
    [LibraryImport(Tess)] internal static partial IntPtr TessBaseAPIGetUTF8Text(IntPtr handle);
    [LibraryImport(Tess)] internal static partial int TessBaseAPIMeanTextConf(IntPtr handle);
    [LibraryImport(Tess)] internal static partial void TessBaseAPIClear(IntPtr handle);
    [LibraryImport(Tess)] internal static partial IntPtr TessBaseAPIGetIterator(IntPtr handle);
    [LibraryImport(Tess)] internal static partial void TessResultIteratorDelete(IntPtr iterator);
    [LibraryImport(Tess)] internal static partial IntPtr TessResultIteratorGetPageIterator(IntPtr iterator);
    [LibraryImport(Tess)] internal static partial IntPtr TessResultIteratorGetUTF8Text(IntPtr iterator, int level);
    [LibraryImport(Tess)] internal static partial float TessResultIteratorConfidence(IntPtr iterator, int level);
    [LibraryImport(Tess)] internal static partial void TessPageIteratorBegin(IntPtr iterator);
    [LibraryImport(Tess)] internal static partial int TessPageIteratorNext(IntPtr iterator, int level);
    [LibraryImport(Tess)] internal static partial int TessPageIteratorIsAtBeginningOf(IntPtr iterator, int level);
    [LibraryImport(Tess)] internal static partial int TessPageIteratorBoundingBox(IntPtr iterator, int level, out int left, out int top, out int right, out int bottom);
    [LibraryImport(Tess)] internal static partial void TessDeleteText(IntPtr text);
    [LibraryImport(Lept, StringMarshalling = StringMarshalling.Utf8)] internal static partial IntPtr pixRead(string filename);
    [LibraryImport(Lept)] internal static partial void pixDestroy(ref IntPtr pix);

    // Copies a string that libtesseract allocated and frees it.
    internal static string TakeText(IntPtr text)
    {
        if (text == IntPtr.Zero) return string.Empty;
        try { return Marshal.PtrToStringUTF8(text) ?? string.Empty; }
        finally { TessDeleteText(text); }
    }
}
