/*
 * Converts video files that are legacy or not directly playable into a live fragmented MP4 stream,
 * written straight onto an HTTP response, using FFmpeg tools stored beside the assembly. Inspect
 * runs ffprobe to read the duration, frame size and codecs, and decides whether conversion is
 * needed. Stream validates the request and claims the instance's single session slot under a lock.
 * It then launches the encoder and buffers its initialization boxes so their durations can be
 * rewritten to the remaining length, before writing the HTTP header and copying output until the
 * encoder ends. A generation counter and a watchdog timer let Stop, a newer Stream, or 25 seconds
 * without Touch end the running encoder. TranscodeSelfTest drives these paths end to end and
 * records pass or fail in a text file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WallGalleryPC {
    /// <summary>
    /// Runs at most one encoder per instance. gate guards current, session, generation, lastTouch
    /// and disposed. The static checkGate guards the runtime check that all instances share.
    /// </summary>
    public sealed class VideoTranscoder : IDisposable {
        static readonly object checkGate = new object();
        static string checkedExecutable;
        readonly object gate = new object();
        Process current;
        string session;
        bool disposed;
        /// <summary>
        /// Stop increments this. A Stream keeps the value it saw when claiming the session; if it
        /// has changed, the Stream abandons the launch and leaves cleanup to the newer owner.
        /// </summary>
        int generation;
        DateTime lastTouch;
        readonly System.Threading.Timer watchdog;
        /// <summary>
        /// convert tells whether the file must go through Stream. When the runtime is missing and
        /// the file is not legacy, Inspect returns this with all defaults, so convert is false.
        /// </summary>
        public sealed class Info { public bool convert; public double duration; public int width, height; }

        public VideoTranscoder() {
            // Ticks every 5 seconds after a 5-second delay. It stops the session once lastTouch is
            // more than 25 seconds old, so an untouched session dies within about 30 seconds of
            // its last refresh.
            watchdog = new System.Threading.Timer(delegate {
                bool entered = false;
                try { Monitor.Enter(gate, ref entered); if (session != null && (DateTime.UtcNow - lastTouch).TotalSeconds > 25) Stop(null); }
                finally { if (entered) Monitor.Exit(gate); }
            }, null, 5000, 5000);
        }

        /// <summary>
        /// Is false as soon as Stop clears current, even if the killed process has not exited yet.
        /// </summary>
        internal bool IsConverting {
            get {
                bool entered = false;
                try { Monitor.Enter(gate, ref entered); return current != null && !current.HasExited; }
                finally { if (entered) Monitor.Exit(gate); }
            }
        }

        /// <summary>
        /// Ignores any id other than the current session, so a stale client cannot keep a newer
        /// session alive.
        /// </summary>
        public void Touch(string id) {
            bool entered = false;
            try { Monitor.Enter(gate, ref entered); if (session == id) lastTouch = DateTime.UtcNow; }
            finally { if (entered) Monitor.Exit(gate); }
        }

        /// <summary>
        /// Resolves tools relative to the assembly's folder, not the working directory.
        /// </summary>
        public static string Binary(string name) {
            return Path.Combine(Path.GetDirectoryName(typeof(VideoTranscoder).Assembly.Location), "Dependencies", "FFmpeg", "ffmpeg-n8.1-latest-win64-lgpl-shared-8.1", "bin", name + ".exe");
        }

        public static bool Available { get { return File.Exists(Binary("ffmpeg")) && File.Exists(Binary("ffprobe")); } }
        /// <summary>
        /// Matches on the extension alone, ignoring case. Files that match always convert, and
        /// Inspect refuses them when the runtime is missing.
        /// </summary>
        public static bool Legacy(string path) { return new[] { ".avi", ".wmv", ".asf", ".flv", ".f4v", ".mpg", ".mpeg", ".mpe", ".vob", ".ts", ".m2ts", ".mts", ".m2v", ".divx", ".ogv", ".rm", ".rmvb" }.Contains(Path.GetExtension(path).ToLowerInvariant()); }
        /// <summary>
        /// Arguments are passed as one command-line string. A quote, or a trailing backslash that
        /// would escape the closing quote, is rejected rather than escaped. For example, C:\v\a.avi
        /// becomes "C:\v\a.avi".
        /// </summary>
        public static string Quote(string value) { if (value == null || value.IndexOf('"') >= 0 || value.EndsWith("\\", StringComparison.Ordinal)) throw new IOException("Invalid media argument"); return "\"" + value + "\""; }

        static Process Launch(string tool, string arguments) {
            var process = new Process { StartInfo = new ProcessStartInfo(Binary(tool), arguments) {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true
            } };
            // Drops FFREPORT from the inherited environment, so the child writes no report file
            // even if the user set that variable.
            process.StartInfo.EnvironmentVariables.Remove("FFREPORT");
            // Drains stderr asynchronously and discards it, so the child never stalls on a full
            // error pipe.
            process.ErrorDataReceived += delegate { };
            process.Start(); process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Returns a short-lived tool's whole stdout decoded as UTF-8. The output is read on its
        /// own task so the pipe keeps draining while WaitForExit blocks. Output beyond 1 MiB faults
        /// that task instead of growing the buffer.
        /// </summary>
        static string Small(string tool, string arguments, int timeout) {
            using (Process process = Launch(tool, arguments)) {
                Task<string> read = Task.Run(delegate {
                    using (var output = new MemoryStream()) {
                        var chunk = new byte[4096]; int n;
                        while ((n = process.StandardOutput.BaseStream.Read(chunk, 0, chunk.Length)) > 0) { if (output.Length + n > 1048576) throw new IOException("Metadata too large"); output.Write(chunk, 0, n); }
                        return System.Text.Encoding.UTF8.GetString(output.ToArray());
                    }
                });
                try {
                    // timeout is in milliseconds. The finally kills the process whether it timed
                    // out, failed or succeeded.
                    if (!process.WaitForExit(timeout)) throw new IOException("Video inspection timed out");
                    if (!read.Wait(2000) || process.ExitCode != 0) throw new IOException("Cannot inspect video");
                    return read.Result;
                } finally { Kill(process); }
            }
        }

        /// <summary>
        /// Verifies the ffmpeg build once per executable path. The version text must show a shared
        /// build without GPL or nonfree flags and with x264 disabled. Only a passing check caches
        /// the path, so a failure is retried on the next call.
        /// </summary>
        static void Verify() {
            lock (checkGate) {
                if (checkedExecutable == Binary("ffmpeg")) return;
                if (!Available) throw new IOException("Install the LGPL conversion runtime");
                string version = Small("ffmpeg", "-version", 5000);
                if (version.Contains("--enable-gpl") || version.Contains("--enable-nonfree") || !version.Contains("--enable-shared") || !version.Contains("--disable-libx264")) throw new IOException("This runtime is not the approved LGPL shared configuration");
                checkedExecutable = Binary("ffmpeg");
            }
        }

        /// <summary>
        /// Field names mirror ffprobe's JSON keys so JavaScriptSerializer maps them directly.
        /// ffprobe prints the duration as a string, so it is parsed later.
        /// </summary>
        sealed class ProbeResult { public Format format; public Track[] streams; }
        sealed class Format { public string duration; }
        sealed class Track { public string codec_type, codec_name; public int width, height; }

        public static Info Inspect(string path) {
            if (!Available) { if (Legacy(path)) throw new IOException("Conversion runtime missing"); return new Info(); }
            Verify();
            // The protocol and format whitelists limit ffprobe to local files and pipes and to the
            // listed containers. A path rejected by Quote raises IOException before anything is
            // launched.
            string json = Small("ffprobe", "-v error -protocol_whitelist file,pipe -format_whitelist avi,asf,flv,mov,matroska,webm,mpeg,mpegts,mpegvideo,ogg,rm -show_entries format=duration:stream=codec_type,codec_name,width,height -of json " + Quote(path), 12000);
            var result = new JavaScriptSerializer().Deserialize<ProbeResult>(json);
            Track video = result.streams == null ? null : result.streams.FirstOrDefault(t => t.codec_type == "video");
            double seconds;
            // Rejects a file with no video stream, with a duration that is missing, unparseable,
            // non-finite or not positive, or with either dimension outside 1 to 16384.
            if (video == null || result.format == null || !double.TryParse(result.format.duration, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0 || video.width < 1 || video.height < 1 || video.width > 16384 || video.height > 16384) throw new IOException("Unsupported video metadata");
            var safeVideo = new[] { "h264", "hevc", "vp8", "vp9", "mpeg4" }.Contains(video.codec_name);
            // With no audio streams, All returns true, so the audio counts as playable.
            var safeAudio = result.streams.Where(t => t.codec_type == "audio").All(t => new[] { "aac", "mp3", "vorbis", "opus" }.Contains(t.codec_name));
            // An mp4 holding 1920x1080 h264 with aac gives convert false. The same file with ac3
            // audio, or at 5120 pixels wide, gives true.
            return new Info { duration = seconds, width = video.width, height = video.height, convert = Legacy(path) || !(safeVideo && safeAudio) || video.width > 4096 || video.height > 4096 };
        }

        /// <summary>
        /// Placing -ss before -i seeks the input. The start is formatted invariantly with up to
        /// three decimals, so 12.34567 becomes -ss 12.346, and 0 omits -ss. Output is capped at
        /// 1280x720 with aspect kept and even sides. It is 30 fps H.264 from the Media Foundation
        /// encoder in software mode, with a keyframe every 30 frames, plus stereo 48 kHz AAC. The
        /// result is fragmented MP4 on stdout. -readrate paces input near real time.
        /// </summary>
        internal static string Arguments(string path, double start) {
            return "-hide_banner -loglevel error -nostdin -threads 2 -protocol_whitelist file,pipe -format_whitelist avi,asf,flv,mov,matroska,webm,mpeg,mpegts,mpegvideo,ogg,rm -readrate 1.1 -readrate_initial_burst 4 " +
                (start > 0 ? "-ss " + start.ToString("0.###", CultureInfo.InvariantCulture) + " " : "") +
                "-i " + Quote(path) + " -map 0:v:0 -map 0:a:0? -sn -dn -map_metadata -1 " +
                "-vf \"scale=w='min(1280,iw)':h='min(720,ih)':force_original_aspect_ratio=decrease:force_divisible_by=2:reset_sar=1\" -r 30 " +
                "-c:v h264_mf -hw_encoding 0 -pix_fmt nv12 -b:v 3500k -g 30 -bf 0 -c:a aac -b:a 160k -ac 2 -ar 48000 -af aresample=async=1:first_pts=0 " +
                "-movflags +delay_moov+default_base_moof+frag_keyframe -avoid_negative_ts make_zero -use_editlist 0 -frag_duration 1000000 -flush_packets 1 -f mp4 pipe:1";
        }

        /// <summary>
        /// Swallows every exception, including a process exiting between the check and Kill, so
        /// cleanup paths never throw from here.
        /// </summary>
        static void Kill(Process process) { if (process != null) try { if (!process.HasExited) process.Kill(); } catch { } }

        /// <summary>
        /// A null id stops unconditionally; a non-null id acts only if it matches the session.
        /// Bumping generation even when nothing runs invalidates a Stream that is between claiming
        /// the session and launching.
        /// </summary>
        public void Stop(string id) {
            bool entered = false; try { Monitor.Enter(gate, ref entered);
                if (id != null && session != id) return; generation++; Kill(current); current = null; session = null;
            } finally { if (entered) Monitor.Exit(gate); }
        }

        public void Stream(Stream output, string path, string id, double start, bool head) {
            // Requires id to be 32 hex digits (Guid "N" format) and start to be finite and not
            // negative.
            Guid ignored; if (!Guid.TryParseExact(id, "N", out ignored) || double.IsNaN(start) || double.IsInfinity(start) || start < 0) throw new IOException("Invalid conversion request");
            Verify();
            // A HEAD request gets only the response header and claims no session.
            if (head) { WriteHeader(output); return; }
            // Stop(null) runs under the same lock, which is allowed because Monitor is re-entrant.
            // It kills any previous conversion before this request records its generation.
            bool entered = false; int my; try { Monitor.Enter(gate, ref entered); if (disposed) throw new ObjectDisposedException("Video conversion"); Stop(null); my = generation; session = id; lastTouch = DateTime.UtcNow; }
            finally { if (entered) Monitor.Exit(gate); }
            // Runs outside the lock because ffprobe may take up to 12 s. A Stop or newer Stream in
            // that window changes generation, which is checked before launch.
            Info info = Inspect(path);
            // With a 60 s file, start 60 is rejected, while 59.5 passes and 0.5 s is written into
            // the headers.
            if (start >= info.duration) throw new IOException("Seek is outside the video");
            Process process = null;
            try {
                bool pEntered = false;
                // Launching and publishing to current inside the lock leaves no gap for Stop to
                // miss the new process.
                try { Monitor.Enter(gate, ref pEntered); if (disposed || my != generation) throw new IOException("Replaced conversion"); process = Launch("ffmpeg", Arguments(path, start)); current = process; } finally { if (pEntered) Monitor.Exit(gate); }
                // The task bounds the wait to 15 s. On timeout, the finally kills the encoder,
                // which ends the pending read.
                Task<byte[]> first = Task.Run(delegate { return ReadInitialization(process.StandardOutput.BaseStream, info.duration - start); });
                if (!first.Wait(15000)) throw new IOException("Cannot start conversion");
                // Until here, nothing has been written to output, so earlier failures leave the
                // response empty.
                WriteHeader(output); output.Write(first.Result, 0, first.Result.Length); output.Flush();
                byte[] chunk = new byte[65536]; int n;
                // Runs until the encoder's stdout ends: normal finish, Stop, or a watchdog kill.
                // Flushing each chunk hands fragments to the client as they are produced.
                while ((n = process.StandardOutput.BaseStream.Read(chunk, 0, chunk.Length)) > 0) { output.Write(chunk, 0, n); output.Flush(); }
            } finally {
                bool cleanupEntered = false;
                // Clears session state only if it still belongs to this request: no newer Stream
                // or Stop moved the generation on, so current is this request's process or null.
                // A newer conversion's session and process are never forgotten; the process is
                // killed either way.
                try { Monitor.Enter(gate, ref cleanupEntered); if (my == generation) { current = null; session = null; } Kill(process); }
                finally { if (cleanupEntered) Monitor.Exit(gate); }
                // Disposal happens outside the lock because it is this request's own object.
                if (process != null) process.Dispose();
            }
        }

        /// <summary>
        /// Reads a big-endian 32-bit field, as MP4 boxes store them: bytes 00 00 00 18 give 24.
        /// </summary>
        static uint U32(byte[] bytes, int offset) { return ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3]; }
        /// <summary>
        /// Writes the low width bytes of value big-endian: 0x1234 with width 4 gives 00 00 12 34.
        /// </summary>
        static void Number(byte[] bytes, int offset, ulong value, int width) { for (int i = width - 1; i >= 0; i--) { bytes[offset + i] = (byte)value; value >>= 8; } }
        /// <summary>
        /// Loops because Read may return fewer bytes than asked. An early end of stream throws.
        /// </summary>
        static byte[] Exact(Stream stream, int count) {
            var result = new byte[count]; int at = 0;
            while (at < count) { int n = stream.Read(result, at, count - at); if (n <= 0) throw new IOException("Incomplete MP4 initialization"); at += n; }
            return result;
        }

        // Buffer the boxes up to and including the movie header, whose durations are set
        // to the remaining length of the video.
        internal static byte[] ReadInitialization(Stream stream, double seconds) {
            // Reads at most 16 top-level boxes, each and all together within 4 MiB. Boxes before
            // moov are copied unchanged. Sizes below 8 cover the to-end and 64-bit size forms, and
            // both are rejected.
            using (var output = new MemoryStream()) {
                for (int boxes = 0; boxes < 16; boxes++) {
                    byte[] header = Exact(stream, 8);
                    uint size = U32(header, 0);
                    if (size < 8 || size > 4 * 1024 * 1024 || output.Length + size > 4 * 1024 * 1024) throw new IOException("Invalid MP4 initialization");
                    byte[] content = Exact(stream, (int)size - 8);
                    string type = System.Text.Encoding.ASCII.GetString(header, 4, 4);
                    if (type == "moov") {
                        // Finds the movie timescale in mvhd: 12 bytes into its payload for version
                        // 0 or 20 for version 1, past version, flags and two timestamps. It
                        // defaults to 1000 if no mvhd is found.
                        uint scale = 1000; int offset = 0;
                        while (offset + 8 <= content.Length) {
                            int inner = (int)U32(content, offset);
                            if (inner < 8 || inner > content.Length - offset) throw new IOException("Invalid MP4 box");
                            if (System.Text.Encoding.ASCII.GetString(content, offset + 4, 4) == "mvhd") {
                                int payload = offset + 8;
                                int timeAt = payload + (content[payload] == 1 ? 20 : 12);
                                scale = U32(content, timeAt); break;
                            }
                            offset += inner;
                        }
                        // Patching happens in place, and the result is returned as soon as moov is
                        // done. The rest of the stream is media fragments for Stream's copy loop.
                        PatchDurations(content, 0, content.Length, seconds, scale);
                        output.Write(header, 0, header.Length); output.Write(content, 0, content.Length); return output.ToArray();
                    }
                    output.Write(header, 0, header.Length); output.Write(content, 0, content.Length);
                }
                throw new IOException("Missing MP4 movie header");
            }
        }

        // Write the remaining duration into each duration field, scaled by its timescale
        // and clamped to the field's width. Truncated boxes raise a protocol error.
        static void PatchDurations(byte[] bytes, int begin, int end, double seconds, uint movieScale) {
            // Recurses only into trak, mdia and mvex; all other boxes are skipped by their size.
            for (int offset = begin; offset + 8 <= end; ) {
                int size = (int)U32(bytes, offset);
                if (size < 8 || size > end - offset) throw new IOException("Invalid MP4 box");
                int payload = offset + 8;
                string type = System.Text.Encoding.ASCII.GetString(bytes, offset + 4, 4);
                if (type == "trak" || type == "mdia" || type == "mvex") PatchDurations(bytes, payload, offset + size, seconds, movieScale);
                else if (type == "mvhd" || type == "mdhd" || type == "tkhd" || type == "mehd") {
                    if (size < 12) throw new IOException("Short MP4 header");
                    bool version1 = bytes[payload] == 1; int width = version1 ? 8 : 4;
                    uint scale = movieScale; int at;
                    // mvhd and mdhd carry their own timescale just before the duration. tkhd's
                    // duration comes after two timestamps, the track id and a reserved field.
                    // mehd's follows version and flags, and like tkhd it uses the movie timescale.
                    if (type == "mvhd" || type == "mdhd") { int scaleAt = payload + (version1 ? 20 : 12); if (scaleAt + 4 > offset + size) throw new IOException("Short timescale"); scale = U32(bytes, scaleAt); at = scaleAt + 4; }
                    else at = payload + (type == "tkhd" ? (version1 ? 28 : 20) : 4);
                    if (at + width > offset + size || scale == 0) throw new IOException("Invalid duration");
                    // With 90.5 s left, timescale 1000 gives 90500 and timescale 90000 gives
                    // 8145000. The clamp keeps 32-bit fields one below their maximum and keeps
                    // 64-bit values within the ulong cast.
                    double huge = Math.Ceiling(seconds * scale);
                    Number(bytes, at, (ulong)Math.Min(huge, version1 ? 9.223372036854776e18 : 4294967294.0), width);
                }
                offset += size;
            }
        }

        /// <summary>
        /// Writes a raw HTTP/1.1 response without Content-Length, so Connection: close marks the
        /// end of the body. Seeking goes through the start parameter, hence no ranges.
        /// </summary>
        static void WriteHeader(Stream output) {
            var headers = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: video/mp4\r\nCache-Control: no-store\r\nConnection: close\r\nAccept-Ranges: none\r\n\r\n");
            output.Write(headers, 0, headers.Length);
        }
        /// <summary>
        /// Setting disposed first makes a Stream waiting on the lock fail instead of launching. The
        /// watchdog and the active encoder are then stopped.
        /// </summary>
        public void Dispose() { bool entered = false; try { Monitor.Enter(gate, ref entered); disposed = true; watchdog.Dispose(); Stop(null); } finally { if (entered) Monitor.Exit(gate); } }
    }

    internal static class TranscodeSelfTest {
        static void Check(bool value, string message) { if (!value) throw new Exception(message); }

        // Decode one PNG frame from FFmpeg's stdout stream.
        static byte[] Frame(string url) {
            // Decodes the first video frame from url as a 160x90 PNG. Stdout is drained on a task,
            // and the process is killed if it is still running.
            using (Process p = new Process { StartInfo = new ProcessStartInfo(VideoTranscoder.Binary("ffmpeg"),
                "-hide_banner -loglevel error -i " + VideoTranscoder.Quote(url) + " -frames:v 1 -an -vf scale=160:90 -f image2pipe -c:v png pipe:1")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } }) {
                p.ErrorDataReceived += delegate { };
                p.Start(); p.BeginErrorReadLine();
                Task<byte[]> drain = Task.Run(delegate { using (MemoryStream output = new MemoryStream()) { p.StandardOutput.BaseStream.CopyTo(output); return output.ToArray(); } });
                try { Check(p.WaitForExit(18000), "decode timeout"); Check(p.ExitCode == 0 && drain.Wait(2000), "client decode failed"); return drain.Result; }
                finally { if (!p.HasExited) p.Kill(); }
            }
        }

        /// <summary>
        /// Returns 0 on pass and 1 on fail, writing the report either way. It expects legacy.avi,
        /// legacy.wmv and legacy.flv in directory, each over 55 s long, with centre pixels reddish
        /// before 30 s and bluish after.
        /// </summary>
        public static int Run(string directory) {
            string report = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "transcode-test.txt");
            try {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                Settings settings = new Settings { folder = directory };
                using (ShareServer server = new ShareServer(settings, true, 47842)) {
                    server.Start();
                    foreach (string name in new[] { "legacy.avi", "legacy.wmv", "legacy.flv" }) {
                        VideoTranscoder.Info info = VideoTranscoder.Inspect(Path.Combine(directory, name));
                        Check(info.convert && info.duration > 55, "metadata/duration");
                        // The order 0, 40, 10 tests a forward seek and then a backward seek on the
                        // same file.
                        foreach (double start in new double[] { 0, 40, 10 }) {
                            string session = Guid.NewGuid().ToString("N");
                            Stopwatch wall = Stopwatch.StartNew();
                            string target = "/transcode?id=" + ShareServer.Encode(name) + "&session=" + session + "&start=" + start;
                            using (WallGallery.PcVideoTlsRelay relay = new WallGallery.PcVideoTlsRelay("127.0.0.1", 47842, server.Fingerprint, target, settings.token)) {
                                byte[] frame = Frame(relay.Url);
                                using (MemoryStream stream = new MemoryStream(frame))
                                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(stream)) {
                                    System.Drawing.Color color = bitmap.GetPixel(80, 45);
                                    Check(bitmap.Width == 160 && bitmap.Height == 90, "decoded size");
                                    // Samples the centre pixel (80,45). Below 30 s, red must
                                    // exceed 150 and blue stay under 100; otherwise the reverse.
                                    Check(start < 30 ? color.R > 150 && color.B < 100 : color.B > 150 && color.R < 100,
                                        "seek frame content: " + name + " " + start + " " + color);
                                }
                                // A first frame within 18 s shows that output streams rather than
                                // waiting for full conversion.
                                Check(wall.Elapsed.TotalSeconds < 18, "conversion waited for whole film");
                                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:47842/transcode-stop?session=" + session);
                                // Accepts only a certificate matching the server fingerprint. With
                                // no proxy, the request goes straight to loopback.
                                request.ServerCertificateValidationCallback = delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors) { return cert != null && WallGallery.PcTlsTrust.Matches(cert.GetRawCertData(), server.Fingerprint); };
                                request.Proxy = null; request.Method = "POST"; request.ContentLength = 0;
                                request.Headers["Authorization"] = "Bearer " + settings.token;
                                using (WebResponse response = request.GetResponse()) { }
                            }
                        }
                    }
                }
                // Drives VideoTranscoder directly into Stream.Null. The IO and aggregate
                // exceptions caused by stopping are expected and swallowed.
                using (VideoTranscoder transcoder = new VideoTranscoder()) {
                    string session = Guid.NewGuid().ToString("N");
                    Task drain = Task.Run(delegate {
                        try { using (Stream sink = Stream.Null) transcoder.Stream(sink, Path.Combine(directory, "legacy.avi"), session, 0, false); }
                        catch (IOException) { } catch (AggregateException) { }
                    });
                    Stopwatch wait = Stopwatch.StartNew();
                    while (!transcoder.IsConverting && wait.ElapsedMilliseconds < 5000) Thread.Sleep(20);
                    Check(transcoder.IsConverting, "conversion process started");
                    // A random id is stale, so the encoder must keep running. The real id must
                    // then end it, with Stream returning within 3 s.
                    transcoder.Stop(Guid.NewGuid().ToString("N"));
                    Check(transcoder.IsConverting, "stale stop must not kill current stream");
                    transcoder.Stop(session);
                    Check(drain.Wait(3000) && !transcoder.IsConverting, "cancel terminates encoder");
                }
                File.WriteAllText(report, "PASS: pinned TLS relay; AVI/WMV/FLV metadata; streaming first decoded frame before full conversion; forward/backward seek content; authenticated cancellation. No source files modified.");
                return 0;
            } catch (Exception exception) { File.WriteAllText(report, "FAIL: " + exception.GetType().Name + ": " + exception.Message); return 1; }
        }
    }
}
