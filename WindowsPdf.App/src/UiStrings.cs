/*
 * Text of the convert, print, optimize and remove-stamps commands (MainWindow.PrintAndOptimize.cs
 * names it S).
 */
namespace WindowsPdf.App;

internal static class UiStrings
{
    internal static string ConvertTitle() => "Convert to PDF";
    internal static string ConvertUnsupportedA() => "This file cannot be converted: ";
    internal static string ConvertUnsupportedB() => ".";
    internal static string ConvertMixed() => "Convert files of one kind at a time.";
    internal static string ConvertTempPrefix() => "WindowsPdf-convert-";
    internal static string Converting() => "Converting to PDF…";
    internal static string PdfSuffix() => ".pdf";
    internal static string SavedAs() => "Saved as ";
    internal static string Period() => ".";
    internal static string ConvertedA() => "Converted ";
    internal static string ConvertedB() => " files into one PDF.";
    internal static string Cancelled() => "Cancelled.";
    internal static string NoDocument() => "No document is open.";
    internal static string PrintNotAllowed() => "This document does not allow printing.";
    internal static string PrintSending() => "Sending ";
    internal static string PrintPagesTo() => " pages to ";
    internal static string Ellipsis() => "…";
    internal static string Printing() => "Printing…";
    internal static string Printed() => "Printed ";
    internal static string PrintPages() => " pages";
    internal static string NoCopies() => "";
    internal static string CopiesA() => ", ";
    internal static string CopiesB() => " copies";
    internal static string ArrowTo() => " → ";
    internal static string PrintFailedStatus() => "Printing failed.";
    internal static string PrintTitle() => "Print";
    internal static string PrintFailed() => "The document could not be printed: ";
    internal static string OptimizeRunning() => "Already optimizing.";
    internal static string OptimizeTitle() => "Optimize";
    internal static string OptimizeNote() => "Recompresses the images to make the file smaller.";
    internal static string BtnOptimize() => "Optimize";
    internal static string FieldQuality() => "Quality";
    internal static string FieldQualityNote() => "Smaller files look less sharp when zoomed in.";
    internal static string OptimizeWork() => "Optimizing…";
    internal static string OptimizeBusy() => "Optimizing images…";
    internal static string OptimizeFailed() => "The document could not be optimized: ";
    internal static string OptimizeFailedStatus() => "Optimizing failed.";
    internal static string OptimizeSwitched() => "The document changed while it was optimized, so the result was dropped.";
    internal static string OptimizeNothing() => "Nothing to gain.";
    internal static string OptimizeNothingA() => "The file is ";
    internal static string OptimizeNothingB() => " and would not get meaningfully smaller";
    internal static string OptimizeNothingEnd() => ": it holds no images.";
    internal static string OptimizeNothingCover() => ": its images are already compact.";
    internal static string OptimizeApply() => "Optimize";
    internal static string OptimizeSaved() => "Optimized: ";
    internal static string OptimizeSavedPct() => " (";
    internal static string OptimizeSavedTail() => "% smaller), ";
    internal static string OfN() => " of ";
    internal static string OptimizeImages() => " images reduced.";
    internal static string OptimizeHint() => " Save to keep it.";
    internal static string Optimize2Ndary() => "\n\nSave the document to keep the smaller file.";
    internal static string RemoveStampsTitle() => "Remove stamps";
    internal static string NoStamps() => "This document has no stamps.";
    internal static string RemoveStampsNote() => "Choose the kinds of stamps to remove.";
    internal static string BtnRemove() => "Remove";
    internal static string Removing() => "Remove stamps";
    internal static string RemovedA() => "Removed ";
    internal static string RemovedB() => " stamps.";
    internal static string NothingRemoved() => "No stamps removed.";
}
