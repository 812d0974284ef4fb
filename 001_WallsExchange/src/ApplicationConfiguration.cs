/*
 * The start-up settings that newer .NET generates for a WinForms program, written out for net48.
 */
static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
