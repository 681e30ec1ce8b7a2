/*
 * One picture taken out of a page: its number on the page and its pixels.
 */
namespace WindowsPdf.Core;

public sealed record ExtractedPicture(int Number, RenderedPage Image);
