using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using Teltazo.Cyborg3D;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.AppUI;

[CollectionDefinition(nameof(ApplicationSettingsWindowTests), DisableParallelization = true)]
public sealed class ApplicationSettingsWindowCollection;

/// <summary>
/// The application settings window over the program's own UI callback: a setting changed through
/// its control is written to the settings file the program reads back at start.
/// </summary>
[Collection(nameof(ApplicationSettingsWindowTests))]
public sealed class ApplicationSettingsWindowTests
{
    public sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
    }

    [Fact]
    public void DiskRecordingTickedInTheWindowIsReadBackFromTheSettingsFile()
    {
        // The program keeps its settings in the user's application-data folder and offers no other
        // place for them, so a settings file already there is put back afterwards.
        string settingsPath = Path.Combine(GlobalCore.GetLocalUserAppDataPath(), "ApplicationsSettingsPowerSurface.xml");
        byte[] previousFile = File.Exists(settingsPath) ? File.ReadAllBytes(settingsPath) : null;
        UICallbackClass previousCallback = GlobalCore.UICallback;
        PlatformSettings previousSettings = Global.PlatformSettings;
        try
        {
            Teltazo.Tests.App.HeadlessApp.ForgetWindows();
            using var session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
            var (before, readBack) = session.Dispatch(() =>
            {
                var callback = new WPFUICallbackClass();
                GlobalCore.UICallback = callback;
                Global.PlatformSettings = new PlatformSettings();
                var window = new WpfApplicationSettingsWindow { DataContext = Global.PlatformSettings };
                window.Show();
                window.FindControl<Expander>("RecordingSettings").IsExpanded = true;
                Dispatcher.UIThread.RunJobs();

                // The user ticks "Record the session to disk"; the window saves at once.
                var disk = window.FindControl<CheckBox>("DiskRecording");
                bool? shown = disk.IsChecked;
                Point at = disk.TranslatePoint(new Point(8, disk.Bounds.Height / 2), window).Value;
                window.MouseDown(at, MouseButton.Left);
                window.MouseUp(at, MouseButton.Left);
                Dispatcher.UIThread.RunJobs();
                window.Close();

                // Read back as the program does at start, into settings that start from defaults.
                Global.PlatformSettings = new PlatformSettings();
                callback.ReadPlatformSettingsFile();
                return (shown, Global.PlatformSettings.DiskRecording);
            }, CancellationToken.None).GetAwaiter().GetResult();

            Assert.False(before);
            Assert.True(readBack);
        }
        finally
        {
            GlobalCore.UICallback = previousCallback;
            Global.PlatformSettings = previousSettings;
            if (previousFile != null)
                File.WriteAllBytes(settingsPath, previousFile);
            else
                File.Delete(settingsPath);
        }
    }
}
