/*
 * Declares the P/Invoke entry points into the native pdfium library and keeps the engine's
 * one-time start-up behind a lock. EnsureInitialized must run before any other call here. Native
 * handles are exposed as nint and flow from a loaded or created document to its pages, then to
 * text pages, page objects, marks, fonts and bitmaps. Each handle that is opened has a matching
 * close or destroy call here. Calls that fill caller buffers take [Out] arrays whose lengths are
 * passed as CULong or nuint, so they match the C unsigned long and size_t widths on each platform.
 */
using System.Runtime.InteropServices;

namespace WindowsPdf.Core.Native;

/// <summary>
/// P/Invoke declarations for pdfium.
/// </summary>
internal static class Pdfium
{
    /// <summary>
    /// Bare library name with no extension, so the runtime's native library probing supplies the
    /// platform prefix and suffix when it resolves it.
    /// </summary>
    private const string L = "pdfium";
    /// <summary>
    /// Cdecl matches how pdfium's C exports are called. A mismatched convention would corrupt the
    /// stack on 32-bit x86.
    /// </summary>
    private const CallingConvention C = CallingConvention.Cdecl;

    /// <summary>
    /// Lock guarding global pdfium initialisation.
    /// </summary>
    public static readonly object Sync = new();

    /// <summary>
    /// Read and written only inside lock (Sync) in EnsureInitialized, so it needs no volatile
    /// access.
    /// </summary>
    private static bool _initialized;

    // ---- constants (C macros in the pdfium headers) --------------------------

    /// <summary>
    /// Page-object types that FPDFPageObj_GetType returns (FPDF_PAGEOBJ_* in fpdf_edit.h).
    /// </summary>
    public const int FPDF_PAGEOBJ_TEXT = 1, FPDF_PAGEOBJ_PATH = 2, FPDF_PAGEOBJ_IMAGE = 3, FPDF_PAGEOBJ_SHADING = 4, FPDF_PAGEOBJ_FORM = 5;
    /// <summary>
    /// The same page-object types, read as Pdfium.Type.Text.
    /// </summary>
    public static class Type { public const int Text = FPDF_PAGEOBJ_TEXT; }
    /// <summary>
    /// Bitmap format for FPDFBitmap_CreateEx: four bytes per pixel in B, G, R, A order.
    /// </summary>
    public const int FPDFBitmap_BGRA = 4;

    // ---- core ----------------------------------------------------------------

    [DllImport(L, CallingConvention = C)] public static extern void FPDF_InitLibrary();

    /// <summary>
    /// The check and the init both run under Sync. If two threads enter at once, the second sees
    /// the flag already set and skips the native call. The flag is set only after FPDF_InitLibrary
    /// returns, so a failed load such as DllNotFoundException leaves it false and the next call
    /// retries.
    /// </summary>
    public static void EnsureInitialized() { lock (Sync) { if (!_initialized) { FPDF_InitLibrary(); _initialized = true; } } }
    /// <summary>
    /// The password is marshalled as UTF-8. A zero return means the load failed, and
    /// FPDF_GetLastError then reports the reason.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern nint FPDF_LoadMemDocument(nint data, int size, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);
    [DllImport(L, CallingConvention = C)] public static extern void FPDF_CloseDocument(nint doc);
    /// <summary>
    /// CULong mirrors C unsigned long, which is 32 bits on Windows and 64 bits on most 64-bit Unix
    /// systems, so a plain uint or ulong would be wrong on one of them.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern CULong FPDF_GetLastError();
    [DllImport(L, CallingConvention = C)] public static extern nint FPDF_CreateNewDocument();

    [DllImport(L, CallingConvention = C)] public static extern int FPDF_GetPageCount(nint doc);
    [DllImport(L, CallingConvention = C)] public static extern nint FPDF_LoadPage(nint doc, int index);
    [DllImport(L, CallingConvention = C)] public static extern void FPDF_ClosePage(nint page);
    /// <summary>
    /// Looks up a page's size without loading the page. The result is nonzero on success, and the
    /// width and height are in PDF points.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDF_GetPageSizeByIndex(nint doc, int index, out double width, out double height);
    [DllImport(L, CallingConvention = C)] public static extern double FPDF_GetPageWidth(nint page);
    [DllImport(L, CallingConvention = C)] public static extern double FPDF_GetPageHeight(nint page);
    /// <summary>
    /// The flags travel as CULong, usually built with CreateCULong. The struct is passed by ref, so
    /// the native side receives its address for the length of the call.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDF_SaveAsCopy(nint doc, ref FPDF_FILEWRITE fileWrite, CULong flags);
    /// <summary>
    /// The value comes back as UTF-16LE bytes and the return is the byte count needed, terminator
    /// included. Calling once with a zero length gives the size to allocate for the second call.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern CULong FPDF_GetMetaText(nint doc, [MarshalAs(UnmanagedType.LPUTF8Str)] string tag, [Out] byte[] buffer, CULong buflen);

    // ---- bitmap + render ----------------------------------------------------

    [DllImport(L, CallingConvention = C)] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);
    /// <summary>
    /// The colour is a packed 0xAARRGGBB value, so opaque white is 0xFFFFFFFF, carried as CULong.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, CULong color);
    [DllImport(L, CallingConvention = C)] public static extern void FPDFBitmap_Destroy(nint bitmap);
    /// <summary>
    /// rotate counts clockwise quarter turns from 0 to 3, and flags is a bit set of render options.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    /// <summary>
    /// Reverses the render mapping. It needs the same start, size and rotate values that were used
    /// to render, or a clicked pixel maps to the wrong page point.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDF_DeviceToPage(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);

    // ---- page manipulation --------------------------------------------------

    [DllImport(L, CallingConvention = C)] public static extern nint FPDFPage_New(nint doc, int index, double width, double height);
    /// <summary>
    /// Removing a page shifts every later page index down by one, so indices held by callers go
    /// stale.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern void FPDFPage_Delete(nint doc, int index);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPage_GetRotation(nint page);
    [DllImport(L, CallingConvention = C)] public static extern void FPDFPage_SetRotation(nint page, int rotate);
    /// <summary>
    /// A null pageRange imports every page, otherwise it is a one-based range string. index is the
    /// zero-based position in dest where the imported pages are inserted.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDF_ImportPages(nint dest, nint src, [MarshalAs(UnmanagedType.LPUTF8Str)] string? pageRange, int index);
    /// <summary>
    /// The indices are zero-based and length must equal the array's length, given as CULong.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDF_ImportPagesByIndex(nint dest, nint src, int[] pageIndices, CULong length, int index);
    [DllImport(L, CallingConvention = C)] public static extern int FPDF_MovePages(nint doc, int[] pageIndices, CULong length, int destPageIndex);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPage_Flatten(nint page, int flag);

    // ---- text + find -------------------------------------------------------

    [DllImport(L, CallingConvention = C)] public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(L, CallingConvention = C)] public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFText_CountChars(nint textPage);
    /// <summary>
    /// Writes UTF-16 units, so result needs room for count plus one terminator. The return counts
    /// the units written, terminator included.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFText_GetText(nint textPage, int start, int count, [Out] ushort[] result);
    /// <summary>
    /// LPWStr passes findWhat as UTF-16 on every platform. The returned handle must later be
    /// released with FPDFText_FindClose.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFText_FindStart(nint textPage,
        [MarshalAs(UnmanagedType.LPWStr)] string findWhat, CULong flags, int startIndex);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFText_FindNext(nint handle);
    /// <summary>
    /// The result index and the count from the next line give a match's character span, which feeds
    /// FPDFText_CountRects to highlight it.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFText_GetSchResultIndex(nint handle);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFText_GetSchCount(nint handle);
    [DllImport(L, CallingConvention = C)] public static extern void FPDFText_FindClose(nint handle);
    /// <summary>
    /// Computes the highlight rectangles that FPDFText_GetRect then reads by index from 0 to the
    /// count minus one. It must be called first.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFText_CountRects(nint textPage, int start, int count);
    /// <summary>
    /// The rectangle is in page coordinates, in left, top, right, bottom order.
    /// FPDFPageObj_GetBounds below uses left, bottom, right, top instead.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFText_GetRect(nint textPage, int index, out double left, out double top, out double right, out double bottom);

    // ---- page objects (annotations etc.) ----------------------------------

    [DllImport(L, CallingConvention = C)] public static extern int FPDFPage_CountObjects(nint page);
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFPage_GetObject(nint page, int index);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_GetType(nint obj);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_GetBounds(nint obj, out float left, out float bottom, out float right, out float top);
    /// <summary>
    /// Once removed, the object belongs to the caller, who must free it with FPDFPageObj_Destroy.
    /// An object passed to FPDFPage_InsertObject belongs to the page.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPage_RemoveObject(nint page, nint obj);
    [DllImport(L, CallingConvention = C)] public static extern void FPDFPageObj_Destroy(nint obj);
    [DllImport(L, CallingConvention = C)] public static extern void FPDFPage_InsertObject(nint page, nint obj);
    /// <summary>
    /// Edits to page objects reach the page content stream only after this call, so it must precede
    /// FPDF_SaveAsCopy for the edits to be saved.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPage_GenerateContent(nint page);
    /// <summary>
    /// Applies x' = a*x + c*y + e and y' = b*x + d*y + f. For example, (1, 0, 0, 1, 10, 20) moves
    /// an object 10 right and 20 up.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_SetMatrix(nint obj, ref FS_MATRIX matrix);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_GetMatrix(nint obj, out FS_MATRIX matrix);
    /// <summary>
    /// Each component runs from 0 to 255, and a is alpha.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_SetFillColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_GetStrokeColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_SetStrokeColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_SetStrokeWidth(nint obj, float width);
    [DllImport(L, CallingConvention = C)] public static extern void FPDFPageObj_SetBlendMode(nint obj, [MarshalAs(UnmanagedType.LPUTF8Str)] string blendMode);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_SetLineCap(nint obj, int lineCap);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_SetLineJoin(nint obj, int lineJoin);
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFPageObj_AddMark(nint obj, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_CountMarks(nint obj);
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFPageObj_GetMark(nint obj, CULong index);
    /// <summary>
    /// buflen and outBuflen are byte counts while the buffer holds UTF-16LE units, so pass twice
    /// the array length. outBuflen reports the size required.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObjMark_GetName(nint mark, [Out] ushort[] buffer, CULong buflen, out CULong outBuflen);
    /// <summary>
    /// The document and the page object are passed along with the mark so the engine can update the
    /// object's mark dictionary.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObjMark_SetStringParam(nint doc, nint pageObj, nint mark,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObjMark_SetIntParam(nint doc, nint pageObj, nint mark,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string key, int value);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObjMark_CountParams(nint mark);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObjMark_GetParamKey(nint mark, CULong index, [Out] ushort[] buffer, CULong buflen, out CULong outBuflen);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObjMark_GetParamValueType(nint mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObjMark_GetParamStringValue(nint mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, [Out] ushort[] buffer, CULong buflen, out CULong outBuflen);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObjMark_GetParamIntValue(nint mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, out int value);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObjMark_RemoveParam(nint pageObj, nint mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_RemoveMark(nint pageObj, nint mark);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_GetStrokeWidth(nint obj, out float width);
    /// <summary>
    /// nuint matches the native size_t count of dash entries.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPageObj_SetDashArray(nint obj, [In] float[] dashArray, nuint dashCount, float phase);
    /// <summary>
    /// fillMode is 0 for none, 1 for alternate (even-odd) and 2 for winding, and stroke is nonzero
    /// when the path is stroked.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPath_GetDrawMode(nint path, out int fillMode, out int stroke);
    /// <summary>
    /// The new path starts at (x, y) in page space and stays owned by the caller until it is
    /// inserted into a page.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFPageObj_CreateNewPath(float x, float y);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPath_MoveTo(nint path, float x, float y);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPath_LineTo(nint path, float x, float y);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPath_BezierTo(nint path, float x1, float y1, float x2, float y2, float x3, float y3);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPath_Close(nint path);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFPath_SetDrawMode(nint path, int fillMode, int stroke);
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFPageObj_NewTextObj(nint doc, [MarshalAs(UnmanagedType.LPUTF8Str)] string font, float fontSize);
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFPageObj_CreateTextObj(nint doc, nint font, float fontSize);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFText_SetText(nint textObj, [MarshalAs(UnmanagedType.LPWStr)] string text);
    /// <summary>
    /// data points to the font bytes and cid is nonzero to load the font as a CID font. The handle
    /// is released with FPDFFont_Close.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFText_LoadFont(nint doc, nint data, uint size, int fontType, int cid);
    [DllImport(L, CallingConvention = C)] public static extern void FPDFFont_Close(nint font);
    /// <summary>
    /// Returns the length needed, so a first call with a zero length sizes the buffer for the
    /// second call.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern nuint FPDFFont_GetBaseFontName(nint font, [Out] byte[] buffer, nuint length);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFFont_GetFlags(nint font);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFFont_GetWeight(nint font);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFFont_GetItalicAngle(nint font, out int angle);
    /// <summary>
    /// length and the return value are byte counts of UTF-16LE text, terminator included.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern CULong FPDFTextObj_GetText(nint textObj, nint textPage, [Out] ushort[] buffer, CULong length);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFTextObj_GetFontSize(nint textObj, out float size);
    [DllImport(L, CallingConvention = C)] public static extern int FPDFTextObj_SetTextRenderMode(nint textObj, int renderMode);
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFPageObj_NewImageObj(nint doc);
    /// <summary>
    /// Sets the bitmap as the image object's contents. pages and count name pages to refresh and
    /// may be zero and 0.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFImageObj_SetBitmap(nint pages, int count, nint imageObj, nint bitmap);
    /// <summary>
    /// The same call with the pages to refresh passed as an array of page handles.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFImageObj_SetBitmap(nint[] pages, int count, nint imageObj, nint bitmap);
    /// <summary>
    /// A copy of the image's decoded bitmap, without its matrix or masks, or zero on failure. The
    /// caller destroys it with FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFImageObj_GetBitmap(nint imageObj);

    // ---- bookmarks ----------------------------------------------------------

    [DllImport(L, CallingConvention = C)] public static extern nint FPDFBookmark_GetFirstChild(nint doc, nint bookmark);
    /// <summary>
    /// Walking siblings from the first child until a zero handle comes back visits one outline
    /// level in order.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFBookmark_GetNextSibling(nint doc, nint bookmark);
    /// <summary>
    /// The title comes back as UTF-16LE bytes, and the return is the byte size needed, terminator
    /// included.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern CULong FPDFBookmark_GetTitle(nint bookmark, [Out] byte[] buffer, CULong buflen);
    [DllImport(L, CallingConvention = C)] public static extern nint FPDFBookmark_GetDest(nint doc, nint bookmark);
    /// <summary>
    /// Resolves a destination from FPDFBookmark_GetDest to a zero-based page index.
    /// </summary>
    [DllImport(L, CallingConvention = C)] public static extern int FPDFDest_GetDestPageIndex(nint doc, nint dest);

    /// <summary>
    /// Goes through nuint because that is what the CULong constructor takes, on both 32-bit and
    /// 64-bit unsigned long platforms. For example, CreateCULong(3) yields a CULong of 3.
    /// </summary>
    public static CULong CreateCULong(long v) => new((nuint)v);

    /// <summary>
    /// A zero handle means the pdfium call failed: it becomes a PdfException with the message.
    /// </summary>
    public static nint OrThrow(this nint handle, string message) =>
        handle != nint.Zero ? handle : throw new PdfException(message);

    /// <summary>
    /// A zero FPDF_BOOL means the pdfium call failed: it becomes a PdfException with the message.
    /// </summary>
    public static int OrThrow(this int result, string message) =>
        result != 0 ? result : throw new PdfException(message);
}
