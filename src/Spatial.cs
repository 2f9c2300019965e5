using System;
using UnityEngine;
using UnityEngine.Audio;

namespace DreadAmbience;

/// <summary>
/// Routes every generated sound through the game's own creature mixer group when we can
/// find one, and gives special sources the <see cref="RadioFilter"/> needed for the
/// old-radio compressed effect.
/// </summary>
public static class Spatial
{
    private static AudioMixerGroup creatureGroup;
    private static bool searched;

    /// <summary>
    /// The game's mixer, found once by reading it off a sound we legitimately expect to be
    /// its own: a loaded <see cref="EnemyAI"/>'s <c>creatureSFX</c>, which the game hooks up
    /// itself.
    /// </summary>
    public static AudioMixerGroup CreatureGroup
    {
        get
        {
            // Scans only once; after that it returns the cached group or null. A failed or
            // throwing search is not retried until Refresh.
            if (creatureGroup == null && !searched)
            {
                searched = true;
                try
                {
                    // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not
                    // just live enemies.
                    foreach (var e in Resources.FindObjectsOfTypeAll<EnemyAI>())
                    {
                        if (e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)
                        {
                            creatureGroup = e.creatureSFX.outputAudioMixerGroup;
                            break;
                        }
                    }

                    Plugin.Log.LogInfo(creatureGroup != null
                        ? $"Spatial audio routed through the game's '{creatureGroup.name}' mixer group."
                        : "Couldn't find the game's creature mixer group; using built-in reverb instead.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("Mixer lookup failed: " + e.Message);
                }
            }

            return creatureGroup;
        }
    }

    /// <summary>Search for the mixer group again on the next access if it wasn't found.</summary>
    public static void Refresh()
    {
        // A group once found is kept; only a failed search is reset.
        if (creatureGroup == null)
            searched = false;
    }

    /// <summary>Play a clip from a point through a binaural source.</summary>
    public static BinauralSource Play(AudioClip clip, Vector3 pos, float volume,
                                      float minDist = 1.5f, float maxDist = 45f,
                                      Vector3 drift = default, float maxDuration = 0f,
                                      bool randomStart = false, MonoBehaviour host = null,
                                      bool radio = false)
    {
        // Callers get null here and must handle it.
        if (clip == null || volume <= 0f) return null;

        var go = new GameObject("DA_Spatial");
        go.transform.position = pos;

        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        // The engine's own panning is off; BinauralSource does the localisation.
        src.spatialBlend = 0f;   // localisation is ours, not the engine's
        src.dopplerLevel = 0f;
        src.playOnAwake = false;
        // Unity gives lower numbers higher priority, so one-shots win over loops (40).
        src.priority = 30;
        src.volume = Mathf.Clamp01(volume);

        var mixer = CreatureGroup;
        if (mixer != null) src.outputAudioMixerGroup = mixer;

        // The radio effect goes in before BinauralSource.
        if (radio)
            go.AddComponent<RadioFilter>();

        var bin = go.AddComponent<BinauralSource>();
        bin.MinDist = minDist;
        bin.MaxDist = maxDist;
        bin.Velocity = drift;
        bin.Prime();

        // Without the game's mixer group we have no built-in reverb, so borrow
        // an indoor preset for spaces and leave open air clean.
        if (mixer == null && Dread.InsideFactory)
        {
            // Added after BinauralSource, so it runs last in the chain.
            var rev = go.AddComponent<AudioReverbFilter>();
            rev.reverbPreset = AudioReverbPreset.StoneCorridor;
        }

        var len = clip.length;
        // Needs at least 1s of spare clip. The start range leaves 0.5s margin: an 8s clip capped
        // at 3s starts between 0 and 4.5s.
        if (randomStart && maxDuration > 0f && len > maxDuration + 1f)
            src.time = UnityEngine.Random.Range(0f, len - maxDuration - 0.5f);

        src.Play();

        if (maxDuration > 0f && maxDuration < len)
        {
            bin.FadeOutAt = Time.time + maxDuration;
            // The extra 1.5s lets the fade started at FadeOutAt finish before the object goes.
            UnityEngine.Object.Destroy(go, maxDuration + 1.5f);
        }
        else
        {
            UnityEngine.Object.Destroy(go, len + 1.5f);
        }

        return bin;
    }

    /// <summary>A persistent looping source that follows an object (the enemy).</summary>
    public static BinauralSource Loop(AudioClip clip, string name, Transform keepAlive,
                                      float minDist, float maxDist)
    {
        if (clip == null) return null;

        var go = new GameObject("DA_Loop_" + name);
        // Parent it to an enemy object so scene unloads clean it up, and so it sits at and follows it
        go.transform.SetParent(keepAlive, false);

        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.loop = true;
        src.spatialBlend = 0f;
        src.dopplerLevel = 0f;
        src.playOnAwake = false;
        src.priority = 40;
        // Starts silent; the caller raises the volume.
        src.volume = 0f;

        var bin = go.AddComponent<BinauralSource>();
        bin.MinDist = minDist;
        bin.MaxDist = maxDist;
        bin.Prime();

        // Start mid-clip so layers don't all phase together
        src.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, clip.length - 0.5f));
        src.Play();
        return bin;
    }

    public static void Route(AudioSource src)
    {
        // Only fills sources that have no group yet; existing routing is left alone.
        if (src != null && src.outputAudioMixerGroup == null && CreatureGroup != null)
            src.outputAudioMixerGroup = CreatureGroup;
    }

    /// <summary>Shared cross-class state.</summary>
    internal static class Dread
    {
        public static bool InsideFactory;
        /// <summary>
        /// ~0 selects every layer.
        /// </summary>
        public static int OcclusionMask = ~0;
    }
}
