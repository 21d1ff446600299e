/*
 * Declares the program's user-scoped settings on top of ApplicationSettingsBase, each property
 * reading and writing its value through the base indexer under its own name. When nothing is
 * stored for a property, its value comes from its DefaultSettingValue text, converted to the
 * property's type.
 */
using System.Configuration;

namespace CLEAR.Properties
{
    /// <summary>
    /// The user's settings. App.OnStartup keeps them in CLEAR.config beside the executable.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance so that access to it from several threads
        /// is synchronized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The recognizer's command line; {FileName} stands for the quoted audio file.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string TranscribeCommand
        {
            // The indexer key must equal the property name, or ApplicationSettingsBase throws
            // SettingsPropertyNotFoundException; the same holds for every accessor below.
            get => (string)this["TranscribeCommand"];
            set => this["TranscribeCommand"] = value;
        }

        /// <summary>
        /// The summarizer's command line; {FileName} stands for the quoted transcript file.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SummaryCommand
        {
            get => (string)this["SummaryCommand"];
            set => this["SummaryCommand"] = value;
        }

        /// <summary>
        /// Unlike the other flags, this one starts on, because its default text "True" is parsed
        /// into a bool.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowTimestamps
        {
            get => (bool)this["ShowTimestamps"];
            set => this["ShowTimestamps"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseSummarization
        {
            get => (bool)this["UseSummarization"];
            set => this["UseSummarization"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool OutputAsWord
        {
            get => (bool)this["OutputAsWord"];
            set => this["OutputAsWord"] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseClipStart
        {
            get => (bool)this["UseClipStart"];
            set => this["UseClipStart"] = value;
        }

        /// <summary>
        /// Kept as plain text with an empty default; nothing here parses or checks it.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ClipStartValue
        {
            get => (string)this["ClipStartValue"];
            set => this["ClipStartValue"] = value;
        }
    }
}
