// Stand-in for the game's own types (global namespace, GameNetcodeStuff, DunGen), which can't be
// had here: data holders with the fields src/ reads, set by the host. The singletons set Instance
// in Awake. No behaviour beyond holding what the host sets.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom;
        public bool isClimbingLadder, isFallingFromJump, isSprinting, isCrouching;
        public Camera gameplayCamera;
        public Light helmetLight;
        public int currentFootstepSurfaceIndex;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public float insanityLevel, maxInsanityLevel = 50f;
    }
}

namespace DunGen
{
    public class DungeonFlow : Object { }
    public class DungeonGenerator { public DungeonFlow DungeonFlow; }
    public class RuntimeDungeon : MonoBehaviour { public DungeonGenerator Generator = new DungeonGenerator(); }
}

public enum LevelWeatherType { None = -1, DustClouds = 0, Rainy = 1, Stormy = 2, Foggy = 3, Flooded = 4, Eclipsed = 5 }

public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    void Awake() { Instance = this; }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public AudioListener audioListener;
    public int collidersAndRoomMaskAndDefault;
    public bool inShipPhase, shipHasLanded, hangarDoorsClosed;
    public FootstepSurface[] footstepSurfaces;
    public AudioClip[] creakOpenDoorMetal, shutDoorMetal;
    public Transform outsideDoorPosition;
    public PlayerControllerB[] allPlayerScripts;
    void Awake() { Instance = this; }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public DunGen.RuntimeDungeon dungeonGenerator;
    public int currentDungeonType = -1;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<Light> allPoweredLights = new List<Light>();
    void Awake() { Instance = this; }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public float normalizedTimeOfDay;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    void Awake() { Instance = this; }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioClip[] waterSplashSFX, waterSplashSFXSmall, heartbeatClips;
    void Awake() { Instance = this; }
}

public class EnemyType : Object
{
    public string enemyName;
    public bool isDaytimeEnemy;
    public float PowerLevel;
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
    public AudioSource creatureSFX;
    public bool isEnemyDead, isOutside, movingTowardsTargetPlayer;
    public PlayerControllerB targetPlayer;
}

public class DressGirlAI : EnemyAI { public AudioClip breathingSFX; public AudioClip[] appearStaringSFX; }
public class SpringManAI : EnemyAI { public AudioClip[] springNoises; }
public class CrawlerAI : EnemyAI { public AudioClip[] longRoarSFX, hitWallSFX; public AudioClip shortRoar; }
public class HoarderBugAI : EnemyAI { public AudioClip[] chitterSFX; public AudioClip angryScreechSFX; }
public class CaveDwellerAI : EnemyAI { public AudioClip[] fakeCrySFX; public AudioClip scaredBabyVoiceSFX; }
public class SandSpiderAI : EnemyAI { public AudioClip[] footstepSFX; }
public class ButlerEnemyAI : EnemyAI { public AudioClip[] footsteps; }
public class NutcrackerEnemyAI : EnemyAI { public AudioClip[] torsoFinishTurningClips; public AudioClip aimSFX; }
public class MouthDogAI : EnemyAI { public AudioClip breathingSFX, screamSFX; }
public class CentipedeAI : EnemyAI { public AudioClip[] shriekClips; public AudioClip fallShriek; }
public class FlowermanAI : EnemyAI { public AudioClip crackNeckSFX; }
public class JesterAI : EnemyAI { public AudioClip popGoesTheWeaselTheme, screamingSFX; }
public class BaboonBirdAI : EnemyAI { public AudioClip[] cawScreamSFX, cawLaughSFX; }
public class ForestGiantAI : EnemyAI { public AudioClip giantCry; }

public class Landmine : MonoBehaviour { public AudioClip minePress; }
public class Turret : MonoBehaviour { public AudioClip detectPlayerSFX; }
public class BreakerBox : MonoBehaviour { public AudioClip switchPowerSFX; }
public class LevelAmbienceLibrary : MonoBehaviour { public AudioClip[] insanityMusicAudios; }
public class StormyWeather : MonoBehaviour { public AudioClip staticElectricityAudio; public AudioClip[] distantThunderSFX; }
public class ShipAlarmCord : MonoBehaviour { public AudioSource hornFar; }
public class EnemyVent : MonoBehaviour { public bool occupied; public AudioSource ventAudio; public AudioClip ventCrawlSFX; }
public class DoorLock : MonoBehaviour { public bool isDoorOpened; public AudioClip pickingLockSFX, unlockSFX; }
public class AnimatedObjectTrigger : MonoBehaviour { public AudioClip[] boolTrueAudios, boolFalseAudios; }
public class TerminalAccessibleObject : MonoBehaviour { public bool isBigDoor, isDoorOpen; }
public class SteamValveHazard : MonoBehaviour { public bool valveHasBurst, valveHasBeenRepaired; public float currentFogSize; }
public class HangarShipDoor : MonoBehaviour { public Transform outsideDoorPoint; }

public class Battery { public bool empty; }
public class GrabbableObject : MonoBehaviour { public bool isBeingUsed; public Battery insertedBattery; }
public class WalkieTalkie : GrabbableObject { public AudioClip[] startTransmissionSFX, stopTransmissionSFX; }
public class FlashlightItem : GrabbableObject { public Light flashlightBulb, flashlightBulbGlow; }
