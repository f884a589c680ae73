using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace OceanDrive {
    // A release as the update feed describes it: size in bytes, url of the release zip, sha256 in
    // hex.
    internal class ReleaseUpdate {
        public string version, notes, url, sha256;
        public long size;
    }

    // The launcher's own updates from an HTTPS feed: check, download and verify, install.
    internal static class Updates {
        public const string Version = "1.0.0";

        public static Uri Https(string address) {
            Uri uri;
            if (Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps) return uri;
            throw new ArgumentException("The update feed must be an https:// address, for example https://example.com/updates/stable.json. Nothing was saved.");
        }

        // An HTTP error, such as 404, comes out as the WebException.
        public static ReleaseUpdate Check(string feed) {
            using (WebClient web = new WebClient()) {
                web.Encoding = Encoding.UTF8;
                return new JavaScriptSerializer().Deserialize<ReleaseUpdate>(web.DownloadString(Https(feed)));
            }
        }

        // Downloads the zip into a new work folder, calling progress with the bytes so far, checks
        // its size and SHA-256 against the feed, and unpacks it into files\ there. On any error,
        // the progress callback's included, the folder is removed before the error goes on.
        public static string Download(ReleaseUpdate release, Action<long> progress) {
            Uri url = Https(release.url);
            string work = Path.Combine(Path.GetTempPath(), "ocean-drive-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try {
                string zip = Path.Combine(work, "release.zip");
                long bytes = 0;
                using (SHA256 sha = SHA256.Create()) {
                    using (WebResponse response = WebRequest.Create(url).GetResponse())
                    using (Stream from = response.GetResponseStream())
                    using (FileStream to = File.Create(zip)) {
                        byte[] buffer = new byte[81920];
                        int n;
                        while ((n = from.Read(buffer, 0, buffer.Length)) > 0) {
                            to.Write(buffer, 0, n);
                            sha.TransformBlock(buffer, 0, n, null, 0);
                            bytes += n;
                            progress(bytes);
                        }
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (bytes != release.size) throw new InvalidDataException(string.Format("The download has {0:N0} bytes, the feed announced {1:N0}.", bytes, release.size));
                    if (!string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), release.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The download's SHA-256 does not match the feed's.");
                }
                ZipFile.ExtractToDirectory(zip, Path.Combine(work, "files"));
                return work;
            } catch (Exception) {
                Discard(work);
                throw;
            }
        }

        // Copies the unpacked files over the launcher's folder and starts the new launcher. The
        // running OceanDrive.exe can't be overwritten, but it can be renamed aside.
        public static void Install(string work, string here) {
            string files = Path.Combine(work, "files"), exe = Path.Combine(here, "OceanDrive.exe"), aside = exe + ".old";
            if (File.Exists(Path.Combine(files, "OceanDrive.exe")) && File.Exists(exe)) {
                if (File.Exists(aside)) File.Delete(aside);
                File.Move(exe, aside);
            }
            foreach (string from in Directory.GetFiles(files, "*", SearchOption.AllDirectories)) {
                string to = Path.Combine(here, from.Substring(files.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(from, to, true);
            }
            Discard(work);
            Process.Start(exe);
        }

        public static void Discard(string work) {
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }
    }
}
