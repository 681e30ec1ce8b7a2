/*
 * Holds the fixed option lists the window's dialogs offer, plus small helpers shared by the
 * window's other parts. AddBookmarkNodes turns a bookmark list into nested tree items.
 * TryParseNumber accepts numbers typed in either the user's culture or the invariant one. Button
 * builds a toolbar button whose caption goes through Loc.T. The lists are read-only arrays, but
 * the settle delay, page batch size and large-file threshold are mutable statics.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using WindowsPdf.Core;

namespace WindowsPdf.App;

sealed partial class MainWindow : Window
{
    internal static readonly string[] BatchOperations = { "Export as Word", "Export as Excel", "Export as PowerPoint", "Export as HTML", "Export text", "Export pages as images…", "Save as PDF/A…", "Stamp text…", "Diagonal watermark…", "Bates numbers…", "Protect with a password…", "Reduce file size…", "Sign digitally…", "Recognise text (OCR)…" };

    static TimeSpan s_settleDelay = TimeSpan.FromMilliseconds(250);
    static int s_pageBatch = 15;

    static readonly (StampKind, string, string)[] s_stampKinds =
    {
        (StampKind.Watermark, "Watermark", "Text or a picture across the page"),
        (StampKind.HeaderFooter, "Header and footer", "Text at the top or bottom of the page"),
        (StampKind.Bates, "Bates number", "A numbered mark on each page"),
    };

    /// <summary>
    /// Width and height are in PDF points of 1/72 inch, so A4's 595.28 by 841.89 equals 210 by 297
    /// mm.
    /// </summary>
    internal static readonly (string Name, double W, double H)[] s_paperSizes =
    {
        ("A4", 595.28, 841.89),
        ("Letter", 612, 792),
        ("Legal", 612, 1008),
        ("A3", 841.89, 1190.55),
        ("A5", 419.53, 595.28),
        ("Custom", 0, 0),
    };

    static readonly string[] s_signatureStyles = { "Script", "Handwritten", "Formal", "Simple", "Italic", "Bold" };
    static readonly string[] s_signatureSources = { "Type", "Draw", "Image", "Certificate" };
    static readonly string[] OcrModes = { "Fast", "Accurate" };
    static readonly string[] s_optimizeLevels = { "Light", "Balanced", "Maximum" };

    /// <summary>
    /// The picture settings (ppi, JPEG quality) of an s_optimizeLevels answer. An answer that
    /// matches no level gives -1 and falls to the default, as Light does.
    /// </summary>
    static OptimizeOptions OptimizeLevel(string? answer) => Array.IndexOf(s_optimizeLevels, answer) switch
    {
        1 => new OptimizeOptions(150, 75),     // Balanced
        2 => new OptimizeOptions(96, 60),      // Maximum: the smallest file
        _ => new OptimizeOptions(220, 85),     // Light: the best quality (default)
    };
    static readonly string[] s_scanSources = { "Flatbed", "Document feeder" };
    static readonly string[] s_scanColours = { "Colour", "Greyscale", "Black and white" };

    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes, and the L suffix makes the product long arithmetic.
    /// </summary>
    static long s_largeFileBytes = 8L * 1024 * 1024;

    static readonly string[] s_positions = { "Top left", "Top centre", "Top right", "Bottom left", "Bottom centre", "Bottom right" };
    static readonly string[] s_exportKinds = { "PNG", "JPEG", "SVG", "Text" };
    static readonly string[] s_dateFormats = { "yyyy-MM-dd", "dd/MM/yyyy", "MM/dd/yyyy", "d MMMM yyyy", "dd.MM.yyyy", "MMMM d, yyyy" };
    static readonly string[] s_archiveMethods = { "Automatic", "Keep the content", "Pages as pictures" };
    static readonly string[] s_certificateSources = { "PFX file", "Windows certificate store" };
    static readonly string[] s_certifyChoices = { "Do not certify", "No changes allowed", "Form filling allowed", "Form filling and comments allowed" };

    /// <summary>
    /// An empty metadata value is shown as a dash instead of a blank field.
    /// </summary>
    static string MetadataOrPlaceholder(string tag, DocumentView v)
    {
        string value = v.Doc.GetMetadata(tag);
        if (value.Length != 0) return value;
        return "—";
    }

    /// <summary>
    /// Recursion is depth-first: each node's children are added to its own item before that item
    /// joins target, and every level starts expanded. Tag keeps the BookmarkNode on the item.
    /// </summary>
    internal static void AddBookmarkNodes(ItemCollection target, List<BookmarkNode> list)
    {
        foreach (var n in list)
        {
            var c = new TreeViewItem { Header = n.Title, Tag = n, FontSize = 12, IsExpanded = true };
            AddBookmarkNodes(c.Items, n.Children);
            target.Add(c);
        }
    }

    /// <summary>
    /// Current culture is tried first, so under de-DE "1,5" reads as 1.5. "1.5" fails there because
    /// Float allows no group separators, then parses as 1.5 under the invariant culture.
    /// </summary>
    internal static bool TryParseNumber(string text, out double value)
        => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
        || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    internal static Button Button(string text, Action click, bool accent = false)
    {
        var b = new Button
        {
            Content = Loc.T(text),
            FontSize = 12,
            Padding = new Thickness(12, 4),
            Margin = new Thickness(10, 0, 0, 0),
        };
        if (accent) b.Classes.Add("accent");
        // The handler drops sender and event args, so click takes no arguments.
        b.Click += delegate { click(); };
        return b;
    }
}
