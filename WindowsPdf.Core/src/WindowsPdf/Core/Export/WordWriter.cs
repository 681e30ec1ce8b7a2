/*
 * Turns laid-out pages into the parts of a WordprocessingML package. AddPage is called once per
 * page: it drops full-page scans, derives margins from where the ink lies, and appends paragraph,
 * picture and table markup to one shared body buffer. Each page's size and margins are held back
 * and written only when the next page starts or when Finish runs. Relation hands out relationship
 * ids for images and hyperlinks, reusing an id when the same pair comes again. Finish must follow
 * the last AddPage: it writes the document, styles, relationships and content types into the
 * package and returns its bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WindowsPdf.Core.Export;

/// <summary>Write flowed pages out as editable Word text.</summary>
internal sealed class WordWriter : IDisposable
{
	/// <summary>
	/// Holds the media and parts until Finish; Dispose releases it.
	/// </summary>
	private readonly Package _package = new();
	private readonly StringBuilder _body = new();
	/// <summary>
	/// Seeded with the styles relationship as rId1; Finish writes this list as the document's
	/// relationships part.
	/// </summary>
	private readonly List<(string Id, string Type, string Target, bool External)> _rels = [($"rId{1}", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml", false)];
	/// <summary>
	/// Keys are type and target joined by a NUL, so each pair is registered once.
	/// </summary>
	private readonly Dictionary<string, string> _targets = [];
	/// <summary>
	/// Counts pictures across all pages; each new picture takes the next number, starting at 1, as
	/// its drawing id.
	/// </summary>
	private int _drawings;
	/// <summary>
	/// Size and margins of the latest page, written before the next page's content or at the end of
	/// the body by Finish.
	/// </summary>
	private (PageLayout Page, string Properties)? _pending;

	private string Relation(string type, string target, bool external = false)
	{
		// A repeated link or image returns the id it was given the first time.
		if (_targets.TryGetValue(type + "\0" + target, out var id)) return id;
		// The id follows the count of relationships so far, so the first new pair gets rId2, after
		// the styles.
		id = "rId" + (_rels.Count + 1);
		_rels.Add((id, type, target, external));
		return _targets[type + "\0" + target] = id;
	}

	public void AddPage(PageLayout page, Func<RenderedPage> background)
	{
		// The previous page's properties close its section before any of this page's content is
		// added.
		if (_pending is { } section)
			_body.Append("<w:p><w:pPr>").Append(section.Properties).Append("</w:pPr></w:p>");
		// A drawing that covers most of the page is the scan its own surface was
		// raised from; the words above it carry the page on their own.
		var blocks = ExportStructure.Blocks(page);
		// Only pages that have text lines lose a picture; on a 612 by 792 page, a picture larger
		// than 411,998 square units is dropped.
		if (page.Lines.Any()) blocks.RemoveAll(b => b is PictureBlock && b.Bounds.Width * b.Bounds.Height > page.Size.Width * page.Size.Height * 0.85);
		var extent = ExportStructure.Around(blocks.Select(b => b.Bounds));
		// Margins follow the ink, each clamped to at least 12; a page with no blocks gets 72 on
		// every side. The bottom margin is capped at 72, the others at a third of the page.
		var left = blocks.Count > 0 ? Math.Clamp(extent.X, 12, page.Size.Width / 3) : 72;
		var right = blocks.Count > 0 ? Math.Clamp(page.Size.Width - extent.Right - 6, 12, page.Size.Width / 3) : 72;
		var top = blocks.Count > 0 ? Math.Clamp(extent.Y - 2, 12, page.Size.Height / 3) : 72;
		var bottom = blocks.Count > 0 ? Math.Clamp(page.Size.Height - extent.Bottom - 24, 12, 72) : 72;
		// The measure between margins, used for indents and for scaling pictures and tables.
		var width = page.Size.Width - left - right;
		// Light ink gets the colour of the page behind it, where white paper would
		// hide it. The background is decoded only when a run actually asks, and
		// only once.
		RenderedPage? behind = null;
		string? Shaded(LayoutLine line, LayoutSpan span)
		{
			if (Light(span.Color) < 0.85) return null;
			behind ??= background();
			// The width ratio scales both axes into pixel space.
			var scale = (double)behind.Width / page.Size.Width;
			var x = Math.Clamp((int)(line.Bounds.Center.X * scale), 0, behind.Width - 1);
			var y = Math.Clamp((int)(line.Bounds.Center.Y * scale), 0, behind.Height - 1);
			// Pixels are four bytes each, read with blue first, so byte 2 is red.
			var i = (y * behind.Width + x) * 4;
			var under = new Rgba(behind.Pixels[i + 2], behind.Pixels[i + 1], behind.Pixels[i], 255);
			// A near-white background gives SurfaceT.White; any other gives the sampled colour as
			// hex.
			return Light(under) > 0.80 ? SurfaceT.White : Package.Hex(under);
		}
		// The bottom of the space taken so far, starting at the top margin.
		double above = top;
		var after = false;
		foreach (var block in blocks)
		{
			var (drawn, reserved) = Takes(block);
			// Gap between what is taken and this block's ink: with above at 100 and drawn at 130
			// the block gets 30 before it; overlap gives 0.
			var targetSpace = Math.Clamp(drawn - above, 0, 400);
			switch (block)
			{
				case ParagraphBlock paragraph: Paragraph(paragraph, page, left, width, targetSpace, Shaded); break;
				case PictureBlock picture: Picture(picture, left, width, targetSpace); break;
				case TableBlock table:
					// An empty line stops the cells abutting the text above or below.
					if (after || targetSpace > 2) Spacer(Math.Max(2, targetSpace));
					Table(table, left, width, Shaded);
					break;
			}
			// Remembered so a table is followed by a spacer before the next block or at page end.
			after = block is TableBlock;
			// Above 100, drawn 130, reserved 160 moves to 160; a block drawn at 90 moves it only
			// to 100 plus its own height.
			above = Math.Max(drawn, above) + (reserved - drawn);
		}
		if (after) Spacer(2);
		var landscape = page.Size.Width > page.Size.Height ? " w:orient=\"landscape\"" : "";
		// Header and footer distances are fixed; only size, orientation and margins follow the
		// page.
		_pending = (page, $"<w:sectPr><w:pgSz w:w=\"{Package.Twips(page.Size.Width)}\" w:h=\"{Package.Twips(page.Size.Height)}\"{landscape}/>" +
			$"<w:pgMar w:top=\"{Package.Twips(top)}\" w:right=\"{Package.Twips(right)}\" w:bottom=\"{Package.Twips(bottom)}\" w:left=\"{Package.Twips(left)}\" w:header=\"360\" w:footer=\"360\"/></w:sectPr>");
	}

	/// <summary>
	/// The interval a block's lines settle at, so a rebuilt block keeps the
	/// measure it came from.
	/// </summary>
	private static double Pitch(List<LayoutLine> lines)
	{
		// Needs at least one line. Baselines 100, 114 and 128 at size 12 give 14, inside the 13.44
		// to 26.4 range; a single line uses 1.18 times its size.
		var size = lines.Max(l => l.Size);
		return Math.Clamp(lines.Count > 1 ? (lines[^1].Baseline - lines[0].Baseline) / (lines.Count - 1) : size * 1.18, size * 1.12, size * 2.2);
	}

	/// <summary>
	/// The top of the drawn ink of a block and the bottom of the span it takes,
	/// so the space above is not spent inside the block.
	/// </summary>
	private static (double DrawnTop, double Bottom) Takes(Block block)
	{
		switch (block)
		{
			case ParagraphBlock paragraph:
			{
				var pitch = Pitch(paragraph.Lines);
				// Pitch 14, first baseline 100 and three lines give a top of 88.8 and a bottom of
				// 130.8.
				var top = paragraph.Lines[0].Baseline - pitch * 0.8;
				return (top, top + pitch * paragraph.Lines.Count);
			}
			case TableBlock table:
			{
				// Tables take the highest ascent in the first row and the lowest descent in the
				// last row.
				var first = table.Rows[0].SelectMany(c => c).ToList();
				var last = table.Rows[^1].SelectMany(c => c).ToList();
				return (first.Min(l => l.Baseline - l.Size * 0.93), last.Max(l => l.Baseline + l.Size * 0.25));
			}
			// Pictures and any other block use their bounds.
			default: return (block.Bounds.Y, block.Bounds.Bottom);
		}
	}

	/// <summary>
	/// Weighted luminance from 0 for black to 1 for white, using the well-known BT.601 weights.
	/// </summary>
	private static double Light(Rgba c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;

	/// <summary>An empty line of the given height.</summary>
	private void Spacer(double height)
		=> _body.Append($"<w:p><w:pPr><w:spacing w:line=\"{Package.Twips(Math.Clamp(height, 1, 200))}\" w:lineRule=\"exact\"/></w:pPr></w:p>");

	private void Paragraph(ParagraphBlock block, PageLayout page, double left, double width, double space, Func<LayoutLine, LayoutSpan, string?> shade)
	{
		var lines = block.Lines;
		// Wrapped lines flow as one text with joints mended per span; unwrapped lines get a plain
		// space run between them.
		var hanging = ExportStructure.IsWrapped(lines, block.Bounds, page.Size.Width);
		var pitch = Pitch(lines);
		// The left indent is never negative; the right gap may be.
		var indent = Math.Max(0, block.Bounds.X - left);
		var rightIndent = left + width - block.Bounds.Right;
		// One alignment for the whole paragraph: centered or flush right only
		// when every line agrees.
		var centered = Math.Abs(block.Bounds.Center.X - page.Size.Width / 2) < 6 && indent > 24 && lines.All(l => Math.Abs(l.Bounds.Center.X - block.Bounds.Center.X) < 6);
		var right = !centered && rightIndent < 8 && indent > width * 0.35 && lines.All(l => Math.Abs(l.Bounds.Right - block.Bounds.Right) < 4);
		// The default case keeps the left indent and, for wrapped text only, a right indent 8 less
		// than the gap.
		var frame = centered ? "<w:jc w:val=\"center\"/>" :
			right ? $"<w:ind w:right=\"{Package.Twips(Math.Max(0, rightIndent - 6))}\"/><w:jc w:val=\"right\"/>" :
			$"<w:ind w:left=\"{Package.Twips(indent)}\" w:right=\"{Package.Twips(hanging ? Math.Max(0, rightIndent - 8) : 0)}\"/>";
		// Exact line spacing keeps the measured pitch regardless of font metrics.
		_body.Append($"<w:p><w:pPr><w:spacing w:before=\"{Package.Twips(space)}\" w:line=\"{Package.Twips(pitch)}\" w:lineRule=\"exact\"/>{frame}</w:pPr>");
		for (var li = 0; li < lines.Count; li++)
		{
			var spans = lines[li].Spans;
			// Lines that were not wrapped are still parted by a space.
			if (li > 0 && !hanging) _body.Append("<w:r><w:t xml:space=\"preserve\"> </w:t></w:r>");
			for (var si = 0; si < spans.Count; si++)
			{
				var text = spans[si].Text;
				// Only the last span of every line but the last is joined to the next line.
				if (hanging && si == spans.Count - 1 && li < lines.Count - 1)
				{
					var next = lines[li + 1].Text;
					// A hyphen before a lowercase continuation is a break inside a
					// word; any other joint keeps a space.
					if (text.Length > 1 && text[^1] == '-' && char.IsLetter(text[^2]) && next.Length > 0 && char.IsLower(next[0])) text = text[..^1];
					else text += SurfaceT.Sp;
				}
				Run(spans[si], text, shade(lines[li], spans[si]));
			}
		}
		_body.Append("</w:p>");
	}

	private void Run(LayoutSpan span, string text, string? shade)
	{
		StringBuilder properties = new();
		var family = Package.Esc(span.Family);
		properties.Append($"<w:rFonts w:ascii=\"{family}\" w:hAnsi=\"{family}\" w:eastAsia=\"{family}\" w:cs=\"{family}\"/>");
		if (span.Bold) properties.Append("<w:b/>");
		if (span.Italic) properties.Append("<w:i/>");
		properties.Append($"<w:color w:val=\"{Package.Hex(span.Color)}\"/>");
		// Sizes are set in half points: 10.5 gives 21, never below 2.
		var halfPoints = Math.Max(2, (int)Math.Round(span.Size * 2));
		properties.Append($"<w:sz w:val=\"{halfPoints}\"/><w:szCs w:val=\"{halfPoints}\"/>");
		if (span.Link is not null) properties.Append("<w:u w:val=\"single\"/>");
		// The shade chosen for light ink is written as the run's background shading.
		if (shade is not null) properties.Append($"<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"{shade}\"/>");
		var run = $"<w:r><w:rPr>{properties}</w:rPr><w:t xml:space=\"preserve\">{Package.Esc(text)}</w:t></w:r>";
		// A link carries its own run and rendition; a nested run would be malformed.
		if (span.Link is not null)
			_body.Append($"<w:hyperlink r:id=\"{Relation(ExportStructure.Hyperlink, span.Link, true)}\">{run}</w:hyperlink>");
		else
			_body.Append(run);
	}

	private void Picture(PictureBlock picture, double left, double width, double space)
	{
		// The relation is keyed on the media name the package returns.
		var media = _package.AddMedia("word", picture.Image);
		var relation = Relation(ExportStructure.Image, "media/" + media);
		// A drawing wider than the frame is scaled down to fit it, keeping its
		// proportions.
		var w = picture.Bounds.Width;
		var h = picture.Bounds.Height;
		// A 600 by 300 picture in a 450 measure becomes 450 by 225.
		if (w > width) { h *= width / w; w = width; }
		// Keeps the scaled picture inside the measure.
		var indent = Math.Clamp(picture.Bounds.X - left, 0, Math.Max(0, width - w));
		// The same number serves both drawing property ids.
		var id = ++_drawings;
		_body.Append($"<w:p><w:pPr><w:spacing w:before=\"{Package.Twips(space)}\"/><w:ind w:left=\"{Package.Twips(indent)}\"/></w:pPr><w:r><w:drawing>" +
			$"<wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\"><wp:extent cx=\"{Package.Emu(w)}\" cy=\"{Package.Emu(h)}\"/><wp:docPr id=\"{id}\" name=\"Figure {id}\"/>" +
			$"<wp:cNvGraphicFramePr/><a:graphic><a:graphicData uri=\"{ExportStructure.Picture}\"><pic:pic><pic:nvPicPr><pic:cNvPr id=\"{id}\" name=\"Figure {id}\"/><pic:cNvPicPr/></pic:nvPicPr>" +
			$"<pic:blipFill><a:blip r:embed=\"{relation}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
			$"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{Package.Emu(w)}\" cy=\"{Package.Emu(h)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline>" +
			"</w:drawing></w:r></w:p>");
	}

	private void Table(TableBlock table, double left, double width, Func<LayoutLine, LayoutSpan, string?> shade)
	{
		var columns = table.Columns.Count;
		var widths = new double[columns];
		// Columns at 72 and 200, the last ending at 300, give widths 128 and 110.
		for (var c = 0; c < columns; c++) widths[c] = (c + 1 < columns ? table.Columns[c + 1].Left : table.Columns[c].Right + 10) - table.Columns[c].Left;
		// A table keeps its left indent and is scaled down when it runs past the
		// measure.
		var indent = Math.Max(0, table.Columns[0].Left - left);
		var span = widths.Sum();
		// Tables may pass the measure by up to 6 before all columns shrink in proportion.
		var room = width - indent + 6;
		if (span > room) for (var c = 0; c < columns; c++) widths[c] *= room / span;
		// Fixed layout makes the written column widths hold.
		_body.Append($"<w:tbl><w:tblPr><w:tblW w:type=\"dxa\" w:w=\"{Package.Twips(widths.Sum())}\"/><w:tblInd w:type=\"dxa\" w:w=\"{Package.Twips(indent)}\"/><w:tblLayout w:type=\"fixed\"/></w:tblPr><w:tblGrid>");
		foreach (var column in widths) _body.Append($"<w:gridCol w:w=\"{Package.Twips(column)}\"/>");
		_body.Append("</w:tblGrid>");
		for (var r = 0; r < table.Rows.Count; r++)
		{
			var cells = table.Rows[r];
			// Between the drawn edges of consecutive rows.
			var all = cells.SelectMany(c => c).ToList();
			// Row height is the distance between drawn tops of consecutive rows; the last row uses
			// its baseline spread plus 1.18 times its largest size.
			var pitch = r + 1 < table.Rows.Count ? table.Rows[r + 1].SelectMany(c => c).Min(l => l.Baseline - l.Size * 0.93) - all.Min(l => l.Baseline - l.Size * 0.93) : all.Max(l => l.Baseline) - all.Min(l => l.Baseline) + all.Max(l => l.Size) * 1.18;
			var ownPitch = cells.Where(c => c.Count > 1).Select(c => (c[^1].Baseline - c[0].Baseline) / (c.Count - 1)).ToArray();
			var fontSize = all.Max(l => l.Size);
			// Multi-line cells set the line pitch from their own spacing, between 1.05 and 2 times
			// the font; otherwise 1.12 to 1.18 times.
			var rowPitch = ownPitch.Length > 0 ? Math.Clamp(ownPitch.Average(), fontSize * 1.05, fontSize * 2) : Math.Clamp(pitch, fontSize * 1.12, fontSize * 1.18);
			// Rows never split across pages and grow beyond the height if content needs it.
			_body.Append($"<w:tr><w:trPr><w:cantSplit/><w:trHeight w:val=\"{Package.Twips(Math.Clamp(pitch, 6, 100))}\" w:hRule=\"atLeast\"/></w:trPr>");
			for (var c = 0; c < columns; c++)
			{
				_body.Append($"<w:tc><w:tcPr><w:tcW w:type=\"dxa\" w:w=\"{Package.Twips(widths[c])}\"/></w:tcPr>");
				// Each row is expected to hold one line list per column.
				var line = cells[c];
				// Text hugging the column's right edge is set flush right.
				var flushRight = line.Count > 0 && Math.Abs(line[0].Bounds.Right - table.Columns[c].Right) < 2 && line[0].Bounds.X - table.Columns[c].Left > 6;
				_body.Append($"<w:p><w:pPr><w:spacing w:line=\"{Package.Twips(rowPitch)}\" w:lineRule=\"exact\"/>");
				if (flushRight) _body.Append("<w:jc w:val=\"right\"/>");
				_body.Append("</w:pPr>");
				for (var li = 0; li < line.Count; li++)
				{
					// Lines within a cell are joined by a space.
					if (li > 0) Run(line[li].Spans[0], SurfaceT.Sp, null);
					foreach (var part in line[li].Spans) Run(part, part.Text, shade(line[li], part));
				}
				_body.Append("</w:p></w:tc>");
			}
			_body.Append("</w:tr>");
		}
		_body.Append("</w:tbl>");
	}

	public byte[] Finish()
	{
		// The last page's properties close the body, since no later page flushes them.
		_package.Add("word/document.xml", $"<w:document xmlns:w=\"{Package.Main}\" xmlns:a=\"{Package.Drawing}\" xmlns:r=\"{Package.Relation}\" xmlns:wp=\"{Package.Wordprocessing}\" xmlns:pic=\"{Package.Picture}\"><w:body>{_body}{_pending?.Properties}</w:body></w:document>");
		// Defaults apply when a run gives no font or size; 22 half points is 11 points.
		_package.Add("word/styles.xml", $"<w:styles xmlns:w=\"{Package.Main}\"><w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:ascii=\"Arial\" w:hAnsi=\"Arial\" w:eastAsia=\"Arial\" w:cs=\"Arial\"/><w:sz w:val=\"22\"/></w:rPr></w:rPrDefault></w:docDefaults></w:styles>");
		_package.Add("word/_rels/document.xml.rels", Package.Relationships(_rels));
		// The package root points at the main document part.
		_package.Add("_rels/.rels", Package.Relationships([("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "word/document.xml", false)]));
		// Image types are declared by extension, so media need one of these extensions to be
		// typed.
		_package.Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpg\" ContentType=\"image/jpeg\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Default Extension=\"bmp\" ContentType=\"image/bmp\"/><Default Extension=\"tiff\" ContentType=\"image/tiff\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/><Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/></Types>");
		return _package.Finish();
	}

	public void Dispose() => _package.Dispose();
}
