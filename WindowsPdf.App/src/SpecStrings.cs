/*
 * Text of the page view's element and form-field editing (SPEC 7.11, 7.12). The DateSwap members
 * name no text of their own, so they return their own names.
 */
namespace WindowsPdf.App;

internal static class SpecStrings
{
    internal static string DuplicateSetUnsupported => "Items of a set cannot be duplicated.";
    internal static string DuplicateSignatureUnsupported => "A signature cannot be duplicated.";
    internal static string DuplicateText => "Duplicate";
    internal static string MoveText => "Move";
    internal static string CheckboxTextUnsupported => "A check box has no text to edit.";
    internal static string EnterCommitsEditHint => "Press Enter to apply the edit.";
    internal static string EditText => "Edit text";
    internal static string FieldFillColorHex => "#2563EB";
    internal static string NoFormFieldsOnPage => "This page has no form fields.";
    internal static string SelectFieldToEdit => "Click a form field to select it.";
    internal static string FieldPrefix => "Field ";
    internal static string FieldResizedSuffix => " resized.";
    internal static string FieldMovedSuffix => " moved.";
    internal static string FieldDeletedSuffix => " deleted.";
    internal static string DateSwapA => nameof(DateSwapA);
    internal static string DateSwapATo => nameof(DateSwapATo);
    internal static string DateSwapB => nameof(DateSwapB);
    internal static string DateSwapBTemp => nameof(DateSwapBTemp);
    internal static string DateSwapC => nameof(DateSwapC);
    internal static string DateSwapCTemp => nameof(DateSwapCTemp);
    internal static string DateSwapD => nameof(DateSwapD);
    internal static string DateSwapDTo => nameof(DateSwapDTo);
    internal static string Format => "Format";
    internal static string CleanButton => "Clear";
}
