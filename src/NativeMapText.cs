using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MapTracker
{
    /// <summary>
    ///     Shared text creation for MapTracker's native map overlays: the vanilla map's font
    ///     contributes family and material, while each caller keeps its own size and layout.
    /// </summary>
    internal static class NativeMapText
    {
        /// <summary>Creates an inactive text object, takes its font and material from the vanilla map
        /// (or any loaded Averia font asset), then activates it.</summary>
        internal static TextMeshProUGUI Create(string name, Transform parent, Minimap map)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            // Created inactive so TextMeshPro is added and given its font before the object is
            // first enabled.
            obj.SetActive(false);
            // The parent's layer is copied so the text is culled like the rest of that canvas.
            obj.layer = parent.gameObject.layer;
            obj.transform.SetParent(parent, false);
            var text = obj.AddComponent<TextMeshProUGUI>();
            // Prefers the small biome label when it has a font. Otherwise it uses the large label,
            // then any loaded asset named "Averia", which may be null.
            var basis = map.m_biomeNameSmall?.font != null ? map.m_biomeNameSmall : map.m_biomeNameLarge;
            text.font = basis?.font ??
                UnityEngine.Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                    .FirstOrDefault(f => f.name.Contains("Averia"));
            // The material is copied only with the basis font, so a fallback font keeps its own
            // material.
            if (basis?.font != null) text.fontSharedMaterial = basis.fontSharedMaterial;
            obj.SetActive(true);
            return text;
        }
    }
}
