// Stand-in for Bluegrams' PortableSettingsProvider (no registry serves it): keeps the settings in an
// XML file beside the executable, so they travel with the program.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Bluegrams.Application
{
    public class PortableSettingsProvider : SettingsProvider
    {
        /// <summary>
        /// The settings file's name, in the executable's folder.
        /// </summary>
        public static string SettingsFileName { get; set; } = "portable.config";

        public override string Name => nameof(PortableSettingsProvider);

        public override string ApplicationName { get; set; } = AppDomain.CurrentDomain.FriendlyName;

        private static string SettingsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);

        /// <summary>
        /// Makes this provider keep every property of the given settings, and reads them back from
        /// the file.
        /// </summary>
        public static void ApplyProvider(params ApplicationSettingsBase[] settingsList)
        {
            PortableSettingsProvider provider = new PortableSettingsProvider();
            foreach (ApplicationSettingsBase settings in settingsList)
            {
                settings.Providers.Add(provider);
                foreach (SettingsProperty property in settings.Properties)
                    property.Provider = provider;
                settings.Reload();
            }
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection properties)
        {
            XElement root = Load();
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in properties)
            {
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                XElement stored = Find(root, property.Name);
                // Without a stored text, the value comes from the property's default.
                if (stored != null)
                    value.SerializedValue = stored.Value;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection values)
        {
            XElement root = Load();
            foreach (SettingsPropertyValue value in values)
            {
                // A default, read or not, that was never set stays a default.
                if (value.UsingDefaultValue || !(value.SerializedValue is string text))
                    continue;
                XElement stored = Find(root, value.Name);
                if (stored == null)
                    root.Add(stored = new XElement("setting", new XAttribute("name", value.Name)));
                stored.Value = text;
            }
            root.Save(SettingsPath);
        }

        private static XElement Load() =>
            File.Exists(SettingsPath) ? XElement.Load(SettingsPath) : new XElement("settings");

        private static XElement Find(XElement root, string name) =>
            root.Elements("setting").FirstOrDefault(e => (string)e.Attribute("name") == name);
    }
}
