/*
 * Collects audio clips from the game's loaded objects into static fields so other code can play
 * them. Build clears the lists and scans every loaded instance of a set of game types. Each clip
 * it finds goes through Add, which skips nulls and duplicates. Single-clip fields take the first
 * non-null clip seen and are never reset, so a later Build only fills those still empty. Built
 * becomes true once Build returns, whether or not it threw, and a one-line summary of what was
 * found is logged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DreadAmbience
{
    /// Sounds the game ships with, borrowed so every creature can play its OWN call
    /// instead of a generic one. The lists below hold shared references to the
    /// game's clips; nothing is copied.
    public static class GameSounds
    {
        /// The thumpers' wall hits.
        public static readonly List<AudioClip> WallSlams = new List<AudioClip>();
        /// <summary>
        /// Each single-clip field stays null if no loaded object supplies one, which the summary
        /// log reports as "no".
        /// </summary>
        public static AudioClip GirlBreath;                                   // DressGirlAI.breathingSFX
        public static readonly List<AudioClip> GirlStare = new List<AudioClip>(); // DressGirlAI.appearStaringSFX
        public static readonly List<AudioClip> Springs = new List<AudioClip>();   // SpringManAI.springNoises
        public static readonly List<AudioClip> ThumperRoars = new List<AudioClip>(); // CrawlerAI.longRoarSFX
        public static readonly List<AudioClip> BugChitter = new List<AudioClip>();    // HoarderBugAI.chitterSFX
        public static readonly List<AudioClip> BabyCry = new List<AudioClip>();       // CaveDwellerAI fake cry / scared voice
        public static readonly List<AudioClip> SpiderSteps = new List<AudioClip>();   // SandSpiderAI.footstepSFX
        public static readonly List<AudioClip> ButlerSteps = new List<AudioClip>();   // ButlerEnemyAI.footsteps
        public static readonly List<AudioClip> NutcrackerTurn = new List<AudioClip>(); // NutcrackerEnemyAI torsoFinishTurningClips + aimSFX
        public static readonly List<AudioClip> FleaShriek = new List<AudioClip>();    // CentipedeAI.shriekClips
        /// <summary>
        /// Pools clips from crawler, hoarder bug, mouth dog, centipede and jester, so its order
        /// follows the scan order in Build rather than any one creature.
        /// </summary>
        public static readonly List<AudioClip> JumpHits = new List<AudioClip>();      // screams and roars of several creatures
        public static readonly List<AudioClip> Heartbeats = new List<AudioClip>();    // SoundManager.heartbeatClips
        public static readonly List<AudioClip> InsanityMusic = new List<AudioClip>(); // LevelAmbienceLibrary.insanityMusicAudios
        public static AudioClip MinePress;                                    // Landmine.minePress
        public static AudioClip TurretDetect;                                 // Turret.detectPlayerSFX
        public static AudioClip PowerOff;                                     // BreakerBox.switchPowerSFX
        public static AudioClip NeckCrack;                                    // FlowermanAI.crackNeckSFX
        public static AudioClip JesterTheme;                                  // JesterAI.popGoesTheWeaselTheme
        public static AudioClip DogBreath;                                    // MouthDogAI.breathingSFX
        public static AudioClip VentCrawl;                                    // EnemyVent.ventCrawlSFX
        public static AudioClip LockPick;                                     // DoorLock.pickingLockSFX
        public static AudioClip Unlock;                                       // DoorLock.unlockSFX
        public static AudioClip StormStatic;                                  // StormyWeather.staticElectricityAudio
        public static readonly List<AudioClip> Thunder = new List<AudioClip>();      // StormyWeather.distantThunderSFX
        public static AudioClip HornFar;                                      // ShipAlarmCord.hornFar
        public static readonly List<AudioClip> Splash = new List<AudioClip>();       // SoundManager.waterSplashSFX
        public static readonly List<AudioClip> SplashSmall = new List<AudioClip>();  // SoundManager.waterSplashSFXSmall
        public static readonly List<AudioClip> BaboonScreams = new List<AudioClip>(); // BaboonBirdAI.cawScreamSFX
        public static readonly List<AudioClip> BaboonLaughs = new List<AudioClip>();  // BaboonBirdAI.cawLaughSFX
        public static AudioClip GiantCry;                                     // ForestGiantAI.giantCry
        /// <summary>
        /// Records that Build ran to its end or to its catch, not that any clip was found.
        /// </summary>
        public static bool Built;

        /// <summary>
        /// The order of the scans decides which instance wins for single-clip fields and the order
        /// of entries in the pooled lists.
        /// </summary>
        public static void Build()
        {
            // Rebuildable — the lists are cleared first, so calling this again picks
            // up whatever the game has loaded since.
            try
            {
                // Only the lists are cleared; the single AudioClip fields keep any earlier value,
                // and because they are filled with ?? they only take a clip while still null.
                GirlStare.Clear(); Springs.Clear(); ThumperRoars.Clear(); BugChitter.Clear();
                BabyCry.Clear(); SpiderSteps.Clear(); ButlerSteps.Clear(); NutcrackerTurn.Clear();
                FleaShriek.Clear(); JumpHits.Clear(); Heartbeats.Clear(); InsanityMusic.Clear();
                WallSlams.Clear(); Thunder.Clear(); Splash.Clear(); SplashSmall.Clear();
                BaboonScreams.Clear(); BaboonLaughs.Clear();

                // Weather and outdoor sounds.
                try
                {
                    // Has its own catch, so an exception in the weather and outdoor scans is
                    // logged at debug level and the creature scans below still run.
                    foreach (var sw in All<StormyWeather>())
                    {
                        // With two StormyWeather objects, the first one returned supplies
                        // StormStatic and the second is ignored for it, while Thunder gets both
                        // sets of clips minus duplicates.
                        StormStatic = StormStatic ?? sw.staticElectricityAudio;
                        Add(Thunder, sw.distantThunderSFX);
                    }

                    // The ship horn.
                    foreach (var h in All<ShipAlarmCord>())
                        if (HornFar == null && h.hornFar != null) HornFar = h.hornFar.clip;

                    foreach (var b in All<BaboonBirdAI>())
                    { Add(BaboonScreams, b.cawScreamSFX); Add(BaboonLaughs, b.cawLaughSFX); }

                    foreach (var g in All<ForestGiantAI>()) GiantCry = GiantCry ?? g.giantCry;
                    // If SoundManager has no instance yet, both splash lists stay empty until a
                    // later Build.
                    if (SoundManager.Instance != null)
                    {
                        Add(Splash, SoundManager.Instance.waterSplashSFX);
                        Add(SplashSmall, SoundManager.Instance.waterSplashSFXSmall);
                    }
                }
                catch (Exception e) { Plugin.Log.LogDebug("Weather sounds: " + e.Message); }

                // Outside the inner try: an exception from here on jumps to the outer catch,
                // skipping every later scan and the summary log.
                foreach (var v in All<EnemyVent>()) VentCrawl = VentCrawl ?? v.ventCrawlSFX;
                foreach (var d in All<DoorLock>())
                { LockPick = LockPick ?? d.pickingLockSFX; Unlock = Unlock ?? d.unlockSFX; }
                foreach (var g in All<DressGirlAI>())
                {
                    GirlBreath = GirlBreath ?? g.breathingSFX;
                    Add(GirlStare, g.appearStaringSFX);
                }
                foreach (var s in All<SpringManAI>()) Add(Springs, s.springNoises);
                foreach (var t in All<CrawlerAI>())
                {
                    Add(ThumperRoars, t.longRoarSFX);
                    // The short roar goes to JumpHits rather than ThumperRoars, so one creature
                    // feeds three lists.
                    Add(JumpHits, t.shortRoar);
                    Add(WallSlams, t.hitWallSFX);
                }
                foreach (var k in All<HoarderBugAI>())
                {
                    Add(BugChitter, k.chitterSFX);
                    Add(JumpHits, k.angryScreechSFX);
                }
                foreach (var c in All<CaveDwellerAI>())
                {
                    // Both cries share one list; if both fields hold the same clip it is stored
                    // once.
                    Add(BabyCry, c.fakeCrySFX);
                    Add(BabyCry, c.scaredBabyVoiceSFX);
                }
                foreach (var s in All<SandSpiderAI>()) Add(SpiderSteps, s.footstepSFX);
                foreach (var b in All<ButlerEnemyAI>()) Add(ButlerSteps, b.footsteps);
                foreach (var n in All<NutcrackerEnemyAI>())
                {
                    Add(NutcrackerTurn, n.torsoFinishTurningClips);
                    Add(NutcrackerTurn, n.aimSFX);
                }
                foreach (var m in All<MouthDogAI>())
                {
                    DogBreath = DogBreath ?? m.breathingSFX;
                    Add(JumpHits, m.screamSFX);
                }
                foreach (var c in All<CentipedeAI>())
                {
                    Add(FleaShriek, c.shriekClips);
                    Add(JumpHits, c.fallShriek);
                }
                foreach (var f in All<FlowermanAI>()) NeckCrack = NeckCrack ?? f.crackNeckSFX;
                foreach (var j in All<JesterAI>())
                {
                    JesterTheme = JesterTheme ?? j.popGoesTheWeaselTheme;
                    Add(JumpHits, j.screamingSFX);
                }
                foreach (var l in All<Landmine>()) MinePress = MinePress ?? l.minePress;
                foreach (var t in All<Turret>()) TurretDetect = TurretDetect ?? t.detectPlayerSFX;
                foreach (var b in All<BreakerBox>()) PowerOff = PowerOff ?? b.switchPowerSFX;
                foreach (var l in All<LevelAmbienceLibrary>()) Add(InsanityMusic, l.insanityMusicAudios);
                if (SoundManager.Instance != null)
                    Add(Heartbeats, SoundManager.Instance.heartbeatClips);

                // Reached only when every scan above completed.
                Built = true;
                // Single clips print as yes/no through YN and lists print their counts.
                Plugin.Log.LogInfo(string.Format("Borrowed game sounds: girl breath {0}, stare {1}, springs {2}, thumper {3}, ",
                    YN(GirlBreath), GirlStare.Count, Springs.Count, ThumperRoars.Count)
                    + string.Format("bug {0}, maneater cries {1}, spider steps {2}, butler steps {3}, ",
                    BugChitter.Count, BabyCry.Count, SpiderSteps.Count, ButlerSteps.Count)
                    + string.Format("nutcracker {0}, flea {1}, jester {2}, mine {3}, turret {4}, ",
                    NutcrackerTurn.Count, FleaShriek.Count, YN(JesterTheme), YN(MinePress), YN(TurretDetect))
                    + string.Format("power-off {0}, neck crack {1}, dog {2}, screams {3}, heartbeat {4}, insanity music {5}, ",
                    YN(PowerOff), YN(NeckCrack), YN(DogBreath), JumpHits.Count, Heartbeats.Count, InsanityMusic.Count)
                    + string.Format("vent crawl {0}, lockpick {1}, wall slams {2}, storm static {3}, thunder {4}, ",
                    YN(VentCrawl), YN(LockPick), WallSlams.Count, YN(StormStatic), Thunder.Count)
                    + string.Format("ship horn {0}, splashes {1}/{2}, baboon hawk {3}/{4}, giant cry {5}",
                    YN(HornFar), Splash.Count, SplashSmall.Count, BaboonScreams.Count, BaboonLaughs.Count, YN(GiantCry)));
            }
            catch (Exception e)
            {
                // Set here too, so Built is true after any call; the lists keep whatever was added
                // before the exception.
                Built = true;
                Plugin.Log.LogWarning("Couldn't borrow game sounds, using built-in ones: " + e.Message);
            }
        }

        static string YN(AudioClip c) { return c != null ? "yes" : "no"; }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll returns loaded objects including inactive ones and
        /// assets, not only active scene objects, so a creature that has not spawned can still
        /// supply clips if its objects are loaded.
        /// </summary>
        static T[] All<T>() where T : UnityEngine.Object { return Resources.FindObjectsOfTypeAll<T>(); }

        static void Add(List<AudioClip> list, AudioClip c)
        {
            // The same clip object seen on many instances is stored once: three DressGirlAI
            // objects sharing one stare clip leave GirlStare.Count at 1.
            if (c != null && !list.Contains(c)) list.Add(c);
        }

        static void Add(List<AudioClip> list, AudioClip[] cs)
        {
            // A null array adds nothing; null entries inside it are dropped by the single-clip
            // Add.
            if (cs == null) return;
            foreach (var c in cs) Add(list, c);
        }
    }
}
