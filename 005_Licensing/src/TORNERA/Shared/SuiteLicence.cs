/*
 * Checks signed licence files kept under the user's local application data. Validate reads a JSON
 * wrapper holding a base64 payload and signature, and verifies the signature with an RSA public
 * key embedded as an assembly resource. It then requires the payload's product and device id to
 * match this computer, the add-on to be listed, and the current time to fall between issue and
 * expiry. TryRead tries the shared file and then the add-on's own file. Check, GetStatusJson and
 * the Show dialog build on TryRead, and Show's import button validates a chosen file before saving
 * it as the add-on file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
namespace TORNERA.Shared;
/// <summary>Validates the signed licence found on the local computer.</summary>
public static class SuiteLicence
{
 public const string Product = "TORNERA.SUITE.REVIT2026";
 public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Resources.Messages.aC(),Resources.Messages.az(),Resources.Messages.BA(),Resources.Messages.Ba());
 /// <summary>
 /// Convert.ToHexString produces upper-case hex and Validate compares ordinally, so a licence must
 /// carry the device id in upper case.
 /// </summary>
 public static string DeviceId()
 {using var key=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(Resources.Messages.h());
 var guid=key?.GetValue(Resources.Messages.I()) as string;if(string.IsNullOrWhiteSpace(guid))throw new InvalidOperationException(Resources.Messages.i());
 return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Resources.Messages.BB()+guid)));}
 /// <summary>Verifies the RSA signature and activation scope.</summary>
 public static bool Validate(string text,string addon,out DateTimeOffset expiry,out string detail)
 {expiry=default;if(addon==Resources.Messages.Bb())addon=Resources.Messages.p();
 try{ using var doc=JsonDocument.Parse(text);var r=doc.RootElement;
   var payload=Convert.FromBase64String(r.GetProperty(Resources.Messages.BC()).GetString());
   var signature=Convert.FromBase64String(r.GetProperty(Resources.Messages.Bc()).GetString());
   using var rsa=RSA.Create();using var pub=typeof(SuiteLicence).Assembly.GetManifestResourceStream(Resources.Messages.BD())??throw new InvalidOperationException(Resources.Messages.Bd());
   using var reader=new StreamReader(pub);rsa.ImportFromPem(reader.ReadToEnd());
   // The signature is checked over the raw payload bytes before they are parsed, so no payload
   // field is read from unverified data.
   if(!rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidOperationException(Resources.Messages.BE());
   using var p=JsonDocument.Parse(payload);var x=p.RootElement;
   if(x.GetProperty(Resources.Messages.aj()).GetString()!=Resources.Messages.Be()||!string.Equals(x.GetProperty(Resources.Messages.BF()).GetString(),DeviceId(),StringComparison.Ordinal))throw new InvalidOperationException(Resources.Messages.Bf());
   if(!x.GetProperty(Resources.Messages.BG()).EnumerateArray().Any(v=>v.GetString()==addon))throw new InvalidOperationException(Resources.Messages.Bg());
   var issued=x.GetProperty(Resources.Messages.BH()).GetDateTimeOffset();expiry=x.GetProperty(Resources.Messages.L()).GetDateTimeOffset();
   // Allows five minutes of clock skew before the issue time: a licence issued at 12:00 is
   // accepted from 11:55 on. It is rejected from the expiry moment onward.
   if(DateTimeOffset.UtcNow<issued.AddMinutes(-5)||DateTimeOffset.UtcNow>=expiry)throw new InvalidOperationException(Resources.Messages.Bh());
   detail=Resources.Messages.BI()+expiry.ToString(Resources.Messages.m())+Resources.Messages.Bi()+string.Join(Resources.Messages.BJ(),x.GetProperty(Resources.Messages.BG()).EnumerateArray().Select(v=>v.GetString()));return true;}
 catch(Exception ex){detail=ex.Message;return false;}}
 /// <summary>
 /// Maps the alias name, accepts only the four listed add-ons, and places the file in the same
 /// folder as FilePath.
 /// </summary>
 public static string ProductFile(string addon){if(addon==Resources.Messages.Bb()) addon=Resources.Messages.p(); if(!new[]{Resources.Messages.o(),Resources.Messages.P(),Resources.Messages.p(),Resources.Messages.V()}.Contains(addon))throw new ArgumentException(Resources.Messages.Bj());return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FilePath)!,addon+Resources.Messages.BK());}
 public static bool TryRead(string addon,out DateTimeOffset expiry,out string detail)
 {expiry=default;detail=Resources.Messages.Bk();
 // The first valid file wins. A missing file or folder is skipped and keeps the earlier message,
 // while other errors replace it. An unknown add-on throws from ProductFile while the array is
 // built, before the loop starts.
 foreach(var file in new[]{FilePath,ProductFile(addon)}){try{if(Validate(File.ReadAllText(file),addon,out expiry,out var d)){detail=d;return true;}detail=d;}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}catch(Exception ex){detail=ex.Message;}}
 return false;}
 public static bool Check(string addon,out string detail)=>TryRead(addon,out _,out detail);
 public static string GetStatusJson(string addon)
 {
   // The catch handles the ArgumentException that TryRead raises for an unknown add-on.
   bool valid=false;DateTimeOffset remainingAt=default;string message;try{valid=TryRead(addon,out remainingAt,out message);}catch(Exception ex){message=ex.Message;}
   var remaining=remainingAt-DateTimeOffset.UtcNow;
   return System.Text.Json.JsonSerializer.Serialize(new{status=valid?Resources.Messages.Bl():Resources.Messages.BL(),
    remaining=valid?$"{Math.Max(0,(int)remaining.TotalDays)}{Resources.Messages.Y()}{remaining.Hours}{Resources.Messages.y()}":Resources.Messages.BM(),
    access=valid?Resources.Messages.BN():Resources.Messages.Bm(),detail=message});
 }
 /// <summary>Shows the Device ID, activation status, and allows an entitlement file to be imported.</summary>
 public static void Show(IWin32Window owner,string addon="walls")
 {ProductFile(addon);using var form=new Form{Text=Resources.Messages.Bn()+addon+Resources.Messages.BO(),Width=760,Height=360,StartPosition=FormStartPosition.CenterParent,Font=new Font(Resources.Messages.av(),10),BackColor=Color.White};
 var status=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,BackColor=Color.White};Check(addon,out var detail);status.Text=detail;
 var id=new TextBox{Text=DeviceId(),Dock=DockStyle.Top,ReadOnly=true};
 var label=new Label{Text=Resources.Messages.Bo()+addon,Dock=DockStyle.Top,Height=35};
 var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=70,Padding=new Padding(12)};var copy=new Button{Text=Resources.Messages.BP(),AutoSize=true};copy.Click+=delegate{Clipboard.SetText(id.Text);};
 // Saves through a temp file and an overwriting move, so a failed write leaves the previous
 // licence in place. It then re-reads the status.
 var import=new Button{Text=Resources.Messages.Bp(),AutoSize=true};import.Click+=delegate{using var open=new OpenFileDialog{Filter=Resources.Messages.oh()};if(open.ShowDialog(form)!=DialogResult.OK)return;try{var licenceText=File.ReadAllText(open.FileName);if(!Validate(licenceText,addon,out _,out var message)){MessageBox.Show(form,message,Resources.Messages.oI());return;}var licenceFile=ProductFile(addon);Directory.CreateDirectory(Path.GetDirectoryName(licenceFile)!);var temp=licenceFile+Resources.Messages.ae()+Guid.NewGuid().ToString(Resources.Messages.aF())+Resources.Messages.af();try{File.WriteAllText(temp,licenceText);File.Move(temp,licenceFile,true);}finally{if(File.Exists(temp))File.Delete(temp);}Check(addon,out var newStatus);status.Text=newStatus;}catch(Exception ex){MessageBox.Show(form,ex.Message,Resources.Messages.oI());}};
 // The fill text box is added first so the top and bottom docked controls claim their space before
 // it.
 var close=new Button{Text=Resources.Messages.ay(),AutoSize=true,DialogResult=DialogResult.Cancel};bar.Controls.AddRange([copy,import,close]);form.Controls.Add(status);form.Controls.Add(id);form.Controls.Add(label);form.Controls.Add(bar);form.ShowDialog(owner);}
}
