/*
 * Lists WIA scanners and scans one page as BMP bytes, running every COM call on a new STA thread
 * through OnStaThread. Scanners and Scan each build a fresh device manager, so no state is shared
 * between calls and the device list is read again each time. Scan finds the device by ID,
 * connects, writes the feeder, intent and resolution properties through Set, then transfers the
 * image. COM failures become InvalidOperationException with a readable message, except an empty
 * feeder in feeder mode, which yields null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace WindowsPdf.App;

/// <summary>
/// Acquires pages from local scanners through Windows Image Acquisition.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WiaScanService : IScanService
{
    /// <summary>
    /// Only device infos whose Type equals this value are listed; all others are skipped.
    /// </summary>
    private const int ScannerType = 1;
    private const string DocumentHandlingSelect = "3088";
    private const string Intent = "6146";
    private const string HorizontalResolution = "6147";
    private const string VerticalResolution = "6148";
    const int PaperEmpty = unchecked((int)0x80210003);
    const string BmpFormat = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";


    public List<ScannerDevice> Scanners()
    {
        return OnStaThread(() =>
        {
            var result = new List<ScannerDevice>();
            dynamic manager = Manager();
            foreach (dynamic information in manager.DeviceInfos)
            {
                if ((int)information.Type == ScannerType)
                {
                    // A device without a Name property is listed with an empty name rather than
                    // null.
                    result.Add(new ScannerDevice((string)information.DeviceID,
                        (string?)Property(information.Properties, "Name") ?? string.Empty));
                }
            }

            return result;
        });
    }

    public byte[] Scan(string scannerId, ScanSettings settings)
    {
        return OnStaThread(() =>
        {
            dynamic manager = Manager();
            dynamic? information = null;
            // Every device info is checked with no early exit, so if several share the ID the last
            // one is kept; no match leaves information null.
            foreach (dynamic candidate in manager.DeviceInfos)
            {
                if ((string)candidate.DeviceID == scannerId)
                {
                    information = candidate;
                }
            }

            if (information is null)
            {
                throw new InvalidOperationException("The scanner is no longer available.");
            }

            try
            {
                dynamic device = information.Connect();
                // Feeder mode writes 1 and flatbed writes 2 to this device-level property; the
                // other settings are written on the item.
                Set(device.Properties, DocumentHandlingSelect, settings.Feeder ? 1 : 2);
                dynamic item = device.Items[1];
                // Colour maps to 1, Grey to 2, and every other value to 4.
                Set(item.Properties, Intent, settings.Colour switch
                {
                    ScanColour.Colour => 1,
                    ScanColour.Grey => 2,
                    _ => 4,
                });
                Set(item.Properties, HorizontalResolution, settings.Dpi);
                Set(item.Properties, VerticalResolution, settings.Dpi);
                dynamic image = item.Transfer(BmpFormat);
                return (byte[])image.FileData.BinaryData;
            }
            catch (COMException exception) when (exception.HResult == PaperEmpty && settings.Feeder)
            {
                // In feeder mode an empty feeder ends the batch with null instead of an error; in
                // flatbed mode the same HResult falls through to the next handler.
                return null;
            }
            catch (COMException exception)
            {
                // When PaperEmpty reaches this handler, Feeder is off, so the message reports that
                // no document is loaded.
                throw new InvalidOperationException(exception.HResult == PaperEmpty
                    ? "No document is loaded in the feeder."
                    : $"Unable to contact the scanner: {exception.Message}");
            }
        });
    }

    private static object Manager()
    {
        var type = Type.GetTypeFromProgID("Wia.DeviceManager")
            ?? throw new InvalidOperationException("Windows Image Acquisition is unavailable.");
        // A missing ProgID throws before any device is touched.
        return Activator.CreateInstance(type)!;
    }

    private static object? Property(dynamic properties, string name)
    {
        foreach (dynamic property in properties)
        {
            if ((string)property.Name == name)
            {
                return property.Value;
            }
        }

        return null;
    }

    private static void Set(dynamic properties, string number, int value)
    {
        foreach (dynamic property in properties)
        {
            // IDs are compared as decimal text, so a PropertyID of 6147 matches
            // HorizontalResolution. Only the first match is written, and if no property matches,
            // nothing is set.
            if (((int)property.PropertyID).ToString() == number)
            {
                try
                {
                    property.Value = value;
                }
                catch (Exception exception) when (exception is COMException or ArgumentException)
                {
                    // A driver may reject an individual value; transfer uses its default.
                }

                return;
            }
        }
    }

    // WIA is an STA COM API; an MTA thread leaves it entirely unusable.
    private static T OnStaThread<T>(Func<T> work)
    {
        T result = default!;
        Exception? failure = null;
        // The result and failure are written on the worker thread and read only after Join, so the
        // caller blocks until the work finishes.
        var thread = new Thread(() =>
        {
            // A TargetInvocationException that has an inner exception is replaced by that inner
            // exception, so the checks below see the underlying failure.
            try { result = work(); }
            catch (Exception exception) { failure = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception; }
        });
        // The apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // COM failures that escape Scan's own handlers get the same message style, for example
        // from the manager or from device enumeration.
        if (failure is COMException comFailure)
        {
            throw new InvalidOperationException($"Unable to contact the scanner: {comFailure.Message}");
        }

        if (failure is not null)
        {
            // Any other failure is rethrown with its original stack trace.
            ExceptionDispatchInfo.Throw(failure);
        }

        return result;
    }
}
