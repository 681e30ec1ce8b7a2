/*
 * Handles dragging thumbnails to reorder pages, the comment toggle, cutting part of a rendered
 * page into a picture, the scanned-page notice, a default signature box, a signature report and
 * the update bar. Page dragging keeps its state in shared fields: a press records it, a move turns
 * it into a drag once the pointer travels far enough, and a release calls MovePageTo. The scan and
 * update bars are built once, then refreshed by UpdateScanBar and ShowUpdateBar from window state.
 * Update checks run when the window opens and on a timer, and closing may hand a downloaded file
 * to the installer.
 */
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WindowsPdf.Core;
using WindowsPdf.Core.Signing;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// All three handlers tunnel, so the list sees pointer events before its item containers do.
    /// The release handler also accepts events already marked handled, so the drag state and
    /// highlight are cleared even when a child handles the release.
    /// </summary>
    private void SetUpPageDragging()
    {
        _thumbs.AddHandler(InputElement.PointerPressedEvent, (_, e) => {
            // Only a left press starts tracking. Any other button stores -1, and then the move and
            // release handlers do nothing.
            _dragPage = e.GetCurrentPoint(_thumbs).Properties.IsLeftButtonPressed ? ThumbAt(e.GetPosition(_thumbs)) : -1;
            _dragPageFrom = e.GetPosition(_thumbs);
            _draggingPage = false;
        }, RoutingStrategies.Tunnel);
        _thumbs.AddHandler(InputElement.PointerMovedEvent, (_, e) => {
            if (_dragPage < 0) return;
            var at = e.GetPosition(_thumbs);
            // Once dragging has begun the threshold is skipped, so moving back near the start
            // point still counts as a drag.
            if (!_draggingPage && Math.Abs(at.Y - _dragPageFrom.Y) < 10) return;   // a click, not a drag
            _draggingPage = true;
            _thumbs.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
            ShowDropPlace(ThumbAt(at));
            // ShowDropPlace has just set _dropPage, which is -1 when the pointer is over no
            // thumbnail, so no message is shown then.
            if (_dropPage >= 0) SetStatus($"Move page {_dragPage + 1} to {_dropPage + 1}. Release to move it, or press Esc to leave it.");
        }, RoutingStrategies.Tunnel);
        _thumbs.AddHandler(InputElement.PointerReleasedEvent, (_, e) => {
            var from = _dragPage;
            // The target is found again at the release point rather than read from _dropPage, and
            // a release without a drag gives -1.
            var to = _draggingPage ? ThumbAt(e.GetPosition(_thumbs)) : -1;
            // State is reset before any move, so the next press starts clean whether or not the
            // move happens.
            _dragPage = -1;
            _draggingPage = false;
            _thumbs.Cursor = Cursor.Default;
            ShowDropPlace(-1);
            if (from >= 0 && to >= 0 && from != to) MovePageTo(from, to);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }


    /// <summary>
    /// Translates each container's top-left corner into list coordinates and returns the first item
    /// whose vertical span holds the point, with X only required to lie within the list's width.
    /// Items with no container are skipped. For a container at Y 120 with height 90, Y 120 up to
    /// but not including 210 matches.
    /// </summary>
    private int ThumbAt(Point at)
    {
        for (var i = 0; i < _thumbs.Items.Count; i++)
        {
            if (_thumbs.ContainerFromIndex(i) is not { } box) continue;
            var top = box.TranslatePoint(new Point(0, 0), _thumbs);
            if (top == null) continue;
            if (at.Y >= top.Value.Y && at.Y < top.Value.Y + box.Bounds.Height && at.X >= 0 && at.X <= _thumbs.Bounds.Width) return i;
        }
        return -1;
    }


    /// <summary>
    /// Only the drop target is tinted, never the page being dragged, and -1 clears every tint.
    /// Items that are not Panel instances are left untouched.
    /// </summary>
    private void ShowDropPlace(int index)
    {
        _dropPage = index;
        for (var i = 0; i < _thumbs.Items.Count; i++)
            if (_thumbs.Items[i] is Avalonia.Controls.Panel panel)
                panel.Background = i == index && index != _dragPage ? new SolidColorBrush(Ui.RedColor, 0.25) : null;
    }


    internal void MovePageTo(int from, int to)
    {
        // EnsureEdit is checked first. Then both indices must be existing pages and must differ.
        if (!EnsureEdit() || View is not { } v || from < 0 || to < 0 || from >= v.Doc.PageCount || to >= v.Doc.PageCount || from == to) return;
        // If Mutate reports failure, the view and the status text are left as they were.
        if (!v.Mutate(() => v.Doc.MovePage(from, to), -1, true, null)) return;
        v.GoToPage(to);
        SetStatus($"Page {from + 1} is now page {to + 1}. Undo puts it back.");
    }


    private void ToggleComments()
    {
        if (View is not { } v) { SetStatus("Open a document first."); return; }
        // The flag is kept on the view, so each open view has its own setting.
        v.ShowComments = !v.ShowComments;
        SetStatus(v.ShowComments ? "The comments show again in the sheet." : "The comments are hidden in the sheet - print and saved pictures leave them out too. Hide again the same way.");
    }


    internal Control? ThumbContainer(int index) => _thumbs.ContainerFromIndex(index);

    internal Func<RenderedPage, Task>? PictureClipboard { get; set; }


    /// <summary>
    /// Renders the whole page, then copies just the rows of the requested area into a packed buffer
    /// with 4 bytes per pixel.
    /// </summary>
    internal static RenderedPage SnapshotOf(PdfDocument doc, int page, RectD area, bool comments = true)
    {
        // The scale is capped at 2.7777777777777777 and otherwise keeps the bitmap near 30,000,000
        // pixels. For a 612 by 792 page, sqrt(30,000,000 / 484,704) is about 7.87, so the cap
        // applies. For a 5000 by 5000 page the scale is sqrt(1.2), about 1.095. Math.Max keeps a
        // zero-size page from dividing by zero.
        var scale = Math.Min(2.7777777777777777, Math.Sqrt(30_000_000.0 / Math.Max(1.0, doc.GetPageSize(page).Width * doc.GetPageSize(page).Height)));
        var whole = doc.Render(page, scale, comments, true);
        // The start is floored and the end rounded up, and both are clamped to the bitmap. The end
        // is at least one pixel past the start, so the cut is never empty. At scale 2, X 10.3 and
        // Right 20.2 give x0 20 and x1 41.
        var x0 = Math.Clamp((int)(area.X * scale), 0, whole.Width - 1);
        var y0 = Math.Clamp((int)(area.Y * scale), 0, whole.Height - 1);
        var x1 = Math.Clamp((int)Math.Ceiling(area.Right * scale), x0 + 1, whole.Width);
        var y1 = Math.Clamp((int)Math.Ceiling(area.Bottom * scale), y0 + 1, whole.Height);
        var part = new byte[(x1 - x0) * (y1 - y0) * 4];
        // Each source row begins at y times the stride, which may be wider than width times 4, and
        // lands packed in the target.
        for (var y = y0; y < y1; y++)
            Array.Copy(whole.Pixels, y * whole.Stride + x0 * 4, part, (y - y0) * (x1 - x0) * 4, (x1 - x0) * 4);
        return new RenderedPage(part, x1 - x0, y1 - y0);
    }

    internal bool ScanNoticeShown => _scanBar.IsVisible;
    internal string ScanNoticeText => _scanText.Text ?? "";
    internal Button ScanNoticeButton => _scanAction;
    private Control BuildScanBar()
    {
        _scanText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Ui.Ink, VerticalAlignment = VerticalAlignment.Center };
        _scanAction = new Button { Classes = { "primary" }, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _scanAction.Click += (_, _) => {
            if (!_license.GetStatus().IsValid) { OpenLink(LicenceDialog.StoreUri); return; }
            SelectRibbonTab(0);
            // The first ribbon tab is selected before the tool, so text editing starts on that
            // tab.
            SetTool(Tool.EditText);
        };
        var asked = new Chip("Not now", Ui.Muted, Ui.Hover, Ui.Hover, null, null, 11, new Thickness(7, 4), null);
        asked.Margin = new Thickness(8, 0, 0, 0);
        asked.VerticalAlignment = VerticalAlignment.Center;
        asked.Click += () => {
            // The dismissal is stored per view in _scanBarClosed, so the bar stays hidden for that
            // view but can still appear for others.
            if (View is { } current) _scanBarClosed.AddOrUpdate(current, current);
            UpdateScanBar();
        };

        var bar = new DockPanel();
        DockPanel.SetDock(asked, Dock.Right);
        DockPanel.SetDock(_scanAction, Dock.Right);
        bar.Children.Add(asked);
        bar.Children.Add(_scanAction);
        bar.Children.Add(_scanText);

        _scanBar = new Border
        {
            Child = bar,
            IsVisible = false,
            Padding = new Thickness(14, 8),
            Background = Ui.Panel,
            BorderBrush = Ui.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        return _scanBar;
    }


    private void UpdateScanBar()
    {
        var current = View;
        // The bar shows only for an open, not dismissed view whose LooksScanned is true. Text and
        // button are filled in only when the bar is shown.
        var show = current is not null && !_scanBarClosed.TryGetValue(current, out _) && current.LooksScanned;
        _scanBar.IsVisible = show;
        if (!show) return;

        var premium = _license.GetStatus().IsValid;
        _scanText.Text = Loc.T(premium
            ? "This page is a scanned image, so there is no text on it to find or fix. Fix wrong words and typos now."
            : "This page is a scanned image, so there is no text on it to find or fix. Fix wrong words and typos now.");
        // The label follows the same _license check that the click handler uses to choose between
        // the link and the text tool.
        _scanAction.Content = Loc.T(premium ? "Edit words" : "Get the way to change text");
    }

    internal Func<List<X509Certificate2>>? InstalledCertificates { get => _certificatesInMyStore; set => _certificatesInMyStore = value!; }

    private static RectD SignatureArea(SizeD page, bool left)
    {
        // The box is at most 220 by 70 and sits 36 units in from the edges. On the right side of a
        // 612 by 792 page that gives x = 612 - 220 - 36 = 356 and y = 792 - 70 - 36 = 686. The
        // offset is never below 0.
        var width = Math.Min(220, page.Width - 40);
        var height = Math.Min(70, page.Height - 40);
        return new RectD(left ? 36 : Math.Max(0, page.Width - width - 36), Math.Max(0, page.Height - height - 36), width, height);
    }

    /// <summary>
    /// Writes one block per report, ending with a blank line. Intact reports add lines for
    /// coverage, trust, certification level and any problem. A broken report shows only its
    /// problem. changedHere adds one more line after all blocks.
    /// </summary>
    internal static string DescribeSignatures(IReadOnlyList<SignatureReport> reports, bool changedHere)
    {
        var text = new StringBuilder();
        foreach (var report in reports)
        {
            text.AppendLine($"{report.Number}{report.Signer}");
            if (!report.Intact)
                text.AppendLine("" + report.Problem);
            else
            {
                text.AppendLine("");
                if (!report.CoversWholeFile) text.AppendLine("");
                text.AppendLine(report.Trusted ? "" + report.Issuer + "" : "");
                if (report.Certification == CertifyLevel.NoChanges) text.AppendLine("");
                else if (report.Certification != CertifyLevel.None)
                    text.AppendLine("" + (report.Certification == CertifyLevel.FormFillingAndComments ? "" : "") + "");
                if (report.Problem != null) text.AppendLine("" + report.Problem);
            }
            if (report.SignedAt is { } signedAt) text.AppendLine($"{signedAt.LocalDateTime}");
            // Reason is read without a null check, so it must be at least an empty string.
            if (report.Reason.Length > 0) text.AppendLine("" + report.Reason);
            text.AppendLine();
        }
        if (changedHere) text.AppendLine("");
        text.Append("");
        return text.ToString();
    }

    internal bool UpdateBarVisible => _updateBar?.IsVisible ?? false;
    internal string UpdateBarText => _updateText.Text ?? "";
    internal Button UpdateNowButton => _updateNow;
    internal Button UpdateNotesButton => _updateNotes;
    internal Button UpdateLaterButton => _updateLater;
    internal Task? UpdateWork { get; private set; }

    private Control BuildUpdateBar()
    {
        // Now keeps its task in UpdateWork so it can be awaited later, while the notes task is
        // discarded.
        _updateNow = Button("", () => { UpdateWork = GetUpdate(); }, true);
        _updateNotes = Button("", () => { _ = ShowReleaseNotes(); }, false);
        // Later sets _updateDismissed, which keeps the bar hidden until Offer receives a different
        // update.
        _updateLater = Button("", () => {
            _updateDismissed = true;
            ShowUpdateBar(null);
        }, false);
        _updateText.VerticalAlignment = VerticalAlignment.Center;
        _updateText.TextWrapping = TextWrapping.Wrap;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_updateText);
        row.Children.Add(_updateNow);
        row.Children.Add(_updateNotes);
        row.Children.Add(_updateLater);
        _updateBar = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 246, 214), 1),
            Padding = new Thickness(16, 7),
            Child = row,
            IsVisible = false,
        };
        return _updateBar;
    }

    private void StartUpdateWatch()
    {
        // Without an update source nothing is set up: no timer, no check on open and no install on
        // close.
        if (_updates == null) return;
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        _updateTimer.Tick += (_, _) => {
            // Timer checks are skipped while update work is busy. The check on open does not test
            // that flag.
            if (_prefs.AutoCheckUpdates && !_updateBusy) UpdateWork = CheckForUpdatesAsync();
        };
        _updateTimer.Start();
        Opened += (_, _) => {
            if (_prefs.AutoCheckUpdates) UpdateWork = CheckForUpdatesAsync();
        };
        Closed += (_, _) => {
            _updateTimer.Stop();
            // The install is handed over before the update source is disposed.
            InstallOnExit();
            (_updates as IDisposable)?.Dispose();
        };
    }

    private void Offer(UpdateInfo found)
    {
        // An update different from the current one clears the downloaded file and the dismissal,
        // so it is offered again even after Later. Offering the same update again keeps both.
        if (_update?.Version != found.Version)
        {
            _updateFile = null!;
            _updateDismissed = false;
        }
        _update = found;
        ShowUpdateBar(null);
    }

    private void ShowUpdateBar(string? progress = null)
    {
        // Nothing is shown until the bar, the update source and an offer all exist. A progress
        // text replaces the normal message, Now is disabled while work is busy, and the notes
        // button shows only when notes text exists.
        if (_updateBar == null || _updates == null || _update == null) return;
        var version = _update.Version.ToString(3);
        _updateText.Text = Loc.T(progress ?? (_updateFile != null ? "" + version + "" : "" + version + ""));
        _updateNow.Content = Loc.T(_updates.CurrentChannel != global::Licensing.Channel.Stable ? "" : _updateFile != null ? "" : "");
        _updateNow.IsEnabled = !_updateBusy;
        _updateNotes.IsVisible = _update.FileName.Length > 0;   // the checker keeps the release notes there
        _updateBar.IsVisible = !_updateDismissed;
    }

    private Task ShowReleaseNotes()
    {
        if (_update != null) return Dialogs.Message(this, "", _update.Version.ToString(3) + "" + _update.FileName);
        return Task.CompletedTask;
    }

    private void InstallOnExit()
    {
        // Runs at most once, needs auto install to be on, and requires an offered, downloaded, not
        // dismissed update.
        if (_updateStarted || !_prefs.AutoInstallUpdates) return;
        if (_updates is not { } updates || updates.CurrentChannel != global::Licensing.Channel.Stable) return;
        if (_update is not { } update || _updateFile is not { } file || _updateDismissed) return;
        try
        {
            _updates.SaveAs(update, file, false);
            // The flag is set only after the call returns, so an A.g failure is only traced and
            // leaves it unset.
            _updateStarted = true;
        }
        catch (global::Licensing.UpdateException e) { Trace.WriteLine(e.Message); }
    }
}
