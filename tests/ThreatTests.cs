/*
 * Checks how enemies turn into a threat value and what that value drives: the tension log line,
 * the sting and the heartbeat. Enemies come from EnemySpec strings. Going by the asserts, these
 * hold a name, a strength where 1 marks a weak enemy, a distance in metres, and optional flags
 * such as chase, target, daytime and other. h.Target() returns the computed threat. The tests
 * compare it to exact values after runs long enough for a scan.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ThreatTests
    {
        /// <summary>
        /// Turns on the "threat=" diagnostic lines that some asserts read.
        /// </summary>
        const string Debug = "[General]\nDebugLogging = true\n";

        [Fact]
        public void Job4And8_AChasingEnemyInsideRaisesTensionAndStings()
        {
            using var h = new Harness();
            var s = h.Start("--enemy", "Bracken:3:8:chase");
            s.Run(1f);
            // The "Tension 0." prefix means the value is below 1. The line ends with the enemy's
            // name, distance and state.
            Assert.Contains(s.Log, l => l.StartsWith("Tension 0.") && l.EndsWith("from Bracken (8 m, chasing you)"));
            // Exactly one sting must play, and it comes from ahead, where the chaser stands.
            var sting = Assert.Single(s.Sounds, e => e.Clip.StartsWith("DA_Sting"));
            Assert.Equal("ahead", sting.Side);
        }

        [Fact]
        public void Job4_ScanLeavesOutIgnoredDaytimeWeakAndOtherAreaEnemiesAndScoresTheRest()
        {
            using var h = new Harness(Harness.Quiet + Debug);
            var s = h.Start();
            // Clears the spawned enemies and adds the given ones. It then runs 3.1 s so a scan
            // falls after the change, and returns the threat.
            float With(params string[] enemies)
            {
                s.World.Manager.SpawnedEnemies.Clear();
                foreach (var e in enemies) s.World.AddEnemy(EnemySpec.Parse(e));
                s.Run(3.1f);
                return h.Target();
            }
            // The four enemies are left out for different reasons: an ignored kind, daytime, weak
            // without chasing, and another area. Together they must score exactly 0.
            Assert.Equal(0f, With("Manticoil:3:8:chase", "Bee:3:8:chase,daytime", "Bug:1:5", "Dog:3:8:chase,other"));
            // One line when set up, one three seconds on.
            Assert.Equal(2, s.Log.Count(l => l.StartsWith("threat=")));
            // A strength-3 chaser at 8 m scores 0.79, and the log marks it as hunting.
            Assert.Equal(0.79f, With("Bracken:3:8:chase"));
            Assert.Contains(s.Log, l => l.StartsWith("threat=") && l.Contains("hunted=True"));
            // A weak chaser counts, but doesn't hunt.
            Assert.True(With("Bug:1:8:chase") >= 0.55f);
            Assert.Contains("hunted=False", s.Log.Last(l => l.StartsWith("threat=")));
            // Targeted but standing, against plain, at 20 m.
            Assert.Equal(0.33f, With("Bracken:3:20:target"));
            Assert.Equal(0.12f, With("Bracken:3:20"));
            // Unseen behind the wall 12 m back counts only when it chases.
            Assert.Equal(0f, With("Bracken:3:-12"));
            Assert.True(With("Bracken:3:-12:chase") >= 0.55f);
        }

        [Fact]
        public void Job4_TheShipRoomCutsTheThreatTo30Percent()
        {
            using var h = new Harness(Harness.Quiet + Debug);
            // A chaser at 5 m in the ship room scores only 0.26.
            var s = h.Start("--where", "ship", "--enemy", "Bracken:3:5:chase");
            s.Run(1f);
            Assert.Equal(0.26f, h.Target());
            // At this reduced value, no tension line is logged.
            Assert.DoesNotContain(s.Log, l => l.StartsWith("Tension"));
        }

        [Fact]
        public void Job7_HeartbeatStartsAboveTheThresholdAndQuickensWithTheThreat()
        {
            using var h = new Harness(Harness.Quiet + "[Heartbeat]\nEnabled = true\n");
            h.Pack("heartbeat_x", 0.4f);
            var s = h.Start();
            // At 26 m and not chasing, the threat is too low to start any heartbeat within 3 s.
            var far = s.World.AddEnemy(EnemySpec.Parse("Bracken:3:26"));
            s.Run(3f);
            Assert.Empty(h.Sounds("heartbeat"));
            // Moving to 15 m and chasing raises the threat over the heartbeat threshold.
            far.transform.position = s.World.Player.transform.position + Vector3.forward * 15f;
            far.targetPlayer = s.World.Player;
            far.movingTowardsTargetPlayer = true;
            s.Run(4f);
            float mid = s.Clock;
            far.transform.position = s.World.Player.transform.position + Vector3.forward * 3f;
            s.Run(4f);
            // Beats from the first second after a change are skipped, so each list only holds
            // beats from a settled rate.
            var slow = h.Sounds("DA_heartbeat_x").Where(b => b.Time > 1f && b.Time < mid).ToList();
            var fast = h.Sounds("DA_heartbeat_x").Where(b => b.Time > mid + 1f).ToList();
            // Gives the mean spacing between beats. For example, beats at 2.0, 3.0 and 4.0 give (4
            // − 2) / 2 = 1.0 s.
            float Gap(System.Collections.Generic.List<SoundEvent> l) => (l.Last().Time - l.First().Time) / (l.Count - 1);
            Assert.True(Gap(fast) < Gap(slow) - 0.1f, $"{Gap(slow)} then {Gap(fast)}");
            // Every fast beat must be louder than every slow beat.
            Assert.True(fast.Min(b => b.Volume) > slow.Max(b => b.Volume));
        }

        [Fact]
        public void Job8_StingComesFromTheThreatsSideAndWaitsOutItsCooldown()
        {
            using var h = new Harness(Harness.Quiet + "[Sting]\nEnabled = true\nCooldown = 10\n");
            h.Pack("sting_x", 0.5f);
            var s = h.Start();
            var cam = s.World.Camera.transform;
            // A close enemy appearing at your right is a jump in the threat.
            var e = s.World.AddEnemy(EnemySpec.Parse("Bracken:3:0"));
            // The enemy is 1.2 m to the camera's right and 1 m below it, so the sting's side is
            // "right".
            e.transform.position = cam.position + cam.right * 1.2f + Vector3.down;
            s.Run(1f);
            var first = Assert.Single(h.Sounds("DA_sting_x"));
            Assert.Equal("right", first.Side);
            // Sets or clears the target and the moving flag together, so chasing switches fully on
            // or off.
            void Chase(bool on) { e.targetPlayer = on ? s.World.Player : null; e.movingTowardsTargetPlayer = on; }
            Chase(true);
            s.Run(1f);
            Chase(false);
            s.Run(1f);
            Chase(true);
            // The chase restarts about 3 s after the first sting, inside the 10 s cooldown. So no
            // second sting plays up to about 11 s.
            s.Run(8f);
            Assert.Single(h.Sounds("DA_sting_x"));
            Chase(false);
            s.Run(1f);
            Chase(true);
            s.Run(1f);
            // The restart at about 13 s falls after the cooldown and gives the second sting.
            Assert.Equal(2, h.Sounds("DA_sting_x").Count());
        }
    }
}
