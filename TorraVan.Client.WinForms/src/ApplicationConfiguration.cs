namespace TorraVan.Client.WinForms;

/// <summary>
/// net48 stand-in for the WinForms SDK generated bootstrap.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
