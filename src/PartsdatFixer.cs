/*
 * Holds the RedoParts entry point that the grabstatsforreviewer command calls.
 */
using HarmonyLib;
using BepInEx.Logging;
using static PartData;

namespace IceCube {
    internal class PartsdatFixer {
        public static void RedoParts() {
        }
    }
}
