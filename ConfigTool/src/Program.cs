/*
 * Starts the settings window on a single-threaded apartment, as Windows Forms requires.
 */
namespace BelmeRen.Agent.ConfigTool;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new MainForm());
    }
}
