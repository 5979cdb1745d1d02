/*
 * Holds the user preferences (reconnect to the last device, vibration and language) in
 * Application.Current.Properties. Each change is saved and then published through PropertyChanged
 * on the main thread. A change to Language also switches the resource culture, reloads the text
 * table and raises LanguageChanged. UserSet stays null until Init creates the single instance.
 */
using Miracle.Environment;
using Miracle.Resx;
using Miracle.Utils;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Miracle.ViewModels
{
    public class UserSetting : INotifyPropertyChanged
    {
        public static UserSetting UserSet { get; private set; }
        private UserSetting()
        {
            InitLanguage();
        }

        public static void Init()
        {
            UserSet = new UserSetting();
        }

        public bool ConnectLastDevice
        {
            // A missing key reads as true, so this flag and IsVibrate default to on.
            get => !Application.Current.Properties.ContainsKey(GetKey(nameof(ConnectLastDevice))) || (bool)Application.Current.Properties[GetKey(nameof(ConnectLastDevice))];
            set => SetDictionaryItem(value);
        }

        public bool IsVibrate
        {
            get => !Application.Current.Properties.ContainsKey(GetKey(nameof(IsVibrate))) || (bool)Application.Current.Properties[GetKey(nameof(IsVibrate))];
            set => SetDictionaryItem(value);
        }

        public string Language
        {
            // Returns null when the key is absent or when the stored value is not a string.
            get => Application.Current.Properties.ContainsKey(GetKey(nameof(Language))) ? Application.Current.Properties[GetKey(nameof(Language))] as string : null;
            set => SetDictionaryItem(value);
        }

        /// <summary>
        /// A key is the static property name plus the member name, for example "UserSet.Language".
        /// </summary>
        private static string GetKey(string propertyName) => string.Format($"{nameof(UserSet)}.{propertyName}");

        private void InitLanguage()
        {
            // The default is stored through the setter, so it is saved to the properties.
            if (Language == null)
                Language = Environment.Language.Default;

            PropertyChanged += UserSet_LanguagePropertyChanged;

            // The language is applied directly, so the culture is set even when Language was
            // already stored and no change event fires.
            ChangeLanguage();
        }

        public event EventHandler LanguageChanged;
        private void UserSet_LanguagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Language))
                ChangeLanguage();
        }

        private void ChangeLanguage()
        {
            MainThreadInvoker.Invoker.Invoke(async () =>
            {
                // A missing or unsupported language falls back to English.
                AppResources.Culture = new CultureInfo(Environment.Language.IsSupported(Language) ? Language : Environment.Language.English);
                await Task.Delay(10);
                TextResource.Text.Load();
                LanguageChanged?.Invoke(this, EventArgs.Empty);
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            MainThreadInvoker.Invoker.Invoke(() =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            });
        }

        /// <summary>
        /// The setter returns before saving finishes. PropertyChanged, and for Language the culture
        /// switch, follow only after SavePropertiesAsync completes.
        /// </summary>
        protected async void SetDictionaryItem<T>(T value, [CallerMemberName] string propertyName = "")
        {
            Application.Current.Properties[GetKey(propertyName)] = value;
            await Application.Current.SavePropertiesAsync();
            OnPropertyChanged(propertyName);
        }
    }
}
