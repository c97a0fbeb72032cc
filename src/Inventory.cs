/*
 * Holds the result of a scan: per-package counts of current, missing, changed and unreadable
 * files, plus totals across packages. The status text, and whether a paid package's access is
 * known and allowed, are all derived from these counts and the Activated flag.
 */
using System.Collections.Generic;

namespace BrateNex {
    public class Inventory {
        public List<PackageState> Packages=new List<PackageState>();
        public int FilesMatched,FilesMissing,FilesChanged,FilesUnreadable;
        public bool AllCurrent{get{return Packages.TrueForAll(delegate(PackageState p){return p.Current;});}}
        public string ReleaseStatus(int number) {
            // A release needs an update if any of its packages is not current. A release number
            // with no packages reads as Current.
            foreach(PackageState p in Packages)if(p.Package.release==number&&!p.Current)return "Update / repair available";
            return "Current";
        }
    }

    public class PackageState {
        public ScriptPackage Package;public int Matched,Missing,Changed,Unreadable;
        // Set by PaidAccess.Apply; null until the activation server has answered.
        public bool? Activated;
        public bool Current{get{return Missing==0&&Changed==0&&Unreadable==0;}}
        public string Status{get{return Current?"Current":"Update / repair available";}}
        /// <summary>
        /// A free package always counts as known and allowed. A paid one waits for Activated, and
        /// only true allows it.
        /// </summary>
        public bool AccessKnown{get{return !Package.paid||Activated!=null;}}
        public bool AccessAllowed{get{return !Package.paid||Activated==true;}}
        public string AccessStatus{get{return !Package.paid?"Free":Activated==null?"Unknown":Activated==true?"Activated":"Not activated";}}
    }
}
