// Stand-in for UnityEngine's asset types (Texture2D, Sprite, Material, Shader, TextAsset, ScriptableObject, Resources, SpriteAtlas).
// Resources.FindObjectsOfTypeAll<T>() lists every live object of type T.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class Texture2D : Object
    {
        internal int m_width, m_height;
        public Texture2D(int width, int height) { m_width = width; m_height = height; }
        public int width => m_width;
        public int height => m_height;
    }

    public static class ImageConversion
    {
        static readonly byte[] s_png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        static int BE(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
        // Reads the PNG size from the IHDR chunk; other formats are rejected.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(s_png) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            tex.m_width = BE(data, 16); tex.m_height = BE(data, 20);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => texture == null ? null : new Sprite { texture = texture };
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;
        public string text { get; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOrdered.OfType<T>().ToArray();
    }
}

namespace UnityEngine.U2D
{
    // Nothing here packs sprites into an atlas, so an atlas holds none.
    public class SpriteAtlas : Object
    {
        public Sprite GetSprite(string name) => null;
    }
}
