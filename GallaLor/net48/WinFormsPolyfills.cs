// .NET Framework 4.8 only: Application.SetHighDpiMode and HighDpiMode came with .NET Core 3.0;
// on net48 (and Mono) the DPI mode stays as the app manifest sets it.
namespace System.Windows.Forms
{
    internal enum HighDpiMode
    {
        SystemAware = 1
    }
}

namespace GallaLor
{
    internal static class WinFormsPolyfills
    {
        extension(System.Windows.Forms.Application)
        {
            // Always reports false, so callers can tell the requested mode was not applied.
            public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode highDpiMode) => false;
        }
    }
}
