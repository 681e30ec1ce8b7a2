/*
 * Opens PDF bytes for editing, creates or edits AcroForm fields and their widget annotations, and
 * saves the result back to bytes. Every edit first finds or creates the form dictionary through
 * AcroForm, which guarantees the /AppHelv font that appearance streams reference, so that call
 * must come before any drawing. Add builds a widget, merges the field into it or hangs it under a
 * radio group, then calls Draw. Move and Change update an existing widget found by page and
 * annotation index and redraw it through Redraw. Draw turns field state into content-stream text,
 * which Form wraps in a Form XObject rotated to match the page.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace WindowsPdf.Core;

/// <summary>
/// Writes form fields — new fields into the AcroForm tree, edits to existing
/// widgets — and draws every written widget's appearance stream by hand.
/// Appearances are drawn in the widget's own unrotated space under the
/// page's Rotate, using Helvetica registered as <c>/AppHelv</c>.
/// </summary>
internal static class FormWriter
{
    /// <summary>
    /// Bits of the /Ff entry as the PDF specification numbers them, where bit 1 is 1 &lt;&lt; 0:
    /// read-only, required, multiline text, radio no-toggle-to-off, radio and combo box.
    /// </summary>
    private const int FlagReadOnly = 1 << 0;
    private const int FlagRequired = 1 << 1;
    private const int FlagMultiline = 1 << 12;
    private const int FlagNoToggleOff = 1 << 14;
    private const int FlagRadio = 1 << 15;
    private const int FlagCombo = 1 << 17;

    /// <summary>Opens PDF bytes for modification; failures are reported as encryption or password problems.</summary>
    public static PdfSharp.Pdf.PdfDocument Open(byte[] pdf, string? password)
    {
        var stream = new MemoryStream(pdf);
        try
        {
            // Modify mode lets Save write the edited document again; a password is passed only
            // when one was given.
            return string.IsNullOrEmpty(password)
                ? PdfReader.Open(stream, PdfDocumentOpenMode.Modify)
                : PdfReader.Open(stream, password, PdfDocumentOpenMode.Modify);
        }
        catch (Exception ex)
        {
            // Every failure is rewrapped: with no password it is reported as an encrypted file,
            // and with one as a wrong password carrying the reader's message.
            throw new PdfException(string.IsNullOrEmpty(password) ? "PDF is encrypted." : "Password is incorrect: " + ex.Message + ".", false);
        }
    }

    /// <summary>The saved document's bytes.</summary>
    public static byte[] Save(PdfSharp.Pdf.PdfDocument doc)
    {
        using var stream = new MemoryStream();
        // The false argument leaves the memory stream open; the using declaration disposes it
        // after ToArray has copied the bytes.
        doc.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>The dictionary an item refers to or holds; non-dictionaries yield null.</summary>
    private static PdfDictionary? AsDictionary(PdfItem? item) =>
        item is PdfReference reference ? reference.Value as PdfDictionary : item as PdfDictionary;

    /// <summary>The array an item refers to or holds; non-arrays yield null.</summary>
    private static PdfArray? AsArray(PdfItem? item) =>
        item is PdfReference reference ? reference.Value as PdfArray : item as PdfArray;

    /// <summary>A dictionary registered as an indirect object of its own.</summary>
    private static PdfDictionary Indirect(PdfSharp.Pdf.PdfDocument doc, PdfDictionary dictionary)
    {
        // Registration gives the dictionary a Reference, which the callers store with .Reference!
        // into the catalog, /Fields, /Kids, /Annots and /Parent entries.
        doc.Internals!.AddObject(dictionary);
        return dictionary;
    }

    /// <summary>The document's interactive form dictionary, created when absent and completed with fields, resources, the Helvetica font and a default appearance.</summary>
    private static PdfDictionary AcroForm(PdfSharp.Pdf.PdfDocument doc)
    {
        var catalog = doc.Internals!.Catalog;
        var form = AsDictionary(catalog.Elements["/AcroForm"]);
        // Each missing piece is added on its own, so a partial form from another writer is
        // completed rather than replaced, and an existing /DA or /AppHelv font is kept.
        if (form is null)
        {
            form = Indirect(doc, new PdfDictionary(doc));
            catalog.Elements["/AcroForm"] = form.Reference!;
        }
        if (AsArray(form.Elements["/Fields"]) is null)
        {
            form.Elements["/Fields"] = new PdfArray(doc);
        }
        var resources = AsDictionary(form.Elements["/DR"]);
        if (resources is null)
        {
            form.Elements["/DR"] = resources = new PdfDictionary(doc);
        }
        var fonts = AsDictionary(resources.Elements["/Font"]);
        if (fonts is null)
        {
            resources.Elements["/Font"] = fonts = new PdfDictionary(doc);
        }
        // /AppHelv must resolve here because Form copies it from /DR/Font into every appearance
        // stream's resources.
        if (fonts.Elements["/AppHelv"] is null)
        {
            fonts.Elements["/AppHelv"] = Helvetica(doc).Reference!;
        }
        if (form.Elements["/DA"] is null)
        {
            // Font size 0 in a default appearance asks viewers to size text automatically, and 0 g
            // sets black fill.
            form.Elements["/DA"] = new PdfString("/AppHelv 0 Tf 0 g");
        }
        return form;
    }

    /// <summary>Standard Helvetica as an indirect font dictionary.</summary>
    private static PdfDictionary Helvetica(PdfSharp.Pdf.PdfDocument doc)
    {
        // A new font object is created on every call; AcroForm calls this only when /AppHelv is
        // absent.
        var font = Indirect(doc, new PdfDictionary(doc));
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Helvetica");
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        return font;
    }

    /// <summary>The top-level form field dictionary with the given name, or null when absent.</summary>
    private static PdfDictionary? FindField(PdfDictionary form, string name)
    {
        // Only top-level entries of /Fields are compared by their /T, so names of nested kids are
        // never matched; entries that are not dictionaries yield null and do not match.
        return AsArray(form.Elements["/Fields"])?.Elements
            .Select(AsDictionary)
            .FirstOrDefault(f => f?.Elements.GetString("/T") == name);
    }

    /// <summary>The page's annotation array, created when absent.</summary>
    private static PdfArray Annotations(PdfSharp.Pdf.PdfDocument doc, PdfPage page)
    {
        var annots = AsArray(page.Elements["/Annots"]);
        if (annots is null)
        {
            page.Elements["/Annots"] = annots = new PdfArray(doc);
        }
        return annots;
    }

    /// <summary>The widget annotation at the given index of a page's annotations.</summary>
    private static PdfDictionary Widget(PdfSharp.Pdf.PdfDocument doc, int page, int index)
    {
        // The index counts every annotation on the page, not only widgets, so it must follow the
        // order of /Annots.
        var annots = AsArray(doc.Pages[page].Elements["/Annots"]);
        if (annots is null || index < 0 || index >= annots.Elements.Count)
        {
            throw new PdfException("The field could not be located.", false);
        }
        var widget = AsDictionary(annots.Elements[index]);
        // A link, note or other non-widget annotation at that index is rejected with the same
        // message as a missing one.
        if (widget is null || widget.Elements.GetName("/Subtype") != "/Widget")
        {
            throw new PdfException("The field could not be located.", false);
        }
        return widget;
    }

    /// <summary>The field dictionary a widget's value and options live on: the widget itself when it carries a name, else its parent.</summary>
    private static PdfDictionary FieldOf(PdfDictionary widget)
    {
        // A widget merged with its field, as Add builds text, choice, checkbox and signature
        // fields, carries /T itself; a radio kid has no /T and defers to its group through
        // /Parent. A widget with neither returns itself.
        return widget.Elements["/T"] is null
            && AsDictionary(widget.Elements["/Parent"]) is { } parent
                ? parent : widget;
    }

    /// <summary>
    /// Rejects unusable designs before anything is written: an empty or dotted
    /// name (the dot is the AcroForm path separator), a dropdown or listbox
    /// without options, and a radio without an option value.
    /// </summary>
    public static void Check(FieldDesign design)
    {
        if (string.IsNullOrWhiteSpace(design.Name))
        {
            throw new ArgumentException("Enter a field name.");
        }
        if (design.Name.Contains('.'))
        {
            throw new ArgumentException("A field name cannot contain a period.");
        }
        // The is-pattern binds tighter than &&, so this reads as (DropDown or ListBox) and no
        // options.
        if (design.Kind is NewFieldKind.DropDown or NewFieldKind.ListBox && design.Options.Count == 0)
        {
            throw new ArgumentException("Enter at least one option, one per line.");
        }
        if (design.Kind == NewFieldKind.Radio && string.IsNullOrWhiteSpace(design.Choice))
        {
            throw new ArgumentException("Enter this option's value.");
        }
    }

    /// <summary>Adds a field at the given rectangle; a radio joins the radio group of the same name or creates it.</summary>
    public static void Add(PdfSharp.Pdf.PdfDocument doc, int pageIndex, double[] rect, FieldDesign design)
    {
        // Check runs before AcroForm, so a rejected design leaves the document untouched.
        Check(design);
        var form = AcroForm(doc);
        var page = doc.Pages[pageIndex];
        // Check tested the untrimmed name; the trimmed one is what gets stored and compared with
        // existing fields.
        var name = design.Name.Trim();
        var existing = FindField(form, name);
        // A radio may reuse a name only when that field is already a radio group; any other clash,
        // including a checkbox of the same name, is an error.
        var joinsRadios = design.Kind == NewFieldKind.Radio
            && existing is not null
            && existing.Elements.GetName("/FT") == "/Btn"
            && (existing.Elements.GetInteger("/Ff") & FlagRadio) != 0;
        if (existing is not null && !joinsRadios)
        {
            throw new ArgumentException("A field named '" + name + "' already exists.");
        }

        // The widget is its own indirect object so /Annots, /Fields and /Kids can all refer to the
        // same dictionary.
        var widget = Indirect(doc, new PdfDictionary(doc));
        widget.Elements.SetName("/Type", "/Annot");
        widget.Elements.SetName("/Subtype", "/Widget");
        widget.Elements["/Rect"] = Numbers(doc, rect);
        widget.Elements["/P"] = page.Reference!;
        // /F 4 sets the Print annotation flag so the field appears in printed output.
        widget.Elements.SetInteger("/F", 4);
        var characteristics = new PdfDictionary(doc);
        // These /MK border and background colours match the gray frame and white fill that Draw
        // paints, so viewers that rebuild the look use the same colours.
        characteristics.Elements["/BC"] = Numbers(doc, 0.45, 0.45, 0.5);
        characteristics.Elements["/BG"] = Numbers(doc, 1.0, 1.0, 1.0);
        // Normalises the page rotation into 0–359 even for negative values: -90 gives ((-90 % 360)
        // + 360) % 360 = 270. Draw reads the result back from /MK /R to turn the appearance.
        var pageTurn = ((page.Rotate % 360) + 360) % 360;
        if (pageTurn != 0)
        {
            characteristics.Elements.SetInteger("/R", pageTurn);
        }
        widget.Elements["/MK"] = characteristics;
        // For every kind except radio the widget doubles as the field dictionary, so field keys
        // are written onto it.
        var fieldHolder = widget;
        if (design.Kind == NewFieldKind.Radio)
        {
            // The first radio of a name creates the group: a /Btn field with the radio and
            // no-toggle-off flags, nothing chosen yet and an empty /Kids. A joining radio's
            // read-only and required choices are not applied; the group keeps the flags it was
            // created with.
            if (!joinsRadios)
            {
                existing = Indirect(doc, new PdfDictionary(doc));
                existing.Elements.SetName("/FT", "/Btn");
                existing.Elements["/T"] = Text(name);
                existing.Elements.SetInteger("/Ff", FlagNoToggleOff | FlagRadio | Common(design));
                existing.Elements.SetName("/V", "/Off");
                existing.Elements["/Kids"] = new PdfArray(doc);
                AsArray(form.Elements["/Fields"])!.Elements.Add(existing.Reference!);
            }
            var kids = AsArray(existing!.Elements["/Kids"])!;
            // Each option needs a distinct appearance state name, since the group's /V picks the
            // kid whose on state matches. Existing kids' names are read from their /AP, so a kid
            // without an appearance dictionary is not compared.
            var name2 = StateName(design.Choice);
            if (kids.Elements.Select(AsDictionary).Any(k => k is not null && OnState(k) == name2))
            {
                throw new ArgumentException("In this group, an option named '" + design.Choice + "' already exists.");
            }
            // The new widget joins /Kids before the reset loop, so it is set to Off too; its own
            // state is written afterwards.
            kids.Elements.Add(widget.Reference!);
            widget.Elements["/Parent"] = existing.Reference!;
            // Choosing this option writes its state name into the group's /V and turns every kid
            // off, so only one radio shows as on.
            var chosen = design.Value == "On";
            if (chosen)
            {
                existing.Elements.SetName("/V", "/" + name2);
                foreach (var kid in kids.Elements.Select(AsDictionary))
                {
                    kid!.Elements.SetName("/AS", "/Off");
                }
            }
            widget.Elements.SetName("/AS", chosen ? "/" + name2 : "/Off");
            // The group dictionary is passed as the field, but button appearances use only the
            // size, rotation and state.
            Draw(doc, form, widget, existing, NewFieldKind.Radio, name2);
        }
        else
        {
            widget.Elements["/T"] = Text(name);
            switch (design.Kind)
            {
                case NewFieldKind.Text:
                case NewFieldKind.Date:
                    fieldHolder.Elements.SetName("/FT", "/Tx");
                    // Multiline is honoured only for plain text; a date field stays single line.
                    fieldHolder.Elements.SetInteger("/Ff", Common(design) | (design.Multiline && design.Kind == NewFieldKind.Text ? FlagMultiline : 0));
                    if (design.MaxLength > 0)
                    {
                        fieldHolder.Elements.SetInteger("/MaxLen", design.MaxLength);
                    }
                    if (design.Kind == NewFieldKind.Date)
                    {
                        // Date fields are ordinary text fields told apart only by these scripts,
                        // so Redraw later treats them as Text.
                        DateScripts(doc, fieldHolder, design.DateFormat);
                    }
                    break;
                case NewFieldKind.CheckBox:
                    fieldHolder.Elements.SetName("/FT", "/Btn");
                    fieldHolder.Elements.SetInteger("/Ff", Common(design));
                    var state = design.Value == "On" ? "/On" : "/Off";
                    fieldHolder.Elements.SetName("/V", state);
                    fieldHolder.Elements.SetName("/AS", state);
                    break;
                case NewFieldKind.DropDown:
                case NewFieldKind.ListBox:
                    fieldHolder.Elements.SetName("/FT", "/Ch");
                    // A dropdown differs from a list box only by the combo flag; both store their
                    // options as display strings in /Opt.
                    fieldHolder.Elements.SetInteger("/Ff", Common(design) | (design.Kind == NewFieldKind.DropDown ? FlagCombo : 0));
                    var options = new PdfArray(doc);
                    foreach (var option in design.Options)
                    {
                        options.Elements.Add(Text(option));
                    }
                    fieldHolder.Elements["/Opt"] = options;
                    break;
                case NewFieldKind.Signature:
                    fieldHolder.Elements.SetName("/FT", "/Sig");
                    // /Ff is written for a signature only when read-only or required is chosen,
                    // leaving the entry absent otherwise.
                    if (Common(design) != 0)
                    {
                        fieldHolder.Elements.SetInteger("/Ff", Common(design));
                    }
                    break;
            }
            // Text, date and choice values are stored as both current and default value, so a form
            // reset restores what the designer entered.
            if (design.Kind is not (NewFieldKind.Signature or NewFieldKind.CheckBox) && design.Value.Length > 0)
            {
                fieldHolder.Elements["/V"] = Text(design.Value);
                fieldHolder.Elements["/DV"] = Text(design.Value);
            }
            if (design.Kind is not (NewFieldKind.Signature or NewFieldKind.CheckBox))
            {
                // Each variable-text field gets its own default appearance naming /AppHelv with
                // automatic size.
                fieldHolder.Elements["/DA"] = new PdfString("/AppHelv 0 Tf 0 g");
            }
            // Only non-radio widgets are top-level fields; a radio widget is reached through its
            // group, which is already listed.
            AsArray(form.Elements["/Fields"])!.Elements.Add(widget.Reference!);
            Draw(doc, form, widget, fieldHolder, design.Kind, "On");
        }
        if (design.Hint.Length > 0)
        {
            // FieldOf puts the hint on the radio group when the widget is a kid, so a later
            // radio's hint replaces the group's.
            FieldOf(widget).Elements["/TU"] = Text(design.Hint);
        }
        // The widget is attached to the page last, after every check that can reject the design.
        Annotations(doc, page).Elements.Add(widget.Reference!);
        if (design.Kind == NewFieldKind.Signature)
        {
            // Bit 1 of /SigFlags marks that the document holds signature fields; other bits
            // already set are kept.
            form.Elements.SetInteger("/SigFlags", form.Elements.GetInteger("/SigFlags") | 1);
        }
    }

    /// <summary>Field flag bits common to every type the designer builds.</summary>
    private static int Common(FieldDesign d) => (d.ReadOnly ? FlagReadOnly : 0) | (d.Required ? FlagRequired : 0);

    /// <summary>
    /// Keystroke and format actions that make viewers accept and show the
    /// value as a date in the chosen pattern; an unknown pattern falls back
    /// to the first one offered.
    /// </summary>
    private static void DateScripts(PdfSharp.Pdf.PdfDocument doc, PdfDictionary field, string format)
    {
        // Only listed patterns reach the script text, which puts the pattern in single quotes
        // without escaping; an empty or unknown format becomes "mm/dd/yyyy".
        if (!DateFormats.Contains(format))
        {
            format = DateFormats[0];
        }
        var actions = new PdfDictionary(doc);
        // /K runs on each keystroke to check the entry and /F formats the shown value; both call
        // the Acrobat form-script date functions with the same pattern.
        foreach (var (key, function) in new[]
        {
            ("/K", "AFDate_KeystrokeEx"),
            ("/F", "AFDate_FormatEx"),
        })
        {
            var action = new PdfDictionary(doc);
            action.Elements.SetName("/S", "/JavaScript");
            action.Elements["/JS"] = new PdfString(function + "('" + format + "');");
            actions.Elements[key] = action;
        }
        // Replaces any additional actions already on the field.
        field.Elements["/AA"] = actions;
    }

    /// <summary>Removes one widget from its page and from the field tree, together with each parent left without kids.</summary>
    public static void Delete(PdfSharp.Pdf.PdfDocument doc, int pageIndex, int index)
    {
        // Widget validates the index first, so a bad index throws before AcroForm or any removal
        // runs.
        var widget = Widget(doc, pageIndex, index);
        var form = AcroForm(doc);
        // The annotation leaves the page by index; the loop below finds the same dictionary in the
        // field tree by identity.
        AsArray(doc.Pages[pageIndex].Elements["/Annots"])!.Elements.RemoveAt(index);
        var target = widget;
        // Walks upward: removes the target from its parent's /Kids, or from /Fields when it has no
        // parent, then goes on with the parent only if it was left without kids. Deleting the last
        // radio of a group removes the widget from /Kids, then the now-empty group from /Fields.
        while (true)
        {
            var parent = AsDictionary(target.Elements["/Parent"]);
            var list = parent is not null
                ? AsArray(parent.Elements["/Kids"])!
                : AsArray(form.Elements["/Fields"])!;
            // Iterates backwards so RemoveAt does not shift entries not yet visited, and removes
            // every repeated reference.
            for (var i = list.Elements.Count - 1; i >= 0; i--)
            {
                if (AsDictionary(list.Elements[i]) == target)
                {
                    list.Elements.RemoveAt(i);
                }
            }
            // A parent that still has kids stays, as does any top-level field, and the walk ends.
            if (parent is null || list.Elements.Count > 0)
            {
                break;
            }
            target = parent;
        }
    }

    /// <summary>Moves and resizes a widget, redrawing its appearance when its size changed.</summary>
    public static void Move(PdfSharp.Pdf.PdfDocument doc, int pageIndex, int index, double[] rect)
    {
        var widget = Widget(doc, pageIndex, index);
        var old = widget.Elements.GetRectangle("/Rect");
        // A change of more than half a point in width or height counts as a resize; 100×20 to
        // 100.3×20 is a pure move. Moves keep the appearance because its BBox is in the widget's
        // own space and viewers map it onto the new /Rect.
        var resized = Math.Abs(old.Width - (rect[2] - rect[0])) > 0.5 || Math.Abs(old.Height - (rect[3] - rect[1])) > 0.5;
        // The new rect is stored before Redraw because Draw reads the size from /Rect.
        widget.Elements["/Rect"] = Numbers(doc, rect);
        if (resized)
        {
            Redraw(doc, widget);
        }
    }

    /// <summary>Changes a field's name, flags, length limit, options and hint, keeping its placement.</summary>
    public static void Change(PdfSharp.Pdf.PdfDocument doc, int pageIndex, int index, FieldDesign design)
    {
        var widget = Widget(doc, pageIndex, index);
        // Edits go to the field dictionary, so for a radio kid they change the whole group's name,
        // flags and hint.
        var field = FieldOf(widget);
        var form = AcroForm(doc);
        var name = design.Name.Trim();
        // Change repeats only Check's name rules; type and options here are optional edits.
        if (name.Length == 0 || name.Contains('.'))
        {
            throw new ArgumentException("Enter a field name without periods.");
        }
        // The duplicate check runs only when the name changes, and a match on this same field is
        // allowed.
        if (name != field.Elements.GetString("/T"))
        {
            var existing = FindField(form, name);
            if (existing is not null && existing != field)
            {
                throw new ArgumentException("A field named '" + name + "' already exists.");
            }
            field.Elements["/T"] = Text(name);
        }
        // Clears read-only and required, then sets them from the design; other flags such as radio
        // or combo are kept.
        var flags = (field.Elements.GetInteger("/Ff") & ~(FlagReadOnly | FlagRequired)) | Common(design);
        var type = field.Elements.GetName("/FT");
        if (type == "/Tx")
        {
            // Multiline can be toggled on any text field, including ones Add created as dates.
            flags = (flags & ~FlagMultiline) | (design.Multiline ? FlagMultiline : 0);
            // A length of zero or less removes the limit.
            if (design.MaxLength > 0)
            {
                field.Elements.SetInteger("/MaxLen", design.MaxLength);
            }
            else
            {
                field.Elements.Remove("/MaxLen");
            }
        }
        // An empty option list leaves the existing options untouched instead of clearing them.
        if (type == "/Ch" && design.Options.Count > 0)
        {
            var options = new PdfArray(doc);
            foreach (var option in design.Options)
            {
                options.Elements.Add(Text(option));
            }
            field.Elements["/Opt"] = options;
            // A current value missing from the new options is dropped with its default, and /I,
            // the selected indices, is always removed since old indices may point at other
            // entries. Options A, B with value B replaced by A, C clear /V.
            if (!design.Options.Contains(field.Elements.GetString("/V")))
            {
                field.Elements.Remove("/V");
                field.Elements.Remove("/DV");
            }
            field.Elements.Remove("/I");
        }
        field.Elements.SetInteger("/Ff", flags);
        if (design.Hint.Length > 0)
        {
            field.Elements["/TU"] = Text(design.Hint);
        }
        else
        {
            field.Elements.Remove("/TU");
        }
        // Only text and choice appearances show the edited properties; button and signature
        // appearances are left as drawn.
        if (type is "/Tx" or "/Ch")
        {
            Redraw(doc, widget);
        }
    }

    /// <summary>Re-renders an existing widget's own appearance from its field properties, keeping its "on" state name.</summary>
    private static void Redraw(PdfSharp.Pdf.PdfDocument doc, PdfDictionary widget)
    {
        var field = FieldOf(widget);
        var flags = field.Elements.GetInteger("/Ff");
        var type = field.Elements.GetName("/FT");
        // Maps the stored type and flags back to a designer kind: /Tx is Text, dates included, /Ch
        // splits on the combo flag, /Btn on the radio flag, and anything else draws as a signature
        // box.
        var kind = type == "/Tx" ? NewFieldKind.Text
            : type == "/Ch" ? (flags & FlagCombo) != 0 ? NewFieldKind.DropDown : NewFieldKind.ListBox
            : type == "/Btn" ? (flags & FlagRadio) != 0 ? NewFieldKind.Radio : NewFieldKind.CheckBox
            : NewFieldKind.Signature;
        // Keeps the widget's existing on-state name so /V and /AS still name a drawn state,
        // falling back to On when none is found.
        Draw(doc, AcroForm(doc), widget, field, kind, OnState(widget) ?? "On");
    }

    /// <summary>A widget's "on" state name — any non-Off state of its normal appearance dictionary.</summary>
    private static string? OnState(PdfDictionary widget)
    {
        var normal = AsDictionary(AsDictionary(widget.Elements["/AP"])?.Elements["/N"]);
        // Returns the first /N key other than Off, without its slash, or null when /AP or /N is
        // absent or has no such key.
        return normal?.Elements.Keys.Select(k => k.TrimStart('/')).FirstOrDefault(k => k != "Off");
    }

    /// <summary>Safe appearance-state name, always distinct from Off.</summary>
    private static string StateName(string choice)
    {
        // Keeps ASCII letters and digits, turns everything else into underscores and trims
        // underscores at the ends, so "Yes, please" becomes "Yes__please".
        var cleaned = new string(choice.Trim().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
        if (cleaned.Length == 0 || cleaned == "Off")
        {
            // A choice that cleans to nothing, or to Off, gets Option plus a number from 0 to
            // 99999 taken from its hash.
            cleaned = "Option" + Math.Abs(choice.GetHashCode(StringComparison.Ordinal) % 100000);
        }
        return cleaned;
    }

    /// <summary>Draws a widget's appearance by hand, replacing any existing one.</summary>
    private static void Draw(PdfSharp.Pdf.PdfDocument doc, PdfDictionary form, PdfDictionary widget, PdfDictionary field, NewFieldKind kind, string onState)
    {
        var rect = widget.Elements.GetRectangle("/Rect");
        var turn = AsDictionary(widget.Elements["/MK"])?.Elements.GetInteger("/R") ?? 0;
        var width = turn % 180 == 0 ? rect.Width : rect.Height;
        // For a widget turned 90 or 270 degrees the sides swap: a page rect 20 wide and 100 tall
        // becomes a 100×20 drawing that the XObject's /Matrix turns upright on the page.
        var height = turn % 180 == 0 ? rect.Height : rect.Width;
        var state = new PdfDictionary(doc);
        // Buttons get an appearance dictionary with one stream per state, keyed by the on-state
        // name and Off, which /AS selects between.
        if (kind is NewFieldKind.CheckBox or NewFieldKind.Radio)
        {
            var states = new PdfDictionary(doc);
            foreach (var state1 in new[] { onState, "Off" })
            {
                states.Elements["/" + state1] = Form(doc, form, width, height, turn, Button(kind, width, height, state1 != "Off")).Reference!;
            }
            state.Elements["/N"] = states;
        }
        else
        {
            var content = new StringBuilder();
            // Fills white inside q…Q, then sets the gray stroke colour outside it so the border
            // below still uses it; a signature box overrides it with red.
            content.Append("q 1 1 1 rg 0 0 " + N(width) + " " + N(height) + " re f Q 0.45 0.45 0.5 RG\n");
            if (kind == NewFieldKind.Signature)
            {
                content.Append("1 0 0 RG\n");
            }
            // The 1-point border is inset by half a point so its stroke stays inside the BBox.
            content.Append("q 1 w 0.5 0.5 " + N(width - 1) + " " + N(height - 1) + " re S Q\n");
            if (kind != NewFieldKind.Signature)
            {
                var value = field.Elements.GetString("/V");
                var multiline = (field.Elements.GetInteger("/Ff") & FlagMultiline) != 0;
                // List boxes and multiline text use a fixed 11 points; single-line text scales to
                // 62% of the height, clamped to 4–14, so height 20 gives 12.4 and height 30 gives
                // 14.
                var size = Math.Clamp(multiline || kind == NewFieldKind.ListBox ? 11.0 : height * 0.62, 4, 14);
                // Clips to the area inside the border so long text does not paint over it.
                content.Append("q 1 1 " + N(width - 2) + " " + N(height - 2) + " re W n 0 0 0 rg BT /AppHelv " + N(size) + " Tf\n");
                double baseline;
                IEnumerable<string> lines;
                if (kind == NewFieldKind.ListBox)
                {
                    // List boxes show all their options rather than the value, and only plain
                    // string entries of /Opt are drawn.
                    lines = AsArray(field.Elements["/Opt"])!.Elements.OfType<PdfString>().Select(s => s.Value);
                }
                else
                {
                    // CRLF is normalised first so each Windows line end splits into one break.
                    lines = value.Replace("\r\n", "\n").Split('\n');
                }
                // Multiline and list text start just below the top edge; single-line text is
                // centred with a lift for descenders: height 20 and size 12.4 give (20 − 12.4) / 2
                // + 2.728 = 6.528.
                baseline = multiline || kind == NewFieldKind.ListBox ? height - size - 2 : (height - size) / 2 + size * 0.22;
                foreach (var line in lines)
                {
                    // Tm sets an absolute position for each line at x = 2, so no line depends on
                    // the previous one's width.
                    content.Append("1 0 0 1 2 " + N(baseline) + " Tm " + Literal(line) + " Tj\n");
                    // Lines step down by 1.17 times the size, and drawing stops once the next
                    // baseline falls more than one size below the bottom, which ends long option
                    // lists early.
                    baseline -= size * 1.17;
                    if (baseline < -size)
                    {
                        break;
                    }
                }
                content.Append("ET Q\n");
                // Dropdowns 30 points wide or less get no arrow; wider ones get a small filled
                // triangle 6 to 14 points from the right edge.
                if (kind == NewFieldKind.DropDown && width > 30)
                {
                    content.Append("0.4 0.4 0.5 rg " + N(width - 14) + " " + N(height / 2 + 2) + " m " + N(width - 6) + " " +
                        N(height / 2 + 2) + " l " + N(width - 10) + " " + N(height / 2 - 3) + " l f\n");
                }
            }
            state.Elements["/N"] = Form(doc, form, width, height, turn, content.ToString()).Reference!;
        }
        // Replacing /AP drops every earlier appearance state, including ones another writer made.
        widget.Elements["/AP"] = state;
    }

    /// <summary>Page content for the hand-drawn check or dot.</summary>
    private static string Button(NewFieldKind kind, double w, double h, bool on)
    {
        var content = new StringBuilder();
        if (kind == NewFieldKind.Radio)
        {
            // The radius leaves 0.7 points so the 1-point outline stays inside the box: a 12×12
            // widget gives radius 5.3 and an on-dot of radius 2.65.
            var radius = Math.Min(w, h) / 2 - 0.7;
            var (cx, cy) = (w / 2, h / 2);
            content.Append("q 1 1 1 rg " + Circle(cx, cy, radius) + "f 0.45 0.45 0.5 RG 1 w " + Circle(cx, cy, radius) + "S Q\n");
            if (on)
            {
                content.Append("0 0 0 rg " + Circle(cx, cy, radius * 0.5) + "f\n");
            }
        }
        else
        {
            // Checkboxes get a white square and an inset gray frame in both states.
            content.Append("q 1 1 1 rg 0 0 " + N(w) + " " + N(h) + " re f Q\n");
            content.Append("q 0.45 0.45 0.5 RG 1 w 0.5 0.5 " + N(w - 1) + " " + N(h - 1) + " re S Q\n");
            if (on)
            {
                // The check mark's line width is 13% of the shorter side but at least 1.2 points,
                // 1.56 for 12×12, drawn through three points with round caps and joins.
                content.Append("q 0 0 0 RG " + N(Math.Max(1.2, Math.Min(w, h) * 0.13)) + " w 1 J 1 j " + N(w * 0.22) + " " +
                    N(h * 0.52) + " m " + N(w * 0.42) + " " + N(h * 0.28) + " l " + N(w * 0.8) + " " + N(h * 0.75) + " l S Q\n");
            }
        }
        return content.ToString();
    }

    /// <summary>Cubic-Bézier circle path.</summary>
    private static string Circle(double x, double y, double r)
    {
        // k is the usual control-point distance for one cubic curve per quarter circle; the path
        // starts at the rightmost point and runs counterclockwise in four curves.
        var k = r * 0.5523;
        // The trailing space lets callers append the f or S painting operator directly.
        return N(x + r) + " " + N(y) + " m " + N(x + r) + " " + N(y + k) + " " + N(x + k) + " " + N(y + r) + " " + N(x) + " " + N(y + r) +
            " c " + N(x - k) + " " + N(y + r) + " " + N(x - r) + " " + N(y + k) + " " + N(x - r) + " " + N(y) + " c " + N(x - r) + " " + N(y - k) +
            " " + N(x - k) + " " + N(y - r) + " " + N(x) + " " + N(y - r) + " c " + N(x + k) + " " + N(y - r) + " " + N(x + r) + " " + N(y - k) + " " + N(x + r) + " " + N(y) + " c ";
    }

    /// <summary>A Form XObject stream, turned by the widget's rotation.</summary>
    private static PdfDictionary Form(PdfSharp.Pdf.PdfDocument doc, PdfDictionary acroForm, double w, double h, int turn, string content)
    {
        var xObject = Indirect(doc, new PdfDictionary(doc));
        xObject.Elements.SetName("/Type", "/XObject");
        xObject.Elements.SetName("/Subtype", "/Form");
        // The BBox holds Draw's unrotated width and height; viewers map the BBox, transformed by
        // /Matrix, onto the widget's /Rect, so the matrix needs no translation.
        xObject.Elements["/BBox"] = Numbers(doc, 0, 0, w, h);
        if (turn != 0)
        {
            // Each matrix rotates counterclockwise by the turn; any turn other than 90 or 180 is
            // treated as 270.
            xObject.Elements["/Matrix"] = turn switch
            {
                90 => Numbers(doc, 0, 1, -1, 0, 0, 0),
                180 => Numbers(doc, -1, 0, 0, -1, 0, 0),
                _ => Numbers(doc, 0, -1, 1, 0, 0, 0),
            };
        }
        var resources = new PdfDictionary(doc);
        var fonts = new PdfDictionary(doc);
        // The font is shared by reference with /DR, so AcroForm must have added /AppHelv before
        // any appearance is drawn; the null-forgiving lookups throw otherwise.
        fonts.Elements["/AppHelv"] = AsDictionary(AsDictionary(acroForm.Elements["/DR"])!.Elements["/Font"])!.Elements["/AppHelv"]!;
        resources.Elements["/Font"] = fonts;
        xObject.Elements["/Resources"] = resources;
        // Latin-1 writes each char as one byte, and Literal keeps drawn text to chars below 256,
        // so the content passes through unchanged.
        xObject.CreateStream(Encoding.Latin1.GetBytes(content));
        return xObject;
    }

    /// <summary>An array of numbers, rounded.</summary>
    private static PdfArray Numbers(PdfSharp.Pdf.PdfDocument doc, params double[] values)
    {
        var array = new PdfArray(doc);
        foreach (var v in values)
        {
            // Rounding to three decimals matches the precision N writes into content streams.
            array.Elements.Add(new PdfReal(Math.Round(v, 3)));
        }
        return array;
    }

    /// <summary>Invariant-culture number formatting.</summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A PDF string, UTF-16 when it holds anything beyond ASCII.</summary>
    private static PdfString Text(string value) => value.All(c => c < 0x80) ? new PdfString(value) : new PdfString(value, PdfStringEncoding.Unicode);

    /// <summary>A literal string with PDF escaping, falling back to WinAnsi for common punctuation.</summary>
    private static string Literal(string text)
    {
        var sb = new StringBuilder("(");
        foreach (var c in text)
        {
            // Parentheses and backslashes are escaped; control characters below space, line breaks
            // and tabs included, are dropped.
            if (c is '(' or ')' or '\\')
            {
                sb.Append('\\').Append(c);
            }
            else if (c >= ' ')
            {
                // Characters below 256 pass through as themselves; a few common punctuation marks
                // outside that range become their WinAnsi octal escapes, and anything else becomes
                // a question mark.
                sb.Append(c < 0x100 ? c.ToString() : c switch { '’' => "\\222", '‘' => "\\221", '“' => "\\223", '”' => "\\224", '–' => "\\226", '—' => "\\227", '•' => "\\225", '€' => "\\200", _ => "?" });
            }
        }
        return sb.Append(')').ToString();
    }

    /// <summary>Date patterns offered with date fields, in the date scripts' own notation.</summary>
    public static readonly string[] DateFormats = { "mm/dd/yyyy", "dd/mm/yyyy", "yyyy-mm-dd", "mm-dd-yyyy", "d mmm yyyy", "dd mmm yyyy" };
}
