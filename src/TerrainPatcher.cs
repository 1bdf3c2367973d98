using System;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    /// <summary>
    /// Replaces vanilla's ocean/land mask and 8-biome geometry on Muckheim player worlds.
    /// Vanilla worlds (version 0 or below 1000000) are left untouched.
    /// </summary>
    internal static class TerrainPatcher
    {
        // Original Muckheim layout with vanilla base noise.
        private const int LegacyVersionBase = 1000000;

        // Muckheim layout with its own base noise.
        private const int NoiseVersionBase = 2000000;

        // Connected complete-coast layout with surface-preserving roughness.
        private const int VersionBase = 3000000;

        /// <summary>
        /// Radii decoded from a world's version are clamped to the same 100 to 6000 range that
        /// Parse enforces, so an out-of-band version still yields a usable layout.
        /// </summary>
        private const int MinRadius = 100;
        private const int MaxRadius = 6000;

        /// <summary>
        /// Null until Bind runs, and every patch then falls back to vanilla behaviour.
        /// </summary>
        private static TerrainSettings _settings;
        private static TerrainGenerator _layout;
        private static int _layoutRadius;
        private static int _layoutSeed;
        private static bool _connectedCoast;
        private static bool _customBaseNoise;

        /// <summary>
        /// Vanilla biome for each continent biome index. Index 6 is the
        /// Ashlands and index 7 the Deep North.
        /// </summary>
        private static readonly Heightmap.Biome[] BiomeMap =
        {
            Heightmap.Biome.Meadows,
            Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands,
            Heightmap.Biome.DeepNorth,
        };

		/// <summary>
		/// Throws for any biome outside the eight mapped ones, Ocean included, so callers must
		/// handle Ocean before calling.
		/// </summary>
		private static int BiomeIndex(Heightmap.Biome biome)
		{
			for (var index = 0; index < BiomeMap.Length; ++index)
				if (BiomeMap[index] == biome)
					return index;
			throw new InvalidOperationException("Unsupported terrain biome: " + biome);
		}

        /// <summary>Layout of the world a save was created with; null on non-Muckheim worlds.</summary>
        internal static TerrainGenerator Layout => _layout;

        internal static int LayoutRadius => _layoutRadius;

        /// <summary>
        /// Gameplay version a new Muckheim world must receive. It carries the requested
        /// half-width alongside the layout generation.
        /// </summary>
        internal static int LayoutVersion => (_connectedCoast ? VersionBase : _customBaseNoise ? NoiseVersionBase : LegacyVersionBase) + _layoutRadius;

        /// <summary>
        /// Dropping the baked layout makes the next InitializePrefix rebake with these settings,
        /// because its cache check requires a non-null layout.
        /// </summary>
        internal static void Bind(TerrainSettings settings)
        {
            _settings = settings;
            _layout = null;
            TerrainLocations.Bind(settings);
        }

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Constructor(typeof(World), new[] { typeof(string), typeof(string) }),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(WorldCtorPrefix)),
                postfix: new HarmonyMethod(typeof(TerrainPatcher), nameof(WorldCtorPostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.Initialize)),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(InitializePrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.Deitialize)),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(DeinitializePrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.GetBiome),
                    new[] { typeof(float), typeof(float), typeof(float), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(GetBiomePrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.IsAshlands)),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(IsAshlandsPrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.IsDeepnorth)),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(IsDeepnorthPrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.GetBaseHeight)),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(BaseHeightPrefix)),
                postfix: new HarmonyMethod(typeof(TerrainPatcher), nameof(BaseHeightPostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight)),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(BiomeHeightPrefix)),
                postfix: new HarmonyMethod(typeof(TerrainPatcher), nameof(BiomeHeightPostfix)),
                finalizer: new HarmonyMethod(typeof(TerrainPatcher), nameof(BiomeHeightFinalizer)));
            // CreateAshlandsGap is private, so it is bound once here for BiomeHeightPrefix to call
            // on every non-pre-generation sample.
            _ashlandsGap = AccessTools.MethodDelegate<Func<WorldGenerator, float, float, double>>(
                AccessTools.Method(typeof(WorldGenerator), "CreateAshlandsGap"));
            harmony.Patch(
                AccessTools.Method(typeof(WorldGenerator), "AddRivers"),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(AddRiversPrefix)),
                postfix: new HarmonyMethod(typeof(TerrainPatcher), nameof(AddRiversPostfix)));
            harmony.Patch(
                AccessTools.Method(typeof(WorldGenerator), "GetAshlandsHeight"),
                prefix: new HarmonyMethod(typeof(TerrainPatcher), nameof(AshlandsHeightPrefix)),
                postfix: new HarmonyMethod(typeof(TerrainPatcher), nameof(AshlandsHeightPostfix)));
            TerrainLocations.Apply(harmony);
        }

        /// <summary>
        /// Runs before the constructor, so the world is built and saved with the configured seed
        /// string.
        /// </summary>
        private static void WorldCtorPrefix(string name, ref string seed)
        {
            if (_settings == null) return;
            seed = TerrainSeed.ForNewWorld(_settings, seed);
        }

        /// <summary>
        /// New player worlds receive the Muckheim layout version for the configured radius.
        /// </summary>
        private static void WorldCtorPostfix(World __instance, string name)
        {
            if (_settings == null) return;
            if (_settings.Enabled.Value && TerrainSeed.IsPlayerWorld(__instance.m_seedName))
            {
                // The version carries the radius, e.g. radius 2500 gives 3002500, which
                // InitializePrefix decodes back.
                __instance.m_worldGenVersion = VersionBase + _settings.WorldRadius;
                Plugin.Log.LogInfo($"New world '{name}' uses the Muckheim continent (radius {_settings.WorldRadius} m).");
            }
        }

        private static void InitializePrefix(World world)
        {
            // Main menu scenery renders vanilla terrain. Muckheim worlds carry
            // a layout version base plus their radius.
            if (world == null || world.m_menu || world.m_worldGenVersion < LegacyVersionBase)
            {
                _layout = null;
                return;
            }

            if (_settings == null)
            {
                // Muckheim terrain was requested but its settings were never bound. Vanilla
                // terrain would silently replace it, so make the misconfiguration visible.
                Plugin.Log.LogError($"Muckheim world '{world.m_name}' started without terrain settings; vanilla terrain will be generated.");
                _layout = null;
                return;
            }

            // Worked example: version 2001800 sets customBaseNoise, leaves connectedCoast unset,
            // uses base 2000000 and gives radius 1800.
            var customBaseNoise = world.m_worldGenVersion >= NoiseVersionBase;
            var connectedCoast = world.m_worldGenVersion >= VersionBase;
            var versionBase = connectedCoast ? VersionBase : customBaseNoise ? NoiseVersionBase : LegacyVersionBase;
            var radius = Mathf.Clamp(world.m_worldGenVersion - versionBase, MinRadius, MaxRadius);
            // The base-noise flag is not passed to the generator, so a matching bake is reused and
            // only that flag is updated.
            if (_layout != null && _layoutRadius == radius && _layoutSeed == world.m_seed && _connectedCoast == connectedCoast)
            {
                _customBaseNoise = customBaseNoise;
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            // Fields are assigned only after Bake returns, so an exception leaves the cached state
            // still describing the previous layout.
            var layout = new TerrainGenerator(radius, world.m_seed, _settings, connectedCoast);
            layout.Bake(_settings.GridCellSize);
            _layout = layout;
            _layoutRadius = radius;
            _layoutSeed = world.m_seed;
            _connectedCoast = connectedCoast;
            _customBaseNoise = customBaseNoise;
            Plugin.Log.LogInfo($"Muckheim continent layout baked: radius {radius} m, seed {world.m_seed}, {stopwatch.ElapsedMilliseconds} ms.");
        }

        private static void DeinitializePrefix()
        {
            // Radius and seed are kept, but the cache check needs a non-null layout, so the next
            // world always rebakes.
            _layout = null;
        }

        private static bool GetBiomePrefix(float wx, float wy, ref Heightmap.Biome __result)
        {
            if (_layout == null) return true;
            var sample = _layout.Lookup(wx, wy);
            // Below the land threshold the world is ocean.
            __result = sample.Land < _settings.OceanLandThreshold ? Heightmap.Biome.Ocean : BiomeMap[sample.Biome];
            return false;
        }

        private static bool IsAshlandsPrefix(float x, float y, ref bool __result)
        {
            if (_layout == null) return true;
            // Index 6 is the Ashlands in BiomeMap; the Deep North check below uses 7.
            __result = _layout.Lookup(x, y).Biome == TerrainGenerator.AshLands;
            return false;
        }

        private static bool IsDeepnorthPrefix(float x, float y, ref bool __result)
        {
            if (_layout == null) return true;
            __result = _layout.Lookup(x, y).Biome == TerrainGenerator.DeepNorth;
            return false;
        }

        /// <summary>
        /// On worlds with custom base noise the layout replaces GetBaseHeight outright;
        /// inside GetAshlandsHeight the Ashlands coordinate shift is undone first.
        /// Older Muckheim worlds take vanilla's call and replace its result in the postfix.
        /// </summary>
        private static bool BaseHeightPrefix(float wx, float wy, bool menuTerrain, ref float __result)
        {
            // Runs vanilla when there is no layout, for menu terrain, and on older worlds, which
            // use the postfix path instead.
            if (_layout == null || menuTerrain || !_customBaseNoise) return true;
            // Undo the Ashlands shift applied for GetAshlandsHeight.
            if (_bypassBase > 0)
                wy -= (float)(-9200f + _settings.Biome(TerrainGenerator.AshLands).Distance * _layoutRadius);
            __result = _layout.BaseHeight(wx, wy);
            return false;
        }

        private static void BaseHeightPostfix(float wx, float wy, bool menuTerrain, ref float __result)
        {
            // Inside GetAshlandsHeight the coordinate is shifted, so older worlds keep vanilla's
            // base height there.
            if (_layout == null || menuTerrain || _bypassBase > 0 || _customBaseNoise) return;
            __result = _layout.BaseHeight(wx, wy);
        }

        /// <summary>
        /// Hands the biome's configured height offset, normalized by the world's height
        /// multiplier and, after pre-generation, the Ashlands and Deep North gaps, to the
        /// river carving that runs inside GetBiomeHeight.
        /// </summary>
        private static void BiomeHeightPrefix(WorldGenerator __instance,
            Heightmap.Biome biome, float wx, float wy, bool preGeneration, out float __state)
        {
            // Saves the caller's offset and starts this call at zero; the finalizer restores the
            // saved value even when the original throws.
            __state = _riverHeightOffset;
            _riverHeightOffset = 0;
            if (_layout == null) return;
            var sample = _layout.Lookup(wx, wy);
            // Outside the continent no biome offset is applied to river carving.
            if (sample.Land <= 0d) return;

            // An Ocean request on land uses the biome the layout places there.
            var index = biome == Heightmap.Biome.Ocean ? sample.Biome : BiomeIndex(biome);
            var offset = _settings.Biome(index).HeightOffset;
            if (offset == 0d) return;
            double scale = WorldGenerator.GetHeightMultiplier();
            // During pre-generation only the height multiplier scales the offset.
            if (!preGeneration) scale *= _ashlandsGap(__instance, wx, wy) * WorldGenerator.CreateDeepNorthGap(wx, wy);
            _riverHeightOffset = RiverTerrain.NormalizedOffset(offset, scale);
        }

        private static Exception BiomeHeightFinalizer(Exception __exception, float __state)
        {
            // Returning the exception unchanged lets it propagate as it would have without the
            // patch.
            _riverHeightOffset = __state;
            return __exception;
        }

        private static void AddRiversPrefix(ref float h, out float __state)
        {
            __state = _riverHeightOffset;
            // The offset captured in __state is used by both prefix and postfix, so carving is
            // shifted and reverted by the same amount.
            h = RiverTerrain.BeforeCarving(h, __state);
        }

        private static void AddRiversPostfix(float __state, ref float __result)
        {
            __result = RiverTerrain.AfterCarving(__result, __state);
        }

        // Set while the postfix asks vanilla for a land biome's height, so that
        // nested call is left untouched.
        [ThreadStatic] private static bool _samplingCoastalBiome;

        private static void BiomeHeightPostfix(WorldGenerator __instance,
            Heightmap.Biome biome, float wx, float wy, bool preGeneration, bool riverPreDN, ref float __result)
        {
            // The nested vanilla call made below keeps vanilla's result. The flag is
            // thread-static, so other generator threads are unaffected.
            if (_layout == null || _samplingCoastalBiome) return;
            var sample = _layout.Lookup(wx, wy);
            // Outside the continent the terrain sits at the ocean floor.
            if (sample.Land <= 0d)
            {
                // Parse requires PreviewInlandHeight above this ocean-floor height.
                __result = CoastalTerrain.OceanFloor;
                return;
            }

            // Defaults to vanilla's height for the requested biome.
            var vanillaRegionalHeight = __result;
            int index;
            if (biome == Heightmap.Biome.Ocean)
            {
                // For an ocean request on land, ask vanilla for the height of
                // the biome the layout places here.
                index = sample.Biome;
                _samplingCoastalBiome = true;
                try
                {
                    // This nested call still runs the prefix and finalizer, but the postfix
                    // returns early because of the flag.
                    vanillaRegionalHeight = __instance.GetBiomeHeight(BiomeMap[sample.Biome], wx, wy, out _, preGeneration, riverPreDN);
                }
                finally
                {
                    // Reset in finally; a flag left set would skip the replacement for every later
                    // call on this thread.
                    _samplingCoastalBiome = false;
                }
            }
            else
            {
                index = BiomeIndex(biome);
            }

            var biomeHeight = _layout.BiomeHeight(index, vanillaRegionalHeight);
            __result = _layout.CombineHeight(sample.Land, biomeHeight);
        }

        /// <summary>
        /// Shifts the Ashlands sample by the configured Ashlands distance for this world
        /// and marks the call so GetBaseHeight can undo the shift.
        /// </summary>
        private static void AshlandsHeightPrefix(ref float wy)
        {
            if (_layout == null) return;
            // Worked example: Distance 0.8 and radius 5000 add -9200 + 4000 = -5200 to wy, and
            // BaseHeightPrefix subtracts the same amount.
            wy += (float)(-9200f + _settings.Biome(TerrainGenerator.AshLands).Distance * _layoutRadius);
            _bypassBase++;
        }

        private static void AshlandsHeightPostfix()
        {
            // The greater-than-zero guard keeps the depth from dropping below zero.
            if (_layout != null && _bypassBase > 0) _bypassBase--;
        }

        // Re-entry of GetBaseHeight from GetAshlandsHeight. A plain depth (rather than a
        // bool) lets overlapping calls keep the bypass active until the outermost one returns.
        [ThreadStatic] private static int _bypassBase;
        /// <summary>
        /// Thread-static, so concurrent generation threads each carry their own offset.
        /// </summary>
        [ThreadStatic] private static float _riverHeightOffset;
        private static Func<WorldGenerator, float, float, double> _ashlandsGap;
    }
}
