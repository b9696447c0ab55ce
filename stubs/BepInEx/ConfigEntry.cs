// Stand-in for BepInEx's ConfigEntryBase, ConfigEntry<T>, acceptable-value ranges and TOML value conversion (BepInEx not available here).
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly Type settingType;
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        internal abstract object BoxedValue { get; set; }

        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            file = configFile; Definition = definition; this.settingType = settingType;
            Description = configDescription ?? new ConfigDescription("");
            BoxedValue = defaultValue; // clamps, like BepInEx
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, settingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, settingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged() => file.OnSettingChanged();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) { }

        public T Value
        {
            get => value;
            set
            {
                value = ClampValue(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        /// <summary>
        /// Unlike BepInEx, which throws an ArgumentException when minValue is not lower than
        /// maxValue, this stub accepts any pair, including an inverted one.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }

        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    // Text form of config values: bool true/false, numbers in invariant culture, strings as-is, KeyboardShortcut.
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType) =>
            valueType == typeof(bool) ? ((bool)value ? "true" : "false")
            : value is KeyboardShortcut shortcut ? shortcut.Serialize() : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// Enum types fall through to Convert.ChangeType here, which throws for a string, so
        /// SetSerializedValue logs a warning and keeps the old value; BepInEx parses enum names
        /// instead.
        /// </summary>
        public static object ConvertToValue(string value, Type valueType) =>
            valueType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value) : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));
    }
}
