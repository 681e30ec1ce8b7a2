using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>
/// One finished drawing, in PDF page space: <c>Kind</c> is what it measures
/// (length or area), <c>Page</c> is zero-based.
/// </summary>
internal sealed record Measurement(int Page, Tool Kind, List<PointD> Points)
{
    /// <summary>The measured value followed by its unit, framed the way the
    /// drawing kind reads: a length is the total of its segments, an area the
    /// enclosed surface with its boundary on the end.</summary>
    public string Text(MeasureScale scale) => Kind == Tool.MeasureArea
        ? scale.FormatArea(MeasureScale.Area(Points)) + " ("
            + scale.FormatLength(MeasureScale.Length(Points, closed: true)) + ")"
        : scale.FormatLength(MeasureScale.Length(Points, closed: false));
}

/// <summary>
/// One way the app can find text in a page's image: its engine, the text shown
/// when it is unavailable, the language it reads under, how many pages it reads
/// at once, and a line describing it.
/// </summary>
internal sealed record OcrChoice(IOcrEngine Engine, string Unavailable, string Language,
    int AtOnce, string Description);
