using CuePlayer.Core.Audio;

namespace CuePlayer.Core;

public sealed partial class Player
{
    // The resume point is saved about every five seconds of play (the host ticks every 25 ms or
    // so), so an interrupted show comes back close to where it was.
    const int ResumeEveryTicks = 200;

    /// <summary>
    /// The transport's heartbeat, called by the host after the audio engine's pump: moves the
    /// playback clock, runs the loop seam and the gapless chain, starts the out-fade and the
    /// crossfade into the next song, ends a song at its mark-out, and parks the music once an
    /// announcement or a pad has taken it all the way down.
    /// </summary>
    public void Tick()
    {
        TickMain();
        // A retiring deck that has faded all the way out is let go.
        foreach (var d in decks.Where(d => d.Retiring).ToList())
            if (d.Input is not { } ri || d.Mixer is not { } rm || ri.Ended || !rm.Ramping(ri) && rm.GainOf(ri) <= 0)
                Drop(d);
        // The song still fading out under the next one keeps its title on screen.
        EndingTrack = decks.LastOrDefault(d => d.Retiring)?.Track;
    }

    void TickMain()
    {
        if (Main is not { } m) return;
        CheckLoop(m);
        if (!IsPlaying) return;
        Clock.Position = PositionOf(m);
        if (++ticks >= ResumeEveryTicks)
        {
            ticks = 0;
            SaveResume();
        }
        ParkHeld();
        if (!IsPlaying || Main != m) return;
        if (IsFadingOut)
        {
            // A listener's fade that has reached silence ends the song there.
            if (m is { Input: { } fi, Mixer: { } fm } && !fm.Ramping(fi) && fm.GainOf(fi) <= 0) FadeStopDone(m);
            return;
        }
        PrepareNextIfNeeded();
        double end = PlayEnd, pos = Clock.Position;
        if (!double.IsFinite(end) || IsLooping) return;
        // Entering the out-fade: ramp down from the position's own level to silence at the end.
        if (!endingAtOut && OutLevel(pos) is { } level && m is { Input: { } oi, Mixer: { } om })
        {
            endingAtOut = true;
            om.RampTo(oi, Math.Min(om.GainOf(oi), (float)level * m.Base), 0);
            om.RampTo(oi, 0, Math.Max(end - pos, 0));
        }
        // A crossfade into the next song starts that many seconds before the end, never more
        // than half of what this song plays.
        if (!autoAdvanced && Crossfade > 0 && FinishMode is PlayMode.Continuous or PlayMode.RepeatAll
            && NextIndex() is { } next && end - pos <= Math.Min(Crossfade, (end - StartPoint(Current)) / 2))
        {
            autoAdvanced = true;
            // A next song that can't be opened leaves this one to play out.
            if (BlockedWhilePlaying(queue[next], out var opened)) return;
            PlayLog?.Ended(PlayLogEnd.Natural);
            index = next;
            Start(Crossfade, opened);
            // The outgoing song is silent by its own end, not past its mark-out.
            if (m.Retiring && m is { Input: { } xi, Mixer: { } xm }) xm.RampTo(xi, 0, Math.Max(end - pos, 0.08));
            return;
        }
        // The mark-out ends the song as its file end would.
        if (!outHandled && OutPoint(Current).HasValue && pos >= end)
        {
            outHandled = true;
            endingAtOut = false;
            TrackFinished(m);
        }
    }

    /// <summary>
    /// Takes back the out-fade's ramp after an edit, a seek, a pause or a stop; while playing the
    /// next tick starts it again from where the song now is.
    /// </summary>
    void ResetOutFade(bool playing)
    {
        bool was = endingAtOut;
        endingAtOut = false;
        outHandled = false;
        if (was && playing && !IsFadingOut && Main is { Input: { } i, Mixer: { } mx } m) mx.RampTo(i, m.Base, 0);
    }

    /// <summary>
    /// Once the announcement's or the pad's duck is all the way down, the music stops where it
    /// is: held decks are paused (and resumed when the duck ends), a pad that stops the music
    /// stops it.
    /// </summary>
    void ParkHeld()
    {
        if (holdForAnnouncement && audio.Mixer.DuckGain(Duck.Announce) <= 0)
            foreach (var d in decks.Where(d => !d.Retiring && !heldDecks.Contains(d)).ToList())
            {
                Pause(d, true);
                heldDecks.Add(d);
            }
        if (padHold && audio.Mixer.DuckGain(Duck.Pad) <= 0)
            foreach (var d in decks.Where(d => !d.Retiring && !padHeldDecks.Contains(d)).ToList())
            {
                Pause(d, true);
                padHeldDecks.Add(d);
                Raise(nameof(PadHolding));
            }
        if (padStopping && audio.Mixer.DuckGain(Duck.Pad) <= 0)
        {
            padStopping = false;
            StopAndEnd();
        }
    }
}
