namespace DSACore
{
    /// <summary>

    /// This class contains settings and constants used within the solution

    /// </summary>
    public static class SettingsConstants
    {
        /// <summary>
        /// Ends with a slash, so joined paths should not begin with one.
        /// </summary>
        public const string IntelComponentsUrl = "https://downloadcenter.intel.com/";

        public const int SplashScreenDelay = 1; // fixed so that splash screen always shows up
    }
}
