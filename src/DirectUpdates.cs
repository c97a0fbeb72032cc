/*
 * Installs a script package in three steps that must run in order. Fetch streams the archive to a
 * uniquely named temp file and checks its length and hash. Stage unpacks it into a folder, checks
 * every file and records each in the shared expected map by relative path. Commit copies from the
 * staged folder into root, writing only files whose installed hash differs and backing up each old
 * copy first. Because expected is keyed by path, several packages can be staged into one map
 * before a single Commit, and a later package's entry for the same path replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace BrateNex {
    public static class DirectUpdates {
        // Downloads a package archive into temp; its size and SHA-256 must be the catalog's.
        public static string Fetch(string root,PackageDownload download,string temp,Action<int> progress,Func<bool> cancelled) {
            string archive=Path.Combine(temp,Guid.NewGuid().ToString("N")+".zip");
            using(WebResponse response=WebRequest.Create(download.url).GetResponse())
            using(Stream input=response.GetResponseStream())using(FileStream output=File.Create(archive)){
                var buffer=new byte[65536];long done=0;int read;
                while((read=input.Read(buffer,0,buffer.Length))>0){
                    if(cancelled())throw new OperationCanceledException();
                    output.Write(buffer,0,read);done+=read;
                    // Math.Max avoids dividing by zero when bytes is 0. Math.Min keeps the percent
                    // at 100 if more data arrives than the catalog lists: 150000 of 100000 bytes
                    // would otherwise report 150.
                    progress((int)Math.Min(100,done*100/Math.Max(1,download.bytes)));
                }
            }
            // This runs after the using blocks close the file, so the length and hash cover the
            // complete, flushed archive.
            if(new FileInfo(archive).Length!=download.bytes||!CatalogCheck.Same(CatalogCheck.HashFile(archive),download.sha256))
                throw new InvalidDataException("The download "+download.url+" does not match the catalog.");
            return archive;
        }

        // Unpacks the archive into staged and checks that it holds each of the package's files.
        public static void Stage(string root,ScriptPackage package,string archive,string staged,Dictionary<string,ScriptFile> expected) {
            // ExtractToDirectory throws IOException if a file it would write already exists, so
            // the staged folder must not already hold any of the archive's paths.
            ZipFile.ExtractToDirectory(archive,staged);
            foreach(ScriptFile file in package.files){
                string path=Path.Combine(staged,file.path);
                if(!File.Exists(path)||!CatalogCheck.Same(CatalogCheck.HashFile(path),file.sha256))
                    throw new InvalidDataException(package.name+": "+file.path+" in the download does not match the catalog.");
                expected[file.path]=file;
            }
        }

        // Current files are kept; a different one is copied to the backup folder before it is replaced.
        public static string Commit(string root,string staged,Dictionary<string,ScriptFile> expected,Action<int,string> progress) {
            // The timestamp goes down to milliseconds. The folder is only created when a file is
            // actually backed up, so the returned path may not exist.
            string backup=Path.Combine(root,"G Tool Script Backups",DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff"));int done=0;
            foreach(KeyValuePair<string,ScriptFile> item in expected){
                string target=Path.Combine(root,item.Key);bool exists=File.Exists(target);
                if(!exists||!CatalogCheck.Same(CatalogCheck.HashFile(target),item.Value.sha256)){
                    // Only a file that exists and differs is backed up. A missing target is simply
                    // created along with its directories.
                    if(exists){string copy=Path.Combine(backup,item.Key);Directory.CreateDirectory(Path.GetDirectoryName(copy));File.Copy(target,copy);}
                    Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(Path.Combine(staged,item.Key),target,true);
                }
                progress(++done*100/expected.Count,item.Key);
            }
            return backup;
        }
    }
}
