/*
 * Keeps the bot count near a per-mode target on the host by patching player creation and removal
 * in PlayerManager. Both postfixes return early when a local player exists, count the player and
 * call UpdateAICount. UpdateAICount adds or kicks one AI at a time, and only before a level loads.
 * The first such call takes the target from the siege or arena setting and also starts portal
 * validation. A postfix on TeamInfo.AddPlayer keeps bots and humans on opposite teams in vs-bots
 * mode.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;

namespace IceCube
{
    [HarmonyPatch(typeof(PlayerManager))]
    class TeamBalance
    {
        /// <summary>
        /// botCount rises with every created player and falls with every removed one, bots and
        /// humans alike; botTarget stays -1 until the first update sets it.
        /// </summary>
        public static int botCount = 0;
        public static int botTarget = -1;
        static int humanCount = 0;
        static double botVSTarget = -1;
        /// <summary>
        /// While this is above zero, each creation only counts it down and UpdateAICount changes
        /// nothing. With a siege count of 8 it starts at 7 after the first creation runs setup;
        /// seven more creations bring it to 0, and balancing starts on that last one.
        /// </summary>
        static int botToTarget = 0;
        [HarmonyPatch(nameof(PlayerManager.RemovePlayer))]
        [HarmonyPostfix]
        static void PostFix_RemovePlayer(PlayerInfo RemovedPlayer)
        {
            // A non-null local player is taken to mean this is not a server, so nothing is
            // counted.
            if (PlayerManager.Instance.localPlayer != null)
            {
                Plugin.Log.LogWarning("Not an instance of a server.");
                return;
            }
            // The count is updated before the dynamic-bot check, so it stays current even with
            // balancing off.
            botCount--;
            if (!Plugin.enableDynamicBotCount)
                return;
            
            UpdateAICount();
            Plugin.Log.LogInfo("Removing - " + RemovedPlayer.Name);
            // Departures are recorded only during match states.
            TrackPlayers(RemovedPlayer);
        }

        /// <summary>
        /// Both createNewPlayer overloads share this postfix: Harmony applies one target per
        /// method, so the joining human's overload comes through Postfix_createNewHuman.
        /// </summary>
        [HarmonyPatch(nameof(PlayerManager.createNewPlayer), new System.Type[] { typeof(PlayerInfo) })]
        [HarmonyPostfix]
        static void Postfix_createNewHuman()
        {
            Postfix_createNewPlayer();
        }

        [HarmonyPatch(nameof(PlayerManager.createNewPlayer), new System.Type[] { })]
        [HarmonyPostfix]
        static void Postfix_createNewPlayer()
        {

            if (PlayerManager.Instance.localPlayer != null)
            {
                Plugin.Log.LogWarning("Not an instance of a server.");
                return;
            }
            botCount++;
            if (botToTarget > 0)
                botToTarget--;

            if (!Plugin.enableDynamicBotCount)
                return;
           
            UpdateAICount();
        }

        public static void UpdateAICount()
        {
            if (botTarget < 0)
            {
                InitialUpdateTarget();
            }

            // No bots are added or kicked once a level is loading or later.
            if (GameplayManager.Instance.CurrentGameState >= GameplayState.LEVEL_LOADING)
            {
                return;
            }
            if (botToTarget > 0)
            {
                return;
            }
            // Only the first AI found is kicked, one per call. With the bot offset enabled, an odd
            // target allows one AI more, so the count the offset makes even is not kicked again.
            if(botCount > botTarget + (Plugin.enableBotOffset ? botTarget % 2 : 0))
            {
                foreach (PlayerInfo p in PlayerManager.Instance.thePlayers)
                {
                    if (p.isAI)
                    {
                        GameplayManager.Instance.theSelectedRules.ForceKickPlayer(p);
                        break;
                    }
                }
            }
            // With the bot offset enabled, an odd count also gets one more AI, so 7 goes to 8 even
            // when the target is 7.
            if (botCount < botTarget || (botCount % 2 == 1 && Plugin.enableBotOffset ))
            {
                GameplayManager.Instance.theSelectedRules.ForceAddAI();
            }
        }

        static void InitialUpdateTarget()
        {
            // If this throws before botTarget is set, the target stays -1 and setup runs again on
            // the next update.
            try
            {
                if(GameMode.currentRules == GameRulesType.SIEGE_RULES)
                {
                    botTarget = Plugin.SiegeBotCount;
                    Plugin.BotTarget = Plugin.SiegeBotCount;
                    botToTarget = Plugin.SiegeBotCount - 1;
                    botVSTarget = botTarget * Plugin.vsBotsOffset;
                }
                else
                {
                    botTarget = Plugin.ArenaBotCount;
                    Plugin.BotTarget = Plugin.ArenaBotCount;
                    botToTarget = Plugin.ArenaBotCount - 1;
                    botVSTarget = botTarget * Plugin.vsBotsOffset;
                }
                    // Validation is started here, so it happens whenever the target is set up.
                    RSIDataTransport.Instance.StartCoroutine(RSIDataTransport.Instance.CheckValidation());
                
                Plugin.Log.LogInfo(string.Format("Bot Target is : {0}", botTarget));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogInfo("Bot Target Bug: " + e.Message + " and " + e.StackTrace);
            }
        }

        private static void BalanceTeams()
        {

        }
        static void TrackPlayers(PlayerInfo player)
        {
            if(GameplayManager.Instance.CurrentGameState >= GameplayState.LEVEL_LOADING)
            {
                if (!player.isSubPlayer)
                    Plugin.leftPlayers.Add(player);
            }
        }

        [HarmonyPatch(typeof(TeamInfo))]
        [HarmonyPatch(nameof(TeamInfo.AddPlayer))]
        [HarmonyPostfix]
        public static void TeamAddPlayer(PlayerInfo thePlayer, TeamInfo __instance)
        {
          
            // In vs-bots mode, before a level loads, a bot joining the human team is moved to the
            // bot team and a human joining the bot team is moved to the human team; other joins
            // are left alone.
            if (!(Network.isServer))
                return;
            if (GameplayManager.Instance.CurrentGameState >= GameplayState.LEVEL_LOADING)
                return;

            if (Plugin.enableVsBots)
            {
                if (thePlayer.isAI)
                {
                    if(__instance.TeamId == Plugin.vsBotsHumanId)
                    {
                        GameplayManager.Instance.RequestTeamSwitch(thePlayer.PlayerId, Plugin.vsBotsTeamId);
                    }

                }
                else
                {
                    if (__instance.TeamId == Plugin.vsBotsTeamId)
                    { 
                        GameplayManager.Instance.RequestTeamSwitch(thePlayer.PlayerId, Plugin.vsBotsHumanId);
                    }
                }
            }
        }
    }
}
