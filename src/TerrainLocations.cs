/*
 * Adjusts the game's location generation to the generated layout, then makes sure mandatory
 * locations exist. Apply installs the hooks: a prefix rescales location and vegetation constraints
 * before generation, and a postfix wraps the time-sliced generator. The wrapper sets two static
 * flags that mark when generation is running, and those flags gate the terrain-delta hook and the
 * post-clear pass. The post-clear pass counts what ordinary generation placed, forces StartTemple
 * and the catalog minimums through TryPlace, and logs a report. The wrapper logs disabled
 * placements when generation finishes, and Preview repeats the minimum placement on the layout
 * alone for an offline map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Random = System.Random;

namespace Muckheim
{
    // Generate location target counts and placement geometry from the mod catalog,
    // place mod-owned mandatory variants, and report disabled placements.
    internal static class TerrainLocations
    {
        /// <summary>
        /// Reflection handles into ZoneSystem members that are not public: the placed-instance
        /// dictionary, the register call used to commit a forced placement, the terrain-delta query
        /// and the generated-zone check.
        /// </summary>
        private static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ZoneSystem), "m_locationInstances");
        private static readonly MethodInfo RegisterMethod = AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");
        private static readonly MethodInfo TerrainDeltaMethod = AccessTools.Method(typeof(ZoneSystem), "GetTerrainDelta");
        private static readonly MethodInfo IsZoneGeneratedMethod = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated");

        private static LocationCatalog _locationCatalog;
        /// <summary>
        /// True only while the wrapped generator is inside MoveNext, so the clear postfix acts only
        /// on calls made during a generation step.
        /// </summary>
        private static bool _insideLocationGeneration;
        /// <summary>
        /// True for the whole life of the wrapped generator, including between yields; it gates the
        /// border test in TerrainDeltaPostfix.
        /// </summary>
        private static bool _generatingLocations;
        private static float _density;
        private static double _maxBorderBlend;
        private static double _oceanLandThreshold;
        /// <summary>
        /// Copies the settings into statics that the hooks read; if this is never called, density
        /// is zero and every scaled quantity drops to the floor of 1.
        /// </summary>
        internal static void Bind(TerrainSettings settings)
        {
            _density = settings.LocationDensity;
            _maxBorderBlend = settings.LocationMaxBorderBlend;
            _oceanLandThreshold = settings.OceanLandThreshold;
        }
        internal static void BindCatalog(LocationCatalog catalog) { _locationCatalog = catalog; }
        internal static LocationCatalog Catalog { get { return _locationCatalog; } }

        /// <summary>
        /// Patches the parameterless GenerateLocationsTimeSliced overload, the clear of unplaced
        /// locations and WorldGenerator.GetTerrainDelta; each hook returns early or does nothing
        /// when no layout is present or its flag is off.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            MethodInfo generate = AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced", Type.EmptyTypes);
            harmony.Patch(generate, prefix: new HarmonyMethod(typeof(TerrainLocations), "GenerateLocationsPrefix"), postfix: new HarmonyMethod(typeof(TerrainLocations), "GenerateLocationsPostfix"));
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "ClearNonPlacedLocations"), postfix: new HarmonyMethod(typeof(TerrainLocations), "ClearNonPlacedLocationsPostfix"));
            harmony.Patch(AccessTools.Method(typeof(WorldGenerator), "GetTerrainDelta"), postfix: new HarmonyMethod(typeof(TerrainLocations), "TerrainDeltaPostfix"));
        }

        // True where no biome border lies within the radius; ocean and a
        // missing layout always pass.
        private static bool ClearOfBiomeBorder(float x, float z, float radius)
        {
            TerrainGenerator layout = TerrainPatcher.Layout;
            // Land below the ocean threshold counts as ocean, so ocean points skip the biome-core
            // test.
            return layout == null || layout.Lookup(x, z).Land < _oceanLandThreshold
                || layout.InsideBiomeCore(x, z, radius, _maxBorderBlend);
        }

        private static void TerrainDeltaPostfix(Vector3 center, float radius, ref float delta)
        {
            // During generation, a radius that reaches a biome border reports the largest float as
            // its delta, which fails any finite maximum-delta limit.
            if (_generatingLocations && !ClearOfBiomeBorder(center.x, center.z, radius)) delta = float.MaxValue;
        }

        private static void GenerateLocationsPrefix(ZoneSystem __instance)
        {
            if (TerrainPatcher.Layout == null) return;
            // Scale is the layout radius relative to 10000, so a 20000 radius gives 2.
            float distanceScale = TerrainPatcher.LayoutRadius / 10000f;
            float density = _density;

            List<ZoneSystem.ZoneLocation> locations = __instance.m_locations;
            for (int i = 0; i < locations.Count; i++)
            {
                // Each entry is replaced by its Clone before editing, so the changes land on the
                // copy stored back in the list.
                ZoneSystem.ZoneLocation loc = locations[i].Clone();
                locations[i] = loc;
                // Catalog-disabled prefabs are switched off and get no further changes.
                if (_locationCatalog != null && loc.m_prefab.IsValid && _locationCatalog.IsDisabled(loc.m_prefab.Name))
                { loc.m_enable = false; continue; }
                // Center-first locations keep all their distance constraints and quantity.
                if (loc.m_centerFirst) continue;
                // Vanilla's absolute distances fit a smaller map, but a larger map
                // is meant to hold MORE locations: rescale the distance constraints
                // to its size and place a denser spread.
                loc.m_minDistance = 0f; loc.m_maxDistance = 0f;
                loc.m_minDistanceFromCenter = 0f; loc.m_maxDistanceFromCenter = 0f;
                // Similarity spacing grows linearly with the scale, floored at 96: at scale 2 a
                // spacing of 64 becomes 128, and at scale 0.5 it becomes 96. Zero means no limit
                // and stays zero.
                if (loc.m_minDistanceFromSimilar > 0f) loc.m_minDistanceFromSimilar = Mathf.Max(96f, loc.m_minDistanceFromSimilar * distanceScale);
                // The upper spacing bound uses the same scaling with a floor of 128.
                if (loc.m_maxDistanceFromSimilar > 0f) loc.m_maxDistanceFromSimilar = Mathf.Max(128f, loc.m_maxDistanceFromSimilar * distanceScale);
                    // Non-unique quantities grow with area (scale squared) times density, rounded
                    // up and at least 1: quantity 10 at scale 2 and density 1.5 gives 60. Unique
                    // and zero-quantity entries keep their value.
                    if (loc.m_quantity > 0 && !loc.m_unique) loc.m_quantity = Mathf.Max(1, Mathf.CeilToInt(loc.m_quantity * distanceScale * distanceScale * density));
            }

            // Vegetation placement (worldgen-time) applies the same center-first /
            // distance constraints; relax them so vegetation is not limited to a
            // small disc around the center.
            List<ZoneSystem.ZoneVegetation> vegetation = __instance.m_vegetation;
            for (int i = 0; i < vegetation.Count; i++)
            {
                // Vegetation entries are also cloned before their center limits are zeroed.
                ZoneSystem.ZoneVegetation veg = vegetation[i].Clone();
                veg.m_minDistanceFromCenter = 0f; veg.m_maxDistanceFromCenter = 0f;
                vegetation[i] = veg;
            }
        }

        private static void GenerateLocationsPostfix(ZoneSystem __instance, ref IEnumerator __result)
        {
            // Without a layout the vanilla enumerator is returned untouched, so none of the
            // flag-gated hooks fire.
            if (TerrainPatcher.Layout != null) __result = LocationGenerationWrapper(__result);
        }

        private static void ClearNonPlacedLocationsPostfix(ZoneSystem __instance)
        {
            // Vanilla deletes every candidate that ordinary scans did not place.
            // Restore the required minimum, then let the unchanged vanilla call
            // discard optional candidates and the now-placed forced candidates.
            if (TerrainPatcher.Layout == null || !_insideLocationGeneration) return;
            // A failure is logged and rethrown, so generation stops instead of continuing without
            // a spawn temple or a minimum.
            try { GuaranteeMandatoryLocations(__instance); }
            catch (Exception error) { Plugin.Log.LogError("Mandatory location placement failed; world generation cannot continue: " + error); throw; }
        }

        private static Dictionary<Vector2s, ZoneSystem.LocationInstance> Instances(ZoneSystem zs)
        {
            // Returns the dictionary object held by the field, keyed by zone, not a copy.
            return (Dictionary<Vector2s, ZoneSystem.LocationInstance>)InstancesField.GetValue(zs);
        }

        // Count the locations ordinary generation already produced.
        private static void GuaranteeMandatoryLocations(ZoneSystem zs)
        {
            // Counts are kept per prefab name with ordinal comparison, and the minimums are
            // measured against them.
            Dictionary<string, int> placed = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ZoneSystem.LocationInstance instance in Instances(zs).Values)
            {
                string name = instance.m_location.m_prefab.Name;
                placed.TryGetValue(name, out int count);
                placed[name] = count + 1;
            }

            // StartTemple is handled first and adds itself to the counts when it is forced.
            GuaranteeStartTemple(zs, placed);

            Dictionary<string, ZoneSystem.ZoneLocation> available = new Dictionary<string, ZoneSystem.ZoneLocation>(StringComparer.Ordinal);
            // Only enabled, non-center-first variants with a positive quantity can be forced; Add
            // throws if two such entries share a prefab name.
            foreach (ZoneSystem.ZoneLocation loc in zs.m_locations)
                if (loc.m_enable && loc.m_quantity > 0 && !loc.m_centerFirst) available.Add(loc.m_prefab.Name, loc);

            StringBuilder report = new StringBuilder("Location minimum report (type | minimum | existing | forced variants):");
            // XOR-ing the world seed with a constant gives a stream that repeats for each world
            // seed; Preview derives its stream the same way.
            Random rng = new Random(WorldGenerator.instance.GetSeed() ^ 1297433419);
            int fresh = 0;
            // The delegates give Ensure the existing count per variant (0 when absent), whether a
            // variant is available, a placement attempt that returns TryPlace's relax level or -1,
            // and a warning for variants that are not enabled.
            foreach (MandatoryLocationResult result in MandatoryLocations.Ensure(_locationCatalog, v => placed.TryGetValue(v, out int n) ? n : 0, available.ContainsKey,
                v => TryPlace(zs, available[v], rng), rng, v => Plugin.Log.LogWarning("Mandatory location variant '" + v + "' is not enabled in the game catalog.")))
            {
                report.Append("\n  ").Append(result.Type).Append(" | ").Append(result.Minimum).Append(" | ").Append(result.Existing).Append(" | ");
                if (result.Forced.Count == 0) report.Append("none");
                else
                {
                    for (int i = 0; i < result.Forced.Count; i++)
                    {
                        if (i > 0) report.Append(", ");
                        ForcedLocation forced = result.Forced[i];
                        report.Append(forced.Variant).Append(" (relax level ").Append(forced.RelaxLevel).Append(")");
                    }
                    // fresh totals the forced placements across all types for the summary line.
                    fresh += result.Forced.Count;
                }
            }
            Plugin.Log.LogInfo(report.ToString());
            Plugin.Log.LogInfo("Mandatory location placement: " + fresh + " forced; optional locations use normal generation.");
        }

        /// <summary>
        /// Runs after generation ends; for each variant of a disabled catalog type, a nonzero
        /// placed count is logged as a warning and zero as info.
        /// </summary>
        private static void LogDisabledLocations(ZoneSystem zs)
        {
            if (_locationCatalog == null) return;
            Dictionary<string, int> placed = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ZoneSystem.LocationInstance instance in Instances(zs).Values)
            {
                string name = instance.m_location.m_prefab.Name;
                placed.TryGetValue(name, out int count);
                placed[name] = count + 1;
            }
            foreach (KeyValuePair<string, LocationType> entry in _locationCatalog.Locations)
            {
                if (!entry.Value.Disabled) continue;
                foreach (string variant in entry.Value.Variants)
                {
                    placed.TryGetValue(variant, out int count);
                    if (count > 0) Plugin.Log.LogWarning("Disabled location " + variant + ": " + count + " placed.");
                    else Plugin.Log.LogInfo("Disabled location " + variant + ": 0 placed.");
                }
            }
        }

        // The player StartTemple is the spawn point, so it must exist.
        private static void GuaranteeStartTemple(ZoneSystem zs, Dictionary<string, int> placed)
        {
            if (placed.ContainsKey("StartTemple")) return;
            // Only an enabled StartTemple with a positive quantity qualifies; a disabled or
            // zero-quantity one is treated as missing.
            ZoneSystem.ZoneLocation start = zs.m_locations.Find(loc => loc.m_prefab.Name == "StartTemple" && loc.m_enable && loc.m_quantity > 0);
            if (start == null) throw new InvalidOperationException("The enabled StartTemple location is missing; players cannot spawn.");
            // Uses its own seed constant, so its stream is separate from the minimum pass.
            Random rng = new Random(WorldGenerator.instance.GetSeed() ^ 1398030674);
            // The center zone is allowed, and dry land is required at every relax level.
            int rank = TryPlace(zs, start, rng, true, true);
            if (rank < 0) throw new InvalidOperationException("Could not place StartTemple on dry land; players cannot spawn.");
            // Recording it keeps the later minimum counts consistent.
            placed.Add("StartTemple", 1);
            Plugin.Log.LogInfo("Guaranteed StartTemple for player spawning (relax level " + rank + ").");
        }

        // Final blind placement pass. Relaxation changes only placement tests,
        // never whether vanilla attempts this mandatory variant.
        private static int TryPlace(ZoneSystem zs, ZoneSystem.ZoneLocation loc, Random rng,
            bool allowCenter = false, bool requireDryLand = false)
        {
            WorldGenerator world = WorldGenerator.instance;
            Dictionary<Vector2s, ZoneSystem.LocationInstance> instances = Instances(zs);
            // Footprint is the larger of the two radii, capped at 30; it shrinks the jitter margin
            // below.
            float footprint = Mathf.Min(Mathf.Max(loc.m_exteriorRadius, loc.m_interiorRadius), 30f);
            // Candidates are drawn uniformly from a square whose half-width is 1.1 times the
            // layout radius.
            float center = TerrainPatcher.LayoutRadius * 1.1f;
            object[] args = new object[4];
            // Rank 0 applies every check. Rank 1 doubles the allowed terrain delta and skips the
            // forest and vegetation tests. Rank 2 keeps only the biome test and, for locations
            // with a non-negative minimum altitude, dry land. Each rank gets 40000 draws, up to
            // 120000 in all.
            for (int rank = 0; rank < 3; rank++)
            {
                for (int i = 0; i < 40000; i++)
                {
                    Vector3 candidate = new Vector3((float)(rng.NextDouble() * 2.0 - 1.0) * center, 0f, (float)(rng.NextDouble() * 2.0 - 1.0) * center);
                    Vector2s zone = ZoneSystem.GetZone(candidate);
                    // The origin's zone is skipped unless allowCenter is set.
                    if (!allowCenter && zone.Equals(ZoneSystem.GetZone(Vector3.zero))) continue;
                    // Zones that already hold an instance or are already generated are never used.
                    if (instances.ContainsKey(zone) || (bool)IsZoneGeneratedMethod.Invoke(zs, new object[] { zone })) continue;

                    // The point is redrawn at an offset of up to 32 minus the footprint from
                    // zone.x and zone.y times the zone size; a footprint of 20 gives a margin of
                    // 12, and the 30 cap leaves at least 2.
                    float margin = 32f - footprint;
                    candidate = new Vector3(zone.x * zs.m_zoneSize + (float)(rng.NextDouble() * 2.0 - 1.0) * margin,
                        0f, zone.y * zs.m_zoneSize + (float)(rng.NextDouble() * 2.0 - 1.0) * margin);
                    // The location's biome mask must share a bit with the biome at the final
                    // point.
                    if ((loc.m_biome & world.GetBiome(candidate)) == 0) continue;
                    // Below the last relaxation level, never place over a biome border.
                    if (rank < 2 && !ClearOfBiomeBorder(candidate.x, candidate.z, loc.m_exteriorRadius)) continue;
                    candidate.y = world.GetHeight(candidate.x, candidate.z, out Color vegetation);
                    // Altitude is height minus 30; 0.5 is the dry-land cut used with
                    // requireDryLand and at rank 2.
                    float groundAltitude = candidate.y - 30f;
                    if (requireDryLand && groundAltitude < 0.5f) continue;
                    if (rank < 2)
                    {
                        if (groundAltitude < loc.m_minAltitude || groundAltitude > loc.m_maxAltitude) continue;
                        float relaxation = rank == 0 ? 1f : 2f;
                        // args is reused across draws, and after the reflected call fills args[2]
                        // it is read back as the delta.
                        args[0] = candidate; args[1] = loc.m_exteriorRadius; args[2] = 0f; args[3] = Vector3.zero;
                        TerrainDeltaMethod.Invoke(zs, args);
                        float delta = (float)args[2];
                        // With a maximum delta of 3, rank 0 allows up to 3 and rank 1 up to 6; the
                        // minimum delta never relaxes.
                        if (delta > loc.m_maxTerrainDelta * relaxation || delta < loc.m_minTerrainDelta) continue;
                        if (rank == 0)
                        {
                            if (loc.m_inForest)
                            {
                                float forest = WorldGenerator.GetForestFactor(candidate);
                                if (forest < loc.m_forestTresholdMin || forest > loc.m_forestTresholdMax) continue;
                            }
                            // vegetation.a comes from GetHeight, and both vegetation bounds are
                            // exclusive.
                            if (loc.m_minimumVegetation > 0f && vegetation.a <= loc.m_minimumVegetation) continue;
                            if (loc.m_maximumVegetation < 1f && vegetation.a >= loc.m_maximumVegetation) continue;
                        }
                    }
                    else if (loc.m_minAltitude >= 0f && groundAltitude < 0.5f)
                    {
                        continue;
                    }
                    // Returning the rank lets callers report how far the constraints were relaxed.
                    RegisterMethod.Invoke(zs, new object[] { loc, candidate, false });
                    return rank;
                }
            }
            // -1 means every draw at every rank failed.
            return -1;
        }

        // ------------------------------------------------------------- preview

        // Preview positions use the same seed derivation as the mandatory
        // placement pass. Placement failure is reported rather than skipped or
        // overlapped.
        internal static List<PreviewLocation> Preview(TerrainGenerator terrain, TerrainSettings settings, LocationCatalog catalog)
        {
            Random rng = new Random(terrain.Seed ^ 1297433419);
            List<PreviewLocation> placed = new List<PreviewLocation>();
            // Uses the same 1.1 extent as TryPlace.
            double extent = terrain.Radius * 1.1;
            double separation = 2.0 * settings.PreviewLocationRadius; // icon-overlap separation, not world distance
            foreach (KeyValuePair<string, LocationType> entry in catalog.Locations)
            {
                LocationType type = entry.Value;
                int count = 0;
                // Each catalog type gets exactly its Minimum icons, with a search of up to 40000
                // draws for each icon.
                while (count < type.Minimum.Value)
                {
                    bool didPlace = false;
                    for (int t = 0; t < 40000; t++)
                    {
                        double x = (rng.NextDouble() * 2.0 - 1.0) * extent;
                        double y = (rng.NextDouble() * 2.0 - 1.0) * extent;
                        TerrainGenerator.Sample s = terrain.Lookup(x, y);
                        // Biome names come from TerrainGenerator.Order, and land below the
                        // threshold is named Ocean.
                        String biome = s.Land < settings.OceanLandThreshold ? "Ocean" : TerrainGenerator.Order[s.Biome];
                        // A point matches the primary Biome or any entry of Biomes, ignoring case.
                        if (!String.Equals(type.Biome, biome, StringComparison.OrdinalIgnoreCase) &&
                            (type.Biomes == null || !type.Biomes.Exists(b => String.Equals(b, biome, StringComparison.OrdinalIgnoreCase))))
                            continue;
                        // Land must reach 30.5 in combined height, matching the 0.5 altitude above
                        // the 30 offset used by TryPlace.
                        if (biome != "Ocean" && terrain.CombineHeight(s.Land, settings.PreviewInlandHeight) < 30.5f) continue;
                        // For the first half of the attempts, stay inside a biome core on land.
                        if (biome != "Ocean" && t < 20000 && !terrain.InsideBiomeCore(x, y, settings.PreviewLocationRadius, settings.LocationMaxBorderBlend))
                            continue;
                        if (x * x + y * y < separation * separation) continue; // not on the player spawn
                        // Icons must be at least two preview radii from every earlier icon, across
                        // all types.
                        bool clash = false;
                        foreach (PreviewLocation other in placed)
                        {
                            double dx = x - other.X, dy = y - other.Y;
                            if (dx * dx + dy * dy < separation * separation) { clash = true; break; }
                        }
                        if (clash) continue;
                        // The variant is drawn after the position, so the order of rng draws
                        // decides which preview comes out.
                        placed.Add(new PreviewLocation { Type = entry.Key, Variant = type.Variants[rng.Next(type.Variants.Count)], X = x, Y = y });
                        didPlace = true;
                        break;
                    }
                    // One failed icon aborts the whole preview.
                    if (!didPlace) throw new InvalidOperationException("Preview could not place the minimum for '" + entry.Key + "' without overlapping location radii; adjust the world or preview radius.");
                    count++;
                }
            }
            return placed;
        }

        internal sealed class PreviewLocation
        {
            public String Type; public String Variant; public double X; public double Y;
        }

        /// <summary>
        /// _insideLocationGeneration is set only around each MoveNext and cleared in a finally even
        /// if the step throws, so code that runs between yields is not treated as inside
        /// generation.
        /// </summary>
        private static IEnumerator LocationGenerationWrapper(IEnumerator inner)
        {
            _generatingLocations = true;
            try
            {
                while (true)
                {
                    _insideLocationGeneration = true;
                    bool advanced;
                    try { advanced = inner.MoveNext(); }
                    finally { _insideLocationGeneration = false; }
                    if (!advanced) break;
                    yield return inner.Current;
                }
                // Reached only when the inner enumerator completes, not when the wrapper is
                // disposed early.
                LogDisabledLocations(ZoneSystem.instance);
            }
            finally
            {
                // Runs on completion, on exception or on early Dispose, turning off the border
                // hook and disposing the inner enumerator.
                _generatingLocations = false;
                (inner as IDisposable)?.Dispose();
            }
        }

    }
}
