/*
 * Splits the text on commas and semicolons and reads each piece as a single number or a
 * dash-separated range. Each piece is checked against the page count and its pages are appended,
 * skipping any already listed; any bad piece throws FormatException with a localized message. For
 * example, "2-3, 1; 5-" over 6 pages gives 1, 2, 0, 4, 5.
 */
using System.Globalization;

namespace WindowsPdf.Core;

/// <summary>Reads a page range such as "1-3, 5; 8-" into zero-based page indexes.</summary>
public static class PageRange
{
    /// <summary>
    /// The zero-based indexes of the pages `text` names, in the order first named and each once. Empty text or the word for all pages names every page; a range missing its
    /// start begins at the first page and one missing its end runs to the last.
    /// </summary>
    public static List<int> Parse(string text, int pageCount)
    {
        var pages = new List<int>();
        // The comparison ignores case. With pageCount 0 this returns an empty list rather than
        // throwing.
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Equals(Messages.Messages.AllPages(), StringComparison.OrdinalIgnoreCase))
        {
            pages.AddRange(Enumerable.Range(0, pageCount));
            return pages;
        }
        foreach (var piece in text.Split(',', ';'))
        {
            var part = piece.Trim();
            if (part.Length == 0) continue;
            // Only the first dash splits, so "1-2-3" reads "2-3" as the end, which then fails as
            // not a number.
            var dash = part.IndexOf('-');
            int from, to;
            if (dash < 0)
            {
                from = to = ParseNumber(part);
            }
            else
            {
                var first = part[..dash].Trim();
                var last = part[(dash + 1)..].Trim();
                from = first.Length == 0 ? 1 : ParseNumber(first);
                to = last.Length == 0 ? pageCount : ParseNumber(last);
            }
            // Zero, an end past the last page, or a reversed range such as "5-2" throws.
            if (from < 1 || to > pageCount || from > to)
                throw new FormatException($"{Messages.Messages.PageRangeInvalidStart()}{part}{Messages.Messages.PageRangeInvalidMiddle()}{pageCount}{Messages.Messages.PageRangeInvalidEnd()}");
            for (var page = from; page <= to; page++)
                if (!pages.Contains(page - 1)) pages.Add(page - 1);
        }
        // Text made only of separators, such as ", ;", names no page.
        if (pages.Count == 0) throw new FormatException(Messages.Messages.NoPagesSelected());
        return pages;
    }

    private static int ParseNumber(string s)
    {
        // NumberStyles.None accepts digits only, with no sign, spaces or separators, and a number
        // too large for int also fails here.
        if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            throw new FormatException(Messages.Messages.NotAPageNumberStart() + s + Messages.Messages.NotAPageNumberEnd());
        return number;
    }
}
