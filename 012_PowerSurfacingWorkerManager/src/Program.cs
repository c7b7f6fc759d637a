/*
 * Resolves the installation root as the parent of the executable's folder, then runs the setup
 * form when --install is passed (case-insensitive) or the main form otherwise, showing startup
 * errors in a message box.
 */
namespace PowerSurfacing.WorkerManager;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            if (args.Contains("--install", StringComparer.OrdinalIgnoreCase)) Application.Run(new SetupForm(root));
            else Application.Run(new MainForm(new(root)));
        }
        catch (Exception problem)
        {
            MessageBox.Show(problem.Message, "Power Surfacing Render Worker", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
