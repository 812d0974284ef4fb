/*
 * Shows a modal form that asks whether to keep the originals and how source identifiers are
 * generated, then exposes the answers through KeepOriginal and SourceIds for the caller to read
 * once ShowDialog returns OK. The generate button closes the form only after the options pass
 * validation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Velrivia.WallsExchange;

namespace Licensing
{
internal sealed class SourceIdDialog : Form{
 /// <summary>
 /// True while this radio button is checked; the other radio button sits in the same panel, so
 /// Windows Forms unchecks this one when that one is picked.
 /// </summary>
 internal bool KeepOriginal=>keep.Checked;
 /// <summary>
 /// Each read builds a new options object from the current control states, so the value reflects
 /// the controls at that moment.
 /// </summary>
 internal SourceIdOptions SourceIds=>new(){Enabled=ids.Checked,Prefix=prefix.Text};
 readonly RadioButton keep=new(){Text=Resources.Messages.cp(),Checked=true,AutoSize=true};
 readonly CheckBox ids=new(){Text=Resources.Messages.cQ(),Checked=true,AutoSize=true};
 readonly TextBox prefix=new(){Text=Resources.Messages.cq(),Width=80,MaxLength=16};
 internal SourceIdDialog(int count){
  Text=Resources.Messages.cR();Font=new Font(Resources.Messages.av(),10);BackColor=Color.White;ClientSize=new(690,350);StartPosition=FormStartPosition.CenterScreen;MinimizeBox=false;MaximizeBox=false;
  FlowLayoutPanel content=new(){Dock=DockStyle.Fill,Padding=new(20),FlowDirection=FlowDirection.TopDown,WrapContents=false};
  content.Controls.Add(new Label{Text=count+Resources.Messages.cr(),AutoSize=true,Padding=new(0,0,0,12)});
  content.Controls.Add(keep);
  content.Controls.Add(new RadioButton{Text=Resources.Messages.cS(),AutoSize=true});
  content.Controls.Add(new Label{Text=Resources.Messages.cs(),AutoSize=true,Padding=new(0,8,0,8)});
  content.Controls.Add(ids);FlowLayoutPanel line=new(){AutoSize=true};line.Controls.Add(new Label{Text=Resources.Messages.cT(),AutoSize=true,Padding=new(0,6,8,0)});line.Controls.Add(prefix);line.Controls.Add(new Label{Text=Resources.Messages.ct(),AutoSize=true,Padding=new(8,6,0,0)});content.Controls.Add(line);
  FlowLayoutPanel actions=new(){AutoSize=true,Padding=new(0,14,0,0)};
  // If Validate throws, its message is shown and DialogResult stays unset, so the form remains
  // open for correction.
  Button generate=new(){Text=Resources.Messages.cU(),AutoSize=true,BackColor=Color.FromArgb(0,75,190),ForeColor=Color.White};generate.Click+=(_,_)=>{try{SourceIds.Validate();DialogResult=DialogResult.OK;}catch(Exception e){MessageBox.Show(this,e.Message);}};
  actions.Controls.Add(generate);actions.Controls.Add(new Button{Text=Resources.Messages.cP(),AutoSize=true,DialogResult=DialogResult.Cancel});
  content.Controls.Add(actions);Controls.Add(content);
 }
}
}
