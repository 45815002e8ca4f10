/*
 * Replaces the game's chat handling on a server, turning host input and player messages into
 * commands. Two prefixes run on chat events. The host's input box is read through reflection.
 * Slash-prefixed text is handed to the game's private RunCommand, and everything else is
 * broadcast. Player chat is logged for ServerAdmin, and the "/war join" form is taken over. A
 * separate postfix on RunCommand then parses the same command text and changes bots, teams, round
 * time, repair rate and base stats. It does this through static fields on Plugin and the game
 * singletons.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using static PartData;
using System.Security.Policy;

namespace IceCube {
    [HarmonyPatch(typeof(ChatSystem))]
    internal class BeforeChat {
        /// <summary>
        /// Prefix on the host's own chat submission. It returns false in every server case, so the
        /// game's own handler never runs there, and clients fall through unchanged.
        /// </summary>
        [HarmonyPatch("OnChatTextEntered")]
        [HarmonyPrefix]
        private static bool PrefixOnChatEntered(ChatSystem __instance) {
            if (!Network.isServer)
                return true;
            // ChatInputObject is a private field on ChatSystem, so Harmony's Traverse reads it by
            // name.
            GameObject chatBox = Traverse.Create(__instance).Field("ChatInputObject").GetValue() as GameObject;
            UIInput txtInput = chatBox.GetComponent<UIInput>();
            if (txtInput != null) {
                // The window is closed before the text is used, and the text is cleared
                // afterwards, so a command leaves nothing behind in the box.
                __instance.CloseChatWindow();
                if (IsCommand(txtInput.text)) {
                    // RunCommand is private and is called through reflection. The ChatCommands
                    // postfix below then runs on the same string.
                    MethodInfo methodRunCommand = AccessTools.Method(typeof(ChatSystem), "RunCommand");
                    methodRunCommand.Invoke(__instance, new object[] { txtInput.text });
                } else {
                    // Plain text typed by the host is broadcast to every client under the name
                    // "Admin", instead of going through the game's normal chat path.
                    IceCube.SendTextAs("Admin", txtInput.text);
                }
                // Both the placeholder and the text are blanked, so the box reopens empty after
                // the message has been sent.
                txtInput.mDefaultText = string.Empty;
                txtInput.text = string.Empty;
            }
            return false;
        }

        /// <summary>
        /// Prefix on chat that arrives from players. Returning true lets the game process the
        /// message as usual, and returning false swallows it.
        /// </summary>
        [HarmonyPatch("ServerRecieveChat")]
        [HarmonyPrefix]
        private static bool Prefix(string sender, string str) {
            // Runs only when there is no local player, which is how this code recognises a server
            // without a local player. A host with a local player skips all of it.
            if (PlayerManager.Instance.localPlayer == null) {
                // Every incoming line is queued for ServerAdmin as "sender: text", including
                // commands.
                ServerAdmin.AddToPing("Chat", sender + ": " + str);
                // The whole message is lowercased before it is split, so "/WAR JOIN EA" matches
                // the same way as "/war join ea".
                string lower_string = str.ToLower();
                if (IsCommand(str)) {
                    var args = lower_string.Split(' ');
                    // Any message whose first word is "/war" is swallowed, even when it is
                    // malformed. Only "/war join" followed by ea, fe, vg or no starts a coroutine,
                    // and other third words do nothing.
                    if (args[0] == "/war") {
                        if (args.Length > 2) {
                            if (args[1] == "join") {
                                switch (args[2]) {
                                    case "ea":
                                        // The sender's name goes through unchanged, together with
                                        // the action and the faction word, to RSIDataTransport's
                                        // coroutine.
                                        RSIDataTransport.Instance.StartCoroutine(RSIDataTransport.Instance.WarShits(sender, "join", "ea"));
                                        break;

                                    case "fe":
                                        RSIDataTransport.Instance.StartCoroutine(RSIDataTransport.Instance.WarShits(sender, "join", "fe"));
                                        break;

                                    case "vg":
                                        RSIDataTransport.Instance.StartCoroutine(RSIDataTransport.Instance.WarShits(sender, "join", "vg"));
                                        break;

                                    case "no":
                                        RSIDataTransport.Instance.StartCoroutine(RSIDataTransport.Instance.WarShits(sender, "join", "no"));
                                        break;
                                }
                            }
                        }
                        return false;
                    }
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// A command needs at least two characters and a leading slash. For example, "/x" counts,
        /// but "/" alone and "x/" do not.
        /// </summary>
        private static bool IsCommand(string theString) {
            if (theString.Length > 1) {
                return theString.Substring(0, 1) == "/";
            } else
                return false;
        }
    }

    /// <summary>
    /// Postfix on ChatSystem.RunCommand. It re-parses the command text after the game has handled
    /// it and applies the server-side commands. It is reached from PrefixOnChatEntered above.
    /// </summary>
    [HarmonyPatch(typeof(ChatSystem))]
    [HarmonyPatch("RunCommand")]
    internal class ChatCommands {
        private static void Postfix(ref string theString) {
            // A host with a local player only gets a log warning, so none of these commands take
            // effect there.
            if (PlayerManager.Instance.localPlayer != null) {
                Plugin.Log.LogWarning("Not an instance of a server.");
                return;
            }
            theString = theString.ToLower();
            // TrimStart with an empty character array removes leading white-space. After that, the
            // string is split on single spaces, so args[0] is the command word.
            theString = theString.TrimStart(new char[] { });
            var args = theString.Split(' ');
            if (args[0] == "bots") {
                if (args.Length > 1) {
                    if (args[1] == "balance") {
                        IceCube.SendText("Not Implimented Yet.");
                    } else {
                        // A word that is not a number changes nothing. A number is clamped to
                        // 0..32 before it is applied. For example, "bots 50" sets 32 and
                        // "bots -3" sets 0.
                        int bot_count;
                        if (!int.TryParse(args[1], out bot_count))
                            return;
                        if (bot_count < 0)
                            bot_count = 0;
                        if (bot_count > 32)
                            bot_count = 32;
                        // The target is stored on TeamBalance first, so UpdateAICount can read the
                        // new value.
                        TeamBalance.botTarget = bot_count;
                        TeamBalance.UpdateAICount();
                    }
                } else {
                    // "bots" with no argument flips the dynamic bot count flag that Awake loaded
                    // from config.
                    if (Plugin.enableDynamicBotCount) {
                        Plugin.enableDynamicBotCount = false;
                    } else {
                        Plugin.enableDynamicBotCount = true;
                    }
                    IceCube.SendText("Toggling dynamic bot count");
                }
            }
            if (args[0] == "shuffle") {
                IceCube.SendText("Shuffle is not implimented yet.");
            }
            if (args[0] == "lasers") {
                IceCube.SendText("Lasers? I'm sorry, you have the wrong game for that.");
            }
            if (args[0] == "red") {
                // The player name is already lowercased at this point. Team id 1 is used for "red"
                // and 2 for "blue".
                if (args.Length > 1)
                    GameplayManager.Instance.RequestTeamSwitch(PlayerManager.Instance.FindPlayerByName(args[1]).PlayerId, 1);
            }
            if (args[0] == "blue") {
                if (args.Length > 1)
                    GameplayManager.Instance.RequestTeamSwitch(PlayerManager.Instance.FindPlayerByName(args[1]).PlayerId, 2);
            }
            if (args[0] == "roundtime") {
                if (args.Length > 1) {
                    // The value is in minutes and is clamped to 5..90, then stored in seconds. For
                    // example, "roundtime 120" becomes 90 minutes, which is 5400 seconds.
                    // MapTimeEditor overwrites this value at the next StartMatchPrep if the map
                    // has a configured time.
                    int minutes = int.Parse(args[1]);
                    if (minutes < 5)
                        minutes = 5;
                    if (minutes > 90)
                        minutes = 90;
                    GameplayManager.Instance.theSelectedRules.RoundTimeSeconds = minutes * 60;
                }
            }
            if (args[0] == "15secs") {
                GameplayManager.Instance.remainingReadyTime += 15f;
            }
            if (args[0] == "vsmode") {
                // By default, humans are moved to the first team in theTeams and bots to the
                // second. "vsmode red" swaps them, and "vsmode stop" only clears the flag without
                // moving anyone.
                int humanTeam = TeamManager.Instance.theTeams[0].TeamId;
                int aiTeam = TeamManager.Instance.theTeams[1].TeamId;
                if (args.Length > 1) {
                    if (args[1] == "stop") {
                        Plugin.enableVsBots = false;
                        return;
                    }
                    if (args[1] == "red") {
                        humanTeam = TeamManager.Instance.theTeams[1].TeamId;
                        aiTeam = TeamManager.Instance.theTeams[0].TeamId;
                    } else {
                        humanTeam = TeamManager.Instance.theTeams[0].TeamId;
                        aiTeam = TeamManager.Instance.theTeams[1].TeamId;
                    }
                }

                // Players are moved only while the game state is ordered before GAMEOVER.
                // Likewise, the vs-bots flag and the team ids are stored only then.
                if (GameplayManager.Instance.CurrentGameState < GameplayState.GAMEOVER) {
                    foreach (var player in PlayerManager.Instance.thePlayers) {
                        if (player.isAI)
                            GameplayManager.Instance.RequestTeamSwitch(player.PlayerId, aiTeam);
                        else
                            GameplayManager.Instance.RequestTeamSwitch(player.PlayerId, humanTeam);
                    }
                    Plugin.enableVsBots = true;
                    Plugin.vsBotsTeamId = aiTeam;
                    Plugin.vsBotsHumanId = humanTeam;
                }
            }
            if (args[0] == "grabstatsforreviewer") {
                PartsdatFixer.RedoParts();
            }
            // Acts only when there are at least four words, and args[2] is the value that gets
            // applied.
            if (args[0] == "set") {
                if (args.Length > 3) {
                    if (args[1] == "heal") {
                        // The value is stored and not pushed to existing stations. The
                        // RepairStation postfix applies it only to stations that are instantiated
                        // afterwards.
                        Plugin.healOverride = int.Parse(args[2]);
                        IceCube.SendText("New repair sheds will now heal at " + Plugin.healOverride.ToString() + " hp per second.");
                    }
                    if (args[1] == "ammo") {
                        IceCube.SendText("Feature is currently disapled.");
                    }
                    if (args[1] == "armor") {
                        // These assume the selected rules are SiegeRules. Any other rules object
                        // makes this cast throw.
                        SiegeRules theRules = (SiegeRules)GameplayManager.Instance.theSelectedRules;
                        int setVal = int.Parse(args[2]);
                        theRules.AlphaHQ.gameObject.GetComponent<BaseBuilding>().baseArmor = setVal;
                        theRules.BetaHQ.gameObject.GetComponent<BaseBuilding>().baseArmor = setVal;
                        IceCube.SendText("Bases now have " + setVal.ToString() + " armor.");
                    }
                    if (args[1] == "health") {
                        SiegeRules theRules = (SiegeRules)GameplayManager.Instance.theSelectedRules;
                        int setVal = int.Parse(args[2]);
                        theRules.AlphaHQ.gameObject.GetComponent<BaseBuilding>().hitPoints = setVal;
                        theRules.BetaHQ.gameObject.GetComponent<BaseBuilding>().hitPoints = setVal;
                        // Both the maximum and the remaining hit points are set, so each base
                        // starts at full durability at the new value.
                        theRules.AlphaHQ.gameObject.GetComponent<BaseBuilding>().remainingHitpoints = setVal;
                        theRules.BetaHQ.gameObject.GetComponent<BaseBuilding>().remainingHitpoints = setVal;
                        IceCube.SendText("Bases now have " + setVal.ToString() + " durability.");
                    }
                }
            }
            if (args[0] == "testmod") {
                if (args.Length > 1 && args[1] == "checkmove") {
                    // Reports how many movement snapshots Plugin has collected so far.
                    IceCube.SendText("Movement Check Count: " + Plugin.movementTracker.Count.ToString());
                }
                if (args.Length > 3) {
                    if (args[1] == "armor") {
                        SiegeRules theRules = (SiegeRules)GameplayManager.Instance.theSelectedRules;
                        int setVal = int.Parse(args[2]);
                        theRules.AlphaHQ.gameObject.GetComponent<BaseBuilding>().baseArmor = setVal;
                        theRules.BetaHQ.gameObject.GetComponent<BaseBuilding>().baseArmor = setVal;
                        IceCube.SendText("Bases now have " + setVal.ToString() + " armor.");
                    }
                    if (args[1] == "health") {
                        SiegeRules theRules = (SiegeRules)GameplayManager.Instance.theSelectedRules;
                        int setVal = int.Parse(args[2]);
                        theRules.AlphaHQ.gameObject.GetComponent<BaseBuilding>().hitPoints = setVal;
                        theRules.BetaHQ.gameObject.GetComponent<BaseBuilding>().hitPoints = setVal;
                        theRules.AlphaHQ.gameObject.GetComponent<BaseBuilding>().remainingHitpoints = setVal;
                        theRules.BetaHQ.gameObject.GetComponent<BaseBuilding>().remainingHitpoints = setVal;
                        IceCube.SendText("Bases now have " + setVal.ToString() + " durability.");
                    }
                }
            }
        }
    }
}
