/*
 * An Avalonia dialog for licensing: it shows the current license, starts an email-verified
 * evaluation, activates, refreshes or deactivates a key online, and imports or exports a signed
 * license file for offline use. The constructor builds three tabs whose buttons call the shared
 * ILicenseAccount. Blocking account calls run through Task.Run inside the base class's
 * PerformAsync, and the summary text is then redrawn from a fresh account.Current snapshot.
 * LoadAsync runs when the window opens. In startup mode, the dialog accepts itself as soon as a
 * valid license is present, either after loading or after a successful operation.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Teltazo.LicenseInterfaceCryptolens.UI;

/// <summary>Product, activation, signed-file, and offline activation dialog.</summary>
internal sealed class LicenseOverviewDialog : LicenseDialog
{
    /// <summary>
    /// Both the import picker and the export picker use this one filter, so either one offers .skm
    /// and .json files.
    /// </summary>
    private static readonly FilePickerFileType LicenseFileType = new("Cryptolens signed license")
    {
        Patterns = ["*.skm", "*.json"]
    };

    internal readonly TextBox Email;
    internal readonly TextBox VerificationCode;
    internal readonly ComboBox Product;
    internal readonly TextBox Key;
    internal readonly TextBox Machine;
    internal readonly TabControl ActivationTabs = new() { Name = "ActivationTabs" };
    private readonly TextBlock summary = new() { Name = "LicenseSummary", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// All license operations and all state reads go through this account. The dialog keeps no
    /// license state of its own beyond what the controls show.
    /// </summary>
    private readonly ILicenseAccount account;
    /// <summary>
    /// When true, the dialog shows an extra prompt, its close button reads as an exit, and it
    /// closes itself through Accept once a valid license exists.
    /// </summary>
    private readonly bool startup;

    internal LicenseOverviewDialog(ILicenseAccount account, bool startup = false)
        : base("Power Surfacing licensing", 620)
    {
        this.account = account;
        this.startup = startup;
        MinWidth = 560;
        if (startup)
        {
            Body.Children.Add(new TextBlock
            {
                Text = "Activate your license or start a free 30-day evaluation to use Power Surfacing.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        Body.Children.Add(summary);

        Product = new ComboBox { Name = "Product", HorizontalAlignment = HorizontalAlignment.Stretch };
        Product.ItemsSource = account.Products;
        // The first product starts out selected, so the evaluation tab has an edition chosen by
        // default. LoadAsync later replaces it with the licensed product.
        Product.SelectedIndex = 0;

        Email = new TextBox { Name = "EvaluationEmail", PlaceholderText = "Your email address", MaxLength = 254 };
        VerificationCode = new TextBox { Name = "EvaluationCode", PlaceholderText = "8-digit code from your email", MaxLength = 8 };
        var evaluation = new StackPanel { Spacing = 10, Margin = new(0, 12, 0, 0) };
        var online = new StackPanel { Spacing = 10, Margin = new(0, 12, 0, 0) };
        var offline = new StackPanel { Spacing = 10, Margin = new(0, 12, 0, 0) };
        ActivationTabs.Items.Add(new TabItem { Name = "EvaluationTab", Header = "Start Evaluation", Content = evaluation });
        ActivationTabs.Items.Add(new TabItem { Name = "OnlineActivationTab", Header = "Activate Online", Content = online });
        ActivationTabs.Items.Add(new TabItem { Name = "OfflineActivationTab", Header = "Offline Activation", Content = offline });
        ActivationTabs.SelectedIndex = 0;
        Body.Children.Add(ActivationTabs);
        AddField("Edition", Product, evaluation);
        AddField("Evaluation email", Email, evaluation);
        AddAction("SendEvaluationCode", "Send verification code", SendEvaluationCodeAsync, evaluation);
        AddField("Verification code", VerificationCode, evaluation);
        AddAction("StartEvaluation", "Verify and start 30-day evaluation", StartEvaluationAsync, evaluation);
        evaluation.Children.Add(new TextBlock
        {
            Text = "Choose your edition and verify your email once. Your evaluation activates automatically on this computer. One evaluation per email and computer across Viz, Studio and Studio RE; changing email or edition does not restart it. No credit card or automatic purchase.",
            TextWrapping = TextWrapping.Wrap
        });

        Key = new TextBox { Name = "LicenseKey", PasswordChar = '•', PlaceholderText = "Cryptolens license key" };
        online.Children.Add(new TextBlock
        {
            Text = "Your edition and license type are determined automatically from your license key. Activating a non-evaluation license automatically replaces and deactivates your evaluation; you do not need to deactivate it first.",
            TextWrapping = TextWrapping.Wrap
        });
        var showKey = new CheckBox
        {
            Name = "ShowLicenseKey",
            Content = "Show key",
            IsChecked = false,
            Margin = new(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // IsChecked is nullable, so comparing it with true keeps the key hidden when the state is
        // null or unchecked.
        showKey.IsCheckedChanged += (_, _) => Key.RevealPassword = showKey.IsChecked == true;
        // The star column lets the key box take the remaining width, and the Auto column sizes
        // itself to the checkbox.
        var keyRow = new Grid { ColumnDefinitions = new("*,Auto") };
        keyRow.Children.Add(Key);
        Grid.SetColumn(showKey, 1);
        keyRow.Children.Add(showKey);
        AddField("License key", keyRow, online);
        AddAction("Activate", "Activate", ActivateAsync, online);
        // Refresh goes through RunAsync like activation does, so a success also clears the key box
        // and redraws the summary.
        AddAction("Refresh", "Refresh license", () => RunAsync(account.Refresh, "License refreshed successfully."), online);
        AddAction("Deactivate", "Deactivate this computer / release seat", async () =>
        {
            // Deactivation only runs after the user confirms it, because it releases the
            // activation or floating seat on the server.
            if (await ConfirmAsync(this, "Disable this license on this computer and release its activation?"))
                await RunAsync(account.Deactivate, "This computer's license was deactivated and its activation or floating seat was released.");
        }, online);

        offline.Children.Add(new TextBlock
        {
            Text = "Offline license files must already be activated for this computer's machine code. Import a signed license file to activate without an online connection.",
            TextWrapping = TextWrapping.Wrap
        });
        Machine = new TextBox { Name = "MachineCode", IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
        AddField("Machine code", Machine, offline);
        AddAction("CopyMachine", "Copy machine code", async () =>
        {
            // Clipboard can be null on this top level, so the user gets an error notice instead of
            // a null dereference.
            if (Clipboard is null) { await ShowNotificationAsync("The clipboard is not available.", true); return; }
            await Clipboard.SetTextAsync(Machine.Text ?? "");
            await ShowNotificationAsync("Machine code copied to the clipboard.", false);
        }, offline);
        AddAction("Import", "Import signed license file...", async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "Import Cryptolens license",
                AllowMultiple = false,
                FileTypeFilter = [LicenseFileType]
            });
            // When the picker is cancelled, the list is empty and nothing happens. A single file
            // without a local filesystem path is refused, because Import takes a path string.
            if (files.Count == 1 && files[0].TryGetLocalPath() is { } path)
                await RunAsync(() => account.Import(path), "License imported and activated successfully.");
            else if (files.Count == 1)
                await ShowNotificationAsync("The selected license file does not have an accessible local path.", true);
        }, offline);
        AddAction("Export", "Export signed license file...", async () =>
        {
            var file = await StorageProvider.SaveFilePickerAsync(new()
            {
                Title = "Export Cryptolens license",
                SuggestedFileName = "PowerSurfacing.skm",
                DefaultExtension = "skm",
                FileTypeChoices = [LicenseFileType],
                ShowOverwritePrompt = true
            });
            // A null result means the save dialog was cancelled, and the method returns without
            // any message.
            if (file is not null && file.TryGetLocalPath() is { } path)
                await RunAsync(() => account.Export(path), "Signed license file exported successfully.");
            else if (file is not null)
                await ShowNotificationAsync("The selected destination does not have an accessible local path.", true);
        }, offline);

        // The closing notice depends on ApplicationLicensePolicy.EnforcementEnabled. It either
        // tells the user to restart after a change or explains that licensing does not change
        // features.
        Body.Children.Add(new TextBlock
        {
            Name = "EnforcementNotice",
            Text = ApplicationLicensePolicy.EnforcementEnabled
                ? "After changing editions or activating from demo mode, restart Power Surfacing to apply the license."
                : "Licensing is in test mode and does not change application features. Activation and deactivation are real operations; floating tests use a server seat.",
            TextWrapping = TextWrapping.Wrap
        });
        Body.Children.Add(Status);
        AddClose(startup ? "Exit Power Surfacing" : "Close");
        LicenseTabAppearance.Apply(ActivationTabs);
        // Loading starts only after the window opens, so the machine code and the summary fill in
        // once the dialog is visible.
        Opened += async (_, _) => await LoadAsync();
    }

    internal async Task ActivateAsync()
    {
        // Each action returns at once while the base class's CannotStartOperation is set.
        if (CannotStartOperation)
            return;
        if (string.IsNullOrWhiteSpace(Key.Text))
        {
            await ShowNotificationAsync("Enter a license key.", true);
            return;
        }

        // The key is trimmed before activation, so pasted whitespace around it is not sent. A
        // whitespace-only key was already rejected above.
        var key = Key.Text.Trim();
        await RunAsync(() => account.Activate(key), "License activated successfully.");
    }

    internal async Task StartEvaluationAsync()
    {
        if (CannotStartOperation)
            return;
        if (Product.SelectedItem is not LicensedProduct product)
        {
            await ShowNotificationAsync("Choose an edition to evaluate.", true);
            return;
        }
        // A null email or code becomes an empty string here, and the account's CompleteEvaluation
        // decides whether the input is acceptable.
        var email = Email.Text ?? "";
        var code = VerificationCode.Text ?? "";
        await RunAsync(() => account.CompleteEvaluation(product.Edition, email, code),
            "Your 30-day evaluation was activated successfully.");
        // The verification code is cleared only when the account now holds a valid license. After
        // a failure the user can correct the code and retry.
        if (account.Current.IsValid)
            VerificationCode.Text = "";
    }

    internal async Task LoadAsync()
    {
        var ready = false;
        await PerformAsync(async () =>
        {
            // Both account properties are read on a thread-pool thread. The controls are updated
            // only after the await.
            var (current, machine) = await Task.Run(() => (account.Current, account.MachineCode));
            Machine.Text = machine;
            Display(current);
            if (current.IsValid)
                Product.SelectedItem = account.Products.Single(p => p.ProductId == current.ProductId);
            ready = current.IsValid;
        });
        // Here ready is true only when the loaded license was valid. At startup, an existing
        // license therefore closes the dialog without any user action.
        if (startup && ready)
            Accept();
    }

    internal async Task SendEvaluationCodeAsync()
    {
        if (CannotStartOperation)
            return;
        if (Product.SelectedItem is not LicensedProduct product || string.IsNullOrWhiteSpace(Email.Text))
        {
            await ShowNotificationAsync("Choose an edition and enter your email address.", true);
            return;
        }
        var email = Email.Text.Trim();
        await PerformAsync(async () =>
        {
            // BeginEvaluation returns false on failure. The notice then shows account.LastError as
            // an error, and the code box is left as it was.
            var sent = await Task.Run(() => account.BeginEvaluation(product.Edition, email));
            if (sent)
                VerificationCode.Text = "";
            await ShowNotificationAsync(
                sent ? "Verification code sent. Check your email for an 8-digit code, enter it here, then choose Verify and start. The code expires in 15 minutes." : account.LastError,
                !sent);
        });
    }

    /// <summary>
    /// The shared wrapper for activate, refresh, deactivate, import, and evaluation. It runs the
    /// operation off the UI thread, re-reads the current snapshot, redraws the summary, and reports
    /// the outcome. The key box is cleared after any successful operation, not only after
    /// activation.
    /// </summary>
    private async Task RunAsync(Func<bool> operation, string successMessage)
    {
        var ready = false;
        await PerformAsync(async () =>
        {
            var done = await Task.Run(operation);
            var current = await Task.Run(() => account.Current);
            Display(current);
            if (done)
                Key.Text = "";
            // A startup dialog closes only when the operation succeeded and the resulting license
            // is also valid. A successful deactivation leaves it open.
            ready = done && current.IsValid;
            var message = done ? successMessage : account.LastError;
            // On success, any non-empty LastError is appended below the success message. For
            // example, "License refreshed successfully." is followed by a blank line and then that
            // text, shown without the error flag.
            if (done && !string.IsNullOrWhiteSpace(account.LastError))
                message += "\n\n" + account.LastError;
            await ShowNotificationAsync(message, !done);
        });
        if (startup && ready)
            Accept();
    }

    /// <summary>
    /// An invalid snapshot shows only its message. A valid one shows the edition name, an
    /// evaluation marker, and whether the seat is floating or bound to this computer. A perpetual
    /// license then lists its maintenance end date, where a null date prints as empty. Any other
    /// license lists its expiry, in local time and short format.
    /// </summary>
    private void Display(LicenseSnapshot current) => summary.Text = !current.IsValid
        ? $"No valid license. {current.Message}"
        : $"{PowerSurfacingProducts.GetDisplayName(current.Edition)}{(current.IsTrial ? " (evaluation)" : "")} — {(current.IsFloating ? "floating seat" : "this computer")}\n" +
          (current.IsPerpetual
              ? $"Perpetual license\nMaintenance through: {current.MaintenanceExpiresUtc?.ToLocalTime():g}"
              : $"Expires: {current.ExpiresUtc.ToLocalTime():g}");
}
