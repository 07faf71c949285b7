// Stand-in for the DevExpress suite: ApplicationThemeHelper of DevExpress.Xpf.Core.
namespace DevExpress.Xpf.Core
{
    /// <summary>
    /// Holds the name of the theme the application asked for; the stand-in has no themes to apply.
    /// </summary>
    public static class ApplicationThemeHelper
    {
        public static string ApplicationThemeName { get; set; }
    }
}
