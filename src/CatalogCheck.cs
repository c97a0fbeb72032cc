/*
 * Hashes streams and files as 64-character lowercase hex SHA-256 and compares hashes ignoring
 * case. Verify parses a downloaded catalog only after its bytes match the hash in a signed
 * release. Scan then sorts every catalog file under root into one count per package and adds those
 * to the inventory totals.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BrateNex {
    public static class CatalogCheck {
        public static string Hash(Stream data){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}
        public static string HashFile(string path){using(var file=File.OpenRead(path))return Hash(file);}
        public static bool Same(string hash,string expected){return string.Equals(hash,expected,StringComparison.OrdinalIgnoreCase);}

        public static ScriptCatalog Verify(byte[] data,Release release) {
            // The hash covers the exact raw bytes, and the throw comes first, so a catalog that
            // differs from release.sha256 is never deserialized.
            if(!Same(Hash(new MemoryStream(data)),release.sha256))throw new InvalidDataException("The script catalog does not match the signed release "+release.version+".");
            return new JavaScriptSerializer().Deserialize<ScriptCatalog>(Encoding.UTF8.GetString(data));
        }

        // Each file is current (same SHA-256), missing, different, or unreadable (an I/O or access error).
        public static Inventory Scan(string root,ScriptCatalog catalog,Action<int,string> progress,Func<bool> cancelled) {
            var scan=new Inventory();int total=0,done=0;
            foreach(ScriptPackage pkg in catalog.packages)total+=pkg.files.Length;
            foreach(ScriptPackage pkg in catalog.packages){
                var ps=new PackageState{Package=pkg};scan.Packages.Add(ps);
                foreach(ScriptFile file in pkg.files){
                    if(cancelled())throw new OperationCanceledException();
                    string path=Path.Combine(root,file.path);
                    try{if(!File.Exists(path))ps.Missing++;else if(Same(HashFile(path),file.sha256))ps.Matched++;else ps.Changed++;}
                    catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException){ps.Unreadable++;}
                    // Integer percent of files done across all packages; with three files the
                    // calls report 33, 66 and 100. The loop runs only when some package has files,
                    // so total is never zero here.
                    progress(++done*100/total,pkg.name);
                }
                scan.FilesMatched+=ps.Matched;scan.FilesMissing+=ps.Missing;scan.FilesChanged+=ps.Changed;scan.FilesUnreadable+=ps.Unreadable;
            }
            return scan;
        }
    }
}
