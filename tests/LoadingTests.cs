/*
 * Checks start-up. The config file is rewritten with out-of-range values held at their limits and
 * every section and setting present. The load messages are logged, and the looping drone and
 * tension beds start.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadingTests
    {
        [Fact]
        public void Job1_LoadsHoldsOutOfRangeValuesAndWritesEverySetting()
        {
            using var h = new Harness("[General]\nMasterVolume = 9\n[Drone]\nVolume = -3\n");
            var s = h.Start("--seconds", "1");
            var cfg = File.ReadAllText(h.ConfigFile);
            Assert.Contains("MasterVolume = 1.5", cfg);
            // No '[' may come between the Drone header and the key, so this finds Volume = 0
            // inside that section: -3 is held at 0, as 9 is held at 1.5.
            Assert.Matches(new Regex(@"\[Drone\][^\[]*\nVolume = 0\n"), cfg);
            foreach (var section in new[] { "General", "Drone", "Heartbeat", "Tension", "Sting", "FacilityAmbience",
                         "Scares", "Haunting", "Events", "Interior", "Situations", "Weather" })
                Assert.Contains("[" + section + "]", cfg);
            // One '# Setting type' line is written per setting, so 62 counts every setting across
            // the twelve sections.
            Assert.Equal(62, Regex.Matches(cfg, "# Setting type").Count);
            Assert.Contains("## Overall volume of everything this mod plays.", cfg);
            Assert.Contains("DreadAmbience 1.11.0 loaded.", s.Log);
            Assert.Contains(s.Log, l => Regex.IsMatch(l, @"^Sounds ready after \d+\.\d s\.$"));
        }

        [Fact]
        public void Job5_DroneAndTensionBedsPlayOnceSetUp()
        {
            using var h = new Harness();
            var s = h.Start();
            s.Run(0.5f);
            var drone = h.Sounds("DA_Drone").Single();
            var tension = h.Sounds("DA_Tension").Single();
            Assert.True(drone.Source.isPlaying && drone.Source.loop);
            Assert.True(tension.Source.isPlaying && tension.Source.loop);
        }
    }
}
