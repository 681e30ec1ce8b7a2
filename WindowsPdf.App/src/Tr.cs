/*
 * Text of the batch actions and the Bates panel. Yes is the value a ticked check field reports.
 */
namespace WindowsPdf.App;

internal static class Tr
{
    internal static string RenderTitle => "Save as images";
    internal static string Apply => "Apply";
    internal static string Format => "Format";
    internal static string FormatIntro => "The image format.";
    internal static string PngCode => "PNG";
    internal static string JpgCode => "JPEG";
    internal static string Resolution => "Resolution";
    internal static string RenderResIntro => "Dots per inch of the images.";
    internal static string ArchiveTitle => "Archive as PDF/A";
    internal static string ArchiveIntro => "Rewrites each file as PDF/A for long-term keeping.";
    internal static string ArchiveMethod => "Method";
    internal static string ArchiveMethodIntro => "How the pages are carried into the archive file.";
    internal static string TextLabel => "Text";
    internal static string TextHint => "The text to put on every page.";
    internal static string Corner => "Position";
    internal static string CornerIntro => "Where on the page it goes.";
    internal static string SizeColumn => "Size";
    internal static string SizeIntro => "Text size in points.";
    internal static string Transparency => "Opacity";
    internal static string TransparencyIntro => "How solid the text looks, in percent.";
    internal static string Rotation => "Rotation";
    internal static string RotationIntro => "The angle of the text, in degrees.";
    internal static string BatesPrefix => "Prefix";
    internal static string BatesPrefixIntro => "Text before the number.";
    internal static string BatesStart => "First number";
    internal static string BatesStartIntro => "The number of the first page.";
    internal static string BatesDigits => "Digits";
    internal static string BatesDigitsIntro => "Numbers are padded with zeros to this many digits.";
    internal static string BatesSuffix => "Suffix";
    internal static string BatesSuffixIntro => "Text after the number.";
    internal static string ProtectPdfTitle => "Protect PDF";
    internal static string ProtectPdfIntro => "Set a password and what the files allow.";
    internal static string Password => "Password";
    internal static string PasswordIntro => "Needed to open the files; empty for none.";
    internal static string PasswordConfirm => "Confirm password";
    internal static string PasswordConfirmIntro => "Type the password again.";
    internal static string LockPrinting => "Block printing";
    internal static string LockPrintingIntro => "The files cannot be printed.";
    internal static string Yes => "true";
    internal static string LockModifying => "Block changes";
    internal static string LockModifyingIntro => "The files cannot be changed.";
    internal static string LockCopying => "Block copying";
    internal static string LockCopyingIntro => "Text and images cannot be copied out.";
    internal static string OwnerPassword => "Owner password";
    internal static string OwnerPasswordIntro => "Lifts the restrictions; may be left empty.";
    internal static string PasswordsDiffer => "The passwords do not match.";
    internal static string PasswordOrPermission => "Set a password or a restriction.";
    internal static string OwnerSameAsUser => "The owner password must differ from the password.";
    internal static string CompressTitle => "Compress";
    internal static string CompressStrength => "Strength";
    internal static string CompressStrengthIntro => "Smaller files look less sharp when zoomed in.";
    internal static string BatchOcrIntro => "Recognises the text of scanned pages so it can be searched and copied.";
    internal static string Language => "Language";
    internal static string LanguageIntro => "The language of the text.";
    internal static string Add => "Add";
    internal static string Replace => "Replace";
    internal static string RadioAlwaysCreate => "Add new ones";

    internal static class Premium
    {
        internal static string Title => "Premium feature";
        internal static string FeatureBody => "This action needs a Premium licence.";
    }

    internal static class ImageJpgCode
    {
        internal static string ImageJpg => ".jpg";
    }

    internal static class ImagePngCode
    {
        internal static string ImagePng => ".png";
    }

    internal static class Stamp
    {
        internal static string Title => "Stamp";
        internal static string Intro => "Puts a text stamp on every page.";
        internal static string Caption => "Stamped.";
    }

    internal static class Watermark
    {
        internal static string Title => "Watermark";
        internal static string Diagonal => "Watermarked.";
    }

    internal static class BatchBates
    {
        internal static string Title => "Bates numbers";
        internal static string Intro => "Numbers the pages; the numbers continue across files.";
        internal static string Ocr => "Recognise text";
    }

    internal static class BatesPanel
    {
        internal static string Intro => "Numbers the chosen pages of this document.";
        internal static string StartIntro => "The number of the first chosen page.";
        internal static string ReplaceIntro => "Replace the Bates numbers already on these pages";
        internal static string Screen => "Add Bates numbers";
    }
}
