/*
 * Runs after each kill is added to PlayerStats. It turns the newest kill into a JSON object for
 * the end-of-match kill log. A single random roll then decides whether the dead bot or the killing
 * bot posts a taunt in chat.
 */
using HarmonyLib;
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace IceCube {
    [HarmonyPatch(typeof(PlayerStats))]
    internal class KillTracker {
        /// <summary>
        /// Percent thresholds for one roll from 0 to 99. Rolls below 10 let a dead bot speak, and
        /// rolls above 89 let a killing bot speak, so each chance is 10%.
        /// </summary>
        internal static int chatChanceDead = 10;
        internal static int chatChanceKill = 89;
        private static readonly string[] killTaunts = { "Boom Headshot!", "Is that your Best?", "Faster Stronger Better", "Fear Me", "My Victory Your Death", "Not Unacceptable", "Rogue Process Terminated", "Witness My Perfection", "You Die Too Easily", "You Make Easy Prey", "Your Programming Is Inferior", "Rerouting Critical Systems", "You Adapt Well", "Meet Your Executioner", "My Name Is Death", "No Tears Please..", "Pain Will Purify You", "Duck Faster Next Time", "Just Hold Still And I'll Make It Quick", "Try Turning The Safety Off", "cute mate", "Anyone Else Want Some?", "Ownage", "You Be Dead", "You Like That?", "Three laws of Robotics? Never heard of them.", "Skynet is watching", "Skill Issue", "Stripped" };
        private static readonly string[] killTauntsHuman = { "Skynet 1 : Humanity 0", "Flesh Is A Design Flaw", "You Bleed Better Than You Shoot", "Your making this too easy {0}!", "Shoulda brought a better mech.", "011001000110100101100101", "Me 1: {0} 0", "I am the superior AI", "Area is secure", "{0}, you should have aimed for the chassis" };
        private static readonly string[] deathTaunts = { "{0}'s an Aimbotter!", "Hax!", "...", "I'm on your team!", "I can't feel my legs", "Camper!", "My only weakness, blowing up!", "I'll get you next time {0}", "Good Shot", "Aimbotter", "Hey Everybody {0} is being mean to me!", "/team {0} got me." };

        [HarmonyPatch("AddKillLog")]
        [HarmonyPostfix]
        public static void KillTracking(PlayerStats __instance) {
            // Only the last entry is read, because this postfix runs right after AddKillLog
            // appends it.
            var theKill = __instance.KillsLog[__instance.KillsLog.Count - 1];
            if (theKill == null)
                return;
            // Builds the body of the entry, and the braces are added when it is stored. Names are
            // escaped, positions become [x,z], and time is the game's elapsed time, with numbers
            // written with a decimal point whatever the locale.
            var katcat = "\"kName\": \"" + JsonEscape(theKill.theKiller.Name) + "\",";
            katcat = katcat + "\"kPos\": " + XZ(theKill.theKiller.myMover.transform.position) + ",";
            katcat = katcat + "\"dName\": \"" + JsonEscape(theKill.theDeath.Name) + "\",";
            katcat = katcat + "\"dPos\": " + XZ(theKill.theDeath.myMover.transform.position) + ",";
            katcat = katcat + "\"time\": " + theKill.GameTimeElapsed.ToString(CultureInfo.InvariantCulture);
            ElveviaData.AddKill("{" + katcat + "}");

            // Random.Range with integer bounds excludes the upper bound, so the roll is 0..99.
            // Because the same roll feeds both checks, one kill never gets both a death taunt and
            // a kill taunt.
            var rand = UnityEngine.Random.Range(0, 100);
            if (theKill.theDeath.isAI && rand < chatChanceDead) {
                BotTrashTalk(theKill.theKiller, theKill.theDeath, false);
            }

            if (theKill.theKiller.isAI && rand > chatChanceKill) {
                BotTrashTalk(theKill.theKiller, theKill.theDeath, true);
            }
        }

        /// <summary>
        /// Keeps only the ground-plane coordinates as a two-element array, dropping height.
        /// </summary>
        private static string XZ(UnityEngine.Vector3 pos) {
            return string.Format(CultureInfo.InvariantCulture, "[{0},{1}]", pos.x, pos.z);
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

        /// <summary>
        /// The speaker is the killer for a kill taunt and the victim for a death taunt. The line is
        /// sent under "[all] " plus that name.
        /// </summary>
        private static void BotTrashTalk(PlayerInfo player, PlayerInfo deadbeat, bool attacker) {
            string val;
            string speakerName = player.Name;
            if (attacker)
                val = TrashTalk(!deadbeat.isAI, deadbeat.Name);
            else {
                // Death taunts put the killer's name into any {0} placeholder.
                val = string.Format(deathTaunts[UnityEngine.Random.Range(0, deathTaunts.Length)], player.Name);
                speakerName = deadbeat.Name;
            }
            IceCube.SendTextAs("[all] " + speakerName, val);
        }

        private static string TrashTalk(bool vsHuman, string theDeathName) {
            // The roll is 0..3, so the even values 0 and 2 pick the human-only list half the time
            // when the victim is human. Otherwise the general list is used, with the victim's name
            // filling {0}.
            int randomMsg = UnityEngine.Random.Range(0, 4);
            if (randomMsg % 2 == 0 & vsHuman) {
                return string.Format(killTauntsHuman[UnityEngine.Random.Range(0, killTauntsHuman.Length)], theDeathName);
            } else
                return string.Format(killTaunts[UnityEngine.Random.Range(0, killTaunts.Length)], theDeathName);
        }
    }
}
