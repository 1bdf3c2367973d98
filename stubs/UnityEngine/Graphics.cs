// Stand-in for Unity: textures, sprites, renderers, cameras and other components that only hold their settings here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20, BC7 = 25 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width { get => m_width; set => m_width = value; }
        public int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_pixels;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; internal set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width; m_height = height; format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        private static Texture2D s_white, s_black;
        public static Texture2D whiteTexture => s_white ?? (s_white = Solid("UnityWhite", Color.white));
        public static Texture2D blackTexture => s_black ?? (s_black = Solid("UnityBlack", Color.black));
        private static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            var px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            t.SetPixels(px);
            return t;
        }

        private Color[] Pixels => m_pixels != null && m_pixels.Length == m_width * m_height ? m_pixels : (m_pixels = new Color[Math.Max(0, m_width * m_height)]);
        public Color GetPixel(int x, int y) { Color[] p = Pixels; return p.Length == 0 ? Color.clear : p[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) Pixels[y * m_width + x] = color; }
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors) { m_pixels = (Color[])colors.Clone(); }
        public Color32[] GetPixels32() { Color[] p = Pixels; var r = new Color32[p.Length]; for (int i = 0; i < p.Length; i++) r[i] = p[i]; return r; }
        public void SetPixels32(Color32[] colors) { m_pixels = new Color[colors.Length]; for (int i = 0; i < colors.Length; i++) m_pixels[i] = colors[i]; }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int width, int height) { m_width = width; m_height = height; m_pixels = null; return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Reinitialize(width, height); }
        public bool Resize(int width, int height) => Reinitialize(width, height);
    }

    public static class ImageConversion
    {
        /// <summary>Reads the image's size from a PNG (IHDR) or JPEG (SOF) header and sizes the texture; pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            if (!TryReadSize(data, out int w, out int h)) return false;
            tex.Reinitialize(w, h);
            if (markNonReadable) tex.isReadable = false;
            return true;
        }
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static byte[] EncodeToPNG(Texture2D tex) => null;

        private static bool TryReadSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d.Length >= 24 && StartsWith(d, png) && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R')
            {
                w = BigEndian(d, 16); h = BigEndian(d, 20);
                return w > 0 && h > 0;
            }
            if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6]; w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
        private static bool StartsWith(byte[] d, byte[] prefix) { for (int i = 0; i < prefix.Length; i++) if (d[i] != prefix[i]) return false; return true; }
        private static int BigEndian(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>In pixels from the rect's bottom-left corner, as Unity reports it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
                                           new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.xMax > texture.width + 0.01f || rect.yMax > texture.height + 0.01f || rect.x < 0 || rect.y < 0)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit <= 0f ? 100f : pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
            };
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; name = source.name; foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value; }
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => m_props[name] = value;
        public int GetInt(string name) => m_props.TryGetValue(name, out object v) && v is int i ? i : 0;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetVector(string name, Vector4 value) => m_props[name] = value;
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => sharedMaterial != null ? new[] { sharedMaterial } : new Material[0]; set => sharedMaterial = value != null && value.Length > 0 ? value[0] : null; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class LineRenderer : Renderer { public int positionCount { get; set; } public void SetPosition(int index, Vector3 position) { } }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = Color.black;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public float aspect => (float)Screen.width / Screen.height;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        /// <summary>The enabled camera tagged "MainCamera", else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in EngineLoop.FindAll<Camera>(false, FindObjectsSortMode.None))
                {
                    if (!c.enabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }
        public static Camera current => main;
        public static Camera[] allCameras => EngineLoop.FindAll<Camera>(false, FindObjectsSortMode.None).FindAll(c => c.enabled).ToArray();

        /// <summary>Perspective projection to pixels; z is the distance along the view axis.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = 0.5f * Screen.height / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Math.Abs(local.z) < 1E-6f) return new Vector3(Screen.width / 2f, Screen.height / 2f, local.z);
            return new Vector3(Screen.width / 2f + local.x / local.z * f, Screen.height / 2f + local.y / local.z * f, local.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 position) { Vector3 s = WorldToScreenPoint(position); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float f = 0.5f * Screen.height / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((position.x - Screen.width / 2f) / f * position.z, (position.y - Screen.height / 2f) / f * position.z, position.z);
            return transform.position + transform.rotation * local;
        }
        public Ray ScreenPointToRay(Vector3 position) => new Ray(transform.position, ScreenToWorldPoint(new Vector3(position.x, position.y, 1f)) - transform.position);
        public Ray ViewportPointToRay(Vector3 position) => ScreenPointToRay(new Vector3(position.x * Screen.width, position.y * Screen.height, 0f));
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class AudioClip : Object { public float length { get; set; } }
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
    public sealed class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }

    public class RuntimeAnimatorController : Object { }
    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_params = new Dictionary<string, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public void SetTrigger(string name) => m_params[name] = true;
        public void ResetTrigger(string name) => m_params.Remove(name);
        public void SetBool(string name, bool value) => m_params[name] = value;
        public bool GetBool(string name) => m_params.TryGetValue(name, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[name] = value;
        public float GetFloat(string name) => m_params.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_params[name] = value;
        public int GetInteger(string name) => m_params.TryGetValue(name, out object v) && v is int i ? i : 0;
        public static int StringToHash(string name) => name.GetHashCode();
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Clear() { }
        public void Emit(int count) { }
    }

    public sealed class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
    }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        internal float m_alpha = 1f;
        public void SetAlpha(float alpha) => m_alpha = alpha;
        public float GetAlpha() => m_alpha;
        public Color GetColor() => new Color(1f, 1f, 1f, m_alpha);
        public void SetColor(Color color) => m_alpha = color.a;
        public bool cull { get; set; }
    }
}
