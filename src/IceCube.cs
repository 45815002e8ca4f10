/*
 * Sends chat lines from the server over the game's RPC on the GameplayManager's NetworkView. The
 * text goes either to everyone, under a given sender name, or to one player.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace IceCube {
    internal class IceCube {
        internal static void SendText(string val) {
            SendTextAs("server", val);
        }

        internal static void SendTextAs(string name, string val) {
            // Each broadcast line is also written to the plugin log.
            Plugin.Log.LogInfo(val);
            GameplayManager.Instance.gameObject.GetComponent<NetworkView>().RPC("ApplyGlobalChatText", RPCMode.All, name, val);
        }

        internal static void SendReply(string val, NetworkPlayer player) {
            GameplayManager.Instance.gameObject.GetComponent<NetworkView>().RPC("ApplyGlobalChatText", player, "server", val);
        }
    }
}
