/*
 * Turns user picks and settings into Revit elements. Section profiles come either from a profile
 * family opened in the family editor or from an analytic polygon. They are repeated as straight
 * extrusion segments along chained curves and stored as tagged DirectShapes, together with model
 * curves that carry a run id. Railings are created from one duplicated, reconfigured railing type
 * per call, and each wall gets a railing plus optional capping solids. Earlier output is found
 * again through the run id or the wall UniqueId and deleted before new elements are made, so
 * repeating a call replaces elements instead of stacking them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TORNERA.Landscape;
using System;
using System.Collections.Generic;
using System.Linq;
using TerrainSculpt;

namespace App.Railings
{
    /// <summary>
    /// Everything that writes to the Revit document: profile capture from families,
    /// section extrusion creation and wall railing creation.
    /// </summary>
    internal static class LandscapeBuilder
    {
        internal const string AppId = "TORNERA.LandscapeStudio"; // applicationdataid tagging: structured identity

        /// <summary>
        /// Every length setting handled below is in millimetres and passes through here, for
        /// example 1000 mm gives about 3.281 ft.
        /// </summary>
        internal static double ToFeet(double m) => m / 304.8;                                           // mm -> feet (Revit internal unit)

        // ---------- section profile sources ----------
        /// <summary>Profile families loaded in the document itself (no file IO).</summary>
        internal static List<ElementLabel> GetEdgingOptions(Document m) => (from FamilySymbol s in
            new FilteredElementCollector(m).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            where (s.Category?.Id.Value ?? 0) == -2003000 orderby s.FamilyName, s.Name
            select new ElementLabel(s.Id, s.FamilyName + Localization.Messages.kw() + s.Name)).ToList();

        /// <summary>
        /// Opens the family editor for the symbol, activates its type, collects its bound
        /// non-reference curves as one closed loop and closes the family without saving.
        /// </summary>
        internal static List<Curve> ExtractProfileCurves(Document m, ElementId n)
        {
            // Only a FamilySymbol id is accepted; any other element or a missing id throws before
            // a family document is opened.
            FamilySymbol o = m.GetElement(n) as FamilySymbol;
            if (o == null) throw new ArgumentException(Localization.Messages.ji());
            // The family document opened here is closed without saving in the finally block, so it
            // is discarded on success and on every exception.
            Document p = m.EditFamily(o.Family);
            try
            {
                using (Transaction q = new Transaction(p, Localization.Messages.jJ()))
                {
                    q.Start();
                    // Selecting the family type whose name matches the picked symbol, then
                    // regenerating, lets type-driven sketch dimensions take that type's values
                    // before the curves are read.
                    FailureHandling.Enable(q);
                    foreach (FamilyType s in p.FamilyManager.Types)
                    {
                        if (s.Name == o.Name) { p.FamilyManager.CurrentType = s; break; }
                    }
                    p.Regenerate();
                    q.Commit();
                }
                // Only bound sketch curves count; room separation lines and reference lines are
                // dropped. Each curve is copied through an identity transform so the list holds
                // new Curve objects rather than the family elements' own geometry.
                List<Curve> z = (from c in new FilteredElementCollector(p).OfClass(typeof(CurveElement)).Cast<CurveElement>()
                                 where c.GeometryCurve.IsBound && c.CurveElementType != CurveElementType.RoomSeparation
                                       && !(c is ModelCurve mc && mc.IsReferenceLine)
                                 select c.GeometryCurve.CreateTransformed(Transform.Identity)).ToList();
                // A closed profile needs at least three curves; fewer throws before chaining.
                if (z.Count < 3) throw new InvalidOperationException(Localization.Messages.jj());
                return ChainCurves(z);
            }
            finally { p.Close(false); }
        }

        /// <summary>Reorder an arbitrary set of open curves into one consecutive closed loop (orientation kept).</summary>
        internal static List<Curve> ChainCurves(List<Curve> m)
        {
            // Works on a copy, so the caller's list is left untouched. The first curve fixes the
            // starting direction of the loop.
            List<Curve> n = new List<Curve>(m);
            List<Curve> o = new List<Curve> { n[0] };
            n.RemoveAt(0);
            while (n.Count > 0)
            {
                XYZ end = o[o.Count - 1].GetEndPoint(1);
                // Matching uses the Revit API's default IsAlmostEqualTo tolerance, not the 0.5 mm
                // IsNearPoint tolerance used for picked edges.
                int q = n.FindIndex(m => m.GetEndPoint(0).IsAlmostEqualTo(end) || m.GetEndPoint(1).IsAlmostEqualTo(end)); // reversed curve is fine in a loop
                if (q < 0) throw new ArgumentException(Localization.Messages.jK());
                Curve r = n[q];
                // A curve that touches the chain with its end point is reversed, so every curve
                // starts where the previous one ended.
                if (!r.GetEndPoint(0).IsAlmostEqualTo(end)) r = r.CreateReversed();
                o.Add(r);
                n.RemoveAt(q);
            }
            // After all curves are placed, the last end must meet the first start; an open chain
            // throws even when every curve was connected.
            if (!o[o.Count - 1].GetEndPoint(1).IsAlmostEqualTo(o[0].GetEndPoint(0))) throw new ArgumentException(Localization.Messages.jk());
            return o;
        }

        /// <summary>Analytic closed section profile in the local XY plane.</summary>
        internal static List<Curve> SectionToCurves(SlopeSettings m)
        {
            // Width and height are converted from millimetres before the section points are built,
            // so the curves are in feet in the local XY plane at z = 0.
            List<SectionPoint> n = LandscapeMath.Section(m.Kind, ToFeet(m.Width), ToFeet(m.Height));
            // For four points this yields edges 0-1, 1-2, 2-3 and 3-0, closing the polygon.
            return (from i in Enumerable.Range(0, n.Count) // closed loop: use a guarded index, never n[n.Count] (out of range -> array index error)
                    select (Curve)Line.CreateBound(new XYZ(n[i].X, n[i].Y, 0.0), new XYZ(n[(i + 1) % n.Count].X, n[(i + 1) % n.Count].Y, 0.0))).ToList();
        }

        // ---------- creation ----------
        /// <summary>Sweep one section polygon along a straight segment (single extrusion solid, start cap at the segment start plane).</summary>
        internal static Solid CreateRotatedExtrusion(List<Curve> m, XYZ n, XYZ o, double p)
        {
            // q spans from start point n to end point o; its length later becomes the extrusion
            // distance and r is the sweep direction.
            XYZ q = o - n; XYZ r = q.Normalize();
            // Z cross direction is a horizontal vector perpendicular to the run. For a run along
            // +X it is (0, 1, 0), which becomes the profile's local X axis.
            XYZ s = XYZ.BasisZ.CrossProduct(r);
            if (s.GetLength() < 1e-6) throw new ArgumentException(Localization.Messages.jL()); // rail vertical: no stable x axis
            s = s.Normalize();
            XYZ t = XYZ.BasisZ; // inclined rail direction: profile local +Z stays world +Z (no corkscrew, deterministic)
            // p is in degrees. At 0 the profile X maps to the horizontal side axis and Y to world
            // up; at 90 the profile X maps to up and Y to minus the side axis.
            double u = p * Math.PI / 180.0;
            Transform v = Transform.Identity;       // profile plane (plumb, facing the rail) * rotation about the rail
            v.Origin = n;
            v.BasisX = s * Math.Cos(u) + t * Math.Sin(u);
            v.BasisY = -s * Math.Sin(u) + t * Math.Cos(u);
            v.BasisZ = v.BasisX.CrossProduct(v.BasisY).Normalize();
            // Every profile curve is moved into the rotated plane at the start point before
            // extruding, so the solid starts exactly at n.
            CurveLoop w = new CurveLoop();
            foreach (Curve y in m) w.Append(y.CreateTransformed(v));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new CurveLoop[] { w }, r, q.GetLength());
        }

        /// <summary>Repeat the section polygon in segments along connected curve chains, honouring every length/joint/offset/rotation knob.</summary>
        internal static List<Solid> CreateRailSolids(IEnumerable<Curve> m, SlopeSettings n, List<Curve> o, Face p = null)
        {
            // Settings are in millimetres. A segment must be at least 20 mm, the joint must be
            // non-negative and shorter than the segment, and the start and end offsets must be
            // non-negative. Anything else throws before any geometry is built.
            if (n.Length < 20.0 || n.Joint < 0.0 || n.Joint >= n.Length || Math.Abs(n.Offset) > 100000.0 || !double.IsFinite(n.Rotation) || n.StartOffset < 0.0 || n.EndOffset < 0.0) throw new ArgumentException(Localization.Messages.jl());
            List<Solid> r = new List<Solid>();
            foreach (List<Curve> t in SplitIntoLoops(m))
            {
                // Reversing a chain reverses both the curve order and each curve, so the distances
                // below are measured from the other end.
                List<Curve> u = n.Reverse ? t.AsEnumerable().Reverse().Select(m => m.CreateReversed()).ToList() : t;
                // The offset is applied per curve in the XY plane with its sign inverted. Curves
                // of one chain are offset separately, so corners may overlap or gap.
                if (Math.Abs(n.Offset) > 1e-8) u = u.Select(m => m.CreateOffset(-ToFeet(n.Offset), XYZ.BasisZ)).ToList();
                // v is the distance along the chain where the last segment must end, and w is
                // where the first one starts.
                double v = u.Sum(m => m.Length) - ToFeet(n.EndOffset);
                double w = ToFeet(n.StartOffset);
                if (v <= w) throw new ArgumentException(Localization.Messages.jM());
                // Example: a 5000 mm chain with no offsets, Length 1000 and Joint 10 gives a 1010
                // mm pitch and ceil(4.95) = 5 segments. The last starts at 4040 mm and is clipped
                // to 960 mm.
                int x = (int)Math.Ceiling((v - w) / ToFeet(n.Length + n.Joint));
                if (x > 10000) throw new ArgumentException(Localization.Messages.jm());
                for (int z = 0; z < x; z++)
                {
                    double aa = w + z * ToFeet(n.Length + n.Joint);
                    double ab = Math.Min(aa + ToFeet(n.Length), v);
                    double ac = 0.0;
                    // Each segment [aa, ab] is intersected with each curve's span [ac, ac +
                    // length]. A segment crossing a corner therefore yields one solid per curve it
                    // touches.
                    foreach (Curve ae in u)
                    {
                        double af = Math.Max(aa, ac);
                        double ag = Math.Min(ab, ac + ae.Length);
                        if (ag - af >= ToFeet(2.0)) // skip micro fragments from offset overlaps and spacing rounding
                        {
                            // Normalized parameters turn the clipped distances into end points.
                            // The solid is a straight extrusion between them, so on an arc it
                            // follows the chord.
                            XYZ ah = ae.Evaluate((af - ac) / ae.Length, true);
                            XYZ ai = ae.Evaluate((ag - ac) / ae.Length, true);
                            if (p != null) { ah = ProjectOntoFace(p, ah); ai = ProjectOntoFace(p, ai); } // project onto the hosting wall face before Vertical
                            ah += XYZ.BasisZ * ToFeet(n.Vertical);
                            ai += XYZ.BasisZ * ToFeet(n.Vertical);
                            // The section is placed with the same rotation on every piece, and the
                            // count is capped so a tiny pitch cannot create an unbounded number of
                            // solids.
                            r.Add(CreateRotatedExtrusion(o, ah, ai, n.Rotation));
                            if (r.Count > 10000) throw new ArgumentException(Localization.Messages.jN());
                        }
                        ac += ae.Length;
                    }
                }
            }
            return r;
        }

        /// <summary>Group disconnected picks into consecutive, orientable chains; curves are reversed where needed and branch points are rejected.</summary>
        internal static List<List<Curve>> SplitIntoLoops(IEnumerable<Curve> m)
        {
            // Ends are matched with IsNearPoint (0.5 mm). Each endpoint also counts itself, so
            // more than two matches means three or more curve ends meet at one spot.
            List<Curve> n = m.ToList();
            List<List<Curve>> o = new List<List<Curve>>();
            var p = n.SelectMany(m => new[] { m.GetEndPoint(0), m.GetEndPoint(1) }).ToList();
            if (p.Any(m => p.Count(m2 => IsNearPoint(m, m2)) > 2)) throw new ArgumentException(Localization.Messages.jn()); // branch point: only polyline chains and their closed loop
            while (n.Count > 0)
            {
                // Each chain is seeded from the first unused curve and grown at either end. After
                // every attachment the scan restarts, because the chain's ends have moved.
                List<Curve> q = new List<Curve>() { n[0] };
                n.RemoveAt(0);
                bool r;
                do
                {
                    r = false;
                    for (int s = 0; s < n.Count; s++)
                    {
                        Curve t = n[s];
                        if (IsNearPoint(q[q.Count - 1].GetEndPoint(1), t.GetEndPoint(0))) q.Add(t);
                        else if (IsNearPoint(q[q.Count - 1].GetEndPoint(1), t.GetEndPoint(1))) q.Add(t.CreateReversed());
                        else if (IsNearPoint(q[0].GetEndPoint(0), t.GetEndPoint(1))) q.Insert(0, t);
                        else if (IsNearPoint(q[0].GetEndPoint(0), t.GetEndPoint(0))) q.Insert(0, t.CreateReversed());
                        else continue;
                        n.RemoveAt(s);
                        r = true;
                        break;
                    }
                } while (r);
                // A chain ends when no remaining curve touches either end. Each connected
                // component becomes one list, so disconnected picks give separate runs.
                o.Add(q);
            }
            return o;
        }

        internal static XYZ ProjectOntoFace(Face m, XYZ n)
        {
            Line o = Line.CreateBound(new XYZ(n.X, n.Y, n.Z - 10000.0), new XYZ(n.X, n.Y, n.Z + 10000.0));
            m.Intersect(o, out IntersectionResultArray p);
            if (p == null || p.Size == 0) throw new InvalidOperationException(Localization.Messages.jO());
            return p.Cast<IntersectionResult>().Select(m => m.XYZPoint).OrderBy(m => Math.Abs(m.Z - n.Z)).First();
        }

        /// <summary>
        /// ApplicationDataId p is the lookup key: a run id from CreateEdging or a wall UniqueId
        /// from CreateRailings. Both methods later find and delete earlier shapes by it.
        /// </summary>
        internal static DirectShape CreateDirectShape(Document m, Solid n, string o, string p)
        {
            DirectShape q = DirectShape.CreateElement(m, new ElementId(BuiltInCategory.OST_GenericModel));
            q.ApplicationId = Localization.Messages.fC(); q.ApplicationDataId = p; q.Name = o;
            q.SetShape(new GeometryObject[] { n });
            return q;
        }

        internal static ModelCurve CreateModelCurve(Document m, Curve n, string o)
        {
            XYZ p;
            // A sketch plane must contain the curve. Arcs use their own normal. Lines use
            // direction cross Z, or cross X when nearly vertical, so a line along +X gets normal
            // (0, -1, 0), a vertical plane through it.
            if (n is Arc q) p = q.Normal; else { XYZ r = (n.GetEndPoint(1) - n.GetEndPoint(0)).Normalize(); p = r.CrossProduct(Math.Abs(r.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).Normalize(); }
            SketchPlane s = SketchPlane.Create(m, Plane.CreateByNormalAndOrigin(p, n.GetEndPoint(0)));
            ModelCurve u = m.Create.NewModelCurve(n, s);
            // The run id goes both into the Comments parameter and into stored schema data, and
            // later calls read the schema value.
            u.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Localization.Messages.jo() + o);
            StorageSchema.StoreValues(u, o, Localization.Messages.jP());
            return u;
        }

        /// <summary>
        /// Create the segmented section solids of one run, tagged with the run id; solids already tagged with that run are replaced.
        /// </summary>
        internal static List<ElementId> CreateEdging(Document m, List<Curve> n, SlopeSettings o, List<Curve> p, Face q, List<ModelCurve> r)
        {
            // Solids are built before the transaction starts, so invalid settings or geometry
            // throw without touching the document.
            List<Solid> t = CreateRailSolids(n, o, p, q);
            if (t.Count == 0) throw new ArgumentException(Localization.Messages.jp());
            // The run id comes from the first picked model curve that already stores one;
            // otherwise a new Guid string is made.
            string run = r?.Select(m => StorageSchema.ReadValue(m, Localization.Messages.jP())).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m)) ?? Guid.NewGuid().ToString(Localization.Messages.aw());
            List<ElementId> u = new List<ElementId>();
            using (Transaction v = new Transaction(m, Localization.Messages.jQ()))
            {
                v.Start();
                FailureHandling.Enable(v);
                if (r?.Count > 0)
                {
                    // Picked base curves from different runs throw. Because this happens inside
                    // the using block, the uncommitted transaction is rolled back when disposed.
                    if (r.Select(m => StorageSchema.ReadValue(m, Localization.Messages.jP())).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().Count() > 1) throw new ArgumentException(Localization.Messages.jq());
                    // All picked curves are restamped with the run id, and every DirectShape
                    // already tagged with it is deleted, so a rerun replaces that run's solids.
                    foreach (ModelCurve aq in r) StorageSchema.StoreValues(aq, run, Localization.Messages.jP());
                    List<ElementId> x = new FilteredElementCollector(m).OfClass(typeof(DirectShape)).Cast<DirectShape>()
                        .Where(d => d.ApplicationId == Localization.Messages.fC() && d.ApplicationDataId == run).Select(d => d.Id).ToList();
                    if (x.Count > 0) m.Delete(x);
                }
                foreach (Solid aa in t) u.Add(CreateDirectShape(m, aa, Localization.Messages.jR() + o.Kind, run).Id); // arrayed run mullion = one solid instance
                // Without picked model curves, the raw curves become new model curves tagged with
                // this run, so picking them later resolves to the same run id.
                if (r == null || r.Count == 0) { foreach (Curve ac in n) CreateModelCurve(m, ac, run); } // fallback base made from picked curves
                if (v.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Localization.Messages.jr());
                return u;
            }
        }

        /// <summary>
        /// One railing per selected wall from one duplicated railing type, in a single transaction. Railings and capping solids previously made for a wall are replaced.
        /// </summary>
        internal static List<ElementId> CreateRailings(Document m, List<Wall> n, RailingSettings o, List<Curve> p)
        {
            // Every check below runs before the transaction, so bad input throws with the document
            // unchanged.
            LicenceGuard.EnsureLicence();
            if (n.Count == 0) throw new ArgumentException(Localization.Messages.jS());
            RailingType q = m.GetElement(o.BaseType) as RailingType;
            if (q == null) throw new ArgumentException(Localization.Messages.js());
            if (!double.IsFinite(o.Height + o.PostSpacing + o.PathOffset + o.BaseOffset) || o.Height <= 0 || o.PostSpacing < 20) throw new ArgumentException(Localization.Messages.jT());
            using (Transaction r = new Transaction(m, Localization.Messages.jt()))
            {
                r.Start();
                FailureHandling.Enable(r);
                // One copy of the base type, named with a timestamp, is shared by all walls in
                // this call. The base type itself is never edited.
                RailingType s = (RailingType)q.Duplicate(Localization.Messages.jU() + DateTime.Now.ToString(Localization.Messages.ju()));
                s.TopRailHeight = ToFeet(o.Height);
                // This parameter is set to the same height only when present and writable; a
                // missing parameter is skipped silently.
                Parameter t = s.get_Parameter((BuiltInParameter)(-1008602));
                if (t != null && !t.IsReadOnly) t.Set(ToFeet(o.Height));
                if (o.TopRail != ElementId.InvalidElementId) s.TopRailType = o.TopRail;
                if (o.Handrail != ElementId.InvalidElementId) { s.PrimaryHandrailType = o.Handrail; s.get_Parameter((BuiltInParameter)(-1150331))?.Set(ToFeet(o.Height)); }
                // The profile is applied to a copy of whatever top rail type is assigned at this
                // point, including one just chosen through TopRail, so the two settings combine.
                if (o.TopProfile != ElementId.InvalidElementId)
                {
                    ContinuousRailType x0 = m.GetElement(s.TopRailType) as ContinuousRailType;
                    if (x0 == null) throw new ArgumentException(Localization.Messages.jV());
                    ContinuousRailType x = (ContinuousRailType)x0.Duplicate(Localization.Messages.jv() + Guid.NewGuid().ToString(Localization.Messages.aw()).Substring(0, 8)); x.ProfileId = o.TopProfile; s.TopRailType = x.Id;
                }
                if (o.HandProfile != ElementId.InvalidElementId)
                {
                    ContinuousRailType x0 = m.GetElement(s.PrimaryHandrailType) as ContinuousRailType;
                    if (x0 == null) throw new ArgumentException(Localization.Messages.jW());
                    ContinuousRailType x = (ContinuousRailType)x0.Duplicate(Localization.Messages.jw() + Guid.NewGuid().ToString(Localization.Messages.aw()).Substring(0, 8)); x.ProfileId = o.HandProfile; s.PrimaryHandrailType = x.Id;
                }
                // Non continuous rails: clear what the duplicated type had, then add the user's list (enabled only, Name + Height + Offset + per-rail profile).
                NonContinuousRailStructure u = s.RailStructure;
                // Rails are removed from the highest index down, so removing one never shifts an
                // index still to be visited.
                for (int y = u.GetNonContinuousRailCount() - 1; y >= 0; y--) u.RemoveNonContinuousRail(y);
                foreach (RailSpec ab in o.Rails.Where(m => m.Enabled))
                {
                    // Each enabled rail must sit between 0 and the railing height in millimetres;
                    // one outside that range aborts the whole call.
                    if (ab.Height < 0 || ab.Height > o.Height) throw new ArgumentException(Localization.Messages.jX());
                    NonContinuousRailInfo z = u.AddNonContinuousRail(ab.Name, ToFeet(ab.Height), ToFeet(ab.Offset));
                    if (ab.Profile != null && ab.Profile.Id != ElementId.InvalidElementId)
                    {
                        if (!z.IsValidNonContinuousRailProfile(ab.Profile.Id)) throw new ArgumentException(Localization.Messages.jx() + ab.Name);
                        z.ProfileId = ab.Profile.Id;
                    }
                }
                BalusterPattern aa = s.BalusterPlacement.BalusterPattern;
                for (int ac = 0; ac < aa.GetBalusterCount(); ac++)
                {
                    BalusterInfo ae = aa.GetBaluster(ac);
                    if (o.Baluster != ElementId.InvalidElementId) ae.BalusterFamilyId = o.Baluster; // only if a balusterable family was chosen
                    // Every baluster in the pattern gets the post spacing as its distance from the
                    // previous one. The family is replaced only when one was chosen.
                    ae.DistanceFromPreviousOrSpace = ToFeet(o.PostSpacing);
                }
                List<ElementId> ad = new List<ElementId>();
                foreach (Wall af in n)
                {
                    // A railing and capping solids made for this wall earlier are found by the
                    // wall's UniqueId and deleted first, so rerunning on a wall replaces its
                    // railing.
                    var ag = new FilteredElementCollector(m).OfClass(typeof(Railing)).Cast<Railing>().Where(e => StorageSchema.ReadValue(e, Localization.Messages.KA()) == af.UniqueId).Select(e => e.Id).ToList();
                    var ah = new FilteredElementCollector(m).OfClass(typeof(DirectShape)).Cast<DirectShape>().Where(e => e.ApplicationId == Localization.Messages.fC() && e.ApplicationDataId == af.UniqueId).Select(e => e.Id).ToList();
                    if (ag.Count > 0) m.Delete(ag);
                    if (ah.Count > 0) m.Delete(ah);
                    if (af.Location is not LocationCurve ai || (ai.Curve is not Line && ai.Curve is not Arc)) throw new ArgumentException(Localization.Messages.jY());
                    Curve aj = ai.Curve; Level ak = m.GetElement(af.LevelId) as Level ?? throw new ArgumentException(Localization.Messages.jy());
                    // The wall line must be level within 1 mm over its tessellation. The path is
                    // then moved so its start lies at the level elevation.
                    var al = aj.Tessellate(); if (al.Max(m => m.Z) - al.Min(m => m.Z) > ToFeet(1.0)) throw new ArgumentException(Localization.Messages.jZ());
                    aj = aj.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ * (ak.Elevation - aj.GetEndPoint(0).Z)));
                    if (Math.Abs(o.PathOffset) > 1e-8) aj = aj.CreateOffset(-ToFeet(o.PathOffset), XYZ.BasisZ);
                    CurveLoop am = new CurveLoop(); am.Append(aj);
                    // Each railing follows a single-curve loop: the wall's location line or arc,
                    // shifted by the path offset.
                    Railing an = Railing.Create(m, am, s.Id, ak.Id);
                    an.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(Localization.Messages.jz() + af.UniqueId); StorageSchema.StoreValues(an, af.UniqueId, Localization.Messages.KA());
                    double ao = af.get_BoundingBox(null).Max.Z; // top of the wall, used by the capping run
                    // This writable instance parameter is required and receives the base offset,
                    // but only after hosting and a regenerate.
                    Parameter ap = an.get_Parameter((BuiltInParameter)(-1008621));
                    if (ap == null || ap.IsReadOnly) throw new InvalidOperationException(Localization.Messages.Ka());
                    if (!an.RailingCanBeHostedByElement(af.Id)) throw new ArgumentException(Localization.Messages.KB());
                    an.HostId = af.Id; // native host: join geometry updates with wall drops
                    m.Regenerate();
                    ap.Set(ToFeet(o.BaseOffset));
                    ad.Add(an.Id);
                    if (o.Capping)
                    {
                        List<Curve> aq = p ?? SectionToCurves(new SlopeSettings { Kind = Localization.Messages.EP(), Width = o.CapWidth, Height = o.CapHeight }); // picked capping profile, else the analytic one
                        // Capping follows the wall's own location curve, without the path offset,
                        // raised to the top of the wall's bounding box. A line tessellates to one
                        // chord and an arc to several, and each chord gets one straight extrusion.
                        IList<XYZ> ar = ai.Curve.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ * (ao - ai.Curve.GetEndPoint(0).Z))).Tessellate(); // capping runs along the top of the wall
                        for (int at = 0; at < ar.Count - 1; at++)
                            ad.Add(CreateDirectShape(m, CreateRotatedExtrusion(aq, ar[at], ar[at + 1], 0), Localization.Messages.FH(), af.UniqueId).Id);
                    }
                }
                // Any exception before Commit leaves the transaction uncommitted, so the disposed
                // transaction rolls back every wall's changes, not only the failing one.
                m.Regenerate();
                if (r.Commit() != TransactionStatus.Committed) throw new InvalidOperationException(Localization.Messages.Kb());
                return ad;
            }
        }

        /// <summary>
        /// The tolerance is 0.5 mm in internal feet. SplitIntoLoops uses it both for chaining and
        /// for detecting branch points.
        /// </summary>
        internal static bool IsNearPoint(XYZ m, XYZ n) => m.DistanceTo(n) < ToFeet(0.5);
    }
}
