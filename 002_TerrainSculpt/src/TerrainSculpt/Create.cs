/*
 * Sweeps a planar profile along one or more guide curves into a chain of lofted solids, and
 * provides range and key helpers. CreateLoftSolids tags every path with id 0 and passes them to
 * BuildLoftSegments. BuildLoftSegments samples each curve at parameters chosen by
 * AddTessellationParameters and merges the joints between consecutive paths into shared stations.
 * It closes the chain when its ends meet, places the profile in a frame at each station and lofts
 * each neighbouring pair of section loops. CurveRanges maps angles onto a range, splits covered
 * spans of [0,1] at their boundaries and merges lists keeping the first item per key, with Span as
 * its value type.
 */
using App.Railings;

namespace TerrainSculpt
{
    internal static class LoftFactory
    {
        /// <summary>
        /// Returns only the solids; the section ids are dropped after tagging every path with 0.
        /// </summary>
        internal static System.Collections.Generic.List<Autodesk.Revit.DB.Solid> CreateLoftSolids(System.Collections.Generic.List<Autodesk.Revit.DB.Curve> paths, DisplaySettings settings, System.Collections.Generic.List<Autodesk.Revit.DB.Curve> profile, System.Collections.Generic.List<Autodesk.Revit.DB.Face> faces)
        {
            return System.Linq.Enumerable.ToList<Autodesk.Revit.DB.Solid>(System.Linq.Enumerable.Select<System.ValueTuple<int, Autodesk.Revit.DB.Solid>, Autodesk.Revit.DB.Solid>(BuildLoftSegments(paths, System.Linq.Enumerable.ToList<int>(System.Linq.Enumerable.Select<Autodesk.Revit.DB.Curve, int>(paths, c => 0)), settings, profile, faces), p => p.Item2));
        }

        /// <summary>
        /// Builds stations (point, unit tangent, surface normal, section id) along all paths in
        /// order, then returns one loft solid per pair of neighbouring stations, tagged with the
        /// section id of the later station. pathIds needs at least as many entries as paths, and
        /// fewer than two stations give an empty list.
        /// </summary>
        internal static System.Collections.Generic.List<System.ValueTuple<int, Autodesk.Revit.DB.Solid>> BuildLoftSegments(System.Collections.Generic.List<Autodesk.Revit.DB.Curve> paths, System.Collections.Generic.List<int> pathIds, DisplaySettings settings, System.Collections.Generic.List<Autodesk.Revit.DB.Curve> profile, System.Collections.Generic.List<Autodesk.Revit.DB.Face> faces)
        {
            System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> points = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> tangents = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> normals = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            System.Collections.Generic.List<int> sectionIds = new System.Collections.Generic.List<int>();

            for (int i = 0; i < paths.Count; i++)
            {
                Autodesk.Revit.DB.Curve path = paths[i];
                System.Collections.Generic.List<double> parameters = new System.Collections.Generic.List<double>() { 0 };
                // The profile radius is the largest distance from the origin of any tessellated
                // profile point, so the sampler can allow for how far swept profile edges lie from
                // the path.
                AddTessellationParameters(path, 0, 1, parameters, 0, System.Linq.Enumerable.Max<Autodesk.Revit.DB.XYZ>(System.Linq.Enumerable.SelectMany<Autodesk.Revit.DB.Curve, Autodesk.Revit.DB.XYZ>(profile, c => c.Tessellate()), v => v.GetLength()));
                foreach (double parameter in parameters)
                {
                    // Parameter 0 of each path after the first is merged into the previous path's
                    // last station instead of being added, so a joint yields one shared section
                    // and no zero-length loft; that station keeps the previous path's section id.
                    if (i > 0 && parameter == 0)
                    {
                        Autodesk.Revit.DB.XYZ joinedTangent = tangents[tangents.Count - 1] + path.ComputeDerivatives(0, true).BasisX.Normalize();
                        // Tangents that nearly cancel, with a sum shorter than 0.1 as when the
                        // next path doubles back, cannot give a frame, so this throws.
                        if (joinedTangent.GetLength() < 0.1) throw new System.ArgumentException(Localization.Messages.FS());
                        points[points.Count - 1] = (points[points.Count - 1] + path.GetEndPoint(0)) * 0.5;
                        tangents[tangents.Count - 1] = joinedTangent.Normalize();
                        Autodesk.Revit.DB.XYZ faceNormal = WallGeometry.GetNearestFaceNormal(faces, path.Evaluate(0.0001, true), settings.Bottom);
                        normals[normals.Count - 1] = (normals[normals.Count - 1] + faceNormal).Normalize();
                    }
                    else
                    {
                        Autodesk.Revit.DB.XYZ point = path.Evaluate(parameter, true);
                        points.Add(point);
                        sectionIds.Add(pathIds[i]);
                        tangents.Add(path.ComputeDerivatives(parameter, true).BasisX.Normalize());
                        // The 20000 limit counts stations across all paths together, bounding the
                        // number of lofts.
                        if (points.Count > 20000)
                        {
                            throw new System.ArgumentException(Localization.Messages.Fs());
                        }
                        // Clamping keeps the face lookup slightly inside the curve ends, so
                        // parameter 0 samples at 0.0001 and 1 at 0.9999.
                        normals.Add(WallGeometry.GetNearestFaceNormal(faces, path.Evaluate(System.Math.Clamp(parameter, 0.0001, 0.9999), true), settings.Bottom));
                    }
                }
            }

            // A chain whose first and last stations lie within LandscapeBuilder.ToFeet(0.5) is
            // treated as closed. Both ends take the averaged point, tangent and normal, so the
            // last loft meets the first exactly.
            if (points.Count > 2 && points[0].DistanceTo(points[points.Count - 1]) < LandscapeBuilder.ToFeet(0.5))
            {
                Autodesk.Revit.DB.XYZ closingTangent = tangents[0] + tangents[tangents.Count - 1];
                if (closingTangent.GetLength() < 0.1) throw new System.ArgumentException(Localization.Messages.FT());
                Autodesk.Revit.DB.XYZ closingPoint = (points[0] + points[points.Count - 1]) * 0.5;
                Autodesk.Revit.DB.XYZ closingNormal = (normals[0] + normals[normals.Count - 1]).Normalize();
                points[0] = points[points.Count - 1] = closingPoint;
                tangents[0] = tangents[tangents.Count - 1] = closingTangent.Normalize();
                normals[0] = normals[normals.Count - 1] = closingNormal;
            }

            System.Collections.Generic.List<Autodesk.Revit.DB.CurveLoop> loops = new System.Collections.Generic.List<Autodesk.Revit.DB.CurveLoop>();
            for (int k = 0; k < points.Count; k++)
            {
                Autodesk.Revit.DB.XYZ tangent = tangents[k];
                // Subtracting the tangent component leaves up perpendicular to the path; a normal
                // parallel to the tangent leaves almost nothing and throws.
                Autodesk.Revit.DB.XYZ up = normals[k] - tangent * normals[k].DotProduct(tangent);
                if (up.GetLength() < 0.00000001) throw new System.ArgumentException(Localization.Messages.Ft());
                up = up.Normalize();
                // Taking up × tangent makes (side, up, tangent) right-handed, so the profile's
                // local XY plane maps onto the plane normal to the path and its Z onto the path
                // direction.
                Autodesk.Revit.DB.XYZ side = up.CrossProduct(tangent).Normalize();
                Autodesk.Revit.DB.Transform frame = Autodesk.Revit.DB.Transform.Identity;
                // The section shifts sideways by settings.Offset and along world Z, not the local
                // up, by settings.Vertical, both converted by LandscapeBuilder.ToFeet.
                frame.Origin = points[k] + side * LandscapeBuilder.ToFeet(settings.Offset) + Autodesk.Revit.DB.XYZ.BasisZ * LandscapeBuilder.ToFeet(settings.Vertical);
                frame.BasisX = side;
                frame.BasisY = up;
                frame.BasisZ = tangent;
                loops.Add(Autodesk.Revit.DB.CurveLoop.Create(System.Linq.Enumerable.ToList<Autodesk.Revit.DB.Curve>(System.Linq.Enumerable.Select<Autodesk.Revit.DB.Curve, Autodesk.Revit.DB.Curve>(profile, c => c.CreateTransformed(frame)))));
            }

            System.Collections.Generic.List<System.ValueTuple<int, Autodesk.Revit.DB.Solid>> result = new System.Collections.Generic.List<System.ValueTuple<int, Autodesk.Revit.DB.Solid>>();
            // Lofting consecutive loops gives one solid fewer than there are loops, and solid n
            // spans loops n-1 and n.
            for (int n = 1; n < loops.Count; n++)
            {
                Autodesk.Revit.DB.Solid solid = Autodesk.Revit.DB.GeometryCreationUtilities.CreateLoftGeometry(new Autodesk.Revit.DB.CurveLoop[] { loops[n - 1], loops[n] }, new Autodesk.Revit.DB.SolidOptions(Autodesk.Revit.DB.ElementId.InvalidElementId, Autodesk.Revit.DB.ElementId.InvalidElementId));
                // A null or near-zero-volume loft throws instead of being returned.
                if (solid == null || solid.Volume < 0.000000001) throw new System.ArgumentException(Localization.Messages.FU());
                result.Add(new System.ValueTuple<int, Autodesk.Revit.DB.Solid>(sectionIds[n], solid));
            }
            return result;
        }

        /// <summary>
        /// Recursively bisects the normalized range [start, end] and appends the end of each
        /// accepted piece to parameters. Because the left half is always handled first, the list
        /// stays increasing after the caller's initial 0. On a straight line the deviation and the
        /// angle are both zero, so only 1 is added and the stations sit at 0 and 1.
        /// </summary>
        private static void AddTessellationParameters(Autodesk.Revit.DB.Curve curve, double start, double end, System.Collections.Generic.List<double> parameters, int depth, double profileRadius)
        {
            Autodesk.Revit.DB.XYZ startPoint = curve.Evaluate(start, true);
            Autodesk.Revit.DB.XYZ endPoint = curve.Evaluate(end, true);
            double middle = (start + end) * 0.5;
            double deviation = curve.Evaluate(middle, true).DistanceTo((startPoint + endPoint) * 0.5);
            Autodesk.Revit.DB.XYZ startTangent = curve.ComputeDerivatives(start, true).BasisX.Normalize();
            Autodesk.Revit.DB.XYZ endTangent = curve.ComputeDerivatives(end, true).BasisX.Normalize();
            double angle = System.Math.Acos(System.Math.Clamp(startTangent.DotProduct(endTangent), -1, 1));
            // A piece is split when the midpoint's distance from the chord, plus the sag
            // profileRadius*(1-cos(angle/2)) of a profile point turning through the tangent angle,
            // exceeds LandscapeBuilder.ToFeet(0.25). It is also split when the end tangents differ
            // by more than about 0.087 radians (5 degrees).
            if (deviation + profileRadius * (1 - System.Math.Cos(angle * 0.5)) > LandscapeBuilder.ToFeet(0.25) || angle > 0.08726646259971647)
            {
                // Reaching depth 14 or holding more than 4096 parameters throws instead of
                // subdividing further, which bounds the work on curves that never flatten.
                if (depth >= 14 || parameters.Count > 4096) throw new System.ArgumentException(Localization.Messages.Fu());
                AddTessellationParameters(curve, start, middle, parameters, depth + 1, profileRadius);
                AddTessellationParameters(curve, middle, end, parameters, depth + 1, profileRadius);
            }
            else
            {
                parameters.Add(end);
            }
        }
    }
}

namespace TerrainSculpt
{
    internal static class CurveRanges
    {
        /// <summary>
        /// Shifts angle by whole turns of 2π to the copy nearest the midpoint of [start, end], then
        /// returns its fraction along that range clamped to [0,1]. For start 0, end π/2 and angle
        /// 9π/4, the midpoint is π/4 and round((π/4−9π/4)/2π) = −1, so angle becomes π/4 and the
        /// result is 0.5.
        /// </summary>
        internal static double GetNormalizedPosition(double angle, double start, double end)
        {
            double fullTurn = 2 * System.Math.PI;
            angle += System.Math.Round(((start + end) * 0.5 - angle) / fullTurn) * fullTurn;
            return System.Math.Clamp((angle - start) / (end - start), 0, 1);
        }

        /// <summary>
        /// Splits [0,1] at every span boundary, merges boundaries within tolerance and returns each
        /// piece whose midpoint lies inside some input span. With tolerance 0.01, spans [0,0.4] and
        /// [0.6,1] give boundaries 0, 0.4, 0.6 and 1. Pieces [0,0.4] and [0.6,1] are kept, and
        /// [0.4,0.6] is dropped because its midpoint 0.5 is uncovered. Empty input returns an empty
        /// list.
        /// </summary>
        internal static System.Collections.Generic.List<Span> FindGaps(System.Collections.Generic.IEnumerable<Span> spans, double tolerance)
        {
            if (!double.IsFinite(tolerance) || tolerance <= 0) throw new System.ArgumentException(Localization.Messages.FV());
            System.Collections.Generic.List<Span> source = System.Linq.Enumerable.ToList<Span>(spans);
            // Any span that is not finite, leaves [0,1] or is reversed throws before any work
            // begins.
            if (System.Linq.Enumerable.Any<Span>(source, s => !double.IsFinite(s.Start + s.End) || s.Start < 0 || s.End > 1 || s.End < s.Start)) throw new System.ArgumentException(Localization.Messages.Fv());
            System.Collections.Generic.List<double> boundaries = System.Linq.Enumerable.ToList<double>(System.Linq.Enumerable.OrderBy<double, double>(System.Linq.Enumerable.SelectMany<Span, double>(source, s => new double[] { s.Start, s.End }), v => v));
            System.Collections.Generic.List<double> merged = new System.Collections.Generic.List<double>();
            foreach (double boundary in boundaries)
            {
                // Each boundary is compared with the last kept one, not the last seen, so 0, 0.006
                // and 0.012 with tolerance 0.01 keep 0 and 0.012.
                if (merged.Count == 0 || boundary - merged[merged.Count - 1] > tolerance) merged.Add(boundary);
            }

            System.Collections.Generic.List<Span> gaps = new System.Collections.Generic.List<Span>();
            for (int j = 1; j < merged.Count; j++)
            {
                double left = merged[j - 1];
                double right = merged[j];
                double mid = (left + right) * 0.5;
                if (right - left > tolerance && System.Linq.Enumerable.Any<Span>(source, s => mid >= s.Start && mid <= s.End)) gaps.Add(new Span(left, right));
            }
            return gaps;
        }

        /// <summary>
        /// Returns one item per key, in order of each key's first appearance. By default items win
        /// over additions with the same key and unseen addition keys are appended, so items [a1,b1]
        /// with additions [b2,c1,c2] give [a1,b1,c1]. With removeAdditions, items whose key appears
        /// in additions are dropped and nothing is appended, giving [a1]. Duplicate keys within
        /// items also reduce to their first.
        /// </summary>
        internal static System.Collections.Generic.List<TItem> MergeByKey<TItem, TKey>(System.Collections.Generic.IEnumerable<TItem> items, System.Collections.Generic.IEnumerable<TItem> additions, System.Func<TItem, TKey> keySelector, bool removeAdditions = false)
        {
            // Only the first addition per key counts, both for appending and for the key set used
            // in removal.
            System.Collections.Generic.List<TItem> firstAdditions = System.Linq.Enumerable.ToList<TItem>(System.Linq.Enumerable.Select<System.Linq.IGrouping<TKey, TItem>, TItem>(System.Linq.Enumerable.GroupBy<TItem, TKey>(additions, keySelector), g => System.Linq.Enumerable.First<TItem>(g)));
            System.Collections.Generic.HashSet<TKey> keys = new System.Collections.Generic.HashSet<TKey>(System.Linq.Enumerable.Select<TItem, TKey>(firstAdditions, keySelector));
            return System.Linq.Enumerable.ToList<TItem>(System.Linq.Enumerable.Select<System.Linq.IGrouping<TKey, TItem>, TItem>(System.Linq.Enumerable.GroupBy<TItem, TKey>(removeAdditions ? System.Linq.Enumerable.Where<TItem>(items, item => !keys.Contains(keySelector(item))) : System.Linq.Enumerable.Concat<TItem>(items, firstAdditions), keySelector), g => System.Linq.Enumerable.First<TItem>(g)));
        }

        /// <summary>
        /// Immutable pair of positions used by FindGaps. Equality compares both values with the
        /// default double comparer, under which NaN equals NaN.
        /// </summary>
        internal readonly struct Span : System.IEquatable<Span>
        {
            public Span(double Start, double End)
            {
                this.Start = Start;
                this.End = End;
            }

            public double Start { get; init; }

            public double End { get; init; }

            /// <summary>
            /// The text is built from localized pieces around the members written by PrintMembers.
            /// </summary>
            public override string ToString()
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Append(Localization.Messages.LJ());
                builder.Append(Localization.Messages.fh());
                if (this.PrintMembers(builder)) builder.Append(' ');
                builder.Append('}');
                return builder.ToString();
            }

            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append(Localization.Messages.Lj());
                builder.Append(Start.ToString());
                builder.Append(Localization.Messages.LK());
                builder.Append(End.ToString());
                return true;
            }

            public static bool operator !=(Span left, Span right) => !(left == right);

            public static bool operator ==(Span left, Span right) => left.Equals(right);

            /// <summary>
            /// Combining the member hashes with a fixed multiplier makes swapped Start and End
            /// values generally hash differently.
            /// </summary>
            public override int GetHashCode() => System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(Start) * -1521134295 + System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(End);

            public override bool Equals(object obj) => obj is Span && Equals((Span)obj);

            public bool Equals(Span other) => System.Collections.Generic.EqualityComparer<double>.Default.Equals(Start, other.Start) && System.Collections.Generic.EqualityComparer<double>.Default.Equals(End, other.End);

            /// <summary>
            /// Allows tuple-style deconstruction such as var (s, e) = span.
            /// </summary>
            public void Deconstruct(out double start, out double end)
            {
                start = Start;
                end = End;
            }
        }
    }
}
