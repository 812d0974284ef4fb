/*
 * Runs a modal loop for a Revit external command. Each pass opens a TerrainDialog over the Revit
 * window, then, unless the close action was chosen, checks the licence and dispatches on the
 * action string the dialog returned. Picking and editing actions update a SculptState and reopen
 * the dialog. Build and hand-off actions run a builder or open another window and then return.
 * Each SculptState lives in a static dictionary keyed by document hash code and mode, so picks
 * survive between command runs until the close action resets them. PickPath turns the chosen kerb
 * source into the Line and Arc paths that later build steps read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using App.Railings;

namespace TerrainSculpt
{
    /// <summary>
    /// Holds the command loop, the per-document state table and the shared path-picking helper; all
    /// members are static, so their state lasts as long as the loaded add-in.
    /// </summary>
    internal static class KerbCommands
    {
        /// <summary>
        /// Overlay kept alive past the end of a command run; the EG action disposes any previous
        /// one before storing a new one here.
        /// </summary>
        internal static GlowBadgeOverlay Glow;
        /// <summary>
        /// Keys are the document hash code, the at() separator and the mode string, so one document
        /// can hold a separate state for each mode.
        /// </summary>
        private static readonly Dictionary<string, SculptState> states = new Dictionary<string, SculptState>();
        /// <summary>
        /// Clears transient picks in every mode's state for one document, but keeps walls, terrain
        /// and settings.
        /// </summary>
        internal static void ResetDocumentStates(Document doc)
        {
            // The key prefix is the hash plus the separator, which matches all modes of this
            // document. The separator keeps hash "12" from matching keys that begin with "123".
            foreach (KeyValuePair<string, SculptState> item in states.Where(x => x.Key.StartsWith(doc.GetHashCode().ToString()+Localization.Messages.at())))
            {
                item.Value.Terrain.Pending.Clear();
                item.Value.StartPoint = item.Value.EndPoint = null;
                item.Value.SculptReady = false;
            }
        }
        /// <summary>
        /// Compares plan distance only: Z is zeroed before taking the length, so two points stacked
        /// vertically count as near. The limit is LandscapeBuilder.ToFeet(2) in Revit's internal
        /// units.
        /// </summary>
        internal static bool IsNearPoint(XYZ first, XYZ second) => new XYZ(first.X - second.X, first.Y - second.Y, 0).GetLength() < LandscapeBuilder.ToFeet(2);
        /// <summary>
        /// Runs until an action returns. Cancelled picks and failed actions do not end the command;
        /// they reopen the dialog with the same state.
        /// </summary>
        internal static Result RunSculptCommand(ExternalCommandData commandData, string mode)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            if (uiDocument == null) { TaskDialog.Show(Localization.Messages.aP(), Localization.Messages.IK()); return Result.Failed; }
            Document doc = uiDocument.Document;
            // The same key layout that ResetDocumentStates matches by prefix; the mode-switch
            // action rebuilds it the same way.
            string key = doc.GetHashCode() + Localization.Messages.at() + mode;
            // The state is created on first use and then reused on later runs for the same
            // document and mode.
            if (!states.TryGetValue(key, out SculptState state)) states[key] = state = new SculptState();
            List<Wall> walls = uiDocument.Selection.GetElementIds().Select(doc.GetElement).OfType<Wall>().ToList();
            // Preselected walls replace the remembered ones and invalidate any prepared sculpt
            // plan and end-cut data. More than one wall makes later sculpt picks multi-select.
            if (walls.Count > 0) { state.Walls = walls; state.SculptReady = false; state.SculptMultiple = walls.Count > 1; state.EndWall = null; state.EndDelta = 0; }
            if (mode == Localization.Messages.Bp())
            {
                // In this mode a preselected floor or toposolid becomes the terrain, and its
                // stored grid settings are loaded, or defaults when none are stored.
                Element t = uiDocument.Selection.GetElementIds().Select(doc.GetElement).FirstOrDefault(x => x is Floor || x is Toposolid);
                if (t != null)
                {
                    state.TerrainElement = t;
                    state.Terrain.Grid = SlabPlanner.ReadSettings(t) ?? new GridOptions();
                    state.StartPoint = state.EndPoint = null;
                }
            }
            while (true)
            {
                // A fresh dialog is built on every pass from the shared state, so anything written
                // to state, including ErrorMessage, reaches the next dialog.
                var window = new TerrainDialog(doc, mode, state);
                // Owning the WPF window by Revit's main window handle keeps it in front of Revit
                // while it is shown modally.
                new System.Windows.Interop.WindowInteropHelper(window).Owner = commandData.Application.MainWindowHandle;
                window.ShowDialog();
                if (window.Action == Localization.Messages.bs()) { ResetDocumentStates(doc); return Result.Succeeded; }
                // The licence is checked after every dialog close except the close action, so no
                // pick or build runs without it.
                if (!LicenceGuard.CheckLicence(false, out string failure)) { TaskDialog.Show(Localization.Messages.FD(), failure); return Result.Failed; }
                // Revit's OperationCanceledException from an escaped pick is swallowed and the
                // loop continues. Any other exception is translated into state.ErrorMessage for
                // the next dialog.
                try
                {
                    // State is normalised before each action, so handlers see it in the form
                    // TerrainDialog.NormalizeState leaves it.
                    TerrainDialog.NormalizeState(doc, state);
                    if (window.Action == Localization.Messages.eC()) { state.NewWall.Existing.Clear(); state.Paths.Clear(); state.PathCoordinates.Clear(); continue; }
                    // Only walls carrying a gN stored value can be picked, and their saved paths
                    // are restored into state. A terrain element is then requested only if none is
                    // set yet, followed by another normalise.
                    if (window.Action == Localization.Messages.eb()) { Reference r = uiDocument.Selection.PickObject(ObjectType.Element, new DelegateSelectionFilter(e => e is Wall && StorageSchema.ReadValue(e, Localization.Messages.gN()) != null), Localization.Messages.Ik()); WallPathData.RestoreWallPaths(doc, (Wall)doc.GetElement(r), state); if (state.TerrainElement == null) { state.TerrainElement = doc.GetElement(uiDocument.Selection.PickObject(ObjectType.Element, new DelegateSelectionFilter(e => e is Floor || e is Toposolid), Localization.Messages.IL())); TerrainDialog.NormalizeState(doc, state); } continue; }
                    if (window.Action == Localization.Messages.cn()) { state.NativeCapping = true; PickPath(uiDocument, state); continue; }
                    // Leaves the picked tagged railing selected in Revit and ends the command
                    // after a message, so the user continues with Revit's own tools.
                    if (window.Action == Localization.Messages.cO()) { Reference r = uiDocument.Selection.PickObject(ObjectType.Element, new DelegateSelectionFilter(e => e is Railing && StorageSchema.ReadValue(e, Localization.Messages.et()) != null), Localization.Messages.Il()); uiDocument.Selection.SetElementIds(new[] { r.ElementId }); TaskDialog.Show(Localization.Messages.IM(), Localization.Messages.Im()); return Result.Succeeded; }
                    if (window.Action == Localization.Messages.CF()) { state.RailPathId = uiDocument.Selection.PickObject(ObjectType.Element, new DelegateSelectionFilter(e => e is Railing), Localization.Messages.IN()).ElementId; continue; }
                    // The stored railing id is re-checked here because the element may have been
                    // deleted or replaced since it was picked; a failure becomes an error message.
                    if (window.Action == Localization.Messages.Cf()) { if (!(doc.GetElement(state.RailPathId) is Railing)) throw new ArgumentException(Localization.Messages.In()); uiDocument.Selection.SetElementIds(new[] { state.RailPathId }); TaskDialog.Show(Localization.Messages.IO(), Localization.Messages.Io()); return Result.Succeeded; }
                    // The pick filter only accepts the stored railing, so the split point always
                    // lies on it.
                    if (window.Action == Localization.Messages.CG()) { var railing = doc.GetElement(state.RailPathId) as Railing ?? throw new ArgumentException(Localization.Messages.In()); Reference r = uiDocument.Selection.PickObject(ObjectType.PointOnElement, new DelegateSelectionFilter(e => e.Id == railing.Id), Localization.Messages.IP()); RailingSplitter.SplitRailingAt(doc, railing, r.GlobalPoint); continue; }
                    if (window.Action == Localization.Messages.eD()) { state.TerrainElement = doc.GetElement(uiDocument.Selection.PickObject(ObjectType.Element, new DelegateSelectionFilter(e => e is Floor || e is Toposolid), Localization.Messages.Ip())); continue; }
                    // Flips the direction flag and reverses the existing-element list together, so
                    // the two stay in the same order.
                    if (window.Action == Localization.Messages.eI()) { state.NewWall.Reverse = !state.NewWall.Reverse; state.NewWall.Existing.Reverse(); continue; }
                    // The path is reversed when the picked point is nearer, in 2D, to the end of
                    // the last curve than to the start of the first. Example: a path from (0,0) to
                    // (10,0) picked at (9,1) gives about 1.41 to the end against 9.06 to the
                    // start, so reverse is true. For eH the existing list is only flipped when the
                    // flag actually changes.
                    if (window.Action == Localization.Messages.eH() || window.Action == Localization.Messages.eP()) { List<Curve> path = WallProfileTools.PrepareCurves(state.Paths, false); Reference r = uiDocument.Selection.PickObject(ObjectType.PointOnElement, Localization.Messages.IQ()); bool reverse = SlabPlanner.Distance2D(r.GlobalPoint, path[path.Count - 1].GetEndPoint(1)) < SlabPlanner.Distance2D(r.GlobalPoint, path[0].GetEndPoint(0)); if (window.Action == Localization.Messages.eH()) { if (state.NewWall.Reverse != reverse) state.NewWall.Existing.Reverse(); state.NewWall.Reverse = reverse; } else state.Kerb.Reverse = reverse; continue; }
                    if (window.Action == Localization.Messages.EY()) { SculptController.Show(commandData.Application, state); return Result.Succeeded; }
                    if (window.Action == Localization.Messages.ck()) { ElevationEditor.Open(commandData.Application, state, mode); return Result.Succeeded; }
                    // The pick is multi or single depending on SculptMultiple. The sculpt plan is
                    // rebuilt with direction reset and the ready flag cleared before
                    // WallPlanner.ApplySculptPlan runs.
                    if (window.Action == Localization.Messages.cc()) { List<Wall> sculptWalls = state.SculptMultiple ? uiDocument.Selection.PickObjects(ObjectType.Element, new DelegateSelectionFilter(e => e is Wall), Localization.Messages.IR()).Select(r => (Wall)doc.GetElement(r)).ToList() : new List<Wall> { (Wall)doc.GetElement(uiDocument.Selection.PickObject(ObjectType.Element, new DelegateSelectionFilter(e => e is Wall), Localization.Messages.Iq())) }; state.Walls = sculptWalls; state.SculptReverse = false; state.SculptReady = false; WallPlanner.ApplySculptPlan(state); continue; }
                    // Requires a ready plan. It toggles SculptReverse and swaps the first and last
                    // millimetre values, so each value stays with its end of the plan.
                    if (window.Action == Localization.Messages.cI()) { if (!state.SculptReady) throw new ArgumentException(Localization.Messages.Ir()); state.SculptPlan = state.SculptPlan.Reversed(); state.SculptReverse = !state.SculptReverse; (state.SculptFirstMm, state.SculptLastMm) = (state.SculptLastMm, state.SculptFirstMm); continue; }
                    // Each picked wall edge is mapped, through ComputeEdgeSide, to an end point of
                    // that wall's location curve. Picks matching the plan's Last then First flip
                    // the plan as above. Picks matching First then Last change nothing, and any
                    // other pair fails.
                    if (window.Action == Localization.Messages.cH()) { if (!state.SculptReady) throw new ArgumentException(Localization.Messages.Ir()); List<XYZ> picks = new List<XYZ>(); for (var i = 0; i < 2; i++) { Reference r = uiDocument.Selection.PickObject(ObjectType.Edge, new DelegateSelectionFilter(e => e is Wall && state.Walls.Any(x => x.Id == e.Id)), i == 0 ? Localization.Messages.Is() : Localization.Messages.IS()); Wall wall = (Wall)doc.GetElement(r); var edge = wall.GetGeometryObjectFromReference(r) as Edge ?? throw new ArgumentException(Localization.Messages.IT()); int idx = WallCutter.ComputeEdgeSide(wall, edge); picks.Add(((LocationCurve)wall.Location).Curve.GetEndPoint(idx)); } if (IsNearPoint(picks[0], state.SculptPlan.Last) && IsNearPoint(picks[1], state.SculptPlan.First)) { state.SculptPlan = state.SculptPlan.Reversed(); state.SculptReverse = !state.SculptReverse; (state.SculptFirstMm, state.SculptLastMm) = (state.SculptLastMm, state.SculptFirstMm); } else if (!IsNearPoint(picks[0], state.SculptPlan.First) || !IsNearPoint(picks[1], state.SculptPlan.Last)) throw new ArgumentException(Localization.Messages.It()); continue; }
                    // The walls that are still valid are collected before the state is switched,
                    // then carried into the state of the new mode. That state is created if
                    // missing. The new mode name is the action text after its first five
                    // characters.
                    if (window.Action.StartsWith(Localization.Messages.eR())) { string newMode = window.Action.Substring(5); var matches = state.Walls.Where(w => w.IsValidObject).ToList(); mode = newMode; key = doc.GetHashCode() + Localization.Messages.at() + mode; if (!states.TryGetValue(key, out state)) states[key] = state = new SculptState(); if (matches.Count > 0) { state.Walls = matches; state.EndWall = null; state.EndDelta = 0; } continue; }
                    // This action and the preview action below both need a terrain element and
                    // open their windows modally over Revit before the loop continues.
                    if (window.Action == Localization.Messages.BF()) { if (state.TerrainElement == null) throw new ArgumentException(Localization.Messages.IU()); var i = new K(doc, state.TerrainElement, state.Terrain.Grid.Reference, uiDocument); new System.Windows.Interop.WindowInteropHelper(i).Owner = commandData.Application.MainWindowHandle; i.ShowDialog(); continue; }
                    if (window.Action == Localization.Messages.Ee()) { if (state.TerrainElement == null) throw new ArgumentException(Localization.Messages.IU()); var i = new PreviewWindow(doc, state.TerrainElement, state.Terrain); new System.Windows.Interop.WindowInteropHelper(i).Owner = commandData.Application.MainWindowHandle; i.ShowDialog(); continue; }
                    // Applies the slab shape and ends the command, clearing the brush start and
                    // end points and the brush-edit flag.
                    if (window.Action == Localization.Messages.bz()) { SlabGridSampler.ApplySlabShape(doc, state.TerrainElement, state.Terrain); state.StartPoint = state.EndPoint = null; state.Terrain.BrushEdit = false; return Result.Succeeded; }
                    // Writes the grid settings to the terrain in a transaction of its own, so the
                    // dialog reopens with them already stored.
                    if (window.Action == Localization.Messages.dS()) { if (state.TerrainElement == null) throw new ArgumentException(Localization.Messages.Iu()); using (var t = new Transaction(doc, Localization.Messages.IV())) { t.Start(); SlabPlanner.ApplySettings(doc, state.TerrainElement, state.Terrain.Grid); t.Commit(); } continue; }
                    // Loads an existing tagged kerb railing for editing. Its path becomes
                    // state.Paths and its id and host are remembered, while model-curve links are
                    // dropped before its stored kerb data is applied.
                    if (window.Action == Localization.Messages.Dm()) { Reference r = uiDocument.Selection.PickObject(ObjectType.Element, new DelegateSelectionFilter(e => e is Railing && StorageSchema.ReadValue(e, Localization.Messages.hw()) != null), Localization.Messages.Iv()); Railing rail = (Railing)doc.GetElement(r); state.NativeKerb = rail.Id; state.KerbHost = rail.HostId; state.Paths = rail.GetPath().ToList(); state.ModelPaths.Clear(); RailingStorage.ApplyKerbData(state, rail); continue; }
                    // Rebuilds the slab shape from the grid and reports the vertex count it
                    // returns; brush points are cleared because they refer to the old shape.
                    if (window.Action == Localization.Messages.dR()) { if (state.TerrainElement == null) throw new ArgumentException(Localization.Messages.IW()); int vertices = SlabPlanner.RebuildSlabShape(doc, state.TerrainElement, state.Terrain.Grid); state.StartPoint = state.EndPoint = null; TaskDialog.Show(Localization.Messages.Iw(), vertices + Localization.Messages.IX()); continue; }
                    if (window.Action == Localization.Messages.Do()) { state.Kerb.Source = Localization.Messages.cR(); PickPath(uiDocument, state); continue; }
                    if (window.Action == Localization.Messages.DQ()) { state.Kerb.Source = Localization.Messages.cQ(); PickPath(uiDocument, state); continue; }
                    // The overlay is disposed when the using block ends. The picked wall becomes
                    // the only wall and the end wall, with side and face taken from the picked
                    // point and the end offset reset.
                    if (window.Action == Localization.Messages.Ix()) { using (new GlowBadgeOverlay(commandData.Application, Localization.Messages.BQ())) { Reference r = uiDocument.Selection.PickObject(ObjectType.PointOnElement, new DelegateSelectionFilter(e => e is Wall), Localization.Messages.IY()); Wall wall = (Wall)doc.GetElement(r); state.BottomEdge = WallCutter.IsCloserToBottomFace(wall, r.GlobalPoint); state.EndIndex = WallCutter.ComputeSideForPoint(wall, r.GlobalPoint, state.BottomEdge); state.EndWall = wall; state.Walls = new List<Wall> { wall }; state.EndDelta = 0; uiDocument.Selection.SetElementIds(new[] { wall.Id }); continue; } }
                    // Accepts wall edges or edges of elements tagged FF or Ff. Their stored value
                    // is passed to Document.GetElement(string), a unique-id lookup, to find the
                    // related wall. Only straight or arc walls are allowed. BottomEdge is true for
                    // Ff-tagged elements or for downward-facing wall edges. The wall is merged
                    // into state.Walls by id.
                    if (window.Action == Localization.Messages.cu()) { using (new GlowBadgeOverlay(commandData.Application, mode)) { Reference r = uiDocument.Selection.PickObject(ObjectType.Edge, new DelegateSelectionFilter(e => e is Wall || StorageSchema.ReadValue(e, Localization.Messages.FF()) != null || StorageSchema.ReadValue(e, Localization.Messages.Ff()) != null), Localization.Messages.Iy()); Element element = doc.GetElement(r); Wall wall = element as Wall; string relationship = StorageSchema.ReadValue(element, Localization.Messages.FF()) ?? StorageSchema.ReadValue(element, Localization.Messages.Ff()); if (wall == null && relationship != null) wall = doc.GetElement(relationship) as Wall; var edge = element.GetGeometryObjectFromReference(r) as Edge ?? throw new ArgumentException(Localization.Messages.IZ()); var line = wall?.Location as LocationCurve; if (line == null || !(line.Curve is Arc || line.Curve is Line)) throw new ArgumentException(Localization.Messages.Iz()); state.BottomEdge = StorageSchema.ReadValue(element, Localization.Messages.Ff()) != null || element is Wall && EdgeUtils.IsDownwardFacing(edge); state.EndWall = wall; state.EndIndex = EdgeUtils.ClosestEndIndex(wall, edge, r.GlobalPoint); state.EndDelta = 0; state.Walls = CurveRanges.MergeByKey(state.Walls, new Wall[] { wall }, w => w.Id, false); continue; } }
                    // An end offset below 1e-8 counts as zero, so cuts are made across all walls.
                    // Otherwise only the chosen end wall is cut at its stored side and offset.
                    // Both branches end the command.
                    if (window.Action == Localization.Messages.bZ()) { if (Math.Abs(state.EndDelta) < 1e-8) { WallBuilder.CreateWallCuts(doc, state.Walls, state.ActiveCap, false); return Result.Succeeded; } using (new GlowBadgeOverlay(commandData.Application, mode)) { WallCutter.CutWallOpening(doc, state.EndWall, state.EndIndex, state.EndDelta, state.ActiveCap, false, state.BottomEdge); state.EndDelta = 0; return Result.Succeeded; } }
                    // The loaded family's category id must equal the constant chosen by the
                    // action. A failed load or wrong category throws before Commit, so disposing
                    // the uncommitted transaction rolls the load back. A cancelled file dialog
                    // just reopens the main dialog.
                    if (window.Action == Localization.Messages.Cy() || window.Action == Localization.Messages.Cs()) { var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Localization.Messages.iA() }; if (dialog.ShowDialog() == true) { using (var t = new Transaction(doc, Localization.Messages.ia())) { t.Start(); if (!doc.LoadFamily(dialog.FileName, out Family family)) throw new ArgumentException(Localization.Messages.iB()); long? category = family.FamilyCategory?.Id.Value; long expected = window.Action == Localization.Messages.Cs() ? -2000127L : -2003000L; if (category != expected) throw new ArgumentException(Localization.Messages.ib()); t.Commit(); } } continue; }
                    if (window.Action == Localization.Messages.DB()) { state.Walls.Clear(); state.EndWall = null; state.EndDelta = 0; continue; }
                    // Merges the picked walls into state.Walls by id, with the last flag set only
                    // for DA. If the end wall is no longer in the list, its end-cut data is
                    // dropped.
                    if (window.Action == Localization.Messages.cz() || window.Action == Localization.Messages.DA()) { var references = uiDocument.Selection.PickObjects(ObjectType.Element, new DelegateSelectionFilter(e => e is Wall), window.Action == Localization.Messages.cz() ? Localization.Messages.ic() : Localization.Messages.iC()); state.Walls = CurveRanges.MergeByKey(state.Walls, references.Select(r => (Wall)doc.GetElement(r)), w => w.Id, window.Action == Localization.Messages.DA()); if (state.EndWall != null && !state.Walls.Any(w => w.Id == state.EndWall.Id)) { state.EndWall = null; state.EndDelta = 0; } continue; }
                    // Picks differ by mode. Wall modes take walls, deduplicated by id, and by also
                    // clears the rail path. Bp re-picks the terrain, enables shape editing and
                    // reloads its grid settings. Other modes pick a path, using the slab path
                    // dialog for BU with source cq, where an empty result leaves state unchanged.
                    // In BU a valid kerb host then becomes the terrain.
                    if (window.Action == Localization.Messages.Cd()) { if (mode == Localization.Messages.BQ() || mode == Localization.Messages.by() || mode == Localization.Messages.ba()) { var references = uiDocument.Selection.PickObjects(ObjectType.Element, new DelegateSelectionFilter(e => e is Wall), Localization.Messages.iD()); state.Walls = references.Select(r => (Wall)doc.GetElement(r)).GroupBy(w => w.Id).Select(g => g.First()).ToList(); if (mode == Localization.Messages.by()) state.RailPathId = ElementId.InvalidElementId; state.EndWall = null; state.EndDelta = 0; } else if (mode == Localization.Messages.Bp()) { state.TerrainElement = doc.GetElement(uiDocument.Selection.PickObject(ObjectType.Element, new DelegateSelectionFilter(e => e is Toposolid || e is Floor), Localization.Messages.id())); BrushHelpers.EnableShapeEditing(doc, state.TerrainElement); state.Terrain.Pending.Clear(); state.Terrain.Grid = SlabPlanner.ReadSettings(state.TerrainElement) ?? new GridOptions(); state.StartPoint = state.EndPoint = null; } else { if (mode == Localization.Messages.BU()) state.NewWall.Existing.Clear(); if (mode == Localization.Messages.BU() && state.Kerb.Source == Localization.Messages.cq()) { if (state.TerrainElement == null) throw new ArgumentException(Localization.Messages.iE()); var path = SlabPathPicker.ShowPickDialog(uiDocument, state.TerrainElement); if (path.Item1.Count > 0) { state.Paths = path.Item1; state.PathCoordinates.Clear(); state.ModelPaths.Clear(); state.KerbHost = path.Item2; } } else PickPath(uiDocument, state); if (mode == Localization.Messages.BU() && state.KerbHost != ElementId.InvalidElementId) state.TerrainElement = doc.GetElement(state.KerbHost); } continue; }
                    // Any face of a floor or toposolid sets the kerb host; Ground is cleared so it
                    // is worked out again from the new host.
                    if (window.Action == Localization.Messages.Dr()) { Reference r = uiDocument.Selection.PickObject(ObjectType.Face, new DelegateSelectionFilter(e => e is Floor || e is Toposolid), Localization.Messages.ie()); Element host = doc.GetElement(r); state.KerbHost = host.Id; state.Ground = null; continue; }
                    if (window.Action == Localization.Messages.Ds()) { state.Ground = null; state.KerbHost = ElementId.InvalidElementId; continue; }
                    // Snap distance is the smaller of SnapMm and 0.45 times the smaller grid step,
                    // converted with ToFeet. Example: SnapMm 100, StepX 200, StepY 150 gives
                    // min(100, 67.5) = 67.5. Pending heights for the previous start and end are
                    // applied before the start is replaced. StartMm takes Pending.A's out value
                    // when it returns true, otherwise the point's Z, times 304.8 to turn feet into
                    // millimetres.
                    if (window.Action == Localization.Messages.Ea()) { if (state.TerrainElement == null) throw new ArgumentException(Localization.Messages.iF()); using (new GlowBadgeOverlay(commandData.Application, Localization.Messages.aP())) { Reference r = uiDocument.Selection.PickObject(ObjectType.PointOnElement, new DelegateSelectionFilter(e => e.Id == state.TerrainElement.Id || StorageSchema.ReadValue(e, Localization.Messages.Gl()) == state.TerrainElement.UniqueId), Localization.Messages.@if()); XYZ p = SlabPlanner.SnapToPlanNode(state.TerrainElement, r.GlobalPoint, LandscapeBuilder.ToFeet(Math.Min(state.Terrain.SnapMm, Math.Min(state.Terrain.Grid.StepX, state.Terrain.Grid.StepY) * 0.45))); if (state.StartPoint != null) BrushHelpers.ApplyPendingHeights(state.TerrainElement, state.StartPoint, state.EndPoint, state.Terrain); state.StartPoint = p; state.Terrain.StartMm = (state.Terrain.Pending.TryGet(p.X, p.Y, out double pending) ? pending : p.Z) * 304.8; continue; } }
                    // The overlay is stored in the static Glow field rather than disposed, so it
                    // stays up after the command returns with the terrain selected.
                    if (window.Action == Localization.Messages.EG()) { if (state.TerrainElement == null) throw new ArgumentException(Localization.Messages.iF()); Glow?.Dispose(); Glow = new GlowBadgeOverlay(commandData.Application, Localization.Messages.aP()); uiDocument.Selection.SetElementIds(new[] { state.TerrainElement.Id }); TaskDialog.Show(Localization.Messages.iG(), Localization.Messages.ig()); return Result.Succeeded; }
                    // Builds for the current mode. BQ places family instances from the sculpt
                    // plan. Bp commits brush edits, or returns at once when there is no start
                    // point and nothing pending. Other modes create elements, and BU keeps their
                    // ids as the existing set for later reversal. ControlledSlope picks the fully
                    // qualified App.Railings factory over the RailingFactory resolved in this
                    // namespace. The created ids end up selected.
                    if (window.Action == Localization.Messages.bw()) { if (mode == Localization.Messages.BQ()) { WallPlanner.CreateFamilyInstances(doc, state.SculptPlan, state.SculptFirstMm, state.SculptLastMm, state.CutOnly, state.BottomEdge); state.SculptReady = false; return Result.Succeeded; } else if (mode == Localization.Messages.Bp()) { if (state.StartPoint == null && state.Terrain.Pending.Count == 0) return Result.Succeeded; BrushHelpers.CommitBrushEdits(doc, state.TerrainElement, state.StartPoint, state.EndPoint, state.Terrain, true); state.StartPoint = state.EndPoint = null; state.Terrain.BrushEdit = false; return Result.Succeeded; } else { List<ElementId> ids; if (mode == Localization.Messages.BU()) { ids = WallProfileTools.CreateWallsFromProfile(doc, state.TerrainElement, state.Paths, state.NewWall); state.NewWall.Existing = ids.ToList(); } else if (mode == Localization.Messages.ba()) ids = state.NativeCapping ? WallCreation.CreateWalls(doc, state.Paths, state.ActiveCap, state.KerbHost, state.NativeKerb) : WallBuilder.CreateWallCuts(doc, state.Walls, state.ActiveCap, false); else if (mode == Localization.Messages.by()) { List<Curve> cap = state.Rail.CapProfile == ElementId.InvalidElementId ? null : LandscapeBuilder.ExtractProfileCurves(doc, state.Rail.CapProfile); ids = LandscapeBuilder.CreateRailings(doc, state.Walls, state.Rail, cap); } else ids = state.Kerb.ControlledSlope ? App.Railings.RailingFactory.CreateRailings(doc, state.Paths, state.Kerb, state.KerbHost, state.NativeKerb) : RailingFactory.CreateRailings(doc, state.Paths, state.Kerb, state.KerbHost, state.NativeKerb); uiDocument.Selection.SetElementIds(ids); return Result.Succeeded; } }
                } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { } catch (Exception ex) { state.ErrorMessage = ErrorMessageTranslator.TranslateMessage(ex, mode); }
            }
        }
        /// <summary>
        /// Fills state.Paths from the current kerb source. An empty surface pick returns without
        /// touching state; other empty or non-Line, non-Arc results throw.
        /// </summary>
        private static void PickPath(UIDocument uiDocument, SculptState state)
        {
            Document doc = uiDocument.Document;
            // Collected curves are checked only after the source branch, so every source shares
            // the same empty and curve-type rules.
            List<Curve> curveData = new List<Curve>();
            // Filled only by the model-curve source, so every other source leaves state.ModelPaths
            // as an empty list.
            List<ModelCurve> modelCurves = new List<ModelCurve>();
            // The edge source keeps a host only when all edges come from one floor or toposolid.
            // The free-point source needs a sketch plane, made at the view's level or the lowest
            // level, and collects points until Escape. Points within ShortCurveTolerance of the
            // last point are dropped, and consecutive points become lines. ModelPaths is set after
            // NormalizeState runs.
            if (state.Kerb.Source == Localization.Messages.cR()) { (List<Curve>, ElementId) input = SurfacePicker.PickSurface(uiDocument); if (input.Item1.Count == 0) return; curveData = input.Item1; state.KerbHost = input.Item2; } else if (state.Kerb.Source == Localization.Messages.cp()) { modelCurves = uiDocument.Selection.PickObjects(ObjectType.Element, new DelegateSelectionFilter(e => e is ModelCurve), Localization.Messages.ih()).Select(r => (ModelCurve)doc.GetElement(r)).ToList(); curveData = modelCurves.Select(c => c.GeometryCurve).ToList(); } else if (state.Kerb.Source == Localization.Messages.cQ()) { var references = uiDocument.Selection.PickObjects(ObjectType.Edge, new DelegateSelectionFilter(e => e is Floor || e is Toposolid || e is Wall || e is FamilyInstance), Localization.Messages.iI()); curveData = references.Select(r => (doc.GetElement(r).GetGeometryObjectFromReference(r) as Edge)?.AsCurve() ?? throw new ArgumentException(Localization.Messages.LW())).ToList(); var host = references.Select(r => r.ElementId).Distinct().ToList(); state.KerbHost = host.Count == 1 && (doc.GetElement(host[0]) is Floor || doc.GetElement(host[0]) is Toposolid) ? host[0] : ElementId.InvalidElementId; } else if (state.Kerb.Source == Localization.Messages.DO()) { Reference r = uiDocument.Selection.PickObject(ObjectType.Face, Localization.Messages.ii()); curveData = (doc.GetElement(r).GetGeometryObjectFromReference(r) as Face ?? throw new ArgumentException(Localization.Messages.iJ())).GetEdgesAsCurveLoops().SelectMany(x => x).ToList(); Element host = doc.GetElement(r); state.KerbHost = host is Floor || host is Toposolid ? r.ElementId : ElementId.InvalidElementId; } else { bool modelLine = state.Kerb.Source == Localization.Messages.Dn(); if (!modelLine && uiDocument.ActiveView.SketchPlane == null) { using (var t = new Transaction(doc, Localization.Messages.ij())) { t.Start(); Level level = uiDocument.ActiveView.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.Elevation).First(); var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation))); uiDocument.ActiveView.SketchPlane = plane; t.Commit(); } } var points = new List<XYZ>(); try { while (true) { XYZ point = modelLine ? uiDocument.Selection.PickObject(ObjectType.PointOnElement, Localization.Messages.iK()).GlobalPoint ?? throw new ArgumentException(Localization.Messages.ik()) : uiDocument.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Nearest | ObjectSnapTypes.Intersections, Localization.Messages.iL()); if (points.Count == 0 || point.DistanceTo(points[points.Count - 1]) > doc.Application.ShortCurveTolerance) points.Add(point); } } catch (Autodesk.Revit.Exceptions.OperationCanceledException) { } for (int i = 1; i < points.Count; i++) if (points[i].DistanceTo(points[i - 1]) > doc.Application.ShortCurveTolerance) curveData.Add(Line.CreateBound(points[i - 1], points[i])); } if (curveData.Count == 0) throw new ArgumentException(Localization.Messages.il()); if (curveData.Any(c => !(c is Line) && !(c is Arc))) throw new ArgumentException(Localization.Messages.iM()); state.Paths = curveData; state.PathCoordinates.Clear(); TerrainDialog.NormalizeState(doc, state); state.ModelPaths = modelCurves;
        }
        /// <summary>
        /// Lets a lambda act as a Revit pick filter. Filtering happens on the element only.
        /// </summary>
        internal sealed class DelegateSelectionFilter : ISelectionFilter
        {
            private readonly Func<Element, bool> allow;
            internal DelegateSelectionFilter(Func<Element, bool> predicate)
            {
                allow = predicate;
            }
            public bool AllowElement(Element e) => allow(e);
            /// <summary>
            /// Every reference on an allowed element passes, so edges, faces and points are limited
            /// only by their element.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => true;
        }
    }
}
