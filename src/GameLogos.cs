/*
 * Replaces specific logo sprites with PNG images embedded in the plugin assembly. Awake subscribes
 * to scene loads, and each load restarts a coroutine that calls SwapAll every 0.2 s for five
 * seconds of real time. SwapAll matches every UI Image and SpriteRenderer, inactive ones included,
 * against the Replacements table by sprite name. Decoded textures are cached in Textures and
 * failed resources are recorded in Failed, both static, so each PNG is read at most once and a
 * broken one is not read again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UI = UnityEngine.UI;

namespace Muckheim
{
    // Client-only cosmetic swap: known logo sprites of the game are
    // replaced with embedded PNGs whenever a scene loads.
    internal class GameLogos : MonoBehaviour
    {
        // Game sprite name -> replacement PNG (embedded resource).
        private static readonly Dictionary<string, string> Replacements =
            new Dictionary<string, string>
            {
                { "Valheim_DeepNorth_Logo", "Muckheim.Muckheim_Logo.png" },
                { "Logo2_menu_highres", "Muckheim.Muckheim_Logo_MenuAlt.png" },
            };

        /// <summary>
        /// Decoded textures keyed by resource name, shared by all instances and reused after later
        /// scene loads.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures =
            new Dictionary<string, Texture2D>();
        private static readonly HashSet<string> Failed = new HashSet<string>();

        private const float SearchSeconds = 5f;
        private const float SearchInterval = 0.2f;

        /// <summary>
        /// The running search coroutine; Search stops it before starting another, so only one burst
        /// runs at a time.
        /// </summary>
        private Coroutine _search;

        private void Awake()
        {
            // Without a graphics device nothing is drawn, so there is
            // nothing to swap.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                // Returning here also skips the sceneLoaded subscription; removing a handler that
                // was never added, as OnDestroy then does, has no effect.
                enabled = false;
                return;
            }

            SceneManager.sceneLoaded += OnSceneLoaded;
            Search();
        }

        private void OnDestroy()
        {
            // The handler is an instance method, so unsubscribing keeps the static event from
            // calling into a destroyed component.
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Search();
        }

        // Menus build their images a few frames into a scene, so each
        // (re)load starts a short polling burst.
        private void Search()
        {
            if (_search != null) StopCoroutine(_search);
            _search = StartCoroutine(SearchForAWhile());
        }

        private static IEnumerator SearchForAWhile()
        {
            // Real time keeps the burst at 5 s even when the game's time scale is changed or zero,
            // which gives about 25 passes 0.2 s apart.
            float stopAt = Time.realtimeSinceStartup + SearchSeconds;
            while (Time.realtimeSinceStartup < stopAt)
            {
                SwapAll();
                yield return new WaitForSecondsRealtime(SearchInterval);
            }
        }

        private static void SwapAll()
        {
            foreach (UI.Image image in UnityEngine.Object.FindObjectsByType<UI.Image>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Sprite replacement = Replacement(image.sprite, image.gameObject);
                // A swapped sprite takes the texture's name, which is not a key in Replacements,
                // so later passes leave it alone.
                if (replacement != null) image.sprite = replacement;
            }
            foreach (SpriteRenderer sr in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                Sprite replacement = Replacement(sr.sprite, sr.gameObject);
                if (replacement != null) sr.sprite = replacement;
            }
        }

        private static Sprite Replacement(Sprite original, GameObject owner)
        {
            if (original == null || !Replacements.TryGetValue(original.name, out string resource))
                return null;

            Texture2D texture = LoadTexture(resource);
            if (texture == null) return null;

            // Keep the sprite's on-screen size and pivot: Sprite.Create
            // defaults to a pixel density of 100, which would scale a
            // differently-sized replacement to the wrong size.
            Rect rect = original.rect;
            // Converts the pivot from pixels to the 0..1 fraction Sprite.Create expects; a pivot
            // at (256, 64) in a 512x128 rect becomes (0.5, 0.5).
            Vector2 pivot = new Vector2(original.pivot.x / rect.width,
                                         original.pivot.y / rect.height);
            // Scales the density by the width ratio so the new sprite keeps the old world width: a
            // 512-px sprite at 100 px/unit replaced by a 1024-px PNG gets 200 px/unit, still 5.12
            // units wide.
            float pixelsPerUnit = original.pixelsPerUnit * texture.width / rect.width;
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                                           pivot, pixelsPerUnit);
            sprite.name = texture.name;

            Plugin.Log.LogInfo($"Logo: '{original.name}' -> '{texture.name}' on {PathOf(owner.transform)}");
            return sprite;
        }

        private static string PathOf(Transform t)
        {
            string path = t.name;
            // Walks up to the root, building a slash-separated path such as Canvas/Menu/Logo for
            // the log line.
            for (t = t.parent; t != null; t = t.parent) path = $"{t.name}/{path}";
            return path;
        }

        private static Texture2D LoadTexture(string resource)
        {
            if (Textures.TryGetValue(resource, out Texture2D cached)) return cached;
            // A logo that failed to decode is not retried every 0.2 s.
            if (Failed.Contains(resource)) return null;

            using (Stream stream = typeof(GameLogos).Assembly.GetManifestResourceStream(resource))
            {
                // LoadImage replaces the 2x2 size with the PNG's own dimensions; the final true
                // requests mipmaps.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                byte[] bytes = null;
                if (stream != null)
                {
                    bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                }
                // A missing resource (null stream) and a failed decode take the same path: one
                // error is logged and the name is added to Failed.
                if (bytes == null || !LoadImage(texture, bytes))
                {
                    Plugin.Log.LogError($"Logo: could not load the embedded PNG '{resource}'; the game's logo stays.");
                    Failed.Add(resource);
                    return null;
                }
                // For example, Muckheim.Muckheim_Logo.png becomes Muckheim_Logo, which also
                // becomes the new sprite's name.
                texture.name = resource.Substring("Muckheim.".Length).Replace(".png", "");
                // Keeps the cached texture from being unloaded with its scene, because Textures
                // hands out the same object after later loads.
                DontDestroyOnLoad(texture);

                Textures[resource] = texture;
                return texture;
            }
        }

        // UnityEngine.ImageConversion is in an assembly the plugin does
        // not reference; call it through reflection to keep one DLL.
        private static bool LoadImage(Texture2D texture, byte[] bytes)
        {
            Type type = AccessTools.TypeByName("UnityEngine.ImageConversion");
            MethodInfo method = type == null ? null
                : AccessTools.Method(type, "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
            // A missing type or method counts as a failed decode, so the caller logs an error and
            // the game's logo stays.
            return method != null && (bool)method.Invoke(null, new object[] { texture, bytes });
        }
    }
}
