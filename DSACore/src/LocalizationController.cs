using System.Globalization;

namespace DSACore
{
    /// <summary>
    /// Maps the languages of the REST API and of the settings to cultures.
    /// </summary>
    public class LocalizationController
    {
        /// <summary>
        /// Gets the language of a REST query's language and country values, English when none fits.
        /// </summary>
        public UserLanguage GetUserLanguageFromUriPath(string language, string country)
        {
            // "de" and "DE" give "de-DE".
            return SettingsController.GetSupportedLanguage(LanguageSetting.SystemDefault, $"{language}-{country}");
        }

        /// <summary>
        /// Gets the culture of a language.
        /// </summary>
        public CultureInfo CultureInfoFromUserLanguage(UserLanguage language)
        {
            // The language is mapped to its supported name before the culture is built.
            return new CultureInfo(CultureStringFromLanguage(SettingsController.GetSupportedLanguageString(language)));
        }

        /// <summary>
        /// Gets the specific culture name of a language name, for example en-US for en.
        /// </summary>
        public string CultureStringFromLanguage(string language)
        {
            // CreateSpecificCulture throws CultureNotFoundException for names it does not know.
            return CultureInfo.CreateSpecificCulture(language).Name;
        }
    }
}
