/*
 * Status text of the page view's saving, undo, placing and selecting. FCannotUseFile is a format
 * with one hole, for Loc.F.
 */
namespace WindowsPdf.App;

internal static class UiT
{
    internal static string FSaveFailed => "The document could not be saved: ";
    internal static string StatusAfterUndo => "Undone.";
    internal static string StatusAfterRedo => "Redone.";
    internal static string PlacedElement => "Placed.";
    internal static string PlacedSignature => "Signature placed.";
    internal static string FNoSignatureImportFirst => "There is no signature yet: draw or import one first.";
    internal static string PlacedInitials => "Initials placed.";
    internal static string WAddText => "Add text";
    internal static string DPlaceAnImage => "Place an image";
    internal static string FImportFailed => "The image could not be imported: ";
    internal static string FCannotUseFile => "{0} cannot be used.";
    internal static string PlacedImage => "Image placed.";
    internal static string StatusSelectedSet => "Selected: an item of a set.";
    internal static string StatusSelected => "Selected.";
}
