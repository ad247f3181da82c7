/*
 * Provides the desktop side's TLS identity, its stored settings and a set of TLS self-tests.
 * ShareTls creates a self-signed server certificate once, keeps it as a user-protected blob in
 * Settings.tlsIdentity and reloads it on each call. Run uses a running ShareServer on port 47841
 * to check that this certificate is pinned, that plaintext is refused and that PcVideoTlsRelay
 * forwards byte ranges. Device starts a ShareServer on port 47831, launches the headset app over
 * adb with the address, code and fingerprint, then polls a result file on the device. Each test
 * writes its outcome to a text file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using WallGallery;

namespace WallGalleryPC
{
    internal static class TlsSelfTest
    {
        /// <summary>
        /// Runs adb synchronously and returns only its standard output; standard error is read to
        /// the end and discarded.
        /// </summary>
        static string Adb(string arguments)
        {
            var start = new ProcessStartInfo("C:/Users/Public/Documents/WallGalleryDev/Unity/Editor/Data/PlaybackEngines/AndroidPlayer/SDK/platform-tools/adb.exe", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Returns 0 when the device reports PASS, 1 on FAIL or any exception, and 2 when no
        /// verdict arrives in time. The verdict line or a failure text goes to
        /// Logs/pc-tls-device.txt under the parent of the base directory.
        /// </summary>
        public static int Device()
        {
            var project = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            var result = Path.Combine(project, "Logs", "pc-tls-device.txt");
            try
            {
                var settings = new Settings { folder = Path.Combine(project, "Samples") };
                using (var server = new ShareServer(settings, false, 47831))
                {
                    server.Start();
                    var addresses = ShareServer.Addresses();
                    // The first address is the one handed to the headset.
                    if (addresses.Length == 0) throw new IOException("No LAN address");
                    // Stopping the app and deleting the old result file first means a verdict left
                    // from an earlier run cannot be read back as this run's result.
                    Adb("shell am force-stop com.wallgallery.mvp");
                    Adb("shell rm -f /sdcard/Android/data/com.wallgallery.mvp/files/pc-device-check.txt");
                    Adb("shell am start -n com.wallgallery.mvp/com.unity3d.player.UnityPlayerActivity --es wallgallery_pc_check " + addresses[0] + " --es wallgallery_pc_code " + server.Code + " --es wallgallery_pc_fingerprint " + server.Fingerprint);
                    // Polling every 3 seconds for 8 minutes allows roughly 160 reads before giving
                    // up.
                    var deadline = DateTime.UtcNow.AddMinutes(8);
                    while (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(3000);
                        var line = Adb("shell cat /sdcard/Android/data/com.wallgallery.mvp/files/pc-device-check.txt");
                        // Until the device writes the file, cat prints no PASS: or FAIL: prefix,
                        // so polling continues.
                        if (line.StartsWith("PASS:") || line.StartsWith("FAIL:"))
                        {
                            File.WriteAllText(result, line);
                            return line.StartsWith("PASS:") ? 0 : 1;
                        }
                    }
                    File.WriteAllText(result, "NOT VERIFIED: headset test timed out.");
                    return 2;
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(result, "FAIL: TLS device test " + ex.GetType().Name);
                return 1;
            }
        }

        /// <summary>
        /// A failed check throws, so Run stops at the first failure and never writes its pass file.
        /// </summary>
        static void Check(bool ok, string text)
        {
            if (!ok) throw new Exception("TLS: " + text);
        }

        public static void Run(ShareServer server, Settings settings)
        {
            // The using covers only the next statement, so the certificate is disposed right after
            // the fingerprint comparison.
            using (var cert = ShareTls.Load(settings))
            Check(PcTlsTrust.Matches(cert.RawData, server.Fingerprint), "identity survives protected reload");
            // The server's certificate is expected to fail a pin to this fingerprint; both the
            // HTTPS request and the second relay rely on that mismatch.
            var bad = new string('0', 64);
            var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:47841/hello");
            request.Proxy = null; request.Timeout = 4000;
            // The callback accepts the certificate only if it matches the bad pin, so a rejected
            // handshake surfaces as a WebException.
            request.ServerCertificateValidationCallback = delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors error)
            {
                return PcTlsTrust.Matches(cert.GetRawCertData(), bad);
            };
            var rejected = false;
            try
            {
                using (request.GetResponse()) { }
            }
            catch (WebException)
            {
                rejected = true;
            }
            Check(rejected, "wrong certificate accepted");
            // Sends plain HTTP to the TLS port; any reply containing a 200 status line fails the
            // check.
            using (var socket = new TcpClient("127.0.0.1", 47841))
            {
                socket.ReceiveTimeout = 1500;
                var stream = socket.GetStream();
                var http = Encoding.ASCII.GetBytes("GET /hello HTTP/1.1\r\nHost: 127.0.0.1:47841\r\n\r\n");
                stream.Write(http, 0, http.Length);
                var seen = new byte[512];
                var got = 0;
                // A read timeout or reset counts as zero bytes received, which passes the check.
                try { got = stream.Read(seen, 0, seen.Length); }
                catch (IOException) { }
                Check(!Encoding.ASCII.GetString(seen, 0, got).Contains("HTTP/1.1 200"), "plaintext accepted");
            }
            using (var relay = new PcVideoTlsRelay("127.0.0.1", 47841, server.Fingerprint, "/media?id=" + ShareServer.Encode("sample.mp4"), settings.token))
            {
                var video = (HttpWebRequest)WebRequest.Create(relay.Url);
                // AddRange(2, 5) requests bytes 2 through 5 inclusive, so a correct reply is 206
                // with 4 bytes; the check expects the bytes at file offsets 2 and 5 to be 3 and 6.
                video.Proxy = null; video.Timeout = 10000; video.AddRange(2, 5);
                using (var response = (HttpWebResponse)video.GetResponse())
                using (var copy = new MemoryStream()) { response.GetResponseStream().CopyTo(copy); var part = copy.ToArray();
                    Check(response.StatusCode == HttpStatusCode.PartialContent && part.Length == 4 && part[0] == 3 && part[3] == 6, "pinned relay byte-range"); }
                // Appending text to the relay URL changes its ticket, and the relay must refuse
                // that request.
                var denied = (HttpWebRequest)WebRequest.Create(relay.Url + "wrong"); denied.Proxy = null; denied.Timeout = 3000; rejected = false;
                try { using (denied.GetResponse()) { } } catch (WebException) { rejected = true; }
                Check(rejected, "relay ticket accepted");
            }
            // Same relay setup, but pinned to the bad fingerprint, so it must not deliver the
            // media.
            using (var wrong = new PcVideoTlsRelay("127.0.0.1", 47841, bad, "/media?id=" + ShareServer.Encode("sample.mp4"), settings.token))
            {
                var blocked = (HttpWebRequest)WebRequest.Create(wrong.Url); blocked.Proxy = null; blocked.Timeout = 10000; rejected = false;
                try { using (blocked.GetResponse()) { } } catch (WebException) { rejected = true; }
                Check(rejected, "relay wrong certificate accepted");
            }
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tls-test.txt"), "PASS: protected identity reload; HTTPS wrong certificate rejected; plaintext rejected; pinned video relay range contents; invalid relay ticket rejected; relay wrong certificate rejected.");
        }
    }

    public static class ShareTls
    {
        /// <summary>
        /// Generates and stores an identity when tlsIdentity is empty, which changes the passed
        /// Settings; the caller must persist it or a new certificate is made next time. Decryption
        /// is scoped to the current Windows user.
        /// </summary>
        public static X509Certificate2 Load(Settings settings)
        {
            if (string.IsNullOrEmpty(settings.tlsIdentity))
            {
                using (var rsa = System.Security.Cryptography.RSA.Create())
                {
                    rsa.KeySize = 2048;
                    var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=Wall Gallery PC", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                    // End-entity certificate: no CA role and no path length limit.
                    request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(false, false, 0, true));
                    request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature | System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.KeyEncipherment, true));
                    // This OID is the TLS server authentication extended key usage.
                    var usage = new System.Security.Cryptography.OidCollection(); usage.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
                    request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension(usage, true));
                    // The validity starts a day in the past and runs ten years ahead.
                    using (var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                    {
                        // Export and the later import must use the same PFX password.
                        var pfx = cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, " ");
                        try { settings.tlsIdentity = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(pfx, null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); }
                        finally { Array.Clear(pfx, 0, pfx.Length); }
                    }
                }
            }
            var protectedBytes = Convert.FromBase64String(settings.tlsIdentity);
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // UserKeySet keeps the private key in the current user's key store.
            try { return new X509Certificate2(bytes, " ", System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
    }

    public static class PcLanguage
    {
        public static volatile bool English;
        /// <summary>
        /// Returns the English text when English is set, otherwise the Japanese text.
        /// </summary>
        public static string Text(string ja, string en) { return English ? en : ja; }
        /// <summary>
        /// A saved value of 0 or more decides directly, with 1 meaning English. At -1 the culture
        /// decides: "ja-JP" gives false and "en-US" gives true.
        /// </summary>
        public static bool Initial(int saved, string culture) { return saved >= 0 ? saved == 1 : !culture.StartsWith("ja", StringComparison.OrdinalIgnoreCase); }
    }

    public sealed class Settings
    {
        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens.
        /// </summary>
        public string id = Guid.NewGuid().ToString("N");
        public string token = Secret();
        public string tlsIdentity = "";
        /// <summary>
        /// -1 means not chosen yet, so Initial falls back to the culture.
        /// </summary>
        public int language = -1;
        public string folder = "";
        public int upscale;
        /// <summary>
        /// Hex-encodes 32 random bytes from the cryptographic generator into 64 lowercase
        /// characters with hyphens removed, e.g. bytes 0A FF become "0aff".
        /// </summary>
        public static string Secret()
        {
            var bytes = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
