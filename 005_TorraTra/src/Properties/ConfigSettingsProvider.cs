/*
 * Custom settings provider that keeps every setting as a key in the appSettings section of the
 * executable's configuration file. The file is opened once in the constructor. Reads and writes
 * use that same in-memory Configuration, and each SetPropertyValues call saves it to disk.
 */
using System.Configuration;

namespace TorraTra.Properties
{
    /// <summary>
    /// Guarda la configuración en App.config y no en user.config
    /// </summary>
    public class ConfigSettingsProvider : SettingsProvider
    {
        private Configuration config;

        public override string ApplicationName
        {
            get { return System.AppDomain.CurrentDomain.FriendlyName; }
            // The setter ignores assignments, so the name always comes from the running
            // application domain.
            set { }
        }

        public ConfigSettingsProvider()
        {
            string filename = System.Reflection.Assembly.GetExecutingAssembly().Location;
            config = ConfigurationManager.OpenExeConfiguration(filename);
        }

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection col)
        {
            // Passes ApplicationName instead of the supplied name, so the provider registers under
            // the application domain name.
            base.Initialize(this.ApplicationName, col);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection props)
        {
            SettingsPropertyValueCollection spvc = new SettingsPropertyValueCollection();

            foreach (SettingsProperty prop in props)
            {
                SettingsPropertyValue value = new SettingsPropertyValue(prop);
                // Looks up the exact property name. A missing key falls back to the property's
                // declared default, which is then deserialized like a stored string.
                KeyValueConfigurationElement cValue = config.AppSettings.Settings[prop.Name];
                if (cValue != null)
                {
                    value.SerializedValue = cValue.Value;
                }
                else
                { 
                    value.SerializedValue = prop.DefaultValue;
                }

                spvc.Add(value);
            }
            return spvc;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection values)
        {
            foreach (SettingsPropertyValue value in values)
            {
                if (config.AppSettings.Settings[value.Name] == null)
                {
                    // A null serialized value is written as an empty string, for both new and
                    // existing keys.
                    config.AppSettings.Settings.Add(value.Name, value.SerializedValue?.ToString() ?? "");
                }
                else
                {
                    config.AppSettings.Settings[value.Name].Value = value.SerializedValue?.ToString() ?? "";
                }
            }
            // Modified mode writes only the changed settings back to the file.
            config.Save(ConfigurationSaveMode.Modified);
        }
    }
}
