using GrandeurLink.Windows.UI;

namespace GrandeurLink.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The "Local\" prefix scopes the mutex to this user session, so other sessions can run
        // their own copy; disposal at exit releases ownership.
        using var mutex = new Mutex(true, @"Local\GrandeurLink.Windows.Host", out var createdNew);
        // Mono's named mutexes are seen by their own process alone; there, a lock on a per-user file
        // tells of a copy already running.
        using var monoLock = Type.GetType("Mono.Runtime") is null ? null
            : new FileStream(Path.Combine(Path.GetTempPath(), $"GrandeurLink.{Environment.UserName}.lock"), FileMode.OpenOrCreate);
        try { monoLock?.Lock(0, 1); }
        catch (IOException) { createdNew = false; }
        if (!createdNew)
        {
            MessageBox.Show(
                "Grandeur Link is already running. Open it from the system tray.",
                "Grandeur Link",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        // The "--background" switch matches case-insensitively and starts the main window hidden.
        Application.Run(new MainForm(startHidden: args.Contains("--background", StringComparer.OrdinalIgnoreCase)));
    }
}
