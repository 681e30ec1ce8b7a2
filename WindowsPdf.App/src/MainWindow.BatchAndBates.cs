/*
 * Turns a batch menu choice into a step that is run on each file, and also adds Bates numbers to
 * the open document. RunBatchOperation first blocks operations 7 and above without a premium
 * licence. It then shows an options form and checks the answers, reading them through Val and
 * through Num, which is given a fallback and limits. It returns a Batch delegate for the caller to
 * apply to each BatchFile, or null when nothing should run. InsertBates asks the same Bates
 * questions plus pages and replacement, then applies them to the open view inside MutateWithScreen
 * and selects the new set.
 */
using System.Globalization;
using Avalonia.Controls;
using WindowsPdf.Core;
using WindowsPdf.Core.Archive;
using WindowsPdf.Core.Export;
using WindowsPdf.Core.Signing;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window
{
    // ============================================================
    // Batch operations
    // ============================================================

    /// <summary>
    /// Asks for the options of one batch operation (0-13) chosen from a selected file's "..." menu and returns the step each file runs through.
    /// </summary>
    /// <param name="operation">Operation number (0-13).</param>
    /// <returns>The per-file step, or null when cancelled or not allowed.</returns>
    private async Task<Func<BatchFile, string>?> RunBatchOperation(int operation)
    {
        // Covers stamp, watermark, Bates, protection, size reduction, signing and OCR, while 0 to
        // 6 skip the licence check; returning null after the message means the caller runs
        // nothing.
        if (operation >= 7 && !_license.GetStatus().IsValid) { await Dialogs.Message(this, Tr.Premium.Title, Tr.Premium.FeatureBody); return null; }
        switch (operation)
        {
            // The Office and text exports ask nothing, because the format alone picks the
            // converter. The core writes no RTF, so the fourth export is its HTML.
            case 0: return Batch.ToOffice(ExportFormat.Word);
            case 1: return Batch.ToOffice(ExportFormat.Excel);
            case 2: return Batch.ToOffice(ExportFormat.PowerPoint);
            case 3: return Batch.ToOffice(ExportFormat.Html);
            case 4: return Batch.ToText();
            case 5:
            {
                // Renders the file's pages to images and saves them as JPGs or PNGs next to the original.
                Dictionary<string, string>? picked = await Dialogs.Form(this, Tr.RenderTitle, null, Tr.Apply,
                    new Field(Tr.Format, Tr.FormatIntro, Tr.PngCode, FieldKind.Choice, [Tr.PngCode, Tr.JpgCode]),
                    new Field(Tr.Resolution, Tr.RenderResIntro, "200 dpi", FieldKind.Choice, ["150 dpi", "200 dpi", "300 dpi", "600 dpi"]));
                if (picked is null) return null;
                // The lambda below captures this flag, so every rendered page is saved in the
                // chosen format.
                bool jpeg = Val(picked, Tr.Format) == Tr.JpgCode;
                // Each resolution choice has the form number, space, "dpi", so "300 dpi" splits to
                // "300" and parses as 300 under the invariant culture.
                return Batch.ToImages(int.Parse(Val(picked, Tr.Resolution).Split(' ')[0], CultureInfo.InvariantCulture),
                    jpeg ? Tr.ImageJpgCode.ImageJpg : Tr.ImagePngCode.ImagePng, (RenderedPage page, string path) => ImageIO.Save(page, path, jpeg));
            }
            case 6:
            {
                // Converts the file to an archival PDF/A beside the original.
                Dictionary<string, string>? picked = await Dialogs.Form(this, Tr.ArchiveTitle, Tr.ArchiveIntro, Tr.Apply,
                    new Field(Tr.ArchiveMethod, Tr.ArchiveMethodIntro, s_archiveMethods[0], FieldKind.Choice, s_archiveMethods));
                if (picked is null) return null;
                // IndexOf gives -1 for an answer not in the list, and Math.Max turns that into 0,
                // the first method; the cast depends on s_archiveMethods being in PdfAMethod
                // order.
                PdfAMethod method = (PdfAMethod)Math.Max(0, Array.IndexOf(s_archiveMethods, Val(picked, Tr.ArchiveMethod)));
                return Batch.ToPdfA(method);
            }
            case 7:
            {
                // Stamps a text onto the pages, using the text stamp's own settings as the defaults.
                ElementProps defaults = _settings.DefaultFor(ElementKind.Text);
                // The saved position's enum value is used as an index into s_positions, so both
                // must keep the same order.
                var form = Dialogs.Form(this, Tr.Stamp.Title, Tr.Stamp.Intro, Tr.Apply,
                    new Field(Tr.TextLabel, Tr.TextHint, defaults.Text),
                    new Field(Tr.Corner, Tr.CornerIntro, s_positions[(int)defaults.Position], FieldKind.Choice, s_positions),
                    new Field(Tr.SizeColumn, Tr.SizeIntro, PropertiesPanel.SizeText(defaults.Size)));
                Dictionary<string, string>? picked = await form;
                // Closing the form or leaving the text empty both cancel.
                if (picked is null || Val(picked, Tr.TextLabel).Length == 0) return null;
                string text = Val(picked, Tr.TextLabel);
                // An unknown corner falls back to index 0, the same way as the archive method.
                StampPosition position = (StampPosition)Math.Max(0, Array.IndexOf(s_positions, Val(picked, Tr.Corner)));
                // The saved size is the fallback, and 4 and 100 are the limits.
                float size = (float)Num(picked, Tr.SizeColumn, defaults.Size, 4, 100);
                // The lambda captures text, position, size and defaults, so the same stamp is
                // built for each file's document.
                return Batch.Stamp(document => PageStamper.HeaderFooter(document, text, position, size, defaults.Color, defaults.Margin, null, defaults.Font, defaults.Opacity), Tr.Stamp.Caption);
            }
            case 8:
            {
                // Draws a text as a diagonal watermark across the pages, using the watermark's own settings as the defaults.
                ElementProps defaults = _settings.DefaultFor(ElementKind.Watermark);
                var form = Dialogs.Form(this, Tr.Watermark.Title, null, Tr.Apply,
                    new Field(Tr.TextLabel, Tr.TextHint, defaults.Text),
                    new Field(Tr.SizeColumn, Tr.SizeIntro, PropertiesPanel.SizeText(defaults.Size)),
                    new Field(Tr.Transparency, Tr.TransparencyIntro, System.Math.Round(defaults.Opacity * 100.0).ToString(CultureInfo.InvariantCulture)),
                    new Field(Tr.Rotation, Tr.RotationIntro, System.Math.Round(defaults.Rotation).ToString(CultureInfo.InvariantCulture)));
                Dictionary<string, string>? picked = await form;
                if (picked is null || Val(picked, Tr.TextLabel).Length == 0) return null;
                string text = Val(picked, Tr.TextLabel);
                float size = (float)Num(picked, Tr.SizeColumn, 64, 6, 300);
                // An entry of "35" becomes 0.35, and the fallback of 20 becomes 0.2.
                double opacity = Num(picked, Tr.Transparency, 20, 1, 100) / 100.0;
                // The sign is flipped, so an entry of 45 gives -45 and the fallback of -45 gives
                // 45.
                double angle = -Num(picked, Tr.Rotation, -45, -360, 360);
                return Batch.Stamp(document => PageStamper.Watermark(document, text, size, defaults.Color, opacity, angle, null, defaults.Font), Tr.Watermark.Diagonal);
            }
            case 9:
            {
                // Numbers the pages with a Bates label.
                ElementProps defaults = _settings.DefaultFor(ElementKind.Bates);
                // Start "1", six digits, an empty suffix and s_positions[5] are fixed here; only
                // the prefix and size come from the saved pagination settings.
                var form = Dialogs.Form(this, Tr.BatchBates.Title, Tr.BatchBates.Intro, Tr.Apply,
                    new Field(Tr.BatesPrefix, Tr.BatesPrefixIntro, defaults.Prefix),
                    new Field(Tr.BatesStart, Tr.BatesStartIntro, "1"),
                    new Field(Tr.BatesDigits, Tr.BatesDigitsIntro, "6"),
                    new Field(Tr.BatesSuffix, Tr.BatesSuffixIntro, ""),
                    new Field(Tr.Corner, Tr.CornerIntro, s_positions[5], FieldKind.Choice, s_positions),
                    new Field(Tr.SizeColumn, Tr.SizeIntro, PropertiesPanel.SizeText(defaults.Size)));
                Dictionary<string, string>? picked = await form;
                if (picked is null) return null;
                // The start stays between 0 and 999999999, which fits in an int, and the digit
                // count stays between 1 and 15; the colour is taken from the settings without
                // being asked.
                return Batch.Bates(Val(picked, Tr.BatesPrefix), (int)Num(picked, Tr.BatesStart, 1, 0, 999999999), (int)Num(picked, Tr.BatesDigits, 6, 1, 15),
                    Val(picked, Tr.BatesSuffix), (StampPosition)Math.Max(0, Array.IndexOf(s_positions, Val(picked, Tr.Corner))), (float)Num(picked, Tr.SizeColumn, defaults.Size, 4, 100), defaults.Color);
            }
            case 10:
            {
                // Encrypts the file with a user password (and optional permissions).
                Dictionary<string, string>? picked = await Dialogs.Form(this, Tr.ProtectPdfTitle, Tr.ProtectPdfIntro, Tr.Apply,
                    new Field(Tr.Password, Tr.PasswordIntro, "", FieldKind.Password),
                    new Field(Tr.PasswordConfirm, Tr.PasswordConfirmIntro, "", FieldKind.Password),
                    new Field(Tr.LockPrinting, Tr.LockPrintingIntro, Tr.Yes, FieldKind.Check),
                    new Field(Tr.LockModifying, Tr.LockModifyingIntro, Tr.Yes, FieldKind.Check),
                    new Field(Tr.LockCopying, Tr.LockCopyingIntro, Tr.Yes, FieldKind.Check),
                    new Field(Tr.OwnerPassword, Tr.OwnerPasswordIntro, "", FieldKind.Password));
                if (picked is null) return null;
                // GetValueOrDefault turns a missing password key into an empty string.
                string password = picked.GetValueOrDefault(Tr.Password, "");
                string owner = picked.GetValueOrDefault(Tr.OwnerPassword, "");
                // Each lock is on only when its check box answer equals Tr.Yes.
                var security = new SecurityOptions(AllowPrinting: Val(picked, Tr.LockPrinting) != Tr.Yes, AllowChanges: Val(picked, Tr.LockModifying) != Tr.Yes, AllowCopying: Val(picked, Tr.LockCopying) != Tr.Yes);
                // The first failing check wins: a mismatch first, then an empty password with no
                // locks set, then an owner password equal to the user password. An empty password
                // with printing locked passes, and an empty owner password skips the last check.
                string? problem = password != picked.GetValueOrDefault(Tr.PasswordConfirm, "") ? Tr.PasswordsDiffer : password.Length == 0 && !security.Restricts ? Tr.PasswordOrPermission : owner.Length > 0 && owner == password ? Tr.OwnerSameAsUser : null;
                // Only the first problem is shown, and returning null runs nothing.
                if (problem is not null) { await Dialogs.Message(this, Tr.ProtectPdfTitle, problem); return null; }
                return Batch.Protect(password, owner, security);
            }
            case 11:
            {
                // Shrinks the file's pages.
                Dictionary<string, string>? picked = await Dialogs.Form(this, Tr.CompressTitle, null, Tr.Apply,
                    new Field(Tr.CompressStrength, Tr.CompressStrengthIntro, s_optimizeLevels[0], FieldKind.Choice, s_optimizeLevels));
                if (picked is null) return null;
                return Batch.ReduceSize(OptimizeLevel(Val(picked, Tr.CompressStrength)));
            }
            case 12:
                // BatchSigning asks its own questions, and its step or null is returned unchanged.
                return await BatchSigning();
            default:
            {
                // Recognizes the file's text with the chosen OCR provider.
                if (!_license.GetStatus().IsValid) { await WhyNotPremium(); return null; }

                // The default case handles 13 and any number not listed above.
                OcrChoice choice = await ChooseOcr(10);
                // Without an engine, choice.Unavailable explains why, and the batch is cancelled.
                if (choice.Engine is null) { await Dialogs.Message(this, Tr.BatchBates.Ocr, choice.Unavailable); return null; }

                // Display names are sorted alphabetically for the choice list.
                string[] names = [.. choice.Engine.Languages.Select(OcrLanguages.Display).OrderBy(n => n)];
                // The last used OcrLanguage is preselected when the engine supports it; otherwise
                // the engine's first language is.
                Dictionary<string, string>? picked = await Dialogs.Form(this, Tr.BatchBates.Ocr, Tr.BatchOcrIntro, Tr.Apply,
                    new Field(Tr.Language, Tr.LanguageIntro, OcrLanguages.Display(choice.Engine.Languages.Contains(OcrLanguage) ? OcrLanguage : choice.Engine.Languages[0]), FieldKind.Choice, names));
                if (picked is null) return null;
                // The chosen display name is turned back into a language code.
                string language = OcrLanguages.Code(Val(picked, Tr.Language));
                // The code is remembered, so the next OCR form preselects it.
                OcrLanguage = language;

                // The page index is ignored, so every page gets the same engine, language and GPU
                // flag.
                return Batch.Ocr((int index) => (choice.Engine, language, choice.AtOnce));
            }
        }
    }

    /// <summary>Where a batch signature shows: nowhere, on the first page or on the last page.</summary>
    static readonly string[] s_batchSignPlaces = { "No visible signature", "On the first page", "On the last page" };

    /// <summary>
    /// Asks for the certificate, the reason, the location and where the signature shows, and
    /// returns the step that signs each file with them, or null when cancelled.
    /// </summary>
    private async Task<Func<BatchFile, string>?> BatchSigning()
    {
        var cert = await ChooseCertificate();
        if (cert is null) return null;
        Dictionary<string, string>? picked = await Dialogs.Form(this, Str.Ds + PdfSigner.SignerName(cert), Str.En, Tr.Apply,
            new Field(Str.Hp, Str.Jq, ""),
            new Field(Str.Hq, Str.Jr, ""),
            new Field(Str.GF6, Str.Jl, s_batchSignPlaces[0], FieldKind.Choice, s_batchSignPlaces));
        if (picked is null) return null;
        // 0 leaves the signature invisible, 1 puts it on the first page and 2 on the last.
        int place = Math.Max(0, Array.IndexOf(s_batchSignPlaces, Val(picked, Str.GF6)));
        var request = new SignRequest { Reason = Val(picked, Str.Hp).Trim(), Location = Val(picked, Str.Hq).Trim() };
        return Batch.Sign(cert, request, (document, q) =>
        {
            if (place == 0) return q;
            int page = place == 1 ? 0 : document.PageCount - 1;
            return q with { Page = page, Area = SignatureArea(document.GetPageSize(page), false) };
        });
    }

    // ============================================================
    // Bates numbering
    // ============================================================

    /// <summary>
    /// Numbers the chosen pages with a Bates-style label in a chosen corner, via the same screen as a header/footer stamp.
    /// </summary>
    internal async Task InsertBates()
    {
        // The method returns silently when EnsureEdit refuses or no view is open; the pattern
        // binds the view for the closure below.
        if (!EnsureEdit() || View is not { } view) return;
        // Unlike the batch form, this one takes start, digits, suffix and corner from the saved
        // pagination settings.
        ElementProps defaults = _settings.DefaultFor(ElementKind.Bates);
        var form = Dialogs.Form(this, Tr.BatchBates.Title, Tr.BatesPanel.Intro, Tr.Add,
            new Field(Tr.BatesPrefix, Tr.BatesPrefixIntro, defaults.Prefix),
            new Field(Tr.BatesStart, Tr.BatesPanel.StartIntro, defaults.Start.ToString(CultureInfo.InvariantCulture)),
            new Field(Tr.BatesDigits, Tr.BatesDigitsIntro, defaults.Digits.ToString(CultureInfo.InvariantCulture)),
            new Field(Tr.BatesSuffix, Tr.BatesSuffixIntro, defaults.Suffix),
            new Field(Tr.Corner, Tr.CornerIntro, s_positions[(int)defaults.Position], FieldKind.Choice, s_positions),
            PagesField(), ReplaceField(view, StampKind.Bates, Tr.BatesPanel.ReplaceIntro));
        Dictionary<string, string>? picked = await form;
        if (picked is null) return;
        string? set = null;
        // The page selection is read from the answers before the view is changed.
        if (await StampPagesOrRefuse(view, picked, Tr.BatchBates.Title) is not { } pages) return;
        // AddBates runs inside MutateWithScreen, and set stays null unless the closure assigns it.
        await MutateWithScreen(view, Tr.BatesPanel.Screen, () =>
        {
            // The replace box of ReplaceField removes the Bates numbers already there first; the
            // size is always the saved one.
            ApplyReplace(picked, StampKind.Bates, view);
            set = PageStamper.Bates(view.Doc, Val(picked, Tr.BatesPrefix), (int)Num(picked, Tr.BatesStart, defaults.Start, 0, 999999999), (int)Num(picked, Tr.BatesDigits, defaults.Digits, 1, 15),
                Val(picked, Tr.BatesSuffix), (StampPosition)Math.Max(0, Array.IndexOf(s_positions, Val(picked, Tr.Corner))), defaults.Size, defaults.Color,
                defaults.Margin, pages, defaults.Font, defaults.Opacity);
        }, false);
        // The new set is selected only when the closure produced one.
        if (set is not null) SelectNewSet(view, set);
    }
}
