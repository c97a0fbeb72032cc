using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BrateNex {
    public static class Lic {
        // The Computer ID the user quotes for activation: the same on every run on this machine.
        public static string PcId(){return CatalogCheck.Hash(new MemoryStream(Encoding.UTF8.GetBytes(Environment.MachineName))).Substring(0,16).ToUpperInvariant();}
    }

    // The paid scripts that the activation server allows this Computer ID for a release.
    public class ScriptAccessReply {public string[] scripts;}

    public static class PaidAccess {
        public static ScriptAccessReply Read(string root,string version) {
            string answer;
            using(var web=new WebClient())answer=web.DownloadString(OnlineUpdates.Setting("ActivationServer")+"activation?pc="+Lic.PcId()+"&version="+Uri.EscapeDataString(version));
            var reply=new JavaScriptSerializer().Deserialize<ScriptAccessReply>(answer);
            if(reply==null||reply.scripts==null)throw new InvalidDataException("The activation server sent no script list.");
            return reply;
        }

        // Free packages are always allowed; a paid one only when the reply names it.
        public static void Apply(Inventory inventory,ScriptAccessReply reply) {
            foreach(PackageState ps in inventory.Packages)ps.Activated=Array.IndexOf(reply.scripts,ps.Package.name)>=0;
        }
    }

    public static class UpdateLicence {
        // The licence server answers "licensed <Computer ID>" only for a Computer ID that holds an update licence.
        public static void Read(string root) {
            string id=Lic.PcId(),answer;
            try{using(var web=new WebClient())answer=web.DownloadString(OnlineUpdates.Setting("ActivationServer")+"licence?pc="+id);}
            catch(Exception ex){throw new UnauthorizedAccessException("The update licence of Computer ID "+id+" could not be confirmed. "+ex.Message);}
            if(answer.Trim()!="licensed "+id)throw new UnauthorizedAccessException("Computer ID "+id+" has no update licence (licence server: "+answer.Trim()+").");
        }
    }
}
