/*
 * Stand-in for the Tesseract .NET wrapper: an engine loaded with one language's data, the page it
 * recognises from a Leptonica image, and an iterator over the page's results with their boxes in
 * image pixels, their text and their confidence (0 to 100).
 */
namespace Tesseract;

/// <summary>The engine's recognition mode; the values are the C API's.</summary>
public enum EngineMode { Default = 3 }

/// <summary>Levels of the result layout; the values are the C API's.</summary>
public enum PageIteratorLevel { Word = 3 }

/// <summary>A box in image pixels, from its top-left corner.</summary>
public readonly record struct Rect(int X1, int Y1, int Width, int Height);

/// <summary>An image held by Leptonica.</summary>
public sealed class Pix : IDisposable
{
    internal IntPtr Handle;
    Pix(IntPtr handle) => Handle = handle;

    /// <summary>Decodes an image file's bytes (BMP, PNG, TIFF, ... as Leptonica reads them).</summary>
    public static Pix LoadFromMemory(byte[] bytes)
    {
        var handle = Native.pixReadMem(bytes, (nuint)bytes.Length);
        if (handle == IntPtr.Zero) throw new IOException("The image could not be read.");
        return new Pix(handle);
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero) Native.pixDestroy(ref Handle);
    }
}

public sealed class TesseractEngine : IDisposable
{
    IntPtr _api;

    /// <param name="datapath">The folder that holds the language files (lang.traineddata).</param>
    public TesseractEngine(string datapath, string language, EngineMode mode)
    {
        _api = Native.TessBaseAPICreate();
        if (Native.TessBaseAPIInit2(_api, datapath, language, (int)mode) != 0)
        {
            Dispose();
            throw new InvalidOperationException($"The engine could not load '{language}' from {datapath}.");
        }
    }

    public bool SetVariable(string name, string value) => Native.TessBaseAPISetVariable(_api, name, value) != 0;

    /// <summary>Recognises the image; the page must be disposed before the next one is processed.</summary>
    public Page Process(Pix image)
    {
        Native.TessBaseAPISetImage2(_api, image.Handle);
        if (Native.TessBaseAPIRecognize(_api, IntPtr.Zero) != 0)
        {
            Native.TessBaseAPIClear(_api);
            throw new InvalidOperationException("The engine could not recognise the image.");
        }
        return new Page(_api);
    }

    public void Dispose()
    {
        if (_api != IntPtr.Zero) Native.TessBaseAPIDelete(_api);
        _api = IntPtr.Zero;
    }
}

/// <summary>The results of one Process call.</summary>
public sealed class Page : IDisposable
{
    readonly IntPtr _api;
    internal Page(IntPtr api) => _api = api;

    public ResultIterator GetIterator() => new(Native.TessBaseAPIGetIterator(_api));

    public void Dispose() => Native.TessBaseAPIClear(_api);
}

/// <summary>Walks the results; a page with nothing recognised gives an iterator with no entries.</summary>
public sealed class ResultIterator : IDisposable
{
    IntPtr _results;
    readonly IntPtr _layout;

    internal ResultIterator(IntPtr results)
    {
        _results = results;
        if (results != IntPtr.Zero) _layout = Native.TessResultIteratorGetPageIterator(results);
    }

    public void Begin()
    {
        if (_layout != IntPtr.Zero) Native.TessPageIteratorBegin(_layout);
    }

    public bool Next(PageIteratorLevel level) =>
        _layout != IntPtr.Zero && Native.TessPageIteratorNext(_layout, (int)level) != 0;

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        bounds = default;
        if (_layout == IntPtr.Zero ||
            Native.TessPageIteratorBoundingBox(_layout, (int)level, out var left, out var top, out var right, out var bottom) == 0)
            return false;
        bounds = new Rect(left, top, right - left, bottom - top);
        return true;
    }

    public string? GetText(PageIteratorLevel level)
    {
        if (_results == IntPtr.Zero) return null;
        var text = Native.TessResultIteratorGetUTF8Text(_results, (int)level);
        if (text == IntPtr.Zero) return null;
        try { return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(text); }
        finally { Native.TessDeleteText(text); }
    }

    public float GetConfidence(PageIteratorLevel level) =>
        _results == IntPtr.Zero ? 0 : Native.TessResultIteratorConfidence(_results, (int)level);

    public void Dispose()
    {
        if (_results != IntPtr.Zero) Native.TessResultIteratorDelete(_results);
        _results = IntPtr.Zero;
    }
}
