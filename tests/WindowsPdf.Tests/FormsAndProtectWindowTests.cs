/*
 * Drives the Forms and Protect features through a headless window, as a user would: each test
 * opens a PDF made on the spot, presses ribbon commands, clicks or drags at page points and
 * answers dialogs. It then checks the document model, often also a saved copy reopened with
 * PdfDocument.Open. Page clicks go through ClickPage and DragPage, which turn page points into
 * window points using the overlay canvas and the view's zoom. File pickers are answered by Picks,
 * which places a DispatchProxy in the window's private storage-provider field with a queue of
 * paths; open and save pickers take these paths in order, so Picks runs before the command that
 * opens a picker. Helpers build a form, a two-line page and a self-signed .pfx in temporary
 * folders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using SkiaSharp;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WindowsPdf.App;
using WindowsPdf.Core;
using Xunit;
using static WindowsPdf.Tests.DialogHarness;
using static WindowsPdf.Tests.WindowHarness;

namespace WindowsPdf.Tests;

/// <summary>The Forms and Protect tabs through the window: fields, flatten, security, signatures, redaction.</summary>
public class FormsAndProtectWindowTests
{
    // ---- Fill in a form ---------------------------------------------------------------------

    [AvaloniaFact]
    public void FillFormTicksBoxPicksChoiceAndTypesText()
    {
        // MakeForm puts every field at x 72, here with tops 100, 150 and 200. The check box covers
        // 72–87 across and 150–165 down, so (79, 157) is its middle; (100, 210) falls inside the
        // drop-down and (100, 110) inside the text field.
        var (window, view) = Open(MakeForm(("Name", NewFieldKind.Text, 100), ("Agree", NewFieldKind.CheckBox, 150),
            ("Colour", NewFieldKind.DropDown, 200)));
        Ribbon(window, "Forms", "Fill form");
        ClickPage(window, view, 0, 79, 157);
        // Until hands back the field only once it reads as checked, so the click must have ticked
        // the box.
        Assert.True(Until(() => Field(view, "Agree") is { Checked: true } f ? f : null).Checked);
        ClickPage(window, view, 0, 100, 210);
        // Clicking the drop-down puts a ComboBox on page 0's overlay; index 2 is Blue, from
        // MakeForm's options Red, Green and Blue.
        Until(() => Overlay(view, 0).Children.OfType<ComboBox>().FirstOrDefault()).SelectedIndex = 2;
        Until(() => Field(view, "Colour")?.Value == "Blue");
        ClickPage(window, view, 0, 100, 110);
        // The text field gets an overlay TextBox; setting its Text alone does not write the
        // field's value.
        Until(() => Overlay(view, 0).Children.OfType<TextBox>().FirstOrDefault()).Text = "Ann Lee";
        ClickPage(window, view, 0, 400, 400);          // clicking away commits the box
        Until(() => Field(view, "Name")?.Value == "Ann Lee");
        // The values are checked again in a saved and reopened file, so they must reach the PDF
        // and not only the view.
        var saved = SaveCopy(view);
        window.CloseWithoutAsking();
        using var back = PdfDocument.Open(saved);
        var fields = back.GetFormFields(0).ToDictionary(f => f.Name);
        Assert.Equal("Ann Lee", fields["Name"].Value);
        Assert.True(fields["Agree"].Checked);
        Assert.Equal("Blue", fields["Colour"].Value);
    }

    // ---- Create fields -----------------------------------------------------------------------

    [AvaloniaFact]
    public void NewTextFieldIsPlacedFilledAndReadsBackFromTheSavedFile()
    {
        var (window, view) = Open(MakePdf("Form page"));
        Ribbon(window, "Forms", "New Text Field...");
        ClickPage(window, view, 0, 100, 200);
        // name, value, multi-line, max length, required, hint
        Answer(window, "Place", "Surname", "Smith");
        // No field exists until the place dialog closes, so the first field on page 0 is the new
        // one.
        var field = Until(() => view.Doc.GetFormFields(0).FirstOrDefault());
        Assert.Equal(FormFieldKind.Text, field.Kind);
        Assert.Equal("Surname", field.Name);
        Assert.Equal("Smith", field.Value);
        // The field's top-left corner matches the click at (100, 200) within a point, and its
        // width comes out at 160.
        Assert.InRange(field.Bounds.X, 99, 101);
        Assert.InRange(field.Bounds.Y, 199, 201);
        Assert.InRange(field.Bounds.Width, 159, 161);
        Ribbon(window, "Forms", "Fill form");              // then filled in as a user would
        // (120, 210) lies just inside the new field's top-left corner, so the fill tool opens its
        // editor.
        ClickPage(window, view, 0, 120, 210);
        Until(() => Overlay(view, 0).Children.OfType<TextBox>().FirstOrDefault()).Text = "Smythe";
        ClickPage(window, view, 0, 400, 400);
        Until(() => Field(view, "Surname")?.Value == "Smythe");
        var saved = SaveCopy(view);
        window.CloseWithoutAsking();
        using var back = PdfDocument.Open(saved);
        Assert.Equal("Smythe", Assert.Single(back.GetFormFields(0)).Value);
    }

    [AvaloniaFact]
    public void CheckedBoxStartsCheckedAndRadiosPlacedInTurnShareAGroup()
    {
        var (window, view) = Open(MakePdf("Form page"));
        Ribbon(window, "Forms", "Check Box...");
        ClickPage(window, view, 0, 100, 300);
        // The third answer, true, makes the box start out checked.
        Answer(window, "Place", "Agree", true);
        Assert.True(Until(() => Field(view, "Agree")).Checked);

        Ribbon(window, "Forms", "Radio Button...");
        ClickPage(window, view, 0, 100, 400);
        // The first radio sets the group name "Size" and its own value "Small".
        Answer(window, "Place", "Size", "Small");
        Until(() => Field(view, "Size"));
        ClickPage(window, view, 0, 100, 430);
        Answer(window, "Place", null, "Large", true);     // the group name is offered again
        // Both radios carry the group name. Only the one placed last, whose dialog got true, is
        // on. The value 410 separates the radio at y 400 from the one at y 430.
        var radios = Until(() => view.Doc.GetFormFields(0).Where(f => f.Kind == FormFieldKind.RadioButton).ToList() is { Count: 2 } r ? r : null);
        Assert.All(radios, r => Assert.Equal("Size", r.Name));
        Assert.False(radios.Single(r => r.Bounds.Y < 410).Checked);
        Assert.True(radios.Single(r => r.Bounds.Y > 410).Checked);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void PlaceDialogRefusesUnreadableDateAndListValueOutsideItsOptions()
    {
        var (window, view) = Open(MakePdf("Form page"));
        Ribbon(window, "Forms", "Date Field...");
        ClickPage(window, view, 0, 100, 300);
        // "next Tuesday" is not in yyyy-MM-dd form, so an error dialog opens and no field is
        // created.
        Answer(window, "Place", "When", 0, null, "next Tuesday");
        Assert.Contains("not a date in the format yyyy-MM-dd", string.Join("\n", Texts(Dialog(window))));
        // The date tool stays active after the error, so a second page click opens the place
        // dialog again.
        Click(Dialog(window), "OK");
        ClickPage(window, view, 0, 100, 300);
        Answer(window, "Place", "When", 0, null, "2024-03-05");
        Assert.Equal("2024-03-05", Until(() => Field(view, "When")).Value);

        Ribbon(window, "Forms", "List Box...");
        ClickPage(window, view, 0, 300, 500);
        // "Plum" is not one of the options "Apple; Pear", so the dialog refuses it. After OK on
        // the error, no "Pick" field exists and only the date field remains.
        Answer(window, "Place", "Pick", "Apple; Pear", "Plum");
        Click(Dialog(window), "OK");
        Settle();
        Assert.Null(Field(view, "Pick"));
        Assert.Single(view.Doc.GetFormFields(0));
        window.CloseWithoutAsking();
    }

    // ---- Edit, move or delete a field ----------------------------------------------------------

    [AvaloniaFact]
    public void EditFieldToolMovesRenamesAndDeletesAField()
    {
        var (window, view) = Open(MakeForm(("Name", NewFieldKind.Text, 100)));
        Ribbon(window, "Forms", "Edit Field");
        // The drag goes from (100, 110) to (200, 310), 100 across and 200 down. The field
        // therefore moves from (72, 100) to about (172, 300), which the range checks below allow.
        DragPage(window, view, 0, 100, 110, 200, 310);
        // Waiting for a top below 250 tells the moved field from the one still at 100.
        var moved = Until(() => Field(view, "Name") is { } f && f.Bounds.Y > 250 ? f : null);
        Assert.InRange(moved.Bounds.X, 171, 173);
        Assert.InRange(moved.Bounds.Y, 299, 301);

        // (250, 310) lies inside the moved field, which spans 172–332 across and 300–320 down. The
        // click opens its properties, where "Lk" with "FullName" renames it.
        ClickPage(window, view, 0, 250, 310);
        Answer(window, "Lk", "FullName");
        Until(() => Field(view, "FullName"));

        // The Delete key removes the field the tool last clicked, leaving page 0 with no fields.
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Until(() => view.Doc.GetFormFields(0).Count == 0);
        window.CloseWithoutAsking();
    }

    // ---- Flatten -------------------------------------------------------------------------------

    [AvaloniaFact]
    public void FlattenFormLeavesNoFieldsAndKeepsTheValuesAsPageText()
    {
        var (window, view) = Open(MakeForm(("Name", NewFieldKind.Text, 100)));
        // The value is written straight into the model, for field 0 on page 0, rather than through
        // the fill tool.
        view.Doc.SetFieldText(0, 0, "Kept value");
        Ribbon(window, "Forms", "Flatten form");
        // After flattening, no field remains, yet the page's text still holds the value.
        Until(() => view.Doc.GetFormFields(0).Count == 0);
        Assert.Contains("Kept value", view.Doc.GetPageText(0));
        var saved = SaveCopy(view);
        window.CloseWithoutAsking();
        using var back = PdfDocument.Open(saved);
        Assert.Empty(back.GetFormFields(0));
    }

    // ---- Password-protected copy ---------------------------------------------------------------

    [AvaloniaFact]
    public void EncryptWritesACopyThatOpensOnlyWithItsPassword()
    {
        var (window, view) = Open(MakePdf("Private page"));
        var target = Path.Combine(TempFolder(), "secured.pdf");
        // The queued path answers the save picker that Encrypt opens.
        Picks(window, target);
        Ribbon(window, "Protect", "Encrypt...");
        // Both password boxes get the same text, so the copy is written.
        Answer(window, "Save copy", "open-sesame", "open-sesame");
        Until(() => File.Exists(target));
        // The status line naming the file comes after the write, so the command has finished
        // before the file is opened again.
        Until(() => window.StatusText.Contains("secured.pdf"));
        window.OpenFile(target);                        // asks for the password, again after a wrong one
        Answer(window, "Open", "open-sesamE");
        Answer(window, "Open", "open-sesame");
        // The reopened file gets a view of its own, which the comparison with the first view picks
        // out.
        var opened = Until(() => window.CurrentView is { } v && v != view ? v : null);
        Assert.Contains("Private page", opened.Doc.GetPageText(0));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void EncryptRefusesDifferingAndShortPasswords()
    {
        var (window, _) = Open(MakePdf("Private page"));
        var target = Path.Combine(TempFolder(), "secured.pdf");
        // Two answers are queued, one for each Encrypt run below; neither run may write the
        // target.
        Picks(window, target, target);
        Ribbon(window, "Protect", "Encrypt...");
        // The confirmation differs from the password only in its last letter's case, which is
        // enough to stop the copy with a message.
        Answer(window, "Save copy", "open-sesame", "open-sesamE");
        Assert.Contains("The passwords do not match.", Texts(Dialog(window)));
        Click(Dialog(window), "OK");
        Ribbon(window, "Protect", "Encrypt...");
        // "abc" has 3 characters, one short of the minimum of 4.
        Answer(window, "Save copy", "abc", "abc");
        Assert.Contains("A password needs at least 4 characters.", Texts(Dialog(window)));
        Click(Dialog(window), "OK");
        // Settle lets pending work run before the test checks that no file was written.
        Settle();
        Assert.False(File.Exists(target));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void EncryptWithoutOpenPasswordStillWithholdsChanges()
    {
        var (window, _) = Open(MakePdf("Private page"));
        var target = Path.Combine(TempFolder(), "locked.pdf");
        Picks(window, target);
        Ribbon(window, "Protect", "Encrypt...");
        // Both open-password boxes are left empty and the three flags that follow are set to
        // false, true and false. The copy must still deny changes.
        Answer(window, "Save copy", "", "", false, true, false);
        Until(() => File.Exists(target));
        window.CloseWithoutAsking();
        // Opening without any password works, so the copy needs none to open.
        using var opened = PdfDocument.Open(target);
        Assert.False(opened.Permissions.AllowChanges);
    }

    // ---- Visible hand signature ----------------------------------------------------------------

    [AvaloniaFact]
    public void TypedSignatureIsPlacedWhereThePageIsClicked()
    {
        var (window, view) = Open(MakePdf("Contract"));
        Ribbon(window, "Protect", "Sign...");
        // "pf" with "Jane Doe" prepares a typed signature, which the next page click places.
        Answer(window, "pf", "Jane Doe");
        ClickPage(window, view, 0, 300, 500);
        var placed = Until(() => view.Doc.GetElements(0).FirstOrDefault(e => e.Props.Text == "Jane Doe"));
        // The signature is centred on the click: its centre lies within 10 points of x 300.
        Assert.InRange(placed.Bounds.Center.X, 290, 310);
        Assert.Contains("Jane Doe", view.Doc.GetPageText(0));
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void DrawnSignatureFromThePadIsPlacedAsAPicture()
    {
        var (window, view) = Open(MakePdf("Contract"));
        Ribbon(window, "Protect", "Sign...");
        Answer(window, "pf", null, null, null, null, null, 1);   // source: Draw
        // The pad is an owned window of the main window; the test waits until it is visible before
        // drawing.
        var pad = Until(() => window.OwnedWindows.OfType<SignaturePadWindow>().FirstOrDefault(w => w.IsVisible));
        Settle();
        // Turns points local to the drawing surface into the pad window's coordinates, where the
        // headless mouse events are sent.
        var p = (Func<double, double, Point>)((x, y) => pad.Pad.TranslatePoint(new Point(x, y), pad)!.Value);
        pad.MouseDown(p(40, 150), MouseButton.Left);
        // A zigzag stroke: x 80, 160 and 240 are multiples of 80 and rise to y 60, while the
        // others drop to 140.
        foreach (var x in new[] { 80, 120, 160, 200, 240, 280 })
            pad.MouseMove(p(x, x % 80 == 0 ? 60 : 140), RawInputModifiers.LeftMouseButton);
        pad.MouseUp(p(280, 140), MouseButton.Left);
        Settle();
        // "Use" hides the pad and switches the view to the Signature tool, which waits for a page
        // click.
        Click(pad, "Use");
        Until(() => !pad.IsVisible);
        Until(() => view.Tool == Tool.Signature);
        // Counting the elements first lets the new one be found as the last element.
        int before = view.Doc.GetElements(0).Count;
        ClickPage(window, view, 0, 300, 500);
        var placed = Until(() => view.Doc.GetElements(0).Count > before ? view.Doc.GetElements(0)[^1] : null);
        Assert.Equal(ElementKind.Image, placed.Props.Kind);
        Assert.InRange(placed.Bounds.Center.X, 290, 310);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void SignatureFromAPictureFileIsPlacedAsAPicture()
    {
        var picture = Path.Combine(TempFolder(), "ink.png");
        // A 300 by 100 PNG with one black line, three times as wide as it is tall.
        using (var bitmap = new SKBitmap(300, 100))
        using (var canvas = new SKCanvas(bitmap))
        using (var ink = new SKPaint { Color = SKColors.Black, StrokeWidth = 6, IsStroke = true })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawLine(20, 80, 280, 20, ink);
            using var file = File.Create(picture);
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        }
        var (window, view) = Open(MakePdf("Contract"));
        Picks(window, picture);
        Ribbon(window, "Protect", "Sign...");
        Answer(window, "pf", null, null, null, null, null, 2);   // source: Image
        Until(() => view.Tool == Tool.Signature);
        ClickPage(window, view, 0, 300, 500);
        var placed = Until(() => view.Doc.GetElements(0).FirstOrDefault(e => e.Props.Kind == ElementKind.Image));
        // A width over twice the height shows that the 3:1 picture was not squeezed toward a
        // square.
        Assert.True(placed.Bounds.Width > placed.Bounds.Height * 2);   // the picture's own proportions
        window.CloseWithoutAsking();
    }

    // ---- Digital signature, validate -----------------------------------------------------------

    [AvaloniaFact]
    public void CertificateSignatureValidatesIntactAndFailsOnceTheFileIsChanged()
    {
        var folder = TempFolder();
        var pfx = MakePfx(folder);
        var signed = Path.Combine(folder, "signed.pdf");
        var (window, _) = Open(MakePdf("Contract"));
        // Two picker answers in order: first the .pfx opened at the source step, then the save
        // path for the signed file.
        Picks(window, pfx, signed);
        Ribbon(window, "Protect", "Sign with an Adobe-compatible digital signature...");
        Answer(window, "OK");                              // source: a .pfx file
        Answer(window, "Load", "pfx-pass");
        // "Approval" is read back below as the signature's reason.
        Answer(window, "GE3", null, null, "Approval", "Berlin");
        // Signing writes a new file and the window shows it; that view is found by its path.
        var view = Until(() => window.CurrentView is { } v && v.Doc.FilePath == signed ? v : null);

        Ribbon(window, "Protect", "Validate signatures");
        var report = string.Join("\n", Texts(Dialog(window)));
        Assert.Contains("Test Signer", report);
        Assert.Contains("Approval", report);
        Click(Dialog(window), "OK");
        var reports = view.Doc.Signatures();
        Assert.True(Assert.Single(reports).Intact);
        Assert.Equal("Approval", reports[0].Reason);

        var changed = Path.Combine(folder, "changed.pdf");
        var bytes = File.ReadAllBytes(signed);
        // Flipping the lowest bit of one byte keeps the file readable, but the signed bytes
        // change, so validation must report a hash mismatch.
        int at = Array.IndexOf(bytes, (byte)'\n') + 2;    // inside the header's comment line
        bytes[at] ^= 1;
        File.WriteAllBytes(changed, bytes);
        window.OpenFile(changed);
        Until(() => window.CurrentView?.Doc.FilePath == changed);
        Ribbon(window, "Protect", "Validate signatures");
        var bad = string.Join("\n", Texts(Dialog(window)));
        Assert.Contains("Hash doesn't match", bad);
        Click(Dialog(window), "OK");
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void NewSignatureFieldIsTheBoxTheCertificateSignatureFills()
    {
        var folder = TempFolder();
        var pfx = MakePfx(folder);
        var signed = Path.Combine(folder, "signed.pdf");
        var (window, view) = Open(MakePdf("Contract"));
        Ribbon(window, "Forms", "Signature Field...");
        // A signature field named ClientSig is placed at (300, 400) before any signing.
        ClickPage(window, view, 0, 300, 400);
        Answer(window, "Place", "ClientSig");
        Until(() => Field(view, "ClientSig"));
        Picks(window, pfx, signed);
        Ribbon(window, "Protect", "Sign with an Adobe-compatible digital signature...");
        Answer(window, "OK");
        Answer(window, "Load", "pfx-pass");
        Answer(window, "GE3");                             // the box offered first: the empty field
        var signedView = Until(() => window.CurrentView is { } v && v.Doc.FilePath == signed ? v : null);
        var fields = signedView.Doc.GetFormFields(0);
        // Signing fills that field rather than adding a second one, so a single field remains.
        Assert.Equal("ClientSig", Assert.Single(fields).Name);
        Assert.True(Assert.Single(signedView.Doc.Signatures()).Intact);
        window.CloseWithoutAsking();
    }

    [AvaloniaFact]
    public void StoreChoiceListsInstalledCertificatesInsteadOfAskingForAFile()
    {
        var folder = TempFolder();
        // The test's own .pfx is loaded and handed to the window as an installed certificate, so
        // only the save path is queued.
        using var cert = X509CertificateLoader.LoadPkcs12FromFile(MakePfx(folder), "pfx-pass");
        var signed = Path.Combine(folder, "signed.pdf");
        var (window, _) = Open(MakePdf("Contract"));
        window.InstalledCertificates = () => [cert];
        Picks(window, signed);
        Ribbon(window, "Protect", "Sign with an Adobe-compatible digital signature...");
        var sources = Until(() => Dialog(window).GetVisualDescendants().OfType<ComboBox>().FirstOrDefault());
        // The index is looked up by its label, so the test does not depend on the order of the
        // source list.
        Answer(window, "OK", sources.Items.Cast<string>().ToList().IndexOf("Windows certificate store"));
        Answer(window, "OK");                              // the one installed certificate
        Answer(window, "GE3");
        var signedView = Until(() => window.CurrentView is { } v && v.Doc.FilePath == signed ? v : null);
        // The signer is read from the certificate's subject, CN=Test Signer.
        Assert.Equal("Test Signer", Assert.Single(signedView.Doc.Signatures()).Signer);
        window.CloseWithoutAsking();
    }

    // ---- Redaction ---------------------------------------------------------------------------

    [AvaloniaFact]
    public void MarkedAreaIsRedactedAndOnlyItsTextLeavesTheSavedFile()
    {
        var (window, view) = Open(MakeTwoLines());
        // Two text fields: "Hidden" sits beside the secret line near y 100, and "Shown" beside the
        // public line near y 400.
        view.Doc.AddFormField(0, new RectD(300, 98, 100, 20), new FieldDesign(NewFieldKind.Text, "Hidden"));
        view.Doc.AddFormField(0, new RectD(300, 398, 100, 20), new FieldDesign(NewFieldKind.Text, "Shown"));
        // The first hit's first rectangle gives the bounds of the secret text on page 0.
        var secret = view.Doc.Search("Secret code")[0].Rects[0];
        Ribbon(window, "Protect", "Mark areas to redact");
        // The drag covers the secret text with 4 points to spare and reaches x 320, into the
        // "Hidden" field that starts at x 300.
        DragPage(window, view, 0, secret.X - 4, secret.Y - 4, 320, secret.Bottom + 4);
        Until(() => view.PendingRedactions == 1);
        Ribbon(window, "Protect", "Apply redactions");
        Click(Dialog(window), "LG");
        Until(() => !view.Doc.GetPageText(0).Contains("Secret"));
        Assert.Contains("Public words", view.Doc.GetPageText(0));
        Assert.Equal("Shown", Assert.Single(view.Doc.GetFormFields(0)).Name);   // a field under the mark goes too
        var saved = SaveCopy(view);
        window.CloseWithoutAsking();
        // Reading the saved copy checks that the text is gone from the file, not only from the
        // view.
        using var back = PdfDocument.Open(saved);
        Assert.DoesNotContain("Secret", back.GetPageText(0));
        Assert.Contains("Public words", back.GetPageText(0));
    }

    [AvaloniaFact]
    public void SearchAndRedactMarksEveryHitAndClearLeavesTheTextAlone()
    {
        var (window, view) = Open(MakeTwoLines());
        Ribbon(window, "Protect", "Search and redact...");
        // "ou" searches for "Public"; the one hit becomes one pending mark.
        Answer(window, "ou", "Public");
        Until(() => view.PendingRedactions == 1);
        Ribbon(window, "Protect", "Clear redaction marks");
        // Clearing drops the mark at once.
        Assert.Equal(0, view.PendingRedactions);
        Ribbon(window, "Protect", "Apply redactions");
        // No dialog is answered here; with no marks left, applying must leave the text as it was.
        Settle();
        Assert.Contains("Public words", view.Doc.GetPageText(0));

        Ribbon(window, "Protect", "Search and redact...");
        Answer(window, "ou", "Public");
        Until(() => view.PendingRedactions == 1);
        Ribbon(window, "Protect", "Apply redactions");
        Click(Dialog(window), "LG");
        Until(() => !view.Doc.GetPageText(0).Contains("Public"));
        // Only the public line is removed; the secret line stays.
        Assert.Contains("Secret code", view.Doc.GetPageText(0));
        window.CloseWithoutAsking();
    }

    // ---- helpers -------------------------------------------------------------------------------
    // (A combo box's template holds a text box of its own, so Answer's inputs skip one after each
    // combo box.)

    /// <summary>A one-page form: each field 160 wide (15 for boxes) at x 72 and the given top.</summary>
    static string MakeForm(params (string Name, NewFieldKind Kind, double Top)[] fields)
    {
        // An A4 page of 595 by 842 points. Check boxes are 15 by 15 and every other kind is 160 by
        // 20. Only drop-downs get the options Red, Green and Blue.
        using var doc = PdfDocument.CreateBlank(595, 842, 1);
        foreach (var (name, kind, top) in fields)
            doc.AddFormField(0, kind == NewFieldKind.CheckBox ? new RectD(72, top, 15, 15) : new RectD(72, top, 160, 20),
                new FieldDesign(kind, name) { Options = kind == NewFieldKind.DropDown ? ["Red", "Green", "Blue"] : [] });
        var path = Path.Combine(TempFolder(), "form.pdf");
        doc.Save(path);
        return path;
    }

    /// <summary>A page with a secret line near the top and a public line lower down.</summary>
    static string MakeTwoLines()
    {
        using var doc = PdfDocument.CreateBlank(595, 842, 1);
        // Both lines start at x 72, at y 100 and y 400, in 14-point Helvetica.
        doc.AddText(0, "Secret code 1234", 72, 100, new TextStyle(14, Rgba.Black, "Helvetica"));
        doc.AddText(0, "Public words", 72, 400, new TextStyle(14, Rgba.Black, "Helvetica"));
        var path = Path.Combine(TempFolder(), "two-lines.pdf");
        doc.Save(path);
        return path;
    }

    /// <summary>A self-signed signing certificate with its key, in a .pfx file the test makes.</summary>
    static string MakePfx(string folder)
    {
        var pfx = Path.Combine(folder, "signer.pfx");
        // A 2048-bit RSA key signs the certificate request with SHA-256 and PKCS#1 padding.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The key usage allows digital signatures only and is marked critical.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // The validity starts a day back, so the certificate is already valid when the tests run,
        // and lasts a year.
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // "pfx-pass" is the password the signing tests type at the Load step.
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "pfx-pass"));
        return pfx;
    }

    /// <summary>
    /// Looks on page 0 only and gives null when no field has that name.
    /// </summary>
    static FormField? Field(DocumentView view, string name) =>
        view.Doc.GetFormFields(0).FirstOrDefault(f => f.Name == name);

    static string SaveCopy(DocumentView view)
    {
        // The file name is always "saved.pdf" inside the folder TempFolder returns.
        var saved = Path.Combine(TempFolder(), "saved.pdf");
        view.Doc.Save(saved);
        return saved;
    }

    /// <summary>Every text a dialog shows.</summary>
    static List<string> Texts(Window dialog) =>
        dialog.GetVisualDescendants().Select(c => c switch { TextBlock t => t.Text, TextBox b => b.Text, _ => null })
            .OfType<string>().ToList();

    /// <summary>
    /// Answers the window's file pickers (open and save alike) with these paths in turn, as a user
    /// picking them would. Avalonia's storage interfaces can't be implemented in C#, so the provider
    /// is a runtime proxy set on this window alone, and the items are Avalonia's own local files.
    /// </summary>
    static void Picks(Window window, params string[] paths)
    {
        // The proxy is put into the window's private _storageProvider field, so only this window's
        // pickers are answered.
        var provider = DispatchProxy.Create<IStorageProvider, PickerProxy>();
        ((PickerProxy)(object)provider).Paths = new Queue<string>(paths);
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, provider);
    }

    public class PickerProxy : DispatchProxy
    {
        /// <summary>
        /// Open and save pickers both take from this one queue in call order. Once it is empty, a
        /// save gets null and an open gets an empty list, as a cancelled pick would.
        /// </summary>
        internal Queue<string> Paths = new();

        /// <summary>
        /// Avalonia's local file item is created by reflection, by its type name, from the assembly
        /// that defines IStorageProvider.
        /// </summary>
        static object File(string path) => Activator.CreateInstance(
            typeof(IStorageProvider).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(path))!;

        /// <summary>
        /// Folder pickers and every other member throw NotSupportedException, so a test that
        /// reaches one fails.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_CanOpen" or "get_CanSave" or "get_CanPickFolder" => true,
            "SaveFilePickerAsync" => Task.FromResult((IStorageFile?)(Paths.TryDequeue(out var p) ? File(p) : null)),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(
                Paths.TryDequeue(out var p) ? [(IStorageFile)File(p)] : []),
            _ => throw new NotSupportedException(method.Name),
        };
    }

    /// <summary>The canvas over a page that takes the pointer (the last layer of the page's frame).</summary>
    static Canvas Overlay(DocumentView view, int page) =>
        Until(() => view.GetVisualDescendants().OfType<Border>()
            .Select(b => b.Child as Panel).Where(p => p is { Children.Count: 4 } && p.Children[3] is Canvas { ClipToBounds: true })
            .Select(p => (Canvas)p!.Children[3]).ElementAtOrDefault(page));

    /// <summary>
    /// Page points are scaled by the zoom into overlay pixels and then translated into window
    /// coordinates. For example, at zoom 1.5 the point (100, 200) is (150, 300) on the overlay.
    /// </summary>
    static Point OnScreen(Window window, DocumentView view, int page, double x, double y) =>
        Overlay(view, page).TranslatePoint(new Point(x * view.Zoom, y * view.Zoom), window)!.Value;

    /// <summary>A click at page point (x, y), y down from the top of the page.</summary>
    static void ClickPage(Window window, DocumentView view, int page, double x, double y) =>
        DragPage(window, view, page, x, y, x, y);

    static void DragPage(Window window, DocumentView view, int page, double x1, double y1, double x2, double y2)
    {
        // Both ends are worked out before any input is sent.
        var from = OnScreen(window, view, page, x1, y1);
        var to = OnScreen(window, view, page, x2, y2);
        window.MouseMove(from);
        window.MouseDown(from, MouseButton.Left);
        // A real drag passes through the midpoint and then the end with the left button held; a
        // click, with the same start and end, sends no moves in between.
        if (from != to) { window.MouseMove(new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2), RawInputModifiers.LeftMouseButton); window.MouseMove(to, RawInputModifiers.LeftMouseButton); }
        window.MouseUp(to, MouseButton.Left);
        // Settle gives the window time to handle the input before the test reads any result.
        Settle();
    }
}
