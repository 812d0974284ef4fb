/*
 * Turns a catalogue name into a MasonryDesign. CreateDesign applies at most one base preset,
 * chosen by the name's position in Names or by its prefix. ApplyNamedPreset then adds overrides
 * matched on exact name, prefix or suffix. Finally ReferenceSource is derived from the resulting
 * Mode and the design is validated. Several checks compare against fixed positions in Names, so
 * reordering that array changes which preset each name receives.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Licensing
{
using Velrivia.WallsExchange;

/// <summary>
/// Twenty-seven fixed entries come first, at positions 0 to 26, followed by one entry per
/// JointProfile name wrapped in a fixed start and end. Positions 13, 14 and 21 to 26 are the names
/// that ApplyNamedPreset matches exactly.
/// </summary>
internal static class DesignFactory{internal static readonly string[]Names=[Resources.Messages.ca(),Resources.Messages.cB(),Resources.Messages.cb(),Resources.Messages.cC(),Resources.Messages.cc(),Resources.Messages.cD(),Resources.Messages.cd(),Resources.Messages.cE(),Resources.Messages.ce(),Resources.Messages.cF(),Resources.Messages.cf(),Resources.Messages.cG(),Resources.Messages.cg(),Resources.Messages.Cn(),Resources.Messages.Co(),Resources.Messages.cH(),Resources.Messages.ch(),Resources.Messages.cI(),Resources.Messages.ci(),Resources.Messages.cJ(),Resources.Messages.cj(),Resources.Messages.CV(),Resources.Messages.Cw(),Resources.Messages.CX(),Resources.Messages.Cx(),Resources.Messages.CY(),Resources.Messages.Cy(),.. JointProfile.Names.Select(static profile=>Resources.Messages.CA()+profile+Resources.Messages.oJ())];
/// <summary>
/// Depth is read from LayerTotal only after the three layers are assigned.
/// </summary>
internal static MasonryDesign CreateDesign(string name){MasonryDesign design=new(){Name=name};if(name==Names[9]){design.Mode=Resources.Messages.bx();design.Layers=[MasonryLayer.Preset(Resources.Messages.bY()),MasonryLayer.Preset(Resources.Messages.by()),MasonryLayer.Preset(Resources.Messages.bZ())];design.Depth=design.LayerTotal;design.ResizeHost=true;}
else if(name==Names[10]){design=MasonryLayer.Preset(Resources.Messages.bZ()).Settings();design.Name=name;design.Depth=100;design.BrickColour=Resources.Messages.bz();}
else if(name.StartsWith(Resources.Messages.CA())){string profile=name[8..^6];design.BedProfile=design.PerpendProfile=profile;design.BedDepth=design.PerpendDepth=profile==Resources.Messages.Ca()?2:3;}
else if(name==Names[2]||name==Names[11]){design.Mode=Resources.Messages.CB();design.StandOff=0;design.Backing=9;design.BrickColour=Resources.Messages.Cb();design.MortarColour=Resources.Messages.CC();design.CladdingMaterial=Resources.Messages.Cc();design.Orientation=name==Names[11]?Resources.Messages.Cd():Resources.Messages.CD();}
else if(name==Names[3]){design.Mode=Resources.Messages.CB();design.SlatWidth=40;design.SlatDepth=30;design.SlatGap=20;design.BrickColour=Resources.Messages.CE();design.CladdingMaterial=Resources.Messages.Ce();}
else if(name==Names[12]){design.Mode=Resources.Messages.CF();design.PanelThickness=18;design.CladdingMaterial=Resources.Messages.Cf();design.BrickColour=Resources.Messages.CG();}
else if(Array.IndexOf(Names,name)is>=4 and<=8){int index=Array.IndexOf(Names,name);design.Mode=Resources.Messages.CF();design.PanelThickness=index==4?8:index==5?8:index==6?2:index==7?10:30;design.CladdingMaterial=index==4?Resources.Messages.Cg():index==5?Resources.Messages.CH():index==6?Resources.Messages.Ch():index==7?Resources.Messages.CI():Resources.Messages.Ci();design.BrickColour=index==8?Resources.Messages.Cj():Resources.Messages.CJ();}
// ApplyNamedPreset runs after the base branch, so its values win. ReferenceSource then follows the
// final Mode, and in one mode also whether JointMaterial contains a given text.
ApplyNamedPreset(name,design);design.ReferenceSource=design.Mode==Resources.Messages.CK()?design.JointMaterial.Contains(Resources.Messages.CM())?Resources.Messages.CN():Resources.Messages.Cm():design.Mode==Resources.Messages.CB()?Resources.Messages.Cl():design.Mode==Resources.Messages.CF()?Resources.Messages.CL():Resources.Messages.Ck();design.Validate();return design;}
/// <summary>
/// The checks are separate ifs rather than an else chain, so one name can match several and later
/// assignments overwrite earlier ones.
/// </summary>
static void ApplyNamedPreset(string name,MasonryDesign design)
{   if(name==Resources.Messages.Cn())design.Bond=Resources.Messages.CO();if(name==Resources.Messages.Co()){design.BedProfile=design.PerpendProfile=Resources.Messages.CP();design.BrickColour=Resources.Messages.Cp();}
    // Brick height is 73 when the name ends with one suffix and 68 otherwise.
    if(name.StartsWith(Resources.Messages.CQ())){design.BrickLength=228;design.Depth=108;design.BrickHeight=name.EndsWith(Resources.Messages.Cq())?73:68;if(name.Contains(Resources.Messages.CR()))design.BrickColour=Resources.Messages.Cp();}
    // Depth picks 150, 200 or 140 by suffix and falls back to 100 when none match.
    if(name.StartsWith(Resources.Messages.Cr())||name.StartsWith(Resources.Messages.CS())){design.JointMaterial=Resources.Messages.Cs();design.BrickLength=name.StartsWith(Resources.Messages.CM())?600:440;design.BrickHeight=name.StartsWith(Resources.Messages.CM())?200:215;design.Depth=name.EndsWith(Resources.Messages.CT())?150:name.EndsWith(Resources.Messages.Ct())?200:name.EndsWith(Resources.Messages.CU())?140:100;design.Bed=design.Perpend=3;design.BedDepth=design.PerpendDepth=.5;design.BedProfile=design.PerpendProfile=Resources.Messages.Cu();design.BrickColour=Resources.Messages.bz();}
    if(name==Resources.Messages.CV()){design.Mode=Resources.Messages.CB();design.StandOff=0;design.Backing=9;design.BrickColour=Resources.Messages.Cv();design.MortarColour=Resources.Messages.CC();design.CladdingMaterial=Resources.Messages.CW();}
    if(name==Resources.Messages.Cw()){design.Mode=Resources.Messages.CB();design.SlatWidth=60;design.SlatDepth=40;design.SlatGap=20;design.Orientation=Resources.Messages.Cd();design.BrickColour=Resources.Messages.Cb();design.CladdingMaterial=Resources.Messages.Ce();}
    // Layers are cleared first so no earlier layers remain. A name containing one marker gets four
    // layers and the others get three, and Depth is then recomputed from LayerTotal.
    if(new[]{Resources.Messages.CX(),Resources.Messages.Cx(),Resources.Messages.CY(),Resources.Messages.Cy()}.Contains(name)){design.Mode=Resources.Messages.bx();design.Layers.Clear();MasonryLayer firstLayer=MasonryLayer.Preset(name.StartsWith(Resources.Messages.Cg())?Resources.Messages.CF():name.StartsWith(Resources.Messages.CB())?Resources.Messages.CB():Resources.Messages.bY());design.Layers.Add(firstLayer);if(name.Contains(Resources.Messages.CZ()))design.Layers.Add(MasonryLayer.Preset(Resources.Messages.Cz()));design.Layers.Add(MasonryLayer.Preset(Resources.Messages.by()));design.Layers.Add(MasonryLayer.Preset(name.EndsWith(Resources.Messages.cA())?Resources.Messages.bY():Resources.Messages.bZ()));design.Depth=design.LayerTotal;design.ResizeHost=true;}
}
}
}
