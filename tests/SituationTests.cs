/*
 * Checks that situation events fire only when the player stands at a matching spot: a closed door,
 * the big door, a dark doorway or a steam plume, and never in the lit corridor. Each test builds a
 * Harness from a config string and starts a session with command-line flags. It advances simulated
 * time with Run, then checks the log lines that start with "Situation event: ", and in some tests
 * the recorded sounds.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SituationTests
    {
        /// <summary>
        /// Adds to ScareTests.Only's text for the one situation key. It sets both unease intervals
        /// to 1800, Chance to 100 and a 10 s situation Cooldown.
        /// </summary>
        static string Situations(string key) => ScareTests.Only("Situations/" + key) +
            "[Scares]\nUneaseMinInterval = 1800\nUneaseMaxInterval = 1800\n[Situations]\nChance = 100\nCooldown = 10\n";

        /// <summary>
        /// Keeps log order, so the equality asserts check both the count and the order of events.
        /// </summary>
        static string[] Events(Session s) => s.Log.Where(l => l.StartsWith("Situation event: ")).ToArray();

        [Fact]
        public void Job26_AtAClosedDoorSomethingStirsOnTheOtherSideOnceAndNotOnAGlance()
        {
            using var h = new Harness(Situations("ClosedDoors"));
            var s = h.Start("--no-borrowed", "--face", "door");
            var body = s.World.Player.transform;
            // Yaw 0 is taken as facing the door that "--face door" set up, and 180 turns the body
            // away from it.
            void Face(bool door) => body.rotation = Quaternion.Euler(0f, door ? 0f : 180f, 0f);
            Face(false);
            s.Run(41f);
            // Five glances of 0.4 s, each followed by 2 s facing away. The assert below expects
            // none of them to trigger an event.
            for (int i = 0; i < 5; i++)
            {
                Face(true);
                s.Run(0.4f);
                Face(false);
                s.Run(2f);
            }
            Assert.Empty(Events(s));
            Face(true);
            // A steady 60 s look must give exactly one event, even though a 10 s cooldown would
            // leave time for several.
            s.Run(60f);
            Assert.Equal(new[] { "Situation event: footsteps walk away behind the door" }, Events(s));
            // The footsteps must sound ahead and more than 3 m off, on the far side of the door.
            Assert.Contains(h.Sounds("Step.concrete"), e => e.Distance > 3f && e.Side == "ahead");
        }

        [Fact]
        public void Job26_AtTheBigDoor()
        {
            using var h = new Harness(Situations("ClosedDoors"));
            var s = h.Start("--no-borrowed", "--face", "bigdoor");
            s.Run(60f);
            Assert.Equal(new[] { "Situation event: footsteps walk away behind the big door" }, Events(s));
        }

        [Fact]
        public void Job26_LookingIntoADarkRoom()
        {
            using var h = new Harness(Situations("DarkDoorways"));
            h.Pack("whisper_a");
            var s = h.Start("--no-borrowed", "--face", "dark");
            s.Run(80f);
            // A dark spot is a 4 m cell 5 to 8 m ahead, so this doorway holds two of them.
            var events = Events(s);
            Assert.InRange(events.Length, 1, 2);
            foreach (var ev in events) Assert.Contains(ev, new[] { "Situation event: a whisper from the dark doorway",
                "Situation event: something runs across the dark room", "Situation event: slow footsteps come toward you from the dark" });
            // The whisper pack added above is heard under its "DA_" name. The other events are
            // heard as "Step." clips.
            Assert.Contains(s.Sounds, e => (e.Clip == "DA_whisper_a" || e.Clip.StartsWith("Step.")) && e.Side == "ahead" && e.Distance > 3f);
        }

        [Fact]
        public void Job26_InASteamPlume()
        {
            using var h = new Harness(Situations("SteamLeaks"));
            var s = h.Start("--no-borrowed", "--face", "steam");
            s.Run(80f);
            // Assert.Single fails on zero or several events and returns the one there is.
            var ev = Assert.Single(Events(s));
            Assert.Contains(ev, new[] { "Situation event: footsteps walk past you in the steam", "Situation event: something circles you in the steam" });
        }

        [Fact]
        public void Rules_NoSituationInTheLitCorridor()
        {
            using var h = new Harness(ScareTests.Only("Situations/ClosedDoors", "Situations/DarkDoorways", "Situations/SteamLeaks") +
                "[Situations]\nChance = 100\n[General]\nDebugLogging = true\n");
            var s = h.Start("--no-borrowed");
            s.Run(60f);
            Assert.Empty(Events(s));
            // The plain "Situation: " prefix must be absent too, not only event lines, even with
            // debug logging on.
            Assert.DoesNotContain(s.Log, l => l.StartsWith("Situation: "));
        }
    }
}
