using System.Linq;
using Xunit;

namespace Tests
{
    public class ThreatTests
    {
        [Fact]
        public void Job4And8_AChasingEnemyInsideRaisesTensionAndStings()
        {
            using var h = new Harness();
            var s = h.Start("--enemy", "Bracken:3:8:chase");
            s.Run(1f);
            Assert.Contains(s.Log, l => l.StartsWith("Tension 0.") && l.EndsWith("from Bracken (8 m, chasing you)"));
            var sting = Assert.Single(s.Sounds, e => e.Clip.StartsWith("DA_Sting"));
            Assert.Equal("ahead", sting.Side);
        }
    }
}
