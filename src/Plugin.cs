/*
 * Registers the mod with BepInEx, binds every user setting to a static ConfigEntry, and starts the
 * runtime by attaching DreadDirector to a persistent hidden GameObject. Awake runs once when
 * BepInEx loads the plugin. It binds all entries and points CustomSounds.Folder at the plugin's
 * directory, and only then creates the director, so anything the director reads during its own
 * start-up is already in place. The entries are internal static, so other classes in the assembly
 * read them through .Value without holding a Plugin instance. ParseIgnored turns the
 * IgnoredEnemies text into a lookup set whenever it is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace DreadAmbience
{
    /// <summary>
    /// The attribute takes the three constants below. BepInEx identifies the plugin by Guid and
    /// names its config file after it, so changing Guid starts a fresh config and leaves users'
    /// existing settings unread.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "exampledev.DreadAmbience";
        public const string Name = "DreadAmbience";
        /// <summary>
        /// Besides going to BepInEx through the attribute, this is printed in the load message at
        /// the end of Awake.
        /// </summary>
        public const string Version = "1.11.0";

        /// <summary>
        /// Assigned from the plugin's own Logger at the start of Awake. It is null until then, so
        /// static code that logs through it must not run before the plugin has loaded.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Every ConfigEntry field stays null until Awake binds it, and reading .Value earlier
        /// throws a NullReferenceException. Some lines declare two entries at once, as MasterVolume
        /// and DetectionRange do here.
        /// </summary>
        internal static ConfigEntry<float> MasterVolume, DetectionRange;
        internal static ConfigEntry<string> IgnoredEnemies;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<float> MinPowerLevel;
        internal static ConfigEntry<bool> IgnoreDaytimeCreatures;

        internal static ConfigEntry<bool> DroneEnabled;
        internal static ConfigEntry<float> DroneVolume;
        internal static ConfigEntry<float> FacilityBaseDread;
        internal static ConfigEntry<bool> HeartbeatEnabled;
        internal static ConfigEntry<float> HeartbeatVolume;
        internal static ConfigEntry<bool> TensionEnabled;
        internal static ConfigEntry<float> TensionVolume;
        internal static ConfigEntry<bool> StingEnabled;
        internal static ConfigEntry<float> StingVolume;
        internal static ConfigEntry<float> StingCooldown;
        internal static ConfigEntry<bool> EventsEnabled;
        internal static ConfigEntry<float> EventsVolume;
        internal static ConfigEntry<float> EventsMinInterval, EventsMaxInterval;
        internal static ConfigEntry<bool> ScaresEnabled;
        internal static ConfigEntry<float> ScareVolume;
        internal static ConfigEntry<float> UneaseMinInterval, UneaseMaxInterval;
        internal static ConfigEntry<float> JumpscareMinInterval, JumpscareMaxInterval;
        internal static ConfigEntry<bool> FlickerLights, BehindYouCue;

        internal static ConfigEntry<bool> Follower, Doors, CeilingCrawl, MusicBox, Radio, Hush;
        internal static ConfigEntry<bool> ShipKnocks;
        internal static ConfigEntry<float> ShipKnockMinInterval, ShipKnockMaxInterval;
        internal static ConfigEntry<bool> InsanityScaling;
        internal static ConfigEntry<bool> HandleRattle, WallScratch, Dragging, Runner, LightBulb, SteamPipe, CallOut;
        internal static ConfigEntry<bool> OutsideEvents;
        internal static ConfigEntry<bool> ShipCircling;
        internal static ConfigEntry<float> OutsideMinInterval, OutsideMaxInterval;
        /// <summary>
        /// ManorKeywords and MineshaftKeywords are kept as raw comma-separated text. Unlike
        /// IgnoredEnemies, this class defines no parser for them.
        /// </summary>
        internal static ConfigEntry<string> InteriorOverride, ManorKeywords, MineshaftKeywords;
        internal static ConfigEntry<bool> DoorEvents, DarkDoorwayEvents, SteamEvents, LowVisibilityOutside;
        internal static ConfigEntry<float> SituationChance, SituationCooldown, LowVisibilityInterval;
        internal static ConfigEntry<bool> WeatherEvents;
        internal static ConfigEntry<float> WeatherMinInterval, WeatherMaxInterval;

        void Awake()
        {
            Log = Logger;
            // Config.Bind returns the stored value for this section and key, or writes the default
            // when the entry is absent. The AcceptableValueRange makes BepInEx clamp out-of-range
            // values, so a file holding 3 for MasterVolume reads back as 1.5.
            MasterVolume = Config.Bind("General", "MasterVolume", 0.5f, new ConfigDescription(
                "Overall volume of everything this mod plays.", new AcceptableValueRange<float>(0f, 1.5f)));
            DetectionRange = Config.Bind("General", "DetectionRange", 30f, new ConfigDescription(
                "How close (meters) a monster has to be before the music starts reacting.", new AcceptableValueRange<float>(5f, 80f)));
            // The default lists harmless creatures. ParseIgnored trims the names and matches them
            // case-insensitively, so spacing and case in the file do not matter.
            IgnoredEnemies = Config.Bind("General", "IgnoredEnemies", "Manticoil,Docile Locust Bees,Red Locust Bees",
                "Comma-separated enemy names that never raise tension (harmless critters).");
            DebugLogging = Config.Bind("General", "DebugLogging", false,
                "Log the current threat level every few seconds (for troubleshooting).");
            MinPowerLevel = Config.Bind("General", "MinPowerLevel", 1.5f, new ConfigDescription(
                "Monsters weaker than this (the game's own power rating, e.g. hoarding bug 1, bracken 3) only count when they are actively chasing you.",
                new AcceptableValueRange<float>(0f, 5f)));
            IgnoreDaytimeCreatures = Config.Bind("General", "IgnoreDaytimeCreatures", true,
                "Ignore daytime wildlife (birds, bees, Biodiversity critters...) completely.");

            DroneEnabled = Config.Bind("Drone", "Enabled", true, "Low droning rumble that swells as danger gets closer.");
            // The per-sound volumes share the 0 to 1.5 range and pass an empty description, so the
            // file shows only their range and no explanatory text.
            DroneVolume = Config.Bind("Drone", "Volume", 0.7f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1.5f)));
            // Ranged 0 to 1 with a default of 0, so this stays at zero unless the user raises it.
            FacilityBaseDread = Config.Bind("Drone", "FacilityBaseDread", 0f,
                new ConfigDescription("Faint background drone inside the facility even when nothing is near (0 = off, silence is scarier).",
                new AcceptableValueRange<float>(0f, 1f)));
            HeartbeatEnabled = Config.Bind("Heartbeat", "Enabled", true, "Heartbeat that speeds up with the threat level.");
            HeartbeatVolume = Config.Bind("Heartbeat", "Volume", 0.7f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1.5f)));
            TensionEnabled = Config.Bind("Tension", "Enabled", true, "Dark, low swell that fades in when a monster is very close or hunting you.");
            TensionVolume = Config.Bind("Tension", "Volume", 0.55f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1.5f)));
            StingEnabled = Config.Bind("Sting", "Enabled", true, "Sharp musical sting when a monster starts chasing you.");
            StingVolume = Config.Bind("Sting", "Volume", 0.7f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1.5f)));
            // Ranged 3 to 120 seconds, so a cooldown of 0 written in the file reads back as 3.
            StingCooldown = Config.Bind("Sting", "Cooldown", 45f, new ConfigDescription(
                "Minimum seconds between stings.", new AcceptableValueRange<float>(3f, 120f)));

            EventsEnabled = Config.Bind("FacilityAmbience", "Enabled", true,
                "Random distant groans, knocks, thuds and hisses inside the facility while things are quiet.");
            EventsVolume = Config.Bind("FacilityAmbience", "Volume", 0.8f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1.5f)));
            // MinInterval and MaxInterval are bound as separate entries with identical 5 to 600
            // ranges, and each is clamped on its own.
            EventsMinInterval = Config.Bind("FacilityAmbience", "MinInterval", 60f, new ConfigDescription(
                "Shortest wait (seconds) between ambient sounds.", new AcceptableValueRange<float>(5f, 600f)));
            EventsMaxInterval = Config.Bind("FacilityAmbience", "MaxInterval", 150f, new ConfigDescription(
                "Longest wait (seconds) between ambient sounds.", new AcceptableValueRange<float>(5f, 600f)));

            ScaresEnabled = Config.Bind("Scares", "Enabled", true,
                "Fake-outs (footsteps behind you, breathing, whispers) and rare jumpscares. Only you experience them.");
            // Unlike the other volumes, its range reaches 2, and its default of 1.6 sits above the
            // 1.5 ceiling the others use.
            ScareVolume = Config.Bind("Scares", "Volume", 1.6f, new ConfigDescription(
                "Volume of scare sounds (multiplied by MasterVolume, so 1.6 x 0.5 = 0.8).", new AcceptableValueRange<float>(0f, 2f)));
            UneaseMinInterval = Config.Bind("Scares", "UneaseMinInterval", 150f, new ConfigDescription(
                "Shortest wait (seconds) between fake-outs while inside and nothing is around.", new AcceptableValueRange<float>(20f, 1800f)));
            UneaseMaxInterval = Config.Bind("Scares", "UneaseMaxInterval", 330f, new ConfigDescription(
                "Longest wait (seconds) between fake-outs.", new AcceptableValueRange<float>(20f, 1800f)));
            JumpscareMinInterval = Config.Bind("Scares", "JumpscareMinInterval", 360f, new ConfigDescription(
                "Shortest wait (seconds) between jumpscares.", new AcceptableValueRange<float>(30f, 3600f)));
            JumpscareMaxInterval = Config.Bind("Scares", "JumpscareMaxInterval", 780f, new ConfigDescription(
                "Longest wait (seconds) between jumpscares.", new AcceptableValueRange<float>(30f, 3600f)));
            FlickerLights = Config.Bind("Scares", "FlickerLights", true,
                "Jumpscares flicker and cut the lights near you, including your flashlight (only on your screen).");
            BehindYouCue = Config.Bind("Scares", "BehindYouCue", true,
                "A low swell when a dangerous monster is close behind you and you haven't spotted it.");

            Follower = Config.Bind("Haunting", "Follower", true,
                "Footsteps on the same floor as you, a few metres behind, keeping your pace. When you stop, it takes one more step.");
            Doors = Config.Bind("Haunting", "Doors", true,
                "Real doors near you creak, open and slam (sound only, the door doesn't actually move).");
            CeilingCrawl = Config.Bind("Haunting", "CeilingCrawl", true,
                "Something crawls through the ceiling, right over your head.");
            MusicBox = Config.Bind("Haunting", "MusicBox", true,
                "A music box playing somewhere down the hall, sometimes winding down.");
            Radio = Config.Bind("Haunting", "Radio", true,
                "If you carry a walkie-talkie that's switched on, it sometimes picks up a garbled call from 'a crewmate'.");
            Hush = Config.Bind("Haunting", "Hush", true,
                "A jumpscare where all sound suddenly drops to near silence for a few seconds, then something whispers at your ear.");
            ShipKnocks = Config.Bind("Haunting", "ShipKnocks", true, "In the evening, something sometimes knocks on the closed ship door while you're inside.");
            // These two knock intervals, and the outside and weather intervals further down, use
            // the Bind overload that takes a plain string description. No range is attached, so
            // any float in the file is returned as is.
            ShipKnockMinInterval = Config.Bind("Haunting", "ShipKnockMinInterval", 240f, "Shortest wait (seconds) between knocks.");
            ShipKnockMaxInterval = Config.Bind("Haunting", "ShipKnockMaxInterval", 540f, "Longest wait (seconds) between knocks.");
            InsanityScaling = Config.Bind("Haunting", "InsanityScaling", true,
                "The more insane your character gets (alone, in the dark), the more often fake-outs happen, down to half the wait.");

            HandleRattle = Config.Bind("Events", "HandleRattle", true, "Someone on the other side of a door next to you tries the handle.");
            WallScratch = Config.Bind("Events", "WallScratch", true, "Nails dragged down the actual wall beside you.");
            Dragging = Config.Bind("Events", "Dragging", true, "Something heavy dragged across the floor in the next room.");
            Runner = Config.Bind("Events", "Runner", true, "Footsteps sprinting at you down a long corridor, stopping just out of sight.");
            LightBulb = Config.Bind("Events", "LightBulb", true, "A light near you buzzes, flickers and pops, and stays dark for a while (your screen only).");
            SteamPipe = Config.Bind("Events", "SteamPipe", true, "A steam pipe bursts near you.");
            CallOut = Config.Bind("Events", "CallOut", true, "A whispered voice calls you from far down the hall ('over here', 'follow me'...).");

            OutsideEvents = Config.Bind("Events", "OutsideEvents", true,
                "Outside in the evening and at night: something moving through the brush near you, a whisper from the treeline.");
            OutsideMinInterval = Config.Bind("Events", "OutsideMinInterval", 90f, "Shortest wait (seconds) between outside events.");
            OutsideMaxInterval = Config.Bind("Events", "OutsideMaxInterval", 210f, "Longest wait (seconds) between outside events.");
            ShipCircling = Config.Bind("Events", "ShipCircling", true,
                "In the ship at night, footsteps sometimes walk slowly around the outside of the hull instead of knocking.");

            InteriorOverride = Config.Bind("Interior", "SoundTheme", "auto",
                "Which interior sound set to use: auto (detect each round), facility, manor or mineshaft.");
            ManorKeywords = Config.Bind("Interior", "ManorKeywords", "manor,mansion,castle,house,hotel,asylum,school,church,cabin,chateau,estate",
                "If the interior's name contains any of these, it gets the old-house (manor) sounds. The log says each round which interior was found.");
            MineshaftKeywords = Config.Bind("Interior", "MineshaftKeywords", "mine,cave,cavern,tunnel,grotto,catacomb",
                "If the interior's name contains any of these, it gets the mineshaft sounds.");

            // The section and key strings address the file, and here they differ from the field
            // names (ClosedDoors for DoorEvents). Changing a key string in code leaves users'
            // saved values for it unread.
            DoorEvents = Config.Bind("Situations", "ClosedDoors", true,
                "Standing at a closed door makes it more likely something knocks, tries the handle, breathes or walks away on the other side.");
            DarkDoorwayEvents = Config.Bind("Situations", "DarkDoorways", true,
                "Looking through a doorway into an unlit room makes it more likely something whispers, crosses the room or comes toward you in there.");
            SteamEvents = Config.Bind("Situations", "SteamLeaks", true,
                "Walking through a burst steam valve makes it more likely something passes or breathes right next to you.");
            LowVisibilityOutside = Config.Bind("Situations", "LowVisibilityOutside", true,
                "In fog, dust clouds, storms or floods, the outside events start earlier in the day and come more often (and closer).");
            // Bound without a range, as are Chance and Cooldown below, so any float the file
            // holds, including 0 or a negative number, is returned unchanged.
            LowVisibilityInterval = Config.Bind("Situations", "LowVisibilityInterval", 0.5f,
                "Multiplies the time between outside events while visibility is low (0.5 = twice as often).");
            SituationChance = Config.Bind("Situations", "Chance", 1f,
                "How likely situations are to set something off (2 = twice as likely, 0 = never). Lingering in a spot raises it.");
            SituationCooldown = Config.Bind("Situations", "Cooldown", 75f,
                "Minimum seconds between situation events (the actual wait is between this and twice this). Each door, doorway and steam leak is only used once a round.");

            WeatherEvents = Config.Bind("Weather", "Enabled", true,
                "Weather events outside, at any time of day: static crackling and flashless lightning in storms, splashing footsteps in the rain, the ship's horn from the wrong direction and something pacing you in fog, wading in floods, coughing in dust clouds, the eclipse going quiet.");
            WeatherMinInterval = Config.Bind("Weather", "MinInterval", 70f, "Minimum seconds between weather events.");
            WeatherMaxInterval = Config.Bind("Weather", "MaxInterval", 160f, "Maximum seconds between weather events.");

            // Info.Location is the path of the loaded plugin assembly, so this is the folder the
            // DLL sits in. It is set before the director is created so the folder is known by the
            // time the director starts.
            CustomSounds.Folder = Path.GetDirectoryName(Info.Location);

            // Unity calls Awake on a component right away when AddComponent adds it to an active
            // GameObject. That is why every config entry and the sound folder are set up above
            // this point.
            var go = new GameObject("DreadAmbienceDirector");
            // Keeps the object and its director alive across scene loads. Without it, the director
            // would be destroyed when the game changes scene.
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // Unity does not unload it along with unused assets.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<DreadDirector>();
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        /// <summary>
        /// Builds a fresh set on every call from the current IgnoredEnemies text, so edits to the
        /// entry apply on the next call. A caller that caches the result keeps the old list.
        /// IgnoredEnemies must already be bound by Awake. An empty setting yields an empty set, so
        /// nothing is ignored.
        /// </summary>
        internal static HashSet<string> ParseIgnored()
        {
            // OrdinalIgnoreCase makes both lookups and duplicate detection case-insensitive, so
            // "manticoil" and "Manticoil" collapse into one entry.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in IgnoredEnemies.Value.Split(','))
            {
                // Trimming and skipping empties means " Manticoil, ,Red Locust Bees," yields
                // exactly two names. The lone space and the trailing comma each split into a piece
                // that is empty after trimming, and both are dropped.
                var t = s.Trim();
                if (t.Length > 0) set.Add(t);
            }
            return set;
        }
    }
}
