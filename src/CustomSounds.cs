using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace DreadAmbience;

/// <summary>
/// Loads sound files the user has added to the Custom Sounds folder.
/// The part of a file name before the first underscore is the key it plays under:
///   heartbeat_1.wav, sting_b.wav, groan_low.wav, dronea_1.wav, tensiona_1.wav
/// Files without an underscore are skipped. Several files with the same key are
/// variations, and one of them is picked each time.
/// </summary>
public static class CustomSounds
{
    public class RawClip
    {
        public string Name;
        public float[] Data;
        public int Rate;
        public int Channels = 1;
    }

    public static string Folder;
    private static readonly Dictionary<string, List<AudioClip>> clips = new(StringComparer.OrdinalIgnoreCase);
    private static readonly System.Random rng = new();

    /// <summary>Reads just the raw file data. Safe to do off the main thread.</summary>
    public static List<RawClip> LoadRaw()
    {
        var raws = new List<RawClip>();
        if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder)) return raws;
        foreach (var path in Directory.GetFiles(Folder, "*.wav", SearchOption.AllDirectories))
        {
            // Subfolders are searched too. A file that fails to read is logged and skipped without
            // stopping the rest.
            if (!Path.GetFileNameWithoutExtension(path).Contains("_")) continue;
            try
            {
                var raw = ReadWav(path);
                if (raw != null) raws.Add(raw);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Skipping {Path.GetFileName(path)}: {e.Message}"); }
        }
        return raws;
    }

    /// <summary>Makes the audio clips from raw data. Must run on the main thread.</summary>
    public static void CreateClips(List<RawClip> raws)
    {
        // Each call replaces every clip loaded before it.
        clips.Clear();
        foreach (var raw in raws)
        {
            // "heartbeat_1" and "Heartbeat_2" share the key "heartbeat" because the dictionary
            // ignores case.
            var key = raw.Name.Contains("_") ? raw.Name[..raw.Name.IndexOf('_')] : raw.Name;
            // The sample count passed here is frames, so stereo data is halved.
            var clip = AudioClip.Create("DA_" + raw.Name, raw.Data.Length / raw.Channels, raw.Channels, raw.Rate, false);
            clip.SetData(raw.Data, 0);
            if (!clips.TryGetValue(key, out var list)) clips[key] = list = new List<AudioClip>();
            list.Add(clip);
        }
        var summary = new List<string>();
        foreach (var kv in clips) summary.Add($"{kv.Key} {kv.Value.Count}");
        Plugin.Log.LogInfo(raws.Count > 0 ? "Loaded designed sounds: " + string.Join(", ", summary) : "No designed sounds found, using built-in ones.");
    }

    public static bool Has(string key) => clips.TryGetValue(key, out var l) && l.Count > 0;

    /// <summary>
    /// Picks a designed sound for the current interior. A key like
    /// "museum-tension" only plays in the museum, so each place can have its own
    /// sound. In the plain facility, or where nothing is named for the place, the
    /// general key is used.
    /// </summary>
    public static AudioClip Pick(string key)
    {
        var theme = Interior.Theme;
        // With theme "museum" and key "tension", a file named museum-tension_1.wav is chosen over
        // tension_1.wav.
        if (theme != "facility" && clips.TryGetValue(theme + "-" + key, out var themed) && themed.Count > 0)
            return themed[rng.Next(themed.Count)];
        // Returns null when no file has this key, so callers fall back to built-in sounds with ??.
        if (!clips.TryGetValue(key, out var list) || list.Count == 0) return null;
        return list[rng.Next(list.Count)];
    }

    private static RawClip ReadWav(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        // Files under 44 bytes cannot hold a RIFF header plus fmt and data chunk headers, so they
        // are rejected before any chunk is read.
        if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') throw new Exception("not a RIFF wav");

        // These defaults apply only when no "fmt " chunk comes before "data".
        int pos = 12, channels = 1, rate = 44100, bits = 16, format = 1, dataOffset = -1, dataLen = 0;
        while (pos + 8 <= b.Length)
        {
            string id = Encoding.ASCII.GetString(b, pos, 4);
            int size = BitConverter.ToInt32(b, pos + 4);
            if (id == "fmt ")
            {
                format = BitConverter.ToInt16(b, pos + 8);
                channels = BitConverter.ToInt16(b, pos + 10);
                rate = BitConverter.ToInt32(b, pos + 12);
                bits = BitConverter.ToInt16(b, pos + 22);
            }
            else if (id == "data")
            {
                dataOffset = pos + 8;
                // A data chunk that claims more bytes than the file holds is cut to what is
                // actually there. Streaming encoders write 0xFFFFFFFF (read as -1) for an unknown
                // size: the data then runs to the end of the file.
                dataLen = size < 0 ? b.Length - dataOffset : Math.Min(size, b.Length - dataOffset);
                break;
            }
            // RIFF chunks are padded to an even length, so an odd size gets one more byte: a chunk
            // of size 17 at pos 12 puts the next one at 12 + 8 + 17 + 1 = 38.
            pos += 8 + size + (size & 1);
        }

        if (dataOffset < 0) throw new Exception("no data chunk");
        if (!((format == 1 && (bits == 16 || bits == 24)) || (format == 3 && bits == 32)))
            throw new Exception($"unsupported format {format}/{bits}-bit (use 16-bit PCM)");

        int bytesPerSample = bits / 8;
        // Partial frames at the end are dropped: 16-bit stereo with 4003 data bytes gives 1000
        // frames, or 2000 floats.
        int frames = dataLen / (bytesPerSample * channels);
        // The engine makes no clip of zero samples.
        if (frames == 0) throw new Exception("no audio data");
        // Unity audio can be mono or stereo. Keep stereo as stereo, anything else as mono.
        int outChannels = channels == 2 ? 2 : 1;
        var data = new float[frames * outChannels];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++)
            {
                int o = dataOffset + (f * channels + c) * bytesPerSample;
                float v;
                if (bits == 16) v = BitConverter.ToInt16(b, o) / 32768f;
                else if (bits == 24) v = ((b[o] | (b[o + 1] << 8) | (((sbyte)b[o + 2]) << 16)) / 8388608f);
                else v = BitConverter.ToSingle(b, o);
                if (outChannels == 2) data[f * 2 + c] = v;
                else sum += v;
            }
            // Mono and files with more than two channels are averaged down to one channel, so six
            // channels at 0.5 each give 0.5.
            if (outChannels == 1) data[f] = sum / channels;
        }
        return new RawClip { Name = Path.GetFileNameWithoutExtension(path), Data = data, Rate = rate, Channels = outChannels };
    }
}
