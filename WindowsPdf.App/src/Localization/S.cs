/*
 * Text of the field, close, link, open and secured-copy actions of
 * MainWindow.FieldsLinksAndClose.cs, which names this class S without an alias. PdfTrue and PdfFalse
 * are the values a check field reports.
 */
namespace WindowsPdf.App.Localization;

/// <summary>
/// Every member is a read-only property whose getter returns a string literal, so each text is
/// fixed when the program is built and no member can be set at run time. Several texts end or begin
/// with a space, or end with a colon, because a caller joins them to a value that goes between or
/// after them.
/// </summary>
internal static class S
{
    /// <summary>
    /// Rows come in pairs: FieldX is a field's label and FieldXName is the line that describes it,
    /// for example FieldValue "Value" with FieldValueName "The value the field starts with."
    /// </summary>
    internal static string FieldName => "Name";
    internal static string FieldGroupName => "The group the radio button belongs to.";
    internal static string FieldNameName => "The name the field is known by.";
    internal static string FieldOptionValue => "Option value";
    internal static string FieldOptionValueName => "The value this button gives its group when chosen.";
    internal static string FieldPlaceholder => "Option";
    internal static string FieldOptions => "Options";
    internal static string FieldOptionsName => "The choices, separated by semicolons.";
    internal static string Empty => "";
    internal static string FieldDateFormat => "Date format";
    internal static string FieldDateFormatName => "How the date is written.";
    internal static string FieldValue => "Value";
    internal static string FieldValueName => "The value the field starts with.";
    internal static string FieldMultiline => "Multiline";
    internal static string FieldMultilineName => "Allow several lines of text.";
    /// <summary>
    /// The value is lowercase, unlike bool.ToString(), which gives "False"; comparing the two with
    /// ordinal rules would find them different.
    /// </summary>
    internal static string PdfFalse => "false";
    internal static string FieldMaxLength => "Maximum length";
    internal static string FieldMaxLengthName => "The most characters allowed; empty for no limit.";
    internal static string FieldChecked => "Checked";
    internal static string FieldCheckedName => "Start checked.";
    internal static string FieldRequired => "Required";
    internal static string FieldRequiredName => "Must be filled in.";
    internal static string FieldHint => "Tooltip";
    internal static string FieldHintName => "Shown when the pointer rests on the field.";
    /// <summary>
    /// OfNew ends in a space and DialogTitle begins with one, so a word placed between them stays
    /// separated: "New " + "check box" + " field" gives "New check box field".
    /// </summary>
    internal static string OfNew => "New ";
    internal static string DialogTitle => " field";
    internal static string FieldPlaceDialog => "Place";
    internal static string Yes => "Yes";
    internal static string PdfTrue => "true";
    /// <summary>
    /// The prefix ends in a space before the format and the suffix adds the full stop: prefix +
    /// "yyyy-MM-dd" + suffix reads "The value is not a date in the format yyyy-MM-dd."
    /// </summary>
    internal static string DateErrorPrefix => "The value is not a date in the format ";
    internal static string DateErrorSuffix => ".";
    internal static string ErrorListBox => "The value must be one of the options.";
    internal static string FieldPlaceTitle => "Place field";
    internal static string OpFieldPlace => "Place field";
    /// <summary>
    /// The trailing space keeps a field name apart from "Placed field", and StatusPlacedFieldEnd
    /// closes the sentence with a full stop.
    /// </summary>
    internal static string StatusPlacedField => "Placed field ";
    internal static string StatusPlacedFieldEnd => ".";
    internal static string StatusCancelBeforeClose => "Cancelling the running job; close again once it stops.";
    internal static string UnsavedChanges => "Unsaved changes";
    /// <summary>
    /// The leading space follows a count: "3" + this gives "3 documents have unsaved changes. Close
    /// anyway?"
    /// </summary>
    internal static string UnsavedDocumentsSuffix => " documents have unsaved changes. Close anyway?";
    internal static string DiscardAndClose => "Discard and close";
    internal static string Cancel => "Cancel";
    internal static string LinkSchemePrefix => "mailto:";
    internal static string StatusLinkCopied => "Link copied.";
    internal static string StatusLinkKept => "Link kept.";
    internal static string StatusLinkRemoved => "Link removed.";
    internal static string EditLinkTitle => "Edit link";
    internal static string PageLabel => "Page ";
    internal static string SaveButton => "Save";
    internal static string LinkTarget => "Link target";
    internal static string LinkTargetName => "A web or e-mail address.";
    /// <summary>
    /// The dialog's link field opens on this value, so it already holds the scheme of a web
    /// address.
    /// </summary>
    internal static string LinkTargetDefault => "https://";
    internal static string StatusLinkChanged => "Link changed.";
    internal static string OpenTitle => "Open PDF";
    internal static string Locked => "This document does not allow changes.";
    internal static string SecurityCopy => "Secured copy";
    internal static string ChooseSecurity => "Choose a password and what the copy allows.";
    internal static string SaveCopy => "Save copy";
    internal static string OpenPassword => "Open password";
    internal static string OpenPasswordName => "Needed to open the copy; empty for none.";
    internal static string ConfirmPassword => "Confirm password";
    internal static string ConfirmPasswordName => "Type the open password again.";
    internal static string DisallowPrinting => "Block printing";
    internal static string DisallowPrintingName => "The copy cannot be printed.";
    internal static string DisallowModifying => "Block changes";
    internal static string DisallowModifyingName => "The copy cannot be changed.";
    internal static string DisallowExtracting => "Block copying";
    internal static string DisallowExtractingName => "Text and images cannot be copied out.";
    internal static string OwnerPassword => "Owner password";
    internal static string OwnerPasswordName => "Lifts the restrictions; may be left empty.";
    internal static string PasswordsDiffer => "The passwords do not match.";
    internal static string NothingToSecure => "Set a password or a restriction.";
    /// <summary>
    /// The 4 is part of the literal text, so changing the minimum length wherever it is checked
    /// leaves this message unchanged.
    /// </summary>
    internal static string PasswordTooShort => "A password needs at least 4 characters.";
    internal static string DocumentMustDifferFromData => "The owner password must differ from the open password.";
    /// <summary>
    /// The suffix has its own hyphen: added to the name "report" it gives "report-secured".
    /// </summary>
    internal static string SecuredCopySuffix => "-secured";
    internal static string TitleSaveCopyAs => "Save copy as";
    internal static string ProgressEncrypting => "Encrypting…";
    /// <summary>
    /// The text ends in a space so that the name of the saved copy can follow it directly.
    /// </summary>
    internal static string StatusSavedCopyAs => "Saved a secured copy as ";
    /// <summary>
    /// The text ends in a colon and a space, ready for the reason the save failed.
    /// </summary>
    internal static string CouldNotSaveCopy => "The copy could not be saved: ";
}
