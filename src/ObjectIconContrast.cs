using UnityEngine;
using UnityEngine.UI;

namespace MapTracker
{
    // Contrast belongs to the UI interpretation of an icon, not to its model.
    // Object icons therefore wrap the original graphic rather than patching
    // CustomCreatureIcons.
    internal sealed class ObjectIconContrast
    {
        private Graphic target;
        private CreatureContour contour;

        internal void Apply(Graphic graphic, bool enabled, int thickness)
        {
            // Dungeon symbols get no contour.
            enabled = enabled && !(graphic is DungeonGraphic);
            // Switching to another graphic only disables the previous contour. The component stays
            // on that object.
            if (target != graphic)
            {
                if (contour != null) contour.enabled = false;
                target = graphic;
                contour = null;
            }
            if (target == null) return;

            // The original image remains untouched; the contour is only
            // created on demand and retained per icon.
            if (contour == null)
            {
                // No component is added while the contour is off.
                if (!enabled) return;
                // An existing contour component on the object is reused rather than duplicated.
                contour = target.gameObject.GetComponent<CreatureContour>() ?? target.gameObject.AddComponent<CreatureContour>();
            }
            if (contour.enabled != enabled) contour.enabled = enabled;
            // Thickness is written on every call, even when the contour is disabled.
            contour.Thickness = thickness;
        }
    }
}
