using System;
using Avalonia;
using Teltazo.Cyborg3D;
using Teltazo.Cyborg3D.Animation;
using Teltazo.PelsaVia;

/// <summary>
/// The program's entry point: the worker arguments run their headless job and return its exit code;
/// anything else starts the desktop application.
/// </summary>
internal static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		if (args.Length > 0)
		{
			switch (args[0])
			{
				case DiagnosticReplayWorker.Argument:
				case DiagnosticReplayWorker.ModelRegressionArgument:
				case DiagnosticReplayWorker.CompareModelsArgument:
					return DiagnosticReplayWorker.Run(args);
				case ViewportPreviewWorker.Argument:
					return args.Length == 2 ? ViewportPreviewWorker.Run(args[1]) : 2;
				case CreateFromScriptJob.Argument:
					try
					{
						CreateFromScriptJob.ConfigureStartup(args);
					}
					catch (Exception exception)
					{
						Console.Error.WriteLine(exception.Message);
						return 2;
					}
					break;
			}
		}

		return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
	}

	/// <summary>
	/// The application's builder, also used by the workers that set Avalonia up without starting it.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp()
	{
		return AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.WithInterFont()
			.LogToTrace();
	}
}
