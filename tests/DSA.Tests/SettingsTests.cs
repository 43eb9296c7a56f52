/*
 * Exercises DSACore's SettingsController, AutoCheckScanController, LocalizationController and
 * InstallFlowController in process. The settings are static, so a value written in one step is
 * what the next step reads. StandIns.Use in the constructor sets up logging only once, however
 * many test instances xUnit creates.
 */
using System;
using System.Globalization;
using DSACore;
using Xunit;

namespace DSA.Tests
{
    /// <summary>
    /// Settings, scan scheduling, languages and the install state that DSACore derives.
    /// </summary>
    public class SettingsTests
    {
        public SettingsTests()
        {
            StandIns.Use();
        }

        [Fact]
        public void NextScanIsTheLastScanPlusTheFrequency()
        {
            var lastScan = new DateTime(2026, 1, 31, 10, 0, 0, DateTimeKind.Utc);
            SettingsController.AutoCheckScanLastScan = lastScan;
            Assert.Equal(lastScan, SettingsController.AutoCheckScanLastScan);
            // The next scan is the last scan plus one day for Daily and plus seven days for
            // Weekly.
            Assert.Equal(lastScan.AddDays(1), AutoCheckScanController.CalculateNextScanTime(AutoCheckScanFrequency.Daily));
            Assert.Equal(lastScan.AddDays(7), AutoCheckScanController.CalculateNextScanTime(AutoCheckScanFrequency.Weekly));
            // Monthly adds a calendar month, which from the 31st clamps to the last day of a
            // shorter month. DateTime equality ignores Kind, so the expected value with
            // unspecified kind still matches.
            Assert.Equal(new DateTime(2026, 2, 28, 10, 0, 0), AutoCheckScanController.CalculateNextScanTime(AutoCheckScanFrequency.Monthly));
            // Never yields DateTime.MaxValue, a time the schedule never reaches.
            Assert.Equal(DateTime.MaxValue, AutoCheckScanController.CalculateNextScanTime(AutoCheckScanFrequency.Never));

            SettingsController.NumberUpdatesAvailable = 4;
            SettingsController.AutoCheckScanUserInitiated = false;
            // GetAutoDetectDetails reports the stored count and flag, with the last scan given as
            // ticks.
            var details = AutoCheckScanController.GetAutoDetectDetails();
            Assert.Equal(4, details.AvailableUpdates);
            Assert.Equal(lastScan.Ticks, details.Ticks);
            Assert.False(details.UserInitiatedScan);

            // A service that never scanned scans at once
            SettingsController.AutoCheckScanLastScan = DateTime.MinValue;
            // With MinValue as the last scan, the computed time is already in the past, so the
            // next poll scans.
            Assert.True(AutoCheckScanController.CalculateNextScanTime(AutoCheckScanFrequency.Monthly) < DateTime.UtcNow);
        }

        [Fact]
        public void LanguagesAndCultures()
        {
            var localization = new LocalizationController();
            Assert.Equal(UserLanguage.En, localization.GetUserLanguageFromUriPath("en", "us"));
            Assert.Equal(UserLanguage.PtBr, localization.GetUserLanguageFromUriPath("pt", "br"));
            Assert.Equal(UserLanguage.ZhTw, localization.GetUserLanguageFromUriPath("zh", "tw"));
            // A language paired with a country it has no variant for falls back to the bare
            // language; an unknown pair falls back to English.
            Assert.Equal(UserLanguage.Fr, localization.GetUserLanguageFromUriPath("fr", "ca"));
            Assert.Equal(UserLanguage.En, localization.GetUserLanguageFromUriPath("xx", "yy"));

            // An explicit setting overrides the system culture; SystemDefault maps de-AT to
            // German.
            Assert.Equal(UserLanguage.Ko, SettingsController.GetSupportedLanguage(LanguageSetting.Ko, "fr-FR"));
            Assert.Equal(UserLanguage.De, SettingsController.GetSupportedLanguage(LanguageSetting.SystemDefault, "de-AT"));
            Assert.Equal("zh-CN", SettingsController.GetSupportedLanguageString(UserLanguage.ZhCn));

            // A bare language code gets a region added.
            Assert.Equal("en-US", localization.CultureStringFromLanguage("en"));
            Assert.Equal("pt-BR", localization.CultureStringFromLanguage("pt-BR"));
            Assert.Equal("ja-JP", localization.CultureInfoFromUserLanguage(UserLanguage.Ja).Name);

            SettingsController.LanguageSetting = LanguageSetting.It;
            // For an explicit setting, Language returns the code without a region.
            Assert.Equal("it", SettingsController.Language);
            Assert.Equal(LanguageSetting.It, SettingsController.LanguageSetting);
            // Set back to SystemDefault so that later tests see it.
            SettingsController.LanguageSetting = LanguageSetting.SystemDefault;
            Assert.Equal(LanguageSetting.SystemDefault, SettingsController.LanguageSetting);
        }

        [Fact]
        public void InstallStateFromTheHelpersExitCode()
        {
            // The helper exits with the installer's process id, or -1 (255 on Linux, which keeps 8 bits)
            Assert.Equal(InstallationState.Failed, InstallFlowController.GetInstallationState(-1));
            Assert.Equal(InstallationState.Failed, InstallFlowController.GetInstallationState(255));
            // Other codes count as success, including small ones such as 234.
            Assert.Equal(InstallationState.Success, InstallFlowController.GetInstallationState(9962));
            Assert.Equal(InstallationState.Success, InstallFlowController.GetInstallationState(234));
        }
    }
}
