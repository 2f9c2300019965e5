/*
 * Runs the drone and tension beds and the facility ambience while enemies are added to and removed
 * from the fake world, then reads source volumes and the DA_Event sounds that played.
 */
using System.Linq;
using Example;
using Xunit;

namespace Tests
{
    public class MusicTests
    {
        [Fact]
        public void Job5_TheDroneSwellsWithTheThreatFadesToItsFloorAndTensionCanBeOff()
        {
            using var h = new Harness(Harness.Quiet + "[Drone]\nVolume = 1\nFacilityBaseDread = 0.4\n[Tension]\nEnabled = false\n");
            var s = h.Start();
            var drone = h.Sounds("DA_Drone").Single().Source;
            var tension = h.Sounds("DA_Tension").Single().Source;
            s.Run(2f);
            // With no threat the drone rests at FacilityBaseDread, 0.4, not at its Volume of 1. A
            // chasing enemy lifts it to 1 within 3 s, and 8 s are allowed for the fall back.
            Assert.Equal(0.4f, drone.volume, 3);
            s.World.AddEnemy(EnemySpec.Parse("Bracken:3:3:chase"));
            s.Run(3f);
            Assert.Equal(1f, drone.volume, 2);
            Assert.Equal(0f, tension.volume);
            s.World.Manager.SpawnedEnemies.Clear();
            s.Run(8f);
            Assert.Equal(0.4f, drone.volume, 3);
        }

        [Fact]
        public void Job9_FacilityAmbienceOnlyWhileQuietInside()
        {
            using var h = new Harness(Harness.Quiet + "[FacilityAmbience]\nEnabled = true\nMinInterval = 5\nMaxInterval = 5\n");
            var s = h.Start();
            s.Run(16f);
            var events = h.Sounds("DA_Event").ToList();
            // With both intervals at 5 s, 16 s inside hold three events. None may follow while an
            // enemy chases or once the player is outside.
            Assert.Equal(3, events.Count);
            Assert.All(events, e => Assert.InRange(e.Distance, 11.9f, 26.5f));
            s.World.AddEnemy(EnemySpec.Parse("Bracken:3:3:chase"));
            s.Run(10f);
            s.World.Manager.SpawnedEnemies.Clear();
            s.World.Player.isInsideFactory = false;
            s.Run(20f);
            Assert.Equal(3, h.Sounds("DA_Event").Count());
        }
    }
}
