/*
 * Each of three editor commands first needs an editable open view, then gathers input through a
 * dialog and passes it to a shared helper that adds a bookmark, finishes redaction or attaches
 * files. Cancelling a dialog ends the command unchanged.
 */
namespace WindowsPdf.App;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using WindowsPdf.Core;

internal sealed partial class MainWindow : Window
{
    private async Task EditHeader()
    {
        if (!EnsureEdit() || View is not { } v)
        {
            return;
        }
        // Pages are shown one-based, so page index 0 appears as 1.
        var picked = await Dialogs.Form(this, qt.afi.La(), qt.afi.LB() + (v.CurrentPage + 1) + qt.afi.X(), qt.afi.eg(), [
            new Field(qt.afi.Lb(), qt.afi.LC(), qt.afi.aF() + (v.CurrentPage + 1), FieldKind.Text)]);
        if (picked is null || Val(picked, qt.afi.Lb()).Length == 0)
        {
            return;
        }
        // Builds a new list from the existing nodes plus one childless entry at the end, leaving
        // the current list unmodified here.
        List<BookmarkNode> nodes = [.. _bookmarkNodes, new BookmarkNode(Val(picked, qt.afi.Lb()), v.CurrentPage, [])];
        ApplyBookmarks(v, nodes, qt.afi.eI() + Val(picked, qt.afi.Lb()) + qt.afi.Lc());
    }

    private async Task Redaction()
    {
        if (!EnsureEdit() || View is not { } v)
        {
            return;
        }
        // With nothing pending, only a status message is shown.
        if (v.PendingRedactions == 0)
        {
            SetStatus(qt.afi.LD());
            return;
        }
        if (!await Dialogs.Confirm(this, qt.afi.Ld(),
                qt.afi.LE() + v.PendingRedactions + qt.afi.Le() + v.PendingRedactionPages + qt.afi.LF() + qt.afi.Lf(),
                qt.afi.LG(), qt.afi.R()))
        {
            return;
        }
        await FinishRedaction(v, null);
    }

    private async Task AddAttachments()
    {
        if (!EnsureEdit() || View is not { } v)
        {
            return;
        }
        var files = await Dialogs.OpenFiles(this, qt.afi.LJ(), true, [FilePickerFileTypes.All]);
        // An empty result means nothing was chosen.
        if (files.Length == 0)
        {
            return;
        }
        AttachFiles(v, files);
    }
}
