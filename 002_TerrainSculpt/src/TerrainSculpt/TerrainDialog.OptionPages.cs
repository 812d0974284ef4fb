/*
 * Builds the option pages that a partial dialog class shows for railings, wall-top sculpting and
 * capping, and decides whether an action may run. Every Add* helper appends to whatever panel the
 * options field currently points at, so the builders retarget options before adding rows and
 * restore it afterwards. Each input is also stored in numbers, choices or checks under its key,
 * which is how the rest of the class reads values back. Row defaults come from the shared state
 * object. GetKerbPreview keeps kerbPreviewKey and kerbPreviewCache together so kerb solids are
 * rebuilt only when the settings string changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using App.Railings;
using Grid = System.Windows.Controls.Grid;

namespace TerrainSculpt;

internal sealed partial class TerrainDialog : Window
{
/// <summary>
/// 縁石の立体は入力が変わらない限り作り直さず使い回す。
/// </summary>
private List<Solid> GetKerbPreview(List<Curve> aa,SlopeSettings ab,List<Curve> ac)
{if(ab.ControlledSlope)return App.Railings.RailingFactory.CreateSolids(doc,aa,ab,doc.GetElement(state.KerbHost));
// The controlled-slope case above returns fresh solids and never touches the cache. Otherwise the
// key concatenates kind, profile, every numeric setting formatted with Messages.bf(), the reverse
// flag, the host id and each curve's text, all joined with Messages.at(). On a key change, solids
// come from state.Paths on the kerb host when paths exist and the host is valid; otherwise aa is
// swept along ac. Both the cache and the key are then replaced together.
string ae=ab.Kind+Localization.Messages.at()+ab.Profile?.ToString()+Localization.Messages.at()+ab.Width.ToString(Localization.Messages.bf())+Localization.Messages.at()+ab.Height.ToString(Localization.Messages.bf())+Localization.Messages.at()+ab.Offset.ToString(Localization.Messages.bf())+Localization.Messages.at()+ab.Vertical.ToString(Localization.Messages.bf())+Localization.Messages.at()+ab.Rotation.ToString(Localization.Messages.bf())+Localization.Messages.at()+ab.StartOffset.ToString(Localization.Messages.bf())+Localization.Messages.at()+ab.EndOffset.ToString(Localization.Messages.bf())+Localization.Messages.at()+ab.Reverse.ToString()+Localization.Messages.at()+state.KerbHost?.ToString()+Localization.Messages.at()+string.Join(Localization.Messages.CA(),aa.Select(ag=>ag.ToString()));if(ae!=kerbPreviewKey){var af=state.Paths.Count>0&&state.KerbHost!=ElementId.InvalidElementId?RailingFactory.CreateSolids(doc,state.Paths,ab,state.KerbHost):RailingFactory.SweepAlongCurves(aa,ab,ac);kerbPreviewCache=af;kerbPreviewKey=ae;}return kerbPreviewCache;}
/// <summary>
/// Reports whether the named action can run. The actions matching bz() and bZ() need a live terrain
/// element or end wall, and any action other than bw() is always allowed.
/// </summary>
private bool IsActionAvailable(string aa)
{if(aa==Localization.Messages.bz())return state.TerrainElement?.IsValidObject==true;if(aa==Localization.Messages.bZ())return state.EndWall?.IsValidObject==true;if(aa!=Localization.Messages.bw())return true;
// For the bw() action, the requirement depends on the current mode. Each branch checks that the
// elements it needs still exist (IsValidObject) or that paths were picked. One branch also needs a
// single wall unless multi-wall sculpting is on. Modes not listed here allow the action.
if(mode==Localization.Messages.BU())return state.TerrainElement?.IsValidObject==true&&state.Paths.Count>0;if(mode==Localization.Messages.By())return state.Paths.Count>0;if(mode==Localization.Messages.ba())return state.NativeCapping?state.Paths.Count>0:state.Walls.Any(a=>a.IsValidObject);if(mode==Localization.Messages.by())return state.Walls.Any(a=>a.IsValidObject);if(mode==Localization.Messages.BQ())return state.SculptReady&&(state.SculptMultiple||state.Walls.Count==1);if(mode==Localization.Messages.Bp())return state.TerrainElement?.IsValidObject==true&&(state.StartPoint!=null||state.Terrain.Pending.Count>0);return true;}
/// <summary>
/// Shows the text in red and disables every commit button, so nothing can be committed while an
/// error is displayed.
/// </summary>
private void ShowError(string aa)
{message.Foreground=Brushes.Firebrick;message.Text=aa;foreach(var ac in commitButtons)ac.IsEnabled=false;}
/// <summary>
/// Adds a bold heading with extra space above it, to the current options panel.
/// </summary>
private void AddSectionHeader(string A){options.Children.Add(new TextBlock{Text=A,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,8,0,5)});}
/// <summary>
/// Adds wrapping grey helper text to the current options panel.
/// </summary>
private void AddHint(string a){options.Children.Add(new TextBlock{Text=a,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.SlateGray,Margin=new Thickness(0,5,0,8)});}
/// <summary>
/// Adds a two-column row: label B on the left and a 120-pixel text box on the right. The box shows
/// C formatted with Messages.Ca() in invariant culture, so decimals do not follow the user's
/// locale. It is stored under key A, replacing any earlier box with that key, and its value is read
/// when focus leaves it.
/// </summary>
private void AddNumberRow(string A,string B,double C)
{var a=new Grid{Margin=new Thickness(0,3,0,3)};a.ColumnDefinitions.Add(new ColumnDefinition());a.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(120)});a.Children.Add(new TextBlock{Text=B,VerticalAlignment=VerticalAlignment.Center});var b=new TextBox{Text=C.ToString(Localization.Messages.Ca(),System.Globalization.CultureInfo.InvariantCulture),Padding=new Thickness(6)};numbers[A]=b;Grid.SetColumn(b,1);a.Children.Add(b);options.Children.Add(a);b.LostKeyboardFocus+=OnFocusChanged;}
/// <summary>
/// Adds a labelled combo box whose SelectionHandler remembers this dialog and the key so that
/// changes can be reported back. If ad is null or not among the items, SelectedIndex stays below
/// zero and the first item is selected instead. The combo replaces any earlier one under the same
/// key in choices.
/// </summary>
private void AddChoiceRow(string aa,string ab,IEnumerable<object> ac,object ad=null)
{var ag=new SelectionHandler();ag.owner=this;ag.key=aa;var ae=new Grid{Margin=new Thickness(0,4,0,4)};ae.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(130)});ae.ColumnDefinitions.Add(new ColumnDefinition());ae.Children.Add(new TextBlock{Text=ab,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,8,0)});ag.combo=new ComboBox{ItemsSource=ac.ToList(),SelectedItem=ad,MinHeight=29};if(ag.combo.SelectedIndex<0)ag.combo.SelectedIndex=0;choices[ag.key]=ag.combo;Grid.SetColumn(ag.combo,1);ae.Children.Add(ag.combo);options.Children.Add(ae);ag.combo.SelectionChanged+=ag.OnSelectionChanged;}
/// <summary>
/// Adds a check box that starts with value c and stores it in checks under key a.
/// </summary>
private void AddCheckRow(string a,string b,bool c)
{var d=new CheckBox{Content=b,IsChecked=c,Margin=new Thickness(0,6,0,6)};checks[a]=d;options.Children.Add(d);d.Click+=OnCloseClick;}
/// <summary>
/// Returns an entry with an invalid element id, so choosing it carries no type id.
/// </summary>
private ElementLabel CreateKeepTypeOption(string aa="Keep project type")=>new ElementLabel(ElementId.InvalidElementId,aa);
/// <summary>
/// Lists every element type of class T in the document, sorted by name, as id/name labels. The list
/// is empty if the project has none.
/// </summary>
private List<ElementLabel> LoadElementTypes<T>() where T:ElementType=>new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<ElementType>().OrderBy(a=>a.Name).Select(a=>new ElementLabel(a.Id,a.Name)).ToList();
/// <summary>
/// Splits the railing options over four tabs. Each tab is filled by pointing options at its page.
/// The original panel is saved in old so it can be restored at the end.
/// </summary>
private void BuildRailPanel()
{var old=options;var pages=CreateTabs(new[]{Localization.Messages.CB(),Localization.Messages.Cb(),Localization.Messages.CC(),Localization.Messages.Cc()});
options=pages[0];
 AddSectionHeader(Localization.Messages.CD());options.Children.Add(CreateActionButton(Localization.Messages.bd(),Localization.Messages.Cd(),false));
 AddSectionHeader(Localization.Messages.CE());options.Children.Add(CreateActionButton(Localization.Messages.Ce(),Localization.Messages.CF(),false));
 options.Children.Add(CreateActionButton(Localization.Messages.bE(),Localization.Messages.Cf(),false));
 options.Children.Add(CreateActionButton(Localization.Messages.be(),Localization.Messages.CG(),false));
 // Shows the picked path id, or the Messages.CH() text when no path is set.
 AddHint(Localization.Messages.Cg()+(state.RailPathId==ElementId.InvalidElementId?Localization.Messages.CH():state.RailPathId.ToString()));
 AddHint(state.Walls.Count.ToString()+Localization.Messages.Ch());
 // The default railing type is the first one IsBaseType accepts, otherwise the first in the list.
 var railings=LoadElementTypes<RailingType>();AddChoiceRow(Localization.Messages.CI(),Localization.Messages.Ci(),railings.Cast<object>(),railings.FirstOrDefault(IsBaseType));
options=pages[1];
 // The keep-type entry is inserted at index 0, so the combo still has a fallback when no top rail
 // type exists or IsTopRail matches none.
 var posts=LoadElementTypes<TopRailType>();posts.Insert(0,CreateKeepTypeOption(Localization.Messages.CJ()));AddChoiceRow(Localization.Messages.Cj(),Localization.Messages.CK(),posts.Cast<object>(),posts.FirstOrDefault(IsTopRail));
 var handrails=LoadElementTypes<HandRailType>();handrails.Insert(0,CreateKeepTypeOption(Localization.Messages.CJ()));AddChoiceRow(Localization.Messages.Ck(),Localization.Messages.CL(),handrails.Cast<object>(),handrails.FirstOrDefault(IsHandrail));
 var profile=new List<ElementLabel>{CreateKeepTypeOption(Localization.Messages.Cl())};profile.AddRange(this.profiles);AddChoiceRow(Localization.Messages.CM(),Localization.Messages.Cm(),profile.Cast<object>(),profile.FirstOrDefault(IsTopProfile));AddChoiceRow(Localization.Messages.CN(),Localization.Messages.Cn(),profile.Cast<object>(),profile.FirstOrDefault(IsHandProfile));
// Returns to the first tab to append the height and offset rows after the type choice.
options=pages[0];
 AddNumberRow(Localization.Messages.CO(),Localization.Messages.Co(),state.Rail.Height);
 AddNumberRow(Localization.Messages.CP(),Localization.Messages.Cp(),state.Rail.BaseOffset);
 AddNumberRow(Localization.Messages.CQ(),Localization.Messages.Cq(),state.Rail.PathOffset);
options=pages[2];
 // Offers only one-level-based family symbols as posts, each labelled with its category, family
 // and type names.
 var post=new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(a=>a.Family.FamilyPlacementType==FamilyPlacementType.OneLevelBased).Select(a=>new ElementLabel(a.Id,a.Category?.Name+Localization.Messages.CR()+a.FamilyName+Localization.Messages.CS()+a.Name)).ToList();post.Insert(0,CreateKeepTypeOption(Localization.Messages.CJ()));AddChoiceRow(Localization.Messages.CR(),Localization.Messages.Cr(),post.Cast<object>(),post.FirstOrDefault(IsBaluster));options.Children.Add(CreateActionButton(Localization.Messages.CS(),Localization.Messages.Cs(),false));
 AddNumberRow(Localization.Messages.CT(),Localization.Messages.Ct(),state.Rail.PostSpacing);
 AddSectionHeader(Localization.Messages.CU());
 var profiles=new List<ElementLabel>{CreateKeepTypeOption(Localization.Messages.Cu())};profiles.AddRange(this.profiles);
 // Resolves each rail's profile from its stored ProfileId. Rails with no matching profile get
 // profiles[0], the keep entry, so the combo column always has a valid item.
 foreach(var a in state.Rail.Rails)a.Profile=profiles.FirstOrDefault(A=>A.Id==a.ProfileId)??profiles[0];
 // The ObservableCollection copies the list of rails. Rows added or deleted in the grid change
 // this collection, while cell edits change the RailSpec objects shared with state.Rail.Rails.
 railGrid=new DataGrid{ItemsSource=new System.Collections.ObjectModel.ObservableCollection<RailSpec>(state.Rail.Rails),AutoGenerateColumns=false,CanUserAddRows=true,CanUserDeleteRows=true,Height=220,RowHeight=32};
 railGrid.Columns.Add(new DataGridCheckBoxColumn{Header=Localization.Messages.CV(),Binding=new System.Windows.Data.Binding(Localization.Messages.Cv())});
 railGrid.Columns.Add(new DataGridTextColumn{Header=Localization.Messages.CW(),Binding=new System.Windows.Data.Binding(Localization.Messages.CW())});
 railGrid.Columns.Add(new DataGridTextColumn{Header=Localization.Messages.Cw(),Binding=new System.Windows.Data.Binding(Localization.Messages.Cw())});
 railGrid.Columns.Add(new DataGridTextColumn{Header=Localization.Messages.CX(),Binding=new System.Windows.Data.Binding(Localization.Messages.CX())});
 // The combo column uses the same profiles list, so the profile assignments made above match its
 // items.
 railGrid.Columns.Add(new DataGridComboBoxColumn{Header=Localization.Messages.Cx(),ItemsSource=profiles,SelectedItemBinding=new System.Windows.Data.Binding(Localization.Messages.Cx())});
 options.Children.Add(railGrid);options.Children.Add(CreateActionButton(Localization.Messages.CY(),Localization.Messages.Cy(),false));
options=pages[3];
 options.Children.Add(CreateActionButton(Localization.Messages.CZ(),Localization.Messages.Cz(),false));AddHint(Localization.Messages.cA());
// Restores the original panel so later builders do not write into the last tab.
options=old;}
/// <summary>
/// Builds the sculpt panel in the current options panel. If walls are picked but no plan exists
/// yet, it first tries to compute the plan.
/// </summary>
private void BuildSculptPanel()
{AddSectionHeader(Localization.Messages.ca());
 AddChoiceRow(Localization.Messages.cB(),Localization.Messages.bF(),new object[]{Localization.Messages.cb(),Localization.Messages.cC()},state.SculptMultiple?Localization.Messages.cC():Localization.Messages.cb());
 options.Children.Add(CreateActionButton(Localization.Messages.Bq(),Localization.Messages.cc(),false));
 AddHint(state.Walls.Count.ToString()+Localization.Messages.cD());
 // A failure while planning is translated into state.ErrorMessage instead of propagating, so the
 // panel still builds without a plan.
 if(!state.SculptReady&&state.Walls.Count>0)try{WallPlanner.ApplySculptPlan(state);}catch(Exception e){state.ErrorMessage=ErrorMessageTranslator.TranslateMessage(e,mode);}
 AddChoiceRow(Localization.Messages.cd(),Localization.Messages.cE(),new object[]{Localization.Messages.ce(),Localization.Messages.cF(),Localization.Messages.cf()},state.Terrain.Grid.Reference);
 AddChoiceRow(Localization.Messages.Br(),Localization.Messages.cG(),new object[]{Localization.Messages.BS(),Localization.Messages.BT()},state.BottomEdge?Localization.Messages.BT():Localization.Messages.BS());
 // The two hint blocks are created and filled only when a plan exists, because their text depends
 // on the plan's ends.
 if(state.SculptReady){sculptFirstHint=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.SlateGray,Margin=new Thickness(0,8,0,8)};sculptLastHint=new TextBlock{TextWrapping=TextWrapping.Wrap,Foreground=Brushes.SlateGray,Margin=new Thickness(0,8,0,8)};options.Children.Add(sculptFirstHint);options.Children.Add(sculptLastHint);UpdateSculptHints();}
 options.Children.Add(CreateActionButton(Localization.Messages.cg(),Localization.Messages.cH(),false));
 options.Children.Add(CreateActionButton(Localization.Messages.ch(),Localization.Messages.cI(),false));
 // The rows are created with 0, and their text is replaced on the next line with elevations
 // formatted by FormatSculptHeight rather than by the plain number format.
 AddNumberRow(Localization.Messages.bJ(),Localization.Messages.ci(),0);AddNumberRow(Localization.Messages.bi(),Localization.Messages.cJ(),0);
 numbers[Localization.Messages.bJ()].Text=FormatSculptHeight(state.SculptFirstMm,false);numbers[Localization.Messages.bi()].Text=FormatSculptHeight(state.SculptLastMm,true);
 AddCheckRow(Localization.Messages.cj(),Localization.Messages.cK(),state.CutOnly);
 options.Children.Add(CreateActionButton(Localization.Messages.Bt(),Localization.Messages.ck(),false));AddHint(Localization.Messages.cL());}
/// <summary>
/// Uses the plan's last or first point, or the origin when there is no plan. The height in
/// millimetres becomes feet (aa/304.8) at that XY, is sampled against the grid reference, and the
/// resulting Z is shown multiplied by .3048.
/// </summary>
private string FormatSculptHeight(double aa,bool ab){var ac=state.SculptPlan==null?XYZ.Zero:ab?state.SculptPlan.Last:state.SculptPlan.First;return ElevationGrid.FormatLength(ElevationReference.ToReference(doc,new XYZ(ac.X,ac.Y,aa/304.8),state.Terrain.Grid.Reference).Z*.3048);}
/// <summary>
/// Does the reverse of FormatSculptHeight. The ground Z is sampled at the same XY, the parsed text
/// is divided by .3048, the ground Z is subtracted, and the result is multiplied by 304.8. For
/// example, text 12.5 with ground Z 40 gives 12.5/.3048 = 41.0105, minus 40 = 1.0105, times 304.8 ≈
/// 308.0.
/// </summary>
private double ParseSculptHeight(string aa,bool ab)
{var ac=state.SculptPlan==null?XYZ.Zero:ab?state.SculptPlan.Last:state.SculptPlan.First;var ad=ElevationReference.ToReference(doc,new XYZ(ac.X,ac.Y,0),state.Terrain.Grid.Reference).Z;return(ElevationGrid.ParseLength(aa)/.3048-ad)*304.8;}
/// <summary>
/// Builds the capping panel in the current options panel. The first choice row's default follows
/// state.NativeCapping, which also decides, in IsActionAvailable, whether paths or walls are
/// required.
/// </summary>
private void BuildCapPanel()
{AddChoiceRow(Localization.Messages.cl(),Localization.Messages.cM(),new object[]{Localization.Messages.cm(),Localization.Messages.cN()},state.NativeCapping?Localization.Messages.cN():Localization.Messages.cm());
 options.Children.Add(CreateActionButton(Localization.Messages.bb(),Localization.Messages.cn(),false));
 options.Children.Add(CreateActionButton(Localization.Messages.bC(),Localization.Messages.cO(),false));
 AddChoiceRow(Localization.Messages.co(),Localization.Messages.cP(),new object[]{Localization.Messages.cp(),Localization.Messages.cQ(),Localization.Messages.cq(),Localization.Messages.cR()},state.Kerb.Source);
 AddSectionHeader(Localization.Messages.cr());
 AddChoiceRow(Localization.Messages.cS(),Localization.Messages.cs(),new object[]{Localization.Messages.cT(),Localization.Messages.ct()},state.BottomEdge?Localization.Messages.ct():Localization.Messages.cT());
 options.Children.Add(CreateActionButton(Localization.Messages.cU(),Localization.Messages.cu(),false));
 // The end index is shown one-based: an EndIndex of 0 displays as 1.
 AddHint(state.EndWall==null?Localization.Messages.cx():Localization.Messages.cV()+state.EndWall.Id+Localization.Messages.cv()+(state.BottomEdge?Localization.Messages.cw():Localization.Messages.cW())+Localization.Messages.cX()+(state.EndIndex+1));
 AddNumberRow(Localization.Messages.cY(),Localization.Messages.cy(),state.EndDelta);
 options.Children.Add(CreateActionButton(Localization.Messages.cZ(),Localization.Messages.bZ(),false));
 options.Children.Add(CreateActionButton(Localization.Messages.bB(),Localization.Messages.Cd(),false));
 options.Children.Add(CreateActionButton(Localization.Messages.bc(),Localization.Messages.cz(),false));
 options.Children.Add(CreateActionButton(Localization.Messages.bD(),Localization.Messages.DA(),false));
 options.Children.Add(CreateActionButton(Localization.Messages.Da(),Localization.Messages.DB(),false));
 AddHint(state.Walls.Count.ToString()+Localization.Messages.Db());
 AddChoiceRow(Localization.Messages.DC(),Localization.Messages.Dc(),new object[]{Localization.Messages.DD(),Localization.Messages.Dd(),Localization.Messages.DE()},state.ActiveCap.Kind);
 // The cap profile list starts with the keep entry. If IsActiveCapProfile matches nothing,
 // AddChoiceRow falls back to that entry.
 var aa=new List<ElementLabel>{CreateKeepTypeOption(Localization.Messages.De())};aa.AddRange(profiles);AddChoiceRow(Localization.Messages.DF(),Localization.Messages.Df(),aa.Cast<object>(),aa.FirstOrDefault(IsActiveCapProfile));
 options.Children.Add(CreateActionButton(Localization.Messages.DG(),Localization.Messages.Cy(),false));
 AddNumberRow(Localization.Messages.Dg(),Localization.Messages.DH(),state.ActiveCap.Width);AddNumberRow(Localization.Messages.Dh(),Localization.Messages.DI(),state.ActiveCap.Height);
 AddNumberRow(Localization.Messages.Di(),Localization.Messages.DJ(),state.ActiveCap.Offset);AddNumberRow(Localization.Messages.Dj(),Localization.Messages.DK(),state.ActiveCap.Vertical);
 AddHint(Localization.Messages.Dk());}
}
