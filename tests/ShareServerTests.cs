/*
 * Tests ShareServer end to end over HTTPS on loopback, and the main window as a host for it. Each
 * test starts a server on its own port, talks to it through Call, which trusts only the server's
 * fingerprint, and reads JSON replies through Parse. The assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WallGallery;
using WallGalleryPC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ShareServerTests
{
    internal static string Folder()
    {
        // A Guid makes each folder unique, so tests never see each other's files.
        string folder = Path.Combine(Path.GetTempPath(), "wallgallery-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// One HTTPS request pinned to the PC's certificate; error statuses are returned, not thrown.
    /// </summary>
    internal static byte[] Call(int port, string pin, string method, string path, string token, string body, out int code)
    {
        var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + port + path);
        // Self-signed chain errors are ignored; the certificate is accepted only when its raw
        // bytes match the pinned fingerprint.
        request.ServerCertificateValidationCallback = (sender, cert, chain, errors) => PcTlsTrust.Matches(cert.GetRawCertData(), pin);
        // Proxy null sends the request straight to loopback.
        request.Proxy = null; request.Method = method; request.Timeout = 20000;
        if (token != null) request.Headers["Authorization"] = "Bearer " + token;
        if (body != null) { byte[] raw = Encoding.UTF8.GetBytes(body); request.ContentLength = raw.Length; using (var output = request.GetRequestStream()) output.Write(raw, 0, raw.Length); }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException exception) { if (exception.Response == null) throw; response = (HttpWebResponse)exception.Response; }
        using (response) using (var copy = new MemoryStream()) { code = (int)response.StatusCode; response.GetResponseStream().CopyTo(copy); return copy.ToArray(); }
    }

    internal static Dictionary<string, object> Parse(byte[] json)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(json));
    }

    [Fact]
    public void HelloAnswersWithoutTokenAndPairingWantsTheCurrentCode()
    {
        var settings = new Settings { folder = Folder() };
        using (var server = new ShareServer(settings, true, 47861))
        {
            server.Start();
            int code;
            var hello = Parse(Call(47861, server.Fingerprint, "GET", "/hello", null, null, out code));
            Assert.Equal(200, code);
            Assert.Equal(PcTlsTrust.Protocol, hello["protocol"]);
            Assert.Equal(settings.id, hello["id"]);
            string old = server.Code;
            Assert.Matches("^[0-9]{6}$", old);
            // Ten minutes pass: the code is replaced as it is read, and the old one is refused.
            typeof(ShareServer).GetField("issued", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(server, DateTime.UtcNow.AddMinutes(-11));
            // issued is now 11 minutes old, so reading Code during /pair renews it and the old
            // code is refused.
            Call(47861, server.Fingerprint, "POST", "/pair", null, old, out code);
            Assert.Equal(403, code);
            string current = server.Code;
            // Renewing at once makes even a fresh, unexpired code invalid.
            server.RenewCode();
            Call(47861, server.Fingerprint, "POST", "/pair", null, current, out code);
            Assert.Equal(403, code);
            var paired = Parse(Call(47861, server.Fingerprint, "POST", "/pair", null, server.Code, out code));
            Assert.Equal(200, code);
            Assert.Equal(settings.token, paired["token"]);
            // An edge between 2048 and MaxEdge still keeps a square thumbnail within MaxPixels.
            using (var image = new Bitmap(2100, 2100)) image.Save(Path.Combine(settings.folder, "square.png"), ImageFormat.Png);
            // Asks for an edge of 3000 on a 2100-pixel square, and the result must still be a
            // valid size.
            using (var thumb = new Bitmap(new MemoryStream(Call(47861, server.Fingerprint, "GET", "/thumb?edge=3000&id=" + ShareServer.Encode("square.png"), settings.token, null, out code))))
                Assert.True(GalleryImageResolution.Valid(thumb.Width, thumb.Height), thumb.Size.ToString());
        }
    }

    [Fact]
    public void TranscodeControlRoutesWantTheToken()
    {
        var settings = new Settings { folder = Folder() };
        using (var server = new ShareServer(settings, true, 47862))
        {
            server.Start();
            string session = Guid.NewGuid().ToString("N");
            int code;
            // Without the token the request is refused before any session is looked up.
            Call(47862, server.Fingerprint, "POST", "/transcode-touch?session=" + session, null, "", out code);
            Assert.Equal(401, code);
            Call(47862, server.Fingerprint, "POST", "/transcode-touch?session=" + session, settings.token, "", out code);
            Assert.Equal(204, code);
            Call(47862, server.Fingerprint, "POST", "/transcode-stop?session=" + session, settings.token, "", out code);
            Assert.Equal(200, code);
            // All three requests are counted, including the one refused with 401.
            Assert.Equal(3, server.Served);
        }
    }

    [Fact]
    public void UpscaleAnswers202ThenTwiceTheSize()
    {
        var settings = new Settings { folder = Folder(), upscale = 1 };
        using (var image = new Bitmap(40, 30)) image.Save(Path.Combine(settings.folder, "small.png"), ImageFormat.Png);
        using (var server = new ShareServer(settings, true, 47863))
        {
            server.Start();
            int code;
            string path = "/upscale?id=" + ShareServer.Encode("small.png");
            Call(47863, server.Fingerprint, "GET", path, settings.token, null, out code);
            // The first request only starts the upscale and answers 202.
            Assert.Equal(202, code);
            byte[] result = null;
            // Polls up to 200 times, 150 ms apart, while the answer is still 202.
            for (int i = 0; i < 200 && code == 202; i++) { Thread.Sleep(150); result = Call(47863, server.Fingerprint, "GET", path, settings.token, null, out code); }
            Assert.Equal(200, code);
            // The 2x result of a 40x30 image is 80x60.
            using (var upscaled = new Bitmap(new MemoryStream(result))) Assert.Equal(new Size(80, 60), upscaled.Size);
        }
    }

    [Fact]
    public void WindowSharesTheFolderAndResumesIt()
    {
        string folder = Folder(), settingsPath = Path.Combine(folder, "settings.json");
        string fingerprint = null;
        // A folder given together with resume starts sharing once, with that folder.
        foreach (var start in new[] { Tuple.Create(folder, false), Tuple.Create((string)null, true), Tuple.Create(folder, true) })
            using (var window = new MainWindow(start.Item1, start.Item2, settingsPath))
            {
                window.ShowInTaskbar = false;
                // A second start would fail with a message box; it is closed and counted as a failure.
                bool box = false;
                // A Windows Forms timer ticks on the UI thread whenever a message loop runs,
                // including a modal box's own loop, so after 3 seconds it can close a box that
                // blocks Show.
                using (var closer = new System.Windows.Forms.Timer { Interval = 3000 })
                {
                    closer.Tick += delegate { foreach (var form in Application.OpenForms.Cast<Form>().Where(open => open != window).ToList()) { box = true; form.Close(); } };
                    closer.Start();
                    window.Show();
                    Application.DoEvents();
                }
                Assert.False(box);
                var labels = window.Controls.OfType<Label>().Select(label => label.Text).ToList();
                // Exactly one label must show a six-digit pairing code.
                string code = labels.Single(text => System.Text.RegularExpressions.Regex.IsMatch(text, "^[0-9]{6}$"));
                string shown = null;
                var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:47831/pair");
                // This callback accepts any certificate and records its fingerprint, so the test
                // can compare it with what the window shows.
                request.ServerCertificateValidationCallback = (sender, cert, chain, errors) => { shown = PcTlsTrust.Fingerprint(cert.GetRawCertData()); return true; };
                // Six bytes, the length of the ASCII code.
                request.Proxy = null; request.Method = "POST"; request.Timeout = 20000; request.ContentLength = 6;
                using (var output = request.GetRequestStream()) output.Write(Encoding.ASCII.GetBytes(code), 0, 6);
                using (var response = (HttpWebResponse)request.GetResponse()) Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The window shows the certificate's security code, and it stays the same after a restart.
                Assert.Contains(labels, text => text.EndsWith(PcTlsTrust.Display(shown)));
                // On the first start fingerprint is null and the check is trivial; every later
                // start must show the same certificate.
                Assert.Equal(fingerprint ?? shown, shown);
                fingerprint = shown;
                window.Close();
            }
    }
}
