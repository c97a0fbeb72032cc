/*
 * Downloads the release feed from the UpdateFeed app setting and checks its RSA signature with the
 * embedded public key. Only after that check does it parse the release, whose catalog URL
 * ReadCatalog then fetches for CatalogCheck.Verify. The signature covers the release JSON string
 * exactly as carried in the feed, so the server must sign those same UTF-8 bytes.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BrateNex {
    public static class OnlineUpdates {
        // The update server's public key. Its private half signs each release in the feed.
        const string PublicKey="<RSAKeyValue><Modulus>nEoO/3749U0P8pjYdzPWzyycdUuToGt37oD6osbVneZEfRRqXNiZQEJt3pluhMKou+G/kxD4yzsS2z/Y4qAd+zOGQnEhLtwQtgPGCpWjiQhRrbWNorH/KAncP5q39XviOSxaD76D1ruG3twHb1iqu+hH7tEa/NEGMOewtPdcJfXF3rX+kjVc+uC6UQ+6sO6f5E9qvM5dqpwOqC8jxiCgml0j54MlVcEKDBx6rFQbGWb3E6A4LbqY9+ptEVOTJtLuyFbulEdxS8RelHnQOpT85s/WQ9MfGWJf51LtxjiYS17Svb+swxOxRLYZ8Zyz2cqZlO+NbmEJIbkd3gXzPfRSew==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static string Setting(string name){return ConfigurationManager.AppSettings[name];}

        public static byte[] ReadFeed(){using(var web=new WebClient())return web.DownloadData(Setting("UpdateFeed"));}

        // The feed is {"release":"<release JSON>","signature":"<base64 RSA SHA-256 signature of that JSON>"}.
        public static Release Verify(byte[] feed) {
            var signed=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(Encoding.UTF8.GetString(feed));
            using(var rsa=new RSACryptoServiceProvider()){
                rsa.FromXmlString(PublicKey);
                // A feed without a release or signature entry throws KeyNotFoundException from the
                // dictionary lookup. Invalid base64 throws FormatException before any signature
                // check.
                if(!rsa.VerifyData(Encoding.UTF8.GetBytes(signed["release"]),"SHA256",System.Convert.FromBase64String(signed["signature"])))
                    throw new CryptographicException("The release feed signature does not match the update server's key.");
            }
            // The release is parsed from the same string that was verified, not read again from
            // the raw feed.
            return new JavaScriptSerializer().Deserialize<Release>(signed["release"]);
        }

        public static byte[] ReadCatalog(Release release){using(var web=new WebClient())return web.DownloadData(release.catalog);}
    }
}
