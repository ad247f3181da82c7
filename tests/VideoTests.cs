/*
 * Tests VideoTranscoder. A runtime that is not the approved build must be refused both directly
 * and through the server's /info and /transcode routes, with no conversion started. The
 * initialization segment read from a fragmented MP4 must carry the given duration in every
 * duration field, which Boxes, U32 and Field locate and decode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using WallGalleryPC;
using Xunit;

public class VideoTests
{
    [Fact]
    public void UnapprovedRuntimeIsRefusedAndNoConversionStarts()
    {
        // tests/run.sh lays out stubs/ffmpeg-runtime.sh beside the tests: Debian's GPL build.
        Assert.True(VideoTranscoder.Available);
        var settings = new Settings { folder = ShareServerTests.Folder() };
        // 4096 zero bytes under an .avi name, listed as a video through VideoTranscoder.Legacy.
        File.WriteAllBytes(Path.Combine(settings.folder, "legacy.avi"), new byte[4096]);
        using (var server = new ShareServer(settings, true, 47864))
        {
            server.Start();
            int code;
            string id = ShareServer.Encode("legacy.avi");
            Assert.Contains("not the approved LGPL", Assert.Throws<IOException>(() => VideoTranscoder.Inspect(Path.Combine(settings.folder, "legacy.avi"))).Message);
            ShareServerTests.Call(47864, server.Fingerprint, "GET", "/info?id=" + id, settings.token, null, out code);
            // The IOException from Inspect reaches Serve and becomes 500.
            Assert.Equal(500, code);
            ShareServerTests.Call(47864, server.Fingerprint, "GET", "/transcode?id=" + id + "&session=" + Guid.NewGuid().ToString("N") + "&start=0", settings.token, null, out code);
            Assert.Equal(500, code);
            // Reads the server's private transcoder by reflection to confirm that nothing is
            // converting.
            var transcoder = (VideoTranscoder)typeof(ShareServer).GetField("transcoder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            Assert.False(transcoder.IsConverting);
        }
    }

    /// <summary>
    /// Reads a big-endian 32-bit value.
    /// </summary>
    static uint U32(byte[] bytes, int at) { return (uint)(bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]); }

    /// <summary>
    /// Version-1 boxes store the field as 64 bits, read here as two 32-bit halves.
    /// </summary>
    static ulong Field(byte[] bytes, int at, bool wide) { return wide ? (ulong)U32(bytes, at) << 32 | U32(bytes, at + 4) : U32(bytes, at); }

    /// <summary>
    /// The payload offset of every box in the containers that hold durations, by type.
    /// </summary>
    static void Boxes(byte[] bytes, int begin, int end, List<KeyValuePair<string, int>> found)
    {
        // Each box begins with a 4-byte size and a 4-byte type, so its payload starts at offset +
        // 8 and the next box starts at offset + size.
        for (int offset = begin; offset + 8 <= end; offset += (int)U32(bytes, offset))
        {
            string type = Encoding.ASCII.GetString(bytes, offset + 4, 4);
            found.Add(new KeyValuePair<string, int>(type, offset + 8));
            if (type == "moov" || type == "trak" || type == "mdia" || type == "mvex") Boxes(bytes, offset + 8, offset + (int)U32(bytes, offset), found);
        }
    }

    [Fact]
    public void InitializationCarriesTheRemainingDuration()
    {
        byte[] video;
        // ffmpeg writes a 2-second fragmented MP4 with a video and an audio track to stdout.
        var start = new ProcessStartInfo("ffmpeg", "-loglevel error -f lavfi -i testsrc=d=2:s=64x48:r=10 -f lavfi -i sine=d=2 -c:v mpeg4 -c:a aac -movflags +delay_moov+default_base_moof+frag_keyframe -f mp4 pipe:1") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(start))
        using (var copy = new MemoryStream()) { process.StandardOutput.BaseStream.CopyTo(copy); process.WaitForExit(); video = copy.ToArray(); }
        byte[] head = VideoTranscoder.ReadInitialization(new MemoryStream(video), 42.5);
        var boxes = new List<KeyValuePair<string, int>>();
        Boxes(head, 0, head.Length, boxes);
        int mvhd = boxes.Single(box => box.Key == "mvhd").Value;
        // The movie timescale follows version/flags plus the creation and modification times:
        // 4+8+8 = 20 in version 1, and 4+4+4 = 12 otherwise.
        uint movieScale = U32(head, mvhd + (head[mvhd] == 1 ? 20 : 12));
        int checkedFields = 0;
        foreach (var box in boxes.Where(box => box.Key == "mvhd" || box.Key == "mdhd" || box.Key == "tkhd" || box.Key == "mehd"))
        {
            bool wide = head[box.Value] == 1;
            int scaleAt = box.Value + (wide ? 20 : 12);
            // mvhd and mdhd carry their own timescale; tkhd and mehd are in movie time units.
            uint scale = box.Key == "mvhd" || box.Key == "mdhd" ? U32(head, scaleAt) : movieScale;
            // In tkhd the duration follows the times, the track ID and a reserved word: 4+4+4+4+4
            // = 20, or 4+8+8+4+4 = 28 in version 1. In mehd it directly follows version/flags. In
            // the others it directly follows the timescale.
            int at = box.Key == "tkhd" ? box.Value + (wide ? 28 : 20) : box.Key == "mehd" ? box.Value + 4 : scaleAt + 4;
            // Each duration must be 42.5 seconds rounded up in that scale; a timescale of 1000
            // gives 42500.
            Assert.Equal((ulong)Math.Ceiling(42.5 * scale), Field(head, at, wide));
            checkedFields++;
        }
        Assert.Equal(5, checkedFields);
        // An input cut 10 bytes short of the initialization segment must throw IOException.
        Assert.Throws<IOException>(() => VideoTranscoder.ReadInitialization(new MemoryStream(video, 0, head.Length - 10), 42.5));
    }
}
