namespace GrandeurLink.Windows;

/// <summary>What the SDK generates for a .NET 6+ Windows Forms program, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
