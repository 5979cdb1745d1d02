using Miracle.Services;

namespace ALBETO.MK.Droid.Services
{
    /// <summary>
    /// The phone's language, for Language.Default.
    /// </summary>
    public class CultureDroid : ICulture
    {
        public string DefaultLanguage => Java.Util.Locale.Default.Language;
    }
}
