namespace WindowsPdf.App;

/// <summary>One scanner the operating system can hand us.</summary>
/// <param name="Id">The scanner's identifier.</param>
/// <param name="Name">Whatever the scanner calls itself.</param>
internal sealed record ScannerDevice(string Id, string Name);

/// <summary>What the user asked for when they pressed Scan.</summary>
/// <param name="Dpi">Resolution of the resulting copy.</param>
/// <param name="Colour">The colour mode of the scan.</param>
/// <param name="Feeder">True to take pages from the feeder, false to take one page off the glass.</param>
internal sealed record ScanSettings(int Dpi = 300, ScanColour Colour = ScanColour.Colour, bool Feeder = false);
