/*
 * Renders a wall layer's preview brush into a PNG texture, caches it under the local application
 * data folder, and builds an appearance asset from an existing generic-diffuse template that it
 * then assigns to a material. A second type holds joint-pattern settings, checks their ranges and
 * lays out horizontal, vertical and per-row brick joints over a wall face as NativeJoint records.
 * Layout calls Validate first, so invalid settings stop it before any joint is made. Add caps the
 * size of the returned list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Velrivia.WallsExchange;

namespace Licensing
{
    internal static class WallAppearanceFactory
    {
        /// <summary>
        /// The key names both the cached texture file and the new appearance asset. A texture is
        /// therefore written once per key and reused afterwards, even if the layer has changed
        /// since. The caller needs an open transaction, because the method creates and edits
        /// elements in the document.
        /// </summary>
        internal static void ApplyWallAppearance(
            Document document,
            Material material,
            LayerSpec spec,
            string key)
        {
            // Pat is cleared on a clone only, so the caller's spec keeps its value.
            LayerSpec layer = spec.Clone();
            layer.Pat = null;
            // The brush's Viewport later supplies the real-world size of the texture. The method
            // throws if the preview is not an ImageBrush.
            System.Windows.Media.ImageBrush brush = global::App.Revit.WallPreview.CreateLayerBrush(layer, 1.0, 1.0) as System.Windows.Media.ImageBrush
                ?? throw new System.InvalidOperationException(Resources.Messages.gN());
            BitmapSource bitmap = brush.ImageSource as BitmapSource
                ?? throw new System.InvalidOperationException(Resources.Messages.gn());
            string folder = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                Resources.Messages.aC(), Resources.Messages.Dz(), Resources.Messages.gO());
            Directory.CreateDirectory(folder);
            string texturePath = System.IO.Path.Combine(folder, Resources.Messages.go() + key + Resources.Messages.gP());
            // Write texture atomically (write to temp file first, then rename).
            if (!File.Exists(texturePath))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // A GUID makes the temporary name unique per call, so two writers of the same key
                // do not share a temp file.
                string temp = texturePath + Resources.Messages.ae() + System.Guid.NewGuid().ToString(Resources.Messages.aF()) + Resources.Messages.af();
                try
                {
                    using (FileStream stream = File.Create(temp))
                    {
                        encoder.Save(stream);
                    }
                    // Overwrite is allowed in case another writer created the texture after the
                    // existence check.
                    File.Move(temp, texturePath, true);
                }
                finally
                {
                    // After a successful move the temp file no longer exists, so this delete only
                    // removes leftovers from a failed encode or move.
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            // The application's asset library is searched first, then the document's own
            // appearance elements. The first asset with a generic diffuse property is used as the
            // template.
            Asset template = document.Application
                .GetAssets(AssetType.Appearance)
                .FirstOrDefault(
                    asset => asset.FindByName(Generic.GenericDiffuse) != null);
            if (template == null)
            {
                template = new FilteredElementCollector(document)
                    .OfClass(typeof(AppearanceAssetElement))
                    .Cast<AppearanceAssetElement>()
                    .Select(element => element.GetRenderingAsset())
                    .FirstOrDefault(
                        asset => asset.FindByName(Generic.GenericDiffuse) != null);
            }
            if (template == null)
            {
                throw new System.InvalidOperationException(
                    Resources.Messages.gp());
            }
            AppearanceAssetElement appearance =
                AppearanceAssetElement.Create(
                    document, Resources.Messages.gQ() + key, template);
            // Edits made through the scope only take effect when it is committed.
            using (AppearanceAssetEditScope scope =
                   new AppearanceAssetEditScope(document))
            {
                Asset editable = scope.Start(appearance.Id);
                AssetProperty diffuse =
                    editable.FindByName(Generic.GenericDiffuse)
                    ?? throw new System.InvalidOperationException(
                        Resources.Messages.gq());
                // Removing any existing connection leaves the new one as the only connected asset,
                // which is what GetSingleConnectedAsset below expects.
                if (diffuse.GetSingleConnectedAsset() != null)
                    diffuse.RemoveConnectedAsset();
                diffuse.AddConnectedAsset(Resources.Messages.gR());
                Asset bitmapAsset =
                    diffuse.GetSingleConnectedAsset()
                    ?? throw new System.InvalidOperationException(
                        Resources.Messages.gr());
                (bitmapAsset.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)
                    as AssetPropertyString
                    ?? throw new System.InvalidOperationException(Resources.Messages.gS()))
                    .Value = texturePath;
                // Unlocking the scale lets X and Y take different real-world sizes.
                if (bitmapAsset.FindByName(UnifiedBitmap.TextureScaleLock)
                        is AssetPropertyBoolean scaleLock)
                    scaleLock.Value = false;
                // With a brush viewport of 600 by 1200, the tile spans 600 across and 1200 up in
                // real-world units.
                SetDistance(bitmapAsset, UnifiedBitmap.TextureRealWorldScaleX,
                    brush.Viewport.Width);
                SetDistance(bitmapAsset, UnifiedBitmap.TextureRealWorldScaleY,
                    brush.Viewport.Height);
                // Both repeat flags make the texture tile across the face instead of appearing
                // once.
                if (bitmapAsset.FindByName(UnifiedBitmap.TextureURepeat)
                        is AssetPropertyBoolean uRepeat)
                    uRepeat.Value = true;
                if (bitmapAsset.FindByName(UnifiedBitmap.TextureVRepeat)
                        is AssetPropertyBoolean vRepeat)
                    vRepeat.Value = true;
                // A fade of 1.0 shows the image at full strength over the diffuse color.
                if (editable.FindByName(Generic.GenericDiffuseImageFade)
                        is AssetPropertyDouble fade)
                    fade.Value = 1.0;
                scope.Commit(true);
            }
            // The element is assigned only after the edit scope has committed.
            material.AppearanceAssetId = appearance.Id;
            material.UseRenderAppearanceForShading = false;
        }

        private static void SetDistance(Asset asset, string name,
            double value)
        {
            AssetPropertyDistance property =
                asset.FindByName(name) as AssetPropertyDistance
                ?? throw new System.InvalidOperationException(
                    Resources.Messages.gs());
            // The value is first converted to Revit internal length, then to whatever unit the
            // distance property reports.
            property.Value = UnitUtils.ConvertFromInternalUnits(
                global::App.Revit.WallTypeBuilder.ToInternalLength(value), property.GetUnitTypeId());
        }
    }
}

namespace Velrivia.WallsExchange
{
    /// <summary>
    /// Parameters of a parametric skin. Pitch controls spacing, Width
    /// controls the "grout" thickness, and Origin controls repeat alignment.
    /// </summary>
    public sealed class NativeShellDesign
    {
        /// <summary>
        /// Validate accepts only these entries. In Layout, the first entry yields no joints, the
        /// second horizontal only, the third vertical only and the fourth both. The fifth and sixth
        /// are brick patterns, and the fifth offsets odd rows by half PitchX. The seventh yields
        /// vertical joints and is exempt from the depth rule.
        /// </summary>
        public static readonly string[] Patterns =
        {
            Resources.Messages.gX(), Resources.Messages.gx(),
            Resources.Messages.gy(), Resources.Messages.gY(),
            Resources.Messages.gT(), Resources.Messages.gt(),
            Resources.Messages.gv()
        };
        /// <summary>
        /// Only the third profile triggers the depth-against-width check in Validate.
        /// </summary>
        public static readonly string[] Profiles =
        {
            Resources.Messages.gZ(), Resources.Messages.Fr(), Resources.Messages.eK()
        };

        public string Pattern
        {
            get => pattern;
            set => pattern = value;
        }

        public string Profile
        {
            get => profile;
            set => profile = value;
        }

        public double PitchX
        {
            get => pitchX;
            set => pitchX = value;
        }

        public double PitchZ
        {
            get => pitchZ;
            set => pitchZ = value;
        }

        // Width is the nominal gap.
        public double Width
        {
            get => width;
            set => width = value;
        }

        // Depth is the element's relief.
        public double Depth
        {
            get => depth;
            set => depth = value;
        }

        public double OriginX
        {
            get => originX;
            set => originX = value;
        }

        public double OriginZ
        {
            get => originZ;
            set => originZ = value;
        }

        public bool Interior
        {
            get => interior;
            set => interior = value;
        }

        public bool AutoUpdate
        {
            get => autoUpdate;
            set => autoUpdate = value;
        }

        public string HostId
        {
            get => hostId;
            set => hostId = value;
        }
        public string Stamp
        {
            get => stamp;
            set => stamp = value;
        }
        public string LastError
        {
            get => lastError;
            set => lastError = value;
        }

        /// <summary>
        /// True for the fifth and sixth pattern entries.
        /// </summary>
        public bool Brick =>
            Pattern == Resources.Messages.gT() || Pattern == Resources.Messages.gt();

        private string pattern = Resources.Messages.gY();
        private string profile = Resources.Messages.gZ();
        /// <summary>
        /// The defaults pass Validate: width 10 is below min(600, 1200) × 0.45 = 270.
        /// </summary>
        private double pitchX = 600.0;
        private double pitchZ = 1200.0;
        private double width = 10.0;
        private double depth = 3.0;
        private double originX;
        private double originZ;
        private bool interior;
        private bool autoUpdate = true;
        private string hostId = Resources.Messages.z();
        private string stamp = Resources.Messages.z();
        private string lastError = Resources.Messages.z();

        /// <summary>
        /// Checks run in a fixed order: pattern and profile membership, then finiteness, then
        /// ranges, then the profile rule.
        /// </summary>
        public void Validate()
        {
            if (!Patterns.Contains(Pattern) ||
                !Profiles.Contains(Profile))
            {
                throw new InvalidOperationException(Resources.Messages.gU());
            }

            double[] dimensions =
            {
                PitchX, PitchZ, Width, Depth, OriginX, OriginZ
            };
            // Finiteness is checked before the ranges because NaN fails both the < and >
            // comparisons and would otherwise slip through them.
            foreach (double dim in dimensions)
            {
                if (!double.IsFinite(dim))
                {
                    throw new InvalidOperationException(Resources.Messages.gu());
                }
            }

            // Width must stay under 45% of the smaller pitch. For example, PitchX 25 allows a
            // width below 11.25 only.
            if (PitchX is < 25.0 or > 20000.0 ||
                PitchZ is < 25.0 or > 20000.0 ||
                Width is < 2.0 or > 200.0 ||
                Depth is < 1.0 or > 300.0 ||
                Width >= Math.Min(PitchX, PitchZ) * 0.45 ||
                OriginX is < 0.0 or > 20000.0 ||
                OriginZ is < 0.0 or > 20000.0)
            {
                throw new InvalidOperationException(Resources.Messages.gV());
            }

            // With the third profile, depth may be at most half the width, so width 10 allows
            // depth 5. The seventh pattern is exempt.
            if (Profile == Resources.Messages.eK() &&
                Depth > Width / 2.0 &&
                Pattern != Resources.Messages.gv())
            {
                throw new InvalidOperationException(Resources.Messages.gW());
            }
        }

        public List<NativeJoint> Layout(
            double length,
            double bottom,
            double top)
        {
            Validate();
            // Any NaN or infinity makes the sum non-finite. Finite values large enough to overflow
            // the sum are rejected too.
            if (!double.IsFinite(length + bottom + top) ||
                length <= 0.0 || top <= bottom)
            {
                throw new InvalidOperationException(Resources.Messages.gw());
            }

            var result = new List<NativeJoint>();
            if (Pattern == Resources.Messages.gX())
            {
                return result;
            }

            bool horizontal = Pattern == Resources.Messages.gx() ||
                Pattern == Resources.Messages.gY() || Brick;
            bool vertical = Pattern == Resources.Messages.gy() ||
                Pattern == Resources.Messages.gY() || Pattern == Resources.Messages.gv();

            if (horizontal)
            {
                // Rows start one pitch above OriginZ, never at or below it. With OriginZ 0, PitchZ
                // 1200, bottom 0, top 3000 and width 10, joints fall at z = 1200 and 2400, and
                // 3600 stops the loop.
                for (double z = OriginZ + PitchZ;
                     z < top - (Width / 2.0);
                     z += PitchZ)
                {
                    if (z <= bottom + (Width / 2.0))
                    {
                        continue;
                    }
                    Add(new NativeJoint(
                        0.0, z, length, false, false),
                        result);
                }
            }

            if (vertical)
            {
                // Vertical joints start at bottom and span top − bottom. With length 3000, PitchX 600
                // and width 10, they fall at x = 600, 1200, 1800 and 2400, since 3000 is not below
                // 2995.
                for (double x = OriginX + PitchX;
                     x < length - (Width / 2.0);
                     x += PitchX)
                {
                    Add(new NativeJoint(
                        x, bottom, top - bottom, true, false),
                        result);
                }
            }

            if (Brick)
            {
                // Floor puts the first row at or below bottom. Bottom 500 gives row 0 at z = 0,
                // and bottom −100 gives row −1 at z = −1200.
                int row = (int)Math.Floor((bottom - OriginZ) / PitchZ);
                double z = OriginZ + (row * PitchZ);
                while (z < top)
                {
                    // For row −1, (row & 1) is 1, so negative rows alternate the offset the same
                    // way positive rows do.
                    double shift = Pattern == Resources.Messages.gT() &&
                        (row & 1) != 0
                        ? PitchX / 2.0 : 0.0;
                    for (double x = OriginX + shift;
                         x < length - (Width / 2.0);
                         x += PitchX)
                    {
                        // This skips joints within half a width of the left edge, such as x =
                        // OriginX = 0.
                        if (x <= Width / 2.0)
                        {
                            continue;
                        }
                        // Each void spans the gap between two horizontal joints and overlaps each
                        // by 0.1. With PitchZ 1200 and width 10 it runs from z + 4.9 for 1190.2,
                        // ending at z + 1195.1. The first and last rows are not clipped to bottom
                        // and top.
                        Add(new NativeJoint(
                            x, z + (Width / 2.0) - 0.1,
                            PitchZ - Width + 0.2, true, true),
                            result);
                    }
                    z += PitchZ;
                    row++;
                }
            }

            return result;
        }

        /// <summary>
        /// The exception is raised on the 1501st joint, so the caller never receives a partial
        /// list.
        /// </summary>
        private static void Add(
            NativeJoint joint, List<NativeJoint> result)
        {
            result.Add(joint);
            if (result.Count > 1500)
            {
                throw new InvalidOperationException(Resources.Messages.gz());
            }
        }
    }

    /// <summary>
    /// X and Z give the start point of a joint. Length runs along x for horizontal joints and along
    /// z when Vertical is true. Void marks the brick joints placed between rows.
    /// </summary>
    public readonly record struct NativeJoint(
        double X,
        double Z,
        double Length,
        bool Vertical,
        bool Void);
}
