/*
 * Holds a captured height field: a header with seed, radius, world version and settings hash, then
 * one square grid of (Width + 1)² heights for each zone in a square range of zones. Read parses
 * and checks a whole stream, rejecting bad dimensions, non-finite heights and trailing bytes.
 * WriteHeader writes the header fields in the order Read expects them, with tiles to follow.
 * Sample finds the zone tile for a world position and interpolates it bilinearly, after using
 * Contains as its bounds check.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Muckheim
{
    /// <summary>
    /// Captured raw terrain heights, one grid of (Width + 1)² samples per zone, read from a binary file and sampled
    /// by bilinear interpolation.
    /// </summary>
    internal sealed class TerrainCapture
    {
        const int Magic = 0x4D544833;
        /// <summary>
        /// Still accepted by Read, which then sets FromPreviousAlgorithm; WriteHeader always writes
        /// Magic.
        /// </summary>
        const int PreviousMagic = 0x4D544832;
        public int Seed;
        public int Radius;
        public int WorldVersion;
        public string SettingsHash;
        public int MinZone, MaxZone;
        public float ZoneSize;
        public int Width;
        public float Scale;
        public float[][] Tiles;
        public bool FromPreviousAlgorithm;

        /// <summary>
        /// Hashes the stream from its current position and returns the SHA-256 digest as 64
        /// uppercase hex characters with no separators.
        /// </summary>
        public static string HashSettings(Stream stream)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        public void WriteHeader(BinaryWriter writer)
        {
            writer.Write(Magic); writer.Write(Seed); writer.Write(Radius); writer.Write(WorldVersion);
            writer.Write(SettingsHash); writer.Write(MinZone); writer.Write(MaxZone); writer.Write(ZoneSize);
            writer.Write(Width); writer.Write(Scale);
        }

        public static TerrainCapture Read(Stream stream)
        {
            using (var reader = new BinaryReader(stream))
            {
                int magic = reader.ReadInt32();
                if (magic != Magic && magic != PreviousMagic) throw new InvalidDataException("Terrain capture is invalid or from an unsupported terrain algorithm; capture the world again.");
                var capture = new TerrainCapture { FromPreviousAlgorithm = magic == PreviousMagic, Seed = reader.ReadInt32(), Radius = reader.ReadInt32(), WorldVersion = reader.ReadInt32(),
                    SettingsHash = reader.ReadString(), MinZone = reader.ReadInt32(), MaxZone = reader.ReadInt32(), ZoneSize = reader.ReadSingle(), Width = reader.ReadInt32(), Scale = reader.ReadSingle() };
                int side = capture.MaxZone - capture.MinZone + 1;
                // Width times Scale must equal ZoneSize within 0.01, so the samples span exactly
                // one zone. The sample total is computed as a long so it cannot overflow before
                // the 100,000,000 limit is tested.
                if (side <= 0 || side > 512 || capture.Width < 1 || capture.Width > 512 || float.IsNaN(capture.ZoneSize) || float.IsInfinity(capture.ZoneSize) || capture.ZoneSize <= 0 || float.IsNaN(capture.Scale) || float.IsInfinity(capture.Scale) || capture.Scale <= 0 || Math.Abs(capture.Width * capture.Scale - capture.ZoneSize) > 0.01f || (long)side * side * (capture.Width + 1) * (capture.Width + 1) > 100000000) throw new InvalidDataException("Invalid terrain capture dimensions.");
                int count = (capture.Width + 1) * (capture.Width + 1);
                // Tiles are stored row by row of zones; for zones -2..2, side is 5 and zone (x=1,
                // y=-2) is at index 0 * 5 + 3 = 3.
                capture.Tiles = new float[side * side][];
                for (int i = 0; i < capture.Tiles.Length; i++)
                {
                    var tile = new float[count];
                    for (int j = 0; j < count; j++) { tile[j] = reader.ReadSingle(); if (float.IsNaN(tile[j]) || float.IsInfinity(tile[j])) throw new InvalidDataException("Terrain capture contains an invalid height."); }
                    capture.Tiles[i] = tile;
                }
                // Any byte left after the last height means the header dimensions do not match the
                // data.
                if (stream.ReadByte() != -1) throw new InvalidDataException("Terrain capture has unexpected trailing data.");
                return capture;
            }
        }

        public bool Contains(double x, double y)
        {
            // Zones are centred on multiples of ZoneSize: with ZoneSize 64, x = 31.9 is zone 0 and
            // x = 32 is zone 1.
            int zoneX = (int)Math.Floor(x / ZoneSize + 0.5), zoneY = (int)Math.Floor(y / ZoneSize + 0.5);
            return zoneX >= MinZone && zoneX <= MaxZone && zoneY >= MinZone && zoneY <= MaxZone;
        }

        public float Sample(double x, double y)
        {
            int zoneX = (int)Math.Floor(x / ZoneSize + 0.5), zoneY = (int)Math.Floor(y / ZoneSize + 0.5);
            if (!Contains(x, y)) throw new ArgumentOutOfRangeException("Coordinates are outside the terrain capture.");
            int side = MaxZone - MinZone + 1;
            var tile = Tiles[(zoneY - MinZone) * side + zoneX - MinZone];
            // u counts samples from the zone's lower edge: zone 1 with ZoneSize 64 starts at x =
            // 32, so x = 40 with Scale 1 gives u = 8.
            double u = (x - (zoneX * ZoneSize - ZoneSize / 2f)) / Scale;
            double v = (y - (zoneY * ZoneSize - ZoneSize / 2f)) / Scale;
            // The clamp to Width - 1 keeps column + 1 inside the row of Width + 1 samples.
            int column = Math.Min(Width - 1, Math.Max(0, (int)Math.Floor(u)));
            int row = Math.Min(Width - 1, Math.Max(0, (int)Math.Floor(v)));
            double fx = Math.Max(0d, Math.Min(1d, u - column));
            double fy = Math.Max(0d, Math.Min(1d, v - row));
            int stride = Width + 1;
            // near blends along x on row; far does the same on row + 1; fy then blends the two.
            double near = tile[row * stride + column] * (1d - fx) + tile[row * stride + column + 1] * fx;
            double far = tile[(row + 1) * stride + column] * (1d - fx) + tile[(row + 1) * stride + column + 1] * fx;
            return (float)(near * (1d - fy) + far * fy);
        }
    }
}
