/*
 * Builds sample panel walls in a Revit document and checks the tiling pipeline on them. Run makes
 * several host faces (a slab top with a hole, a cylinder side, a revolved oval) and passes each,
 * with several patterns and bow values, through RunCase. RunCase moves each case further along X,
 * runs it, exports a picture of the elements it made, and logs any exception so the remaining
 * cases still run. AddSample turns the panels into DirectShape solids and checks their volume or
 * face count, while the adaptive cases build and load a family and then place panel instances. The
 * model is saved after every case has run, and only then are all collected failures raised
 * together.
 */
using App.Revit;
using Autodesk.Revit.DB;

namespace Licensing;

internal static class SampleRunner
{
    internal static void Run(Autodesk.Revit.UI.UIApplication ui, Document doc, Action<bool, string> check, Action<string> progress, Action<string, Action> tx, string output)
    {
        // Holds one entry per failed case. It is read only after the save at the end, so failed
        // cases never prevent the model from being saved.
        var errors = new List<string>();
        int caseNumber = 0;
        string images = Path.Combine(output, "source-sample-cell-pictures");
        // Makes a 1200 by 900 mm quadrilateral with a 200 mm square hole and extrudes it 100 mm
        // up. Because of the hole, the top face has an inner loop, which is why its mesh is
        // expected to have more than two triangles.
        var shell = GeometryCreationUtilities.CreateExtrusionGeometry(new[] {
            CreateCurveLoop(new XYZ(0, 0, 0), new XYZ(MillimetersToFeet(1200), 0, 0), new XYZ(MillimetersToFeet(1000), MillimetersToFeet(900), 0), new XYZ(0, MillimetersToFeet(900), 0)),
            CreateCurveLoop(new XYZ(MillimetersToFeet(400), MillimetersToFeet(300), 0), new XYZ(MillimetersToFeet(600), MillimetersToFeet(300), 0), new XYZ(MillimetersToFeet(600), MillimetersToFeet(500), 0), new XYZ(MillimetersToFeet(400), MillimetersToFeet(500), 0)) }, XYZ.BasisZ, MillimetersToFeet(100));
        // A dot product above 0.99 keeps only faces within about 8 degrees of +Z, which here is
        // the top face.
        PlanarFace top = shell.Faces.Cast<Face>().OfType<PlanarFace>().First(f => f.FaceNormal.DotProduct(XYZ.BasisZ) > 0.99);
        check(FaceUvMesh.FromFace(top).Triangles.Count > 2, "Closed mirroring finds the roof.");
        foreach (var pattern in new[] { "PQ", "HS", "Penrose" })
            AddSample($"Straight-through {pattern.ToLowerInvariant()} cells", top, new TileSettings { Pattern = pattern, ModuleWidth = 300, ModuleHeight = 300, Offset = 20, Joint = 10, Thickness = 3 });
        // Repeats the three patterns above with Bow 20 added.
        foreach (var pattern in new[] { "PQ", "HS", "Penrose" })
            AddSample($"Boundary continuation {pattern.ToLowerInvariant()} cells", top, new TileSettings { Pattern = pattern, ModuleWidth = 300, ModuleHeight = 300, Offset = 20, Joint = 10, Thickness = 3, Bow = 20 });

        var circle = new CurveLoop();
        // Two half arcs of radius 1000 mm, from 0 to π and from π to 2π, join into a closed
        // circle.
        circle.Append(Arc.Create(XYZ.Zero, MillimetersToFeet(1000), 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
        circle.Append(Arc.Create(XYZ.Zero, MillimetersToFeet(1000), Math.PI, Math.PI * 2, XYZ.BasisX, XYZ.BasisY));
        var cylinder = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { circle }, XYZ.BasisZ, MillimetersToFeet(1200)).Faces.Cast<Face>().OfType<CylindricalFace>().First();
        // Covers six pattern and bow combinations. sample: true limits each combination to at most
        // seven placed panels.
        foreach (var pattern in new[] { "PQ", "HS", "Penrose" })
            foreach (var bow in new[] { 0d, 15d })
                AddSample($"Cylindrical {pattern.ToLowerInvariant()} bow {bow}", cylinder, new TileSettings { Pattern = pattern, ModuleWidth = 600, ModuleHeight = 437, Thickness = 3, Offset = 30, Joint = 12, Bow = bow }, sample: true);

        // Draws a half ellipse in the XZ plane, 1000 mm along X and 1500 mm along Z, running from
        // bottom to top through +X. The next line closes it with a line along the Z axis, and
        // revolving it a full turn gives an oval body whose largest face becomes the host.
        var halfEllipse = Ellipse.CreateCurve(XYZ.Zero, MillimetersToFeet(1000), MillimetersToFeet(1500), XYZ.BasisX, XYZ.BasisZ, -Math.PI / 2, Math.PI / 2);
        var loop = new CurveLoop(); loop.Append(halfEllipse); loop.Append(Line.CreateBound(halfEllipse.GetEndPoint(1), halfEllipse.GetEndPoint(0)));
        var oval = GeometryCreationUtilities.CreateRevolvedGeometry(new Frame(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ), new[] { loop }, 0, Math.PI * 2)
            .Faces.Cast<Face>().OrderByDescending(f => f.Area).First();
        // Requires exactly two triangles, unlike the holed slab top.
        check(FaceUvMesh.FromFace(oval).Triangles.Count == 2, "Curved hosts keep their cylindrical and conical patches separate.");
        AddSample("Curved host flat-pack", oval, new TileSettings { Pattern = "HS", ModuleWidth = 600, ModuleHeight = 700, Thickness = 3, Offset = 30, Joint = 12 });

        foreach (int n in new[] { 3, 4 })
        {
            RunCase($"Adaptive {n}-node panels",
                (ids, move) =>
                {
                    Document family = ui.Application.NewFamilyDocument("Generic Model Adaptive.rft");
                    Family loaded;
                    // The finally block closes the family document without saving, even if
                    // building or loading fails. The family loaded into doc is kept.
                    try
                    {
                        using (var pack = new Transaction(family, "Four-point cap")) { pack.Start();
                            family.FamilyManager.NewType($"Bow {n}-node");
                            var points = new List<ReferencePoint>();
                            // Uses a 600 mm right triangle for n = 3 and a 600 mm square for n =
                            // 4.
                            var vertices = n == 3 ? new[] { new XYZ(0, 0, 0), new XYZ(MillimetersToFeet(600), 0, 0), new XYZ(MillimetersToFeet(600), MillimetersToFeet(600), 0) }
                                : new[] { new XYZ(0, 0, 0), new XYZ(MillimetersToFeet(600), 0, 0), new XYZ(MillimetersToFeet(600), MillimetersToFeet(600), 0), new XYZ(0, MillimetersToFeet(600), 0) };
                            // Placement numbers run 1 to n in vertex order. The node check below
                            // relies on this order.
                            for (int i = 0; i < n; i++) { var rp = family.FamilyCreate.NewReferencePoint(vertices[i]); AdaptiveComponentFamilyUtils.MakeAdaptivePoint(family, rp.Id, AdaptivePointType.PlacementPoint); AdaptiveComponentFamilyUtils.SetPlacementNumber(family, rp.Id, i + 1); points.Add(rp); }
                            var boundary = new ReferenceArray();
                            for (int i = 0; i < n; i++)
                            {
                                // The (i + 1) % n index closes the outline. For n = 3 the edges
                                // are 0-1, 1-2 and 2-0.
                                var curve = new ReferencePointArray(); curve.Append(points[i]); curve.Append(points[(i + 1) % n]);
                                var segment = family.FamilyCreate.NewCurveByPoints(curve); boundary.Append(segment.GeometryCurve.Reference);
                            }
                            // Passing true caps the closed boundary as a solid form.
                            family.FamilyCreate.NewFormByCap(true, boundary);
                            pack.Commit();
                        }
                        loaded = family.LoadFamily(doc);
                    }
                    finally { family.Close(false); }
                    var symbol = (FamilySymbol)doc.GetElement(loaded.GetFamilySymbolIds().First());
                    var target = FaceUvMesh.FromFace(top); target.Transform = move;
                    // Uses a triangular pattern (HS) for three nodes and a quad pattern (PQ) for
                    // four, so every cell should match the family's point count.
                    var fd = new TileSettings { Output = "AdaptivePanel", SymbolId = symbol.UniqueId, Pattern = n == 3 ? "HS" : "PQ", ModuleWidth = 300, ModuleHeight = 300, Joint = 10 };
                    var fp = ShellBuilder.BuildPanels(target, fd);
                    check(fp.All(p => p.Nodes.Count == n), $"Cells have {n} nodes.");
                    tx($"Place {n}-node panels", () =>
                    {
                        foreach (var p in fp.Take(6))
                        {
                            // Regenerates after each placement so the placement-point positions
                            // read below are up to date.
                            var panel = ShellBuilder.PlaceAdaptiveInstance(doc, symbol, p, fd); ids.Add(panel.Id); doc.Regenerate();
                            check(AdaptiveComponentInstanceUtils.IsAdaptiveComponentInstance(panel), $"An adaptive {n}-node panel is accepted by Revit.");
                            var reference = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(panel);
                            // Compares each placement point with its node by index, within 0.01
                            // mm.
                            for (int i = 0; i < n; i++) check(((ReferencePoint)doc.GetElement(reference[i])).Position.DistanceTo(p.Nodes[i]) < MillimetersToFeet(.01), "Each panel node lands on its lattice node.");
                        }
                    });
                });
        }

        // Saves even when cases failed, so the model keeps the cases that succeeded.
        doc.SaveAs(Path.Combine(output, "source-sample.rvt"), new SaveAsOptions { OverwriteExistingFile = true });
        // The message keeps only the first line of each error. Full exceptions are in the log file
        // whose path it names.
        if (errors.Count > 0) throw new InvalidOperationException($"{errors.Count} sample cases failed:{Environment.NewLine}{Path.Combine(output, "sample-errors.txt")}{Environment.NewLine}{string.Join(Environment.NewLine, errors.Select(e => e.Split('\n')[0]))}");

        void RunCase(string name, Action<List<ElementId>, Transform> build)
        {
            progress("Building " + name); List<ElementId> ids = new();
            // caseNumber increments before build runs, so a failing case still uses its slot. The
            // third case, for example, sits 12000 mm along X.
            var move = Transform.CreateTranslation(new XYZ(MillimetersToFeet(caseNumber++ * 6000), 0, 0));
            // The picture export and the success check run only if build returns without throwing.
            try { build(ids, move); WallImageExporter.ExportWallImage(doc, ids, images, name); check(true, "Picture source: " + name); }
            catch (Exception ex) { errors.Add($"{name}: {ex}"); File.AppendAllText(Path.Combine(output, "sample-errors.txt"), $"{name}{Environment.NewLine}{ex}{Environment.NewLine}"); }
        }

        void AddSample(string name, Face face, TileSettings d, bool sample = false) => RunCase(name, (ids, move) =>
        {
            var source = FaceUvMesh.FromFace(face); source.Transform = move; var pieces = ShellBuilder.BuildPanels(source, d);
            check(pieces.Any(p => !p.Complete), name + " maps panels onto the host.");
            // In sample mode, takes up to three complete pieces and four incomplete ones.
            // Otherwise every piece is placed.
            var selected = sample ? pieces.Where(p => p.Complete).Take(3).Concat(pieces.Where(p => !p.Complete).Take(4)).ToList() : pieces;
            tx("Sample: " + name, () => selected.ForEach(p => { var shape = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                    IList<GeometryObject> panel;
                    // shape.IsValidShape lets CreatePanelGeometry test candidate geometry against
                    // this DirectShape. A failure is rethrown with the cell mark and completeness,
                    // and RunCase records it.
                    try { panel = ShellBuilder.CreatePanelGeometry(source, p, d, ElementId.InvalidElementId, o => shape.IsValidShape(o)); }
                    catch (Exception ex) { throw new InvalidOperationException($"{name}: {p.Cell.Mark}, complete {p.Complete}: {ex.Message}", ex); }
                    check(panel.Count > 0 && panel.All(g => g is Solid s && s.Volume > 1e-12), name + $" creates real geometry for {p.Cell.Mark}");
                    if (face is not PlanarFace) { var expectedMesh = ShellBuilder.BuildPanelMesh(source, p, d, true); var local = expectedMesh.Vertices[0];
                        // Computes the mesh volume with the divergence theorem. Each triangle's
                        // scalar triple product, taken relative to vertex 0, is six times a signed
                        // tetrahedron volume. Summing these and dividing the absolute value by 6
                        // gives the enclosed volume.
                        double expectedVolume = Math.Abs(expectedMesh.Faces.Sum(f => (expectedMesh.Vertices[f.Item1] - local).DotProduct((expectedMesh.Vertices[f.Item2] - local).CrossProduct(expectedMesh.Vertices[f.Item3] - local))) / 6);
                        double actualVolume = panel.Cast<Solid>().Sum(s => s.Volume);
                        // The tolerance is relative with an absolute floor. For an expected volume
                        // of 0.01, it is max(1e-9, 1e-7) = 1e-7.
                        check(Math.Abs(actualVolume - expectedVolume) <= Math.Max(1e-9, expectedVolume * 1e-5), name + $" keeps every mesh triangle solid for {p.Cell.Mark}");
                    }
                    // A flat, unbowed, complete panel must be a prism, with one side face per
                    // outline edge plus top and bottom. A four-sided cell therefore has 6 faces.
                    if (face is PlanarFace && Math.Abs(d.Bow) < 1e-3 && p.Complete) check(panel.OfType<Solid>().All(s => s.Faces.Size == p.Cell.Outline.Length + 2), name + " keeps straight-through panels as prisms.");
                    shape.ApplicationId = "WallsExchange.Samples"; shape.ApplicationDataId = "Source face " + name; shape.Name = name + " complete " + p.Cell.Mark;
                    shape.SetShape(panel); ids.Add(shape.Id); }));
        });
    }
    internal static double MillimetersToFeet(double millimetres) => WallTypeBuilder.ToInternalLength(millimetres);
    /// <summary>
    /// Builds a closed polygon. The modulo joins the last point back to the first, so four points
    /// give four lines.
    /// </summary>
    internal static CurveLoop CreateCurveLoop(params XYZ[] p)
    {
        CurveLoop loop = new(); for (int i = 0; i < p.Length; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % p.Length]));
        return loop;
    }
}
