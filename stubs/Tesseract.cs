// Stand-in for the Tesseract .NET wrapper (package Tesseract): the calls ItemNameReader makes, handed on
// to Debian's libtesseract.so.5 (package libtesseract5) through Tesseract's C API. The OCR is Tesseract's own.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Tesseract;

public enum EngineMode
{
    TesseractOnly,
    LstmOnly,
    TesseractAndLstm,
    Default
}

public enum PageSegMode
{
    SingleBlock = 6,
    SingleLine = 7
}

public enum PageIteratorLevel
{
    Block,
    Para,
    TextLine,
    Word,
    Symbol
}

public class TesseractException(string message) : Exception(message);

/// <summary>
/// Unlike the wrapper's engine, this one is not disposable and never deletes its native handle once
/// created.
/// </summary>
public class TesseractEngine
{
    private readonly IntPtr handle = Native.TessBaseAPICreate();

    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        if (Native.TessBaseAPIInit2(handle, datapath, language, (int)engineMode) != 0)
        {
            Native.TessBaseAPIDelete(handle);
            throw new TesseractException($"Failed to initialise tesseract with language {language} from {datapath}");
        }
    }

    public bool SetVariable(string name, string value) => Native.TessBaseAPISetVariable(handle, name, value) != 0;

    /// <summary>
    /// There is no check here that the previous page was disposed, whereas the wrapper throws when
    /// a second page is processed while one is still open.
    /// </summary>
    public Page Process(Pix image, PageSegMode pageSegMode)
    {
        Native.TessBaseAPISetPageSegMode(handle, (int)pageSegMode);
        Native.TessBaseAPISetImage(handle, image.Data, image.Width, image.Height, 1, image.Width);
        if (Native.TessBaseAPIRecognize(handle, IntPtr.Zero) != 0)
            throw new InvalidOperationException("Tesseract failed to recognise the image");
        return new(handle);
    }
}

public sealed class Page : IDisposable
{
    private readonly IntPtr handle;

    internal Page(IntPtr handle) => this.handle = handle;

    public string GetText() => Native.Text(Native.TessBaseAPIGetUTF8Text(handle)) ?? "";

    public float GetMeanConfidence() => Native.TessBaseAPIMeanTextConf(handle) / 100f;

    public ResultIterator GetIterator() => new(Native.TessBaseAPIGetIterator(handle));

    public void Dispose() => Native.TessBaseAPIClear(handle);
}

// A page without text has no iterator: its handle is zero and it yields nothing.
public sealed class ResultIterator : IDisposable
{
    private readonly IntPtr handle;

    internal ResultIterator(IntPtr handle) => this.handle = handle;

    public void Begin()
    {
        if (handle != IntPtr.Zero)
            Native.TessPageIteratorBegin(Native.TessResultIteratorGetPageIterator(handle));
    }

    public string? GetText(PageIteratorLevel level) =>
        handle == IntPtr.Zero ? null : Native.Text(Native.TessResultIteratorGetUTF8Text(handle, (int)level));

    public float GetConfidence(PageIteratorLevel level) =>
        handle == IntPtr.Zero ? 0 : Native.TessResultIteratorConfidence(handle, (int)level);

    public bool Next(PageIteratorLevel level) =>
        handle != IntPtr.Zero && Native.TessResultIteratorNext(handle, (int)level) != 0;

    public void Dispose()
    {
        if (handle != IntPtr.Zero)
            Native.TessResultIteratorDelete(handle);
    }
}

// An 8-bit gray image, one byte a pixel, rows without padding.
public sealed class Pix : IDisposable
{
    internal Pix(byte[] data, int width, int height) => (Data, Width, Height) = (data, width, height);

    internal byte[] Data { get; }
    internal int Width { get; }
    internal int Height { get; }

    /// <summary>
    /// This frees nothing, as the pixels are a managed array, whereas the wrapper's Pix releases a
    /// native Leptonica image.
    /// </summary>
    public void Dispose()
    {
    }
}

public static class PixConverter
{
    public static Pix ToPix(Bitmap gray)
    {
        // Only 8-bit indexed bitmaps convert here, whereas the wrapper's converter also takes 1-,
        // 24- and 32-bit ones.
        if (gray.PixelFormat != PixelFormat.Format8bppIndexed)
            throw new NotSupportedException($"Unsupported pixel format {gray.PixelFormat}");
        var data = gray.LockBits(new(0, 0, gray.Width, gray.Height), ImageLockMode.ReadOnly, gray.PixelFormat);
        try
        {
            var bytes = new byte[gray.Width * gray.Height];
            for (var y = 0; y < gray.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * gray.Width, gray.Width);
            return new(bytes, gray.Width, gray.Height);
        }
        finally
        {
            gray.UnlockBits(data);
        }
    }
}

internal static class Native
{
    private const string Library = "libtesseract.so.5";

    internal static string? Text(IntPtr text)
    {
        if (text == IntPtr.Zero)
            return null;
        try { return Marshal.PtrToStringUTF8(text); }
        finally { TessDeleteText(text); }
    }

    [DllImport(Library)] internal static extern IntPtr TessBaseAPICreate();
    [DllImport(Library)] internal static extern void TessBaseAPIDelete(IntPtr handle);
    [DllImport(Library)] internal static extern int TessBaseAPIInit2(IntPtr handle, string datapath, string language, int oem);
    [DllImport(Library)] internal static extern int TessBaseAPISetVariable(IntPtr handle, string name, string value);
    [DllImport(Library)] internal static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);
    [DllImport(Library)] internal static extern void TessBaseAPISetImage(IntPtr handle, byte[] data, int width, int height, int bytesPerPixel, int bytesPerLine);
    [DllImport(Library)] internal static extern int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);
    [DllImport(Library)] internal static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr handle);
    [DllImport(Library)] internal static extern int TessBaseAPIMeanTextConf(IntPtr handle);
    [DllImport(Library)] internal static extern IntPtr TessBaseAPIGetIterator(IntPtr handle);
    [DllImport(Library)] internal static extern void TessBaseAPIClear(IntPtr handle);
    [DllImport(Library)] internal static extern void TessDeleteText(IntPtr text);
    [DllImport(Library)] internal static extern IntPtr TessResultIteratorGetPageIterator(IntPtr iterator);
    [DllImport(Library)] internal static extern void TessPageIteratorBegin(IntPtr iterator);
    [DllImport(Library)] internal static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr iterator, int level);
    [DllImport(Library)] internal static extern float TessResultIteratorConfidence(IntPtr iterator, int level);
    [DllImport(Library)] internal static extern int TessResultIteratorNext(IntPtr iterator, int level);
    [DllImport(Library)] internal static extern void TessResultIteratorDelete(IntPtr iterator);
}
