using System.Configuration;

namespace AssetEditor.Properties
{
    /// <summary>
    /// The editor's user settings: Version is the Unreal Engine version chosen in the version menu,
    /// 0 while none has been chosen.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Version
        {
            get { return (int)this["Version"]; }
            set { this["Version"] = value; }
        }
    }
}
