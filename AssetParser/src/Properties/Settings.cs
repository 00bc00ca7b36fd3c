using System.Configuration;

namespace AssetParser.Properties
{
    /// <summary>
    /// The library's user settings: AESString is the hex key that decrypts an encrypted pak index.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AESString
        {
            get { return (string)this["AESString"]; }
            set { this["AESString"] = value; }
        }
    }
}
