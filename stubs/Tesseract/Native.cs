/*
 * Stand-in for the Tesseract .NET wrapper: the engine's C API (libtesseract5) and the two
 * Leptonica calls the stand-in needs, by P/Invoke. The libraries are looked for first under
 * TesseractEnviornment.CustomSearchPath (and its per-architecture folder, such as x64), then by
 * their system names (Debian: libtesseract.so.5, liblept.so.5).
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Tesseract;

/// <summary>Where the wrapper looks for its native libraries before the system's own places.</summary>
public static class TesseractEnviornment
{
    public static string? CustomSearchPath { get; set; }
}

internal static class Native
{
    const string Engine = "tesseract";
    const string Leptonica = "lept";

#pragma warning disable CA2255 // The resolver must be in place before the first call into either library.
    /// <summary>
    /// Here the resolver is set when the module loads and every call is bound by DllImport, whereas
    /// the Tesseract .NET wrapper builds its bindings at run time through its own library loader
    /// when they are first used.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);
#pragma warning restore CA2255

    static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        string[] files = name switch
        {
            Engine => ["libtesseract.so.5", "libtesseract50.dll", "libtesseract.5.dylib"],
            Leptonica => ["liblept.so.5", "libleptonica.so.6", "libleptonica.6.dylib"],
            _ => [],
        };
        var root = TesseractEnviornment.CustomSearchPath;
        var folders = root == null ? [] : new[] { root,
            Path.Combine(root, RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()) };
        foreach (var file in files)
            foreach (var folder in folders)
                if (NativeLibrary.TryLoad(Path.Combine(folder, file), out var handle)) return handle;
        foreach (var file in files)
            if (NativeLibrary.TryLoad(file, out var handle)) return handle;
        return IntPtr.Zero; // The runtime's own probing gets the last word.
    }

    [DllImport(Engine)] internal static extern IntPtr TessBaseAPICreate();
    [DllImport(Engine)] internal static extern void TessBaseAPIDelete(IntPtr api);
    [DllImport(Engine)] internal static extern int TessBaseAPIInit2(IntPtr api,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string dataPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, int mode);
    [DllImport(Engine)] internal static extern int TessBaseAPISetVariable(IntPtr api,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Engine)] internal static extern void TessBaseAPISetImage2(IntPtr api, IntPtr pix);
    [DllImport(Engine)] internal static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
    [DllImport(Engine)] internal static extern void TessBaseAPIClear(IntPtr api);
    [DllImport(Engine)] internal static extern IntPtr TessBaseAPIGetIterator(IntPtr api);
    [DllImport(Engine)] internal static extern IntPtr TessResultIteratorGetPageIterator(IntPtr iterator);
    [DllImport(Engine)] internal static extern void TessResultIteratorDelete(IntPtr iterator);
    [DllImport(Engine)] internal static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr iterator, int level);
    [DllImport(Engine)] internal static extern float TessResultIteratorConfidence(IntPtr iterator, int level);
    [DllImport(Engine)] internal static extern void TessPageIteratorBegin(IntPtr iterator);
    [DllImport(Engine)] internal static extern int TessPageIteratorNext(IntPtr iterator, int level);
    [DllImport(Engine)] internal static extern int TessPageIteratorBoundingBox(IntPtr iterator, int level,
        out int left, out int top, out int right, out int bottom);
    [DllImport(Engine)] internal static extern void TessDeleteText(IntPtr text);

    [DllImport(Leptonica)] internal static extern IntPtr pixReadMem(byte[] data, nuint size);
    [DllImport(Leptonica)] internal static extern void pixDestroy(ref IntPtr pix);
}
