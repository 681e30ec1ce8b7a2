/*
 * Shows page details, prepares a typed or picture signature, splits the current document into
 * fixed-size files, and steps through undo/redo history, all for the active view. Long jobs run
 * inside RunBusy, which supplies a context for progress and cancellation; the split writes each
 * part on the thread pool, and history steps reload through the view's UndoInBackground. The
 * signature setup keeps every open view's SignaturePicture and _pendingSignature in step before
 * SetTool(Tool.Signature) arms signing. A typed signature is stored as the signature default in
 * _settings instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using WindowsPdf.Core;
using WindowsPdf.Core.Signing;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
    private async Task ShowPageInfo()
    {
        var v = View;
        if (v == null)
        {
            SetStatus(qt.afi.fK());
            return;
        }

        // The size is divided by 72 for inches and multiplied by 25.4/72 for millimetres, so 612
        // by 792 gives 8.5 by 11 and 215.9 by 279.4.
        var size = v.Doc.GetPageSize(v.CurrentPage);
        await Dialogs.Message(this, qt.afi.PX(),
            $"{qt.afi.Px()}{v.Doc.FilePath ?? v.Title}{qt.afi.aK()}{qt.afi.PY()}{v.Doc.PageCount}{qt.afi.aK()}{qt.afi.Py()}{(size.Width / 72.0).ToString(qt.afi.aG())}{qt.afi.ag()}{(size.Height / 72.0).ToString(qt.afi.aG())}{qt.afi.PZ()}{((size.Width * 25.4) / 72.0).ToString(qt.afi.p())}{qt.afi.ag()}{((size.Height * 25.4) / 72.0).ToString(qt.afi.p())}{qt.afi.Pz()}{qt.afi.pA()}{RectText(v, qt.afi.LC())}{qt.afi.pa()}{RectText(v, qt.afi.im())}{qt.afi.pB()}{RectText(v, qt.afi.pb())}{qt.afi.pC()}{RectText(v, qt.afi.pc())}{qt.afi.aK()}{qt.afi.pD()}{RectText(v, qt.afi.pd())}{qt.afi.pE()}{RectText(v, qt.afi.pe())}");
    }

    /// <summary>The current page's box of that PDF name as left, bottom, width and height in points, or a
    /// dash when the page does not set it.</summary>
    private static string RectText(DocumentView v, string box) =>
        v.Doc.PageBox(v.CurrentPage, box) is { } r
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.##}, {1:0.##}, {2:0.##} × {3:0.##}", r.X, r.Y, r.Width, r.Height)
            : "–";

    private async Task SetUpSignature()
    {
        if (!EnsureEdit() || View == null)
            return;
        var defaults = _settings.DefaultFor(ElementKind.Signature);
        var blue = new Rgba(20, 40, 120, 255);
        // This is true only when the saved colour is neither black nor the fixed blue, and then an
        // extra first choice keeps that saved colour.
        var defaultColor = defaults.Color != Rgba.Black && defaults.Color != blue;
        var fields = new Field[]
        {
            new(qt.afi.MR(), qt.afi.IK(), _settings.DefaultFor(ElementKind.Signature).Text),
            new(qt.afi.pG(), qt.afi.pg(), _settings.DefaultFor(ElementKind.Signature).Font, FieldKind.Choice, s_signatureStyles.Contains(_settings.DefaultFor(ElementKind.Signature).Font) ? s_signatureStyles : [_settings.DefaultFor(ElementKind.Signature).Font, ..s_signatureStyles]),
            new(qt.afi.pH(), qt.afi.ph(), defaultColor ? qt.afi.pi() : defaults.Color == Rgba.Black ? qt.afi.pI() : qt.afi.T(), FieldKind.Choice, defaultColor
                ? [qt.afi.pi(), qt.afi.T(), qt.afi.pI()]
                : [qt.afi.T(), qt.afi.pI()]),
            new(qt.afi.ox(), qt.afi.pJ(), s_signatureSources[0], FieldKind.Choice, s_signatureSources),
        };
        var result = await Dialogs.Form(this, qt.afi.Di(), qt.afi.pF(), qt.afi.pf(), fields);
        if (result != null)
        {
            // Any source other than the first entry goes the picture way. Pictures get black ink
            // only when black was chosen, so a kept saved colour becomes blue there.
            if (Val(result, qt.afi.ox()) != s_signatureSources[0])
            {
                await SignWithPicture(Val(result, qt.afi.ox()), Val(result, qt.afi.pH()) == qt.afi.pI() ? Colors.Black : Avalonia.Media.Color.FromRgb(20, 40, 120));
                return;
            }
            // A typed signature drops any picture from every view and the pending one, so the tool
            // uses text.
            foreach (var view in OpenViews)
                view.SignaturePicture = null;
            _pendingSignature = null;
            // Empty text stops here, after pictures were already cleared and before the defaults
            // are saved.
            if (Val(result, qt.afi.MR()).Length == 0)
            {
                SetStatus(qt.afi.pj());
                return;
            }
            var color = Val(result, qt.afi.pH());
            _settings.SetDefault(ElementKind.Signature, defaults with
            {
                Text = Val(result, qt.afi.MR()), Font = Val(result, qt.afi.pG()), Color = color == qt.afi.pI() ? Rgba.Black
                    : color == qt.afi.T() ? blue : defaults.Color,
            });
            SetTool(Tool.Signature);
        }
    }

    /// <summary>Captures the signature from a drawing pad, a picture file or the clipboard, and arms the signing tool.</summary>
    private async Task SignWithPicture(string source, Avalonia.Media.Color ink)
    {
        SignaturePicture? signature = null;
        try
        {
            // Index 1 of s_signatureSources is the pad and index 2 is a file; anything else reads
            // the clipboard. The DrawSignature and ClipboardSignature hooks are used when set.
            if (source == s_signatureSources[1])
                signature = DrawSignature != null
                    ? await DrawSignature(ink)
                    : await new SignaturePadWindow(ink) { Icon = Icon }.ShowDialog<SignaturePicture?>(this);
            else if (source == s_signatureSources[2])
            {
                var files = await Dialogs.OpenFiles(this, qt.afi.pL(), false, [Dialogs.Images]);
                if (files.Length == 0)
                    return;
                var (pixels, width, height) = ImageIO.Load(files[0]);
                // Clean returning null means the picture gave no usable signature, and the user is
                // told.
                signature = SignaturePictures.Clean(pixels, width, height);
                if (signature == null)
                {
                    await Dialogs.Message(this, qt.afi.Di(), qt.afi.pl());
                    return;
                }
            }
            else
            {
                signature = ClipboardSignature != null
                    ? await ClipboardSignature()
                    : await SignaturePictures.FromClipboard(Clipboard);
                if (signature == null)
                {
                    await Dialogs.Message(this, qt.afi.Di(), qt.afi.pM());
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            await Dialogs.Message(this, qt.afi.Di(), $"{qt.afi.pm()}{ex.Message}");
            return;
        }
        // The pad can return null when it is closed without a drawing.
        if (signature == null)
            return;
        foreach (var view in OpenViews)
            view.SignaturePicture = signature;
        _pendingSignature = signature;
        SetTool(Tool.Signature);
        SetStatus(qt.afi.FZ());
    }

    internal async Task SplitEvery(string? folder = null)
    {
        if (!EnsureEdit())
            return;
        var v = View;
        if (v == null)
            return;
        var result = await Dialogs.Form(this, qt.afi.pN(), $"{qt.afi.pn()}{v.Doc.PageCount}{qt.afi.pO()}", qt.afi.mf(), [new(qt.afi.po(), qt.afi.pP(), qt.afi.gv())]);
        if (result == null)
            return;
        // The loop step and the ceiling division below need per to be at least 1, and Num is
        // called with 1 and 100000 as its last arguments.
        var per = (int)Num(result, qt.afi.po(), 1, 1, 100000);
        folder ??= await Dialogs.PickFolder(this, qt.afi.pp());
        if (folder == null)
            return;
        try
        {
            var stem = Path.GetFileNameWithoutExtension(v.Title);
            var total = v.Doc.PageCount;
            int files = 0;
            // This is ceiling division: 10 pages at 4 per file gives (10+3)/4 = 3 files, covering
            // 1-4, 5-8 and 9-10.
            int expected = (total + per - 1) / per;
            var stopped = false;
#if UNBUILT // first-commit code left out of the build (README); the part after #else runs
            await RunBusy(qt.afi.pQ(), true, async context =>
            {
                await v.WorkAsync(async () =>
                {
                    for (var first = 1; first <= total && !context.IsCancellationRequested; first += per)
                    {
                        var last = Math.Min(total, first + per - 1);
                        var plan = PdfOperations.Plan(PdfOp.Extract, total, first, last);
                        // Each chunk opens a new copy from FilePath, which must be non-null, and
                        // disposes of it after saving.
                        using var part = Document.Open(v.Doc.FilePath!);
                        // The fraction is the share of pages before this chunk, so the second
                        // chunk of 10 at 4 per file reports 0.4.
                        await context.Progress(Stage(qt.afi.pq(), first, last, expected),
                            (double)(first - 1) / total);
                        // A single output file gets no suffix; otherwise the suffix is files+1,
                        // formatted with qt.afi.M().
                        var target = UniquePath(folder, stem, qt.afi.mk().ToLowerInvariant(), expected == 1 ? "" : qt.afi.Gv() + (files + 1).ToString(qt.afi.M()));
                        // The extract plan for first..last is passed into the save options for
                        // this copy.
                        part.Save(target, PdfEditor.SaveOptions(part.Structured, ApplyToCopy(plan, true)));
                        files++;
                    }
                    return 0;
                });
                // This is read after the work finishes, so the status can report how many files
                // were saved before a stop.
                stopped = context.IsCancellationRequested;
            });
#else
            await RunBusy(qt.afi.pQ(), true, context => Task.Run(() =>
            {
                for (var first = 1; first <= total; first += per)
                {
                    // Cancellation is checked before each chunk, so the status can report how many
                    // files were saved before a stop.
                    if (stopped = context.Token.IsCancellationRequested) break;
                    var last = Math.Min(total, first + per - 1);
                    // The count is the files done before this chunk, so the second chunk of 10 at
                    // 4 per file reports 1 of 3.
                    context.Report($"{qt.afi.pq()}{first}-{last}", files, expected);
                    // Each chunk is a copy of pages first..last, disposed once it is saved.
                    using var part = v.Doc.ExtractPages(Enumerable.Range(first - 1, last - first + 1).ToList());
                    // A single output file gets no suffix; otherwise the suffix is files+1,
                    // formatted with qt.afi.M().
                    var target = UniquePath(folder, stem, qt.afi.mk().ToLowerInvariant(), expected == 1 ? "" : qt.afi.Gv() + (files + 1).ToString(qt.afi.M()));
                    part.Save(target);
                    files++;
                }
            }));
#endif
            SetStatus(stopped ? qt.afi.mI() + files + qt.afi.pr() + folder
                : qt.afi.pq() + files + qt.afi.pR() + folder);
        }
        catch (Exception ex)
        {
            await Dialogs.Message(this, qt.afi.pN(), ex.Message);
        }
    }

    /// <summary>A path in the folder named stem, suffix and extension, with " (2)", " (3)" and so on
    /// added while a file of that name exists.</summary>
    private static string UniquePath(string folder, string stem, string extension, string suffix)
    {
        var path = Path.Combine(folder, $"{stem}{suffix}.{extension}");
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{stem}{suffix} ({n}).{extension}");
        return path;
    }

    private async Task StepHistory(bool redo)
    {
        var v = View;
        if (v == null || IsBusy)
            return;
        // Small documents, and cases where CanStepBack is false, take a single direct step with no
        // dialog.
        if (v.Doc.PageCount <= LargeDocumentPages || !v.CanStepBack(redo))
        {
            if (redo)
                v.Redo();
            else
                v.Undo();
            return;
        }
        else
        {
            await RunBusy(redo ? qt.afi.ps() : qt.afi.pS(), false, async context =>
            {
                // On large documents this takes a single step when one remains, and it reports
                // the change's text.
                if (!context.IsCancellationRequested && v.CanStepBack(redo))
                {
                    // The reload of each step runs on the thread pool.
                    await v.UndoInBackground(redo);
                    await context.Progress(qt.afi.pS());
                }
            });
        }
        // The direct branch returns earlier, so UpdateChrome runs only after the busy loop.
        UpdateChrome();
    }
}
