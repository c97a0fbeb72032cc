// Stand-in for the maker's update, activation and licence server, which can't be had. It builds a
// signed release from stubs/release/ (release.json and a folder of script files per package) and
// serves the feed, the catalog and the package zips on localhost, logging each request. Activation
// and update licence requests are always refused: no paid script is activated, no licence is held.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrateNex.Stubs {
    public static class UpdateServer {
        // Only this stand-in holds the private half of the updater's release key.
        const string PrivateKey="<RSAKeyValue><Modulus>nEoO/3749U0P8pjYdzPWzyycdUuToGt37oD6osbVneZEfRRqXNiZQEJt3pluhMKou+G/kxD4yzsS2z/Y4qAd+zOGQnEhLtwQtgPGCpWjiQhRrbWNorH/KAncP5q39XviOSxaD76D1ruG3twHb1iqu+hH7tEa/NEGMOewtPdcJfXF3rX+kjVc+uC6UQ+6sO6f5E9qvM5dqpwOqC8jxiCgml0j54MlVcEKDBx6rFQbGWb3E6A4LbqY9+ptEVOTJtLuyFbulEdxS8RelHnQOpT85s/WQ9MfGWJf51LtxjiYS17Svb+swxOxRLYZ8Zyz2cqZlO+NbmEJIbkd3gXzPfRSew==</Modulus><Exponent>AQAB</Exponent><P>nOALkguFpGRg8TtXWP+otzyT8an1TpRKz9sq6mu8CJN+Z3X5qnZgblQhTTfawmljwN9CU2q4D9LQK2ZKPrnhl1dhYiwMeIkcEIyK5k7qF1bnPL8l2HiM957M0LqJ9D5sXpykXdLpkWziasFZuxDciahRTjQ4+tWmN+Ov2uxQJOs=</P><Q>/ws9wmst6ACFPgb+r+OShFJnitnJAjlMbeZLI0nmSJWokv2jBmtrd30Si6hozGYVfX07kDO64EpOI24LJUwQAQt9k5PXW0iqY7ANo2YoTG4vE30iQBV4t0E861GwP47tnCIBqYsNlRG8VeoPcGsGRhdi3u/cTLMEW1lBBbidZLE=</Q><DP>N7GnCfODP8jPTfV2Xkdtu5gLIhnn2Dz3jnHN+6nB+P18O/j7aVRbie/eXs68oJbP7nKU1o6lyCBc/Xt0Um6ls5g3H6ZpywVKbGmpCnjrzNtyfvOR2Rd7XJIJPvVq8saSrMhJ5nFxsMqKW8JHPA2RbmHOc8hAjnT5bRAtp7iL/38=</DP><DQ>+BD3ASM+g2n+L1aeYnX3DL0Z+PPbj04sCLj2XFyEoBTw4gfRiWzyGkaMw0oKpMSmImishpXKLl4Xol5meOCCsIF8ow4paaBEGrIikcvLZovFPi94INzBjXzmw/uwciGS+0oYU8/sZhHaHbaLTczLTWFxyWWD4RY+JpupoubuMAE=</DQ><InverseQ>WkwAHAegDYz3DQ1ylULaNSBjyz3RS0CAB2GIRzNrRxeh4gThYSSRn0F3ANnkArPMGoKDi/KHSyHY2zfQ6sjfTrl3lDQpuXVGq2sZkHjSU53w/nXxga7Tle8OGwQtv14l75MrMU9wZgFydyRe51dD3TBtc7tW9I7pLFCt5ZjD3zg=</InverseQ><D>VlNVu2v/yUZag65HCnh4sxA6D1PCY/5YTUWyqsxW25N/yvLG2SfOZj8K/sQS1oPKvZQww+PA+EhV3wKCIpM8XC8WfoaMRJzLIi4talVC8gLFUsSQSgg1HoFrxToJWC+oQdosmLuriKUmFtzDwo3gKFBhwxh+5pvx5ntjEGH85P3bWhhwUSc/9kdgHa8V9b+bsMHeOGiUIlRxqq8a79tEuAypktn9Arup2lv6WoPdaUxEFeuBd26mZswN+7SOhYPRu9QrfezT47kLgqTs1fvP51/ZFzuETt/Q7GxSaiCIk07Lm50nzRSZ1la5Odxm+y93PS9BvWfgtFDi45yHHD0yIQ==</D></RSAKeyValue>";

        static string Hash(byte[] data){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();}

        // Returns what is served under each path: /feed.json, /catalog.json and /packages/N.zip.
        public static Dictionary<string,byte[]> Build(string folder,string prefix) {
            var js=new JavaScriptSerializer();var served=new Dictionary<string,byte[]>();int n=0;
            var release=js.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(folder,"release.json")));
            foreach(Dictionary<string,object> pkg in (IEnumerable)release["packages"]){
                string dir=Path.Combine(folder,(string)pkg["name"]),name="packages/"+(++n)+".zip";var files=new List<object>();var zip=new MemoryStream();
                using(var archive=new ZipArchive(zip,ZipArchiveMode.Create,true))
                    foreach(string file in Directory.GetFiles(dir,"*",SearchOption.AllDirectories)){
                        string path=file.Substring(dir.Length+1).Replace('\\','/');
                        files.Add(new{path,sha256=Hash(File.ReadAllBytes(file))});archive.CreateEntryFromFile(file,path);
                    }
                byte[] data=served["/"+name]=zip.ToArray();
                pkg["files"]=files;pkg["download"]=new{url=prefix+name,sha256=Hash(data),bytes=data.Length};
            }
            served["/catalog.json"]=Encoding.UTF8.GetBytes(js.Serialize(new{releases=release["releases"],packages=release["packages"]}));
            string signed=js.Serialize(new{version=release["version"],catalog=prefix+"catalog.json",sha256=Hash(served["/catalog.json"])});
            using(var rsa=new RSACryptoServiceProvider()){
                rsa.FromXmlString(PrivateKey);
                served["/feed.json"]=Encoding.UTF8.GetBytes(js.Serialize(new{release=signed,signature=Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(signed),"SHA256"))}));
            }
            return served;
        }

        // Builds the release and answers requests on a background thread until the process ends.
        public static void Start(string prefix) {
            var served=Build(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"release"),prefix);
            var listener=new HttpListener();listener.Prefixes.Add(prefix);listener.Start();
            Console.WriteLine("Update server stand-in listening at "+prefix);
            new Thread(delegate(){while(true)Answer(listener.GetContext(),served);}){IsBackground=true}.Start();
        }

        static void Answer(HttpListenerContext context,Dictionary<string,byte[]> served) {
            byte[] body;string path=context.Request.Url.AbsolutePath;
            if(path=="/activation")body=Encoding.UTF8.GetBytes("{\"scripts\":[]}");
            else if(path=="/licence")body=Encoding.UTF8.GetBytes("refused");
            else if(!served.TryGetValue(path,out body)){context.Response.StatusCode=404;body=new byte[0];}
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss")+" "+context.Request.HttpMethod+" "+context.Request.RawUrl+" "+context.Response.StatusCode);
            context.Response.ContentLength64=body.Length;context.Response.OutputStream.Write(body,0,body.Length);context.Response.Close();
        }

        // Usage: mono Server.exe [prefix], by default http://localhost:8517/ as in the updater's App.config.
        static void Main(string[] args){Start(args.Length>0?args[0]:"http://localhost:8517/");Thread.Sleep(Timeout.Infinite);}
    }
}
