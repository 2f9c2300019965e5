/*
 * Drives the interior-theme logic through simulated sessions. Each test sets the dungeon flow's
 * name and the dungeon type on the fake world, runs past the two-second poll, and reads back the
 * newest 'Interior: ' log line or the clips that played. The first test traces how configured
 * keywords, built-in name prefixes and the numeric type pick facility, manor or mineshaft. The
 * second shows a fixed SoundTheme overriding the name, and a theme-prefixed pack file taking over
 * in its interior.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class InteriorTests
    {
        [Fact]
        public void Job3_FlowNameTypeAndKeywordsPickTheTheme()
        {
            using var h = new Harness(Harness.Quiet + "[Scares]\nEnabled = true\n[Interior]\nManorKeywords = castle,asylum\nMineshaftKeywords = mine,tunnel\n");
            // A name no earlier round had, since the interior is remembered across rounds.
            var s = h.Start("--flow", "FirstFlow");
            var flow = s.World.Manager.dungeonGenerator.Generator.DungeonFlow;
            // Sets the name and type, then runs 2.1 s so exactly one poll happens. Last returns
            // the newest matching line, so when nothing new is logged, the previous line is the
            // one compared.
            void Flow(string name, int type, string expected)
            {
                flow.name = name;
                s.World.Manager.currentDungeonType = type;
                s.Run(2.1f);
                Assert.Equal(expected, s.Log.Last(l => l.StartsWith("Interior: ")));
            }
            Flow("FirstFlow", 0, "Interior: 'FirstFlow' (type 0) -> facility sounds");
            Flow("Level2Flow", 0, "Interior: 'Level2Flow' (type 0) -> manor sounds");
            Flow("Level3Flow", 0, "Interior: 'Level3Flow' (type 0) -> mineshaft sounds");
            // An empty flow name is logged as '(none yet)', and the type alone decides: type 1
            // gives manor.
            Flow("", 1, "Interior: '(none yet)' (type 1) -> manor sounds");
            // An unknown type keeps the theme, and nothing is logged.
            Flow("", 7, "Interior: '(none yet)' (type 1) -> manor sounds");
            // Configured keywords come before the built-in prefixes, and manor before mineshaft.
            Flow("Level3Asylum", 0, "Interior: 'Level3Asylum' (type 0) -> manor sounds");
            // Keywords match regardless of case: 'castle' picks manor here even though 'mine'
            // matches too.
            Flow("CastleMine", 0, "Interior: 'CastleMine' (type 0) -> manor sounds");
            Flow("Level2Tunnel", 0, "Interior: 'Level2Tunnel' (type 0) -> mineshaft sounds");
            Flow("Level1Flow", 0, "Interior: 'Level1Flow' (type 0) -> facility sounds");
        }

        [Fact]
        public void Job3_SoundThemeOverridesAndThemedFilesWinInTheirInterior()
        {
            using var h = new Harness(Harness.Quiet + "[Scares]\nEnabled = true\n[Heartbeat]\nEnabled = true\n[Interior]\nSoundTheme = Manor\n");
            h.Pack("manor-heartbeat_a", 0.5f);
            h.Pack("heartbeat_b", 0.5f);
            var s = h.Start("--flow", "Level3Override");
            // The theme is polled every two seconds of game time.
            s.Run(2.1f);
            s.World.AddEnemy(Example.EnemySpec.Parse("Bracken:3:5:chase"));
            s.Run(4f);
            Assert.Equal("Interior: 'Level3Override' (type 0) -> manor sounds", s.Log.Last(l => l.StartsWith("Interior: ")));
            var beats = h.Sounds("heartbeat").ToList();
            Assert.True(beats.Count >= 3);
            // Every beat uses the 'manor-' file, though the plain heartbeat_b is loaded as well
            // and the Level3 prefix alone would mean mineshaft.
            Assert.All(beats, b => Assert.Equal("DA_manor-heartbeat_a", b.Clip));
        }
    }
}
