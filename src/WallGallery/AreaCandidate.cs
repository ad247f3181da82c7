/*
 * Provides size limits for gallery images, SHA-256 certificate pinning, and a loopback HTTP relay
 * that forwards one fixed media request to a LAN host over TLS 1.2 with a pinned certificate. The
 * relay constructor validates the target, listens on an ephemeral loopback port and publishes a
 * Url carrying a random ticket. Accept hands each connection to Forward on a worker task, allowing
 * four at once. Forward checks the local request, rebuilds the upstream request with the stored
 * path and bearer token, and streams the reply back. Dispose sets the shared stopped flag and
 * closes the listener and every tracked socket.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WallGallery
{
    public static class GalleryImageResolution
    {
        public const int MaxEdge = 4096;
        public const long MaxPixels = 4194304;
        /// <summary>
        /// Both edges must lie in 1..MaxEdge and their product must not exceed MaxPixels; for
        /// example 4096 × 1024 passes, while 4096 × 2048 fails the pixel cap.
        /// </summary>
        public static bool Valid(int w, int h)
        {
            return w > 0 && h > 0 && w <= MaxEdge && h <= MaxEdge && (long)w * h <= MaxPixels;
        }
        public static bool ValidTier(int w, int h, int tier)
        {
            // Tiers of 2048 or more apply only the general limits; a smaller tier also bounds each
            // edge, so tier 512 rejects 600 × 400.
            return Valid(w, h) && (tier >= 2048 || (w <= tier && h <= tier));
        }
        public static void Fit(int w, int h, int request, out int width, out int height)
        {
            if (w < 1 || h < 1 || request < 1) throw new ArgumentOutOfRangeException();
            // The first cap shrinks the longer edge to the request and never enlarges; for example
            // 3000 × 1500 with request 1000 gives scale 1/3.
            double scale = Math.Min(1.0, (double)request / Math.Max(w, h));
            // The pixel cap tightens the scale whenever the scaled image would pass MaxPixels. For
            // example, 4096 × 4096 with request 4096 gives sqrt(0.25) = 0.5, which yields 2048 ×
            // 2048.
            scale = Math.Min(scale, Math.Sqrt(MaxPixels / ((double)w * h)));
            // Flooring can round a very thin edge to zero, so each dimension is held at 1 or more.
            width = Math.Max(1, (int)Math.Floor(w * scale));
            height = Math.Max(1, (int)Math.Floor(h * scale));
        }
    }

    public static class PcTlsTrust
    {
        public const string Protocol = "wallgallery-pc-tls-2";
        public static string Fingerprint(byte[] der)
        {
            // Produces 64 lowercase hex characters with no separators, the same form ValidPin
            // accepts.
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(der)).Replace("-", "").ToLowerInvariant();
        }
        public static bool ValidPin(string value)
        {
            // Only lowercase hex is accepted, so an uppercase pin is rejected rather than
            // normalised.
            if (value == null || value.Length != 64) return false;
            foreach (var ch in value) if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
            return true;
        }
        public static bool Matches(byte[] der, string expected)
        {
            if (!ValidPin(expected) || der == null) return false;
            try
            {
                // A parse failure throws and the catch turns it into a mismatch.
                using (var cert = new X509Certificate2(der))
                {
                    // A certificate outside its validity window fails before its hash is compared.
                    if (DateTime.UtcNow < cert.NotBefore.ToUniversalTime() || DateTime.UtcNow > cert.NotAfter.ToUniversalTime()) return false;
                    string actual = Fingerprint(cert.RawData);
                    int diff = 0;
                    // All 64 characters are combined with OR, so the loop runs to the end whatever
                    // position differs.
                    for (int i = 0; i < 64; i++) diff |= actual[i] ^ expected[i];
                    return diff == 0;
                }
            }
            catch { return false; }
        }
        public static string Display(string pin)
        {
            // Only the first 16 hex characters are shown, as four uppercase groups of four.
            if (!ValidPin(pin)) return "INVALID";
            return (pin.Substring(0, 4) + " " + pin.Substring(4, 4) + " " + pin.Substring(8, 4) + " " + pin.Substring(12, 4)).ToUpperInvariant();
        }
    }

    public sealed class PcVideoTlsRelay : IDisposable
    {
        /// <summary>
        /// The ticket is the random path segment a local client must request; path and token are
        /// sent upstream unchanged.
        /// </summary>
        private readonly string host, pin, path, token, ticket;
        private readonly int port;
        private readonly TcpListener listener;
        private readonly object gate = new object();
        private readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();
        private volatile bool stopped;
        /// <summary>
        /// Counts running Forward tasks; read and changed only under gate.
        /// </summary>
        private int active;
        public string Url { get; private set; }
        public PcVideoTlsRelay(string host, int port, string pin, string path, string token)
        {
            IPAddress address;
            // The host must be an IPv4 literal in a Lan range, the token must have pin format, and
            // the path must carry one of two prefixes and no CR, LF or space, because it is
            // spliced into the upstream request line.
            if (!IPAddress.TryParse(host, out address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || !Lan(address) ||
                !PcTlsTrust.ValidPin(pin) || !PcTlsTrust.ValidPin(token) || port < 1 || port > 65535 ||
                path == null || (!path.StartsWith("/media?id=", StringComparison.Ordinal) && !path.StartsWith("/transcode?id=", StringComparison.Ordinal))
                || path.IndexOfAny(new[] { '\r', '\n', ' ' }) >= 0) throw new IOException("Invalid TLS media source");
            this.host = host; this.port = port; this.pin = pin; this.path = path; this.token = token;
            byte[] seed = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(seed);
            ticket = BitConverter.ToString(seed).Replace("-", "");
            // Port 0 lets the system choose a free port, which Url then reports.
            listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(4);
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + ticket;
            Task.Run(Accept);
        }
        internal static bool Lan(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            // Accepts 127/8, 10/8, 172.16/12 and 192.168/16.
            return b[0] == 127 || b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }
        private void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                // Dispose stops the listener, making AcceptTcpClient throw and ending the loop.
                try { client = listener.AcceptTcpClient(); } catch { break; }
                bool overloaded;
                // Checking and registering under gate stops Dispose from missing a client accepted
                // during shutdown.
                lock (gate) { overloaded = stopped || active >= 4; if (!overloaded) { clients.Add(client); active++; } }
                if (overloaded) { client.Close(); continue; }
                // The finally block unregisters and decrements active even when Forward throws.
                Task.Run(() => { try { Forward(client); } catch { } finally { lock (gate) { clients.Remove(client); active--; } client.Close(); } });
            }
        }
        /// <summary>
        /// Reads byte by byte up to LF and strips a trailing CR; the budget is shared by reference
        /// across calls, so 16384 bounds a request line plus all headers together.
        /// </summary>
        internal static string Line(Stream stream, ref int budget)
        {
            var bytes = new List<byte>();
            while (budget-- > 0)
            {
                int b = stream.ReadByte(); if (b < 0) throw new IOException();
                if (b == 10) return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                bytes.Add((byte)b);
            }
            throw new IOException("Header limit");
        }
        private void Forward(TcpClient client)
        {
            client.ReceiveTimeout = 10000; client.SendTimeout = 15000;
            using (var local = client.GetStream())
            {
                int requestBudget = 16384; string[] request = Line(local, ref requestBudget).Split(' ');
                // Anything other than GET or HEAD on the exact ticket path is closed with no
                // response.
                if (request.Length != 3 || (request[0] != "GET" && request[0] != "HEAD") || request[1] != "/" + ticket) return;
                string range = null, localHost = null; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); string header;
                while ((header = Line(local, ref requestBudget)).Length > 0)
                {
                    int colon = header.IndexOf(':'); if (colon <= 0) return;
                    // A repeated header name, compared without case, drops the connection.
                    string name = header.Substring(0, colon); if (!names.Add(name)) return;
                    string value = header.Substring(colon + 1).Trim();
                    if (name.Equals("Range", StringComparison.OrdinalIgnoreCase)) range = value;
                    if (name.Equals("Host", StringComparison.OrdinalIgnoreCase)) localHost = value;
                }
                // The Host header must name the loopback address and this listener's port exactly.
                if (localHost != "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port) return;
                if (range != null)
                {
                    // Only a bytes= range of digits and dashes passes, such as bytes=0-1023;
                    // commas and spaces are refused.
                    if (!range.StartsWith("bytes=", StringComparison.Ordinal) || range.Length > 100) return;
                    foreach (char ch in range.Substring("bytes=".Length)) if (!((ch >= '0' && ch <= '9') || ch == '-')) return;
                }
                using (var upstream = new TcpClient())
                {
                    // Registering upstream lets Dispose close it mid-transfer and end a blocked
                    // read.
                    lock (gate) { if (stopped) return; clients.Add(upstream); }
                    try
                    {
                        var result = upstream.BeginConnect(host, port, null, null);
                        using (result.AsyncWaitHandle) if (!result.AsyncWaitHandle.WaitOne(8000)) throw new IOException("Connect timeout");
                        upstream.EndConnect(result);
                        upstream.ReceiveTimeout = 20000; upstream.SendTimeout = 15000;
                        // The callback ignores chain and name errors and accepts only a
                        // certificate matching the pin.
                        var secure = new SslStream(upstream.GetStream(), false, delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors) { return certificate != null && PcTlsTrust.Matches(certificate.GetRawCertData(), pin); });
                        using (secure)
                        {
                            secure.AuthenticateAsClient("Wall Gallery PC", null, System.Security.Authentication.SslProtocols.Tls12, false);
                            // Only the method and Range come from the local client; path, host and
                            // token come from the constructor.
                            string upstreamRequest = request[0] + " " + path + " HTTP/1.1\r\nHost: " + host + ":" + port + "\r\nAuthorization: Bearer " + token + "\r\nConnection: close\r\n" + (range == null ? "" : "Range: " + range + "\r\n") + "\r\n";
                            byte[] raw = Encoding.ASCII.GetBytes(upstreamRequest); secure.Write(raw, 0, raw.Length); secure.Flush();
                            int responseBudget = 16384; string status = Line(secure, ref responseBudget); string[] parts = status.Split(' '); int code;
                            // Statuses other than 200, 206 and 416 abort before anything is
                            // written to the local client.
                            if (parts.Length < 2 || !int.TryParse(parts[1], out code) || (code != 200 && code != 206 && code != 416)) throw new IOException("Media denied");
                            var headers = new StringBuilder(status + "\r\n"); string response;
                            while ((response = Line(secure, ref responseBudget)).Length > 0)
                            {
                                // A response carrying a Location header is dropped.
                                if (response.StartsWith("Location:", StringComparison.OrdinalIgnoreCase)) throw new IOException("Redirect denied");
                                headers.Append(response).Append("\r\n");
                            }
                            headers.Append("\r\n"); raw = Encoding.ASCII.GetBytes(headers.ToString()); local.Write(raw, 0, raw.Length);
                            // HEAD ends after headers; otherwise the body is copied in 64 KiB
                            // chunks until upstream closes or the relay stops.
                            if (request[0] == "HEAD") return; var buffer = new byte[65536]; int n;
                            while (!stopped && (n = secure.Read(buffer, 0, buffer.Length)) > 0) local.Write(buffer, 0, n);
                        }
                    }
                    finally { lock (gate) clients.Remove(upstream); }
                }
            }
        }
        public void Dispose()
        {
            lock (gate)
            {
                // A second Dispose returns at once.
                if (stopped) return; stopped = true; listener.Stop();
                foreach (var client in clients) client.Close(); clients.Clear();
            }
        }
    }
}
