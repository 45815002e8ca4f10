/*
 * Builds the end-of-match statistics payload as a hand-concatenated JSON string and starts a
 * coroutine that sends it when a round ends. RsiDataBase opens the object, and one of the
 * mode-specific builders closes it. The team and player builders supply nested pieces that read
 * GameplayManager's session stats. The kill log that KillTracker fills through AddKill and the
 * movement snapshots from Plugin are embedded as arrays.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using UnityEngine;
using static PartData;

namespace IceCube {
    [HarmonyPatch(typeof(GameplayManager))]
    [HarmonyPatch("RoundOver")]
    internal class ElveviaData {
        /// <summary>
        /// Each entry is a complete JSON object, and RsiDataKillLog later joins them with commas.
        /// </summary>
        public static void AddKill(string text) {
            
            Plugin.killLog.Add(text);
        }

        /// <summary>
        /// Prefix on RoundOver, so the payload is built from stats before the game's own round-over
        /// handling runs.
        /// </summary>
        private static void Prefix() {
            if (PlayerManager.Instance.localPlayer != null) {
                Plugin.Log.LogWarning("Not an instance of a server.");
                return;
            }
            // Sending is skipped until a success reply to CheckValidation has set
            // elveviaValidated.
            if (!Plugin.elveviaValidated) {
                Plugin.Log.LogWarning("Not validated for sending data.");
                return;
            }
            Plugin.Log.LogInfo("Starting to send data to RSI.");
            string form = CreateForm();
            if (form == null)
                return;
            RSIDataTransport.Instance.StartCoroutine(RSIDataTransport.Instance.SendEndOfMatch(form));
        }

        /// <summary>
        /// Siege gets two-team siege data. Arena, and any other rules type, gets the arena builder.
        /// </summary>
        private static string CreateForm() {
            if (GameMode.currentRules == GameRulesType.SIEGE_RULES) {
                return RsiDataBase() + RsiSiegeData();
            }
            if (GameMode.currentRules == GameRulesType.ARENA_RULES) {
                return RsiDataBase() + RsiArenaData();
            }
            return RsiDataBase() + RsiArenaData();
        }

        private static string RsiSiegeData() {
            SiegeRules rules = (SiegeRules)GameplayManager.Instance.theSelectedRules;
            // Closes the object that RsiDataBase opened. Alpha is written first and Beta second,
            // each as a team object, and the kill log array follows.
            return ", \"team\":["
                + "{" + RsiDataSiegeTeam(
                    rules.AlphaTeam,
                    GameplayManager.Instance.SessionStats.GetTeamStats(rules.AlphaTeam.TeamId)
                )
                +
                "},{"
                + RsiDataSiegeTeam(
                    rules.BetaTeam,
                    GameplayManager.Instance.SessionStats.GetTeamStats(rules.BetaTeam.TeamId)
                )
                + "}], \"killLog\" : [" + RsiDataKillLog() + "]}";
        }

        /// <summary>
        /// A free-for-all lists every player under one pseudo-team named FFA. Otherwise every team
        /// is listed. Both forms append the kill log and the closing brace.
        /// </summary>
        private static string RsiArenaData() {
            if (GameMode.ArenaModeTeams == ArenaModeTeamLimits.NoTeams) {
                return RsiDataArenaFFA() + ", \"killLog\" : [" + RsiDataKillLog() + "]}";
            }
            return RsiDataArenaTeamGame() + ", \"killLog\" : [" + RsiDataKillLog() + "]}";
        }

        /// <summary>
        /// Opens the JSON object but leaves it unclosed, because the mode-specific part finishes
        /// it. The date is a 14-digit local timestamp written as an unquoted number.
        /// </summary>
        private static string RsiDataBase() {
            return "{\"Server\": \"" + JsonEscape(Plugin.elveviaServerName)
                + "\", \"Passcode\": \"" + JsonEscape(Plugin.elveviaPassword)
                + "\", \"Version\": \"" + Plugin.Version
                + "\", \"map\" : \"" + JsonEscape(SceneManager.GetActiveScene().name)
                + "\", \"gameType\" : \"" + GameMode.currentRules.ToString()
                + "\", \"date\" : " + DateTime.Now.ToString("yyyyMMddHHmmss")
                + ", \"moveLog\" : ["
                + Plugin.GetMovementTracker() + "]";
        }

        /// <summary>
        /// Counts and flags are written as quoted strings, so a win is "won": "True".
        /// </summary>
        private static string RsiDataSiegeTeam(TeamInfo team, TeamStats stats) {
            string members = RSIDataPlayerLoader(team);

            return "\"name\": \"" + JsonEscape(team.TeamName)
                + "\", \"won\": \"" + stats.TeamWon.ToString()
                + "\", \"allyBase\": \"" + stats.AllyBaseDestroyed.ToString()
                + "\", \"enemyBase\": \"" + stats.EnemyBaseDestroyed.ToString()
                + "\", \"baseDamage\": \"" + stats.BaseDamage.ToString()
                + "\", \"id\": \"" + team.TeamId.ToString()
                + "\", \"players\": [ " + members + " ]";
        }

        private static string RsiDataArenaFFA() {
            // Lists current players and then players who left, with no check on isSubPlayer. This
            // closes the players array, the team object and the team array.
            string buildString = ", \"team\":[{\"name\":\"FFA\", \"players\" : ["; // This would be a team instead of a player.
            // isFirst becomes true once something has been written, so only later items get a
            // leading comma.
            bool isFirst = false;
            for (int i = 0; i < PlayerManager.Instance.thePlayers.Count; i++) {
                if (isFirst)
                    buildString += " , ";
                else
                    isFirst = true;
                buildString = buildString + " { " + RsiDataPlayer(PlayerManager.Instance.thePlayers[i], GameplayManager.Instance.SessionStats.GetStats(PlayerManager.Instance.thePlayers[i].PlayerId)) + " } ";
            }
            for (int i = 0; i < Plugin.leftPlayers.Count; i++) {
                if (isFirst)
                    buildString += " , ";
                else
                    isFirst = true;
                buildString = buildString + " { " + RsiDataPlayer(Plugin.leftPlayers[i], GameplayManager.Instance.SessionStats.GetStats(Plugin.leftPlayers[i].PlayerId)) + " } ";
            }

            buildString += "]}]";
            return buildString;
        }

        private static string RsiDataArenaTeamGame() {
            // Each team becomes one object, and commas go between the objects.
            string buildString = ", \"team\":[";
            for (int i = 0; i < TeamManager.Instance.theTeams.Count; i++) {
                if (i > 0)
                    buildString += " , ";
                buildString = buildString + " { " + RsiDataArenaTeam(TeamManager.Instance.theTeams[i], GameplayManager.Instance.SessionStats.GetTeamStats(TeamManager.Instance.theTeams[i].TeamId)) + " } ";
            }
            buildString += "]";
            return buildString;
        }

        private static string RsiDataArenaTeam(TeamInfo team, TeamStats stats) {
            string members = RSIDataPlayerLoader(team);

            return "\"name\": \"" + JsonEscape(team.TeamName)
                + "\", \"won\": \"" + stats.TeamWon.ToString()
                + "\", \"id\": \"" + team.TeamId.ToString()
                + "\", \"score\": \"" + team.score.ToString()
                + "\", \"players\": [ " + members + " ]";
        }

        /// <summary>
        /// Current members are listed first, then players who left and whose team id matches, with
        /// sub-players skipped in both. An empty team gives an empty string.
        /// </summary>
        private static string RSIDataPlayerLoader(TeamInfo team) {
            string members = "";
            bool isFirst = false;
            for (int i = 0; i < team.players.Count; i++) {
                if (team.players[i].isSubPlayer)
                    continue;
                if (isFirst)
                    members += " , ";
                else
                    isFirst = true;
                members = members + " { " + RsiDataPlayer(team.players[i],
                                                GameplayManager.Instance.SessionStats.GetStats(team.players[i].PlayerId)) +
                                                " } ";
            }
            for (int i = 0; i < Plugin.leftPlayers.Count; i++) {
                if (Plugin.leftPlayers[i].isSubPlayer)
                    continue;
                if (Plugin.leftPlayers[i].myTeam.TeamId == team.TeamId) {
                    if (isFirst)
                        members += " , ";
                    else
                        isFirst = true;
                    members = members + " { " + RsiDataPlayer(Plugin.leftPlayers[i],
                                                    GameplayManager.Instance.SessionStats.GetStats(Plugin.leftPlayers[i].PlayerId)) +
                                                    " } ";
                }
            }
            return members;
        }

        /// <summary>
        /// Builds one player's fields. The three damage types are read by fixed key, and every
        /// weapon in weaponDamageStats follows them. All of these are rounded with Math.Round,
        /// which rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        private static string RsiDataPlayer(PlayerInfo player, PlayerStats stats) {
            string weaponDamageString = "\"Direct\":" + Math.Round(stats.DamageTypesDone["Direct"]).ToString()
                + ", \"Area\":" + Math.Round(stats.DamageTypesDone["Area"]).ToString()
                + ", \"Fire\":" + Math.Round(stats.DamageTypesDone["Fire"]).ToString();
            foreach (KeyValuePair<string, float> weapon in stats.weaponDamageStats) {
                // Weapon names are escaped because they become JSON keys.
                weaponDamageString = weaponDamageString + ", \"" + JsonEscape(weapon.Key) + "\":" + Math.Round(weapon.Value).ToString();
            }

            return "\"name\" : \"" + JsonEscape(player.Name)
                + "\", \"isAlive\" : \"" + player.isAlive.ToString()
                + "\", \"isAI\" : \"" + player.isAI.ToString()
                + "\", \"rank\" : \"" + player.MechRank.ToString()
                + "\", \"kills\" : \"" + stats.Kills.ToString()
                + "\", \"deaths\" : \"" + stats.Deaths.ToString()
                + "\", \"damageDone\" : \"" + stats.DamageDone.ToString()
                + "\", \"damageTaken\" : \"" + stats.DamageRecieved.ToString()
                + "\", \"damageHealed\" : \"" + stats.HealthRepaired.ToString()
                + "\", \"damageFriends\" : \"" + stats.FriendlyDamageDone.ToString()
                + "\", \"partsDestroyed\" : \"" + stats.PartsDestroyed.ToString()
                + "\", \"shotsFired\" : \"" + stats.ShotFired.ToString()
                + "\", \"shotsHits\" : \"" + stats.ShotsHit.ToString()
                + "\", \"weaponDamage\" : {" + weaponDamageString + "}";
        }

        /// <summary>
        /// Returns an empty string for a null or empty log, which gives "killLog" : [] in the
        /// payload.
        /// </summary>
        public static string RsiDataKillLog() {
            if (Plugin.killLog == null)
                return "";
            if (Plugin.killLog.Count <= 0)
                return "";
            bool isFirst = false;
            string compiled = "";
            foreach (string str in Plugin.killLog) {
                if (isFirst)
                    compiled += ",";
                else
                    isFirst = true;
                compiled += str;
            }
            return compiled;
        }

        private static string JsonEscape(string value) {
            if (value == null)
                return "";
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < ' ')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
