/*
 * Runs the scare events of an ambience mod for the local player. Each frame, Update waits until
 * the linked DreadDirector is ready. It then runs separate timers for ship knocks, outdoor haunts
 * and weather haunts, and inside the facility it chooses between location-driven situations, rare
 * jumpscares and more frequent fake-out sounds. Every event is a coroutine that places clips
 * relative to the player's camera: positional sounds go through Spatial.Play, flat ones through a
 * short-lived AudioSource built in Spawn. The busy and outsideBusy flags keep events from
 * stacking, recent-pick lists steer choices away from repeats, and forcedOff together with the
 * hush fields hold lighting and listener volume overrides until they are restored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace DreadAmbience
{
    /// Quiet wrong things making the player second-guess themselves. Kept rare and
    /// random so they never become predictable.
    public class ScareDirector : MonoBehaviour
    {
        /// <summary>
        /// Time.time at which the next fake-out may start. Set by ScheduleUnease, and pushed later
        /// when a jumpscare or situation fires so a fake-out doesn't land right after one.
        /// </summary>
        private float nextUnease;
        /// <summary>
        /// Time.time of the next jumpscare. Update checks it before nextUnease, so when both are
        /// due the jumpscare wins and the fake-out is rescheduled.
        /// </summary>
        private float nextJumpscare;
        /// <summary>
        /// Throttles the presence cue to one play per 40 seconds while a threat is behind the
        /// player.
        /// </summary>
        private float nextBehindCue;
        /// <summary>
        /// True while an inside event runs (Unease, Jumpscare or RunSituation). Update and
        /// ShipKnocks both read it, so only one of these plays at a time.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Dread.Active as seen on the previous Update. The false-to-true edge rebuilds game
        /// sounds, refreshes Spatial and clears situation memory once per active stretch.
        /// </summary>
        private bool wasActive;
        /// <summary>
        /// Situations only evaluates every half second. The dwell counters add 0.5 per tick, so
        /// they hold seconds spent in a spot.
        /// </summary>
        private float nextSituationTick;
        /// <summary>
        /// No new situation starts before this time. It is set to a random span between
        /// SituationCooldown and twice that value.
        /// </summary>
        private float situationCooldownUntil;
        /// <summary>
        /// One shared generator for every random choice. R wraps it for float ranges.
        /// </summary>
        private readonly System.Random rng = new System.Random();

        /// <summary>
        /// Harmony field refs read private bools on game types. Ref returns null when a field can't
        /// be bound, and each use below checks for null first, so that check is skipped instead of
        /// throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<DoorLock, bool> doorOpened =
            Ref<DoorLock>("isDoorOpened");
        private static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> bigDoorOpen =
            Ref<TerminalAccessibleObject>("isDoorOpen");
        /// <summary>
        /// A valve counts as a live steam plume only while valveBurst is true and valveFixed is
        /// false.
        /// </summary>
        private static readonly AccessTools.FieldRef<SteamValveHazard, bool> valveBurst =
            Ref<SteamValveHazard>("valveHasBurst");
        private static readonly AccessTools.FieldRef<SteamValveHazard, bool> valveFixed =
            Ref<SteamValveHazard>("valveHasBeenRepaired");

        /// <summary>
        /// Door cache shared by PickDoor and FacingClosedDoor. It is rescanned once it is older
        /// than 45 seconds, and the -999 start time makes the first use scan.
        /// </summary>
        private DoorLock[] doors;
        /// <summary>
        /// Vent cache for PickVent, kept with the same 45-second rescan rule as the doors.
        /// </summary>
        private EnemyVent[] vents;
        /// <summary>
        /// -1 means no outdoor event is scheduled. OutsideHaunts sets the first wait on the first
        /// eligible frame and puts -1 back whenever the player stops being eligible.
        /// </summary>
        private float nextOutside = -1f;
        private float doorsFoundAt = -999f;
        private float ventsFoundAt = -999f;
        /// <summary>
        /// Hush state. hushRestore is the listener volume to put back, and hushSafetyAt is the
        /// deadline after which HushSafety restores it if the fading coroutine never finished.
        /// </summary>
        private bool hushing;
        private float hushRestore = 1f;
        private float hushSafetyAt;
        /// <summary>
        /// Held while an outdoor or weather event plays. OutsideHaunts and WeatherHaunts both wait
        /// on it, so the two never overlap.
        /// </summary>
        private bool outsideBusy;
        /// <summary>
        /// Recomputed every frame by OutsideHaunts. OutsideEvent reads it to move its sounds
        /// closer.
        /// </summary>
        private bool outsideLowVis;
        /// <summary>
        /// Low-visibility state from the previous frame. It lets OutsideHaunts notice the moment
        /// visibility drops and pull the pending outdoor event forward.
        /// </summary>
        private bool wasLowVis;
        /// <summary>
        /// Same -1 convention as nextOutside: reset whenever the player isn't eligible for ship
        /// knocks.
        /// </summary>
        private float nextKnock = -1f;
        /// <summary>
        /// Found lazily, only when StartOfRound has no outside door position of its own.
        /// </summary>
        private HangarShipDoor shipDoor;

        /// <summary>
        /// Supplies the player, the threat readings and the readiness flags. Update does nothing
        /// until this is assigned and reports Ready.
        /// </summary>
        internal DreadDirector Dread;
        /// <summary>
        /// Time.time when the player last went inside, or -1 while outside. Leaving resets it, so
        /// every entry starts the 40-second grace period again.
        /// </summary>
        private float insideSince = -1f;
        /// <summary>
        /// Maps each light darkened by a blackout to its enabled state from before. While the map
        /// is non-empty, LateUpdate keeps those lights off; BlackoutEnd restores them and empties
        /// it.
        /// </summary>
        private readonly Dictionary<Light, bool> forcedOff = new Dictionary<Light, bool>();
        /// <summary>
        /// Names of the last four fake-outs. Unease leaves them out of its next pick.
        /// </summary>
        private readonly List<string> recent = new List<string>();

        /// <summary>
        /// Layer mask for every wall raycast here. It falls back to -1, meaning all layers, when
        /// StartOfRound isn't loaded.
        /// </summary>
        private int WallMask => StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

        /// <summary>A door handle jiggling in the next room, and nobody there.</summary>
        private IEnumerator HandleRattle(PlayerControllerB p)
        {
            // Takes a door 1.5 to 7 m from the camera, preferring ones that are not ahead. The
            // event ends at once when there is no such door or no custom handle clip.
            DoorLock d = PickDoor(p, 1.5f, 7f);
            AudioClip rattle = CustomSounds.Pick("handle");
            if (d == null || rattle == null) yield break;
            Plugin.Log.LogInfo("Event: someone tries the handle of a door " +
                $"{Vector3.Distance(d.transform.position, p.transform.position):0}m away");
            // A spatial blend of 1 sends the clip through Spatial.Play, so the reverb flag has no
            // effect on this path. The wait afterwards keeps Unease, and with it busy, held for
            // the clip's length.
            Spawn(rattle, d.transform.position + Vector3.up * 1f, Vol(1f), 1, 1, 25f, true);
            yield return new WaitForSeconds(rattle.length);
        }

        /// <summary>A flat wall within arm's reach, picked ahead and to either side. Something
        /// is scratching it on the other side, so the sound has to come from the wall itself,
        /// not from behind you.</summary>
        private bool FindWallBeside(PlayerControllerB p, out Vector3 point)
        {
            point = Vector3.zero;
            // Uses the camera when there is one so the probes start at eye level, and the body
            // transform otherwise.
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            Vector3 fwd = cam.forward;
            // Flattening the view keeps every probe horizontal even when the player looks up or
            // down.
            fwd.y = 0;
            fwd.Normalize();
            // Cross(up, forward) gives the player's right-hand direction.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // Seven horizontal probes: right, left, straight back, the two back diagonals and the
            // two front diagonals. Straight ahead is never tried, and the first hit wins, so this
            // order sets the preference.
            Vector3[] starts = { right, -right, -fwd, (right - fwd).normalized,
                (-right - fwd).normalized, (right + fwd).normalized, (-right + fwd).normalized };
            // The probes start 0.3 m below the eye, roughly at shoulder height.
            Vector3 from = cam.position + Vector3.down * 0.3f;
            foreach (Vector3 dir in starts)
            {
                // Accepts a hit within 2.6 m whose normal is almost horizontal. An |normal.y| of
                // 0.4 or more means floor, ceiling or a steep slope, and that hit is skipped.
                if (Physics.Raycast(from, dir, out RaycastHit hit, 2.6f, WallMask,
                        QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.normal.y) < 0.4f)
                {
                    // Moves the point 5 cm off the surface along the normal, toward the player's
                    // side of the wall.
                    point = hit.point + hit.normal * 0.05f;
                    return true;
                }
            }
            // No suitable wall. Unease also calls this method only to test whether the scratch
            // event is possible.
            return false;
        }

        /// <summary>Claws dragging down a nearby wall.</summary>
        private IEnumerator WallScratch(PlayerControllerB p)
        {
            AudioClip scratch = CustomSounds.Pick("scratch");
            // Checks the clip before the wall, so no raycasts run when the sound pack has no
            // scratch clip.
            if (scratch == null || !FindWallBeside(p, out Vector3 at)) yield break;
            Plugin.Log.LogInfo("Event: something scratches the wall beside you");
            // Min distance 0.8 m and max 15 m keep the scratch audible only close by.
            Spawn(scratch, at, Vol(0.95f), 1, 0.8f, 15f, false);
            yield return new WaitForSeconds(scratch.length);
        }

        /// <summary>Something heavy being dragged across the floor, close by. You only hear the
        /// scraping, and never see where it was going.</summary>
        private IEnumerator Dragging(PlayerControllerB p)
        {
            AudioClip drag = CustomSounds.Pick("drag");
            if (drag == null) yield break;
            // Eye position used as the start of the line-of-sight test.
            Vector3 from = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position;
            Vector3 to = Vector3.zero;
            bool walled = false;
            // Up to eight random spots 7 to 14 m away, looking for one hidden behind a wall. The
            // loop stops at the first blocked line. If none is blocked, the last spot is used and
            // the log says "nearby".
            for (int t = 0; t < 8 && !walled; t++)
            {
                float ang = R(0f, Mathf.PI * 2f);
                float d = R(7f, 14f);
                // 0.2 m above the player's feet, so the sound stays near floor level.
                to = p.transform.position + new Vector3(Mathf.Cos(ang) * d, 0.2f, Mathf.Sin(ang) * d);
                // The linecast runs from the eye to 0.5 m above the spot. Any hit on the wall mask
                // counts as being in another room.
                walled = Physics.Linecast(from, to + Vector3.up * 0.5f, WallMask,
                    QueryTriggerInteraction.Ignore);
            }
            // Velocity perpendicular to the line to the spot, 0.45 m/s to one side or the other,
            // so the drag slides sideways while it plays.
            Vector3 drift = Vector3.Cross(Vector3.up, (to - p.transform.position).normalized) *
                            (rng.Next(2) == 0 ? 0.45f : -0.45f);
            Plugin.Log.LogInfo("Event: something heavy dragged " + (walled ? "in the next room" : "nearby"));
            // Played directly on Spatial with min distance 2 m, max 35 m and the drift velocity.
            Spatial.Play(drag, to, Vol(1f), 2f, 35f, drift);
            yield return new WaitForSeconds(drag.length);
        }

        /// <summary>Something sprints toward you along the longest open line of the room, and
        /// the steps stop just short of you.</summary>
        private IEnumerator Runner(PlayerControllerB p)
        {
            // No usable footstep clip for the current surface means no runner.
            if (StepClip(p) == null) yield break;
            Vector3 from = p.transform.position + Vector3.up * 0.5f;
            Vector3 best = Vector3.zero;
            float bestDist = 0f;
            // Casts twelve horizontal rays, 30° apart, from 0.5 m above the feet to find the
            // longest open line.
            for (int t = 0; t < 12; t++)
            {
                float ang = t * Mathf.PI / 6f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                // A ray that hits nothing counts as 30 m open.
                float d = Physics.Raycast(from, dir, out RaycastHit hit, 30f, WallMask,
                    QueryTriggerInteraction.Ignore) ? hit.distance : 30f;
                if (d > bestDist) { bestDist = d; best = dir; }
            }
            // The longest open line must be at least 12 m, otherwise the room is too small for the
            // run.
            if (bestDist < 12f) yield break;
            // Starts 1 m short of the far wall, capped at 26 m. For example, an open line of 15 m
            // starts at 14 m, and 30 m starts at 26 m.
            float startDist = Mathf.Min(bestDist - 1f, 26f);
            const float stopDist = 6f;
            float dist = startDist;
            Plugin.Log.LogInfo($"Event: something sprints toward you from {startDist:0}m");
            float speed = R(6.5f, 8f);
            const float interval = 0.27f;
            // Each step moves speed × 0.27 m closer. At 7 m/s that is 1.89 m per step, so a run
            // from 26 m plays 11 steps before passing 6 m. The step interval is jittered but the
            // distance is not.
            while (dist > stopDist && p != null && !p.isPlayerDead)
            {
                // Measured from the player's current position each step, so the run keeps its
                // bearing if the player moves.
                Vector3 at = p.transform.position + best * dist;
                Spawn(StepClip(p), at + Vector3.up * 0.1f, Vol(1f), 1f, 1.5f, 40f, true);
                yield return new WaitForSeconds(interval * R(0.92f, 1.08f));
                dist -= speed * interval;
            }
            // Two quieter closing steps at 6 m and 5.6 m, then the steps stop.
            for (int i = 0; i < 2 && p != null; i++)
            {
                Spawn(StepClip(p), p.transform.position + best * (stopDist - 0.4f * i) + Vector3.up * 0.1f,
                    Vol(0.8f), 1f, 1.5f, 40f, true);
                yield return new WaitForSeconds(0.45f + 0.2f * i);
            }
            // The 4-second tail keeps busy set while the player reacts.
            yield return new WaitForSeconds(4f);
        }

        /// <summary>One powered light near you buzzes and flickers, then pops, and stays off
        /// for a while before coming back on.</summary>
        private IEnumerator BulbPop(PlayerControllerB p)
        {
            AudioClip buzz = CustomSounds.Pick("bulb");
            RoundManager rm = RoundManager.Instance;
            // Needs the custom bulb clip and the round's list of powered lights.
            if (buzz == null || rm == null || rm.allPoweredLights == null) yield break;
            Light near = null;
            float bestDist = 14f;
            // Finds the nearest enabled, active powered light between 2 and 14 m away. Lights
            // closer than 2 m are skipped.
            foreach (Light l in rm.allPoweredLights)
            {
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                float d = Vector3.Distance(l.transform.position, p.transform.position);
                if (d < bestDist && d > 2f) { bestDist = d; near = l; }
            }
            if (near == null) yield break;
            Plugin.Log.LogInfo($"Event: a light {bestDist:0}m away buzzes and pops");
            Spawn(buzz, near.transform.position, Vol(0.9f), 1f, 1.5f, 30f, true);
            float popAt = Time.time + 2.4f;
            // Flickers for 2.4 seconds. Each toggle turns the light on with a 2-in-3 chance and
            // lasts 0.04 to 0.18 seconds.
            while (Time.time < popAt && near != null)
            {
                near.enabled = rng.Next(3) > 0;
                yield return new WaitForSeconds(R(0.04f, 0.18f));
            }
            // Leaves the light off for 10 to 20 seconds, then on. Unease starts this coroutine on
            // its own and waits only 4 seconds, so this can outlast busy.
            if (near != null) near.enabled = false;
            yield return new WaitForSeconds(R(10f, 20f));
            if (near != null) near.enabled = true;
        }

        /// <summary>A pipe burst somewhere close (falling glass in the manor, rocks in the
        /// mineshaft).</summary>
        private IEnumerator SteamBurst(PlayerControllerB p)
        {
            AudioClip burst = CustomSounds.Pick("steam");
            if (burst == null) yield break;
            float ang = R(0f, Mathf.PI * 2f);
            float d = R(3f, 6f);
            // Height by interior theme: 0.4 m in the manor for a low topple, 1.8 m in the
            // mineshaft, and 2.6 m overhead elsewhere for a pipe.
            float height = Interior.Theme == "manor" ? 0.4f : Interior.Theme == "mineshaft" ? 1.8f : 2.6f;
            // A random point on a ring 3 to 6 m around the player at that height.
            Vector3 at = p.transform.position + new Vector3(Mathf.Cos(ang) * d, height, Mathf.Sin(ang) * d);
            Plugin.Log.LogInfo(Interior.Theme == "manor" ? "Event: something topples over and glass shatters"
                : Interior.Theme == "mineshaft" ? "Event: rocks fall nearby" : "Event: a steam pipe bursts near you");
            Spawn(burst, at, Vol(0.9f), 1f, 1.5f, 35f, true);
            yield return new WaitForSeconds(burst.length);
        }

        /// <summary>A voice calling out to you from somewhere between the given distances.</summary>
        private IEnumerator CallOut(PlayerControllerB p, float minD, float maxD)
        {
            AudioClip call = CustomSounds.Pick("callout");
            if (call == null) yield break;
            float ang = R(0f, Mathf.PI * 2f);
            float d = R(minD, maxD);
            // Random bearing, a distance between minD and maxD, and head height of 0.5 to 1.6 m.
            Vector3 at = p.transform.position + new Vector3(Mathf.Cos(ang) * d, R(0.5f, 1.6f), Mathf.Sin(ang) * d);
            Plugin.Log.LogInfo($"Event: a voice calls you from {d:0}m away");
            // The 4 m to 60 m rolloff keeps a far voice audible. Vol(1.1) can exceed 1 before the
            // config volumes scale it down.
            Spawn(call, at, Vol(1.1f), 1f, 4f, 60f, false);
            yield return new WaitForSeconds(call.length);
        }

        /// <summary>Outside only: low visibility (storm, fog, dust) makes these earlier
        /// and more frequent.</summary>
        private void OutsideHaunts(PlayerControllerB p)
        {
            // With outdoor events off in config, nothing is scheduled or reset.
            if (!Plugin.OutsideEvents.Value) return;
            TimeOfDay tod = TimeOfDay.Instance;
            // Eligible only during an active round, alive, outside the facility and outside the
            // ship.
            bool eligible = Dread.Active && p != null && !p.isInsideFactory && !p.isInHangarShipRoom && !p.isPlayerDead;
            outsideLowVis = eligible && LowVisibility(p);
            // Multiplier below 1 that shortens waits in low visibility. The config value is
            // clamped to 0.1–1. At 0.5, a 40–100 s first wait becomes 20–50 s.
            float vis = outsideLowVis ? Mathf.Clamp(Plugin.LowVisibilityInterval.Value, 0.1f, 1f) : 1f;
            // Waits until 45% of the day has passed, or 20% in low visibility. Only ineligibility
            // clears the schedule; a pending event survives the time gate.
            if (!eligible || tod == null || tod.normalizedTimeOfDay < (outsideLowVis ? 0.2f : 0.45f))
            {
                if (!eligible) nextOutside = -1f;
                wasLowVis = false;
                return;
            }
            // On the first eligible frame, only the first event is scheduled.
            if (nextOutside < 0f)
            {
                nextOutside = Time.time + R(40f, 100f) * vis;
                wasLowVis = outsideLowVis;
                return;
            }
            // On the frame visibility drops, the pending event is pulled to within 20 to 50
            // seconds if it was later.
            if (outsideLowVis && !wasLowVis)
                nextOutside = Mathf.Min(nextOutside, Time.time + R(20f, 50f));
            wasLowVis = outsideLowVis;
            // An overdue event waits for any running outdoor event to finish and for threat to
            // fall to 0.2 or below. The schedule isn't advanced meanwhile, so it fires as soon as
            // both clear.
            if (Time.time < nextOutside || outsideBusy || Dread.Threat > 0.2f) return;
            float min = Plugin.OutsideMinInterval.Value;
            // Max is raised to min if the config has them reversed.
            float max = Mathf.Max(min, Plugin.OutsideMaxInterval.Value);
            // Both multipliers apply. For example, a 60–120 s range with insanity factor 0.75 and
            // vis 0.5 gives 22.5–45 s.
            nextOutside = Time.time + R(min, max) * InsanityFactor() * vis;
            StartCoroutine(OutsideEvent(p));
        }

        /// <summary>Something moves through the brush near you, and sometimes again a little
        /// later, closer. Otherwise a voice calls out. Low visibility brings both nearer.</summary>
        private IEnumerator OutsideEvent(PlayerControllerB p)
        {
            // Held for the whole event, including the wait before the second rustle.
            outsideBusy = true;
            // Brush plays two times in three when both clips exist, always when only brush exists,
            // and never when brush is missing. With neither clip, CallOut returns at once.
            if (CustomSounds.Has("brush") && (rng.Next(3) > 0 || !CustomSounds.Has("callout")))
            {
                float ang = R(0f, Mathf.PI * 2f);
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                AudioClip brush = CustomSounds.Pick("brush");
                Plugin.Log.LogInfo("Event (outside): something moves through the brush near you");
                // 7 to 11 m away in low visibility, 11 to 16 m otherwise, 0.4 m above the feet.
                Spawn(brush, p.transform.position + dir * (outsideLowVis ? R(7f, 11f) : R(11f, 16f)) + Vector3.up * 0.4f,
                    Vol(1f), 1f, 3f, 45f, false);
                // Waits for the clip plus 6 to 14 seconds before the possible follow-up.
                yield return new WaitForSeconds(brush.length + R(6f, 14f));
                // Half the time, and only if the player is still outdoors, the rustle comes again
                // from within 50° of the first bearing and closer: 3.5–5.5 m, or 5–8 m in clear
                // weather.
                if (p != null && !p.isInsideFactory && !p.isInHangarShipRoom && rng.Next(2) == 0)
                {
                    Vector3 shifted = Quaternion.Euler(0, R(-50f, 50f), 0) * dir;
                    Spawn(CustomSounds.Pick("brush"), p.transform.position + shifted * (outsideLowVis ? R(3.5f, 5.5f) : R(5f, 8f)) + Vector3.up * 0.4f,
                        Vol(1f), 1f, 3f, 45f, false);
                }
            }
            else
                yield return CallOut(p, outsideLowVis ? 12f : 20f, outsideLowVis ? 20f : 32f);
            // Not reached if the coroutine is stopped early; outsideBusy would then stay set.
            outsideBusy = false;
        }

        /// <summary>Something walks around the outside of the ship while you're inside it.</summary>
        private IEnumerator Circling(PlayerControllerB p, Vector3 doorOutside)
        {
            // Prefers grass steps, then soft steps, then concrete. If none of the three exists,
            // the event does nothing.
            string steps = CustomSounds.Has("stepg") ? "stepg"
                : CustomSounds.Has("steps") ? "steps" : "stepc";
            if (!CustomSounds.Has(steps)) yield break;
            Plugin.Log.LogInfo("Something is walking around the outside of the ship");
            // The circle is centred on where the player stood at the start and doesn't follow
            // later movement.
            Vector3 center = p.transform.position;
            Vector3 off = doorOutside - center;
            off.y = 0;
            // Radius is the horizontal distance to the outside door plus 1.5 m, clamped to 6–10 m.
            // A door 3 m away gives 4.5, raised to 6.
            float radius = Mathf.Clamp(off.magnitude + 1.5f, 6f, 10f);
            // The first step is on the door's side of the ship.
            float a0 = Mathf.Atan2(off.z, off.x);
            float dir = rng.Next(2) == 0 ? 1f : -1f;
            int n = rng.Next(14, 24);
            for (int i = 0; i < n && p != null && p.isInHangarShipRoom; i++)
            {
                // Each step adds 0.7 m of arc, which is 0.7/radius radians. At radius 6 that is
                // about 6.7°, so 14 to 23 steps cover roughly a quarter to a third of the circle.
                float a = a0 + dir * i * (0.7f / radius);
                Vector3 pos = new Vector3(center.x + Mathf.Cos(a) * radius,
                    doorOutside.y, center.z + Mathf.Sin(a) * radius);
                Spawn(CustomSounds.Pick(steps), pos, Vol(0.9f), 1f, 1.5f, 30f, false);
                // The last three steps slow down by a factor of 1.6. The loop ends early once the
                // player leaves the ship room.
                yield return new WaitForSeconds(R(0.55f, 0.75f) * (i > n - 4 ? 1.6f : 1f));
            }
        }

        /// <summary>Something walks exactly where you just walked, a little behind you, in step
        /// with your pace. Once you stop it takes one last step behind you and is gone.</summary>
        private IEnumerator Follower(PlayerControllerB p)
        {
            if (StepClip(p) == null) yield break;
            // Timestamped player positions from the last 3 seconds, oldest first, read by
            // PathPoint.
            List<KeyValuePair<float, Vector3>> hist = new List<KeyValuePair<float, Vector3>>();
            // The follower gives up after 12 to 18 seconds even if it never stopped behind the
            // player.
            float end = Time.time + R(12f, 18f);
            float nextStep = 0f;
            float smooth = 0f;
            float stoppedAt = -1f;
            int steps = 0;
            bool wasMoving = false;
            Vector3 last = p.transform.position;
            Vector3 moveDir = -p.transform.forward;
            while (Time.time < end && p != null && !p.isPlayerDead && p.isInsideFactory)
            {
                // The clamp avoids dividing by zero on a zero-length frame.
                float dt = Mathf.Max(Time.deltaTime, 0.0001f);
                Vector3 now = p.transform.position;
                hist.Add(new KeyValuePair<float, Vector3>(Time.time, now));
                while (hist.Count > 0 && Time.time - hist[0].Key > 3f) hist.RemoveAt(0);
                // Horizontal velocity in m/s from the last frame's movement.
                Vector3 delta = (now - last) / dt;
                delta.y = 0;
                last = now;
                // Exponential smoothing at a rate of about 8 per second, so one stutter frame
                // doesn't count as walking or stopping.
                smooth = Mathf.Lerp(smooth, delta.magnitude, Mathf.Clamp01(dt * 8f));
                // The heading only updates above about 0.71 m/s (squared speed 0.5). It keeps the
                // last walking direction after a stop, and the final step uses it.
                if (delta.sqrMagnitude > 0.5f) moveDir = delta.normalized;

                // Walking means a smoothed speed over 1.1 m/s while not on a ladder and not in a
                // jump.
                bool moving = smooth > 1.1f && !p.isClimbingLadder && !p.isFallingFromJump;
                if (moving)
                {
                    stoppedAt = -1f;
                    // Seconds per step matched to stance: 0.33 when sprinting, 0.75 when
                    // crouching, 0.5 when walking, jittered by up to +10%.
                    float pace = p.isSprinting ? 0.33f : p.isCrouching ? 0.75f : 0.5f;
                    if (Time.time >= nextStep)
                    {
                        nextStep = Time.time + pace * R(0.97f, 1.1f);
                        // The step sounds where the player was 1.1 seconds ago.
                        Vector3 at = PathPoint(hist, 1.1f, now, moveDir);
                        // Volume follows stance: crouching is quietest, sprinting loudest. The
                        // step plays 0.12 seconds late through Delayed.
                        FollowStep(p, at, p.isCrouching ? 0.35f : p.isSprinting ? 0.75f : 0.55f,
                            0.12f);
                        steps++;
                    }
                }
                else if (wasMoving) stoppedAt = Time.time;
                // Once at least four steps have played and the player has stood still for more
                // than half a second, one louder step plays 2.2 m back along the last heading, and
                // the follower ends.
                if (!moving && stoppedAt > 0f && steps >= 4 && Time.time - stoppedAt > 0.5f)
                {
                    FollowStep(p, now - moveDir * 2.2f, 0.75f, 0f);
                    Plugin.Log.LogInfo("Follower stopped behind you after " + steps + " steps");
                    break;
                }
                wasMoving = moving;
                // Runs once per frame.
                yield return null;
            }
        }

        /// <summary>
        /// Returns the newest sample at least lag seconds old, or the oldest sample if none is that
        /// old. If that point is within 2.5 m of the player (6.25 is 2.5²), a point 2.8 m back
        /// along the heading is used instead. Walking at 1.5 m/s with a lag of 1.1 s gives 1.65 m,
        /// so the 2.8 m point is used.
        /// </summary>
        private static Vector3 PathPoint(List<KeyValuePair<float, Vector3>> hist, float lag,
            Vector3 cur, Vector3 moveDir)
        {
            float t = Time.time - lag;
            Vector3 prev = hist.Count > 0 ? hist[0].Value : cur;
            for (int i = hist.Count - 1; i >= 0; i--)
            {
                if (hist[i].Key <= t) { prev = hist[i].Value; break; }
            }
            if ((prev - cur).sqrMagnitude < 6.25f) prev = cur - moveDir * 2.8f;
            return prev;
        }

        /// <summary>
        /// Chooses the clip now, for the surface the player is on, even when the sound itself plays
        /// after the delay.
        /// </summary>
        private void FollowStep(PlayerControllerB p, Vector3 at, float vol, float delay)
        {
            AudioClip clip = StepClip(p);
            if (clip == null) return;
            if (delay > 0f)
                StartCoroutine(Delayed(delay, () =>
                    Spawn(clip, at + Vector3.up * 0.1f, Vol(vol), 1f, 1f, 25f, true)));
            else
                Spawn(clip, at + Vector3.up * 0.1f, Vol(vol), 1f, 1f, 25f, true);
        }

        /// <summary>
        /// Chooses a footstep clip that matches the ground under the player. A custom pack clip
        /// keyed by surface comes first, then the game's own clips for that surface. Null means no
        /// step sound is available, and callers treat it as the event not being possible.
        /// </summary>
        private AudioClip StepClip(PlayerControllerB p)
        {
            StartOfRound sor = StartOfRound.Instance;
            string surface = "";
            int idx = -1;
            if (sor != null && sor.footstepSurfaces != null && sor.footstepSurfaces.Length > 0)
            {
                // Clamps the player's surface index into the array so an out-of-range index can't
                // throw.
                idx = Mathf.Clamp(p.currentFootstepSurfaceIndex, 0,
                    sor.footstepSurfaces.Length - 1);
                // A null tag counts as empty, which falls through to the concrete key.
                surface = (sor.footstepSurfaces[idx].surfaceTag ?? "").ToLowerInvariant();
            }
            // Substring matching on the lowercased tag: metal, catwalk or grate gives stepm; wood
            // gives stepw; carpet or rug gives steps; outdoor ground words give stepg; anything
            // else gives stepc.
            string key = surface.Contains("metal") || surface.Contains("catwalk") ||
                         surface.Contains("grate") ? "stepm"
                : surface.Contains("wood") ? "stepw"
                : surface.Contains("carpet") || surface.Contains("rug") ? "steps"
                : surface.Contains("grass") || surface.Contains("snow") || surface.Contains("dirt") ||
                  surface.Contains("gravel") || surface.Contains("rock") || surface.Contains("sand") ||
                  surface.Contains("mud") || surface.Contains("puddle") ? "stepg" : "stepc";
            // Fallback order: the surface's key, then soft steps for grass, then concrete.
            AudioClip custom = CustomSounds.Pick(key) ?? (key == "stepg" ? CustomSounds.Pick("steps") : null)
                                   ?? CustomSounds.Pick("stepc");
            if (custom != null) return custom;
            // Without surface data there are no game clips to fall back on.
            if (idx < 0) return null;
            AudioClip[] vanilla = sor.footstepSurfaces[idx].clips;
            return vanilla != null && vanilla.Length > 0 ? Pick(vanilla) : null;
        }

        /// <summary>
        /// Runs the action after s seconds. An exception from the action is logged at debug level
        /// and swallowed, so the coroutine ends quietly.
        /// </summary>
        private IEnumerator Delayed(float s, Action a) { yield return new WaitForSeconds(s); try { a(); } catch (Exception e) { Plugin.Log.LogDebug("Delayed sound failed: " + e.Message); } }

        /// <summary>A door somewhere off to the side or behind you.</summary>
        private DoorLock PickDoor(PlayerControllerB p, float min, float max)
        {
            // Rescans doors when the cache is missing or older than 45 seconds.
            if (doors == null || Time.time - doorsFoundAt > 45f)
            {
                doors = FindObjectsOfType<DoorLock>();
                doorsFoundAt = Time.time;
            }
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            List<DoorLock> sides = new List<DoorLock>(), behind = new List<DoorLock>();
            foreach (DoorLock d in doors)
            {
                // Skips destroyed or disabled doors.
                if (d == null || !d.isActiveAndEnabled) continue;
                Vector3 to = d.transform.position - cam.position;
                // Doors more than 5 m above or below the camera are ignored, which keeps picks on
                // the same floor.
                if (Mathf.Abs(to.y) > 5f) continue;
                float dist = to.magnitude;
                if (dist < min || dist > max) continue;
                // A dot below 0.2 means the door is beside or behind the view, and it goes to
                // sides. The list named behind collects doors ahead of the view.
                if (Vector3.Dot(cam.forward, to / dist) < 0.2f) sides.Add(d);
                else behind.Add(d);
            }
            // Prefers doors out of view, falls back to doors ahead, and returns null when neither
            // list has one.
            List<DoorLock> pool = sides.Count > 0 ? sides : behind;
            return pool.Count > 0 ? pool[rng.Next(pool.Count)] : null;
        }

        /// <summary>
        /// Finds the door's AnimatedObjectTrigger on the door itself, then its parents, then its
        /// children. Null if there is none.
        /// </summary>
        private static AnimatedObjectTrigger DoorAnim(DoorLock d)
        {
            AnimatedObjectTrigger a = d.GetComponent<AnimatedObjectTrigger>();
            if (a == null) a = d.GetComponentInParent<AnimatedObjectTrigger>();
            if (a == null) a = d.GetComponentInChildren<AnimatedObjectTrigger>();
            return a;
        }

        /// <summary>A door somewhere near you creaks, opens and shuts, or is picked at, without
        /// actually moving.</summary>
        private IEnumerator DoorHaunt(PlayerControllerB p)
        {
            // Any door 5 to 24 m away.
            DoorLock d = PickDoor(p, 5f, 24f);
            if (d == null) yield break;
            // Sounds come from 1.2 m above the door's pivot.
            Vector3 pos = d.transform.position + Vector3.up * 1.2f;

            AnimatedObjectTrigger anim = DoorAnim(d);
            // The door's own open and close sounds, when its animator has them.
            AudioClip open = anim != null && anim.boolTrueAudios != null && anim.boolTrueAudios.Length > 0
                ? Pick(anim.boolTrueAudios) : null;
            AudioClip shut = anim != null && anim.boolFalseAudios != null && anim.boolFalseAudios.Length > 0
                ? Pick(anim.boolFalseAudios) : null;
            StartOfRound sor = StartOfRound.Instance;
            // A custom creak first, otherwise one of the game's metal door creaks.
            AudioClip creak = CustomSounds.Pick("creak");
            if (creak == null && sor != null && sor.creakOpenDoorMetal != null && sor.creakOpenDoorMetal.Length > 0)
                creak = Pick(sor.creakOpenDoorMetal);
            // A custom slam replaces the door's own close sound. The game's metal shut is the last
            // fallback.
            shut = CustomSounds.Pick("slam") ?? shut;
            if (shut == null && sor != null && sor.shutDoorMetal != null && sor.shutDoorMetal.Length > 0)
                shut = Pick(sor.shutDoorMetal);
            // A custom creak also replaces the door's own opening sound.
            open = CustomSounds.Pick("creak") ?? open;
            AudioClip pick = CustomSounds.Pick("lockpick");
            Plugin.Log.LogInfo($"Door haunt {Vector3.Distance(p.transform.position, pos):0}m away " +
                $"(real door sounds: {open != null}/{shut != null})");

            // k = 2 tries lock picking: the custom clip first, otherwise the game's lockpick
            // followed by an unlock half the time. k = 0 creaks and then sometimes shuts. k = 1,
            // or k = 2 with no lockpick sound, plays open then shut, or whichever single sound
            // exists.
            int k = rng.Next(3);
            if (k == 2 && pick != null)
            {
                Spawn(pick, pos, Vol(1f), 1, 1.5f, 25f, true);
                yield break;
            }
            if (k == 2 && GameSounds.LockPick != null)
            {
                Spawn(GameSounds.LockPick, pos, Vol(0.85f), 1, 1.5f, 30f, true);
                // Waits at most 3.5 to 6 seconds even if the lockpick clip is longer, so the
                // unlock can sound while picking is still heard.
                yield return new WaitForSeconds(Mathf.Min(GameSounds.LockPick.length, R(3.5f, 6f)));
                if (GameSounds.Unlock != null && rng.Next(2) == 0)
                    Spawn(GameSounds.Unlock, pos, Vol(0.9f), 1, 1.5f, 30f, true);
                yield break;
            }

            if (k == 0 && creak != null)
            {
                Spawn(creak, pos, Vol(0.9f), 1, 1.5f, 35f, true);
                // The shut starts 0.6 to 1.2 seconds before the creak ends, so the two overlap. It
                // follows only half the time.
                yield return new WaitForSeconds(creak.length - R(0.6f, 1.2f));
                if (shut != null && rng.Next(2) == 0) Spawn(shut, pos, Vol(1f), 1, 1.5f, 35f, true);
            }
            else if (open != null && shut != null)
            {
                Spawn(open, pos, Vol(0.9f), 1, 1.5f, 35f, true);
                yield return new WaitForSeconds(R(2.2f, 3.5f));
                Spawn(shut, pos, Vol(0.9f), 1, 1.5f, 35f, true);
            }
            else if (creak != null) Spawn(creak, pos, Vol(0.9f), 1, 1.5f, 35f, true);
            else if (shut != null) Spawn(shut, pos, Vol(1f), 1, 1.5f, 35f, true);
        }

        // ------------------------------------------------------------- ventilation

        private EnemyVent PickVent(PlayerControllerB p, float min, float max)
        {
            // Same 45-second rescan rule as the door cache.
            if (vents == null || Time.time - ventsFoundAt > 45f)
            {
                vents = FindObjectsOfType<EnemyVent>();
                ventsFoundAt = Time.time;
            }
            List<EnemyVent> near = new List<EnemyVent>();
            foreach (EnemyVent v in vents)
            {
                // Skips vents an enemy occupies or that are already playing their own audio.
                if (v == null || v.occupied) continue;
                if (v.ventAudio != null && v.ventAudio.isPlaying) continue;
                float d = Vector3.Distance(v.transform.position, p.transform.position);
                if (d < min || d > max) continue;
                // Only vents within 6 m of the player's height, so picks stay on the same floor.
                if (Mathf.Abs(v.transform.position.y - p.transform.position.y) >= 6f) continue;
                near.Add(v);
            }
            return near.Count > 0 ? near[rng.Next(near.Count)] : null;
        }

        /// <summary>Something crawls through a duct. Sometimes plays at a real vent near you,
        /// otherwise moves across the ceiling over your head. Uses a custom duct recording
        /// when present, otherwise the base game's vent crawling.</summary>
        private void CeilingCrawl(PlayerControllerB p)
        {
            AudioClip custom = CustomSounds.Pick("crawl");
            // The game's vent crawl is used only when there is no custom clip. vanilla being
            // non-null later marks that case.
            AudioClip vanilla = custom == null ? GameSounds.VentCrawl : null;
            AudioClip clip = custom ?? vanilla;
            if (clip == null) return;
            EnemyVent vent = PickVent(p, 4f, 20f);
            // A 4-in-10 chance to use a real vent 4 to 20 m away, when one is free.
            if (vent != null && rng.Next(10) < 4)
            {
                Plugin.Log.LogInfo($"Crawling inside a real vent {Vector3.Distance(vent.transform.position, p.transform.position):0}m away");
                // The game clip is capped at 5 to 8 seconds and gets a random start point. The
                // argument order matches what Spawn passes: drift, maxDuration, randomStart.
                Spatial.Play(clip, vent.transform.position, Vol(1f), 1.5f, 30f, default,
                    vanilla != null ? R(5f, 8f) : 0f, vanilla != null);
                return;
            }
            Plugin.Log.LogInfo("Something crawls through the ceiling over you");
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            float a = R(0f, Mathf.PI * 2f);
            Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            Vector3 across = Vector3.Cross(Vector3.up, dir) * R(-1.5f, 1.5f);
            // Runs 2.4 m above the eye, from 5 m on one side to 5 m on the other. The ±1.5 m
            // across offset has opposite signs at the two ends, so the path tilts but its midpoint
            // is always straight overhead.
            Vector3 from = cam.position + Vector3.up * 2.4f + dir * 5f + across;
            Vector3 to = cam.position + Vector3.up * 2.4f - dir * 5f - across;
            // The game clip runs for at most 7 seconds, a custom clip for its full length.
            float dur = vanilla != null ? Mathf.Min(clip.length, 7f) : clip.length;
            // The drift velocity covers the whole path in dur. About 10 m in 7 seconds is about
            // 1.4 m/s.
            Spatial.Play(clip, from, Vol(0.95f), 1, 25f, (to - from) / dur,
                vanilla != null ? dur : 0f, vanilla != null);
        }

        // ------------------------------------------------------------- music box

        private void MusicBox(PlayerControllerB p)
        {
            AudioClip box = CustomSounds.Pick("musicbox");
            if (box == null) return;
            // Plays at a door 10 to 26 m away when one exists, 0.8 m above its pivot.
            DoorLock door = PickDoor(p, 10f, 26f);
            Vector3 pos;
            if (door != null)
                pos = door.transform.position + Vector3.up * 0.8f;
            else
            {
                float ang = R(0f, Mathf.PI * 2f);
                float d = R(12f, 20f);
                // Otherwise a random point 12 to 20 m away, from 0.5 m below to 1.5 m above the
                // player's feet.
                pos = p.transform.position + new Vector3(Mathf.Cos(ang) * d, R(-0.5f, 1.5f), Mathf.Sin(ang) * d);
            }
            // Played directly on Spatial with min distance 2 m and max 45 m.
            Spatial.Play(box, pos, Vol(0.7f), 2f, 45f);
        }

        // ------------------------------------------------------------- your own walkie

        private static WalkieTalkie FindWalkie(PlayerControllerB p)
        {
            // Returns the first item slot holding a walkie that is switched on and whose battery
            // isn't empty. A walkie with no battery object also counts.
            if (p == null || p.ItemSlots == null) return null;
            foreach (GrabbableObject it in p.ItemSlots)
                if (it is WalkieTalkie w && w.isBeingUsed && (w.insertedBattery == null || !w.insertedBattery.empty))
                    return w;
            return null;
        }

        /// <summary>Your own switched-on walkie comes alive with a voice that isn't the crew.</summary>
        private IEnumerator RadioCall(PlayerControllerB p)
        {
            WalkieTalkie walkie = FindWalkie(p);
            if (walkie == null) yield break;
            // A voice if the pack has one, otherwise a borrowed creature sound, filtered like
            // a transmission and cut short.
            List<AudioClip> pool = new List<AudioClip>();
            // Game clips gathered as a fallback pool, so the call works even without a custom
            // radio clip.
            if (GameSounds.GirlBreath != null) pool.Add(GameSounds.GirlBreath);
            if (GameSounds.DogBreath != null) pool.Add(GameSounds.DogBreath);
            pool.AddRange(GameSounds.BabyCry);
            pool.AddRange(GameSounds.BugChitter);
            AudioClip voice = CustomSounds.Pick("radio");
            // Only pool clips get the radio filter and the short cut. A custom radio clip plays
            // whole and unfiltered.
            bool filtered = voice == null && pool.Count > 0;
            if (filtered) voice = Pick(pool.ToArray());
            if (voice == null) yield break;
            // The walkie's own start and stop transmission sounds, when it has them.
            AudioClip start = walkie.startTransmissionSFX != null && walkie.startTransmissionSFX.Length > 0
                ? Pick(walkie.startTransmissionSFX) : null;
            AudioClip stop = walkie.stopTransmissionSFX != null && walkie.stopTransmissionSFX.Length > 0
                ? Pick(walkie.stopTransmissionSFX) : null;
            float vol = Vol(0.7f);

            // Plays at the walkie's position and parents the source to the walkie, so the voice
            // moves with it. A positive maxDur also turns on the random start point.
            void Say(AudioClip c, bool filter, float maxDur)
            {
                if (c == null) return;
                BinauralSource src = Spatial.Play(c, walkie.transform.position, vol, 0.8f, 12f, default,
                    maxDur, maxDur > 0f, null, filter);
                if (src != null) src.transform.SetParent(walkie.transform, true);
            }

            Plugin.Log.LogInfo("Walkie call: " + voice.name);
            Say(start, false, 0f);
            // The voice starts at 80% of the start beep's length, or after 0.1 seconds when there
            // is no beep.
            yield return new WaitForSeconds(start != null ? start.length * 0.8f : 0.1f);
            // Borrowed clips are cut to 2.5 to 4 seconds, or the clip length if that is shorter.
            float keep = filtered ? Mathf.Min(voice.length, R(2.5f, 4f)) : voice.length;
            Say(voice, filtered, filtered ? keep : 0f);
            // The stop beep comes 0.6 seconds after a filtered voice, or right after a custom one.
            yield return new WaitForSeconds(keep + (filtered ? 0.6f : 0f));
            Say(stop, false, 0f);
        }

        // ------------------------------------------------------------- listening

        /// <summary>Everything goes almost silent for a few seconds, then something whispers or
        /// breathes right by you, and sometimes it hits.</summary>
        private IEnumerator Hush(PlayerControllerB p)
        {
            // Stores the listener volume and an 8-second deadline before lowering anything, so
            // HushSafety can put it back.
            float prev = AudioListener.volume;
            hushRestore = prev;
            hushing = true;
            hushSafetyAt = Time.time + 8f;
            // Fades the whole listener to 3% over 0.4 seconds.
            for (float t = 0; t < 0.4f; t += Time.deltaTime)
            {
                AudioListener.volume = Mathf.Lerp(prev, prev * 0.03f, t / 0.4f);
                yield return null;
            }
            AudioListener.volume = prev * 0.03f;
            // Holds near-silence for 2.6 to 3.8 seconds. The whole hush ends by 4.2 seconds, well
            // inside the 8-second safety window.
            yield return new WaitForSeconds(R(2.6f, 3.8f));
            AudioListener.volume = prev;
            hushing = false;
            // Whisper, then breath, then a built-in breath clip.
            AudioClip breath = CustomSounds.Pick("whisper") ?? CustomSounds.Pick("breath") ?? Pick(SoundBank.Breaths);
            WhisperUnlocatable(p, breath, 1f, false);
            // Half the time a hit follows after 1.4 seconds, or after 60% of the breath clip if
            // that is shorter.
            if (rng.Next(2) == 0)
            {
                yield return new WaitForSeconds(Mathf.Min(1.4f, breath.length * 0.6f));
                PlayJumpHit(p);
            }
        }

        /// <summary>
        /// Called at the top of every Update, even before the director is ready. It restores the
        /// stored volume once a hush has passed its deadline, which covers a hush coroutine that
        /// stopped mid-fade.
        /// </summary>
        private void HushSafety() { if (hushing && Time.time > hushSafetyAt) { AudioListener.volume = hushRestore; hushing = false; } }

        /// <summary>
        /// Immediate restore, used when the component is disabled.
        /// </summary>
        private void HushRestoreNow() { if (hushing) { AudioListener.volume = hushRestore; hushing = false; } }

        // ------------------------------------------------------------- ship knocks

        /// <summary>Something knocks on the ship door from outside while you're in the landed
        /// ship with the doors shut, or walks around the hull, unless another player is
        /// standing by the door.</summary>
        private void ShipKnocks(PlayerControllerB p)
        {
            // Needs the config switch and either a custom knock or at least one game wall-slam
            // clip.
            if (!Plugin.ShipKnocks.Value || (!CustomSounds.Has("knock") && GameSounds.WallSlams.Count == 0)) return;
            // Only while the round is active and the player is in the ship room.
            bool eligible = Dread.Active && p != null && p.isInHangarShipRoom && !p.isInsideFactory;
            TimeOfDay tod = TimeOfDay.Instance;
            // Waits until half the day has passed. Only ineligibility clears the schedule.
            if (!eligible || tod == null || tod.normalizedTimeOfDay < 0.5f)
            {
                if (!eligible) nextKnock = -1f;
                return;
            }
            // The first knock waits 45 to 150 seconds after the player becomes eligible.
            if (nextKnock < 0f) { nextKnock = Time.time + R(45f, 150f); return; }
            if (Time.time < nextKnock || busy) return;
            float min = Plugin.ShipKnockMinInterval.Value;
            float max = Mathf.Max(min, Plugin.ShipKnockMaxInterval.Value);
            // The schedule moves on before the ship checks below, so a knock skipped for those
            // reasons waits a full interval again.
            nextKnock = Time.time + R(min, max);
            StartOfRound sor = StartOfRound.Instance;
            // Only with the ship landed and its doors shut.
            if (sor == null || !sor.shipHasLanded || !sor.hangarDoorsClosed) return;
            Transform outside = sor.outsideDoorPosition;
            // Falls back to the HangarShipDoor's own outside point when StartOfRound has none.
            if (outside == null)
            {
                if (shipDoor == null) shipDoor = FindObjectOfType<HangarShipDoor>();
                outside = shipDoor != null ? shipDoor.outsideDoorPoint : null;
            }
            if (outside == null) return;
            // Any other living, controlled player within 6 m of the outside door point (36 is 6²)
            // cancels this knock.
            foreach (PlayerControllerB q in sor.allPlayerScripts)
                if (q != null && q != p && q.isPlayerControlled && !q.isPlayerDead
                    && (q.transform.position - outside.position).sqrMagnitude < 36f) return;
            Vector3 at = outside.position + Vector3.up * 1.3f;
            // When circling is enabled and a step clip exists, two times in five footsteps walk
            // around the hull instead.
            if (Plugin.ShipCircling.Value
                && (CustomSounds.Has("stepg") || CustomSounds.Has("steps") || CustomSounds.Has("stepc"))
                && rng.Next(5) < 2)
            {
                StartCoroutine(Circling(p, outside.position));
                return;
            }
            StartCoroutine(Knocking(at));
        }

        /// <summary>A few spaced-out hits of the game's wall-slam sounds when the pack has no
        /// knock of its own, otherwise the pack's knock.</summary>
        private IEnumerator Knocking(Vector3 pos)
        {
            // Without a custom knock, 2 to 4 game wall slams play, 1.1 to 2.2 seconds apart, each
            // at a random 75–100% volume.
            if (!CustomSounds.Has("knock") && GameSounds.WallSlams.Count > 0)
            {
                Plugin.Log.LogInfo("Something is slamming into the ship door");
                int n = rng.Next(2, 5);
                for (int i = 0; i < n; i++)
                {
                    Spawn(Pick(GameSounds.WallSlams.ToArray()), pos, Vol(R(0.75f, 1f)), 1, 2f, 35f, true);
                    yield return new WaitForSeconds(R(1.1f, 2.2f));
                }
                yield break;
            }
            Plugin.Log.LogInfo("Something is knocking on the ship door");
            // A single custom knock clip.
            Spawn(CustomSounds.Pick("knock"), pos, Vol(1f), 1, 2f, 30f, true);
        }

        // ------------------------------------------------------------- nerve scaling

        /// <summary>Scales event intervals by the game's own insanity level: 1 while you're
        /// sane, down to 0.5 when it's maxed.</summary>
        private float InsanityFactor()
        {
            // Reads the director's player, not the one passed to the event.
            PlayerControllerB who = Dread != null ? Dread.Player : null;
            if (!Plugin.InsanityScaling.Value || who == null) return 1f;
            // Insanity as a fraction of the maximum, with the maximum treated as at least 1 to
            // avoid dividing by zero. For example, 30 of 60 gives 0.5, and the factor becomes
            // 0.75.
            float f = Mathf.Clamp01(who.insanityLevel / Mathf.Max(1f, who.maxInsanityLevel));
            return Mathf.Lerp(1f, 0.5f, f);
        }

        // ------------------------------------------------------------- main loop

        private float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

        /// <summary>
        /// The first call uses a shorter window with no insanity scaling. With limits of 60 and 180
        /// s, the first fake-out comes after 30–108 s and later ones after 60–180 s times the
        /// factor.
        /// </summary>
        private void ScheduleUnease(bool first = false)
        {
            float lo = Plugin.UneaseMinInterval.Value, hi = Mathf.Max(lo, Plugin.UneaseMaxInterval.Value);
            nextUnease = Time.time + (first ? R(lo * 0.5f, hi * 0.6f) : R(lo, hi) * InsanityFactor());
        }

        /// <summary>
        /// The first jumpscare comes after 0.6×min to 0.8×max. Jumpscares never use insanity
        /// scaling.
        /// </summary>
        private void ScheduleJumpscare(bool first = false)
        {
            float lo = Plugin.JumpscareMinInterval.Value, hi = Mathf.Max(lo, Plugin.JumpscareMaxInterval.Value);
            nextJumpscare = Time.time + (first ? R(lo * 0.6f, hi * 0.8f) : R(lo, hi));
        }

        /// <summary>
        /// Both timers count from the moment the component starts. Entering the facility doesn't
        /// reset them, but the 40-second grace period in Update still applies.
        /// </summary>
        private void Start()
        {
            ScheduleUnease(first: true);
            ScheduleJumpscare(first: true);
        }

        // ------------------------------------------------------------- situations
        // Events tied to where you are: a closed door in front of you, a dark corridor
        // ahead, a steam plume around you.

        private static long SpotKey(Vector3 v, float cell) =>
            ((long)Mathf.RoundToInt(v.x / cell) & 0xFFFFF)
            | (((long)Mathf.RoundToInt(v.y / cell) & 0xFFFFF) << 20)
            | (((long)Mathf.RoundToInt(v.z / cell) & 0xFFFFF) << 40);

        /// <summary>
        /// Per-frame entry point. It runs the three outdoor and ship schedulers first, then the
        /// inside events, which need the player in the facility, low threat and a grace period.
        /// </summary>
        private void Update()
        {
            // Runs before the readiness check, so a pending volume restore happens even while
            // events are paused.
            HushSafety();
            if (Dread == null || !Dread.Ready || !Plugin.ScaresEnabled.Value) return;
            PlayerControllerB p = Dread.Player;
            // Each scheduler has its own try block, so an exception in one doesn't skip the
            // others.
            try { ShipKnocks(p); } catch (Exception e) { Plugin.Log.LogDebug("Ship knocks failed: " + e.Message); }
            try { OutsideHaunts(p); } catch (Exception e) { Plugin.Log.LogDebug("Outside events failed: " + e.Message); }
            try { WeatherHaunts(p); } catch (Exception e) { Plugin.Log.LogDebug("Weather events failed: " + e.Message); }

            bool inside = Dread.Active && p != null && p.isInsideFactory && !p.isInHangarShipRoom;
            Interior.Poll();
            // On the first active frame, rebuilds the game sound lists, refreshes Spatial and
            // forgets which situation spots were used.
            if (Dread.Active && !wasActive)
            {
                GameSounds.Build();
                Spatial.Refresh();
                ClearSituationMemory();
            }
            wasActive = Dread.Active;
            // Outside the facility, inside events stop and the entry time resets.
            if (!inside) { insideSince = -1; return; }
            if (insideSince < 0f) insideSince = Time.time;

            // The presence cue doesn't depend on busy, so it can play during another event.
            if (Plugin.BehindYouCue.Value && Dread.ThreatBehindYou && Time.time >= nextBehindCue)
            {
                nextBehindCue = Time.time + 40f;
                Play2D(SoundBank.Presence, 0.55f);
            }

            // Inside events need threat below 0.15 and more than 40 seconds since entering.
            bool safe = Dread.Threat < 0.15f && Time.time - insideSince > 40f;
            if (busy || !safe) return;

            // The 20-second check is always met here because of the 40-second rule above. When a
            // situation starts, nothing else is tried this frame.
            if (Time.time - insideSince > 20f)
                try { if (Situations(p)) return; } catch (Exception e) { Plugin.Log.LogDebug("Situations failed: " + e.Message); }
            // A jumpscare also pushes the fake-out timer back, so one doesn't follow straight
            // after.
            if (Time.time >= nextJumpscare)
            {
                ScheduleJumpscare();
                ScheduleUnease();
                StartCoroutine(Jumpscare(p));
            }
            else if (Time.time >= nextUnease)
            {
                ScheduleUnease();
                StartCoroutine(Unease(p));
            }
        }

        private IEnumerator Unease(PlayerControllerB p)
        {
            // Holds busy until the 5-second tail at the end.
            busy = true;
            List<string> options = new List<string>();
            bool built = GameSounds.Built;
            // Adds a candidate weight times, which makes the pick weighted. Unavailable candidates
            // and the last four picks are left out.
            void Add(string name, bool available, int weight = 2)
            {
                if (!available || recent.Contains(name)) return;
                for (int i = 0; i < weight; i++) options.Add(name);
            }
            // Steps and breath need no pack clip, so the pool is rarely empty. The fallback below
            // covers the case where both were recent.
            Add("steps", true, 3);
            Add("skitter", built && GameSounds.SpiderSteps.Count > 0, 2);
            Add("girl", built && GameSounds.GirlBreath != null, 3);
            Add("springs", built && GameSounds.Springs.Count > 0, 3);
            Add("thumper", built && GameSounds.ThumperRoars.Count > 0, 2);
            Add("chitter", built && GameSounds.BugChitter.Count > 0, 2);
            Add("baby", built && GameSounds.BabyCry.Count > 0, 2);
            Add("nutcracker", built && GameSounds.NutcrackerTurn.Count > 0, 2);
            Add("dog", built && GameSounds.DogBreath != null, 1);
            Add("flea", built && GameSounds.FleaShriek.Count > 0, 2);
            Add("jester", built && GameSounds.JesterTheme != null, 2);
            Add("neck", built && GameSounds.NeckCrack != null, 1);
            Add("turret", built && GameSounds.TurretDetect != null, 1);
            Add("mine", built && GameSounds.MinePress != null, 1);
            Add("insanity", built && GameSounds.InsanityMusic.Count > 0, 1);
            Add("whisper", CustomSounds.Has("whisper"), 4);
            Add("distant", CustomSounds.Has("distant"), 3);
            Add("breath", true, CustomSounds.Has("breath") ? 2 : 1);
            StartOfRound sor = StartOfRound.Instance;
            Add("follower", Plugin.Follower.Value && (CustomSounds.Has("stepc") ||
                (sor != null && sor.footstepSurfaces != null && sor.footstepSurfaces.Length > 0)), 3);
            // These availability checks run the real search. The event itself searches again, so
            // the door, wall or walkie it uses may differ from the one tested here.
            Add("door", Plugin.Doors.Value && PickDoor(p, 5f, 24f) != null, 3);
            Add("crawl", Plugin.CeilingCrawl.Value && (GameSounds.VentCrawl != null || CustomSounds.Has("crawl")), 2);
            Add("musicbox", Plugin.MusicBox.Value && CustomSounds.Has("musicbox"), 1);
            Add("radio", Plugin.Radio.Value && FindWalkie(p) != null, 3);
            Add("handle", Plugin.HandleRattle.Value && CustomSounds.Has("handle") && PickDoor(p, 1.5f, 7f) != null, 3);
            Add("scratch", Plugin.WallScratch.Value && CustomSounds.Has("scratch") && FindWallBeside(p, out _), 3);
            Add("drag", Plugin.Dragging.Value && CustomSounds.Has("drag"), 2);
            Add("runner", Plugin.Runner.Value && StepClip(p) != null, 2);
            Add("bulb", Plugin.LightBulb.Value && CustomSounds.Has("bulb"), 2);
            Add("steam", Plugin.SteamPipe.Value && CustomSounds.Has("steam"), 1);
            Add("callout", Plugin.CallOut.Value && CustomSounds.Has("callout"), 3);
            if (options.Count == 0) options.Add("steps");
            // Weighted random pick. With steps at weight 3 and whisper at weight 4, for example,
            // whisper is chosen 4 times in 7.
            string pick = options[rng.Next(options.Count)];
            recent.Add(pick);
            // Keeps only the last four picks.
            if (recent.Count > 4) recent.RemoveAt(0);
            Plugin.Log.LogInfo("Fake-out: " + pick);

            switch (pick)
            {
                case "steps":
                    if (GameSounds.ButlerSteps.Count > 0)
                    {
                        // Game butler steps: 6 steps closing from 11 m to 4 m, 0.55 seconds apart.
                        yield return StepSequence(p, GameSounds.ButlerSteps, 6, 0.55f, 11f, 4f, 0.8f);
                    }
                    else
                    {
                        // Without butler steps, one slow step clip plays 5 m behind.
                        PlayBehind(p, Pick(SoundBank.StepsSlow), 0.85f, 5f, 0.6f);
                    }
                    break;
                case "skitter":
                    yield return StepSequence(p, GameSounds.SpiderSteps, 10, 0.13f, 8f, 4f, 0.7f, overhead: true); break;
                case "girl": PlayBehind(p, GameSounds.GirlBreath, 0.8f, 1.6f, 0.4f, 6f); break;
                case "springs": PlayBehind(p, PickL(GameSounds.Springs), 0.9f, 6f, 0.5f); break;
                case "thumper": PlayAround(p, PickL(GameSounds.ThumperRoars), 0.8f, 22f); break;
                case "chitter": PlaySide(p, PickL(GameSounds.BugChitter), 0.8f, 7f); break;
                case "baby": PlayAround(p, PickL(GameSounds.BabyCry), 0.75f, 18f); break;
                case "nutcracker": PlayBehind(p, PickL(GameSounds.NutcrackerTurn), 0.9f, 7f, 0.5f); break;
                case "dog": PlayBehind(p, GameSounds.DogBreath, 0.7f, 4f, 0.5f, 5f); break;
                case "flea": PlayAbove(p, PickL(GameSounds.FleaShriek), 0.85f); break;
                case "jester": PlayAround(p, GameSounds.JesterTheme, 0.7f, 16f, R(2.5f, 4.5f), true); break;
                case "neck": PlayAround(p, GameSounds.NeckCrack, 0.9f, 14f); break;
                case "turret": PlaySide(p, GameSounds.TurretDetect, 0.9f, 9f); break;
                // Spatial 0.6 is above 0.5, so this also goes through Spatial. The click sounds
                // 0.2 m below the feet.
                case "mine": Spawn(GameSounds.MinePress, p.transform.position + Vector3.down * 0.2f, Vol(1f), 0.6f, 1f, 8f, false); break;
                // Spatial 0 makes this a flat sound at the player, cut to 7 seconds.
                case "insanity": Play2D(PickL(GameSounds.InsanityMusic), 0.5f, 7f); break;
                case "handle": yield return HandleRattle(p); break;
                case "scratch": yield return WallScratch(p); break;
                case "drag": yield return Dragging(p); break;
                case "runner": yield return Runner(p); break;
                // The bulb coroutine runs on its own; Unease waits only 4 seconds of it.
                case "bulb": StartCoroutine(BulbPop(p)); yield return new WaitForSeconds(4f); break;
                case "steam": yield return SteamBurst(p); break;
                case "callout": yield return CallOut(p, 16f, 26f); break;
                case "follower": yield return Follower(p); break;
                case "door": yield return DoorHaunt(p); break;
                // CeilingCrawl returns immediately, so fixed waits stand in for the sound's
                // length.
                case "crawl": CeilingCrawl(p); yield return new WaitForSeconds(6f); break;
                case "musicbox": MusicBox(p); yield return new WaitForSeconds(10f); break;
                case "radio": yield return RadioCall(p); break;
                case "whisper": WhisperUnlocatable(p, CustomSounds.Pick("whisper"), 0.85f, false); break;
                case "distant": PlayAround(p, CustomSounds.Pick("distant"), 1f, 16f); break;
                default:
                    PlayBehind(p, CustomSounds.Pick("breath") ?? Pick(SoundBank.Breaths), 0.8f, 1.3f, 0.4f);
                    break;
            }
            // A 5-second tail before busy clears keeps the next event from following at once.
            yield return new WaitForSeconds(5f);
            busy = false;
        }

        /// <summary>Footsteps closing in from behind you (or overhead).</summary>
        private IEnumerator StepSequence(PlayerControllerB p, List<AudioClip> clips, int count,
            float interval, float startDist, float endDist, float vol, bool overhead = false)
        {
            // All steps come from roughly behind the view, with a fixed sideways lean of up to
            // ±0.4 chosen once.
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            Vector3 back = -cam.forward; back.y = 0; back.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, back) * R(-0.4f, 0.4f);
            Vector3 dir = (back + side).normalized;
            // The origin is captured once, so the steps close on the spot where the player
            // started.
            Vector3 origin = cam.position;
            for (int i = 0; i < count; i++)
            {
                // t runs from 0 to 1 across the steps. A single step uses t = 1, which is the end
                // distance.
                float t = count > 1 ? (float)i / (count - 1) : 1f;
                float dist = Mathf.Lerp(startDist, endDist, t);
                // Overhead steps sit 2.2 m above the eye, otherwise 1.4 m below it near the floor.
                // For 6 steps from 11 m to 4 m the distances are 11, 9.6, 8.2, 6.8, 5.4 and 4.
                Vector3 pos = origin + dir * dist + (overhead ? Vector3.up * 2.2f : Vector3.down * 1.4f);
                // Volume rises from 60% to 100% of vol as the steps get closer.
                Spawn(PickL(clips), pos, Vol(vol * Mathf.Lerp(0.6f, 1f, t)), 1, 1.5f, 30f, true);
                yield return new WaitForSeconds(interval * R(0.85f, 1.15f));
            }
        }

        private IEnumerator Jumpscare(PlayerControllerB p)
        {
            busy = true;
            // Kinds 0–2, plus the hush as kind 3 when it is enabled.
            int kind = rng.Next(Plugin.Hush.Value ? 4 : 3);
            bool lights = Plugin.FlickerLights.Value;
            Plugin.Log.LogInfo("Jumpscare #" + kind);

            if (kind == 0) // lights die twice, then something slams into you
            {
                // A half-second flicker, then a power-down sound, then a full blackout.
                if (lights) yield return Flicker(p, 0.5f);
                if (CustomSounds.Has("powerdown")) PlayAbove(p, CustomSounds.Pick("powerdown"), 1f);
                else if (GameSounds.PowerOff != null) Play2D(GameSounds.PowerOff, 0.9f);
                // The hit lands 1 to 2.2 seconds into the darkness.
                if (lights) BlackoutStart(p);
                yield return new WaitForSeconds(R(1f, 2.2f));
                PlayJumpHit(p);
                yield return new WaitForSeconds(1.6f);
                // Lights return after 1.6 seconds with a short flicker.
                if (lights) { BlackoutEnd(); yield return Flicker(p, 0.35f); }
            }
            else if (kind == 1) // lights out, for real; something breathes close behind
            {
                // In kind 1 the lights stay out for 1.8 to 2.6 seconds before the breathing.
                if (GameSounds.PowerOff != null) Play2D(GameSounds.PowerOff, 0.8f);
                if (lights)
                {
                    BlackoutStart(p);
                    yield return new WaitForSeconds(R(1.8f, 2.6f));
                    BlackoutEnd();
                }
                yield return new WaitForSeconds(R(0.5f, 1f));
                // Uses the game's girl breath half the time, or always when there is no custom
                // breath clip.
                if (GameSounds.GirlBreath != null && (rng.Next(2) == 0 || !CustomSounds.Has("breath")))
                    PlayBehind(p, GameSounds.GirlBreath, 1f, 0.9f, 0.2f, 4f);
                else PlayBehind(p, CustomSounds.Pick("breath") ?? Pick(SoundBank.Breaths), 1f, 0.9f, 0.25f);
                yield return new WaitForSeconds(2.2f);
                // The spring sound 2.2 seconds later is the last beat.
                if (GameSounds.Springs.Count > 0) PlayBehind(p, PickL(GameSounds.Springs), 1f, 2f, 0.3f);
            }
            else if (kind == 3)
            {
                yield return Hush(p);
            }
            else // heavy footsteps rushing you, lights cut, something hits you
            {
                // Butler steps when they're loaded, otherwise the stock run clip.
                if (GameSounds.ButlerSteps.Count > 0)
                    yield return StepSequence(p, GameSounds.ButlerSteps, 10, 0.2f, 14f, 1.2f, 1f);
                else
                {
                    AudioClip step = Pick(SoundBank.StepsRush);
                    PlayBehind(p, step, 1f, 6f, 0.7f);
                    // Without butler steps, the rush clip plays behind, and the blackout and hit
                    // come about 0.95 seconds before it ends, but at least 0.5 seconds in.
                    yield return new WaitForSeconds(Mathf.Max(0.5f, step.length - 0.95f));
                }
                // The lights cut at the moment of the hit and return after 1.2 seconds with a
                // flicker.
                if (lights) BlackoutStart(p);
                PlayJumpHit(p);
                yield return new WaitForSeconds(1.2f);
                if (lights) { BlackoutEnd(); yield return Flicker(p, 0.3f); }
            }
            // The 4-second tail keeps busy set.
            yield return new WaitForSeconds(4f);
            busy = false;
        }

        private void PlayJumpHit(PlayerControllerB p)
        {
            // Usually the pack's own jump/bang pair, otherwise the game's borrowed hits.
            if (CustomSounds.Has("jump") && (GameSounds.JumpHits.Count == 0 || rng.Next(3) > 0))
            {
                // A custom jump clip plays two times in three when game hits also exist.
                Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
                Vector3 side = rng.Next(2) == 0 ? cam.right : -cam.right;
                // Plays at ear distance: 0.55 m to one side and 0.35 m behind the camera.
                Spatial.Play(CustomSounds.Pick("jump"), cam.position + side * 0.55f - cam.forward * 0.35f, Vol(1f), 0.8f, 15f);
                // A quieter bang 2 m behind follows at the same moment.
                PlayBehind(p, CustomSounds.Pick("bang") ?? Pick(SoundBank.Bangs), 0.6f, 2f, 0.6f);
            }
            else if (GameSounds.JumpHits.Count > 0)
            {
                // The game's borrowed hit plays behind and is capped at 2.2 seconds, with a flat
                // bang on top.
                PlayBehind(p, PickL(GameSounds.JumpHits), 1f, 1.2f, 0.6f, 2.2f);
                Play2D(CustomSounds.Pick("bang") ?? Pick(SoundBank.Bangs), 0.55f);
            }
            else Play2D(Pick(SoundBank.JumpHits), 1f);
        }

        /// <summary>
        /// Alternates dark for 0.04–0.12 seconds and lit for 0.03–0.1 seconds until the duration
        /// passes. Each cycle ends with BlackoutEnd, so the lights are on when it returns.
        /// </summary>
        private IEnumerator Flicker(PlayerControllerB p, float duration)
        {
            float end = Time.time + duration;
            while (Time.time < end)
            {
                BlackoutStart(p);
                yield return new WaitForSeconds(R(0.04f, 0.12f));
                BlackoutEnd();
                yield return new WaitForSeconds(R(0.03f, 0.1f));
            }
        }

        private void BlackoutStart(PlayerControllerB p)
        {
            try
            {
                Vector3 at = p.transform.position;
                RoundManager rm = RoundManager.Instance;
                // Records every powered light within 30 m (900 is 30²). An entry already in the
                // map keeps its first recorded state.
                if (rm != null && rm.allPoweredLights != null)
                    foreach (Light l in rm.allPoweredLights)
                        if (l != null && !forcedOff.ContainsKey(l) && (l.transform.position - at).sqrMagnitude < 900f)
                            forcedOff[l] = l.enabled;
                // The helmet lamp and any carried flashlight's bulb and glow go dark as well.
                AddLight(p.helmetLight);
                foreach (GrabbableObject item in p.ItemSlots)
                    if (item is FlashlightItem fl) { AddLight(fl.flashlightBulb); AddLight(fl.flashlightBulbGlow); }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Blackout failed: " + e.Message); }
        }

        /// <summary>
        /// Keeps the first recorded state, so calling it again doesn't store the forced-off value
        /// as the original.
        /// </summary>
        private void AddLight(Light l) { if (l != null && !forcedOff.ContainsKey(l)) forcedOff[l] = l.enabled; }

        private void BlackoutEnd()
        {
            // Puts each light back to its recorded state, skipping lights destroyed meanwhile.
            foreach (var kv in forcedOff) if (kv.Key != null) kv.Key.enabled = kv.Value;
            forcedOff.Clear();
        }

        private void LateUpdate()
        {
            // Runs after every Update in the frame and turns recorded lights off again, so
            // anything that switched them back on this frame is overridden.
            if (forcedOff.Count == 0) return;
            foreach (var kv in forcedOff) if (kv.Key != null) kv.Key.enabled = false;
        }

        private void OnDisable()
        {
            // Restores lights and listener volume if the component is disabled mid-event.
            BlackoutEnd();
            HushRestoreNow();
        }

        /// <summary>
        /// Expects a non-empty array.
        /// </summary>
        private AudioClip Pick(AudioClip[] arr) => arr[rng.Next(arr.Length)];

        /// <summary>
        /// Returns null for an empty list. Spawn ignores a null clip.
        /// </summary>
        private AudioClip PickL(List<AudioClip> l) => l.Count > 0 ? l[rng.Next(l.Count)] : null;

        /// <summary>
        /// Scales every event volume by the scare and master volume settings.
        /// </summary>
        private float Vol(float v) => v * Plugin.ScareVolume.Value * Plugin.MasterVolume.Value;

        private void Play2D(AudioClip clip, float vol, float maxDuration = 0f)
        {
            // A flat 2D source at the player, or at the origin when there is no player.
            Spawn(clip, Dread.Player != null ? Dread.Player.transform.position : Vector3.zero,
                Vol(vol), 0f, 1f, 10f, false, maxDuration);
        }

        private void PlayBehind(PlayerControllerB p, AudioClip clip, float vol, float dist,
            float sideJitter, float maxDuration = 0f)
        {
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            // The flattened backward direction, so the sound stays level however the player looks.
            Vector3 back = -cam.forward; back.y = 0; back.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, back) * R(-sideJitter, sideJitter);
            // For example, a jitter of 0.4 and a distance of 1.3 place the sound 1.3 m behind, up
            // to about 22° off centre, and 0.4 m below the eye.
            Vector3 pos = cam.position + (back + side).normalized * dist + Vector3.down * 0.4f;
            Spawn(clip, pos, Vol(vol), 1, 1f, 30f, true, maxDuration);
        }

        private void PlaySide(PlayerControllerB p, AudioClip clip, float vol, float dist)
        {
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            Vector3 right = cam.right; right.y = 0; right.Normalize();
            // Picks left or right at random, leaning slightly back by subtracting 0.4 of the
            // forward direction.
            Vector3 dir = (rng.Next(2) == 0 ? right : -right) - cam.forward * 0.4f;
            Vector3 pos = cam.position + dir.normalized * dist;
            Spawn(clip, pos, Vol(vol), 1, 1.5f, 30f, true);
        }

        private void PlayAbove(PlayerControllerB p, AudioClip clip, float vol)
        {
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            Vector3 back = -cam.forward; back.y = 0; back.Normalize();
            // 2.5 m above the eye and 1.5 m behind.
            Spawn(clip, cam.position + Vector3.up * 2.5f + back * 1.5f, Vol(vol), 1, 1f, 20f, true);
        }

        private void PlayAround(PlayerControllerB p, AudioClip clip, float vol, float dist,
            float maxDuration = 0f, bool randomStart = false)
        {
            float ang = R(0f, Mathf.PI * 2f);
            // A random bearing at the given distance, from 1 m below to 3 m above the feet.
            Vector3 at = p.transform.position + new Vector3(Mathf.Cos(ang) * dist, R(-1f, 3f), Mathf.Sin(ang) * dist);
            // A slow drift sideways past you, so the sound doesn't sit dead still.
            Vector3 drift = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)) *
                (rng.Next(2) == 0 ? 1f : -1f) * R(0.8f, 1.8f);
            // The 5 m to 60 m rolloff keeps these far sounds audible.
            Spawn(clip, at, Vol(vol), 1, 5f, 60f, true, maxDuration, randomStart, drift);
        }

        private IEnumerator FadeOutAfter(AudioSource src, float after)
        {
            yield return new WaitForSeconds(after);
            // Fades linearly to silence over 0.8 seconds, then stops. The null checks cover a
            // source destroyed during the fade.
            float v0 = src != null ? src.volume : 0f;
            for (float t = 0; t < 0.8f && src != null; t += Time.deltaTime)
            {
                src.volume = Mathf.Lerp(v0, 0f, t / 0.8f);
                yield return null;
            }
            if (src != null) src.Stop();
        }

        private void Spawn(AudioClip clip, Vector3 pos, float vol, float spatial, float minD,
            float maxD, bool reverb, float maxDuration = 0f, bool randomStart = false,
            Vector3 drift = default)
        {
            // Every caller can pass a null clip safely; nothing plays.
            if (clip == null) return;
            // Positional sounds go through the spatial system; only flat 2D ones get a plain
            // audio source here.
            if (spatial > 0.5f)
            {
                // Min distance is at least 0.8 m here. The reverb flag isn't passed on this path.
                Spatial.Play(clip, pos, vol, Mathf.Max(0.8f, minD), maxD, drift, maxDuration, randomStart);
                return;
            }

            // The flat path builds a temporary GameObject with a linear-rolloff source, no Doppler
            // effect and high priority.
            GameObject go = new GameObject("DA_Scare");
            go.transform.position = pos;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = spatial;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minD;
            src.maxDistance = maxD;
            src.dopplerLevel = 0f;
            // Volume is clamped to 0–1, because Vol can return more than 1.
            src.volume = Mathf.Clamp01(vol);
            src.priority = 30;

            // Cave reverb only while the player is inside the facility.
            if (reverb && Dread.Player != null && Dread.Player.isInsideFactory)
            {
                AudioReverbFilter f = go.AddComponent<AudioReverbFilter>();
                f.reverbPreset = AudioReverbPreset.Cave;
            }

            float len = clip.length;
            // A random start is used only when the clip is more than 1 second longer than the cap.
            // For a 20-second clip capped at 4 seconds, it starts somewhere in the first 15.5
            // seconds.
            if (randomStart && maxDuration > 0f && len > maxDuration + 1.0f)
                src.time = R(0f, len - maxDuration - 0.5f);
            src.Play();
            // A capped clip fades after the cap and its object is destroyed 1.5 seconds later.
            // Otherwise the object is destroyed 1.5 seconds after the clip ends.
            if (maxDuration > 0f && maxDuration < len)
            {
                StartCoroutine(FadeOutAfter(src, maxDuration));
                Destroy(go, maxDuration + 1.5f);
            }
            else
                Destroy(go, len + 1.5f);
        }

        private static AccessTools.FieldRef<T, bool> Ref<T>(string field) where T : class
        {
            // A failed binding is logged as a warning and yields null, which turns that check off
            // instead of throwing.
            try { return AccessTools.FieldRefAccess<T, bool>(field); }
            catch (Exception e) { Plugin.Log.LogWarning("Can't read " + typeof(T).Name + "." + field + ": " + e.Message); return null; }
        }

        /// <summary>
        /// Filled by RefreshSceneCache, which rescans at most every 20 seconds.
        /// </summary>
        private TerminalAccessibleObject[] bigDoors;
        private SteamValveHazard[] valves;
        private Light[] sceneLights;
        /// <summary>
        /// Fog volume cache for LowVisibility, rescanned when older than 20 seconds.
        /// </summary>
        private LocalVolumetricFog[] fogVolumes;
        private float sceneCachedAt = -999f;
        private float fogCachedAt = -999f;
        /// <summary>
        /// LowVisibility reuses lowVisCached for 3 seconds between checks.
        /// </summary>
        private float visCheckedAt = -999f;
        /// <summary>
        /// The last logged reason, so a visibility change is logged only once.
        /// </summary>
        private string lastVisReason = "";
        private bool lowVisCached;
        /// <summary>
        /// Spots that already hosted a situation. Keys are instance IDs for doors and valves and
        /// SpotKey grid cells for dark spots. Cleared at the start of each active round.
        /// </summary>
        private readonly HashSet<long> usedSpots = new HashSet<long>();
        /// <summary>
        /// The last three situation kinds, avoided by PickSit.
        /// </summary>
        private readonly List<string> recentSit = new List<string>();
        /// <summary>
        /// Seconds the player has stayed in each kind of spot, counted in half-second ticks.
        /// </summary>
        private float doorDwell, darkDwell, steamDwell;
        /// <summary>
        /// The last situation kind logged, so the debug log notes only changes.
        /// </summary>
        private string lastSituation = "";
        /// <summary>
        /// -1 means no weather event is scheduled. It uses the same rules as nextOutside.
        /// </summary>
        private float nextWeather = -1f;
        /// <summary>
        /// The last three weather event keys, avoided by WeatherEvent.
        /// </summary>
        private readonly List<string> recentWeather = new List<string>();
        /// <summary>
        /// The weather last announced in the log.
        /// </summary>
        private string lastWeatherLogged = "";

        /// <summary>Finds big doors, valves and non-directional scene lights again, at most
        /// every 20 seconds.</summary>
        private void RefreshSceneCache()
        {
            // At most one scan every 20 seconds. ClearSituationMemory resets the time so the next
            // tick rescans.
            if (Time.time - sceneCachedAt < 20f) return;
            sceneCachedAt = Time.time;
            // A failed scan leaves the cache null, and the checks that use it then find nothing.
            try { bigDoors = FindObjectsOfType<TerminalAccessibleObject>(); } catch (Exception) { bigDoors = null; }
            try { valves = FindObjectsOfType<SteamValveHazard>(); } catch (Exception) { valves = null; }
            try
            {
                Light[] all = FindObjectsOfType<Light>();
                List<Light> lit = new List<Light>();
                // Keeps non-directional lights that aren't part of a held item or a player, so
                // helmet lamps and flashlights don't count as room lighting in IsLit.
                foreach (Light l in all)
                    if (l != null && l.type != LightType.Directional
                        && l.GetComponentInParent<GrabbableObject>() == null
                        && l.GetComponentInParent<PlayerControllerB>() == null) lit.Add(l);
                sceneLights = lit.ToArray();
            }
            catch (Exception) { sceneLights = null; }
        }

        private void ClearSituationMemory()
        {
            usedSpots.Clear();
            recentSit.Clear();
            // Forces the scene cache to refresh on the next tick.
            sceneCachedAt = -999f;
            doorDwell = darkDwell = steamDwell = 0f;
        }

        /// <summary>Checks twice a second whether you're standing in steam, facing a closed
        /// door or looking into a dark corridor. The longer you stay, the likelier a situation
        /// event starts there; each spot is used only once.</summary>
        private bool Situations(PlayerControllerB p)
        {
            // Called from Update, which stops the frame when this returns true.
            if (Time.time < nextSituationTick) return false;
            nextSituationTick = Time.time + 0.5f;
            RefreshSceneCache();
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            Vector3 doorPos = default, farSide = default, darkPoint = default, darkDir = default;
            bool big = false;
            long doorKey = 0, darkKey = 0, steamKey = 0;
            // Priority is steam first, then a closed door, then a dark corridor. A lower kind
            // isn't tested while a higher one holds.
            bool steam = Plugin.SteamEvents.Value && InSteam(p, out steamKey);
            bool door = !steam && Plugin.DoorEvents.Value
                && FacingClosedDoor(p, cam, out doorPos, out farSide, out big, out doorKey);
            bool dark = !steam && !door && Plugin.DarkDoorwayEvents.Value
                && LookingIntoDark(cam, out darkPoint, out darkDir, out darkKey);
            // A counter grows by 0.5 each tick while its kind holds and the spot hasn't been used,
            // and drops to 0 otherwise.
            steamDwell = steam && !usedSpots.Contains(steamKey) ? steamDwell + 0.5f : 0f;
            doorDwell = door && !usedSpots.Contains(doorKey) ? doorDwell + 0.5f : 0f;
            darkDwell = dark && !usedSpots.Contains(darkKey) ? darkDwell + 0.5f : 0f;
            // At most one counter is non-zero, because only one kind can hold in a tick.
            string now = steamDwell > 0f ? "steam"
                : doorDwell > 0f ? (big ? "big door" : "door")
                : darkDwell > 0f ? "dark doorway" : "";
            if (now != lastSituation)
            {
                if (Plugin.DebugLogging.Value && now != "") Plugin.Log.LogInfo("Situation: " + now);
                lastSituation = now;
            }
            // Nothing starts while the cooldown runs, but the dwell counters keep growing.
            if (now == "" || Time.time < situationCooldownUntil) return false;
            float meanWait, dwell;
            // Mean wait in seconds for each kind: 14 for steam, 28 for a door, 24 for the dark.
            if (steamDwell > 0f) { meanWait = 14f; dwell = steamDwell; }
            else if (doorDwell > 0f) { meanWait = 28f; dwell = doorDwell; }
            else { meanWait = 24f; dwell = darkDwell; }
            // The player must stay at least 1 second before anything can start.
            if (dwell < 1f) return false;
            // The chance grows with the time spent, clamped to 0.4–1.6 of the base rate.
            float ramp = Mathf.Clamp(dwell / 6f, 0.4f, 1.6f);
            // Chance per half-second tick. A door with 3 seconds of dwell, chance setting 1 and no
            // insanity gives 0.5/28 × 0.5, about 0.9% per tick. Dividing by the insanity factor
            // raises it as insanity climbs.
            float chance = 0.5f / meanWait * ramp * Mathf.Max(0f, Plugin.SituationChance.Value) / InsanityFactor();
            if (rng.NextDouble() > chance) return false;
            IEnumerator ev;
            if (steamDwell > 0f)
            {
                // Marks the spot used before the event starts, so it can't fire there again this
                // round.
                usedSpots.Add(steamKey);
                ev = SteamSituation(p);
            }
            else if (doorDwell > 0f)
            {
                usedSpots.Add(doorKey);
                ev = DoorSituation(p, doorPos, farSide, big);
            }
            else
            {
                usedSpots.Add(darkKey);
                ev = DarkSituation(p, darkPoint, darkDir);
            }
            float cooldown = Mathf.Max(10f, Plugin.SituationCooldown.Value);
            // The next situation waits between the cooldown and twice the cooldown, with a minimum
            // of 10 seconds.
            situationCooldownUntil = Time.time + R(cooldown, cooldown * 2f);
            // Pushes the next fake-out to at least 35 to 70 seconds from now.
            nextUnease = Mathf.Max(nextUnease, Time.time + R(35f, 70f));
            StartCoroutine(RunSituation(ev));
            return true;
        }

        /// <summary>Runs a started situation and releases the busy flag only when it really
        /// ends, so no second scare stacks on top of it.</summary>
        private IEnumerator RunSituation(IEnumerator ev)
        {
            // busy stays set for as long as the nested coroutine runs.
            busy = true;
            yield return ev;
            busy = false;
        }

        /// <summary>Picks the next situation, avoiding the last few used.</summary>
        private string PickSit(List<string> opts)
        {
            // Entries recently used are dropped. Duplicates in opts act as weights.
            List<string> fresh = new List<string>();
            foreach (string s in opts) if (!recentSit.Contains(s)) fresh.Add(s);
            // When every option was recent, the full list is used. An empty list returns null and
            // the caller skips the event.
            if (fresh.Count == 0) fresh = opts;
            if (fresh.Count == 0) return null;
            string pick = fresh[rng.Next(fresh.Count)];
            recentSit.Add(pick);
            // Remembers the last three picks.
            if (recentSit.Count > 3) recentSit.RemoveAt(0);
            return pick;
        }

        private bool FacingClosedDoor(PlayerControllerB p, Transform cam,
            out Vector3 pos, out Vector3 farSide, out bool big, out long key)
        {
            // Out values are set first so every early return leaves them defined.
            pos = farSide = default;
            big = false;
            key = 0;
            bool bestBig = false;
            Vector3 fwd = cam.forward;
            float best = 0f;
            Component bestC = null;

            // Scores one door candidate against the flattened view and keeps the best in the
            // enclosing locals.
            void Consider(Component r, bool isBig, float maxDist)
            {
                if (r == null || !r.gameObject.activeInHierarchy) return;
                Vector3 to = r.transform.position - cam.position;
                // Allowed height difference from the camera: 3.5 m for big doors, 2.2 m for normal
                // ones.
                if (Mathf.Abs(to.y) > (isBig ? 3.5f : 2.2f)) return;
                to.y = 0;
                float dist = to.magnitude;
                // Horizontal distance must be between 0.6 m and the door type's reach.
                if (dist < 0.6f || dist > maxDist) return;
                Vector3 f = fwd; f.y = 0;
                // Looking nearly straight up or down gives no usable forward direction.
                if (f.sqrMagnitude < 0.01f) return;
                f.Normalize();
                float align = Vector3.Dot(f, to / dist);
                // The door must be within about 37° of the view (cosine 0.8).
                if (align < 0.8f) return;
                // Alignment minus 0.05 per metre. A door at 2 m with alignment 0.95 scores 0.85,
                // and at 3.5 m it scores 0.775.
                float score = align - dist * 0.05f;
                if (score > best) { best = score; bestC = r; bestBig = isBig; }
            }

            // Shares the door cache and its 45-second rescan with PickDoor.
            if (doors == null || Time.time - doorsFoundAt > 45f)
            {
                doors = FindObjectsOfType<DoorLock>();
                doorsFoundAt = Time.time;
            }
            // Only closed DoorLocks within 3.8 m. Without the field ref, normal doors are skipped.
            if (doorOpened != null)
                foreach (DoorLock d in doors)
                {
                    if (d == null || !d.isActiveAndEnabled || doorOpened(d)) continue;
                    Consider(d, false, 3.8f);
                }
            // Big terminal doors must be closed and within 5 m. Their list comes from
            // RefreshSceneCache.
            if (bigDoors != null && bigDoorOpen != null)
                foreach (TerminalAccessibleObject g in bigDoors)
                {
                    if (g == null || !g.isBigDoor || bigDoorOpen(g)) continue;
                    Consider(g, true, 5f);
                }

            if (bestC == null) return false;
            big = bestBig;
            pos = bestC.transform.position;
            // The event height is kept 0.6 to 1.8 m above the player's feet, whatever the door's
            // pivot height.
            pos.y = Mathf.Clamp(pos.y, p.transform.position.y + 0.6f, p.transform.position.y + 1.8f);
            Vector3 away = pos - cam.position; away.y = 0; away.Normalize();
            // The far side is 1 m beyond the door along the view direction, or 1.6 m for big
            // doors.
            farSide = pos + away * (big ? 1.6f : 1f);
            // The door's instance ID marks this door as used.
            key = bestC.GetInstanceID();
            return true;
        }

        /// <summary>A closed door you were about to open: on the other side something knocks,
        /// tries the handle, scratches, breathes, whispers, slams into a big door, or walks
        /// away from it.</summary>
        private IEnumerator DoorSituation(PlayerControllerB p, Vector3 door, Vector3 far, bool big)
        {
            // Knock and handle get double weight. Handle is left out for big doors, and the thud
            // is only for big doors.
            List<string> opts = new List<string>();
            if (CustomSounds.Has("knock") || CustomSounds.Has("bang")) { opts.Add("knock"); opts.Add("knock"); }
            if (!big && CustomSounds.Has("handle")) { opts.Add("handle"); opts.Add("handle"); }
            if (CustomSounds.Has("scratch")) opts.Add("scratch");
            if (CustomSounds.Has("breath")) opts.Add("breath");
            if (CustomSounds.Has("whisper")) opts.Add("whisper");
            if (StepClip(p) != null) { opts.Add("walkaway"); opts.Add("walkaway"); }
            if (big && CustomSounds.Has("bang")) opts.Add("thud");
            string pick = PickSit(opts);
            // With no usable clip for any option, the situation ends without a sound.
            if (pick == null) yield break;

            string part = big ? "the big door" : "the door";
            // A point 35% of the way from the door to its far side, used as the door's surface.
            Vector3 surface = Vector3.Lerp(door, far, 0.35f);
            switch (pick)
            {
                case "knock":
                {
                    // In the manor a bang is preferred when available. Elsewhere a knock is
                    // preferred, with the bang as fallback.
                    AudioClip hit = Interior.Theme == "manor" && CustomSounds.Has("bang")
                        ? CustomSounds.Pick("bang")
                        : CustomSounds.Has("knock") ? CustomSounds.Pick("knock") : CustomSounds.Pick("bang");
                    Plugin.Log.LogInfo("Situation event: something knocks on " + part + " from the other side");
                    yield return new WaitForSeconds(R(0.2f, 1.2f));
                    Spawn(hit, surface, Vol(0.9f), 1, 1.5f, 30f, true);
                    yield return new WaitForSeconds(hit != null ? hit.length : 2f);
                    break;
                }
                case "handle":
                {
                    AudioClip rattle = CustomSounds.Pick("handle");
                    Plugin.Log.LogInfo("Situation event: someone tries the handle from the other side");
                    // The handle sound sits 0.3 m below the door point.
                    Spawn(rattle, door + Vector3.down * 0.3f, Vol(1f), 1, 1, 25f, true);
                    yield return new WaitForSeconds(rattle.length);
                    break;
                }
                case "scratch":
                {
                    AudioClip scratch = CustomSounds.Pick("scratch");
                    Plugin.Log.LogInfo("Situation event: something scratches at " + part);
                    // The scratch comes from 0.2 to 0.9 m below the surface point, and only close
                    // up.
                    Spawn(scratch, surface + Vector3.down * R(0.2f, 0.9f), Vol(0.85f), 1, 0.8f, 15f, false);
                    yield return new WaitForSeconds(scratch.length);
                    break;
                }
                case "breath":
                {
                    AudioClip breath = CustomSounds.Pick("breath");
                    Plugin.Log.LogInfo("Situation event: breathing right behind " + part);
                    // Breathing sits at the far side with a short 10 m range.
                    Spawn(breath, far, Vol(0.7f), 1, 0.8f, 10f, false);
                    yield return new WaitForSeconds(breath.length);
                    break;
                }
                case "whisper":
                {
                    AudioClip whisper = CustomSounds.Pick("whisper");
                    Plugin.Log.LogInfo("Situation event: a whisper through " + part);
                    Spawn(whisper, far, Vol(0.6f), 1, 0.8f, 10f, false);
                    yield return new WaitForSeconds(whisper.length);
                    break;
                }
                case "thud":
                {
                    AudioClip thud = CustomSounds.Pick("bang");
                    Plugin.Log.LogInfo("Situation event: something slams into the big door");
                    Spawn(thud, surface, Vol(1f), 1, 2f, 40f, true);
                    yield return new WaitForSeconds(thud.length);
                    break;
                }
                default:
                {
                    // Footsteps leave the far side of the door, fading as they go.
                    Plugin.Log.LogInfo("Situation event: footsteps walk away behind " + part);
                    // The flattened direction from the door to its far side.
                    Vector3 away = far - door;
                    away.y = 0;
                    away.Normalize();
                    Vector3 side = Vector3.Cross(Vector3.up, away);
                    // Walks away at an angle of 0.2 to 0.9 sideways to either side.
                    Vector3 dir = (away + side * (rng.Next(2) == 0 ? 1f : -1f) * R(0.2f, 0.9f)).normalized;
                    Vector3 here = far;
                    // Steps are placed at the player's floor height.
                    here.y = p.transform.position.y + 0.1f;
                    // 5 to 8 steps, 0.75 m apart. Volume falls from 0.95 toward 0.55 of the base.
                    for (int i = 0, n = rng.Next(5, 9); i < n && p != null && !p.isPlayerDead; i++)
                    {
                        here += dir * 0.75f;
                        Spawn(StepClip(p), here, Vol(Mathf.Lerp(0.95f, 0.55f, (float)i / n)), 1, 1.2f, 25f, false);
                        yield return new WaitForSeconds(R(0.5f, 0.62f));
                    }
                    yield break;
                }
            }
        }

        /// <summary>Looking down a corridor that runs on into the dark: walls close to either
        /// side, a long clear view ahead, and no light at the spot or beyond it.</summary>
        private bool LookingIntoDark(Transform cam, out Vector3 point, out Vector3 dir, out long key)
        {
            point = dir = default;
            key = 0;
            Vector3 fwd = cam.forward;
            // Rejects views more than about 27° up or down (|y| above 0.45).
            if (Mathf.Abs(fwd.y) > 0.45f) return false;
            fwd.y = 0;
            fwd.Normalize();
            Vector3 o = cam.position;
            int mask = WallMask;
            // The forward ray reaches at most 25 m. An open view counts as 25.
            float far = Physics.Raycast(o, fwd, out RaycastHit h, 25f, mask, QueryTriggerInteraction.Ignore)
                ? h.distance : 25f;
            // At least 6 m of clear view ahead is required.
            if (far < 6f) return false;
            int facing = 0, probed = 0;
            // Four probes to 6 m at ±24° and ±40°.
            float[] angs = { -24f, 24f, -40f, 40f };
            foreach (float a in angs)
            {
                Vector3 d = Quaternion.Euler(0, a, 0) * fwd;
                if (Physics.Raycast(o, d, out RaycastHit r, 6f, mask, QueryTriggerInteraction.Ignore))
                {
                    probed++;
                    // A probe counts as facing when its surface faces back toward the player
                    // (normal against the view, dot over 0.6) and lies at least 2.5 m short of the
                    // forward hit, like the wall around a doorway opening.
                    if (Vector3.Dot(r.normal, -fwd) > 0.6f && r.distance < far - 2.5f) facing++;
                }
            }
            // Needs at least one facing wall and at least two probe hits.
            if (facing < 1 || probed < 2) return false;
            // The forward depth of the nearer ±24° hit, found by multiplying its distance by cos
            // 24°. It starts at 6 m.
            float side = 6f;
            foreach (float a in new[] { -24f, 24f })
            {
                Vector3 d = Quaternion.Euler(0, a, 0) * fwd;
                if (Physics.Raycast(o, d, out RaycastHit r, 6f, mask, QueryTriggerInteraction.Ignore))
                    side = Mathf.Min(side, r.distance * Mathf.Cos(a * Mathf.Deg2Rad));
            }
            // The spot lies 3 to 6 m beyond that depth, capped 1 m short of the forward wall. A
            // side hit at 3 m gives 2.74 m, plus 4.5 gives 7.24 m.
            float dist = Mathf.Min(far - 1f, side + R(3f, 6f));
            // 0.4 m below eye level.
            point = o + fwd * dist + Vector3.down * 0.4f;
            dir = fwd;
            // Both the spot and a point up to 4 m beyond it must be outside every light's
            // coverage.
            if (IsLit(point) || IsLit(o + fwd * Mathf.Min(far - 0.5f, dist + 4f))) return false;
            // Rounds the spot to a 4 m grid cell, so nearby views of the same corridor share one
            // key.
            key = SpotKey(point, 4f);
            return true;
        }

        private bool IsLit(Vector3 at)
        {
            // Without a light cache, every spot counts as dark.
            if (sceneLights == null) return false;
            foreach (Light l in sceneLights)
            {
                // Skips destroyed, disabled, inactive or near-zero-intensity lights.
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy || l.intensity <= 0.01f) continue;
                // Coverage is half the light's range, at least 3.5 m. A light with a 10 m range
                // covers 5 m around it.
                float covered = Mathf.Max(3.5f, l.range * 0.5f);
                if ((l.transform.position - at).sqrMagnitude < covered * covered) return true;
            }
            return false;
        }

        /// <summary>Something in the dark corridor ahead: a whisper, breathing, footsteps
        /// crossing or coming toward you, something dragged away, a voice, or skittering.</summary>
        private IEnumerator DarkSituation(PlayerControllerB p, Vector3 pt, Vector3 dir)
        {
            List<string> opts = new List<string>();
            // Whisper and cross get double weight.
            if (CustomSounds.Has("whisper")) { opts.Add("whisper"); opts.Add("whisper"); }
            if (CustomSounds.Has("breath")) opts.Add("breath");
            if (StepClip(p) != null) { opts.Add("cross"); opts.Add("cross"); opts.Add("approach"); }
            if (CustomSounds.Has("drag")) opts.Add("drag");
            if (CustomSounds.Has("callout")) opts.Add("callout");
            if (GameSounds.Built && GameSounds.GirlBreath != null) opts.Add("girl");
            if (GameSounds.Built && GameSounds.SpiderSteps.Count > 0) opts.Add("skitter");
            string pick = PickSit(opts);
            if (pick == null) yield break;

            // Sideways to the corridor, used for offsets and for the crossing path.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Footsteps are placed at the player's floor height.
            float ground = p.transform.position.y + 0.1f;
            switch (pick)
            {
                case "whisper":
                {
                    AudioClip w = CustomSounds.Pick("whisper");
                    Plugin.Log.LogInfo("Situation event: a whisper from the dark doorway");
                    // Up to 1 m to either side of the dark spot.
                    Spawn(w, pt + side * R(-1f, 1f), Vol(0.7f), 1, 1.5f, 20f, false);
                    yield return new WaitForSeconds(w.length);
                    break;
                }
                case "breath":
                {
                    AudioClip b = CustomSounds.Pick("breath");
                    Plugin.Log.LogInfo("Situation event: something breathes in the dark room");
                    // Breathing sits 1.5 m nearer the player than the spot.
                    Spawn(b, pt - dir * 1.5f, Vol(0.75f), 1, 1f, 14f, false);
                    yield return new WaitForSeconds(b.length);
                    break;
                }
                case "cross":
                {
                    Plugin.Log.LogInfo("Situation event: something runs across the dark room");
                    float lr = rng.Next(2) == 0 ? 1f : -1f;
                    // Starts 3.5 m to one side and crosses 7 m to the other in n − 1 even gaps.
                    // With n = 8 the steps are 1 m apart.
                    Vector3 start = pt - side * lr * 3.5f;
                    start.y = ground;
                    int n = rng.Next(6, 10);
                    for (int i = 0; i < n && p != null && !p.isPlayerDead; i++)
                    {
                        Spawn(StepClip(p), start + side * lr * (7f * i / (n - 1)), Vol(0.9f), 1, 1.5f, 30f, false);
                        yield return new WaitForSeconds(R(0.26f, 0.32f));
                    }
                    break;
                }
                case "approach":
                {
                    Plugin.Log.LogInfo("Situation event: slow footsteps come toward you from the dark");
                    // Starts 3 to 5 m beyond the spot and comes 0.7 m closer with each slow step.
                    Vector3 start = pt + dir * R(3f, 5f);
                    start.y = ground;
                    int n = rng.Next(3, 6);
                    for (int i = 0; i < n && p != null && !p.isPlayerDead; i++)
                    {
                        Spawn(StepClip(p), start, Vol(0.8f), 1, 1.5f, 30f, false);
                        start -= dir * 0.7f;
                        yield return new WaitForSeconds(R(0.9f, 1.3f));
                    }
                    break;
                }
                case "drag":
                {
                    AudioClip d = CustomSounds.Pick("drag");
                    Plugin.Log.LogInfo("Situation event: something is dragged away into the dark");
                    Vector3 from = pt + dir * 2f;
                    from.y = ground;
                    // The drag moves away down the corridor at 0.7 m/s.
                    Spatial.Play(d, from, Vol(0.85f), 1.5f, 30f, dir * 0.7f, 0f, false, this);
                    yield return new WaitForSeconds(d.length);
                    break;
                }
                case "callout":
                {
                    AudioClip c = CustomSounds.Pick("callout");
                    Plugin.Log.LogInfo("Situation event: a voice calls you from deep in the dark");
                    // A voice 6 to 10 m beyond the dark spot.
                    Spawn(c, pt + dir * R(6f, 10f), Vol(0.9f), 1, 3f, 50f, false);
                    yield return new WaitForSeconds(c.length);
                    break;
                }
                case "girl":
                    Plugin.Log.LogInfo("Situation event: breathing in the dark (borrowed)");
                    // The borrowed breath is capped at 6 seconds, and the wait matches that cap.
                    Spawn(GameSounds.GirlBreath, pt, Vol(0.75f), 1, 1f, 18f, true, 6f);
                    yield return new WaitForSeconds(6f);
                    break;
                default:
                    Plugin.Log.LogInfo("Situation event: something skitters in the dark room");
                    yield return SkitterAt(p, pt);
                    break;
            }
        }

        /// <summary>A quick run of spider legs across a spot, in a random direction.</summary>
        private IEnumerator SkitterAt(PlayerControllerB p, Vector3 at)
        {
            // A random flat direction. Ten steps 0.35 m apart cover about 3.2 m in 1.3 seconds.
            Vector3 dir = new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)).normalized;
            for (int i = 0; i < 10 && p != null; i++)
            {
                Spawn(PickL(GameSounds.SpiderSteps), at + dir * (i * 0.35f), Vol(0.7f), 1, 1f, 20f, true);
                yield return new WaitForSeconds(0.13f);
            }
        }

        /// <summary>Whether you're standing in the plume of a burst, unrepaired steam valve;
        /// the reach grows with the valve's current fog size.</summary>
        private bool InSteam(PlayerControllerB p, out long key)
        {
            key = 0;
            // Without the valve cache or both field refs, no steam is ever detected.
            if (valves == null || valveBurst == null || valveFixed == null) return false;
            foreach (SteamValveHazard v in valves)
            {
                if (v == null || !v.gameObject.activeInHierarchy) continue;
                // Only valves that have burst and haven't been repaired.
                if (!valveBurst(v) || valveFixed(v)) continue;
                Vector3 to = p.transform.position - v.transform.position;
                // The valve must be within 4 m of the player's height.
                if (Mathf.Abs(to.y) > 4f) continue;
                to.y = 0;
                // Reach is 3.5 m times the current fog size clamped to 0.6–1.6. A size of 0.01 or
                // less counts as 1. A fog size of 2 gives 3.5 × 1.6 = 5.6 m.
                float reach = 3.5f * Mathf.Clamp(v.currentFogSize > 0.01f ? v.currentFogSize : 1f, 0.6f, 1.6f);
                // The first valve in reach wins. Its instance ID becomes the spot key.
                if (to.magnitude < reach) { key = v.GetInstanceID(); return true; }
            }
            return false;
        }

        /// <summary>You're in a steam plume: something whispers, breathes behind you, walks past
        /// or circles you, or skitters past your feet.</summary>
        private IEnumerator SteamSituation(PlayerControllerB p)
        {
            List<string> opts = new List<string>();
            // Whisper, breath and pass get double weight. Skitter needs the game's spider steps.
            if (CustomSounds.Has("whisper")) { opts.Add("whisper"); opts.Add("whisper"); }
            if (CustomSounds.Has("breath")) { opts.Add("breath"); opts.Add("breath"); }
            if (StepClip(p) != null) { opts.Add("pass"); opts.Add("pass"); opts.Add("circle"); }
            if (GameSounds.Built && GameSounds.SpiderSteps.Count > 0) opts.Add("skitter");
            string pick = PickSit(opts);
            if (pick == null) yield break;

            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            Vector3 fwd = cam.forward; fwd.y = 0; fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            float ground = p.transform.position.y + 0.1f;

            switch (pick)
            {
                case "whisper":
                {
                    AudioClip w = CustomSounds.Pick("whisper");
                    Plugin.Log.LogInfo("Situation event: whispering somewhere in the steam");
                    // A whisper with no clear source, leaning toward the everywhere variant.
                    WhisperUnlocatable(p, w, 0.8f, true);
                    yield return new WaitForSeconds(w.length);
                    break;
                }
                case "breath":
                {
                    AudioClip b = CustomSounds.Pick("breath");
                    Plugin.Log.LogInfo("Situation event: something breathes behind you in the steam");
                    // Just 1.1 m behind the camera, with a very short 8 m range.
                    Spawn(b, cam.position - fwd * 1.1f + side * R(-0.4f, 0.4f), Vol(0.65f), 1, 0.5f, 8f, false);
                    yield return new WaitForSeconds(b.length);
                    break;
                }
                case "pass":
                {
                    Plugin.Log.LogInfo("Situation event: footsteps walk past you in the steam");
                    float lr = rng.Next(2) == 0 ? 1f : -1f;
                    // Starts 1 to 1.6 m to one side and 3.5 m behind, then walks 7 m forward in 9
                    // steps 0.875 m apart.
                    Vector3 start = p.transform.position + side * lr * R(1f, 1.6f) - fwd * 3.5f;
                    start.y = ground;
                    const int n = 9;
                    for (int i = 0; i < n && p != null && !p.isPlayerDead; i++)
                    {
                        Spawn(StepClip(p), start + fwd * (7f * i / (n - 1)), Vol(0.85f), 1, 1f, 20f, false);
                        yield return new WaitForSeconds(R(0.55f, 0.65f));
                    }
                    break;
                }
                case "circle":
                {
                    Plugin.Log.LogInfo("Situation event: something circles you in the steam");
                    Vector3 center = p.transform.position;
                    center.y = ground;
                    float a0 = R(0f, Mathf.PI * 2f);
                    float sign = rng.Next(2) == 0 ? 1f : -1f;
                    // A tight circle of 2.2 to 3 m radius, 0.7 m of arc per step, starting at a
                    // random angle.
                    float rad = R(2.2f, 3f);
                    int n = rng.Next(6, 10);
                    for (int i = 0; i < n && p != null && !p.isPlayerDead; i++)
                    {
                        float a = a0 + sign * i * (0.7f / rad);
                        Spawn(StepClip(p), center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * rad,
                            Vol(0.8f), 1, 1f, 20f, false);
                        yield return new WaitForSeconds(R(0.6f, 0.75f));
                    }
                    break;
                }
                default:
                    // A couple of meters from your feet, not exactly on them.
                    Plugin.Log.LogInfo("Situation event: something skitters past your feet in the steam");
                    // 1.5 m to the player's right at floor height.
                    Vector3 at = p.transform.position + side * 1.5f;
                    at.y = ground;
                    yield return SkitterAt(p, at);
                    break;
            }
        }

        // ------------------------------------------------------------- "can't see much" weather

        /// <summary>Whether visibility outside is low: foggy, stormy, dusty or flooded weather,
        /// standing inside a thick local fog volume, or a thick global fog. Checked at most
        /// every 3 seconds.</summary>
        private bool LowVisibility(PlayerControllerB p)
        {
            // With the setting off, or no player, visibility always counts as normal.
            if (!Plugin.LowVisibilityOutside.Value || p == null) return false;
            // Reuses the last answer for 3 seconds.
            if (Time.time - visCheckedAt < 3f) return lowVisCached;
            visCheckedAt = Time.time;
            string why = "";
            try
            {
                TimeOfDay tod = TimeOfDay.Instance;
                if (tod != null)
                {
                    // Foggy, stormy, dust-cloud and flooded weather each count as low visibility
                    // on their own.
                    LevelWeatherType w = tod.currentLevelWeather;
                    if (w == LevelWeatherType.Foggy || w == LevelWeatherType.Stormy
                        || w == LevelWeatherType.DustClouds || w == LevelWeatherType.Flooded)
                        why = "weather " + w;
                }
            }
            catch (Exception) { }
            if (why == "")
            {
                try
                {
                    // Rescans fog volumes at most every 20 seconds.
                    if (Time.time - fogCachedAt > 20f)
                    {
                        fogVolumes = FindObjectsOfType<LocalVolumetricFog>();
                        fogCachedAt = Time.time;
                    }
                    Vector3 where = p.transform.position;
                    if (fogVolumes != null)
                        foreach (LocalVolumetricFog lvf in fogVolumes)
                        {
                            if (lvf == null || !lvf.isActiveAndEnabled) continue;
                            LocalVolumetricFogArtistParameters par = lvf.parameters;
                            // Volumes with a mean free path over 30 m are too thin to count.
                            if (par.meanFreePath > 30f) continue;
                            Vector3 d = where - lvf.transform.position;
                            Vector3 half = par.size * 0.5f;
                            // Box test in the volume's own axes: the offset is projected onto its
                            // right, up and forward directions and compared with half the volume
                            // size.
                            if (Mathf.Abs(Vector3.Dot(d, lvf.transform.right)) < half.x
                                && Mathf.Abs(Vector3.Dot(d, lvf.transform.up)) < half.y
                                && Mathf.Abs(Vector3.Dot(d, lvf.transform.forward)) < half.z)
                            {
                                why = $"fog volume '{lvf.name}' ({par.meanFreePath:0}m)";
                                break;
                            }
                        }
                }
                catch (Exception) { }
            }
            if (why == "")
            {
                try
                {
                    // Reads the global HDRP fog from the volume stack. It counts when enabled and
                    // thicker than 25 m mean free path.
                    Fog fog = VolumeManager.instance.stack.GetComponent<Fog>();
                    if (fog != null && fog.enabled.value && fog.meanFreePath.value < 25f)
                        why = $"thick global fog ({fog.meanFreePath.value:0}m)";
                }
                catch (Exception) { }
            }
            lowVisCached = why != "";
            // Logs only when the reason changes, including the change back to clear.
            if (why != lastVisReason)
            {
                Plugin.Log.LogInfo(lowVisCached
                    ? "Low visibility outside: " + why + ". Outside events come earlier and more often."
                    : "Visibility outside is back to normal");
                lastVisReason = why;
            }
            return lowVisCached;
        }

        /// <summary>The current weather as a name this file acts on; clear weather with low
        /// visibility counts as foggy.</summary>
        private string CurrentWeather(PlayerControllerB p)
        {
            // Returns the weather key WeatherEvent switches on, or empty when no weather event
            // applies.
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return "";
            switch (tod.currentLevelWeather)
            {
                case LevelWeatherType.Stormy: return "Stormy";
                case LevelWeatherType.Rainy: return "Rainy";
                case LevelWeatherType.Foggy: return "Foggy";
                case LevelWeatherType.Flooded: return "Flooded";
                case LevelWeatherType.DustClouds: return "DustClouds";
                case LevelWeatherType.Eclipsed: return "Eclipsed";
            }
            // Other weather, including clear, counts as foggy when visibility is low.
            return LowVisibility(p) ? "Foggy" : "";
        }

        private void WeatherHaunts(PlayerControllerB p)
        {
            // With weather events off, the schedule isn't touched.
            if (!Plugin.WeatherEvents.Value) return;
            TimeOfDay tod = TimeOfDay.Instance;
            bool eligible = Dread.Active && p != null && !p.isInsideFactory && !p.isInHangarShipRoom && !p.isPlayerDead;
            // Starts once 8% of the day has passed. Only ineligibility clears the schedule.
            if (!eligible || tod == null || tod.normalizedTimeOfDay < 0.08f)
            {
                if (!eligible) nextWeather = -1f;
                return;
            }
            // CurrentWeather may run a visibility check, which LowVisibility caches for 3 seconds.
            string w = CurrentWeather(p);
            if (w != lastWeatherLogged)
            {
                if (w != "") Plugin.Log.LogInfo("Weather events on: " + w);
                lastWeatherLogged = w;
            }
            // Without a qualifying weather, no schedule is made.
            if (w == "") return;
            // The first weather event waits 35 to 80 seconds.
            if (nextWeather < 0f) { nextWeather = Time.time + R(35f, 80f); return; }
            // Waits for any outdoor event to finish and for threat at or below 0.2, without
            // advancing the schedule.
            if (Time.time < nextWeather || outsideBusy || Dread.Threat > 0.2f) return;
            float lo = Plugin.WeatherMinInterval.Value;
            float hi = Mathf.Max(lo, Plugin.WeatherMaxInterval.Value);
            nextWeather = Time.time + R(lo, hi) * InsanityFactor();
            // Keeps a regular outside event from following within 25–45 s. An unset schedule stays
            // unset, so the first outside event still waits its 40–100 s.
            if (nextOutside >= 0f) nextOutside = Mathf.Max(nextOutside, Time.time + R(25f, 45f));
            StartCoroutine(RunOutside(WeatherEvent(p, w)));
        }

        private IEnumerator RunOutside(IEnumerator ev)
        {
            // Holds outsideBusy for the full weather event, so OutsideHaunts and WeatherHaunts
            // stay exclusive.
            outsideBusy = true;
            yield return ev;
            outsideBusy = false;
        }

        /// <summary>
        /// The outdoor condition checked between the beats of a weather event.
        /// </summary>
        private bool StillOutside(PlayerControllerB p) =>
            p != null && !p.isPlayerDead && !p.isInsideFactory && !p.isInHangarShipRoom;

        /// <summary>
        /// The flattened view direction. It falls back to the body's forward when the player looks
        /// nearly straight up or down.
        /// </summary>
        private Vector3 FlatForward(PlayerControllerB p)
        {
            Vector3 f = (p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform).forward;
            f.y = 0;
            return f.sqrMagnitude < 0.01f ? p.transform.forward : f.normalized;
        }

        /// <summary>
        /// Rotates a vector about the vertical axis by the given degrees.
        /// </summary>
        private static Vector3 Yaw(Vector3 v, float deg) => Quaternion.Euler(0f, deg, 0f) * v;

        // ------------------------------------------------------------- weather events

        /// <summary>Picks an event that fits the current weather, avoiding the last few used.</summary>
        private IEnumerator WeatherEvent(PlayerControllerB p, string w)
        {
            // Events needing game sounds also require GameSounds.Built.
            bool built = GameSounds.Built;
            List<string> opts = new List<string>();
            bool hasSteps = StepClip(p) != null;
            // Adds weight copies of each available key, which makes the pick weighted.
            void Add(string key, bool ok, int weight = 1) { if (ok) for (int i = 0; i < weight; i++) opts.Add(key); }
            switch (w)
            {
                case "Stormy":
                    Add("static", built && GameSounds.StormStatic != null, 2);
                    Add("strike", CustomSounds.Has("thunder"), 2);
                    Add("cover", hasSteps && (CustomSounds.Has("thunder") || GameSounds.Thunder.Count > 0), 2);
                    Add("callout", CustomSounds.Has("callout"), 1);
                    break;
                case "Rainy":
                    Add("wetsteps", CustomSounds.Has("wetstep"), 3);
                    Add("wetpass", CustomSounds.Has("wetstep"), 2);
                    Add("whisper", CustomSounds.Has("whisper"), 2);
                    break;
                case "Foggy":
                    Add("horn", built && GameSounds.HornFar != null, 2);
                    Add("pacer", hasSteps, 3);
                    Add("breath", CustomSounds.Has("breath"), 2);
                    Add("callout", CustomSounds.Has("callout"), 2);
                    break;
                case "Flooded":
                    Add("wade", CustomSounds.Has("wade"), 3);
                    Add("plunge", (built && GameSounds.Splash.Count > 0) || CustomSounds.Has("wade"), 2);
                    Add("splashbehind", (built && GameSounds.SplashSmall.Count > 0) || CustomSounds.Has("wetstep"), 2);
                    Add("wetsteps", CustomSounds.Has("wetstep"), 1);
                    break;
                case "DustClouds":
                    Add("cough", CustomSounds.Has("cough"), 3);
                    Add("skitter", (built && GameSounds.SpiderSteps.Count > 0) || CustomSounds.Has("brush"), 2);
                    Add("callout", CustomSounds.Has("callout"), 1);
                    Add("pacer", hasSteps, 1);
                    break;
                case "Eclipsed":
                    Add("quiet", (built && (GameSounds.BaboonScreams.Count > 0 || GameSounds.GiantCry != null)) || CustomSounds.Has("distant"), 2);
                    Add("caw", built && GameSounds.BaboonLaughs.Count > 0, 2);
                    Add("pacer", hasSteps, 2);
                    break;
            }
            // Avoids the last three picks unless every option was recent.
            List<string> fresh = new List<string>();
            foreach (string o in opts) if (!recentWeather.Contains(o)) fresh.Add(o);
            if (fresh.Count == 0) fresh = opts;
            // No event fits this weather and sound pack. RunOutside still clears outsideBusy.
            if (fresh.Count == 0) yield break;
            string pick = fresh[rng.Next(fresh.Count)];
            recentWeather.Add(pick);
            if (recentWeather.Count > 3) recentWeather.RemoveAt(0);

            Vector3 fwd = FlatForward(p);
            float ground = p.transform.position.y + 0.1f;
            switch (pick)
            {
                case "static":
                {
                    Plugin.Log.LogInfo("Weather event: static electricity crackles around you (no strike comes)");
                    Vector3 right = Vector3.Cross(Vector3.up, fwd);
                    // Chest height, 0.4 m ahead, and up to 0.5 m to either side.
                    Vector3 at = p.transform.position + Vector3.up * 1f + fwd * 0.4f + right * R(-0.5f, 0.5f);
                    float len = R(2.5f, 4.2f);
                    // Static is cut to 2.5 to 4.2 seconds.
                    Spawn(GameSounds.StormStatic, at, Vol(0.8f), 1, 1f, 15f, false, maxDuration: len);
                    yield return new WaitForSeconds(len + R(1f, 2.5f));
                    // Half the time, far-off thunder 120 to 200 m away and 40 m up follows.
                    if (CustomSounds.Has("thunder") && rng.Next(2) == 0)
                        Spawn(CustomSounds.Pick("thunder"), p.transform.position + Yaw(fwd, R(0f, 360f)) * R(120f, 200f) + Vector3.up * 40f,
                            Vol(0.7f), 1, 80f, 600f, false);
                    break;
                }
                case "strike":
                {
                    // A bearing 70° to 290° from the view, so the strike is never within 70° of
                    // straight ahead.
                    Vector3 dir = Yaw(fwd, R(70f, 290f));
                    AudioClip thunder = CustomSounds.Pick("thunder");
                    Plugin.Log.LogInfo("Weather event: a lightning crack close by, with no flash");
                    // Close: 18 to 32 m out and 6 m up, with a wide 25 m to 300 m rolloff.
                    Spawn(thunder, p.transform.position + dir * R(18f, 32f) + Vector3.up * 6f, Vol(1f), 1, 25f, 300f, false);
                    yield return new WaitForSeconds(thunder.length * R(0.55f, 0.75f));
                    // Two times in five, a voice follows from the strike's direction while the
                    // thunder is still rolling.
                    if (CustomSounds.Has("callout") && rng.Next(5) < 2 && StillOutside(p))
                    {
                        Plugin.Log.LogInfo("...and something calls out from where it hit");
                        AudioClip call = CustomSounds.Pick("callout");
                        Spawn(call, p.transform.position + dir * R(16f, 24f) + Vector3.up * 1.2f, Vol(1f), 1, 4f, 60f, false);
                        yield return new WaitForSeconds(call.length);
                    }
                    break;
                }
                case "cover":
                {
                    // The game's thunder is used half the time, or always when there is no custom
                    // thunder.
                    AudioClip crack = GameSounds.Thunder.Count > 0 && (rng.Next(2) == 0 || !CustomSounds.Has("thunder"))
                        ? PickL(GameSounds.Thunder) : CustomSounds.Pick("thunder");
                    if (crack == null) yield break;
                    Plugin.Log.LogInfo("Weather event: something moves under cover of the thunder");
                    // The crack is placed 150 m out and 40 m up.
                    Spawn(crack, p.transform.position + Yaw(fwd, R(0f, 360f)) * 150f + Vector3.up * 40f, Vol(0.9f), 1, 90f, 600f, false);
                    yield return new WaitForSeconds(R(0.3f, 0.7f));
                    // The steps come from roughly behind, within ±40°.
                    Vector3 dir = -Yaw(fwd, R(-40f, 40f));
                    // Steps last as long as 70% of the crack, at most 4 seconds, with one step per
                    // 0.42 seconds and at least 4 steps. A 5-second crack gives 3.5 seconds and 8
                    // steps closing from 14 m to 6 m.
                    float span = Mathf.Min(crack.length * 0.7f, 4f);
                    int n = Mathf.Max(4, Mathf.RoundToInt(span / 0.42f));
                    for (int i = 0; i < n && StillOutside(p); i++)
                    {
                        float frac = n > 1 ? (float)i / (n - 1) : 1f;
                        float d = Mathf.Lerp(14f, 6f, frac);
                        Vector3 at = p.transform.position + dir * d; at.y = ground;
                        Spawn(StepClip(p), at, Vol(0.9f), 1f, 2f, 35f, false);
                        yield return new WaitForSeconds(R(0.36f, 0.46f));
                    }
                    break;
                }
                case "wetsteps":
                {
                    Plugin.Log.LogInfo("Weather event: footsteps splash up behind you");
                    // Splashes from behind within ±35°, closing from 10 m to 3.5 m. The last two
                    // steps slow down by a factor of 1.4.
                    Vector3 dir = -Yaw(fwd, R(-35f, 35f));
                    int n = rng.Next(5, 8);
                    for (int i = 0; i < n && StillOutside(p); i++)
                    {
                        float d = Mathf.Lerp(10f, 3.5f, (float)i / (n - 1));
                        Vector3 at = p.transform.position + dir * d; at.y = ground;
                        Spawn(CustomSounds.Pick("wetstep"), at, Vol(0.9f), 1f, 1.5f, 30f, false);
                        yield return new WaitForSeconds(R(0.55f, 0.68f) * (i > n - 3 ? 1.4f : 1f));
                    }
                    break;
                }
                case "wetpass":
                {
                    Plugin.Log.LogInfo("Weather event: footsteps splash across behind you");
                    // Crosses 10 m from one side to the other, 5 to 8 m behind the player.
                    Vector3 side = Vector3.Cross(Vector3.up, fwd) * (rng.Next(2) == 0 ? 1f : -1f);
                    Vector3 center = p.transform.position - fwd * R(5f, 8f);
                    int n = rng.Next(7, 10);
                    for (int i = 0; i < n && StillOutside(p); i++)
                    {
                        Vector3 at = center + side * Mathf.Lerp(-5f, 5f, (float)i / (n - 1)); at.y = ground;
                        Spawn(CustomSounds.Pick("wetstep"), at, Vol(0.85f), 1f, 1.5f, 30f, false);
                        yield return new WaitForSeconds(R(0.5f, 0.6f));
                    }
                    break;
                }
                case "whisper":
                    Plugin.Log.LogInfo("Weather event: a whisper under the rain");
                    WhisperUnlocatable(p, CustomSounds.Pick("whisper"), 0.8f, preferNowhere: true);
                    yield return new WaitForSeconds(5f);
                    break;
                case "horn":
                    yield return FakeHorn(p);
                    break;
                case "pacer":
                    yield return Pacer(p, w);
                    break;
                case "breath":
                {
                    AudioClip b = CustomSounds.Pick("breath");
                    Plugin.Log.LogInfo("Weather event: breathing close by in the fog");
                    // 2.5 to 3.5 m behind within ±60°, and 1.5 m up.
                    Spawn(b, p.transform.position + Yaw(-fwd, R(-60f, 60f)) * R(2.5f, 3.5f) + Vector3.up * 1.5f,
                        Vol(0.75f), 1, 1f, 14f, false);
                    yield return new WaitForSeconds(b.length);
                    break;
                }
                case "callout":
                    // Storm voices come from farther away (18–28 m) than in other weather (10–18
                    // m).
                    yield return CallOut(p, w == "Stormy" ? 18f : 10f, w == "Stormy" ? 28f : 18f);
                    break;
                case "wade":
                {
                    Plugin.Log.LogInfo("Weather event: something wades toward you through the water");
                    // Comes from the rear half (100° to 260° from the view) and wades from 15 m to
                    // 6 m.
                    Vector3 dir = Yaw(fwd, R(100f, 260f));
                    int n = rng.Next(4, 7);
                    for (int i = 0; i < n && StillOutside(p); i++)
                    {
                        float d = Mathf.Lerp(15f, 6f, (float)i / (n - 1));
                        Vector3 at = p.transform.position + dir * d; at.y = ground;
                        Spawn(CustomSounds.Pick("wade"), at, Vol(0.95f), 1f, 2f, 40f, false);
                        yield return new WaitForSeconds(R(0.95f, 1.35f));
                    }
                    break;
                }
                case "plunge":
                {
                    Plugin.Log.LogInfo("Weather event: something heavy goes under the water");
                    // The game's splash first, falling back to a custom wade clip.
                    AudioClip sp = GameSounds.Splash.Count > 0 ? PickL(GameSounds.Splash) : CustomSounds.Pick("wade");
                    // 11 to 18 m away in any direction, slightly below the feet.
                    Vector3 at = p.transform.position + Yaw(fwd, R(0f, 360f)) * R(11f, 18f) + Vector3.down * 0.2f;
                    Spawn(sp, at, Vol(1f), 1f, 4f, 60f, false);
                    yield return new WaitForSeconds(sp.length);
                    break;
                }
                case "splashbehind":
                {
                    Plugin.Log.LogInfo("Weather event: a splash right behind you");
                    AudioClip sp = GameSounds.SplashSmall.Count > 0 ? PickL(GameSounds.SplashSmall) : CustomSounds.Pick("wetstep");
                    // Just behind the player, 1.8 to 2.6 m within ±30°.
                    Vector3 at = p.transform.position - Yaw(fwd, R(-30f, 30f)) * R(1.8f, 2.6f);
                    Spawn(sp, at, Vol(0.9f), 1f, 1f, 20f, false);
                    yield return new WaitForSeconds(sp.length);
                    break;
                }
                case "cough":
                {
                    Plugin.Log.LogInfo("Weather event: someone coughs in the dust");
                    Vector3 dir = Yaw(fwd, R(0f, 360f));
                    AudioClip a = CustomSounds.Pick("cough");
                    // The first cough is 14 to 22 m away.
                    Spawn(a, p.transform.position + dir * R(14f, 22f) + Vector3.up * 1.4f, Vol(0.9f), 1f, 4f, 60f, false);
                    yield return new WaitForSeconds(a.length + R(7f, 14f));
                    // Half the time, after 7 to 14 seconds, a second cough comes from within 50°
                    // of the first and at 6 to 9 m.
                    if (rng.Next(2) == 0 && StillOutside(p))
                    {
                        Plugin.Log.LogInfo("...closer this time");
                        AudioClip b = CustomSounds.Pick("cough");
                        Spawn(b, p.transform.position + Yaw(dir, R(-50f, 50f)) * R(6f, 9f) + Vector3.up * 1.4f,
                            Vol(0.9f), 1f, 3f, 40f, false);
                        yield return new WaitForSeconds(b.length);
                    }
                    break;
                }
                case "skitter":
                    Plugin.Log.LogInfo("Weather event: something skitters near you in the dust");
                    // Game spider steps 3 to 5 m away, beside or behind, otherwise a custom brush
                    // rustle at 4 to 6 m.
                    if (built && GameSounds.SpiderSteps.Count > 0)
                        yield return SkitterAt(p, p.transform.position + Yaw(fwd, R(90f, 270f)) * R(3f, 5f));
                    else Spawn(CustomSounds.Pick("brush"), p.transform.position + Yaw(fwd, R(90f, 270f)) * R(4f, 6f),
                        Vol(0.9f), 1f, 2f, 30f, false);
                    yield return new WaitForSeconds(2f);
                    break;
                case "quiet":
                    yield return EclipseQuiet(p);
                    break;
                case "caw":
                {
                    Plugin.Log.LogInfo("Weather event: a laugh from the treeline");
                    AudioClip laugh = PickL(GameSounds.BaboonLaughs);
                    // A bearing at least 60° off the view, 28 to 42 m out and 3 m up.
                    Spawn(laugh, p.transform.position + Yaw(fwd, R(60f, 300f)) * R(28f, 42f) + Vector3.up * 3f,
                        Vol(0.8f), 1, 10f, 120f, false);
                    yield return new WaitForSeconds(laugh.length);
                    break;
                }
            }
        }

        /// <summary>The ship's horn, far away and from a direction away from the ship, sometimes
        /// twice.</summary>
        private IEnumerator FakeHorn(PlayerControllerB p)
        {
            Vector3 me = p.transform.position;
            Vector3 ship = me;
            StartOfRound sor = StartOfRound.Instance;
            // Uses the ship's outside door point as the ship's position when available.
            if (sor != null && sor.outsideDoorPosition != null) ship = sor.outsideDoorPosition.position;
            Vector3 toShip = ship - me;
            toShip.y = 0;
            // The horn comes from the direction away from the ship, within ±70°. Within 1 m of the
            // ship a random bearing is used.
            Vector3 dir = toShip.sqrMagnitude > 1f ? Yaw(-toShip.normalized, R(-70f, 70f)) : Yaw(Vector3.forward, R(0f, 360f));
            Plugin.Log.LogInfo("Weather event: the ship's horn sounds from the wrong direction");
            float hLen = R(2.2f, 3.6f);
            // 70 to 110 m away and 8 m up, cut to 2.2 to 3.6 seconds.
            Spawn(GameSounds.HornFar, me + dir * R(70f, 110f) + Vector3.up * 8f, Vol(0.85f), 1, 30f, 300f,
                false, maxDuration: hLen);
            yield return new WaitForSeconds(hLen + 1f);
            // One time in three, after 4 to 8 seconds, a shorter second blast comes from within
            // 25° of the first.
            if (rng.Next(3) == 0 && StillOutside(p))
            {
                yield return new WaitForSeconds(R(4f, 8f));
                Spawn(GameSounds.HornFar, me + Yaw(dir, R(-25f, 25f)) * R(70f, 110f) + Vector3.up * 8f,
                    Vol(0.8f), 1, 30f, 300f, false, maxDuration: R(1.2f, 2f));
                yield return new WaitForSeconds(2.5f);
            }
        }

        /// <summary>Something walks alongside you a few meters to one side, matching your pace,
        /// taking one last step when you stop and giving up if you stay still.</summary>
        private IEnumerator Pacer(PlayerControllerB p, string w)
        {
            Plugin.Log.LogInfo("Weather event: something walks alongside you (" + w + ")");
            // A fixed side, a distance of 6 to 9 m, and a run time of 10 to 18 seconds.
            float side = rng.Next(2) == 0 ? 1f : -1f;
            float dist = R(6f, 9f);
            float until = Time.time + R(10f, 18f);
            Vector3 last = p.transform.position;
            float lastAt = Time.time;
            int stoppedSteps = 0;
            int taken = 0;
            // The first sample comes after half a second, which gives a movement baseline.
            float nextStep = Time.time + 0.5f;
            while (Time.time < until && StillOutside(p))
            {
                yield return null;
                if (Time.time < nextStep) continue;
                Vector3 now = p.transform.position;
                Vector3 delta = now - last; delta.y = 0;
                // Horizontal speed since the last sample. The elapsed time is treated as at least
                // 0.05 seconds.
                float speed = delta.magnitude / Mathf.Max(0.05f, Time.time - lastAt);
                last = now; lastAt = Time.time;
                // When standing still, the view direction stands in for the travel direction.
                Vector3 dir = delta.sqrMagnitude > 0.01f ? delta.normalized : FlatForward(p);
                Vector3 sideDir = Vector3.Cross(Vector3.up, dir) * side;
                // Above 0.8 m/s a step plays to the side and 1.5 m behind. The step interval is
                // 1.9/speed, clamped to 0.32–0.6 seconds: 4.5 m/s gives 0.42, walking at 2.5 m/s
                // gives 0.6.
                if (speed > 0.8f)
                {
                    stoppedSteps = 0;
                    Vector3 at = now + sideDir * dist - dir * 1.5f; at.y = p.transform.position.y + 0.1f;
                    Spawn(StepClip(p), at, Vol(0.8f), 1f, 1.5f, 30f, false);
                    taken++;
                    nextStep = Time.time + Mathf.Clamp(1.9f / Mathf.Max(speed, 1f), 0.32f, 0.6f);
                    continue;
                }
                stoppedSteps++;
                // On the first still sample after at least one step, one quieter final step plays.
                if (stoppedSteps == 1 && taken > 0)
                {
                    Vector3 at = now + sideDir * dist - dir * 1.2f; at.y = p.transform.position.y + 0.1f;
                    Spawn(StepClip(p), at, Vol(0.7f), 1f, 1.5f, 30f, false);
                }
                nextStep = Time.time + 0.5f;
                // Still samples come every 0.5 seconds, so it gives up 3 seconds after first
                // seeing the player stop.
                if (stoppedSteps > 6) break;
            }
        }

        /// <summary>Everything goes quiet for a few seconds, then something far away cries out
        /// once: a monkey scream, a giant's cry, or a custom distant sound.</summary>
        private IEnumerator EclipseQuiet(PlayerControllerB p)
        {
            Plugin.Log.LogInfo("Weather event: everything goes quiet...");
            float prev = AudioListener.volume;
            hushRestore = prev;
            hushing = true;
            // A 12-second safety window covers the at most 7.8 seconds this fade and hold take.
            hushSafetyAt = Time.time + 12f;
            // Fades the whole listener to 12% over 1.5 seconds.
            for (float t = 0; t < 1.5f; t += Time.deltaTime)
            {
                AudioListener.volume = Mathf.Lerp(prev, prev * 0.12f, t / 1.5f);
                yield return null;
            }

            yield return new WaitForSeconds(R(3.5f, 5.5f));

            // Brings the volume back up over 0.8 seconds before the cry.
            for (float t = 0; t < 0.8f; t += Time.deltaTime)
            {
                AudioListener.volume = Mathf.Lerp(prev * 0.12f, prev, t / 0.8f);
                yield return null;
            }
            AudioListener.volume = prev;
            hushing = false;
            // No cry if the player went inside or died during the quiet.
            if (!StillOutside(p)) yield break;
            // A baboon scream two times in three when those clips exist. Otherwise the giant's cry
            // half the time, then a custom distant sound.
            AudioClip clip = GameSounds.BaboonScreams.Count > 0 && rng.Next(3) > 0
                ? PickL(GameSounds.BaboonScreams)
                : GameSounds.GiantCry != null && rng.Next(2) == 0 ? GameSounds.GiantCry : CustomSounds.Pick("distant");
            // Falls back to the distant clip when the chosen game sound was null.
            if (clip == null) clip = CustomSounds.Pick("distant");
            // Far off: 45 to 70 m away and 4 m up.
            Spawn(clip, p.transform.position + Yaw(FlatForward(p), R(0f, 360f)) * R(45f, 70f) + Vector3.up * 4f,
                Vol(0.85f), 1, 20f, 250f, false);
            if (clip != null) yield return new WaitForSeconds(clip.length);
        }

        /// <summary>A whisper you can't turn to face: either it stays pinned behind your head,
        /// or three staggered copies orbit you so it seems to come from everywhere.</summary>
        private void WhisperUnlocatable(PlayerControllerB p, AudioClip clip, float vol, bool preferNowhere = false)
        {
            // No clip or no player means no whisper.
            if (clip == null || p == null) return;
            // The everywhere variant is chosen three times in four when preferred, otherwise half
            // the time.
            bool toNowhere = preferNowhere ? rng.Next(4) > 0 : rng.Next(2) == 0;
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            // The flattened view direction. Subtracting it places sounds behind.
            Vector3 fwd = cam.forward; fwd.y = 0; fwd.Normalize();
            // The view's yaw in degrees from +z, the base for the copies' bearings.
            float baseAng = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            if (!toNowhere)
            {
                Plugin.Log.LogInfo("Whisper: from behind you (it stays behind you)");
                // A yaw-locked HeadAnchor angle of 180° ±22° relative to the view, 2 to 2.8 m away
                // and 0.05 to 0.35 m up.
                float angle = 180f + R(-22f, 22f);
                Vector3 behind = cam.position - fwd * 2.4f;
                // Starts 2.4 m behind the camera at 75% of the requested volume. `this` is passed
                // as the final argument.
                BinauralSource src = Spatial.Play(clip, behind, Vol(vol * 0.75f), 1.5f, 20f, default, 0f, false, this);
                if (src == null) return;
                HeadAnchor pin = src.gameObject.AddComponent<HeadAnchor>();
                pin.YawLocked = true;
                pin.Angle = angle;
                pin.Distance = R(2f, 2.8f);
                pin.Height = R(0.05f, 0.35f);
                pin.Wobble = 14f;
                return;
            }
            Plugin.Log.LogInfo("Whisper: from everywhere and nowhere");
            // The bearing starts behind the view, ±60°.
            float bearing = baseAng + 180f + R(-60f, 60f);
            // All three copies orbit in the same direction at 10 to 22 degrees per second, each
            // scaled by 0.8 to 1.2.
            float drift = (rng.Next(2) == 0 ? 1f : -1f) * R(10f, 22f);
            // Tiny time offsets of 11–19 ms and 24–37 ms between the copies.
            float[] stagger = { 0f, R(0.011f, 0.019f), R(0.024f, 0.037f) };
            // The second and third copies are quieter than the first.
            float[] scale = { 1f, 0.8f, 0.68f };
            for (int i = 0; i < 3; i++)
            {
                // Copies are spaced 120° apart, each nudged by ±15°.
                float ang = bearing + i * 120f + R(-15f, 15f);
                Vector3 dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                BinauralSource src = Spatial.Play(clip, cam.position + dir * 3.5f, Vol(vol * 0.6f * scale[i]),
                    1.5f, 20f, default, 0f, false, this);
                if (src == null) continue;
                AudioSource raw = src.GetComponent<AudioSource>();
                // The first copy skips ahead by the largest offset and the last starts at 0. With
                // offsets 0, 15 and 30 ms, the start times are 30, 15 and 0 ms, so the copies are
                // slightly out of step.
                float at = stagger[2] - stagger[i];
                if (raw != null && at > 0f && at < clip.length) raw.time = at;
                HeadAnchor h = src.gameObject.AddComponent<HeadAnchor>();
                h.YawLocked = false;
                h.Angle = ang;
                h.Distance = R(2.8f, 4.2f);
                h.Height = R(-0.3f, 0.6f);
                h.OrbitDegPerSec = drift * R(0.8f, 1.2f);
                h.Wobble = 20f;
            }
        }
    }
}
