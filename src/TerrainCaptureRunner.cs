/*
 * Waits until the world, the zone system and the terrain layout exist, then reads Valheim's base
 * terrain heights zone by zone over a square around the origin. It writes them, after a header, to
 * the path given by the MUCKHEIM_TERRAIN_CAPTURE environment variable. Start steps the Capture
 * iterator as a coroutine and logs any exception, which ends the capture. Output goes to a
 * temporary sibling file, and that file replaces the target only after every zone has been
 * written.
 */
using BepInEx.Logging;
using System;
using System.Collections;
using System.IO;

namespace Muckheim
{
    internal sealed class TerrainCaptureRunner : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// MoveNext runs inside its own try/catch because C# forbids yield return inside a try
        /// block that has a catch clause. An exception is logged and ends the coroutine instead of
        /// reaching Unity. The outer finally disposes the iterator, which runs Capture's pending
        /// finally block.
        /// </summary>
        private IEnumerator Start()
        {
            var capture = Capture();
            try
            {
                while (true)
                {
                    bool moved;
                    try { moved = capture.MoveNext(); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError("Terrain capture failed: " + e);
                        moved = false;
                    }
                    if (!moved) yield break;
                    yield return capture.Current;
                }
            }
            finally
            {
                (capture as IDisposable)?.Dispose();
            }
        }

        private IEnumerator Capture()
        {
            var path = Environment.GetEnvironmentVariable("MUCKHEIM_TERRAIN_CAPTURE");
            // Polls once per frame until every dependency exists, because the layout radius and
            // layout version read below come from TerrainPatcher.
            while (TerrainPatcher.Layout == null || WorldGenerator.instance == null ||
                   ZoneSystem.instance == null || ZoneSystem.instance.m_zonePrefab == null) yield return null;

            var generator = WorldGenerator.instance;
            var zoneSystem = ZoneSystem.instance;
            var prefab = zoneSystem.m_zonePrefab.GetComponentInChildren<Heightmap>();
            // Heights are read per zone, so the prefab's width times its scale must equal the zone
            // size, and that size must be 64. Any other layout throws before a file is created.
            if (prefab == null || prefab.m_width <= 0 || prefab.m_scale <= 0 ||
                Math.Abs(prefab.m_width * prefab.m_scale - zoneSystem.m_zoneSize) > 0.01f ||
                Math.Abs(zoneSystem.m_zoneSize - 64f) > 0.01f)
                throw new InvalidOperationException("The zone prefab has unsupported heightmap dimensions.");

            var terrainBytes = ServerConfig.TerrainBytes ?? throw new InvalidOperationException("Terrain settings are not loaded.");
            string terrainHash;
            using (var stream = new MemoryStream(terrainBytes)) terrainHash = TerrainCapture.HashSettings(stream);
            var layoutRadius = TerrainPatcher.LayoutRadius;
            // Covers 1.8 layout radii plus half a zone, rounded up. For example, radius 1000 gives
            // ceil(1800 / 64 + 0.5) = 29, so zones run from -29 to 29, which is 59 per axis.
            var extent = (int)Math.Ceiling(layoutRadius * 1.8 / zoneSystem.m_zoneSize + 0.5);
            var capture = new TerrainCapture
            {
                Seed = generator.GetSeed(),
                Radius = layoutRadius,
                WorldVersion = TerrainPatcher.LayoutVersion,
                SettingsHash = terrainHash,
                MinZone = -extent,
                MaxZone = extent,
                ZoneSize = zoneSystem.m_zoneSize,
                Width = prefab.m_width,
                Scale = prefab.m_scale
            };
            var temporary = path + ".tmp";
            Plugin.Log.LogInfo("Capturing Valheim terrain to " + path + " for seed " + capture.Seed + ".");
            try
            {
                using (var writer = new BinaryWriter(File.Create(temporary)))
                {
                    capture.WriteHeader(writer);
                    for (var zy = capture.MinZone; zy <= capture.MaxZone; zy++)
                    {
                        for (var zx = capture.MinZone; zx <= capture.MaxZone; zx++)
                        {
                            // The generator and zone system are checked again before every zone
                            // and after every wait, so a world reload aborts the capture instead
                            // of mixing two worlds in one file.
                            if (!ReferenceEquals(WorldGenerator.instance, generator) || ZoneSystem.instance != zoneSystem)
                                throw new InvalidOperationException("World changed during terrain capture.");
                            var center = new UnityEngine.Vector3(zx * capture.ZoneSize, 0f, zy * capture.ZoneSize);
                            var builder = HeightmapBuilder.instance ?? throw new InvalidOperationException("Heightmap builder is unavailable.");
                            while (!builder.IsTerrainReady(center, capture.Width, capture.Scale, false, generator))
                            {
                                yield return null;
                                if (!ReferenceEquals(WorldGenerator.instance, generator) || ZoneSystem.instance != zoneSystem)
                                    throw new InvalidOperationException("World changed during terrain capture.");
                            }
                            var data = builder.RequestTerrainSync(center, capture.Width, capture.Scale, false, generator);
                            // Each tile must hold (Width + 1)² heights, including the edge
                            // vertices, so every zone record in the file has the same fixed size.
                            if (data.m_baseHeights == null || data.m_baseHeights.Count != (capture.Width + 1) * (capture.Width + 1))
                                throw new InvalidDataException("Valheim returned a terrain tile with an unexpected height count.");
                            foreach (var height in data.m_baseHeights) writer.Write(height);
                            yield return null;
                        }
                        Plugin.Log.LogInfo("Terrain capture row " + (zy - capture.MinZone + 1) + "/" + (capture.MaxZone - capture.MinZone + 1));
                    }
                }
                // File.Replace needs an existing destination, so the first capture moves the file
                // instead.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
                Plugin.Log.LogInfo("Terrain capture complete: " + path);
            }
            finally
            {
                // The temporary file is still present here only after a failure or an early
                // disposal, because the success path has already moved it.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
