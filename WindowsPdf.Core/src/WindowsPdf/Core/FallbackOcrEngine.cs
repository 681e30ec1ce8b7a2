/*
 * Puts the card reader in front of the processor reader behind one engine. Languages the card
 * reads go to it; everything else goes to the processor, as does every page after a card failure.
 * The card is started under a lock on first use. A start failure or any exception while reading
 * records the message, disposes the card and keeps it off.
 */
using System.Diagnostics;

namespace WindowsPdf.Core;

/// <summary>
/// The two readers behind one answer, with the card reader started only the first time something is
/// read with it. Starting it behind the first scan means the program is already open while that
/// happens, and a machine that only ever uses its processor never pays for the card at all.
/// </summary>
public sealed class FallbackOcrEngine : IOcrEngine
{
    private readonly IOcrEngine _processor;
    private readonly Func<IOcrEngine?> _startCard;
    private IOcrEngine? _card;
    private string? _cardFailed;
    private readonly object _gate = new();
    public FallbackOcrEngine(IOcrEngine processor, Func<IOcrEngine?> startCard)
    {
        _processor = processor;
        _startCard = startCard;
    }

    public IOcrEngine Processor => _processor;

    /// <summary>
    /// Reports the card until a failure is recorded, even before the card has been started.
    /// </summary>
    public string Name => _cardFailed == null ? "Card OCR" : _processor.Name;

    public IReadOnlyList<string> Languages => _processor.Languages;

    /// <summary>Set once the card reader has failed, with what it failed on; null while it has not been given the chance, or does not get one on this machine.</summary>
    public string? CardProblem => _cardFailed;

    /// <summary>
    /// Set to the name of whichever engine produced the last result.
    /// </summary>
    public string LastUsed { get; private set; } = Messages.Messages.S();

    private IOcrEngine? Card()
    {
        lock (_gate)
        {
            // No retry after a recorded failure. A null from _startCard is not recorded, so the
            // start is tried again on the next page.
            if (_card != null || _cardFailed != null) return _card;
            try { return _card = _startCard(); }
            catch (Exception ex) { Fail(ex); return null; }
        }
    }

    // Remembers why the card reader failed and lets it go, so every later page goes to the processor.
    private void Fail(Exception ex)
    {
        lock (_gate) { _cardFailed = ex.Message; (_card as IDisposable)?.Dispose(); _card = null; }
        Trace.WriteLine(Messages.Messages.TF() + ex.Message);
    }

    public List<OcrWord> Recognize(RenderedPage image, string language, int dpi)
    {
        if (GpuOcrEngine.CanRead(language))
        {
            var card = Card();
            if (card != null)
                try
                {
                    var words = card.Recognize(image, language, dpi);
                    LastUsed = card.Name;
                    return words;
                }
                catch (Exception ex)
                {
                    // A failure on the card switches it off for the rest of the run; this page goes to
                    // the processor.
                    Fail(ex);
                }
        }

        // An exception from the processor is not caught here and goes to the caller.
        LastUsed = _processor.Name;
        return _processor.Recognize(image, language, dpi);
    }
}
