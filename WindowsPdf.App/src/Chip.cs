/*
 * Shows a rounded, clickable chip with a localized label and an optional icon, and raises Click
 * when the left button is released inside it. Pointer enter and exit and IsActive all go through
 * Refresh, which sets the background, the text and icon colour, and the font weight. Pressing and
 * releasing writes to one static Trace string that every chip shares.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WindowsPdf.App;

/// <summary>Small selectable chip with a localized label and an optional icon.</summary>
internal sealed class Chip : Border
{
    private readonly IBrush _normal, _hover, _active, _fg, _activeFg;
    private readonly TextBlock _text;
    private readonly IconView? _icon;
    /// <summary>
    /// Holds the untranslated key, so the Text getter returns the key rather than the localized
    /// label.
    /// </summary>
    private string _key;
    private bool _isActive, _over;
    public event Action? Click;

    public Chip(string text, IBrush fg, IBrush hover, IBrush active, IBrush? activeFg = null,
                IBrush? normal = null, double fontSize = 12.5, Thickness? padding = null,
                string? icon = null)
    {
        _fg = fg; _hover = hover; _active = active; _activeFg = activeFg ?? fg;
        _normal = normal ?? Brushes.Transparent;
        _key = text;
        _text = new TextBlock { Text = Loc.T(text), Foreground = fg, FontSize = fontSize,
                                VerticalAlignment = VerticalAlignment.Center,
                                HorizontalAlignment = HorizontalAlignment.Center };
        if (icon != null)
        {
            _icon = Icons.Create(icon, 18);
            _icon.SetBase(fg);
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                                     Children = { _icon, _text } };
            ToolTip.SetTip(this, Loc.T(text));
        }
        else Child = _text;
        Padding = padding ?? (icon != null ? new Thickness(8, 6, 10, 6) : new Thickness(10, 6));
        CornerRadius = new CornerRadius(5);
        Background = _normal;
        Cursor = new Cursor(StandardCursorType.Hand);
        VerticalAlignment = VerticalAlignment.Center;
        PointerEntered  += (_, _) => { _over = true;  Refresh(); };
        PointerExited   += (_, _) => { _over = false; Refresh(); };
        // Marking the press handled stops bubbling handlers from treating it as unhandled, and the
        // assignment clears Trace for the new press.
        PointerPressed += (_, e) => { e.Handled = true; Trace = "P" + Text; };
        PointerReleased += (_, e) =>
        {
            var position = e.GetPosition(this);
            Trace += $"|R{Text}@{position.X:F1},{position.Y:F1} {Bounds.Width:F1}x{Bounds.Height:F1}:{e.InitialPressMouseButton}";
            // The release position is tested against the chip's own size, so with 80x30 bounds a
            // release at (5, 40) raises no Click and dragging off the chip cancels it.
            if (e.InitialPressMouseButton == MouseButton.Left && new Rect(Bounds.Size).Contains(position)) Click?.Invoke();
        };
    }

    public bool IsActive { get => _isActive; set { _isActive = value; Refresh(); } }
    public string Text { get => _key; set { _key = value; _text.Text = Loc.T(value); } }

    private void Refresh()
    {
        // The active brush takes precedence over hover, so a selected chip never shows hover.
        Background = _isActive ? _active : (_over ? _hover : _normal);
        _text.Foreground = _isActive ? _activeFg : _fg;
        _icon?.SetBase(_isActive ? _activeFg : _fg);
        _text.FontWeight = _isActive ? FontWeight.SemiBold : FontWeight.Normal;
    }

    internal static string Trace = "sys";
}
