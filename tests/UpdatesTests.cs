/*
 * Starts a python3 HTTPS feed server on a free local port for each test and shuts it down in
 * Dispose. Each test publishes release zips and a stable.json feed into a temporary site folder,
 * then drives Updates and the main form against that feed. Publish writes the zip and puts its
 * size and SHA-256 into the feed. It returns whatever Updates.Check makes of the feed, so Download
 * and Install then work on a release that has really been checked. The form test calls the private
 * CheckForUpdates by reflection and pumps the message queue until the status label shows the
 * expected text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace OceanDrive {
    // Against the feed's stand-in, stubs/feed/serve.py, on this machine; tests/run.sh has Mono
    // trust its certificate.
    public class UpdatesTests : IDisposable {
        readonly string site = Shared.Folder();
        readonly Process server;
        readonly string address;

        public UpdatesTests() {
            Shared.Fresh();
            // Binding to port 0 lets the system choose a free port, which is released right away
            // and passed to the server.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.GetFullPath(Path.Combine(Shared.Here, "../../../../stubs/feed/serve.py")) + "\" \"" + site + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, which is taken as the sign that it is
            // listening before any request goes out.
            server.StandardOutput.ReadLine();
            address = "https://localhost:" + port + "/";
        }

        public void Dispose() { server.Kill(); }

        // A release zip of the given files, and its feed.
        ReleaseUpdate Publish(string version, Dictionary<string, byte[]> files) {
            string zip = Path.Combine(site, "release-" + version + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (KeyValuePair<string, byte[]> file in files)
                    using (Stream entry = archive.CreateEntry(file.Key).Open()) entry.Write(file.Value, 0, file.Value.Length);
            byte[] bytes = File.ReadAllBytes(zip);
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            // Each call overwrites stable.json, so the feed points at the zip published last;
            // notes holds an escaped \n between its two lines.
            File.WriteAllText(Path.Combine(site, "stable.json"), "{\"version\":\"" + version + "\",\"notes\":\"Faster start.\\nFixes.\",\"size\":" + bytes.Length + ",\"url\":\"" + address + Path.GetFileName(zip) + "\",\"sha256\":\"" + hash + "\"}");
            return Updates.Check(address + "stable.json");
        }

        /// <summary>
        /// Work folders left in the temp folder by downloads; counting them shows whether a failed
        /// download cleaned up after itself.
        /// </summary>
        static string[] WorkFolders() { return Directory.GetDirectories(Path.GetTempPath(), "ocean-drive-update-*"); }

        [Fact]
        public void UpdatesPageChecksTheFeed() {
            Publish("1.0.1", new Dictionary<string, byte[]> { { "a.txt", new byte[] { 1 } } });
            using (MainForm form = new MainForm(new string[0])) {
                form.Show();
                TextBox feed = Shared.Get<TextBox>(form, "feedBox");
                Label status = Shared.Get<Label>(form, "updateStatus");
                // A plain http feed is refused before any request is made, and it is not saved to
                // the store.
                feed.Text = "http://localhost/stable.json";
                Shared.Call(form, "CheckForUpdates", false);
                Assert.StartsWith("The update feed must be an https:// address", status.Text);
                Assert.False(Store.Load().Has("update_feed"));
                feed.Text = address + "missing.json";
                Shared.Call(form, "CheckForUpdates", false);
                Assert.True(Shared.Pump(() => status.Text.StartsWith("No update feed has been published at this address yet."), 20));
                feed.Text = address + "stable.json";
                Shared.Call(form, "CheckForUpdates", false);
                Assert.True(Shared.Pump(() => status.Text.StartsWith("A new release is ready."), 20));
                Assert.Equal("Installed: 1.0.0  /  Available: 1.0.1", Shared.Get<Label>(form, "updateVersion").Text);
                // The \n in the feed's notes appears as \r\n in the text box.
                Assert.Equal("Faster start.\r\nFixes.", Shared.Get<TextBox>(form, "releaseNotes").Text);
                // The fourth navigation button is marked once a newer release is found, and the
                // feed address is saved only after a successful check.
                Assert.Equal("Updates (new)", Shared.Get<List<Button>>(form, "navigation")[3].Text);
                Assert.True(Shared.Get<Button>(form, "installUpdate").Enabled);
                Assert.Equal(address + "stable.json", Store.Load().Get("update_feed", ""));
                Publish("1.0.0", new Dictionary<string, byte[]>());
                // Waits until the check button is enabled again, so the next check doesn't start
                // while the earlier one is still running.
                Shared.Pump(() => Shared.Get<Button>(form, "checkUpdates").Enabled, 20);
                Shared.Call(form, "CheckForUpdates", false);
                // Publishing 1.0.0, the installed version, reads as up to date, whereas a version
                // like 1.1-beta makes the check fail.
                Assert.True(Shared.Pump(() => status.Text == "You have the latest version on this feed.", 20));
                Publish("1.1-beta", new Dictionary<string, byte[]>());
                Shared.Pump(() => Shared.Get<Button>(form, "checkUpdates").Enabled, 20);
                Shared.Call(form, "CheckForUpdates", false);
                Assert.True(Shared.Pump(() => status.Text.StartsWith("Could not check for updates: "), 20));
                form.Close();
            }
        }

        [Fact]
        public void DownloadRefusesAWrongHashOrSizeAndACancelAndRemovesItsFolder() {
            ReleaseUpdate release = Publish("1.0.1", new Dictionary<string, byte[]> { { "a.txt", new byte[] { 1 } } });
            int before = WorkFolders().Length;
            string hash = release.sha256;
            // A changed hash, and then a size that is one byte too large, each make Download throw
            // InvalidDataException with a message naming the check that failed; none of the three
            // failures leaves a work folder behind.
            release.sha256 = new string('0', 64);
            Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(() => Updates.Download(release, delegate { })).Message);
            release.sha256 = hash;
            release.size++;
            Assert.Contains("bytes", Assert.Throws<InvalidDataException>(() => Updates.Download(release, delegate { })).Message);
            release.size--;
            OperationCanceledException cancel = new OperationCanceledException("Download canceled.");
            // An exception thrown from the progress callback comes out of Download as that very
            // instance, which is how a cancel reaches the caller.
            Assert.Same(cancel, Assert.Throws<OperationCanceledException>(() => Updates.Download(release, delegate { throw cancel; })));
            Assert.Equal(before, WorkFolders().Length);
            long seen = 0;
            // The last progress report equals the feed's size, and the zip's entries are extracted
            // under the files subfolder of the work folder.
            string work = Updates.Download(release, bytes => seen = bytes);
            Assert.Equal(release.size, seen);
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(work, "files", "a.txt")));
            Updates.Discard(work);
        }

        [Fact]
        public void InstallReplacesTheLaunchersFilesAndStartsTheNewOne() {
            string here = Shared.Folder();
            // The release's D3D12/D3D12Core.dll is expected to end up inside this folder.
            Directory.CreateDirectory(Path.Combine(here, "D3D12"));
            byte[] old = File.ReadAllBytes(Path.Combine(Shared.Here, "OceanDrive.exe"));
            // The new launcher here is victory.exe's stand-in, which ends at once.
            byte[] next = File.ReadAllBytes(Path.Combine(Shared.Here, "victory.exe"));
            File.WriteAllBytes(Path.Combine(here, "OceanDrive.exe"), old);
            // The release replaces notes.txt with byte 49, the character '1', while
            // settings-kept.txt is not in the release and must come through untouched.
            File.WriteAllText(Path.Combine(here, "notes.txt"), "1.0.0");
            File.WriteAllText(Path.Combine(here, "settings-kept.txt"), "kept");
            ReleaseUpdate release = Publish("1.0.1", new Dictionary<string, byte[]> {
                { "OceanDrive.exe", next }, { "notes.txt", new byte[] { 49 } }, { "D3D12/D3D12Core.dll", new byte[] { 2 } } });
            string work = Updates.Download(release, delegate { });
            // Install moves the new files into place, keeps the replaced launcher as
            // OceanDrive.exe.old and deletes the work folder.
            Updates.Install(work, here);
            Assert.Equal(next, File.ReadAllBytes(Path.Combine(here, "OceanDrive.exe")));
            Assert.Equal(old, File.ReadAllBytes(Path.Combine(here, "OceanDrive.exe.old")));
            Assert.Equal("1", File.ReadAllText(Path.Combine(here, "notes.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(here, "settings-kept.txt")));
            Assert.True(File.Exists(Path.Combine(here, "D3D12", "D3D12Core.dll")));
            Assert.False(Directory.Exists(work));
        }
    }
}
