using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Xunit;

// The engine and the plug-in hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A temporary install folder with a config file and sound packs, and a session started in it.</summary>
    public sealed class Harness : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dread-" + Guid.NewGuid().ToString("N"));
        public string PluginFolder => Path.Combine(Root, "BepInEx", "plugins");
        public string ConfigFile => Path.Combine(Root, "BepInEx", "config", "exampledev.DreadAmbience.cfg");
        public Session Session;

        public Harness(string config = "")
        {
            Directory.CreateDirectory(PluginFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, config);
        }

        /// <summary>Quiet settings: every optional sound off, so a test turns on only what it asserts.</summary>
        public const string Quiet = @"
[General]
MasterVolume = 1
[Heartbeat]
Enabled = false
[Sting]
Enabled = false
[FacilityAmbience]
Enabled = false
[Scares]
Enabled = false
";

        public Session Start(params string[] args)
        {
            // Each test is a fresh launch of the game: nothing has been borrowed from it yet.
            foreach (var f in typeof(DreadAmbience.GameSounds).GetFields())
                if (f.FieldType == typeof(UnityEngine.AudioClip)) f.SetValue(null, null);
            var options = Options.Parse(args.Concat(new[] { "--root", Root }).ToArray());
            Session = Session.Start(options, print: false);
            return Session;
        }

        /// <summary>A 16-bit mono WAV of a tone, named key_variant.wav, in the plug-in folder.</summary>
        public string Pack(string name, float seconds = 1f)
        {
            const int rate = 44100;
            int n = (int)(seconds * rate);
            var samples = new byte[n * 2];
            for (int i = 0; i < n; i++)
                BitConverter.GetBytes((short)(Math.Sin(i * 2 * Math.PI * 440 / rate) * 12000)).CopyTo(samples, i * 2);
            var path = Path.Combine(PluginFolder, name + ".wav");
            File.WriteAllBytes(path, Wav(1, 1, rate, 16, samples));
            return path;
        }

        public static byte[] Wav(short format, short channels, int rate, short bits, byte[] data)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFF".ToCharArray()); w.Write(36 + data.Length); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write(format); w.Write(channels); w.Write(rate);
            w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
            return ms.ToArray();
        }

        /// <summary>A file of the given bytes in the plug-in folder, or a folder below it.</summary>
        public void Raw(string file, byte[] bytes)
        {
            var path = Path.Combine(PluginFolder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>The target threat of the newest DebugLogging line.</summary>
        public float Target()
        {
            var line = Session.Log.Last(l => l.StartsWith("threat="));
            return float.Parse(System.Text.RegularExpressions.Regex.Match(line, @"target=([\d.]+)").Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        public IEnumerable<SoundEvent> Sounds(string clipPart) => Session.Sounds.Where(s => s.Clip.Contains(clipPart));

        public void Dispose()
        {
            Session?.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
