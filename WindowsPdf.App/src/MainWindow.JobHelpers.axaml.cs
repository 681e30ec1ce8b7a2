/*
 * Holds small state-carrying helpers that the main window hands to background tasks, button clicks
 * and dialogs. Each one captures a document view or file list plus its options as public fields,
 * does its work inside Task.Run or as a plain delegate, and leaves results and counts (saved,
 * files, stopped, result) in fields for the caller to read once the work ends. Long jobs take a
 * BusyContext, report a label with a done/total pair through it, and check its Token between units
 * of work, so cancelling never cuts a page or file in half. BusyCardShow turns those reports into
 * the window's busy card, and it acts only while the window's _busy source is still the one it was
 * made for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using WindowsPdf.Core;
using WindowsPdf.Core.Archive;
using WindowsPdf.Core.Signing;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>A form field being edited from the field dialog's reply.</summary>
    private sealed partial class FieldEdit
    {
        /// <summary>The reply to <paramref name="key" />, trimmed.</summary>
        internal string Value(string key)
        {
            // A key missing from the reply yields qt.afi.u() instead, so callers can compare the
            // result without first checking that the key exists.
            return r.TryGetValue(key, out var t) ? t.Trim() : qt.afi.u();
        }

        /// <summary>Writes the design into the field.</summary>
        internal void Apply()
        {
            // Addresses the field by its page and index on the view's document, and replaces it
            // with the edited design.
            v.Doc.ChangeFormField(@field.Page, @field.Index, design);
        }
    }

    /// <summary>A batch step run over a list of files.</summary>
    private sealed class BatchJob
    {
        public IReadOnlyList<string> files;
        public string folder;
        public Func<BatchFile, string> step;
        public List<BatchFileResult> results;

        /// <summary>Runs the step over every file, reporting each one.</summary>
        internal Task Run(BusyContext busy)
        {
            // Batch.Run works off the UI thread and reports a zero-based index, which is shown
            // one-based. For example, the third of 10 files is labelled 3 of 10 with done 2, so
            // the bar shows 20%. The results field is assigned only when Batch.Run returns, so it
            // is valid only after the task completes.
            return Task.Run(() => results = Batch.Run(files, folder, step,
                (i, name) => busy.Report($"{i + 1}{qt.afi.fi()}{files.Count}{qt.afi.ep()}{name}", i, files.Count),
                busy.Token));
        }
    }

    /// <summary>Moves a page from one place to another.</summary>
    private sealed class PageMove
    {
        public DocumentView v;
        public int from;
        public int to;

        internal void Move()
        {
            v.Doc.MovePage(from, to);
        }
    }

    /// <summary>Converts the document to PDF/A into a new file.</summary>
    private sealed class ArchiveJob
    {
        public DocumentView v;
        public string path;
        public PdfAMethod method;
        public PdfAResult result;

        internal Task Run(BusyContext busy)
        {
            // The converter's done count is zero-based, so the label adds one. The result field is
            // set only when Save returns, and the same token lets the converter stop early.
            return Task.Run(() => result = PdfAConverter.Save(v.Doc, path, method,
                (done, total) => busy.Report($"{qt.afi.aF()}{done + 1}{qt.afi.kP()}", done, total),
                busy.Token));
        }
    }

    /// <summary>Shows the busy card once its timer fires, and keeps it up to date.</summary>
    private sealed class BusyCardShow
    {
        /// <summary>
        /// The show timer delays the card so short jobs never flash it. The stop field is the
        /// cancellation source that identifies this particular busy operation.
        /// </summary>
        public DispatcherTimer show;
        public MainWindow owner;
        public CancellationTokenSource stop;

        internal void Show()
        {
            // Stops the timer first so the card is shown at most once per timer.
            show.Stop();
            // If _busy now holds a different source, this operation has already ended or been
            // replaced, and showing the card would cover the wrong job.
            if (!ReferenceEquals(owner._busy, stop))
                return;
            owner._busyCard.IsVisible = true;
            owner._busyShade.Background = new SolidColorBrush(Colors.Black, 0.35);
        }

        internal void OnTick(object sender, EventArgs e)
        {
            Show();
        }

        internal void OnProgress(string detail, int done, int total)
        {
            // Reports arrive on the worker thread, so every control update is posted to the UI
            // thread.
            Dispatcher.UIThread.Post(() =>
            {
                // Drops late reports from a job that has finished, been replaced or been
                // cancelled, so they cannot overwrite a newer job's text.
                if (!ReferenceEquals(owner._busy, stop) || stop.IsCancellationRequested)
                    return;
                owner._busyDetail.Text = Loc.T(detail);
                // No count or a single step is a spin; a real count is a bar over it.
                owner._busyBar.IsIndeterminate = total <= 0 || (done <= 0 && total == 1);
                // Gives a fractional percentage, clamped to 0..100. For example, done 3 and total
                // 8 gives 37.5.
                owner._busyBar.Value = total > 0 ? Math.Clamp(done * 100.0 / total, 0, 100) : 0;
                // Integer division here gives 3*100/8 = 37 for the label. Math.Min keeps the shown
                // count from passing the total, and a total of 0 shows qt.afi.u() instead of a
                // count.
                owner._busyCount.Text = total > 0
                    ? $"{Math.Min(done, total)}{qt.afi.kp()}{total}{qt.afi.en()}{Math.Clamp(done * 100 / total, 0, 100)}{qt.afi.kQ()}"
                    : qt.afi.u();
            });
        }
    }

    /// <summary>Extracts every distinct picture of the document.</summary>
    private sealed class PictureExport
    {
        public DocumentView v;
        public string folder;
        public int repeats;
        public string stem;
        public int saved;
        public bool stopped;

        internal Task Run(BusyContext busy)
        {
            return Task.Run(() =>
            {
                // One fingerprint per picture, so a picture the PDF draws many times is one file.
                var seen = new HashSet<string>();
                // The page count is read once before the loop begins.
                for (int i = 0, pages = v.Doc.PageCount; i < pages; i++)
                {
                    // The assignment records whether the loop was cancelled, and the check runs
                    // before each page, so a page is never half processed.
                    if (stopped = busy.Token.IsCancellationRequested)
                        break;
                    busy.Report($"{qt.afi.aF()}{i + 1}{qt.afi.kP()}", i, pages);
                    // The first time a fingerprint is seen, the picture is written out. Each later
                    // sighting only raises repeats, so saved + repeats equals the number of
                    // pictures found.
                    foreach (var image in v.Doc.GetPictures(i))
                        if (!seen.Add(PdfDocument.PictureFingerprint(image.Image)))
                            repeats++;
                        else
                        {
                            // The file name is built from the stem, the one-based page number and
                            // the picture's own number.
                            ImageIO.SaveTransparent(image.Image, Path.Combine(folder, $"{stem}{qt.afi.kq()}{i + 1}{qt.afi.kR()}{image.Number}{qt.afi.kr()}"));
                            saved++;
                        }
                }
            });
        }
    }

    /// <summary>Applies a change to a document in the background.</summary>
    private sealed class BackgroundChange
    {
        public DocumentView v;
        public Action change;
        public bool relayout;
        public bool done;

        internal async Task Run(BusyContext busy)
        {
            // Stores the bool that MutateInBackground returns, and relayout is passed on
            // unchanged.
            done = await v.MutateInBackground(change, relayout);
        }
    }

    /// <summary>The document, certificate and target of a signing.</summary>
    private sealed class SignJob
    {
        public DocumentView v;
        public X509Certificate2 certificate;
        public SignRequest request;
        public string path;

        internal bool Shows(TabItem t)
        {
            // Uses reference equality, so the method matches only the tab that holds this exact
            // view instance.
            return ReferenceEquals(t.Content, v);
        }
    }

    /// <summary>Signs the document into a new file.</summary>
    private sealed class SignWrite
    {
        public byte[] signed;
        public SignJob job;

        internal Task Run(BusyContext busy)
        {
            return Task.Run(() =>
            {
                // A total of 0 makes the busy bar spin instead of filling.
                busy.Report(qt.afi.kS(), 0, 0);
                // Starts from SignedFile when the document has one, and serializes the document
                // with ToFileBytes only otherwise.
                var working = job.v.Doc.SignedFile ?? job.v.Doc.ToFileBytes();
                signed = PdfSigner.Sign(working, job.certificate, job.request, null);
                // The signed bytes are written to the target path and also stay in the signed
                // field for the caller.
                PdfDocument.WriteAtomic(job.path, signed);
            });
        }
    }

    /// <summary>Reads the document's signatures.</summary>
    private sealed class SignatureRead
    {
        public DocumentView v;
        public List<SignatureReport> reports;

        internal Task Run(BusyContext busy)
        {
            // No progress is reported, and the reports field is filled only once Signatures
            // returns.
            return Task.Run(() => reports = v.Doc.Signatures());
        }
    }

    /// <summary>Inserts a blank page.</summary>
    private sealed class BlankInsert
    {
        public DocumentView v;
        public int at;
        public SizeD s;

        internal void Insert()
        {
            // The new page takes the width and height held in s.
            v.Doc.InsertBlankPage(at, s.Width, s.Height);
        }
    }

    /// <summary>Invokes a command.</summary>
    private sealed class ButtonClick
    {
        public Action click;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // Runs the stored action as it is and ignores the sender and event data.
            click();
        }
    }

    /// <summary>Deletes a page.</summary>
    private sealed class PageDelete
    {
        public DocumentView v;
        public int page;

        internal void Delete()
        {
            v.Doc.DeletePage(page);
        }
    }

    /// <summary>Shows the update download's progress, once per whole percent.</summary>
    private sealed class UpdateProgress
    {
        public int shown;
        public MainWindow owner;

        internal void OnProgress(double p)
        {
            // Truncates the fraction to a whole percent, so 0.457 gives 45.
            int percent = (int)(p * 100);
            // Skips repeats of the same percent, and skips all updates once _updateBusy is false.
            // Because shown starts at 0, a first report below 1% is never shown.
            if (percent == shown || !owner._updateBusy)
                return;
            shown = percent;
            owner.ShowUpdateBar($"{qt.afi.ks()}{percent}{qt.afi.fe()}");
        }
    }

    /// <summary>Moves a page from one place to another.</summary>
    private sealed class PageDrag
    {
        public DocumentView v;
        public int from;
        public int to;

        internal void Move()
        {
            v.Doc.MovePage(from, to);
        }
    }

    /// <summary>Asks on the UI thread which OCR engine to use.</summary>
    private sealed class OcrRequest
    {
        public MainWindow owner;
        public string language;

        internal (IOcrEngine, string, int) Choose(int pages)
        {
            // Blocks the calling thread until ChooseOcr, run on the UI thread, returns its choice.
            var choice = Dispatcher.UIThread.InvokeAsync<OcrChoice>(() => owner.ChooseOcr(pages)).GetAwaiter().GetResult();
            // When no engine is available, throws a PdfException built from choice.Unavailable.
            // Otherwise it returns the engine, the stored language and choice.AtOnce.
            return (choice.Engine ?? throw new PdfException(choice.Unavailable, false), language, choice.AtOnce);
        }
    }

    /// <summary>Saves a rendered page as PNG or JPEG.</summary>
    private sealed class ImageSave
    {
        public bool jpeg;

        internal void Save(RenderedPage image, string path)
        {
            // A false jpeg flag writes a PNG.
            ImageIO.Save(image, path, jpeg);
        }
    }

    /// <summary>Stamps a header or footer on every page.</summary>
    private sealed class HeaderFooterStamp
    {
        public string text;
        public StampPosition position;
        public float size;
        public ElementProps d;

        internal void Apply(PdfDocument doc)
        {
            // Takes the colour, margin, font and opacity from the element properties, while the
            // text, position and size come from this object's own fields.
            PageStamper.HeaderFooter(doc, text, position, size, d.Color, d.Margin, null, d.Font, d.Opacity);
        }
    }

    /// <summary>Stamps a watermark on every page.</summary>
    private sealed class WatermarkStamp
    {
        public string text;
        public float size;
        public ElementProps d;
        public double opacity;
        public double angle;

        internal void Apply(PdfDocument doc)
        {
            // Takes the opacity and angle from this object's fields, not from d. It passes null
            // where WatermarkEdit passes its page list.
            PageStamper.Watermark(doc, text, size, d.Color, opacity, angle, null, d.Font);
        }
    }

    /// <summary>Splits the document into files of a fixed number of pages.</summary>
    private sealed class SplitJob
    {
        public int per;
        public DocumentView v;
        public string folder;
        public int files;
        public int expected;
        public int total;
        public string stem;
        public bool stopped;

        internal Task Run(BusyContext busy)
        {
            return Task.Run(() =>
            {
                // Cancellation is checked before each part begins, and stopped records whether it
                // ended the loop. For example, with 10 pages and per 4, the parts are pages 1–4,
                // 5–8 and 9–10.
                for (int start = 0; start < total && !(stopped = busy.Token.IsCancellationRequested); start += per)
                {
                    busy.Report($"{qt.afi.kT()}{files + 1}{qt.afi.fi()}{expected}{qt.afi.kP()}", files, expected);
                    // Clamps the last part to the page count, so a short final part is allowed.
                    int end = Math.Min(total, start + per);
                    // Each extracted part is disposed once it is saved, so at most one part is
                    // held at a time.
                    using var part = v.Doc.ExtractPages(Enumerable.Range(start, end - start).ToList());
                    // With one page per file, the name carries a single page number; otherwise it
                    // carries the first and last page of the part.
                    string name = per != 1
                        ? $"{stem}{qt.afi.kt()}{start + 1}{qt.afi.kU()}{end}{qt.afi.fh()}"
                        : $"{stem}{qt.afi.kq()}{start + 1}{qt.afi.fh()}";
                    part.Save(Path.Combine(folder, name));
                    files++;
                }
            });
        }
    }

    /// <summary>Merges files into the open document, or into the first file.</summary>
    private sealed class MergeJob
    {
        public string[] files;
        public PdfDocument merged;
        public byte[] open;
        public bool stopped;

        internal Task Run(BusyContext busy)
        {
            return Task.Run(() =>
            {
                // When open bytes are present, every file is appended to a copy of the open
                // document. Otherwise the first file becomes the base and only the remaining files
                // are appended.
                var rest = open == null ? files.Skip(1).ToList() : files.ToList();
                merged = open != null ? PdfDocument.FromBytes(open, null) : PdfDocument.FromBytes(File.ReadAllBytes(files[0]), null);
                for (int i = 0; i < rest.Count && !(stopped = busy.Token.IsCancellationRequested); i++)
                {
                    // The done count is the index within the appended files, so the base file is
                    // not counted.
                    busy.Report(Path.GetFileName(rest[i]), i, rest.Count);
                    // Each source is disposed right after it is appended.
                    using (var part = PdfDocument.Open(rest[i], null))
                        merged.Append(part, null);
                }
            });
        }
    }

    /// <summary>Builds a document with one image per page, fitted within A4.</summary>
    private sealed class ImagesJob
    {
        public string[] files;
        public PdfDocument doc;
        public bool stopped;

        internal Task Run(BusyContext busy)
        {
            return Task.Run(() =>
            {
                for (int i = 0; i < files.Length && !(stopped = busy.Token.IsCancellationRequested); i++)
                {
                    busy.Report(Path.GetFileName(files[i]), i, files.Length);
                    var (data, width, height) = ImageIO.Load(files[i]);
                    // Multiplying by 0.75 (72/96) turns the pixel size into points.
                    double w = width * 0.75, h = height * 0.75;
                    // The fit is capped at 1, so small images are never enlarged. For example, a
                    // 1600×1200 image becomes 1200×900 points, and min(595/1200, 842/900) ≈ 0.496
                    // shrinks it to 595×446.
                    double fit = Math.Min(1, Math.Min(595 / w, 842 / h));
                    w *= fit;
                    h *= fit;
                    // The first image creates the document. Each later image inserts a page at
                    // index i, which keeps the pages in the same order as the files.
                    if (doc == null)
                        doc = PdfDocument.CreateBlank(w, h, 1);
                    else
                        doc.InsertBlankPage(i, w, h);
                    // The image fills its whole page, from the origin to the fitted size.
                    doc.AddImage(i, data, width, height, new RectD(0, 0, w, h));
                }
            });
        }
    }

    /// <summary>Saves the chosen pages as images; stopped between pages.</summary>
    private sealed class PageImageExport
    {
        public DocumentView v;
        public string folder;
        public List<int> pages;
        public bool stopped;
        public int saved;
        public double scale;
        public string stem;
        public bool jpeg;

        internal Task Run(BusyContext busy)
        {
            return Task.Run(() =>
            {
                // Pages are visited in the order the list gives, and cancellation is checked
                // before each one.
                foreach (var i in pages)
                    if ((stopped = busy.Token.IsCancellationRequested))
                        break;
                    else
                    {
                        // Progress uses the saved count rather than the page index, so the bar
                        // still advances evenly when the list skips pages.
                        busy.Report($"{qt.afi.aF()}{i + 1}{qt.afi.kP()}", saved, pages.Count);
                        var image = v.Doc.Render(i, scale, true);
                        // The file name is built from the stem and the one-based page number, with
                        // a JPEG or PNG ending to match the format.
                        var path = Path.Combine(folder, $"{stem}{qt.afi.kq()}{i + 1}{qt.afi.X()}{(jpeg ? qt.afi.kV() : qt.afi.ku())}");
                        ImageIO.Save(image, path, jpeg);
                        saved++;
                    }
            });
        }
    }

    /// <summary>Collects the text one page at a time; stopped between pages, never mid-parse.</summary>
    private sealed class TextExport
    {
        public DocumentView v;
        public System.Text.StringBuilder sb;
        public bool stopped;

        internal Task Run(BusyContext busy)
        {
            return Task.Run(() =>
            {
                int pages = v.Doc.PageCount;
                for (int i = 0; i < pages; i++)
                {
                    if ((stopped = busy.Token.IsCancellationRequested))
                        break;
                    busy.Report($"{qt.afi.aF()}{i + 1}{qt.afi.kP()}", i, pages);
                    // Each page's text is followed by a blank line that separates it from the next
                    // page.
                    sb.AppendLine(v.Doc.GetPageText(i));
                    sb.AppendLine();
                }
            });
        }
    }

    /// <summary>Places a visible signature on the first or last page.</summary>
    private sealed class SignaturePlace
    {
        public int place;

        internal SignRequest Place(PdfDocument document, SignRequest q)
        {
            // A place of 0 leaves the request untouched, 1 means the first page, and any other
            // value means the last page.
            if (place == 0)
                return q;
            int page = place == 1 ? 0 : document.PageCount - 1;
            // The with expression returns a copy of the request, with the page and an area
            // computed from that page's size.
            return q with { Page = page, Area = SignatureArea(document.GetPageSize(page), false) };
        }
    }

    /// <summary>Keeps the elements on the current page.</summary>
    private sealed class CurrentPageFilter
    {
        public DocumentView v;

        internal bool IsOnPage(ElementInfo e)
        {
            // Compares against CurrentPage at the time of each call, so the filter follows page
            // changes made after it was created.
            return e.Page == v.CurrentPage;
        }
    }

    /// <summary>Writes the watermark from the dialog's reply over the chosen pages.</summary>
    private sealed class WatermarkEdit
    {
        public Dictionary<string, string> r;
        public DocumentView v;
        public string set;
        public ElementProps d;
        public List<int> pages;

        internal void Apply()
        {
            // When the reply for this key equals qt.afi.eB(), the same value ToField uses for a
            // ticked box, existing watermarks are removed first, so the new one replaces them
            // instead of stacking.
            if (Val(r, qt.afi.EY()) == qt.afi.eB())
                v.Doc.RemoveStamps(StampKind.Watermark);
            // Size, opacity and angle are read with Num. The opacity is a percent divided by 100,
            // so 20 becomes 0.2, and the angle is negated before it is passed on. Watermark's
            // return value is kept in set.
            set = PageStamper.Watermark(v.Doc, Val(r, qt.afi.hH()),
                (float)Num(r, qt.afi.kv(), 64, 6, 300),
                d.Color,
                Num(r, qt.afi.Iv(), 20, 1, 100) / 100.0,
                -Num(r, qt.afi.kW(), -45, -360, 360),
                pages, d.Font);
        }
    }

    /// <summary>Counts each kind of stamp and removes the kinds that were ticked.</summary>
    private sealed class StampRemoval
    {
        public DocumentView v;
        public int[] counts;
        public Dictionary<string, string> r;
        public int removed;

        internal int Count((StampKind Kind, string Key, string Label) k)
        {
            // Called once for each stamp kind to fill the counts that ToField later reads by the
            // same index.
            return v.Doc.CountStamps(k.Kind);
        }

        internal Field ToField((StampKind Kind, string Key, string Label) k, int i)
        {
            // The label shows how many stamps of that kind exist, and the box starts ticked only
            // when that count is above zero.
            return new Field(k.Key, $"{k.Label}{qt.afi.dX()}{counts[i]}{qt.afi.kw()}",
                counts[i] > 0 ? qt.afi.eB() : qt.afi.ea(), FieldKind.Check, null);
        }

        internal void Remove()
        {
            // Only the ticked kinds are removed, and removed adds up what each RemoveStamps call
            // returns.
            foreach (var (kind, key, _) in s_stampKinds)
                if (Val(r, key) == qt.afi.eB())
                    removed += v.Doc.RemoveStamps(kind);
        }
    }

    /// <summary>The watermark dialog's reply and target.</summary>
    private sealed partial class WatermarkApply
    {
        public Dictionary<string, string> r;
        public DocumentView v;
        public string set;
        public ElementProps d;
        public List<int> pages;
    }
}
