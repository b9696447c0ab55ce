/*
 * Turns a stored decimal detection radius into an integer slider: 0 means line of sight, 1 to 300
 * are meters, and 301 means all loaded data. Distance gives 0 for both special positions, so
 * callers tell them apart by the selected value.
 */
using System;
using BepInEx.Configuration;

namespace MapTracker;

/// <summary>
/// The visible radius setting is the discovery radius. Earlier decimal values, including literal
/// infinity, become 1..300 m or the explicit all-loaded-data position.
/// </summary>
internal static class RadiusSetting
{
    internal const int Minimum = 0, LineOfSight = 0, Maximum = 300, Unlimited = 301;
    internal static float Distance(int selected) =>
        selected == Unlimited || selected == LineOfSight ? 0 : selected;

    /// <summary>
    /// NaN, infinity and values at or below 0 become Unlimited, as does 301 once already converted.
    /// Anything else is rounded half away from zero and clamped to 1..300, so 0.4 gives 1, 150.5
    /// gives 151 and 500 gives 300.
    /// </summary>
    internal static int Convert(float previous, bool alreadyConverted) =>
        float.IsNaN(previous) || float.IsInfinity(previous) || previous <= 0 || alreadyConverted && previous == Unlimited
            ? Unlimited : Math.Max(1, Math.Min(Maximum, (int)Math.Round(previous, MidpointRounding.AwayFromZero)));

    internal static ConfigEntry<int> Bind(ConfigFile config, Action<ConfigEntryBase> drawer)
    {
        // Saving is suspended during the migration and restored in finally, even if a bind throws.
        bool saveOnSet = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            var revision = config.Bind("Internal", "Radius slider revision", 0,
                new ConfigDescription("Integer radius slider conversion revision.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            var obsolete = ConfigSections.Bind<float>(config, "General", "Detection", "Detection radius", 0f,
                new ConfigDescription("Radius before integer conversion."));
            // At revision 2 a stored 0 means line of sight. On the first run, at revision 0, a
            // stored 0 converts to Unlimited.
            int selected = revision.Value >= 2 && obsolete.Value == 0 ? LineOfSight :
                Convert(obsolete.Value, revision.Value > 0);
            config.Remove(obsolete.Definition);
            var radius = config.Bind("Detection", "Detection radius",
                DefaultSettings.Value<int>("Detection", "Detection radius", Unlimited),
                new ConfigDescription("Leftmost position: discover objects in the camera view with unobstructed sight from the character and camera, including mist checks. Other positions are whole meters; rightmost infinity uses all client data. Remembered local discoveries remain visible when Keep discovered is enabled.", new AcceptableValueRange<int>(LineOfSight, Unlimited), new ConfigurationManagerAttributes { DispName = "Discovery radius (m)", CustomDrawer = drawer }));
            // The derived value is written on every bind, and the revision is then marked as 2.
            radius.Value = selected;
            revision.Value = 2;
            return radius;
        }
        finally
        {
            config.SaveOnConfigSet = saveOnSet;
        }
    }
}
