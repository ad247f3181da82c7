/*
 * Installs an optional runtime, either an FFmpeg build or a Python-based upscaler with its models,
 * under a Dependencies folder in the application home. Run makes a uniquely named setup folder,
 * uses Fetch to download each archive and check its SHA-256, Extract to unpack it beneath a fixed
 * root, and CheckProcess to run the unpacked executables. Only after every check passes is the
 * prepared folder moved to the target. The progress callback receives short stage names,
 * cancellation is checked throughout, and the setup folder is removed on the way out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WallGalleryPC
{
    internal static class FeatureInstaller
    {
        public static string Script(bool upscale) { return upscale ? "Install-Upscale.ps1" : "Install-FFmpeg.ps1"; }

        /// <summary>
        /// This is the folder Run installs into, relative to Dependencies.
        /// </summary>
        public static string RelativeTarget(bool upscale) { return upscale ? "Upscale" : "FFmpeg/ffmpeg-n8.1-latest-win64-lgpl-shared-8.1"; }

        private static void Fetch(string url, string file, string expected, Action<string> progress, CancellationToken cancel)
        {
            // Sets the process-wide protocol setting, affecting every later web request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            progress("download");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "WallGalleryPC";
            // Cancelling aborts the request, interrupting a blocked read; the resulting
            // WebException is turned into a cancellation exception below.
            using (cancel.Register(request.Abort))
            {
                try
                {
                    using (WebResponse response = request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (FileStream output = System.IO.File.Create(file))
                    {
                        byte[] buffer = new byte[65536]; int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested(); output.Write(buffer, 0, read);
                        }
                    }
                }
                catch (WebException)
                {
                    cancel.ThrowIfCancellationRequested(); throw;
                }
            }
            cancel.ThrowIfCancellationRequested(); progress("verify");
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = System.IO.File.OpenRead(file))
                if (!string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""), expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Checksum mismatch");
        }

        internal static void Extract(string archive, string destination, CancellationToken cancel,
                                     Func<string, bool> include = null)
        {
            // The trailing separator keeps the prefix check from accepting a sibling folder whose
            // name starts the same way.
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            using (var zip = ZipFile.OpenRead(archive))
                foreach (var entry in zip.Entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Filtered-out entries are skipped before any path check.
                    if (include != null && !include(entry.FullName)) continue;
                    string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // Each entry must resolve inside root, and a colon anywhere in the name is
                    // refused.
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains(":")) throw new InvalidDataException("Unsafe archive path");
                    // An entry with an empty Name is a directory; files are written without
                    // overwrite, so an existing file throws.
                    if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(path);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(path)); entry.ExtractToFile(path, false); }
                }
        }

        private static string CheckProcess(string file, string args, CancellationToken cancel)
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
                process.Start();
                // Both streams are read asynchronously so a full pipe cannot stall the wait loop.
                var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
                var started = DateTime.UtcNow;
                while (!process.WaitForExit(100))
                {
                    // After two minutes or on cancellation the process is killed; cancellation is
                    // reported ahead of the timeout.
                    if (cancel.IsCancellationRequested || DateTime.UtcNow - started > TimeSpan.FromMinutes(2)) { process.Kill(); process.WaitForExit(); cancel.ThrowIfCancellationRequested(); throw new TimeoutException(); }
                }
                cancel.ThrowIfCancellationRequested();
                if (process.ExitCode != 0) throw new IOException("Runtime check failed");
                return output.Result + error.Result;
            }
        }

        public static void Run(string home, bool upscale, Action<string> progress, CancellationToken cancel)
        {
            string root = Path.GetFullPath(Path.Combine(home, "Dependencies"));
            // A fresh GUID keeps concurrent or leftover setup folders from colliding.
            string setup = Path.Combine(root, "setup-" + Guid.NewGuid().ToString("N"));
            string target = Path.Combine(root, RelativeTarget(upscale));
            Directory.CreateDirectory(setup);
            try
            {
                // An existing target aborts before any download, so nothing is overwritten.
                if (Directory.Exists(target)) throw new IOException("Existing installation");
                if (!upscale)
                {
                    string archive = Path.Combine(setup, "ffmpeg.zip");
                    Fetch("https://github.com/BtbN/FFmpeg-Builds/releases/download/autobuild-2026-09-24-14-14/ffmpeg-n8.1.3-win64-lgpl-shared-8.1.zip", archive, "D42B5F7DFE0387F8419AAE3E61E039DC2E60294A3CC6188234BDBD5AE1D088BF", progress, cancel);
                    progress("expand");
                    Extract(archive, Path.Combine(setup, "unpacked"), cancel);
                    string runtime = Path.Combine(setup, "unpacked/ffmpeg-n8.1.3-win64-lgpl-shared-8.1");
                    string version = CheckProcess(Path.Combine(runtime, "bin/ffmpeg.exe"), "-version", cancel);
                    // The version text lists the build configuration, and builds enabling these
                    // options are refused.
                    if (version.Contains("--enable-gpl") || version.Contains("--enable-nonfree")) throw new InvalidDataException("Unexpected codec build");
                    CheckProcess(Path.Combine(runtime, "bin/ffprobe.exe"), "-version", cancel);
                }
                else
                {
                    string ready = Path.Combine(setup, "ready");
                    string runtime = Path.Combine(ready, "runtime");
                    string pythonArchive = Path.Combine(setup, "python.zip");
                    Fetch("https://www.python.org/ftp/python/3.13.15/python-3.13.15-embed-amd64.zip", pythonArchive, "D1F04D990AEE1253D8569E8E5104E30FA9F5FA830899F14843448872D936A2CF", progress, cancel);
                    progress("expand");
                    Extract(pythonArchive, runtime, cancel);
                    var serializer = new JavaScriptSerializer();
                    // Wheels come from a JSON list in the home folder; each must be one of three
                    // names and an https URL on a single fixed host before it is fetched.
                    Wheel[] wheels = serializer.Deserialize<Wheel[]>(System.IO.File.ReadAllText(Path.Combine(home, "Upscale-wheels.json")));
                    foreach (var wheel in wheels)
                    {
                        if (wheel.name != "ncnn" && wheel.name != "numpy" && wheel.name != "Pillow") throw new InvalidDataException("Unexpected dependency");
                        var uri = new Uri(wheel.url);
                        if (uri.Scheme != "https" || uri.Host != "files.pythonhosted.org") throw new InvalidDataException("Unexpected download source");
                        string archive = Path.Combine(setup, wheel.name + ".zip");
                        Fetch(wheel.url, archive, wheel.sha256, progress, cancel);
                        progress("expand");
                        Extract(archive, Path.Combine(runtime, "Lib/site-packages"), cancel);
                    }
                    // This path file sets the embedded interpreter's search path so it finds the
                    // extracted packages.
                    System.IO.File.WriteAllText(Path.Combine(runtime, "python313._pth"), "python313.zip\n.\nLib/site-packages\nimport site\n", System.Text.Encoding.ASCII);
                    string models = Path.Combine(setup, "models.zip");
                    Fetch("https://github.com/xinntao/Real-ESRGAN/releases/download/v0.2.5.0/realesrgan-ncnn-vulkan-20220424-windows.zip", models, "ABC02804E17982A3BE33675E4D471E91EA374E65B70167ABC09E31ACB412802D", progress, cancel);
                    progress("expand");
                    // Only the four model files are extracted, into ready/models.
                    Extract(models, ready, cancel, delegate(string name)
                    {
                        return name == "models/realesrgan-x4plus.bin" || name == "models/realesrgan-x4plus.param" || name == "models/realesr-animevideov3-x2.bin" || name == "models/realesr-animevideov3-x2.param";
                    });
                    // Missing model files fail the install before the runtime check.
                    foreach (string model in new[] { "realesrgan-x4plus", "realesr-animevideov3-x2" }) foreach (string extension in new[] { ".bin", ".param" })
                            if (!System.IO.File.Exists(Path.Combine(ready, "models", model + extension))) throw new InvalidDataException("Missing model");
                    // The import test proves the three packages load in the embedded interpreter.
                    CheckProcess(Path.Combine(runtime, "python.exe"), "-B -c \"import ncnn, numpy, PIL\"", cancel);
                }
                cancel.ThrowIfCancellationRequested(); progress("finish");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // The move is the final step, so the target exists only after every check
                // succeeded.
                Directory.Move(upscale ? Path.Combine(setup, "ready") : Path.Combine(setup, "unpacked/ffmpeg-n8.1.3-win64-lgpl-shared-8.1"), target);
            }
            finally
            {
                // Deletion goes ahead only when setup lies under root; otherwise the guard throws.
                if (!Path.GetFullPath(setup).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe cleanup path");
                // Delete errors are swallowed so cleanup never replaces the original exception.
                try { if (Directory.Exists(setup)) Directory.Delete(setup, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        /// <summary>
        /// Field names match the JSON keys the serializer maps.
        /// </summary>
        private sealed class Wheel { public string name; public string url; public string sha256; }
    }
}
