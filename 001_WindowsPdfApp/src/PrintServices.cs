/*
 * Chooses the backend: a new Windows spooler service on Windows, otherwise a new CUPS service.
 */
using WindowsPdf.Core;

namespace WindowsPdf.App;

/// <summary>
/// The print service of the current operating system: the Windows spooler on Windows, CUPS
/// elsewhere. Both back the same <see cref="IPrintService"/> model.
/// </summary>
internal static class PrintServices
{
    public static IPrintService Create() => OperatingSystem.IsWindows() ? new WindowsPrintService() : new CupsPrintService();
}
