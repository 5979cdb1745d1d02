/*
 * Holds the languages the app offers as a table from display name to code, plus an observable list
 * of display names for binding. IsSupported checks a code against a list of codes copied from the
 * table at type initialization. AddLanguages extends the table and the display list but not that
 * copy. So IsSupported only knows the three built-in codes. Default asks the platform culture
 * service for its language and falls back to English.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Miracle.Services;
using Xamarin.Forms;

namespace Miracle.Environment
{
    public static class Language
    {
        public static bool IsSupported(string langCode) => AppSupportLanguageCodes?.Contains(langCode) ?? false;

        /// <summary>
        /// Copies the table's keys in the table's enumeration order.
        /// </summary>
        private static ObservableCollection<string> InitLangKeys()
        {
            ObservableCollection<string> list = new ObservableCollection<string>();

            foreach (KeyValuePair<string, string> pair in Table)
            {
                list.Add(pair.Key);
            }

            return list;
        }

        #region Public Fields

        public static readonly string English = "en";
        public static readonly string Korean = "ko";
        public static readonly string Japanese = "ja";

        #endregion

        #region Properities

        public static Dictionary<string, string> Table { get; } = new Dictionary<string, string>
        {
            ["English"] =  English,
            ["한국어"] =   Korean,
            ["日本語"] =   Japanese,
        };

        /// <summary>
        /// Static initializers run in textual order, so Table must stay above this line and
        /// LanguageKeys, or they would read null.
        /// </summary>
        private static readonly List<string> AppSupportLanguageCodes = Table.Values.ToList();
        public static ObservableCollection<string> LanguageKeys { get; set; } = InitLangKeys();

        public static string Default => GetSystemLanguage();

        #endregion


        #region Public Method

        /// <summary>
        /// Entries whose code or display name already exists are skipped, so an entry is never
        /// changed and no key is listed twice.
        /// </summary>
        public static void AddLanguages(Dictionary<string, string> languages)
        {
            foreach (var entry in languages)
            {
                if (!Table.ContainsKey(entry.Key) && !Table.ContainsValue(entry.Value))
                {
                    Table[entry.Key] = entry.Value;
                    LanguageKeys.Add(entry.Key);
                }
            }
        }

        #endregion


        #region Private Method

        private static string GetSystemLanguage()
        {
            var lang = DependencyService.Get<ICulture>()?.DefaultLanguage;

            // A null or unlisted code falls back to English; e.g. "fr" gives "en", "ja" gives
            // "ja".
            return !Table.ContainsValue(lang ?? String.Empty) ? English : lang;
        }

        #endregion
    }
}
