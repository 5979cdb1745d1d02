/*
 * Keeps the app's settings as one string-keyed dictionary, reached through the single shared
 * Settings instance. Load must run before the indexer is used, because config stays null until
 * then. Load first looks for a settings file in the app data directory. If one exists, it reads
 * the file, deletes it and saves the contents into the application properties, so the file is only
 * read once. Otherwise it restores the dictionary from the bytes stored under ConfigKey, or starts
 * empty and returns false. Save serializes the whole dictionary back into those properties.
 */
using System.Collections.Generic;
using System.IO;
using ALBETO.MK.Utils;
using Xamarin.Forms;
using Serializer = ALBETO.MK.Utils.Serializer<System.Collections.Generic.Dictionary<string, object>>;

namespace Miracle.Environment
{
    public sealed class Configuration
    {
        #region KEY

        /// <summary>
        /// Key names that callers pass to the indexer; each one is stored as that exact string.
        /// </summary>
        public static string Device => "Device";

        public static string DeviceInfo => "DeviceInfo";

        public static string HiddenDevices => "HiddenDevices";

        public static string DeviceTags => "DeviceTags";

        #endregion

        #region Singleton 

        public static Configuration Settings { get; private set; } = new Configuration();

        #endregion


        #region Members

        /// <summary>
        /// Key of the application property that holds the serialized dictionary bytes.
        /// </summary>
        private static readonly string ConfigKey = "EnvConfig";
        private static readonly string FileName = "Settings.dat";

        private static readonly string DirectoryName = Xamarin.Essentials.FileSystem.AppDataDirectory;

        private Dictionary<string, object> config;

        #endregion


        #region Constructor

        private Configuration() { }

        /// <summary>
        /// The types of the values stored in the settings, which the serializer must know.
        /// </summary>
        static Configuration()
        {
            Serializer.KnownTypes = new[]
            {
                typeof(ALBETO.MK.Device.Bluetooth.BtDevice), typeof(ALBETO.MK.Device.DeviceInfo),
                typeof(Models.BtDevice), typeof(Models.DeviceInfo),
                typeof(List<ALBETO.MK.Device.IDevice>), typeof(Dictionary<string, object>),
            };
        }

        #endregion


        #region Public Methods

        public object this[string key]
        {
            // A missing key gives null instead of throwing.
            get => config.ContainsKey(key) ? config[key] : null;
            // Adds or replaces the entry in memory only; nothing is persisted until Save runs.
            set => config[key] = value;
        }

        public bool Load()
        {
            string filePath = Path.Combine(DirectoryName, FileName);

            if (File.Exists(filePath))
            {
                config = Serializer.DeserializeFromFile(filePath);

                // Deleting the file before saving means the next Load takes the properties branch.
                File.Delete(filePath);
                Save();

                return true;
            }

            if (Application.Current.Properties.ContainsKey(ConfigKey))
            {
                MemoryStream stream = new MemoryStream(Application.Current.Properties[ConfigKey] as byte[]);
                config = Serializer.DeserializeFromStream(stream);

                stream.Close();

                return true;
            }

            // Clearing first also empties any previous dictionary that another holder still
            // references.
            config?.Clear();
            config = new Dictionary<string, object>();

            return false;
        }

        /// <summary>
        /// Callers cannot await this method: it returns once the bytes are in the properties and
        /// SavePropertiesAsync has started.
        /// </summary>
        public async void Save()
        {
            using MemoryStream stream = new MemoryStream();

            Serializer.SerializeToStream(config, stream);

            byte[] bytes = stream.ToArray();
            Application.Current.Properties[ConfigKey] = bytes;

            await Application.Current.SavePropertiesAsync();
        }

        #endregion
    }
}
