/*
 * Declares the native PDFium entry points and the shared fields that the rest of the partial
 * PdfDocument class builds on. The entry points cover annotations, links, attachments, AcroForm
 * filling, text geometry, image data, page boxes and transforms, and signatures. Handles pass from
 * one call to the next: a document or page pointer yields annotation, link, image or signature
 * handles, which feed the next query. Most getters that fill a buffer follow PDFium's two-call
 * pattern: call once with an empty buffer to learn the size, then again with a buffer of that
 * size. Form calls need a form-fill environment, and each page must be announced to it after
 * loading and before closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using WindowsPdf.Core.Native;

namespace WindowsPdf.Core;

/// <summary>A PDF document loaded through PDFium. Dispose it to close the file.</summary>
public sealed partial class PdfDocument : IDisposable
{
	const string ColorKey = "WPDFColor";
	/// <summary>
	/// These values match PDFium's FPDF_ANNOT_* subtype numbers, which follow the PDF annotation
	/// list: Text 1, Link 2, FreeText 3, Highlight 9, Underline 10, StrikeOut 12; 11 (Squiggly) has
	/// no constant here.
	/// </summary>
	const int AnnotText = 1, AnnotLink = 2, AnnotFreeText = 3, AnnotHighlight = 9, AnnotUnderline = 10, AnnotStrikeout = 12;
	/// <summary>
	/// 1 &lt;&lt; 2 is 4, the PDF annotation Print flag (flag bit position 3).
	/// </summary>
	const int FlagPrint = 1 << 2;

	nint _doc;
	nint _mem;
	string? _password;
	nint _unicodeFont;
	string? pendingText;
	bool hasPendingChanges;
	bool _permissionsKnown;
	/// <summary>
	/// Fields marked static hold one value for the whole process, shared by every PdfDocument
	/// instance, unlike the instance fields around them.
	/// </summary>
	static MemoryStream? s_stream;
	const string OwnMark = "WPDF";
	static string? s_fontPath;
	bool _embeddedFonts;
	static nint s_fontData;
	static int s_fontSize;
	static bool s_fontProbed;
	/// <summary>
	/// The leading U+0001 control character makes this value differ from any font name made only of
	/// printable characters.
	/// </summary>
	const string AutoFont = "\u0001auto";
	const string ElementMark = "WPDF-EL";
	/// <summary>
	/// These hold the same library name and calling convention that the DllImport attributes below
	/// spell out as literals.
	/// </summary>
	const string Lib = "pdfium";
	const CallingConvention CallConvention = CallingConvention.Cdecl;
	const int WidgetSubtype = 20; // FPDF_ANNOT_WIDGET, AcroForm buttons/fields
	/// <summary>
	/// 13 is PDFium's event code for a field's Format additional action, the kind of value
	/// FPDFAnnot_GetFormAdditionalActionJavaScript takes as its event.
	/// </summary>
	const int FormatAction = 13;
	nint _form;
	nint _formInfo;
	int _pageDepth;
	const string ScanLineMark = "WPDFScanLine";
	const double ScanCoverage = 0.6;
	static byte[]? s_jpeg;

	/// <summary>
	/// A public const is copied into every assembly that reads it, so changing this text only
	/// reaches callers once they are rebuilt.
	/// </summary>
	public const string ComplexScriptMessage = "Text in this script (Arabic, Hebrew, Hindi, Thai and similar) cannot be edited yet. You can still select, search and copy it, and cover it with Whiteout or Redaction.";

	byte[]? pendingBytes;
	List<Pending>? _pending;
	int _inserted;
	bool _freshLost;
	bool _fontRetry;
	Func<int, int>? _renumbered;
	Dictionary<nint, string>? _expect;

	/// <summary>
	/// Returns a null handle on failure; the annotation stays in the page after its handle is
	/// released with FPDFPage_CloseAnnot.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFPage_CreateAnnot(
		IntPtr page,
		int subtype);

	/// <summary>
	/// The rectangle is in PDF page units with the origin at the bottom left.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_SetRect(
		IntPtr annot,
		ref RectF rect);

	/// <summary>
	/// The key is a dictionary key name without its leading slash, sent as UTF-8; the value is sent
	/// as UTF-16.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_SetStringValue(
		IntPtr annot,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string key,
		[MarshalAs(UnmanagedType.LPWStr)] string value);

	/// <summary>
	/// The returned length is in bytes and includes a two-byte terminator, while the buffer holds
	/// UTF-16 units; for a value of "Hi" the first call returns 6, so a 3-element buffer with a
	/// length of 6 receives 'H', 'i', 0.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFAnnot_GetStringValue(
		IntPtr annot,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string key,
		[Out] ushort[] buffer,
		CULong length);

	/// <summary>
	/// Type 0 sets the stroke color and 1 the interior color; each channel runs from 0 to 255.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_SetColor(
		IntPtr annot,
		int type,
		uint r,
		uint g,
		uint b,
		uint a);

	/// <summary>
	/// Adds one quadrilateral to the annotation's QuadPoints, the areas a highlight, underline,
	/// strikeout or link covers; call once per line of marked text.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_AppendAttachmentPoints(
		IntPtr annot,
		ref QuadPoints quad);

	/// <summary>
	/// Works only on link annotations, where it attaches a URI action.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_SetURI(
		IntPtr annot,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string uri);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_SetFlags(
		IntPtr annot,
		int flags);

	/// <summary>
	/// FPDFAnnot_GetLink, FPDFLink_GetAction and FPDFAction_GetType form a chain from a link
	/// annotation to the kind of its action, where 1 is GoTo and 3 is URI.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFAnnot_GetLink(
		IntPtr annot);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFLink_GetAction(
		IntPtr link);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFAction_GetType(
		IntPtr action);

	/// <summary>
	/// Fills bytes rather than UTF-16, and the returned length counts the terminating zero.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFAction_GetURIPath(
		IntPtr doc,
		IntPtr action,
		[Out] byte[] buffer,
		CULong length);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFDoc_GetAttachmentCount(
		IntPtr doc);

	/// <summary>
	/// Creates an empty attachment entry; its contents come from FPDFAttachment_SetFile.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFDoc_AddAttachment(
		IntPtr doc,
		[MarshalAs(UnmanagedType.LPWStr)] string name);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFDoc_GetAttachment(
		IntPtr doc,
		int index);

	/// <summary>
	/// Deleting by index shifts each later attachment down by one, so a loop that deletes several
	/// should run from the highest index.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFDoc_DeleteAttachment(
		IntPtr doc,
		int index);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFAttachment_GetName(
		IntPtr attachment,
		[Out] ushort[] buffer,
		CULong length);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAttachment_SetFile(
		IntPtr attachment,
		IntPtr doc,
		byte[] contents,
		CULong length);

	/// <summary>
	/// Call with an empty buffer first: outLength then reports the full size, and a second call
	/// with a buffer that large copies the data.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAttachment_GetFile(
		IntPtr attachment,
		[Out] byte[] buffer,
		CULong buflen,
		out CULong outLength);

	/// <summary>
	/// Mode 0 is the normal appearance, 1 rollover and 2 down; the value is content-stream text.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_SetAP(
		IntPtr annot,
		int mode,
		[MarshalAs(UnmanagedType.LPWStr)] string value);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_GetColor(
		IntPtr annot,
		int type,
		out uint r,
		out uint g,
		out uint b,
		out uint a);

	/// <summary>
	/// Returns the P bits of the encryption dictionary, or all bits set (0xFFFFFFFF) when the file
	/// is not encrypted.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDF_GetDocPermissions(
		IntPtr document);

	// --- AcroForm filling environment (form fields) ---

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFDOC_InitFormFillEnvironment(
		IntPtr doc,
		IntPtr formInfo);

	/// <summary>
	/// The FPDF_FORMFILLINFO given to FPDFDOC_InitFormFillEnvironment must stay allocated until
	/// this call, and every page should already have had FORM_OnBeforeClosePage.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr form);

	/// <summary>
	/// Tells the form environment that a page was loaded; each call pairs with
	/// FORM_OnBeforeClosePage before the page is closed.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern void FORM_OnAfterLoadPage(
		IntPtr page,
		IntPtr form);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern void FORM_OnBeforeClosePage(
		IntPtr page,
		IntPtr form);

	/// <summary>
	/// Draws form widgets on top of a bitmap already holding the page, using the same placement,
	/// size and rotation as that page render.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern void FPDF_FFLDraw(
		IntPtr form,
		IntPtr bitmap,
		IntPtr page,
		int startX,
		int startY,
		int sizeX,
		int sizeY,
		int rotate,
		int flags);

	/// <summary>
	/// Returns 0 for no form, 1 for AcroForm and 2 or 3 for the two XFA kinds.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDF_GetFormType(IntPtr doc);

	/// <summary>
	/// Replacing a text field's whole value takes three steps in order: focus its widget, select
	/// all its text, then replace the selection; FORM_ForceToKillFocus ends the edit.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FORM_SetFocusedAnnot(IntPtr form, IntPtr annot);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FORM_SelectAllText(IntPtr form, IntPtr page);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern void FORM_ReplaceSelection(
		IntPtr form,
		IntPtr page,
		[MarshalAs(UnmanagedType.LPWStr)] string text);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FORM_ForceToKillFocus(IntPtr form);

	/// <summary>
	/// Acts on the list or combo box that currently has focus, so FORM_SetFocusedAnnot must come
	/// first.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FORM_SetIndexSelected(
		IntPtr form,
		IntPtr page,
		int index,
		int selected);

	/// <summary>
	/// Mouse positions are page coordinates in points, not device pixels.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FORM_OnMouseMove(
		IntPtr form,
		IntPtr page,
		int modifier,
		double pageX,
		double pageY);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FORM_OnLButtonDown(
		IntPtr form,
		IntPtr page,
		int modifier,
		double pageX,
		double pageY);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FORM_OnLButtonUp(
		IntPtr form,
		IntPtr page,
		int modifier,
		double pageX,
		double pageY);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFPage_GetAnnotCount(IntPtr page);

	/// <summary>
	/// Each handle this returns must be released with FPDFPage_CloseAnnot.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern void FPDFPage_CloseAnnot(IntPtr annot);

	/// <summary>
	/// Removing shifts later annotations down by one index, so removal loops should run from the
	/// highest index down.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFPage_RemoveAnnot(IntPtr page, int index);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_GetSubtype(IntPtr annot);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_GetRect(IntPtr annot, out RectF rect);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_GetFormFieldType(IntPtr form, IntPtr annot);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_GetFormFieldFlags(IntPtr form, IntPtr annot);

	/// <summary>
	/// Returns the fully qualified field name, with parent names joined by periods.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFAnnot_GetFormFieldName(
		IntPtr form,
		IntPtr annot,
		[Out] ushort[] buffer,
		CULong length);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFAnnot_GetFormFieldValue(
		IntPtr form,
		IntPtr annot,
		[Out] ushort[] buffer,
		CULong length);

	/// <summary>
	/// Returns -1 for fields that are not choice fields.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_GetOptionCount(IntPtr form, IntPtr annot);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFAnnot_GetOptionLabel(
		IntPtr form,
		IntPtr annot,
		int index,
		[Out] ushort[] buffer,
		CULong length);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_IsChecked(IntPtr form, IntPtr annot);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFAnnot_GetFormAdditionalActionJavaScript(
		IntPtr form,
		IntPtr annot,
		int @event,
		[Out] ushort[] buffer,
		CULong length);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFAnnot_GetFormFieldAlternateName(
		IntPtr form,
		IntPtr annot,
		[Out] ushort[] buffer,
		CULong length);

	/// <summary>
	/// The key is sent as a narrow ANSI string, so it should hold only ASCII characters.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFAnnot_GetNumberValue(
		IntPtr annot,
		[MarshalAs(UnmanagedType.LPStr)] string key,
		out float value);

	/// <summary>
	/// Returns 1 for characters PDFium inserted itself, such as spaces and line breaks absent from
	/// the content stream, 0 for real characters and -1 on error.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFText_IsGenerated(IntPtr textPage, int index);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFText_GetLooseCharBox(
		IntPtr textPage, int index, out RectF rect);

	/// <summary>
	/// Returns null when the link uses an action instead of a direct destination;
	/// FPDFAction_GetDest then reads a GoTo action's destination.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFLink_GetDest(IntPtr doc, IntPtr link);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFAction_GetDest(IntPtr doc, IntPtr action);

	/// <summary>
	/// The decoded form has every filter applied, while FPDFImageObj_GetImageDataRaw returns the
	/// stream with none applied; both report their size when given an empty buffer.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFImageObj_GetImageDataDecoded(
		IntPtr imageObj, byte[] buffer, CULong length);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFImageObj_GetImageMetadata(
		IntPtr imageObj, IntPtr page, out ImageMetadata metadata);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFImageObj_GetImageDataRaw(
		IntPtr imageObj, byte[] buffer, CULong length);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFImageObj_GetImageFilterCount(IntPtr imageObj);

	/// <summary>
	/// Filter names come back as bytes ending in a zero byte.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFImageObj_GetImageFilter(
		IntPtr imageObj, int index, byte[] buffer, CULong length);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFPageObj_HasTransparency(IntPtr obj);

	/// <summary>
	/// The bitmap includes the image's transform and mask, and the caller owns it.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr doc, IntPtr page, IntPtr imageObj);

	/// <summary>
	/// Loads the JPEG data at once, so the data the FileAccess callback reads only needs to stay
	/// valid for this call; the page array lets PDFium refresh pages that share the image.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFImageObj_LoadJpegFileInline(
		[In] IntPtr[] pages, int count, IntPtr imageObj, ref FileAccess file);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern void FPDFPage_SetCropBox(
		IntPtr page, float left, float bottom, float right, float top);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern void FPDFPage_SetMediaBox(
		IntPtr page, float left, float bottom, float right, float top);

	/// <summary>
	/// Both getters return false when the page lacks that box entry; a missing CropBox defaults to
	/// the MediaBox in PDF.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFPage_GetMediaBox(
		IntPtr page, out float left, out float bottom, out float right, out float top);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFPage_GetCropBox(
		IntPtr page, out float left, out float bottom, out float right, out float top);

	/// <summary>
	/// Transforms the page contents only; annotations move separately through
	/// FPDFPage_TransformAnnots with the same matrix values a to f.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFPage_TransFormWithClip(
		IntPtr page, ref FS_MATRIX matrix, IntPtr clipRect);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern void FPDFPage_TransformAnnots(
		IntPtr page,
		double a,
		double b,
		double c,
		double d,
		double e,
		double f);

	/// <summary>
	/// Returns -1 on failure.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFFormObj_CountObjects(IntPtr formObject);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFFormObj_GetObject(IntPtr formObject, uint index);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFText_GetTextObject(IntPtr textPage, int index);

	/// <summary>
	/// The out values come in the order left, right, bottom, top, unlike the RectF of
	/// FPDFText_GetLooseCharBox.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFText_GetCharBox(
		IntPtr textPage,
		int index,
		out double left,
		out double right,
		out double bottom,
		out double top);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFText_GetCharOrigin(
		IntPtr textPage,
		int index,
		out double x,
		out double y);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern uint FPDFText_GetUnicode(IntPtr textPage, int index);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFTextObj_GetFont(IntPtr textObj);

	/// <summary>
	/// Mode 3 is the PDF render mode that neither fills nor strokes, so such text is invisible.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFTextObj_GetTextRenderMode(IntPtr textObj);

	/// <summary>
	/// Returns the image without its mask or transform, and the caller owns it.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFImageObj_GetBitmap(IntPtr imageObj);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFBitmap_GetFormat(IntPtr bitmap);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFBitmap_GetWidth(IntPtr bitmap);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFBitmap_GetHeight(IntPtr bitmap);

	/// <summary>
	/// The stride is bytes per row and can exceed width times bytes per pixel, so rows should be
	/// stepped by stride.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFBitmap_GetStride(IntPtr bitmap);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDF_GetSignatureCount(IntPtr document);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern IntPtr FPDF_GetSignatureObject(IntPtr document, int index);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFSignatureObj_GetContents(
		IntPtr signature,
		[Out] byte[] buffer,
		CULong length);

	/// <summary>
	/// Fills offset and length pairs and returns how many integers exist; for [0, 840, 960, 240]
	/// the signed bytes are 0 to 839 and 960 to 1199.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFSignatureObj_GetByteRange(
		IntPtr signature,
		[Out] int[] buffer,
		CULong length);

	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFSignatureObj_GetSubFilter(
		IntPtr signature,
		[Out] byte[] buffer,
		CULong length);

	/// <summary>
	/// Returns UTF-16LE text in a byte buffer, with a two-byte terminator counted in the length.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFSignatureObj_GetReason(
		IntPtr signature,
		[Out] byte[] buffer,
		CULong length);

	/// <summary>
	/// The time is ASCII text in the PDF date format beginning with "D:".
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern CULong FPDFSignatureObj_GetTime(
		IntPtr signature,
		[Out] byte[] buffer,
		CULong length);

	/// <summary>
	/// Returns 0 when the signature has no DocMDP permission entry, otherwise the permission level
	/// from 1 to 3.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern uint FPDFSignatureObj_GetDocMDPPermission(IntPtr signature);

	/// <summary>
	/// Returns a negative value when no character lies within the tolerances of the point.
	/// </summary>
	[DllImport(
		"pdfium",
		CallingConvention = CallingConvention.Cdecl)]
	private static extern int FPDFText_GetCharIndexAtPos(
		IntPtr textPage,
		double x,
		double y,
		double xTolerance,
		double yTolerance);
}
