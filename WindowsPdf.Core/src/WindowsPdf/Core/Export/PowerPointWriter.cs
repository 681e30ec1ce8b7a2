/*
 * Turns laid-out pages into the parts of a PresentationML package, one slide per AddPage call.
 * Each slide carries the page's text-free rendering as a picture filling the slide, and one text
 * box per upright line, placed where the line sits, with its spans as runs. The first page sets
 * the slide size; a later page of another size is scaled to fit it. On a page whose text is only
 * a hidden layer over its image, the runs have no fill: the picture already shows the words.
 * Finish must follow the last AddPage: it writes the presentation, master, layout, theme,
 * relationships and content types into the package and returns its bytes.
 */
using System.Text;

namespace WindowsPdf.Core.Export;

/// <summary>Write pages out as PowerPoint slides: the page's picture with its text on top.</summary>
internal sealed class PowerPointWriter : IDisposable
{
	private const string Presentation = "http://schemas.openxmlformats.org/presentationml/2006/main";
	private const string Types = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
	private readonly Package _package = new();
	private SizeD? _size;
	private int _slides;

	private static string Root(string name, string body, string attributes = "") =>
		$"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<p:{name} xmlns:a=\"{Package.Drawing}\" xmlns:r=\"{Package.Relation}\" xmlns:p=\"{Presentation}\"{attributes}>{body}</p:{name}>";

	/// <summary>The empty group every shape tree starts with.</summary>
	private const string Group = "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";

	public void AddPage(PageLayout page, RenderedPage background)
	{
		var size = _size ??= page.Size;
		// A 612 by 792 page on a 792 by 612 slide is drawn at 612/792 of its size.
		var k = Math.Min(size.Width / page.Size.Width, size.Height / page.Size.Height);
		var media = _package.AddMedia("ppt", background);
		var tree = new StringBuilder(Group);
		tree.Append($"<p:pic><p:nvPicPr><p:cNvPr id=\"2\" name=\"Page\"/><p:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></p:cNvPicPr><p:nvPr/></p:nvPicPr>" +
			"<p:blipFill><a:blip r:embed=\"rId2\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill>" +
			$"<p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{Package.Emu(page.Size.Width * k)}\" cy=\"{Package.Emu(page.Size.Height * k)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>");
		var id = 2;
		foreach (var line in page.Lines.Where(l => l.Upright).OrderBy(l => l.Baseline).ThenBy(l => l.Bounds.X))
		{
			id++;
			tree.Append($"<p:sp><p:nvSpPr><p:cNvPr id=\"{id}\" name=\"Text {id}\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr>" +
				$"<p:spPr><a:xfrm><a:off x=\"{Package.Emu(line.Bounds.X * k)}\" y=\"{Package.Emu(line.Bounds.Y * k)}\"/><a:ext cx=\"{Package.Emu(line.Bounds.Width * k)}\" cy=\"{Package.Emu(line.Bounds.Height * k)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom><a:noFill/></p:spPr>" +
				"<p:txBody><a:bodyPr wrap=\"none\" lIns=\"0\" tIns=\"0\" rIns=\"0\" bIns=\"0\" anchor=\"b\"/><a:lstStyle/><a:p>");
			foreach (var s in line.Spans)
			{
				// Sizes are in hundredths of a point, between 1 and 4000 points.
				var fill = page.HiddenTextOnly ? "<a:noFill/>" : $"<a:solidFill><a:srgbClr val=\"{Package.Hex(s.Color)}\"/></a:solidFill>";
				tree.Append($"<a:r><a:rPr lang=\"en-US\" sz=\"{Math.Clamp((int)Math.Round(s.Size * k * 100), 100, 400000)}\" b=\"{(s.Bold ? 1 : 0)}\" i=\"{(s.Italic ? 1 : 0)}\">{fill}" +
					$"<a:latin typeface=\"{Package.Esc(s.Family)}\"/><a:cs typeface=\"{Package.Esc(s.Family)}\"/></a:rPr><a:t>{Package.Esc(s.Text)}</a:t></a:r>");
			}
			tree.Append("</a:p></p:txBody></p:sp>");
		}
		_slides++;
		_package.Add($"ppt/slides/slide{_slides}.xml", Root("sld", $"<p:cSld><p:spTree>{tree}</p:spTree></p:cSld>"));
		_package.Add($"ppt/slides/_rels/slide{_slides}.xml.rels", Package.Relationships([
			("rId1", Types + "slideLayout", "../slideLayouts/slideLayout1.xml", false),
			("rId2", Types + "image", "../media/" + media, false)]));
	}

	public byte[] Finish()
	{
		var size = _size ?? new SizeD(720, 540);
		_package.Add("ppt/presentation.xml", Root("presentation",
			"<p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>" +
			$"<p:sldIdLst>{string.Concat(Enumerable.Range(0, _slides).Select(i => $"<p:sldId id=\"{256 + i}\" r:id=\"rId{i + 3}\"/>"))}</p:sldIdLst>" +
			$"<p:sldSz cx=\"{Package.Emu(size.Width)}\" cy=\"{Package.Emu(size.Height)}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/>"));
		_package.Add("ppt/_rels/presentation.xml.rels", Package.Relationships(
			new[] { ("rId1", Types + "slideMaster", "slideMasters/slideMaster1.xml", false), ("rId2", Types + "theme", "theme/theme1.xml", false) }
			.Concat(Enumerable.Range(1, _slides).Select(i => ($"rId{i + 2}", Types + "slide", $"slides/slide{i}.xml", false)))));
		_package.Add("ppt/slideMasters/slideMaster1.xml", Root("sldMaster",
			$"<p:cSld><p:spTree>{Group}</p:spTree></p:cSld>" +
			"<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>" +
			"<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst>"));
		_package.Add("ppt/slideMasters/_rels/slideMaster1.xml.rels", Package.Relationships([
			("rId1", Types + "slideLayout", "../slideLayouts/slideLayout1.xml", false),
			("rId2", Types + "theme", "../theme/theme1.xml", false)]));
		_package.Add("ppt/slideLayouts/slideLayout1.xml", Root("sldLayout",
			$"<p:cSld name=\"Blank\"><p:spTree>{Group}</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr>", " type=\"blank\" preserve=\"1\""));
		_package.Add("ppt/slideLayouts/_rels/slideLayout1.xml.rels", Package.Relationships([
			("rId1", Types + "slideMaster", "../slideMasters/slideMaster1.xml", false)]));
		_package.Add("ppt/theme/theme1.xml", Theme());
		_package.Add("_rels/.rels", Package.Relationships([("rId1", Types + "officeDocument", "ppt/presentation.xml", false)]));
		_package.Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
			"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/>" +
			"<Override PartName=\"/ppt/presentation.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml\"/>" +
			"<Override PartName=\"/ppt/slideMasters/slideMaster1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slideMaster+xml\"/>" +
			"<Override PartName=\"/ppt/slideLayouts/slideLayout1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slideLayout+xml\"/>" +
			"<Override PartName=\"/ppt/theme/theme1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.theme+xml\"/>" +
			string.Concat(Enumerable.Range(1, _slides).Select(i => $"<Override PartName=\"/ppt/slides/slide{i}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.presentationml.slide+xml\"/>")) + "</Types>");
		return _package.Finish();
	}

	/// <summary>The plainest theme a master may name: black on white, Arial, plain fills and lines.</summary>
	private static string Theme()
	{
		var colours = string.Concat(new[] { ("dk1", "000000"), ("lt1", "FFFFFF"), ("dk2", "1F497D"), ("lt2", "EEECE1"), ("accent1", "4F81BD"), ("accent2", "C0504D"),
			("accent3", "9BBB59"), ("accent4", "8064A2"), ("accent5", "4BACC6"), ("accent6", "F79646"), ("hlink", "0000FF"), ("folHlink", "800080") }
			.Select(c => $"<a:{c.Item1}><a:srgbClr val=\"{c.Item2}\"/></a:{c.Item1}>"));
		const string font = "<a:latin typeface=\"Arial\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
		const string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
		var three = (string s) => s + s + s;
		return $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<a:theme xmlns:a=\"{Package.Drawing}\" name=\"Office\"><a:themeElements>" +
			$"<a:clrScheme name=\"Office\">{colours}</a:clrScheme>" +
			$"<a:fontScheme name=\"Office\"><a:majorFont>{font}</a:majorFont><a:minorFont>{font}</a:minorFont></a:fontScheme>" +
			$"<a:fmtScheme name=\"Office\"><a:fillStyleLst>{three(fill)}</a:fillStyleLst><a:lnStyleLst>{three($"<a:ln w=\"9525\">{fill}</a:ln>")}</a:lnStyleLst>" +
			$"<a:effectStyleLst>{three("<a:effectStyle><a:effectLst/></a:effectStyle>")}</a:effectStyleLst><a:bgFillStyleLst>{three(fill)}</a:bgFillStyleLst></a:fmtScheme>" +
			"</a:themeElements></a:theme>";
	}

	public void Dispose() => _package.Dispose();
}
