/*
 * Carries a cancellation token and passes progress reports, with done and total defaulting to
 * zero, to the callback given at construction.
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
}
