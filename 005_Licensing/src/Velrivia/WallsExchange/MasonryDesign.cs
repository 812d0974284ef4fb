    /*
     * Holds every setting of a masonry or cladding wall design, checks the settings against fixed
     * ranges and turns them into a flat list of rectangular pieces. Callers fill the properties
     * and then call Layout. Layout runs Validate first, which throws InvalidOperationException on
     * the first bad value, and then dispatches on Mode. Depending on the mode it produces brick
     * courses with mortar joints, dryliner studs, staggered cladding panels, a single inner leaf,
     * or stacked layers. For stacked layers it builds a design from each layer's settings, lays
     * that design out, and shifts and restyles its pieces into one list. The repeating layouts
     * throw once they pass 6,500 pieces.
     */
    using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;
using System.Collections.Generic;
using Resources;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;

namespace Velrivia.WallsExchange
{
    /// <summary>
    /// Plain data holder whose properties forward to the private fields at the end of the class.
    /// Lengths are in millimetres, as the validation messages state.
    /// </summary>
    public sealed class MasonryDesign
    {
        public string Name { get => name; set => name = value; }
        public string Mode { get => mode; set => mode = value; }
        public string JointMaterial { get => jointMaterial; set => jointMaterial = value; }
        public string ReferenceSource { get => referenceSource; set => referenceSource = value; }
        public double PanelWidth { get => panelWidth; set => panelWidth = value; }
        public double PanelHeight { get => panelHeight; set => panelHeight = value; }
        public double PanelThickness { get => panelThickness; set => panelThickness = value; }
        public double GapX { get => gapX; set => gapX = value; }
        public double GapZ { get => gapZ; set => gapZ = value; }
        public double StandOff { get => standOff; set => standOff = value; }
        public double Backing { get => backing; set => backing = value; }
        public double SlatWidth { get => slatWidth; set => slatWidth = value; }
        public double SlatDepth { get => slatDepth; set => slatDepth = value; }
        public double SlatGap { get => slatGap; set => slatGap = value; }
        public string Orientation { get => orientation; set => orientation = value; }
        public double RowOffset { get => rowOffset; set => rowOffset = value; }
        public string CladdingMaterial { get => claddingMaterial; set => claddingMaterial = value; }
        public bool ReverseFace { get => reverseFace; set => reverseFace = value; }
        public List<MasonryLayer> Layers { get => layers; set => layers = value; }
        public bool ResizeHost { get => resizeHost; set => resizeHost = value; }
        public bool ConnectionPoints { get => connectionPoints; set => connectionPoints = value; }
        public double FixingEdgeDistance { get => fixingEdgeDistance; set => fixingEdgeDistance = value; }
        public double ExtendStart { get => extendStart; set => extendStart = value; }
        public double ExtendEnd { get => extendEnd; set => extendEnd = value; }
        public double ReturnStart { get => returnStart; set => returnStart = value; }
        public double ReturnEnd { get => returnEnd; set => returnEnd = value; }
        public bool OpeningReturns { get => openingReturns; set => openingReturns = value; }
        public double RevealDepth { get => revealDepth; set => revealDepth = value; }
        public string ParentBatch { get => parentBatch; set => parentBatch = value; }
        public string ReturnSide { get => returnSide; set => returnSide = value; }
        public string SourceWallUniqueId { get => sourceWallUniqueId; set => sourceWallUniqueId = value; }
        public string SourceLinkUniqueId { get => sourceLinkUniqueId; set => sourceLinkUniqueId = value; }
        /// <summary>
        /// Sum of the layer thicknesses, or 0 when Layers is null. For example, layers of 102.5, 50
        /// and 100 give 252.5. Validate bounds this total to 20–1000 mm only in ExternalBrickwork
        /// mode.
        /// </summary>
        public double LayerTotal => Layers == null ? 0d : Layers.Sum(b => b.Thickness);
        public double Width { get => width; set => width = value; }
        public double Height { get => height; set => height = value; }
        public double Depth { get => depth; set => depth = value; }
        public double BrickLength { get => brickLength; set => brickLength = value; }
        public double BrickHeight { get => brickHeight; set => brickHeight = value; }
        public double Bed { get => bed; set => bed = value; }
        public double Perpend { get => perpend; set => perpend = value; }
        public double BedDepth { get => bedDepth; set => bedDepth = value; }
        public double PerpendDepth { get => perpendDepth; set => perpendDepth = value; }
        public string BedProfile { get => bedProfile; set => bedProfile = value; }
        public string PerpendProfile { get => perpendProfile; set => perpendProfile = value; }
        public string Bond { get => bond; set => bond = value; }
        public bool BothFaces { get => bothFaces; set => bothFaces = value; }
        public string BrickColour { get => brickColour; set => brickColour = value; }
        public string MortarColour { get => mortarColour; set => mortarColour = value; }
        public long BrickCategory { get => brickCategory; set => brickCategory = value; }
        public long MortarCategory { get => mortarCategory; set => mortarCategory = value; }
        public string HostUniqueId { get => hostUniqueId; set => hostUniqueId = value; }
        public string Batch { get => batch; set => batch = value; }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws. Nothing is corrected or
        /// clamped, so the caller gets either a fully checked design or an exception.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Name) || Name.Length > 120) throw new InvalidOperationException("Design needs a short name.");
            // Finiteness is tested before the range checks because NaN fails both < and >
            // comparisons and would otherwise pass them unnoticed.
            if (new[] { Width, Height, Depth, BrickLength, BrickHeight, Bed, Perpend, BedDepth, PerpendDepth }.Any(b => !double.IsFinite(b))) throw new InvalidOperationException("Masonry dimensions must be numeric.");
            // CladdingPanel mode needs at least 20 mm of host thickness and other modes 1 mm;
            // width and height always need at least 50 mm.
            ValidateHostDimensions(Width, Height, Depth, Mode == Modes.CladdingPanel ? 20d : 1d);
            if (BrickLength < 30 || BrickLength > 1000 || BrickHeight < 20 || BrickHeight > 500 || Bed < 3 || Bed > 30 || Perpend < 3 || Perpend > 30)
                throw new InvalidOperationException("Brick and mortar dimensions are outside Revit‑safe limits.");
            if (!JointProfile.Names.Contains(BedProfile) || !JointProfile.Names.Contains(PerpendProfile) || (Bond != "Running" && Bond != "Stack"))
                throw new InvalidOperationException("Joint profile or bond is outside the supported values.");
            // Recess limits apply only in CladdingPanel mode, which is the mode that lays out
            // bricks and joints. Each tuple is (profile, joint width, recess depth).
            if (Mode == Modes.CladdingPanel)
                foreach (var j in new[] { (BedProfile, Bed, BedDepth), (PerpendProfile, Perpend, PerpendDepth) })
                {
                    // The recess must be 0.5–10 mm and under a third of the host depth. With the
                    // default 102.5 mm depth the third is about 34.2 mm, so the 10 mm cap is the
                    // limit that binds.
                    if (j.Item3 < .5 || j.Item3 > 10 || j.Item3 >= Depth / 3)
                        throw new InvalidOperationException("Joint recess must be positive and significantly smaller than the panel thickness, with a safe 0.5–10 mm range.");
                    // With a 10 mm joint, a Vee or Cove recess may be at most 5 mm, so the default
                    // 3 mm recess passes.
                    if ((j.Item1 == "Vee" || j.Item1 == "Cove") && j.Item3 > j.Item2 / 2)
                        throw new InvalidOperationException("Vee/Cove recess must fit safely within the five‑to‑fifteen‑millimetre joint.");
                    // A Raised profile on a 10 mm joint allows only 2.5 mm, so switching the
                    // default 3 mm recess to Raised fails here.
                    if (j.Item1 == "Raised" && j.Item3 > j.Item2 / 4)
                        throw new InvalidOperationException("Raised joint must not exceed one quarter of the joint width.");
                }
            // A null colour is matched as an empty string and so fails. Only a hash followed by
            // exactly six hex digits passes; short and alpha forms are rejected.
            foreach (var hex in new[] { BrickColour, MortarColour }) if (!System.Text.RegularExpressions.Regex.IsMatch(hex ?? "", "^#[0-9A-Fa-f]{6}$")) throw new InvalidOperationException("Colours must be hex like #A0522D.");
            // Only these six modes are accepted; any other string throws.
            if (!new[] { Modes.CladdingPanel, Modes.DrylinerStud, Modes.Rainscreen, Modes.ExternalBrickwork, Modes.FacingPlusBacking, Modes.Snapshot }.Contains(Mode)) throw new InvalidOperationException("Masonry build mode is unsupported.");
            if (Mode == Modes.ExternalBrickwork)
            {
                // Layers are required only in ExternalBrickwork mode. Each layer's own Validate
                // runs before the total thickness is checked.
                if (Layers == null || Layers.Count < 1 || Layers.Count > 12) throw new InvalidOperationException("Brickwork layers must list 1-12 layers.");
                foreach (var layer in Layers) layer.Validate();
                if (LayerTotal < 20 || LayerTotal > 1000) throw new InvalidOperationException("Brickwork layer total must be 20-1000 mm.");
            }
            // This check runs in every mode, unlike the layer rules above.
            if (!double.IsFinite(FixingEdgeDistance) || FixingEdgeDistance < 1 || FixingEdgeDistance > 500) throw new InvalidOperationException("Fixing edge distance must be 1-500 mm.");
            // Zero is allowed, so a wall with no extensions, returns or reveal passes.
            if (new[] { ExtendStart, ExtendEnd, ReturnStart, ReturnEnd, RevealDepth }.Any(b => !double.IsFinite(b) || b < 0 || b > 5000))
                throw new InvalidOperationException("Wall extensions and returns must be 0-5000 mm.");
            if (new[] { PanelWidth, PanelHeight, PanelThickness, GapX, GapZ, StandOff, Backing, SlatWidth, SlatDepth, SlatGap, RowOffset }.Any(b => !double.IsFinite(b)))
                throw new InvalidOperationException("Cladding, offset and batten dimensions must be numeric.");
            // Every cladding and batten value is range-checked in all modes, including the brick
            // modes. The field defaults all lie inside these ranges.
            if (PanelWidth < 30 || PanelWidth > 6000 || PanelHeight < 30 || PanelHeight > 6000 || PanelThickness < 1 || PanelThickness > 200 || GapX < 1 || GapX > 100 || GapZ < 1 || GapZ > 100 || StandOff < 0 || StandOff > 500 || Backing < 0 || Backing > 100 || SlatWidth < 5 || SlatWidth > 500 || SlatDepth < 2 || SlatDepth > 300 || SlatGap < 1 || SlatGap > 500 || RowOffset < 0 || RowOffset > 100)
                throw new InvalidOperationException("Cladding, offset and batten values must stay within the validated limits.");
        }

        /// <summary>
        /// Static, so it can check raw host sizes without building a design. Each bound allows
        /// 0.001 mm of slack, so a value such as 49.9995 mm still passes as 50.
        /// </summary>
        public static void ValidateHostDimensions(double width, double height, double depth, double minimumDepth = 1)
        {
            // Each tuple is (value, minimum, maximum, name used in the message).
            foreach (var dimension in new[] { (width, 50d, 1000000d, "width"), (height, 50d, 1000000d, "height"), (depth, minimumDepth, 10000d, "thickness") })
            {
                if (!double.IsFinite(dimension.Item1) || dimension.Item1 < dimension.Item2 - .001 || dimension.Item1 > dimension.Item3 + .001)
                    throw new InvalidOperationException($"{dimension.Item4} of the host masonry is {dimension.Item1.ToString("0.###")} mm; it must be numeric, at least {dimension.Item2.ToString("0.###")} mm and no more than {dimension.Item3.ToString("0.###")} mm.");
            }
        }

        /// <summary>
        /// Every branch works on validated values. CladdingPanel mode lays bricks and joints in
        /// this method, while DrylinerStud and Rainscreen are sent to LayoutPanels.
        /// </summary>
        public List<MasonryPiece> Layout()
        {
            Validate();
            if (Mode == Modes.ExternalBrickwork) return LayoutBrickwork();
            if (Mode == Modes.Snapshot) return new List<MasonryPiece>();
            if (Mode == Modes.FacingPlusBacking)
                return new List<MasonryPiece> {
                    new MasonryPiece(0, 0, Width, Height, false, false, false, 0, Depth, "InnerLeaf", "", 0, null, "", "", 0, "")
                };
            if (Mode != Modes.CladdingPanel) return LayoutPanels();
            var pieces = new List<MasonryPiece>();
            // Counts courses; in running bond the odd-numbered courses are the shifted ones.
            int attempts = 0;
            // With the defaults a cell is 215 + 10 = 225 mm and a course is 65 + 10 = 75 mm, so a
            // 2700 mm wall holds 36 courses.
            double cell = BrickLength + Perpend;
            double course = BrickHeight + Bed;
            // The 0.001 tolerance stops floating-point drift from adding a sliver course at the
            // top.
            for (double z = 0; z < Height - .001; z += course)
            {
                // The top course is cut down when the remaining height is less than a brick.
                double h = Math.Min(BrickHeight, Height - z);
                // Running bond shifts odd courses left by half a cell, which is -112.5 mm with the
                // defaults; Stack bond never shifts.
                double offset = Bond == "Running" && attempts % 2 == 1 ? -cell / 2 : 0;
                for (double x = offset; x < Width - .001; x += cell)
                {
                    // The brick spans x to x + BrickLength, clipped to the wall. On a shifted
                    // course the first brick runs from -112.5 to 102.5 and is kept as a 102.5 mm
                    // piece flagged partial. A brick cut by the right edge or by a short top
                    // course is flagged partial the same way.
                    double a = Math.Max(0, x), b = Math.Min(Width, x + BrickLength);
                    if (b - a > .001) pieces.Add(new MasonryPiece(a, z, b - a, h, false, false, b - a < BrickLength - .001 || h < BrickHeight - .001, 0, 0, "", "", 0, null, "", "", 0, ""));
                    // The perpend joint fills the gap after the brick up to the next cell and is
                    // clipped the same way. It is never flagged partial.
                    a = Math.Max(0, x + BrickLength); b = Math.Min(Width, x + cell);
                    if (b - a > .001) pieces.Add(new MasonryPiece(a, z, b - a, h, true, false, false, 0, 0, "", "", 0, null, "", "", 0, ""));
                }
                // One bed-joint strip spans the full width above each course. When the course
                // itself was cut, r is zero or negative, so no bed joint is placed on a short last
                // course. With the defaults the last strip runs from 2690 to 2700.
                var r = Math.Min(Bed, Height - z - BrickHeight);
                if (r > .001) pieces.Add(new MasonryPiece(0, z + BrickHeight, Width, r, true, true, false, 0, 0, "", "", 0, null, "", "", 0, ""));
                // The limit is checked once per course, so the final course can push the count
                // past 6,500 before the throw.
                if (pieces.Count > 6500) throw new InvalidOperationException("Preview exceeded 6,500 primitive items; increase brick or Perp size.");
                attempts++;
            }
            return pieces;
        }

        /// <summary>
        /// Stacks each layer's own layout into one list. y accumulates the thickness of the layers
        /// already placed.
        /// </summary>
        List<MasonryPiece> LayoutBrickwork()
        {
            var pieces = new List<MasonryPiece>();
            double y = 0;
            foreach (var layer in Layers)
            {
                // The layer's settings supply the mode, joints and colours. The host width and
                // height are forced onto them and the depth becomes the layer thickness, so the
                // nested Layout validates against those values.
                var d = layer.Settings();
                d.Width = Width; d.Height = Height; d.Depth = layer.Thickness; d.BrickColour = layer.Colour;
                var layerPieces = d.Layout();
                // DrylinerStud and Rainscreen layers have their own thickness added to the running
                // offset, while other modes start at y. For example, after a 102.5 mm brick layer,
                // a 50 mm Rainscreen layer is offset to 152.5, and the next layer also starts at
                // 152.5.
                double layerY = y + (d.Mode == Modes.DrylinerStud || d.Mode == Modes.Rainscreen ? layer.Thickness : 0);
                foreach (var piece in layerPieces)
                {
                    // Each piece is rebuilt with the offset added to Y. Pieces with no thickness
                    // take the layer thickness. Mortar pieces take the bed or perpend profile
                    // according to whether they are horizontal. Mortar and backing take the mortar
                    // colour and all other pieces the layer colour, and every piece carries the
                    // layer name.
                    pieces.Add(new MasonryPiece(piece.X, piece.Y + layerY, piece.Width, piece.Height, piece.Mortar, piece.Horizontal, piece.Cut,
                        piece.Z, piece.Thickness > 0 ? piece.Thickness : layer.Thickness, piece.Label, piece.Mortar ? piece.Horizontal ? d.BedProfile : d.PerpendProfile : "",
                        piece.Horizontal ? d.BedDepth : d.PerpendDepth, d.BothFaces, piece.Mortar || piece.Label == "Cladding backing" ? d.MortarColour : layer.Colour,
                        piece.Mortar ? d.JointMaterial : layer.Name, piece.Mortar ? d.MortarCategory : d.BrickCategory, layer.Name));
                }
                y += layer.Thickness;
                // The limit is checked after each whole layer, so one large layer can exceed it
                // before this throws. The nested layouts also enforce their own limits.
                if (pieces.Count > 6500) throw new InvalidOperationException("Brickwork layers exceeded 6,500 primitive items; reduce layer count or increase block size.");
            }
            return pieces;
        }

        /// <summary>
        /// Everything here sits behind the face at negative Z, starting StandOff plus Backing back
        /// from it.
        /// </summary>
        List<MasonryPiece> LayoutPanels()
        {
            var pieces = new List<MasonryPiece>();
            // With StandOff 30 and Backing 0, z0 is -30. An 8 mm panel then sits at -38, and a 13
            // mm stud at -43.
            double z0 = -StandOff - Backing;
            // A zero Backing adds no backing piece.
            if (Backing > 0)
                pieces.Add(new MasonryPiece(0, 0, Width, Height, false, false, false, z0, Backing, "Cladding backing", "", 0, null, "", "", 0, ""));
            if (Mode == Modes.DrylinerStud)
            {
                // "Across" lays full-height studs stepping along the width; any other value lays
                // full-width studs stepping up the height.
                bool across = Orientation == "Across";
                double span = across ? Width : Height;
                // The pitch is SlatWidth + SlatGap, 40 mm by default, giving 75 studs over 3000
                // mm. Only a final stud cut by the edge is flagged partial.
                for (double p = 0; p < span - .001; p += SlatWidth + SlatGap)
                {
                    double w = Math.Min(SlatWidth, span - p);
                    pieces.Add(across
                        ? new MasonryPiece(p, 0, w, Height, false, false, w < SlatWidth - .001, z0 - SlatDepth, SlatDepth, "Dryliner stud", "", 0, null, "", "", 0, "")
                        : new MasonryPiece(0, p, Width, w, false, false, w < SlatWidth - .001, z0 - SlatDepth, SlatDepth, "Dryliner stud", "", 0, null, "", "", 0, ""));
                    if (pieces.Count > 6500) throw new InvalidOperationException("Batten layout exceeded safe preview and Revit limits.");
                }
                return pieces;
            }
            int attempts = 0;
            // "Across" keeps panels in their given proportions. Any other value swaps them, so a
            // 600 x 1200 panel is laid 1200 wide and 600 tall.
            double stepX = Orientation == "Across" ? PanelWidth : PanelHeight;
            double stepZ = Orientation == "Across" ? PanelHeight : PanelWidth;
            for (double z = 0; z < Height - .001; z += stepZ + GapZ)
            {
                // RowOffset is a percentage of the panel pitch. With 600 mm panels, 10 mm gaps and
                // RowOffset 50, odd rows shift left by 305 mm; 0 gives no stagger.
                double offset = attempts % 2 == 1 ? -(stepX + GapX) * RowOffset / 100 : 0;
                for (double x = offset; x < Width - .001; x += stepX + GapX)
                {
                    // Panels are clipped to the wall at both sides and at the top, and any clipped
                    // panel is flagged partial.
                    double left = Math.Max(0, x), right = Math.Min(Width, x + stepX), panelW = right - left, panelH = Math.Min(stepZ, Height - z);
                    if (panelW > .001)
                    {
                        pieces.Add(new MasonryPiece(left, z, panelW, panelH, false, false, panelW < stepX - .001 || panelH < stepZ - .001,
                            z0 - PanelThickness, PanelThickness, "Cladding panel", "", 0, null, "", "", 0, ""));
                    }
                    // The limit is checked after every panel, so the layout stops as soon as it is
                    // crossed.
                    if (pieces.Count > 6500) throw new InvalidOperationException("Cladding panels exceeded 6,500 primitive items; increase panel size or reduce area.");
                }
                attempts++;
            }
            return pieces;
        }

        /// <summary>
        /// The defaults give a CladdingPanel-mode brick design on a 3000 x 2700 mm wall with 215 x
        /// 65 mm bricks in running bond.
        /// </summary>
        private string name = Messages.eZ();
        private string mode = Modes.CladdingPanel;
        private string jointMaterial = Messages.ez();
        private string referenceSource = "";
        private double panelWidth = 600d;
        private double panelHeight = 1200d;
        private double panelThickness = 8d;
        private double gapX = 10d;
        private double gapZ = 10d;
        private double standOff = 30d;
        private double backing;
        private double slatWidth = 27d;
        private double slatDepth = 13d;
        private double slatGap = 13d;
        private string orientation = "Across";
        private double rowOffset;
        private string claddingMaterial = Messages.Cg();
        private bool reverseFace;
        /// <summary>
        /// Starts empty rather than null, so LayerTotal reads 0 until layers are added.
        /// ExternalBrickwork validation still requires at least one layer.
        /// </summary>
        private List<MasonryLayer> layers = new List<MasonryLayer>();
        private bool resizeHost;
        private bool connectionPoints;
        private double fixingEdgeDistance = 50d;
        private double extendStart;
        private double extendEnd;
        private double returnStart;
        private double returnEnd;
        private bool openingReturns;
        private double revealDepth;
        private string parentBatch = "";
        private string returnSide = "";
        private string sourceWallUniqueId = "";
        private string sourceLinkUniqueId = "";
        private double width = 3000d;
        private double height = 2700d;
        /// <summary>
        /// The 102.5 mm default meets the 20 mm CladdingPanel minimum and keeps the 10 mm recess
        /// cap below a third of the depth.
        /// </summary>
        private double depth = 102.5;
        private double brickLength = 215d;
        private double brickHeight = 65d;
        private double bed = 10d;
        private double perpend = 10d;
        private double bedDepth = 3d;
        private double perpendDepth = 3d;
        private string bedProfile = "Vee";
        private string perpendProfile = "Vee";
        private string bond = "Running";
        private bool bothFaces = true;
        private string brickColour = Messages.FA();
        private string mortarColour = Messages.Cj();
        /// <summary>
        /// Both categories default to the same value; LayoutBrickwork chooses between them by
        /// whether a piece is mortar.
        /// </summary>
        private long brickCategory = -2000011L;
        private long mortarCategory = -2000011L;
        private string hostUniqueId = "";
        private string batch = "";
    }
}
