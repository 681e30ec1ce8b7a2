/*
 * Routes the panel's edits to whichever target is active, through ISource adapters for the
 * selected element, the selected comment, the selected redaction mark and a draw tool's defaults.
 * Each adapter exposes current ElementProps and applies a change function; the selection-bound
 * ones remember the id, page or index they were built for, so Props throws if the selection has
 * moved while Change quietly ignores it. Comments are translated to and from ElementProps, and
 * only the fields that differ are sent. Font import and text colour picking finish the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brasato.Core;
using WindowsPdf.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace WindowsPdf.App;

internal sealed partial class PropertiesPanel : Border
{
    /// <summary>
    /// The null coalesce key means this reset is not merged with neighbouring edits.
    /// </summary>
    private void ResetDetail() =>
        Edit(p => p with { Detail = BrasatoText.NoAuthor }, null);

    private Rgba GetRedactionFill() => _settings.RedactionFill;

    /// <summary>
    /// Any alpha the user picks is discarded, e.g. (10,20,30,128) is stored as (10,20,30,255).
    /// </summary>
    private void SetRedactionFill(Rgba c) => _settings.RedactionFill = c with { A = 255 };

    private sealed class ItemSource(DocumentView view, string id) : ISource
    {
        /// <summary>
        /// Reading props after the selection changed is treated as a logic error, whereas Change
        /// below silently drops a late edit.
        /// </summary>
        public ElementProps Props =>
            view.SelectedElement is { } item && item.Id == id
                ? item.Props
                : throw new InvalidOperationException(Brasato.Core.BrasatoText.PanelMissedChange);

        public bool IsNew => false;

        public void Change(Func<ElementProps, ElementProps> change, string? coalesce)
        {
            // Re-checks the id so an edit arriving after the selection moved cannot land on
            // another element.
            if (view.SelectedElement?.Id == id) view.ChangeSelected(change, coalesce);
        }
    }

    private sealed class CommentSource(DocumentView view, int page, int index) : ISource
    {
        private PdfComment Held =>
            view.SelectedComment is { } comment && comment.Page == page && comment.Index == index
                ? comment
                : throw new InvalidOperationException(Brasato.Core.BrasatoText.PanelMissedChange);

        public bool IsNew => false;

        public ElementProps Props
        {
            get
            {
                var comment = Held;
                // An uncoloured comment is shown as opaque black with opacity 1.
                var rgb = comment.Color ?? new Rgba(0, 0, 0, 0);
                // Colour and opacity are split, e.g. alpha 128 becomes Color A=255 and Opacity
                // 128/255 ≈ 0.502.
                return new ElementProps
                {
                    Text = comment.Text,
                    Prefix = comment.Author,
                    Detail = comment.Uri ?? BrasatoText.NoAuthor,
                    Color = rgb with { A = 255 },
                    Opacity = comment.Color is { } c ? c.A / 255.0 : 1,
                    X = comment.Bounds.X, Y = comment.Bounds.Y,
                    Width = comment.Bounds.Width, Height = comment.Bounds.Height,
                };
            }
        }

        public void Change(Func<ElementProps, ElementProps> change, string? coalesce)
        {
            if (view.SelectedComment is not { } comment || comment.Page != page || comment.Index != index) return;
            // Props rebuilds the view from the held comment, giving the baseline each field is
            // compared against.
            var before = Props;
            var after = change(before);

            // A null field means unchanged, so only edited values reach the document.
            CommentChange delta = new()
            {
                Text = after.Text != before.Text ? after.Text : null,
                Author = after.Prefix != before.Prefix ? after.Prefix : null,
                Uri = after.Detail != before.Detail ? after.Detail : null,
            };
            // An uncoloured note that can be recoloured takes the colour on a colour burst even when unchanged.
            bool colourTouched = after.Color != before.Color
                || Math.Abs(after.Opacity - before.Opacity) > 0.001;
            // Opacity folds back into alpha, e.g. 0.5 gives Math.Round(127.5) = 128; the clamp
            // keeps out-of-range opacities within a byte.
            delta = delta with { Color = colourTouched
                || (comment.Color is null && comment.CanRecolor && coalesce == BrasatoText.ColourBurst)
                ? after.Color with { A = (byte)Math.Clamp(Math.Round(after.Opacity * 255), 0, 255) }
                : null };

            // Bounds are sent only when some coordinate differs exactly.
            delta = delta with { Bounds = after.X == before.X && after.Y == before.Y
                           && after.Width == before.Width && after.Height == before.Height
                ? null : new RectD(after.X, after.Y, after.Width, after.Height) };
            // When no field differs, the delta equals an empty CommentChange and nothing is sent.
            if (delta != new CommentChange()) view.ChangeSelectedComment(delta, coalesce);
        }
    }

    private sealed class MarkSource(DocumentView view, int page) : ISource
    {
        public bool IsNew => false;

        public ElementProps Props => view.SelectedMark is (var markPage, var rect) && markPage == page
            ? new ElementProps { X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height }
            : throw new InvalidOperationException(Brasato.Core.BrasatoText.PanelMissedChange);

        public void Change(Func<ElementProps, ElementProps> change, string? coalesce)
        {
            // A mark that has moved to another page is ignored, so Props below cannot throw.
            if (view.SelectedMark is not (var markPage, _) || markPage != page) return;
            var edited = change(Props);
            // Only the geometry of the edited props is kept; the coalesce key is not passed on.
            view.ChangeSelectedMark(new RectD(edited.X, edited.Y, edited.Width, edited.Height));
        }
    }

    private sealed class DefaultSource(ToolSettings settings, ElementKind kind, Action changed) : ISource
    {
        public ElementProps Props => settings.DefaultFor(kind);
        public bool IsNew => true;
        public void Change(Func<ElementProps, ElementProps> change, string? coalesce)
        {
            // The stored default is re-read so the change applies to the latest value, then the
            // callback lets the panel react.
            settings.SetDefault(kind, change(settings.DefaultFor(kind)));
            changed();
        }
    }

    /// <summary>Installs the font files the user picks and reports the ones that were rejected.</summary>
    private async void PickFill()
    {
        if (_owner() is not { } window) return;
        var paths = await Dialogs.OpenFiles(window, BrasatoText.FontFiles, multiple: true,
            new FilePickerFileType(BrasatoText.FontsType) { Patterns = ["*.ttf", "*.otf"] });
        await ImportFonts(window, paths);
    }

    /// <summary>Installs the picked font files, lists them, and reports the ones that were rejected.</summary>
    internal async Task ImportFonts(Window window, string[] paths)
    {
        if (paths.Length == 0) return;
        // Holds the name of the last font imported successfully; null when every file failed.
        string? last = null;
        var rejected = new List<string>();
        foreach (var path in paths)
        {
            try { last = FontLibrary.Import(path).Name; }
            catch (Exception ex) { rejected.Add($"{System.IO.Path.GetFileName(path)} — {ex.Message}"); }
        }
        ShowFonts(last ?? FontPicker.Current);   // prove the install: jump to the last one taken
        // The count is picked minus rejected, e.g. three files with one rejected reports Installed
        // 2.
        if (last is not null) _status($"Installed {paths.Length - rejected.Count} — search them in Fonts… above.");
        if (rejected.Count > 0)
            await Dialogs.Message(window, BrasatoText.FontFiles, BrasatoText.TheseWerentFonts + string.Join(BrasatoText.CommaSpace, rejected));
    }

    private async void ChooseFill()
    {
        if (_owner() is not { } window) return;
        // A cancelled dialog yields null and nothing is restyled.
        if (await ColorDialog.Pick(window, Rgba.Red) is { } picked)
            _restyleText(null, null, picked);
    }
}
