/*
 * Maps a named joint style to the edges of its front groove, closes that groove into a
 * cross-section loop through the panel thickness, and turns edges into a point list. Edges lie in
 * a plane where Across runs from 0 to joint along the face and Depth is the offset from it.
 * Outline calls Front, adds a back side and two joining edges, and Sample walks any edge sequence,
 * expanding edges with a Mid point into arc samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrivia.WallsExchange;

public static class JointProfile {
    /// <summary>
    /// Front compares names against the same resource calls; a name it does not match, such as the
    /// one from Cu, gets the straight default edge.
    /// </summary>
    public static readonly string[] Names = [
        Resources.Messages.eK(), Resources.Messages.Fr(),
        Resources.Messages.Cu(), Resources.Messages.Fs(),
        Resources.Messages.ek(), Resources.Messages.CP(),
        Resources.Messages.FR(), Resources.Messages.FS(),
        Resources.Messages.Ca(), Resources.Messages.FT()
    ];

    /// <summary>
    /// Each branch yields at least one edge, which Outline relies on when it reads front[0] and
    /// front[^1]; a Mid point marks an arc through it, and -depth puts the groove on the other
    /// side.
    /// </summary>
    public static List<ProfileEdge> Front(string name, double joint, double depth) {
        var a = new ProfilePoint(0, 0);
        var b = new ProfilePoint(joint, 0);
        return name switch {
            _ when name == Resources.Messages.eK() => [new ProfileEdge(a, b, new ProfilePoint(joint / 2, depth))],
            _ when name == Resources.Messages.ek() => [new ProfileEdge(a, b, new ProfilePoint(joint / 2, -depth))],
            _ when name == Resources.Messages.Fr() => [new ProfileEdge(a, new ProfilePoint(joint / 2, depth)), new ProfileEdge(new ProfilePoint(joint / 2, depth), b)],
            _ when name == Resources.Messages.FS() => [new ProfileEdge(a, new ProfilePoint(joint / 2, -depth)), new ProfileEdge(new ProfilePoint(joint / 2, -depth), b)],
            _ when name == Resources.Messages.Fs() => [new ProfileEdge(new ProfilePoint(0, depth), new ProfilePoint(joint, depth))],
            _ when name == Resources.Messages.FT() => [new ProfileEdge(new ProfilePoint(0, -depth), new ProfilePoint(joint, -depth))],
            _ when name == Resources.Messages.CP() => [new ProfileEdge(a, new ProfilePoint(joint, depth))],
            _ when name == Resources.Messages.FR() => [new ProfileEdge(new ProfilePoint(0, depth), b)],
            _ when name == Resources.Messages.Ca() => [new ProfileEdge(a, new ProfilePoint(joint / 4, 0)),
                              new ProfileEdge(new ProfilePoint(joint / 4, 0), new ProfilePoint(joint * 3 / 4, 0), new ProfilePoint(joint / 2, depth)),
                              new ProfileEdge(new ProfilePoint(joint * 3 / 4, 0), b)],
            _             => [new ProfileEdge(a, b)]
        };
    }

    public static List<ProfileEdge> Outline(string name, double joint, double depth, double thickness, bool both) {
        var front = Front(name, joint, depth);
        List<ProfileEdge> back;
        if (!both) {
            back = [new ProfileEdge(new ProfilePoint(joint, thickness), new ProfilePoint(0, thickness))];
        } else {
            // Mirrors each edge to thickness minus Depth, swapping its ends and reversing the list
            // so the back runs right to left; edge (0,0)-(5,2) with thickness 10 becomes
            // (5,8)-(0,10).
            back = [.. front.Select(e => new ProfileEdge(
                new ProfilePoint(e.End.Across, thickness - e.End.Depth),
                new ProfilePoint(e.Start.Across, thickness - e.Start.Depth),
                e.Mid is null ? null : new ProfilePoint(e.Mid.Value.Across, thickness - e.Mid.Value.Depth))).Reverse()];
        }
        var outline = new List<ProfileEdge>(front);
        // These two joining edges close the loop: front end to back start here, back end to front
        // start below.
        outline.Add(new ProfileEdge(front[^1].End, back[0].Start));
        outline.AddRange(back);
        outline.Add(new ProfileEdge(back[^1].End, front[0].Start));
        return outline;
    }

    /// <summary>
    /// An edge's end point is not emitted, since the next edge's start supplies it; each arc adds
    /// steps-1 interior points.
    /// </summary>
    public static List<ProfilePoint> Sample(IEnumerable<ProfileEdge> edges, int steps = 12) {
        var points = new List<ProfilePoint>();
        foreach (var e in edges) {
            points.Add(e.Start);
            if (e.Mid is not { } m) continue;
            var half = (e.End.Across - e.Start.Across) / 2;
            var height = m.Depth - e.Start.Depth;
            var sign = Math.Sign(height);
            var apex = Math.Abs(height);
            // Circle through both ends and Mid, assuming equal end depths and Mid half-way across:
            // half 5, apex 2 gives radius 29/4 = 7.25 and center -5.25, so dx 0 yields depth 2 and
            // dx ±5 yields 0.
            var radius = (half * half + apex * apex) / (2 * apex);
            var center = apex - radius;
            for (var i = 1; i < steps; i++) {
                var across = e.Start.Across + ((e.End.Across - e.Start.Across) * i / steps);
                var dx = across - (e.Start.Across + e.End.Across) / 2;
                // Math.Max keeps rounding from passing a negative to Sqrt near the ends.
                points.Add(new ProfilePoint(across, e.Start.Depth + (sign * (center + Math.Sqrt(Math.Max(0, (radius * radius) - (dx * dx)))))));
            }
        }
        return points;
    }
}
