/*
 * Tracks which interior theme applies and announces changes. Poll, at most every two seconds,
 * reads the dungeon flow name and type from RoundManager and passes them to Classify. Only a
 * changed flow name or theme updates the stored values, logs, and raises Changed.
 */
using System;
using UnityEngine;

namespace DreadAmbience
{
    /// Which interior we're in — factory, mansion or mine — so each one gets its own
    /// ambience. Asked once now and then rather than every frame.
    public static class Interior
    {
        /// "facility", "manor" or "mineshaft".
        public static string Theme { get; private set; } = "facility";
        public static string FlowName { get; private set; } = "";
        public static event Action Changed;
        static float nextCheck;

        public static void Poll()
        {
            if (Time.time < nextCheck) return;
            // The deadline is set before the RoundManager null check, so a missing instance also
            // waits two seconds.
            nextCheck = Time.time + 2f;
            var r = RoundManager.Instance;
            if (r == null) return;
            var flow = "";
            var type = -1;
            // Each read is wrapped separately, so a failure leaves flow at "" or type at -1 and
            // classification continues.
            try
            {
                var d = r.dungeonGenerator;
                if (d != null && d.Generator != null && d.Generator.DungeonFlow != null)
                    flow = d.Generator.DungeonFlow.name ?? "";
            }
            catch (Exception) { }
            try { type = r.currentDungeonType; } catch (Exception) { }

            var theme = Classify(flow, type);
            if (flow == FlowName && theme == Theme) return;
            FlowName = flow;
            Theme = theme;
            Plugin.Log.LogInfo(string.Format("Interior: '{0}' (type {1}) -> {2} sounds",
                flow == "" ? "(none yet)" : flow, type, theme));
            try { Changed?.Invoke(); }
            catch (Exception e) { Plugin.Log.LogDebug("Theme change failed: " + e.Message); }
        }

        static bool AnyIn(string s, string list)
        {
            foreach (var k in (list ?? "").Split(','))
            {
                var key = k.Trim().ToLowerInvariant();
                // Blank entries are skipped; the list " Mine, " yields only "mine", which matches
                // "level3mines".
                if (key.Length > 0 && s.Contains(key)) return true;
            }
            return false;
        }

        static string Classify(string flow, int type)
        {
            var mode = (Plugin.InteriorOverride.Value ?? "auto").Trim().ToLowerInvariant();
            // Any other value, including "auto" or a typo, falls through to detection.
            if (mode == "facility" || mode == "manor" || mode == "mineshaft") return mode;

            var f = flow.ToLowerInvariant();
            if (f.Length == 0)
            {
                // The flow name hasn't loaded yet — fall back on the dungeon type.
                if (type == 1) return "manor";
                if (type == 4) return "mineshaft";
                // A type of -1 from a failed read lands here too, keeping the previous theme.
                return Theme;
            }

            // Keywords win over prefixes and manor over mineshaft: with "manor" listed,
            // "level3manor" gives "manor".
            if (AnyIn(f, Plugin.ManorKeywords.Value)) return "manor";
            if (AnyIn(f, Plugin.MineshaftKeywords.Value)) return "mineshaft";

            if (f.StartsWith("level2")) return "manor";
            if (f.StartsWith("level3")) return "mineshaft";
            return "facility";
        }
    }
}
