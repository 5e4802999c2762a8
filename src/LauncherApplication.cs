/*
 * Keeps a game client folder in step with a signed file catalog from one pinned HTTPS origin, and
 * starts the game. SecureTransport fetches status, the catalog and content-addressed objects. Data
 * checks the catalog signature, paths and hashes. Updater turns the catalog into a list of changed
 * files, stages them, and records a journal. It then swaps them into place, or rolls them back
 * after an interrupted run. The order is Status, Envelope, Differences, Prepare, then Apply. When
 * the launcher itself is among the changed files, StartFinisher runs a copy of the launcher that
 * performs Apply after this process exits.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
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
    /// <summary>
    /// Pinning data read from trust.json: the only allowed origin, the SHA-256 of the server
    /// certificate, and the RSA public key in XML form that signs catalogs.
    /// </summary>
    public sealed class Trust { public int schemaVersion; public string origin; public string serverIPv4; public string certificateSha256; public string publicKeyXml; }
    public sealed class ClientFile { public string path; public string sha256; public long size; }
    public sealed class Catalog { public int schemaVersion; public string protocol; public string releaseId; public ClientFile[] files; }
    public sealed class SignedCatalog { public string payload; public string signature; }
    public sealed class News { public string title; public string body; }
    public sealed class ServerStatus { public int schemaVersion; public string nonce; public string releaseId; public string message; public bool online; public News[] news; }
    /// <summary>
    /// One journal line per staged file; existed and oldSha256 describe what was at the target
    /// before the update, so a backup is taken only when existed is true.
    /// </summary>
    public sealed class Entry { public string path; public string sha256; public string oldSha256; public long size; public bool existed; }
    /// <summary>
    /// state is "prepared" after all downloads are verified and "applying" once files start moving;
    /// Recover only rolls back in the second state.
    /// </summary>
    public sealed class Journal { public string state; public string id; public string envelope; public Entry[] entries; }
    public sealed class Progress { public string message; public int filePercent; public int totalPercent; }

    public static class Data
    {
        /// <summary>
        /// Caps match the 8 MiB limit used for responses and envelopes, so oversized JSON fails
        /// here as well.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 32 };
        /// <summary>
        /// UTF-8 with no byte order mark that throws on invalid bytes, so a corrupt body fails to
        /// decode instead of turning into replacement characters.
        /// </summary>
        public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Produces uppercase hex with no dashes, the same form that the ^[A-F0-9]{64}$ checks on
        /// catalog and trust hashes expect.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        /// <summary>
        /// Retries only IOExceptions whose low 16 HResult bits are one of four listed Win32 codes,
        /// waiting 50, 100, 200, 400, 800 and 1600 ms. That is about 3.15 s over six retries, after
        /// which the seventh failure is rethrown. Any other exception passes through at once.
        /// </summary>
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

        /// <summary>
        /// The whole open-and-hash is retried, so a file briefly held by another process is
        /// reopened from the start.
        /// </summary>
        public static string FileHash(string path)
        {
            return FileRetry<string>(delegate
            {
                using (SHA256 sha = SHA256.Create()) using (FileStream file = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
            });
        }

        /// <summary>
        /// Validates a catalog-relative path, which uses only forward slashes. It rejects
        /// backslashes, colons, control and wildcard characters, and a leading slash. Each segment
        /// must be non-empty and not "." or "..". It must not end in a dot or a space, and must not
        /// be a reserved device name, with or without an extension.
        /// </summary>
        public static string SafePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 180 || Regex.IsMatch(path, @"[\\:\x00-\x1f<>""|?*]") || path.StartsWith("/"))
                throw new InvalidDataException("Unsafe update path.");
            foreach (string part in path.Split('/'))
                if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, @"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe update path.");
            // The .launcher folder holds the journal, staging area and finisher, so the catalog
            // may not overwrite it.
            if (path.StartsWith(".launcher/", StringComparison.OrdinalIgnoreCase) || path.Equals(".launcher", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Reserved update path.");
            return path;
        }

        /// <summary>
        /// Walks from the full path up to the drive root and fails if any existing element is a
        /// reparse point. Missing elements are skipped, so the check also works for a target that
        /// does not exist yet.
        /// </summary>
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
            // The separator appended to the root keeps a sibling folder such as "C:\Game2" from
            // passing as being under "C:\Game".
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Path outside client folder.");
            NoLinks(full);
            return full;
        }

        /// <summary>
        /// Writes to a ".next" sibling, then replaces or renames it over the target, so readers see
        /// either the old or the complete new text.
        /// </summary>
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
            // The signature covers the raw payload bytes, so they are checked before the payload
            // is parsed as JSON.
            byte[] payload = Convert.FromBase64String(envelope.payload), signature = Convert.FromBase64String(envelope.signature);
            // Sets the CSP provider type; the key is imported only for this call and is not stored
            // in a key container.
            CspParameters csp = new CspParameters { ProviderType = 0x18 };
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp) { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(trust.publicKeyXml);
                if (!rsa.VerifyData(payload, "SHA256", signature)) throw new InvalidDataException("Update signature verification failed.");
            }
            Catalog catalog = Json.Deserialize<Catalog>(Utf8.GetString(payload));
            // The catalog must be schema 1, carry exactly this protocol string and a short release
            // id made of letters, digits, underscore and hyphen, and list between 1 and 10000
            // files.
            if (catalog.schemaVersion != 1 || catalog.protocol != "0x1028" || !Regex.IsMatch(catalog.releaseId ?? "", "^[a-zA-Z0-9_-]{1,80}$") || catalog.files == null || catalog.files.Length == 0 || catalog.files.Length > 10000)
                throw new InvalidDataException("Unsupported update manifest.");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (ClientFile file in catalog.files)
            {
                SafePath(file.path);
                // The case-insensitive set means two entries that differ only in letter case count
                // as duplicates, since they would collide on a Windows file system.
                if (!seen.Add(file.path) || !Regex.IsMatch(file.sha256 ?? "", "^[A-F0-9]{64}$") || file.size < 0 || file.size > 1024L * 1024 * 1024) throw new InvalidDataException("Invalid update file.");
                total += file.size;
            }
            // Each file may be up to 1 GiB, but the sum is capped at 8 GiB.
            if (total > 8L * 1024 * 1024 * 1024) throw new InvalidDataException("Update is too large.");
            // The catalog must list every one of these files; Launch relies on TClient.exe being
            // present.
            foreach (string required in new string[] { "pritaLia.exe", "TClient.exe", "d3d9.dll", "dxvk.conf", "client-build.json", "Play-CloudClient.cmd", "Start-CloudClient.ps1", "Tcd/TItem.tcd", "Tcd/TMAP.tcd" })
                if (!seen.Contains(required)) throw new InvalidDataException("Incomplete client update.");
            return catalog;
        }
    }

    public sealed class SecureTransport : ITransport
    {
        private readonly Trust trust;
        public SecureTransport(Trust value) { trust = value; Uri uri;
            // The origin must be a bare https root with no path, query or user info. The pinned
            // hash must already be in uppercase hex form.
            if (trust.schemaVersion != 1 || !Uri.TryCreate(trust.origin, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.UserInfo) || !Regex.IsMatch(trust.certificateSha256 ?? "", "^[A-F0-9]{64}$"))
                throw new InvalidDataException("Invalid launcher trust configuration.");
            // This setting is process-wide, so every later ServicePointManager connection in the
            // process uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        private bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Accepts the server only if the current UTC time lies within the certificate's
            // validity window and the SHA-256 of its DER bytes equals the pinned value.
            if (certificate == null) return false;
            using (X509Certificate2 cert = new X509Certificate2(certificate))
                return DateTime.UtcNow >= cert.NotBefore.ToUniversalTime() && DateTime.UtcNow <= cert.NotAfter.ToUniversalTime() && Data.Hash(cert.RawData) == trust.certificateSha256;
        }
        private HttpWebRequest Request(string route)
        {
            // Routes must be rooted, single-slash paths, so concatenating them to the origin
            // cannot switch host or scheme.
            if (!route.StartsWith("/") || route.StartsWith("//") || route.Contains("\\")) throw new InvalidDataException("Invalid update route.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(trust.origin.TrimEnd('/') + route);
            // With automatic redirects off, a 3xx response comes back to the caller, and the OK
            // check rejects it.
            request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 20000;
            request.ServerCertificateValidationCallback = Validate;
            // A connection group named after the pin keeps these pooled connections apart from
            // other requests to the same host.
            request.ConnectionGroupName = "evroTra-" + trust.certificateSha256;
            request.UserAgent = "evroTraClassicLauncher/1";
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return request;
        }
        public string Get(string route)
        {
            using (HttpWebResponse response = (HttpWebResponse)Request(route).GetResponse())
            {
                // When the header gives no length, ContentLength is -1 and passes here; the
                // running 8 MiB check in the read loop still applies.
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
            // Objects are fetched by content hash, so the same route always names the same bytes.
            using (HttpWebResponse response = (HttpWebResponse)Request("/objects/" + file.sha256).GetResponse())
            {
                // The declared length must equal the catalog size, so a short or oversized body is
                // refused before any bytes are written.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength != file.size) throw new IOException("Incomplete download: " + file.path);
                using (Stream input = response.GetResponseStream()) using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] chunk = new byte[131072]; long done = 0; int read;
                    // Cancellation is checked once per 128 KiB chunk. The percent is done * 100 /
                    // size, with an empty file reported as 100.
                    while ((read = input.Read(chunk, 0, chunk.Length)) > 0) { cancel.ThrowIfCancellationRequested(); done += read; if (done > file.size) throw new IOException("Invalid download size."); output.Write(chunk, 0, read); report((int)(file.size == 0 ? 100 : done * 100 / file.size)); }
                    // Flushing to disk before the size check means a file that is handed on for
                    // hashing has already been written through.
                    output.Flush(true); if (done != file.size) throw new IOException("Download interrupted. Please retry.");
                }
            }
        }
    }

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // This form of the command line comes from StartFinisher: a process id and a quoted
            // launcher path.
            if (args.Length == 3 && args[0] == "--finish") { Finish(int.Parse(args[1]), args[2]); return; }
            Application.EnableVisualStyles();
            Application.Run(new LauncherForm(Path.GetDirectoryName(Application.ExecutablePath), args.Contains("--preview")));
        }

        public static Trust LoadTrust()
        {
            return Data.Json.Deserialize<Trust>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "trust.json"), Data.Utf8));
        }

        // The finisher: a copy of the old launcher that applies a staged self-update once the launcher has exited.
        static void Finish(int launcher, string path)
        {
            // GetProcessById throws ArgumentException when the launcher has already exited, which
            // counts as done waiting.
            try { using (Process process = Process.GetProcessById(launcher)) process.WaitForExit(); } catch (ArgumentException) { }
            string root = Path.GetDirectoryName(path);
            // Apply uses neither trust nor transport, so both are passed as null.
            using (Updater updater = new Updater(root, null, null, path)) updater.Apply(updater.Pending(), delegate { });
            Process.Start(new ProcessStartInfo(path) { WorkingDirectory = root, UseShellExecute = false });
        }
    }

    public sealed class Updater : IDisposable
    {
        public readonly Trust Trust;
        private readonly string root, self, work, journalFile, finisher;
        private readonly ITransport transport;
        private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        private string releaseId;

        public Updater(string directory, Trust trust, ITransport service, string launcher)
        {
            root = Path.GetFullPath(directory); Trust = trust; transport = service;
            self = Path.GetFullPath(launcher ?? Application.ExecutablePath);
            // The journal, the numbered staged and backup files, and the finisher all live under
            // root\.launcher.
            work = Path.Combine(root, ".launcher", "update"); journalFile = Path.Combine(work, "journal.json"); finisher = Path.Combine(root, ".launcher", "finisher.exe");
        }

        /// <summary>
        /// Staged and backup names use the entry index, so Prepare, Apply and Recover must all walk
        /// the entries in the same order.
        /// </summary>
        private string Staged(int index) { return Path.Combine(work, index + ".new"); }
        private string Backup(int index) { return Path.Combine(work, index + ".old"); }
        private static bool GameRunning() { return Process.GetProcessesByName("TClient").Length > 0; }

        public Journal Pending() { return Data.Json.Deserialize<Journal>(File.ReadAllText(journalFile, Data.Utf8)); }
        private void Save(Journal journal) { Data.WriteAtomic(journalFile, Data.Json.Serialize(journal)); }

        public ServerStatus Status()
        {
            // A fresh random 16-byte nonce, sent as 32 hex characters, must be echoed back. This
            // ties the status reply to this request.
            byte[] bytes = new byte[16]; random.GetBytes(bytes);
            string nonce = BitConverter.ToString(bytes).Replace("-", "");
            ServerStatus status = Data.Json.Deserialize<ServerStatus>(transport.Get("/status?nonce=" + nonce));
            if (status == null || status.schemaVersion != 1 || status.nonce != nonce) throw new InvalidDataException("Invalid server status.");
            // Envelope reads this field, so Status must run before Envelope.
            releaseId = status.releaseId;
            return status;
        }

        public string Envelope() { return transport.Get("/catalog/" + releaseId); }

        public List<ClientFile> Differences(Catalog catalog, Action<Progress> report, CancellationToken cancel)
        {
            List<ClientFile> files = new List<ClientFile>();
            for (int i = 0; i < catalog.files.Length; i++)
            {
                cancel.ThrowIfCancellationRequested();
                ClientFile file = catalog.files[i]; string path = Data.Under(root, file.path);
                report(new Progress { message = "Checking " + file.path, totalPercent = i * 100 / catalog.files.Length });
                // The cheap size comparison comes first, so a file is hashed only when its length
                // already matches.
                if (!File.Exists(path) || new FileInfo(path).Length != file.size || Data.FileHash(path) != file.sha256) files.Add(file);
            }
            return files;
        }

        public Journal Prepare(string envelope, Catalog catalog, List<ClientFile> files, Action<Progress> report, CancellationToken cancel)
        {
            // For example, with total 200 and a previous file of 100 bytes done, a 100-byte file
            // at 50% reports (100 + 50) * 100 / 200 = 75.
            long total = files.Sum(file => file.size), done = 0;
            // The check covers only the staged copies; existing files are moved, not copied, into
            // backups.
            if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < total) throw new IOException("Not enough free space to download the update.");
            Directory.CreateDirectory(work);
            Entry[] entries = new Entry[files.Count];
            for (int i = 0; i < files.Count; i++)
            {
                ClientFile file = files[i]; string target = Data.Under(root, file.path); long before = done;
                transport.Download(file, Staged(i), delegate (int percent) { report(new Progress { message = "Downloading " + file.path, filePercent = percent, totalPercent = (int)(total == 0 ? 100 : (before + file.size * percent / 100) * 100 / total) }); }, cancel);
                // The hash is taken again from disk, so the staged file is checked, not just the
                // byte stream.
                if (Data.FileHash(Staged(i)) != file.sha256) throw new InvalidDataException("Downloaded file failed verification: " + file.path);
                done += file.size;
                bool existed = File.Exists(target);
                entries[i] = new Entry { path = file.path, sha256 = file.sha256, size = file.size, existed = existed, oldSha256 = existed ? Data.FileHash(target) : null };
            }
            // The journal is saved only after every file is staged and verified, so a failed
            // download leaves no prepared journal.
            Journal journal = new Journal { state = "prepared", id = catalog.releaseId, envelope = envelope, entries = entries };
            Save(journal);
            return journal;
        }

        public bool SelfUpdate(Journal journal)
        {
            // Resolves each entry the same way Apply will and compares it with the running
            // launcher path. A match tells the caller to use StartFinisher instead of Apply.
            return journal.entries.Any(entry => Data.Under(root, entry.path).Equals(self, StringComparison.OrdinalIgnoreCase));
        }

        public void Apply(Journal journal, Action<Progress> report)
        {
            if (GameRunning()) throw new IOException("Close the game before the update is applied.");
            // The "applying" state is written before any file moves, so Recover knows that a
            // partly applied folder needs rolling back.
            journal.state = "applying"; Save(journal);
            for (int i = 0; i < journal.entries.Length; i++)
            {
                Entry entry = journal.entries[i]; string target = Data.Under(root, entry.path);
                report(new Progress { message = "Applying " + entry.path, filePercent = 100, totalPercent = i * 100 / journal.entries.Length });
                // The current file becomes backup i before the staged copy i takes its place,
                // leaving Recover both halves to swap back.
                if (entry.existed) Data.FileRetry(delegate { File.Move(target, Backup(i)); });
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                Data.FileRetry(delegate { File.Move(Staged(i), target); });
            }
            // Deleting the work folder also removes the journal, so a later Pending or Recover
            // finds nothing to resume.
            Directory.Delete(work, true);
        }

        // Undoes an update cut off while applying: each file that was placed goes back to staging, each backup back to its place.
        public void Recover()
        {
            if (File.Exists(journalFile))
            {
                Journal journal = Pending();
                // It walks backwards from the last entry. If staged copy i is missing while the
                // target exists, the target is the new file and goes back to staging; backup i
                // then returns to its place. Entries that were never reached still have their
                // staged copy, so their targets are left alone.
                for (int i = journal.entries.Length - 1; i >= 0 && journal.state == "applying"; i--)
                {
                    string target = Data.Under(root, journal.entries[i].path);
                    if (!File.Exists(Staged(i)) && File.Exists(target)) Data.FileRetry(delegate { File.Move(target, Staged(i)); });
                    if (File.Exists(Backup(i))) Data.FileRetry(delegate { File.Move(Backup(i), target); });
                }
            }
            // Runs whatever the state, which also discards a prepared but unapplied journal and
            // its staged files.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            if (File.Exists(finisher)) File.Delete(finisher);
        }

        public void StartFinisher(Journal journal)
        {
            if (GameRunning()) throw new IOException("Close the game before the launcher updates itself.");
            // The finisher is a copy of the current executable, started from outside the file
            // being replaced; Recover deletes it on a later start.
            File.Copy(self, finisher, true);
            using (Process current = Process.GetCurrentProcess())
                Process.Start(new ProcessStartInfo(finisher, "--finish " + current.Id + " \"" + self + "\"") { WorkingDirectory = root, UseShellExecute = false });
        }

        public void Launch(Catalog catalog)
        {
            if (GameRunning()) throw new InvalidOperationException("The game is already running.");
            ClientFile client = catalog.files.First(file => file.path == "TClient.exe");
            string path = Data.Under(root, client.path);
            // Before starting, the installed client is hashed again and compared with the catalog.
            // Files changed after the update are caught here.
            if (!File.Exists(path) || Data.FileHash(path) != client.sha256) throw new InvalidDataException("The game client does not match the update.");
            Process.Start(new ProcessStartInfo(path) { WorkingDirectory = root, UseShellExecute = false });
        }

        /// <summary>
        /// The RNG is the only disposable resource the Updater holds.
        /// </summary>
        public void Dispose() { random.Dispose(); }
    }
}
