namespace BrateNex {
    // The signed part of the update feed: the release version and the catalog it vouches for.
    public class Release {public string version,catalog,sha256;}
    public class ScriptCatalog {public ReleaseNote[] releases;public ScriptPackage[] packages;}
    public class ReleaseNote {public int number;public string title,date,summary;public string[] items;}
    // release 0 is listed under "Other script packages"; download is null until a direct download exists.
    public class ScriptPackage {public string name,chip;public int release;public bool paid;public PackageDownload download;public ScriptFile[] files;}
    public class PackageDownload {public string url,sha256;public long bytes;}
    // path is relative to the iProg folder, with /.
    public class ScriptFile {public string path,sha256;}
}
