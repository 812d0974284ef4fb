/*
 * Stand-in for the Revit API's geometry maths: points and vectors, transforms, bounded lines and
 * arcs with their parameters, projection and tessellation. Lengths are in feet and angles in
 * radians, as in Revit.
 */
namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero { get; } = new(0, 0, 0);
        public static XYZ BasisX { get; } = new(1, 0, 0);
        public static XYZ BasisY { get; } = new(0, 1, 0);
        public static XYZ BasisZ { get; } = new(0, 0, 1);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var length = GetLength(); return length < 1e-12 ? Zero : this / length; }
        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
        public XYZ CrossProduct(XYZ other) => new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public XYZ Add(XYZ other) => this + other;
        public XYZ Subtract(XYZ other) => this - other;
        public XYZ Multiply(double value) => this * value;
        public XYZ Negate() => -this;
        public bool IsAlmostEqualTo(XYZ other) => DistanceTo(other) < 1e-9;
        public double AngleTo(XYZ other) => Math.Acos(Math.Max(-1, Math.Min(1, Normalize().DotProduct(other.Normalize()))));
        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double value) => new(a.X * value, a.Y * value, a.Z * value);
        public static XYZ operator *(double value, XYZ a) => a * value;
        public static XYZ operator /(XYZ a, double value) => new(a.X / value, a.Y / value, a.Z / value);
        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV operator +(UV a, UV b) => new(a.U + b.U, a.V + b.V);
        public static UV operator *(UV a, double value) => new(a.U * value, a.V * value);
    }

    /// <summary>An affine map: Origin plus the images of the three basis vectors.</summary>
    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new();
        public static Transform CreateTranslation(XYZ offset) => new() { Origin = offset };

        /// <summary>Rotation by angle about an axis through the origin (right-hand rule).</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            return new() { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public bool HasReflection => BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0;
        public Transform ScaleBasis(double scale) => new() { Origin = Origin, BasisX = BasisX * scale, BasisY = BasisY * scale, BasisZ = BasisZ * scale };

        /// <summary>This transform applied after the other one.</summary>
        public Transform Multiply(Transform right) => new() { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };

        public static Transform CreateReflection(Plane plane)
        {
            XYZ Reflect(XYZ v) => v - plane.Normal * (2 * v.DotProduct(plane.Normal));
            return new() { BasisX = Reflect(XYZ.BasisX), BasisY = Reflect(XYZ.BasisY), BasisZ = Reflect(XYZ.BasisZ), Origin = plane.Normal * (2 * plane.Origin.DotProduct(plane.Normal)) };
        }

        /// <summary>The inverse map, by the adjugate of the basis matrix.</summary>
        public Transform Inverse
        {
            get
            {
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                var det = a.DotProduct(b.CrossProduct(c));
                XYZ r0 = b.CrossProduct(c) / det, r1 = c.CrossProduct(a) / det, r2 = a.CrossProduct(b) / det;
                var inverse = new Transform { BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z) };
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    }

    public class BoundingBoxXYZ
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new(minU, minV); Max = new(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public abstract class GeometryObject { }


    public enum SetComparisonResult { Disjoint, Overlap, Subset, Superset, Equal }

    /// <summary>The closest point found by a projection, its raw curve parameter or surface UV, and the distance.</summary>
    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Distance { get; internal set; }
    }

    /// <summary>
    /// A curve over a raw parameter range [start, end]; normalized parameters map that range to
    /// [0, 1]. Unbound curves are not made here.
    /// </summary>
    public abstract partial class Curve : GeometryObject
    {
        private protected double start, end;
        public bool IsBound => true;
        public Reference Reference { get; internal set; }
        public double GetEndParameter(int index) => index == 0 ? start : end;
        public XYZ GetEndPoint(int index) => PointAt(index == 0 ? start : end);
        public double ComputeRawParameter(double normalized) => start + (end - start) * normalized;
        public double ComputeNormalizedParameter(double raw) => (raw - start) / (end - start);
        public XYZ Evaluate(double parameter, bool normalized) => PointAt(normalized ? ComputeRawParameter(parameter) : parameter);
        public abstract double Length { get; }
        private protected abstract XYZ PointAt(double raw);
        private protected abstract XYZ TangentAt(double raw);
        private protected abstract XYZ SecondDerivativeAt(double raw);
        private protected abstract Curve Copy();

        /// <summary>Origin is the point, BasisX the first derivative and BasisY the second, both with respect to the raw parameter.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var raw = normalized ? ComputeRawParameter(parameter) : parameter;
            var first = TangentAt(raw);
            var second = SecondDerivativeAt(raw);
            return new() { Origin = PointAt(raw), BasisX = first, BasisY = second, BasisZ = first.CrossProduct(second) };
        }

        public Curve Clone() => Copy();

        public void MakeBound(double startParameter, double endParameter)
        {
            if (endParameter <= startParameter) throw new Exceptions.ArgumentException("The curve parameters must increase.");
            start = startParameter;
            end = endParameter;
        }

        /// <summary>The closest point on the bound curve, found by sampling and then narrowing the best interval.</summary>
        public IntersectionResult Project(XYZ point)
        {
            // Revit finds the closest point directly. Here 65 evenly spaced samples pick the best
            // parameter, and then 100 ternary steps narrow it within one sample step on either
            // side. A point whose nearest spot lies in a narrow dip between samples can get a
            // nearby local minimum instead.
            const int samples = 64;
            double best = start, bestDistance = double.MaxValue, step = (end - start) / samples;
            for (int i = 0; i <= samples; i++)
            {
                var t = start + step * i;
                var d = PointAt(t).DistanceTo(point);
                if (d < bestDistance) { bestDistance = d; best = t; }
            }
            double low = Math.Max(start, best - step), high = Math.Min(end, best + step);
            for (int i = 0; i < 100; i++)
            {
                double a = low + (high - low) / 3, b = high - (high - low) / 3;
                if (PointAt(a).DistanceTo(point) < PointAt(b).DistanceTo(point)) high = b; else low = a;
            }
            var parameter = (low + high) / 2;
            var closest = PointAt(parameter);
            return new() { XYZPoint = closest, Parameter = parameter, Distance = closest.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        /// <summary>
        /// Revit tessellates to its own display tolerance. This stub gives a line its two end
        /// points and cuts any other curve into steps of at most 5 degrees of raw parameter, with
        /// at least two steps. A quarter arc of π/2 therefore gets 18 steps and 19 points.
        /// </summary>
        public IList<XYZ> Tessellate()
        {
            var count = this is Line ? 1 : Math.Max(2, (int)Math.Ceiling(Math.Abs(end - start) / (Math.PI / 36)));
            return Enumerable.Range(0, count + 1).Select(i => PointAt(start + (end - start) * i / count)).ToList();
        }

        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();
        /// <summary>The curve moved sideways by distance, to the right of its direction when seen from the reference vector.</summary>
        public abstract Curve CreateOffset(double distance, XYZ referenceVector);
    }

    public class Line : Curve
    {
        private XYZ origin, direction;
        public XYZ Origin => origin;
        public XYZ Direction => direction;
        public override double Length => end - start;

        public static Line CreateBound(XYZ first, XYZ second)
        {
            var length = first.DistanceTo(second);
            // Revit refuses lines shorter than the application's short-curve tolerance. This stub
            // only refuses ends closer than 1e-9 feet, so it makes very short lines that Revit
            // would reject.
            if (length < 1e-9) throw new Exceptions.ArgumentException("The two points are too close to make a line.");
            return new Line { origin = first, direction = (second - first) / length, start = 0, end = length };
        }

        private protected override XYZ PointAt(double raw) => origin + direction * raw;
        private protected override XYZ TangentAt(double raw) => direction;
        private protected override XYZ SecondDerivativeAt(double raw) => XYZ.Zero;
        private protected override Curve Copy() => (Line)MemberwiseClone();
        public override Curve CreateTransformed(Transform transform) => CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)));
        public override Curve CreateReversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));

        public override Curve CreateOffset(double distance, XYZ referenceVector)
        {
            var side = direction.CrossProduct(referenceVector).Normalize() * distance;
            return CreateBound(GetEndPoint(0) + side, GetEndPoint(1) + side);
        }
    }

    /// <summary>A circular arc: Center + Radius (cos t XDirection + sin t YDirection) for t in the raw range.</summary>
    public class Arc : Curve
    {
        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get; private set; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        public override double Length => Radius * (end - start);

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0 || endAngle <= startAngle) throw new Exceptions.ArgumentException("The arc radius and angles are not valid.");
            return new Arc { Center = center, Radius = radius, XDirection = xAxis.Normalize(), YDirection = yAxis.Normalize(), start = startAngle, end = endAngle };
        }

        /// <summary>The arc from end0 to end1 that passes through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0 - pointOnArc, b = end1 - pointOnArc, normal = a.CrossProduct(b);
            var n2 = normal.DotProduct(normal);
            if (n2 < 1e-18) throw new Exceptions.ArgumentException("The three points are on one line.");
            var center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(normal) / (2 * n2);
            var x = (end0 - center).Normalize();
            var unitNormal = normal.Normalize();
            // Orient the arc so that it runs from end0 through pointOnArc to end1.
            var y = unitNormal.CrossProduct(x);
            double Angle(XYZ p) { var v = p - center; var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            if (Angle(pointOnArc) > Angle(end1)) y = -y;
            return Create(center, (end0 - center).GetLength(), 0, Angle(end1), x, y);
        }

        private protected override XYZ PointAt(double raw) => Center + (XDirection * Math.Cos(raw) + YDirection * Math.Sin(raw)) * Radius;
        private protected override XYZ TangentAt(double raw) => (YDirection * Math.Cos(raw) - XDirection * Math.Sin(raw)) * Radius;
        private protected override XYZ SecondDerivativeAt(double raw) => -(XDirection * Math.Cos(raw) + YDirection * Math.Sin(raw)) * Radius;
        private protected override Curve Copy() => (Arc)MemberwiseClone();

        public override Curve CreateTransformed(Transform transform) =>
            Create(transform.OfPoint(Center), Radius, start, end, transform.OfVector(XDirection), transform.OfVector(YDirection));

        public override Curve CreateReversed() => Create(GetEndPoint(1), GetEndPoint(0), Evaluate(0.5, true));

        public override Curve CreateOffset(double distance, XYZ referenceVector)
        {
            // A positive distance moves the arc to the right of its direction, outwards when it turns left about the reference.
            var radius = Radius + (Normal.DotProduct(referenceVector) >= 0 ? distance : -distance);
            return Create(Center, radius, start, end, XDirection, YDirection);
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = [];
        public static CurveLoop Create(IList<Curve> curves) { var loop = new CurveLoop(); loop.curves.AddRange(curves); return loop; }
        public bool Append(Curve curve) { curves.Add(curve); return true; }
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Plane : IDisposable
    {
        public void Dispose() { }
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new() { Normal = normal.Normalize(), Origin = origin };
    }
}
