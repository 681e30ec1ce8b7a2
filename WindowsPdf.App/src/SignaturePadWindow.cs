/*
 * Collects freehand strokes drawn with the left mouse button on a fixed 520 by 200 white canvas,
 * and closes the window with the result of SignaturePictures.FromStrokes when Use is clicked, or
 * with null on Cancel. Each press starts a new point list in _strokes and a matching Polyline on
 * the canvas, and every move rebuilds that Polyline from the list, so the recorded strokes and the
 * visible ink stay in step. Clear empties both together and disables Use again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WindowsPdf.App;

/// <summary>A drag-on-paper signature pad → transparent PNG, returned when the window closes.</summary>
internal sealed class SignaturePadWindow : Window
{
    /// <summary>
    /// One inner list per stroke, in canvas coordinates; the last list is always the stroke
    /// currently being drawn.
    /// </summary>
    private readonly List<List<Point>> _strokes = new();
    private readonly Canvas _pad;
    private readonly Button _use = new() { Content = Loc.T("Use"), IsEnabled = false };
    /// <summary>
    /// Non-null only between a press and its release, which is what lets PointerMoved ignore hover
    /// movement.
    /// </summary>
    private Polyline? _line;
    private readonly Color _ink;

    /// <summary>The drawing surface, for tests to exercise the same paths real pointer
    /// events take: strokes are recorded as <em>canvas</em> points regardless of viewbox.</summary>
    internal Canvas Pad => _pad;
    internal Button UseButton => _use;
    internal Button ClearButton { get; } = new() { Content = Loc.T("Clear") };

    public SignaturePadWindow(Color ink)
    {
        _pad = new Canvas { Width = 520, Height = 200, Background = Brushes.White, ClipToBounds = true };
        _pad.Cursor = new Cursor(StandardCursorType.Cross);
        _ink = ink;
        Title = Loc.T("Signature");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White; FlowDirection = FlowDirection.LeftToRight;

        _use.Classes.Add(Cls.Primary);
        // Uses the same ink and 2.6 thickness as the on-screen polylines, so the result matches
        // what was drawn.
        _use.Click += (_, _) => Close(SignaturePictures.FromStrokes(_strokes, _ink, 2.6));
        ClearButton.Click += (_, _) => { _strokes.Clear(); _pad.Children.Clear(); _use.IsEnabled = false; };
        var cancel = new Button { Content = Loc.T("Cancel"), IsCancel = true };
        cancel.Click += (_, _) => Close(null);

        _pad.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(_pad).Properties.IsLeftButtonPressed) return;
            var p = e.GetPosition(_pad);
            // A click without movement would leave a single point, which draws nothing; a second
            // point 0.1 to the right makes a round-capped dot.
            _strokes.Add(new List<Point> { p, new Point(p.X + .1, p.Y) });   // dot for a still click
            _line = new Polyline { Stroke = new SolidColorBrush(_ink), StrokeThickness = 2.6,
                StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                Points = new Avalonia.Collections.AvaloniaList<Point>(_strokes[^1]) };
            // Capturing the pointer keeps move and release events arriving even after the pointer
            // leaves the pad.
            _pad.Children.Add(_line); e.Pointer.Capture(_pad);
        };
        _pad.PointerMoved += (_, e) =>
        {
            if (_line is null) return;
            var p = e.GetPosition(_pad);
            // Because of the capture, positions can fall outside the pad; for example x = 600
            // clamps to 520 and y = -5 clamps to 0.
            p = new Point(Math.Clamp(p.X, 0, _pad.Width), Math.Clamp(p.Y, 0, _pad.Height));
            _strokes[^1].Add(p);
            // A new list is assigned on each move instead of appending to the existing Points.
            _line.Points = new Avalonia.Collections.AvaloniaList<Point>(_strokes[^1]);
            // Use is only enabled after a movement, so a single still-click dot on its own does
            // not enable it.
            _use.IsEnabled = true;
        };
        _pad.PointerReleased += (_, e) => { _line = null; e.Pointer.Capture(null); };

        Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 10,
            Children =
            {
                new TextBlock { Text = Loc.T("Draw your signature"), Foreground = Ui.Ink, FontSize = 13 },
                new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Child = _pad },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { ClearButton, cancel, _use } },
            },
        };
    }
}
