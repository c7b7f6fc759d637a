/*
 * Lets the user choose a color from Avalonia's named colors, from user colors stored as one-line
 * hex text files in a per-user local application data folder, by typing an ARGB hex value, or from
 * a ColorPicker dialog built in code. Every path ends in SetSelectedColor, which writes
 * SelectedDrawingColor (the result a caller reads) and refreshes the swatch, name label and hex
 * box. The two lists act as one selection: when one gets a selection, the other is cleared while
 * synchronizingSelection is set, so the cleared list's SelectionChanged handler returns without
 * overwriting the color. Saving or removing a user color changes the folder on disk and then
 * rebuilds the user list from the files.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using DrawingColor = System.Drawing.Color;
using MediaColor = Avalonia.Media.Color;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Custom color selection window with predefined named colors and
    /// named colors saved as plain text files, one .color file per entry.
    /// </summary>
    public partial class ColorPaletteWindow : ApplicationWindow
    {
        /// <summary>
        /// Guards AttachAvaloniaEvents so the tunnelling key handler is added to the hex box only
        /// once.
        /// </summary>
        private bool avaloniaEventsAttached;
        /// <summary>
        /// Column count passed to ArrangeByColumns, which reorders the named colors so that, read
        /// row by row in this many columns, alphabetical order runs down each column.
        /// </summary>
        private const int PredefinedColumnCount = 4;
        private const string UserColorExtension = ".color";

        /// <summary>
        /// Kept in alphabetical order, separate from the column-arranged ItemsSource, for looking
        /// up the initial color's name.
        /// </summary>
        private readonly List<PaletteColor> alphabeticalPredefinedColors;
        private readonly bool allowFullOpen;
        private readonly bool anyColor;
        private readonly bool solidColorOnly;
        private readonly bool fullOpen;
        /// <summary>
        /// Set while this code changes a list's selection itself, so the SelectionChanged handlers
        /// return early instead of resetting the selected color.
        /// </summary>
        private bool synchronizingSelection;
        private int[] nativeCustomColors;

        /// <summary>
        /// Only SetSelectedColor assigns this, so it always matches the swatch and the hex box.
        /// </summary>
        internal DrawingColor SelectedDrawingColor { get; private set; }

        /// <summary>
        /// Gives callers an empty array instead of null.
        /// </summary>
        internal int[] NativeCustomColors => nativeCustomColors ?? Array.Empty<int>();

        /// <summary>
        /// Rebuilt on each access by joining the local application data folder with fixed subfolder
        /// names; every user-color file lives directly in this folder.
        /// </summary>
        private static string UserColorsDirectoryPath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "lordeDex", "1.0.0.0", "UserColors");

        internal ColorPaletteWindow(
            int x, int y, string title,
            DrawingColor initialColor,
            bool allowFullOpen,
            bool anyColor,
            bool solidColorOnly,
            bool fullOpen,
            int[] nativeCustomColors)
        {
            // Must run before any named control is touched, and before AttachAvaloniaEvents, which
            // uses argbTextBox.
            InitializeComponent();
            AttachAvaloniaEvents();

            Left = x;
            Top = y;
            if (!string.IsNullOrWhiteSpace(title)) Title = title;

            this.allowFullOpen = allowFullOpen;
            this.anyColor = anyColor;
            this.solidColorOnly = solidColorOnly;
            this.fullOpen = fullOpen;
            // ToArray copies the caller's array, so later changes to it do not reach this window;
            // null becomes an empty array.
            this.nativeCustomColors = nativeCustomColors?.ToArray() ?? Array.Empty<int>();
            alphabeticalPredefinedColors = LoadPredefinedColors();
            predefinedColorsListBox.ItemsSource = ArrangeByColumns(alphabeticalPredefinedColors, PredefinedColumnCount);
            userColorsDirectoryTextBlock.Text = UserColorsDirectoryPath;
            ToolTip.SetTip(userColorsDirectoryTextBlock, UserColorsDirectoryPath);
            ReloadUserColors();

            // Avalonia color equality needs all four channels equal, so a semi-transparent initial
            // color never matches an opaque named color and is shown as "Custom Color".
            var initialMediaColor = MediaColor.FromArgb(initialColor.A, initialColor.R, initialColor.G, initialColor.B);
            // Where several names share one value, such as Aqua and Cyan, the alphabetically first
            // name is used.
            PaletteColor initialPredefinedColor = alphabeticalPredefinedColors
                .FirstOrDefault(color => color.Color == initialMediaColor);
            SetSelectedColor(
                initialMediaColor,
                initialPredefinedColor?.Name ?? "Custom Color",
                updateNameEditor: true);
            // Runs under synchronizingSelection, so highlighting the matching named entry does not
            // call SetSelectedColor a second time.
            SelectMatchingPaletteColor(initialMediaColor);
        }

        private void AttachAvaloniaEvents()
        {
            if (avaloniaEventsAttached) return;
            avaloniaEventsAttached = true;
            // Tunnel routing makes this handler run before the TextBox's own key handling, so
            // Enter can be marked handled here.
            argbTextBox.AddHandler(
                InputElement.KeyDownEvent,
                ArgbTextBox_PreviewKeyDown,
                RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Immutable item shown in both lists; Hex and Brush are computed once for display, and
        /// FilePath is null for named colors, which is how removal tells user colors apart.
        /// </summary>
        private sealed class PaletteColor
        {
            internal PaletteColor(string name, MediaColor color, string filePath)
            {
                Name = name;
                Color = color;
                Hex = FormatColor(color);
                Brush = CreateFrozenBrush(color);
                FilePath = filePath;
            }

            public string Name { get; }
            public MediaColor Color { get; }
            public string Hex { get; }
            public IBrush Brush { get; }
            public string FilePath { get; }
        }

        private static List<PaletteColor> LoadPredefinedColors()
        {
            // Reflects over every public static property of Colors whose type is Color and sorts
            // by name with an ordinal, case-insensitive comparison.
            return typeof(Colors)
                .GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(property => property.PropertyType == typeof(MediaColor))
                .Select(property => new PaletteColor(property.Name, (MediaColor)property.GetValue(null), null))
                .OrderBy(color => color.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lays items out column-major: with 12 colors and 4 columns, rowCount is 3 and the result
        /// is 0,3,6,9, 1,4,7,10, 2,5,8,11; an empty list gives an empty result.
        /// </summary>
        private static List<PaletteColor> ArrangeByColumns(IReadOnlyList<PaletteColor> colors, int columnCount)
        {
            // Ceiling division: 141 items in 4 columns give (141 + 3) / 4 = 36 rows.
            int rowCount = (colors.Count + columnCount - 1) / columnCount;
            var arranged = new List<PaletteColor>(colors.Count);
            for (int row = 0; row < rowCount; row++)
            {
                for (int column = 0; column < columnCount; column++)
                {
                    int index = column * rowCount + row;
                    // Skips positions past the end when the count does not fill the last column.
                    if (index < colors.Count) arranged.Add(colors[index]);
                }
            }
            return arranged;
        }

        /// <summary>
        /// Rebuilds the user list from disk on every call; an unreadable file or one whose first
        /// line does not parse is skipped, and a folder error leaves the list empty rather than
        /// throwing.
        /// </summary>
        private void ReloadUserColors(string selectFilePath = null)
        {
            var loadedColors = new List<PaletteColor>();
            try
            {
                Directory.CreateDirectory(UserColorsDirectoryPath);
                foreach (string file in Directory.EnumerateFiles(UserColorsDirectoryPath, "*" + UserColorExtension,
                    SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        // Only the first line counts; TryParseColor accepts "#FF336699",
                        // "FF336699" or "336699".
                        string line = File.ReadLines(file).FirstOrDefault();
                        if (TryParseColor(line?.Trim(), out MediaColor color))
                        {
                            // The display name is the file name without its extension, not
                            // anything inside the file.
                            loadedColors.Add(new PaletteColor(Path.GetFileNameWithoutExtension(file), color, file));
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            userColorsListBox.ItemsSource = loadedColors
                .OrderBy(color => color.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!string.IsNullOrWhiteSpace(selectFilePath))
            {
                // Paths are matched case-insensitively; this SelectedItem change is not guarded,
                // so UserColorsListBox_SelectionChanged makes the matched entry the current color.
                PaletteColor selected = userColorsListBox.Items.OfType<PaletteColor>()
                    .FirstOrDefault(color => string.Equals(color.FilePath, selectFilePath, StringComparison.OrdinalIgnoreCase));
                userColorsListBox.SelectedItem = selected;
                if (selected != null) userColorsListBox.ScrollIntoView(selected);
            }
            // With no selectFilePath the new list has nothing selected, so Remove ends up
            // disabled.
            removeUserColorButton.IsEnabled = userColorsListBox.SelectedItem is PaletteColor;
        }

        /// <summary>
        /// When updateNameEditor is true the save-name box is overwritten with displayName; every
        /// caller here passes true.
        /// </summary>
        private void SetSelectedColor(MediaColor color, string displayName, bool updateNameEditor)
        {
            SelectedDrawingColor = DrawingColor.FromArgb(color.A, color.R, color.G, color.B);
            selectedColorSwatch.Background = CreateFrozenBrush(color);
            selectedColorNameTextBlock.Text = displayName;
            argbTextBox.Text = FormatColor(color);
            if (updateNameEditor) userColorNameTextBox.Text = displayName;
        }

        /// <summary>
        /// Highlights the named color equal to the given color, or clears the named list when none
        /// matches; finally resets the flag even if selection throws.
        /// </summary>
        private void SelectMatchingPaletteColor(MediaColor color)
        {
            synchronizingSelection = true;
            try
            {
                PaletteColor predefined = predefinedColorsListBox.Items.OfType<PaletteColor>()
                    .FirstOrDefault(item => item.Color == color);
                predefinedColorsListBox.SelectedItem = predefined;
                if (predefined != null) predefinedColorsListBox.ScrollIntoView(predefined);
            }
            finally
            {
                synchronizingSelection = false;
            }
        }

        private void PredefinedColorsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection or a change made under synchronizingSelection is ignored, so the
            // current color stays.
            if (synchronizingSelection || !(predefinedColorsListBox.SelectedItem is PaletteColor paletteColor)) return;
            synchronizingSelection = true;
            userColorsListBox.SelectedItem = null;
            synchronizingSelection = false;
            SetSelectedColor(paletteColor.Color, paletteColor.Name, updateNameEditor: true);
            removeUserColorButton.IsEnabled = false;
        }

        /// <summary>
        /// A null selection, as after a reload without a target, only disables Remove.
        /// </summary>
        private void UserColorsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (synchronizingSelection) return;
            if (!(userColorsListBox.SelectedItem is PaletteColor paletteColor))
            {
                removeUserColorButton.IsEnabled = false;
                return;
            }
            synchronizingSelection = true;
            predefinedColorsListBox.SelectedItem = null;
            synchronizingSelection = false;
            SetSelectedColor(paletteColor.Color, paletteColor.Name, updateNameEditor: true);
            removeUserColorButton.IsEnabled = true;
        }

        private void PaletteListBox_MouseDoubleClick(object sender, TappedEventArgs e)
        {
            // Accepts the dialog only when the tapped list has a selected entry.
            if (sender is ListBox listBox && listBox.SelectedItem is PaletteColor) DialogResult = true;
        }

        private void SaveUserColorButton_Click(object sender, RoutedEventArgs e)
        {
            MediaColor color = ToMediaColor(SelectedDrawingColor);
            string name = userColorNameTextBox.Text?.Trim();
            // With an empty name the default is built from the hex without '#' and alpha:
            // #FF336699 gives "Color 336699".
            if (string.IsNullOrWhiteSpace(name)) name = "Color " + FormatColor(color).Substring(3);
            string safeName = MakeSafeFileName(name);
            // Empty when every character was invalid or only spaces and dots remain; the check
            // does not actually require a letter or digit.
            if (string.IsNullOrWhiteSpace(safeName))
            {
                MessageBox.Show(this,
                    "Enter a name containing at least one letter or number.",
                    "Save User Color", MessageBoxButton.OK,
                    MessageBoxImage.Information, MessageBoxResult.None, 520);
                return;
            }

            // A name that matches an existing file overwrites it, since the path is built only
            // from the cleaned name.
            string path = Path.Combine(UserColorsDirectoryPath, safeName + UserColorExtension);
            try
            {
                Directory.CreateDirectory(UserColorsDirectoryPath);
                // Writes one "#AARRGGBB" line with CRLF and no byte order mark; the reload then
                // selects the new file.
                File.WriteAllText(path, FormatColor(color) + "\r\n", new UTF8Encoding(false));
                ReloadUserColors(path);
            }
            catch (IOException ex) { ShowPaletteFileError("save", ex.Message); }
            catch (UnauthorizedAccessException ex) { ShowPaletteFileError("save", ex.Message); }
        }

        private void RemoveUserColorButton_Click(object sender, RoutedEventArgs e)
        {
            // Named colors have no FilePath, so only user entries can be deleted.
            if (!(userColorsListBox.SelectedItem is PaletteColor paletteColor) || string.IsNullOrWhiteSpace(paletteColor.FilePath)) return;
            try
            {
                File.Delete(paletteColor.FilePath);
                // The current color stays as it was; the list reloads with nothing selected.
                ReloadUserColors();
            }
            catch (IOException ex) { ShowPaletteFileError("remove", ex.Message); }
            catch (UnauthorizedAccessException ex) { ShowPaletteFileError("remove", ex.Message); }
        }

        private void OpenUserColorsFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Created first so the shell always has a folder to open; UseShellExecute hands
                // the path to the system's file browser.
                Directory.CreateDirectory(UserColorsDirectoryPath);
                Process.Start(new ProcessStartInfo(UserColorsDirectoryPath) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException
                || ex is System.ComponentModel.Win32Exception)
            {
                ShowPaletteFileError("open", ex.Message);
            }
        }

        private void MoreColorsButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new Avalonia.Controls.ColorPicker
            {
                Color = ToMediaColor(SelectedDrawingColor),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            };
            var okButton = new Button
            {
                Content = "OK", IsDefault = true, MinWidth = 80
            };
            var cancelButton = new Button
            {
                Content = "Cancel", IsCancel = true, MinWidth = 80
            };
            var buttonPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Children = { okButton, cancelButton },
            };
            var dialog = new ApplicationWindow
            {
                Title = "Custom color",
                Width = 440,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                ModalOwner = this,
                Content = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 16, Children = { picker, buttonPanel } },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            okButton.Click += (_, _) => dialog.DialogResult = true;
            cancelButton.Click += (_, _) => dialog.DialogResult = false;
            // A null result counts as cancel and leaves the current color untouched.
            if (!dialog.ShowDialog().GetValueOrDefault()) return;
            // Clears both lists because a picked color is treated as custom even when it equals a
            // named or saved one.
            MediaColor color = picker.Color;
            synchronizingSelection = true;
            predefinedColorsListBox.SelectedItem = null;
            userColorsListBox.SelectedItem = null;
            synchronizingSelection = false;
            // Substring(3) drops '#' and the alpha digits, so #80FF0000 is named "Custom FF0000".
            var displayColor = $"Custom {FormatColor(color).Substring(3)}";
            SetSelectedColor(color, displayColor, updateNameEditor: true);
            removeUserColorButton.IsEnabled = false;
        }

        private void ArgbTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyArgbText();
                // Marked handled so Enter applies the text without reaching the TextBox's or
                // window's own Enter handling.
                e.Handled = true;
            }
        }

        private void ArgbTextBox_LostKeyboardFocus(object sender, RoutedEventArgs e)
        {
            // Applying on focus loss keeps a typed value from being lost when the user clicks
            // elsewhere.
            ApplyArgbText();
        }

        private void ApplyArgbText()
        {
            // Invalid text is replaced with the current color's hex instead of raising an error.
            if (!TryParseColor(argbTextBox.Text, out MediaColor color))
            {
                argbTextBox.Text = FormatColor(ToMediaColor(SelectedDrawingColor));
                return;
            }
            synchronizingSelection = true;
            predefinedColorsListBox.SelectedItem = null;
            userColorsListBox.SelectedItem = null;
            synchronizingSelection = false;
            var customName = $"Custom {FormatColor(color).Substring(3)}";
            SetSelectedColor(color, customName, updateNameEditor: true);
            removeUserColorButton.IsEnabled = false;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Applies pending hex text first, so OK uses a typed but unapplied value; invalid text
            // is reverted and the existing color is returned.
            ApplyArgbText();
            DialogResult = true;
        }

        private void ShowPaletteFileError(string operation, string detail)
        {
            // operation is the verb "save", "remove" or "open" placed into the message.
            MessageBox.Show(this,
                "Power Surfacing could not " + operation + " the user color.\n\n" + detail,
                "User Colors", MessageBoxButton.OK, MessageBoxImage.Warning,
                MessageBoxResult.None, 520);
        }

        private static bool TryParseColor(string text, out MediaColor color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // TrimStart removes every leading '#'; six digits get an opaque FF alpha, eight are
            // read as AARRGGBB, and any other length, such as "F00", fails.
            string hex = text.Trim().TrimStart('#');
            if (hex.Length == 6) hex = "FF" + hex;
            if (hex.Length != 8
                || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            {
                return false;
            }
            // For "336699": value 0xFF336699 splits into A=255, R=51, G=102, B=153.
            color = MediaColor.FromArgb(
                (byte)((value >> 24) & 0xff),
                (byte)((value >> 16) & 0xff),
                (byte)((value >> 8) & 0xff),
                (byte)(value & 0xff));
            return true;
        }

        private static string MakeSafeFileName(string name)
        {
            // Drops every character the platform forbids in file names, then trims spaces and
            // trailing dots, so "Sky/Blue." becomes "SkyBlue".
            char[] invalidCharacters = Path.GetInvalidFileNameChars();
            var safeName = new string(name.Where(character => !invalidCharacters.Contains(character)).ToArray());
            return safeName.Trim().TrimEnd('.');
        }

        private static string FormatColor(MediaColor color)
        {
            // Always nine characters, "#" plus uppercase AARRGGBB; the Substring(3) calls rely on
            // this fixed layout.
            return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        private static MediaColor ToMediaColor(DrawingColor color)
        {
            return MediaColor.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Makes a new brush on every call.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(MediaColor color) => new(color);
    }
}
