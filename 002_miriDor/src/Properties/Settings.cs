using System.ComponentModel;
using System.Configuration;

namespace miriDor.Properties
{
    internal sealed partial class Settings
    {
        /// <summary>
        /// Outlook gives the add-in's AppDomain its miriDor.dll.config. Mono's settings provider
        /// reads the application settings from the entry program's config instead, so the values
        /// of the domain's applicationSettings section are taken once the settings have loaded.
        /// </summary>
        public Settings()
        {
            this.SettingsLoaded += (sender, e) =>
            {
                var section = ConfigurationManager.GetSection("applicationSettings/miriDor.Properties.Settings") as ClientSettingsSection;
                if (section == null)
                    return;
                foreach (SettingElement element in section.Settings)
                {
                    SettingsProperty property = this.Properties[element.Name];
                    if (property != null)
                        this[element.Name] = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(element.Value.ValueXml.InnerText);
                }
            };
        }
    }
}
