/*
 * Per-user settings read and written by name through the base class indexer, each falling back to
 * its declared default until a value is stored.
 */
using System.Configuration;

namespace QuaviNo.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, wrapped by Synchronized so calls from different threads are
        /// serialized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool remember
        {
            get { return (bool)this["remember"]; }
            set { this["remember"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string email
        {
            get { return (string)this["email"]; }
            set { this["email"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string password
        {
            get { return (string)this["password"]; }
            set { this["password"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string device_name
        {
            get { return (string)this["device_name"]; }
            set { this["device_name"] = value; }
        }
    }
}
