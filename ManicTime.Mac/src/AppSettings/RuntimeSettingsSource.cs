/*
 * In-memory global settings. The constructor replaces Settings with a list holding only
 * "_override" set to "forbid". Each Update republishes a new single global list.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTime.Mac.AppSettings
{
    public class RuntimeSettingsSource : MemorySettingsSource
    {
        public RuntimeSettingsSource(DynamicSettings settings) : base(settings)
        {
            Settings = new[] { new ScopedDynamicSettings(SettingsScope.Global, new DynamicSettings().Update("_override", "forbid")) };
        }

        public new DynamicSettings Update(string path, object value)
        {
            // The new settings are built from the current global entry, so earlier keys, including
            // "_override", are carried forward.
            var settings = Settings.GlobalSingle().Update(path, value);
            Settings = ScopedDynamicSettings.GlobalList(settings);
            return settings;
        }
    }
}
