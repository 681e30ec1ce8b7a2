/*
 * Collects settings through generated form dialogs and applies them to the window's open views and
 * saved preferences. SetScale builds a form, validates two positive lengths and gives one scale to
 * every open view. RunBatch runs in order: pick files and an operation, collect that operation's
 * settings, pick a folder, run, then report. Options maps each localized choice label back to its
 * stored value. The licence and premium prompts use a field or flag so that only one copy is open
 * at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;
using WindowsPdf.Core;

namespace WindowsPdf.App;

internal sealed partial class MainWindow : Window {
	/// <summary>
	/// Sets the measuring scale of every open document, either from a page length and its
	/// real length or from the last measured distance and the real length it stands for.
	/// </summary>
	private async Task SetScale() {
		var view = View;
		if (view is null) {
			SetStatus(Loc.Text("status.noDocument"));
			return;
		}
		string[] units = MeasureScale.Units;
		// Null when nothing has been measured yet. In that case the method choice is left out and
		// only the ratio path is possible.
		double? measured = view.LastDistancePoints;
		var fields = new List<Field>();
		if (measured.HasValue) {
			fields.Add(new(Loc.Text("scale.method"), Loc.Text("scale.methodHint"), Loc.Text("scale.methodRatio"), FieldKind.Choice,
				[Loc.Text("scale.methodRatio"), Loc.Text("scale.methodMeasured")]));
		}
		fields.Add(new(Loc.Text("scale.pageLength"), Loc.Text("scale.pageLengthHint"), Loc.Text("scale.defaultLength"), FieldKind.Text, null));
		fields.Add(new(Loc.Text("scale.pageUnit"), Loc.Text("scale.pageUnitHint"), Loc.Text("scale.unitMillimetre"), FieldKind.Choice,
			[Loc.Text("scale.unitPoint"), Loc.Text("scale.unitMillimetre"), Loc.Text("scale.unitCentimetre"), Loc.Text("scale.unitInch")]));
		fields.Add(new(Loc.Text("scale.realLength"), Loc.Text("scale.realLengthHint"), Loc.Text("scale.defaultLength"), FieldKind.Text, null));
		// Starts from the active view's current unit, so reopening the form keeps the unit that
		// was last chosen.
		fields.Add(new(Loc.Text("scale.realUnit"), Loc.Text("scale.realUnitHint"), view.Scale.Unit, FieldKind.Choice, units));
		var r = await Dialogs.Form(this, Loc.Text("scale.title"), Loc.Text("scale.apply"), Loc.Text("scale.title"), [.. fields]);
		if (r is null) return;

		// Checking HasValue again matters: without a measurement there is no method field, so the
		// form's value must not decide the path.
		bool fromMeasured = measured.HasValue && Val(r, Loc.Text("scale.method")) == Loc.Text("scale.methodMeasured");
		double pageLength = 1d;
		// The checks short-circuit, so the page length is parsed only on the ratio path. On the
		// measured path pageLength stays 1 and is not used. Zero, negative or unparsable lengths
		// all end in the same message.
		if (!TryParseNumber(Val(r, Loc.Text("scale.realLength")), out double realLength) || realLength <= 0d
			|| !fromMeasured && (!TryParseNumber(Val(r, Loc.Text("scale.pageLength")), out pageLength) || pageLength <= 0d)) {
			await Dialogs.Message(this, Loc.Text("scale.title"), Loc.Text("scale.invalid"));
			return;
		}
		var scale = fromMeasured
			? MeasureScale.FromKnownLength(measured!.Value, realLength, Val(r, Loc.Text("scale.realUnit")))
			: MeasureScale.From(pageLength, Val(r, Loc.Text("scale.pageUnit")), realLength, Val(r, Loc.Text("scale.realUnit")));
		// Every open view gets the same scale, not only the active one.
		foreach (var open in OpenViews) open.Scale = scale;
		// Formats the length of PointsPer(millimetre) points under the new scale, so the status
		// shows what one page millimetre stands for.
		SetStatus(Loc.Text("scale.applied") + scale.FormatLength(MeasureScale.PointsPer(Loc.Text("scale.unitMillimetre"))) + Loc.Text("scale.appliedEnd"));
	}

	internal async Task RunBatch() {
		var window = new BatchWindow(BatchOperations);
		// A cancelled window and an empty file list both stop before any further prompt.
		if (!await window.ShowDialog<bool>(this) || window.Files.Count == 0) return;
		// SelectedIndex is -1 when nothing is selected. It then falls back to the first operation.
		int op = Math.Max(0, window.Operation.SelectedIndex);
		// Collects the chosen operation's own settings. A null result means the user cancelled, so
		// no folder is asked for.
		var apply = await RunBatchOperation(op);
		if (apply is null) return;
		var folder = await Dialogs.PickFolder(this, Loc.Text("batch.pickDest"));
		if (folder is null) return;
		// Calls the overload that does the work. It is not a recursive call, because the argument
		// lists differ.
		var results = await RunBatch(window.Files, folder, apply);
		if (results is null) return;                            // stopped: nothing left to report
		// The report header reads like "3 / 5" followed by the folder. The log holds one marked
		// line per input file.
		int ok = results.Count(static r => r.Ok);
		var log = string.Join(Loc.Text("batch.lineSep"), results.Select(static r =>
			$"{(r.Ok ? "✔" : "✖")} {Path.GetFileName(r.Input)} — {r.Message}"));
		await Dialogs.Report(this, Loc.Text("batch.doneTitle"),
			$"{ok} / {results.Count}{Loc.Text("batch.doneLine")}{folder}", log);
	}

	private async Task Licence() {
		if (_licenceDialog is { } open) {
			open.Activate();                                        // already open, no second copy
			return;
		}
		// The dialog is stored before ShowDialog is awaited, so a second call made while it is
		// open reaches the guard above.
		var dialog = new Licence(_license, OpenLink, null) { Icon = Icon };
		_licenceDialog = dialog;
		try {
			await dialog.ShowDialog(this);
		} finally {                                                 // close clears it, so does the exception route
			_licenceDialog = null;
			UpdateLicenseUi();                                      // a key entered there relabels the menu now
		}
	}

	private async Task Options() {
		var fontNames    = FontLibrary.All.Select(static f => f.Name).Distinct();
		string[] fontChoices = fontNames.OrderBy(static n => n).ToArray();
		// Keeps the saved font selectable even when it is not among the library's fonts. The
		// form's default then still matches a choice.
		if (!fontChoices.Contains(_prefs.DefaultFont)) fontChoices = [_prefs.DefaultFont, .. fontChoices];
		var ocr = await ProbeOcrAsync();
		// When no OCR engine is available the list is empty, and the language field is skipped
		// below.
		string[] langChoices = ocr?.Languages.Select(OcrLanguages.Display).OrderBy(static n => n).ToArray() ?? [];

		var fields = new List<Field> {
			new(Loc.Text("options.author"),        Loc.Text("options.authorHint"),    _prefs.Author),
			new(Loc.Text("options.defaultFont"),  Loc.Text("options.defaultFontHint"), _prefs.DefaultFont, FieldKind.Choice, fontChoices),
			new(Loc.Text("options.fontSize"),     Loc.Text("options.fontSizeHint"),    SizeChoice(_prefs.DefaultFontSize), FieldKind.Choice, AppSettings.FontSizes),
			new(Loc.Text("options.defaultZoom"),  Loc.Text("options.defaultZoomHint"), _prefs.DefaultZoom,    FieldKind.Choice, AppSettings.ZoomChoices),
		};
		if (langChoices.Length > 0) {
			// A saved language the engine no longer offers falls back to the engine's first
			// language.
			string current = OcrLanguages.Display(ocr!.Languages.Contains(_prefs.OcrLanguage) ? _prefs.OcrLanguage : ocr.Languages[0]);
			fields.Add(new(Loc.Text("options.ocrLanguage"), Loc.Text("options.ocrLanguageHint"), current, FieldKind.Choice, langChoices));
		}
		string[] deviceLabels = [Loc.Text("options.ocrDevice"), Loc.Text("options.ocrDeviceCpu"), Loc.Text("options.ocrDeviceGpu")];
		string[] deviceValues = [MarkClassifier.Auto, MarkClassifier.CPU, MarkClassifier.Neural];
		string[] graphicsChoices = [Loc.Text("options.ocrDevice"), Loc.Text("options.graphicsSoftware"), Loc.Text("options.graphicsGpu")];
		string[] graphicsValues  = [MarkClassifier.Auto, MarkClassifier.CPU, MarkClassifier.GPU];
		fields.Add(new(Loc.Text("options.ocrDeviceName"), Loc.Text("options.ocrDeviceName"), deviceLabels[Math.Max(0, Array.IndexOf(deviceValues, _prefs.OcrDevice))], FieldKind.Choice, deviceLabels));
		// IndexOf returns -1 for an unknown saved value. Math.Max turns that into index 0.
		int graphicsIndex    = Math.Max(0, Array.IndexOf(graphicsValues, _prefs.Graphics));
		fields.Add(new(Loc.Text("options.graphicsName"), Loc.Text("options.graphicsHint"), graphicsChoices[graphicsIndex], FieldKind.Choice, graphicsChoices));
		string[] languageChoices = [Loc.Text("language.systemOption"), .. Loc.Available.Select(static a => a.Name)];
		// FirstOrDefault on the tuples gives a default tuple whose label is null when the code is
		// not found. An empty code therefore shows the system option.
		string languageCurrent   = Loc.Available.FirstOrDefault(a => a.Code == _prefs.Language).Name ?? Loc.Text("language.systemOption");
		fields.Add(new(Loc.Text("options.languageName"), Loc.Text("options.languageHint"), languageCurrent, FieldKind.Choice, languageChoices));
		fields.Add(new("associations", "Create file associations", Loc.Text("field.off"), FieldKind.Check));
		// Offered only while it means something: a build not under the Store manager neither
		// ships nor disables anything, so a toggle over it would be two way to say nothing.
		var updatesNow = _updates;
		if (updatesNow is not null && updatesNow.CurrentChannel != global::Licensing.Channel.Beta) {
			fields.Add(new(Loc.Text("options.autoCheckUpdatesName"), Loc.Text("options.autoCheckUpdatesHint"),
				_prefs.AutoCheckUpdates ? Loc.Text("field.on") : Loc.Text("field.off"), FieldKind.Check));
			// The install toggle is added only under ManualInstall. Under other managed policies
			// just the check toggle appears.
			if (updatesNow.CurrentChannel == global::Licensing.Channel.Stable) {
				fields.Add(new(Loc.Text("options.autoInstallUpdatesName"), Loc.Text("options.autoInstallUpdatesHint"),
					_prefs.AutoInstallUpdates ? Loc.Text("field.on") : Loc.Text("field.off"), FieldKind.Check));
			}
		}
		var r = await Dialogs.Form(this, Loc.Text("options.title"), Loc.Text("options.apply"), Loc.Text("button.ok"), [.. fields]);
		if (r is null) return;

		string previousLanguage      = _prefs.Language;
		// The label is mapped back to its code. The system option is stored as an empty string.
		_prefs.Language = Val(r, Loc.Text("options.languageName")) == Loc.Text("language.systemOption")
			? "" : Loc.Available.First(a => a.Name == Val(r, Loc.Text("options.languageName"))).Code;
		_prefs.Author          = Val(r, Loc.Text("options.author"));
		_prefs.DefaultFont     = Val(r, Loc.Text("options.defaultFont")).Length > 0 ? Val(r, Loc.Text("options.defaultFont")) : _prefs.DefaultFont;
		// Parsed with the invariant culture so that a choice like "14.5" reads the same under any
		// locale. Unparsable text becomes 14.
		_prefs.DefaultFontSize = float.TryParse(Val(r, Loc.Text("options.fontSize")), System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out float sz) ? sz : 14f;
		_prefs.DefaultZoom     = Val(r, Loc.Text("options.defaultZoom"));
		// A toggle only reported when it was offered: a build without a Store manager keeps
		// whatever preference it already had
		if (r.ContainsKey(Loc.Text("options.autoCheckUpdatesName"))) {
			_prefs.AutoCheckUpdates       = Val(r, Loc.Text("options.autoCheckUpdatesName")) == Loc.Text("field.on");
		}
		if (r.ContainsKey(Loc.Text("options.autoInstallUpdatesName"))) {
			_prefs.AutoInstallUpdates     = Val(r, Loc.Text("options.autoInstallUpdatesName")) == Loc.Text("field.on");
		}
		// Present only when the language field was shown, so a machine without OCR keeps its saved
		// language.
		if (r.ContainsKey(Loc.Text("options.ocrLanguage"))) {
			_prefs.OcrLanguage     = OcrLanguages.Code(Val(r, Loc.Text("options.ocrLanguage")));
		}
		if (r.ContainsKey(Loc.Text("options.ocrDeviceName"))) {
			_prefs.OcrDevice = deviceValues[Math.Max(0, Array.IndexOf(deviceLabels, Val(r, Loc.Text("options.ocrDeviceName"))))];
			s_cardOcr = null;                                             // tried again on the next OCR request
		}
		_prefs.Graphics        = graphicsValues[Math.Max(0, Array.IndexOf(graphicsChoices, Val(r, Loc.Text("options.graphicsName"))))];
		// The in-memory settings below are applied even when saving fails. Only the status text
		// reports the failure.
		bool saved             = _prefs.Save();
		// Installed only when ticked; not awaited, so the settings apply straight away.
		if (Val(r, "associations") == Loc.Text("field.on")) _ = AppAssociations.Install();
		_settings.Author       = _prefs.Author;
		_settings.Font         = _prefs.DefaultFont;
		_settings.FontSize     = _prefs.DefaultFontSize;
		OcrLanguage            = _prefs.OcrLanguage;
		_panel.Refresh();                                       // pick the language up if a document is open
		// Languages are compared after Resolve. An empty system choice and an explicit code that
		// resolves to the same language count as unchanged, so no restart is asked for.
		SetStatus(!saved ? Loc.Text("options.saveFailed")
			: Loc.Resolve(previousLanguage) == Loc.Resolve(_prefs.Language)
				? Loc.Text("options.applied")
				: Loc.Text("options.appliedRestart"));
	}

	private async Task ShowPremium() {
		// Confirm is true when the action button is chosen, and only then is the store page
		// opened.
		if (await Dialogs.Confirm(this, Loc.Text("about.premiumTitle"),
				Loc.Text("about.premiumInfo"),
				Loc.Text("about.premiumActionButton"), Loc.Text("button.ok")))
			OpenLink(LicenceDialog.StoreUri);
	}

	private async Task WhyNotPremium() {
		// The flag blocks overlapping prompts while one is awaited. The finally block clears it
		// even when the dialog throws, so later calls can show it again.
		if (_premiumDialog) return;
		_premiumDialog = true;
		try {
			if (await Dialogs.Confirm(this, Loc.Text("about.premiumTitle"),
					Loc.Text("about.premiumBody"),
					Loc.Text("about.premiumActionButton"), Loc.Text("button.ok")))
				OpenLink(LicenceDialog.StoreUri);
		} finally { _premiumDialog = false; }
	}
}
