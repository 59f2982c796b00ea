// Stand-in for the platform SDK's settings: the language of the session.
namespace Solvira.PatientManager
{
    public static class Settings
    {
        public enum Language
        {
            fr_FR,
            en_US,
            de_DE,
            es_ES,
            it_IT
        }

        public static class CommonSettings
        {
            // Set by Communication.Open from the session's "language".
            internal static Language language = Language.en_US;

            public static Language GetLanguage()
            {
                return language;
            }
        }
    }
}
