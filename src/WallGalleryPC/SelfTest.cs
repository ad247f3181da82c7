using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Net;
using System.IO.Compression;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace WallGalleryPC {
internal static class SelfTest {
    /// <summary>
    /// Fingerprint of the server certificate, set in Run before any request so the validation
    /// callback in Call has something to compare against.
    /// </summary>
    private static string tlsPin;
    /// <summary>
    /// Expects Initial with -1 to follow the culture (ja-JP gives Japanese, fr-FR English) and an
    /// explicit 1 or 0 to force English or Japanese. It then toggles MainWindow twice and checks
    /// that only the saved language changes.
    /// </summary>
    private static void LanguageChecks(string dir) {
        Check(!PcLanguage.Initial(-1, "ja-JP") && PcLanguage.Initial(-1, "fr-FR") && PcLanguage.Initial(1, "ja-JP") && !PcLanguage.Initial(0, "en-US"), "initial language and override");
        // upscale = 2 is what the combo's SelectedIndex is later checked against; language = 0
        // pins Japanese, as the first window check expects.
        Settings settings = new Settings { folder = dir, upscale = 2, language = 0 };
        string settingsPath = Path.Combine(dir, "ui-settings.json"); File.WriteAllText(settingsPath, ShareServer.Json(settings));
        // PcLanguage.English is static, so it is saved here and restored in finally.
        bool previousEnglish = PcLanguage.English;
        try {
            using (MainWindow main = new MainWindow(null, false, settingsPath)) {
                Check(!PcLanguage.English, "Japanese preference");
                main.ToggleLanguage(); Check(PcLanguage.English && main.Text.Contains("Share PC folders"), "English switch");
                // Reads back what ToggleLanguage wrote to disk; every field except language must
                // match the original settings.
                Settings changed = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(settingsPath));
                Check(changed.language == 1 && changed.folder == settings.folder && changed.id == settings.id && changed.token == settings.token && changed.upscale == 2, "language switch changed sharing settings");
                ComboBox combo = main.Controls.OfType<ComboBox>().Single(); Check(combo.SelectedIndex == 2 && combo.Items[2].ToString().Contains("Illustrations"), "AI selection lost on language change");
                // Showing the window far off-screen and out of the taskbar gives it a real layout
                // for DrawToBitmap; DoEvents lets pending messages run first.
                main.ShowInTaskbar = false; main.StartPosition = FormStartPosition.Manual; main.Location = new Point(-10000, -10000); main.Show(); Application.DoEvents();
                // The English screenshot is saved next to the executable; nothing here reads it
                // back.
                using (Bitmap image = new Bitmap(main.Width, main.Height)) { main.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height)); image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language-en.png")); }
                main.ToggleLanguage(); Check(!PcLanguage.English && combo.SelectedIndex == 2, "Japanese switch");
                using (Bitmap image = new Bitmap(main.Width, main.Height)) { main.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height)); image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language-ja.png")); }
                main.Close();
            }
            // A fresh window on the same file must start in Japanese, proving the last toggle was
            // persisted.
            using (MainWindow restarted = new MainWindow(null, false, settingsPath)) { Check(!PcLanguage.English, "language not retained on restart"); }
        } finally { PcLanguage.English = previousEnglish; }
    }
    /// <summary>
    /// The message becomes the exception text that Run's catch writes into the report.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    /// <summary>
    /// Returns the response body and puts the status in code, for errors as well as successes.
    /// range "first" requests bytes 0–3; any other non-null value requests from offset 99999
    /// onward, which is past every fixture it is used with.
    /// </summary>
    private static byte[] Call(string endpoint, string method, string body, string token, string range, out int code) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:47841" + endpoint);
        // Trust rests on matching the raw certificate against tlsPin, not on chain validation.
        request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) { return WallGallery.PcTlsTrust.Matches(cert.GetRawCertData(), tlsPin); };
        // Clearing the proxy sends the loopback request straight to the server.
        request.Proxy = null; request.Method = method; request.Timeout = 10000;
        if (token != null) request.Headers["Authorization"] = "Bearer " + token;
        if (range != null) { if (range == "first") request.AddRange(0, 3); else request.AddRange(99999); }
        if (body != null) { byte[] raw = Encoding.UTF8.GetBytes(body); request.ContentLength = raw.Length; using (var output = request.GetRequestStream()) output.Write(raw, 0, raw.Length); }
        HttpWebResponse response;
        // Error statuses arrive as a WebException carrying a Response; unwrapping it lets callers
        // assert 401, 403 and so on. Without a response, such as a refused connection or a TLS
        // failure, the exception propagates and fails the run.
        try { response = (HttpWebResponse)request.GetResponse(); } catch (WebException exception) { if (exception.Response == null) throw; response = (HttpWebResponse)exception.Response; }
        using (response) { code = (int)response.StatusCode; using (MemoryStream value = new MemoryStream()) { response.GetResponseStream().CopyTo(value); return value.ToArray(); } }
    }
    /// <summary>
    /// Returns 0 when every check passes and 1 on the first failure; either way the report file is
    /// overwritten.
    /// </summary>
    public static int Run() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The random suffix keeps runs apart, and the fixed prefix is what the cleanup guard
        // demands before deleting.
        string dir = Path.Combine(Path.GetTempPath(), "wallgallery-pc-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test.txt");
        try {
            // A 300×600 image gives the 1:2 aspect that the 256-edge thumbnail checks rely on.
            using (Bitmap image = new Bitmap(300, 600)) { using (Graphics graphics = Graphics.FromImage(image)) graphics.Clear(Color.Teal); image.Save(Path.Combine(dir, "portrait.png"), ImageFormat.Png); }
            // sample.mp4 holds bytes 1 to 8 so a range read can be checked by value. private.txt,
            // ._portrait.png and child exercise the listing filter and the non-media denial.
            File.WriteAllBytes(Path.Combine(dir, "sample.mp4"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }); File.WriteAllText(Path.Combine(dir, "private.txt"), "not media"); File.WriteAllText(Path.Combine(dir, "._portrait.png"), "metadata"); Directory.CreateDirectory(Path.Combine(dir, "child"));
            using (Bitmap format = new Bitmap(300, 600)) { format.Save(Path.Combine(dir, "test.bmp"), ImageFormat.Bmp); format.Save(Path.Combine(dir, "test.gif"), ImageFormat.Gif); format.Save(Path.Combine(dir, "test.tiff"), ImageFormat.Tiff); }
            // The port must match the one hard-coded in Call. The server receives this same
            // Settings instance, which is later altered to revoke the token.
            Settings settings = new Settings { folder = dir }; ShareServer server = new ShareServer(settings, true, 47841);
            try {
                tlsPin = server.Fingerprint;
                server.Start();
                TlsSelfTest.Run(server, settings);
                int code; Call("/list?id=root", "GET", null, null, null, out code); Check(code == 401, "anonymous listing");
                Call("/pair", "POST", "abcdef", null, null, out code); Check(code == 403, "bad code");
                // server.Code is the valid pairing code, and the reply must carry the token
                // already stored in settings.
                byte[] pair = Call("/pair", "POST", server.Code, null, null, out code); Check(code == 200, "pairing");
                var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(pair)); Check((string)parsed["token"] == settings.token, "token");
                string listing = Encoding.UTF8.GetString(Call("/list?id=root", "GET", null, settings.token, null, out code));
                Check(code == 200 && listing.Contains("portrait.png") && listing.Contains("child") && !listing.Contains("private.txt") && !listing.Contains("._portrait"), "listing and metadata filter");
                // The AI endpoint needs the token and refuses paths outside the share. These
                // settings leave upscale at its default, so it must answer 204 with no image.
                Call("/upscale?id=" + ShareServer.Encode("portrait.png"), "GET", null, null, null, out code); Check(code == 401, "AI auth");
                Call("/upscale?id=" + ShareServer.Encode("../private.txt"), "GET", null, settings.token, null, out code); Check(code == 403, "AI traversal");
                Call("/upscale?id=" + ShareServer.Encode("portrait.png"), "GET", null, settings.token, null, out code); Check(code == 204, "AI off");
                using (Bitmap wide = new Bitmap(3840, 2160)) wide.Save(Path.Combine(dir, "wide.png"), ImageFormat.Png);
                byte[] wideThumb = Call("/thumb?id=" + ShareServer.Encode("wide.png") + "&edge=4096", "GET", null, settings.token, null, out code);
                // A 3840×2160 source requested at edge 4096 must come back as 2730×1536. That
                // keeps 16:9 at about 4.19 million pixels instead of a 4096-wide image.
                using (MemoryStream input = new MemoryStream(wideThumb)) using (Image decoded = Image.FromStream(input)) Check(code == 200 && decoded.Width == 2730 && decoded.Height == 1536, "4MP landscape decode");
                byte[] hdThumb = Call("/thumb?id=" + ShareServer.Encode("wide.png") + "&edge=2048", "GET", null, settings.token, null, out code);
                // At edge 2048 the long side lands exactly on 2048: 3840/2048 = 1.875, and
                // 2160/1.875 = 1152.
                using (MemoryStream input = new MemoryStream(hdThumb)) using (Image decoded = Image.FromStream(input)) Check(code == 200 && decoded.Width == 2048 && decoded.Height == 1152, "legacy client edge preserved");
                byte[] thumb = Call("/thumb?id=" + ShareServer.Encode("portrait.png") + "&edge=256", "GET", null, settings.token, null, out code);
                // At edge 256 the 300×600 source scales its long side to 256, which makes the
                // short side 128.
                using (MemoryStream input = new MemoryStream(thumb)) using (Image decoded = Image.FromStream(input)) Check(code == 200 && decoded.Width == 128 && decoded.Height == 256, "bounded aspect-preserving image");
                foreach (string name in new[] { "test.bmp", "test.gif", "test.tiff" }) {
                    byte[] returned = Call("/thumb?id=" + ShareServer.Encode(name) + "&edge=256", "GET", null, settings.token, null, out code);
                    using (MemoryStream input = new MemoryStream(returned)) using (Image decoded = Image.FromStream(input)) Check(code == 200 && decoded.Width == 128 && decoded.Height == 256, "additional image decoder");
                }
                // Each extra video extension gets a 5-byte file, and a request for bytes 0–3 must
                // return 206 with 4 bytes.
                foreach (string extension in new[] { "m4v", "mov", "webm", "mkv", "3gp" }) {
                    string name = "sample." + extension; File.WriteAllBytes(Path.Combine(dir, name), new byte[] { 1, 2, 3, 4, 5 });
                    byte[] returned = Call("/media?id=" + ShareServer.Encode(name), "GET", null, settings.token, "first", out code); Check(code == 206 && returned.Length == 4, "additional video range transport");
                }
                byte[] ranged = Call("/media?id=" + ShareServer.Encode("sample.mp4"), "GET", null, settings.token, "first", out code);
                // The fixture starts 1,2,3,4, so ranged[3] == 4 confirms the bytes come from the
                // file start.
                Check(code == 206 && ranged.Length == 4 && ranged[3] == 4, "video byte range");
                // Offset 99999 lies beyond the 8-byte file, so 416 is expected.
                Call("/media?id=" + ShareServer.Encode("sample.mp4"), "GET", null, settings.token, "bad", out code); Check(code == 416, "invalid range");
                Call("/thumb?id=" + ShareServer.Encode("../private.txt") + "&edge=256", "GET", null, settings.token, null, out code); Check(code == 403, "traversal");
                // A non-media file inside the share gets 404, unlike the 403 for paths that leave
                // it.
                Call("/media?id=" + ShareServer.Encode("private.txt"), "GET", null, settings.token, null, out code); Check(code == 404, "non-media file");
                Call("/list?id=root", "DELETE", null, settings.token, null, out code); Check(code == 405, "read only");
                string bulk = Path.Combine(dir, "bulk"); Directory.CreateDirectory(bulk);
                byte[] pngSeed = File.ReadAllBytes(Path.Combine(dir, "portrait.png"));
                // Eighty copies of a multi-byte character lengthen every name, so 2100 entries
                // push the listing past 1 MiB.
                string longPrefix = new string('画', 80);
                // D5 padding makes lexical order match the index, which the first/last name check
                // expects.
                for (int i = 0; i < 2100; i++) File.WriteAllBytes(Path.Combine(bulk, longPrefix + i.ToString("D5") + ".png"), pngSeed);
                string bulkEndpoint = "/list?id=" + ShareServer.Encode("bulk");
                byte[] bulkListing = Call(bulkEndpoint, "GET", null, settings.token, null, out code);
                Check(code == 200 && bulkListing.Length > 1048576, "2100-image listing must exceed old byte cap and succeed");
                // MaxJsonLength is raised to the catalog byte cap because the serializer's default
                // limit is lower than listings this size.
                JavaScriptSerializer parser = new JavaScriptSerializer { MaxJsonLength = WallGallery.GalleryCatalogLimits.MaxBytes };
                var bulkCatalog = parser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bulkListing));
                var bulkEntries = (ArrayList)bulkCatalog["entries"]; Check(bulkEntries.Count == 2100, "large list must not be truncated");
                var first = (Dictionary<string, object>)bulkEntries[0]; var last = (Dictionary<string, object>)bulkEntries[2099];
                Check(((string)first["name"]).EndsWith("00000.png") && ((string)last["name"]).EndsWith("02099.png"), "large list order and final item");
                // Fetching the last entry's thumbnail proves the final item is served, not only
                // listed.
                byte[] lastThumb = Call("/thumb?id=" + ShareServer.Encode("bulk/" + longPrefix + "02099.png") + "&edge=256", "GET", null, settings.token, null, out code);
                using (MemoryStream input = new MemoryStream(lastThumb)) using (Image decoded = Image.FromStream(input)) Check(code == 200 && decoded.Width == 128, "last artwork remains readable");
                // Empty files fill the folder to exactly MaxEntries: 2100 PNGs plus 7900 empty
                // ones. The listing needs only the names.
                for (int i = 2100; i < WallGallery.GalleryCatalogLimits.MaxEntries; i++) File.WriteAllBytes(Path.Combine(bulk, longPrefix + i.ToString("D5") + ".png"), new byte[0]);
                byte[] maxListing = Call(bulkEndpoint, "GET", null, settings.token, null, out code);
                Check(code == 200, "maximum listing must succeed");
                var maxCatalog = parser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(maxListing));
                Check(((ArrayList)maxCatalog["entries"]).Count == WallGallery.GalleryCatalogLimits.MaxEntries, "maximum listing count");
                // One more file makes MaxEntries + 1, which must yield status 413 rather than a
                // dropped connection.
                File.WriteAllBytes(Path.Combine(bulk, "overflow.png"), new byte[0]);
                Call(bulkEndpoint, "GET", null, settings.token, null, out code);
                Check(code == 413, "oversized folder must report capacity, not connection failure");
                // Giving the shared settings a new token must make the previously issued token
                // fail with 401.
                settings.token = Settings.Secret(); Call("/list?id=root", "GET", null, (string)parsed["token"], null, out code); Check(code == 401, "revoked token");
                Check(!ShareServer.Lan(IPAddress.Parse("8.8.8.8")) && ShareServer.Lan(IPAddress.Parse("192.168.1.2")), "LAN only");
            }
            finally { server.Dispose(); }
            // Runs after the server is disposed and reuses the fixture folder for its settings
            // file.
            LanguageChecks(dir);
            File.WriteAllText(report, "PASS: authentication, wrong PIN, list filters, bounded thumbnail/aspect, byte ranges, invalid range, traversal, non-media denial, read-only methods, token revocation, LAN scope; 2100-image HTTPS listing > 1 MiB, final thumbnail, 10000-item listing, 10001-item explicit 413; JP/EN UI, system language default, saved override/restart, AI choice and sharing credentials unchanged.");
            return 0;
        }
        catch (Exception ex) { File.WriteAllText(report, "FAIL: " + ex); return 1; }
        finally {
            // Deletion goes ahead only for a path under the temp directory that carries the run's
            // prefix. Otherwise the throw here replaces Run's return value with an exception.
            string full = Path.GetFullPath(dir);
            // The trailing separator stops the prefix test from matching a sibling folder whose
            // name merely begins with the temp folder's name.
            string root = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(full).StartsWith("wallgallery-pc-check-", StringComparison.Ordinal)) throw new InvalidOperationException("Unsafe fixture cleanup");
            Directory.Delete(full, true);
        }
    }
}
}
