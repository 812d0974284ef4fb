/*
 * Checks that the release evidence supplied for an update package matches that exact installer,
 * and shows the add-in centre window. ReleaseVerification.Validate compares the evidence's
 * product, Revit version, release sequence and installer hash with an UpdatePackage, then checks
 * each scanner record and the signature fields, throwing InvalidDataException on the first
 * mismatch. CentreForm builds a tabbed window over one shared product list: catalogue and update
 * pages, a licence grid filled by background LicenceStatus checks, document lists and a
 * diagnostics note. When a user picks a licence action, the form records the chosen product in
 * Manage (and ProductSubscription) and closes, so the choice can be read after it has closed.
 */
using System.Diagnostics;
namespace TORNERA.Centre;
sealed class CentreForm : Form
{
    /// <summary>
    /// The grid rows are added in this list's order, and RefreshAsync writes results by the same
    /// index.
    /// </summary>
    readonly List<Product> products;
    /// <summary>
    /// Set once closing starts, so async work that finishes later leaves the controls alone.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Product chosen for licence management. The form closes right after this is set.
    /// </summary>
    internal Product? Manage;
    internal bool ProductSubscription;
    readonly DataGridView grid=new();
    readonly Button refresh=new(){Text="Refresh",AutoSize=true};
    readonly Label detail=new();
    /// <summary>
    /// The three main rows (header, tabs, footer) and the three licence-tab rows are filled in the
    /// order their controls are added.
    /// </summary>
    internal CentreForm(List<Product> products)
    {
        this.products=products;
        Text="Add-in Centre — Revit 2026"; Size=new(1180,760); MinimumSize=new(520,480);
        StartPosition=FormStartPosition.CenterScreen; Font=new("Segoe UI",10);
        AutoScaleMode=AutoScaleMode.Dpi; BackColor=Color.White;
        var pageLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new(22)};
        pageLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,70));
        pageLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        pageLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
        Controls.Add(pageLayout);
        pageLayout.Controls.Add(new Label{Text="Installed add-ins · Revit 2026\nLicences, agreements and guides in one place",
            Dock=DockStyle.Fill,Font=new("Segoe UI",15,FontStyle.Bold)});
        var tabs=new TabControl{Dock=DockStyle.Fill};
        var catalogue=new TabPage("Add-ins"){BackColor=Color.White};
        var cataloguePage=new CataloguePage(products,false);
        cataloguePage.ManageLicence+=p=>{Manage=p;Close();};
        catalogue.Controls.Add(cataloguePage);
        tabs.TabPages.Add(catalogue);
        var updates=new TabPage("Updates"){BackColor=Color.White};
        var updatesPage=new CataloguePage(products,true);
        updatesPage.ManageLicence+=p=>{Manage=p;Close();};
        updates.Controls.Add(updatesPage);
        tabs.TabPages.Add(updates);
        // The catalogue loads when the window first appears. The updates page reloads each time
        // its tab is selected rather than at start-up.
        Shown+=async(_,_)=> await cataloguePage.RefreshCatalogue();
        tabs.SelectedIndexChanged+=async(_,_)=>{if(tabs.SelectedTab==updates)await updatesPage.RefreshCatalogue();};
        var licences=new TabPage("Licences"){BackColor=Color.White};
        tabs.TabPages.Add(licences);
        pageLayout.Controls.Add(tabs);
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new(8)};
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));      // grid
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,80));      // wrapped detail text
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,50));      // actions
        licences.Controls.Add(layout);
        grid.Dock=DockStyle.Fill; grid.ColumnHeadersHeight=42;
        grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        grid.ReadOnly=true; grid.AllowUserToAddRows=grid.AllowUserToDeleteRows=false;
        grid.MultiSelect=false; grid.RowHeadersVisible=false; grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; grid.BackgroundColor=Color.White;
        grid.EnableHeadersVisualStyles=false;
        grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(236,241,248);
        grid.ColumnHeadersDefaultCellStyle.Font=new(Font,FontStyle.Bold);
        grid.DefaultCellStyle.Padding=new(5,8,5,8);
        grid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;
        foreach(var c in new[]{"Add-in","Status","Time remaining","Access"})
            grid.Columns.Add(c,c);
        // Each row keeps its Product in Tag so the buttons can act on the selected row. The
        // placeholder text stays until a refresh completes.
        foreach(var p in products){int i=grid.Rows.Add(p.Name,"Not checked","—","Refresh to verify");grid.Rows[i].Tag=p;}
        layout.Controls.Add(grid);
        detail.Dock=DockStyle.Fill;
        detail.Text="Refresh checks existing licences and trials. It does not register a device or start a new trial.";
        layout.Controls.Add(detail);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill};
        actions.Controls.Add(refresh);
        var manage=new Button{Text="Manage licence",AutoSize=true};
        manage.Click+=(_,_)=>{if(grid.CurrentRow?.Tag is Product p){Manage=p;Close();}};
        actions.Controls.Add(manage);
        var subscription=new Button{Text="Website / product subscription",AutoSize=true};
        subscription.Click+=(_,_)=>{if(grid.CurrentRow?.Tag is Product p){Manage=p;ProductSubscription=true;Close();}};
        actions.Controls.Add(subscription);
        var close=new Button{Text="Close",AutoSize=true};close.Click+=(_,_)=>Close();actions.Controls.Add(close);
        layout.Controls.Add(actions);
        // Shows the detail text that RefreshAsync stored in the status cell's Tag. Before any
        // refresh the Tag is null, so the current text stays.
        grid.SelectionChanged+=(_,_)=>{if(grid.CurrentRow is not null)detail.Text=grid.CurrentRow.Cells[1].Tag as string??detail.Text;};
        refresh.Click+=async(_,_)=>await RefreshAsync();
        var security=new TabPage("Security & Verification"){BackColor=Color.FromArgb(22,24,25)};
        security.Controls.Add(new SecurityVerificationPage());
        tabs.TabPages.Add(security);
        AddDocuments(tabs,"Licence Agreements",p=>p.Agreement);
        AddDocuments(tabs,"User Guides",p=>p.Guide);
        var help=new TabPage("Help & Diagnostics"){BackColor=Color.White};
        var diag=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,
            Text="Revit 2026 · Add-in Centre\r\nUpdates are verified against a signed catalogue and SHA-256.\r\n"+
                "External PAT libraries can update during the session. Program updates are queued until Revit closes.\r\n"+
                "Licences and the update history remain separate from installer packages."};
        help.Controls.Add(diag);
        tabs.TabPages.Add(help);
        var footer=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
        var logo=new PictureBox{Width=36,Height=36,SizeMode=PictureBoxSizeMode.Zoom};
        // First throws if no embedded resource name ends with the logo file name. The image is
        // copied into a new Bitmap because a GDI+ image read from a stream needs that stream, and
        // this stream is disposed here.
        using(var stream=typeof(CentreForm).Assembly.GetManifestResourceStream(
            typeof(CentreForm).Assembly.GetManifestResourceNames().First(n=>n.EndsWith("centre_256.png")))!)
        using(var image=Image.FromStream(stream)) logo.Image=new Bitmap(image);
        // Frees the copied bitmap when the picture box is disposed.
        logo.Disposed+=(_,_)=>logo.Image?.Dispose();
        footer.Controls.Add(logo);
        var link=new LinkLabel{Text="www.tornera.example",AutoSize=true,Margin=new(10,12,0,0)};
        link.LinkClicked+=(_,_)=>Process.Start(new ProcessStartInfo("https://www.tornera.example"){UseShellExecute=true});
        footer.Controls.Add(link);
        var footerClose=new Button{Text="Close",AutoSize=true,Margin=new(28,5,0,0)};footerClose.Click+=(_,_)=>Close();
        footer.Controls.Add(footerClose);
        pageLayout.Controls.Add(footer);
        using(var iconStream=typeof(CentreForm).Assembly.GetManifestResourceStream("TORNERA.CentreIcon")!) Icon=new Icon(iconStream);
        FormClosing+=(_,_)=>closing=true;
        // Licence checks start on first show, after the catalogue handler has been attached.
        Shown+=async(_,_)=>await RefreshAsync();
    }
    /// <summary>
    /// Runs every product's licence check on the thread pool at once, then writes each result to
    /// the row at the same index. Task.WhenAll keeps results in input order.
    /// </summary>
    async Task RefreshAsync()
    {
        // Disabling Refresh stops a second run from overlapping this one.
        refresh.Enabled=false;detail.Text="Checking licences…";
        try
        {
            var results=await Task.WhenAll(products.Select(p=>Task.Run(()=>LicenceStatus.Check(p))));
            // The form may have closed during the await. Touching disposed controls would throw.
            if(closing || IsDisposed)return;
            for(int i=0;i<results.Length;i++)
            {
                var r=results[i];
                grid.Rows[i].Cells[1].Value=r.Status;grid.Rows[i].Cells[1].Tag=r.Detail;
                grid.Rows[i].Cells[2].Value=r.Remaining;grid.Rows[i].Cells[3].Value=r.Access;
            }
            // Falls back to the no-add-ins message when no row is selected or the selected row has
            // no detail.
            detail.Text=grid.CurrentRow?.Cells[1].Tag as string??"No installed TORNERA add-ins found.";
        }
        finally{if(!closing && !IsDisposed)refresh.Enabled=true;}
    }
    /// <summary>
    /// Adds a tab listing all products. The path selector picks which document to open for the
    /// chosen product.
    /// </summary>
    void AddDocuments(TabControl tabs,string title,Func<Product,string?>path)
    {
        var page=new TabPage(title){BackColor=Color.White};tabs.TabPages.Add(page);
        var list=new ListBox{Dock=DockStyle.Fill,DisplayMember=nameof(Product.Name)};
        foreach(var p in products)list.Items.Add(p);
        // Preselecting the first item lets the button work without a click first. An empty list
        // leaves nothing selected, and the button then does nothing.
        if(list.Items.Count>0)list.SelectedIndex=0;
        var open=new Button{Text="Open selected "+(title=="User Guides"?"guide":"agreement"),Dock=DockStyle.Bottom,Height=42};
        open.Click+=(_,_)=>
        {
            if(list.SelectedItem is not Product p)return;
            var file=path(p);
            // A null path or a missing file shows a message instead of starting a process.
            if(file is null||!File.Exists(file)){MessageBox.Show(this,"This installed version has no recognised document. Repair or update that product.","TORNERA Centre");return;}
            // Shell execute opens the file with its associated application. Any launch error is
            // shown rather than thrown.
            try{Process.Start(new ProcessStartInfo(file){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,ex.Message,"TORNERA Centre");}
        };
        page.Controls.Add(list);page.Controls.Add(open);
    }
}
