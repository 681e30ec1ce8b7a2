/*
 * Carries a cancellation token and passes progress reports, with done and total defaulting to
 * zero, to the callback given at construction; Progress reports a fraction of the job as a percentage.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal sealed class BusyContext
{
    private readonly Action<string, int, int> _report;
    public BusyContext(Action<string, int, int> report, CancellationToken token) { _report = report; Token = token; }
    public CancellationToken Token { get; }
    public void Report(string detail, int done = 0, int total = 0) => _report(detail, done, total);
    public bool IsCancelled => Token.IsCancellationRequested;
    public bool IsCancellationRequested => Token.IsCancellationRequested;

    /// <summary>Reports <paramref name="detail"/> and, for a fraction from 0 to 1, how far the job is;
    /// awaiting it lets the window show the change before the job goes on.</summary>
    public async Task Progress(string detail, double fraction = -1)
    {
        if (fraction < 0) Report(detail);
        else Report(detail, (int)Math.Round(Math.Clamp(fraction, 0, 1) * 100), 100);
        await Task.Yield();
    }
}
