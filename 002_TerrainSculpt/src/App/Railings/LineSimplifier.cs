/*
 * Chooses which profile samples to keep by iterative Douglas-Peucker splitting. A stack holds
 * index ranges whose endpoints are kept. For each range, the sample that lies furthest vertically
 * from the straight line between the endpoints is kept and splits the range, until no dropped
 * sample exceeds the tolerance.
 */
namespace App.Railings;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Ramer-Douglas-Peucker simplification of a sampled profile over strictly increasing stations.</summary>
internal static class LineSimplifier
{
    /// <summary>Returns the sorted indices between first and last to keep so that no dropped sample deviates from its chord by more than the tolerance.</summary>
    internal static List<int> Simplify(IReadOnlyList<double> stations, IReadOnlyList<double> values, int first, int last, double tolerance)
    {
        // The range must contain at least two samples; a tolerance of 0 keeps every sample that
        // lies off its chord.
        if (tolerance < 0d || !double.IsFinite(tolerance) || first < 0 || last >= stations.Count || last >= values.Count || last <= first)
        {
            throw new ArgumentException(Localization.Messages.iY());
        }

        // The sorted set removes duplicates and yields indices in ascending order.
        var kept = new SortedSet<int> { first, last };
        var pending = new Stack<(int Start, int End)>();
        pending.Push((first, last));
        while (pending.Count > 0)
        {
            (int start, int end) = pending.Pop();
            double span = stations[end] - stations[start];
            // Only the endpoints of each examined range are checked for increasing stations.
            if (span <= 0d)
            {
                throw new ArgumentException(Localization.Messages.iy());
            }

            // Starting from the tolerance means only deviations strictly greater than it cause a
            // split.
            double worst = tolerance;
            int worstIndex = -1;
            for (int i = start + 1; i < end; i++)
            {
                // Example: stations 0,1,2 with values 0,5,0 give a chord value of 0 at i=1 and a
                // deviation of 5, so with tolerance 1 index 1 is kept and the result is [0,1,2].
                double chord = values[start] + (values[end] - values[start]) * (stations[i] - stations[start]) / span;
                double deviation = Math.Abs(values[i] - chord);
                if (deviation > worst)
                {
                    worst = deviation;
                    worstIndex = i;
                }
            }

            // A range with no sample beyond the tolerance adds nothing, and its interior samples
            // are dropped.
            if (worstIndex >= 0)
            {
                kept.Add(worstIndex);
                pending.Push((start, worstIndex));
                pending.Push((worstIndex, end));
            }
        }
        return kept.ToList();
    }
}
