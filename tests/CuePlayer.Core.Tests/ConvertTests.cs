/*
 * Tests ConvertEngine on a generated WAV and on audio CD tracks, and the parsers behind the CD
 * support. The song test trims, fades, raises, resamples and tags one file, then converts it again
 * to check name numbering and cancelling. The CD test writes a raw disc image with a .toc file and
 * points the native drive code at it through libc setenv. It then checks the tracks, the disc id,
 * and that a ripped track matches its bytes in the image. ParseToc is fed hand-built drive
 * replies, and ParseRelease a MusicBrainz lookup result.
 */
using System.Security.Cryptography;
using System.Text;
using CuePlayer.Core;
using NAudio.Wave;

namespace CuePlayer.Core.Tests;

public class ConvertTests
{
    // The drive stand-in is native code: it reads the process's own environment, which
    // Environment.SetEnvironmentVariable does not change on Linux.
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "setenv")]
    static extern int SetNativeEnvironment(string name, string value, int overwrite);
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "unsetenv")]
    static extern int UnsetNativeEnvironment(string name);

    [Fact]
    public void A_song_converts_with_its_range_fades_gain_rate_and_tags()
    {
        using var show = new Show();
        // A 5-second tone at 48 kHz and half level, so the rate change, the gain and the range all
        // show in the output.
        var song = show.Wav("행진.wav", 5, level: 0.5, hz: 500, rate: 48000);
        var job = new ConvertJob(song, "행진 (편집)", Path.Combine(show.Root, "out"),
            new ConvertTags("신부 입장", "악단", "결혼식", 2, 12), GainDb: 3, Start: 1, End: 3.5, FadeIn: 0.5, FadeOut: 0.5);
        double last = 0;
        // The first callback receives progress, and the fourth reports cancelling, as the
        // ConvertCancelled case below shows.
        var path = ConvertEngine.Run(job, new ConvertSettings(ConvertFormat.Wav, 16, 44100, BakeTone: true, PlayRange: true),
            p => last = p, () => false, () => false);

        Assert.Equal(Path.Combine(show.Root, "out", "행진 (편집).wav"), path);
        // The final progress reported is 1, to three decimals.
        Assert.Equal(1, last, 3);
        using (var wav = new WaveFileReader(path))
        {
            Assert.Equal((44100, 16, 2), (wav.WaveFormat.SampleRate, wav.WaveFormat.BitsPerSample, wav.WaveFormat.Channels));
            // Start 1 and End 3.5 keep 2.5 seconds of the 5.
            Assert.Equal(2.5, wav.TotalTime.TotalSeconds, 2);
            var samples = new float[wav.SampleCount * 2];
            wav.ToSampleProvider().Read(samples, 0, samples.Length);
            // Samples are stereo-interleaved, so a time in seconds maps to index seconds × 44100 ×
            // 2; for example, 1.5 s is index 132300.
            float Peak(double from, double to) => samples[(int)(from * 44100 * 2)..(int)(to * 44100 * 2)].Max(Math.Abs);
            // +3 dB on 0.5 is about 0.71; the fades start and end in silence.
            Assert.InRange(Peak(1, 1.5), 0.68f, 0.73f);
            Assert.True(Peak(0, 0.01) < 0.02f);
            Assert.True(Peak(2.49, 2.5) < 0.02f);
        }
        using var tagged = TagLib.File.Create(path);
        Assert.Equal("신부 입장", tagged.Tag.Title);
        Assert.Equal("악단", tagged.Tag.FirstPerformer);
        Assert.Equal("결혼식", tagged.Tag.Album);
        Assert.Equal(2u, tagged.Tag.Track);

        // A name already taken gets a number, never overwriting.
        Assert.EndsWith("행진 (편집) (2).wav", ConvertEngine.Run(job, new ConvertSettings(ConvertFormat.Wav, 16), _ => { }, () => false, () => false));
        // A cancel callback that returns true makes Run throw ConvertCancelled instead of
        // returning a path.
        Assert.Throws<ConvertCancelled>(() => ConvertEngine.Run(job, new ConvertSettings(ConvertFormat.Wav, 16), _ => { }, () => true, () => false));
    }

    /// <summary>A three-track disc image for the CD drive stand-in: each track a tone of its own.</summary>
    static (string Image, int[] Starts, int Leadout) Disc(string root)
    {
        // 2, 3 and 2 seconds at 75 sectors a second give 150, 225 and 150 sectors.
        int[] seconds = [2, 3, 2];
        var image = Path.Combine(root, "disc.bin");
        var starts = new int[3];
        using (var f = File.Create(image))
        {
            int lba = 0;
            for (int t = 0; t < 3; t++)
            {
                starts[t] = lba;
                int sectors = seconds[t] * 75;
                var data = new byte[sectors * AudioCd.SectorBytes];
                for (int i = 0; i < data.Length / 4; i++)
                {
                    // Tracks carry 300, 500 and 700 Hz tones, so each track's audio differs from
                    // the others.
                    short v = (short)(8000 * Math.Sin(2 * Math.PI * (300 + 200 * t) * i / 44100));
                    // Each 4-byte frame holds the same 16-bit little-endian sample on both
                    // channels.
                    data[i * 4] = data[i * 4 + 2] = (byte)v;
                    data[i * 4 + 1] = data[i * 4 + 3] = (byte)(v >> 8);
                }
                f.Write(data);
                lba += sectors;
            }
            // The .toc lists each track's starting LBA, here 0, 150 and 375, then a leadout of
            // 525.
            File.WriteAllLines(image + ".toc", starts.Select((s, i) => $"{i + 1} {s}").Append($"leadout {lba}"));
            return (image, starts, lba);
        }
    }

    [Fact]
    public void The_stand_in_disc_scans_and_a_track_rips_to_its_own_samples()
    {
        using var show = new Show();
        var (image, starts, leadout) = Disc(show.Root);
        SetNativeEnvironment("CUEPLAYER_CD_IMAGE", image, 1);
        try
        {
            var disc = AudioCd.Read('D')!;
            Assert.Equal([1, 2, 3], disc.Tracks.Select(t => t.Number));
            Assert.Equal([150, 225, 150], disc.Tracks.Select(t => t.Sectors));
            // The disc id as MusicBrainz defines it: SHA-1 over first, last, lead-out and 99 track
            // offsets (in frames, 150 ahead of LBA) as hex, in base64 with . _ - for + / =.
            var text = new StringBuilder($"{1:X2}{3:X2}{leadout + 150:X8}");
            for (int n = 1; n <= 99; n++) text.Append($"{(n <= 3 ? starts[n - 1] + 150 : 0):X8}");
            var expected = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(text.ToString())))
                .Replace('+', '.').Replace('/', '_').Replace('=', '-');
            Assert.Equal(expected, disc.Toc.DiscId);
            // In frames the leadout is 525 + 150 = 675, so the param reads 1+3+675+150+300+525.
            Assert.Equal($"1+3+{leadout + 150}+150+{starts[1] + 150}+{starts[2] + 150}", disc.Toc.TocParam);

            var ripped = ConvertEngine.Run(new ConvertJob(AudioCd.Source('D', 2), "02 축가", Path.Combine(show.Root, "cd"), ExpectedDisc: disc.Toc.DiscId),
                new ConvertSettings(ConvertFormat.Wav, 16), _ => { }, () => false, () => false);
            using var wav = new WaveFileReader(ripped);
            var pcm = new byte[wav.Length];
            wav.ReadExactly(pcm);
            // The ripped PCM must match track 2's sectors in the image byte for byte, starting at
            // LBA 150 and running 225 sectors.
            var track2 = File.ReadAllBytes(image).AsSpan(starts[1] * AudioCd.SectorBytes, 225 * AudioCd.SectorBytes);
            Assert.True(track2.SequenceEqual(pcm));

            // ExpectedDisc differs from the disc in the drive, so the rip is refused before any
            // file is written.
            var other = Assert.Throws<ConvertException>(() => ConvertEngine.Run(new ConvertJob(AudioCd.Source('D', 2), "x", show.Root, ExpectedDisc: "another"),
                new ConvertSettings(ConvertFormat.Wav, 16), _ => { }, () => false, () => false));
            Assert.Contains("CD 가 바뀌었어요", other.Message);
        }
        finally { UnsetNativeEnvironment("CUEPLAYER_CD_IMAGE"); }
    }

    [Fact]
    public void A_table_of_contents_drops_data_tracks_and_refuses_broken_ones()
    {
        static byte[] Toc(params (int Number, bool Data, int Frames)[] entries)
        {
            var b = new byte[4 + entries.Length * 8];
            // The header length counts the two bytes after it plus 8 bytes for each entry; the
            // last track number comes from the entry before the final one.
            b[1] = (byte)(2 + entries.Length * 8);
            b[2] = (byte)entries[0].Number;
            b[3] = (byte)entries[^2].Number;
            for (int i = 0; i < entries.Length; i++)
            {
                var (n, data, f) = entries[i];
                // In these replies 0x14 marks a data track and 0x10 an audio one.
                b[4 + i * 8 + 1] = (byte)(data ? 0x14 : 0x10);
                b[4 + i * 8 + 2] = (byte)n;
                // Frames become minutes, seconds and frames; for example, 20000 is 4 min (18000),
                // 26 s (1950) and 50 frames.
                b[4 + i * 8 + 5] = (byte)(f / 4500);
                b[4 + i * 8 + 6] = (byte)(f / 75 % 60);
                b[4 + i * 8 + 7] = (byte)(f % 75);
            }
            return b;
        }
        // An enhanced CD: the audio ends 11400 frames before its data track.
        var (toc, tracks) = AudioCd.ParseToc(Toc((1, false, 150), (2, false, 20000), (3, true, 60000), (0xAA, false, 90000)));
        Assert.Equal((1, 2, 60000 - 11400), (toc!.First, toc.Last, toc.Leadout));
        // Starts are 150 frames behind the table: track 1 runs from 0 to 20000 − 150 = 19850, and
        // track 2 ends at the cut lead-out, 48600 − 150 − 19850 = 28600.
        Assert.Equal([(1, 0, 19850), (2, 19850, 28600)], tracks.Select(t => (t.Number, t.Start, t.Sectors)));
        // A track that starts before the one ahead of it: the whole disc is refused.
        Assert.Null(AudioCd.ParseToc(Toc((1, false, 150), (2, false, 100), (0xAA, false, 9000))).Toc);
        // A reply with a header and no entries gives no table.
        Assert.Null(AudioCd.ParseToc([0, 2, 1, 1]).Toc);

        Assert.Equal(('D', 3), AudioCd.ParseSource("cdda:D:3"));
        // A .cda path yields its drive in upper case and the track number from its name; an
        // ordinary file path yields null.
        Assert.Equal(('E', 12), AudioCd.ParseSource(@"e:\Track12.cda"));
        Assert.Null(AudioCd.ParseSource(@"C:\music\song.wav"));
    }

    [Fact]
    public void A_release_is_read_from_MusicBrainz_JSON()
    {
        const string json = """
        {"releases":[
          {"id":"r-other","title":"다른 앨범","artist-credit":[{"name":"누구"}],
           "media":[{"discs":[{"id":"zzz"}],"tracks":[{"position":1,"title":"하나"}]}]},
          {"id":"r-1","title":"결혼식 음악","artist-credit":[{"name":"현악","joinphrase":" & "},{"name":"합창단"}],
           "media":[{"discs":[{"id":"disc-xyz"}],"tracks":[
             {"position":1,"title":"입장"},
             {"position":2,"title":"","recording":{"title":"축가"},"artist-credit":[{"name":"가수"}]}]}]}
        ]}
        """;
        var release = AudioCd.ParseRelease(json, "disc-xyz", 2)!;
        Assert.Equal(("r-1", "결혼식 음악", "현악 & 합창단"), (release.Id, release.Album, release.Artist));
        // Multi-credit names are joined with their joinphrase; a track without its own credit
        // takes the release's artist.
        Assert.Equal(("입장", "현악 & 합창단"), (release.Track(1)!.Title, release.Track(1)!.Artist));
        // An empty track title falls back to the recording's title, and the track's own credit
        // replaces the release artist.
        Assert.Equal(("축가", "가수"), (release.Track(2)!.Title, release.Track(2)!.Artist));
        // No disc id match: a medium with the right number of tracks is taken.
        Assert.Equal("r-other", AudioCd.ParseRelease(json, "unknown", 1)!.Id);
        // No medium has seven tracks, so nothing is chosen.
        Assert.Null(AudioCd.ParseRelease(json, "unknown", 7));
        Assert.Null(AudioCd.ParseRelease("{}", "disc-xyz", 2));
    }
}
