/// <summary>
/// The net48 form of what the Windows Forms generator makes for ApplicationConfiguration.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
