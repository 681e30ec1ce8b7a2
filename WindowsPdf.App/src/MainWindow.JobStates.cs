/*
 * Helpers for the main window that carry the state each background job, event handler or callback
 * needs. Long jobs such as reading scanned pages, converting office files, scanning, opening,
 * saving, exporting and undoing each keep their inputs in fields and run their heavy call through
 * Task.Run or a view task. They report progress through a BusyContext and stop when its Token is
 * cancelled. Small adapter classes bind a fixed value (a pane index, a tool, a tab, a path) to a
 * parameterless callback on the owning window. TabHandlers routes one document tab's events back
 * to the window, acting only while that tab's view is the active one.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace WindowsPdf.App
{
    internal sealed partial class MainWindow : Window
    {
        private sealed partial class vr
        {
            /// <summary>
            /// Reads the pages listed in bgn.bgh.scans from the view's document, using the engine,
            /// language and AtOnce setting from bgn.choice. Progress goes to ReportPage, and the
            /// busy token is passed in so cancelling the busy job can stop the run.
            /// </summary>
            internal WindowsPdf.Core.OcrService.OcrRun ReadPages()
            {
                // The ReportPage delegate is created once and cached in bgo, so repeated runs
                // reuse the same delegate instead of allocating a new one.
                return WindowsPdf.Core.OcrService.ReadPages(bgn.bgh.v.Doc, (System.Collections.Generic.IReadOnlyList<int>)bgn.bgh.scans, bgn.choice.Engine, bgn.choice.Language, bgn.choice.AtOnce, false, bgo ?? (bgo = new System.Action<int>(ReportPage)), busy.Token);
            }

            /// <summary>
            /// Progress callback for ReadPages, where done is the number of pages finished so far.
            /// </summary>
            internal void ReportPage(int done)
            {
                BusyContext context = busy;
                // Joins the done count, a qt.afi piece, the total scan count, another qt.afi piece
                // and the choice description. For example, with 3 of 10 pages done the text starts
                // with 3, then holds 10, then ends with the description.
                string formatted = $"{done}{qt.afi.fi()}{bgn.bgh.scans.Count}{qt.afi.KX()}{bgn.choice.Description}";
                // Passes the same numbers as done and total, so a progress bar would read 3 of 10
                // in the example above.
                context.Report(formatted, done, bgn.bgh.scans.Count);
            }
        }
        /// <summary>
        /// Holds one page's link candidates, with r.Item1 as the page index and r.Item2 as a list
        /// of links. It filters out candidates the page already has and pairs the rest with their
        /// page index.
        /// </summary>
        sealed class LinkCandidates
        {
            public System.ValueTuple<int, System.Collections.Generic.List<WindowsPdf.Core.PageLink>> r;

            /// <summary>
            /// Gives access to the document view through its v field.
            /// </summary>
            public MainWindow.vo scope;

            public LinkCandidates()
            {
            }

            /// <summary>
            /// Returns true only when no link already on page r.Item1 covers the centre of found.
            /// The page's links are fetched again on every call, so a link added between calls is
            /// taken into account.
            /// </summary>
            internal bool IsNew(WindowsPdf.Core.PageLink found)
            {
                MainWindow.LinkMatch match = new MainWindow.LinkMatch();
                match.found = found;
                return !System.Linq.Enumerable.Any((System.Collections.Generic.IEnumerable<WindowsPdf.Core.PageLink>)scope.v.Doc.GetPageLinks(r.Item1), new System.Func<WindowsPdf.Core.PageLink, bool>(match.Covers));
            }

            /// <summary>
            /// Pairs a kept candidate with the page index from r, so candidates from several pages
            /// can be gathered into one sequence.
            /// </summary>
            internal System.ValueTuple<int, WindowsPdf.Core.PageLink> OnPage(WindowsPdf.Core.PageLink found)
            {
                return new System.ValueTuple<int, WindowsPdf.Core.PageLink>(r.Item1, found);
            }
        }
        /// <summary>
        /// Predicate state for IsNew, which carries the candidate link being tested against each
        /// existing link.
        /// </summary>
        sealed class LinkMatch
        {
            public WindowsPdf.Core.PageLink found;

            public LinkMatch()
            {
            }

            /// <summary>
            /// Tests whether an existing link's bounds contain the centre of the candidate's
            /// bounds. The second argument, 2.0, is passed to RectD.Contains.
            /// </summary>
            internal bool Covers(WindowsPdf.Core.PageLink have)
            {
                WindowsPdf.Core.RectD bounds = have.Bounds;
                // Centre example: bounds X=100, Y=200, Width=40, Height=10 give the point (120,
                // 205).
                WindowsPdf.Core.PointD center = new WindowsPdf.Core.PointD(found.Bounds.X + found.Bounds.Width / 2.0, found.Bounds.Y + found.Bounds.Height / 2.0);
                return bounds.Contains(center, 2.0);
            }
        }
        /// <summary>
        /// Shares one DocumentView between several callbacks, so they all act on the view that was
        /// current when the scope was filled.
        /// </summary>
        sealed class ViewScope
        {
            public DocumentView v;

            public ViewScope()
            {
            }
        }
        /// <summary>
        /// Holds what is needed to add one attachment, so the add can run later as a parameterless
        /// call.
        /// </summary>
        sealed class AttachmentAdd
        {
            public string file;

            public byte[] bytes;

            public MainWindow.ViewScope scope;

            public AttachmentAdd()
            {
            }

            internal void Add()
            {
                // Only the file-name part of the path becomes the attachment name. For example, a
                // path ending in folder\report.txt adds an attachment called report.txt with the
                // stored bytes.
                scope.v.Doc.AddAttachment(System.IO.Path.GetFileName(file), bytes);
            }
        }
        /// <summary>
        /// Holds a view and an attachment so that the attachment can be deleted later as a
        /// parameterless call.
        /// </summary>
        sealed class AttachmentDelete
        {
            public DocumentView v;

            public WindowsPdf.Core.PdfAttachment attachment;

            public AttachmentDelete()
            {
            }

            internal void Delete()
            {
                // Deletes by the attachment's stored Index, so that index must still match the
                // document's attachment list when Delete runs.
                v.Doc.DeleteAttachment(attachment.Index);
            }
        }
        /// <summary>
        /// Holds the list of files picked for office conversion, together with the window that
        /// chooses a converter for each one.
        /// </summary>
        sealed class OfficeFiles
        {
            public MainWindow owner;

            public System.Collections.Generic.IReadOnlyList<string> files;

            public OfficeFiles()
            {
            }

            /// <summary>
            /// Predicate that is true when the window has no converter for file f, so such files
            /// can be found or removed before a merge.
            /// </summary>
            internal bool NotConvertible(string f)
            {
                return owner.OfficeConverterFor(f) == null;
            }
        }
        /// <summary>
        /// State shared by one office-to-PDF merge. work is the folder that receives the converted
        /// files, input supplies the source files, and result gathers the merged document.
        /// </summary>
        sealed class OfficeMerge
        {
            public string work;

            /// <summary>
            /// Stays null until the first file has been converted. After that it owns the merged
            /// document, including after a cancel or failure partway through, when it holds only
            /// the files done so far.
            /// </summary>
            public WindowsPdf.Core.PdfDocument result;

            public MainWindow.OfficeFiles input;

            public OfficeMerge()
            {
            }

            /// <summary>
            /// Starts ConvertAll on the thread pool with this merge and the given busy context. The
            /// returned task finishes when every file has been converted or when a conversion
            /// throws.
            /// </summary>
            internal System.Threading.Tasks.Task Run(BusyContext busy)
            {
                MainWindow.OfficeMergeRun run = new MainWindow.OfficeMergeRun();
                run.merge = this;
                run.busy = busy;
                return System.Threading.Tasks.Task.Run(run.ConvertAll);
            }
        }
        sealed class OfficeMergeRun
        {
            public BusyContext busy;

            public MainWindow.OfficeMerge merge;

            public OfficeMergeRun()
            {
            }

            /// <summary>
            /// Converts each input file in order into the work folder, loads the converted file as
            /// a PDF and appends it to merge.result. Each file's converter comes straight from
            /// OfficeConverterFor and is used without a null check, so every file must have a
            /// converter.
            /// </summary>
            internal void ConvertAll()
            {
                for (int i = 0; i < merge.input.files.Count; i++)
                {
                    System.Threading.CancellationToken token = busy.Token;
                    // Cancellation is checked before each file starts. A file that is already
                    // converting can only stop early through the token passed to Convert.
                    token.ThrowIfCancellationRequested();
                    WindowsPdf.Core.IOfficeConverter officeConverter = merge.input.owner.OfficeConverterFor(merge.input.files[i]);
                    // Reports i, the number of files finished before this one, so three files
                    // report 0/3, 1/3 and 2/3.
                    busy.Report(System.IO.Path.GetFileName(merge.input.files[i]) + qt.afi.dX() + officeConverter.Name + qt.afi.Bn(), i, merge.input.files.Count);
                    string work = merge.work;
                    string formatted = $"{i}{qt.afi.fh()}";
                    // The target name is built from the loop index and a qt.afi piece, so every
                    // file gets its own target inside work.
                    string target = System.IO.Path.Combine(work, formatted);
                    officeConverter.Convert(merge.input.files[i], target, busy.Token);
                    WindowsPdf.Core.PdfDocument pdfDocument = WindowsPdf.Core.PdfDocument.FromBytes(System.IO.File.ReadAllBytes(target), null);
                    bool flag = merge.result == null;
                    // The first converted document becomes the result and is kept open. Every
                    // later one is appended to it and then disposed through using, because its
                    // pages have already been copied into result.
                    if (flag)
                    {
                        merge.result = pdfDocument;
                    }
                    else
                    {
                        using (pdfDocument)
                        {
                            merge.result.Append(pdfDocument, default(int?));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Holds a scan service and the scanner list it returns.
        /// </summary>
        sealed class ScannerQuery
        {
            public IScanService service;

            public System.Collections.Generic.List<ScannerDevice> scanners;

            public ScannerQuery()
            {
            }

            /// <summary>
            /// Runs service.Scanners on the thread pool, so that finding devices does not block the
            /// UI thread, and stores the returned list in scanners.
            /// </summary>
            internal async System.Threading.Tasks.Task LoadScanners(BusyContext busy)
            {
                scanners = await System.Threading.Tasks.Task.Run<System.Collections.Generic.List<ScannerDevice>>(new System.Func<System.Collections.Generic.List<ScannerDevice>>(service.Scanners));
            }
        }
        /// <summary>
        /// Scanner, settings and service for one scanning session. scanCall caches the delegate
        /// that performs one scan.
        /// </summary>
        sealed class ScanSetup
        {
            public IScanService service;

            public ScannerDevice scanner;

            public ScanSettings settings;

            public System.Func<byte[]> scanCall;

            public ScanSetup()
            {
            }
        }
        /// <summary>
        /// Counts the pages scanned so far in a session and links that count to the session's
        /// setup.
        /// </summary>
        sealed class ScanCount
        {
            public int pages;

            public MainWindow.ScanSetup setup;

            public ScanCount()
            {
            }
        }
        /// <summary>
        /// State for one scan step: the picture it produced and whether the session should stop
        /// after it.
        /// </summary>
        sealed class ScanStep
        {
            public byte[] picture;

            public bool stop;

            public MainWindow.ScanCount count;

            public ScanStep()
            {
            }

            internal async System.Threading.Tasks.Task ScanPage(BusyContext busy)
            {
                // Shows the number of the page about to be scanned, so pages=2 displays 3. Done
                // and total are both 0.
                busy.Report($"{qt.afi.aF()}{count.pages + 1}{qt.afi.kP()}", 0, 0);
                System.Func<byte[]> func = count.setup.scanCall;
                if (func == null)
                    func = count.setup.scanCall = () => count.setup.service.Scan(count.setup.scanner.Id, count.setup.settings);

                // The scan call gets no token, so once a scan has started it runs to completion
                // even if the busy job is cancelled.
                picture = await System.Threading.Tasks.Task.Run<byte[]>(func);
                // Cancellation is noted only after the page has arrived, so a page that was
                // already being scanned is still kept in picture.
                stop = busy.Token.IsCancellationRequested;
            }
        }
        /// <summary>
        /// Window-level handlers that need the window and the command-line arguments.
        /// </summary>
        sealed class StartupHandlers
        {
            public MainWindow owner;

            public string[] args;

            public StartupHandlers()
            {
            }

            /// <summary>
            /// While the window is not busy, keys are left unhandled and work as normal. While it
            /// is busy every key is swallowed, and Escape also cancels the running job.
            /// </summary>
            internal void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
            {
                if (!owner.IsBusy)
                {
                    return;
                }
                if (e.Key == Avalonia.Input.Key.Escape)
                {
                    owner.CancelBusy();
                }
                e.Handled = true;
            }

            /// <summary>
            /// Runs once the window is shown. It schedules a one-off Graphics.Succeeded call three
            /// seconds later, starts the licence check, and shows a status message when
            /// Graphics.Recovered is set. It then handles the arguments.
            /// </summary>
            internal void OnOpened(object? sender, System.EventArgs e)
            {
                DispatcherTimer.RunOnce(delegate ()
                {
                    Graphics.Succeeded(AppData.Folder);
                }, System.TimeSpan.FromSeconds(3.0));
                owner.CheckLicenceAtStart();
                bool recovered = Graphics.Recovered;
                if (recovered)
                {
                    owner.SetStatus(qt.afi.kO());
                }
                // When the qt.afi marker is among the arguments, only the argument right after it
                // is used, and it goes to ConvertFromShell. If the marker is the last argument,
                // nothing is converted or opened.
                int num = System.Array.IndexOf<string>(args, qt.afi.ko());
                if (num >= 0)
                {
                    if (num + 1 < args.Length)
                    {
                        owner.ConvertFromShell(args[num + 1]);
                    }
                }
                else
                {
                    // Without the marker, every argument that names an existing file is opened,
                    // and other arguments are skipped without any message.
                    foreach (string file in args)
                    {
                        bool exists = System.IO.File.Exists(file);
                        if (exists)
                        {
                            owner.OpenPath(file);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Handlers for the side panel's thumbnails, bookmarks and search box, plus switching
        /// between the panel's panes.
        /// </summary>
        sealed class SidePanel
        {
            public MainWindow owner;

            public System.Collections.Generic.List<Chip> chips;

            public Border host;

            public Control[] contents;

            public SidePanel()
            {
            }

            /// <summary>
            /// Ignores selection changes while owner._syncing is set, so that moving the thumbnail
            /// selection from code does not jump the view back. A SelectedIndex of -1 means nothing
            /// is selected.
            /// </summary>
            internal void OnThumbSelected(object? sender, SelectionChangedEventArgs e)
            {
                if (!owner._syncing && owner._thumbs.SelectedIndex >= 0)
                {
                    owner.View?.GoToPage(owner._thumbs.SelectedIndex, 0.0);
                }
            }

            internal void RotateLeft()
            {
                // Rotates the current page through PageOp, using -1 here and 1 in RotateRight.
                owner.PageOp(delegate (DocumentView v)
                {
                    v.Doc.RotatePage(v.CurrentPage, -1);
                });
            }

            internal void RotateRight()
            {
                owner.PageOp(delegate (DocumentView v)
                {
                    v.Doc.RotatePage(v.CurrentPage, 1);
                });
            }

            internal void DeletePage()
            {
                owner.DeletePage();
            }

            internal void MoveUp()
            {
                owner.MovePage(-1);
            }

            internal void MoveDown()
            {
                owner.MovePage(1);
            }

            /// <summary>
            /// Moves to a bookmark's page only when the item carries a BookmarkNode with PageIndex
            /// 0 or higher. Bookmarks with a negative index do nothing.
            /// </summary>
            internal void OnBookmarkSelected(object? sender, SelectionChangedEventArgs e)
            {
                TreeViewItem? treeViewItem = owner._bookmarks.SelectedItem as TreeViewItem;
                if (treeViewItem != null)
                {
                    WindowsPdf.Core.BookmarkNode? bookmarkNode = treeViewItem.Tag as WindowsPdf.Core.BookmarkNode;
                    if (bookmarkNode != null && bookmarkNode.PageIndex >= 0)
                    {
                        owner.View?.GoToPage(bookmarkNode.PageIndex, 0.0);
                    }
                }
            }

            internal void OnSearchKey(object? sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    // Return starts a search whose task is not awaited, and the key is marked
                    // handled so it goes no further.
                    _ = owner.RunSearch();
                    e.Handled = true;
                }
            }

            internal void OnSearchClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            {
                owner.RunSearch();
            }

            internal void OnPreviousHit(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            {
                owner.StepHit(-1);
            }

            internal void OnNextHit(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            {
                owner.StepHit(1);
            }

            /// <summary>
            /// Marks only the chip at index as active and places contents[index] in the host, so
            /// index must be valid for both chips and contents.
            /// </summary>
            internal void ShowPane(int index)
            {
                for (int i = 0; i < this.chips.Count; i++)
                {
                    this.chips[i].IsActive = (i == index);
                }
                this.host.Child = this.contents[index];
                // Pane 2 gets keyboard focus in the search box. The focus call is posted to the UI
                // dispatcher so that it runs after the new pane is in place.
                if (index == 2)
                {
                    Dispatcher.UIThread.Post(delegate ()
                    {
                        this.owner._searchBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
                    });
                }
            }
        }
        /// <summary>
        /// Turns a parameterless action into a click handler.
        /// </summary>
        sealed class ClickAction
        {
            public System.Action act;

            public ClickAction()
            {
            }

            internal void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
            {
                this.act();
            }
        }
        /// <summary>
        /// Binds a fixed pane index to ShowPane, so each chip can switch to its own pane through a
        /// parameterless call.
        /// </summary>
        sealed class PaneSwitch
        {
            public int index;

            public MainWindow.SidePanel panel;

            public PaneSwitch()
            {
            }

            internal void Show()
            {
                panel.ShowPane(index);
            }
        }
        /// <summary>
        /// Binds a fixed tool to SetTool.
        /// </summary>
        sealed class ToolSwitch
        {
            public MainWindow owner;

            public Tool tool;

            public ToolSwitch()
            {
            }

            internal void Select()
            {
                owner.SetTool(tool);
            }
        }
        /// <summary>
        /// Binds a fixed ribbon tab index to SelectRibbonTab.
        /// </summary>
        sealed class RibbonSwitch
        {
            public MainWindow owner;
            public int index;

            public RibbonSwitch()
            {
            }

            internal void Select()
            {
                owner.SelectRibbonTab(index);
            }
        }
        /// <summary>
        /// Binds a fixed file path to OpenPath, as used by entries in the recent-files list.
        /// </summary>
        sealed class RecentOpen
        {
            public string path;

            public MainWindow owner;

            public RecentOpen()
            {
            }

            internal void Open()
            {
                owner.OpenPath(path);
            }
        }
        /// <summary>
        /// Keeps the licence display up to date, using a timer and the online object.
        /// </summary>
        sealed class LicenceWatch
        {
            public MainWindow owner;

            public A.I online;

            public LicenceWatch()
            {
            }

            /// <summary>
            /// Posts UpdateLicenseUi to the UI thread, so the UI is updated on that thread
            /// whichever thread ran OnChanged.
            /// </summary>
            internal void OnChanged()
            {
                Dispatcher.UIThread.Post(new System.Action(this.owner.UpdateLicenseUi));
            }

            /// <summary>
            /// Updates the licence UI on every tick. A new online.A call starts only when
            /// online.b() is true and the previous _licenceCheck task has completed, so at most one
            /// of these tasks is pending at a time.
            /// </summary>
            internal void OnTick(object? sender, System.EventArgs e)
            {
                owner.UpdateLicenseUi();
                bool flag = online.b() && owner._licenceCheck.IsCompleted;
                if (flag)
                {
                    owner._licenceCheck = online.A(default(System.Threading.CancellationToken));
                }
            }

            /// <summary>
            /// Stops the timer first so that no tick runs during teardown, then passes OnChanged to
            /// online.a.
            /// </summary>
            internal void OnClosed(object? sender, System.EventArgs e)
            {
                this.owner._licenceTimer.Stop();
                online.a(OnChanged);
                (online as System.IDisposable)?.Dispose();
            }
        }
        /// <summary>
        /// Inputs for rendering one thumbnail, so the render can be handed off as a parameterless
        /// call.
        /// </summary>
        sealed class ThumbRender
        {
            public DocumentView v;

            public int index;

            public double scale;

            public ThumbRender()
            {
            }

            internal WindowsPdf.Core.RenderedPage Render()
            {
                // Renders page index at the given scale, passing true and null as the remaining
                // arguments.
                return v.Doc.Render(index, scale, true, null);
            }
        }
        /// <summary>
        /// Callbacks for one document tab. Each is bound to its own tab and view, so events from
        /// any tab reach the window with the right view attached.
        /// </summary>
        sealed class TabHandlers
        {
            public MainWindow owner;

            public Avalonia.Controls.TabItem tab;

            public DocumentView view;

            public TabHandlers()
            {
            }

            /// <summary>
            /// Returns owner._license.A().d() for this tab's view.
            /// </summary>
            internal bool LicenceFlagD()
            {
                return owner._license.A().d();
            }

            /// <summary>
            /// Returns owner._license.A().E() for this tab's view.
            /// </summary>
            internal bool LicenceFlagE()
            {
                return owner._license.A().E();
            }

            internal void OnPremiumOcr()
            {
                owner.ShowPremiumOcr();
            }

            internal void OnHandTool()
            {
                owner.SetTool(Tool.Hand);
            }

            internal void OnClose()
            {
                owner.CloseTab(tab);
            }

            internal void OnCreateLink(int page, System.Collections.Generic.IReadOnlyList<WindowsPdf.Core.RectD> areas, string suggestion)
            {
                owner.CreateLink(view, page, areas, suggestion);
            }

            internal void OnLinkCommand(int page, WindowsPdf.Core.PageLink link, LinkCommand command)
            {
                owner.OnLinkCommand(view, page, link, command);
            }

            internal void OnSnapshot(int page, WindowsPdf.Core.RectD area)
            {
                owner.TakeSnapshot(view, page, area);
            }

            internal void OnNewField(int page, WindowsPdf.Core.RectD area, WindowsPdf.Core.NewFieldKind kind)
            {
                owner.NewFormField(view, page, area, kind);
            }

            internal void OnEditField(WindowsPdf.Core.FormField field)
            {
                owner.EditFormField(view, field);
            }

            internal void OnSign(string name)
            {
                owner.DigitalSignature(name);
            }

            internal void OnPicture(WindowsPdf.Core.RenderedPage image, bool save)
            {
                owner.KeepPicture(image, save);
            }

            internal void OnFollowLink(string uri)
            {
                owner.FollowLink(uri);
            }

            /// <summary>
            /// Refreshes the shared panel only when this tab is the one being shown, so background
            /// tabs do not overwrite it.
            /// </summary>
            internal void OnPanelRefresh()
            {
                if (owner.View == view)
                {
                    owner._panel.Refresh();
                }
            }

            /// <summary>
            /// Updates panel values only for the active tab, for the same reason.
            /// </summary>
            internal void OnValuesChanged()
            {
                if (owner.View == view)
                {
                    owner._panel.UpdateValues();
                }
            }

            /// <summary>
            /// Flushes the panel whether or not this tab is active.
            /// </summary>
            internal void OnFlush()
            {
                owner._panel.Flush();
            }

            /// <summary>
            /// For the active tab this updates the window chrome and thumbnail selection, then
            /// prepares scan editing for the new current page, passing false.
            /// </summary>
            internal void OnPageChanged()
            {
                if (owner.View == view)
                {
                    owner.UpdateChrome();
                    owner.SyncThumbSelection();
                    view.PrepareScanEditing(view.CurrentPage, false);
                }
            }

            /// <summary>
            /// A page below 0 means the whole document changed, so all thumbnails and bookmarks are
            /// reloaded. Otherwise only that page's thumbnail is redrawn, using the current
            /// _thumbGen. Comments are refreshed in both cases.
            /// </summary>
            internal void OnDocumentChanged(int page)
            {
                if (owner.View == view)
                {
                    owner.UpdateChrome();
                    if (page < 0)
                    {
                        owner.LoadThumbnails();
                    }
                    else
                    {
                        owner.RenderThumb(view, page, owner._thumbGen);
                    }
                    owner.RefreshComments();
                    if (page < 0)
                    {
                        owner.LoadBookmarks();
                    }
                }
            }

            /// <summary>
            /// Sets the first zoom once the view has been laid out. An empty document is left
            /// alone, because page 0's size is needed.
            /// </summary>
            internal void OnFirstLayout()
            {
                if (view.Doc.PageCount != 0)
                {
                    // A saved zoom factor takes priority over the default-zoom preference.
                    double? zoomFactor = this.owner._prefs.ZoomFactor;
                    if (zoomFactor.HasValue)
                    {
                        this.view.SetZoom(zoomFactor.GetValueOrDefault());
                    }
                    else
                    {
                        if (this.owner._prefs.DefaultZoom == qt.afi.da())
                        {
                            this.view.FitWidth();
                        }
                        else
                        {
                            if (this.owner._prefs.DefaultZoom == qt.afi.db())
                            {
                                this.view.FitPage();
                            }
                            else
                            {
                                // With no preference set, the view fits the width only when page 0
                                // is wider than the view minus 60. For example, an 800-wide page
                                // in a 780-wide view fits (800 > 720), while in a 900-wide view it
                                // keeps the current zoom (800 > 840 is false).
                                if (view.Doc.GetPageSize(0).Width * 1.0 > view.Bounds.Width - 60.0)
                                {
                                    this.view.FitWidth();
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Path and optional password for one document to open. A null password is passed through
        /// as it is.
        /// </summary>
        sealed class OpenRequest
        {
            public string path;

            public string? password;

            public OpenRequest()
            {
            }
        }
        sealed class OpenJob
        {
            public WindowsPdf.Core.PdfDocument opened;

            public MainWindow.OpenRequest request;

            public OpenJob()
            {
            }

            /// <summary>
            /// Shows the file name with done and total both 0, then opens the document on the
            /// thread pool and stores it in opened.
            /// </summary>
            internal async System.Threading.Tasks.Task Load(BusyContext busy)
            {
                MainWindow.OpenCall call = new MainWindow.OpenCall();
                call.job = this;
                busy.Report(System.IO.Path.GetFileName(request.path), 0, 0);
                call.pw = request.password;
                opened = await System.Threading.Tasks.Task.Run<WindowsPdf.Core.PdfDocument>(new System.Func<WindowsPdf.Core.PdfDocument>(call.Open));
            }
        }
        /// <summary>
        /// Calls PdfDocument.Open with the request's path and the password copied into pw.
        /// </summary>
        sealed class OpenCall
        {
            public string? pw;

            public MainWindow.OpenJob job;

            public OpenCall()
            {
            }

            internal WindowsPdf.Core.PdfDocument Open()
            {
                return WindowsPdf.Core.PdfDocument.Open(job.request.path, pw);
            }
        }
        /// <summary>
        /// Inputs for saving one view's document to a path in the background.
        /// </summary>
        sealed class SaveJob
        {
            public string path;

            public DocumentView v;

            public System.Action saveCall;

            public SaveJob()
            {
            }

            internal async System.Threading.Tasks.Task Save(BusyContext busy)
            {
                busy.Report(System.IO.Path.GetFileName(path), 0, 0);
                System.Action action = saveCall;
                if (action == null)
                    action = saveCall = () => v.Doc.Save(path);

                await System.Threading.Tasks.Task.Run(action);
            }
        }
        /// <summary>
        /// Runs an undo, or a redo when redo is true, through the view's own background method and
        /// returns that task.
        /// </summary>
        sealed class UndoJob
        {
            public DocumentView v;

            public bool redo;

            public UndoJob()
            {
            }

            internal System.Threading.Tasks.Task Run(BusyContext busy)
            {
                return v.UndoInBackground(redo);
            }
        }
        /// <summary>
        /// Inputs for one text search in a view's document.
        /// </summary>
        sealed class SearchJob
        {
            public DocumentView v;

            public string text;

            public bool matchCase;

            public SearchJob()
            {
            }

            internal System.Collections.Generic.List<WindowsPdf.Core.SearchHit> Search()
            {
                // Passes the text, the case flag, false and 5000 to the document's Search.
                return v.Doc.Search(text, matchCase, false, 5000);
            }
        }
        /// <summary>
        /// Binds a page operation to a view, so it can run later as a parameterless call.
        /// </summary>
        sealed class PageOpCall
        {
            public System.Action<DocumentView> op;

            public DocumentView v;

            public PageOpCall()
            {
            }

            internal void Apply()
            {
                op(v);
            }
        }
        /// <summary>
        /// Inputs for exporting selected pages to a format and path. The outcome is also stored in
        /// result.
        /// </summary>
        sealed class ExportJob
        {
            public DocumentView v;

            public WindowsPdf.Core.Export.ExportFormat format;

            public string path;

            public System.Collections.Generic.IReadOnlyList<int> pages;

            public WindowsPdf.Core.Export.ExportResult result;

            public ExportJob()
            {
            }

            /// <summary>
            /// Runs the export on the thread pool. Progress and cancellation go through the given
            /// busy context.
            /// </summary>
            internal System.Threading.Tasks.Task Run(BusyContext busy)
            {
                MainWindow.ExportRun run = new MainWindow.ExportRun();
                run.job = this;
                run.busy = busy;
                return System.Threading.Tasks.Task.Run<WindowsPdf.Core.Export.ExportResult>(run.Save);
            }
        }
        sealed class ExportRun
        {
            public BusyContext busy;

            public MainWindow.ExportJob job;

            public System.Action<int, int> progress;

            public ExportRun()
            {
            }

            internal WindowsPdf.Core.Export.ExportResult Save()
            {
                // The progress delegate is created once and cached. The result is written to
                // job.result as well as returned.
                return job.result = WindowsPdf.Core.Export.DocumentExport.Save(job.v.Doc, job.format, job.path, job.pages, progress ?? (progress = new System.Action<int, int>(ReportPage)), busy.Token);
            }

            /// <summary>
            /// Turns an export progress step into a page label.
            /// </summary>
            internal void ReportPage(int done, int total)
            {
                BusyContext context = busy;
                // done is an index into job.pages, so it must be below pages.Count. The label
                // shows a one-based page number: with pages [4, 9] and done=1 it shows 10.
                string formatted = $"{qt.afi.aF()}{job.pages[done] + 1}{qt.afi.kP()}";
                context.Report(formatted, done, total);
            }
        }
        /// <summary>
        /// State for creating one form field: the values entered by the user in r, a target view,
        /// page and area, and the resulting design.
        /// </summary>
        sealed class FieldCreate
        {
            public MainWindow owner;
            public string name;

            public System.Collections.Generic.Dictionary<string, string> r;

            public DocumentView v;

            public int page;

            public WindowsPdf.Core.RectD area;

            public WindowsPdf.Core.FieldDesign design;

            public FieldCreate()
            {
            }

            /// <summary>
            /// Matches a field whose name equals the window's last radio group name.
            /// </summary>
            internal bool IsLastRadioGroup(WindowsPdf.Core.FormField f)
            {
                return f.Name == owner._lastRadioGroup;
            }

            /// <summary>
            /// Matches a field whose name equals the new field's name.
            /// </summary>
            internal bool HasName(WindowsPdf.Core.FormField f)
            {
                return f.Name == name;
            }

            /// <summary>
            /// Returns the trimmed value stored for key, or qt.afi.u() when the key is missing. For
            /// example, a stored " Total " gives "Total".
            /// </summary>
            internal string Value(string key)
            {
                string text;
                bool flag = !r.TryGetValue(key, out text);
                string result;
                if (flag)
                {
                    result = qt.afi.u();
                }
                else
                {
                    result = text.Trim();
                }
                return result;
            }

            /// <summary>
            /// Adds the designed field to page at area in the view's document.
            /// </summary>
            internal void Add()
            {
                v.Doc.AddFormField(page, area, design);
            }
        }
        private sealed partial class xc
        {
            /// <summary>
            /// Values entered by the user, keyed by text.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, string> r;

            public DocumentView v;

            /// <summary>
            /// The existing field, its view and its design, kept together for one field edit.
            /// </summary>
            public WindowsPdf.Core.FormField field;

            public WindowsPdf.Core.FieldDesign design;

            public xc()
            {
            }
        }
    }
}
