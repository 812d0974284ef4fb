/*
 * Runs a Revit command that lets the user pick target walls and a mode in a dialog, passes them to
 * E.A, then saves and shows the Report it returns. The body runs through
 * JournalManager.ExecuteCommand, and any exception inside it produces a failure report, sets
 * message and returns Failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;

namespace Velrivia.WallsExchange
{

[Transaction(TransactionMode.Manual)]
public sealed class CleanIdsCommand:IExternalCommand{
 public Result Execute(ExternalCommandData data,ref string message,ElementSet elements)=>global::App.Revit.JournalManager.ExecuteCommand(data,ref message,elements,Run);
 Result Run(ExternalCommandData data,ref string message,ElementSet elements){
  // Both checks run before any dialog or document access, and failing either ends the command as
  // Cancelled.
  if(!global::Licensing.CommandValidator.Run(data))return Result.Cancelled;
  if(!Licensing.Require())return Result.Cancelled;
  // Non-wall elements in the selection are dropped, so selecting three walls and two doors gives a
  // count of three.
  try{UIDocument ui=data.Application.ActiveUIDocument;List<Wall>walls=ui.Selection.GetElementIds().Select(x=>ui.Document.GetElement(x)).OfType<Wall>().ToList();
   using Form d=new()
{Text=Resources.Messages.cK(),Width=720,Height=360,StartPosition=FormStartPosition.CenterScreen,Font=new Font(Resources.Messages.av(),10),BackColor=Color.White};
   FlowLayoutPanel content=new(){Dock=DockStyle.Fill,Padding=new(20),FlowDirection=FlowDirection.TopDown,WrapContents=false};
   GroupBox targetGroup=new(){Text=Resources.Messages.ck(),Width=650,Height=95};
   // With no walls selected this option is disabled and the all-walls option is checked instead,
   // so an empty selection can't be chosen.
   RadioButton selected=new(){Text=Resources.Messages.cL()+walls.Count+Resources.Messages.cl(),Checked=walls.Count>0,Enabled=walls.Count>0,AutoSize=true,Left=15,Top=25};
   RadioButton all=new(){Text=Resources.Messages.cM(),Checked=walls.Count==0,AutoSize=true,Left=15,Top=55};
   targetGroup.Controls.AddRange(new Control[]{selected,all});content.Controls.Add(targetGroup);
   GroupBox modeGroup=new(){Text=Resources.Messages.cm(),Width=650,Height=95};
   RadioButton replace=new(){Text=Resources.Messages.cN(),Checked=true,AutoSize=true,Left=15,Top=25};
   RadioButton copies=new(){Text=Resources.Messages.cn(),AutoSize=true,Left=15,Top=55};
   modeGroup.Controls.AddRange(new Control[]{replace,copies});content.Controls.Add(modeGroup);
   content.Controls.Add(new Label{Text=Resources.Messages.cO(),AutoSize=true});FlowLayoutPanel actions=new(){AutoSize=true};
   actions.Controls.Add(new Button{Text=Resources.Messages.co(),AutoSize=true,DialogResult=DialogResult.OK});
   actions.Controls.Add(new Button{Text=Resources.Messages.cP(),AutoSize=true,DialogResult=DialogResult.Cancel});content.Controls.Add(actions);
   // Closing the window or pressing cancel ends the command before E.A runs.
   d.Controls.Add(content);if(d.ShowDialog(new global::Licensing.OwnerWindow(data.Application.MainWindowHandle))!=DialogResult.OK)return Result.Cancelled;
   // The all-walls choice takes only the document walls for which SourceIdStore.HasSourceId holds,
   // while the selected choice keeps every selected wall.
   List<Wall>targets=selected.Checked?walls:new FilteredElementCollector(ui.Document).OfClass(typeof(Wall)).Cast<Wall>().Where(global::Licensing.SourceIdStore.HasSourceId).ToList();
   global::Licensing.Report result=global::Licensing.SourceIdCleaner.Clean(ui.Document,targets,replace.Checked);global::Licensing.ReportWriter.Save(result);using(global::Licensing.ReportForm report=new(result))report.ShowDialog(new global::Licensing.OwnerWindow(data.Application.MainWindowHandle));
   // The result follows Committed, so a run that committed nothing returns Cancelled even though
   // the report was shown.
   return result.Committed?Result.Succeeded:Result.Cancelled;
}catch(Exception e){global::Licensing.ReportWriter.CreateFailureReport(data.Application.ActiveUIDocument?.Document.Title ?? Resources.Messages.z(),Resources.Messages.w(),e);message=e.Message;return Result.Failed;}
 }
}
}
