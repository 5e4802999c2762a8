/*
 * Integration tests for the launcher's update, recovery, status, launch and self-update paths.
 * Service builds a temporary folder holding a release and an identical client copy, compiles a
 * stub game and starts a Python update service, then reads the trust.json it writes. Tests make
 * client or release files stale, missing or altered, run Check (Recover, Status, Envelope, catalog
 * verification, Differences, Prepare, Apply), and assert on the resulting files and exceptions.
 * Disposing a Service kills the update service and deletes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ClassicLauncher.Tests
{
    // A client folder and a release served by stubs/update_service.py on loopback.
    sealed class Service : IDisposable
    {
        /// <summary>
        /// A new Guid in "N" format gives each Service its own temp folder, so tests never share
        /// files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        public readonly string Release, Client;
        public readonly Trust Trust;
        private readonly Process process;

        public Service()
        {
            Release = Path.Combine(Folder, "release"); Client = Path.Combine(Folder, "client");
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            // The Tcd subfolders must exist in both trees before the nested Tcd files are written
            // or copied into them.
            Directory.CreateDirectory(Path.Combine(Release, "Tcd")); Directory.CreateDirectory(Path.Combine(Client, "Tcd"));
            foreach (string name in new[] { "d3d9.dll", "dxvk.conf", "client-build.json", "Play-CloudClient.cmd", "Start-CloudClient.ps1", "Tcd/TItem.tcd", "Tcd/TMAP.tcd" })
                File.WriteAllText(Path.Combine(Release, name), "release " + name);
            // The assembly that contains Updater serves as the release's launcher executable,
            // which the self-update test later runs under mono.
            File.Copy(typeof(Updater).Assembly.Location, Path.Combine(Release, "pritaLia.exe"));
            // WaitForExit makes sure the compiled stub game exists before the release is copied
            // into the client below.
            Run("gcc", "-o \"" + Path.Combine(Release, "TClient.exe") + "\" \"" + Path.Combine(stubs, "tclient.c") + "\"").WaitForExit();
            File.WriteAllText(Path.Combine(Folder, "status.json"), "{\"online\": true, \"message\": \"\", \"news\": [{\"title\": \"Patch\", \"body\": \"Notes\"}]}");
            // Each release path is rewritten to its client path by replacing the Release prefix,
            // and existing files are overwritten, so the client starts identical to the release.
            foreach (string file in Directory.GetFiles(Release, "*", SearchOption.AllDirectories)) File.Copy(file, file.Replace(Release, Client), true);
            string trust = Path.Combine(Client, "trust.json");
            process = Run("python3", string.Join(" ", new[] { Path.Combine(stubs, "update_service.py"), Release, Path.Combine(Folder, "status.json"), trust, "0" }.Select(arg => "\"" + arg + "\"")));
            // The update service writes trust.json when it is ready. This polls for it up to 300
            // times at 100 ms, about 30 seconds; if it never appears, the read below throws.
            for (int i = 0; i < 300 && !File.Exists(trust); i++) Thread.Sleep(100);
            Trust = Data.Json.Deserialize<Trust>(File.ReadAllText(trust));
        }

        /// <summary>
        /// UseShellExecute is false, so the executable is started directly with the given argument
        /// string.
        /// </summary>
        public static Process Run(string file, string arguments) { return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }); }
        public string Read(string path) { return File.ReadAllText(Path.Combine(Client, path)); }
        /// <summary>
        /// Without an argument the service's own trust is used. The same trust goes to both the
        /// Updater and its SecureTransport, so a substituted trust changes both the signature check
        /// and the transport.
        /// </summary>
        public Updater Updater(Trust trust = null) { trust = trust ?? Trust; return new Updater(Client, trust, new SecureTransport(trust), Path.Combine(Client, "pritaLia.exe")); }
        /// <summary>
        /// The process is killed and awaited before the folder is deleted.
        /// </summary>
        public void Dispose() { process.Kill(); process.WaitForExit(); Directory.Delete(Folder, true); }
    }

    public class LauncherTests
    {
        // The sequence of LauncherForm.Check, without the window; cut runs between Prepare and Apply.
        static Catalog Check(Updater updater, Action cut = null)
        {
            // Status and Envelope run only after Recover. The same envelope string is verified
            // here and passed to Prepare later.
            updater.Recover(); updater.Status(); string envelope = updater.Envelope();
            Catalog catalog = Data.VerifyCatalog(envelope, updater.Trust);
            var files = updater.Differences(catalog, delegate { }, CancellationToken.None);
            // When nothing differs, Prepare and Apply are skipped entirely.
            if (files.Count == 0) return catalog;
            Journal journal = updater.Prepare(envelope, catalog, files, delegate { }, CancellationToken.None);
            // Placing the cut here lets a test damage the prepared update before Apply reads it.
            cut?.Invoke();
            updater.Apply(journal, delegate { });
            return catalog;
        }

        [Fact]
        public void PreviewShowsTheWindowWithSampleNewsAndConnectEnabled()
        {
            using (LauncherForm form = new LauncherForm(Path.GetTempPath(), true))
            {
                form.Show();
                // The client area must be exactly 785 by 535 pixels.
                Assert.Equal(new System.Drawing.Size(785, 535), form.ClientSize);
                Assert.Equal("Server online  |  Your client is up to date", form.Controls.OfType<Label>().Single().Text);
                // The window must hold exactly these four skin buttons, in this order.
                Assert.Equal(new[] { "News", "Check files", "Connect", "Exit" }, form.Controls.OfType<SkinButton>().Select(button => button.Text));
                Assert.True(form.Controls.OfType<SkinButton>().Single(button => button.Text == "Connect").Enabled);
                Assert.Equal("Welcome to 4Story Classic", form.Controls.OfType<NewsPanel>().Single().News[0].title);
                form.Close();
            }
        }

        [Fact]
        public void UpdateBringsTheClientToTheRelease()
        {
            using (Service service = new Service())
            using (Updater updater = service.Updater())
            {
                // Two files are made stale and one is removed, so the update must both overwrite
                // and recreate files.
                File.WriteAllText(Path.Combine(service.Client, "dxvk.conf"), "old"); File.WriteAllText(Path.Combine(service.Client, "Tcd/TMAP.tcd"), "old");
                File.Delete(Path.Combine(service.Client, "d3d9.dll"));
                Catalog catalog = Check(updater);
                Assert.Equal("release dxvk.conf", service.Read("dxvk.conf")); Assert.Equal("release Tcd/TMAP.tcd", service.Read("Tcd/TMAP.tcd")); Assert.Equal("release d3d9.dll", service.Read("d3d9.dll"));
                // A second comparison after the update must find nothing left to fetch.
                Assert.Empty(updater.Differences(catalog, delegate { }, CancellationToken.None));
                // After a successful Apply the .launcher folder must hold no entries.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(service.Client, ".launcher")));
                // The title comes from the news entry written to status.json by Service.
                Assert.Equal("Patch", updater.Status().news[0].title);
            }
        }

        [Fact]
        public void BadUpdatesLeaveTheClientAsItWas()
        {
            using (Service service = new Service())
            {
                File.WriteAllText(Path.Combine(service.Client, "dxvk.conf"), "old");
                // Each copy is a JSON round trip, so editing it leaves service.Trust untouched.
                Trust otherKey = Data.Json.Deserialize<Trust>(Data.Json.Serialize(service.Trust)), otherCertificate = Data.Json.Deserialize<Trust>(Data.Json.Serialize(service.Trust));
                // A fresh 2048-bit key exports only its public half, so the service's signature
                // cannot verify against it.
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider(2048)) otherKey.publicKeyXml = rsa.ToXmlString(false);
                // Sixty-four characters match the hex length of a SHA-256 digest but not the
                // service certificate, so the transport fails with a WebException.
                otherCertificate.certificateSha256 = new string('A', 64);
                using (Updater updater = service.Updater(otherKey)) Assert.Equal("Update signature verification failed.", Assert.Throws<InvalidDataException>(() => Check(updater)).Message);
                using (Updater updater = service.Updater(otherCertificate)) Assert.Throws<System.Net.WebException>(() => Check(updater));
                // CON is a reserved device name on Windows, and the update must refuse it as a
                // path.
                File.WriteAllText(Path.Combine(service.Release, "CON.txt"), "reserved name");
                using (Updater updater = service.Updater()) Assert.Equal("Unsafe update path.", Assert.Throws<InvalidDataException>(() => Check(updater)).Message);
                File.Delete(Path.Combine(service.Release, "CON.txt")); File.Delete(Path.Combine(service.Release, "Tcd/TMAP.tcd"));
                // With the release's TMAP.tcd deleted, the update must stop with this message.
                using (Updater updater = service.Updater()) Assert.Equal("Incomplete client update.", Assert.Throws<InvalidDataException>(() => Check(updater)).Message);
                // After all four failures dxvk.conf is still "old", so none of them wrote to the
                // client.
                Assert.Equal("old", service.Read("dxvk.conf"));
            }
        }

        [Fact]
        public void RecoverUndoesAnApplyCutOffMidway()
        {
            using (Service service = new Service())
            using (Updater updater = service.Updater())
            {
                File.WriteAllText(Path.Combine(service.Client, "dxvk.conf"), "old"); File.Delete(Path.Combine(service.Client, "d3d9.dll"));
                // Deleting the staged file 1.new between Prepare and Apply makes Apply throw
                // FileNotFoundException partway through.
                Assert.Throws<FileNotFoundException>(() => Check(updater, () => File.Delete(Path.Combine(service.Client, ".launcher", "update", "1.new"))));
                updater.Recover();
                // Recover must restore the old dxvk.conf, leave d3d9.dll absent as it was before,
                // and empty .launcher.
                Assert.Equal("old", service.Read("dxvk.conf"));
                Assert.False(File.Exists(Path.Combine(service.Client, "d3d9.dll")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(service.Client, ".launcher")));
            }
        }

        sealed class Replay : ITransport
        {
            /// <summary>
            /// Get returns this fixed answer for any route, and Download does nothing.
            /// </summary>
            public string Answer;
            public string Get(string route) { return Answer; }
            public void Download(ClientFile file, string target, Action<int> report, CancellationToken cancel) { }
        }

        [Fact]
        public void StatusRefusesAnAnswerForAnotherNonceOrSchema()
        {
            // This answer carries nonce "00" with schema 1; the second carries schema 2 and no
            // nonce. Status must reject both.
            Replay replay = new Replay { Answer = "{\"schemaVersion\":1,\"nonce\":\"00\",\"releaseId\":\"r1\",\"online\":true}" };
            using (Updater updater = new Updater(Path.GetTempPath(), null, replay, "pritaLia.exe"))
            {
                Assert.Throws<InvalidDataException>(() => updater.Status());
                replay.Answer = "{\"schemaVersion\":2,\"releaseId\":\"r1\",\"online\":true}";
                Assert.Throws<InvalidDataException>(() => updater.Status());
            }
        }

        [Fact]
        public void ConnectStartsTheGameOnceAndOnlyWhileItMatchesTheCatalog()
        {
            using (Service service = new Service())
            using (Updater updater = service.Updater())
            {
                Catalog catalog = Check(updater);
                try
                {
                    updater.Launch(catalog);
                    // The stub game writes tclient.log; this waits up to 50 polls of 100 ms.
                    for (int i = 0; i < 50 && !File.Exists(Path.Combine(service.Client, "tclient.log")); i++) Thread.Sleep(100);
                    Assert.Equal("started in " + service.Client + " with", service.Read("tclient.log").Trim());
                    // A second launch while the game runs must refuse.
                    Assert.Equal("The game is already running.", Assert.Throws<InvalidOperationException>(() => updater.Launch(catalog)).Message);
                }
                finally { foreach (Process game in Process.GetProcessesByName("TClient")) { game.Kill(); game.WaitForExit(); } }
                // Appending bytes makes TClient.exe differ from the catalog, so Launch must refuse
                // it.
                File.AppendAllText(Path.Combine(service.Client, "TClient.exe"), "changed");
                Assert.Throws<InvalidDataException>(() => updater.Launch(catalog));
            }
        }

        [Fact]
        public void SelfUpdateFinishesAfterTheLauncherExitsAndRestartsIt()
        {
            using (Service service = new Service())
            {
                // Extra bytes make the release launcher's hash differ from the client's copy,
                // which forces a self-update.
                File.AppendAllText(Path.Combine(service.Release, "pritaLia.exe"), "v2");
                string launcher = Path.Combine(service.Client, "pritaLia.exe"), state = Path.Combine(service.Client, ".launcher");
                Process first = Service.Run("mono", "\"" + launcher + "\"");
                try
                {
                    // Polls up to 600 times at 100 ms, about a minute, until the first launcher
                    // has exited, the client launcher matches the release hash, and .launcher
                    // exists and is empty.
                    for (int i = 0; i < 600 && !(first.HasExited && Data.FileHash(launcher) == Data.FileHash(Path.Combine(service.Release, "pritaLia.exe")) && Directory.Exists(state) && Directory.GetFileSystemEntries(state).Length == 0); i++) Thread.Sleep(100);
                    Assert.True(first.HasExited);
                    Assert.Equal(Data.FileHash(Path.Combine(service.Release, "pritaLia.exe")), Data.FileHash(launcher));
                    Assert.Empty(Directory.GetFileSystemEntries(state));
                }
                finally { Service.Run("pkill", "-f \"" + launcher + "\"").WaitForExit(); }
            }
        }
    }
}
