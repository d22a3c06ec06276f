using System;

namespace ZalteRio
{
    /// <summary>Whether the opening screen is shown. It watches for the program's first window
    /// through Windows' own window list, so it is shown on Windows only, and never under the test
    /// harness.</summary>
    public static class SplashLook
    {
        public static bool Enabled
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && !HarnessGuard.Active; }
        }
    }
}
