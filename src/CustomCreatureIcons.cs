using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MapTracker;

/// <summary>
/// The mod's own pictures, shipped as embedded PNG resources named
/// "MapTracker.&lt;folder&gt;.&lt;name&gt;.png". Lookups are cached, misses included.
/// </summary>
internal static class CustomCreatureIcons {
	private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

	/// <summary>The mod's own picture for a creature prefab, or null.</summary>
	internal static Sprite For(string prefab) => string.IsNullOrEmpty(prefab) ? null : Load(prefab, "ObjectIcons");

	internal static Sprite Load(string name, string folder) {
		string resource = "MapTracker." + folder + "." + name + ".png";
		if (sprites.TryGetValue(resource, out Sprite cached)) return cached;
		Sprite sprite = null;
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
			if (stream != null) {
				byte[] bytes = new byte[stream.Length];
				stream.Read(bytes, 0, bytes.Length);
				Texture2D texture = new Texture2D(2, 2) { name = name };
				// The texture takes the image's own size; unreadable data gives no sprite.
				if (texture.LoadImage(bytes)) {
					sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
					sprite.name = name;
				}
				else Object.Destroy(texture);
			}
		}
		return sprites[resource] = sprite;
	}

	/// <summary>Destroys every sprite and texture made here; later lookups load again.</summary>
	internal static void Dispose() {
		foreach (Sprite sprite in sprites.Values) {
			if (!sprite) continue;
			Object.Destroy(sprite.texture);
			Object.Destroy(sprite);
		}
		sprites.Clear();
	}
}
