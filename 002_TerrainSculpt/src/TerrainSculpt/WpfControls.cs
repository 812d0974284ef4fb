/*
 * Builds shared WPF pieces for the add-in's dialogs: icons loaded from embedded resources, a row
 * of tab-like choice buttons, a support link and a style dictionary parsed from XAML. The choice
 * panel and the link draw their icons through CreateIconImage and LoadIcon, and they share the
 * Blue and Line brushes defined at the end.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using static Localization.Messages;

namespace TerrainSculpt;
internal static class WpfControls
{
  /// <summary>
  /// Picks the first embedded resource whose name ends with the composed icon suffix; any size
  /// above 32 selects the 256 variant, otherwise the 32 one.
  /// </summary>
  internal static ImageSource LoadIcon(string name, int size = 32)
  {
    var assembly = typeof(WpfControls).Assembly;
    var key = assembly.GetManifestResourceNames().
      FirstOrDefault(value => value.EndsWith(aW() + name + Lm() + (size > 32 ? 256 : 32) + LN()));
    if(key is null) throw new FileNotFoundException(fd() + name);
    using var stream = assembly.GetManifestResourceStream(key);
    var image = new BitmapImage();
    image.BeginInit();
    // OnLoad reads the whole stream during EndInit, so the image stays valid after the using block
    // disposes the stream, and Freeze makes it read-only so it can be shared across threads.
    image.CacheOption = BitmapCacheOption.OnLoad;
    image.StreamSource = stream!;
    image.EndInit();
    image.Freeze();
    return image;
  }
  /// <summary>
  /// size is truncated to int only to choose the resource variant, so 42 loads the 256 image and
  /// displays it at 42 units.
  /// </summary>
  internal static Image CreateIconImage(string name, double size) => new(){Source=LoadIcon(name,(int)size),Width=size,
    Height=size,Stretch=Stretch.Uniform,SnapsToDevicePixels=true};
  /// <summary>
  /// Lays out one column per entry. An entry is active when selected equals its label, and clicking
  /// a button reports that label through select, leaving any redraw to the caller.
  /// </summary>
  internal static FrameworkElement BuildChoicePanel(string selected, Action<string> select)
  {
    var grid = new Grid{Margin=new Thickness(0,0,0,18)};
    // Each tuple is an icon name and a label, and the label is both displayed and passed to
    // select.
    var items = new[]{(eU(),BQ()),(ev(),BU()),(eX(),Bp()),(ey(),by()),(FA(),By()),(eU(),ba())};
    for(var index = 0; index < items.Length; index++)
    {
      var item = items[index];
      grid.ColumnDefinitions.Add(new());
      var active = selected == item.Item2;
      var content = new StackPanel{Orientation=Orientation.Horizontal,
        HorizontalAlignment=HorizontalAlignment.Center};
      content.Children.Add(CreateIconImage(item.Item1,42));
      content.Children.Add(new TextBlock{Text=item.Item2,FontSize=14,
        FontWeight=active ? FontWeights.SemiBold : FontWeights.Normal,
        VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,6,0)});
      var button = new Button{Content=content,Height=60,Padding=new Thickness(4),
        Background=active ? new SolidColorBrush(Color.FromRgb(248,250,254)) : Brushes.Transparent,
        BorderThickness=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Stretch};
      // item is declared inside the loop, so each handler captures its own entry.
      button.Click += (_,_) => select(item.Item2);
      // The active tab gets a 3-unit blue bottom border and the others get a 1-unit grey line.
      var tab = new Border{Child=button,BorderBrush=active ? Blue : Line,
        BorderThickness=new Thickness(0,0,0,active ? 3 : 1)};
      Grid.SetColumn(tab,index);
      grid.Children.Add(tab);
    }
    return grid;
  }
  internal static FrameworkElement BuildSupportLink()
  {
    var panel = new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
    panel.Children.Add(CreateIconImage(bt(),34));
    var link = new TextBlock{Text=fE(),FontSize=13,Foreground=Blue,TextDecorations=TextDecorations.Underline,
      VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(14,0,0,0),Cursor=System.Windows.Input.Cursors.Hand};
    // UseShellExecute hands LM() to the shell so that its default handler opens it.
    link.MouseLeftButtonUp += (_,_) =>
      Process.Start(new ProcessStartInfo(LM()){UseShellExecute=true});
    panel.Children.Add(link);
    return panel;
  }
  /// <summary>
  /// Each call parses fe() again and appends another merged dictionary, so call it once per owner.
  /// </summary>
  internal static void MergeStyles(FrameworkElement owner) =>
    owner.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(fe()));
  internal static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(0,101,225));
  internal static readonly Brush Line = new SolidColorBrush(Color.FromRgb(208,214,223));
}
