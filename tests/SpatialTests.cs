/*
 * Checks that sounds played through Spatial.Play are panned, muffled by walls and lose their
 * highs, and that the ambient bed and tension emitters are placed around the listener. Tone builds
 * a test sine and Energy reads the listener's mixed output for each channel. Each test lets the
 * session run long enough for the sound to play, then compares these summed squares as ratios.
 */
using System.Linq;
using DreadAmbience;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SpatialTests
    {
        static AudioClip Tone(float hz = 300f)
        {
            // 48000 samples at 48000 Hz on one channel make a one-second clip, so 300 Hz gives 300
            // full cycles.
            var clip = AudioClip.Create("tone", 48000, 1, 48000, false);
            var data = new float[48000];
            // The 0.5 factor keeps the peak at half scale.
            for (int i = 0; i < data.Length; i++) data[i] = Mathf.Sin(i * 2f * Mathf.PI * hz / 48000f) * 0.5f;
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Sums squared samples of the latest output, channel 0 as left and 1 as right. The totals
        /// aren't normalised, so only comparisons between calls mean anything.
        /// </summary>
        static (float left, float right) Energy(int frames = 8192)
        {
            var l = new float[frames];
            var r = new float[frames];
            AudioListener.GetOutputData(l, 0);
            AudioListener.GetOutputData(r, 1);
            float el = 0, er = 0;
            for (int i = 0; i < frames; i++) { el += l[i] * l[i]; er += r[i] * r[i]; }
            return (el, er);
        }

        [Fact]
        public void Job6_APositionedSoundOnTheRightIsLouderInTheRightEar()
        {
            using var h = new Harness(Harness.Quiet);
            var s = h.Start();
            var cam = s.World.Camera.transform;
            Spatial.Play(Tone(), cam.position + cam.right * 1f, 1f);
            s.Run(0.4f);
            var (left, right) = Energy();
            // The right channel must carry more than twice the left channel's energy.
            Assert.True(right > left * 2f, $"left {left}, right {right}");
        }
    

        [Fact]
        public void Job6_BehindAWallASoundIsQuieterAndDuller()
        {
            using var h = new Harness(Harness.Quiet);
            var s = h.Start();
            // In the corridor by the dark room's doorway: open to the left, a wall to the right.
            s.World.Player.transform.position = new Vector3(0.5f, Example.World.FacilityFloor, 20f);
            s.Run(0.1f);
            var cam = s.World.Camera.transform;
            // Plays a tone 3 m to one side and measures after 0.5 s. It then runs 3 s more, so the
            // one-second tone is over before the next call measures.
            float Heard(float hz, Vector3 side)
            {
                Spatial.Play(Tone(hz), cam.position + side * 3f, 1f);
                s.Run(0.5f);
                var (l, r) = Energy();
                s.Run(3f);
                return l + r;
            }
            float openLow = Heard(300f, -cam.right), wallLow = Heard(300f, cam.right);
            float openHigh = Heard(5000f, -cam.right), wallHigh = Heard(5000f, cam.right);
            // At 300 Hz, the tone behind the wall must lose more than half its energy.
            Assert.True(wallLow < openLow * 0.5f, $"open {openLow}, behind the wall {wallLow}");
            // The wall must cut highs at least twice as hard as lows. For example, if the 300 Hz
            // ratio is 0.4, the 5000 Hz ratio must be below 0.2.
            Assert.True(wallHigh / openHigh < wallLow / openLow * 0.5f, $"high {wallHigh / openHigh}, low {wallLow / openLow}");
        }

        [Fact]
        public void Job6_SpatialBedsCircleTheTensionSitsTowardTheThreatAndBedsFollowTheInterior()
        {
            using var h = new Harness(Harness.Quiet + "[Scares]\nEnabled = true\n");
            foreach (var key in new[] { "dronea_1", "droneb_1", "dronec_1", "tensiona_1", "manor-dronea_1" }) h.Pack(key);
            var s = h.Start("--flow", "Level1Flow", "--enemy", "Bracken:3:8:chase");
            Assert.Contains("Spatial layers: 6 bed emitters, tension yes", s.Log);
            s.Run(2.5f);
            var listener = s.World.Camera.transform;
            var tension = h.Sounds("DA_tensiona_1").First().Source.transform;
            // In listener-local space, z > 2 means more than 2 m in front and |x| < 1 means nearly
            // centred, toward the Bracken spawned 8 m ahead.
            var local = listener.InverseTransformPoint(tension.position);
            Assert.True(local.z > 2f && Mathf.Abs(local.x) < 1f, local.ToString());
            // Distinct sources count emitters rather than plays.
            var beds = h.Sounds("DA_drone").Select(e => e.Source).Distinct().ToList();
            Assert.Equal(6, beds.Count);
            Assert.All(beds, b => Assert.InRange(Vector3.Distance(b.transform.position, listener.position), 9f, 15f));

            // Renaming the flow switches the interior. Two manor drone plays must start within 2.1
            // s of the switch.
            s.World.Manager.dungeonGenerator.Generator.DungeonFlow.name = "Level2Flow";
            float changed = s.Clock;
            s.Run(2.1f);
            Assert.Equal(2, h.Sounds("DA_manor-dronea_1").Count(e => e.Time >= changed));
        }
    }
}
