/*
 * Builds a deterministic biome map for a circular world from a seed and TerrainSettings. The
 * constructor places one jittered center and radius per biome and a 16-sided convex coastline
 * around them. Evaluate assigns any point to the nearest center, measured by domain-warped and
 * noise-wobbled distance. Bake stores Evaluate's results in a square grid spanning 1.8 radii on
 * each side, and Lookup and InsideBiomeCore read that grid, so Bake must run before them. The
 * height helpers only add configured offsets or pass values on to CoastalTerrain.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Muckheim
{
    internal sealed class TerrainGenerator
    {
        public struct Sample
        {
            public int Biome;     // primary biome index
            public int Neighbor;  // dominant competing biome
            public double Blend;  // 0 inside the biome, 0.5 at its boundary
            public double Land;   // land factor 0..1
        }

        public const int Meadows = 0, BlackForest = 1, Swamp = 2, Mountain = 3,
                         Plains = 4, Mistlands = 5, AshLands = 6, DeepNorth = 7;
        public const int BiomeCount = 8;
        public static readonly string[] Order =
        {
            "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth"
        };
        /// <summary>
        /// Used only without a connected coast: the summed land weight maps to 0 at 0.1 and to 1 at
        /// 1.0.
        /// </summary>
        private const double LandThreshold = 0.1, LandSoftness = 0.9;
        private const int CoastDirections = 16;

        public readonly double Radius;
        public readonly int Seed;
        public double CellSize { get; private set; }

        private readonly TerrainSettings _settings;
        /// <summary>
        /// Per-biome center coordinates and base radii, plus per-channel noise offsets, all fixed
        /// by the seed in the constructor.
        /// </summary>
        private readonly double[] _cx = new double[BiomeCount], _cy = new double[BiomeCount],
            _cr = new double[BiomeCount], _off = new double[BiomeCount];
        private readonly double _warpAmp, _borderWidth;
        private readonly bool _connectedCoast;
        /// <summary>
        /// Unit directions at 22.5° steps and, for each direction, the coast line's distance from
        /// the origin; together they bound a convex land region.
        /// </summary>
        private readonly double[] _coastX = new double[CoastDirections], _coastY = new double[CoastDirections],
            _coastLimit = new double[CoastDirections];

        public TerrainGenerator(double radius, int seed, TerrainSettings settings, bool connectedCoast = true)
        {
            Radius = radius;
            Seed = seed;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _connectedCoast = connectedCoast;
            _warpAmp = radius * settings.WarpFraction;
            _borderWidth = radius * settings.BorderFraction;

            // Random draws follow a fixed order: eight offsets, then, per biome, angle and
            // distance jitter for non-coastal biomes and size jitter for every biome. The same
            // seed and settings therefore always give the same layout.
            var layout = new System.Random(seed);
            for (var i = 0; i < _off.Length; i++) _off[i] = layout.NextDouble() * 10000 + 100;
            // Odd seeds mirror the layout across the y axis by negating every x coordinate.
            double flip = (seed & 1) == 0 ? 1 : -1;
            for (var i = 0; i < BiomeCount; i++)
            {
                bool coast = i >= AshLands;
                var settingsForBiome = settings.Biome(i);
                // Biomes before AshLands get up to ±7° of angle and ±6% of distance jitter, while
                // AshLands and DeepNorth keep their configured positions. Every biome gets up to
                // ±6% size jitter.
                var angle = (settingsForBiome.Angle + (coast ? 0 : (layout.NextDouble() - 0.5) * 14)) * Math.PI / 180.0;
                var dist = settingsForBiome.Distance * (coast ? 1.0 : 1.0 + (layout.NextDouble() - 0.5) * 0.12);
                _cx[i] = flip * Math.Cos(angle) * dist * radius;
                _cy[i] = Math.Sin(angle) * dist * radius;
                _cr[i] = settingsForBiome.Size * radius * (1.0 + (layout.NextDouble() - 0.5) * 0.12);
            }
            for (var i = 0; i < CoastDirections; i++)
            {
                var theta = 2 * Math.PI * i / CoastDirections;
                _coastX[i] = Math.Cos(theta);
                _coastY[i] = Math.Sin(theta);
                // Takes the largest projection of any biome center onto this direction, then
                // pushes the line CoastMargin radii beyond it.
                var limit = double.NegativeInfinity;
                for (var j = 0; j < BiomeCount; j++)
                    limit = Math.Max(limit, _cx[j] * _coastX[i] + _cy[j] * _coastY[i]);
                _coastLimit[i] = limit + radius * settings.CoastMargin;
            }
        }

        public Sample Evaluate(double x, double y)
        {
            var warpScale = Radius * 0.55;
            var detailScale = Radius * 0.18;
            // Channels 8 to 11 displace the point with a broad and a finer noise layer before
            // distances are measured. The wobble below uses the unwarped point.
            var wx = x + _warpAmp * Noise(x / warpScale, y / warpScale, 8) + _warpAmp * 0.35 * Noise(x / detailScale, y / detailScale, 9);
            var wy = y + _warpAmp * Noise(x / warpScale, y / warpScale, 10) + _warpAmp * 0.35 * Noise(x / detailScale, y / detailScale, 11);

            var biome = 0; var neighbor = 1;
            var best = double.MaxValue; var second = double.MaxValue;
            var land = 0.0;

            for (var i = 0; i < BiomeCount; i++)
            {
                var dx = wx - _cx[i]; var dy = wy - _cy[i];
                var wob = 1.0 + 0.22 * Noise(x / (Radius * 0.35), y / (Radius * 0.35), i);
                // A score below 1 means the point is inside that biome's wobbled radius. The
                // lowest score picks Biome and the second lowest picks Neighbor.
                var score = Math.Sqrt(dx * dx + dy * dy) / (_cr[i] * wob);
                if (!_connectedCoast && score < 1)
                {
                    // Each covering biome adds (1 - score²)², which is 1 at its center and 0 at
                    // its edge, so overlaps add up.
                    var u = 1 - score * score;
                    land += u * u;
                }
                if (score < best) { second = best; neighbor = biome; best = score; biome = i; }
                else if (score < second) { second = score; neighbor = i; }
            }

            // Blend is 0.5 when two scores tie and reaches 0 once the score gap times the biome
            // radius is half the border width. For example, a gap of 0.01, radius 300 and border
            // width 10 give 0.5 - 0.3 = 0.2.
            var sample = new Sample { Biome = biome, Neighbor = neighbor };
            // Narrow biome borders: only a thin transition.
            sample.Blend = Math.Max(0, 0.5 - (second - best) * _cr[biome] / _borderWidth);
            if (_connectedCoast)
            {
                // Land is the smallest distance to any coast line, divided by CoastWidth radii and
                // clamped. It is 0 on or outside the polygon.
                var coast = double.MaxValue;
                for (var i = 0; i < CoastDirections; i++)
                    coast = Math.Min(coast, _coastLimit[i] - wx * _coastX[i] - wy * _coastY[i]);
                sample.Land = Clamp01(coast / (Radius * _settings.CoastWidth));
            }
            else sample.Land = Clamp01((land - LandThreshold) / LandSoftness);
            return sample;
        }

        // Bake the domain-warped field into a grid once, evaluated in parallel
        // across rows, and serve every later query by bilinear interpolation.
        private int _gridSize;
        private double _gridHalf;
        private byte[] _gBiome, _gNeighbor, _gBlend, _gLand;

        public void Bake(double cellSize = 2)
        {
            // Rejects grids larger than 10,000 cells per side. For example, radius 1000 with
            // 2-unit cells gives 1800 cells per side.
            var cells = Math.Ceiling(Radius * 3.6 / cellSize);
            if (double.IsNaN(cells) || double.IsInfinity(cells) || cells <= 0 || cells * cells > 100000000)
                throw new InvalidOperationException(
                    "Terrain grid is too large; increase grid_cell_size or reduce the world radius.");
            CellSize = cellSize;
            _gridHalf = Radius * 1.8;
            _gridSize = (int)Math.Ceiling(_gridHalf * 2 / cellSize);
            var count = _gridSize * _gridSize;
            _gBiome = new byte[count]; _gNeighbor = new byte[count];
            _gBlend = new byte[count]; _gLand = new byte[count];
            // Each parallel iteration writes only its own row's indices, and Evaluate reads only
            // fields set by the constructor.
            Parallel.For(0, _gridSize, gy =>
            {
                for (var gx = 0; gx < _gridSize; gx++)
                {
                    var s = Evaluate(-_gridHalf + (gx + 0.5) * cellSize, -_gridHalf + (gy + 0.5) * cellSize);
                    var idx = gy * _gridSize + gx;
                    _gBiome[idx] = (byte)s.Biome;
                    _gNeighbor[idx] = (byte)s.Neighbor;
                    // Blend is doubled so its 0 to 0.5 range fills a byte, and Lookup divides by
                    // 510 to undo this. Land is truncated to 0 to 255.
                    _gBlend[idx] = (byte)(Clamp01(s.Blend * 2) * 255);
                    _gLand[idx] = (byte)(s.Land * 255);
                }
            });
        }

        public Sample Lookup(double x, double y)
        {
            var fx = (x + _gridHalf) / CellSize;
            var fy = (y + _gridHalf) / CellSize;
            int gx = (int)fx, gy = (int)fy;
            // The sign test comes before the int cast, because the cast truncates -0.5 to 0.
            // Points outside the grid return default, which reads as Meadows with no blend and no
            // land.
            if (fx < 0 || fy < 0 || gx >= _gridSize || gy >= _gridSize) return default;
            var idx = gy * _gridSize + gx;
            // Bilinear between up to four source cells for blend and land.
            var ax = Math.Max(0, fx - 0.5); var ay = Math.Max(0, fy - 0.5);
            // Cell centers sit at index + 0.5, so shifting by half a cell and clamping at the
            // edges finds the four surrounding centers. Biome and Neighbor are not interpolated
            // and come from the containing cell.
            int x0 = Math.Min((int)ax, _gridSize - 1), y0 = Math.Min((int)ay, _gridSize - 1);
            int x1 = Math.Min(x0 + 1, _gridSize - 1), y1 = Math.Min(y0 + 1, _gridSize - 1);
            var tx = ax - x0; var ty = ay - y0;
            double Bi(byte[] g) => (g[y0 * _gridSize + x0] * (1 - tx) + g[y0 * _gridSize + x1] * tx) * (1 - ty)
                                 + (g[y1 * _gridSize + x0] * (1 - tx) + g[y1 * _gridSize + x1] * tx) * ty;
            return new Sample
            {
                Biome = _gBiome[idx],
                Neighbor = _gNeighbor[idx],
                Blend = Bi(_gBlend) / 510.0,
                Land = Bi(_gLand) / 255.0
            };
        }

        public bool InsideBiomeCore(double x, double y, double radius, double maxBlend)
        {
            var center = Lookup(x, y);
            // Succeeds only if the center and eight points at 45° steps on the circle all share
            // one biome with blend at most maxBlend.
            if (center.Blend > maxBlend) return false;
            for (var i = 0; i < 8; i++)
            {
                var direction = i * Math.PI / 4;
                var sample = Lookup(x + Math.Cos(direction) * radius, y + Math.Sin(direction) * radius);
                if (sample.Biome != center.Biome || sample.Blend > maxBlend) return false;
            }
            return true;
        }

        public float BaseHeight(double x, double y)
        {
            // Returns the configured constant for every position.
            return (float)_settings.BaseHeight;
        }

        public float BiomeHeight(int biome, float height) => height + (float)_settings.Biome(biome).HeightOffset;

        public float CombineHeight(double land, float biomeHeight)
            => CoastalTerrain.Height(land, biomeHeight);

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        private double Noise(double x, double y, int channel)
        {
            // The offset index wraps with channel & 7, so channels 8 to 11 reuse the offsets of
            // channels 0 to 3, while TerrainNoise still receives the full channel number.
            var o = _off[channel & 7];
            return TerrainNoise.Value(x + o, y + o * 0.37, Seed, channel) * 2 - 1;
        }
    }
}
