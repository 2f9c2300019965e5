/*
 * Turns command-line arguments into an Options object for the run, and parses each --enemy value
 * into an EnemySpec. Options.Parse reads the arguments left to right: a switch sets a bool, and
 * any other option takes the argument after it. Unknown options or enemy flags throw
 * ArgumentException, as does an option that needs a value but comes last. Enemies build up in
 * order, while a repeated option of any other kind keeps its last value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Example
{
    /// <summary>One enemy from --enemy NAME:POWER:DISTANCE[:FLAGS]; a negative distance puts it behind.</summary>
    public class EnemySpec
    {
        public string Name = "Bracken";
        public float Power = 3f;
        public float Distance = 10f;
        /// <summary>chase (targets and moves toward the player), target (targets, stands), other (in the other area), daytime.</summary>
        public bool Chase, Target, OtherArea, Daytime;

        /// <summary>
        /// Splits on colons, and any trailing part that is missing keeps its default, so
        /// "Bracken:5" gives Power 5 and Distance 10. Every part from the fourth onward is read as
        /// a comma-separated list of flags, so "X:1:2:chase:daytime" sets both flags.
        /// </summary>
        public static EnemySpec Parse(string text)
        {
            var parts = text.Split(':');
            var e = new EnemySpec { Name = parts[0] };
            if (parts.Length > 1) e.Power = Options.Number(parts[1]);
            if (parts.Length > 2) e.Distance = Options.Number(parts[2]);
            for (int i = 3; i < parts.Length; i++)
                foreach (var flag in parts[i].Split(','))
                    switch (flag)
                    {
                        case "chase": e.Chase = true; break;
                        case "target": e.Target = true; break;
                        case "other": e.OtherArea = true; break;
                        case "daytime": e.Daytime = true; break;
                        // Empty flags throw here too, as from a trailing colon in "X:1:2:" or a
                        // doubled comma in "chase,,target".
                        default: throw new ArgumentException("unknown enemy flag " + flag);
                    }
            return e;
        }
    }

    public class Options
    {
        /// <summary>facility, outside or ship.</summary>
        public string Where = "facility";
        /// <summary>corridor (down the lit corridor), door (a closed door), bigdoor, dark (an unlit room's doorway), steam (a burst valve's plume).</summary>
        public string Face = "corridor";
        public bool Walk;
        public readonly List<EnemySpec> Enemies = new List<EnemySpec>();
        public string Weather = "None";
        public float TimeOfDay = 0.3f;
        public string Flow = "Level1Flow";
        public int DungeonType = 0;
        public float Seconds = 30f;
        public string Wav;
        /// <summary>The working folder that holds BepInEx/plugins and BepInEx/config.</summary>
        public string Root = ".";
        /// <summary>on, off or empty (switched on with a flat battery).</summary>
        public string Walkie = "on";
        public float Insanity;
        public float FogVolume = -1f, GlobalFog = -1f;
        public bool CrewAtDoor, DoorsOpen;
        /// <summary>Leaves out the prefabs the plug-in borrows game sounds from.</summary>
        public bool NoBorrowed;

        /// <summary>
        /// The invariant culture makes "0.5" parse the same under any system locale. Text that is
        /// not a number throws from float.Parse.
        /// </summary>
        internal static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                // Next moves the loop's own index forward, so the value is used up and not read as
                // an option on the next pass. For ["--time", "0.5"], i goes from 0 to 1 inside
                // Next, and the loop's increment then moves it to 2.
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                switch (args[i])
                {
                    case "--where": o.Where = Next(); break;
                    case "--face": o.Face = Next(); break;
                    case "--walk": o.Walk = true; break;
                    // Each --enemy adds to the list instead of replacing it, so several enemies
                    // can be given in one run.
                    case "--enemy": o.Enemies.Add(EnemySpec.Parse(Next())); break;
                    case "--weather": o.Weather = Next(); break;
                    case "--time": o.TimeOfDay = Number(Next()); break;
                    case "--flow": o.Flow = Next(); break;
                    case "--type": o.DungeonType = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--seconds": o.Seconds = Number(Next()); break;
                    case "--wav": o.Wav = Next(); break;
                    case "--root": o.Root = Next(); break;
                    case "--walkie": o.Walkie = Next(); break;
                    case "--insanity": o.Insanity = Number(Next()); break;
                    case "--fog-volume": o.FogVolume = Number(Next()); break;
                    case "--global-fog": o.GlobalFog = Number(Next()); break;
                    case "--crew-at-door": o.CrewAtDoor = true; break;
                    case "--doors-open": o.DoorsOpen = true; break;
                    case "--no-borrowed": o.NoBorrowed = true; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return o;
        }
    }
}
