/*
 * After match prep, overrides the round length with the configured minutes for the current map,
 * taken from the siege or the arena table.
 */
using HarmonyLib;

namespace IceCube {
    [HarmonyPatch(typeof(GameplayManager))]
    [HarmonyPatch("StartMatchPrep")]
    internal class MapTimeEditor {
        private static void Postfix() {
            var mapname = LevelData.Instance.LevelName;
            // The rules object's name picks the siege table, and all other rules use the arena
            // table. The stored minutes are converted to seconds, so 20 becomes 1200.
            if (GameplayManager.Instance.theSelectedRules.name == "SiegeRuleObject") {
                if (Plugin.siegeMapTime.ContainsKey(mapname)) {
                    GameplayManager.Instance.theSelectedRules.RoundTimeSeconds = Plugin.siegeMapTime[mapname] * 60;
                }
            } else {
                if (Plugin.arenaMapTime.ContainsKey(mapname)) {
                    GameplayManager.Instance.theSelectedRules.RoundTimeSeconds = Plugin.arenaMapTime[mapname] * 60;
                }
            }
        }
    }
}
