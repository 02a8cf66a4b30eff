/*
 * Reads audio CDs on Windows through device-control calls: it opens the drive as a raw device,
 * reads and checks its table of contents, and exposes each audio track as a 44.1 kHz 16-bit stereo
 * PCM WaveStream built from raw 2352-byte sectors. Scan and Read build disc descriptions from
 * ReadToc, which hands the raw response to ParseToc. OpenTrack reads the TOC again, can compare
 * the disc ID with an expected one, and gives ownership of the open handle to the stream.
 * LookupAsync queries MusicBrainz, picks a release with ParseRelease and attaches cover art, with
 * both downloads going through the size-limited FetchAsync.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using NAudio.Wave;

namespace CuePlayer.Core;

/// <summary>직접 CD 읽기 — IOCTL 로 TOC 와 원시 오디오 섹터를 읽는다(TOC · 곡 PCM 스트림 · musicbrainz 메타).</summary>
public static class AudioCd
{
    private const uint IoctlReadToc = 0x00024000;
    private const uint IoctlRawRead = 0x0002403E;
    public const int SectorBytes = 2352;

    /// <summary>
    /// Field order and types follow the raw-read request block the device expects: a byte offset, a
    /// sector count and a track mode, laid out sequentially.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RawReadInfo
    {
        public long DiskOffset;
        public uint SectorCount;
        public int TrackMode;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe bool DeviceIoControl(SafeFileHandle device, uint code, void* inBuf, int inSize,
        void* outBuf, int outSize, out int returned, IntPtr overlapped);

    private static SafeFileHandle Open(char drive)
    {
        var h = CreateFile($@"\\.\{drive}:", 0x80000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero); // GENERIC_READ · 공유 · OPEN_EXISTING
        if (h.IsInvalid) throw new IOException($"CD 드라이브 {drive}: 를 열지 못했어요 ({Marshal.GetLastWin32Error()})");
        return h;
    }

    /// <summary>CD 드라이브를 훑어 읽을 수 있는 음악 CD 목록을 모은다 — 읽기에 실패한 드라이브는 건너뛴다.</summary>
    public static List<CdDisc> Scan()
    {
        var discs = new List<CdDisc>();
        // Any exception from a drive is swallowed, so an empty or unreadable drive just yields no
        // entry.
        foreach (var d in DriveInfo.GetDrives())
            if (d.DriveType == DriveType.CDRom)
                try { if (Read(d.Name[0]) is { } disc) discs.Add(disc); } catch { }
        return discs;
    }

    public static CdDisc? Read(char drive)
    {
        using var h = Open(drive);
        var (toc, tracks) = ReadToc(h);
        if (toc is null || tracks.Count == 0) return null;
        string label;
        // Reading the volume label may throw, so failure falls back to an empty label and then to
        // the default name.
        try { label = new DriveInfo(drive.ToString()).VolumeLabel; } catch { label = ""; }
        return new CdDisc(drive, string.IsNullOrWhiteSpace(label) ? "음악 CD" : label, toc, tracks);
    }

    /// <summary>TOC 를 읽어 데이터 트랙을 거른 목록 + DiscID 근거를 돌려준다 — 형식 문제는 null.</summary>
    private static unsafe (CdToc? Toc, List<CdTrack> Tracks) ReadToc(SafeFileHandle h)
    {
        var none = (toc: (CdToc?)null, tracks: new List<CdTrack>());
        // The buffer holds a 4-byte header plus 100 descriptors of 8 bytes, which covers tracks
        // 1–99 and the lead-out.
        var buf = new byte[4 + 800];
        int got;
        fixed (byte* p = buf)
            if (!DeviceIoControl(h, IoctlReadToc, null, 0, p, buf.Length, out got, IntPtr.Zero)) return none;
        // Fewer than 12 bytes cannot hold the header and even one descriptor.
        if (got < 12) return none;
        // The first two header bytes give the length of everything after them, so the usable
        // response is declared + 2 bytes.
        var declared = (int)BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(0, 2));
        if (declared + 2 > got) return none;
        return ParseToc(buf.AsSpan(0, declared + 2).ToArray());
    }

    /// <summary>TOC 응답(4바이트 헤더 + TRACK 디스크립터) 한 덩어리를 풀어 데이터 트랙을 빼고 오디오 트랙만 남긴다 — 형식 문제는 null.</summary>
    public static (CdToc? Toc, List<CdTrack> Tracks) ParseToc(byte[] toc)
    {
        var none = (toc: (CdToc?)null, tracks: new List<CdTrack>());
        // Same size range as the read buffer in ReadToc; anything outside it is treated as
        // malformed.
        if (toc.Length < 12 || toc.Length > 4 + 800) return none;
        int first = toc[2], last = toc[3];
        if (first < 1 || first > 99 || last < first || last > 99) return none;
        var starts = new SortedDictionary<int, (int Lba, bool Audio)>();
        int? leadOut = null;
        // The loop runs one step past the track count so the lead-out descriptor (number 0xAA) is
        // included.
        for (int i = 0; i <= last - first + 1; i++)
        {
            int d = 4 + i * 8;
            if (d + 7 >= toc.Length) break;
            int n = toc[d + 2];
            // Address bytes are minutes, seconds and frames at 75 frames per second; for example
            // 00:02:00 gives (0·60+2)·75+0 = 150.
            int lba = (toc[d + 5] * 60 + toc[d + 6]) * 75 + toc[d + 7];
            if (n == 0xAA) leadOut = lba;       // 170 — 리드아웃
            else if (n >= 1 && n <= 99) starts[n] = (lba, (toc[d + 1] & 0x04) != 0);
        }
        // Tracks whose 0x04 flag is clear are the ones kept for playback; their first and last
        // numbers bound the rest of the parsing.
        var audioNums = starts.Where(kv => !kv.Value.Audio).Select(kv => kv.Key).ToList();
        if (audioNums.Count == 0 || leadOut is null) return none;
        int afirst = audioNums[0], alast = audioNums[^1];
        // A flagged track numbered after the last kept track moves the lead-out: it becomes that
        // track's start minus 11400 sectors, otherwise the reported lead-out is used.
        var trailing = starts.Where(kv => kv.Value.Audio && kv.Key > alast).Select(kv => (int?)kv.Value.Lba).FirstOrDefault();
        int leadoutLba = trailing is { } dataStart ? dataStart - 11400 : leadOut.Value;
        int prev = 0;
        // Every track from afirst to alast must exist, start strictly after the previous one and
        // before the lead-out, otherwise the whole TOC is rejected.
        for (int n = afirst; n <= alast; n++) // 경계가 비정상이면 포기(다음 scan 에 다시)
            if (!starts.TryGetValue(n, out var s) || s.Lba <= prev || s.Lba >= leadoutLba) return none;
            else prev = s.Lba;
        // Offsets keep every number in the range, flagged tracks included, since the disc ID is
        // computed over all of them.
        var offsets = Enumerable.Range(afirst, alast - afirst + 1).ToDictionary(n => n, n => starts.TryGetValue(n, out var s) ? s.Lba : 0);
        var tracks = new List<CdTrack>();
        for (int n = afirst; n <= alast; n++)
        {
            // Flagged tracks inside the range stay in offsets but are not offered as tracks.
            if (!starts.TryGetValue(n, out var s) || s.Audio) continue;
            // A track ends where the next numbered track starts; the last one ends at the
            // lead-out.
            int next = n < alast && starts.TryGetValue(n + 1, out var nt) ? nt.Lba : leadoutLba;
            if (next <= s.Lba) continue;
            // Start is shifted back by 150 frames, the 2-second offset built into the addresses,
            // so 00:02:00 becomes sector 0 for raw reads.
            tracks.Add(new CdTrack(n, s.Lba - 150, next - s.Lba));
        }
        return (new CdToc(afirst, alast, leadoutLba, offsets), tracks);
    }

    /// <summary>musicbrainz DiscID — SHA-1 을 base64 변형(+ / = → . _ -)으로 적은 값. offsets[n] = n번 곡 시작(없으면 0).</summary>
    public static string DiscId(int first, int last, int leadout, IReadOnlyDictionary<int, int> offsets)
    {
        // The hashed text is uppercase hex: two digits each for first and last, then eight for the
        // lead-out, then eight for each of tracks 1–99, 804 characters in all.
        var s = new StringBuilder($"{first:X2}{last:X2}{leadout:X8}");
        for (int n = 1; n <= 99; n++) s.Append($"{offsets.GetValueOrDefault(n):X8}");
        // The 20-byte SHA-1 gives 28 base64 characters, including one trailing '=' that becomes
        // '-'.
        var hash = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(s.ToString())));
        return hash.Replace('+', '.').Replace('/', '_').Replace('=', '-');
    }

    /// <summary>CD 곡을 가리키는 소스 문자열 — 영속 mediaId(drive + track) 겸용.</summary>
    public static string Source(char drive, int track) => $"cdda:{char.ToUpperInvariant(drive)}:{track}";

    /// <summary>소스 문자열을 CD 곡 참조로 내린다 — 새 형식 <c>cdda:D:3</c> · 옛 형식 <c>D:\Track03.cda</c> 둘 다.</summary>
    public static (char Drive, int Track)? ParseSource(string path)
    {
        // In the new form index 5 is the drive letter and everything from index 7 must parse as
        // the track number; the drive is returned as written.
        if (path.StartsWith("cdda:", StringComparison.OrdinalIgnoreCase) && path.Length > 7 &&
            int.TryParse(path[7..], out var n)) return (path[5], n);
        // In the old form the digits of the file name are joined, so "Track03" gives 3, and the
        // drive letter is uppercased.
        if (path.EndsWith(".cda", StringComparison.OrdinalIgnoreCase) && path.Length > 2 && path[1] == ':' &&
            int.TryParse(new string(Path.GetFileNameWithoutExtension(path).Where(char.IsDigit).ToArray()), out var x))
            return (char.ToUpperInvariant(path[0]), x);
        return null;
    }

    /// <summary>곡을 44.1kHz · 16비트 · 스테레오 PCM 스트림으로 연다 — 읽기 실패 · 중도 탈착은 ConvertException.</summary>
    /// <param name="expectedDisc">기대하는 DiscID — 다른 CD 가 들어 있으면 여기서 실패한다.</param>
    public static WaveStream OpenTrack(char drive, int number, string? expectedDisc = null, Func<bool>? cancelled = null)
    {
        // The handle is disposed here on any failure; on success it belongs to the returned
        // stream, which closes it on Dispose.
        var h = Open(drive);
        try
        {
            var (toc, tracks) = ReadToc(h);
            if (toc is null) throw new ConvertException("CD 를 읽지 못했어요");
            // The disc ID comparison guards against a different disc being inserted since the
            // track list was built.
            if (expectedDisc is not null && toc.DiscId != expectedDisc)
                throw new ConvertException("CD 가 바뀌었어요 — 다시 'CD 곡 넣기'부터 해 주세요");
            var track = tracks.FirstOrDefault(x => x.Number == number)
                ?? throw new ConvertException($"CD 에 {number}번 곡이 없어요");
            return new CdTrackStream(h, track, cancelled ?? (() => false));
        }
        catch
        {
            h.Dispose();
            throw;
        }
    }

    /// <summary>
    /// One shared client serves every request; FetchAsync adds its own 20-second token that also
    /// covers reading the body.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>musicbrainz 에서 CD 의 앨범명 · 트랙명 · 아티스트를 찾고 커버아트를 붙인다. toc= 로 부분 일치도 잡고 cdstubs 는 뺀다. 실패 · 미등록 · 건수 불일치는 null.</summary>
    public static async Task<CdRelease?> LookupAsync(CdToc toc, string version)
    {
        try
        {
            var discId = toc.DiscId;
            var url = $"https://musicbrainz.org/ws/2/discid/{discId}?inc=recordings+artist-credits&fmt=json&cdstubs=no&toc={toc.TocParam}";
            var json = await FetchAsync(url, version, 2_000_000, "application/json").ConfigureAwait(false);
            if (json is null) return null;
            // The expected track count covers the whole range afirst–alast, flagged tracks
            // included.
            var parsed = ParseRelease(Encoding.UTF8.GetString(json), discId, toc.Last - toc.First + 1);
            if (parsed is null) return null;
            // The parsed record is copied with its Artwork set, so the result of ParseRelease is
            // left unchanged.
            var cover = await ArtworkAsync(parsed.Id, version).ConfigureAwait(false);
            var withCover = parsed with { Artwork = cover };
            return withCover;
        }
        catch { return null; }
    }

    private static async Task<byte[]?> FetchAsync(string url, string version, int limit, string? accept = null)
    {
        // The token bounds the whole download, not only the wait for headers.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd("CuePlayer/" + version + " ( https://drariria.cc/ko/player )");
        if (accept is not null) req.Headers.Accept.ParseAdd(accept); // 커버아트는 이미지라 Accept 를 붙이지 않는다
        // Headers are read first so that a Content-Length above the limit can reject the reply
        // before the body is downloaded.
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode || (res.Content.Headers.ContentLength is { } len && len > limit)) return null;
        await using var body = await res.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[64 * 1024];
        int n;
        while ((n = await body.ReadAsync(buf, cts.Token).ConfigureAwait(false)) > 0)
        {
            // Bodies without Content-Length are checked while streaming; going past the limit
            // returns null rather than a truncated result.
            if (ms.Length + n > limit) return null;
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Joins each credit's name and join phrase in order; an empty result becomes null so callers
    /// can fall back to another artist.
    /// </summary>
    internal static string? JoinedNames(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
            ? (string.Concat(v.EnumerateArray().Select(x => StringOf(x, "name") + StringOf(x, "joinphrase"))) is { Length: > 0 } s ? s : null)
            : null;
    internal static string StringOf(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    internal static IEnumerable<JsonElement> ArrayOf(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : default;

    /// <summary>musicbrainz 응답 JSON 에서 릴리스를 골라 이름 정보를 만든다. 각 릴리스에서 discid 가 맞는 매체를 우선하고, 없으면 곡 개수가 맞는 매체를 쓴다. 맞는 게 하나도 없으면 null.</summary>
    public static CdRelease? ParseRelease(string json, string discId, int trackCount)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("releases", out var releases) || releases.ValueKind != JsonValueKind.Array) return null;
            foreach (var r in releases.EnumerateArray())
            {
                var discs = ArrayOf(r, "media").ToList();
                // Within a release, a medium listing the exact disc ID wins; a medium with the
                // same track count is the fallback.
                var disc = discs.Cast<JsonElement?>().FirstOrDefault(x => ArrayOf(x.Value, "discs").Any(d => StringOf(d, "id") == discId))
                           ?? discs.Cast<JsonElement?>().FirstOrDefault(x => ArrayOf(x.Value, "tracks").Count() == trackCount);
                // Releases with no matching medium or no tracks are skipped, and the first usable
                // release is returned.
                if (disc is not { } dv) continue;
                var tracks = ArrayOf(dv, "tracks").ToList();
                if (tracks.Count == 0) continue;
                var artist = JoinedNames(r, "artist-credit") ?? "";
                var names = tracks.Select((t, i) =>
                {
                    // A missing or non-integer position falls back to the track's 1-based index in
                    // the list.
                    int pos = t.TryGetProperty("position", out var p) && p.TryGetInt32(out var n) ? n : i + 1;
                    string title = StringOf(t, "title");
                    // An empty track title falls back to the recording title, and missing track
                    // credits fall back to the release artist.
                    return new CdTrackName(pos, title.Length > 0 ? title : (t.TryGetProperty("recording", out var rc) ? StringOf(rc, "title") : ""), JoinedNames(t, "artist-credit") ?? artist);
                }).ToList();
                return new CdRelease(StringOf(r, "id"), StringOf(r, "title"), artist, names, null);
            }
        }
        catch { }
        return null;
    }

    private static async Task<byte[]?> ArtworkAsync(string releaseId, string version)
    {
        if (releaseId.Length == 0) return null;
        try
        {
            var img = await FetchAsync("https://coverartarchive.org/release/" + releaseId + "/front-500", version, 5_000_000).ConfigureAwait(false);
            // Only bodies starting with the JPEG (FF D8) or PNG (89 50) signature are kept.
            return img is { Length: > 4 } && ((img[0] == 0xFF && img[1] == 0xD8) || (img[0] == 0x89 && img[1] == 0x50)) ? img : null;
        }
        catch { return null; }
    }

    /// <summary>곡의 원시 섹터를 한 번에 20섹터(47040바이트)씩 읽는 PCM 스트림.</summary>
    private sealed class CdTrackStream(SafeFileHandle handle, CdTrack track, Func<bool> cancelled) : WaveStream
    {
        private const int ErrorNotReady = 21;      // ERROR_NOT_READY
        private const int ErrorMediaChanged = 1110;// ERROR_MEDIA_CHANGED
        private const int ErrorNoMedia = 1112;     // ERROR_NO_MEDIA_IN_DRIVE

        private readonly byte[] chunk = new byte[20 * SectorBytes];
        private long position;

        public override WaveFormat WaveFormat { get; } = new(44100, 16, 2);
        /// <summary>
        /// Length is the track's sector count times 2352 bytes of raw PCM.
        /// </summary>
        public override long Length => track.Sectors * SectorBytes;

        public override long Position
        {
            get => position;
            // PCM 은 4바이트(프레임) 단위로 붙들어 두지 않으면 채널/샘플이 서로 엇갈린다.
            set => position = Math.Clamp(value / 4 * 4, 0, Length);
        }

        public override unsafe int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (count > 0 && position < Length)
            {
                // Each pass rereads from the sector holding position; for example position 3000
                // gives sector 1 and within 648.
                long sector = position / SectorBytes;
                var within = (int)(position % SectorBytes);
                // At most 20 sectors are read, and never past the track's last sector.
                var n = (int)Math.Min(chunk.Length / SectorBytes, track.Sectors - sector);
                var info = new RawReadInfo
                {
                    DiskOffset = (track.Start + sector) * 2048L,
                    SectorCount = (uint)n,
                    TrackMode = 2, // CDDA
                };
                bool ok = false;
                int error = 0;
                for (int attempt = 0; attempt < 5 && !ok; attempt++) // 읽기 실패는 몇 번 다시 시도한다
                {
                    // Cancellation is checked before each attempt, so a cancel is noticed even
                    // during retries.
                    if (cancelled()) throw new ConvertCancelled();
                    int got;
                    fixed (byte* p = chunk)
                        ok = DeviceIoControl(handle, IoctlRawRead, &info, sizeof(RawReadInfo), p, n * SectorBytes, out got, IntPtr.Zero);
                    error = ok ? 0 : Marshal.GetLastWin32Error();
                    // A short read counts as a failure with error -1 and is retried.
                    if (ok && got != n * SectorBytes)
                    {
                        ok = false;
                        error = -1;
                    }
                    // Drive-not-ready, media-changed and no-media errors stop right away instead
                    // of retrying.
                    if (!ok && error is ErrorNotReady or ErrorMediaChanged or ErrorNoMedia)
                        throw new ConvertException("CD 가 빠졌거나 바뀌었어요");
                    if (!ok) Thread.Sleep(100);
                }
                if (!ok) throw new ConvertException($"CD 를 읽지 못했어요 — 흠집 · 먼지를 확인해 주세요 ({error})");
                // Only bytes from within up to the chunk end or track end are copied, and never
                // more than the caller asked for.
                int take = Math.Min(count, (int)Math.Min(n * SectorBytes - within, Length - position));
                for (int i = 0; i < take; i++) buffer[offset + i] = chunk[within + i];
                offset += take;
                count -= take;
                total += take;
                position += take;
            }
            return total;
        }

        protected override void Dispose(bool disposing)
        {
            // The stream owns the device handle from OpenTrack, so disposing the stream closes it.
            if (disposing) handle.Dispose();
            base.Dispose(disposing);
        }
    }
}
