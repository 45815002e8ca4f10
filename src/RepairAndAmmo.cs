/*
 * After each repair station is instantiated, its heal rate is replaced with Plugin.healOverride.
 * That value is set from config or by the "set heal" command, so only stations created after a
 * change pick up the new rate.
 */
using HarmonyLib;

namespace IceCube {
    [HarmonyPatch]
    internal class RepairAndAmmo {
        [HarmonyPatch(typeof(RepairStation))]
        [HarmonyPatch("Instantiate")]
        [HarmonyPostfix]
        static void PostFix_RepairHealthChange(RepairStation __instance) {
            __instance.HealthPerSecond = Plugin.healOverride;
        }
    }
}
