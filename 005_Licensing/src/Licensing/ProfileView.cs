/*
 * Draws a cross-section of the design's bed joint: a light background, the joint outline filled
 * with the mortar colour, and a brick-coloured strip above and below it. The joint is centred
 * vertically, and its depth runs left to right from a 24-pixel margin.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Velrivia.WallsExchange;
namespace Licensing;
/// <summary>Two-dimensional section of a bed joint profile between two bricks.</summary>
internal sealed class ProfileView : FrameworkElement
{
    /// <summary>Design whose bed joint profile is drawn.</summary>
    internal MasonryDesign Design = new();
    internal ProfileView() { Height = 150; MinWidth = 200; }
    protected override void OnRender(DrawingContext dc)
    {
        var d = Design;
        dc.DrawRectangle(Brushes.WhiteSmoke, null, new(RenderSize));
        // Past the background, nothing is drawn unless the design's mode equals the mode string
        // taken from the resources.
        if (d.Mode != global::Resources.Messages.CK()) return;
        var profile = JointProfile.Sample(JointProfile.Outline(d.BedProfile, d.Bed, d.BedDepth, System.Math.Max(20, d.BedDepth + 10), false), 12);
        // Fits 25 depth units into the width less 50 pixels, and the joint height plus 10 (at
        // least 18) into the height less 30; a 250×150 view with Bed 10 gives min(200/25, 120/20)
        // = 6.
        var scale = System.Math.Min((ActualWidth - 50) / 25, (ActualHeight - 30) / System.Math.Max(18, d.Bed + 10));
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // Across is measured upward from the joint's lower edge, so it is subtracted from that
            // edge's screen y.
            c.BeginFigure(new(24 + profile[0].Depth * scale, ActualHeight / 2 + d.Bed * scale / 2 - profile[0].Across * scale), true, true);
            foreach (var p in profile.Skip(1)) c.LineTo(new(24 + p.Depth * scale, ActualHeight / 2 + d.Bed * scale / 2 - p.Across * scale), true, false);
        }
        dc.DrawGeometry(new SolidColorBrush((Color)ColorConverter.ConvertFromString(d.MortarColour)), new(Brushes.DimGray, 1), g);
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(d.BrickColour));
        var top = ActualHeight / 2 - d.Bed * scale / 2;
        dc.DrawRectangle(brush, null, new(24, System.Math.Max(0, top - 25), 20 * scale, System.Math.Min(24, System.Math.Max(0, top))));
        dc.DrawRectangle(brush, null, new(24, ActualHeight / 2 + d.Bed * scale / 2 + 1, 20 * scale, 24));
    }
}
