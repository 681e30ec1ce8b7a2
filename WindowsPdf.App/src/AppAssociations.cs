/*
 * Makes this program the one that opens PDF files for the current user, in the plainest form of
 * the system it runs on: the per-user file class in the registry on Windows, a desktop entry made
 * the default for application/pdf through xdg-mime elsewhere.
 */
using System.Diagnostics;

namespace WindowsPdf.App;

internal static class AppAssociations
{
    private const string ProgId = "WindowsPDF.Document";

    public static Task Install() => Task.Run(() =>
    {
        if (Environment.ProcessPath is not { } exe) return;
        if (OperatingSystem.IsWindows())
        {
            using var classes = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes");
            using (var ext = classes.CreateSubKey(".pdf")) ext.SetValue("", ProgId);
            using var command = classes.CreateSubKey(ProgId + @"\shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
            return;
        }
        if (OperatingSystem.IsMacOS()) return;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "applications");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "windowspdf.desktop"),
            $"[Desktop Entry]\nType=Application\nName=WindowsPDF\nExec=\"{exe}\" %F\nMimeType=application/pdf;\nTerminal=false\n");
        using var xdg = Process.Start(new ProcessStartInfo("xdg-mime", "default windowspdf.desktop application/pdf") { UseShellExecute = false });
        xdg?.WaitForExit();
    });
}
