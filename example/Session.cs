using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Example
{
    /// <summary>One sound that started: what the player would hear.</summary>
    public class SoundEvent
    {
        public float Time;
        public string Clip;
        public float Distance;
        /// <summary>ahead, right, behind, left, or 2D for a flat source.</summary>
        public string Side;
        public float Volume;
        public AudioSource Source;
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "[Sound] {0,7:0.00}s  {1,-22} {2}  vol {3:0.00}",
                Time, Clip, Side == "2D" ? "2D" : $"{Distance,5:0.0} m {Side}", Volume);
    }

    /// <summary>
    /// The loader's and the game's part: sets Paths, adds every [BepInPlugin] class of the
    /// DreadAmbience assembly to a kept manager object, builds the world, waits for the plug-in's
    /// setup, then steps frames at 60 per second of game time.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const float FrameTime = 1f / 60f;
        public readonly Options Options;
        public World World { get; private set; }
        public readonly List<string> Log = new List<string>();
        public readonly List<SoundEvent> Sounds = new List<SoundEvent>();
        /// <summary>Game time when the run's clock started.</summary>
        public float StartedAt { get; private set; }
        public float Clock => Time.time - StartedAt;
        public bool Print = true;
        readonly List<short> wav = new List<short>();

        Session(Options options) { Options = options; }

        public static Session Start(Options options, bool print = true)
        {
            var s = new Session(options) { Print = print };
            ManualLogSource.Logged += s.OnLog;
            Engine.SoundStarted += s.OnSound;
            Engine.Clear();
            // Setup steps take no game time, so what it starts is at 0 on the run's clock.
            s.StartedAt = Time.time;
            var root = Path.GetFullPath(options.Root);
            Paths.PluginPath = Path.Combine(root, "BepInEx", "plugins");
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(Paths.PluginPath);
            LoadPlugins();
            s.World = World.Build(options);
            s.WaitForSetup();
            return s;
        }

        /// <summary>As the loader does: each plug-in class goes onto one kept manager object.</summary>
        static void LoadPlugins()
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (var type in Assembly.Load("DreadAmbience").GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    manager.AddComponent(type);
        }

        /// <summary>The sound bank is made on a background thread; frames of no game time pass until it is ready.</summary>
        void WaitForSetup()
        {
            var deadline = Time.realtimeSinceStartup + 120f;
            while (!Log.Exists(l => l.StartsWith("Sounds ready after") || l.Contains("will stay silent")))
            {
                if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("the plug-in's setup did not finish");
                Engine.Step(0f);
                Thread.Sleep(5);
            }
        }

        public void Run(float seconds)
        {
            int frames = Mathf.RoundToInt(seconds / FrameTime);
            for (int i = 0; i < frames; i++)
            {
                World.Tick(FrameTime);
                Engine.Step(FrameTime);
                if (Options.Wav != null)
                    foreach (var v in Engine.LastOutput) wav.Add((short)(Mathf.Clamp(v, -1f, 1f) * 32767f));
            }
        }

        /// <summary>Whether the plug-in has logged a line holding <paramref name="part"/>.</summary>
        public bool Logged(string part) => Log.Exists(l => l.Contains(part));

        void OnLog(string level, string source, string message) => Log.Add(message);

        void OnSound(AudioSource source, AudioClip clip, float volume)
        {
            var ev = new SoundEvent { Time = Clock, Clip = clip.name, Volume = volume, Source = source, Side = "2D" };
            var listener = Round() != null && Round().audioListener != null ? Round().audioListener.transform : null;
            if (listener != null && source.GetComponent<DreadAmbience.BinauralSource>() != null)
            {
                var local = listener.InverseTransformPoint(source.transform.position);
                ev.Distance = local.magnitude;
                float az = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                ev.Side = Mathf.Abs(az) <= 45f ? "ahead" : Mathf.Abs(az) >= 135f ? "behind" : az > 0f ? "right" : "left";
            }
            Sounds.Add(ev);
            if (Print) Console.WriteLine(ev);
        }

        StartOfRound Round() => World != null ? World.Round : null;

        public void WriteWav(string path)
        {
            using var f = new BinaryWriter(File.Create(path));
            int rate = AudioSettings.outputSampleRate, bytes = wav.Count * 2;
            f.Write("RIFF".ToCharArray()); f.Write(36 + bytes); f.Write("WAVE".ToCharArray());
            f.Write("fmt ".ToCharArray()); f.Write(16); f.Write((short)1); f.Write((short)2);
            f.Write(rate); f.Write(rate * 4); f.Write((short)4); f.Write((short)16);
            f.Write("data".ToCharArray()); f.Write(bytes);
            foreach (var s in wav) f.Write(s);
        }

        public void Dispose()
        {
            ManualLogSource.Logged -= OnLog;
            Engine.SoundStarted -= OnSound;
        }
    }
}
