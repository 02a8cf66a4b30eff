using System.Runtime.InteropServices;

namespace CuePlayer.Core;

// The Media Foundation half of the video frame source: the COM calls on
// IMFAttributes / IMFMediaType, IMFSourceReader, IMFSample and IMFMediaBuffer,
// made through their vtable slots, and the sequential frame reader.
internal sealed unsafe partial class VideoDecoder
{
    /// <summary>
    /// Reads the next frame into <paramref name="into"/> (Width × 4 bytes a row, top row first);
    /// returns its presentation time in seconds, or null at the end or on failure.
    /// </summary>
    public double? Read(byte[] into)
    {
        while (reader != 0)
        {
            uint flags;
            long time;
            nint sample = 0;
            uint actual;
            // IMFSourceReader::ReadSample(stream, flags, &actual, &streamFlags, &time, &sample)
            int hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, uint*, uint*, long*, nint*, int>)Slot(reader, 9))
                (reader, FirstVideo, 0, &actual, &flags, &time, &sample);
            if (hr < 0) { Problem = $"영상 읽기 실패 0x{hr:X8}"; return null; }
            try
            {
                if ((flags & EndOfStream) != 0) return null;
                if ((flags & TypeChanged) != 0 && !RefreshType()) { Problem = "영상 크기가 도중에 바뀌었어요"; return null; }
                // A gap in the stream gives no sample; the next read carries on.
                if (sample == 0) continue;
                CopyFrame(sample, into);
                return time / 1e7;
            }
            finally { if (sample != 0) Marshal.Release(sample); }
        }
        return null;
    }

    /// <summary>Moves the reader to a position in seconds; the next Read gives the frame there.</summary>
    public void Seek(double seconds)
    {
        if (reader == 0) return;
        // A PROPVARIANT holding VT_I8 (20) with the position in 100 ns units at offset 8.
        byte* pv = stackalloc byte[24];
        new Span<byte>(pv, 24).Clear();
        *(ushort*)pv = 20;
        *(long*)(pv + 8) = (long)(Math.Max(seconds, 0) * 1e7);
        Guid timeFormat = Guid.Empty;
        // IMFSourceReader::SetCurrentPosition(REFGUID, REFPROPVARIANT)
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, byte*, int>)Slot(reader, 8))(reader, &timeFormat, pv);
        if (hr < 0) Problem = $"영상 위치 옮기기 실패 0x{hr:X8}";
    }

    private void CopyFrame(nint sample, byte[] into)
    {
        nint buffer = 0;
        // IMFSample::ConvertToContiguousBuffer(&buffer)
        if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(sample, 41))(sample, &buffer) < 0) return;
        try
        {
            byte* data;
            uint max, length;
            // IMFMediaBuffer::Lock(&data, &max, &length)
            if (((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Slot(buffer, 3))(buffer, &data, &max, &length) < 0) return;
            try
            {
                int row = Width * 4, stride = srcStride;
                // A negative stride is a bottom-up image: its first row is the last in memory.
                byte* first = stride < 0 ? data + (long)(-stride) * (Height - 1) : data;
                for (int y = 0; y < Height; y++)
                {
                    long from = (long)stride * y;
                    if (stride >= 0 && from + row > length) break;
                    Marshal.Copy((nint)(first + from), into, y * row, Math.Min(row, into.Length - y * row));
                }
            }
            // IMFMediaBuffer::Unlock()
            finally { ((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer, 4))(buffer); }
        }
        finally { Marshal.Release(buffer); }
    }

    // IMFAttributes (and IMFMediaType, which derives from it).
    private static int GetUINT32(nint attrs, Guid key, out uint value)
    {
        uint v = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Slot(attrs, 7))(attrs, &key, &v);
        value = v;
        return hr;
    }

    private static int GetUINT64(nint attrs, Guid key, out ulong value)
    {
        ulong v = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)Slot(attrs, 8))(attrs, &key, &v);
        value = v;
        return hr;
    }

    private static int SetUINT32(nint attrs, Guid key, uint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Slot(attrs, 21))(attrs, &key, value);

    private static int SetUINT64(nint attrs, Guid key, ulong value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Slot(attrs, 22))(attrs, &key, value);

    private static int SetGUID(nint attrs, Guid key, Guid value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(attrs, 24))(attrs, &key, &value);

    // IMFSourceReader.
    private static int SetStreamSelection(nint reader, uint stream, bool selected) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, int, int>)Slot(reader, 4))(reader, stream, selected ? 1 : 0);

    private static int GetNativeMediaType(nint reader, uint stream, uint typeIndex, out nint mediaType)
    {
        nint t = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)Slot(reader, 5))(reader, stream, typeIndex, &t);
        mediaType = t;
        return hr;
    }

    private static int GetCurrentMediaType(nint reader, uint stream, out nint mediaType)
    {
        nint t = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(reader, 6))(reader, stream, &t);
        mediaType = t;
        return hr;
    }

    private static int SetCurrentMediaType(nint reader, uint stream, nint mediaType) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint*, nint, int>)Slot(reader, 7))(reader, stream, null, mediaType);

    private static int GetPresentationAttribute(nint reader, uint stream, Guid key, nint propVariant) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, Guid*, nint, int>)Slot(reader, 12))(reader, stream, &key, propVariant);
}
