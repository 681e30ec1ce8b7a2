using System;

namespace WindowsPdf.App;

/// <summary>Picks the acquisition back-end for the platform the application is running on.</summary>
/// <remarks>WIA is Windows-only, so the factory is the single place platform conditional code lives.</remarks>
internal static class ScanServices
{
    /// <summary>The real back-end on Windows; elsewhere the stand-in scanner.</summary>
    public static IScanService Create() => OperatingSystem.IsWindows() ? new WiaScanService() : new StandInScanService();
}
