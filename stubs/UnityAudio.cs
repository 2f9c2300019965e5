// Stand-in for the Unity engine's audio (UnityEngine: AudioClip, AudioSource, AudioListener,
// AudioSettings, AudioReverbFilter; UnityEngine.Audio: AudioMixerGroup), which can't be had here.
// Each frame every playing source renders its block at the output rate, as stereo: clip samples
// at its time x volume, then the OnAudioFilterRead of each behaviour on its object in component
// order, mixed x AudioListener.volume into the listener output. Reverb and mixer groups are data only.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioReverbPreset { Off = 0, Cave = 8, StoneCorridor = 11 }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>As in the engine, a clip of no samples is refused.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            lengthSamples <= 0 ? throw new ArgumentException("Length of created clip must be larger than 0") : new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        /// <summary>Left and right at a fractional frame, linearly interpolated.</summary>
        internal void Sample(double frame, out float l, out float r)
        {
            int i = (int)frame;
            float f = (float)(frame - i);
            int j = Math.Min(i + 1, samples - 1);
            if (channels == 1) { l = r = data[i] + (data[j] - data[i]) * f; return; }
            l = data[i * channels] + (data[j * channels] - data[i * channels]) * f;
            r = data[i * channels + 1] + (data[j * channels + 1] - data[i * channels + 1]) * f;
        }
    }

    public sealed class AudioSettings
    {
        /// <summary>
        /// Always 48000 here, whereas the engine reports the output device's actual rate, which can
        /// differ by platform and audio settings.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset;
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        /// <summary>The newest samples.Length samples of one channel (0 left, 1 right) of the output.</summary>
        public static void GetOutputData(float[] samples, int channel)
        {
            int n = samples.Length, have = Mixer.output.Count / 2;
            for (int k = 0; k < n; k++)
            {
                int frame = have - n + k;
                samples[k] = frame >= 0 ? Mixer.output[frame * 2 + channel] : 0f;
            }
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true, ignoreListenerPause;
        /// <summary>
        /// spatialBlend, dopplerLevel, minDistance, maxDistance, rolloffMode and priority are
        /// stored but never read by Mixer, so every source plays at flat volume; the engine applies
        /// 3D distance attenuation and Doppler when spatialBlend is above zero.
        /// </summary>
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;

        internal bool playing;
        internal double position;
        internal readonly List<KeyValuePair<AudioClip, double>> oneShots = new List<KeyValuePair<AudioClip, double>>();
        internal readonly List<float> oneShotVolumes = new List<float>();

        public bool isPlaying => playing || oneShots.Count > 0;

        public float time
        {
            get => clip != null && clip.frequency > 0 ? (float)(position / clip.frequency) : 0f;
            set => position = clip != null ? Math.Clamp(value, 0f, clip.length) * clip.frequency : 0;
        }

        public void Play()
        {
            if (clip == null) return;
            if (position >= clip.samples) position = 0;
            playing = true;
            Engine.OnSoundStarted(this, clip, volume);
        }

        public void Stop() { playing = false; position = 0; oneShots.Clear(); oneShotVolumes.Clear(); }

        public void PlayOneShot(AudioClip shot, float volumeScale = 1f)
        {
            if (shot == null) return;
            oneShots.Add(new KeyValuePair<AudioClip, double>(shot, 0));
            oneShotVolumes.Add(volumeScale);
            Engine.OnSoundStarted(this, shot, volumeScale * volume);
        }
    }

    /// <summary>The mixer behind AudioSource and AudioListener.</summary>
    internal static class Mixer
    {
        internal static readonly List<AudioSource> sources = new List<AudioSource>();
        /// <summary>Interleaved stereo listener output, the newest few seconds.</summary>
        internal static readonly List<float> output = new List<float>();
        static double carry;
        static readonly Type[] filterArgs = { typeof(float[]), typeof(int) };
        internal static float[] LastBlock = Array.Empty<float>();

        internal static void Render(float dt)
        {
            carry += dt * AudioSettings.outputSampleRate;
            int frames = (int)carry;
            carry -= frames;
            var mix = new float[frames * 2];
            if (frames > 0)
                foreach (var s in sources.ToArray())
                    if (!s.destroyed && s.enabled && s.gameObject.activeInHierarchy && s.isPlaying) RenderSource(s, frames, mix);
            for (int i = 0; i < mix.Length; i++) mix[i] *= AudioListener.volume;
            LastBlock = mix;
            output.AddRange(mix);
            int keep = AudioSettings.outputSampleRate * 2 * 4;
            if (output.Count > keep * 2) output.RemoveRange(0, output.Count - keep);
        }

        static void RenderSource(AudioSource s, int frames, float[] mix)
        {
            var block = new float[frames * 2];
            bool audible = false;
            if (s.playing && s.clip != null)
            {
                s.position = Voice(s.clip, s.position, s.pitch, s.volume, s.loop, block, out bool ended);
                if (ended) { s.playing = false; s.position = 0; }
                audible |= s.volume > 0f;
            }
            for (int k = s.oneShots.Count - 1; k >= 0; k--)
            {
                var shot = s.oneShots[k];
                double at = Voice(shot.Key, shot.Value, s.pitch, s.volume * s.oneShotVolumes[k], false, block, out bool ended);
                audible = true;
                if (ended) { s.oneShots.RemoveAt(k); s.oneShotVolumes.RemoveAt(k); }
                else s.oneShots[k] = new KeyValuePair<AudioClip, double>(shot.Key, at);
            }
            if (!audible) return;
            foreach (var c in s.gameObject.components.ToArray())
            {
                if (c is not MonoBehaviour b || !b.enabled) continue;
                // Filters run here on the main thread, once per rendered frame, always with 2
                // channels, and only for behaviours on a source's object; the engine calls
                // OnAudioFilterRead on the audio thread with the output's own channel count, and
                // also for behaviours on the listener's object.
                var m = Engine.Method(b.GetType(), "OnAudioFilterRead", filterArgs);
                if (m == null) continue;
                try { m.Invoke(b, new object[] { block, 2 }); }
                catch (System.Reflection.TargetInvocationException e) { Engine.Report(b, "OnAudioFilterRead", e.InnerException); }
            }
            for (int i = 0; i < block.Length; i++) mix[i] += block[i];
        }

        /// <summary>Adds one clip's samples into the block; returns the new clip position in frames.</summary>
        static double Voice(AudioClip clip, double pos, float pitch, float volume, bool loop, float[] block, out bool ended)
        {
            ended = false;
            // A negative pitch is clamped to a step of zero here, so the voice stays on one sample
            // and never ends, whereas the engine plays the clip backward.
            double step = Math.Max(0f, pitch) * clip.frequency / AudioSettings.outputSampleRate;
            int frames = block.Length / 2;
            for (int i = 0; i < frames; i++)
            {
                if (pos >= clip.samples)
                {
                    if (!loop || clip.samples == 0) { ended = true; break; }
                    pos -= clip.samples;
                }
                clip.Sample(pos, out float l, out float r);
                block[i * 2] += l * volume;
                block[i * 2 + 1] += r * volume;
                pos += step;
            }
            if (!ended && !loop && pos >= clip.samples) ended = true;
            return pos;
        }
    }
}
