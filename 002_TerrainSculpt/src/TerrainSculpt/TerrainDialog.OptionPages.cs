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
private List<Solid> GetKerbPreview(List<Curve> curves,SlopeSettings settings,List<Curve> profile)
{if(settings.ControlledSlope)return App.Railings.RailingFactory.CreateSolids(doc,curves,settings,doc.GetElement(state.KerbHost));
// The controlled-slope case above returns fresh solids and never touches the cache. Otherwise the
// key concatenates kind, profile, every numeric setting formatted with Messages.bf(), the reverse
// flag, the host id and each curve's tessellated points, all joined with Messages.at(). On a key
// change, solids come from state.Paths on the kerb host when paths exist and the host is valid;
// otherwise profile is swept along curves. Both the cache and the key are then replaced together.
string key=settings.Kind+Localization.Messages.at()+settings.Profile?.ToString()+Localization.Messages.at()+settings.Width.ToString(Localization.Messages.bf())+Localization.Messages.at()+settings.Height.ToString(Localization.Messages.bf())+Localization.Messages.at()+settings.Offset.ToString(Localization.Messages.bf())+Localization.Messages.at()+settings.Vertical.ToString(Localization.Messages.bf())+Localization.Messages.at()+settings.Rotation.ToString(Localization.Messages.bf())+Localization.Messages.at()+settings.StartOffset.ToString(Localization.Messages.bf())+Localization.Messages.at()+settings.EndOffset.ToString(Localization.Messages.bf())+Localization.Messages.at()+settings.Reverse.ToString()+Localization.Messages.at()+state.KerbHost?.ToString()+Localization.Messages.at()+string.Join(Localization.Messages.CA(),curves.SelectMany(curve=>curve.Tessellate()));if(key!=kerbPreviewKey){var solids=state.Paths.Count>0&&state.KerbHost!=ElementId.InvalidElementId?RailingFactory.CreateSolids(doc,state.Paths,settings,state.KerbHost):RailingFactory.SweepAlongCurves(curves,settings,profile);kerbPreviewCache=solids;kerbPreviewKey=key;}return kerbPreviewCache;}
/// <summary>
/// Reports whether the named action can run. The actions matching bz() and bZ() need a live terrain
/// element or end wall, and any action other than bw() is always allowed.
/// </summary>
private bool IsActionAvailable(string action)
{if(action==Localization.Messages.bz())return state.TerrainElement?.IsValidObject==true;if(action==Localization.Messages.bZ())return state.EndWall?.IsValidObject==true;if(action!=Localization.Messages.bw())return true;
// For the bw() action, the requirement depends on the current mode. Each branch checks that the
// elements it needs still exist (IsValidObject) or that paths were picked. One branch also needs a
// single wall unless multi-wall sculpting is on. Modes not listed here allow the action.
if(mode==Localization.Messages.BU())return state.TerrainElement?.IsValidObject==true&&state.Paths.Count>0;if(mode==Localization.Messages.By())return state.Paths.Count>0;if(mode==Localization.Messages.ba())return state.NativeCapping?state.Paths.Count>0:state.Walls.Any(wall=>wall.IsValidObject);if(mode==Localization.Messages.by())return state.Walls.Any(wall=>wall.IsValidObject);if(mode==Localization.Messages.BQ())return state.SculptReady&&(state.SculptMultiple||state.Walls.Count==1);if(mode==Localization.Messages.Bp())return state.TerrainElement?.IsValidObject==true&&(state.StartPoint!=null||state.Terrain.Pending.Count>0);return true;}
/// <summary>
/// Shows the text in red and disables every commit button, so nothing can be committed while an
/// error is displayed.
/// </summary>
private void ShowError(string text)
{message.Foreground=Brushes.Firebrick;message.Text=text;foreach(var button in commitButtons)button.IsEnabled=false;}
/// <summary>
/// Adds a bold heading with extra space above it, to the current options panel.
/// </summary>
private void AddSectionHeader(string text){options.Children.Add(new TextBlock{Text=text,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,8,0,5)});}
/// <summary>
/// Adds wrapping grey helper text to the current options panel.
/// </summary>
private void AddHint(string text){options.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.SlateGray,Margin=new Thickness(0,5,0,8)});}
/// <summary>
/// Adds a two-column row: the label on the left and a 120-pixel text box on the right. The box shows
/// value formatted with Messages.Ca() in invariant culture, so decimals do not follow the user's
/// locale. It is stored under key, replacing any earlier box with that key, and its value is read
/// when focus leaves it.
/// </summary>
private void AddNumberRow(string key,string label,double value)
{var row=new Grid{Margin=new Thickness(0,3,0,3)};row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(120)});row.Children.Add(new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center});var box=new TextBox{Text=value.ToString(Localization.Messages.Ca(),System.Globalization.CultureInfo.InvariantCulture),Padding=new Thickness(6)};numbers[key]=box;Grid.SetColumn(box,1);row.Children.Add(box);options.Children.Add(row);box.LostKeyboardFocus+=OnFocusChanged;}
/// <summary>
/// Adds a labelled combo box whose SelectionHandler remembers this dialog and the key so that
/// changes can be reported back. If selected is null or not among the items, SelectedIndex stays below
/// zero and the first item is selected instead. The combo replaces any earlier one under the same
/// key in choices.
/// </summary>
private void AddChoiceRow(string key,string label,IEnumerable<object> items,object selected=null)
{var handler=new SelectionHandler();handler.owner=this;handler.key=key;var row=new Grid{Margin=new Thickness(0,4,0,4)};row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(130)});row.ColumnDefinitions.Add(new ColumnDefinition());row.Children.Add(new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,8,0)});handler.combo=new ComboBox{ItemsSource=items.ToList(),SelectedItem=selected,MinHeight=29};if(handler.combo.SelectedIndex<0)handler.combo.SelectedIndex=0;choices[handler.key]=handler.combo;Grid.SetColumn(handler.combo,1);row.Children.Add(handler.combo);options.Children.Add(row);handler.combo.SelectionChanged+=handler.OnSelectionChanged;}
/// <summary>
/// Adds a check box that starts with value and stores it in checks under key.
/// </summary>
private void AddCheckRow(string key,string label,bool value)
{var box=new CheckBox{Content=label,IsChecked=value,Margin=new Thickness(0,6,0,6)};checks[key]=box;options.Children.Add(box);box.Click+=OnCloseClick;}
/// <summary>
/// Returns an entry with an invalid element id, so choosing it carries no type id.
/// </summary>
private ElementLabel CreateKeepTypeOption(string label="Keep project type")=>new ElementLabel(ElementId.InvalidElementId,label);
/// <summary>
/// Lists every element type of class T in the document, sorted by name, as id/name labels. The list
/// is empty if the project has none.
/// </summary>
private List<ElementLabel> LoadElementTypes<T>() where T:ElementType=>new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<ElementType>().OrderBy(type=>type.Name).Select(type=>new ElementLabel(type.Id,type.Name)).ToList();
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
/// millimetres becomes feet (heightMm/304.8) at that XY, is sampled against the grid reference, and the
/// resulting Z is shown multiplied by .3048.
/// </summary>
private string FormatSculptHeight(double heightMm,bool last){var point=state.SculptPlan==null?XYZ.Zero:last?state.SculptPlan.Last:state.SculptPlan.First;return ElevationGrid.FormatLength(ElevationReference.ToReference(doc,new XYZ(point.X,point.Y,heightMm/304.8),state.Terrain.Grid.Reference).Z*.3048);}
/// <summary>
/// Does the reverse of FormatSculptHeight. The ground Z is sampled at the same XY, the parsed text
/// is divided by .3048, the ground Z is subtracted, and the result is multiplied by 304.8. For
/// example, text 12.5 with ground Z 40 gives 12.5/.3048 = 41.0105, minus 40 = 1.0105, times 304.8 ≈
/// 308.0.
/// </summary>
private double ParseSculptHeight(string text,bool last)
{var point=state.SculptPlan==null?XYZ.Zero:last?state.SculptPlan.Last:state.SculptPlan.First;var groundZ=ElevationReference.ToReference(doc,new XYZ(point.X,point.Y,0),state.Terrain.Grid.Reference).Z;return(ElevationGrid.ParseLength(text)/.3048-groundZ)*304.8;}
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
 var capProfiles=new List<ElementLabel>{CreateKeepTypeOption(Localization.Messages.De())};capProfiles.AddRange(profiles);AddChoiceRow(Localization.Messages.DF(),Localization.Messages.Df(),capProfiles.Cast<object>(),capProfiles.FirstOrDefault(IsActiveCapProfile));
 options.Children.Add(CreateActionButton(Localization.Messages.DG(),Localization.Messages.Cy(),false));
 AddNumberRow(Localization.Messages.Dg(),Localization.Messages.DH(),state.ActiveCap.Width);AddNumberRow(Localization.Messages.Dh(),Localization.Messages.DI(),state.ActiveCap.Height);
 AddNumberRow(Localization.Messages.Di(),Localization.Messages.DJ(),state.ActiveCap.Offset);AddNumberRow(Localization.Messages.Dj(),Localization.Messages.DK(),state.ActiveCap.Vertical);
 AddHint(Localization.Messages.Dk());}
}
