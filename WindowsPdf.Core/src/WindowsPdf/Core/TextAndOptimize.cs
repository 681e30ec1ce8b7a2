/*
 * Scans page text with one regex whose named alternatives catch full http(s) links, www hosts,
 * e-mail addresses and bare domains with a listed ending, then trims each hit's trailing
 * punctuation and builds the address it opens. Each hit that passes the openability check is
 * yielded lazily, with its start offset, trimmed length and target. The records below carry
 * replaced text lines and size-optimization settings and results.
 */
using System.Text.RegularExpressions;

namespace WindowsPdf.Core;

/// <summary>Finds web addresses in extracted page text.</summary>
public static partial class WebAddresses
{
    // Named alternatives so the winner passes straight to the URL resolver with its scheme class
    // already known — no re-parsing. The bare-domain alternative keeps its TLD list: matching
    // every label-dot-label sequence would turn every sentence-final word into a link.
    [GeneratedRegex(@"(?<full>(?<![\w@.])https?://[^\s<>""'«»]+)|(?<www>(?<![\w@./-])[Ww]{3}\.[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+(?:/[^\s<>""']*)?)|(?<mail>(?<![\w.+-])[A-Za-z0-9._%+-]+@(?:[A-Za-z0-9-]+\.)+[A-Za-z]{2,24}(?![\w-]))|(?<bare>(?<![\w@./:-])(?:[a-z0-9][a-z0-9-]+\.)+(?:com|org|net|uk|io|gov|edu|info|biz|eu|de|fr|ie|au|ca|nl|pk|ae|co)(?![\w@-]|\.\w)(?:/[^\s<>""']*)?)")]
    private static partial Regex Pattern();

    private static string Trim(string value)
    {
        // Strips one trailing character per pass until none qualifies, so "see example.com)." with
        // no '(' loses '.' and then ')' to become "see example.com".
        while (value.Length > 0)
        {
            var last = value[^1];
            if (".,;:!?".Contains(last))
            {
                value = value[..^1];
                continue;
            }

            // A closing parenthesis stays when the parentheses balance, so "wiki/Foo_(bar)" keeps
            // its ')' while a sentence's enclosing ')' is dropped.
            if (last == ')' && value.Count(c => c == '(') < value.Count(c => c == ')'))
            {
                value = value[..^1];
                continue;
            }

            if (last is ']' or '}')
            {
                value = value[..^1];
                continue;
            }

            break;
        }

        return value;
    }

    public static IEnumerable<WebAddress> Find(string text)
    {
        foreach (Match match in Pattern().Matches(text))
        {
            var raw = Trim(match.Value);
            // Hits that trimming cut below four characters are skipped as too short to be
            // addresses.
            if (raw.Length < 4)
            {
                continue;
            }

            // The winning named group says how to resolve it; the alternation's leftmost-first
            // order already chose, so re-deriving that here only invites disagreement.
            string url;
            if (match.Groups["www"].Success || match.Groups["bare"].Success)
            {
                // A www host or bare domain has no scheme, so https is assumed, while a full link
                // keeps the scheme it was written with.
                url = "https://" + raw;
            }
            else if (match.Groups["full"].Success)
            {
                url = raw;
            }
            else
            {
                url = "mailto:" + raw;
            }

            // Any address the document's openability check rejects is dropped without being
            // yielded.
            if (!PdfDocument.IsOpenableAddress(url))
            {
                continue;
            }

            // Trimming only removes characters from the end, so the match's start index still
            // points at the address and raw.Length covers just the kept text.
            yield return new WebAddress(match.Index, raw.Length, url);
        }
    }
}

/// <summary>A page's text region whose visible text changed, laid out as it is to be replaced.</summary>
/// <param name="Cover">Page-space bounds to cover with <paramref name="Background" /> before writing.</param>
/// <param name="X">Left edge of the first line's baseline.</param>
/// <param name="Baseline">Page-space baseline of the first line (later lines step downwards).</param>
/// <param name="Ink">Color to write in, taken from the source text's fill.</param>
public sealed record CoveredTextLine(
    string Text, RectD Cover, double X, double Baseline, float Size,
    Rgba Background, Rgba Ink);

/// <summary>High-level size optimization (F002): shrink embedded images, deduplicate, and re-save.</summary>
/// <param name="MaxDpi">Downsample images above this resolution.</param>
/// <param name="JpegQuality">JPEG quality for re-encoding (1-100).</param>
public sealed record OptimizeOptions(int MaxDpi = 150, int JpegQuality = 75);

/// <summary>
/// SavedPercent for 1000 bytes before and 750 after is 25; a file that grew yields 0, and zero
/// BytesBefore yields 0 instead of dividing by zero.
/// </summary>
public sealed record OptimizeResult(long BytesBefore, long BytesAfter, int ImagesFound, int ImagesReduced)
{
    /// <summary>Percentage of the original size saved (0 when nothing shrank).</summary>
    public double SavedPercent => BytesBefore > 0 ? Math.Max(0, 100.0 * (BytesBefore - BytesAfter) / BytesBefore) : 0;
}
