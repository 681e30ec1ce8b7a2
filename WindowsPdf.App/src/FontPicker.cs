/*
 * Shows a dropdown button whose flyout lists fonts, each as a preview bitmap drawn by
 * PdfDocument.RenderFontPreview, with a search box that filters the list. SetFonts rebuilds the
 * master list and the per-name image map. ApplyFilter then copies the matching items into the
 * ListBox, and Select marks the current one. Previews render one at a time on a background task
 * into a static cache shared by every picker. The _syncing flag keeps code-driven selection
 * changes from counting as user choices, and _generation lets a render job from an older SetFonts
 * call stop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// Font dropdown. Each entry is the font set in its own typeface (a name says
/// nothing about the glyphs, and a PDF font need not carry a name at all).
/// The sample is rendered by the page engine itself, so the list shows exactly
/// what it will draw with that face — never a guess from the system catalogue.
internal sealed class FontPicker : Button
{
    /// Preview bitmaps shared by every picker, keyed by case-insensitive name.
    private static readonly Dictionary<string, Bitmap> s_previews = new(StringComparer.OrdinalIgnoreCase);
    /// Height of each preview, in layout units.
    /// Drawn at half again this size, then scaled down, so descenders and
    /// accents are not clipped by the fixed list height.
    private const int PreviewHeight = 24;

    private readonly ListBox _list;
    private readonly TextBox _filter;
    private readonly Image _currentImage;
    private readonly TextBlock _currentName;
    /// Preview image inside each list entry, keyed by font name.
    private readonly Dictionary<string, Image> _images;
    /// <summary>
    /// Every entry from the last SetFonts call, in order. The ListBox holds only the subset that
    /// passes the filter, so changing the query reuses these items instead of rebuilding them.
    /// </summary>
    private readonly List<ListBoxItem> _all;
    private readonly Flyout _flyout;
    /// Bumped on every rebuild so a stale preview job can be recognised.
    private int _generation;
    /// <summary>
    /// True while code itself rewrites the list or its selection. The SelectionChanged handler
    /// returns early then, so clearing or refilling the items never closes the flyout or raises
    /// FontChosen.
    /// </summary>
    private bool _syncing;

    /// Name of the chosen font.
    public string Current { get; private set; }

    /// Raised when the user picks a font, with its name.
    public event Action<string>? FontChosen;

    public FontPicker()
    {
        _list = new ListBox { Height = 380, Background = Brushes.White };
        _filter = new TextBox { Watermark = Loc.T("Buscar"), FontSize = 12, MinHeight = 0, Margin = new Thickness(0, 0, 0, 6) };
        _currentImage = new Image { Height = PreviewHeight, Stretch = Stretch.Uniform, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        _currentName = new TextBlock { FontSize = 12.5, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        _images = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        _all = new List<ListBoxItem>();

        // Placeholder until the real fonts arrive.
        Current = Ui.MyriadPro;
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        Padding = new Thickness(8, 5);
        Background = Brushes.White;
        BorderBrush = Ui.Muted;
        BorderThickness = new Thickness(1);

        var caret = new TextBlock { Text = "▾", Foreground = Ui.Muted, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        // The button face shows either the preview image or the plain name. Both sit in one Panel
        // cell and ShowCurrent toggles which is visible, while the caret takes the Auto column.
        var current = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new Panel { Children = { _currentName, _currentImage } },
                caret
            }
        };
        Grid.SetColumn(caret, 1);
        Content = current;
        ToolTip.SetTip(this, Loc.T("Escolha uma fonte"));

        var body = new StackPanel
        {
            Width = 320,
            Margin = new Thickness(8),
            Children = { _filter, _list }
        };
        _flyout = new Flyout
        {
            Content = body,
            Placement = PlacementMode.BottomEdgeAlignedRight
        };
        Flyout = _flyout;

        _filter.TextChanged += (_, _) => ApplyFilter();

        _list.SelectionChanged += (_, _) =>
        {
            // Ignores selection changes made by code and any selection without a string Tag, such
            // as the null selection left after the items are cleared.
            if (_syncing || _list.SelectedItem is not ListBoxItem { Tag: string name }) return;
            _flyout.Hide();
            Select(name, raise: true);
        };

        // Focus is posted rather than set directly, so it runs after the opening has been
        // processed and the user can type a search at once.
        _flyout.Opened += (_, _) => Dispatcher.UIThread.Post(() => _filter.Focus(), DispatcherPriority.Background);

        ShowCurrent();
    }

    /// <summary>
    /// Covers every loaded font, while ListedFontNames gives only those passing the current filter.
    /// </summary>
    public IEnumerable<string> FontNames => _all.Select(i => (string)i.Tag!);

    public IEnumerable<string> ListedFontNames
        => _list.Items.OfType<ListBoxItem>().Select(i => (string)i.Tag!);

    /// A size as the size list writes it ("10.5"), read with the invariant culture; 0 when unreadable.
    public static float Size(string text) =>
        float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0;

    /// Filters the list as if the user had typed into the search field.
    public void Search(string text) => _filter.Text = text;

    /// Replaces the font list. Each entry is rendered by the page engine, so the
    /// user can see what the face really looks like before choosing it.
    public void SetFonts(IReadOnlyList<FontEntry> fonts, string selected)
    {
        // Bumping the generation first makes any RenderPreviews loop started by an earlier call
        // stop at its next check.
        int gen = ++_generation;
        _syncing = true;
        _list.Items.Clear();
        _all.Clear();
        _images.Clear();
        foreach (var f in fonts)
        {
            var img = new Image
            {
                Height = PreviewHeight,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };
            // A face already rendered, by this picker or another, appears at once without waiting
            // for the background job.
            if (s_previews.TryGetValue(f.Name, out var cached)) img.Source = cached;
            _images[f.Name] = img;

            string origin = f.Source switch
            {
                FontSource.Imported => "importada",
                FontSource.Bundled => "da WindowsPDF",
                FontSource.Standard => "via Ghostscript",
                _ => "do sistema"
            };

            _all.Add(new ListBoxItem
            {
                Tag = f.Name,
                Padding = new Thickness(8, 4),
                Content = new StackPanel
                {
                    Spacing = 1,
                    Children =
                    {
                        img,
                        new TextBlock { Text = f.Name + " · " + Loc.T(origin), FontSize = 10.5, Foreground = Ui.Muted }
                    }
                }
            });
        }
        _syncing = false;
        ApplyFilter();
        // Falls back to the placeholder font when the wanted name is not in the new list. raise is
        // false, so reloading the fonts never fires FontChosen.
        Select(fonts.Any(f => f.Name == selected) ? selected : Ui.MyriadPro, raise: false);

        // Swatches are independent, so they are rendered in the background and
        // each one appears as it is produced.
        _ = RenderPreviews([.. fonts.Select(f => f.Name)], gen);
    }

    public void Select(string name, bool raise)
    {
        Current = name;
        _syncing = true;
        // If the name is missing or hidden by the filter, the selection becomes null while Current
        // still holds the name.
        _list.SelectedItem = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => (string)i.Tag! == name);
        _syncing = false;
        ShowCurrent();
        if (raise) FontChosen?.Invoke(name);
    }

    private void ShowCurrent()
    {
        // Until the face's preview exists, the name is shown as text instead. RenderPreviews calls
        // back here when the current font's bitmap arrives.
        bool hasSwatch = s_previews.TryGetValue(Current, out var swatch);
        _currentImage.Source = hasSwatch ? swatch : null;
        _currentImage.IsVisible = hasSwatch;
        _currentName.Text = Current;
        _currentName.IsVisible = !hasSwatch;
    }

    private void ApplyFilter()
    {
        // An empty or all-space query lists everything. Otherwise matching is a case-insensitive
        // substring test on the name, so "sans" keeps "Noto Sans".
        string query = (_filter.Text ?? "").Trim();
        _syncing = true;
        _list.Items.Clear();
        foreach (var item in _all)
        {
            if (query.Length == 0 || ((string)item.Tag!).Contains(query, StringComparison.OrdinalIgnoreCase))
                _list.Items.Add(item);
        }
        // Clearing the items dropped the selection, so it is restored to Current if that entry is
        // still visible.
        _list.SelectedItem = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => (string)i.Tag! == Current);
        _syncing = false;
    }

    /// <summary>
    /// Renders and installs one preview at a time, updating the matching entry
    /// as each one arrives. <paramref name="gen"/> ties the job to the list it
    /// was rendered for, so switching files midway simply stops earlier work
    /// instead of drawing into widgets that are gone.
    /// </summary>
    private async Task RenderPreviews(List<string> names, int gen)
    {
        // With PreviewHeight 24 on a 2x display, the swatch is drawn 72 pixels high (24 × 2 × 1.5)
        // and 1008 wide. Scaling below 1 counts as 1, and 1 is also used before the picker is
        // attached to a window.
        double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        int pixelHeight = (int)Math.Round(PreviewHeight * Math.Max(1, scaling) * 1.5);
        foreach (var name in names)
        {
            // Checked before every face, so a newer SetFonts call ends this job between renders.
            if (gen != _generation) return;
            // Skips faces already cached, for example by another picker or an earlier list.
            if (s_previews.ContainsKey(name)) continue;
            try
            {
                // Rendering runs on the thread pool, and the await resumes on the caller's
                // synchronization context, so the cache and widgets below are updated there.
                var page = await Task.Run(() => PdfDocument.RenderFontPreview(name, name, pixelHeight, pixelHeight * 14));
                if (page is null) continue;   // Nothing could be drawn for this face.
                var bitmap = Ui.ToBitmap(page);
                s_previews[name] = bitmap;

                // The cache is filled even by a stale job, but widgets are touched only when this
                // job still matches the current list.
                if (gen == _generation && _images.TryGetValue(name, out var img))
                    img.Source = bitmap;
                if (name == Current) ShowCurrent();
            }
            catch (Exception)
            {
                // A font face that cannot be drawn is not worth failing the list over.
            }
        }
    }
}
