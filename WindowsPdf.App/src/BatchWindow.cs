/*
 * Lets the user build a list of PDF paths and choose one operation, then returns a positive dialog
 * result. Dropped items, picked files and picked folders all go through Add. Add expands folders,
 * filters the paths and removes duplicates, then calls Refresh. Refresh redraws the list box and
 * the counter from _files and sets whether Continue is enabled. The list box rows are built in the
 * same order as _files, so a selected row index is also an index into _files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace WindowsPdf.App;

/// <summary>Collects PDFs from files and folders, plus the operation to run on them. A folder adds its PDFs.</summary>
internal sealed class BatchWindow : Window
{
    readonly ListBox _list;
    readonly TextBlock _count;
    /// <summary>
    /// Holds the real batch; the list box only shows text built from it, so every change here must
    /// be followed by Refresh.
    /// </summary>
    readonly List<string> _files;

    /// <summary>The operation picker; its items are the given operations, localized, in the same order.</summary>
    public ComboBox Operation { get; }
    /// <summary>Enabled once the batch has files; on click the window closes with a result of true.</summary>
    public Button Continue { get; }
    /// <summary>
    /// Returns the live list rather than a copy, so a caller reading it after the dialog closes
    /// sees the final batch.
    /// </summary>
    public IReadOnlyList<string> Files => _files;

    public BatchWindow(IReadOnlyList<string> operations)
    {
        _list = new ListBox { SelectionMode = SelectionMode.Multiple };
        _count = new TextBlock { FontSize = 12, Foreground = Ui.Muted };
        _files = new List<string>();
        Operation = new ComboBox { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        Continue = new Button { Content = Loc.T("开始处理"), IsEnabled = false };
        Continue.Classes.Add("primary");

        Title = Loc.T("批量处理");
        Width = 640;
        Height = 520;
        MinWidth = 520;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Operation.ItemsSource = Enumerable.ToArray(Enumerable.Select(operations, o => Loc.T(o)));
        Operation.SelectedIndex = 0;

        Button Small(string text, Action click)
        {
            var button = new Button { Content = Loc.T(text) };
            button.Click += (_, _) => click();
            return button;
        }

        // The files list, with its controls.
        var toolbar = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        // The returned Task is discarded, so the picker runs asynchronously and the click handler
        // returns at once.
        toolbar.Children.Add(Small("添加文件…", () => PickFiles()));
        toolbar.Children.Add(Small("添加文件夹…", () => PickFolder()));
        toolbar.Children.Add(Small("移除所选", RemoveSelected));
        toolbar.Children.Add(Small("清空", () => { _files.Clear(); Refresh(); }));
        // Closing without a result leaves the dialog result unset, which callers can tell apart
        // from Continue's true.
        var bottom = Small("取消", Close);
        Continue.Click += (_, _) => Close(true);
        var bottomRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        bottomRow.Children.Add(bottom);
        bottomRow.Children.Add(Continue);

        // Row 2 is the only star row, so the file list takes all height left over by the six
        // auto-sized rows.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto,Auto,Auto"), Margin = new Avalonia.Thickness(18) };
        void Place(Control c, int row, double top = 10)
        {
            Grid.SetRow(c, row);
            // The first row gets no top margin so the content starts at the grid's 18-pixel
            // margin.
            c.Margin = new Avalonia.Thickness(0, row == 0 ? 0 : top, 0, 0);
            grid.Children.Add(c);
        }
        Place(new TextBlock { Text = Loc.T("拖入文件或文件夹（文件夹会取出其中的 PDF），再选择要进行的处理。"), TextWrapping = Avalonia.Media.TextWrapping.Wrap }, 0);
        Place(toolbar, 1);
        Place(new Border { BorderBrush = Avalonia.Media.Brushes.LightGray, BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(6), Child = _list }, 2);
        Place(_count, 3, 4);
        Place(Ui.Label("要进行的处理：", 12, Ui.Muted), 4);
        Place(Operation, 5, 4);
        Place(bottomRow, 6, 16);
        Content = grid;

        DragDrop.SetAllowDrop(this, true);
        // Each dropped item is mapped to its local path; OfType<string> drops items that have no
        // local path, such as non-file items.
        AddHandler(DragDrop.DropEvent, (_, e) => Add(Enumerable.ToList(Enumerable.OfType<string>(Enumerable.Select(e.Data.GetFiles() ?? Array.Empty<Avalonia.Platform.Storage.IStorageItem>(), f => f.TryGetLocalPath())))), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Refresh();
    }

    /// <summary>Add PDFs by path; a folder adds the PDFs directly inside it.</summary>
    public void Add(IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
        {
            // Only files directly inside the folder are listed, not subfolders. Entries that can't
            // be read are skipped instead of throwing, and the result is sorted case-insensitively
            // so a folder adds its files in a stable order.
            IEnumerable<string> expanded = Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", new EnumerationOptions { IgnoreInaccessible = true }).OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
                : new[] { path };
            // A path stays only if it ends in .pdf in any case and exists as a file. A path
            // already in the list, compared ignoring case, is skipped, so "C:\a.pdf" and
            // "c:\A.PDF" count once.
            foreach (var file in Enumerable.Where(expanded, f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(f)))
                if (!_files.Contains(file, StringComparer.OrdinalIgnoreCase)) _files.Add(file);
        }
        Refresh();
    }

    async Task PickFiles()
    {
        var picked = await Dialogs.OpenFiles(this, "添加文件…", true, Dialogs.Pdf);
        Add(picked);
    }

    async Task PickFolder()
    {
        var folder = await Dialogs.PickFolder(this, "选择要添加 PDF 的文件夹");
        // A null result means the picker was dismissed, so nothing is added.
        if (folder is not null) Add(new[] { folder });
    }

    void RemoveSelected()
    {
        // Indexes are removed highest first and from a snapshot; selecting rows 1 and 3 removes 3
        // and then 1, so the earlier removal never shifts the later index.
        foreach (var index in Enumerable.ToList(Enumerable.OrderByDescending(_list.Selection.SelectedIndexes, i => i)))
            _files.RemoveAt(index);
        Refresh();
    }

    void Refresh()
    {
        _list.ItemsSource = Enumerable.ToList(Enumerable.Select(_files, f => Path.GetFileName(f) + "  " + Path.GetDirectoryName(f) + ""));
        _count.Text = _files.Count == 0 ? Loc.T("还没有添加文件") : $"{_files.Count} 个文件";
        // Continue stays disabled for an empty batch, so a true result always comes with at least
        // one file.
        Continue.IsEnabled = _files.Count > 0;
    }
}
