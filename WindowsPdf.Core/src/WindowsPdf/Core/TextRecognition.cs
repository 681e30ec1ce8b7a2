/*
 * The language text recognition reads until the user picks another (a Tesseract language code).
 */
namespace WindowsPdf.Core;

internal static class TextRecognition
{
    public const string DefaultLanguage = "eng";
}
