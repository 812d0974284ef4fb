/*
 * Produces fixing points for a piece as coordinate tuples that all share the piece's Y, so every
 * point lies in the plane at that depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velrivia.WallsExchange;

/// <summary>
/// Where a thin stone piece is fixed: one fixing near each of its four corners, set in
/// from the piece's edges by the given distance (never more than half the piece). Pieces
/// other than stone bed and perpend pieces get no fixings.
/// </summary>
public static class CladdingConnections
{
    public static List<(double X, double Y, double Z)> Points(MasonryPiece p, double edge)
    {
        if (p.Label != Resources.Messages.StoneBed() && p.Label != Resources.Messages.StonePerpend())
            return new List<(double, double, double)>();

        // Each inset is clamped against its own axis: a width of 0.5 with an edge of 0.4 gives e =
        // 0.25.
        double e = Math.Min(edge, p.Width / 2.0), t = Math.Min(edge, p.Height / 2.0);
        // When an inset reaches half the piece, its corners coincide, and Distinct then drops the
        // repeated points.
        return new[]
            {
                (p.X + e, p.Y, p.Z + t), (p.X + p.Width - e, p.Y, p.Z + t),
                (p.X + e, p.Y, p.Z + p.Height - t), (p.X + p.Width - e, p.Y, p.Z + p.Height - t)
            }
            .Distinct()
            .ToList();
    }
}
