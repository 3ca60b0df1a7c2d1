/// <summary>
/// Applies Windows Forms startup settings, and must run before the first window exists or
/// SetCompatibleTextRenderingDefault throws.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
