// Stand-in for the ApplicationConfiguration class that the .NET 6+ Windows Forms SDK generates
// at build time; net48 has no generator, so Main's call is served by this file.
namespace PixelBoarderStandalone;

internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
