/*
 * Assembles the scene from Unity objects in a fixed order. Build creates the round objects first,
 * then the facility below ground, the ship, the players, and the weather and fog. It then adds the
 * inactive prefabs unless NoBorrowed is set, and finally each requested enemy. Later steps read
 * what earlier ones left: the facility lights go into the Manager from BuildRound, the crewmate is
 * placed from the ship door point that BuildShip sets, and fog and enemies are placed from the
 * Player made by BuildPlayer. Walls are bare box colliders on RoomLayer, which WallMask covers.
 * Tick, called with each frame's time, walks the player when Options.Walk is set.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Example
{
    /// <summary>
    /// The game's part: one round with a facility of box walls, the outside and the landed ship,
    /// the local player, and an inactive prefab of each creature and object the plug-in borrows
    /// sounds from. The game's own sounds are blank (silent) placeholder clips.
    /// </summary>
    public class World
    {
        /// <summary>The facility lies deep below the outside, as in the game.</summary>
        public const float FacilityFloor = -100f;
        /// <summary>
        /// Layer that Wall puts every box on; WallMask includes it, so every facility and ship wall
        /// lies inside the mask given to Round.
        /// </summary>
        public const int RoomLayer = 8;
        /// <summary>
        /// Bits 0, 8 and 11 set: 1 + 256 + 2048 = 2305.
        /// </summary>
        public static readonly int WallMask = (1 << 0) | (1 << RoomLayer) | (1 << 11);
        /// <summary>
        /// The ship stands 40 m along +x at ground height, far above the facility at y -100. The
        /// outside start (0, 0, -60) is about 72 m from it, and the crewmate's far spot (60, 0,
        /// -30) is about 36 m from it.
        /// </summary>
        public static readonly Vector3 ShipCenter = new Vector3(40f, 0f, 0f);

        /// <summary>
        /// Both are made by MakePlayer and both go into Round.allPlayerScripts, but only Player
        /// gets the camera, the items and the local-player role.
        /// </summary>
        public PlayerControllerB Player, Crewmate;
        public Camera Camera;
        public FlashlightItem Flashlight;
        public StartOfRound Round;
        public RoundManager Manager;
        public TimeOfDay Day;
        readonly Options options;
        /// <summary>
        /// Seconds into the current 9 s walk cycle; only Tick changes it.
        /// </summary>
        float walkClock;

        /// <summary>
        /// Private, so Build is the only way to get a World and the build steps always run in its
        /// order.
        /// </summary>
        World(Options options) { this.options = options; }

        /// <summary>
        /// Shorthand so facility heights read as F plus a height above the floor.
        /// </summary>
        static float F => FacilityFloor;

        public static World Build(Options o)
        {
            var w = new World(o);
            // BuildRound must run first: BuildFacility adds its lights to Manager, and Round must
            // exist before the ship and player fill in its fields.
            w.BuildRound();
            w.BuildFacility();
            // BuildShip must precede BuildPlayer, which reads Round.outsideDoorPosition to place
            // the crewmate.
            w.BuildShip();
            w.BuildPlayer();
            // BuildWeather centres the fog volume on Player, so it needs BuildPlayer done.
            w.BuildWeather();
            if (!o.NoBorrowed) w.BuildPrefabs();
            // Each enemy is placed from the player's starting position and facing, before any Tick
            // has moved the player.
            foreach (var e in o.Enemies) w.AddEnemy(e);
            return w;
        }

        /// <summary>Moves the player when the options say it walks: 6 s on, 3 s still, then back the other way.</summary>
        public void Tick(float dt)
        {
            // With walking off, walkClock stays at 0 and the player never moves.
            if (!options.Walk) return;
            walkClock += dt;
            // The wrap keeps the overshoot: 9.02 becomes 0.02. The 180° turn about y then makes
            // the next leg retrace the last one. Only one cycle is removed per call, even if dt is
            // larger than 9.
            if (walkClock >= 9f)
            {
                walkClock -= 9f;
                Player.transform.rotation = Player.transform.rotation * Quaternion.Euler(0f, 180f, 0f);
            }
            // Under 6 s the player moves 1.6 m/s along its own forward, so each leg is 6 × 1.6 =
            // 9.6 m. From 6 to 9 s it stands still.
            if (walkClock < 6f) Player.transform.position += Player.transform.forward * (1.6f * dt);
        }

        /// <summary>
        /// A blank mono clip at 44100 Hz, not streamed; the sample count is seconds × 44100 cut to
        /// an int, so 0.4 s gives 17640 samples.
        /// </summary>
        static AudioClip Silent(string name, float seconds = 1f) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
        /// <summary>
        /// Clips are named by appending the index, so Silents("Step.concrete", 4, 0.4f) gives
        /// Step.concrete0 to Step.concrete3, each a separate clip.
        /// </summary>
        static AudioClip[] Silents(string name, int count, float seconds = 1f)
        {
            var clips = new AudioClip[count];
            for (int i = 0; i < count; i++) clips[i] = Silent(name + i, seconds);
            return clips;
        }

        /// <summary>
        /// The parent is attached without keeping the world position, and only then is the world
        /// position assigned, so the object lands at the given world point whatever the parent's
        /// transform.
        /// </summary>
        static GameObject Make(string name, Vector3 position, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = position;
            return go;
        }

        /// <summary>
        /// Only a box collider centred on the object is added, with no renderer. The layer is set
        /// to RoomLayer so WallMask covers the box.
        /// </summary>
        static void Wall(string name, Vector3 center, Vector3 size)
        {
            var go = Make(name, center);
            go.layer = RoomLayer;
            go.AddComponent<BoxCollider>().size = size;
        }

        void BuildRound()
        {
            var round = new GameObject("Round");
            Round = round.AddComponent<StartOfRound>();
            Manager = round.AddComponent<RoundManager>();
            Day = round.AddComponent<TimeOfDay>();
            var sounds = round.AddComponent<SoundManager>();
            round.AddComponent<GameNetworkManager>();

            // The same mask that covers every Wall box.
            Round.collidersAndRoomMaskAndDefault = WallMask;
            Round.shipHasLanded = true;
            // The option names open doors, so the flag is its inverse.
            Round.hangarDoorsClosed = !options.DoorsOpen;
            // BuildPlayer's surface numbers line up with these entries by position: 0 is concrete
            // for the facility, 1 is metal for the ship, and 2 is grass for outside and for the
            // crewmate.
            Round.footstepSurfaces = new[]
            {
                new FootstepSurface { surfaceTag = "Concrete", clips = Silents("Step.concrete", 4, 0.4f) },
                new FootstepSurface { surfaceTag = "Metal", clips = Silents("Step.metal", 4, 0.4f) },
                new FootstepSurface { surfaceTag = "Grass", clips = Silents("Step.grass", 4, 0.4f) },
            };
            Round.creakOpenDoorMetal = Silents("Door.creak", 2, 2f);
            Round.shutDoorMetal = Silents("Door.shut", 2, 1f);

            Day.normalizedTimeOfDay = options.TimeOfDay;
            // Case is ignored, so "rainy" and "Rainy" both parse. A name that is not in the enum
            // throws ArgumentException here during Build.
            Day.currentLevelWeather = (LevelWeatherType)Enum.Parse(typeof(LevelWeatherType), options.Weather, true);
            sounds.waterSplashSFX = Silents("Splash", 2, 1.5f);
            sounds.waterSplashSFXSmall = Silents("Splash.small", 2, 0.8f);
            sounds.heartbeatClips = Silents("Heartbeat", 2, 1f);

            // Only the flow's name is filled in. The generator and the dungeon type number from
            // the options are handed to Manager.
            var dungeon = new GameObject("Dungeon").AddComponent<DunGen.RuntimeDungeon>();
            dungeon.Generator.DungeonFlow = new DunGen.DungeonFlow { name = options.Flow };
            Manager.dungeonGenerator = dungeon;
            Manager.currentDungeonType = options.DungeonType;
        }

        /// <summary>
        /// A lit corridor along +z (x -1.5..1.5, z 0..40) with closed doors in its right wall at
        /// 10, 18 and 26 m and one across its end; a doorway in its left wall at 20 m into an unlit
        /// room (x -12..-2, z 15..25); a big door in the left wall at 32 m; a vent over 12 m; a
        /// burst steam valve at 14 m.
        /// </summary>
        void BuildFacility()
        {
            // Floor and ceiling span x -15..5 and z -2..42, past the corridor and dark room (x
            // -12.5..2, z -0.5..40.5) on every side. The floor's top is exactly at F and the
            // ceiling's underside at F + 3.5, matching the 3.5 m walls.
            Wall("Floor", new Vector3(-5f, F - 0.25f, 20f), new Vector3(20f, 0.5f, 44f));
            Wall("Ceiling", new Vector3(-5f, F + 3.75f, 20f), new Vector3(20f, 0.5f, 44f));
            Wall("Corridor right wall", new Vector3(1.75f, F + 1.75f, 20f), new Vector3(0.5f, 3.5f, 40f));
            // The left wall is two 19.4 m pieces, z 0..19.4 and 20.6..40, leaving a 1.2 m gap
            // around z 20. That gap is the doorway into the dark room.
            Wall("Corridor left wall", new Vector3(-1.75f, F + 1.75f, 9.7f), new Vector3(0.5f, 3.5f, 19.4f));
            Wall("Corridor left wall", new Vector3(-1.75f, F + 1.75f, 30.3f), new Vector3(0.5f, 3.5f, 19.4f));
            Wall("Corridor start", new Vector3(0f, F + 1.75f, -0.25f), new Vector3(4f, 3.5f, 0.5f));
            Wall("Corridor end", new Vector3(0f, F + 1.75f, 40.25f), new Vector3(4f, 3.5f, 0.5f));
            // The west wall runs z 14.75..25.25, and the south and north walls run x
            // -12.25..-1.75. Their ends meet the corridor's left wall, which closes the room's
            // east side.
            Wall("Dark room west", new Vector3(-12.25f, F + 1.75f, 20f), new Vector3(0.5f, 3.5f, 10.5f));
            Wall("Dark room south", new Vector3(-7f, F + 1.75f, 14.75f), new Vector3(10.5f, 3.5f, 0.5f));
            Wall("Dark room north", new Vector3(-7f, F + 1.75f, 25.25f), new Vector3(10.5f, 3.5f, 0.5f));

            // Seven lights 6 m apart with a 7 m range overlap along the whole 40 m corridor. All
            // go into Manager.allPoweredLights; none is inside the dark room.
            foreach (float z in new[] { 3f, 9f, 15f, 21f, 27f, 33f, 39f })
            {
                var light = Make("Corridor light", new Vector3(0f, F + 3.2f, z)).AddComponent<Light>();
                light.range = 7f;
                Manager.allPoweredLights.Add(light);
            }

            // At x 1.5 the doors sit on the right wall's inner face (x 1.5..2). Doors have no
            // collider, so the walls alone block the way.
            foreach (float z in new[] { 10f, 18f, 26f }) Door(new Vector3(1.5f, F + 1f, z));
            // Just inside the end wall, whose inner face is at z 40.
            Door(new Vector3(0f, F + 1f, 39.9f));

            // Only a marker object with isBigDoor set and no collider; the left wall runs solid
            // behind it at z 32.
            Make("Big door", new Vector3(-1.5f, F + 1.5f, 32f)).AddComponent<TerminalAccessibleObject>().isBigDoor = true;

            // 0.2 m under the ceiling's underside, above the corridor's centre line, with its own
            // AudioSource and a 9 s crawl clip.
            var vent = Make("Vent", new Vector3(0f, F + 3.3f, 12f)).AddComponent<EnemyVent>();
            vent.ventAudio = vent.gameObject.AddComponent<AudioSource>();
            vent.ventCrawlSFX = Silent("Vent.crawl", 9f);

            // Created already burst with fog size 1, 0.3 m from the right wall's inner face.
            var valve = Make("Steam valve", new Vector3(1.2f, F + 1.5f, 14f)).AddComponent<SteamValveHazard>();
            valve.valveHasBurst = true;
            valve.currentFogSize = 1f;
        }

        static void Door(Vector3 at)
        {
            // Each door gets fresh clips of its own, so no two doors share a clip object.
            var go = Make("Door", at);
            var door = go.AddComponent<DoorLock>();
            door.pickingLockSFX = Silent("Door.lockpick", 5f);
            door.unlockSFX = Silent("Door.unlock", 1f);
            var anim = go.AddComponent<AnimatedObjectTrigger>();
            anim.boolTrueAudios = Silents("Door.open", 2, 1.5f);
            anim.boolFalseAudios = Silents("Door.close", 2, 1f);
        }

        /// <summary>The landed ship: a hull of walls round (40, 0, 0), its door on the -z side.</summary>
        void BuildShip()
        {
            var c = ShipCenter;
            // The hull is 8.5 × 12 m and 3 m high from the ground: long walls at z ±6.25 and side
            // walls at x ±4.25 around ShipCenter. The -z wall is solid, and the door object at z
            // -6 has no collider.
            Wall("Ship hull", c + new Vector3(0f, 1.5f, -6.25f), new Vector3(8.5f, 3f, 0.5f));
            Wall("Ship hull", c + new Vector3(0f, 1.5f, 6.25f), new Vector3(8.5f, 3f, 0.5f));
            Wall("Ship hull", c + new Vector3(-4.25f, 1.5f, 0f), new Vector3(0.5f, 3f, 12f));
            Wall("Ship hull", c + new Vector3(4.25f, 1.5f, 0f), new Vector3(0.5f, 3f, 12f));
            // Placed 1 m beyond the hull's -z wall at (40, 0, -7). Round.outsideDoorPosition and
            // the door's outsideDoorPoint share this one transform.
            var outside = Make("Ship door outside", c + new Vector3(0f, 0f, -7f));
            Round.outsideDoorPosition = outside.transform;
            Make("Ship door", c + new Vector3(0f, 1f, -6f)).AddComponent<HangarShipDoor>().outsideDoorPoint = outside.transform;
        }

        void BuildPlayer()
        {
            Vector3 feet;
            float yaw = 0f;
            int surface = 0;
            // Any Where other than "outside" or "ship" puts the player in the facility, where Face
            // picks the spot. "door" stands 2.4 m before the end door at 39.9, facing +z.
            // "bigdoor" and "dark" turn to -90°, facing -x toward the left wall, level with the
            // big door at 32 and the doorway at 20. "steam" stands 0.5 m past the valve's z of 14.
            // Any other Face starts near the corridor's start.
            switch (options.Where)
            {
                case "outside": feet = new Vector3(0f, 0f, -60f); surface = 2; break;
                // Yaw 180 faces -z, toward the hull's door side.
                case "ship": feet = ShipCenter; yaw = 180f; surface = 1; break;
                default:
                    switch (options.Face)
                    {
                        case "door": feet = new Vector3(0f, F, 37.5f); break;
                        case "bigdoor": feet = new Vector3(0.5f, F, 32f); yaw = -90f; break;
                        case "dark": feet = new Vector3(0.5f, F, 20f); yaw = -90f; break;
                        case "steam": feet = new Vector3(0.3f, F, 14.5f); break;
                        default: feet = new Vector3(0f, F, 4f); break;
                    }
                    break;
            }

            Player = MakePlayer("Player", feet, yaw, surface);
            Player.isInsideFactory = options.Where == "facility";
            Player.isInHangarShipRoom = options.Where == "ship";
            // Insanity is a fraction of the maximum: 0.5 gives half of Player.maxInsanityLevel.
            Player.insanityLevel = options.Insanity * Player.maxInsanityLevel;
            // Eye height is 1.7 m above the feet. Parenting to the player makes the camera, the
            // helmet light under it and both items follow Tick's moves and turns.
            var cam = Make("Camera", feet + Vector3.up * 1.7f, Player.transform);
            Camera = cam.AddComponent<Camera>();
            Player.gameplayCamera = Camera;
            Round.audioListener = cam.AddComponent<AudioListener>();
            Player.helmetLight = Make("Helmet light", cam.transform.position, cam.transform).AddComponent<Light>();
            Player.helmetLight.type = LightType.Spot;

            var walkie = Make("Walkie-talkie", feet + new Vector3(0.3f, 1.2f, 0.3f), Player.transform);
            var talkie = walkie.AddComponent<WalkieTalkie>();
            // "off" leaves the walkie-talkie unused and any other value uses it. Only "empty"
            // gives a flat battery.
            talkie.isBeingUsed = options.Walkie != "off";
            talkie.insertedBattery = new Battery { empty = options.Walkie == "empty" };
            talkie.startTransmissionSFX = Silents("Walkie.start", 2, 0.4f);
            talkie.stopTransmissionSFX = Silents("Walkie.stop", 2, 0.4f);

            var flashlight = Make("Flashlight", feet + new Vector3(-0.3f, 1.2f, 0.3f), Player.transform);
            Flashlight = flashlight.AddComponent<FlashlightItem>();
            Flashlight.flashlightBulb = Make("Bulb", flashlight.transform.position, flashlight.transform).AddComponent<Light>();
            Flashlight.flashlightBulbGlow = Make("Glow", flashlight.transform.position, flashlight.transform).AddComponent<Light>();
            // Only the glow light is switched off here; the bulb keeps its default state.
            Flashlight.flashlightBulbGlow.enabled = false;
            // Slots are written by index, so ItemSlots must already hold at least two entries when
            // the component is added.
            Player.ItemSlots[0] = talkie;
            Player.ItemSlots[1] = Flashlight;

            // With CrewAtDoor set, the crewmate stands 2 m further out from the door point, at
            // (40, 0, -9). Otherwise it stands at (60, 0, -30). It always gets surface 2.
            Crewmate = MakePlayer("Crewmate", options.CrewAtDoor ? Round.outsideDoorPosition.position + Vector3.back * 2f : new Vector3(60f, 0f, -30f), 0f, 2);
            Round.allPlayerScripts = new[] { Player, Crewmate };
            // Player becomes the local player; the crewmate never does.
            GameNetworkManager.Instance.localPlayerController = Player;
        }

        static PlayerControllerB MakePlayer(string name, Vector3 feet, float yaw, int surface)
        {
            var go = Make(name, feet);
            // Only yaw is set, so every player stands upright.
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            var p = go.AddComponent<PlayerControllerB>();
            p.isPlayerControlled = true;
            p.currentFootstepSurfaceIndex = surface;
            return p;
        }

        void BuildWeather()
        {
            var sun = Make("Sun", new Vector3(0f, 100f, 0f)).AddComponent<Light>();
            sun.type = LightType.Directional;
            var fog = VolumeManager.instance.stack.GetComponent<Fog>();
            // A negative GlobalFog means no global fog: the component is disabled and meanFreePath
            // falls back to 400. Otherwise GlobalFog is the mean free path itself, so 50 gives
            // enabled fog at 50.
            fog.enabled.value = options.GlobalFog >= 0f;
            fog.meanFreePath.value = options.GlobalFog >= 0f ? options.GlobalFog : 400f;
            // FogVolume follows the same rule that negative means off. The 60 × 20 × 60 volume is
            // centred on the player's start and not parented, so it stays put when Tick moves the
            // player.
            if (options.FogVolume >= 0f)
            {
                var volume = Make("Fog volume", Player.transform.position).AddComponent<LocalVolumetricFog>();
                volume.parameters = new LocalVolumetricFogArtistParameters { meanFreePath = options.FogVolume, size = new Vector3(60f, 20f, 60f) };
            }
            // Placed 2 m above the ship centre. Its hornFar source is loaded with a 4 s blank clip
            // but not started here.
            var horn = Make("Ship alarm cord", ShipCenter + Vector3.up * 2f);
            var hornSource = horn.AddComponent<AudioSource>();
            hornSource.clip = Silent("Ship.hornFar", 4f);
            horn.AddComponent<ShipAlarmCord>().hornFar = hornSource;
        }

        /// <summary>Inactive prefabs of every creature and object whose sounds the plug-in borrows.</summary>
        void BuildPrefabs()
        {
            var root = new GameObject("Prefabs");
            // The root is deactivated before any child is added, so every prefab is created
            // inactive. Engine.Added then never wakes them, and the loop never updates them.
            root.SetActive(false);
            // One mixer group is shared by the creatureSFX source of every enemy prefab.
            var group = new AudioMixerGroup { name = "Creatures" };
            // Adds T to a new child of the root. Only when T is an EnemyAI does it also add a
            // creatureSFX source routed to the shared group; other components get no source.
            T Prefab<T>(string name) where T : Component
            {
                var go = Make(name, Vector3.zero, root.transform);
                var c = go.AddComponent<T>();
                if (c is EnemyAI e)
                {
                    e.creatureSFX = go.AddComponent<AudioSource>();
                    e.creatureSFX.outputAudioMixerGroup = group;
                }
                return c;
            }

            // Each prefab has only its named clip fields filled, each with blank clips named after
            // it, such as Storm.thunder0 and Storm.thunder1.
            var storm = Prefab<StormyWeather>("StormyWeather");
            storm.staticElectricityAudio = Silent("Storm.static", 6f);
            storm.distantThunderSFX = Silents("Storm.thunder", 2, 3f);
            var baboon = Prefab<BaboonBirdAI>("BaboonHawk");
            baboon.cawScreamSFX = Silents("Baboon.scream", 2, 1.5f);
            baboon.cawLaughSFX = Silents("Baboon.laugh", 2, 1.5f);
            Prefab<ForestGiantAI>("ForestGiant").giantCry = Silent("Giant.cry", 3f);
            var girl = Prefab<DressGirlAI>("DressGirl");
            girl.breathingSFX = Silent("Girl.breathing", 6f);
            girl.appearStaringSFX = Silents("Girl.stare", 2, 2f);
            Prefab<SpringManAI>("SpringMan").springNoises = Silents("Spring.noise", 3, 1f);
            var crawler = Prefab<CrawlerAI>("Thumper");
            crawler.longRoarSFX = Silents("Thumper.roar", 2, 3f);
            crawler.shortRoar = Silent("Thumper.shortRoar", 1f);
            crawler.hitWallSFX = Silents("Thumper.hitWall", 3, 1f);
            var bug = Prefab<HoarderBugAI>("HoardingBug");
            bug.chitterSFX = Silents("Bug.chitter", 3, 1f);
            bug.angryScreechSFX = Silent("Bug.screech", 1f);
            var maneater = Prefab<CaveDwellerAI>("Maneater");
            maneater.fakeCrySFX = Silents("Maneater.cry", 2, 3f);
            maneater.scaredBabyVoiceSFX = Silent("Maneater.scared", 2f);
            Prefab<SandSpiderAI>("BunkerSpider").footstepSFX = Silents("Spider.step", 3, 0.2f);
            Prefab<ButlerEnemyAI>("Butler").footsteps = Silents("Butler.step", 3, 0.5f);
            var nutcracker = Prefab<NutcrackerEnemyAI>("Nutcracker");
            nutcracker.torsoFinishTurningClips = Silents("Nutcracker.turn", 2, 1f);
            nutcracker.aimSFX = Silent("Nutcracker.aim", 1f);
            var dog = Prefab<MouthDogAI>("EyelessDog");
            dog.breathingSFX = Silent("Dog.breathing", 5f);
            dog.screamSFX = Silent("Dog.scream", 1.5f);
            var flea = Prefab<CentipedeAI>("SnareFlea");
            flea.shriekClips = Silents("Flea.shriek", 2, 1f);
            flea.fallShriek = Silent("Flea.fallShriek", 1f);
            Prefab<FlowermanAI>("Bracken").crackNeckSFX = Silent("Bracken.crackNeck", 1f);
            var jester = Prefab<JesterAI>("Jester");
            jester.popGoesTheWeaselTheme = Silent("Jester.theme", 20f);
            jester.screamingSFX = Silent("Jester.scream", 2f);
            Prefab<Landmine>("Landmine").minePress = Silent("Landmine.press", 0.5f);
            Prefab<Turret>("Turret").detectPlayerSFX = Silent("Turret.detect", 1f);
            Prefab<BreakerBox>("BreakerBox").switchPowerSFX = Silent("BreakerBox.powerOff", 1.5f);
            Prefab<LevelAmbienceLibrary>("AmbienceLibrary").insanityMusicAudios = Silents("Insanity.music", 2, 10f);
        }

        /// <summary>An active enemy along the player's facing, behind for a negative distance.</summary>
        public EnemyAI AddEnemy(EnemySpec spec)
        {
            // The position is taken from the player's transform at call time: a distance of 5 puts
            // the enemy 5 m ahead, and -3 puts it 3 m behind.
            var go = Make("Enemy " + spec.Name, Player.transform.position + Player.transform.forward * spec.Distance);
            // A plain EnemyAI, with a new EnemyType that carries the spec's name as both name and
            // enemyName.
            var e = go.AddComponent<EnemyAI>();
            e.enemyType = new EnemyType { name = spec.Name, enemyName = spec.Name, PowerLevel = spec.Power, isDaytimeEnemy = spec.Daytime };
            bool inside = Player.isInsideFactory;
            // OtherArea flips the area. With the player inside, a normal enemy gets isOutside
            // false and an OtherArea one gets true; with the player outside the values are
            // reversed.
            e.isOutside = spec.OtherArea ? inside : !inside;
            // Chase sets both the target and the movement toward it. Target alone sets only the
            // target, and neither leaves targetPlayer null.
            e.targetPlayer = spec.Chase || spec.Target ? Player : null;
            e.movingTowardsTargetPlayer = spec.Chase;
            // Added to the manager's spawned list; AddEnemy is public, so a caller can also add
            // enemies after Build.
            Manager.SpawnedEnemies.Add(e);
            return e;
        }
    }
}
