/*
 * Holds the editor's tool state. It maps drawing tools to the element kinds they create and back
 * again. It lazily builds a default ElementProps for each kind, and it keeps a pen colour for each
 * markup comment kind. DefaultFor creates and caches a kind's entry from Initial the first time
 * that kind is asked for, and SetDefault replaces the entry with a normalized copy. Font and
 * FontSize read and write through the Text default, so they share that cache with DefaultFor and
 * SetDefault.
 */
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>The active element tool: what a canvas drag creates and how. Tools mirror
/// the create-element kinds (redaction included), plus the click-only Stamp tool.</summary>
public sealed class ToolSettings
{
    public bool SubstituteFont;
    /// <summary>Whether a click on page text opens it for editing in place.</summary>
    public bool EditText = true;

    /// <summary>The create kind a tool places (null for none).</summary>
    public static ElementKind? KindOf(Tool tool) => tool switch
    {
        Tool.Rect => ElementKind.Rectangle,
        Tool.Ellipse => ElementKind.Ellipse,
        Tool.Line => ElementKind.Line,
        Tool.Arrow => ElementKind.Arrow,
        Tool.Pencil => ElementKind.Freehand,
        Tool.Stamp => ElementKind.Stamp,
        Tool.AddText => ElementKind.Text,
        Tool.Signature => ElementKind.Signature,
        Tool.Whiteout => ElementKind.Whiteout,
        Tool.AreaHighlight => ElementKind.Highlight,
        Tool.AddImage => ElementKind.Image,
        _ => null,
    };

    /// <summary>Reverse map for the selection toolbox: which tool button an element's kind
    /// lights up.</summary>
    public static Tool? ToolOf(ElementKind kind) => kind switch
    {
        ElementKind.Rectangle => Tool.Rect,
        ElementKind.Ellipse => Tool.Ellipse,
        ElementKind.Line => Tool.Line,
        ElementKind.Arrow => Tool.Arrow,
        ElementKind.Freehand => Tool.Pencil,
        ElementKind.Stamp => Tool.Stamp,
        ElementKind.Text => Tool.AddText,
        ElementKind.Signature => Tool.Signature,
        ElementKind.Whiteout => Tool.Whiteout,
        ElementKind.Highlight => Tool.AreaHighlight,
        ElementKind.Image => Tool.AddImage,
        _ => null,
    };

    /// <summary>
    /// Filled on demand: a kind has an entry only after DefaultFor or SetDefault has touched it.
    /// </summary>
    private readonly Dictionary<ElementKind, ElementProps> _defaults = new();

    public ElementProps DefaultFor(ElementKind kind) =>
        _defaults.TryGetValue(kind, out var p) ? p : _defaults[kind] = Initial(kind);
    public void SetDefault(ElementKind kind, ElementProps props) =>
        _defaults[kind] = props.Normalized() with { Kind = kind, Set = null };

    /// <summary>Pen colors by comment kind — what the markup toolbox's colour swatches drive;
    /// each markup tool places a comment of its kind using its colour. Highlight and Note
    /// default to yellow; the rest to red.</summary>
    private readonly Dictionary<CommentKind, Rgba> _markup = new()
    {
        [CommentKind.Highlight] = Rgba.Yellow, [CommentKind.Underline] = Rgba.Red,
        [CommentKind.Strikeout] = Rgba.Red, [CommentKind.Note] = Rgba.Yellow,
    };
    /// <summary>
    /// Kinds missing from the table fall back to yellow.
    /// </summary>
    public Rgba MarkupColor(CommentKind kind) => _markup.TryGetValue(kind, out var c) ? c : Rgba.Yellow;
    /// <summary>
    /// Alpha is forced to 255 before storing, so markup pen colours are always stored fully opaque.
    /// </summary>
    public void SetMarkupColor(CommentKind kind, Rgba color) { color.A = 255; _markup[kind] = color; }

    /// <summary>Regions placed by the ribbon's Redactions tab draw black — no picker there.</summary>
    public Rgba RedactionFill = Rgba.Black;
    /// <summary>Legacy convenience for Text / Stamp defaults (kept for callers/tests).</summary>
    public string Font
    {
        get => DefaultFor(ElementKind.Text).Font;
        // Reads the current Text default and rewrites it with only Font changed; if Text was never
        // read, Initial supplies the other values first.
        set => SetDefault(ElementKind.Text, DefaultFor(ElementKind.Text) with { Font = value });
    }
    public float FontSize
    {
        get => DefaultFor(ElementKind.Text).Size;
        set => SetDefault(ElementKind.Text, DefaultFor(ElementKind.Text) with { Size = value });
    }
    /// <summary>OS user name.</summary>
    public string Author = Environment.UserName;

    /// <summary>What a fresh element of each kind looks like.</summary>
    private static ElementProps Initial(ElementKind kind) => kind switch
    {
        ElementKind.Stamp => new ElementProps { Kind = kind, Text = "CONFIDENTIAL", Font = StandardFont.Helvetica,
            Size = 20, Color = Rgba.Red, Border = Rgba.Red, StrokeWidth = 2,
            Fill = Rgba.Red.WithAlpha(0.08), Corner = 4, Padding = 9, Align = HAlign.Center },
        ElementKind.Text => new ElementProps { Kind = kind, Font = StandardFont.Helvetica, Size = 14,
            Color = Rgba.Black, Padding = 3 },
        ElementKind.Signature => new ElementProps { Kind = kind, Text = "Sample Name",
            Font = StandardFont.TimesItalic, Size = 30, Color = new Rgba(20, 40, 120, 255), Align = HAlign.Center,
            Padding = 3 },
        ElementKind.Rectangle or ElementKind.Ellipse => new ElementProps { Kind = kind, Color = Rgba.Red, StrokeWidth = 2 },
        ElementKind.Line => new ElementProps { Kind = kind, Color = Rgba.Red, StrokeWidth = 2 },
        ElementKind.Arrow => new ElementProps { Kind = kind, Color = Rgba.Red, StrokeWidth = 2,
            Arrow = ArrowEnds.End },
        ElementKind.Freehand => new ElementProps { Kind = kind, Color = Rgba.Red, StrokeWidth = 2 },
        ElementKind.Whiteout => new ElementProps { Kind = kind, Color = Rgba.White },
        ElementKind.Highlight => new ElementProps { Kind = kind, Color = Rgba.Yellow, Opacity = 0.45 },
        ElementKind.Image => new ElementProps { Kind = kind },
        ElementKind.Watermark => new ElementProps { Kind = kind, Text = "CONFIDENTIAL",
            Font = StandardFont.Helvetica, Size = 64, Color = Rgba.Red, Opacity = 0.2, Rotation = -45,
            Align = HAlign.Center },
        ElementKind.HeaderFooter => new ElementProps { Kind = kind, Text = "{n} / {pages}",
            Font = StandardFont.Helvetica, Size = 10, Color = Rgba.Black,
            Position = StampPosition.BottomCenter, Margin = 28 },
        _ => new ElementProps { Kind = ElementKind.Bates, Prefix = "BATES-", Start = 1, Digits = 6,
            Font = StandardFont.Helvetica, Size = 9, Color = Rgba.Black,
            Position = StampPosition.BottomRight, Margin = 28 },
    };
}
