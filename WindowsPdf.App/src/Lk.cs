/*
 * Hints and status text of the page view's tools, passed through Loc.T; "|||" marks the number the
 * caller puts in, {w} and {h} the size in inches.
 */
namespace WindowsPdf.App;

internal static class Lk
{
    internal static string CharsSelected => "||| characters selected.";
    internal static string SnapshotHint => "Drag a box around the area to copy as a picture.";
    internal static string Cropped => "Page ||| cropped to {w} × {h} in.";
    internal static string CropHint => "Drag a box around the part of the page to keep.";
    internal static string LinkHint => "Drag a box over the area that should be a link.";
    internal static string NoTextInArea => "There is no text there.";
    internal static string NoteHint => "Write a note";
}
