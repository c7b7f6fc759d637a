/*
 * Sets up the desktop application once the framework has initialized. It installs license dialogs
 * with a callback that can switch the app into demo mode, and checks for a startup license. If
 * enforcement is on and that check fails, it stops before any window exists; otherwise it creates
 * and registers the main ribbon window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Teltazo.LicenseInterfaceCryptolens;

namespace Teltazo.Cyborg3D
{
	public class App : Application
	{
		public override void Initialize()
		{
			AvaloniaXamlLoader.Load(this);
		}

		public override void OnFrameworkInitializationCompleted()
		{
			if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
			{
				// Closing the main window ends the process, even if other windows are still open.
				desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnMainWindowClose;
				// The first argument is a getter rather than a window because no main window
				// exists yet. The callback does nothing unless enforcement is enabled; otherwise
				// it enters demo mode, refreshes license-dependent visibility and retitles the
				// main window if one of that type is present.
				var licensing = Teltazo.LicenseInterfaceCryptolens.UI.AvaloniaLicenseDialogs.Install(
					() => desktop.MainWindow,
					() =>
					{
						if (!ApplicationLicensePolicy.EnforcementEnabled)
						{
							return;
						}

						Teltazo.VPGATopLevelObjects.Global.EnterLicenseDemoMode();
						Teltazo.AvaloniaUI.UIComponentRevEng.RefreshLicenseVisibility();
						if (desktop.MainWindow is WpfUIRibbonWindowArtToPart mainWindow)
						{
							mainWindow.ApplicationName = "Power Surfacing Studio (Demo - license unavailable)";
						}
					});
				// The object returned by Install is disposed on exit.
				desktop.Exit += (_, _) => licensing.Dispose();
				// With enforcement on and no startup license, the app shuts down before any main
				// window is created. The shutdown is posted: it must run inside the main loop, which
				// has not started yet.
				if (ApplicationLicensePolicy.EnforcementEnabled &&
					!Teltazo.LicenseInterfaceCryptolens.UI.AvaloniaLicenseDialogs.EnsureStartupLicense())
				{
					Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown());
					// The base call still runs on the early-return path.
					base.OnFrameworkInitializationCompleted();
					return;
				}

				var mainWindow = new WpfUIRibbonWindowArtToPart();
				// The window is assigned before lifecycle setup and diagnostics, so the getter
				// passed to Install returns it from then on.
				desktop.MainWindow = mainWindow;
				AvaloniaUI.ApplicationLifecycle.Initialize(mainWindow);
				ViewportDiagnostics.Start(mainWindow);
			}

			base.OnFrameworkInitializationCompleted();
		}
	}
}
