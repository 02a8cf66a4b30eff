using CuePlayer.Core;
using CuePlayer.Core.Audio;
using NAudio.Wave;

namespace CuePlayer.App;

/// <summary>
/// The connection check in Settings → 출력: a short tone on the left, then on the right, through
/// the main output, the broadcast (lobby) output or the preview output.
/// </summary>
public sealed class OutputTest : IDisposable
{
    public enum Target { Main, Broadcast, Preview }

    readonly BroadcastOut lobby = new();
    MixInput? onMain;
    Mixer? mainMixer;

    /// <summary>Plays the tone on the target; the reason it could not, or null.</summary>
    public string? Play(Target target, CueEngine engine)
    {
        Stop();
        string tone;
        try { tone = ToneFile(); }
        catch (Exception e) { return "시험음을 만들지 못했어요 (" + e.Message + ")"; }
        switch (target)
        {
            case Target.Main:
            {
                var audio = engine.Audio;
                if (!audio.MainAvailable) return "메인 출력 장치가 연결돼 있지 않아요";
                if (!audio.ReadyForSound && !audio.Open(44100)) return "메인 출력을 열지 못했어요";
                var stream = Decoders.Open(tone);
                mainMixer = audio.Mixer;
                onMain = mainMixer.Add(Decoders.ToMixer(stream, mainMixer.Rate), Bus.Fx);
                return null;
            }
            case Target.Broadcast:
            {
                var o = engine.Output;
                if (o.BroadcastDevice is not { } device) return "방송 출력 장치가 연결돼 있지 않아요";
                if (o.BroadcastBlockedByExclusive) return "원음 출력(독점)이 켜져 있어 같은 장치로는 못 보내요";
                return lobby.Play([(tone, 0)], device.Id, o.BroadcastChannel, 0, 1f) ? null : "방송 출력을 열지 못했어요";
            }
            default:
            {
                if (engine.Output.PreviewDevice is null) return "미리듣기 장치가 연결돼 있지 않아요";
                engine.Previewer.PlayFile(tone, "출력 시험음");
                return engine.Previewer.Error;
            }
        }
    }

    void Stop()
    {
        lobby.Stop();
        if (onMain != null) mainMixer?.Remove(onMain);
        onMain = null;
    }

    public void Dispose() => Stop();

    /// <summary>0.4 s of 1 kHz on the left, a pause, then on the right — made once.</summary>
    static string ToneFile()
    {
        var path = Path.Combine(AppPaths.Cache("samples"), "output-test.wav");
        if (File.Exists(path)) return path;
        const int rate = 48000;
        var samples = new float[rate * 2 * 2];
        for (int i = 0; i < rate * 2; i++)
        {
            double t = (double)i / rate;
            bool left = t < 0.4, right = t >= 0.8 && t < 1.2;
            float v = left || right ? (float)(0.25 * Math.Sin(2 * Math.PI * 1000 * t)) : 0;
            samples[i * 2] = left ? v : 0;
            samples[i * 2 + 1] = right ? v : 0;
        }
        using (var w = new WaveFileWriter(path + ".tmp", WaveFormat.CreateIeeeFloatWaveFormat(rate, 2)))
            w.WriteSamples(samples, 0, samples.Length);
        File.Move(path + ".tmp", path, true);
        return path;
    }
}
