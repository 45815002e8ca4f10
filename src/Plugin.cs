/*
 * The BepInEx entry point. It reads the server's INI config into static settings and applies the
 * Harmony patches. It also holds the shared state that the patches read and write, such as flags,
 * map round times, base references, the kill log and movement snapshots. Awake must run before any
 * patch fires, because it sets Log, which every patch uses. DoPostValidationStuff is a separate
 * step that rebuilds the level rotation and retitles the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace IceCube {
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, Version)]
    public class Plugin : BaseUnityPlugin {
        internal const string Version = PluginInfo.PLUGIN_VERSION;
        internal static BepInEx.Logging.ManualLogSource Log;

        internal static bool enableDynamicBotCount = false;
        internal static bool enableBotOffset = false;
        internal static bool enableEarlyEndgame = false;
        internal static bool enableAutoReboot = false;
        internal static bool enableWebAdmin = true;
        internal static int healOverride = 5;
        /// <summary>
        /// Map name to round length in minutes, filled from config and read by MapTimeEditor when a
        /// match is prepared.
        /// </summary>
        internal static Dictionary<string, float> arenaMapTime = new Dictionary<string, float>();
        internal static Dictionary<string, float> siegeMapTime = new Dictionary<string, float>();

        internal static BaseBuilding redBase;
        internal static BaseBuilding blueBase;

        internal static bool enableVsBots = false;
        internal static double vsBotsOffset = 0.0d;
        internal static int vsBotsTeamId = 0;
        internal static int vsBotsHumanId = 0;

        internal static string elveviaServerName = "Unnamed Server";
        internal static string elveviaPassword = "";
        internal static bool elveviaValidated = false;
        internal static string serverReferenceID;

        internal static int SiegeBotCount = 0;
        internal static int ArenaBotCount = 0;
        internal static int BotTarget = 0;
        /// <summary>
        /// Kill entries and movement snapshots are stored as JSON fragments. ElveviaData joins them
        /// into the end-of-match payload.
        /// </summary>
        internal static List<string> killLog = new List<string>();
        internal static List<string> movementTracker = new List<string>();

        /// <summary>
        /// Players who left during the match. The stats builders include them alongside current
        /// team members.
        /// </summary>
        internal static List<PlayerInfo> leftPlayers = new List<PlayerInfo>();
        internal static int roundTime = 0;
        internal static List<string> pingContent = new List<string>();
        internal static Dictionary<string,string[]> pingContent2 = new Dictionary<string,string[]>();

        /// <summary>
        /// Win32 functions, used only to change the server window's title.
        /// </summary>
        [DllImport( "user32.dll", SetLastError = true )]
        private static extern bool SetWindowText(IntPtr hwnd, String lpString);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string className, string windowName);

        private void Awake()
        {
            Log = base.Logger;
            // Each setting is read in its own try block, so a missing key or a value that can't be
            // parsed leaves only that field at its default.
            INIHelper config = new INIHelper(GameplayManager.ConfigPath);
            try {
                enableDynamicBotCount = bool.Parse(config.GetSetting("Elvevia", "EnableDynamicBotCount"));
            } catch {

            }
            try {
                enableBotOffset = bool.Parse(config.GetSetting("Elvevia", "EnableBotOffset"));
            } catch {
            }
            try {
                vsBotsOffset = double.Parse(config.GetSetting("Elvevia", "vsAIOffset"));
            } catch {
            }
            try {
                elveviaPassword = config.GetSetting("Elvevia", "WarToken");
            } catch {
            }
            try {
                enableAutoReboot = bool.Parse(config.GetSetting("Elvevia", "AutoReboot"));
            } catch {
            }
            try {
                healOverride = int.Parse(config.GetSetting("Elvevia", "HealOverride"));
            } catch {
            }
            try {
                elveviaServerName = config.GetSetting("ServerSettings", "Name");
            } catch {

            }
            // Arena Settings
            try {
                    ArenaBotCount = int.Parse(config.GetSetting("ArenaMode", "NumberOfAI"));
            } catch {
            }
            try {
                // The format is "map:minutes" pairs separated by commas. For example,
                // "Foo:20,Bar:15" stores Foo=20 and Bar=15.
                List<string> times = config.GetSetting("ArenaMode", "ArenaMapTimes").Split(',').ToList();
                foreach (string time in times) {
                    if (time.Length > 0) {
                        List<string> level = time.Split(':').ToList();
                        // An entry without a colon, or a map name that is repeated, throws here.
                        // The outer catch then drops every entry that comes after it.
                        if (level[0].Length > 0 && level[1].Length > 0) {
                            arenaMapTime.Add(level[0].Trim(), float.Parse(level[1]));
                        }
                    }
                }
            } catch {
            }

            // Siege Settings
            try {
                SiegeBotCount = int.Parse(config.GetSetting("SiegeMode", "NumberOfAI"));
            } catch {
            }
            try {
                List<string> times = config.GetSetting("SiegeMode", "SiegeMapTimes").Split(',').ToList();
                foreach (string time in times) {
                    if (time.Length > 0) {
                        List<string> level = time.Split(':').ToList();
                        if (level[0].Length > 0 && level[1].Length > 0) {
                            siegeMapTime.Add(level[0].Trim(), float.Parse(level[1]));
                        }
                    }
                }
            } catch {
            }
            // Patching comes last, so the settings are already loaded when the patches start
            // firing.
            DoPatching();
        }

        public static void DoPatching() {
            var harmony = new Harmony("Elvevia.IceCube.patch");
            FileLog.Log( "starting to try to patch!");
            try {
                // Applies every Harmony-attributed class in this assembly. A failure is logged as
                // a warning instead of stopping the plugin.
                harmony.PatchAll(Assembly.GetExecutingAssembly());

            } catch ( Exception e) {
                Log.LogWarning(e);
            }
        }

        /// <summary>
        /// Rebuilds the level rotation from config and retitles the window. Each part has its own
        /// try block, so a failure in one does not block the other.
        /// </summary>
        public static void DoPostValidationStuff() {
            INIHelper config = new INIHelper(GameplayManager.ConfigPath);
            // Maplist
            try {
                // Get a list of the default gamemode
                List<string> GotLevels = LevelData.GetAllLevelsUI(GameMode.currentRules);
                // We get the existing list too for some reason
                string curList = config.GetSetting("Elvevia", "MapList");
                // The config MapList and every key of LevelOptions form one candidate list. Only
                // names that the current game mode reports as available are added to LevelList, in
                // that order, and duplicates are kept.
                List<string> modList = curList.Split(',').ToList();
                foreach (KeyValuePair<string, int> extraName in GameplayManager.Instance.LevelOptions) {
                    modList.Add(extraName.Key);
                }
                int InsertedCounter = 0;
                foreach (string aName in modList) {
                    if (GotLevels.Contains(aName)) {
                        InsertedCounter++;
                        GameplayManager.Instance.LevelList.Add(aName);
                    }
                }
                // SelectLevelOptions is private, so it is invoked through reflection after
                // LevelList has been filled.
                MethodInfo method = AccessTools.Method(typeof(GameplayManager), "SelectLevelOptions");
                method.Invoke(GameplayManager.Instance, new object[] { });
            } catch {
            }

            try {
                // Finds the top-level window by its exact title and appends the plugin version to
                // it.
                IntPtr hwnd = FindWindow( null, "M.A.V." );
                SetWindowText( hwnd, "M.A.V. IceCube v" + Version );
            } catch {

            }
        }

        /// <summary>
        /// roundTime is taken from the game's match clock, and snapshots are recorded only once it
        /// is positive. For example, when roundTime is 120, the entry is
        /// {"timestamp" : 120, "players" : [ ...stats... ]}.
        /// </summary>
        public static void AppendMovementTracker(string stats) {
            roundTime = (int)GameplayManager.Instance.GameTimeElapsed;
            if (roundTime > 0) {
                movementTracker.Add("{\"timestamp\" : " + roundTime.ToString() + ", \"players\" : [" + stats + "]}");
            }
        }

        /// <summary>
        /// Joins the snapshots with commas. The caller wraps the result in brackets to form a JSON
        /// array.
        /// </summary>
        public static string GetMovementTracker() {
            return string.Join(",", movementTracker.ToArray());
        }
    }
}
