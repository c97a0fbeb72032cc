/*
 * xUnit tests for the updater. Helpers make temp folders, write script files, hash text into
 * catalog entries, read private form fields by reflection, and pump the message loop until the
 * form's title label shows some text. The tests cover tamper checks on the feed and catalog, scan
 * counts and cancellation, and paid access. They also cover how the catalog tree is ordered and
 * ticked, and a full fetch, stage and commit install with a backup. The form tests install a
 * Windows Forms synchronization context so work the form posts back can run while Wait calls
 * Application.DoEvents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BrateNex;
using BrateNex.Stubs;
using Xunit;

public class UpdaterTests {
    /// <summary>
    /// Each call makes a new empty folder with a random name, so tests do not see each other's
    /// files.
    /// </summary>
    static string Folder(){string path=Path.Combine(Path.GetTempPath(),"updater-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(path);return path;}
    static void Write(string root,string path,string text){path=Path.Combine(root,path);Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,text);}
    /// <summary>
    /// File.WriteAllText writes UTF-8 without a byte order mark, so a file written by Write with
    /// the same text hashes to this entry and counts as current.
    /// </summary>
    static ScriptFile Script(string path,string text){return new ScriptFile{path=path,sha256=CatalogCheck.Hash(new MemoryStream(Encoding.UTF8.GetBytes(text)))};}
    static T Field<T>(UpdateForm form,string name){return (T)typeof(UpdateForm).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form);}
    static void Wait(UpdateForm form,string title) {
        // Polls every 20 ms and fails the test after 60 seconds. DoEvents lets queued UI callbacks
        // run so the label can change while this thread waits.
        for(DateTime until=DateTime.Now.AddSeconds(60);Field<Label>(form,"title").Text!=title;Thread.Sleep(20)){Assert.True(DateTime.Now<until,"Waiting for "+title);Application.DoEvents();}
    }

    [Fact]
    public void CheckFailsWithoutServerRetryShowsReleaseAndLaterCloses() {
        // Set before the form is created so callbacks the form posts run on this thread when Wait
        // pumps messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        string root=Folder();
        var form=new UpdateForm(root);form.Show();
        Assert.Equal("G Tool - Script release updates | Updater v3.0.1",form.Text);
        // No stub server is running yet, so the first check must fail and log the web error.
        Wait(form,"Could not check for updates");
        string log=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrateNex","Updates","last-check-error.log");
        Assert.Contains("WebException",File.ReadAllText(log));
        // Starting the stub server and then clicking the update button retries the check against
        // it.
        UpdateServer.Start("http://localhost:8517/");
        Field<Button>(form,"update").PerformClick();
        Wait(form,"Script release updates available");
        TreeNodeCollection nodes=Field<TreeView>(form,"packages").Nodes;
        // Release nodes come newest first, and packages not tied to a release are grouped in a
        // last node.
        Assert.Equal(new[]{"Release 2 - Dashboard scripts [Needs update]","Release 1 - Immobiliser scripts [Needs update]","Other script packages"},new[]{nodes[0].Text,nodes[1].Text,nodes[2].Text});
        Assert.Equal("Key writer - Update / repair available [Not activated]",nodes[0].Nodes[1].Text);
        // The first package is ticked, but the paid key writer that is not activated is left
        // unticked.
        Assert.True(nodes[0].Nodes[0].Checked);Assert.False(nodes[0].Nodes[1].Checked);
        // Reading the licence from a root that has none throws, and the message includes the value
        // of Lic.PcId().
        Assert.Contains(Lic.PcId(),Assert.Throws<UnauthorizedAccessException>(delegate{UpdateLicence.Read(root);}).Message);
        Field<Button>(form,"later").PerformClick();
        Assert.Equal(DialogResult.OK,form.DialogResult);Assert.True(form.IsDisposed);
        string release=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"release");
        // Copies every .scr file from the test release folder into root, keeping its path from the
        // Scripts folder down, so the next form finds every file current.
        foreach(string file in Directory.GetFiles(release,"*.scr",SearchOption.AllDirectories))Write(root,file.Substring(file.IndexOf("Scripts")),File.ReadAllText(file));
        form=new UpdateForm(root);form.Show();
        Wait(form,"You are up to date");
        // An up-to-date check records the release version in a version file in root.
        Assert.Equal("2026.12.1",File.ReadAllText(Path.Combine(root,"bratenex-scripts.version")));
        form.Close();
    }

    [Fact]
    public void FeedSignatureAndCatalogHashAreChecked() {
        Dictionary<string,byte[]> served=UpdateServer.Build(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"release"),"http://localhost:1/");
        Release release=OnlineUpdates.Verify(served["/feed.json"]);
        Assert.Equal("2026.12.1",release.version);
        Assert.Equal(4,CatalogCheck.Verify(served["/catalog.json"],release).packages.Length);
        // Flipping the low bit of the first '2' byte turns it into '3', which changes a character
        // without breaking the JSON, so the signature no longer matches.
        byte[] feed=served["/feed.json"];feed[Array.IndexOf(feed,(byte)'2')]^=1;
        Assert.Throws<CryptographicException>(delegate{OnlineUpdates.Verify(feed);});
        // Changing one catalog byte changes its SHA-256, so Verify throws before parsing. The
        // release parsed earlier is still the valid one.
        served["/catalog.json"][2]^=1;
        Assert.Throws<InvalidDataException>(delegate{CatalogCheck.Verify(served["/catalog.json"],release);});
    }

    /// <summary>
    /// Reader in release 1 has three free files, and Writer in release 2 is paid with one file.
    /// </summary>
    static ScriptCatalog Catalog() {
        return new ScriptCatalog{releases=new[]{new ReleaseNote{number=1,title="One"},new ReleaseNote{number=2,title="Two"}},packages=new[]{
            new ScriptPackage{name="Reader",release=1,files=new[]{Script("a.scr","a"),Script("b.scr","b"),Script("c.scr","c")}},
            new ScriptPackage{name="Writer",release=2,paid=true,files=new[]{Script("d.scr","d")}}}};
    }

    [Fact]
    public void ScanCountsCurrentDifferentAndMissingFiles() {
        // a.scr is current, b.scr differs and c.scr is missing, so Reader has one of each.
        // Writer's d.scr matches.
        string root=Folder();Write(root,"a.scr","a");Write(root,"b.scr","changed");Write(root,"d.scr","d");
        int last=0;
        Inventory scan=CatalogCheck.Scan(root,Catalog(),delegate(int value,string package){last=value;},delegate{return false;});
        Assert.Equal(new[]{1,1,1,0},new[]{scan.Packages[0].Matched,scan.Packages[0].Changed,scan.Packages[0].Missing,scan.Packages[0].Unreadable});
        Assert.Equal(new[]{2,1,1,0},new[]{scan.FilesMatched,scan.FilesChanged,scan.FilesMissing,scan.FilesUnreadable});
        Assert.Equal("Update / repair available",scan.Packages[0].Status);Assert.Equal("Current",scan.Packages[1].Status);
        Assert.Equal("Update / repair available",scan.ReleaseStatus(1));Assert.Equal("Current",scan.ReleaseStatus(2));
        // The last progress report reaches 100 once all four files are counted.
        Assert.False(scan.AllCurrent);Assert.Equal(100,last);
        // Cancellation is checked before each file, so a callback that is always true throws
        // before anything is hashed.
        Assert.Throws<OperationCanceledException>(delegate{CatalogCheck.Scan(root,Catalog(),delegate{},delegate{return true;});});
    }

    [Fact]
    public void PaidPackageIsAllowedOnlyWhenTheReplyNamesIt() {
        // Scanning an empty folder leaves every file missing; only access is checked here.
        Inventory scan=CatalogCheck.Scan(Folder(),Catalog(),delegate{},delegate{return false;});
        // A reply listing no scripts leaves the paid Writer not allowed, while the free Reader is
        // allowed regardless.
        PaidAccess.Apply(scan,new ScriptAccessReply{scripts=new string[0]});
        Assert.True(scan.Packages[0].AccessAllowed);Assert.False(scan.Packages[1].AccessAllowed);Assert.Equal("Not activated",scan.Packages[1].AccessStatus);
        PaidAccess.Apply(scan,new ScriptAccessReply{scripts=new[]{"Writer"}});
        Assert.True(scan.Packages[1].AccessAllowed);
    }

    [Fact]
    public void CatalogListsNewestFirstAndTicksOnlyAllowedPackages() {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        string root=Folder();
        var form=new UpdateForm(root,true);TreeView tree=Field<TreeView>(form,"packages");
        ScriptCatalog catalog=Catalog();Inventory scan=CatalogCheck.Scan(root,catalog,delegate{},delegate{return false;});
        form.ShowCatalog(new Release{version="1"},catalog,scan);
        // Without release 0 packages there is no "Other script packages" node.
        Assert.Equal(2,tree.Nodes.Count);Assert.Equal("Writer - Update / repair available [Unknown]",tree.Nodes[0].Nodes[0].Text);
        Assert.False(tree.Nodes[0].Nodes[0].Checked);Assert.True(tree.Nodes[1].Nodes[0].Checked);
        PaidAccess.Apply(scan,new ScriptAccessReply{scripts=new[]{"Writer"}});
        // Showing the catalog again after Writer is named in a reply ticks it.
        form.ShowCatalog(new Release{version="1"},catalog,scan);
        Assert.True(tree.Nodes[0].Nodes[0].Checked);
        // A user unticking and ticking a release clears and ticks its packages that are not current.
        MethodInfo afterCheck=typeof(TreeView).GetMethod("OnAfterCheck",BindingFlags.NonPublic|BindingFlags.Instance);
        tree.Nodes[0].Checked=false;afterCheck.Invoke(tree,new object[]{new TreeViewEventArgs(tree.Nodes[0],TreeViewAction.ByMouse)});
        Assert.False(tree.Nodes[0].Nodes[0].Checked);
        tree.Nodes[0].Checked=true;afterCheck.Invoke(tree,new object[]{new TreeViewEventArgs(tree.Nodes[0],TreeViewAction.ByMouse)});
        Assert.True(tree.Nodes[0].Nodes[0].Checked);
    }

    [Fact]
    public void InstallReplacesDifferentFileKeepsCurrentOneAndBacksUp() {
        // root holds installed scripts, temp receives the download and the staged folder, and the
        // zip lives in a third folder.
        string root=Folder(),temp=Folder(),staged=Path.Combine(temp,"staged"),zip=Path.Combine(Folder(),"package.zip");
        Directory.CreateDirectory(staged);Write(root,"Scripts/a.scr","old");Write(root,"Scripts/b.scr","same");
        using(ZipArchive archive=ZipFile.Open(zip,ZipArchiveMode.Create))
            foreach(string name in new[]{"a","b"})using(var entry=new StreamWriter(archive.CreateEntry("Scripts/"+name+".scr").Open()))entry.Write(name=="a"?"new":"same");
        var package=new ScriptPackage{name="Reader",files=new[]{Script("Scripts/a.scr","new"),Script("Scripts/b.scr","same")},
            download=new PackageDownload{url=new Uri(zip).AbsoluteUri,sha256=Script("x","x").sha256,bytes=new FileInfo(zip).Length}};
        Assert.Throws<InvalidDataException>(delegate{DirectUpdates.Fetch(root,package.download,temp,delegate{},delegate{return false;});});
        package.download.sha256=CatalogCheck.HashFile(zip);
        // Cancellation is checked after each read, so a callback returning true throws once the
        // first block is written.
        Assert.Throws<OperationCanceledException>(delegate{DirectUpdates.Fetch(root,package.download,temp,delegate{},delegate{return true;});});
        // Case-insensitive keys make the same path in different case a single entry.
        var expected=new Dictionary<string,ScriptFile>(StringComparer.OrdinalIgnoreCase);
        DirectUpdates.Stage(root,package,DirectUpdates.Fetch(root,package.download,temp,delegate{},delegate{return false;}),staged,expected);
        // Commit overwrites a.scr, whose hash differs, after backing up its old text. It skips
        // b.scr, whose hash already matches.
        string backup=DirectUpdates.Commit(root,staged,expected,delegate{});
        Assert.Equal("new",File.ReadAllText(Path.Combine(root,"Scripts/a.scr")));
        Assert.Equal("old",File.ReadAllText(Path.Combine(backup,"Scripts/a.scr")));
        Assert.False(File.Exists(Path.Combine(backup,"Scripts/b.scr")));
        Assert.StartsWith(Path.Combine(root,"G Tool Script Backups"),backup);
        // A rescan against the same package now finds both files current.
        Assert.True(CatalogCheck.Scan(root,new ScriptCatalog{packages=new[]{package}},delegate{},delegate{return false;}).Packages[0].Current);
    }
}
