/*
 * Commits in-place text edits on a PDF page. Edit positions the caret in the overlay text box.
 * EditParagraphText and EditPageTextObject open EditInPlace and, in its commit callback, either
 * leave the document unchanged, delete the edited objects, or rewrite them through Mutate, then
 * report the result through Status. Both set _editingExisting before the editor opens and
 * clear it when the callback runs. EditInFrame adds typed text as a new element.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.VisualTree;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal sealed partial class DocumentView : UserControl
{
    /// <summary>
    /// Focuses the box and puts the caret at the clicked point, or selects all of the
    /// text when there was no click to go by.
    /// </summary>
    private static void Edit(TextBox tb, Point? caretAt, PageHost h)
    {
        tb.Focus();
        if (caretAt is not { } p) { tb.SelectAll(); return; }
        // The caret defaults to the end of the text, so it lands there if hit-testing cannot run.
        var at = (tb.Text ?? "").Length;
        try
        {
            var presenter = tb.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
            // The click is in overlay coordinates, so it is translated into the presenter's space
            // before hit-testing.
            var local = presenter is not null ? h.Overlay.TranslatePoint(p, presenter) : null;
            if (presenter is not null && local is { } lp) at = presenter.TextLayout.HitTestPoint(lp).TextPosition;
        }
        catch { /* the caret then stays where the text goes */ }
        // Clamping keeps a hit-test result inside the current text length.
        tb.CaretIndex = Math.Clamp(at, 0, (tb.Text ?? "").Length);
    }

    private void EditParagraphText(PageHost h, TextParagraph para)
    {
        if (!_settings.EditText) return;
        CommitEditor();
        ClearSelection();
        var original = para.EditText;
        var page = h.Index;
        var indices = para.ObjectIndices;
        _editingExisting = (h.Index, para.Bounds.Center);
        EditInPlace(h, para.Bounds, _settings.Font, para.FontSize, null, para.EditText, false, null,
            typed =>
            {
                _editingExisting = null;
                var text = typed.Replace('\u2028', ' ').TrimEnd();
                _textSel = new(original, [para.Bounds]);
                _selPage = page;
                _markVersion++;
                if (text == original) { UpdateVisible(); return; }
                // Whitespace-only text deletes all of the paragraph's objects instead of writing
                // an empty paragraph.
                if (text.Trim().Length == 0)
                {
                    ClearTextSelection();
                    Mutate(() => Doc.DeleteObjects(page, indices), page);
                    return;
                }
                var substitute = _settings.SubstituteFont ? _settings.Font : null;
                ParagraphEdit? result = null;
                // result is only set inside the mutation, so a failed Mutate or a null result
                // clears the selection and skips the report.
                var ok = Mutate(() => result = Doc.SetParagraphText(page, indices, text, substitute),
                    page);
                if (!ok || result is null) { ClearTextSelection(); return; }
                _textSel = new(text, [result.Bounds]);
                _markVersion++;
                UpdateVisible();
                // With 3 lines now and 2 before, delta is 1, so the message reports one line more.
                // A delta of 0 reports the original count.
                var delta = result.LineCount - result.PreviousLineCount;
                var message = $"{result.LineCount} {(result.LineCount == 1 ? "radek" : "radkù")}"
                    + (delta != 0 ? $", o {Math.Abs(delta)} {(delta > 0 ? "víc" : "míň")}" : ", pøesnì jako pùvodní");
                // The sign of delta chooses which wording is used when the text below has moved.
                if (result.ContentBelowMoved) message += delta > 0 ? ", ostatní text se posunul" : ", ostatní text se pøisunul";
                if (result.MayOverlap) message += ", nechá se pøekrýt";
                if (result.FontReplaced) message += ", písmo bylo nahrazeno nejbližším dostupným";
                Status?.Invoke(message);
            },
            () => Doc.DeleteObjects(page, indices));
    }

    /// <summary>Edits the text of a single text object on the page in place.</summary>
    private void EditPageTextObject(PageHost h, PdfObjectInfo info)
    {
        if (!_settings.EditText) return;
        if (info.Kind != PdfObjectKind.Text) { Status?.Invoke(Loc.T("To je vektorová grafika nebo obrázek — nepíše se jako text.")); return; }
        CommitEditor();
        ClearSelection();
        var page = h.Index;
        var index = info.Index;
        var original = info.Text ?? "";
        // The anchor is captured so that _lastEdited can point at this object after the commit.
        var anchor = (page, info.Bounds.Center);
        _editingExisting = anchor;
        EditInPlace(h, info.Bounds, _settings.Font, info.FontSize, null, original, true, null, text =>
        {
            _editingExisting = null;
            _lastEdited = anchor;
            // Unlike paragraphs, the text is not trimmed. Only an exactly empty string deletes the
            // object.
            if (text == original) return;
            var substitute = _settings.SubstituteFont;
            var font0 = _settings.Font;
            if (text.Length == 0) { Mutate(() => Doc.DeleteObject(page, index), page); return; }
            var replaced = false;
            // The message shows only when Mutate succeeds and SetObjectText reports a font
            // replacement.
            if (Mutate(() => replaced = Doc.SetObjectText(page, index, text, substitute, font0), page) && replaced)
                Status?.Invoke("Písmo chybìlo — použilo se nejbližší dostupné.");
        }, () => Doc.DeleteObject(page, index));
    }

    /// <summary>Opens the inline editor over <paramref name="bounds"/> in the given font, size and
    /// colour; <paramref name="commit"/> gets the typed text, and an empty text is left to it.</summary>
    private void EditInPlace(PageHost h, RectD bounds, string font, double size, System.Drawing.Color? color,
        string text, bool singleLine, Point? caretAt, Action<string> commit, Action delete)
    {
        var tb = MakeEditor(size > 1 ? size : 12,
            color is { } c ? new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B)) : Ui.Ink, !singleLine);
        tb.FontFamily = new FontFamily(font);
        tb.Text = text;
        tb.MinWidth = bounds.Width * Zoom + 40;
        Canvas.SetLeft(tb, bounds.X * Zoom - 3); Canvas.SetTop(tb, bounds.Y * Zoom - 2);
        ShowEditor(h, tb, commit, caretAt);
    }

    /// <summary>Writes a revised paragraph back as one undo step; blank text removes the paragraph.</summary>
    private void SetParagraph(int page, IReadOnlyList<int> indices, string text)
    {
        var substitute = _settings.SubstituteFont ? _settings.Font : null;
        ParagraphEdit? result = null;
        if (text.Trim().Length == 0) Mutate(() => Doc.DeleteObjects(page, indices), page);
        else if (Mutate(() => result = Doc.SetParagraphText(page, indices, text, substitute), page) && result is { FontReplaced: true })
            Status?.Invoke(FontReplacedNote);
    }

    /// <summary>Writes a text object's new text as one undo step; an empty text removes the object.</summary>
    private void EditObjectText(int page, int index, string text)
    {
        var replaced = false;
        if (text.Length == 0) Mutate(() => Doc.DeleteObject(page, index), page);
        else if (Mutate(() => replaced = Doc.SetObjectText(page, index, text, _settings.SubstituteFont, _settings.Font), page) && replaced)
            Status?.Invoke(FontReplacedNote);
    }

    /// <summary>Puts the typed text on the page as a new element; blank text adds nothing.</summary>
    private void EditInFrame(PageHost h, ElementProps done, PointD v, string text)
    {
        // Whitespace-only text adds nothing. Otherwise trailing whitespace is trimmed on a copy of
        // done made with "with".
        if (string.IsNullOrWhiteSpace(text)) return;
        PlaceElement(h, done with { Text = text.TrimEnd() },
            new PointD(v.X, v.Y), "Do stránky byl vložen objekt.");
    }
}
