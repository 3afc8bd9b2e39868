/*
 * The window's settings: the Mobile Worker web app's login page, the client's folder under the user's
 * application data, and the saved window position (user scope, kept by Save()).
 */
using System.Configuration;

namespace MobileWorkerUniIntegration.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance so that access from several threads is
        /// serialized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Application-scoped settings have only getters; their values come from the application's
        /// config file or the default given here.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://mwwebapp.example/Account/Login")]
        public string MobileWorkerWebUrlLogin
        {
            get { return (string)this["MobileWorkerWebUrlLogin"]; }
        }

        /// <summary>
        /// LocalSettingsManage.SettingsFile joins this folder name to the user's ApplicationData
        /// folder.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("MobileWorkerClient")]
        public string MobileWorkerClientAppDirInUserDataFolder
        {
            get { return (string)this["MobileWorkerClientAppDirInUserDataFolder"]; }
        }

        /// <summary>
        /// All four window values read as 0 until a value has been saved for the user.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int WindowTop
        {
            // The indexer returns object; the value is unboxed to the int type the property
            // declares.
            get { return (int)this["WindowTop"]; }
            set { this["WindowTop"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int WindowLeft
        {
            get { return (int)this["WindowLeft"]; }
            set { this["WindowLeft"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int WindowHeight
        {
            get { return (int)this["WindowHeight"]; }
            set { this["WindowHeight"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int WindowWidth
        {
            get { return (int)this["WindowWidth"]; }
            set { this["WindowWidth"] = value; }
        }
    }
}
