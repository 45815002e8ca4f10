/*
 * Builds the JSON bodies sent to the admin portal and handles what comes back from the ping loop.
 * Callers queue small key/value objects with AddToPing. PrintForm, called once per ping, wraps
 * them with the server reference and a player list and then empties the queue, so each queued item
 * is sent once. PingReplyHandler can queue an answer of its own, which goes out with the next
 * ping. PingServerStarting builds the one-off validation form.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace IceCube
{
    class ServerAdmin
    {
       /// <summary>
       /// Each call adds one {"key" : "value"} object; duplicate keys are kept and all sent.
       /// </summary>
       public static void AddToPing(string context, string value)
        {
            Plugin.pingContent.Add("{\"" + JsonEscape(context) + "\" : \"" + JsonEscape(value) + "\"}");
        }
        /// <summary>
        /// Uses the same escaping rules as RSIDataTransport.JsonEscape.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (s == null)
                return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
        public static string PrintForm()
        {
            string combine = "\"ping\":true, \"Server\" : \"" + Plugin.serverReferenceID + "\", \"content\" : [";
            // The flag puts a separator before every entry except the first, so an empty queue
            // gives an empty content array and two items give a, b.
            bool comma = false;
            foreach(string cont in Plugin.pingContent)
            {
                if (!comma)
                    comma = true;
                else
                    combine += ", ";

                combine += cont;
            }

            // Add Player Positions
            string positions = PingPlayerPositions();
            // Positions also go to the movement tracker, but only once a level is loading or
            // later.
            if(GameplayManager.Instance.CurrentGameState >= GameplayState.LEVEL_LOADING)
                Plugin.AppendMovementTracker(positions);
            combine += "], \"players\" : [" + positions + "]";

            // The queue is cleared as soon as the body is built, so items queued while this
            // request is in flight go out with the next ping.
            Plugin.pingContent.Clear();
            return "{" + combine + "}";
        }
        /// <summary>
        /// A first part of chat shows the second part in game chat with a WebAdmin prefix, and map
        /// queues the active scene name for the next ping. A reply with fewer than two parts does
        /// nothing, so map alone is ignored while map;x is handled.
        /// </summary>
        public static void PingReplyHandler(string[] content)
        {
            if (content.Length > 1) {
                if (content[0] == "chat")
                    IceCube.SendText("WebAdmin: " + content[1]);

                if(content[0] == "map")
                {
                    AddToPing("map", SceneManager.GetActiveScene().name);
                }
            }
        }
        private static string PingPlayerPositions()
        {
            string packagePositions = "";
            bool comma = false;

            if (GameplayManager.Instance.CurrentGameState >= GameplayState.LEVEL_LOADING)
            {
                Plugin.Log.LogError(GameplayManager.Instance.CurrentGameState.ToString() + " gameplay instance");
            }
            //Get all players

            foreach (PlayerInfo player in PlayerManager.Instance.thePlayers)
            {
                // Sub players are left out of the list entirely.
                if (player.isSubPlayer)
                    continue;

                if (!comma)
                    comma = true;
                else
                    packagePositions += ", ";

                if (GameplayManager.Instance.CurrentGameState >= GameplayState.LEVEL_LOADING) //Is only valid to check this during match states.
                {
                    // In match states each entry carries rounded x and z, with z sent as y, and
                    // the alive flag as the text True or False; before that only id, name and team
                    // are sent.
                    Vector3 v = player.myMover.transform.position;
                    packagePositions += "{\"id\" : \"" + player.PlayerId + "\",  \"name\" : \"" + JsonEscape(player.Name) + "\", \"team\" : " + player.myTeam.TeamId + ", \"x\" : " + System.Math.Round(v.x) + ", \"y\" : " + System.Math.Round(v.z) + ", \"alive\" : \"" + player.isAlive + "\"}";
                }
                else
                {
                    packagePositions += "{\"id\" : \"" + player.PlayerId + "\", \"name\" : \"" + JsonEscape(player.Name) + "\", \"team\" : " + player.myTeam.TeamId + "}";
                    
                }
            }
            return packagePositions;
        }

        /// <summary>
        /// Built by concatenation from the configured server name and passcode, both escaped, the
        /// plugin version, current game mode and detected server name.
        /// </summary>
        public static string PingServerStarting()
        {
            return "{\"Server\": \"" + JsonEscape(Plugin.elveviaServerName) + "\", \"Passcode\": \"" + JsonEscape(Plugin.elveviaPassword) + "\", \"Version\": \"" + PluginInfo.PLUGIN_VERSION + "\", \"GameMode\": \"" + GameMode.currentRules.ToString() + "\", \"Name\": \"" + ServerDectector.ServerName + "\"}";
        }
        
    }
}
