/*
 * Builds a fixed-size licence dialog in code and keeps it in step with a licensing service. The
 * constructor lays out status lines, a redeem panel, an activation panel and a row of action
 * buttons. It then subscribes to licence changes and calls Refresh once. Refresh copies the
 * current status into the text lines and sets which panels show, then hands off to UpdateState,
 * which sets which buttons are enabled, visible and default. Every licence request goes through
 * Run, which uses the shared _activating flag to allow one request at a time and refreshes the
 * window when the request ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WindowsPdf.App;
using WindowsPdf.Licensing;

namespace WindowsPdf.Ui;

internal sealed class ActivationWindow : Window {
    public static readonly Uri StoreUri = new("https://vendor.example/store/");
    public static readonly Uri ProfileUri = new("https://vendor.example/profile/");
    public static readonly Uri TermsUri = new("https://vendor.example/terms/");

    private readonly ILicensingService _service;
    /// <summary>
    /// The same service object cast to ILicenseProvider, or null when the cast fails; while it is
    /// null both input panels and the trial button stay hidden and Run does nothing.
    /// </summary>
    private readonly ILicenseProvider? _provider;
    private readonly Action<Uri> _openUrl;
    /// <summary>
    /// Awaited before deactivating, and a false answer cancels; when the caller passes none, an
    /// in-window confirm dialog is used.
    /// </summary>
    private readonly Func<Task<bool>> _confirmDeactivate;
    /// <summary>
    /// True while a request is in flight; UpdateState disables the action buttons from it, and Run
    /// and DeactivateAsync return early while it is set.
    /// </summary>
    private bool _activating;

    private readonly TextBlock _status = new() { FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = App.Ui.Ink, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _detail = Line();
    private readonly TextBlock _plan = Line();
    private readonly TextBlock _message = Line();
    internal readonly TextBox EmailBox = new() { Name = "EmailBox", Watermark = "name@example.com", MaxLength = 60 };
    internal readonly TextBox OrderBox = new() { Name = "OrderBox", Watermark = "W-00000000", MaxLength = 100 };
    internal readonly Button ActivateButton;
    internal readonly Button TrialButton;
    internal readonly Button DeactivateButton;
    internal readonly Button PlansButton;
    internal readonly Button ProfileButton;
    internal readonly Button CloseButton;
    private readonly StackPanel _activatePanel;
    internal readonly TextBox RedeemBox = new() { Name = "RedeemBox", Watermark = "WPDF-…", MaxLength = 100 };
    internal readonly Button RedeemButton;
    internal readonly Button BuyButton;
    private readonly StackPanel _signedInPanel;

    /// <summary>
    /// Read-only views of the window state for code in the same assembly; the text getters turn a
    /// null Text into an empty string.
    /// </summary>
    internal bool IsSignedInPanelVisible => _signedInPanel.IsVisible;
    internal string StatusText => _status.Text ?? "";
    internal string PlanText => _plan.Text ?? "";
    internal string MessageText => _message.Text ?? "";
    internal bool IsActivatePanelVisible => _activatePanel.IsVisible;

    public ActivationWindow(ILicensingService service, Action<Uri> openUrl, Func<Task<bool>>? confirmDeactivate = null) {
        _service = service;
        _provider = service as ILicenseProvider;
        _openUrl = openUrl;
        _confirmDeactivate = confirmDeactivate ?? DefaultConfirmDeactivate;
        Title = App.Loc.Text("window.activation");
        Width = 500; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Background = Brushes.White;
        FlowDirection = App.Loc.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // ActionButton makes every primary button a default button, so Activate and Redeem both
        // start as default until Refresh leaves at most one of them default.
        ActivateButton = ActionButton("activation.activate", primary: true, Activate);
        TrialButton = ActionButton("activation.continue_trial", primary: false, Trial);
        DeactivateButton = ActionButton("activation.deactivate", primary: false, Deactivate);
        PlansButton = ActionButton("activation.plans", primary: false, Plans);
        ProfileButton = ActionButton("activation.profile", primary: false, Profile);
        CloseButton = ActionButton("action.close", primary: false, Close);
        // IsCancel lets the Escape key trigger Close.
        CloseButton.IsCancel = true;

        RedeemButton = ActionButton("activation.redeem", primary: true, Redeem);
        BuyButton = ActionButton("activation.buy_bridano", primary: false, Buy);
        BuyButton.Padding = new Thickness(8, 3);
        BuyButton.HorizontalAlignment = HorizontalAlignment.Left;
        // Keys, e-mail addresses and order numbers stay left-to-right even when the rest of the
        // window is right-to-left.
        RedeemBox.FlowDirection = FlowDirection.LeftToRight;
        RedeemBox.TextChanged += (_, _) => UpdateState();

        var redeemRow = new DockPanel();
        RedeemButton.Margin = new Thickness(8, 0, 0, 0);
        // The button is added first and docked right, so the box added after it fills the
        // remaining width.
        DockPanel.SetDock(RedeemButton, Dock.Right);
        redeemRow.Children.Add(RedeemButton);
        redeemRow.Children.Add(RedeemBox);

        var redeemHint = Line();
        redeemHint.FontSize = 12;
        redeemHint.Foreground = App.Ui.Muted;
        redeemHint.Text = App.Loc.Text("activation.redeem_hint");

        _signedInPanel = new StackPanel {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 8),
            Children = {
                App.Ui.Label(App.Loc.Text("activation.redeem_title"), 12, App.Ui.Muted),
                redeemRow,
                redeemHint,
                BuyButton
            }
        };

        EmailBox.FlowDirection = FlowDirection.LeftToRight;
        // Typing in the e-mail box re-runs UpdateState, which enables Activate and can move the
        // default button from Redeem to Activate.
        EmailBox.TextChanged += (_, _) => UpdateState();
        var emailRow = new DockPanel();
        ActivateButton.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(ActivateButton, Dock.Right);
        emailRow.Children.Add(ActivateButton);
        emailRow.Children.Add(EmailBox);
        OrderBox.FlowDirection = FlowDirection.LeftToRight;
        _activatePanel = new StackPanel {
            Spacing = 4,
            Children = {
                App.Ui.Label(App.Loc.Text("field.email"), 12, App.Ui.Muted),
                emailRow,
                App.Ui.Label(App.Loc.Text("field.order_number"), 12, App.Ui.Muted),
                OrderBox
            }
        };

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var b in new Button[] { PlansButton, ProfileButton, DeactivateButton, TrialButton, CloseButton }) {
            b.Margin = new Thickness(8, 8, 0, 0);
            buttons.Children.Add(b);
        }

        Content = new StackPanel {
            Margin = new Thickness(22, 18, 22, 18), Spacing = 10,
            Children = { _status, _detail, _plan, _signedInPanel, _activatePanel, _message, buttons }
        };
        // The handler is removed on Closed so the provider no longer calls into a closed window.
        if (_provider != null) _provider.LicenseChanged += OnLicenseChanged;
        Closed += (_, _) => {
            if (_provider != null) _provider.LicenseChanged -= OnLicenseChanged;
        };
        Refresh();
    }

    private static TextBlock Line() => new() { TextWrapping = TextWrapping.Wrap, Foreground = App.Ui.Ink, FontSize = 13, LineHeight = 19 };
    private static Button ActionButton(string key, bool primary, Action action) {
        var b = new Button { Content = App.Loc.Text(key), MinWidth = 88, HorizontalContentAlignment = HorizontalAlignment.Center };
        if (primary) {
            b.Classes.Add("primary"); b.IsDefault = true;
        }
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// Refresh is posted to the UI thread, so controls are only touched there, whichever thread
    /// raises the event.
    /// </summary>
    private void OnLicenseChanged() => Dispatcher.UIThread.Post(Refresh);

    internal void Refresh() {
        var plan = _service.GetStatus();
        _status.Text = App.Loc.Text(plan.TitleKey);
        _detail.Text = App.Loc.Text(plan.DetailKey);
        var planLines = new List<string>();
        // Type, owner and renewal lines appear only for a licensed state, and a licence type
        // outside the three listed adds no type line.
        if (plan.State == LicenseState.Licensed) {
            var type = plan.LicenseType switch {
                LicenseTypes.Lifetime => "license.type.lifetime",
                LicenseTypes.Annual => "license.type.annual",
                LicenseTypes.Subscription => "license.type.subscription",
                _ => ""
            };
            if (type.Length > 0) planLines.Add(App.Loc.T("activation.included" + App.Loc.T(type)));
            if (plan.OwnerHint.Length > 0) planLines.Add(App.Loc.T("activation.customer" + plan.OwnerHint));
        }
        if (plan.HasExpiry && plan.RenewalDate.HasValue) {
            // The renewal date is converted to local time and shown in the current culture's short
            // date form.
            if (plan.State == LicenseState.Licensed) planLines.Add(App.Loc.T("activation.renewal" + plan.RenewalDate.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)));
        }
        _plan.Text = string.Join("meta.separator", planLines);
        _plan.IsVisible = planLines.Count > 0;
        // The message line stays hidden until SetMessage has given it text.
        _message.IsVisible = !string.IsNullOrEmpty(_message.Text);
        var licenseCapable = _provider != null;
        // Licensed and signed in shows only the redeem panel; unlicensed and signed out shows only
        // the activation panel; with no provider both are hidden.
        _signedInPanel.IsVisible = licenseCapable && plan.AccountState == AccountState.SignedIn;
        _activatePanel.IsVisible = licenseCapable && plan.State != LicenseState.Licensed;
        // Exactly one default action: keep return on the common next step rather than firing two.
        RedeemButton.IsDefault = _signedInPanel.IsVisible && string.IsNullOrWhiteSpace(EmailBox.Text);
        // Trace: with the redeem panel showing and the e-mail box blank, Return redeems; once an
        // e-mail is typed, Return activates if the activation panel is visible.
        ActivateButton.IsDefault = _activatePanel.IsVisible && !RedeemButton.IsDefault;
        UpdateState();
    }

    /// <summary>
    /// Runs after every keystroke in the e-mail and redeem boxes, so it recomputes the
    /// default-button rule from Refresh as well as which buttons are enabled.
    /// </summary>
    private void UpdateState() {
        // Deactivate and Profile appear only when the provider reports an account, and Plans hides
        // once the licence state is Licensed.
        var hasAccount = _provider?.Account != null;
        var licensed = _service.Status.State == LicenseState.Licensed;
        ActivateButton.IsEnabled = !_activating && !string.IsNullOrWhiteSpace(EmailBox.Text);
        RedeemButton.IsEnabled = !_activating && !string.IsNullOrWhiteSpace(RedeemBox.Text);
        RedeemButton.IsDefault = _signedInPanel.IsVisible && string.IsNullOrWhiteSpace(EmailBox.Text);
        ActivateButton.IsDefault = _activatePanel.IsVisible && !RedeemButton.IsDefault;
        TrialButton.IsVisible = _provider != null;
        TrialButton.IsEnabled = !_activating;
        DeactivateButton.IsVisible = hasAccount;
        DeactivateButton.IsEnabled = !_activating;
        ProfileButton.IsVisible = hasAccount;
        PlansButton.IsVisible = !licensed;
    }

    /// <summary>
    /// Does nothing without a provider or while another request runs. Otherwise it sets the flag
    /// and shows a working message before awaiting, so the buttons are disabled for the whole
    /// request.
    /// </summary>
    private async Task Run(Func<ILicenseProvider, Task<LicenseActionResult>> action) {
        if (_provider is null || _activating) return;
        _activating = true;
        SetMessage("activation.working", null);
        UpdateState();
        LicenseActionResult result;
        try {
            result = await action(_provider);
        } catch (Exception ex) {
            result = new LicenseActionResult(false, ex.Message);
        }
        _activating = false;
        SetMessage(result.MessageKey, result.Success);
        // The inputs are cleared only when the request succeeds and the licence is now Licensed; a
        // failed attempt keeps the typed values for another try.
        if (result.Success && _service.Status.State == LicenseState.Licensed) {
            EmailBox.Text = ""; OrderBox.Text = "";
        }
        Refresh();
    }

    /// <summary>
    /// Colour shows the outcome: muted while the request is pending (null), green on success, red
    /// on failure.
    /// </summary>
    private void SetMessage(string key, bool? success) {
        _message.Text = App.Loc.Text(key);
        _message.Foreground = success == null ? App.Ui.Muted : success == true ? App.Ui.GreenDark : App.Ui.Red;
        _message.IsVisible = true;
    }

    /// <summary>
    /// A blank e-mail or key returns a completed task without sending a request. A null order
    /// number is sent as an empty string, and the default token means the request cannot be
    /// cancelled from here.
    /// </summary>
    internal Task ActivateAsync() => string.IsNullOrWhiteSpace(EmailBox.Text) ? Task.CompletedTask : Run(p => p.Activate(EmailBox.Text, OrderBox.Text ?? "", default));
    internal Task StartTrialAsync() => Run(p => p.StartTrial(default));
    internal Task RedeemAsync() => string.IsNullOrWhiteSpace(RedeemBox.Text) ? Task.CompletedTask : Run(p => p.Redeem(RedeemBox.Text, default));
    /// <summary>
    /// Checks the provider and the flag before asking, so no confirm dialog opens while a request
    /// runs; Run checks both again after the dialog closes.
    /// </summary>
    internal async Task DeactivateAsync() {
        if (_provider is null || _activating) return;
        if (!await _confirmDeactivate()) return;
        await Run(p => p.Deactivate(default));
    }
    private Task<bool> DefaultConfirmDeactivate() => App.Dialogs.Confirm(this, App.Loc.Text("window.activation"), App.Loc.Text("dialog.deactivate"), App.Loc.Text("activation.deactivate"), App.Loc.Text("activation.keep_license"));

    private void Buy() => _openUrl(TermsUri);
    private void Plans() => _openUrl(StoreUri);
    private void Profile() => _openUrl(ProfileUri);

    /// <summary>
    /// Click handlers start the request and discard the task, so the click returns at once and the
    /// outcome reaches the user through SetMessage.
    /// </summary>
    private void Redeem() => _ = RedeemAsync();
    private void Deactivate() => _ = DeactivateAsync();
    private void Activate() => _ = ActivateAsync();
    private void Trial() => _ = StartTrialAsync();
}
