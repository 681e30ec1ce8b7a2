/*
 * Thrown when a font cannot be loaded into or used by the document.
 */
namespace WindowsPdf.Core;

public sealed class FontUnusableException : Exception
{
}
