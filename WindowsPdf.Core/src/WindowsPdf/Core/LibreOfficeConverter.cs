/*
 * Looks for a soffice executable at fixed install paths and runs it as a headless child process
 * that converts one file into a temporary directory, then copies the result to the requested PDF
 * path. Convert polls the process and kills it on cancellation or after five minutes. It judges
 * success by the output file rather than the exit code, and it always removes the temporary
 * directory, profile included.
 */
using System.Diagnostics;

namespace WindowsPdf.Core;

/// <summary>Drives an installed LibreOffice headless (soffice) to convert Office/ODF files to PDF.</summary>
public sealed class LibreOfficeConverter : IOfficeConverter
{
    /// <summary>
    /// The executable path is not checked here, so a wrong one only shows up when Convert tries to
    /// start it.
    /// </summary>
    private string program;
    public LibreOfficeConverter(string program) => this.program = program;

    public string Name => "LibreOffice";
    public bool Supports(string path) => OfficeToPdf.KindOf(path) != OfficeKind.None;

    /// <summary>Where LibreOffice is installed, or null if it isn't.</summary>
    public static LibreOfficeConverter? Find()
    {
        IEnumerable<string> candidates;
        if (OperatingSystem.IsWindows())
            candidates = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(f => Path.Combine(Environment.GetFolderPath(f), "LibreOffice", "program", "soffice.exe"));
        else if (OperatingSystem.IsMacOS())
            candidates = ["/Applications/LibreOffice.app/Contents/MacOS/soffice"];
        else
            candidates = ["/usr/bin/soffice", "/usr/bin/libreoffice"];

        // The order of the candidates sets the preference, and null is returned when none of them
        // exists.
        var path = candidates.FirstOrDefault(File.Exists);
        return path == null ? null : new LibreOfficeConverter(path);
    }

    public void Convert(string path, string pdf, CancellationToken cancel = default)
    {
        // A private profile so this never shares one with a LibreOffice the user has open (which
        // would otherwise just hand the file to that instance and convert nothing), and a private
        // output directory so the converter's own rendering is never mistaken for a per-page one.
        var output = Directory.CreateTempSubdirectory("winpdf-soffice").FullName;
        try
        {
            var start = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList passes each entry as its own argument, so paths with spaces stay whole,
            // and the profile location is given as a file URI.
            foreach (var argument in new[] {
                "-env:UserInstallation=" + new Uri(Path.Combine(output, "profile")).AbsoluteUri,
                "--headless", "--norestore", "--convert-to", "pdf", "--outdir", output,
                Path.GetFullPath(path) })
                start.ArgumentList.Add(argument);

            using var process = Process.Start(start)
                ?? throw new PdfException("LibreOffice could not be started.");

            // Waits for the process, killing it if the file is cancelled or it runs away.
            var watch = Stopwatch.StartNew();
            // Polling every 200 ms instead of one blocking wait lets cancellation and the
            // five-minute limit be noticed while soffice is still running.
            while (!process.WaitForExit(200))
            {
                if (cancel.IsCancellationRequested || watch.Elapsed > TimeSpan.FromMinutes(5))
                {
                    // Kill can throw if the process has just exited or cannot be ended, and that
                    // is ignored so the exception below still reports the real cause.
                    try { process.Kill(entireProcessTree: true); }
                    catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                    // Cancellation surfaces as OperationCanceledException, and only the timeout
                    // becomes a PdfException.
                    cancel.ThrowIfCancellationRequested();
                    throw new PdfException("LibreOffice stopped responding while it was turning this file into a PDF.");
                }
            }

            // LibreOffice names the output after the file whatever case the extension had, and
            // writes nothing and reports success when it gave up on one — so check whether there
            // is a PDF rather than trusting the exit code.
            var produced = Path.Combine(output, Path.GetFileNameWithoutExtension(path) + ".pdf");
            // A zero-byte file is treated like a missing one, so an empty result never reaches the
            // caller.
            if (!File.Exists(produced) || new FileInfo(produced).Length == 0)
                throw new PdfException("LibreOffice could not open '" + Path.GetFileName(path) + "' or turn it into a PDF.");
            // Any existing file at pdf is overwritten.
            File.Copy(produced, pdf, true);
        }
        finally
        {
            // Cleanup errors are swallowed so they never replace the conversion's own exception or
            // result.
            try { Directory.Delete(output, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
