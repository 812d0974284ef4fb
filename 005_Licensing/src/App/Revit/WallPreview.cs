/*
 * Shows a wall design in one of two ways, chosen by Mode: a lit 3D section built in a Viewport3D
 * (steel-stud frame, block core and stepped facing layers on each side), or a flat elevation on a
 * Canvas filled with one layer's texture. Redraw clears both targets, shows one of them and
 * rebuilds it from Design, Angle, Separation, Face and the selection fields, so callers set those
 * fields first; each resize also calls it. Layer brushes come from CreateLayerBrush, or from
 * CreatePatternBrush for layers with a Pat recipe, and both store rendered bitmaps in one static
 * cache. Box and Ellipse add meshes to the shared model group, and the camera is refitted at the
 * end of each 3D rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Velrivia.WallsExchange;
using Licensing;

namespace App.Revit
{
    internal sealed class WallPreview : Grid
    {
        /// <summary>
        /// Static, so every preview shares it; when it reaches 32 entries it is emptied all at once
        /// rather than dropping single items.
        /// </summary>
        static readonly Dictionary<string, BitmapSource> TextureCache = new Dictionary<string, BitmapSource>();
        readonly Viewport3D viewport = new Viewport3D();
        readonly Canvas elevation;
        readonly Model3DGroup models = new Model3DGroup();
        readonly OrthographicCamera camera = new OrthographicCamera();
        /// <summary>
        /// Index into Design.Layers, where -1 means no selection; an out-of-range value is treated
        /// as no selection.
        /// </summary>
        internal int SelectedIndex = -1;
        /// <summary>
        /// Together with a valid SelectedIndex, makes the 3D stack stop after the selected layer
        /// and makes the elevation show that layer.
        /// </summary>
        internal bool FocusSelected;
        internal WallDesign Design = new WallDesign();
        /// <summary>
        /// Angle is the camera yaw about the vertical axis, in degrees; Separation is the gap added
        /// before each facing layer outside Section600 mode.
        /// </summary>
        internal double Angle = 34, Separation = 12;
        /// <summary>
        /// Mode "3D Stack" selects the flat elevation and any other value builds the 3D model; Face
        /// chooses the side whose last layer the elevation shows when nothing is focused.
        /// </summary>
        internal string Mode = "Section", Face = "Ext";
        internal WallPreview()
        {
            elevation = new Canvas { ClipToBounds = true };
            Background = new RadialGradientBrush(Color.FromRgb(249, 247, 242), Color.FromRgb(224, 221, 216));
            ClipToBounds = true; MinHeight = 300;
            Children.Add(viewport); Children.Add(elevation);
            viewport.Camera = camera;
            viewport.Children.Add(new ModelVisual3D { Content = models });
            SizeChanged += delegate { Redraw(); };
        }
        internal void Redraw()
        {
            // Skips calls made before layout has sized the control, which also keeps the aspect
            // ratio and elevation scale from dividing by zero.
            if (ActualWidth < 1 || ActualHeight < 1) return;
            elevation.Children.Clear(); models.Children.Clear();
            // Both targets are cleared first, so switching modes never leaves old content in the
            // hidden one.
            var threeD = Mode == "3D Stack"; viewport.Visibility = threeD ? Visibility.Collapsed : Visibility.Visible; elevation.Visibility = threeD ? Visibility.Visible : Visibility.Collapsed;
            if (threeD) { World(); return; }
            // One ambient and three directional lights from different directions, so faces with
            // different orientations get distinct shading.
            models.Children.Add(new AmbientLight(Color.FromRgb(110, 108, 102))); models.Children.Add(new DirectionalLight(Color.FromRgb(245, 238, 222), new Vector3D(-.6, -1, -.8))); models.Children.Add(new DirectionalLight(Color.FromRgb(165, 180, 198), new Vector3D(1, -.5, .4))); models.Children.Add(new DirectionalLight(Color.FromRgb(168, 163, 150), new Vector3D(0, -.5, 1)));
            // Section600 uses the design's real width and height; other modes use a fixed 600 by
            // 900 sample panel, with the frame depth taken from the design in both cases.
            bool section600 = Mode == "Section600"; double W = section600 ? Design.Width : 600.0, H = section600 ? Design.Height : 900.0; double core = Design.Core;
            var shadow = new RadialGradientBrush(); shadow.GradientStops.Add(new GradientStop(Color.FromArgb(78, 67, 59, 45), 0)); shadow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 67, 59, 45), 1));
            // Floor quad just below the model; the radial fade makes it read as a soft shadow.
            Ellipse(W, core, H, shadow);
            var plate = Galvanised();
            var course = World(new LayerSpec { Material = "Mortar Joint", Colour = "#d8cec2", Pattern = "Concrete Block", ModuleWidth = 80, ModuleHeight = 80 }, W, H);
            // The block infill is inset 10 at the sides and 8 at top and bottom, and fills the
            // middle 68% of the core depth.
            Box(-W/2.0+10, -H/2.0+8, -core*.34, W-20, H-16, core*.68, course, course, false);
            // With offset equal to W only the two edge studs are drawn; in Section600 a 1800-wide
            // wall gives studs at -900, -300, 300 and 900, and the 0.1 tolerance keeps the last
            // one despite floating-point drift.
            double offset=section600?600.0:W;
            for(double x=-W/2.0;x<=W/2.0+.1;x+=offset){double web=1.2;double flange=Math.Min(45.0,W/8.0);
                // Each stud is a C-section: a web across the core depth, a flange on each face (at
                // most 45 wide, or W/8 on narrow walls) and an 8-deep return lip at each flange
                // end.
                Box(x,-H/2.0,-core/2.0,web,H,core,plate,plate,false);
                Box(x,-H/2.0,-core/2.0,flange,H,web,plate,plate,false);
                Box(x,-H/2.0,core/2.0-web,flange,H,web,plate,plate,false);
                Box(x+flange-web,-H/2.0,-core/2.0,web,H,8,plate,plate,false);
                Box(x+flange-web,-H/2.0,core/2.0-8,web,H,8,plate,plate,false);}
            // Bottom and top tracks: a 1.2 plate across the full width and depth plus a 24-high
            // leg on each face; the top legs start 22 below y so they hang inside the frame.
            foreach(double y in new[]{-H/2.0,H/2.0-1.2}){ Box(-W/2,y,-core/2,W,1.2,core,plate,plate,false); double lip=y+(y<0?0:-22); Box(-W/2,lip,-core/2,W,24,1.2,plate,plate,false); Box(-W/2,lip,core/2-1.2,W,24,1.2,plate,plate,false);}
            // Records the deepest extent from the centre plane over both sides, for fitting the
            // camera.
            double faceOuter=Design.Core/2.0;
            foreach (var side in new[] { "Ext", "Int" })
            {
                double depth = Design.Core / 2.0; int idx = 0;
                foreach (var l in Layers(side))
                {
                    depth += section600 ? 0 : Separation;
                    // Outside Section600 each deeper layer is smaller so inner ones stay visible:
                    // layer 0 is 80% by 92%, layer 2 is 71% by 88.4%, and the 30% and 50% floors
                    // keep long stacks from shrinking away.
                    double wo = section600 ? W : W * (.80 - idx * .045);
                    double ho = section600 ? H : H * (.92 - idx * .018);
                    wo = Math.Max(W * .30, wo); ho = Math.Max(H * .50, ho);
                    // Mortar and masonry layers also show their texture on the edges; other layers
                    // get a plain light colour there.
                    var b = World(l, wo, ho); Material m = l.Material == "Mortar Joint" || l.Material.Contains("masonry") ? b : Flat(Color.FromRgb(239, 233, 220));
                    // Ext layers stack toward +Z; Int layers mirror them, placed at their far face
                    // because Box extrudes toward +Z.
                    double z = side == "Ext" ? depth : -depth - l.Thickness;
                    Box(-W / 2, -H / 2, z, wo, ho, l.Thickness, b, m, !section600);
                    depth += l.Thickness; idx++;
                }
                faceOuter=Math.Max(faceOuter,depth);
            }
            double a = Angle * Math.PI / 180.0, r = ActualWidth / ActualHeight;
            // After pitch/yaw, horizontal screen extent is |cos θ| width + |sin θ| projected depth.
            double pitch=Math.Atan(.32); var pitchSin=Math.Sin(pitch); var pitchCos=Math.Cos(pitch);
            // Example: at 0° this is W+45 and depth adds nothing; at 90° it becomes the two-sided
            // depth 2·faceOuter.
            double horizontal = Math.Abs(Math.Cos(a))*(W+45) + Math.Abs(Math.Sin(a))*2*faceOuter;
            // After the fixed pitch, vertical extent is pitch-cos height plus pitch-sin projected depth.
            var vertical=pitchCos*H + pitchSin*(Math.Abs(Math.Sin(a))*(W+45) + Math.Abs(Math.Cos(a))*2*faceOuter);
            // Four times the largest dimension keeps the whole model between the near plane at 1
            // and the far plane at five times this distance.
            double distance=Math.Max(H,Math.Max(W,faceOuter*2))*4;
            // The width must cover the horizontal extent and the vertical extent turned into width
            // by the aspect ratio, plus 18%; horizontal 800, vertical 600 and r 1.5 give max(800,
            // 900)·1.18 = 1062.
            camera.Width=Math.Max(horizontal,vertical*r)*1.18;
            // The height factor .32 matches the Atan(.32) pitch used in the extent formulas above.
            camera.Position = new Point3D(Math.Sin(a) * distance, distance * .32, Math.Cos(a) * distance);
            camera.LookDirection = new Vector3D(-camera.Position.X,-camera.Position.Y,-camera.Position.Z);camera.UpDirection=new Vector3D(0,1,0);camera.NearPlaneDistance=1;camera.FarPlaneDistance=distance*5;
        }
        /// <summary>
        /// Yields one side's layers in design order, yielding the focused layer and then stopping;
        /// if that layer is on the other side or there is none, the whole side is yielded.
        /// </summary>
        IEnumerable<LayerSpec> Layers(string side){var focused=FocusSelected&&SelectedIndex>=0&&SelectedIndex<Design.Layers.Count?Design.Layers[SelectedIndex]:null;var reached=false;foreach(var l in Design.Layers.Where(x=>x.Side==side)){if(reached)yield break;yield return l;if(ReferenceEquals(l,focused))reached=true;}}
        internal static Brush CreateLayerBrush(LayerSpec l, double mw, double mh)
        {
            // Layers with a hatch recipe are handed to CreatePatternBrush.
            if (l.Pat != null) return CreatePatternBrush(l, mw, mh);
            var bmp = LayerTextureLoader.LoadTexture(l, false); var dColor = (Color)ColorConverter.ConvertFromString(l.Colour); var drawing = new DrawingGroup();
            // Tile size: Flemish uses one module plus joint, North European doubles it for two
            // staggered courses, Block Stretcher uses one module plus joint by the module height,
            // other patterns a 160 square, and a loaded texture sets the size for non-block
            // patterns.
            double qw=l.ModuleWidth+l.Joint, qh=l.ModuleHeight+l.Joint;
            bool block=l.Pattern=="Block Flemish"||l.Pattern=="Block North European";
            if(l.Pattern=="Block North European"){qw*=2;qh*=2;}
            if(!block){
                qw=l.Pattern=="Block Stretcher"?l.ModuleWidth+l.Joint:160; qh=l.Pattern=="Block Stretcher"?l.ModuleHeight:160;
            }
            if(bmp!=null&&!block){qw=l.TextureWidth;qh=l.TextureHeight;}
            // Invariant culture keeps the key the same whatever the locale's decimal separator.
            var key=l.Texture+'|'+l.TintTexture+'|'+l.TextureWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)+'|'+l.TextureHeight.ToString(System.Globalization.CultureInfo.InvariantCulture)+'|'+l.Colour+'|'+l.Pattern+'|'+l.ModuleWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)+'|'+l.ModuleHeight.ToString(System.Globalization.CultureInfo.InvariantCulture)+'|'+l.Joint.ToString(System.Globalization.CultureInfo.InvariantCulture)+'|'+l.Material;
            // A cache hit still goes through Tile, because the tile viewport depends on mw and mh,
            // which are not part of the key.
            if(TextureCache.TryGetValue(key,out var cached)) return Tile(cached);
            using (var dc = drawing.Open())
            {
                // The clip keeps overlays that run past the tile edge from widening the drawing
                // and shifting the tiling.
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, qw, qh))); dc.DrawRectangle(bmp != null ? LayerTextureLoader.CreateBrush(bmp) : new SolidColorBrush(dColor), null, new Rect(0, 0, qw, qh));
                // The fixed seed makes the same layer yield the same stones, grain and speckle
                // every time it is rendered.
                var rnd = new Random(101);
                if (block)
                {
                    // The grey base shows through as the joints between units drawn one joint in
                    // from each module corner.
                    var baseBlock=new SolidColorBrush(Color.FromRgb(174,169,157));Brush texBlock=bmp!=null?LayerTextureLoader.CreateBrush(LayerTextureLoader.LoadTexture(l,true)):new SolidColorBrush(dColor);double moduleWidth=l.ModuleWidth+l.Joint,moduleHeight=l.ModuleHeight+l.Joint;
                    dc.DrawRectangle(baseBlock,null,new Rect(0,0,qw,qh));
                    // Units run from -1 to 2 so a half-offset North European course covers both
                    // tile edges; with a 200 module and 10 joint, unit -1 of course 1 starts at
                    // -95.
                    for(int course=0;course<(l.Pattern=="Block North European"?2:1);course++)for(int unit=-1;unit<3;unit++){
                        double startX=unit*moduleWidth+(l.Pattern=="Block North European"&&course%2==1?moduleWidth/2:0)+l.Joint;double startY=course*moduleHeight+l.Joint;
                        dc.DrawRectangle(texBlock,null,new Rect(startX,startY,l.ModuleWidth,l.ModuleHeight));
                        var tint=new LinearGradientBrush(Color.FromArgb(45,255,255,255),Color.FromArgb(0,255,255,255),40);dc.DrawRectangle(tint,null,new Rect(startX,startY,l.ModuleWidth,l.ModuleHeight));}
                }
                else if (l.Pattern == "Random Stone" && bmp == null)
                {
                    // 290 randomly rotated thin slivers, alternating pale and dark, give a stone
                    // grain.
                    for (int i = 0; i < 290; i++)
                    {
                        double x = rnd.NextDouble() * qw, y = rnd.NextDouble() * qh; dc.PushTransform(new RotateTransform(rnd.NextDouble() * 180, x, y));
                        var s = new StreamGeometry(); using (var gc = s.Open()) { gc.BeginFigure(new Point(x, y), true, true); gc.LineTo(new Point(x + 10 + rnd.NextDouble() * 23, y - 1), true, false); gc.LineTo(new Point(x + 8 + rnd.NextDouble() * 20, y + 2 + rnd.NextDouble() * 3), true, false); gc.LineTo(new Point(x - 2, y + 2), true, false); }
                        dc.DrawGeometry(new SolidColorBrush(i % 2 == 0 ? Color.FromArgb(55, 255, 238, 187) : Color.FromArgb(45, 70, 40, 10)), null, s); dc.Pop();
                    }
                }
                else if (bmp == null && (l.Pattern == "Fish Scale" || l.Pattern == "Block Stretcher"))
                {
                    // 65 wavy vertical strokes give wood grain; Block Stretcher adds a dark joint
                    // stripe at least 1 wide on the left edge.
                    for (int i = 0; i < 65; i++) { double x = rnd.NextDouble() * qw; var s = new StreamGeometry(); using (var gc = s.Open()) { gc.BeginFigure(new Point(x, 0), false, false); gc.BezierTo(new Point(x + 7, qh * .3), new Point(x - 8, qh * .7), new Point(x, qh), true, false); } dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(34, 58, 32, 10)), .7), s); }
                    if (l.Pattern == "Block Stretcher") dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(110, 45, 34, 23)), null, new Rect(0, 0, Math.Max(1, l.Joint), qh));
                }
                else if (bmp != null && l.Pattern == "Block Stretcher")
                {
                    // Over a texture, joint lines are drawn at the module pitch across the
                    // texture-sized tile.
                    for (double x = 0; x < qw; x += l.ModuleWidth + l.Joint)
                        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(90,50,40,25)), null, new Rect(x, 0, Math.Max(.5, l.Joint), qh));
                }
                else if (l.Pattern== "Basket Weave" || l.Pattern== "Basket Weave Flemish")
                {
                    var p=new Pen(new SolidColorBrush(Color.FromArgb(110,70,65,60)),.7);
                    // Lines every 20 start at -qh so the diagonals also cover the left corner; the
                    // Flemish variant adds the opposite diagonal for a cross-hatch.
                    for(double x=-qh;x<qw;x+=20){dc.DrawLine(p,new Point(x,0),new Point(x+qh,qh));if(l.Pattern== "Basket Weave Flemish")dc.DrawLine(p,new Point(x,qh),new Point(x+qh,0));}
                }
                else if (l.Pattern != "Running Light" && bmp == null)
                {
                    // Mortar gets 1800 short streaks and other materials 800 dots (radius 1 for
                    // Concrete Block, else 0.3); "Running Light" adds nothing, and
                    // CreatePatternBrush relies on that for a plain base.
                    int n = l.Material == "Mortar Joint" ? 1800 : 800;
                    for (int i = 0; i < n; i++)
                    {
                        double x = rnd.NextDouble() * qw, y = rnd.NextDouble() * qh;
                        Brush br = new SolidColorBrush(i % 2 == 0 ? Color.FromArgb(32, 255, 255, 255) : Color.FromArgb(24, 55, 45, 25));
                        if (l.Material == "Mortar Joint") dc.DrawLine(new Pen(br, .5), new Point(x, y), new Point(x + rnd.NextDouble() * 8, y + rnd.NextDouble() * 3));
                        else dc.DrawEllipse(br, null, new Point(x, y), l.Pattern == "Concrete Block" ? 1 : .3, l.Pattern == "Concrete Block" ? 1 : .3);
                    }
                }
            }
            // Maps the tile onto 512 by 512 pixels whatever its aspect ratio; Tile's Fill stretch
            // restores the proportions.
            var visual = new DrawingVisual(); using (var rc = visual.RenderOpen()) { rc.PushTransform(new ScaleTransform(512.0 / qw, 512.0 / qh)); rc.DrawDrawing(drawing); }
            var rt = new RenderTargetBitmap(512, 512, 96, 96, PixelFormats.Pbgra32); rt.Render(visual); rt.Freeze(); if(TextureCache.Count>=32)TextureCache.Clear(); TextureCache[key]=rt; return Tile(rt);
            // Each tile covers qw/mw by qh/mh of the surface, so modules keep their real size
            // against a wall of mw by mh; Max(1, …) guards zero or tiny sizes.
            Brush Tile(BitmapSource src){var tile=new ImageBrush(src);tile.TileMode=TileMode.Tile;tile.ViewportUnits=BrushMappingMode.RelativeToBoundingBox;tile.Viewport=new Rect(0,0,qw/Math.Max(1,mw),qh/Math.Max(1,mh));tile.Stretch=Stretch.Fill;tile.Freeze();return tile;}
        }
        internal static Brush CreatePatternBrush(LayerSpec l, double mw, double mh)
        {
            // TXT recipes are scaled up a hundredfold before the layer's own scale and rotation
            // are applied.
            var pat = l.Pat.Transform(l.PatternScale * (l.Pat.Target == "TXT" ? 100 : 1), l.PatternRotation);
            // Cache by recipe + wall area (mm).
            string key = "PATBRUSH\u001f" + System.Text.Json.JsonSerializer.Serialize(l)
                + "|" + mw.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + mh.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!TextureCache.TryGetValue(key, out var cached)) {
                // A clone, so the caller's layer is left unchanged; clearing Pat keeps
                // CreateLayerBrush from coming back here, and "Running Light" gives a plain fill.
                var b0 = l.Clone(); b0.Pat = null; b0.Pattern = "Running Light";
                var fill = CreateLayerBrush(b0, mw, mh);
                var db = HatchGeometry.CreateHatchBrush(pat, mw, mh, fill, null);
                // The hatch already spans the whole wall area, so the result is stretched once
                // rather than tiled.
                var dv = new DrawingVisual(); using (var dc = dv.RenderOpen()) dc.DrawRectangle(db, null, new Rect(0, 0, 1024, 1024));
                var rtPat = new RenderTargetBitmap(1024, 1024, 96, 96, PixelFormats.Pbgra32);
                rtPat.Render(dv); rtPat.Freeze(); cached = rtPat;
                if (TextureCache.Count >= 32) TextureCache.Clear(); TextureCache[key] = cached;
            }
            var ib = new ImageBrush(cached); ib.Stretch = Stretch.Fill; ib.Freeze(); return ib;
        }
        /// <summary>
        /// Diffuse layer texture plus a faint white highlight that is brighter and tighter when the
        /// material name contains "Mortar joint" in any letter case.
        /// </summary>
        static Material World(LayerSpec l,double mw,double mh){bool mortar=l.Material.IndexOf("Mortar joint",StringComparison.OrdinalIgnoreCase)>=0;var m=new MaterialGroup();m.Children.Add(new DiffuseMaterial(CreateLayerBrush(l,mw,mh)));m.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(mortar?(byte)100:(byte)22,255,255,255)),mortar?60:12));return m;}
        static Material Flat(Color c) { return new DiffuseMaterial(new SolidColorBrush(c)); }
        /// <summary>
        /// A diagonal grey gradient with strong specular gives the frame steel a metallic sheen.
        /// </summary>
        static Material Galvanised()
        {
            var metal=new MaterialGroup();
            metal.Children.Add(new DiffuseMaterial(new LinearGradientBrush(Color.FromRgb(203,210,211),Color.FromRgb(139,151,155),35)));
            metal.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(220,230,234)),72));
            return metal;
        }
        /// <summary>
        /// Builds a flat rectangle 1.4w wide and 4a deep one unit below the model, textured on both
        /// sides with the given brush.
        /// </summary>
        void Ellipse(double w, double a, double h, Brush b)
        {
            var mesh = new MeshGeometry3D(); var pos = new Point3DCollection();
            pos.Add(new Point3D(-w * .7, -h / 2 - 1, -a * 2)); pos.Add(new Point3D(w * .7, -h / 2 - 1, -a * 2)); pos.Add(new Point3D(w * .7, -h / 2 - 1, a * 2)); pos.Add(new Point3D(-w * .7, -h / 2 - 1, a * 2));
            mesh.Positions = pos; mesh.TriangleIndices = new Int32Collection { 0, 2, 1, 0, 3, 2 };
            mesh.TextureCoordinates = new PointCollection { new Point(0, 0), new Point(1, 0), new Point(1, 1), new Point(0, 1) };
            models.Children.Add(new GeometryModel3D(mesh, new DiffuseMaterial(b)) { BackMaterial = new DiffuseMaterial(b) });
        }
        /// <summary>
        /// Extrudes a front polygon at z by d toward +Z into a solid; vermiculated cuts 65 off both
        /// axes at the top-right corner, giving a five-sided face.
        /// </summary>
        void Box(double x, double y, double z, double w, double h, double d, Material m, Material side, bool vermiculated = false)
        {
            var a = new Point3D(x, y, z); var b = new Point3D(x + w, y, z); var c = new Point3D(x + w, y + h - (vermiculated ? 65 : 0), z); var cut = new Point3D(x + w - (vermiculated ? 65 : 0), y + h, z); var e = new Point3D(x, y + h, z);
            var pts = vermiculated ? new[] { a, b, c, cut, e } : new[] { a, b, new Point3D(x + w, y + h, z), e };
            // Texture coordinates are normalised to the box, so the texture spans the face once
            // and the cut corner takes its matching part.
            var face = new MeshGeometry3D(); foreach (var p in pts) { face.Positions.Add(p); face.TextureCoordinates.Add(new Point((p.X - x) / w, 1 - (p.Y - y) / h)); }
            // Fans from vertex 0, which is valid because both outlines are convex.
            for (int i = 1; i < pts.Length - 1; i++) { face.TriangleIndices.Add(0); face.TriangleIndices.Add(i + 1); face.TriangleIndices.Add(i); }
            models.Children.Add(new GeometryModel3D(face, m) { BackMaterial = m });
            var back = face.Clone(); for (int p = 0; p < back.Positions.Count; p++) { var q = back.Positions[p]; back.Positions[p] = new Point3D(q.X, q.Y, q.Z + d); }
            models.Children.Add(new GeometryModel3D(back, m) { BackMaterial = m });
            // Each edge becomes a side quad with the full 0–1 texture range and the side material.
            for (int i = 0; i < pts.Length; i++) { var p = pts[i]; var np = pts[(i + 1) % pts.Length]; var side4 = new MeshGeometry3D(); side4.Positions = new Point3DCollection { p, np, new Point3D(np.X, np.Y, np.Z + d), new Point3D(p.X, p.Y, p.Z + d) }; side4.TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 }; side4.TextureCoordinates = new PointCollection { new Point(0, 0), new Point(1, 0), new Point(1, 1), new Point(0, 1) }; models.Children.Add(new GeometryModel3D(side4, side) { BackMaterial = side }); }
        }
        /// <summary>
        /// Draws the flat elevation: the focused layer, or else the last layer on Face, scaled to
        /// fit within margins of 50 across and 65 down, and never below a 0.01 scale.
        /// </summary>
        void World()
        {
            var focused = FocusSelected && SelectedIndex >= 0 && SelectedIndex < Design.Layers.Count ? Design.Layers[SelectedIndex] : Design.Layers.Where(l => l.Side == Face).LastOrDefault();
            double scale = Math.Min((ActualWidth - 50) / Design.Width, (ActualHeight - 65) / Design.Height); scale = Math.Max(.01, scale);
            double elevationW = Design.Width * scale, elevationH = Design.Height * scale;
            // The brush gets the design's real size, so modules tile at their true proportion to
            // the wall.
            var r = new Rectangle { Width = elevationW, Height = elevationH, Fill = focused == null ? System.Windows.Media.Brushes.LightGray : CreateLayerBrush(focused, Design.Width, Design.Height), Stroke = Brushes.Gray, StrokeThickness = 1 };
            Canvas.SetLeft(r, (ActualWidth - elevationW) / 2.0); Canvas.SetTop(r, 22); elevation.Children.Add(r);
            var cap = new TextBlock { Text = "FACE " + (focused?.Side ?? Face) + "   W " + Design.Width.ToString("0.#") + "   H " + Design.Height.ToString("0.#") + "   " + (focused?.Material ?? "Wall"), Foreground = Brushes.DimGray, FontSize = 12 }; Canvas.SetLeft(cap, 15); Canvas.SetTop(cap, elevationH + 32); elevation.Children.Add(cap);
        }
    }
}
