/*
 * Produces deterministic value noise in [0,1) from integer lattice points hashed with a seed and a
 * channel, so the same inputs always give the same height.
 */
using System;

namespace Muckheim
{
    // Deterministic 2D value noise.
    internal static class TerrainNoise
    {
        // Three octaves of value noise, 0..1.
        internal static double Height(double x, double y, int seed)
        {
            // The weights sum to 1, so the result stays in [0,1); each octave uses its own channel
            // and a finer grid of 240, 80 and 27 units.
            return 0.600 * Value(x / 240.0, y / 240.0, seed, 20)
                 + 0.300 * Value(x / 80.0, y / 80.0, seed, 21)
                 + 0.100 * Value(x / 27.0, y / 27.0, seed, 22);
        }

        // Interpolate four hashed lattice corners with smoothstep weights.
        internal static double Value(double x, double y, int seed, int channel)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double u = x - x0, v = y - y0;
            // Smoothstep weights give zero slope at each cell edge: u 0.5 maps to 0.5 and u 0.25
            // to 0.15625.
            double fx = u * u * (3 - 2 * u), fy = v * v * (3 - 2 * v);
            double n00 = Hash(x0, y0, seed, channel), n10 = Hash(x0 + 1, y0, seed, channel);
            double n01 = Hash(x0, y0 + 1, seed, channel), n11 = Hash(x0 + 1, y0 + 1, seed, channel);
            double a = n00 + (n10 - n00) * fx, b = n01 + (n11 - n01) * fx;
            return a + (b - a) * fy;
        }

        // Integer hash to uniform [0,1). The channel separates independent
        // noise fields.
        private static double Hash(int x, int y, int seed, int channel)
        {
            int h = x * 73856093 ^ y * 19349663 ^ (seed + channel * 101) * 83492791;
            int v = (h ^ (int)((uint)h >> 13)) * 1540483477;
            // The low 24 bits divided by 2^24 give a value below 1.
            return (int)((uint)(v ^ (int)((uint)v >> 15)) & 16777215u) / 16777216.0;
        }
    }
}
