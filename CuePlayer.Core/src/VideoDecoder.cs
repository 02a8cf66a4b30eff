using System.Runtime.InteropServices;

namespace CuePlayer.Core;

// Video frame source (Media Foundation): decodes a local file's first video
// stream into 32-bit RGB frames, sequentially. Construction is best-effort:
// any failure returns null.
internal sealed partial class VideoDecoder : IDisposable
{
    /// <summary>
    /// Special stream indexes the source reader accepts in place of a real one: the first video
    /// stream, all streams, and the media source itself.
    /// </summary>
    private const uint FirstVideo = 0xFFFFFFFCu, AllStreams = 0xFFFFFFFEu, MediaSource = 0xFFFFFFFFu;
    private const uint EndOfStream = 2, TypeChanged = 32;

    private nint reader;
    private int srcStride;

    public int Width { get; }
    public int Height { get; }
    public int Rotation { get; } // rotation the stream reports, in degrees
    public double Duration { get; }
    public string? Problem { get; private set; }

    private VideoDecoder(nint r, int w, int h, int stride, int rotation, double duration)
    {
        reader = r; Width = w; Height = h; srcStride = stride; Rotation = rotation; Duration = duration;
    }

    public static VideoDecoder? Open(string path, int maxSide)
    {
        // Media Foundation is started once per process through the lazy flag; if startup failed,
        // no file is ever opened.
        if (!started.Value) return null;
        // The fallback passes maxSide 0 because only the advanced engine is given a target frame
        // size, so the basic engine delivers frames at native size.
        return TryOpen(path, maxSide, true) ?? TryOpen(path, 0, false); // second: basic engine
    }

    private static VideoDecoder? TryOpen(string path, int maxSide, bool advanced)
    {
        // Locals all start as IntPtr.Zero and the reader is nulled on success, so
        // the one finally below releases whatever is still held — no per-exit drift.
        nint attrs = 0, reader = 0, mt = 0, outType = 0, setType = 0;
        try
        {
            if (MFCreateAttributes(out attrs, 1) < 0) return null;
            Guid enable = advanced ? MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING
                                   : MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING;
            SetUINT32(attrs, enable, 1);
            if (MFCreateSourceReaderFromURL(path, attrs, out reader) < 0) return null;

            // Select only the first video stream (audio decode work would be wasted).
            SetStreamSelection(reader, AllStreams, false);
            if (SetStreamSelection(reader, FirstVideo, true) < 0) return null;

            if (GetNativeMediaType(reader, FirstVideo, 0, out mt) < 0) return null;
            if (GetUINT64(mt, MF_MT_FRAME_SIZE, out var packedSize) < 0) return null;
            // The frame size is packed as width in the high 32 bits and height in the low 32, e.g.
            // 1920x1080 is 0x00000780_00000438.
            int w = (int)(packedSize >> 32), h = (int)(packedSize & 0xFFFFFFFF);
            if (w <= 0 || h <= 0) return null;
            // The basic engine is limited to 2088960 pixels (1920x1088).
            if (!advanced && (long)w * h > 2088960) return null;

            // A missing rotation attribute means no rotation.
            int rotation = GetUINT32(mt, MF_MT_VIDEO_ROTATION, out uint rotRaw) >= 0
                           ? (int)rotRaw % 360 : 0;
            // The advanced engine delivers upright frames itself: swap the size for
            // quarter turns and report no rotation.
            if (advanced && rotation != 0)
            {
                if (rotation % 180 == 90) (w, h) = (h, w);
                rotation = 0;
            }

            // Shrink the requested frame to fit maxSide.
            if (maxSide > 0 && Math.Max(w, h) > maxSide)
            {
                double f = (double)maxSide / Math.Max(w, h);
                // Each side is scaled and then rounded to an even number, never below 2. For
                // example, 3840x2160 with maxSide 1280 gives f = 1/3, so the frame is 1280x720.
                w = Math.Max(2, (int)Math.Round(w * f / 2) * 2);
                h = Math.Max(2, (int)Math.Round(h * f / 2) * 2);
            }

            if (MFCreateMediaType(out setType) < 0) return null;
            SetGUID(setType, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            SetGUID(setType, MF_MT_SUBTYPE, MFVideoFormat_RGB32);
            // The advanced engine scales to the requested frame size, so it is
            // given a full progressive frame description.
            if (advanced)
            {
                // This uses the same high/low packing as the frame size read above. A 1:1 pixel
                // aspect is packed the same way.
                SetUINT64(setType, MF_MT_FRAME_SIZE, ((ulong)w << 32) | (uint)h);
                SetUINT64(setType, MF_MT_PIXEL_ASPECT_RATIO, (1UL << 32) | 1);
                SetUINT32(setType, MF_MT_INTERLACE_MODE, 2 /* MFVideoInterlace_Progressive */);
            }
            if (SetCurrentMediaType(reader, FirstVideo, setType) < 0) return null;

            // Read back what the reader accepted — the negotiated size may differ,
            // and the stride may be negative (bottom-up) or padded.
            if (GetCurrentMediaType(reader, FirstVideo, out outType) < 0) return null;
            if (GetUINT64(outType, MF_MT_FRAME_SIZE, out packedSize) >= 0)
                { w = (int)(packedSize >> 32); h = (int)(packedSize & 0xFFFFFFFF); }
            // The default stride is w * 4 bytes (32-bit RGB with no padding) when the type omits
            // one.
            int stride = GetUINT32(outType, MF_MT_DEFAULT_STRIDE, out uint srcStride)
                         >= 0 ? (int)srcStride : w * 4;

            // Container duration (100 ns ticks); 0 when the container lacks one.
            double duration = 0;
            unsafe {
                // The buffer holds a PROPVARIANT, whose 64-bit value sits at offset 8 after the
                // type header. 600000000 ticks reads as 60 seconds.
                byte* pv = stackalloc byte[32];
                if (GetPresentationAttribute(reader, MediaSource, MF_PD_DURATION, (nint)pv) >= 0)
                    duration = unchecked((ulong)*(long*)(pv + 8)) / 1e7;
            }

            var d = new VideoDecoder(reader, w, h, stride, rotation, duration);
            // Cleared so the finally block does not release the reader now owned by the instance.
            reader = 0;
            return d;
        }
        catch { return null; }
        finally
        {
            // Every handle still non-zero is released once, whether the method returned early,
            // threw, or succeeded.
            foreach (nint o in new[] { attrs, reader, mt, outType, setType })
                if (o != 0) Marshal.Release(o);
        }
    }

    // Re-query the negotiated type; false when the stream changed frame size mid-way.
    private bool RefreshType()
    {
        if (GetCurrentMediaType(reader, FirstVideo, out var t) < 0) return false;
        try
        {
            // A type that reports no frame size is treated as unchanged.
            if (GetUINT64(t, MF_MT_FRAME_SIZE, out var sz) >= 0
                && ((int)(sz >> 32) != Width || (int)(sz & 0xFFFFFFFF) != Height))
                return false;
            // The new type may carry a different padding or orientation, so the stride is taken
            // afresh.
            srcStride = GetUINT32(t, MF_MT_DEFAULT_STRIDE, out uint s) >= 0 ? (int)s : Width * 4;
            return true;
        }
        finally { Marshal.Release(t); }
    }

    public void Dispose()
    {
        // Repeated Dispose calls are harmless because the handle is cleared after release.
        if (reader == 0) return;
        Marshal.Release(reader);
        reader = 0;
    }

    // IUnknown vtable slot access (AddRef=1, Release=2).
    private static unsafe nint Slot(nint obj, int index) => ((nint*)*(nint*)obj)[index];

    // Advanced video-processing engine, tried first per file.
    private static readonly Guid MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING =
        new("0f81da2c-b537-4672-a8b2-a681b17307a3");
    private static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING =
        new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MF_MT_VIDEO_ROTATION = new("c380465d-2271-428c-9b83-ecea3b4a85c1");
    private static readonly Guid MF_PD_DURATION = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
    /// <summary>
    /// Evaluated on the first Open only. The result, success or failure, is kept for the process
    /// lifetime.
    /// </summary>
    private static readonly Lazy<bool> started = new(() => MFStartup(0x00020070, 0) >= 0);

    [DllImport("mfplat.dll")] private static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll")] private static extern int MFCreateAttributes(out nint attributes, uint initialSize);
    [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out nint mediaType);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSourceReaderFromURL(string url, nint attributes, out nint reader);
}
