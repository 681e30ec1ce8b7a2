/*
 * Converts one Office document to PDF by starting the matching Office application over COM,
 * opening the file read-only with macros forced off, exporting it and then closing and releasing
 * every COM object. TryCreate binds an instance to an OfficeKind only when the application's
 * ProgID is registered. Convert runs Run on a fresh STA thread, waits for it, and turns a timeout,
 * a captured exception or a missing output file into a PdfException. Run branches on the kind
 * because Word, Excel and PowerPoint each take different open and export calls.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace WindowsPdf.Core;

/// <summary>
/// An IOfficeConverter that drives the Word / Excel / PowerPoint object model. Each instance is
/// bound to one Office application, resolved from its ProgID; Supports decides whether that
/// application is the right owner of a given file.
/// </summary>
/// <remarks>
/// The instance is stateless — every conversion goes through Convert, which creates, uses and
/// releases an Office application.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MicrosoftOfficeConverter : IOfficeConverter
{
    private readonly OfficeKind _kind;
    /// <summary>
    /// COM class resolved from the ProgID; Activator creates a new application object from it on
    /// every Run.
    /// </summary>
    private readonly Type _application;
    private const int ForceDisableMacros = 3;

    private MicrosoftOfficeConverter(OfficeKind kind, Type application)
    {
        _kind = kind;
        _application = application;
    }

    /// <summary>
    /// Binds a converter to the Office application installed for <paramref name="kind"/>, or null
    /// when that application is not installed.
    /// </summary>
    public static MicrosoftOfficeConverter? TryCreate(OfficeKind kind)
    {
        // Any kind without a mapped ProgID yields null, so no converter exists for it.
        var progId = kind switch
        {
            OfficeKind.Text => "Word.Application",
            OfficeKind.Spreadsheet => "Excel.Application",
            OfficeKind.Slides => "PowerPoint.Application",
            _ => null,
        };
        if (progId is null) return null;

        // Returns null when the ProgID is not registered, which is how an uninstalled application
        // is detected.
        var application = Type.GetTypeFromProgID(progId);
        return application is null ? null : new MicrosoftOfficeConverter(kind, application);
    }

    /// <summary>
    /// Slides falls to the default arm; TryCreate never builds an instance for any other kind.
    /// </summary>
    public string Name => _kind switch
    {
        OfficeKind.Text => "Microsoft Word",
        OfficeKind.Spreadsheet => "Microsoft Excel",
        _ => "Microsoft PowerPoint",
    };

    public bool Supports(string path) => OfficeToPdf.KindOf(path) == _kind;

    /// <summary>
    /// Converts the document by driving Office over COM. The COM work runs on its own thread,
    /// initialised as a single-threaded apartment.
    /// </summary>
    public void Convert(string path, string pdf, CancellationToken cancel = default)
    {
        // The token is checked only here; once the worker starts, cancellation is no longer
        // observed.
        cancel.ThrowIfCancellationRequested();

        Exception? failure = null;
        // The worker writes failure and the caller reads it only after Join returns true, when the
        // worker has finished.
        var worker = new Thread(() =>
        {
            // Both paths are made absolute against this process's current directory before Office
            // receives them.
            try { Run(Path.GetFullPath(path), Path.GetFullPath(pdf)); }
            // A failure raised reflectively is wrapped in TargetInvocationException,
            // which says nothing about what went wrong.
            catch (Exception exception) { failure = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception; }
        });
        // The apartment state has to be set before Start; setting it afterwards throws.
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();

        // Office has no cancellation of its own; keep the caller responsive instead.
        if (!worker.Join(TimeSpan.FromMinutes(5))) throw new PdfException($"{Name}: the export did not finish within five minutes.");
        if (failure is not null) throw new PdfException($"{Name} could not convert {Path.GetFileName(path)}: {failure.Message}");
        // A run that ends without an exception still counts as failed if no PDF file exists at the
        // target path.
        if (!File.Exists(pdf)) throw new PdfException($"{Name} finished but {Path.GetFileName(path)} produced no PDF.");
    }

    private void Run(string path, string pdf)
    {
        dynamic application = Activator.CreateInstance(_application)!;
        // Marks whether this call owns the application and should quit it in the finally block.
        var created = true;
        try
        {
            // Set before any file is opened, so the setting already applies while the document
            // loads.
            application.AutomationSecurity = ForceDisableMacros;

            switch (_kind)
            {
                case OfficeKind.Text:
                {
                    application.Visible = false;
                    application.DisplayAlerts = 0;
                    var document = application.Documents.Open(FileName: path, ConfirmConversions: false,
                        ReadOnly: true, AddToRecentFiles: false, PasswordDocument: "-");
                    try
                    {
                        document.ExportAsFixedFormat(pdf, 17);
                    }
                    finally
                    {
                        // Runs even when the export throws; false closes without saving, which
                        // leaves the source file untouched.
                        document.Close(false);
                        Marshal.FinalReleaseComObject(document);
                    }
                    break;
                }

                case OfficeKind.Spreadsheet:
                {
                    application.Visible = false;
                    application.DisplayAlerts = false;
                    var workbook = application.Workbooks.Open(Filename: path, UpdateLinks: 0,
                        ReadOnly: true, Password: "-", AddToMru: false);
                    try
                    {
                        workbook.ExportAsFixedFormat(0, pdf);
                    }
                    finally
                    {
                        workbook.Close(false);
                        Marshal.FinalReleaseComObject(workbook);
                    }
                    break;
                }

                default:                // PowerPoint
                {
                    // PowerPoint runs as a single instance; only quit it when no other
                    // presentation was open before this one.
                    created = (int)application.Presentations.Count == 0;
                    const int msoTrue = -1, msoFalse = 0;
                    // Opens read-only with the two following flags false, which includes no
                    // window.
                    var presentation = application.Presentations.Open(path, msoTrue, msoFalse, msoFalse);
                    try
                    {
                        presentation.SaveAs(pdf, 32);
                    }
                    finally
                    {
                        presentation.Close();
                        Marshal.FinalReleaseComObject(presentation);
                    }
                    break;
                }
            }
        }
        finally
        {
            // Quit is skipped for a PowerPoint instance that already had presentations open, and a
            // COMException from Quit is ignored, so the final release always runs.
            try { if (created) application.Quit(); }
            catch (System.Runtime.InteropServices.COMException) { /* already gone */ }
            Marshal.FinalReleaseComObject(application);
        }
    }
}
