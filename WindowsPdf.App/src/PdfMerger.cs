/*
 * Merges PDFs for the window's merge command: each input is opened from its bytes as a PdfSource,
 * and MergeAsync copies every source's pages, in order, into one new document. The sources stay
 * the caller's to dispose.
 */
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>One merge input, open for as long as the source lives.</summary>
internal sealed class PdfSource : IDisposable
{
    public PdfSource(byte[] bytes) => Document = PdfDocument.FromBytes(bytes);

    public PdfDocument Document { get; }

    public void Dispose() => Document.Dispose();
}

internal static class PdfMerger
{
    /// <summary>A new document holding the pages of every source in turn. Progress gets the
    /// share of sources done before each one is copied.</summary>
    public static async Task<PdfDocument> MergeAsync(IReadOnlyList<PdfSource> sources, CancellationToken cancel,
        Func<string, double, Task>? progress = null)
    {
        PdfDocument? merged = null;
        try
        {
            for (var i = 0; i < sources.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                if (progress != null) await progress($"{i + 1} / {sources.Count}", (double)i / sources.Count);
                var source = sources[i].Document;
                // The first source is copied whole, so the result keeps its own document settings.
                await Task.Run(() => { if (merged is null) merged = source.Clone(); else merged.Append(source); }, cancel);
            }
            return merged!;
        }
        catch
        {
            merged?.Dispose();
            throw;
        }
    }
}
