/*
 * Start launches sound synthesis on a background task, and Update polls it until it completes,
 * then runs FinishSetup once on the main thread to build the sources. Only after that does the
 * per-frame work begin. Scan runs every 0.2 s and writes the raw threat, hunted, inside and active
 * state. Update eases that into a smoothed threat and uses it to drive the drone and tension
 * volumes, heartbeats, stings and quiet-time events. The spatial path replaces the plain 2D drone
 * and tension sources only when custom "dronea" and "tensiona" sounds exist.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GameNetcodeStuff;
using UnityEngine;

namespace DreadAmbience;

/// <summary>
/// Scans the enemies around the local player for a threat level and moves the
/// music with it: a background drone, a tension layer that swells with danger,
/// a heartbeat when things get close, a sting when something starts hunting you,
/// and scattered distant events while the facility is quiet.
/// </summary>
public class DreadDirector : MonoBehaviour
{
    /// <summary>
    /// Made in FinishSetup. Drone and tension only play on the 2D fallback path. Heart and sting
    /// have no clip and are used through PlayOneShot only when there is no camera.
    /// </summary>
    private AudioSource drone;      // the plain 2D fallback beds
    private AudioSource tension;
    private AudioSource heart;
    private AudioSource sting;
    /// <summary>
    /// bed, bedKeys and bedWeight are parallel arrays: index n describes the same emitter in all
    /// three.
    /// </summary>
    private BinauralSource[] bed;   // the 3D background beds
    private string[] bedKeys;
    private float[] bedWeight;
    private BinauralSource tensA;
    private BinauralSource tensB;   // a second tension layer
    private bool spatialLayers;
    private float bedAngle;
    private bool built;
    /// <summary>
    /// targetThreat is Scan's raw result in 0..1; threat follows it over time in Update.
    /// </summary>
    private float threat;
    private float targetThreat;
    /// <summary>
    /// Kept together so Update can detect the frame hunted turns on, not every frame it stays on.
    /// </summary>
    private bool hunted;
    private bool wasHunted;
    private float nextScan;
    private float nextBeat;
    private float nextEvent;
    private float nextDebug;
    /// <summary>
    /// A snapshot of targetThreat taken about once per second, used to spot sudden rises.
    /// </summary>
    private float threatOneSecondAgo;
    private float threatHistoryTimer;
    private bool insideFactory;
    private bool active;
    private HashSet<string> ignored;

    /// <summary>
    /// Non-null only while setup is pending; FinishSetup clears it so setup happens once.
    /// </summary>
    private Task<SoundBank.Raw> synth;
    private float synthStarted;
    private string lastSource;
    private float lastSourceLog;

    /// <summary>
    /// Starts as forward so ThreatDir returns a usable unit vector before any threat was ever seen.
    /// </summary>
    private Vector3 lastThreatDir = Vector3.forward;
    /// <summary>
    /// Far in the past so the very first sting is never held back by the cooldown.
    /// </summary>
    private float lastSting = -999f;
    private readonly System.Random rng = new();

    /// <summary>
    /// Only meaningful while HasThreatPos is true; otherwise it keeps the last position set.
    /// </summary>
    internal Vector3 ThreatPos { get; private set; }
    internal bool HasThreatPos { get; private set; }
    internal bool Ready => built;
    internal bool Active => active;
    internal float Threat => threat;
    internal PlayerControllerB Player { get; private set; }
    internal bool ThreatBehindYou { get; private set; }

    private void Start()
    {
        synthStarted = Time.realtimeSinceStartup;
        // Nothing awaits this; Update checks IsCompleted each frame and picks up the result.
        synth = Task.Run(() => SoundBank.GenerateAll());
    }

    /// <summary>
    /// Synthesis and WAV decoding both run on a background thread. Only the part
    /// that makes AudioClips waits for the main thread.
    /// </summary>
    private void FinishSetup()
    {
        // Cleared before anything can fail, so a faulted task or an exception below never makes
        // Update retry setup.
        var finished = synth;
        synth = null;

        // Returning here leaves built false, so Update stops early every frame and the mod makes
        // no sound.
        if (finished.IsFaulted || finished.IsCanceled)
        {
            Plugin.Log.LogError("Sound synthesis failed, the mod will stay silent: " + finished.Exception);
            return;
        }

        try
        {
            SoundBank.CreateClips(finished.Result);
            drone = MakeSource("Drone", SoundBank.Drone, true);
            tension = MakeSource("Tension", SoundBank.Tension, true);
            heart = MakeSource("Heart", null, false);
            sting = MakeSource("Sting", null, false);

            // The 3D path needs both keys; droneb, dronec and tensionb are optional extras.
            if (CustomSounds.Has("dronea") && CustomSounds.Has("tensiona"))
            {
                // Two copies of each background loop circle the player, and the
                // tension loops sit in the direction of the threat.
                var bedList = new List<BinauralSource>();
                var weights = new List<float>();
                var keys = new List<string>();
                foreach (string key in new[] { "dronea", "droneb", "dronec" })
                {
                    var clip = CustomSounds.Pick(key);
                    // A missing optional key just contributes no emitters.
                    if (clip == null) continue;
                    for (int copy = 0; copy < 2; copy++)
                    {
                        var emitter = Spatial.Loop(clip, key + copy, transform, 14f, 90f);
                        // Only emitters that were actually made are recorded, which keeps the
                        // three parallel arrays the same length.
                        if (emitter != null)
                        {
                            bedList.Add(emitter);
                            keys.Add(key);
                            // With all three keys present this gives six emitters weighted 0.8,
                            // 0.8, 0.7, 0.7, 0.55, 0.55.
                            weights.Add(key == "dronea" ? 0.8f : key == "droneb" ? 0.7f : 0.55f);
                        }
                    }
                }
                bed = bedList.ToArray();
                bedWeight = weights.ToArray();
                bedKeys = keys.ToArray();
                // the keys are kept so the bed can switch clips when the interior changes
                Interior.Changed += RefreshBed;
                tensA = Spatial.Loop(CustomSounds.Pick("tensiona"), "tensionA", transform, 3f, 40f);
                // Without a tensionb sound, the second layer reuses a tensiona clip.
                tensB = Spatial.Loop(CustomSounds.Pick("tensionb") ?? CustomSounds.Pick("tensiona"), "tensionB", transform, 3f, 40f);
                // If this ends up false, the 2D sources below play instead, even though some 3D
                // emitters may already exist.
                spatialLayers = bed.Length > 0 && tensA != null;
                Plugin.Log.LogInfo($"Spatial layers: {bed.Length} bed emitters, tension {(tensA != null ? "yes" : "no")}");
            }

            if (!spatialLayers)
            {
                drone.Play();
                tension.Play();
            }
            // Must be filled before built is set, since Scan reads it on every enemy.
            ignored = Plugin.ParseIgnored();
            ScheduleEvent();
            gameObject.AddComponent<ScareDirector>().Dread = this;
            // Set last, so an exception anywhere above leaves the mod silent instead of
            // half-built.
            built = true;
            Plugin.Log.LogInfo($"Sounds ready after {Time.realtimeSinceStartup - synthStarted:0.0} s.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Failed to set up audio, the mod will stay silent: " + e);
        }
    }

    private AudioSource MakeSource(string name, AudioClip clip, bool loop)
    {
        var go = new GameObject("DA_" + name);
        go.transform.SetParent(transform, false);
        var s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.loop = loop;
        s.playOnAwake = false;
        s.spatialBlend = 0f;
        s.volume = 0f;
        s.priority = 40;
        s.ignoreListenerPause = false;
        return s;
    }

    private void Update()
    {
        if (synth != null && synth.IsCompleted) FinishSetup();
        if (!built) return;

        float dt = Time.deltaTime;

        // Scanning is throttled to five times a second; the smoothing below fills the frames in
        // between.
        if (Time.time >= nextScan)
        {
            nextScan = Time.time + 0.2f;
            try
            {
                Scan();
            }
            catch (Exception e)
            {
                // A failed scan zeroes the state so everything fades out, and waits 2 s before
                // trying again.
                targetThreat = 0f;
                hunted = false;
                active = false;
                nextScan = Time.time + 2f;
                Plugin.Log.LogDebug("Scan failed: " + e.Message);
            }
        }

        // Rise quickly, fall off slowly.
        float rate = targetThreat > threat ? 1.6f : 0.22f;
        // Example: rising from 0 to 1 takes about 0.63 s at 1.6 per second; falling back takes
        // about 4.5 s at 0.22.
        threat = Mathf.MoveTowards(threat, targetThreat, rate * dt);

        // While inactive this is zero, so every layer fades to silence at its own rate.
        float master = Plugin.MasterVolume.Value * (active ? 1f : 0f);
        // Inside the facility the drone never drops below the configured base level. Example:
        // threat 0.5 gives Smooth(0.2, 0.8) = 0.5.
        float droneLevel = Mathf.Max(insideFactory ? Plugin.FacilityBaseDread.Value : 0f, Smooth(0.2f, 0.8f, threat));
        float droneTarget = Plugin.DroneEnabled.Value ? droneLevel * Plugin.DroneVolume.Value * master : 0f;
        // Tension is silent up to threat 0.5 and full from 0.95; threat 0.725 gives 0.5.
        float tenseLevel = Smooth(0.5f, 0.95f, threat);
        float tenseTarget = Plugin.TensionEnabled.Value ? tenseLevel * Plugin.TensionVolume.Value * master : 0f;

        if (spatialLayers)
        {
            UpdateSpatialLayers(dt, droneTarget, tenseTarget);
        }
        else
        {
            SetVol(drone, droneTarget, dt, 0.5f);
            drone.pitch = 1f - 0.1f * threat;
            SetVol(tension, tenseTarget, dt, 0.6f);
            tension.pitch = 1f - 0.04f * threat;
        }

        if (Plugin.HeartbeatEnabled.Value && active && threat > 0.45f && Time.time >= nextBeat)
        {
            // Example: threat 0.725 gives hr 0.5, pitch 1.0, volume 0.55 times the settings, and
            // 0.705 s until the next beat.
            float hr = Mathf.InverseLerp(0.45f, 1f, threat);
            heart.pitch = Mathf.Lerp(0.96f, 1.04f, hr);
            float hv = Mathf.Lerp(0.25f, 0.85f, hr) * Plugin.HeartbeatVolume.Value * Plugin.MasterVolume.Value;
            var clip = CustomSounds.Pick("heartbeat") ?? SoundBank.Heartbeat;
            var cam = Player != null && Player.gameplayCamera != null ? Player.gameplayCamera.transform : null;
            // Without a gameplay camera the beat falls back to the flat 2D source.
            if (cam != null)
            {
                // A little low and in front of the head, so it sits in the chest,
                // and parented to the camera so it does not drift as it turns.
                var emitter = Spatial.Play(clip, cam.position - cam.up * 0.35f + cam.forward * 0.05f, hv, 0.8f, 6f);
                if (emitter != null)
                {
                    emitter.transform.SetParent(cam, true);
                    // Copies the pitch just set on the 2D source so both paths sound the same.
                    emitter.GetComponent<AudioSource>().pitch = heart.pitch;
                }
            }
            else
                heart.PlayOneShot(clip, hv);
            nextBeat = Time.time + Mathf.Lerp(0.95f, 0.46f, hr);
        }

        // The snapshot refreshes once per second, so the rise check compares against a value
        // between 0 and 1 s old.
        threatHistoryTimer += dt;
        if (threatHistoryTimer >= 1f)
        {
            threatOneSecondAgo = targetThreat;
            threatHistoryTimer = 0f;
        }

        // The sting lands when something starts hunting you, or on a quick rise.
        bool rising = targetThreat - threatOneSecondAgo > 0.5f && targetThreat > 0.7f;
        // && binds tighter than ||, so this means a fresh hunt start, or a rise, with the cooldown
        // passed.
        if (Plugin.StingEnabled.Value && active && (hunted && !wasHunted || rising) && Time.time - lastSting > Plugin.StingCooldown.Value)
        {
            lastSting = Time.time;
            var clip = CustomSounds.Pick("sting") ?? SoundBank.Stings[rng.Next(SoundBank.Stings.Length)];
            // A random pitch between 0.92 and 1.08 on every sting.
            float pitch = 0.92f + (float)rng.NextDouble() * 0.16f;
            float stingVol = Plugin.StingVolume.Value * Plugin.MasterVolume.Value;
            var cam = Player != null && Player.gameplayCamera != null ? Player.gameplayCamera.transform : null;
            if (cam != null)
            {
                // Placed 3.5 m from the camera in the threat's direction, or the last known one.
                var emitter = Spatial.Play(clip, cam.position + ThreatDir(cam) * 3.5f, stingVol, 4f, 40f);
                if (emitter != null)
                    emitter.GetComponent<AudioSource>().pitch = pitch;
            }
            else
            {
                sting.pitch = pitch;
                sting.PlayOneShot(clip, stingVol);
            }
            // Resetting the snapshot stops the same rise from firing again once the cooldown ends.
            threatOneSecondAgo = targetThreat;
        }
        // Has to come after the sting check, or the start of a hunt would never be seen.
        wasHunted = hunted;

        // Events are for the quiet stretches inside the facility, away from every threat.
        if (Plugin.EventsEnabled.Value && active && insideFactory && threat < 0.2f && Time.time >= nextEvent)
        {
            PlayEvent();
            ScheduleEvent();
        }
        else if (!insideFactory || threat >= 0.2f)
        {
            // While outside or tense, the next event is pushed at least 8 s ahead, so calm
            // returning never triggers one at once.
            nextEvent = Mathf.Max(nextEvent, Time.time + 8f);
        }

        // What the threat is doing, for the log. One line, every three seconds.
        if (Plugin.DebugLogging.Value && Time.time >= nextDebug)
        {
            nextDebug = Time.time + 3f;
            Plugin.Log.LogInfo($"threat={threat:0.00} target={targetThreat:0.00} hunted={hunted} inside={insideFactory} active={active}");
        }
    }

    /// <summary>
    /// Rates every living enemy in the player's area by distance, power, line of
    /// sight and whether it is chasing the player, and keeps the strongest.
    /// </summary>
    private void Scan()
    {
        // Reset first so any early return below leaves the director inactive with zero threat.
        active = false;
        insideFactory = false;
        hunted = false;
        targetThreat = 0f;
        bool behind = false;
        Player = null;

        var net = GameNetworkManager.Instance;
        var round = StartOfRound.Instance;
        var manager = RoundManager.Instance;
        if (net == null || round == null || manager == null) return;

        var me = net.localPlayerController;
        if (me == null || !me.isPlayerControlled || me.isPlayerDead) return;
        if (round.inShipPhase) return;

        active = true;
        Player = me;
        Spatial.Dread.InsideFactory = me.isInsideFactory;
        Spatial.Dread.OcclusionMask = round.collidersAndRoomMaskAndDefault;
        insideFactory = me.isInsideFactory;

        // Falls back to the player body when there is no gameplay camera.
        var eye = me.gameplayCamera != null ? me.gameplayCamera.transform : me.transform;
        var eyePos = eye.position;
        float range = Plugin.DetectionRange.Value;
        int mask = round.collidersAndRoomMaskAndDefault;
        float best = 0f;

        var enemies = manager.SpawnedEnemies;
        if (enemies == null) return;

        float minPower = Plugin.MinPowerLevel.Value;
        string bestName = null;
        float bestDist = 0f;
        bool bestChasing = false;
        var bestPos = Vector3.zero;

        for (int k = 0; k < enemies.Count; k++)
        {
            var enemy = enemies[k];
            if (enemy == null || enemy.isEnemyDead || enemy.enemyType == null) continue;
            var type = enemy.enemyType;
            if (ignored.Contains(type.enemyName)) continue;
            if (Plugin.IgnoreDaytimeCreatures.Value && type.isDaytimeEnemy) continue;
            // only enemies in the same area as the player
            if (enemy.isOutside == me.isInsideFactory) continue;

            // One unit up roughly targets the body, not the feet.
            var pos = enemy.transform.position + Vector3.up;
            float dist = Vector3.Distance(eyePos, pos);
            if (dist > range) continue;

            bool targetsMe = enemy.targetPlayer == me;
            bool chasing = targetsMe && enemy.movingTowardsTargetPlayer;
            float power = type.PowerLevel;
            // Weak enemies still count while they chase the player.
            if (power < minPower && !chasing) continue;

            // The falloff is squared: at range 30 and distance 15, near is 0.25.
            float near = 1f - dist / range;
            near *= near;
            // Linecast is true when something blocks the line, so seen means a clear view.
            bool seen = !Physics.Linecast(eyePos, pos, mask, QueryTriggerInteraction.Ignore);
            // Unseen enemies beyond 35% of range are dropped unless they chase.
            if (!seen && dist > range * 0.35f && !chasing) continue;

            bool inView = seen && Vector3.Angle(eye.forward, pos - eyePos) < 70f;
            // Power 0.4 or less gives weight 0 and 3.0 or more gives 1. Example: power 1.7, near
            // 0.25, seen gives score 0.25 × 0.625 = 0.156, plus 0.0125 when in view.
            float weight = Mathf.Clamp01((power - 0.4f) / 2.6f);
            float score = near * (0.25f + 0.75f * weight) * (seen ? 1f : 0.5f);
            if (inView) score += 0.1f * near * weight;
            if (chasing)
            {
                // A chase always scores at least 0.55, up to 1.0 point blank.
                score = Mathf.Max(score, 0.55f + 0.45f * near);
                if (power >= minPower) hunted = true;
            }
            else if (targetsMe && power >= minPower)
            {
                // Being targeted without approaching scores between 0.3 and 0.6.
                score = Mathf.Max(score, 0.3f + 0.3f * near);
            }

            if (score > best)
            {
                best = score;
                bestName = type.enemyName;
                bestDist = dist;
                bestChasing = chasing;
                bestPos = pos;
            }

            // A strong enemy within 12 m, more than 110° off where the player looks, counts as
            // behind.
            if (power >= minPower && !chasing && dist < 12f && Vector3.Angle(eye.forward, pos - eyePos) > 110f)
                behind = true;
        }

        ThreatBehindYou = behind && !me.isInHangarShipRoom;
        // Inside the ship room any threat is cut to 30%.
        if (me.isInHangarShipRoom) best *= 0.3f;
        targetThreat = Mathf.Clamp01(best);
        HasThreatPos = bestName != null && best > 0.05f;
        if (HasThreatPos) ThreatPos = bestPos;

        // Logs a new source at once, the same one at most every 15 s; the early return keeps
        // lastSource from being cleared.
        if (targetThreat >= 0.35f && bestName != null && (bestName != lastSource || Time.time - lastSourceLog > 15f))
        {
            lastSource = bestName;
            lastSourceLog = Time.time;
            Plugin.Log.LogInfo($"Tension {targetThreat:0.00} from {bestName} ({bestDist:0} m{(bestChasing ? ", chasing you" : "")})");
            return;
        }
        // Clearing it when calm lets the next rise of the same enemy log again.
        if (targetThreat < 0.2f) lastSource = null;
    }

    /// <summary>Flattened direction from the camera to the threat; the last one is kept when there is none.</summary>
    private Vector3 ThreatDir(Transform cam)
    {
        if (HasThreatPos)
        {
            var dir = ThreatPos - cam.position;
            // Squashing the height keeps sounds near ear level when the threat is above or below.
            dir.y *= 0.3f;
            // Near-zero vectors are ignored so normalizing never yields garbage.
            if (dir.sqrMagnitude > 0.01f) lastThreatDir = dir.normalized;
        }
        return lastThreatDir;
    }

    /// <summary>
    /// Keeps the background emitters circling the player at different heights and
    /// distances; the first two lean towards and away from the threat as it grows.
    /// The tension layers sit in the threat's direction.
    /// </summary>
    private void UpdateSpatialLayers(float dt, float droneTarget, float tenseTarget)
    {
        var cam = Player != null && Player.gameplayCamera != null ? Player.gameplayCamera.transform : null;
        // Without a camera the emitters cannot be placed, so they are muted directly.
        if (cam == null)
        {
            foreach (var emitter in bed)
                if (emitter != null) emitter.GetComponent<AudioSource>().volume = 0f;
            if (tensA != null) tensA.GetComponent<AudioSource>().volume = 0f;
            if (tensB != null) tensB.GetComponent<AudioSource>().volume = 0f;
            return;
        }

        var center = cam.position;
        // Used as degrees below, so the ring turns 1.2° per second, one lap in 300 s.
        bedAngle += dt * 1.2f;
        var toThreat = ThreatDir(cam);

        for (int n = 0; n < bed.Length; n++)
        {
            var emitter = bed[n];
            if (emitter == null) continue;
            // Emitters are spread evenly; six of them sit 60° apart.
            float angle = (bedAngle + n * (360f / bed.Length)) * Mathf.Deg2Rad;
            var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            if (n < 2 && HasThreatPos)
                dir = Vector3.Slerp(dir, n == 0 ? toThreat : -toThreat, Mathf.Clamp01(threat * 1.2f));
            // Radii cycle 10, 12, 14 m and heights alternate 1.5 and 3.5 m, so copies of one clip
            // sit apart.
            float radius = 10f + 2f * (n % 3);
            emitter.transform.position = center + dir * radius + Vector3.up * (n % 2 == 0 ? 1.5f : 3.5f);
            var src = emitter.GetComponent<AudioSource>();
            Spatial.Route(src);
            src.volume = Mathf.MoveTowards(src.volume, droneTarget * bedWeight[n], 0.5f * dt);
            src.pitch = 1f - 0.1f * threat;
        }

        if (tensA != null)
        {
            // Follows the threat's distance, kept between 2.5 and 7 m, or 4 m when there is none.
            float dist = HasThreatPos ? Mathf.Clamp(Vector3.Distance(center, ThreatPos), 2.5f, 7f) : 4f;
            tensA.transform.position = center + toThreat * dist;
            var src = tensA.GetComponent<AudioSource>();
            Spatial.Route(src);
            src.volume = Mathf.MoveTowards(src.volume, tenseTarget, 0.6f * dt);
            src.pitch = 1f - 0.04f * threat;
        }

        if (tensB != null)
        {
            // The second layer sits 140° around from the threat, a little lower and at 80% volume.
            var dir = Quaternion.Euler(0f, 140f, 0f) * toThreat;
            tensB.transform.position = center + dir * 3f + Vector3.down * 0.3f;
            var src = tensB.GetComponent<AudioSource>();
            Spatial.Route(src);
            src.volume = Mathf.MoveTowards(src.volume, tenseTarget * 0.8f, 0.6f * dt);
            src.pitch = 1f - 0.04f * threat;
        }
    }

    /// <summary>Swaps the background clips for the current interior's, starting at a random point.</summary>
    private void RefreshBed()
    {
        // Guards against the interior event arriving before the bed arrays exist.
        if (bed == null || bedKeys == null) return;
        for (int n = 0; n < bed.Length; n++)
        {
            if (bed[n] == null) continue;
            var src = bed[n].GetComponent<AudioSource>();
            var clip = CustomSounds.Pick(bedKeys[n]);
            // Skipping an unchanged clip avoids restarting a loop that is already right.
            if (clip == null || src.clip == clip) continue;
            src.Stop();
            src.clip = clip;
            // Starts somewhere in the clip, at least 0.5 s before its end; clips shorter than that
            // start at 0.
            src.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, clip.length - 0.5f));
            src.Play();
        }
    }

    private void ScheduleEvent()
    {
        // Sorting the two settings keeps the interval valid even if they are entered the wrong way
        // round.
        float min = Mathf.Min(Plugin.EventsMinInterval.Value, Plugin.EventsMaxInterval.Value);
        float max = Mathf.Max(Plugin.EventsMinInterval.Value, Plugin.EventsMaxInterval.Value);
        nextEvent = Time.time + min + (float)rng.NextDouble() * (max - min);
    }

    /// <summary>Plays a groan somewhere around the player, at a distance.</summary>
    private void PlayEvent()
    {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null) return;
        // A random spot on a ring 12 to 26 m away, from 1 m below to 3 m above the player.
        float a = (float)rng.NextDouble() * Mathf.PI * 2f;
        float dist = 12f + (float)rng.NextDouble() * 14f;
        var pos = player.transform.position + new Vector3(Mathf.Cos(a) * dist, (float)rng.NextDouble() * 4f - 1f, Mathf.Sin(a) * dist);
        var clip = CustomSounds.Pick("groan") ?? SoundBank.Events[rng.Next(SoundBank.Events.Length)];
        var emitter = Spatial.Play(clip, pos, Plugin.EventsVolume.Value * Plugin.MasterVolume.Value, 6f, 55f);
        if (emitter != null)
            emitter.GetComponent<AudioSource>().pitch = 0.88f + (float)rng.NextDouble() * 0.2f;
    }

    private static void SetVol(AudioSource s, float target, float dt, float speed)
    {
        s.volume = Mathf.MoveTowards(s.volume, target, speed * dt);
    }

    /// <summary>
    /// A smoothstep: 0 at or below a, 1 at or above b, with an S-curve in between.
    /// </summary>
    private static float Smooth(float a, float b, float x)
    {
        float t = Mathf.Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }
}
