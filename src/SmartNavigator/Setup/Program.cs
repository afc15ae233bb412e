/*
 * Applies the shared UI settings, then runs the setup form until it closes.
 */
namespace SmartNavigator.Setup
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new frmSetup());
        }
    }
}
