/*
 * Plays adaptive music on two AudioSources that take turns, scheduling each part on the DSP clock
 * so that it starts exactly when the part before it runs out of bars. Tick drives everything. It
 * fades the current track when another is requested or the track's continue score drops to zero.
 * It starts a requested track at its intro section, loads the next part into the idle channel over
 * WWW, and queues that part with PlayScheduled. When nothing plays during normal play, Tick picks
 * a track from those registered through AddTrack, weighted by score. One OctScriptContext holds
 * hold count, combat, level-up and elapsed length, and track conditions score against it. Stingers
 * play on their own source and can duck the music.
 */
using System.Collections.Generic;
using UnityEngine;

public class MusicManager : Manager<MusicManager>
{
    [OctSaveIgnoreField]
    bool loading;
    [OctSaveIgnoreField]
    bool fadingOut;
    [OctSaveIgnoreField]
    float duckMusicUntil;

    [OctSaveIgnoreField]
    private AudioSource[] musicSources;
    [OctSaveIgnoreField]
    private AudioSource stingerSource;
    [OctSaveIgnoreField]
    private WWW stingerRequest;
    [OctSaveIgnoreField]
    private bool duckMusicForStinger;

    [OctSaveIgnoreField]
    private OctScriptContext context;
    [OctSaveIgnoreField]
    private int currentChannel;
    [OctSaveIgnoreField]
    private MusicTrack currentTrack;
    [OctSaveIgnoreField]
    private MusicTrackSection currentSection;
    [OctSaveIgnoreField]
    private int partsRemaining;
    [OctSaveIgnoreField]
    private WWW[] musicRequests = new WWW[2];
    [OctSaveIgnoreField]
    private MusicTrackPart[] part = new MusicTrackPart[2];
    [OctSaveIgnoreField]
    private MusicTrack desiredTrack;
    [OctSaveIgnoreField]
    private double nextPart;
    [OctSaveIgnoreField]
    private double start;

    /// <summary>
    /// Alternates between the two channels: 0 gives 1 and 1 gives 0.
    /// </summary>
    private int nextChannel { get { return (currentChannel + 1) % 2; } }

    [OctSaveIgnoreField]
    private List<MusicTrack> tracks = new List<MusicTrack>();

    public void AddTrack(MusicTrack track)
    {
        tracks.Add(track);
    }

    public bool musicBlocked { get; private set; }

    public void SetMusicBlocked(bool musicBlocked)
    {
        this.musicBlocked = musicBlocked;
    }

    /// <summary>
    /// Seeds the context so conditions can read holdMusic, lastMusic and levelUp before the first
    /// Tick; lastMusic stays at float.MinValue until Tick stamps it while a track is active.
    /// </summary>
    public MusicManager()
    {
        context = OctScriptContext.AllocateContext();
        context.SetValue("holdMusic", 0);
        context.SetValue("lastMusic", float.MinValue);
        context.SetValue("levelUp", false);
    }

    /// <summary>
    /// Tick indexes musicSources[0] and [1] directly, so the array taken here needs at least two
    /// sources.
    /// </summary>
    public override void BeginInitialization()
    {
        base.BeginInitialization();
        musicSources = ManagerBehavior.Instance.musicSources;
        stingerSource = ManagerBehavior.Instance.stingerSource;
    }

    public override void ResetGame()
    {
        SetLevelUp(false);
        base.ResetGame();
    }

    public override void StartPlaying()
    {
        base.StartPlaying();
        // This only records the desired track, and playback begins on a later Tick; if no
        // registered track has this id, nothing happens.
        PlayTrack("Oct.Music.MainTheme");
    }

    public void SetLevelUp(bool levelUp)
    {
        context.SetValue("levelUp", levelUp);
    }

    public void PlayStinger(string path, bool duckMusic = true)
    {
        // The path is appended straight to the streaming assets path, so it must begin with a
        // separator. Tick starts the clip once the request reports isDone.
        stingerRequest = new WWW("file://" + Application.streamingAssetsPath + path);
        duckMusicForStinger = duckMusic;
    }

    public void IncrementHold()
    {
        // Tick never reads holdMusic; it affects playback only through conditions that score
        // against the context.
        context.SetValue("holdMusic", context.GetValue<int>("holdMusic") + 1);
        Debug.Log("Music Hold: " + context.GetValue<int>("holdMusic"));
    }

    public void DecrementHold()
    {
        int hold = context.GetValue<int>("holdMusic");
        // The count never goes below zero; an unmatched decrement is logged as an exception and
        // leaves the value at 0.
        if (hold == 0)
        {
            Debug.LogException(new System.Exception("Bad hold decrement!"));
            return;
        }
        context.SetValue("holdMusic", hold - 1);
        Debug.Log("Music Hold: " + context.GetValue<int>("holdMusic"));
    }

    /// <summary>
    /// Linear search that plays the first track whose id matches.
    /// </summary>
    public void PlayTrack(string id)
    {
        foreach (MusicTrack track in tracks)
        {
            if (track.id != id) continue;
            PlayTrack(track);
            return;
        }
    }

    private void PlayTrack(MusicTrack track)
    {
        desiredTrack = track;
    }

    /// <summary>
    /// Only raises the flag; Tick ramps the volume down and clears the track once both sources are
    /// silent.
    /// </summary>
    public void Fade()
    {
        if (currentTrack == null) return;
        fadingOut = true;
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);
        context.SetValue("combat", ManagerBehavior.Instance.inCombat);
        // A pending desiredTrack, or a continue score of zero or less, starts a fade; the new
        // track is taken only after the fade has emptied currentTrack.
        if (currentTrack != null && !fadingOut)
        {
            if (desiredTrack != null) fadingOut = true;
            else if (currentTrack.ScoreContinue(context) <= 0.0f)
            {
                fadingOut = true;
            }
        }
        if (fadingOut)
        {
            // Channel 1 is checked only after channel 0 is silent, so the track is dropped only
            // when both are. The ramp lowers volume by 2 per second, so fading from full volume
            // takes about half a second.
            if (musicSources[0].volume == 0.0f)
            {
                part[0] = null;
                if (musicSources[0].isPlaying) musicSources[0].Stop();
                if (musicRequests[0] != null)
                {
                    musicRequests[0].Dispose();
                    musicRequests[0] = null;
                }
                if (musicSources[1].volume == 0.0f)
                {
                    part[1] = null;
                    if (musicSources[1].isPlaying) musicSources[1].Stop();
                    if (musicRequests[1] != null)
                    {
                        musicRequests[1].Dispose();
                        musicRequests[1] = null;
                    }
                    fadingOut = false;
                    currentTrack = null;
                    currentSection = null;
                    part[0] = null;
                    part[1] = null;
                    start = 0.0;
                    nextPart = 0.0;
                    context.SetValue("length", 0);
                }
            }
        }
        // Random.Range with ints excludes the upper bound, hence max + 1: a section with min 2 and
        // max 4 repeats 2, 3 or 4 parts.
        if (currentTrack == null && desiredTrack != null)
        {
            currentTrack = desiredTrack;
            currentSection = currentTrack.intro;
            partsRemaining = Random.Range(currentSection.min, currentSection.max + 1);
            desiredTrack = null;
        }
        if (currentTrack != null)
        {
            if (currentSection != null)
            {
                // Each channel holds at most one pending load, so the next part is chosen only
                // when the idle channel has no request in flight.
                if (musicRequests[nextChannel] == null)
                {
                    // Once the repeat count is used up, a weighted pick chooses the following
                    // section; a null result means the track has nowhere left to go.
                    if (partsRemaining == 0)
                    {
                        currentSection = currentSection.PickNext(context);
                        if (currentSection != null)
                        {
                            Debug.Log("Music Section: " + currentSection.id);
                            partsRemaining = Random.Range(currentSection.min, currentSection.max + 1);
                        }
                    }
                    if (currentSection != null)
                    {
                        part[nextChannel] = currentSection.PickPart(context);
                        // The count is spent even if no part qualifies; a null part forces
                        // partsRemaining to 0, so the next Tick moves on to another section.
                        partsRemaining--;
                        if (part[nextChannel] != null)
                        {
                            musicRequests[nextChannel] = new WWW("file://" + Application.streamingAssetsPath + part[nextChannel].path);
                            Debug.Log("Music Loading: " + part[nextChannel].path + " Channel: " + nextChannel);
                        } else
                        {
                            partsRemaining = 0;
                        }
                    } else if (part[currentChannel].pickup > 0.0f)
                    {
                        musicSources[currentChannel].SetScheduledEndTime(nextPart - part[currentChannel].pickup * currentTrack.beatsPerBar / (currentTrack.bpm / 60.0));
                    }
                }
            }
            // The idle channel is scheduled only after its file has loaded and it has stopped
            // playing its previous part.
            if (musicRequests[nextChannel] != null && musicRequests[nextChannel].isDone && !musicSources[nextChannel].isPlaying)
            {
                musicSources[nextChannel].clip = musicRequests[nextChannel].GetAudioClip(false, true);
                // A nextPart of zero or less marks the first part of a track. Starting 50 ms after
                // the current DSP time keeps the schedule in the future, and start records the
                // beginning of the track for the length value.
                if (nextPart <= 0.0)
                {
                    Debug.Log("Music Playing: " + part[nextChannel].path + " DSP: " + AudioSettings.dspTime + " Channel: " + nextChannel);
                    start = nextPart = AudioSettings.dspTime + 0.05f;
                } else
                {
                    // If loading ran late, the start moves forward to 50 ms from now instead of
                    // lying in the past, which leaves a gap after the previous part.
                    if (AudioSettings.dspTime + 0.05f > nextPart) nextPart = AudioSettings.dspTime + 0.05f;
                    Debug.Log("Music Queuing: " + part[nextChannel].path + " At: " + nextPart + " DSP: " + AudioSettings.dspTime + " Channel: " + nextChannel);
                }
                musicSources[nextChannel].PlayScheduled(nextPart);
                // Part length in seconds is bars * beatsPerBar / (bpm / 60): 4 bars of 4 beats at
                // 120 bpm advance nextPart by 16 / 2 = 8 seconds.
                nextPart += part[nextChannel].bars * currentTrack.beatsPerBar / (currentTrack.bpm / 60.0);
                musicRequests[nextChannel].Dispose();
                musicRequests[nextChannel] = null;
                // The channel just scheduled becomes current, so the next load goes to the other
                // source.
                currentChannel = nextChannel;
            }
            // Length counts seconds from the track's start through the end of the last queued
            // part, not the time heard so far.
            context.SetValue("length", (float)(nextPart - start));
            // Ends the track naturally once neither source plays and no load is pending, for
            // example after the section chain runs out.
            if (!musicSources[currentChannel].isPlaying && !musicSources[nextChannel].isPlaying && musicRequests[currentChannel] == null && musicRequests[nextChannel] == null)
            {
                currentTrack = null;
                currentSection = null;
                part[0] = null;
                part[1] = null;
                start = 0.0;
                nextPart = 0.0;
                context.SetValue("length", 0);
            }
        }
        if (currentTrack == null)
        {
            // Tracks are chosen automatically only during normal play, away from the main menu,
            // and while music is not blocked.
            if (ManagerBehavior.Instance.state == ManagerBehavior.GameState.Playing && !ManagerBehavior.Instance.isMainMenu && !musicBlocked)
            {
                MusicTrack bestTrack = null;
                // Weighted pick in a single pass: each track with a positive score replaces the
                // choice with probability score / running total. With scores 1 and 3, the second
                // wins 3/4 of the time.
                float previousScore = 0.0f;
                foreach (MusicTrack track in tracks)
                {
                    float score = track.ScorePlay(context);
                    if (score <= 0.0f) continue;
                    previousScore += score;
                    if (Random.value * previousScore <= score)
                    {
                        bestTrack = track;
                    }
                }
                if (bestTrack != null) PlayTrack(bestTrack);
            }
        } else
        {
            // Stamped on every Tick while a track is active, so conditions can measure how long
            // music has been absent.
            context.SetValue("lastMusic", Time.realtimeSinceStartup);
        }
        if (stingerRequest != null && stingerRequest.isDone)
        {
            stingerSource.clip = stingerRequest.GetAudioClip(false, true);
            stingerSource.Play();
            stingerRequest.Dispose();
            stingerRequest = null;
            // Ducking lasts for the stinger clip plus one second.
            if (duckMusicForStinger)
            {
                duckMusicUntil = Time.realtimeSinceStartup + stingerSource.clip.length + 1.0f;
            }
        }
        // Both sources move toward one shared target. The local function reads musicVolumeTarget
        // only when it is called, so the assignments below take effect.
        float musicVolumeTarget = 1.0f;
        {
            void UpdateVolume(AudioSource musicSource)
            {
                // Playing sources ramp at 2 units per second in either direction. Idle sources
                // snap to the target, so a newly scheduled part starts at the current level.
                if (musicSource.isPlaying) {
                    if (musicVolumeTarget < musicSource.volume)
                    {
                        musicSource.volume = Mathf.Max(musicSource.volume - Time.unscaledDeltaTime * 2.0f, musicVolumeTarget);
                    }
                    else if (musicVolumeTarget > musicSource.volume)
                    {
                        musicSource.volume = Mathf.Min(musicSource.volume + Time.unscaledDeltaTime * 2.0f, musicVolumeTarget);
                    }
                } else
                {
                    musicSource.volume = musicVolumeTarget;
                }
            }
            // Fading out and stinger ducking both pull the music to silence; otherwise it returns
            // to full volume.
            if (fadingOut) musicVolumeTarget = 0.0f;
            else if (Time.realtimeSinceStartup < duckMusicUntil) musicVolumeTarget = 0.0f;
            UpdateVolume(musicSources[0]);
            UpdateVolume(musicSources[1]);
        }
    }
}
