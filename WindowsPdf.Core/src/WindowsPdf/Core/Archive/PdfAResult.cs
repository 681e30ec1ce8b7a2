/*
 * Records whether content was kept, with optional Changes and WhyPictures lists.
 */
namespace WindowsPdf.Core.Archive;

public sealed record PdfAResult(bool KeptContent, List<string>? Changes, List<string>? WhyPictures);
