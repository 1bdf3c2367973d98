// Stand-in for Unity: textures, sprites, renderers, cameras and other components that only hold their settings here.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity textures, sprites, renderers, cameras and canvas groups as plain holders of
    /// settings; nothing here draws.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; format = textureFormat; }
        private static Texture2D s_white;
        public static Texture2D whiteTexture => s_white ?? (s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" });
    }

    /// <summary>
    /// LoadImage takes only PNG data and returns false for JPG, unlike Unity, which decodes both.
    /// </summary>
    public static class ImageConversion
    {
        // Reads the image's size from a PNG header (IHDR) and sizes the texture; pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0, (byte)'I', (byte)'H', (byte)'D', (byte)'R' };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < png.Length; i++) if (i < 8 || i >= 12) { if (data[i] != png[i]) return false; }
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) return false;
            tex.width = w; tex.height = h;
            return true;
        }
        private static int BigEndian(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's bottom-left corner, as Unity reports it.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        private Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.x + rect.width > texture.width + 0.01f || rect.y + rect.height > texture.height + 0.01f || rect.x < 0 || rect.y < 0)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit <= 0f ? 100f : pixelsPerUnit, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }
    }

    public sealed class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
    }

    /// <summary>
    /// main ignores tags, unlike Unity, which returns only an enabled camera tagged MainCamera.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        // The first enabled camera.
        public static Camera main => EngineLoop.FindAll<Camera>(false, FindObjectsSortMode.None).Find(c => c.enabled);
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
