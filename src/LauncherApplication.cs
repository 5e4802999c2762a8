using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ClassicLauncher
{
    public sealed class Trust { public int schemaVersion; public string origin; public string serverIPv4; public string certificateSha256; public string publicKeyXml; }
    public sealed class ClientFile { public string path; public string sha256; public long size; }
    public sealed class Catalog { public int schemaVersion; public string protocol; public string releaseId; public ClientFile[] files; }
    public sealed class SignedCatalog { public string payload; public string signature; }
    public sealed class News { public string title; public string body; }
    public sealed class ServerStatus { public int schemaVersion; public string nonce; public string releaseId; public string message; public bool online; public News[] news; }
    public sealed class Entry { public string path; public string sha256; public string oldSha256; public long size; public bool existed; }
    public sealed class Journal { public string state; public string id; public string envelope; public Entry[] entries; }
    public sealed class Progress { public string message; public int filePercent; public int totalPercent; }

    public static class Data
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 32 };
        public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        public static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        public static T FileRetry<T>(Func<T> operation)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return operation(); }
                catch (IOException ex)
                {
                    int code = ex.HResult & 0xffff;
                    if (attempt < 6 && (code == 32 || code == 33 || code == 5 || code == 1175)) { Thread.Sleep(50 << attempt); continue; }
                    throw;
                }
            }
        }

        public static void FileRetry(Action operation) { FileRetry<bool>(delegate { operation(); return true; }); }

        public static string FileHash(string path)
        {
            return FileRetry<string>(delegate
            {
                using (SHA256 sha = SHA256.Create()) using (FileStream file = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            });
        }

        public static string SafePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 180 || Regex.IsMatch(path, @"[\\:\x00-\x1f<>""|?*]") || path.StartsWith("/"))
                throw new InvalidDataException("Unsafe update path.");
            foreach (string part in path.Split('/'))
                if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, @"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe update path.");
            if (path.StartsWith(".launcher/", StringComparison.OrdinalIgnoreCase) || path.Equals(".launcher", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Reserved update path.");
            return path;
        }

        public static void NoLinks(string path)
        {
            for (string item = Path.GetFullPath(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Client folders must not contain links.");
            }
        }

        public static string Under(string root, string relative)
        {
            SafePath(relative);
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Path outside client folder.");
            NoLinks(full);
            return full;
        }

        public static void WriteAtomic(string path, string value)
        {
            NoLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".next"; NoLinks(temp);
            File.WriteAllText(temp, value, Utf8);
            if (File.Exists(path)) FileRetry(delegate { File.Replace(temp, path, null); }); else FileRetry(delegate { File.Move(temp, path); });
        }

        public static Catalog VerifyCatalog(string envelopeJson, Trust trust)
        {
            if (string.IsNullOrEmpty(envelopeJson) || envelopeJson.Length > 8 * 1024 * 1024) throw new InvalidDataException("Invalid update manifest.");
            SignedCatalog envelope = Json.Deserialize<SignedCatalog>(envelopeJson);
            byte[] payload = Convert.FromBase64String(envelope.payload), signature = Convert.FromBase64String(envelope.signature);
            CspParameters csp = new CspParameters { ProviderType = 0x18 };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp) { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(trust.publicKeyXml);
                if (!rsa.VerifyData(payload, "SHA256", signature)) throw new InvalidDataException("Update signature verification failed.");
            }
            Catalog catalog = Json.Deserialize<Catalog>(Utf8.GetString(payload));
            if (catalog.schemaVersion != 1 || catalog.protocol != "0x1028" || !Regex.IsMatch(catalog.releaseId ?? "", "^[a-zA-Z0-9_-]{1,80}$") || catalog.files == null || catalog.files.Length == 0 || catalog.files.Length > 10000)
                throw new InvalidDataException("Unsupported update manifest.");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (ClientFile file in catalog.files)
            {
                SafePath(file.path);
                if (!seen.Add(file.path) || !Regex.IsMatch(file.sha256 ?? "", "^[A-F0-9]{64}$") || file.size < 0 || file.size > 1024L * 1024 * 1024) throw new InvalidDataException("Invalid update file.");
                total += file.size;
            }
            if (total > 8L * 1024 * 1024 * 1024) throw new InvalidDataException("Update is too large.");
            foreach (string required in new string[] { "pritaLia.exe", "TClient.exe", "d3d9.dll", "dxvk.conf", "client-build.json", "Play-CloudClient.cmd", "Start-CloudClient.ps1", "Tcd/TItem.tcd", "Tcd/TMAP.tcd" })
                if (!seen.Contains(required)) throw new InvalidDataException("Incomplete client update.");
            return catalog;
        }
    }

    public sealed class SecureTransport : ITransport
    {
        private readonly Trust trust;
        public SecureTransport(Trust value) { trust = value; Uri uri;
            if (trust.schemaVersion != 1 || !Uri.TryCreate(trust.origin, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.UserInfo) || !Regex.IsMatch(trust.certificateSha256 ?? "", "^[A-F0-9]{64}$"))
                throw new InvalidDataException("Invalid launcher trust configuration.");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        private bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (certificate == null) return false;
            using (X509Certificate2 cert = new X509Certificate2(certificate))
                return DateTime.UtcNow >= cert.NotBefore.ToUniversalTime() && DateTime.UtcNow <= cert.NotAfter.ToUniversalTime() && Data.Hash(cert.RawData) == trust.certificateSha256;
        }
        private HttpWebRequest Request(string route)
        {
            if (!route.StartsWith("/") || route.StartsWith("//") || route.Contains("\\")) throw new InvalidDataException("Invalid update route.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(trust.origin.TrimEnd('/') + route);
            request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 20000;
            request.ServerCertificateValidationCallback = Validate;
            request.ConnectionGroupName = "evroTra-" + trust.certificateSha256;
            request.UserAgent = "evroTraClassicLauncher/1";
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return request;
        }
        public string Get(string route)
        {
            using (HttpWebResponse response = (HttpWebResponse)Request(route).GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 8 * 1024 * 1024) throw new IOException("Update service returned an invalid response.");
                using (Stream input = response.GetResponseStream()) using (MemoryStream buffer = new MemoryStream())
                {
                    byte[] chunk = new byte[32768]; int read;
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0) { buffer.Write(chunk, 0, read); if (buffer.Length > 8 * 1024 * 1024) throw new IOException("Update response is too large."); }
                    return Data.Utf8.GetString(buffer.ToArray());
                }
            }
        }
        public void Download(ClientFile file, string target, Action<int> report, CancellationToken cancel)
        {
            using (HttpWebResponse response = (HttpWebResponse)Request("/objects/" + file.sha256).GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength != file.size) throw new IOException("Incomplete download: " + file.path);
                using (Stream input = response.GetResponseStream()) using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] chunk = new byte[131072]; long done = 0; int read;
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0) { cancel.ThrowIfCancellationRequested(); done += read; if (done > file.size) throw new IOException("Invalid download size."); output.Write(chunk, 0, read); report((int)(file.size == 0 ? 100 : done * 100 / file.size)); }
                    output.Flush(true); if (done != file.size) throw new IOException("Download interrupted. Please retry.");
                }
            }
        }
    }
}
