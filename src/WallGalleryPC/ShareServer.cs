/*
 * Serves a local folder read-only to paired devices over HTTPS, one request per connection. Start
 * runs Accept on a background task, and Accept hands each connection to Serve on its own task.
 * Serve drops peers outside the LAN, completes a TLS 1.2 handshake with the PC's certificate,
 * reads the request line and headers, and passes them to Route. Route answers /hello and /pair
 * without a token, demands the bearer token for everything else, and confines every id= path to
 * the shared folder. The gate lock guards the pairing code with its issue time and the set of open
 * connections, so Dispose can close everything that Accept has started.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using WallGallery;

namespace WallGalleryPC
{
    /// <summary>
    /// Shares settings.folder read-only over HTTPS with the PC's own certificate: one request per
    /// connection, and every reply ends the connection.
    /// </summary>
    public sealed class ShareServer : IDisposable
    {
        /// <summary>
        /// Compared against the lowercased extension in Kind, so ".JPG" counts as an image.
        /// </summary>
        private static readonly string[] Images = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        private static readonly string[] Videos = { ".mp4", ".m4v", ".mov", ".webm", ".mkv", ".3gp" };
        private readonly Settings settings;
        private readonly X509Certificate2 certificate;
        private readonly TcpListener listener;
        private readonly ImageUpscaler upscaler = new ImageUpscaler();
        private readonly VideoTranscoder transcoder = new VideoTranscoder();
        private readonly object gate = new object();
        /// <summary>
        /// Connections currently being served, kept so Dispose can close them.
        /// </summary>
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        /// <summary>
        /// Volatile so the Accept loop sees a stop made under the lock on another thread.
        /// </summary>
        private volatile bool stopped;
        private string code;
        private DateTime issued;
        /// <summary>
        /// Counts requests whose request line had three parts, whether or not they are then
        /// refused. It is bumped with Interlocked because connections run concurrently.
        /// </summary>
        private int served;

        public ShareServer(Settings settings, bool loopback, int port)
        {
            this.settings = settings;
            certificate = ShareTls.Load(settings);
            Fingerprint = PcTlsTrust.Fingerprint(certificate.RawData);
            listener = new TcpListener(loopback ? IPAddress.Loopback : IPAddress.Any, port);
            // Issues the first code here, so Code and issued are set before any request arrives.
            RenewCode();
        }
        public string Fingerprint { get; private set; }
        public int Served { get { return served; } }
        public string UpscaleStatus { get { return upscaler.Status; } }
        public void ResetUpscale() { upscaler.Reset(); }
        /// <summary>
        /// A code is valid for 10 minutes; an older one is replaced as it is read.
        /// </summary>
        public string Code { get { lock (gate) { if (DateTime.UtcNow - issued > TimeSpan.FromMinutes(10)) RenewCode(); return code; } } }
        public void RenewCode()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // Four random bytes taken modulo 1000000 and padded by D6: 4294967295 gives "967295",
            // and 42 gives "000042". Code and issue time are set together under gate.
            lock (gate) { code = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6"); issued = DateTime.UtcNow; }
        }
        /// <summary>
        /// The serializer throws InvalidOperationException past MaxJsonLength characters; the /list
        /// route relies on that.
        /// </summary>
        public static string Json(object value) { return new JavaScriptSerializer { MaxJsonLength = GalleryCatalogLimits.MaxBytes }.Serialize(value); }
        public static string[] Addresses()
        {
            // Keeps only IPv4 addresses of interfaces that are up, are not loopback, and pass the
            // same LAN test that Serve applies.
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && Lan(a)).Select(a => a.ToString()).ToArray();
        }
        /// <summary>
        /// EscapeDataString also encodes '/', so "trips/a.jpg" becomes "trips%2Fa.jpg"; Route
        /// unescapes query values.
        /// </summary>
        public static string Encode(string path) { return Uri.EscapeDataString(path); }
        public static bool Lan(IPAddress address) { return PcVideoTlsRelay.Lan(address); }

        public void Start()
        {
            // The listener must be started before Accept calls AcceptTcpClient.
            listener.Start();
            Task.Run(Accept);
        }
        private void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                // Dispose stops the listener, which makes AcceptTcpClient throw and ends this
                // loop.
                try { client = listener.AcceptTcpClient(); } catch { break; }
                // Checking stopped under gate means a client accepted just as Dispose runs is
                // closed at once, instead of being added after Dispose has cleared the set.
                lock (gate) { if (stopped) { client.Close(); break; } clients.Add(client); }
                // Any failure in Serve is swallowed. The finally always untracks and closes the
                // client, so each connection carries exactly one request.
                Task.Run(() => { try { Serve(client); } catch { } finally { lock (gate) clients.Remove(client); client.Close(); } });
            }
        }
        private void Serve(TcpClient client)
        {
            // The LAN test runs before TLS; a rejected peer is simply closed with no reply.
            if (!Lan(((IPEndPoint)client.Client.RemoteEndPoint).Address)) return;
            // Timeouts are in milliseconds; a peer that stalls makes reads or writes throw, which
            // ends this connection's task.
            client.ReceiveTimeout = 10000; client.SendTimeout = 15000;
            // With leaveInnerStreamOpen false, disposing the SslStream also closes the network
            // stream.
            using (var secure = new SslStream(client.GetStream(), false))
            {
                // No client certificate is asked for, only TLS 1.2 is accepted, and revocation is
                // not checked.
                secure.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                // One 16384-byte budget, passed by ref to every Line call, so the request line and
                // all the headers draw on the same count.
                int budget = 16384;
                // For example, "GET /list?id=root HTTP/1.1" splits into method, target and
                // version.
                string[] request = PcVideoTlsRelay.Line(secure, ref budget).Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string header;
                while ((header = PcVideoTlsRelay.Line(secure, ref budget)).Length > 0)
                {
                    int colon = header.IndexOf(':');
                    // Lines without a name before the colon are skipped. A repeated header keeps
                    // its last value, and names are matched case-insensitively.
                    if (colon > 0) headers[header.Substring(0, colon)] = header.Substring(colon + 1).Trim();
                }
                // A malformed request line closes the connection without a reply and is not
                // counted.
                if (request.Length != 3) return;
                Interlocked.Increment(ref served);
                // IOException, for example from reading a file or from the transcoder, becomes
                // 500. Anything else becomes 400, such as a missing header or a number that does
                // not parse.
                try { Route(secure, request[0], request[1], headers); }
                catch (IOException) { Reply(secure, 500); }
                catch (Exception) { Reply(secure, 400); }
            }
        }
        private void Route(Stream stream, string method, string target, Dictionary<string, string> headers)
        {
            if (method != "GET" && method != "HEAD" && method != "POST") { Reply(stream, 405); return; }
            int mark = target.IndexOf('?');
            // The route is the method plus the path without its query: "GET /media?id=a.mp4"
            // becomes "GET /media". value serves as the out variable both in get and in the
            // Authorization check.
            string route = method + " " + (mark < 0 ? target : target.Substring(0, mark)), value;
            var query = new Dictionary<string, string>();
            // Pairs without '=' or with an empty name are ignored. Only the value is unescaped,
            // and a later duplicate overwrites an earlier one.
            if (mark >= 0) foreach (string pair in target.Substring(mark + 1).Split('&'))
            {
                int equal = pair.IndexOf('=');
                if (equal > 0) query[pair.Substring(0, equal)] = Uri.UnescapeDataString(pair.Substring(equal + 1));
            }
            // A missing parameter reads as "", so, for example, /thumb without edge= fails
            // int.Parse and gets 400.
            Func<string, string> get = name => query.TryGetValue(name, out value) ? value : "";
            if (route == "GET /hello") { Reply(stream, new { protocol = PcTlsTrust.Protocol, id = settings.id }); return; }
            if (route == "POST /pair")
            {
                // A missing Content-Length throws KeyNotFoundException and a body over 1024 bytes
                // throws ArgumentException; both end as 400.
                int length = int.Parse(headers["Content-Length"], CultureInfo.InvariantCulture);
                if (length < 0 || length > 1024) throw new ArgumentException();
                // Reading Code renews an expired code first, so a code older than ten minutes is
                // refused. The BinaryReader is left undisposed because disposing it would close
                // the TLS stream before the reply.
                if (Encoding.UTF8.GetString(new BinaryReader(stream).ReadBytes(length)).Trim() != Code) Reply(stream, 403);
                else Reply(stream, new { token = settings.token, id = settings.id });
                return;
            }
            // The token is read from settings at each request, so a new token revokes the old.
            if (!headers.TryGetValue("Authorization", out value) || value != "Bearer " + settings.token) { Reply(stream, 401); return; }
            // Trimming the separator makes "C:\Share\" and "C:\Share" the same root.
            string root = Path.GetFullPath(settings.folder).TrimEnd(Path.DirectorySeparatorChar);
            // GetFullPath resolves "..", so "a/../b.png" becomes root\b.png. An absolute id
            // replaces root in Path.Combine and is then caught by the check below.
            string id = get("id"), path = id == "root" ? root : Path.GetFullPath(Path.Combine(root, id));
            // The separator is appended so that a sibling such as "C:\Share2" does not pass as
            // lying under "C:\Share".
            if (path != root && !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { Reply(stream, 403); return; }
            // A path that does not exist gets a null kind, so every route that needs a kind falls
            // through to 404.
            string kind = Kind(Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path));
            if (route == "GET /list" && kind == "folder")
            {
                // Each entry's id is its path under the shared folder, as the id= parameter takes it.
                string prefix = path == root ? "" : path.Substring(root.Length + 1).Replace('\\', '/') + "/";
                // Entries of no listed kind are dropped, and the rest are sorted
                // case-insensitively by name. With root C:\Share and path C:\Share\trips\2019, the
                // entry "a.jpg" gets the id "trips/2019/a.jpg".
                var entries = new DirectoryInfo(path).EnumerateFileSystemInfos().Select(item => new { name = item.Name, kind = Kind(item), id = prefix + item.Name })
                    .Where(entry => entry.kind != null).OrderBy(entry => entry.name, StringComparer.OrdinalIgnoreCase).ToList();
                // Stays null when there are too many entries or the serializer overflows; either
                // way the reply is 413.
                byte[] body = null;
                // The serializer throws past MaxJsonLength characters; the UTF-8 bytes are checked too.
                try { if (entries.Count <= GalleryCatalogLimits.MaxEntries) body = Encoding.UTF8.GetBytes(Json(new { entries })); }
                catch (InvalidOperationException) { }
                if (body == null || body.Length > GalleryCatalogLimits.MaxBytes) Reply(stream, 413);
                else Reply(stream, 200, body, "Content-Type: application/json; charset=utf-8\r\n");
            }
            else if (route == "GET /thumb" && kind == "image")
                using (var image = Image.FromFile(path)) Reply(stream, 200, Png(image, int.Parse(get("edge"), CultureInfo.InvariantCulture)), "Content-Type: image/png\r\n");
            else if ((route == "GET /media" || route == "HEAD /media") && (kind == "image" || kind == "video")) Media(stream, path, method == "HEAD", headers);
            else if (route == "GET /upscale" && kind == "image")
            {
                byte[] bytes; string tag, known;
                // A missing If-None-Match is passed on as "".
                headers.TryGetValue("If-None-Match", out known);
                // Only images that stay within 2048px after the 2x model are sent to the worker.
                int status = upscaler.Get(path, settings.upscale, known ?? "", delegate
                {
                    using (var image = Image.FromFile(path)) return GalleryImageResolution.ValidTier(image.Width, image.Height, 1024) ? Png(image, 1024) : null;
                }, out bytes, out tag);
                // A 200 carries the PNG and its ETag, and a 304 only the ETag. Any other status,
                // such as 202 while the work is pending, has an empty body.
                Reply(stream, status, status == 200 ? bytes : null, status == 200 ? "Content-Type: image/png\r\nETag: " + tag + "\r\n" : status == 304 ? "ETag: " + tag + "\r\n" : "");
            }
            else if (route == "GET /info" && kind == "video") Reply(stream, VideoTranscoder.Inspect(path));
            // The transcoder writes its own status line and headers.
            else if ((route == "GET /transcode" || route == "HEAD /transcode") && kind == "video")
                transcoder.Stream(stream, path, get("session"), double.Parse(get("start"), CultureInfo.InvariantCulture), method == "HEAD");
            else if (route == "POST /transcode-touch") { transcoder.Touch(get("session")); Reply(stream, 204); }
            else if (route == "POST /transcode-stop") { transcoder.Stop(get("session")); Reply(stream, 200); }
            else Reply(stream, 404);
        }
        /// <summary>
        /// What the listing shows: folders, images and videos, leaving out "._" metadata files.
        /// </summary>
        private static string Kind(FileSystemInfo item)
        {
            // Returns null for missing items and for names such as "._IMG_1.jpg".
            if (!item.Exists || item.Name.StartsWith("._", StringComparison.Ordinal)) return null;
            if (item is DirectoryInfo) return "folder";
            string extension = item.Extension.ToLowerInvariant();
            // A name that VideoTranscoder.Legacy accepts also counts as video even when its
            // extension is not in Videos.
            return Images.Contains(extension) ? "image" : Videos.Contains(extension) || VideoTranscoder.Legacy(item.Name) ? "video" : null;
        }
        private static byte[] Png(Image image, int edge)
        {
            int width, height;
            // Fit picks the output size for the requested edge; the bitmap is drawn at exactly
            // that size.
            GalleryImageResolution.Fit(image.Width, image.Height, edge, out width, out height);
            using (var bitmap = new Bitmap(width, height))
            using (var output = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(image, 0, 0, width, height);
                }
                bitmap.Save(output, ImageFormat.Png);
                // The PNG bytes are copied out before the bitmap and the stream are disposed.
                return output.ToArray();
            }
        }
        /// <summary>
        /// Serves one byte range at most: "bytes=a-b", "bytes=a-" or the last n bytes "bytes=-n".
        /// </summary>
        private static void Media(Stream stream, string path, bool head, Dictionary<string, string> headers)
        {
            using (var file = File.OpenRead(path))
            {
                // By default the whole file is sent. For an empty file last is -1, so a plain
                // request gets 200 with Content-Length 0.
                long length = file.Length, first = 0, last = length - 1;
                string range, extra = "Content-Type: " + MimeMapping.GetMimeMapping(path) + "\r\nAccept-Ranges: bytes\r\n";
                int status = 200;
                if (headers.TryGetValue("Range", out range))
                {
                    // On a 1000-byte file, "bytes=100-199" gives 100..199, "bytes=100-" gives
                    // 100..999, "bytes=-300" gives 700..999, "bytes=-5000" gives 0..999, and
                    // "bytes=0-99999" is cut to 0..999.
                    Match match = Regex.Match(range, @"^bytes=(\d*)-(\d*)$");
                    if (match.Success && match.Groups[1].Length > 0)
                    {
                        // Digits too large for a long throw OverflowException, which Serve turns
                        // into 400.
                        first = long.Parse(match.Groups[1].Value);
                        if (match.Groups[2].Length > 0) last = Math.Min(last, long.Parse(match.Groups[2].Value));
                    }
                    else if (match.Success && match.Groups[2].Length > 0) first = Math.Max(0, length - long.Parse(match.Groups[2].Value));
                    else first = length;
                    // A reversed range such as "bytes=500-100" is also refused with 416.
                    if (first >= length || first > last) { Reply(stream, 416, null, "Content-Range: bytes */" + length + "\r\n"); return; }
                    status = 206;
                    extra += "Content-Range: bytes " + first + "-" + last + "/" + length + "\r\n";
                }
                // HEAD gets the same status and Content-Length as GET, with no body.
                Head(stream, status, last - first + 1, extra);
                if (!head)
                {
                    file.Position = first;
                    var buffer = new byte[65536];
                    for (long left = last - first + 1; left > 0; )
                    {
                        // Never reads past the range. If the file shrinks, the loop stops early
                        // even though Content-Length has already been sent.
                        int n = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                        if (n <= 0) break;
                        stream.Write(buffer, 0, n); left -= n;
                    }
                }
                stream.Flush();
            }
        }
        private static void Head(Stream stream, int status, long length, string headers)
        {
            // Each extra header must end in CRLF. Connection: close matches the
            // one-request-per-connection handling.
            byte[] raw = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + HttpWorkerRequest.GetStatusDescription(status) + "\r\n" + headers + "Content-Length: " + length + "\r\nConnection: close\r\n\r\n");
            stream.Write(raw, 0, raw.Length);
        }
        private static void Reply(Stream stream, int status, byte[] body = null, string headers = "")
        {
            body = body ?? new byte[0];
            Head(stream, status, body.Length, headers); stream.Write(body, 0, body.Length); stream.Flush();
        }
        private static void Reply(Stream stream, object value) { Reply(stream, 200, Encoding.UTF8.GetBytes(Json(value)), "Content-Type: application/json; charset=utf-8\r\n"); }

        /// <summary>
        /// Stopping the listener ends Accept; closing the tracked clients ends their connections.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                // A second Dispose returns here. Holding gate while stopping keeps Accept from
                // adding a client after the set is cleared.
                if (stopped) return; stopped = true; listener.Stop();
                foreach (var client in clients) client.Close(); clients.Clear();
            }
            // Helpers and the certificate are disposed outside the lock, once no new connection
            // can be tracked.
            upscaler.Dispose(); transcoder.Dispose(); certificate.Dispose();
        }
    }
}
