/*
 * Checks whether a candidate site fits a wreck-and-camp layout by sampling terrain at fixed
 * offsets from the origin through the supplied height, meadows and occupancy callbacks. Every
 * sample must be finite, at least 0.3 above water, in meadows, unoccupied and close enough to a
 * reference height. The first failing sample ends the search, and its reason is returned.
 */
using System;

namespace HexDvergrAllies.Core.Features.Progression;

internal static class DvergrStarterTerrainRules
{
    internal static bool Evaluate(Func<float, float, float> height,
        Func<float, float, bool> meadows, Func<float, float, bool> occupied,
        float waterLevel, out string reason, bool includeWreck = true)
    {
        // The reference heights are the wreck site at the origin and the camp 14 units along z;
        // the camp's own sample is tested first.
        float wrecksite = height(0f, 0f), camp = height(0f, 14f);
        if (!CheckSample(0f, 14f, camp, 0.75f, height, meadows, occupied, waterLevel,
            "CampSlope", out reason))
        {
            return false;
        }

        // A 5 by 7 grid (x from -4 to 4, z from -4 to 8, step 2) must stay within 2.5 of the wreck
        // height; includeWreck false skips the whole grid because the condition fails before the
        // first pass.
        for (float z = -4f; includeWreck && z <= 8f; z += 2f)
        {
            for (float x = -4f; x <= 4f; x += 2f)
            {
                if (!CheckSample(x, z, wrecksite, 2.5f, height, meadows, occupied, waterLevel,
                    "WreckSlope", out reason))
                {
                    return false;
                }
            }
        }

        // A 3 by 3 pad around the camp (x -2 to 2, z 12 to 16) must stay within 0.75 of the camp
        // height.
        for (float z = 12f; z <= 16f; z += 2f)
        {
            for (float x = -2f; x <= 2f; x += 2f)
            {
                if (!CheckSample(x, z, camp, 0.75f, height, meadows, occupied, waterLevel,
                    "CampSlope", out reason))
                {
                    return false;
                }
            }
        }

        // An access strip along x = 0 up to z = 20 must stay within 3 of the camp height; it
        // starts at 8 with the wreck (7 samples) and at 10 without it (6 samples).
        for (float z = includeWreck ? 8f : 10f; z <= 20f; z += 2f)
        {
            if (!CheckSample(0f, z, camp, 3f, height, meadows, occupied, waterLevel,
                "AccessSlope", out reason))
            {
                return false;
            }
        }

        reason = null;
        return true;
    }

    private static bool CheckSample(float x, float z, float reference, float maximumDelta,
        Func<float, float, float> height, Func<float, float, bool> meadows,
        Func<float, float, bool> occupied, float waterLevel, string slopeReason, out string reason)
    {
        float value = height(x, z);
        reason = null;
        // The checks run in this order, so a sample that is both under water and outside meadows
        // reports WetFootprint.
        if (float.IsNaN(value) || float.IsInfinity(value) || value < waterLevel + 0.3f)
        {
            reason = "WetFootprint";
        }
        else if (!meadows(x, z))
        {
            reason = "BiomeBoundary";
        }
        else if (occupied(x, z))
        {
            reason = "NearbyLocation";
        }
        else if (Math.Abs(value - reference) > maximumDelta)
        {
            reason = slopeReason;
        }

        return reason == null;
    }
}
