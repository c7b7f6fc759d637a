/*
 * Shows a dialog that lists every resolution from MdlImportSettingsStore in a combo box and
 * preselects the one passed in. The caller reads Resolution once the Import button has set
 * DialogResult to true.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using System.Linq;

namespace Teltazo.AvaloniaUI;

public partial class MdlImportOptionsWindow : ApplicationWindow
{
    public MdlImportOptionsWindow(int resolution)
    {
        InitializeComponent();

        // Each option pairs the number with a label, so 512 shows as "512 × 512 (default)" and
        // 1024 as "1024 × 1024".
        resolutionComboBox.ItemsSource = MdlImportSettingsStore.Resolutions
            .Select(value => new ResolutionOption(
                value,
                $"{value} \u00d7 {value}" + (value == MdlImportSettingsStore.DefaultResolution ? " (default)" : string.Empty)))
            .ToArray();
        // An unsupported incoming value such as 300 falls back to preselecting 512.
        resolutionComboBox.SelectedValue = MdlImportSettingsStore.IsSupported(resolution)
            ? resolution
            : MdlImportSettingsStore.DefaultResolution;

        Loaded += (_, _) => resolutionComboBox.Focus();
    }

    public int Resolution
    {
        get
        {
            var selectedValue = resolutionComboBox.SelectedValue;
            // A null or non-int selection also yields the default, so callers always get a
            // supported value.
            return selectedValue is int resolution
                && MdlImportSettingsStore.IsSupported(resolution)
                ? resolution
                : MdlImportSettingsStore.DefaultResolution;
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
        => DialogResult = true;

    private sealed record ResolutionOption(int Value, string Label);
}
