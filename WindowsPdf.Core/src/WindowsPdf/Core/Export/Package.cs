/*
 * An Office Open XML package built in memory: a zip archive that the writers fill part by part.
 * Add stores a text part as UTF-8 under its path; AddMedia stores a picture as PNG under the
 * given part folder's media folder and returns its file name, numbered in the order added. The
 * writers compose every part themselves, [Content_Types].xml and the relationship parts included;
 * Finish closes the archive and returns its bytes. The statics format numbers, units, colours and
 * text for the markup, and Encode turns a rendered page into picture bytes.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using SkiaSharp;

namespace WindowsPdf.Core.Export;

/// <summary>The zip container of a .docx, .xlsx or .pptx, and the shared markup helpers.</summary>
internal sealed class Package : IDisposable
{
	public const string Main = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
	public const string Drawing = "http://schemas.openxmlformats.org/drawingml/2006/main";
	public const string Relation = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
	public const string Wordprocessing = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
	public const string Picture = "http://schemas.openxmlformats.org/drawingml/2006/picture";

	/// <summary>A family name holding this is set in the monospaced stack.</summary>
	public const string MonoHint = "Mono";
	public const string MonoStack = "Consolas, Courier New, Liberation Mono, DejaVu Sans Mono, monospace";
	public const string SerifStack = "Times New Roman, Liberation Serif, DejaVu Serif, serif";
	public const string SansStack = "Arial, Helvetica, Liberation Sans, DejaVu Sans, sans-serif";

	private readonly MemoryStream _stream = new();
	private readonly ZipArchive _zip;
	private int _media;

	public Package() => _zip = new ZipArchive(_stream, ZipArchiveMode.Create, true);

	/// <summary>Stores a text part, UTF-8 without a byte order mark.</summary>
	public void Add(string path, string text) => Add(path, new UTF8Encoding(false).GetBytes(text));

	private void Add(string path, byte[] data)
	{
		using var entry = _zip.CreateEntry(path, CompressionLevel.Optimal).Open();
		entry.Write(data);
	}

	/// <summary>
	/// Stores the picture as <c>{folder}/media/imageN.png</c> and returns <c>imageN.png</c>, the
	/// name a part in that folder reaches through <c>media/</c>.
	/// </summary>
	public string AddMedia(string folder, RenderedPage image)
	{
		var name = $"image{++_media}.png";
		Add($"{folder}/media/{name}", Png(image));
		return name;
	}

	/// <summary>Closes the archive; nothing can be added afterwards.</summary>
	public byte[] Finish()
	{
		_zip.Dispose();
		return _stream.ToArray();
	}

	public void Dispose() => _zip.Dispose();

	/// <summary>A number as markup writes it: invariant, at most three decimals, no exponent.</summary>
	public static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

	/// <summary>Points to twentieths of a point.</summary>
	public static int Twips(double points) => (int)Math.Round(points * 20);

	/// <summary>Points to English metric units, 12 700 to the point.</summary>
	public static long Emu(double points) => (long)Math.Round(points * 12700);

	/// <summary>Six hex digits, red first, without the '#'.</summary>
	public static string Hex(Rgba c) => $"{c.R:X2}{c.G:X2}{c.B:X2}";

	/// <summary>
	/// Escapes text for XML and HTML, in content and in quoted attributes alike, dropping the
	/// characters XML 1.0 cannot carry.
	/// </summary>
	public static string Esc(string text)
	{
		var s = new StringBuilder(text.Length);
		for (var i = 0; i < text.Length; i++)
		{
			var c = text[i];
			switch (c)
			{
				case '&': s.Append("&amp;"); break;
				case '<': s.Append("&lt;"); break;
				case '>': s.Append("&gt;"); break;
				case '"': s.Append("&quot;"); break;
				case '\'': s.Append("&apos;"); break;
				case < ' ' when c is not ('\t' or '\n' or '\r'):
				case '\uFFFE' or '\uFFFF':
					break;
				default:
					// A surrogate is kept only as half of a pair.
					if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) s.Append(c).Append(text[++i]);
					else if (!char.IsSurrogate(c)) s.Append(c);
					break;
			}
		}
		return s.ToString();
	}

	/// <summary>A relationships part listing the given relationships in order.</summary>
	public static string Relationships(IEnumerable<(string Id, string Type, string Target, bool External)> relationships)
	{
		var s = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
		foreach (var (id, type, target, external) in relationships)
			s.Append($"<Relationship Id=\"{Esc(id)}\" Type=\"{Esc(type)}\" Target=\"{Esc(target)}\"{(external ? " TargetMode=\"External\"" : "")}/>");
		return s.Append("</Relationships>").ToString();
	}

	/// <summary>
	/// A rendered page as compact picture bytes and their extension: lossy WebP, or PNG where
	/// WebP cannot be written.
	/// </summary>
	public static (byte[] Data, string Ext) Encode(RenderedPage page)
	{
		using var pixmap = Pixmap(page, out var handle);
		try
		{
			using var webp = pixmap.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossy, 85));
			if (webp is not null && webp.Size > 0) return (webp.ToArray(), "webp");
			using var png = pixmap.Encode(SKEncodedImageFormat.Png, 100);
			return (png.ToArray(), "png");
		}
		finally { handle.Free(); }
	}

	private static byte[] Png(RenderedPage page)
	{
		using var pixmap = Pixmap(page, out var handle);
		try
		{
			using var png = pixmap.Encode(SKEncodedImageFormat.Png, 100);
			return png.ToArray();
		}
		finally { handle.Free(); }
	}

	/// <summary>The page's BGRA pixels, pinned for as long as the handle is held.</summary>
	private static SKPixmap Pixmap(RenderedPage page, out System.Runtime.InteropServices.GCHandle handle)
	{
		handle = System.Runtime.InteropServices.GCHandle.Alloc(page.Pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
		return new SKPixmap(new SKImageInfo(page.Width, page.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul), handle.AddrOfPinnedObject(), page.Stride);
	}
}
