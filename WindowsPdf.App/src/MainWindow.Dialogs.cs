/*
 * Runs the main window's modal flows. These are the update check, the licence re-check, signature
 * verification, certificate selection, OCR engine choice and closing a document tab. Each method
 * shows its prompts through the shared Dialogs helpers and reports progress or failure with
 * SetStatus or a message box. Cancelling any form returns early with null, false or an unchanged
 * state. The one field they share with the rest of the window is the flag set while the licence
 * check runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using WindowsPdf.Core;
using WindowsPdf.Core.Signing;
using Sky = SkiaSharp;

namespace WindowsPdf.App;

internal sealed partial class MainWindow
{
    // ── FUNCTION: dialogs ── the form dialogs around the document: update, licence, signatures,
    // certificate choice, OCR engine selection and closing a tab.

    private async Task CheckForUpdate()
    {
        // With no update service configured, the only result is a message saying updates are
        // disabled.
        if (_updates is null)
        {
            await Dialogs.Message(this, Strings.UpdateTitle, Strings.UpdatesDisabled);
            return;
        }
        SetStatus(Strings.CheckingForUpdates);
        // The status line shows the check's own message whether or not a package was found.
        var check = await _updates.FetchLatestInfo(default);
        SetStatus(check.Message);
        if (check is { IsAvailable: true, Release: { } update })
        {
            Offer(update);
            // a manual check asks again even about an offer that was dismissed before
            _updateDismissed = false;
            ShowUpdateBar(null);
        }
        else
            await Dialogs.Message(this, Strings.UpdateTitle, check.Message);
    }

    // ── FEATURE: licence ── re-runs the licence check and, when it ends in the sign-in-required
    // state while the window is shown, opens the licence view.
    private async Task CheckLicence()
    {
        if (_license is not ILicenceService service)
            return;
        // The flag is raised before the check starts and reset in finally, so the licence UI never
        // stays stuck in the checking state, even when the check throws.
        _checkingLicence = true;
        UpdateLicenseUi();
        try
        {
            // The running task is stored in _licenceCheck before it is awaited; failures are only
            // traced and then fall through to the status test below.
            await (_licenceCheck = service.RefreshAsync());
        }
        catch (Exception fault) { Trace.WriteLine(fault); }
        finally
        {
            _checkingLicence = false;
            UpdateLicenseUi();
        }
        // The sign-in view opens only when the window is visible, the service reports no error,
        // and the status is SignInRequired.
        if (IsVisible && service.GetStatus() is { Error: null, IsValid: false })
            await Licence();
    }

    private async Task VerifySignatures()
    {
        var view = View;
        if (view is null)
        {
            SetStatus(Strings.NoDocument);
            return;
        }
        try
        {
            var reports = new List<SignatureReport>();
            // The view is captured once, so the busy run and the report both use this document
            // even if the selection changes meanwhile; errors from either step end in the message
            // below.
            await RunBusy(Strings.VerifyingSignatures, false, busy => Task.Run(() => reports.AddRange(view.Doc.Signatures())));
            await Dialogs.Message(this, Strings.SignaturesTitle, reports.Count == 0 ? Strings.NoSignatures : DescribeSignatures(reports, view.Doc.IsModified));
        }
        catch (Exception fault)
        {
            await Dialogs.Message(this, Strings.SignaturesTitle, fault.Message);
        }
    }

    private async Task<X509Certificate2?> ChooseCertificate()
    {
        var choices = await Dialogs.Form(this, Strings.SignatureTitle, Strings.SignatureHelp, Strings.OK,
            new Field(Strings.Certificate, Strings.CertificateHelp, s_certificateSources[0], FieldKind.Choice, s_certificateSources));
        if (choices is null)
            return null;
        X509Certificate2 loaded;
        // Only the second source lists installed certificates; every other choice, including the
        // default first one, loads a file.
        if (Val(choices, Strings.Certificate) == s_certificateSources[1])
        {
            var installed = InstalledCertificates();
            if (installed.Count == 0)
            {
                await Dialogs.Message(this, Strings.SignatureTitle, Strings.NoInstalledCertificates);
                return null;
            }
            // Each line numbers its certificate from 1; for the second certificate the line gets
            // "2", the signer name, the issuer's simple name and the expiry date in short format.
            var names = installed.Select((c, i) => Strings.CertNameLine((i + 1).ToString(), PdfSigner.SignerName(c), c.GetNameInfo(X509NameType.SimpleName, true), c.NotAfter.Date.ToString("d"))).ToArray();
            var pick = await Dialogs.Form(this, Strings.SignatureSource, null, Strings.OK, new Field(Strings.CertificateName, Strings.ChooseInstalled, names[0], FieldKind.Choice, names));
            if (pick is null)
                return null;
            // IndexOf gives -1 for an unmatched pick, and Math.Max turns that into the first
            // certificate.
            loaded = installed[Math.Max(0, Array.IndexOf(names, Val(pick, Strings.CertificateName)))];
        }
        else
        {
            var chosen = await Dialogs.OpenFiles(this, Strings.OpenCertificate, false, new FilePickerFileType(Strings.PfxFiles) { Patterns = ["*.pfx", "*.p12"] });
            if (chosen.Length == 0)
                return null;
            var passwords = await Dialogs.Form(this, Strings.PfxPassword, Path.GetFileName(chosen[0]), Strings.Load,
                new Field(Strings.Password, Strings.OpenCertificatePassword, "", FieldKind.Password, null));
            if (passwords is null)
                return null;
            // A missing password field counts as an empty password; only PdfException is caught
            // here.
            try { loaded = PdfSigner.LoadCertificate(chosen[0], passwords.GetValueOrDefault(Strings.Password, "")); }
            catch (PdfException fault) { await Dialogs.Message(this, Strings.SignatureTitle, fault.Message); return null; }
        }
        // Both sources pass through the same usability test, and any reason it returns cancels the
        // choice.
        if (PdfSigner.WhyNotUsable(loaded) is { } why)
        {
            await Dialogs.Message(this, Strings.SignatureTitle, why);
            return null;
        }
        return loaded;
    }

    private async Task<OcrChoice> ChooseOcr(int pages)
    {
        // Without an engine, the choice carries a null engine, the unavailability text and one
        // page at a time.
        if (await ProbeOcrAsync() is not { } engines)
            return new OcrChoice(null, _ocrUnavailable, "", 1, "");
        // The preferred language is tried first, then "eng", then the first installed one.
        var language = engines.Languages.Contains(OcrLanguage) ? OcrLanguage : engines.Languages.Contains("eng") ? "eng" : engines.Languages[0];
        // && binds tighter than ||, so the card is tried when the device is set to the card, or set
        // to Automatic and PreferCard agrees, and in both cases only if the card engine reads the
        // language.
        if ((_prefs.OcrDevice == Strings.OcrGraphicsCard || _prefs.OcrDevice == Strings.OcrAutomatic && PreferCard(pages, Environment.ProcessorCount)) && GpuOcrEngine.CanRead(language))
        {
            // The static cache is filled on first use; a null result leaves it empty, so the next
            // call tries again.
            var card = s_cardOcr ?? (s_cardOcr = OcrEngines.WithGraphicsCard(engines));
            if (card is not null && card.CardProblem is null)
                return new OcrChoice(card, "", language, Math.Min(3, OcrService.PagesAtOnce()), "");
        }
        // Fewer pages than the limit lower the count, e.g. 2 pages with a limit of 8 gives 2, and
        // zero pages still yields 1 below.
        var pagesAtOnce = Math.Min(pages, OcrService.PagesAtOnce());
        return new OcrChoice(
            engines,
            "",
            language,
            Math.Max(1, pagesAtOnce),
            "");
    }

    private async Task<bool> CloseTab(TabItem tab)
    {
        // The flush runs even for tabs that hold no document view.
        _panel.Flush();
        if (tab.Content is not DocumentView view)
        {
            _docs.Items.Remove(tab);
            return true;
        }
        if (view.Doc.IsModified)
        {
            // The tab is selected before the prompt appears, so Save works on it; Cancel, or
            // closing the prompt, leaves it open and returns false, as does a save that fails or
            // is cancelled.
            _docs.SelectedItem = tab;
            var answer = await new MessageWindow("Save changes?", $"Save your changes to {view.Title} before closing?",
                "Save", "Discard", "Cancel").ShowDialog<string?>(this);
            if (answer is null or "Cancel") return false;
            if (answer == "Save" && !await Save(false)) return false;
        }
        _docs.Items.Remove(tab);
        // The document is disposed only after its tab is removed, so the view must not be used
        // afterwards.
        view.Doc.Dispose();
        UpdateChrome();
        // Closing the last tab still fires the document-switch handling.
        if (_docs.Items.Count == 0)
            OnDocumentSwitched();
        return true;
    }
}
