/*
 * Turns a cross-section and each wall's path into edging solids and writes them to the model.
 * CreateWallCuts filters the walls and takes its section from CreateSectionCurves or from a
 * profile element. It builds the solids through WallShapeSync and writes them in one transaction.
 * BuildWallSolidsFromCurves lofts loops that mix lines and curves, extrudes straight runs and
 * trims them with MiterNormal planes, and sweeps single curves. ProjectArcOntoPlane, Z and Descend
 * drop an arc straight down onto a sloped plane, where it becomes an ellipse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Railings;
using Autodesk.Revit.DB;

namespace TerrainSculpt
{
    static class WallBuilder
    {
        /// <summary>
        /// Builds a closed outline in the XY plane, centred on X = 0 with its base on Y = 0. Width
        /// is the full width, so it is halved. Kind picks a five-sided ridge, a four-sided outline
        /// with a sloped top, or a rectangle.
        /// </summary>
        internal static List<Curve>
        CreateSectionCurves(DisplaySettings Parameters)
        {
            // Summing all four values lets one IsFinite check catch a NaN or infinity in any of
            // them, Offset and Vertical included.
            if (Parameters.Width < 20
             || Parameters.Height < 5
             || !Double.IsFinite(Parameters.Width + Parameters.Height
                               + Parameters.Offset + Parameters.Vertical))
                throw new ArgumentException(Localization.Messages.SizeError);

            double
            Width = LandscapeBuilder.ToFeet(Parameters.Width) / 2;
            double
            Height = LandscapeBuilder.ToFeet(Parameters.Height);
            XYZ[]
            Points = { new(-Width, 0, 0), new(Width, 0, 0), };
            // Example, Section with half width 100 and Height 100 after conversion: the points are
            // (-100,0), (100,0), (100,60), (0,100) and (-100,60).
            if (Parameters.Kind == Localization.Messages.Section)
                Points =
                [..Points, new(Width, Height * 0.6, 0), new(0, Height, 0),
                           new(-Width, Height * 0.6, 0)];
            else if (Parameters.Kind == Localization.Messages.Pedestal)
                Points =
                [..Points, new(Width, Height * 0.6, 0), new(-Width, Height, 0)];
            else
                Points =
                [..Points, new(Width, Height, 0), new(-Width, Height, 0)];

            // The modulo joins the last point back to the first, so n points give n lines forming
            // a closed loop.
            return [.. Enumerable.Range(0, Points.Length).Select(Selection
                => (Curve)Line.CreateBound(Points[Selection],
                                           Points[(Selection + 1) % Points.Length]))];
        }

        internal static List<Curve>
        GetWallCurves(Wall Section)
        {
            return BuildWallCurves(Section, false);
        }

        internal static List<Curve>
        GetWallOutlineCurves(Wall Section)
        {
            return BuildWallCurves(Section, true);
        }

        internal static List<Curve>
        BuildWallCurves(Wall Section, bool Decorative)
        {
            return WallGeometry.TraceWallOutline(Section, Decorative);
        }

        #region Spline

        /// <summary>
        /// Projects along Z onto the plane through Origin with Normal. The normal needs a non-zero
        /// Z component because Z and Descend divide by it. A tilted plane turns the circle into an
        /// ellipse.
        /// </summary>
        internal static Curve
        ProjectArcOntoPlane(Arc Input, XYZ Origin, XYZ Normal)
        {
            SectionPlane
            Geometry;
            Geometry.Origin = Origin;
            Geometry.Normal = Normal;
            XYZ
            Center = new(Input.Center.X, Input.Center.Y, Z(Input.Center, ref Geometry));
            if (Math.Abs(Geometry.Normal.X) + Math.Abs(Geometry.Normal.Y) < 1E-9)
                return Arc.Create(Center, Input.Radius, Input.GetEndParameter(0), Input.GetEndParameter(1), Input.XDirection, Input.YDirection);

            // The projected radius vectors are conjugate semi-diameters: each point is Center +
            // Horizontal·cos t + Vertical·sin t, but the two vectors are usually not
            // perpendicular.
            XYZ
            Horizontal = Descend(Input.XDirection * Input.Radius, ref Geometry);
            XYZ
            Vertical = Descend(Input.YDirection * Input.Radius, ref Geometry);

            // Rotating by this angle gives perpendicular principal axes. Example: radius 1, axes
            // along X and Y, Normal (-0.5,0,1). Horizontal is (1,0,0.5) and Vertical is (0,1,0),
            // which are already perpendicular, so the angle is 0 and the radii are about 1.118 and
            // 1.
            double
            Rotation = 0.5 * Math.Atan2(2 * Horizontal.DotProduct(Vertical),
                                        Horizontal.DotProduct(Horizontal)
                                      - Vertical.DotProduct(Vertical));
            XYZ
            Shifted = Horizontal * Math.Cos(Rotation) + Vertical * Math.Sin(Rotation);
            XYZ
            Orthogonal = -Horizontal * Math.Sin(Rotation) + Vertical * Math.Cos(Rotation);
            // Shifted·cos(t − r) + Orthogonal·sin(t − r) equals Horizontal·cos t + Vertical·sin t,
            // so subtracting r from both end parameters keeps the arc's ends.
            return Ellipse.CreateCurve(Center, Shifted.GetLength(), Orthogonal.GetLength(),
                                       Shifted.Normalize(),
                                       Orthogonal.Normalize(),
                                       Input.GetEndParameter(0) - Rotation,
                                       Input.GetEndParameter(1) - Rotation);
        }

        internal static List<Solid>
        BuildWallSolids(Wall Section, DisplaySettings Parameters, List<Curve> Profile)
        {
            return BuildWallSolidsFromCurves(Section, Parameters, Profile, BuildWallCurves(Section, Parameters.Bottom));
        }

        /// <summary>
        /// Makes one solid per segment. The profile is placed in a frame at the segment start whose
        /// Z axis is the tangent, then shifted by Offset sideways and by Vertical along world Z.
        /// Lines become overlong extrusions trimmed by end planes; other single curves are swept.
        /// </summary>
        internal static List<Solid>
        BuildWallSolidsFromCurves(Wall Section, DisplaySettings Parameters, List<Curve> Profile,
                                  IEnumerable<Curve> Centerline)
        {
            List<Solid>
            Splines = [];
            List<Face>
            Faces = WallGeometry.GetHorizontalFaces(Section, Parameters.Bottom);

            foreach (List<Curve> Location in LandscapeBuilder.SplitIntoLoops(Centerline))
            {
                // A loop of two or more curves that holds any non-line goes whole to the loft and
                // skips the per-segment code.
                if (Location.Count > 1 && Location.Any(Selection => Selection is not Line))
                {
                    Splines.AddRange(LoftFactory.CreateLoftSolids(Location, Parameters,
                                                                  Profile, Faces));
                    continue;
                }

                for (int Index = 0; Index < Location.Count; ++Index)
                {
                    Curve
                    Segment = Location[Index];
                    Transform
                    Base = Segment.ComputeDerivatives(0, true);
                    XYZ
                    Direction = Base.BasisX.Normalize();
                    // For a line this is the part of world Z perpendicular to it, so the profile
                    // stands upright on a slope; Bottom then flips it downward. A curve takes the
                    // normal of the nearest horizontal face at its midpoint.
                    XYZ
                    Normal = Segment is Line
                           ? Direction.CrossProduct(XYZ.BasisZ.CrossProduct(Direction)
                                                       .Normalize()).Normalize()
                           : WallGeometry.GetNearestFaceNormal(Faces,
                                                               Segment.Evaluate(0.5, true),
                                                               Parameters.Bottom);
                    if (Parameters.Bottom && Segment is Line)
                        Normal = -Normal;

                    // Removing the tangent part leaves Tangent, Normal and Direction as a
                    // right-handed orthonormal frame for Box.
                    Normal = (Normal - Direction * Normal.DotProduct(Direction)).Normalize();
                    XYZ
                    Tangent = Normal.CrossProduct(Direction).Normalize();
                    XYZ
                    Offset = Tangent * LandscapeBuilder.ToFeet(Parameters.Offset) +
                             XYZ.BasisZ * LandscapeBuilder.ToFeet(Parameters.Vertical);
                    Transform
                    Box = Transform.Identity;
                    Box.Origin = Base.Origin + Offset;
                    Box.BasisX = Tangent;
                    Box.BasisY = Normal;
                    Box.BasisZ = Direction;
                    Solid
                    Spline;
                    if (Segment is Line)
                    {
                        XYZ
                        Start = Segment.GetEndPoint(0) + Offset;
                        XYZ
                        Finish = Segment.GetEndPoint(1) + Offset;
                        // Four times the profile's farthest point from its origin, plus
                        // ToFeet(10), so the extrusion runs past any end plane.
                        double
                        Extent = Profile.SelectMany(Selection => Selection.Tessellate())
                                        .Select(Point => Point.GetLength()).Max() * 4
                             + LandscapeBuilder.ToFeet(10);
                        // By default the ends are square: Before faces forward at Start and After
                        // faces backward at Finish. A neighbour in the loop replaces either one
                        // with a miter bisector.
                        XYZ
                        Before = Direction, After = -Direction;
                        if (Index > 0)
                            Before = MiterNormal(Location[Index - 1], Segment);
                        if (Index + 1 < Location.Count)
                            After = -MiterNormal(Segment, Location[Index + 1]);
                        double
                        Alignment = Math.Min(Math.Abs(Before.DotProduct(Direction)),
                                              Math.Abs(After.DotProduct(Direction)));
                        // Below 0.05 the cut plane lies nearly parallel to the run, and the
                        // extrusion would have to be more than twenty times longer.
                        if (Alignment < 0.05)
                            throw new ArgumentException(Localization.Messages.Chamfer);

                        // A slanted cut reaches further along the run, so an alignment of 0.5
                        // doubles the overshoot.
                        Extent /= Alignment;
                        Box.Origin = Start - Direction * Extent;
                        CurveLoop
                        Cross = CurveLoop.Create(Profile.Select(Selection
                                                    => Selection.CreateTransformed(Box))
                                                        .ToList());
                        Spline = GeometryCreationUtilities.CreateExtrusionGeometry(
                                            [Cross], Direction, Segment.Length + 2 * Extent);
                        // CutWithHalfSpace keeps the side the normal points to, so these two cuts
                        // keep only the material between Start and Finish.
                        Spline = BooleanOperationsUtils.CutWithHalfSpace(Spline,
                                 Plane.CreateByNormalAndOrigin(Before, Start));
                        Spline = BooleanOperationsUtils.CutWithHalfSpace(Spline,
                                 Plane.CreateByNormalAndOrigin(After, Finish));
                    }
                    else
                    {
                        CurveLoop
                        Position = CurveLoop.Create(Profile.Select(Selection
                                                 => Selection.CreateTransformed(Box))
                                                               .ToList());
                        // CreateSweptGeometry needs the profile to be perpendicular to the path at
                        // the start parameter, and the frame places it that way.
                        Spline = GeometryCreationUtilities.CreateSweptGeometry(CurveLoop.Create(
                                [Segment.CreateTransformed(Transform.CreateTranslation(Offset))]),
                                0, Segment.GetEndParameter(0), [Position]);
                    }

                    if (Spline == null || Spline.Volume < 1E-9)
                        throw new InvalidOperationException(Localization.Messages.SlicingError);
                    Splines.Add(Spline);
                }
            }
            return Splines;
        }

        /// <summary>
        /// Returns the bisector of the first line's end tangent and the second line's start
        /// tangent. This bisector is the normal of the miter plane at their joint.
        /// </summary>
        static XYZ
        MiterNormal(Curve Ground, Curve Object)
        {
            if (Ground is not Line || Object is not Line)
                throw new ArgumentException(Localization.Messages.Delimiter);

            XYZ
            Source = Ground.ComputeDerivatives(1, true).BasisX.Normalize(),
            Axis = Object.ComputeDerivatives(0, true).BasisX.Normalize(),
            Reference = XYZ.BasisZ.CrossProduct(Source).Normalize(),
            Cable = XYZ.BasisZ.CrossProduct(Axis).Normalize();

            // The horizontal perpendiculars must agree to within about a quarter of a degree, so
            // runs may change slope but not turn in plan.
            if (Reference.DotProduct(Cable) < 0.99999)
                throw new ArgumentException(Localization.Messages.Intersection);
            // A near-reversal leaves no usable bisector.
            if ((Source + Axis).GetLength() < 0.1)
                throw new ArgumentException(Localization.Messages.Segments);
            return (Source + Axis).Normalize();
        }

        #endregion

        #region Geometry

        /// <summary>
        /// Builds the solids before the transaction opens. Inside it, links the walls unless
        /// previewing, writes the shapes and returns their ids. Throws when no valid wall remains
        /// or the commit fails.
        /// </summary>
        internal static List<ElementId>
        CreateWallCuts(Document Database, List<Wall> Sections, DisplaySettings Parameters, bool Preview = false)
        {
            LicenceGuard.EnsureLicence();
            // Drops null or deleted walls and keeps one wall per Id.
            Sections = [.. Sections.Where(Selection => Selection?.IsValidObject ?? false)
                                   .GroupBy(Selection => Selection.Id)
                                   .Select(Selection => Selection.First())];
            if (Sections.Count == 0)
                throw new ArgumentException(Localization.Messages.NotFeasible);

            if (Preview)
                Sections = WallShapeSync.CollectWallsByShapes(Database, Sections, Parameters.Bottom);

            // An invalid Profile id means no profile was chosen, so the sizes define the section.
            List<Curve>
            Cross = Parameters.Profile == ElementId.InvalidElementId
                  ? CreateSectionCurves(Parameters)
                  : LandscapeBuilder.ExtractProfileCurves(Database, Parameters.Profile);

            Dictionary <Wall, List<Solid>>
            Solids = WallShapeSync.BuildWallSolids(Sections, Parameters, Cross, null);
            using Transaction
            Change = new(Database, Parameters.Bottom
                                 ? Localization.Messages.SpaceName
                                 : Localization.Messages.TerrainName);
            _ = Change.Start();
            FailureHandling.Enable(Change);

            if (!Preview)
                WallShapeSync.SyncWallLinks(Database, Sections, Parameters.Bottom);

            List<ElementId>
            Created = WallShapeSync.WriteWallShapes(Database, Solids, Parameters, true);

            TransactionStatus
            Status = Change.Commit();
            return Status != TransactionStatus.Committed
                 ? throw new InvalidOperationException(Localization.Messages.InsertError)
                 : Created;
        }

        #endregion

        /// <summary>
        /// Solves Normal · (P − Origin) = 0 for Z at Point's X and Y.
        /// </summary>
        static double
        Z(XYZ Point, ref SectionPlane Geometry)
        {
            return Geometry.Origin.Z - (Geometry.Normal.X * (Point.X - Geometry.Origin.X)
                                      + Geometry.Normal.Y * (Point.Y - Geometry.Origin.Y))
                                     / Geometry.Normal.Z;
        }

        /// <summary>
        /// Keeps X and Y and picks Z so that Normal · V = 0; with Normal (-0.5,0,1), the vector
        /// (1,0,0) becomes (1,0,0.5).
        /// </summary>
        static XYZ
        Descend(XYZ Vector, ref SectionPlane Geometry)
        {
            return new(Vector.X, Vector.Y,
                       -(Geometry.Normal.X * Vector.X + Geometry.Normal.Y * Vector.Y)
                       / Geometry.Normal.Z);
        }

        struct SectionPlane
        {
            public XYZ Origin;
            public XYZ Normal;
        }
    }
}
