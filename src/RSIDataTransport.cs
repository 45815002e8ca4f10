/*
 * Talks to the web admin portal over HTTP from Unity coroutines that run on a component attached
 * to the gameplay manager's object. Every request is a PUT of a JSON string, polled once per frame
 * for up to about five seconds before its reply text is read. CheckValidation sends the startup
 * form and, on a success reply, records the server reference and starts UpdatePing. UpdatePing
 * then loops forever, sending the queued ping content and player list and handing each
 * semicolon-split reply to ServerAdmin. Other replies are passed to IceCube.SendText.
 */
using BepInEx;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace IceCube
{
    class RSIDataTransport : MonoBehaviour
    {
        private static RSIDataTransport instance;
        public static RSIDataTransport Instance
        {
            get
            {
                if (instance == null)
                {
                    // If the gameplay manager's object is destroyed, Unity's null check turns
                    // true, so the next access adds a fresh component; coroutines need a
                    // MonoBehaviour to run on, which is why every request is started through this
                    // instance.
                    instance = GameplayManager.Instance.gameObject.AddComponent<RSIDataTransport>();
                }

                return instance;
            }
        }

        public IEnumerator SendEndOfMatch(string form)
        {
            UnityWebRequest theRequest = UnityWebRequest.Put("https://www.warroom-portal.example/warroom/serverInput.php", form);
            theRequest.Send();

            // The timer sums frame times, so the wait ends after about five seconds even if the
            // request is still running, and the reply text is read either way.
            float timer = 0;
            while (!theRequest.isDone && timer < 5)
            {
                timer += Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }

            string data = theRequest.downloadHandler.text;
            Plugin.Log.LogInfo("Reply From RSI: " + data);

            // The reply text is passed on unchanged.
            IceCube.SendText(data);
        }

        public IEnumerator CheckValidation()
        {
            string form = ServerAdmin.PingServerStarting();
            
            UnityWebRequest theRequest = UnityWebRequest.Put("https://www.warroom-portal.example/automation/test.php", form);
            theRequest.Send();

            float timer = 0;
            while (!theRequest.isDone && timer < 5)
            {
                timer += Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }

            // This runs whether or not validation succeeded, and before the reply is parsed.
            Plugin.DoPostValidationStuff();
            string data = theRequest.downloadHandler.text;
            // The reply must split on colons into exactly four fields, with field 1 equal to
            // Success. Field 3 becomes the server reference, so x:Success:y:42 gives reference 42.
            // A reply with three or five fields is only logged.
            string[] txt = data.Split(':');
            if(txt.Length > 3 && txt.Length < 5)
            {
                if (txt[1] == "Success")
                {
                    Plugin.elveviaValidated = true;
                    Plugin.serverReferenceID = txt[3];
                    // Only a successful validation starts the ping loop, so pings always carry the
                    // reference ID set just above.
                    Instance.StartCoroutine(Instance.UpdatePing());
                }
            }

            Plugin.Log.LogInfo("Data: " + data);
        }

        public IEnumerator WarShits(string player, string context, string value)
        {
            // Every part is escaped so quotes or newlines in a name cannot break the JSON; context
            // becomes the key of the second field.
            string form = "{\"Username\": \"" + JsonEscape(player) + "\", \"" + JsonEscape(context) + "\": \"" + JsonEscape(value) + "\"}";
            UnityWebRequest theRequest = UnityWebRequest.Put("https://www.warroom-portal.example/warroom/adminFunctions.php", form);
            theRequest.Send();

            float timer = 0;
            while (!theRequest.isDone && timer < 5)
            {
                timer += Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }

            string data = theRequest.downloadHandler.text;

            // A reply whose first space-separated word is Error is only logged; any other reply is
            // sent on to chat.
            string[] txt = data.Split(' ');
            if (txt[0] != "Error")
                IceCube.SendText(data);
            else
                Plugin.Log.LogError("War shit thing failed: " + data);
        }

        public IEnumerator UpdatePing()
        {
            // This loops for as long as the component exists; each pass waits for its reply for up
            // to five seconds and then pauses five more seconds.
            while (true)
            {
                string form = ServerAdmin.PrintForm();
                UnityWebRequest theRequest = UnityWebRequest.Put("https://www.warroom-portal.example/warroom/adminFunctions.php", form);
                theRequest.Send();

                float timer = 0;
                while (!theRequest.isDone && timer < 5)
                {
                    timer += Time.deltaTime;
                    yield return new WaitForEndOfFrame();
                }

                string data = theRequest.downloadHandler.text;

                ServerAdmin.PingReplyHandler(data.Split(';'));// Handle those replies and possibly send back to server

                yield return new WaitForSeconds(5);
            }
        }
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
        /// <summary>
        /// Returns Enabled once CheckValidation has accepted a success reply, otherwise Disabled.
        /// </summary>
        public string GetDetails()
        {
            if (Plugin.elveviaValidated)
                return "Enabled";
            else
                return "Disabled";
        }
    }
}
