// Stand-in for UnityEngine's asset types (Texture2D, Sprite, Material, Shader, Font, TextAsset, ScriptableObject, Resources, SpriteAtlas).
// Host API: SpriteAtlas.Add(Sprite) fills an atlas; Resources.FindObjectsOfTypeAll<T>() lists every live object of type T.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width { get => m_width; set => m_width = value; }
        public int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { m_width = width; m_height = height; format = textureFormat; }
        public TextureFormat format { get; }
        internal byte[] m_encoded;
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public static Texture2D whiteTexture => new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public static class ImageConversion
    {
        static readonly byte[] s_png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        static int BE(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        // Reads the PNG size from the IHDR chunk; other formats are rejected.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(s_png) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            tex.m_width = BE(data, 16); tex.m_height = BE(data, 20); tex.m_encoded = data;
            return true;
        }
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.m_encoded;
    }

    public sealed class Sprite : Object
    {
        Vector2 m_pivot01;
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot => Vector2.Scale(m_pivot01, rect.size);
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(Vector3.zero, (Vector3)(rect.size / pixelsPerUnit));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, 0, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, int meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, m_pivot01 = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; name = source.name; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        public byte[] bytes => Encoding.UTF8.GetBytes(text);
        public override string ToString() => text;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOrdered.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveOrdered.Where(type.IsInstanceOfType).ToArray();
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        readonly List<Sprite> m_sprites = new List<Sprite>();
        public int spriteCount => m_sprites.Count;
        public void Add(Sprite sprite) => m_sprites.Add(sprite);
        public Sprite GetSprite(string name) => m_sprites.FirstOrDefault(s => s && s.name == name);
        public int GetSprites(Sprite[] sprites) { int n = Math.Min(sprites.Length, m_sprites.Count); for (int i = 0; i < n; i++) sprites[i] = m_sprites[i]; return n; }
    }
}
