using System;
using System.Collections.Generic;

namespace Muckheim
{
    /// <summary>One location type processed by <see cref="MandatoryLocations.Ensure"/>.
    ///  Forced: variants it forced. Existing: already placed ones.</summary>
    internal sealed class MandatoryLocationResult
    {
        internal string Type;
        internal int Minimum;
        internal int Existing;
        internal List<ForcedLocation> Forced = new List<ForcedLocation>();
    }

    /// <summary>One variant forced by <see cref="MandatoryLocations.Ensure"/>.
    ///  RelaxLevel: how the variant was placed, 0 = intact.</summary>
    internal sealed class ForcedLocation
    {
        internal string Variant;
        internal int RelaxLevel;
    }

    /// <summary>Forces location types up to their minimum count. Types that already exist
    ///  with at least their minimum are left untouched. The main function takes delegates
    ///  without Unity APIs to be unit testable.</summary>
    internal static class MandatoryLocations
    {
        /// <summary>Throws <see cref="InvalidOperationException"/> if a required location
        ///  type could not be forced.</summary>
        internal static List<MandatoryLocationResult> Ensure(LocationCatalog catalog,
            Func<string, int> countPlaced, Func<string, bool> isAvailable,
            Func<string, int> tryPlace, Random rng, Action<string> missingVariant)
        {
            List<MandatoryLocationResult> results = new List<MandatoryLocationResult>();
            foreach (KeyValuePair<string, LocationType> location in catalog.Locations)
            {
                // Minimum.Value relies on Parse having rejected a null minimum.
                int required = location.Value.Minimum.Value;
                if (required == 0)
                    continue;
                MandatoryLocationResult result = new MandatoryLocationResult
                {
                    Type = location.Key, Minimum = required
                };
                foreach (string variant in location.Value.Variants)
                    result.Existing = checked(result.Existing + countPlaced(variant));
                // Types already at their minimum are still reported, with an empty Forced list.
                if (result.Existing >= required)
                {
                    results.Add(result);
                    continue;
                }
                // An unavailable variant is reported once through missingVariant and is never
                // tried.
                List<string> candidates = new List<string>();
                foreach (string variant in location.Value.Variants)
                    if (isAvailable(variant))
                        candidates.Add(variant);
                    else
                        missingVariant(variant);
                // Each round forces one variant. Example: minimum 3 with 1 existing needs two
                // rounds, and the same variant may be forced in more than one round.
                while (result.Existing + result.Forced.Count < required)
                {
                    List<string> remaining = new List<string>(candidates);
                    bool forced = false;
                    while (remaining.Count > 0)
                    {
                        // Candidates are tried in random order without repetition within a round.
                        // tryPlace returns a relax level of 0 or more on success and a negative
                        // value on failure.
                        int i = rng.Next(remaining.Count);
                        string variant = remaining[i];
                        remaining.RemoveAt(i);
                        int relax = tryPlace(variant);
                        if (relax >= 0)
                        {
                            result.Forced.Add(new ForcedLocation
                            {
                                Variant = variant, RelaxLevel = relax
                            });
                            forced = true;
                            break;
                        }
                    }
                    // The method throws when every candidate fails in a round, including when
                    // there are no available candidates at all.
                    if (!forced)
                        throw new InvalidOperationException("Location type '" + location.Key
                            + "' has " + (result.Existing + result.Forced.Count)
                            + " of its required minimum " + required
                            + "; no available variant could be placed. Check the catalog,"
                            + " world size, and biome layout.");
                }
                results.Add(result);
            }
            return results;
        }
    }
}
