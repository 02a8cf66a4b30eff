/*
 * Converts one track, from an audio file or a disc, into WAV, MP3, M4A or FLAC with an optional
 * cut, gain and tone, resampling and fades, then tags it and gives it a free name. Run opens the
 * source and builds a float sample chain. It wraps the chain in a Pump that caps the length,
 * reports progress and checks for a stop. ToPcm then turns the floats into integer PCM for
 * WaveFileWriter or a Media Foundation encoder. Output is written to a temporary file in the
 * target folder, tagged through TagLib and only then moved to its final name. Failures leave as
 * ConvertException, stops as ConvertCancelled.
 */
using System.Diagnostics;
using System.IO;
using CuePlayer.Core.Audio;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CuePlayer.Core;

/// <summary>One finished track to write out: which source, what to call the file, what tags.</summary>
/// <param name="Source">a file path or a disc track marker</param>
/// <param name="Name">the file name without its extension</param>
/// <param name="Folder">where to put it</param>
/// <param name="Tags">tags to write; null reads them from <paramref name="Source"/></param>
public sealed record ConvertJob(string Source, string Name, string Folder, ConvertTags? Tags = null,
    // Edits baked into the output: gain and tone, a cut from Start to End, and fades at both ends.
    double GainDb = 0, TrackTone? Tone = null, double Start = 0, double? End = null,
    // The disc a disc track is expected to come from, handed to the disc reader.
    string? ExpectedDisc = null, double FadeIn = 0, double FadeOut = 0);

/// <summary>
/// Run lets only this type out; any other failure is wrapped in it with a short message.
/// </summary>
public class ConvertException : Exception
{
    public ConvertException(string message) : base(message) { }
}

/// <summary>
/// Being a ConvertException, it passes through Run's rethrow clauses unchanged, so callers can tell
/// a stop from a failure.
/// </summary>
public sealed class ConvertCancelled : ConvertException
{
    public ConvertCancelled() : base("멈췄어요") { }
}

public static class ConvertEngine
{
    /// <summary>
    /// Encode and Available treat this subtype apart from MP3 and AAC.
    /// </summary>
    public static readonly Guid FlacSubtype = new("0000f1ac-0000-0010-8000-00aa00389b71");

    /// <summary>the rate the file comes out at: the chosen value, else the source rate (lossy MP3/AAC pick what they will store)</summary>
    public static int OutputRate(int source, ConvertSettings s)
    {
        // A positive chosen rate always wins, even for lossy formats.
        if (s.Rate > 0) return s.Rate;
        int basis = source > 0 ? source : 44100;
        if (!ConvertFormats.Lossy(s.Format)) return basis;
        // Lossy formats keep 44100 or 48000 as is; other rates go to whichever family they divide
        // into. For example, 88200 % 11025 == 0 gives 44100, while 96000 gives 48000. An unknown
        // source rate (0) counts as 44100.
        if (basis is 44100 or 48000) return basis;
        return basis % 11025 == 0 ? 44100 : 48000;
    }

    public static string SafeName(string s)
    {
        // Characters that Windows forbids in file names, and control characters, become '-'.
        string t = new(s.Select(c => "<>:\"/\\|?*".Contains(c) || c < ' ' ? '-' : c).ToArray());
        t = t.Trim().TrimStart('.').TrimEnd('.', ' ');
        // A name left empty after trimming gets a fixed fallback.
        if (t.Length == 0) t = "곡";
        return t.Length > 120 ? t[..120] : t;
    }

    public static string Destination(string folder, string name, string ext)
    {
        // If "Song.mp3" is taken, the loop tries "Song (2).mp3", then "Song (3).mp3", until a name
        // is free.
        string b = SafeName(name), p = Path.Combine(folder, b + "." + ext);
        for (int n = 2; File.Exists(p); n++) p = Path.Combine(folder, $"{b} ({n}).{ext}");
        return p;
    }

    /// <summary>Reads one job's source and writes the chosen container, tags included. Progress
    /// reports the fraction of the span being written. Throws ConvertCancelled when stopped.</summary>
    public static string Run(ConvertJob job, ConvertSettings s,
        Action<double> progress, Func<bool> cancelled, Func<bool> busy)
    {
        WaveStream src;
        // Returns a drive and track for a disc marker, or null for a plain path.
        var track = AudioCd.ParseSource(job.Source);
        // Open errors other than ConvertException are wrapped, with only the first line of their
        // message.
        try
        {
            if (track != null) src = AudioCd.OpenTrack(track.Value.Drive, track.Value.Track, job.ExpectedDisc, cancelled);
            else
            {
                if (!File.Exists(job.Source)) throw new ConvertException("파일을 읽지 못했어요 (파일을 찾을 수 없어요)");
                src = Decoders.Open(job.Source);
            }
        }
        catch (ConvertException) { throw; }
        catch (Exception ex) { throw new ConvertException("파일을 읽지 못했어요 (" + Short(ex) + ")"); }

        string? temp = null;
        try
        {
            using (src)
            {
                WaveFormat sf = src.WaveFormat;
                // A source with no channels or no rate is reported as silent.
                if (sf.Channels < 1 || sf.SampleRate <= 0) throw new ConvertException("소리가 없는 파일이에요");

                int outRate = OutputRate(sf.SampleRate, s);
                double total = src.TotalTime.TotalSeconds;
                // Start is clamped into 0 to total minus 0.1 s. With total 200 and Start 250 the
                // offset becomes 199.9; with total 0 it is 0.
                double offset = Math.Max(0, Math.Min(job.Start, Math.Max(total - 0.1, 0)));
                // End counts only past the offset, and is capped at total when total is known.
                // Start 10 with End 5 runs to the end.
                double stop = job.End is { } e && e > offset ? Math.Min(e, total > 0 ? total : e) : total;
                // The seek happens before the chain is built, so every later stage starts at the
                // cut.
                if (offset > 0) src.CurrentTime = TimeSpan.FromSeconds(offset);

                ISampleProvider sp = src.ToSampleProvider();
                // Sources with more than two channels keep only the first two.
                if (sp.WaveFormat.Channels > 2) sp = new FirstTwoChannels(sp);
                TrackTone tone = job.Tone ?? TrackTone.Flat;
                // The chain: gain and tone first, then the resampler, then the fades.
                bool toneline = s.BakeTone && (job.GainDb != 0 || tone.IsActive);
                // The tone stage is added only when baking is on and there is gain or an active
                // tone.
                if (toneline) sp = new TrimProvider(sp, new TrimBox { Gain = TrimBox.Linear(job.GainDb), Tone = tone });
                if (outRate != sf.SampleRate)
                    sp = new WdlResamplingSampleProvider(sp, outRate);
                if (job.FadeIn > 0 || job.FadeOut > 0)
                {
                    // FitFades is given the span length in seconds, so EditFade counts its frames
                    // from the cut rather than from the file start.
                    var (fi, fo) = EditValues.FitFades(job.FadeIn, job.FadeOut, stop - offset);
                    sp = new EditFade(sp, fi, fo, stop - offset);
                }
                // The frame limit applies only when a cut was asked for; otherwise reading runs to
                // the source end. For example, Start 10 and End 70 at 44100 Hz gives 2,646,000
                // frames.
                long limit = job.End != null || offset > 0 ? (long)Math.Round((stop - offset) * outRate) : long.MaxValue;
                // Used only for progress; the floor of 1 keeps the division in Pump defined.
                long expected = Math.Max(1, (long)((stop - offset) * outRate));
                var pump = new Pump(sp, limit, expected, progress, cancelled, busy);

                // && binds tighter than ||, so dither is on for any resample or tone change. A
                // file that isn't 16-bit PCM also turns it on, but a disc track alone does not.
                bool needs = (sf.Encoding != WaveFormatEncoding.Pcm || sf.BitsPerSample != 16) && track == null
                    || outRate != sf.SampleRate || toneline;

                Directory.CreateDirectory(job.Folder);
                // The temporary name is unique and sits in the destination folder, so the final
                // File.Move stays within that folder.
                temp = Path.Combine(job.Folder, $".cueconvert-{Guid.NewGuid():N}.{ConvertFormats.Ext(s.Format)}");

                // Tags given with the job win over tags read from the source; either way they are
                // bounded.
                var tags = Bounded(job.Tags ?? ReadTags(job.Source));
                switch (s.Format)
                {
                    case ConvertFormat.Wav:
                        // room is kept for the tags written afterwards so the size limit still holds
                        WriteWav(temp, pump, s.Quality == 24 ? 24 : 16, needs, (tags.Artwork?.Length ?? 0) * 2L + 262144L);
                        break;
                    case ConvertFormat.Mp3:
                        Encode(AudioSubtypes.MFAudioFormat_MP3, temp, new ToPcm(pump, 16, needs), s.Quality * 1000, "MP3");
                        break;
                    case ConvertFormat.M4a:
                        Encode(AudioSubtypes.MFAudioFormat_AAC, temp, new ToPcm(pump, 16, needs), s.Quality * 1000, "M4A");
                        break;
                    case ConvertFormat.Flac:
                        Encode(FlacSubtype, temp, new ToPcm(pump, s.Quality == 24 ? 24 : 16, needs), 0, "FLAC");
                        break;
                }
                // A pass that wrote no frames counts as a silent file.
                if (pump.Done == 0) throw new ConvertException("소리가 없는 파일이에요");
                if (cancelled()) throw new ConvertCancelled();
                // Tags go into the temporary file, with a stop check on either side, so a stopped
                // job never leaves a final file.
                WriteTags(temp, s.Format, tags);
                if (cancelled()) throw new ConvertCancelled();

                string dest = Destination(job.Folder, job.Name, ConvertFormats.Ext(s.Format));
                File.Move(temp, dest);
                // Cleared so that finally does not delete the file that was just moved.
                temp = null;
                return dest;
            }
        }
        catch (ConvertException) { throw; }
        catch (Exception ex) when (ex.InnerException is ConvertException ce) { throw ce; }
        catch (Exception ex) { throw new ConvertException("저장하지 못했어요 (" + Short(ex) + ")"); }
        finally
        {
            // Any failure or stop removes the leftover temporary file; errors from the delete are
            // ignored.
            if (temp != null) { try { File.Delete(temp); } catch { } }
        }
    }

    /// <summary>
    /// Keeps the first line of the message, without a trailing period.
    /// </summary>
    static string Short(Exception e) => e.Message.Split('\n')[0].Trim().TrimEnd('.');

    static void Encode(Guid subtype, string path, IWaveProvider input, int bitRate, string name)
    {
        MediaFoundationApi.Startup();
        WaveFormat f = input.WaveFormat;
        // FLAC takes the first output type whose rate, channels and bits match exactly; MP3 and
        // AAC let SelectMediaType match on bit rate.
        MediaType? type = subtype == FlacSubtype
            ? MediaFoundationEncoder.GetOutputMediaTypes(subtype).FirstOrDefault(t =>
                t.SampleRate == f.SampleRate && t.ChannelCount == f.Channels && t.BitsPerSample == f.BitsPerSample)
            : MediaFoundationEncoder.SelectMediaType(subtype, f, bitRate);
        if (type == null)
            throw new ConvertException($"이 윈도우의 {name} 변환기가 {f.SampleRate / 1000d:0.#} kHz · {f.Channels}채널을 못 만들어요");
        using var encoder = new MediaFoundationEncoder(type);
        encoder.Encode(path, input);
    }

    /// <summary>
    /// WAV needs no encoder. Other formats are probed with 44.1 kHz 16-bit stereo, and any
    /// exception counts as unavailable.
    /// </summary>
    public static bool Available(ConvertFormat f)
    {
        if (f == ConvertFormat.Wav) return true;
        try
        {
            MediaFoundationApi.Startup();
            Guid subtype = f switch
            {
                ConvertFormat.Mp3 => AudioSubtypes.MFAudioFormat_MP3,
                ConvertFormat.M4a => AudioSubtypes.MFAudioFormat_AAC,
                _ => FlacSubtype,
            };
            return MediaFoundationEncoder.SelectMediaType(subtype, new WaveFormat(44100, 16, 2),
                f == ConvertFormat.Flac ? 0 : 128000) != null;
        }
        catch { return false; }
    }

    static void WriteWav(string path, Pump pump, int bits, bool dither, long reserve)
    {
        var pcm = new ToPcm(pump, bits, dither);
        using var writer = new WaveFileWriter(path, pcm.WaveFormat);
        // About a quarter second, rounded down to whole frames. At 44.1 kHz 16-bit stereo that is
        // 176400 / 4 = 44100 bytes.
        var block = new byte[pcm.WaveFormat.AverageBytesPerSecond / 4 / pcm.WaveFormat.BlockAlign * pcm.WaveFormat.BlockAlign];
        int n;
        while ((n = pcm.Read(block, 0, block.Length)) > 0)
        {
            // The check runs before each write and includes the reserve, so the file with its
            // later tags still fits the limit.
            if (writer.Length + n + reserve > 4294966271L) throw new ConvertException("WAV 는 4GB 까지라 너무 길어요");
            writer.Write(block, 0, n);
        }
    }

    public static ConvertTags ReadTags(string path)
    {
        // Any read failure gives all-null tags instead of an error.
        try
        {
            using var file = TagLib.File.Create(path);
            TagLib.Tag tag = file.Tag;
            // A track number or count of 0 means none and becomes null.
            int? number = tag.Track > 0 ? (int)tag.Track : null;
            int? count = tag.TrackCount > 0 ? (int)tag.TrackCount : null;
            // Blank text becomes null, and only the first embedded picture is kept.
            return new ConvertTags(Empty(tag.Title), Empty(tag.FirstPerformer), Empty(tag.Album),
                number, count, tag.Pictures.FirstOrDefault()?.Data?.Data);
        }
        catch
        {
            return new ConvertTags(null, null, null, null, null, null);
        }
    }

    public static ConvertTags Bounded(ConvertTags t)
    {
        // Numbers outside 0 to 9999 are dropped, text is clipped to 500 characters, and artwork
        // over 8,000,000 bytes is dropped.
        static int? Num(int? n) => n is >= 0 and <= 9999 ? n : null;
        byte[]? art = t.Artwork;
        return new ConvertTags(Clip(t.Title), Clip(t.Artist), Clip(t.Album), Num(t.Track), Num(t.TrackCount),
            art != null && art.Length <= 8000000 ? art : null);
    }

    static string? Empty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    static void WriteTags(string path, ConvertFormat format, ConvertTags t)
    {
        // With none of these set, the file is not opened.
        if (t.Title == null && t.Artist == null && t.Album == null && t.Track == null && t.Artwork == null) return;
        using var file = TagLib.File.Create(path);
        // MP3 gets ID3v2. WAV gets ID3v2 and RIFF INFO, FLAC gets Xiph and FLAC metadata, and
        // every other format gets Apple tags.
        TagLib.Tag[] tags = format switch
        {
            ConvertFormat.Mp3 => new[] { file.GetTag(TagLib.TagTypes.Id3v2, true) },
            ConvertFormat.Wav => new[] { file.GetTag(TagLib.TagTypes.Id3v2, true), file.GetTag(TagLib.TagTypes.RiffInfo, true) },
            ConvertFormat.Flac => new[] { file.GetTag(TagLib.TagTypes.Xiph, true), file.GetTag(TagLib.TagTypes.FlacMetadata, true) },
            _ => new[] { file.GetTag(TagLib.TagTypes.Apple, true) },
        };
        // OfType drops any null that GetTag returned.
        foreach (TagLib.Tag tag in tags.OfType<TagLib.Tag>())
        {
            if (t.Title != null) tag.Title = t.Title;
            if (t.Artist != null) tag.Performers = new[] { t.Artist };
            if (t.Album != null) tag.Album = t.Album;
            if (t.Track is { } number) tag.Track = (uint)number;
            if (t.TrackCount is { } count) tag.TrackCount = (uint)count;
            byte[]? art = t.Artwork;
            // Pictures are not set on RIFF INFO or Xiph tags; FLAC artwork goes through the FLAC
            // metadata tag.
            if (art != null && art.Length > 0 && tag is not TagLib.Riff.InfoTag && tag is not TagLib.Ogg.XiphComment)
                tag.Pictures = new TagLib.IPicture[]
                {
                    new TagLib.Picture(new TagLib.ByteVector(art)) { Type = TagLib.PictureType.FrontCover }
                };
        }
        file.Save();
    }

    internal static string? Clip(string? s) => s == null || s.Length <= 500 ? s : s[..500];

    // Linear fade in from the start and out toward the end of the span, counted in output frames.
    sealed class EditFade : ISampleProvider
    {
        readonly ISampleProvider source;
        readonly int channels;
        readonly double rate, fadeIn, fadeOut, span;
        /// <summary>
        /// Counts frames across all reads, so the gain follows the position in the span and not the
        /// position in the buffer.
        /// </summary>
        long frame;

        public EditFade(ISampleProvider source, double fadeIn, double fadeOut, double span)
        {
            this.source = source;
            this.fadeIn = fadeIn;
            this.fadeOut = fadeOut;
            this.span = span;
            channels = source.WaveFormat.Channels;
            rate = source.WaveFormat.SampleRate;
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            // Fade lengths and the span are turned from seconds into frames at the output rate.
            double fi = fadeIn * rate, fo = fadeOut * rate, rest = span * rate;
            // A trailing partial frame is left unscaled.
            for (int i = 0; i + channels <= read; i += channels)
            {
                double n = frame++, k = 1;
                // With a 2 s fade-in at 44100 Hz, fi is 88200, so frame 44100 gets k = 0.5.
                if (fi > 0 && n < fi) k = n / fi;
                // The fade-out only applies when the span is finite; k takes the smaller of both
                // ramps and never goes below 0.
                if (fo > 0 && double.IsFinite(rest) && rest - n < fo)
                    k = Math.Min(k, Math.Max(rest - n, 0) / fo);
                // Frames at full level are skipped untouched.
                if (k >= 1) continue;
                for (int c = 0; c < channels; c++) buffer[offset + i + c] *= (float)k;
            }
            return read;
        }
    }
}

/// <summary>The counting, cancel-checked read pass between the source and the writer.</summary>
internal sealed class Pump : ISampleProvider
{
    readonly ISampleProvider source;
    readonly Action<double> progress;
    readonly Func<bool> cancelled, busy;
    readonly long limit, expected;
    long done;

    public Pump(ISampleProvider source, long limit, long expected,
        Action<double> progress, Func<bool> cancelled, Func<bool> busy)
    {
        this.source = source;
        this.progress = progress;
        this.cancelled = cancelled;
        this.busy = busy;
        this.limit = limit;
        this.expected = expected;
    }

    public long Done => done;
    public WaveFormat WaveFormat => source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        // Every read checks for a stop, so a stop ends the pass at the next block.
        if (cancelled()) throw new ConvertCancelled();
        // From the second read on, while busy() reports true, the pump sleeps as long as the last
        // cycle took, at most 50 ms.
        if (cycle.IsRunning && busy())
            Thread.Sleep((int)Math.Min(50, cycle.ElapsedMilliseconds));
        cycle.Restart();
        int c = WaveFormat.Channels;
        long remaining = limit - done;
        if (remaining <= 0) return 0;
        // Caps the request to the frames left and to whole frames. With limit 1000, done 990,
        // count 4096 and 2 channels, count becomes 20.
        if (remaining < count / c) count = (int)remaining * c;
        count -= count % c;
        if (count <= 0) return 0;
        int n = source.Read(buffer, offset, count);
        // A partial frame from the source is dropped, so Done counts whole frames only.
        n -= n % c;
        done += n / c;
        // Progress is capped at 1, since the real length can exceed the expected one.
        progress(Math.Min(1, (double)done / expected));
        return n;
    }

    // Time spent since the previous read; while the host is busy the pump pauses up to that long.
    readonly Stopwatch cycle = new();
}

/// <summary>Float source to little-endian integer PCM with triangular dither when shortening.</summary>
internal sealed class ToPcm : IWaveProvider
{
    readonly ISampleProvider source;
    readonly int bits;
    readonly bool dither;
    /// <summary>
    /// Grows to the largest request and is then reused.
    /// </summary>
    float[] buf = [];
    /// <summary>
    /// Xorshift state; it must not be zero, or every later value stays zero.
    /// </summary>
    uint rng = 0x9E3779B9;

    public ToPcm(ISampleProvider source, int bits, bool dither)
    {
        this.source = source;
        this.bits = bits;
        this.dither = dither;
        WaveFormat = new WaveFormat(source.WaveFormat.SampleRate, this.bits, source.WaveFormat.Channels);
    }

    public WaveFormat WaveFormat { get; }

    float Noise()
    {
        // One xorshift32 step, scaled to [0, 1).
        rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5;
        return rng / 4294967296f;
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int sz = bits / 8;
        // Despite its name, this holds a sample count: 4096 bytes at 16 bits gives 2048, rounded
        // down to a multiple of the channel count.
        int frames = count / sz;
        frames -= frames % WaveFormat.Channels;
        if (buf.Length < frames) buf = new float[frames];
        int n = source.Read(buf, 0, frames);
        int at = offset;
        for (int i = 0; i < n; i++)
        {
            float f = Math.Clamp(buf[i], -1f, 1f);
            if (bits == 16)
            {
                float x = f * 32768f;
                // The difference of two uniform values gives triangular noise in (-1, 1) of one
                // 16-bit step.
                if (dither) x += Noise() - Noise();
                int v = (int)Math.Clamp(MathF.Round(x), -32768f, 32767f);
                // Written little-endian, low byte first.
                buffer[at] = (byte)v;
                buffer[at + 1] = (byte)(v >> 8);
                at += 2;
            }
            else
            {
                // 24-bit output is rounded and clamped without dither.
                int v = (int)Math.Clamp(Math.Round(f * 8388608.0), -8388608.0, 8388607.0);
                buffer[at] = (byte)v;
                buffer[at + 1] = (byte)(v >> 8);
                buffer[at + 2] = (byte)(v >> 16);
                at += 3;
            }
        }
        // Bytes written: the samples read times the bytes per sample.
        return n * sz;
    }
}
