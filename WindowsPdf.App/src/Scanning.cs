/*
 * Declares a scanning contract: list the available scanners, then scan from one, named by a string
 * id, under the given settings.
 */
namespace WindowsPdf.App;

// Acquire page images through the operating system. Each scan returns the
// page as image bytes.
interface IScanService
{
    List<ScannerDevice> Scanners();
    byte[] Scan(string scannerId, ScanSettings settings);
}

// The colour mode a page is scanned in.
enum ScanColour { Colour, Grey, BlackAndWhite }
