/*
 * Runs a Windows Forms dialog that reads and verifies a release feed and its script catalog, scans
 * the installed folder to see which packages match, and lets the user download and install the
 * packages they tick. Control starts in the Shown handler, which calls CheckUpdates. Its results
 * go to ShowCatalog, which fills the checkbox tree. DownloadClick then collects the ticked
 * packages, confirms activation, fetches and stages each archive into a temporary folder, commits
 * them and rescans. The release, catalog and inventory fields carry the last good check between
 * these steps, and the downloading and cancelled flags coordinate the buttons, form closing and
 * worker-thread callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrateNex {
    public class UpdateForm:Form {
        readonly string root;readonly string state;readonly bool preview;
        Label title,detail,status;Button update,later,skip;ProgressBar bar;
        TreeView packages;TextBox contents;
        /// <summary>
        /// These hold the last successful check and are null before one. ShowCheckFailure nulls
        /// them again, and the skip and update handlers test them to decide what to do.
        /// </summary>
        Release release;ScriptCatalog catalog;Inventory inventory;
        /// <summary>
        /// While downloading is set, closing is refused and the later button becomes a cancel
        /// button. Cancelled is volatile because fetch and scan callbacks poll it from worker
        /// threads.
        /// </summary>
        bool downloading;volatile bool cancelled;
        /// <summary>
        /// These are the last scan report that was forwarded, used by ScanProgress to drop repeats.
        /// Starting at -1 lets the first report through.
        /// </summary>
        int previousProgress=-1;string previousPackage="";

        /// <summary>
        /// The constructor lays out the fixed controls and wires every handler. With previewOnly
        /// set, no check runs on Shown, so the caller fills the form through the public ShowCatalog
        /// or ShowCheckFailure.
        /// </summary>
        public UpdateForm(string directory,bool previewOnly=false){
            root=directory;preview=previewOnly;
            string key;
            using(SHA256 sha=SHA256.Create())
            key=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant()))).Replace("-","").Substring(0,16);
            state=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrateNex","Updates",key,"skipped-version.txt");
            Text="G Tool - Script release updates | Updater v";
            var ver=Assembly.GetExecutingAssembly().GetName().Version;
            Text+=ver.Major+"."+ver.Minor+"."+ver.Build;
            ClientSize=new Size(840,570);StartPosition=FormStartPosition.CenterScreen;
            FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;Font=new Font("Segoe UI",10F);BackColor=Color.FromArgb(246,248,250);
            title=new Label{Text="Checking for updates...",Bounds=new Rectangle(22,18,790,37),
                Font=new Font("Segoe UI",18F,FontStyle.Bold),ForeColor=Color.FromArgb(0,114,118)};Controls.Add(title);
            detail=new Label{Text="Checking the signed release and actual files in your iProg folder.",Bounds=new Rectangle(24,66,790,67)};Controls.Add(detail);
            packages=new TreeView{Bounds=new Rectangle(24,143,382,300),HideSelection=false,FullRowSelect=true,CheckBoxes=true};Controls.Add(packages);
            contents=new TextBox{Bounds=new Rectangle(420,143,396,300),ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White,Text="Release contents and installed status will appear here."};Controls.Add(contents);
            packages.AfterSelect+=delegate(object s,TreeViewEventArgs e){ShowContents(e.Node.Tag);};
            packages.AfterCheck+=delegate(object s,TreeViewEventArgs e){
                // Checks set by code, including the child updates below and the initial Checked
                // values from ShowCatalog, arrive with Action Unknown. Returning here stops the
                // cascade from re-entering itself.
                if(e.Action==TreeViewAction.Unknown)return;
                // Ticking a parent ticks only children that are not current, regardless of access.
                // Unticking it clears all children, and a child without a PackageState tag is
                // always cleared.
                if(e.Node.Nodes.Count>0)foreach(TreeNode child in e.Node.Nodes){var ps=child.Tag as PackageState;child.Checked=ps!=null&&!ps.Current&&e.Node.Checked;}
            };
            status=new Label{Bounds=new Rectangle(24,454,790,27),Text="iProg remains available if the update server cannot be reached."};Controls.Add(status);
            bar=new ProgressBar{Bounds=new Rectangle(24,488,790,18)};Controls.Add(bar);
            update=new Button{Text="Install selected updates",Bounds=new Rectangle(24,523,240,34),Enabled=false};
            later=new Button{Text="Remind Me Later",Bounds=new Rectangle(284,523,240,34)};
            skip=new Button{Text="Skip This Version",Bounds=new Rectangle(544,523,270,34),Enabled=false};
            Controls.Add(update);Controls.Add(later);Controls.Add(skip);
            // During a download this only requests cancellation, which the fetch callback polls;
            // otherwise the dialog closes with OK.
            later.Click+=delegate(object s,EventArgs e){if(downloading){cancelled=true;later.Enabled=false;status.Text="Cancelling download...";}else{DialogResult=DialogResult.OK;Close();}};
            // ShowCatalog relabels this button "Refresh activation". It rereads activation for the
            // checked release on a worker thread and redraws the tree with the new access states.
            skip.Click+=async delegate(object s,EventArgs e){
                // A null inventory means no check has succeeded yet, so there is nothing to
                // refresh.
                if(inventory==null)return;
                skip.Enabled=false;
                try{
                    ScriptAccessReply ack=await Task.Run(delegate{return PaidAccess.Read(root,release.version);});
                    PaidAccess.Apply(inventory,ack);ShowCatalog(release,catalog,inventory);
                }catch(Exception ex){
                    MessageBox.Show(this,"Could not refresh activation. "+ex.Message,"Script activation");
                }finally{skip.Enabled=true;}
            };
            update.Click+=async delegate(object s,EventArgs e){
                // After a failed check, catalog is null and the button reads "Retry check", so the
                // same button reruns the check instead of installing.
                if(catalog==null)await CheckUpdates();else DownloadClick(s,e);
            };
            // Every close attempt sets cancelled so a running scan or fetch stops. Closing is
            // refused while downloading, so the form stays open until DownloadClick's finally
            // block clears the flag.
            FormClosing+=delegate(object s,FormClosingEventArgs e){cancelled=true;if(downloading)e.Cancel=true;};
            Shown+=async delegate{if(!preview)await CheckUpdates();};
        }

        /// <summary>
        /// Feed verification, catalog verification and the folder scan run one after another on
        /// worker threads, each using the previous result. The IsDisposed checks after each await
        /// stop the work if the form closed meanwhile. An exception from any of these steps ends in
        /// ShowCheckFailure.
        /// </summary>
        async Task CheckUpdates() {
            title.Text="Checking for updates...";detail.Text="Checking the signed release and installed scripts.";
            update.Enabled=false;skip.Enabled=false;bar.Value=0;later.Text="Open iProg";
            try {
                Release found=await Task.Run(delegate{return OnlineUpdates.Verify(OnlineUpdates.ReadFeed());});
                if(IsDisposed)return;
                ScriptCatalog verified=await Task.Run(delegate{
                    return CatalogCheck.Verify(OnlineUpdates.ReadCatalog(found),found);
                });
                if(IsDisposed)return;
                Inventory scan=await Task.Run(delegate{
                    return CatalogCheck.Scan(root,verified,ScanProgress,delegate{return cancelled;});
                });
                if(IsDisposed)return;
                string activationError=null;
                // An activation failure is not fatal: the catalog is still shown, and the message
                // is appended to the contents box afterwards.
                try{
                    ScriptAccessReply ack=await Task.Run(delegate{return PaidAccess.Read(root,found.version);});
                    PaidAccess.Apply(scan,ack);
                }catch(Exception ex){
                    activationError=ex.Message;
                }
                // The version is written into the root folder only when every package matches.
                if(scan.AllCurrent)RecordCurrent(found.version);
                update.Text="Install selected updates";
                ShowCatalog(found,verified,scan);
                if(activationError!=null){
                    status.Text="Activation check failed. Use Refresh activation.";
                    contents.AppendText("\r\n\r\nActivation check: "+activationError);
                }
            }catch(Exception ex){
                if(!IsDisposed)ShowCheckFailure(ex);
            }
        }

        public void ShowCheckFailure(Exception ex) {
            // Clearing these makes the update button retry the check and the skip handler do
            // nothing.
            catalog=null;release=null;inventory=null;
            packages.Nodes.Clear();
            title.Text="Could not check for updates";
            detail.Text="Updater v3.0.1 stays open so you can retry or choose Open iProg.";
            status.Text="Check failed. No scripts were changed.";
            contents.Text=ex+"\r\n\r\nOn Windows 7, check TLS 1.2 support, Windows certificate updates, .NET Framework and the computer date/time. Certificate verification remains enabled.";
            update.Text="Retry check";update.Enabled=true;update.Visible=true;skip.Enabled=false;
            later.Text="Open iProg";bar.Value=0;
            // The error log is written on a best-effort basis, and a write failure is swallowed so
            // the failure screen stays as shown.
            try{
                string crashDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrateNex","Updates");
                Directory.CreateDirectory(crashDir);
                File.WriteAllText(Path.Combine(crashDir,"last-check-error.log"),
                    DateTime.UtcNow.ToString("o")+"\r\n"+ex.ToString());
            }catch{}
        }

        /// <summary>
        /// ScanProgress is called from the scan worker thread. Repeated reports are dropped so the
        /// UI queue is not flooded with BeginInvoke calls, and the InvalidOperationException that
        /// BeginInvoke raises when the window handle is gone is ignored.
        /// </summary>
        void ScanProgress(int value,string package) {
            if(value==previousProgress&&package==previousPackage)return;
            previousProgress=value;previousPackage=package;
            if(IsDisposed)return;
            try{BeginInvoke(new Action(delegate {
                if(!IsDisposed){bar.Value=value;status.Text="Checking installed files: "+value+"% - "+package;}
            }));}catch(InvalidOperationException){}
        }

        /// <summary>
        /// The write is best effort, and a failure leaves the check result unchanged.
        /// </summary>
        void RecordCurrent(string version) {
            try{File.WriteAllText(Path.Combine(root,"bratenex-scripts.version"),version);}catch{}
        }

        /// <summary>
        /// The header uses the highest-numbered release note, and the tree lists notes in
        /// descending number order. For notes numbered 3, 7 and 5, the header shows Release 7 and
        /// the tree order is 7, 5, 3.
        /// </summary>
        public void ShowCatalog(Release r,ScriptCatalog c,Inventory scan) {
            release=r;catalog=c;inventory=scan;
            title.Text=scan.AllCurrent?"You are up to date":"Script release updates available";
            int current=scan.Packages.FindAll(delegate(PackageState p){return p.Current;}).Count;
            ReleaseNote latest=null;
            foreach(var note in c.releases)if(latest==null||note.number>latest.number)latest=note;
            detail.Text=(latest==null?"Latest build: "+r.version:"Latest: Release "+latest.number+" - "+latest.title+"    ("+latest.date+")")+"\n"+"Installed: "+current+" / "+scan.Packages.Count+" packages current - detected from file contents.\n"+"Scripts: "+r.version+" | Updater 3.0.1 | Paid scripts require separate Computer ID activation.";
            packages.BeginUpdate();packages.Nodes.Clear();
            var sortedReleases=new List<ReleaseNote>(c.releases);
            sortedReleases.Sort(delegate(ReleaseNote a,ReleaseNote b){return b.number.CompareTo(a.number);});
            foreach(ReleaseNote note in sortedReleases) {
                var releaseStatus=scan.ReleaseStatus(note.number);
                // The status "Update / repair available" is shortened to "Needs update" in the
                // label. A release node starts ticked unless its status is exactly "Current".
                var item=new TreeNode("Release "+note.number+" - "+note.title+" ["+(releaseStatus=="Update / repair available"?"Needs update":releaseStatus)+"]")
                {Tag=note,Checked=releaseStatus!="Current",ForeColor=releaseStatus=="Current"?Color.SeaGreen:Color.DarkOrange};
                // Only packages whose release field equals this note's number are placed under it.
                foreach(PackageState ps in scan.Packages)
                    if(ps.Package.release==note.number)
                        item.Nodes.Add(new TreeNode(ps.Package.name+" - "+ps.Status+" ["+ps.AccessStatus+"]")
                        {Tag=ps,Checked=!ps.Current&&ps.AccessKnown&&ps.AccessAllowed,
                        ForeColor=!ps.AccessAllowed?Color.DimGray:ps.Current?Color.SeaGreen:Color.DarkOrange});
                packages.Nodes.Add(item);
            }
            // Packages with release 0 go under this untagged node, which is added only if it has
            // children.
            var other=new TreeNode("Other script packages"){Checked=true};
            foreach(PackageState ps in scan.Packages)
                if(ps.Package.release==0)other.Nodes.Add(new TreeNode(ps.Package.name+" - "+ps.Status+" ["+ps.AccessStatus+"]")
                {Tag=ps,Checked=!ps.Current&&ps.AccessKnown&&ps.AccessAllowed,
                 ForeColor=!ps.AccessAllowed?Color.DimGray:ps.Current?Color.SeaGreen:Color.DarkOrange});
            if(other.Nodes.Count>0)packages.Nodes.Add(other);
            packages.EndUpdate();
            if(packages.Nodes.Count>0){packages.SelectedNode=packages.Nodes[0];packages.Nodes[0].Expand();}
            status.Text=scan.FilesMatched+" files current; "+scan.FilesMissing+" missing; "+scan.FilesChanged+" different; "+scan.FilesUnreadable+" unreadable.";
            // Install is enabled only when some package is not current.
            bar.Value=100;update.Enabled=!scan.AllCurrent;skip.Enabled=true;
            skip.Text="Refresh activation";update.Visible=true;skip.Visible=true;later.Text=scan.AllCurrent?"Open iProg":"Remind Me Later";
            if(scan.AllCurrent)status.Text="Latest updates installed. All "+scan.FilesMatched+" files match the current release.";
        }

        /// <summary>
        /// The node's Tag selects the view: a release note, a package state, or nothing for the
        /// untagged "Other" node. It relies on inventory, which ShowCatalog sets before filling the
        /// tree.
        /// </summary>
        void ShowContents(object item) {
            var note=item as ReleaseNote;
            if(note!=null){
                var sb=new StringBuilder();
                sb.AppendLine("RELEASE "+note.number+" - "+note.title).AppendLine("Date: "+note.date).AppendLine("Installed status: "+inventory.ReleaseStatus(note.number)).AppendLine().AppendLine(note.summary).AppendLine();
                foreach(string line in(note.items??new string[0]))sb.AppendLine("- "+line);sb.AppendLine().AppendLine("Installed package checks:");
                foreach(PackageState ps in inventory.Packages)if(ps.Package.release==note.number)sb.AppendLine(ps.Package.name+": "+ps.Status);
                contents.Text=sb.ToString();
            }else{
                var ps=item as PackageState;
                if(ps!=null)contents.Text=ps.Package.name+"\r\n"+ps.Package.chip+"\r\n\r\n"+
                    "Status: "+ps.Status+"\r\nAccess: "+ps.AccessStatus+(!ps.AccessAllowed?"\r\n"+"Please activate this script. Contact +10005550100":"")+"\r\n"+
                    "Current files: "+ps.Matched+"\r\nMissing files: "+ps.Missing+"\r\nDifferent files: "+ps.Changed+"\r\nUnreadable files: "+ps.Unreadable+
                    "\r\n\r\nSelect the package checkbox to update it directly. Current files are kept; replaced files are backed up.";
            }
        }
        /// <summary>
        /// Only second-level nodes are read. Current packages are filtered again because a user can
        /// tick one by hand.
        /// </summary>
        List<ScriptPackage> Selected() {
            var result=new List<ScriptPackage>();
            foreach(TreeNode parent in packages.Nodes)foreach(TreeNode child in parent.Nodes){
                var ps=child.Tag as PackageState;
                if(child.Checked&&ps!=null&&!ps.Current)result.Add(ps.Package);
            }
            return result;
        }
        /// <summary>
        /// The order matters. Activation is confirmed before anything is downloaded, and the first
        /// selected package without known, allowed access stops the run and redraws the tree.
        /// Download entries are then checked, each package is fetched and staged, everything is
        /// committed, and the folder is rescanned.
        /// </summary>
        async void DownloadClick(object sender,EventArgs args) {
            List<ScriptPackage> selected=Selected();
            if(selected.Count==0){MessageBox.Show(this,"Select the missing or changed packages you want to update.","G Tool updates");return;}
            try{
                ScriptAccessReply ack=await Task.Run(delegate{return PaidAccess.Read(root,release.version);});
                PaidAccess.Apply(inventory,ack);
                foreach(ScriptPackage pkg in selected){
                    PackageState ps=inventory.Packages.Find(delegate(PackageState x){return x.Package==pkg;});
                    if(ps==null||!ps.AccessKnown||!ps.AccessAllowed){
                        MessageBox.Show(this,pkg.name+"\n\n"+"Please activate this script. Contact +10005550100"+"\nComputer ID: "+Lic.PcId(),"Script activation required");
                        ShowCatalog(release,catalog,inventory);
                        return;
                    }
                }
                UpdateLicence.Read(root);
            }catch(Exception ex){MessageBox.Show(this,ex.Message,"Activation required");return;}
            // Every selected package is checked for a download entry before any fetch starts, so a
            // missing one aborts with nothing downloaded.
            foreach(ScriptPackage pkg in selected)if(pkg.download==null){MessageBox.Show(this,"This package has no direct download yet. Please check again later.");return;}
            downloading=true;cancelled=false;update.Enabled=false;skip.Enabled=false;packages.Enabled=false;later.Text="Cancel download";
            // Each run gets its own temporary folder, which the finally block deletes.
            string temp=Path.Combine(Path.GetTempPath(),"BrateNex-Direct-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
            try{
                title.Text="Downloading selected packages";bar.Value=0;
                // The expected dictionary is filled across all Stage calls and then handed to
                // Commit. Its keys compare case-insensitively.
                Dictionary<string,ScriptFile> expected=new Dictionary<string,ScriptFile>(StringComparer.OrdinalIgnoreCase);
                string staged=Path.Combine(temp,"staged");Directory.CreateDirectory(staged);
                // The total is the sum of the package byte sizes and is used to scale the overall
                // progress bar.
                int verified=0;long total=0;foreach(ScriptPackage pkg in selected)total+=pkg.download.bytes;long before=0;
                foreach(ScriptPackage pkg in selected){
                    // Start is copied per iteration so the progress closure keeps this package's
                    // offset after before advances.
                    long start=before;
                    string archive=await Task.Run(delegate{
                        return DirectUpdates.Fetch(root,pkg.download,temp,delegate(int value){
                            // For packages of 300 and 100 bytes, with the second at 50%, the bar
                            // is (300+100*50/100)*100/400 = 87 in integer arithmetic.
                            BeginInvoke(new Action(delegate {bar.Value=(int)((start+pkg.download.bytes*value/100)*100/total);status.Text="Downloading "+pkg.name+": "+value+"%";}));
                        },delegate{return cancelled;});
                    });
                    await Task.Run(delegate{DirectUpdates.Stage(root,pkg,archive,staged,expected);});
                    before+=pkg.download.bytes;verified++;status.Text="Verified "+verified+" / "+selected.Count+" packages";
                }
                // Cancelled is checked again here, so a cancel that arrives after the last fetch
                // still stops before Commit.
                if(cancelled)throw new OperationCanceledException();
                UpdateLicence.Read(root);
                // From here on the later button is disabled, so the commit cannot be cancelled.
                later.Enabled=false;
                title.Text="Installing verified scripts";
                await Task.Run(delegate {return DirectUpdates.Commit(root,staged,expected,delegate(int value,string file){
                    BeginInvoke(new Action(delegate {bar.Value=value;status.Text="Installing: "+file;}));
                });});
                title.Text="Checking installed updates...";
                previousProgress=-1;
                // The rescan ignores cancelled, which a close attempt may have set, so the final
                // check always runs to completion.
                var refreshed=await Task.Run(delegate{
                    return CatalogCheck.Scan(root,catalog,ScanProgress,delegate{return false;});
                });
                // Any selected package that is still not current turns the whole run into a
                // reported failure.
                foreach(PackageState ps in refreshed.Packages)if(selected.Contains(ps.Package)&&!ps.Current)throw new IOException("Some selected files did not pass the final check.");
                if(refreshed.AllCurrent)RecordCurrent(release.version);
                // The files are installed by now, so an activation failure is only reported.
                string activationError=null;
                try{PaidAccess.Apply(refreshed,await Task.Run(delegate{return PaidAccess.Read(root,release.version);}));}catch(Exception ex){activationError=ex.Message;}
                ShowCatalog(release,catalog,refreshed);
                status.Text="Selected updates installed successfully. Replaced files backed up in G Tool Script Backups.";
                if(activationError!=null)contents.AppendText("\r\n\r\nActivation check failed. Use Refresh activation. "+activationError);
            }catch(OperationCanceledException){title.Text="Update cancelled";status.Text="No script changes were applied.";}
            catch(Exception ex){MessageBox.Show(this,"Update was not completed.\n\n"+ex.Message,"G Tool update",MessageBoxButtons.OK,MessageBoxIcon.Warning);status.Text="Update failed. Check the message before retrying.";}
            finally{downloading=false;cancelled=false;later.Enabled=true;later.Text="Open iProg";packages.Enabled=true;update.Enabled=inventory!=null&&!inventory.AllCurrent;skip.Enabled=true;try{Directory.Delete(temp,true);}catch{}}
        }
    }
}
