/*
 * Builds one standalone HTML document page by page. Each AddPage call encodes the page's rendering
 * as an inline image, places a paragraph for each upright line over it, and adds hotspots for
 * leftover links, appending all of this to a shared buffer. Finish must come last: it wraps
 * everything collected so far in the document head and stylesheet and returns UTF-8 bytes.
 */
namespace WindowsPdf.Core.Export;

/// <summary>
/// HTML with one <c>div</c> per page, sized to the source page and carrying that page's
/// own rendering behind it. Each line is a paragraph laid out at exactly where it sits,
/// at the size it appears, with the source's font name ahead of a generic font stack.
/// On a page whose text is only a hidden layer over its image, the lines are written
/// but not displayed: the picture already has the words.
/// The page image is embedded as WebP or PNG.
/// </summary>
internal sealed class HtmlWriter
{
    string _title;
    /// <summary>
    /// Holds page markup in the order AddPage was called; Finish reads it but never clears it.
    /// </summary>
    private readonly System.Text.StringBuilder _pages;

    public HtmlWriter(string title)
    {
        _title = title;
        _pages = new System.Text.StringBuilder();
    }

    public void AddPage(PageLayout page, RenderedPage background)
    {
        var (data, ext) = Package.Encode(background);
        // The page keeps the inherited font-size, so em units in the stylesheet stay text-sized.
        // data-page is one-based, from page.Page.
        _pages.Append($"""
        <div class="page" style="width:{Package.N(page.Size.Width)}pt;height:{Package.N(page.Size.Height)}pt;" data-page="{page.Page + 1}">
        """);
        // Encode's second value picks the MIME type: "webp" gives image/webp and anything else
        // image/png. The bytes go inline as base64.
        _pages.Append($"""
        <img src="data:{(ext == "webp" ? "image/webp" : "image/png")};base64,{Convert.ToBase64String(data)}" alt="" style="width:{Package.N(page.Size.Width)}pt;height:{Package.N(page.Size.Height)}pt;"/>
        <div class="copy">
        """);
        // An empty display value leaves display to the stylesheet, while "none" keeps the line in
        // the markup but hides it.
        string placement = page.HiddenTextOnly ? "none" : "";
        foreach (var line in page.Lines.Where(l => l.Upright).OrderBy(l => l.Baseline).ThenBy(l => l.Bounds.X))
        {
            // The paragraph's top is set at the baseline. The stylesheet's translateY and scaleY,
            // with a bottom-left origin, then move the text relative to that point.
            _pages.Append($"""
            <p style="left:{Package.N(line.Bounds.X)}pt;top:{Package.N(line.Baseline)}pt;width:{Package.N(line.Bounds.Width)}pt;display:{placement}">
            """);
            foreach (var s in line.Spans)
            {
                // Families containing Package.MonoHint get MonoStack. Otherwise "Times" in any
                // case, or a case-sensitive "Serif" without "Sans", picks serif; since && binds
                // tighter than ||, "TimesSans" is still serif.
                string stack = s.Family.Contains(Package.MonoHint, StringComparison.OrdinalIgnoreCase)
                    ? Package.MonoStack
                    : s.Family.Contains("Times", StringComparison.OrdinalIgnoreCase)
                      || s.Family.Contains("Serif", StringComparison.Ordinal) && !s.Family.Contains("Sans", StringComparison.Ordinal)
                        ? Package.SerifStack : Package.SansStack;
                // Only letters, digits, spaces and hyphens of the family name are kept before
                // Package.Esc.
                string style = $"font-family:'{Package.Esc(new string(s.Family.Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-').ToArray()))}',{stack};"
                             + $"font-size:{Package.N(s.Size)}pt;color:#{Package.Hex(s.Color)};"
                             + (s.Bold ? "font-weight:bold;" : "")
                             + (s.Italic ? "font-style:italic;" : "");
                string inner = $"""<span style="{style}">{Package.Esc(s.Text)}</span>""";
                // A span whose link passes Safe is wrapped in an anchor; any other span is written
                // as plain text.
                _pages.Append(Safe(s.Link) is { } t ? $"""<a href="{Package.Esc(t)}">{inner}</a>""" : inner);
            }
            _pages.Append("</p>\n");
        }
        // Links whose Uri exactly equals some span's Link were written inline above. The rest
        // become empty absolutely placed anchors over their bounds.
        foreach (var link in page.Links.Where(l => !page.Lines.Any(line => line.Spans.Any(s => s.Link == l.Uri))))
        {
            string? t = Safe(link.Uri);
            if (t != null)
                _pages.Append($"""
                <a href="{Package.Esc(t)}" class="hotspot" aria-label="" style="left:{Package.N(link.Bounds.X)}pt;top:{Package.N(link.Bounds.Y)}pt;width:{Package.N(link.Bounds.Width)}pt;height:{Package.N(link.Bounds.Height)}pt;"></a>

                """);
        }
        // Closes the copy layer and then the page box.
        _pages.Append("</div>\n</div>\n");
    }

    /// <summary>Only web and mail targets are linked.</summary>
    static string? Safe(string? uri) =>
        uri != null && Uri.TryCreate(uri, UriKind.Absolute, out var u)
            && (u.Scheme is "http" or "https" or "mailto")
            ? uri : null;

    /// <summary>
    /// The three-dollar raw string lets the CSS braces stand literally, while the {{{ }}} holes
    /// insert the title, the sans stack and all page markup.
    /// </summary>
    public byte[] Finish() => System.Text.Encoding.UTF8.GetBytes($$$"""
        <!doctype html><meta charset="utf-8"><title>{{{Package.Esc(_title)}}}</title>
        <style>
        body{margin:0;background:#888;color:#222;font-family:{{{Package.SansStack}}};}
        .page{position:relative;margin:2em auto;box-shadow:0 2px 8px rgba(0,0,0,.5);overflow:hidden;}
        .page>img{position:absolute;inset:0;width:100%;height:100%;}
        .page p{position:absolute;margin:0;padding:0;white-space:pre;transform:scaleY(1.08) translateY(-.45em);transform-origin:left bottom;line-height:1;}
        a.hotspot{position:absolute;display:block;}
        @media print{body{background:#fff;margin:0;padding:0;}.page{margin:0;box-shadow:none;break-after:page;}}
        @page{size:auto;margin:0;}
        </style>
        {{{_pages}}}
        """);
}
