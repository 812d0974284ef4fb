/*
 * Builds a shared ribbon entry point that discovers other installed add-ins in the same process,
 * hides their licence, agreement and guide buttons, and opens a dialog listing every product with
 * its licence state. Startup registers one owner per process through an application-domain flag
 * and defers ribbon work to the first idle event. Discovery fills the static Products.Items map,
 * which both the idle handler and OpenCentreCommand rebuild before use. LicenceStatus.Check works
 * through licence sources in a fixed order (suite file, product status adapter, signed offline
 * file, online subscription, online trial) and maps each outcome to a LicenceState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using Forms=System.Windows.Forms;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using TORNERA.Shared;
using System.IO;

namespace TORNERA.Centre
{
    public sealed class CentreApp : IExternalApplication
    {
        /// <summary>
        /// Process-wide marker stored in the application domain; several add-ins may each load a
        /// copy of this assembly, and only the first to set the marker builds the ribbon.
        /// </summary>
        private const string OwnerKey = "TORNERA.Centre.Revit2026.Owner.v1";
        private UIControlledApplication app;
        /// <summary>
        /// True only in the copy that set the marker, so only that copy clears it and disposes the
        /// notifier at shutdown.
        /// </summary>
        private bool owner;
        private UpdateNotifier notifier;
        public Result OnStartup(UIControlledApplication application)
        {
            string code;
            if (!BinaryIntegrity.Verify(out code)){TaskDialog.Show("Add-in Centre", code);return Result.Failed;}
            UnifiedTheme.Register();
            // The integrity check and theme registration run before the ownership test, so they
            // run in every copy, including those that return without further work.
            app=application;if(AppDomain.CurrentDomain.GetData(OwnerKey)!=null)return Result.Succeeded;
            AppDomain.CurrentDomain.SetData(OwnerKey,typeof(CentreApp).Assembly.FullName);owner=true;
            // Ribbon building waits for the first idle event, so assemblies and buttons of add-ins
            // that start after this one are present when discovery scans them.
            app.Idling+=Ready;notifier=new UpdateNotifier(app);return Result.Succeeded;
        }
        private void Ready(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // Unsubscribing first makes the handler run once, even if the work below throws.
            app.Idling-=Ready;
            try
            {
                // Creating a tab that already exists throws ArgumentException, which is ignored so
                // an existing tab is reused.
                try{app.CreateRibbonTab("TORNERA");}catch(Autodesk.Revit.Exceptions.ArgumentException){}
                RibbonPanel p=app.GetRibbonPanels("TORNERA").FirstOrDefault(x=>x.Name=="Add-in Centre")??app.CreateRibbonPanel("TORNERA","Add-in Centre");
                // Skips adding the button if a previous load already added it to this panel.
                if(!p.GetItems().Any(x=>x.Name=="TORNERA_Centre_Open"))
                {
                    var data=new PushButtonData("TORNERA_Centre_Open","Add-in\nCentre",typeof(CentreApp).Assembly.Location,typeof(OpenCentreCommand).FullName){ToolTip="Installed TORNERA add-ins: licences, time remaining, licence agreements and user guides."};
                    PushButton b=(PushButton)p.AddItem(data);
                    // Single throws if no resource, or more than one, ends with the size-specific
                    // name; the outer catch then reports it. OnLoad caching reads the whole image
                    // before the stream is disposed, and Freeze makes the image read-only.
                    foreach(int size in new[]{16,32})using(Stream s=typeof(CentreApp).Assembly.GetManifestResourceStream(typeof(CentreApp).Assembly.GetManifestResourceNames().Single(x=>x.EndsWith("centre_"+size+".png")))){var img=new BitmapImage();img.BeginInit();img.CacheOption=BitmapCacheOption.OnLoad;img.StreamSource=s;img.EndInit();img.Freeze();if(size==16)b.Image=img;else b.LargeImage=img;}
                }
                // Discovery with hiding on removes the individual products' licence, agreement and
                // guide buttons from view.
                Products.Discover(app.GetRibbonPanels("TORNERA"),true);
            }catch(Exception ex){TaskDialog.Show("TORNERA Centre","The shared centre could not start. "+ex.Message);}
        }
        public Result OnShutdown(UIControlledApplication application)
        {
            // A non-owner copy returns without touching the marker, so the owner's registration
            // stays in place.
            if(owner){notifier?.Dispose();application.Idling-=Ready;AppDomain.CurrentDomain.SetData(OwnerKey,null);}
            return Result.Succeeded;
        }
    }
    internal sealed class Product
    {
        /// <summary>
        /// Guide and Agreement hold full file paths or null. StatusProvider is a type name inside
        /// Assembly.
        /// </summary>
        internal string Key,Name,Guide,Agreement,StatusProvider;
        internal Assembly Assembly;internal Type LicenceCommand;
        public override string ToString(){return Name;}
    }
    internal static class Products
    {
        /// <summary>
        /// Keys compare case-insensitively, so a descriptor id of "Doors" and the fallback key
        /// "doors" share one entry.
        /// </summary>
        internal static readonly Dictionary<string,Product> Items=new Dictionary<string,Product>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each loaded, non-dynamic assembly that defines an IExternalApplication becomes a
        /// product, through its descriptor file or, failing that, a name-based key. The panels are
        /// then scanned to link buttons to products.
        /// </summary>
        internal static void Discover(IList<RibbonPanel> panels, bool hide)
        {
            foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if(a.IsDynamic || string.IsNullOrEmpty(a.Location) || a==typeof(CentreApp).Assembly)continue;
                if(!a.GetTypesSafe().Any(t=>typeof(IExternalApplication).IsAssignableFrom(t)))continue;
                // Fallback key from the assembly name; null when no known fragment matches, and
                // then only a valid descriptor can register the assembly.
                string n=a.GetName().Name;string key=n.Contains("DoorFraming",StringComparison.OrdinalIgnoreCase)?"doors":n.Contains("BWIC",StringComparison.OrdinalIgnoreCase)?"bwic":(n.Contains("WallFraming",StringComparison.OrdinalIgnoreCase)||n.Contains("WallsExchange",StringComparison.OrdinalIgnoreCase))?"walls":null;
                string descriptorPath=Path.Combine(Path.GetDirectoryName(a.Location),"TORNERA.Product.json");
                if(File.Exists(descriptorPath))try{
                    using(JsonDocument d=JsonDocument.Parse(File.ReadAllText(descriptorPath))){var r=d.RootElement;
                        // Only schema version 1 is read. Other versions, missing properties or
                        // malformed JSON fall through to the name-based path below.
                        if(r.GetProperty("schemaVersion").GetInt32()==1){
                            string id=r.GetProperty("id").GetString();
                            // A blank id skips this assembly entirely, without the name-based
                            // fallback.
                            if(string.IsNullOrWhiteSpace(id))continue;
                            var p=new Product{Key=id,Name=r.GetProperty("name").GetString(),Assembly=a};
                            string root=Path.GetDirectoryName(a.Location);
                            p.Guide=Document(root,r,"guide");p.Agreement=Document(root,r,"agreement");
                            JsonElement command,status;
                            // The named command is kept only if it resolves in this assembly and
                            // implements IExternalCommand.
                            if(r.TryGetProperty("licenceCommand",out command)){Type t=a.GetType(command.GetString());if(t!=null&&typeof(IExternalCommand).IsAssignableFrom(t))p.LicenceCommand=t;}
                            if(r.TryGetProperty("statusProvider",out status))p.StatusProvider=status.GetString();
                            // The descriptor entry replaces any earlier product with the same key.
                            Items[id]=p;continue;
                        }
                    }
                }catch{}
                if(key==null)continue;
                // An existing entry under the key is updated in place, and it keeps the Assembly
                // it was first created with.
                string root2=Path.GetDirectoryName(a.Location);Product product=Items.TryGetValue(key,out product)?product:(Items[key]=new Product{Key=key,Name=key=="doors"?"Door Framing":key=="bwic"?"BWIC":"Wall Framing",Assembly=a});
                product.Guide=FirstFile(root2,"README.html","UserGuide.html","README.txt");product.Agreement=FirstFile(root2,"LICENSE.txt","LICENCE.txt","EULA.txt");
                // This can reset LicenceCommand to null when no type has one of the conventional
                // names.
                product.LicenceCommand=a.GetTypesSafe().FirstOrDefault(t=>typeof(IExternalCommand).IsAssignableFrom(t)&&(t.Name=="LicenceCommand"||t.Name=="ActivateLicenseCommand"||t.Name=="LicenseCommand"));
            }
            foreach(RibbonPanel p in panels)foreach(RibbonItem item in p.GetItems())
            {
                PushButton b=item as PushButton;if(b==null)continue;
                // PushButton.AssemblyName holds the path of the button's assembly, matched here
                // against each product's load location.
                Product prod=Items.Values.FirstOrDefault(x=>string.Equals(x.Assembly.Location,b.AssemblyName,StringComparison.OrdinalIgnoreCase));
                if(prod==null)continue;
                Type t=prod.Assembly.GetType(b.ClassName);
                string text=b.ItemText.Replace("\n"," ").Trim();
                // A button whose class has a conventional licence-command name also becomes the
                // product's LicenceCommand.
                bool lic=t!=null&&(t.Name=="LicenceCommand"||t.Name=="ActivateLicenseCommand"||t.Name=="LicenseCommand");
                // Agreement and guide buttons are matched by caption, and only when the product
                // has that document, so their content stays reachable from the Centre.
                bool agreement=prod.Agreement!=null&&(text.Equals("Licence Agreement",StringComparison.OrdinalIgnoreCase)||text.Equals("License Agreement",StringComparison.OrdinalIgnoreCase));
                bool guide=prod.Guide!=null&&(text.Equals("User Guide",StringComparison.OrdinalIgnoreCase)||text.Equals("Help",StringComparison.OrdinalIgnoreCase));
                if(lic)prod.LicenceCommand=t;
                if(hide&&(lic||agreement||guide))item.Visible=false;
            }
        }
        /// <summary>
        /// Resolves a descriptor's relative path and accepts it only inside the assembly folder.
        /// For example, "..\x.html" normalises to a path outside root and yields null. A missing
        /// file also yields null.
        /// </summary>
        private static string Document(string root, JsonElement descriptor, string key)
        {
            JsonElement p;if(!descriptor.TryGetProperty(key,out p))return null;
            string path=Path.GetFullPath(Path.Combine(root,p.GetString()));
            return path.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&File.Exists(path)?path:null;
        }
        /// <summary>
        /// Returns the first candidate that exists, in the order given, or null.
        /// </summary>
        private static string FirstFile(string root,params string[] names){return names.Select(n=>Path.Combine(root,n)).FirstOrDefault(File.Exists);}
        /// <summary>
        /// When some types fail to load, the types that did load are returned instead of throwing.
        /// </summary>
        internal static IEnumerable<Type> GetTypesSafe(this Assembly a){try{return a.GetTypes();}catch(ReflectionTypeLoadException e){return e.Types.Where(t=>t!=null);}}
    }
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class OpenCentreCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                Products.Discover(data.Application.GetRibbonPanels("TORNERA"),true);
                // The dialog reopens after each licence action, so the refreshed list shows the
                // result. Closing without choosing Manage ends the loop.
                for(;;)
                using(CentreForm f=new CentreForm(Products.Items.Values.OrderBy(p=>p.Name).ToList()))
                {
                    f.ShowDialog(new Owner(data.Application.MainWindowHandle));
                    // Products supported by the online service, or marked as subscription by the
                    // form, run their own licence command. All other chosen products open the
                    // suite licence dialog.
                    if(f.Manage!=null && OnlineProductLicence.Supported(UpdateService.Canonical(f.Manage.Key)) && f.Manage.LicenceCommand!=null)
                        ((IExternalCommand)Activator.CreateInstance(f.Manage.LicenceCommand)).Execute(data,ref message,elements);
                    else if(f.Manage!=null && f.ProductSubscription && f.Manage.LicenceCommand!=null)
                        ((IExternalCommand)Activator.CreateInstance(f.Manage.LicenceCommand)).Execute(data,ref message,elements);
                    else if(f.Manage!=null)
                        SuiteLicence.Show(new Owner(data.Application.MainWindowHandle),UpdateService.Canonical(f.Manage.Key));
                    else break;
                }
                return Result.Succeeded;
            }catch(Exception ex){message=ex.Message;return Result.Failed;}
        }
    }
    /// <summary>
    /// Wraps the host main window handle so Windows Forms dialogs open as its children.
    /// </summary>
    internal sealed class Owner : Forms.IWin32Window
    {
        public IntPtr Handle{get;}
        internal Owner(IntPtr h){Handle=h;}
    }
    /// <summary>
    /// Four display strings: status, time remaining, allowed access and a detail line.
    /// </summary>
    internal sealed record LicenceState(string Status,string Remaining,string Access,string Detail);
    // The Centre only reads status. It never registers or activates.
    internal static class LicenceStatus
    {
        /// <summary>
        /// Shared client. The synchronous waits below block the caller for up to this 12-second
        /// timeout.
        /// </summary>
        private static readonly HttpClient Client=new HttpClient{Timeout=TimeSpan.FromSeconds(12)};
        /// <summary>
        /// Includes non-public static members so the products' own licence helpers can be reached
        /// by reflection.
        /// </summary>
        private const System.Reflection.BindingFlags Flags=System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic;
        private static string Local=>Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Whole days with leftover hours above one day, otherwise hours and minutes. For example,
        /// 2 days 5.5 hours gives "2d 5h", 3 hours 20 minutes gives "3h 20m", and zero or less
        /// gives "Expired".
        /// </summary>
        internal static string Remaining(DateTimeOffset expiry)
        {
            TimeSpan left=expiry-DateTimeOffset.UtcNow;
            if(left<=TimeSpan.Zero)return "Expired";
            return left.TotalDays>=1?((int)left.TotalDays)+"d "+left.Hours+"h":left.Hours+"h "+left.Minutes+"m";
        }
        internal static LicenceState Check(Product p)
        {
            try
            {
                DateTimeOffset expiry;string detail;
                // A suite licence valid for this product key takes priority over every other
                // source.
                if(File.Exists(SuiteLicence.FilePath)&&SuiteLicence.Validate(File.ReadAllText(SuiteLicence.FilePath),p.Key,out expiry,out detail))return new LicenceState("Active · this PC",Remaining(expiry),"All commands",detail);
                if(!string.IsNullOrWhiteSpace(p.StatusProvider))
                {
                    var type=p.Assembly.GetType(p.StatusProvider);
                    // The adapter must be a public static parameterless GetStatusJson returning
                    // JSON with status, remaining, access and detail strings.
                    var method=type==null?null:type.GetMethod("GetStatusJson",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public,null,Type.EmptyTypes,null);
                    if(method==null)return new LicenceState("Not verified","—","Open licence manager","The installed product's status adapter is unavailable.");
                    using(JsonDocument d=JsonDocument.Parse((string)method.Invoke(null,null))){var r=d.RootElement;return new LicenceState(r.GetProperty("status").GetString(),r.GetProperty("remaining").GetString(),r.GetProperty("access").GetString(),r.GetProperty("detail").GetString());}
                }
                // Legacy local signatures work offline.
                LicenceState offline=Offline(p); if(offline!=null)return offline;
                // Online checks below exist only for the door and BWIC products. Other keys stop
                // here.
                bool door=p.Key=="doors",bwic=p.Key=="bwic";
                if(!door&&!bwic)return new LicenceState("Not verified","—","Open licence manager","This version does not expose a read-only status adapter. Use Manage licence.");
                string stored=Path.Combine(new[]{Local,door?"TORNERA":"ELVENEX",door?"DoorFraming":"BWICExchange","OnlineLicensing","device.dat"});
                string warning=null;
                // The stored device state is decrypted with DPAPI for the current user and
                // product-specific entropy. A paid reply returns Active or Expired. An unpaid
                // reply falls through to the trial check.
                if(File.Exists(stored))try{byte[] entropy=System.Text.Encoding.UTF8.GetBytes(door?"Velrivia.DoorFraming.Online.v1":"Velrivia.BWIC.OnlineLicensing.v1");using(JsonDocument d=JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(stored),entropy,DataProtectionScope.CurrentUser))){var state=d.RootElement;JsonElement id;
                    if(state.TryGetProperty("deviceId",out id)&&!string.IsNullOrWhiteSpace(id.GetString())){using(HttpRequestMessage q=new HttpRequestMessage(HttpMethod.Post,OnlineProductLicence.Address(door?"https://tornera.com/licensing/door/?action=status":"https://tornera.com/licensing/?action=status"))){q.Content=new StringContent(JsonSerializer.Serialize(new{deviceId=id.GetString()}),System.Text.Encoding.UTF8,"application/json");q.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",state.GetProperty("secret").GetString());using(HttpResponseMessage rsp=Client.Send(q)){rsp.EnsureSuccessStatusCode();using(JsonDocument doc=JsonDocument.Parse(rsp.Content.ReadAsStringAsync().GetAwaiter().GetResult())){var r=doc.RootElement;bool paid=r.GetProperty("paid").GetBoolean();if(paid){var exp=DateTimeOffset.FromUnixTimeSeconds(r.GetProperty("expiresUtc").GetInt64());if(exp<=DateTimeOffset.UtcNow)return new LicenceState("Expired","Expired","Licence required","Server expiry UTC: "+exp.ToString("u"));return new LicenceState("Active",Remaining(exp),"All commands","Verified online. Expires UTC: "+exp.ToString("u"));}}}}}}
                }catch{warning="Subscription could not be verified online. ";}
                string fp=null;
                // Each product exposes its device identifier differently: the door product as a
                // static property, the BWIC product as a static method.
                if(door){var type=p.Assembly.GetType("ELVENEX.DoorFraming.Licence");var prop=type==null?null:type.GetProperty("DeviceId",Flags);fp=prop==null?null:prop.GetValue(null) as string;}
                if(bwic){var type=p.Assembly.GetType("Torvino.BWICExchange.OnlineLicence");var method=type==null?null:type.GetMethod("Fingerprint",Flags);fp=method==null?null:method.Invoke(null,null) as string;}
                if(fp==null)return new LicenceState("Not verified","—","Open licence manager","No compatible device identifier is exposed by this version.");
                using(StringContent c=new StringContent(JsonSerializer.Serialize(new{action="status",product=p.Key,fingerprint=fp}),System.Text.Encoding.UTF8,"application/json"))
                using(HttpResponseMessage resp=Client.PostAsync(OnlineProductLicence.Address("https://tornera.com/licensing/trial.php"),c).GetAwaiter().GetResult())
                {
                    resp.EnsureSuccessStatusCode();using(JsonDocument doc=JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult())){var r=doc.RootElement;
                    if(r.GetProperty("active").GetBoolean()){expiry=DateTimeOffset.FromUnixTimeSeconds(r.GetProperty("expiresUtc").GetInt64());return new LicenceState("Trial",Remaining(expiry),"Single Opening only",warning+"Trial expires UTC: "+expiry.ToString("u"));}
                    // With a pending warning, the status reads "Not verified" rather than "No
                    // active licence", since the subscription state is unknown.
                    return new LicenceState(warning==null?"No active licence":"Not verified","—","Licence required",warning+"Trial expired or not registered. Use Manage licence to verify or activate.");}
                }
            }
            catch{ return new LicenceState("Not verified","—","Open licence manager","Cannot verify status. Check your connection and use Manage licence. No registration or activation was performed."); }
        }
        /// <summary>
        /// Returns null unless the product's own code confirms a signed licence, so Check can move
        /// on to the online sources.
        /// </summary>
        private static LicenceState Offline(Product p)
        {
            string detail=null; bool valid=false;
            if(p.Key=="doors"){
                var type=p.Assembly.GetType("ELVENEX.DoorFraming.Licence"); var method=type==null?null:type.GetMethod("OfflineCheck",Flags);
                // OfflineCheck takes one out parameter, passed through a one-element array and
                // read back as the detail text.
                if(method!=null){object[] args=new object[1];valid=(bool)method.Invoke(null,args);detail=args[0] as string;}
            }else foreach(Type t in p.Assembly.GetTypesSafe()){
                if(t.Name!="Licensing")continue;
                var folder=t.GetField("Folder",Flags); string dir=folder==null?null:folder.GetValue(null) as string;
                // Signature must be Validate(string, out string). Types named Licensing without
                // both the Folder field and this method are skipped.
                var validate=t.GetMethod("Validate",Flags,null,new[]{typeof(string),typeof(string).MakeByRefType()},null);
                if(dir==null||validate==null)continue;
                // BWIC tries one file suffix, other products two. The first valid file stops both
                // loops.
                foreach(string suffix in p.Key=="bwic"?new[]{".bwic"}:new[]{".walls",".lic"}){
                    string candidate=Path.Combine(dir,"license"+suffix);
                    if(!File.Exists(candidate))continue;
                    object[] args=new object[]{candidate,null};valid=(bool)validate.Invoke(null,args);detail=args[1] as string;
                    if(valid)break;
                }
                if(valid)break;
            }
            if(!valid)return null;
            DateTimeOffset expiry;
            // Pulls the first timestamp in yyyy-MM-dd HH:mm:ss form, with T or a space and an
            // optional Z or ±hh:mm offset, from the detail text. An empty match fails to parse and
            // gives "See details".
            string text=System.Text.RegularExpressions.Regex.Match(detail??"","\\d{4}-\\d{2}-\\d{2}[ T]\\d{2}:\\d{2}:\\d{2}(?:Z|[+-]\\d{2}:\\d{2})?").Value;
            // Timestamps without an offset are read as UTC.
            bool hasExpiry=DateTimeOffset.TryParse(text,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out expiry);
            return new LicenceState("Active (signed)",hasExpiry?Remaining(expiry):"See details","All commands",detail??"Signed licence verified by the installed product.");
        }
    }
}
