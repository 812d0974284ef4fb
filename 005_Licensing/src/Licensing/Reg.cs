/*
 * Registers this computer with a per-product licence server and asks that server whether the
 * licence is active. EnsureRegistered creates a random secret and keeps it in a per-user,
 * DPAPI-protected record file. It then posts a product-specific hash of the machine GUID, together
 * with that secret, without credentials, and stores the 64-character device id that the server
 * returns. Later calls to Post put that device id in the body and the secret in the Authorization
 * header, and every reply must name the product that was asked for. TryFetchLicense turns a status
 * reply into an expiry and a message, and ShowLicenseDialog connects buttons that request a code,
 * refresh the status or open the suite licence window.
 */
namespace Licensing;
internal static class LicenseClient2{
 /// <summary>
 /// One shared client, with redirects turned off and a 15-second timeout, carries every request
 /// that Post sends.
 /// </summary>
 private static readonly System.Net.Http.HttpClient Client = new(new System.Net.Http.HttpClientHandler{AllowAutoRedirect=false}){Timeout=System.TimeSpan.FromSeconds(15)};
 /// <summary>
 /// SaveRecord and LoadRecord write and read these property names as JSON keys unchanged, so
 /// renaming them makes existing record files unreadable.
 /// </summary>
 internal sealed class LicenseRecord{public string deviceId{get;set;}
 public string secret{get;set;}
}internal static bool IsKnownProduct(string product)=>product==Resources.Messages.p()||product==Resources.Messages.V();
/// <summary>
/// Throws ArgumentException for any product other than the two known ones, and GetServerUrl and
/// GetDataFolder call it only for that check.
/// </summary>
internal static string GetProductTitle(string product)=>product==Resources.Messages.p()?Resources.Messages.w():product==Resources.Messages.V()?Resources.Messages.W():throw new System.ArgumentException(Resources.Messages.v());
internal static string GetProductSubtitle(string product)=>product==Resources.Messages.p()?Resources.Messages.x():product==Resources.Messages.V()?Resources.Messages.X():throw new System.ArgumentException(Resources.Messages.v());
/// <summary>
/// Shows whole days and then the hour part. For example, 3 days 5 hours 40 minutes left gives 3 and
/// 5 between the text fragments. Zero or negative time gives the expired message instead.
/// </summary>
internal static string FormatTimeLeft(System.DateTimeOffset expiry){var left=expiry-System.DateTimeOffset.UtcNow;return left<=System.TimeSpan.Zero?Resources.Messages.Z():$"{(int)left.TotalDays}{Resources.Messages.Y()}{left.Hours}{Resources.Messages.y()}";}
/// <summary>
/// Takes the first regex match from the text, reading null through a fallback string, and parses it
/// with the invariant culture, treating it as UTC when it has no offset. If nothing matches or
/// parsing fails, it returns the fallback message.
/// </summary>
internal static string ParseExpiry(string text)=>System.DateTimeOffset.TryParse(System.Text.RegularExpressions.Regex.Match(text??Resources.Messages.z(),Resources.Messages.aA()).Value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out var expiry)?FormatTimeLeft(expiry):Resources.Messages.aa();
/// <summary>
/// The title lookup runs only to reject unknown products, and its result is discarded.
/// </summary>
internal static string GetServerUrl(string product){GetProductTitle(product);return Resources.Messages.aB()+product+Resources.Messages.ab();}
private static string GetDataFolder(string product){GetProductTitle(product);return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),Resources.Messages.aC(),Resources.Messages.ac(),product);}
private static string GetRecordPath(string product)=>System.IO.Path.Combine(GetDataFolder(product),Resources.Messages.aD());
/// <summary>
/// Mixing the product into the DPAPI entropy means a record protected for one product cannot be
/// unprotected with the other product's entropy.
/// </summary>
private static byte[]GetEntropy(string product)=>System.Text.Encoding.UTF8.GetBytes(Resources.Messages.ad()+product+Resources.Messages.aE());
/// <summary>
/// Returns null when there is no file. A corrupt file, or one protected by another user or for
/// another product, throws instead.
/// </summary>
private static LicenseRecord LoadRecord(string product){if(!System.IO.File.Exists(GetRecordPath(product)))return null;return System.Text.Json.JsonSerializer.Deserialize<LicenseRecord>(System.Security.Cryptography.ProtectedData.Unprotect(System.IO.File.ReadAllBytes(GetRecordPath(product)),GetEntropy(product),System.Security.Cryptography.DataProtectionScope.CurrentUser));}
/// <summary>
/// Writing to a uniquely named temp file and then moving it over the target means readers never see
/// a half-written record. The finally block removes the temp file only if the move did not happen.
/// </summary>
private static void SaveRecord(string product,LicenseRecord record){System.IO.Directory.CreateDirectory(GetDataFolder(product));var temp=GetRecordPath(product)+Resources.Messages.ae()+System.Guid.NewGuid().ToString(Resources.Messages.aF())+Resources.Messages.af();try{System.IO.File.WriteAllBytes(temp,System.Security.Cryptography.ProtectedData.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(record),GetEntropy(product),System.Security.Cryptography.DataProtectionScope.CurrentUser));System.IO.File.Move(temp,GetRecordPath(product),true);}finally{if(System.IO.File.Exists(temp))System.IO.File.Delete(temp);}}
/// <summary>
/// Reads the machine GUID through the 64-bit registry view, so 32- and 64-bit processes see the
/// same key, and throws if the value is absent. It returns the lower-case hex SHA-256 of the GUID
/// combined with the product, so each product gets a different hash.
/// </summary>
private static string GetMachineHash(string product)
{using var key=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64).OpenSubKey(Resources.Messages.h());
var guid=key?.GetValue(Resources.Messages.I())as string;if(string.IsNullOrWhiteSpace(guid))throw new System.InvalidOperationException(Resources.Messages.i());
return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Resources.Messages.aG()+product+Resources.Messages.j()+guid))).ToLowerInvariant();}
/// <summary>
/// With anonymous set, neither the device id nor the Authorization header is added. Registration
/// uses this because no device id exists yet. Note that the caller's body dictionary is changed in
/// place.
/// </summary>
private static System.Text.Json.JsonElement Post(string product,string endpoint,LicenseRecord record,System.Collections.Generic.Dictionary<string,object>body,bool anonymous=false){
if(!anonymous)body[Resources.Messages.ag()]=record.deviceId;var pending=new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,GetServerUrl(product)+Resources.Messages.aH()+endpoint)
{Content=new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(body),System.Text.Encoding.UTF8,Resources.Messages.K())};using var request=pending;
if(!anonymous)request.Headers.Authorization=new(Resources.Messages.ah(),record.secret);using var response=Client.Send(request,System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
// The Content-Length check rejects large replies early. The loop below enforces the same 64 KiB
// limit when the header is absent or wrong.
if(response.Content.Headers.ContentLength>65536)throw new System.IO.InvalidDataException(Resources.Messages.aI());using var stream=response.Content.ReadAsStream();
// For example, with 65,000 bytes already buffered, a further 4,096-byte read would reach 69,096,
// so it throws before writing.
using var buffer=new System.IO.MemoryStream();byte[]chunk=new byte[4096];int read;while((read=stream.Read(chunk,0,chunk.Length))>0){if(buffer.Length+read>65536)throw new System.IO.InvalidDataException(Resources.Messages.aI());buffer.Write(chunk,0,read);}
// The body is parsed before the status is checked, so a failure reply's error property can become
// the exception message. A reply that is not JSON throws JsonException.
using var document=System.Text.Json.JsonDocument.Parse(buffer.ToArray());var root=document.RootElement;if(!response.IsSuccessStatusCode)throw new System.InvalidOperationException(root.TryGetProperty(Resources.Messages.ai(),out var error)?error.GetString():Resources.Messages.aJ());
if(!root.TryGetProperty(Resources.Messages.aj(),out var productElement)||productElement.GetString()!=product)throw new System.IO.InvalidDataException(Resources.Messages.aK());
// Clone detaches the element, because the JsonDocument is disposed when this method returns.
return root.Clone();}
/// <summary>
/// The confirmation prompt appears only when no record file exists, and No is the default button.
/// Declining throws OperationCanceledException.
/// </summary>
private static LicenseRecord EnsureRegistered(string product,System.Windows.Forms.IWin32Window owner)
{if(!System.IO.File.Exists(GetRecordPath(product))&&System.Windows.Forms.MessageBox.Show(owner,Resources.Messages.ak()+GetProductTitle(product)+Resources.Messages.aL()+GetProductSubtitle(product)+Resources.Messages.al(),Resources.Messages.aM(),System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Information,System.Windows.Forms.MessageBoxDefaultButton.Button2)!=System.Windows.Forms.DialogResult.Yes)throw new System.OperationCanceledException(Resources.Messages.am());
// A named mutex per product keeps other processes from registering at the same time. An abandoned
// mutex is treated as acquired because ownership passes to this thread.
using var mutex=new System.Threading.Mutex(false,Resources.Messages.aN()+product);var acquired=false;try{try{acquired=mutex.WaitOne(System.TimeSpan.FromSeconds(20));}catch(System.Threading.AbandonedMutexException){acquired=true;}
if(!acquired)throw new System.IO.IOException(Resources.Messages.an());var record=LoadRecord(product);
// The secret is 32 random bytes written as 64 upper-case hex characters. It is saved before any
// server call, so a failed registration retries with the same secret.
if(record==null){record=new(){secret=System.Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))};SaveRecord(product,record);}
if(string.IsNullOrWhiteSpace(record.deviceId))
{var reply=Post(product,Resources.Messages.aO(),record,new(){[Resources.Messages.ao()]=GetMachineHash(product),[Resources.Messages.aP()]=record.secret},true);
record.deviceId=reply.GetProperty(Resources.Messages.ag()).GetString();
// A null device id also fails, because null?.Length compared with 64 is true.
if(record.deviceId?.Length!=64)throw new System.IO.InvalidDataException(Resources.Messages.ap());SaveRecord(product,record);}
// Releases the mutex only when it was acquired, since releasing one that is not owned throws.
return record;}finally{if(acquired)mutex.ReleaseMutex();}}
/// <summary>
/// Returns false with a message when the product is unknown or mismatched, the licence is inactive,
/// expiry is missing or not an integer, expiry is not after now, or expiry is out of range. For
/// example, with now equal to 1000 seconds, an expiry of 1000 already counts as expired.
/// </summary>
internal static bool TryParseLicense(string product,System.Text.Json.JsonElement reply,System.DateTimeOffset now,out System.DateTimeOffset expiry,out string detail)
{expiry=default;
if(!IsKnownProduct(product)||!reply.TryGetProperty(Resources.Messages.aj(),out var productElement)||productElement.GetString()!=product){detail=Resources.Messages.aQ();return false;}
if(!reply.TryGetProperty(Resources.Messages.aq(),out var active)||active.ValueKind!=System.Text.Json.JsonValueKind.True||
!reply.TryGetProperty(Resources.Messages.L(),out var expiresElement)||!expiresElement.TryGetInt64(out var seconds)||seconds<=now.ToUnixTimeSeconds())
{detail=GetProductTitle(product)+Resources.Messages.aR()+GetProductSubtitle(product)+Resources.Messages.ae();return false;}
// FromUnixTimeSeconds throws for values outside the range DateTimeOffset can represent.
try{expiry=System.DateTimeOffset.FromUnixTimeSeconds(seconds);}
catch(System.ArgumentOutOfRangeException){detail=Resources.Messages.ar();return false;}
detail=GetProductTitle(product)+Resources.Messages.aS()+expiry.ToString(Resources.Messages.m())+Resources.Messages.ae();return true;}
internal static bool TryGetLicenseStatus(string product,out string detail)=>TryFetchLicense(product,out _,out detail);
/// <summary>
/// The default message is returned when there is no record or no device id. An unknown product
/// throws from the title lookup before the try block. Any later failure, whether network, DPAPI or
/// bad data, becomes the error message.
/// </summary>
internal static bool TryFetchLicense(string product,out System.DateTimeOffset expiry,out string detail)
{expiry=default;detail=Resources.Messages.@as()+GetProductTitle(product)+Resources.Messages.aT();
try{var record=LoadRecord(product);if(record==null||string.IsNullOrWhiteSpace(record.deviceId))return false;
// The body starts empty, and Post adds the device id.
return TryParseLicense(product,Post(product,Resources.Messages.O(),record,new()),System.DateTimeOffset.UtcNow,out expiry,out detail);}
catch{detail=Resources.Messages.at()+GetProductTitle(product)+Resources.Messages.aU();return false;}}
/// <summary>
/// Shows a modal window whose button handlers live on LicenseDialogState. The legacy import button
/// appears only when importLegacy is supplied.
/// </summary>
internal static void ShowLicenseDialog(string product,System.Windows.Forms.IWin32Window owner,System.Action importLegacy=null)
{var state=new LicenseDialogState{product=product,importLegacy=importLegacy};using var form=new System.Windows.Forms.Form();state.form=form;
form.Text=Resources.Messages.au()+GetProductTitle(state.product)+Resources.Messages.aV();
form.Width=760;form.Height=410;form.StartPosition=System.Windows.Forms.FormStartPosition.CenterParent;form.Font=new(Resources.Messages.av(),10);
state.info=new(){Multiline=true,ReadOnly=true,Dock=System.Windows.Forms.DockStyle.Fill,ScrollBars=System.Windows.Forms.ScrollBars.Vertical,Text=GetProductTitle(state.product)+Resources.Messages.aW()+GetProductSubtitle(state.product)+Resources.Messages.aw()};
var bar=new System.Windows.Forms.FlowLayoutPanel{Dock=System.Windows.Forms.DockStyle.Bottom,AutoSize=true};
var request=new System.Windows.Forms.Button{Text=Resources.Messages.aX(),AutoSize=true};request.Click+=state.OnRequestClick;
var check=new System.Windows.Forms.Button{Text=Resources.Messages.ax(),AutoSize=true};check.Click+=state.OnRefreshClick;
var request2=new System.Windows.Forms.Button{Text=Resources.Messages.aY(),AutoSize=true};request2.Click+=state.OnOpenLicenceClick;
var close=new System.Windows.Forms.Button{Text=Resources.Messages.ay(),AutoSize=true,DialogResult=System.Windows.Forms.DialogResult.Cancel};
bar.Controls.AddRange([request,check,request2]);if(state.importLegacy!=null){var import=new System.Windows.Forms.Button{Text=Resources.Messages.aZ(),AutoSize=true};import.Click+=state.OnLegacyImportClick;bar.Controls.Add(import);}bar.Controls.Add(close);
// WinForms docks from the back of the z-order, so the bottom bar, added last, claims its strip
// first and the text box fills what is left.
form.Controls.Add(state.info);form.Controls.Add(bar);form.ShowDialog(owner);}
private sealed class LicenseDialogState{public string product;public System.Windows.Forms.Form form;public System.Windows.Forms.TextBox info;public System.Action importLegacy;
/// <summary>
/// Registers the computer if needed, requests a code, and checks it against a pattern before
/// showing it and opening the server URL in the default browser. Any failure, including a cancelled
/// registration, shows its message in the text box instead.
/// </summary>
internal void OnRequestClick(object sender,System.EventArgs e)
{try{var record=EnsureRegistered(product,form);
var code=Post(product,Resources.Messages.oE(),record,new()).GetProperty(Resources.Messages.oe()).GetString();
if(code==null||!System.Text.RegularExpressions.Regex.IsMatch(code,Resources.Messages.oF()))throw new System.IO.InvalidDataException(Resources.Messages.of());
info.Text=GetProductTitle(product)+Resources.Messages.oG()+code+Resources.Messages.og()+GetServerUrl(product)+Resources.Messages.oH();
System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GetServerUrl(product)){UseShellExecute=true});}
catch(System.Exception ex){info.Text=ex.Message;}}
/// <summary>
/// The suite licence file is checked first, and the server is asked only when that file is not
/// valid.
/// </summary>
internal void OnRefreshClick(object sender,System.EventArgs e)
{if(TORNERA.Shared.SuiteLicence.Check(product,out var detail)){info.Text=detail;return;}
TryGetLicenseStatus(product,out detail);info.Text=detail;}
internal void OnOpenLicenceClick(object sender,System.EventArgs e)=>TORNERA.Shared.SuiteLicence.Show(form,product);
internal void OnLegacyImportClick(object sender,System.EventArgs e)=>importLegacy();}}
