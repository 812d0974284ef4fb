/*
 * Builds a modal WPF window, entirely in code, for choosing the hatch pattern of one layer in a
 * wall design. It shows a filtered pattern list, a large tiled preview and a 3D wall preview. The
 * filter controls feed RefreshPatterns, which rebuilds the list items with their thumbnail brushes
 * and then calls UpdateSelected. UpdateSelected parses scale and rotation, renders both previews
 * from a rebuilt design and publishes Selected, SelectedScale and SelectedRotation. The
 * initializing flag stops both methods from running while controls are built or reset. Import,
 * paste and derive add to the pattern list passed in by the caller, and Apply closes with
 * DialogResult true only when the current inputs produce a selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Velrivia.WallsExchange;
using App.Revit;
namespace Licensing;
internal sealed class PatternPickerDialog:Window
{
 /// <summary>
 /// patterns holds the caller's list reference, not a copy, so every pattern added by import, paste
 /// or derive stays in that list after the dialog closes.
 /// </summary>
 readonly List<PatDefinition>patterns;readonly ListBox list=new();readonly TextBox search=new();readonly TextBox scale=new(){Text="1"},rotation=new(){Text="0"};
 readonly ComboBox source=new(),target=new();readonly Border large=new(){MinHeight=300,Background=Brushes.White};readonly TextBlock info=new(){TextWrapping=TextWrapping.Wrap},status=new(){TextWrapping=TextWrapping.Wrap};
 readonly WallPreview wall=new(){Mode=SketchMode.Material,FocusSelected=true};readonly WallDesign design;readonly int index;readonly Button use=new(){Content="Применить к слою",Padding=new(18,8,18,8)};
 /// <summary>
 /// Selected stays null until UpdateSelected succeeds; callers read it together with SelectedScale
 /// and SelectedRotation once DialogResult is true.
 /// </summary>
 bool initializing=true;WrapPanel? fields;Slider? orbit;LayerSpec? current;internal PatDefinition? Selected;internal double SelectedScale=1,SelectedRotation;
 internal PatternPickerDialog(Window owner,List<PatDefinition> library,WallDesign wallDesign,int selectedIndex)
 {
  Owner=owner;patterns=library;design=wallDesign;index=selectedIndex;Title="Штриховка · внешний вид слоя";Width=1280;Height=820;MinWidth=960;MinHeight=660;
  WindowStartupLocation=WindowStartupLocation.CenterOwner;FontFamily=new FontFamily(R.A(0x1BA,0x79F));FontSize=13;Background=Brushes.White;var work=SystemParameters.WorkArea;
  // Shrinks the default size to fit the work area less 40 pixels, e.g. a 1366×728 work area gives
  // 1280×688.
  Width=Math.Min(Width,work.Width-40);Height=Math.Min(Height,work.Height-40);
  var root=new DockPanel{Margin=new(18)};Content=root;var head=new StackPanel{};DockPanel.SetDock(head,Dock.Top);root.Children.Add(head);
  head.Children.Add(new TextBlock{Text=R.A(0x1C1,0x7C2),FontSize=24,FontWeight=FontWeights.SemiBold});
  var controls=new WrapPanel{Margin=new(0,12,0,12)};head.Children.Add(controls);search.Width=170;search.ToolTip=R.A(0x1F2,0x765);
  source.Width=130;source.ItemsSource=new[]{R.A(0x1CF,0x752),R.A(0x48F,0x7B9),R.A(0xA58,0x8E3),R.A(0x556,0x843),R.A(0x212,0x694),R.A(0x20C,0x7AB),R.A(0x3A5,0x8EA)};source.SelectedIndex=0;
  // Starts the target filter on the second entry only when the layer already has a pattern whose
  // Target equals that entry; a layer without a pattern starts on the first.
  target.Width=100;target.ItemsSource=new[]{R.A(0x7B1,0x83C),R.A(0x204,0x7D4)};target.SelectedIndex=design.Layers[index].Pat?.Target==R.A(0x204,0x7D4)?1:0;
  foreach(var control in new Control[]{search,source,target}){control.Padding=new(6);control.Margin=new(0,0,9,0);controls.Children.Add(control);}
  Action(controls,R.A(0xC0E,0x7B9),()=>ImportPattern());Action(controls,R.A(0x588,0x843),()=>Paste());Action(controls,R.A(0xB6F,0x843),()=>AddSelected());Action(controls,R.A(0x86F,0x8AD),()=>SaveToLibrary());Action(controls,R.A(0x83E,0x7C2),()=>Save());
  var bottom=new DockPanel{Margin=new(0,12,0,0)};DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);DockPanel.SetDock(use,Dock.Right);bottom.Children.Add(use);
  // Right-docked children stack leftwards in insertion order, so the apply button sits at the far
  // right, close sits left of it and status fills the remaining width.
  var close=new Button{Content=R.A(0x995,0x7C6),Padding=new(16,8,16,8),Margin=new(0,0,10,0)};DockPanel.SetDock(close,Dock.Right);bottom.Children.Add(close);close.Click+=(_,_)=>Close();bottom.Children.Add(status);
  var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new(300)});grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new(1.15,GridUnitType.Star)});root.Children.Add(grid);
  var left=new DockPanel{Margin=new(0,0,14,0)};grid.Children.Add(left);var caption=new TextBlock{Text=R.A(0x1FB,0x78A),Margin=new(0,0,0,10)};DockPanel.SetDock(caption,Dock.Top);left.Children.Add(caption);left.Children.Add(list);
  // Recycling virtualization keeps scrolling through up to 800 thumbnail brushes cheap, since only
  // visible rows get containers.
  list.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);VirtualizingPanel.SetIsVirtualizing(list,true);VirtualizingPanel.SetVirtualizationMode(list,VirtualizationMode.Recycling);list.ItemTemplate=PatternTemplate();
  var middle=new DockPanel{Margin=new(0,0,14,0)};Grid.SetColumn(middle,1);grid.Children.Add(middle);var details=new StackPanel();DockPanel.SetDock(details,Dock.Bottom);middle.Children.Add(details);details.Children.Add(info);
  fields=new WrapPanel{Margin=new(0,12,0,8)};details.Children.Add(fields);Field(R.A(0x2DF,0x7F0),scale);Field(R.A(0x2F7,0x78A),rotation);details.Children.Add(new TextBlock{Text=R.A(0x486,0x8F2),TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DimGray});middle.Children.Add(large);
  var right=new DockPanel{};Grid.SetColumn(right,2);grid.Children.Add(right);var card=new StackPanel();DockPanel.SetDock(card,Dock.Bottom);right.Children.Add(card);orbit=new Slider{Minimum=0,Maximum=360,Value=34,Margin=new(0,10,0,0)};
  card.Children.Add(new TextBlock{Text=R.A(0x29C,0x7BD)});card.Children.Add(orbit);card.Children.Add(new TextBlock{Text=R.A(0x121,0x728),TextWrapping=TextWrapping.Wrap});right.Children.Add(wall);
  list.SelectionChanged+=(_,_)=>UpdateSelected();search.TextChanged+=(_,_)=>RefreshPatterns();source.SelectionChanged+=(_,_)=>RefreshPatterns();target.SelectionChanged+=(_,_)=>RefreshPatterns();
  // initializing is cleared only after every handler is attached, so this first RefreshPatterns
  // sees the final control state.
  scale.TextChanged+=(_,_)=>UpdateSelected();rotation.TextChanged+=(_,_)=>UpdateSelected();orbit.ValueChanged+=(_,_)=>{wall.Angle=orbit.Value;wall.Redraw();};use.Click+=(_,_)=>Apply();initializing=false;RefreshPatterns();
  // Selects the entry whose exported text equals the layer's pattern, so a separate but equal
  // pattern object on the layer still matches its library entry. Setting scale and rotation text
  // here already fires UpdateSelected, because initializing is now false.
  current=design.Layers[index];if(current.Pat!=null){scale.Text=current.PatternScale.ToString(System.Globalization.CultureInfo.CurrentCulture);rotation.Text=current.PatternRotation.ToString(System.Globalization.CultureInfo.CurrentCulture);var item=list.Items.Cast<PatternItem>().FirstOrDefault(x=>x.Definition.Export()==current.Pat.Export());if(item!=null)list.SelectedItem=item;}
  // Recomputes once the window is loaded so both previews reflect the restored selection.
  Loaded+=(_,_)=>UpdateSelected();
 }
 /// <summary>
 /// Depends on fields already existing, so it may only be called after fields is assigned in the
 /// constructor.
 /// </summary>
 void Field(string label,TextBox box){var p=new StackPanel{Width=120,Margin=new(0,0,10,0)};p.Children.Add(new TextBlock{Text=label});box.Padding=new(6);p.Children.Add(box);fields!.Children.Add(p);} 
 static void Action(Panel p,string text,Action run){var b=new Button{Content=text,Padding=new(9,6,9,6),Margin=new(0,0,7,4)};b.Click+=(_,_)=>run();p.Children.Add(b);} 
 /// <summary>
 /// The template binds by name to PatternItem's Preview, Title and Detail properties, so renaming
 /// them breaks the list display without a compile error.
 /// </summary>
 static DataTemplate PatternTemplate(){var t=new DataTemplate(typeof(PatternItem));var stack=new FrameworkElementFactory(typeof(StackPanel));stack.SetValue(FrameworkElement.MarginProperty,new Thickness(5));var image=new FrameworkElementFactory(typeof(Border));image.SetValue(FrameworkElement.HeightProperty,74d);image.SetBinding(Border.BackgroundProperty,new Binding("Preview"));stack.AppendChild(image);var name=new FrameworkElementFactory(typeof(TextBlock));name.SetBinding(TextBlock.TextProperty,new Binding("Title"));name.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);name.SetValue(FrameworkElement.MarginProperty,new Thickness(0,5,0,0));stack.AppendChild(name);var detail=new FrameworkElementFactory(typeof(TextBlock));detail.SetBinding(TextBlock.TextProperty,new Binding("Detail"));detail.SetValue(TextBlock.ForegroundProperty,Brushes.DimGray);stack.AppendChild(detail);t.VisualTree=stack;return t;}
 void RefreshPatterns()
 {
  // The previous definition is captured before ItemsSource is replaced, so the selection can be
  // restored afterwards.
  if(initializing)return;var previous=(list.SelectedItem as PatternItem)?.Definition;var items=new List<PatternItem>();
  // Keeps patterns whose Target equals the target text, whose Source matches unless the first
  // source entry is chosen, and whose name contains the search text ignoring case, capped at 800.
  // A pattern whose brush throws gets a MistyRose tile instead of stopping the whole list.
  foreach(var definition in patterns.Where(p=>p.Target==(target.SelectedItem as string)&&(source.SelectedIndex==0||p.Source==(source.SelectedItem as string))&&p.Name.Contains(search.Text,StringComparison.OrdinalIgnoreCase)).Take(800)){Brush preview;try{double s=HatchGeometry.ComputeHatchScale(definition);preview=HatchGeometry.CreateHatchBrush(definition,s,s*0.65,Brushes.White,null);}catch{preview=Brushes.MistyRose;}items.Add(new(){Definition=definition,Preview=preview});}
  // Restores the earlier selection by reference, else picks the first item, or none when the list
  // is empty.
  list.ItemsSource=items;list.SelectedItem=items.FirstOrDefault(p=>p.Definition==previous)??items.FirstOrDefault();status.Text=items.Count+R.A(0x2E6,0x799);UpdateSelected();
 }
 /// <summary>
 /// Selected is cleared and the apply button disabled first, so any failure leaves nothing to apply
 /// and the exception message goes to status. Numbers parse in the current culture, so "1,5" reads
 /// as 1.5 where the comma is the decimal separator. The large preview draws the transformed
 /// pattern at the untransformed pattern's brush scale, so a scale of 2 visibly doubles the tile.
 /// The 3D preview gets a new WallDesign built from cloned layers, with the candidate pattern,
 /// scale and rotation set on the layer at index. Selected keeps the untransformed copy, with scale
 /// and rotation stored separately.
 /// </summary>
 void UpdateSelected(){if(initializing)return;Selected=null;use.IsEnabled=false;try{if(list.SelectedItem is not PatternItem item){info.Text=R.A(0x169,0x69A);large.Background=Brushes.White;return;}if(!double.TryParse(scale.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out var s)||!double.TryParse(rotation.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out var a))throw new InvalidOperationException(R.A(0x3D9,0x8FC)); var pattern=item.Definition.Transform(s,a);var size=HatchGeometry.ComputeHatchScale(item.Definition);large.Background=HatchGeometry.CreateHatchBrush(pattern,size,size,Brushes.White,null);info.Text=item.Title+R.A(0x14,0x7ED)+item.Detail+R.A(0x0F9,0x72D)+item.Definition.Grids.Count+R.A(0x2F2,0x7B8);var copy=new WallDesign{Name=design.Name,Core=design.Core,Width=design.Width,Height=design.Height,Layers=design.Layers.Select(l=>l.Clone()).ToList()};copy.Layers[index].Pat=item.Definition.Copy();copy.Layers[index].PatternScale=s;copy.Layers[index].PatternRotation=a;wall.Design=copy;wall.SelectedIndex=index;wall.Face=copy.Layers[index].Side;wall.Redraw();Selected=item.Definition.Copy();SelectedScale=s;SelectedRotation=a;use.IsEnabled=true;status.Text=R.A(0x2AE,0x7A5);}catch(Exception exception){status.Text=exception.Message;}}
 /// <summary>
 /// Files over 4194304 bytes (4 MiB) are refused before reading. If parsing yields no definitions,
 /// definitions[0] throws and the message lands in status.
 /// </summary>
 void ImportPattern(){try{var file=new Microsoft.Win32.OpenFileDialog{Title=R.A(0x2F3,0x843),Filter=R.A(0x215,0x747),CheckFileExists=true};if(file.ShowDialog(this)!=true)return;var info=new FileInfo(file.FileName);if(info.Length>4194304)throw new InvalidOperationException(R.A(0x2E7,0x86F));var definitions=PatDefinition.Parse(System.IO.File.ReadAllText(info.FullName),R.A(0x20C,0x7AB));patterns.AddRange(definitions);SelectPattern(definitions[0]);status.Text=R.A(0xAD3,0x7A1)+definitions.Count+R.A(0x550,0x7C4);}catch(Exception exception){status.Text=exception.Message;}}
 /// <summary>
 /// Adds and selects the result only when the paste dialog is confirmed.
 /// </summary>
 void Paste(){PatternDialog dialog=new(this);if(dialog.ShowDialog()==true){patterns.Add(dialog.Result);SelectPattern(dialog.Result);}}
 /// <summary>
 /// initializing suppresses the refreshes each reset would trigger, and one RefreshPatterns
 /// follows. Filters are reset so the new pattern is listed, then it is selected by reference.
 /// Scale 1 and rotation 0 are applied to it.
 /// </summary>
 void SelectPattern(PatDefinition definition){initializing=true;source.SelectedIndex=0;target.SelectedItem=definition.Target;search.Text=R.A(0x45,0x7EC);scale.Text="1";rotation.Text="0";initializing=false;RefreshPatterns();list.SelectedItem=list.Items.Cast<PatternItem>().FirstOrDefault(i=>i.Definition==definition);list.ScrollIntoView(list.SelectedItem);}
 /// <summary>
 /// Bakes the current scale and rotation into a new definition. Since SelectPattern then resets
 /// scale to 1 and rotation to 0, the derived pattern is not transformed twice.
 /// </summary>
 void AddSelected(){try{if(Selected==null)throw new InvalidOperationException(R.A(0xCE4,0x967));var d=Selected.Transform(SelectedScale,SelectedRotation);d.Name=R.A(0xE27,0x810)+d.Name;d.Source=R.A(0x212,0x694);patterns.Add(d);SelectPattern(d);status.Text=R.A(0xBA1,0x8FC);}catch(Exception exception){status.Text=exception.Message;}}
 /// <summary>
 /// Stores the pattern with the current scale and rotation baked in, as Save and AddSelected also
 /// do.
 /// </summary>
 void SaveToLibrary(){try{if(Selected==null)throw new InvalidOperationException(R.A(0xB95,0x863));PatternLibrary.SavePattern(Selected.Transform(SelectedScale,SelectedRotation));status.Text=R.A(0x35B,0x866);}catch(Exception exception){status.Text=exception.Message;}}
 /// <summary>
 /// Writes the Export text of the transformed pattern, so the saved file carries the chosen scale
 /// and rotation.
 /// </summary>
 void Save(){try{if(Selected==null)throw new InvalidOperationException(R.A(0xB95,0x863));Microsoft.Win32.SaveFileDialog dialog=new(){Title=R.A(0x52B,0x87F),Filter=R.A(0x215,0x747),FileName=R.A(0x75F,0x799),DefaultExt=R.A(0x171,0x6F0),AddExtension=true};if(dialog.ShowDialog(this)==true){System.IO.File.WriteAllText(dialog.FileName,Selected.Transform(SelectedScale,SelectedRotation).Export());status.Text=R.A(0xA69,0x863);}}catch(Exception exception){status.Text=exception.Message;}}
 /// <summary>
 /// Re-runs UpdateSelected so the result matches the current text boxes; invalid input keeps the
 /// window open with the message shown in status.
 /// </summary>
 void Apply(){UpdateSelected();if(Selected!=null){DialogResult=true;Close();}}
 /// <summary>
 /// Title and Detail are computed from Definition on each read, while Preview is fixed when the
 /// item is created and defaults to white.
 /// </summary>
 internal sealed class PatternItem{public PatDefinition Definition{get;init;}=null!;public string Title=>Definition.Name;public string Detail=>Definition.Source+R.A(0x6C,0x70D)+Definition.Target;public Brush Preview{get;init;}=Brushes.White;}
}
