/*
 * Holds the raid rules as static state and pure calculations. RaidCommandRequest checks server
 * readiness and admin rights before starting a raid. RaidTable reads a YAML raid table and
 * validates all of it before publishing it to static properties. ForDay then maps a day number to
 * a tier, a boss flag and a mob count, and MobsPerPlayer splits that count among players. RaidTime
 * gives the game time at which the next raid night starts. Parse has to succeed before ForDay or
 * MobsPerPlayer run, because they read the values that Parse stores.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Muckheim
{
    internal static class RaidCommandRequest
    {
        /// <summary>
        /// Checks run in order and stop at the first failure: isAdmin is called only once the
        /// server and peer are ready, and startRaid only for an admin. The returned text is either
        /// a refusal or whatever startRaid returns.
        /// </summary>
        internal static string Execute(
            bool isServer,
            bool peerReady,
            Func<bool> isAdmin,
            Func<string> startRaid)
        {
            if (!isServer || !peerReady)
            {
                return "Cannot start a raid: the server connection is not ready.";
            }

            if (!isAdmin())
            {
                return "Cannot start a raid: you are not a server admin.";
            }

            return startRaid();
        }
    }

    internal static class RaidTable
    {
        internal readonly struct Night
        {
            internal readonly int TierIndex;
            internal readonly bool IsBoss;
            internal readonly int Mobs;

            internal Night(int tierIndex, bool isBoss, int mobs)
            {
                TierIndex = tierIndex;
                IsBoss = isBoss;
                Mobs = mobs;
            }
        }

        /// <summary>
        /// Set only by Parse, and only after the whole table has passed Validate.
        /// </summary>
        public static float StopBeforeSunriseSeconds { get; private set; }
        public static float MultiplayerMultiplier { get; private set; }
        public static Tier[] Tiers { get; private set; }
        public static FinalFightSettings FinalFight { get; private set; }

        // The last tier repeats once all earlier tiers are past.
        internal static Night ForDay(int day)
        {
            // Days below 1 count as day 1. Each tier covers NightsUntilBoss raid nights plus one
            // boss night. With tiers of 3 and 2 nights until the boss, day 9 gives remaining 8.
            // That drops 4 for tier 0, and the last tier then takes 4 % 3 = 1, which is an
            // ordinary raid night.
            long remaining = Math.Max(1, day) - 1L;
            for (int tierIndex = 0; tierIndex < Tiers.Length; tierIndex++)
            {
                Tier tier = Tiers[tierIndex];
                // Kept as long so that a NightsUntilBoss of int.MaxValue plus one does not
                // overflow.
                long tierNights = tier.NightsUntilBoss + 1L;
                if (tierIndex == Tiers.Length - 1)
                {
                    remaining %= tierNights;
                }

                if (remaining >= tierNights)
                {
                    remaining -= tierNights;
                    continue;
                }

                // A tier with NightsUntilBoss 0 spans one night, and that night is the boss night.
                bool isBoss = remaining == tier.NightsUntilBoss;
                // Ordinary nights interpolate linearly from MobsFirstNight to MobsLastNight,
                // rounding halves to even. With first 4, last 10 and 4 nights, remaining 0 to 3
                // gives 4, 6, 8, 10. The single-night case uses MobsLastNight directly, which
                // avoids dividing by zero.
                int mobs = isBoss
                    ? tier.MobsDuringBoss
                    : tier.NightsUntilBoss == 1
                        ? tier.MobsLastNight
                        : (int)Math.Round(
                            tier.MobsFirstNight +
                            ((double)tier.MobsLastNight - tier.MobsFirstNight) * remaining /
                            (tier.NightsUntilBoss - 1),
                            MidpointRounding.ToEven);
                return new Night(tierIndex, isBoss, mobs);
            }

            // Validate rejects an empty tier list, so a table stored by Parse never reaches this.
            throw new InvalidOperationException("The raid table has no tiers.");
        }

        /// <summary>
        /// Counts of zero or less give 0, and a single player gets the count unchanged. Otherwise
        /// the total grows by MultiplayerMultiplier for each extra player and is split evenly. With
        /// 10 mobs, 3 players and a multiplier of 0.5, the total is 20 and each player gets
        /// floor(6.667) = 6. The 0.0001 keeps quotients that land just below a whole number from
        /// flooring down, and the result is at least 1.
        /// </summary>
        internal static int MobsPerPlayer(int mobs, int players)
        {
            if (mobs <= 0 || players <= 1)
                return Math.Max(0, mobs);
            double scaled = mobs * (1.0 + MultiplayerMultiplier * (players - 1));
            return Math.Max(1, (int)Math.Floor(scaled / players + 0.0001));
        }

        internal static void Parse(System.IO.TextReader reader)
        {
            // Keys are snake_case (final_fight, water_raid), and a key repeated in one mapping
            // makes deserialization throw.
            Configuration configuration = new YamlDotNet.Serialization.DeserializerBuilder()
                .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.UnderscoredNamingConvention.Instance)
                .WithDuplicateKeyChecking()
                .Build()
                .Deserialize<Configuration>(reader);
            // Validation runs before any assignment, so a bad table throws and leaves the
            // previously loaded values in place.
            Validate(configuration);
            StopBeforeSunriseSeconds = configuration.StopBeforeSunriseSeconds;
            MultiplayerMultiplier = configuration.MultiplayerMultiplier;
            Tiers = configuration.Tiers;
            FinalFight = configuration.FinalFight;
        }

        private static void Validate(Configuration configuration)
        {
            if (configuration == null || float.IsNaN(configuration.StopBeforeSunriseSeconds) ||
                float.IsInfinity(configuration.StopBeforeSunriseSeconds) ||
                configuration.StopBeforeSunriseSeconds <= 0 || configuration.Tiers == null ||
                configuration.Tiers.Length == 0)
            {
                throw new System.IO.InvalidDataException(
                    "The raid table requires valid timing values and at least one tier.");
            }
            if (float.IsNaN(configuration.MultiplayerMultiplier) ||
                float.IsInfinity(configuration.MultiplayerMultiplier) ||
                configuration.MultiplayerMultiplier < 0)
            {
                throw new System.IO.InvalidDataException(
                    "The raid table requires a multiplayer_multiplier of 0 or more.");
            }
            FinalFightSettings finalFight = configuration.FinalFight;
            // The !(x > 0) form also rejects NaN, since every comparison with NaN is false.
            if (finalFight == null || !(finalFight.StartAreaRadius > 0) ||
                float.IsInfinity(finalFight.StartAreaRadius) ||
                !(finalFight.BossHealthMultiplier > 0) || finalFight.BossHealthMultiplier > 1)
            {
                throw new System.IO.InvalidDataException(
                    "The raid table requires a final_fight section with a positive " +
                    "start_area_radius and a boss_health_multiplier in (0, 1].");
            }
            for (int tierIndex = 0; tierIndex < configuration.Tiers.Length; tierIndex++)
            {
                Tier tier = configuration.Tiers[tierIndex];
                // A tier with at least one raid night needs a positive MobsLastNight. With two or
                // more, MobsFirstNight must also be positive and no larger than MobsLastNight, so
                // counts never fall during a tier. The && terms bind tighter than the || terms
                // around them.
                if (tier == null || tier.NightsUntilBoss < 0 || tier.MobsDuringBoss < 0 ||
                    tier.MobsFirstNight < 0 || tier.MobsLastNight < 0 ||
                    tier.NightsUntilBoss >= 1 && tier.MobsLastNight <= 0 ||
                    tier.NightsUntilBoss >= 2 && (tier.MobsFirstNight <= 0 ||
                        tier.MobsLastNight < tier.MobsFirstNight) ||
                    string.IsNullOrWhiteSpace(tier.Boss) || tier.BossLevel < 1 || tier.BossLevel > 3 ||
                    tier.Raid == null || tier.Raid.Length == 0 ||
                    tier.WaterRaid == null || tier.WaterRaid.Length == 0)
                {
                    throw new System.IO.InvalidDataException(
                        "Raid tier " + tierIndex + " requires valid mob counts, a boss, and " +
                        "non-empty raid and water_raid lists.");
                }
                ValidateMobs(tier.Raid, tierIndex);
                ValidateMobs(tier.WaterRaid, tierIndex);
            }
        }

        private static void ValidateMobs(Mob[] mobs, int tierIndex)
        {
            foreach (Mob mob in mobs)
            {
                // Each mob needs a prefab name, a finite positive weight and a level from 1 to 3.
                if (mob == null || string.IsNullOrWhiteSpace(mob.Prefab) ||
                    float.IsNaN(mob.Weight) || float.IsInfinity(mob.Weight) || mob.Weight <= 0 ||
                    mob.Level < 1 || mob.Level > 3)
                {
                    throw new System.IO.InvalidDataException(
                        "Raid tier " + tierIndex + " contains a mob with invalid prefab, weight, or level.");
                }
            }
        }

        internal sealed class Configuration
        {
            public float StopBeforeSunriseSeconds { get; set; }

            // NaN marks a missing key, which Validate rejects.
            public float MultiplayerMultiplier { get; set; } = float.NaN;
            public Tier[] Tiers { get; set; }
            public FinalFightSettings FinalFight { get; set; }
        }

        public sealed class FinalFightSettings
        {
            public float StartAreaRadius { get; set; }
            public float BossHealthMultiplier { get; set; }
        }

        public sealed class Mob
        {
            public string Prefab { get; set; }

            public float Weight { get; set; }

            /// <summary>
            /// A mob without a level key gets level 1.
            /// </summary>
            public int Level { get; set; } = 1;
        }

        public sealed class Tier
        {
            // -1 marks a missing key, which Validate rejects.
            public int NightsUntilBoss { get; set; } = -1;
            public int MobsDuringBoss { get; set; } = -1;
            public int MobsFirstNight { get; set; }
            public int MobsLastNight { get; set; }
            public string BossWarningMessage { get; set; }
            public string RaidWarningMessage { get; set; }
            public Mob[] Raid { get; set; }
            public Mob[] WaterRaid { get; set; }

            public string Boss { get; set; }

            /// <summary>
            /// A tier without a boss_level key gets level 1.
            /// </summary>
            public int BossLevel { get; set; } = 1;

            /// <summary>
            /// Blank or whitespace-only messages come back as null, which means no warning for that
            /// night.
            /// </summary>
            internal string WarningForNight(bool isBoss)
            {
                string warning = isBoss ? BossWarningMessage : RaidWarningMessage;
                return string.IsNullOrWhiteSpace(warning) ? null : warning;
            }
        }
    }

    internal static class RaidTime
    {
        // Fraction of the day at which a night raid starts.
        internal const double NightStartFraction = 0.851;

        /// <summary>
        /// Returns the start of the first raid night after currentTime, on a day later than
        /// lastStartedDay. With dayLength 1000 and lastStartedDay 1, time 2500 gives 2851 and time
        /// 2900 gives 3851. With lastStartedDay 2, time 2500 skips the already raided day and gives
        /// 3851.
        /// </summary>
        internal static double NextRaidTime(double currentTime, long dayLength, int lastStartedDay)
        {
            // The cast truncates, which turns the elapsed time into the number of the current day.
            int raidedDay = Math.Max((int)(currentTime / dayLength), lastStartedDay + 1);
            double nextStart = (raidedDay + NightStartFraction) * dayLength;
            return nextStart <= currentTime
                ? (raidedDay + 1 + NightStartFraction) * dayLength
                : nextStart;
        }
    }
}
