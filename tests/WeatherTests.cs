/*
 * Checks weather events outdoors. Each weather type brings its own event lines, the eclipse lowers
 * the listener volume and then restores it, and nothing fires early in the day or in clear
 * weather. Each test waits in small Run steps until the expected log line shows up, within a fixed
 * bound.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WeatherTests
    {
        /// <summary>
        /// Sets the minimum and maximum interval to the same value.
        /// </summary>
        const string Weather = "[Weather]\nEnabled = true\nMinInterval = 20\nMaxInterval = 20\n";

        /// <summary>
        /// Maps each LevelWeatherType name to substrings. The first event after switching to that
        /// weather must contain one of them. "a voice calls you" matches the separate "Event: "
        /// lines that the loop also accepts.
        /// </summary>
        static readonly Dictionary<string, string[]> Events = new Dictionary<string, string[]>
        {
            ["Stormy"] = new[] { "static electricity crackles", "a lightning crack close by", "under cover of the thunder", "a voice calls you" },
            ["Rainy"] = new[] { "footsteps splash up behind you", "footsteps splash across behind you", "a whisper under the rain" },
            ["Foggy"] = new[] { "the ship's horn sounds from the wrong direction", "walks alongside you (Foggy)", "breathing close by in the fog", "a voice calls you" },
            ["Flooded"] = new[] { "wades toward you", "heavy goes under the water", "a splash right behind you", "footsteps splash up behind you" },
            ["DustClouds"] = new[] { "coughs in the dust", "skitters near you in the dust", "a voice calls you", "walks alongside you (DustClouds)" },
            ["Eclipsed"] = new[] { "everything goes quiet", "a laugh from the treeline", "walks alongside you (Eclipsed)" },
        };

        [Fact]
        public void Job29_EachWeatherBringsItsOwnEvents()
        {
            using var h = new Harness(ScareTests.Only() + Weather);
            foreach (var pack in new[] { "thunder_a", "wetstep_a", "whisper_a", "wade_a", "cough_a", "distant_a", "callout_a", "breath_a" }) h.Pack(pack);
            var s = h.Start("--where", "outside", "--time", "0.1", "--walk");
            foreach (var (weather, lines) in Events)
            {
                // The key is parsed as an enum member, so every key must name a real weather type.
                s.World.Day.currentLevelWeather = (LevelWeatherType)System.Enum.Parse(typeof(LevelWeatherType), weather);
                s.Run(0.1f);
                // Searching from the latest switch line with Skip means events from the weather
                // before can't satisfy the check.
                int from = s.Log.LastIndexOf("Weather events on: " + weather);
                Assert.True(from >= 0, weather);
                string first = null;
                // Allows up to 1500 steps of 0.1 s, which is 150 s of simulated time.
                for (int i = 0; i < 1500 && first == null; i++)
                {
                    s.Run(0.1f);
                    first = s.Log.Skip(from).FirstOrDefault(l => l.StartsWith("Weather event: ") || l.StartsWith("Event: a voice calls you"));
                }
                Assert.True(first != null && lines.Any(first.Contains), weather + ": " + first);
            }
        }

        [Fact]
        public void Job29_TheEclipseGoesQuietThenGivesTheVolumeBack()
        {
            using var h = new Harness(ScareTests.Only() + Weather);
            h.Pack("distant_a");
            var s = h.Start("--where", "outside", "--time", "0.1", "--weather", "Eclipsed", "--no-borrowed");
            float quietest = 1f;
            for (int i = 0; i < 1500 && !s.Logged("Weather event: everything goes quiet"); i++) s.Run(0.1f);
            // Samples the listener volume every 0.1 s for 3 s and keeps the lowest value.
            for (int i = 0; i < 30; i++)
            {
                s.Run(0.1f);
                quietest = Mathf.Min(quietest, AudioListener.volume);
            }
            s.Run(10f);
            Assert.InRange(quietest, 0.11f, 0.13f);
            // Ten seconds later the volume must be back at exactly 1.
            Assert.Equal(1f, AudioListener.volume);
            // The last distant clip must have played between 44 and 72 m away.
            Assert.InRange(h.Sounds("DA_distant_a").Last().Distance, 44f, 72f);
        }

        [Fact]
        public void Rules_NoWeatherEventsBeforeTheDayIsUnderWayOrInClearWeather()
        {
            using var h = new Harness(ScareTests.Only() + Weather);
            h.Pack("thunder_a");
            var s = h.Start("--where", "outside", "--time", "0.05", "--weather", "Stormy");
            // First 100 s with time of day at 0.05 in a storm, then 100 s at 0.5 with no weather.
            s.Run(100f);
            s.World.Day.normalizedTimeOfDay = 0.5f;
            s.World.Day.currentLevelWeather = LevelWeatherType.None;
            s.Run(100f);
            // The prefix also matches "Weather events on: " lines, so neither phase may even log
            // that weather events were switched on.
            Assert.DoesNotContain(s.Log, l => l.StartsWith("Weather event"));
        }
    }
}
