/*
 * Maps a file's extension to one of three document kinds and picks a converter for it. On Windows
 * a Microsoft Office converter for that kind is tried first. When it is missing or declines the
 * file, or on any other system, an installed LibreOffice is looked up. A null result means nothing
 * here can convert the file, the case NothingInstalled is worded for.
 */
namespace WindowsPdf.Core;

/// <summary>Finds whatever can turn an Office/ODF file into a PDF on this machine.</summary>
/// <remarks>Prefers installed Microsoft Office on Windows (it honours the fonts and the page
/// setup the file was built with), and falls back to LibreOffice everywhere — the only way to
/// convert on macOS/Linux, and on Windows when Office isn't installed.</remarks>
public static class OfficeToPdf
{
    /// <summary>
    /// These are the same extensions KindOf recognises, so keep both lists in step, since anything
    /// KindOf maps to None is never converted.
    /// </summary>
    public static readonly string[] Extensions = [".doc", ".docx", ".docm", ".rtf", ".odt", ".txt",
        ".xls", ".xlsx", ".xlsm", ".csv", ".ods", ".ppt", ".pptx", ".pptm", ".odp"];

    public const string NothingInstalled =
        "Turning this file into a PDF needs Microsoft Office or the free LibreOffice on this computer, and " +
        "neither was found. Install one of them, or open the file in the program that made it and print it " +
        "to \"Microsoft Print to PDF\".";

    public static OfficeKind KindOf(string path)
    {
        // Lower-casing makes "Report.DOCX" count as ".docx", and a path with no extension gives an
        // empty string and falls to None.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".doc": case ".docx": case ".docm": case ".rtf": case ".odt": case ".txt": return OfficeKind.Text;
            case ".xls": case ".xlsx": case ".xlsm": case ".csv": case ".ods":
                return OfficeKind.Spreadsheet;
            case ".ppt": case ".pptx": case ".pptm": case ".odp": return OfficeKind.Slides;
            default: return OfficeKind.None;
        }
    }

    /// <summary>
    /// Converts the files in order into the work folder and returns one document holding all
    /// their pages. A file nothing here can convert stops the run with NothingInstalled.
    /// </summary>
    public static PdfDocument Convert(IReadOnlyList<string> files, string work, CancellationToken cancel = default)
    {
        PdfDocument? result = null;
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                var converter = For(files[i]) ?? throw new InvalidOperationException(NothingInstalled);
                // Each file gets its own target, named by its place in the list.
                var target = Path.Combine(work, i + ".pdf");
                converter.Convert(files[i], target, cancel);
                var converted = PdfDocument.FromBytes(File.ReadAllBytes(target));
                // The first document becomes the result; each later one is appended and closed.
                if (result == null) result = converted;
                else using (converted) result.Append(converted);
            }
            return result!;
        }
        catch
        {
            result?.Dispose();
            throw;
        }
    }

    public static IOfficeConverter? For(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            var msOffice = MicrosoftOfficeConverter.TryCreate(KindOf(path));
            // Supports is checked as well, so an Office converter that exists but refuses this
            // file still lets LibreOffice try.
            if (msOffice != null && msOffice.Supports(path)) return msOffice;
        }
        var libre = LibreOfficeConverter.Find();
        return libre != null && libre.Supports(path) ? libre : null;
    }
}
