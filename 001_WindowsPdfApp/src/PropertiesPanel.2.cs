/*
 * Fills the properties panel for one item, whether a placed element or a tool's pending new one,
 * from the ISource it is given. BuildItem sets the title and prompt, then adds the rows for the
 * element kind. Each row pairs a getter that reads ElementProps with a setter that returns an
 * edited copy through a record `with` expression. Most setters turn the default choice back into
 * null, so a value left at its default stays unset in the props rather than being stored. After
 * the kind's rows, placed items also get placement rows and the item buttons.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>
/// The right-hand properties panel (inspector). One schema-driven panel that serves both a selected
/// element and, when nothing is selected, the selected tool.
/// </summary>
internal sealed partial class PropertiesPanel : Border
{
    /// <summary>
    /// Rebuilds the panel for an item: the title, then the rows for its kind, then placement and the
    /// item buttons for an element that has already been placed.
    /// </summary>
    private void BuildItem(ISource src, ElementKind kind)
    {
        // The source is stored in _source before any row is added. The props snapshot p read here
        // is the one used by the title and by the placement and button checks after the switch.
        _source = src;
        bool isNew = src.IsNew;
        ElementProps p = src.Props;
        // A new item's title is the new-item prefix followed by the kind name in lower case, while
        // a placed one shows the kind name alone. The prompt has three cases: the new-item hint,
        // the terminal prompt when the props are of a set kind, and the object prompt otherwise.
        Title(isNew ? Strings.Property_New + KindName(kind).ToLowerInvariant() : KindName(kind),
            isNew ? Strings.Property_NewHint : p.IsSetKind ? Strings.Property_PromptTerminal : Strings.Property_PromptObject);

        // Each case adds its rows in display order, so moving a call moves the row in the panel.
        // Kinds not listed here fall to the default case, which is laid out as free text.
        switch (kind)
        {
            case ElementKind.Text:
                // A new text starts empty; a placed one shows its own text.
                if (isNew)
                    TextRow(Strings.Prop_Text,
                        _ => string.Empty, (q, s) => q with { Text = s == null ? null : TextCommit(s) }, 2, Strings.Blank, false, false);
                else TextRow(Strings.Prop_Text,
                    q => q.Text ?? string.Empty, (q, s) => q with { Text = TextCommit(s) }, 2, Strings.Blank, false, false);
                // The ten styles map to indices 0 to 9. Index 0, the first style, is stored as
                // null, and a null Style reads back as 0, so choosing the first entry clears the
                // field.
                ChoiceRow(Strings.Prop_HandwritingStyle,
                    new[] {
                        Strings.Prop_HandStyle_Brief, Strings.Prop_HandStyle_Youthful, Strings.Prop_HandStyle_Formal,
                        Strings.Prop_HandStyle_Cramped, Strings.Prop_HandStyle_Slanted, Strings.Prop_HandStyle_Casual,
                        Strings.Prop_HandStyle_Heavy, Strings.Prop_HandStyle_Neat, Strings.Prop_HandStyle_Print,
                        Strings.Prop_HandStyle_Jitter },
                    q => q.Style ?? 0, (q, i) => q with { Style = i == 0 ? null : i });
                // The sample is stored exactly as typed, with no trimming, no commit step and no
                // null mapping, unlike the main text row above.
                TextRow(Strings.Prop_HandwritingSample, q => q.HandSample ?? string.Empty,
                    (q, s) => q with { HandSample = s }, 1, "name to mimic", false, false);
                // The two async actions are started and their tasks discarded, so the click
                // returns at once and any later result or exception is not observed here. Results
                // runs synchronously.
                ButtonRow(("Calibrate my hand", () => _ = CalibrateMyHandAsync()),
                          ("Results", ShowHandResults),
                          ("Manage", () => _ = ManageMyAlphabetAsync()));
                Section(Strings.Prop_Font);
                FontRows();
                // Colour rows show only red, green and blue, and writing back always sets alpha to
                // 255. Editing an item whose stored alpha is lower therefore makes it opaque, and
                // clearing the colour stores null.
                ColourRow(Strings.Prop_Colour,
                    q => q.Colour is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Colour = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                // Left is index 0 and is stored as null, so a left-aligned item carries no Align
                // value; centre and right store 1 and 2.
                SegmentRow(Strings.Prop_Alignment, new[] { (Strings.Prop_AlignLeft, 0), (Strings.Prop_AlignCentre, 1), (Strings.Prop_AlignRight, 2) },
                    q => q.Align ?? 0, (q, i) => q with { Align = i == 0 ? null : i });
                Section(Strings.Prop_Background);
                ColourRow(Strings.Prop_Colour,
                    q => q.Background is { } bg ? new Rgba(bg.R, bg.G, bg.B) : null,
                    (q, c) => q with { Background = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: true);
                // Padding runs from 0.5 to 12 points in half-point steps. Choosing exactly
                // Defaults.TextPadding stores null, and null reads back as that default, so the
                // slider shows both the same way.
                SliderRow(Strings.Prop_Padding, 0.5, 12, 0.5, Strings.Unit_Points,
                    q => q.Padding ?? Defaults.TextPadding, (q, v) => q with { Padding = v == Defaults.TextPadding ? null : v },
                    hint: Strings.Hint_Padding);
                SegmentRow(Strings.Prop_Bullet, new[] { (Strings.Prop_BulletNone, 0), (Strings.Prop_BulletDot, 1), (Strings.Prop_BulletNumbered, 2) },
                    q => q.List ?? 0, (q, i) => q with { List = i == 0 ? null : i });
                ColourRow(Strings.Prop_LineColour,
                    q => q.Stroke is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Stroke = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: true);
                // For text, LineWidth is a percentage from 5 to 100, with 100 as the unset value.
                // The line and shape kinds use the same field in points, with Defaults.ShapeStroke
                // as their unset value.
                SliderRow(Strings.Prop_LineThickness, 5, 100, 5, Strings.Unit_Percent,
                    q => q.LineWidth ?? 100, (q, v) => q with { LineWidth = v == 100 ? null : v }, hint: Strings.Hint_LineThickness);
                // Rounded is passed here as the setter itself. The hanging-indent row below
                // instead maps zero or less to null and passes any other value through a
                // one-argument Rounded, so a slider at 0 gives HangIndent null.
                SliderRow(Strings.Prop_Rounding, 0, 40, 1, Strings.Unit_Points,
                    q => q.CornerRadius ?? 0, Rounded, Strings.Hint_Rounding);
                SliderRow(Strings.Prop_IndentWrapped, 0, 40, 1, Strings.Unit_Points,
                    q => q.HangIndent ?? 0, (q, v) => q with { HangIndent = v <= 0 ? null : Rounded(v) }, Strings.Hint_IndentWrapped);
                OpacityAndTurn();
                break;
            case ElementKind.Note:
                // A new note gets no text row, and a placed one gets a four-line text box.
                if (!isNew)
                    TextRow(Strings.Prop_Text,
                        q => q.Text ?? string.Empty, (q, s) => q with { Text = TextCommit(s) }, 4, Strings.Blank, false, false);
                Section(Strings.Prop_Font);
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Colour is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Colour = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                SegmentRow(Strings.Prop_Alignment, new[] { (Strings.Prop_AlignLeft, 0), (Strings.Prop_AlignCentre, 1), (Strings.Prop_AlignRight, 2) },
                    q => q.Align ?? 0, (q, i) => q with { Align = i == 0 ? null : i });
                // Line height runs from 0.8 to 3.0 times in steps of 0.1. This setter has no null
                // mapping, so a committed 1.5 is stored as 1.5 even though an unset value also
                // reads as 1.5, unlike the padding row.
                SliderRow(Strings.Prop_LineHeight, 0.8, 3.0, 0.1, Strings.Unit_Times,
                    q => q.LineSpacing ?? 1.5, (q, v) => q with { LineSpacing = v }, hint: Strings.Hint_LineHeight);
                Section(Strings.Prop_Background);
                // The note's background section puts the line colour before the fill colour, the
                // reverse of the text layout.
                ColourRow(Strings.Prop_LineColour,
                    q => q.Stroke is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Stroke = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: true);
                ColourRow(Strings.Prop_Colour,
                    q => q.Background is { } bg ? new Rgba(bg.R, bg.G, bg.B) : null,
                    (q, c) => q with { Background = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: true);
                SliderRow(Strings.Prop_Padding, 0.5, 12, 0.5, Strings.Unit_Points,
                    q => q.Padding ?? Defaults.TextPadding, (q, v) => q with { Padding = v == Defaults.TextPadding ? null : v },
                    hint: Strings.Hint_Padding);
                SliderRow(Strings.Prop_Rounding, 0, 40, 1, Strings.Unit_Points,
                    q => q.CornerRadius ?? 0, Rounded, Strings.Hint_Rounding);
                SliderRow(Strings.Prop_IndentWrapped, 0, 40, 1, Strings.Unit_Points,
                    q => q.HangIndent ?? 0, (q, v) => q with { HangIndent = v <= 0 ? null : Rounded(v) }, Strings.Hint_IndentWrapped);
                OpacityAndTurn();
                break;
            case ElementKind.Symbol:
                // For a symbol, the name row edits Glyph. A null from the row clears Glyph, and
                // any other string passes through GlyphCommit.
                TextRow(Strings.Prop_Name,
                    q => q.Glyph ?? string.Empty, (q, s) => q with { Glyph = s == null ? null : GlyphCommit(s) }, 1, Strings.Blank, false, false);
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Colour is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Colour = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                OpacityAndTurn();
                break;
            case ElementKind.Highlighter:
            case ElementKind.Pen:
                ColourRow(Strings.Prop_Colour,
                    q => q.Colour is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Colour = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                // Width can go down to 0 points here, and a value equal to Defaults.PenWidth is
                // stored as null.
                SliderRow(Strings.Prop_Width, 0, 24, 0.5, Strings.Unit_Points,
                    q => q.Width ?? Defaults.PenWidth,
                    (q, v) => q with { Width = v == Defaults.PenWidth ? null : v },
                    hint: Strings.Hint_Width);
                SegmentRow(Strings.Prop_Smoothing, new[] { (Strings.Prop_LineAsDrawn, 0), (Strings.Prop_LineSmooth, 1), (Strings.Prop_LineStraighten, 2) },
                    q => q.Smoothing ?? 0, (q, i) => q with { Smoothing = i == 0 ? null : i });
                ColourRow(Strings.Prop_LineColour,
                    q => q.Stroke is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Stroke = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: true);
                // Only the highlighter gets a rounding row. It runs from 0 to 100 points and
                // stores 0 as null through its own lambda rather than through Rounded.
                if (kind == ElementKind.Highlighter)
                    SliderRow(Strings.Prop_Rounding, 0, 100, 1, Strings.Unit_Points,
                        q => q.CornerRadius ?? 0, (q, v) => q with { CornerRadius = v == 0 ? null : v }, Strings.Hint_Rounding);
                OpacityAndTurn();
                break;
            case ElementKind.Line:
            case ElementKind.Arrow:
                // For lines and arrows, the main colour row edits Stroke, not Colour.
                ColourRow(Strings.Prop_Colour,
                    q => q.Stroke is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Stroke = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                SliderRow(Strings.Prop_LineThickness, 0.5, 24, 0.5, Strings.Unit_Points,
                    q => q.LineWidth ?? Defaults.ShapeStroke, (q, v) => q with { LineWidth = v == Defaults.ShapeStroke ? null : v }, hint: Strings.Hint_LineThickness);
                SegmentRow(Strings.Prop_LineStyle, new[] { (Strings.Prop_Solid, 0), (Strings.Prop_Dashed, 1), (Strings.Prop_Dotted, 2) },
                    q => q.Dash ?? 0, (q, i) => q with { Dash = i == 0 ? null : i });
                // The ends choice is an index: 0 none, 1 start, 2 finish and 3 both. Index 0 is
                // stored as null.
                SegmentRow(Strings.Prop_LineEnds, new[] { (Strings.Prop_EndsNone, 0), (Strings.Prop_EndsStart, 1), (Strings.Prop_EndsFinish, 2), (Strings.Prop_EndsBoth, 3) },
                    q => q.Ends ?? 0, (q, i) => q with { Ends = i == 0 ? null : i });
                OpacityAndTurn();
                break;
            // A rectangle gets the same stroke colour, thickness and style rows as a line, but no
            // ends row.
            case ElementKind.Rectangle:
                ColourRow(Strings.Prop_Colour,
                    q => q.Stroke is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Stroke = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                SliderRow(Strings.Prop_LineThickness, 0.5, 24, 0.5, Strings.Unit_Points,
                    q => q.LineWidth ?? Defaults.ShapeStroke, (q, v) => q with { LineWidth = v == Defaults.ShapeStroke ? null : v }, hint: Strings.Hint_LineThickness);
                SegmentRow(Strings.Prop_LineStyle, new[] { (Strings.Prop_Solid, 0), (Strings.Prop_Dashed, 1), (Strings.Prop_Dotted, 2) },
                    q => q.Dash ?? 0, (q, i) => q with { Dash = i == 0 ? null : i });
                OpacityAndTurn();
                break;
            // An ellipse offers only its stroke colour, besides opacity and turn.
            case ElementKind.Ellipse:
                ColourRow(Strings.Prop_Colour,
                    q => q.Stroke is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Stroke = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                OpacityAndTurn();
                break;
            case ElementKind.Stamp:
                ColourRow(Strings.Prop_Colour,
                    q => q.Colour is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Colour = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                OpacityAndTurn();
                break;
            case ElementKind.Placeholder:
                // The stamp kind is an index from 0 to 3, and the first choice, 0, is stored as
                // null.
                SegmentRow(Strings.Prop_StampKind, new[] { (Strings.Prop_StampYou, 0), (Strings.Prop_StampDate, 1), (Strings.Prop_StampYourName, 2), (Strings.Prop_StampCustomText, 3) },
                    q => q.StampKind ?? 0, (q, i) => q with { StampKind = i == 0 ? null : i });
                OpacityAndTurn();
                break;
            case ElementKind.Field:
                TextRow(Strings.Prop_Text,
                    q => q.Text ?? string.Empty, (q, s) => q with { Text = TextCommit(s) }, 2, Strings.Blank, false, false);
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Colour is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Colour = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                OpacityAndTurn();
                // A field calls SetPlace with true after its rows, while form objects and free
                // text call it with false.
                SetPlace(true);
                break;
            case ElementKind.FormObject:
                TextRow(Strings.Prop_Text,
                    q => q.Text ?? string.Empty, (q, s) => q with { Text = TextCommit(s) }, 2, Strings.Hint_Text, false, false);
                // SetPosition comes right after the text row, so the position rows sit above the
                // font rows.
                SetPosition();
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Colour is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Colour = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                // Text rotation is a percentage from 5 to 100 in steps of 5, and 100 is stored as
                // null. For example, a slider set to 50 stores 50.
                SliderRow(Strings.Prop_TextRotation, 5, 100, 5, Strings.Unit_Percent,
                    q => q.TextRotation ?? 100, (q, v) => q with { TextRotation = v == 100 ? null : v }, Strings.Hint_TextRotation);
                SetPlace(false);
                break;
            default:   // FreeText
                TextRow(Strings.Prop_Text,
                    q => q.Text ?? string.Empty, (q, s) => q with { Text = TextCommit(s) }, 1, Strings.Blank, false, false);
                // Font size accepts 0 to 999999999 and reads as 14 when unset; line space accepts
                // 1 to 15 and reads as 1. Unlike the slider rows, both number setters store the
                // value even when it equals the default.
                NumberRow(Strings.Prop_FontSize, Strings.Blank, 0, 999999999, q => q.FontSize ?? 14, (q, v) => q with { FontSize = v });
                NumberRow(Strings.Prop_LineSpace, Strings.Blank, 1, 15, q => q.LineSpace ?? 1, (q, v) => q with { LineSpace = v });
                // The font row shows Defaults.Font when Font is unset. A blank or whitespace entry
                // clears Font to null, and anything else is stored trimmed, so "  Serif " becomes
                // "Serif".
                TextRow(Strings.Prop_Font, q => q.Font ?? Defaults.Font,
                    (q, s) => q with { Font = string.IsNullOrWhiteSpace(s) ? null : s.Trim() }, 1, Strings.Blank, false, false);
                SetPosition();
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Colour is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Colour = c is { } v ? (v.R, v.G, v.B, (byte)255) : null }, dash: false);
                SliderRow(Strings.Prop_TextRotation, 5, 100, 5, Strings.Unit_Percent,
                    q => q.TextRotation ?? 100, (q, v) => q with { TextRotation = v == 100 ? null : v }, Strings.Hint_TextRotation);
                SetPlace(false);
                break;
        }
        // Placement rows for a placed item that has its own attributes.
        if (!isNew && !p.IsSetKind)
            PlaceRows(kind);
        // Item buttons come last, and only for a placed item.
        if (!isNew)
            ItemButtons(p);
    }
}
