/*
 * Runs each inside scare on its own. Only switches every scare setting off except the Section/Key
 * pairs given, and most tests then play to the third fake-out and inspect the log and the
 * positioned sounds. Fake-out picks are read back from 'Fake-out: ' lines. Other tests call the
 * radio filter by reflection, add enemies, change the player's state, or watch lights and listener
 * volume through long runs of short steps. AllOff sets the timing: fake-outs 20 s apart with none
 * in the first 40 s, and jumpscares too rare to come.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DreadAmbience;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Scares inside, each with only its own setting on: a fake-out then draws from plain steps,
    /// breath and the one scare, and as none of the last four picks comes again, the scare is
    /// drawn by the third fake-out at the latest.
    /// </summary>
    public class ScareTests
    {
        /// <summary>
        /// Equal unease intervals fix fake-outs 20 s apart, and 3600 s jumpscares lie beyond every
        /// run here. Every haunting, event, situation and weather setting starts off.
        /// </summary>
        const string AllOff = @"
[Scares]
Enabled = true
UneaseMinInterval = 20
UneaseMaxInterval = 20
JumpscareMinInterval = 3600
JumpscareMaxInterval = 3600
BehindYouCue = false
[Haunting]
Follower = false
Doors = false
CeilingCrawl = false
MusicBox = false
Radio = false
Hush = false
ShipKnocks = false
[Events]
HandleRattle = false
WallScratch = false
Dragging = false
Runner = false
LightBulb = false
SteamPipe = false
CallOut = false
OutsideEvents = false
[Situations]
ClosedDoors = false
DarkDoorways = false
SteamLeaks = false
[Weather]
Enabled = false
";

        /// <summary>Quiet music, every scare off but the settings given as Section/Key pairs.</summary>
        internal static string Only(params string[] settings)
        {
            // Each pair becomes its own header and key line, appended after AllOff, so the tests
            // rely on the later line for a key taking effect. For example, 'Haunting/Follower'
            // adds '[Haunting]\nFollower = true\n'.
            var extra = string.Concat(settings.Select(s => $"[{s.Split('/')[0]}]\n{s.Split('/')[1]} = true\n"));
            return Harness.Quiet + AllOff + extra;
        }

        /// <summary>
        /// Substring(10) drops the ten characters of 'Fake-out: ', leaving the pick's name.
        /// </summary>
        static List<string> FakeOuts(Session s) =>
            s.Log.Where(l => l.StartsWith("Fake-out: ")).Select(l => l.Substring(10)).ToList();

        /// <summary>Runs until the third fake-out has played out.</summary>
        static Session ThreeFakeOuts(Harness h, params string[] args)
        {
            // Borrowing is off, so draws come only from built-in and pack sounds. 120 s hold
            // fake-outs from 40 s on, 20 s apart, and at least three are required.
            var s = h.Start(args.Append("--no-borrowed").ToArray());
            s.Run(120f);
            Assert.True(FakeOuts(s).Count >= 3);
            return s;
        }

        [Fact]
        public void Job10_GameSoundsAreBorrowedWhenThePlayerBecomesActive()
        {
            using var h = new Harness(Only());
            var s = h.Start();
            // Nothing is borrowed at Start; one borrow line appears within the first 0.5 s step.
            Assert.DoesNotContain(s.Log, l => l.StartsWith("Borrowed game sounds"));
            s.Run(0.5f);
            var line = Assert.Single(s.Log, l => l.StartsWith("Borrowed game sounds"));
            Assert.StartsWith("Borrowed game sounds: girl breath yes, stare 2, springs 3, thumper 2, bug 3,", line);
            s.World.Player.isPlayerDead = true;
            s.Run(0.5f);
            s.World.Player.isPlayerDead = false;
            s.Run(0.5f);
            // Dying and coming back makes the player active again, which borrows a second time.
            Assert.Equal(2, s.Log.Count(l => l.StartsWith("Borrowed game sounds")));
        }

        [Fact]
        public void Job11_FakeOutsDrawBuiltInBorrowedAndPackSoundsButNoneOfTheLastFour()
        {
            using var h = new Harness(Only());
            h.Pack("whisper_a");
            var s = h.Start();
            // 260 s give fake-outs from 40 s to 260 s every 20 s, about eleven, and at least ten
            // are required.
            s.Run(40f + 20f * 11);
            var picks = FakeOuts(s);
            Assert.True(picks.Count >= 10, string.Join(",", picks));
            // Each pick from the fifth on is checked against the four just before it.
            for (int i = 4; i < picks.Count; i++)
                Assert.DoesNotContain(picks[i], picks.GetRange(i - 4, 4));
            Assert.Contains(picks, p => new[] { "skitter", "girl", "springs", "thumper", "chitter", "baby", "nutcracker",
                "dog", "flea", "jester", "neck", "turret", "mine", "insanity" }.Contains(p));
        }

        [Fact]
        public void Job11_PackFakeOutsAndInsanityHalvesTheWait()
        {
            using var h = new Harness(Only());
            h.Pack("whisper_a");
            h.Pack("distant_a");
            var s = h.Start("--no-borrowed");
            s.Run(101f);
            var sane = FakeOuts(s);
            // Four options and four remembered picks: the first four are each of them once.
            Assert.Equal(new[] { "breath", "distant", "steps", "whisper" }, sane.Take(4).OrderBy(p => p));
            // The distant pack sound plays more than 14 m away.
            Assert.Contains(h.Sounds("DA_distant_a"), e => e.Distance > 14f);
            s.World.Player.insanityLevel = s.World.Player.maxInsanityLevel;
            // At full insanity the 20 s wait halves to about 10 s, so 60 s add five to seven more.
            s.Run(60f);
            var times = s.Log.Count(l => l.StartsWith("Fake-out: ")) - sane.Count;
            Assert.InRange(times, 5, 7);
        }

        [Fact]
        public void Job12_TheFollowerStepsBehindYouOnYourPathAndStopsWhenYouDo()
        {
            using var h = new Harness(Only("Haunting/Follower"));
            var s = ThreeFakeOuts(h, "--walk");
            Assert.Contains(s.Log, l => l.StartsWith("Follower stopped behind you after "));
            var steps = h.Sounds("Step.concrete").ToList();
            Assert.True(steps.Count >= 5);
            // The follower's concrete steps all sound behind a walking player, and at least five
            // play before it stops.
            Assert.All(steps, e => Assert.Equal("behind", e.Side));
        }

        [Fact]
        public void Job13_ARealDoorNearbyCreaksOpensOrShuts()
        {
            using var h = new Harness(Only("Haunting/Doors"));
            var s = ThreeFakeOuts(h);
            var line = Assert.Single(s.Log, l => l.StartsWith("Door haunt "));
            Assert.EndsWith("m away (real door sounds: True/True)", line);
            // The third space-separated word is the distance, such as '12m'. It is trimmed to 12
            // and must lie between 5 and 24.
            Assert.InRange(int.Parse(line.Split(' ')[2].TrimEnd('m')), 5, 24);
            Assert.Contains(s.Sounds, e => e.Clip.StartsWith("Door."));
        }

        [Fact]
        public void Job14_SomethingCrawlsOverheadOrInARealVent()
        {
            using var h = new Harness(Only("Haunting/CeilingCrawl"));
            var s = ThreeFakeOuts(h);
            Assert.Contains(s.Log, l => l == "Something crawls through the ceiling over you" || l.StartsWith("Crawling inside a real vent "));
            var crawl = Assert.Single(h.Sounds("Vent.crawl"));
            // The single crawl sound sits above the camera's height, whether it plays overhead or
            // in a vent.
            Assert.True(crawl.Source.transform.position.y > s.World.Camera.transform.position.y);
        }

        [Fact]
        public void Job15_AMusicBoxPlaysAtADoorDownTheHall()
        {
            using var h = new Harness(Only("Haunting/MusicBox"));
            h.Pack("musicbox_a", 2f);
            ThreeFakeOuts(h);
            Assert.InRange(Assert.Single(h.Sounds("DA_musicbox_a")).Distance, 10f, 26f);
        }

        [Fact]
        public void Job16_TheWalkieCarriesAPackVoice()
        {
            using var h = new Harness(Only("Haunting/Radio"));
            h.Pack("radio_a", 2f);
            var s = ThreeFakeOuts(h);
            Assert.Contains("Walkie call: DA_radio_a", s.Log);
            // Splitting at '.', '0' or '1' cuts every walkie clip name to 'Walkie', while
            // 'DA_radio_a' contains none of these and stays whole. The order must be walkie,
            // voice, walkie.
            var call = s.Sounds.Where(e => e.Clip.StartsWith("Walkie.") || e.Clip == "DA_radio_a").Select(e => e.Clip.Split('.', '0', '1')[0]).ToList();
            Assert.Equal(new[] { "Walkie", "DA_radio_a", "Walkie" }, call.Select(c => c.TrimEnd('.')));
            // Every part of the call plays within 1 m of the listener.
            Assert.All(s.Sounds.Where(e => e.Clip.StartsWith("Walkie.") || e.Clip == "DA_radio_a"), e => Assert.True(e.Distance < 1f));
        }

        [Fact]
        public void Job16_ABorrowedVoiceGoesThroughTheRadioFilter()
        {
            using var h = new Harness(Only("Haunting/Radio"));
            var s = h.Start("--no-borrowed");
            // Only the bug's chitter is borrowed: the walkie's voice pool holds it alone.
            var bug = new GameObject("Bug").AddComponent<HoarderBugAI>();
            // The bug is inactive, yet its chitter clip is still found and used as the voice.
            bug.gameObject.SetActive(false);
            // A six-second mono clip at 44100 Hz, filled below with a half-amplitude sine so the
            // voice is not silent.
            var chitter = AudioClip.Create("Bug.chitter", 44100 * 6, 1, 44100, false);
            var tone = new float[chitter.samples];
            for (int i = 0; i < tone.Length; i++) tone[i] = Mathf.Sin(i * 0.02f) * 0.5f;
            chitter.SetData(tone, 0);
            bug.chitterSFX = new[] { chitter };
            // Steps, breath, chitter and radio: the call comes within the first four fake-outs.
            for (int i = 0; i < 1200 && !s.Logged("Walkie call"); i++) s.Run(0.1f);
            Assert.Contains("Walkie call: Bug.chitter", s.Log);
            s.Run(0.5f);
            var voice = s.Sounds.Last(e => e.Clip == "Bug.chitter");
            Assert.True(voice.Distance < 1f);
            // The borrowed voice plays within 1 m and carries a RadioFilter on its source.
            Assert.NotNull(voice.Source.GetComponent<RadioFilter>());
        }

        [Fact]
        public void Job16_TheRadioFilterSoundsTheSameInWholeOrFrameSizedBuffers()
        {
            using var h = new Harness(Harness.Quiet);
            h.Start();
            // OnAudioFilterRead is non-public, so it is reached by reflection and called with a
            // buffer and a channel count of 2.
            var read = typeof(RadioFilter).GetMethod("OnAudioFilterRead", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var whole = new float[48000 * 2 * 2];
            // Integer division i / 2 gives both samples of each stereo frame the same value.
            // 192000 floats make 96000 stereo frames, two seconds at 48 kHz.
            for (int i = 0; i < whole.Length; i++) whole[i] = Mathf.Sin(i / 2 * 0.05f) * 0.5f;
            var blocks = (float[])whole.Clone();
            read.Invoke(new GameObject("Whole").AddComponent<RadioFilter>(), new object[] { whole, 2 });
            // A frame at 60 per second is 800 stereo frames: a dropout outlasts it and must glide on.
            var split = new GameObject("Split").AddComponent<RadioFilter>();
            for (int at = 0; at < blocks.Length; at += 1600)
            {
                // The range makes a copy, so the filtered block is written back in place. One
                // filter instance handles every block, so its state carries across calls.
                var block = blocks[at..(at + 1600)];
                read.Invoke(split, new object[] { block, 2 });
                block.CopyTo(blocks, at);
            }
            // Whole and split output must match sample for sample, so the result does not depend
            // on where buffers are cut.
            Assert.Equal(whole, blocks);
        }

        [Theory]
        [InlineData("off")]
        [InlineData("empty")]
        public void Job16_NoCallWithTheWalkieOffOrFlat(string walkie)
        {
            using var h = new Harness(Only("Haunting/Radio"));
            h.Pack("radio_a");
            // With the walkie 'off' or 'empty', three fake-outs pass with no call, though a radio
            // pack is loaded.
            var s = ThreeFakeOuts(h, "--walkie", walkie);
            Assert.DoesNotContain(s.Log, l => l.StartsWith("Walkie call"));
        }

        [Fact]
        public void Job17_SomeoneTriesTheHandleOfADoorBesideYou()
        {
            using var h = new Harness(Only("Events/HandleRattle"));
            h.Pack("handle_a");
            var s = ThreeFakeOuts(h);
            Assert.Contains("Event: someone tries the handle of a door 6m away", s.Log);
            Assert.Single(h.Sounds("DA_handle_a"));
        }

        [Fact]
        public void Job18_NailsOnTheWallBesideYou()
        {
            using var h = new Harness(Only("Events/WallScratch"));
            h.Pack("scratch_a");
            var s = ThreeFakeOuts(h);
            Assert.Contains("Event: something scratches the wall beside you", s.Log);
            var scratch = Assert.Single(h.Sounds("DA_scratch_a"));
            Assert.Contains(scratch.Side, new[] { "left", "right" });
            // The scratch is to the left or the right, 1.4 to 1.5 from zero on the x axis.
            Assert.InRange(Mathf.Abs(scratch.Source.transform.position.x), 1.4f, 1.5f);
        }

        [Fact]
        public void Job19_SomethingIsDraggedInTheNextRoom()
        {
            using var h = new Harness(Only("Events/Dragging"));
            h.Pack("drag_a", 3f);
            var s = ThreeFakeOuts(h);
            Assert.Contains("Event: something heavy dragged in the next room", s.Log);
            // The drag plays from the next room, 6 to 15 m away.
            Assert.InRange(Assert.Single(h.Sounds("DA_drag_a")).Distance, 6f, 15f);
        }

        [Fact]
        public void Job20_StepsSprintDownTheCorridorAndStopShort()
        {
            using var h = new Harness(Only("Events/Runner"));
            var s = ThreeFakeOuts(h);
            Assert.Contains("Event: something sprints toward you from 26m", s.Log);
            var steps = h.Sounds("Step.concrete").ToList();
            // At least eight steps, all ahead. The first is beyond 24 m, as the logged 26 m start
            // implies, and the closest is 5 to 6.5 m, where they stop.
            Assert.True(steps.Count >= 8);
            Assert.True(steps.First().Distance > 24f);
            Assert.InRange(steps.Min(e => e.Distance), 5f, 6.5f);
            Assert.All(steps, e => Assert.Equal("ahead", e.Side));
        }

        [Fact]
        public void Job21_ALightFlickersGoesDarkAndComesBack()
        {
            using var h = new Harness(Only("Events/LightBulb"));
            h.Pack("bulb_a");
            var s = h.Start("--no-borrowed");
            var light = s.World.Manager.allPoweredLights[0];
            bool wentDark = false;
            // 1400 steps of 0.1 s make 140 s, each checked, so a short dark spell is caught.
            for (int i = 0; i < 1400; i++)
            {
                s.Run(0.1f);
                wentDark |= !light.enabled;
            }
            Assert.Contains("Event: a light 3m away buzzes and pops", s.Log);
            Assert.True(wentDark);
            // The light must have gone dark at some point and be lit again at the end.
            Assert.True(light.enabled);
        }

        [Theory]
        [InlineData("facility", "Event: a steam pipe bursts near you")]
        [InlineData("manor", "Event: something topples over and glass shatters")]
        [InlineData("mineshaft", "Event: rocks fall nearby")]
        public void Job22_APipeBurstsNearYouInEachInterior(string theme, string line)
        {
            // The same steam pack serves every theme; only the logged description changes with the
            // interior.
            using var h = new Harness(Only("Events/SteamPipe") + "[Interior]\nSoundTheme = " + theme + "\n");
            h.Pack("steam_a");
            var s = ThreeFakeOuts(h);
            Assert.Contains(line, s.Log);
            Assert.InRange(Assert.Single(h.Sounds("DA_steam_a")).Distance, 2f, 7f);
        }

        [Fact]
        public void Job23_AVoiceCallsFromDownTheHall()
        {
            using var h = new Harness(Only("Events/CallOut"));
            h.Pack("callout_a");
            var s = ThreeFakeOuts(h);
            var line = Assert.Single(s.Log, l => l.StartsWith("Event: a voice calls you from "));
            // The caller's sound plays 15.5 to 26.5 m away.
            Assert.InRange(Assert.Single(h.Sounds("DA_callout_a")).Distance, 15.5f, 26.5f);
        }
    

        [Fact]
        public void Job24_JumpscaresOfEachKindBlackOutTheLightsAndGiveBackLightsAndVolume()
        {
            // An 1800 s unease wait keeps fake-outs out of the run, and jumpscares come every 30 s
            // with Hush and FlickerLights on.
            using var h = new Harness(Only("Haunting/Hush", "Scares/FlickerLights") +
                "[Scares]\nUneaseMinInterval = 1800\nUneaseMaxInterval = 1800\nJumpscareMinInterval = 30\nJumpscareMaxInterval = 30\n");
            var s = h.Start();
            var w = s.World;
            // The helmet light, both flashlight lights and the first powered light are recorded
            // now, to be compared once the last jumpscare has ended.
            var lights = new List<Light> { w.Player.helmetLight, w.Flashlight.flashlightBulb, w.Flashlight.flashlightBulbGlow, w.Manager.allPoweredLights[0] };
            var before = lights.Select(l => l.enabled).ToList();
            bool dark = false;
            float quietest = 1f;
            // Sixty jumpscares: a kind left out of them all has a chance of 4 x 0.75^60.
            for (int i = 0; i < 21000; i++)
            {
                s.Run(0.1f);
                dark |= !w.Player.helmetLight.enabled;
                // Records whether the helmet light ever went out and the lowest listener volume
                // reached.
                quietest = Mathf.Min(quietest, AudioListener.volume);
            }
            var kinds = s.Log.Where(l => l.StartsWith("Jumpscare #")).ToList();
            Assert.True(kinds.Count >= 55);
            // Sorted and without repeats, the kinds must be exactly the four numbered ones.
            Assert.Equal(new[] { "Jumpscare #0", "Jumpscare #1", "Jumpscare #2", "Jumpscare #3" }, kinds.Distinct().OrderBy(k => k));
            Assert.True(dark);
            // The lowest volume lies between 0.029 and 0.05, never zero.
            Assert.InRange(quietest, 0.029f, 0.05f);
            // Outside no new jumpscare starts; the one under way ends.
            w.Player.isInsideFactory = false;
            s.Run(15f);
            // After 15 s outside, every light is back in its starting state and the listener
            // volume is at 1.
            Assert.Equal(before, lights.Select(l => l.enabled));
            Assert.Equal(1f, AudioListener.volume);
        }

        [Fact]
        public void Job25_ADangerousEnemyBehindYouSwellsAtMostEvery40Seconds()
        {
            using var h = new Harness(Only("Scares/BehindYouCue"));
            var s = h.Start("--no-borrowed", "--enemy", "Bracken:3:-8");
            s.Run(85f);
            var cues = h.Sounds("DA_Presence").ToList();
            Assert.Equal(3, cues.Count);
            // Zip pairs each cue with the one before it. With gaps of at least 40 s, three cues in
            // 85 s put the first within 5 s, since 40 + 40 = 80.
            Assert.All(cues.Skip(1).Zip(cues), p => Assert.True(p.First.Time - p.Second.Time >= 40f));
        }

        [Fact]
        public void Rules_NoTimedScareInTheFirst40SecondsOrWhileThreatened()
        {
            using var h = new Harness(Only());
            var s = h.Start("--no-borrowed");
            s.Run(39f);
            // Nothing comes in the first 39 s. An enemy targeting the player from 20 m then holds
            // off the overdue fake-out for 60 s.
            Assert.Empty(FakeOuts(s));
            var e = s.World.AddEnemy(EnemySpec.Parse("Bracken:3:20:target"));
            s.Run(60f);
            Assert.Empty(FakeOuts(s));
            s.World.Manager.SpawnedEnemies.Remove(e);
            s.Run(5f);
            // Once the enemy is gone, the overdue fake-out comes within 5 s, and only one.
            Assert.Single(FakeOuts(s));
        }
    }
}
