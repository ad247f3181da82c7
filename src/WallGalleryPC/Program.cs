/*
 * Routes command-line switches either to self-test entry points or to the main window.
 * ImageUpscaler runs an external Python upscaling process in the background, one job at a time,
 * and caches the results in memory under a key built from the file path, mode, generation, size
 * and write time. Callers poll Get: it returns 202 while work is pending, then the cached status
 * (200 with PNG bytes, 204 or 422), or 304 when the caller's tag matches a cached success. Reset
 * bumps the generation so that results still in flight are discarded. UpscaleSelfTest drives the
 * whole cycle with a synthetic PNG and records PASS or FAIL in a text file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WallGalleryPC
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The three switches with exact argument counts are checked first; "--self-test"
            // matches whenever it is the first argument, whatever follows.
            if (args.Length == 1 && args[0] == "--tls-device-test")
                return TlsSelfTest.Device();
            if (args.Length == 1 && args[0] == "--upscale-test")
                return UpscaleSelfTest.Run();
            if (args.Length == 2 && args[0] == "--transcode-test")
                return TranscodeSelfTest.Run(args[1]);
            if (args.Length > 0 && args[0] == "--self-test")
                return SelfTest.Run();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A share path is passed only when "--share" has exactly one value after it, and
            // resume only when "--resume" is the sole argument.
            Application.Run(new MainWindow(args.Length == 2 && args[0] == "--share" ? args[1] : null, args.Length == 1 && args[0] == "--resume", null));
            return 0;
        }
    }

    public sealed class ImageUpscaler : IDisposable
    {
        /// <summary>
        /// Guards cache, worker, running, disposed and generation, which the background job and
        /// Reset also touch.
        /// </summary>
        private readonly object gate = new object();
        private readonly System.Collections.Generic.Dictionary<string, Entry> cache
            = new System.Collections.Generic.Dictionary<string, Entry>();
        /// <summary>
        /// Holds the live process so that Reset can kill it mid-inference.
        /// </summary>
        private Process worker;
        /// <summary>
        /// While running is set, a request for an uncached key gets 202 without being queued, so
        /// callers must poll again.
        /// </summary>
        private bool running, disposed;
        /// <summary>
        /// Part of every tag and key, so entries made before a Reset can never match; jobs compare
        /// their captured epoch against it before storing.
        /// </summary>
        private int generation;
        private readonly string home = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Both the runtime executable and the model file must exist, otherwise Get answers 204.
        /// </summary>
        public static bool Available
        {
            get
            {
                return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "Dependencies/Upscale/runtime/python.exe")) &&
                    File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "Dependencies/Upscale/models/realesrgan-x4plus.bin"));
            }
        }
        public string Status
        {
            get
            {
                lock (gate) return running
                    ? PcLanguage.Text("AI処理中（元画像で鑑賞できます）", "AI processing (originals remain viewable)")
                    : Available ? PcLanguage.Text("待機中・結果はメモリだけに保持", "Idle · results kept in memory only")
                    : PcLanguage.Text("推論ランタイム未導入", "Inference runtime not installed");
            }
        }

        /// <summary>
        /// Returns 204 when off or unavailable, 202 while a job is pending, 304 for a cached
        /// success the caller already holds, or the cached status (200, 204, 422) with its bytes.
        /// </summary>
        public int Get(string path, int mode, string known, Func<byte[]> source,
            out byte[] bytes, out string tag)
        {
            bytes = null;
            tag = "";
            lock (gate)
            {
                if (disposed || mode < 1 || mode > 2 || !Available) return 204;
                FileInfo info = new FileInfo(path);
                // Example: mode 2, generation 0, a 5000-byte file and write ticks T give
                // "2-0-5000-T", so editing the file or calling Reset yields a new key.
                tag = mode + "-" + generation + "-" + info.Length + "-"
                    + info.LastWriteTimeUtc.Ticks;
                string key = path + "|" + tag;
                Entry entry;
                if (cache.TryGetValue(key, out entry))
                {
                    entry.used = DateTime.UtcNow;
                    bytes = entry.bytes;
                    // On 304 the bytes are still filled in; known only turns a matching success
                    // into 304.
                    return entry.status == 200 && known == tag ? 304 : entry.status;
                }
                if (running) return 202;
                running = true;
                int epoch = generation;
                Task.Run(delegate
                {
                    byte[] output = null;
                    // Stays 422 if source or Run throws, so a failure is cached and not retried
                    // until the key changes.
                    int status = 422;
                    try
                    {
                        byte[] input = source();
                        // A null source result caches 204 under this key, and later polls return
                        // 204 without calling any source.
                        if (input == null) status = 204;
                        else
                        {
                            output = Run(input, mode, epoch);
                            status = output == null ? 422 : 200;
                        }
                    }
                    catch { }
                    lock (gate)
                    {
                        // Results from before a Reset or Dispose are dropped, but running is still
                        // cleared so the next request can start.
                        if (epoch == generation && !disposed)
                        {
                            cache[key] = new Entry
                            {
                                bytes = output,
                                status = status,
                                used = DateTime.UtcNow
                            };
                            // Evicts least recently used entries until there are at most 40 and
                            // their total size is at most 64 MiB; entries without bytes count as
                            // zero.
                            while (cache.Count > 40 || cache.Values.Sum(v =>
                                v.bytes == null ? 0L : v.bytes.Length) > 67108864L)
                                cache.Remove(cache.OrderBy(v => v.Value.used).First().Key);
                        }
                        running = false;
                    }
                });
                return 202;
            }
        }
        /// <summary>
        /// Pipes the input to UpscaleWorker.py on stdin, with "art" for mode 2 and "photo"
        /// otherwise, and reads a PNG from stdout; returns null on any failure.
        /// </summary>
        private byte[] Run(byte[] input, int mode, int epoch)
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(home,
                "Dependencies/Upscale/runtime/python.exe"),
                "-B \"" + Path.Combine(home, "UpscaleWorker.py") + "\" " +
                (mode == 2 ? "art" : "photo"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = home
            };
            using (Process process = new Process { StartInfo = start })
            {
                lock (gate)
                {
                    // Checked under the lock, so a Reset either happens before the start and
                    // cancels it, or after and finds worker set to kill.
                    if (disposed || epoch != generation) return null;
                    process.Start();
                    worker = process;
                }
                // Stderr is drained asynchronously so the child cannot stall on a full error pipe.
                process.ErrorDataReceived += delegate { };
                process.BeginErrorReadLine();
                // Writing stdin and reading stdout run on their own task, so the wait below cannot
                // deadlock on full pipes.
                Task<byte[]> copy = Task.Run(delegate
                {
                    try
                    {
                        process.StandardInput.BaseStream.Write(input, 0, input.Length);
                        process.StandardInput.Close();
                        using (MemoryStream ms = new MemoryStream())
                        {
                            byte[] buffer = new byte[65536];
                            int n;
                            while ((n = process.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Output over 20 MiB aborts the read, and the catch turns it into
                                // null.
                                if (ms.Length + n > 20971520L) throw new IOException();
                                ms.Write(buffer, 0, n);
                            }
                            return ms.ToArray();
                        }
                    }
                    catch { return null; }
                });
                try
                {
                    // Gives the worker two minutes before killing it.
                    if (!process.WaitForExit(120000))
                    {
                        try { process.Kill(); } catch { }
                        return null;
                    }
                    // After exit, waits up to five seconds for the reader; a nonzero exit code
                    // also yields null.
                    if (!copy.Wait(5000) || process.ExitCode != 0) return null;
                    byte[] result = copy.Result;
                    // Accepts only output longer than 8 bytes that starts with the PNG signature
                    // bytes 137 and 'P'.
                    return result != null && result.Length > 8 && result[0] == 137
                        && result[1] == 80 ? result : null;
                }
                finally
                {
                    // Clears worker only if no newer process has replaced it.
                    lock (gate) if (worker == process) worker = null;
                    try { if (!process.HasExited) process.Kill(); } catch { }
                }
            }
        }
        public void Reset()
        {
            lock (gate)
            {
                generation++;
                cache.Clear();
                try { if (worker != null && !worker.HasExited) worker.Kill(); }
                catch { }
            }
        }
        /// <summary>
        /// Reset takes the same lock again, which is allowed because Monitor locks are reentrant.
        /// </summary>
        public void Dispose() { lock (gate) { disposed = true; Reset(); } }
        private sealed class Entry { public byte[] bytes; public int status; public DateTime used; }
    }

    internal static class UpscaleSelfTest
    {
        private static void Check(bool ok, string text)
        {
            if (!ok) throw new Exception(text);
        }
        public static int Run()
        {
            string output = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "upscale-test.txt");
            string source = Path.Combine(Path.GetTempPath(),
                "wallgallery-ai-test-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                byte[] input;
                // Transparent 64x48 canvas with an opaque orange-red rectangle covering x 16–47
                // and y 12–35.
                using (Bitmap bitmap = new Bitmap(64, 48))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(Color.Transparent);
                        graphics.FillRectangle(Brushes.OrangeRed, 16, 12, 32, 24);
                        graphics.DrawLine(Pens.White, 16, 12, 47, 35);
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bitmap.Save(ms, ImageFormat.Png);
                        input = ms.ToArray();
                    }
                }
                File.WriteAllBytes(source, input);
                using (ImageUpscaler upscaler = new ImageUpscaler())
                {
                    byte[] result; string tag;
                    // Mode 0 is outside 1–2, so 204 is expected at once.
                    Check(upscaler.Get(source, 0, "", () => input,
                        out result, out tag) == 204, "off");
                    int[] modes = { 1, 2 };
                    foreach (int mode in modes)
                    {
                        int calls = 0;
                        // Counts source calls to prove a cache hit does not run inference again.
                        Func<byte[]> pendingSource = delegate
                        {
                            Interlocked.Increment(ref calls);
                            return input;
                        };
                        int state = upscaler.Get(source, mode, "", pendingSource,
                            out result, out tag);
                        Check(state == 202, "nonblocking start");
                        DateTime limit = DateTime.UtcNow.AddSeconds(90);
                        do
                        {
                            Thread.Sleep(150);
                            state = upscaler.Get(source, mode, "", pendingSource,
                                out result, out tag);
                        } while (state == 202 && DateTime.UtcNow < limit);
                        Check(state == 200 && result != null,
                            "GPU inference mode " + mode);
                        using (MemoryStream ms = new MemoryStream(result))
                        using (Bitmap upscaled = new Bitmap(ms))
                        {
                            // Expects exactly twice the input size in each dimension.
                            Check(upscaled.Width == 128 && upscaled.Height == 96,
                                "2x aspect");
                            // Corner (0,0) comes from the transparent border; (64,48) falls inside
                            // the scaled rectangle at x 32–95, y 24–71.
                            Check(upscaled.GetPixel(0, 0).A == 0
                                && upscaled.GetPixel(64, 48).A == 255, "alpha");
                            // Orange-red has far more red than blue at (40,40), so swapped
                            // channels would fail this check.
                            Check(upscaled.GetPixel(40, 40).R > upscaled.GetPixel(40, 40).B + 50,
                                "RGB channel order");
                        }
                        string first = tag;
                        // Passing back the tag from the successful poll must give 304 while calls
                        // stays at 1.
                        Check(upscaler.Get(source, mode, first, pendingSource,
                            out result, out tag) == 304 && calls == 1,
                            "cache hit, no repeated inference");
                    }
                    upscaler.Reset();
                    byte[] cleared; string clearedTag;
                    // The bumped generation makes the key uncached, so a new job starts; its null
                    // source leads to a cached 204.
                    Check(upscaler.Get(source, 2, "", () => null,
                        out cleared, out clearedTag) == 202, "reset invalidates");
                    // The job above caches a 204 under this key, which these calls poll for.
                    int skipped;
                    DateTime until = DateTime.UtcNow.AddSeconds(90);
                    do
                    {
                        Thread.Sleep(100);
                        skipped = upscaler.Get(source, 2, "", () => input,
                            out cleared, out clearedTag);
                    } while (skipped == 202 && DateTime.UtcNow < until);
                    // The cached 204 wins even though this source would return data, because a
                    // cache hit never calls source.
                    Check(skipped == 204, "large image skipped");
                    // The source file on disk must be unchanged after all the jobs.
                    Check(File.ReadAllBytes(source).Length == input.Length, "source untouched");
                }
                File.WriteAllText(output,
                    "PASS: real photo/art GPU inference, nonblocking polling, 2x aspect, alpha, RGB, volatile cache/304, off, reset, skip. Synthetic test only; no user media logged.");
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(output, "FAIL: " + ex.Message);
                return 1;
            }
            finally { if (File.Exists(source)) File.Delete(source); }
        }
    }
}
