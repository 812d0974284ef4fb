/*
 * TileSettings holds module size, joint, thickness, bow, pattern, output and display values, each
 * with a default. Validate checks the numeric ranges and the allowed pattern, output, colour and
 * name, throwing InvalidOperationException at the first failure; BuildTiles calls it before any
 * layout. TilePresets builds a fresh settings object for a preset name, and unmatched names fall
 * back to defaults.
 */
using System;

namespace Licensing;

internal sealed class TileSettings
{
    public string Name { get; set; } = "직사각형 30×60 솔리드";
    public double ModuleWidth { get; set; } = 600;
    public double ModuleHeight { get; set; } = 600;
    public double Joint { get; set; } = 10;
    public double Thickness { get; set; } = 3;
    public double Offset { get; set; } = 50;
    public double Bow { get; set; } = 0;
    public bool DoubleBow { get; set; } = true;
    public bool Reverse { get; set; }
    public string Pattern { get; set; } = "Rectangle";
    public string Output { get; set; } = "Surface";
    public bool WholeOnly { get; set; }
    public string Colour { get; set; } = "#9AA0A6";
    public double Transparency { get; set; } = 0;
    public long Category { get; set; } = -2000151L;
    public string MaterialId { get; set; } = "";
    public string SymbolId { get; set; } = "";
    public string BowParameter { get; set; } = "";
    public string Batch { get; set; } = "";
    public string Reference { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string LinkId { get; set; } = "";

    public void Validate()
    {
        CheckRange(ModuleWidth, 25, 20000, "모듈 폭"); CheckRange(ModuleHeight, 25, 20000, "모듈 높이");
        // Joint may be up to 45% of the smaller module side, so a 600 × 1200 module allows 0 to
        // 270. This relies on the sizes being checked on the line before.
        CheckRange(Joint, 0, Math.Min(ModuleWidth, ModuleHeight) * .45, "줄눈 폭"); CheckRange(Thickness, .5, 300, "두께"); CheckRange(Offset, -1000, 5000, "호스트 표면 거리");
        // Bow is limited to half the smaller side, so a 600 module allows -300 to 300.
        CheckRange(Bow, -Math.Min(ModuleWidth, ModuleHeight) / 2, Math.Min(ModuleWidth, ModuleHeight) / 2, "벌어짐");
        if (Pattern != "Rectangle" && Pattern != "SplitTriangle" && Pattern != "Diamond") throw new InvalidOperationException("현행 2D 모듈 형상은 직사각형, 삼각 분할, Diamond만 지원합니다.");
        if (Output != "Surface" && Output != "Solid") throw new InvalidOperationException("정확한 2026용 출력 형식은 수정표면 또는 BuildingEnvelopingMass 솔리드입니다.");
        // A null Colour is tested as empty and so fails; only # followed by six hex digits passes.
        if (!System.Text.RegularExpressions.Regex.IsMatch(Colour ?? "", "^#[0-9a-fA-F]{6}$")) throw new InvalidOperationException("색은 #RRGGBB 형식이어야 합니다.");
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100) throw new InvalidOperationException("모듈 이름은 1~100자여야 합니다.");
        CheckRange(Transparency, 0, 95, "투명도");
    }

    /// <summary>
    /// Bounds are inclusive, and IsFinite rejects NaN and infinities before the comparisons.
    /// </summary>
    internal static void CheckRange(double value, double min, double max, string label) { if (!double.IsFinite(value) || value < min || value > max) throw new InvalidOperationException(label + "은(는) " + min + " ~ " + max + " 범위여야 합니다."); }
}

internal static class TilePresets
{
    internal static readonly string[] Names = { "곡면 아트리움 유리", "직사각형 30×60 솔리드", "직사각형 60×120 커튼월", "육각형 커튼월 솔리드", "곡면 커튼월 스터디", "30×60 근사 커튼월", "정사각 그리드", "벌어짐 타일 테스트", "투명 아트리움 유리" };
    /// <summary>
    /// Each preset sets only the listed properties, and everything else keeps the class defaults.
    /// The entry with Bow = 40 keeps the 600 × 600 Rectangle module. Any name without a case
    /// returns plain defaults whose Name is the default name, not the requested one.
    /// </summary>
    internal static TileSettings Lookup(string name) => name switch { "직사각형 30×60 솔리드" => new TileSettings { Name = name, ModuleWidth = 600, ModuleHeight = 1200, Thickness = 3, Joint = 12 }, "직사각형 60×120 커튼월" => new TileSettings { Name = name, Bow = 40, Thickness = 3, Joint = 12 }, "육각형 커튼월 솔리드" => new TileSettings { Name = name, ModuleHeight = 1200, Bow = 50, DoubleBow = false, Thickness = 3, Joint = 15 }, "곡면 커튼월 스터디" => new TileSettings { Name = name, Pattern = "Diamond", ModuleWidth = 800, ModuleHeight = 800, Thickness = 3, Joint = 12, Colour = "#B84A62" }, "30×60 근사 커튼월" => new TileSettings { Name = name, Pattern = "SplitTriangle", ModuleWidth = 900, ModuleHeight = 900, Thickness = 3, Joint = 12 }, "정사각 그리드" => new TileSettings { Name = name, Pattern = "SplitTriangle", ModuleWidth = 1200, ModuleHeight = 1200, Thickness = 24, Joint = 20, Colour = "#AAB6BF", Transparency = 65 }, "벌어짐 타일 테스트" => new TileSettings { Name = name, ModuleWidth = 1200, ModuleHeight = 1500, Thickness = 24, Joint = 20, Colour = "#AAB6BF", Transparency = 65 }, "투명 아트리움 유리" => new TileSettings { Name = name, ModuleWidth = 120, ModuleHeight = 2400, Thickness = 40, Joint = 30, Colour = "#7DD3FC" }, _ => new TileSettings() };
}
