/*
 * A modal dialog that collects render export options: a profile, a file stem, an existing folder
 * and any mix of PNG, multilayer EXR and PSD outputs. Each profile change asks the cache how many
 * linear EXR passes that profile would include. When the count is zero, the EXR option is disabled
 * and cleared. Export validates the inputs and, only when they pass, stores them in Options and
 * sets a true dialog result. Options stays null unless that succeeds.
 */
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Collections;

namespace Teltazo.AvaloniaUI;

/// <summary>The current unified render's export package modal.</summary>
internal sealed class WpfRenderExportWindow : ApplicationWindow
{
    /// <summary>
    /// The cache is used only to ask RenderExportPackage for pass counts as the profile changes.
    /// </summary>
    BlenderPostProcessCache cache;
    Avalonia.Controls.ComboBox profile = new() { MinWidth = 150 };
    Avalonia.Controls.TextBox folder = new() { MinWidth = 350 };
    Avalonia.Controls.TextBox fileName = new() { MinWidth = 260 };
    Avalonia.Controls.CheckBox png = new() { Content = "PNG", IsChecked = true };
    /// <summary>
    /// This box starts checked, but the UpdateAvailability call at the end of the constructor
    /// clears it when the default profile has no passes.
    /// </summary>
    Avalonia.Controls.CheckBox multilayerExr = new() { Content = "Multilayer OpenEXR", IsChecked = true, [Avalonia.Controls.ToolTip.TipProperty] = "A single scene-linear EXR with named pass channels. It is available only when this render kept linear passes." };
    Avalonia.Controls.CheckBox psd = new() { Content = "Photoshop PSD", IsChecked = true, [Avalonia.Controls.ToolTip.TipProperty] = "A 16-bit display-referred document. Final Render is visible; source passes are named, hidden layers." };
    Avalonia.Controls.TextBlock availability = new() { Margin = new Avalonia.Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    internal WpfRenderExportWindow(BlenderPostProcessCache cache, string? initialDirectory, string initialStem)
    {
        this.cache = cache;
        Title = "Export Render Package";
        Width = 560;
        SizeToContent = Avalonia.Controls.SizeToContent.Height;
        MinHeight = 290;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
        CanResize = false;

        profile.ItemsSource = new[] {
            new ProfileChoice(RenderExportProfile.Basic, "Basic"),
            new ProfileChoice(RenderExportProfile.Product, "Product"),
            new ProfileChoice(RenderExportProfile.Production, "Production")
        };
        profile.DisplayMemberBinding = new Binding("Name");
        // Index 1 is the Product entry of the array above, which matches the fallback in
        // SelectedProfile.
        profile.SelectedIndex = 1;
        Avalonia.Controls.ToolTip.SetTip(profile, "Basic exports beauty and essential identifiers. Product adds compositing passes. Production retains every available native and data pass.");
        folder.Text = initialDirectory ?? string.Empty;
        Avalonia.Controls.ToolTip.SetTip(folder, "Folder that receives the PNG, EXR, and PSD files.");
        // A null stem becomes "Render", but an empty string is kept, and Accept then rejects it.
        fileName.Text = initialStem ?? "Render";
        Avalonia.Controls.ToolTip.SetTip(fileName, "Shared file name for all selected formats. The chosen Basic, Product, or Production profile and the extension are added automatically.");

        var root = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(14) };
        Content = root;
        root.Children.Add(Row("Profile:", profile));
        root.Children.Add(Row("File name:", fileName));
        var folderRow = new Avalonia.Controls.DockPanel { Margin = new Avalonia.Thickness(0, 3, 0, 3) };
        folderRow.Children.Add(new Avalonia.Controls.TextBlock { Text = "Folder:", Width = 120, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        var browse = new Avalonia.Controls.Button { Content = "Browse...", Margin = new Avalonia.Thickness(8, 0, 0, 0), Padding = new Avalonia.Thickness(10, 3, 10, 3), [Avalonia.Controls.ToolTip.TipProperty] = "Choose the folder that receives the export files." };
        // Browse is docked right and added before the text box, so the text box, as the last
        // child, fills the remaining width.
        Avalonia.Controls.DockPanel.SetDock(browse, Avalonia.Controls.Dock.Right);
        folderRow.Children.Add(browse);
        folderRow.Children.Add(folder);
        root.Children.Add(folderRow);

        var formats = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(120, 5, 0, 0) };
        formats.Children.Add(png);
        formats.Children.Add(multilayerExr);
        formats.Children.Add(psd);
        root.Children.Add(formats);
        root.Children.Add(availability);

        var buttons = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 14, 0, 0) };
        var cancel = new Avalonia.Controls.Button { Content = "Cancel", IsCancel = true, Padding = new Avalonia.Thickness(14, 4, 14, 4) };
        var export = new Avalonia.Controls.Button { Content = "Export", IsDefault = true, Padding = new Avalonia.Thickness(14, 4, 14, 4), Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(export);
        root.Children.Add(buttons);

        browse.Click += (_, _) => BrowseForFolder();
        profile.SelectionChanged += (_, _) => UpdateAvailability();
        export.Click += (_, _) => Accept();
        // This runs once after the handlers are wired, so the checkbox and message match the
        // initial Product selection.
        UpdateAvailability();
    }

    internal RenderExportPackageOptions? Options { get; private set; }
    static Avalonia.Controls.DockPanel Row(string label, Avalonia.Controls.Control control)
    {
        var panel = new Avalonia.Controls.DockPanel { Margin = new Avalonia.Thickness(0, 3, 0, 3) };
        panel.Children.Add(new Avalonia.Controls.TextBlock { Text = label, Width = 120, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        panel.Children.Add(control);
        return panel;
    }

    void BrowseForFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Choose render export folder" };
        // Empty or nonexistent folder text fails this test, so the dialog opens at its default
        // location.
        if (Directory.Exists(folder.Text))
            dialog.InitialDirectory = folder.Text;
        // GetValueOrDefault maps a null result to false, which leaves the folder text unchanged.
        if (dialog.ShowDialog(this).GetValueOrDefault())
            folder.Text = dialog.FolderName;
    }

    void UpdateAvailability()
    {
        var selectedProfile = SelectedProfile;
        // The count depends on both the cache contents and the profile, which is why this reruns
        // on every selection change.
        int count = RenderExportPackage.GetAvailableMultilayerPassCount(cache, selectedProfile);
        multilayerExr.IsEnabled = count > 0;
        // Switching later to a profile with passes re-enables the box but does not check it again.
        if (count == 0)
            multilayerExr.IsChecked = false;
        // A count of 1 reads "1 available EXR pass", and a count of 3 reads "3 available EXR
        // passes".
        availability.Text = count == 0
            ? $"{DisplayProfile(selectedProfile)} has no retained scene-linear EXR passes in this result. PNG and PSD remain available."
            : $"{DisplayProfile(selectedProfile)} will include {count} available EXR pass{(count == 1 ? string.Empty : "es")}. Missing renderer passes are omitted.";
    }

    /// <summary>
    /// This falls back to Product when no ProfileChoice is selected.
    /// </summary>
    RenderExportProfile SelectedProfile => (profile.SelectedItem as ProfileChoice)?.Value ?? RenderExportProfile.Product;
    void Accept()
    {
        // IsChecked is nullable, so only an explicit true counts as selected.
        if (png.IsChecked != true && multilayerExr.IsChecked != true && psd.IsChecked != true)
        {
            MessageBox.Show(this, "Choose at least one export format.", Title, MessageBoxButton.OK,
                MessageBoxImage.Information, MessageBoxResult.None, 520);
            return;
        }
        try
        {
            // GetFullPath resolves relative text against the current directory. Empty or
            // whitespace-only text throws ArgumentException, which the filter below turns into a
            // warning.
            string directory = Path.GetFullPath(folder.Text.Trim());
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException("Choose an existing output folder.");
            // Only the last extension and any directory part are stripped, so "shot.v2.png"
            // becomes "shot.v2".
            string stem = Path.GetFileNameWithoutExtension(fileName.Text.Trim());
            // A stem that is blank or contains characters invalid in file names is rejected before
            // Options is built.
            if (string.IsNullOrWhiteSpace(stem) || stem.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Enter a valid file name without an extension.");
            Options = new RenderExportPackageOptions
            {
                DestinationDirectory = directory,
                FileNameStem = stem,
                Profile = SelectedProfile,
                ExportPng = png.IsChecked == true,
                ExportMultilayerExr = multilayerExr.IsChecked == true,
                ExportPsd = psd.IsChecked == true,
            };
            // Setting DialogResult closes the dialog. This line is reached only after every check
            // above passed.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException || ex is DirectoryNotFoundException)
        {
            // After the warning the dialog stays open with Options unset, so the user can correct
            // the input.
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK,
                MessageBoxImage.Warning, MessageBoxResult.None, 520);
        }
    }

    static string DisplayProfile(RenderExportProfile profile)
    {
        // Any value other than Basic or Production displays as Product, matching the fallback in
        // SelectedProfile.
        return profile switch { RenderExportProfile.Basic => "Basic", RenderExportProfile.Production => "Production", _ => "Product" };
    }

    /// <summary>
    /// The combo box shows Name through DisplayMemberBinding, and SelectedProfile reads Value.
    /// </summary>
    sealed record ProfileChoice(RenderExportProfile Value, string Name);
}
