/*
 * Runs the startup licence check inside a headless Avalonia session and plays the user with a
 * dispatcher timer. The timer waits for the licence dialog to fill in, records what it shows,
 * closes any result-message windows and clicks exit. The check returns only after that click, so
 * the timer has to be running before the call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Teltazo.LicenseInterfaceCryptolens.UI;
using Xunit;

namespace Teltazo.Tests.Licensing;

/// <summary>
/// Runs these tests apart from every other collection, since they drive a headless UI session.
/// </summary>
[CollectionDefinition(nameof(LicenseDialogTests), DisableParallelization = true)]
public sealed class LicenseDialogCollection;

/// <summary>
/// The start's licence check as 014's App runs it: 013's dialogs are installed and asked for a startup
/// licence over 009's LicenseService.Instance and the refusing Cryptolens stand-in.
/// </summary>
[Collection(nameof(LicenseDialogTests))]
public sealed class LicenseDialogTests
{
    public sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
    }

    [Fact]
    public void StartupDialogShowsNoLicenseAndExitLeavesTheAppUnstarted()
    {
        using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
        var (started, seen, messages) = session.Dispatch(() =>
        {
            var windows = new List<Window>();
            var messages = new List<string>();
            Dictionary<string, string> seen = null;
            // After 20 seconds the timer stops waiting for the summary text and reads the dialog
            // as it stands.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            using var opened = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => windows.Add((Window)s));
            // Plays the user at the dialog: reads what it shows once loaded, then presses its exit button.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            timer.Tick += (_, _) =>
            {
                // Result-message windows are read and closed first, so any that appear end up in
                // messages, which the test expects to stay empty.
                foreach (var message in windows.Where(w => w.Name == "LicenseResultDialog" && w.IsVisible).ToList())
                {
                    messages.Add(Named<TextBlock>(message, "LicenseResultMessage").Text);
                    message.Close();
                }
                // The first window opened is taken as the licence dialog.
                var dialog = windows.FirstOrDefault();
                var exit = dialog is null ? null : Named<Button>(dialog, "CloseDialog");
                var summary = dialog is null ? null : Named<TextBlock>(dialog, "LicenseSummary").Text;
                // Keeps waiting while the exit button is missing or disabled, or while neither a
                // summary nor a message has appeared and the deadline has not passed.
                if (exit is null || !exit.IsEffectivelyEnabled || (string.IsNullOrEmpty(summary) && messages.Count == 0 && DateTime.UtcNow < deadline))
                    return;
                timer.Stop();
                seen = new()
                {
                    ["title"] = dialog.Title,
                    ["summary"] = summary,
                    ["tab"] = (string)((TabItem)Named<TabControl>(dialog, "ActivationTabs").SelectedItem).Header,
                    ["edition"] = Named<ComboBox>(dialog, "Product").SelectedItem?.ToString(),
                    ["machine"] = Named<TextBox>(dialog, "MachineCode").Text,
                    ["exit"] = (string)exit.Content
                };
                // Raising Click acts as the user's press on exit, which lets the startup check
                // below return.
                exit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
            timer.Start();

            using var dialogs = AvaloniaLicenseDialogs.Install(() => null, () => { });
            var started = AvaloniaLicenseDialogs.EnsureStartupLicense();
            return (started, seen, messages);
        }, CancellationToken.None).GetAwaiter().GetResult();

        Assert.False(started);
        Assert.Empty(messages);
        Assert.Equal("Power Surfacing licensing", seen["title"]);
        Assert.StartsWith("No valid license. ", seen["summary"]);
        Assert.Equal("Start Evaluation", seen["tab"]);
        Assert.Equal("Power Surfacing Viz", seen["edition"]);
        // The machine code must be 64 uppercase hexadecimal characters.
        Assert.Matches("^[0-9A-F]{64}$", seen["machine"]);
        Assert.Equal("Exit Power Surfacing", seen["exit"]);
    }

    /// <summary>
    /// Returns the first logical descendant of type T with that name, or null when there is none.
    /// </summary>
    static T Named<T>(Window window, string name) where T : Control
        => window.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => c.Name == name);
}
