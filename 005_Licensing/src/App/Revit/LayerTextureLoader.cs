/*
 * Maps a layer's finish to an image embedded in the assembly, optionally crops it for pattern use,
 * tints it to the layer colour and keeps the frozen result in a small static cache.
 * ResolveTextureName replaces a monolithic texture with one chosen by material, MaterialToTexture
 * maps that name to a resource id, and LoadTexture combines both before decoding. CreateBrush
 * wraps an image in a brush that stretches to fill its target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using Velrivia.WallsExchange;
using Resources;

namespace App.Revit
{
    internal static class LayerTextureLoader
    {
        internal static readonly string[] Choices = [
            Messages.Monolithisch, Messages.Wijnrankpleister, Messages.Werk, Messages.Stucwerk,
            Messages.RuitShingles,
            Messages.Krulpleister, Messages.Zwabberpleister, Messages.Patronen];
        /// <summary>
        /// Shared by all calls; entries are keyed by resource id, tint flag, colour when tinted,
        /// and pattern flag.
        /// </summary>
        static readonly Dictionary<string, BitmapSource> Images = [];
        internal static string ResolveTextureName(LayerSpec spec)
        {
            // Only a Monolithisch texture is replaced; any other texture value is returned
            // unchanged, and a material matching none of the cases falls back to Stucwerk.
            var texture = spec.Texture == Messages.Monolithisch ? spec.Material switch
            {
                var m when m == Messages.LogWood => Messages.RuitShingles,
                var m when m == Messages.Hout => Messages.Werk,
                var m when m == Messages.Bakstenen || m == Messages.Bricks => Messages.Krulpleister,
                var m when m == Messages.Steencementmengsel || m == Messages.StoneMixCement => Messages.Zwabberpleister,
                var m when m == Messages.Patronen => Messages.Patronen,
                var m when m == Messages.OpenVerband || m == Messages.Z1LichteOpeningen => Messages.Wijnrankpleister,
                _ => Messages.Stucwerk
            } : spec.Texture;
            return texture;
        }

        /// <summary>
        /// A name matching none of the cases yields null, and LoadTexture then returns no image.
        /// </summary>
        internal static string? MaterialToTexture(string texture) => texture switch
        {
            var _ when texture == Messages.Werk => "bieten",
            var _ when texture == Messages.Stucwerk => "vlecht",
            var _ when texture == Messages.Patronen => "patroon",
            var _ when texture == Messages.Krulpleister => "krul",
            var _ when texture == Messages.Zwabberpleister => "poets",
            var _ when texture == Messages.RuitShingles => "shingle",
            _ => null
        };

        internal static BitmapSource? LoadTexture(LayerSpec spec, bool pattern = false)
        {
            var texture = ResolveTextureName(spec);
            var id = MaterialToTexture(texture);
            if (id == null) return null;
            // The colour enters the key only when tinting, so untinted requests with different
            // colours share one entry; for example, krul untinted without pattern gives
            // krul|False||False.
            var key = id + "|" + spec.TintTexture + "|" + (spec.TintTexture ? spec.Colour : "") + "|" + pattern;
            if (Images.TryGetValue(key, out var cached)) return cached;
            // SingleOrDefault throws if more than one resource name ends with the suffix; finding
            // none raises the missing-texture error instead.
            var tile = typeof(LayerTextureLoader).Assembly
                .GetManifestResourceNames()
                .SingleOrDefault(name => name.EndsWith(
                    Messages.NamespacePlusDot + id + Messages.Png,
                    StringComparison.Ordinal))
                ?? throw new InvalidOperationException(Messages.MissingTexturePrefix + id);
            using var input = typeof(LayerTextureLoader).Assembly.GetManifestResourceStream(tile)!;
            // OnLoad caching decodes the pixels at once, so the bitmap stays usable after the
            // stream is disposed.
            BitmapSource bitmap = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            if (pattern && texture == Messages.RuitShingles)
            {
                // The crop is defined against a 1024 by 704 image and scaled to the actual size;
                // for 2048 by 1408 this gives x 450, y 278, width 320, height 78, with width and
                // height kept at least 1.
                var wScale = bitmap.PixelWidth / 1024.0;
                var hScale = bitmap.PixelHeight / 704.0;
                bitmap = new CroppedBitmap(bitmap, new(
                    (int)(225 * wScale), (int)(139 * hScale),
                    Math.Max(1, (int)(160 * wScale)), Math.Max(1, (int)(39 * hScale))));
            }
            if (pattern && texture == Messages.Zwabberpleister)
            {
                // Takes a region a quarter of each dimension, offset by an eighth; for 800 by 600
                // it starts at 100,75 and is 200 by 150.
                var x = bitmap.PixelWidth / 8;
                var y = bitmap.PixelHeight / 8;
                bitmap = new CroppedBitmap(bitmap, new(x, y, bitmap.PixelWidth / 4, bitmap.PixelHeight / 4));
            }
            if (spec.TintTexture)
            {
                var color = (Color)ColorConverter.ConvertFromString(spec.Colour)!;
                // Converting to Bgra32 fixes each pixel's byte order as blue, green, red, alpha,
                // which the index offsets below rely on.
                var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                var stride = converted.PixelWidth * 4;
                var pixels = new byte[stride * converted.PixelHeight];
                converted.CopyPixels(pixels, stride, 0);
                double luminance = 0;
                for (var i = 0; i < pixels.Length; i += 4)
                    luminance += pixels[i] * 0.114 + pixels[i + 1] * 0.587 + pixels[i + 2] * 0.299;
                // The average luma over all pixels is floored at 1 so a black image does not
                // divide by zero.
                var average = Math.Max(1, luminance / (pixels.Length / 4));
                for (var i = 0; i < pixels.Length; i += 4)
                {
                    // Each pixel's luma relative to the average scales the target colour, so an
                    // average pixel becomes exactly that colour; with average 100, luma 150 and
                    // red 200, red becomes 300 and clamps to 255. Alpha is forced opaque.
                    var light = (pixels[i] * 0.114 + pixels[i + 1] * 0.587 + pixels[i + 2] * 0.299) / average;
                    pixels[i] = (byte)Math.Clamp(color.B * light, 0, 255);
                    pixels[i + 1] = (byte)Math.Clamp(color.G * light, 0, 255);
                    pixels[i + 2] = (byte)Math.Clamp(color.R * light, 0, 255);
                    pixels[i + 3] = 255;
                }
                bitmap = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            }
            // Freezing makes the cached bitmap immutable and usable from threads other than the
            // one that created it.
            bitmap.Freeze();
            // Once 48 entries exist the whole cache is dropped rather than evicting a single
            // entry.
            if (Images.Count >= 48) Images.Clear();
            Images[key] = bitmap;
            return bitmap;
        }

        internal static ImageBrush CreateBrush(BitmapSource image) => new(image)
        {
            Stretch = Stretch.Fill
        };
    }
}
