/*
 * Draws a host-side admin view with IMGUI and colours the map icons for all players. ServerGUI
 * lists each team with its players, per-player stats and a kick button, and can step the game's
 * state machine forward or print a clock. Its helpers take the rules object so that kicks and game
 * over go through it. ServerGUIMap runs before each MapSystem update on the server. It creates an
 * icon, coloured by team name, for every living player the map lacks, then lets the map refresh
 * all icons.
 */
using HarmonyLib;
using IceCube;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
namespace IceCube
{

    [HarmonyPatch(typeof(BaseRules))]
    class ServerGUI
    {
        /// <summary>
        /// Postfix on the rules' OnGUI. On the server it draws the time left in the round, the
        /// Next Round button and the player list.
        /// </summary>
        [HarmonyPatch("OnGUI")]
        [HarmonyPostfix]
        private static void DrawServerGUI(BaseRules __instance)
        {
            if (!Network.isServer)
                return;
            GetRemainingTime(__instance.RoundTimeSeconds - GameplayManager.Instance.GameTimeElapsed);
            if (GUILayout.Button("Next Round"))
                NextRoundButton(__instance);
            DrawPlayerList(__instance);
        }

        /// <summary>
        /// A team header is shown only for names longer than three characters, but the box of
        /// player rows is drawn for every team. After a match the header adds won and kills, and in
        /// siege also base damage and score.
        /// </summary>
        private static void DrawPlayerList(BaseRules instance)
        {
            foreach (TeamInfo t in TeamManager.Instance.theTeams)
            {
                
                
                    if(t.TeamName.Length > 3)
                    {
                        string tInfo = t.TeamName;

                        // Stats are looked up and checked for null first, so a team with no stats
                        // keeps its plain name.
                        if (GameplayManager.Instance.CurrentGameState == GameplayState.POST_MATCH && GameplayManager.Instance.SessionStats.GetTeamStats(t.TeamId) != null)
                        {
                            TeamStats tStats = GameplayManager.Instance.SessionStats.GetTeamStats(t.TeamId);
                            tInfo += string.Format(" | Won : {0} | Kills : {1}", tStats.TeamWon, tStats.Kills);
                            if (GameMode.currentRules == GameRulesType.SIEGE_RULES)
                                tInfo += string.Format(" | Base Health : {0} | Score : {1}", tStats.BaseDamage, t.score);
                        }
                        GUILayout.Space(10);
                        GUILayout.Label(tInfo);
                    }
                
                
                GUILayout.BeginVertical("box");
                foreach (PlayerInfo p in t.players)
                {
                    PostPlayerInfo(p, instance);

                }
                GUILayout.EndVertical();
                
            }
            
        }

        /// <summary>
        /// Each player gets one horizontal row, and sub players get an empty one. Stats labels
        /// appear only when the session stats hold the player's ID.
        /// </summary>
        private static void PostPlayerInfo(PlayerInfo playerInfo, BaseRules instance)
        {
            GUILayout.BeginHorizontal();
          if(!playerInfo.isSubPlayer)
            {
                if (GUILayout.Button("Kick " + (playerInfo.isAI ? "Bot" : "User") + " : " + playerInfo.Name + "[" + playerInfo.PlayerId + "]"))
                {
                    // The kick goes through the rules object, and the rest of this row is not
                    // drawn.
                    instance.ForceKickPlayer(playerInfo);
                    GUILayout.EndHorizontal();
                    return;
                }
                GUILayout.Label("| State : " + (playerInfo.isAlive ? "Alive" : "Dead") + "");
                GUILayout.Label("Role : " + playerInfo.RoleType);

                if (GameplayManager.Instance.SessionStats.sessionStats.ContainsKey(playerInfo.PlayerId))
                {
                    PlayerStats stats = GameplayManager.Instance.SessionStats.sessionStats[playerInfo.PlayerId];
                    GUILayout.Label("| Kills : " + stats.Kills);
                    GUILayout.Label("| Damage : " + stats.DamageDone);
                    GUILayout.Label("| Shots : " + stats.ShotFired);
                    GUILayout.Label("| Hits : " + stats.ShotsHit);
                }
                
            }

            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Moves the game one step: idle goes to team select, mode select goes to level voting, and
        /// completed votes go to match prep. Any other state ends the match through the rules.
        /// </summary>
        private static void NextRoundButton(BaseRules rules)
        {
            switch (GameplayManager.Instance.CurrentGameState)
            {
                case GameplayState.IDLE:
                    GameplayManager.Instance.StartTeamSelect();
                    break;
                case GameplayState.MODE_SELECT:
                    GameplayManager.Instance.StartLevelVoting();
                    break;
                case GameplayState.ALL_LEVEL_VOTES_COMPLETE:
                    GameplayManager.Instance.StartMatchPrep();
                    break;
                default:
                    rules.GameOver();
                    break;
            }
            Plugin.Log.LogInfo("Trying to next round.");
        }
        /// <summary>
        /// Formats seconds as minutes:seconds with two-digit seconds. For 125.7, 125.7 % 60 is 5.7,
        /// which is cut to 5 and padded to 05, and 125.7 / 60 is cut to 2, giving 2:05.
        /// </summary>
        private static void GetRemainingTime(float f)
        {
            int sec = (int)(f % 60);
            string secInfo = sec >= 10 ? sec +"" : "0" + sec;
            GUILayout.Label(((int)(f /60)) +":" + secInfo);
        }
    }

    [HarmonyPatch(typeof(MapSystem))]
    class ServerGUIMap
    {
        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        public static void AddIcons(MapSystem __instance, Dictionary<PlayerInfo, GameObject> ___playerIcons)
        {
            // MovedMapYet is static and not reset here, so the map UI is shifted only once per
            // process.
            if(!MovedMapYet && Network.isServer)
            {
                GameplayManager.Instance.MapSystemBase.MapUIBase.transform.Translate(new Vector3(0.8f, 0.2f));
                MovedMapYet = true;
            }
            if(PlayerManager.Instance != null && Network.isServer)
            {
                for (int x = 0; x < PlayerManager.Instance.thePlayers.Count; x++)
                {
                    if (!(PlayerManager.Instance.thePlayers[x].isSubPlayer)) //Doesn't take sub players into account during spawning since they are unreferenced.
                    {
                        if (PlayerManager.Instance.thePlayers[x].isAlive)
                        {
                            //Spawn in the icons for the players
                            if (!___playerIcons.ContainsKey(PlayerManager.Instance.thePlayers[x])) //This only works on Host Server.
                            {
                                // The colour is set on the shared prefab's sprite before placing,
                                // so the new icon copies it. Every branch sets a colour, so no
                                // icon keeps the previous player's tint.
                                GameObject prefab = __instance.TeamMateIconPrefab;
                                UISlicedSprite spriteAsset = prefab.GetComponentInChildren<UISlicedSprite>();

                                switch (PlayerManager.Instance.thePlayers[x].myTeam.TeamName)
                                {
                                    case "RED TEAM":
                                        spriteAsset.color = colors[0];
                                        break;
                                    case "BLUE TEAM":
                                        spriteAsset.color = colors[1];
                                        break;
                                    case "GREEN TEAM":
                                        spriteAsset.color = colors[2];
                                        break;
                                    case "ORANGE TEAM":
                                        spriteAsset.color = colors[3];
                                        break;
                                    case "BLACK TEAM":
                                        spriteAsset.color = colors[4];
                                        break;
                                    case "WHITE TEAM":
                                        spriteAsset.color = colors[5];
                                        break;
                                    case "PINK TEAM":
                                        spriteAsset.color = colors[6];
                                        break;
                                    case "PURPLE TEAM":
                                        spriteAsset.color = colors[7];
                                        break;
                                    // Team names not listed above fall back to red.
                                    default:
                                        spriteAsset.color = colors[0];
                                        break;
                                }
                                // PlaceMapIcon is private to MapSystem, so it is found and called
                                // by reflection with the prefab, Vector3.one and the player icon
                                // parent.
                                MethodInfo place = AccessTools.Method(typeof(MapSystem), "PlaceMapIcon");
                                GameObject obj = (GameObject)place.Invoke(__instance, new object[] { prefab, Vector3.one, __instance.PlayerIconBase.transform });
                                ___playerIcons.Add(PlayerManager.Instance.thePlayers[x], obj);
                                ReferenceHolder refs = obj.GetComponent<ReferenceHolder>();
                                if (refs != null)
                                {
                                    // The label shows the player ID as two digits, so ID 7 reads
                                    // 07.
                                    refs.References["TeamPlayerNumber"].GetComponent<UILabel>().text = PlayerManager.Instance.thePlayers[x].PlayerId.ToString("00");
                                }
                            }
                        }
                    }
                }
                // All icons are refreshed on every server frame, including the ones just added.
                __instance.UpdatePlayerIcons();
            }
            
        }

        static bool MovedMapYet = false;
        /// <summary>
        /// Indexed by the switch above: red, blue, green, orange, black, white, pink, purple.
        /// </summary>
        static readonly Color[] colors = new Color[] { Color.red, Color.blue, Color.green, new Color(1, 0.5f, 0,1), Color.black, Color.white, new Color(1, 0.4f, 0.8f, 1), new Color(0.5f, 0, 0.5f, 1) };

    }
}
