/*
 * Fills the properties panel for one item, whether a placed element or a tool's pending new one,
 * from the ISource it is given. BuildItem sets the title and prompt, then adds the rows for the
 * element kind. Each row pairs a getter that reads ElementProps with a setter that returns an
 * edited copy through a record `with` expression. After the kind's rows, placed items also get
 * placement rows and the item buttons.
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
                    q => q.Color is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                // Left is index 0 and is stored as null, so a left-aligned item carries no Align
                // value; centre and right store 1 and 2.
                SegmentRow(Strings.Prop_Alignment, new[] { (Strings.Prop_AlignLeft, 0), (Strings.Prop_AlignCentre, 1), (Strings.Prop_AlignRight, 2) },
                    q => (int)q.Align, (q, i) => q with { Align = (HAlign)i });
                Section(Strings.Prop_Background);
                ColourRow(Strings.Prop_Colour,
                    q => q.Fill is { } bg ? new Rgba(bg.R, bg.G, bg.B) : null,
                    (q, c) => q with { Fill = c is { } v ? new Rgba(v.R, v.G, v.B) : null }, allowNone: true);
                // Padding runs from 0.5 to 12 points in half-point steps.
                SliderRow(Strings.Prop_Padding, 0.5, 12, 0.5, Strings.Unit_Points,
                    q => q.Padding, (q, v) => q with { Padding = v },
                    Strings.Hint_Padding);
                ColourRow(Strings.Prop_LineColour,
                    q => q.Border is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Border = c is { } v ? new Rgba(v.R, v.G, v.B) : null }, allowNone: true);
                // The border's thickness, in points like the line and shape kinds.
                SliderRow(Strings.Prop_LineThickness, 0.5, 24, 0.5, Strings.Unit_Points,
                    q => q.StrokeWidth, (q, v) => q with { StrokeWidth = v }, Strings.Hint_LineThickness);
                // Rounded is passed here as the setter itself.
                SliderRow(Strings.Prop_Rounding, 0, 40, 1, Strings.Unit_Points,
                    q => q.Corner, Rounded, Strings.Hint_Rounding);
                OpacityAndTurn();
                break;
            case ElementKind.Stamp:
                // A new stamp gets no text row, and a placed one gets a four-line text box.
                if (!isNew)
                    TextRow(Strings.Prop_Text,
                        q => q.Text ?? string.Empty, (q, s) => q with { Text = TextCommit(s) }, 4, Strings.Blank, false, false);
                // The detail line under the stamp's text: the date, the author and time, or none.
                ButtonRow((Strings.Prop_StampDate, StampDate), (Strings.Prop_StampYourName, StampAuthor), (Strings.Prop_BulletNone, ResetDetail));
                Section(Strings.Prop_Font);
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                SegmentRow(Strings.Prop_Alignment, new[] { (Strings.Prop_AlignLeft, 0), (Strings.Prop_AlignCentre, 1), (Strings.Prop_AlignRight, 2) },
                    q => (int)q.Align, (q, i) => q with { Align = (HAlign)i });
                // Line height runs from 0.8 to 3.0 times in steps of 0.1.
                SliderRow(Strings.Prop_LineHeight, 0.8, 3.0, 0.1, Strings.Unit_Times,
                    q => q.LineSpacing, (q, v) => q with { LineSpacing = v }, Strings.Hint_LineHeight);
                Section(Strings.Prop_Background);
                // The stamp's background section puts the line colour before the fill colour, the
                // reverse of the text layout.
                ColourRow(Strings.Prop_LineColour,
                    q => q.Border is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Border = c is { } v ? new Rgba(v.R, v.G, v.B) : null }, allowNone: true);
                ColourRow(Strings.Prop_Colour,
                    q => q.Fill is { } bg ? new Rgba(bg.R, bg.G, bg.B) : null,
                    (q, c) => q with { Fill = c is { } v ? new Rgba(v.R, v.G, v.B) : null }, allowNone: true);
                SliderRow(Strings.Prop_Padding, 0.5, 12, 0.5, Strings.Unit_Points,
                    q => q.Padding, (q, v) => q with { Padding = v },
                    Strings.Hint_Padding);
                SliderRow(Strings.Prop_Rounding, 0, 40, 1, Strings.Unit_Points,
                    q => q.Corner, Rounded, Strings.Hint_Rounding);
                OpacityAndTurn();
                break;
            case ElementKind.Signature:
                // For a signature, the name row edits the signed name, which passes through
                // TextCommit.
                TextRow(Strings.Prop_Name,
                    q => q.Text ?? string.Empty, (q, s) => q with { Text = s == null ? null : TextCommit(s) }, 1, Strings.Blank, false, false);
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                OpacityAndTurn();
                break;
            case ElementKind.Highlight:
            case ElementKind.Freehand:
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                // The pen's width can go down to 0 points here.
                SliderRow(Strings.Prop_Width, 0, 24, 0.5, Strings.Unit_Points,
                    q => q.StrokeWidth,
                    (q, v) => q with { StrokeWidth = v },
                    Strings.Hint_Width);
                ColourRow(Strings.Prop_LineColour,
                    q => q.Border is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Border = c is { } v ? new Rgba(v.R, v.G, v.B) : null }, allowNone: true);
                // Only the highlighter gets a rounding row. It runs from 0 to 100 points and
                // sets the corner through its own lambda rather than through Rounded.
                if (kind == ElementKind.Highlight)
                    SliderRow(Strings.Prop_Rounding, 0, 100, 1, Strings.Unit_Points,
                        q => q.Corner, (q, v) => q with { Corner = v }, Strings.Hint_Rounding);
                OpacityAndTurn();
                break;
            case ElementKind.Line:
            case ElementKind.Arrow:
                // Lines and arrows are stroked in their Color.
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                SliderRow(Strings.Prop_LineThickness, 0.5, 24, 0.5, Strings.Unit_Points,
                    q => q.StrokeWidth, (q, v) => q with { StrokeWidth = v }, Strings.Hint_LineThickness);
                SegmentRow(Strings.Prop_LineStyle, new[] { (Strings.Prop_Solid, 0), (Strings.Prop_Dashed, 1), (Strings.Prop_Dotted, 2) },
                    q => (int)q.Dash, (q, i) => q with { Dash = (WindowsPdf.Core.DashStyle)i });
                // The ends choice is an ArrowEnds value: 0 none, 1 finish, 2 start and 3 both.
                SegmentRow(Strings.Prop_LineEnds, new[] { (Strings.Prop_EndsNone, 0), (Strings.Prop_EndsStart, 2), (Strings.Prop_EndsFinish, 1), (Strings.Prop_EndsBoth, 3) },
                    q => (int)q.Arrow, (q, i) => q with { Arrow = (ArrowEnds)i });
                OpacityAndTurn();
                break;
            // A rectangle gets the same stroke colour, thickness and style rows as a line, but no
            // ends row.
            case ElementKind.Rectangle:
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                SliderRow(Strings.Prop_LineThickness, 0.5, 24, 0.5, Strings.Unit_Points,
                    q => q.StrokeWidth, (q, v) => q with { StrokeWidth = v }, Strings.Hint_LineThickness);
                SegmentRow(Strings.Prop_LineStyle, new[] { (Strings.Prop_Solid, 0), (Strings.Prop_Dashed, 1), (Strings.Prop_Dotted, 2) },
                    q => (int)q.Dash, (q, i) => q with { Dash = (WindowsPdf.Core.DashStyle)i });
                OpacityAndTurn();
                break;
            // An ellipse offers only its stroke colour, besides opacity and turn.
            case ElementKind.Ellipse:
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } s ? new Rgba(s.R, s.G, s.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                OpacityAndTurn();
                break;
            case ElementKind.Whiteout:
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                OpacityAndTurn();
                break;
            case ElementKind.Image:
                OpacityAndTurn();
                break;
            case ElementKind.Watermark:
                TextRow(Strings.Prop_Text,
                    q => q.Text ?? string.Empty, (q, s) => q with { Text = TextCommit(s) }, 2, Strings.Blank, false, false);
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                OpacityAndTurn();
                // A watermark calls SetPlace with true after its rows, while headers, footers and
                // Bates numbers call it with false.
                SetPlace(true);
                break;
            case ElementKind.HeaderFooter:
                TextRow(Strings.Prop_Text,
                    q => q.Text ?? string.Empty, (q, s) => q with { Text = TextCommit(s) }, 2, Strings.Hint_Text, false, false);
                // SetPosition comes right after the text row, so the position rows sit above the
                // font rows.
                SetPosition();
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                // The text's opacity, as a percentage from 5 to 100 in steps of 5. For example, a
                // slider set to 50 stores 0.5.
                SliderRow(Strings.Prop_TextRotation, 5, 100, 5, Strings.Unit_Percent,
                    q => Math.Round(q.Opacity * 100), (q, v) => q with { Opacity = v / 100 }, Strings.Hint_TextRotation);
                SetPlace(false);
                break;
            default:   // Bates numbers
                TextRow(Strings.Prop_Text,
                    q => q.Text ?? string.Empty, (q, s) => q with { Text = TextCommit(s) }, 1, Strings.Blank, false, false);
                // Font size accepts 0 to 999999999; line space accepts 1 to 15.
                NumberRow(Strings.Prop_FontSize, Strings.Blank, 0, 999999999, q => q.Size, (q, v) => q with { Size = (float)v });
                NumberRow(Strings.Prop_LineSpace, Strings.Blank, 1, 15, q => q.LineSpacing, (q, v) => q with { LineSpacing = v });
                // The font row shows Helvetica when Font is unset. A blank or whitespace entry
                // clears Font to null, and anything else is stored trimmed, so "  Serif " becomes
                // "Serif".
                TextRow(Strings.Prop_Font, q => q.Font ?? StandardFont.Helvetica,
                    (q, s) => q with { Font = string.IsNullOrWhiteSpace(s) ? null : s.Trim() }, 1, Strings.Blank, false, false);
                SetPosition();
                FontRows();
                ColourRow(Strings.Prop_Colour,
                    q => q.Color is { } c ? new Rgba(c.R, c.G, c.B) : null,
                    (q, c) => q with { Color = c is { } v ? new Rgba(v.R, v.G, v.B) : q.Color }, allowNone: false);
                SliderRow(Strings.Prop_TextRotation, 5, 100, 5, Strings.Unit_Percent,
                    q => Math.Round(q.Opacity * 100), (q, v) => q with { Opacity = v / 100 }, Strings.Hint_TextRotation);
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

    /// <summary>Typed text as stored, with Windows line breaks made single ones.</summary>
    private static string TextCommit(string s) => s.Replace("\r\n", "\n");
}
