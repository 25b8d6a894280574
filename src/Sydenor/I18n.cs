/*
 * Per-language translation bundles are held in one application-wide I18nManager, built for the
 * English-only language list, with static shortcuts for each bundle and for looking up keys in the
 * "Translations" bundle.
 */
using Sydenor.Translation;

namespace Sydenor
{
    public sealed class I18n : I18nManager
    {
        /// <summary>
        /// Instance must be declared above the bundle properties, because static initializers run
        /// in textual order and each bundle is created by calling Instance.Add.
        /// </summary>
        public static readonly I18n Instance = new I18n(I18nLanguages.ApplicationLanguages);

        private static I18nBundle Translations { get; } = Instance.Add("Translations");
        public static I18nBundle General { get; } = Instance.Add("General");
        
        public static I18nBundle Other { get; } = Instance.Add("Other");

        public static I18nBundle Ugc { get; } = Instance.Add("Ugc");
        
        private I18n(params string[] langs) : base(langs)
        {
        }

        public static string Get(string key, params object[] args) => Translations.Get(key, args);
    }
    public static class I18nLanguages
    {
        public const string English = "en";
        public static readonly string[] ApplicationLanguages = { English };
    }
}
