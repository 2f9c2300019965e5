/*
 * Exercises the ship and outdoor scares in sessions started on the ship or outside at a given
 * normalized time of day. Knock, circling and brush tests fix their interval, so a run's length
 * sets how many chances there are. They assert on log lines and on the distance and side of the
 * sounds that played. The visibility tests change the weather, a local fog volume and the HDRP
 * global fog's mean free path, and check that the logged reason follows that order of precedence.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace Tests
{
    public class OutsideTests
    {
        /// <summary>
        /// Equal min and max fix the knock interval at 20 s.
        /// </summary>
        const string Knocks = "[Haunting]\nShipKnocks = true\nShipKnockMinInterval = 20\nShipKnockMaxInterval = 20\n";

        [Theory]
        [InlineData(true, "Something is knocking on the ship door", "DA_knock_a")]
        [InlineData(false, "Something is slamming into the ship door", "Thumper.hitWall")]
        public void Job27_SomethingKnocksOnTheShutShipDoorInTheEvening(bool pack, string line, string clip)
        {
            // Without a knock pack, the borrowed Thumper wall hit is used, with its own log line.
            // Either way the knock is ahead, about 7 m off.
            using var h = new Harness(ScareTests.Only() + Knocks);
            if (pack) h.Pack("knock_a");
            var s = h.Start("--where", "ship", "--time", "0.6");
            s.Run(160f);
            Assert.Contains(line, s.Log);
            var knock = h.Sounds(clip).First();
            Assert.Equal("ahead", knock.Side);
            Assert.InRange(knock.Distance, 6.5f, 7.5f);
        }

        [Fact]
        public void Rules_NoKnocksBeforeEveningWithTheDoorsOpenOrACrewmateAtTheDoor()
        {
            using var h = new Harness(ScareTests.Only() + Knocks);
            h.Pack("knock_a");
            // Guards are lifted one at a time: first the time moves to 0.6, then the doors close.
            // No knock comes until the crewmate is moved away, and then exactly one comes within
            // 21 s, just over one interval.
            var s = h.Start("--where", "ship", "--time", "0.45", "--doors-open", "--crew-at-door");
            s.Run(200f);
            s.World.Day.normalizedTimeOfDay = 0.6f;
            s.Run(200f);
            s.World.Round.hangarDoorsClosed = true;
            s.Run(100f);
            Assert.Empty(h.Sounds("DA_knock_a"));
            s.World.Crewmate.transform.position = new Vector3(60f, 0f, -30f);
            s.Run(21f);
            Assert.Single(h.Sounds("DA_knock_a"));
        }

        [Fact]
        public void Job27_StepsCircleTheHullInstead()
        {
            // Replace sets both knock intervals to 1 s; only the ship-circling event is switched
            // on.
            using var h = new Harness(ScareTests.Only("Events/ShipCircling") + Knocks.Replace("20", "1"));
            h.Pack("knock_a");
            h.Pack("stepg_a", 0.3f);
            var s = h.Start("--where", "ship", "--time", "0.6");
            s.Run(300f);
            Assert.Contains("Something is walking around the outside of the ship", s.Log);
            Assert.All(h.Sounds("DA_stepg_a"), e => Assert.InRange(e.Distance, 5.5f, 10.5f));
        }

        /// <summary>Outside events every 20 s, from a brush pack alone.</summary>
        static Harness Brush()
        {
            var h = new Harness(ScareTests.Only("Events/OutsideEvents") + "[Events]\nOutsideMinInterval = 20\nOutsideMaxInterval = 20\n");
            h.Pack("brush_a");
            return h;
        }

        [Fact]
        public void Job28_SomethingMovesInTheBrushFromEvening()
        {
            using var h = Brush();
            var s = h.Start("--where", "outside", "--time", "0.4");
            // At 0.4, 120 s give six 20 s chances and nothing plays; at 0.45 brush sounds start,
            // 10.5 to 16.5 m away.
            s.Run(120f);
            Assert.Empty(h.Sounds("DA_brush_a"));
            s.World.Day.normalizedTimeOfDay = 0.45f;
            s.Run(120f);
            Assert.Contains("Event (outside): something moves through the brush near you", s.Log);
            Assert.InRange(h.Sounds("DA_brush_a").First().Distance, 10.5f, 16.5f);
        }

        [Fact]
        public void Job28_LowVisibilityBringsThemEarlierAndCloser()
        {
            using var h = Brush();
            // At 0.25 the time alone brings no brush event, but a 20 m fog volume brings one
            // within 60 s, at 6.5 to 11.5 m instead of 10.5 to 16.5 m.
            var s = h.Start("--where", "outside", "--time", "0.25", "--fog-volume", "20");
            s.Run(60f);
            Assert.Contains("Low visibility outside: fog volume 'Fog volume' (20m). Outside events come earlier and more often.", s.Log);
            Assert.Contains("Event (outside): something moves through the brush near you", s.Log);
            Assert.InRange(h.Sounds("DA_brush_a").First().Distance, 6.5f, 11.5f);
        }

        [Fact]
        public void Rules_LowVisibilityReasonsInTheirOrder()
        {
            using var h = new Harness(ScareTests.Only("Events/OutsideEvents"));
            var s = h.Start("--where", "outside", "--time", "0.5", "--weather", "Foggy", "--global-fog", "15", "--fog-volume", "10");
            s.Run(1f);
            var fog = VolumeManager.instance.stack.GetComponent<Fog>();
            // Takes the newest line of either form, so each check sees the reason logged after the
            // latest change; each 3.1 s run leaves room for a recheck.
            string Reason() => s.Log.Last(l => l.StartsWith("Low visibility outside: ") || l.StartsWith("Visibility outside"));
            Assert.StartsWith("Low visibility outside: weather Foggy.", Reason());
            s.World.Day.currentLevelWeather = LevelWeatherType.Rainy;
            s.Run(3.1f);
            Assert.StartsWith("Low visibility outside: fog volume 'Fog volume' (10m).", Reason());
            Object.Destroy(Object.FindObjectOfType<LocalVolumetricFog>().gameObject);
            s.Run(3.1f);
            Assert.StartsWith("Low visibility outside: thick global fog (15m).", Reason());
            // At 30 m the global fog no longer counts as thick, and with the other two reasons
            // gone, visibility is logged as normal.
            fog.meanFreePath.value = 30f;
            s.Run(3.1f);
            Assert.Equal("Visibility outside is back to normal", Reason());
        }

        [Fact]
        public void Rules_GoingInsideResetsTheOutsideSchedule()
        {
            using var h = Brush();
            var s = h.Start("--where", "outside", "--time", "0.5");
            s.Run(30f);
            s.World.Player.isInsideFactory = true;
            s.Run(5f);
            s.World.Player.isInsideFactory = false;
            // After returning outside, 39 s pass with no brush event although the interval is 20
            // s. The 30 s spent outside before going in are not carried over.
            s.Run(39f);
            Assert.Empty(h.Sounds("DA_brush_a"));
            s.Run(65f);
            Assert.NotEmpty(h.Sounds("DA_brush_a"));
        }
    }
}
