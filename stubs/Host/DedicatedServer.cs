/*
 * Stand-in for the game's dedicated server: Start builds the game's objects from the INI file (mode,
 * teams, rules, chat, map), CreateBots adds the mode's bots, and Type takes a line that the host
 * types: chat for the chat box, or one of the console's ! commands.
 */
using System;
using System.Linq;
using UnityEngine;

public static class DedicatedServer {
    public static ChatSystem Chat;
    private static int numberOfAI;

    public static void Start(string configPath) {
        GameplayManager.ConfigPath = configPath;
        INIHelper config = new INIHelper(configPath);
        string mode = config.GetSetting("ServerSettings", "GameMode");
        GameMode.currentRules = mode == "Siege" ? GameRulesType.SIEGE_RULES : GameRulesType.ARENA_RULES;
        GameMode.ArenaModeTeams = mode == "ArenaNoTeams" ? ArenaModeTeamLimits.NoTeams : ArenaModeTeamLimits.TwoTeams;
        numberOfAI = int.Parse(config.GetSetting(mode == "Siege" ? "SiegeMode" : "ArenaMode", "NumberOfAI"));
        // Unity's Network.isServer is a read-only property that turns true once
        // Network.InitializeServer has started a server; in this stub it is a plain field, set
        // here directly with no server started.
        Network.isServer = true;
        TeamInfo red = new TeamInfo { TeamId = 1, TeamName = "RED TEAM" };
        TeamInfo blue = new TeamInfo { TeamId = 2, TeamName = "BLUE TEAM" };
        TeamManager.Instance = new TeamManager { theTeams = { red, blue } };
        PlayerManager.Instance = new PlayerManager();
        GameObject manager = new GameObject("GameplayManager");
        manager.AddComponent<NetworkView>();
        manager.AddComponent<GameplayManager>();
        if (GameMode.currentRules == GameRulesType.SIEGE_RULES) {
            SiegeRules siege = new GameObject("SiegeRuleObject").AddComponent<SiegeRules>();
            siege.RoundTimeSeconds = 1200;
            siege.AlphaTeam = red;
            siege.BetaTeam = blue;
            siege.AlphaHQ = new GameObject("AlphaHQ").AddComponent<BaseBuilding>();
            siege.BetaHQ = new GameObject("BetaHQ").AddComponent<BaseBuilding>();
            GameplayManager.Instance.theSelectedRules = siege;
        } else {
            GameplayManager.Instance.theSelectedRules = new GameObject("ArenaRuleObject").AddComponent<BaseRules>();
        }
        Chat = new GameObject("ChatSystem").AddComponent<ChatSystem>();
        GameplayManager.Instance.MapSystemBase = new GameObject("MapSystem").AddComponent<MapSystem>();
    }

    public static void CreateBots() {
        for (int i = 0; i < numberOfAI; i++)
            PlayerManager.Instance.createNewPlayer();
    }

    /// <summary>
    /// Runs one typed line; an exception is logged as the engine logs it.
    /// </summary>
    public static void Type(string line) {
        string[] words = line.Split(' ');
        PlayerManager players = PlayerManager.Instance;
        Engine.Catch(() => {
            switch (words[0]) {
                case "!join":
                    players.createNewPlayer(new PlayerInfo { Name = words[1] });
                    break;
                case "!leave":
                    players.RemovePlayer(players.FindPlayerByName(words[1]));
                    break;
                case "!say":
                    Chat.ServerRecieveChat(words[1], string.Join(" ", words.Skip(2)));
                    break;
                case "!kill":
                    Kill(players.FindPlayerByName(words[1]), players.FindPlayerByName(words[2]));
                    break;
                case "!repair":
                    RepairStation station = new RepairStation();
                    station.Instantiate();
                    Console.WriteLine("Repair station heals " + station.HealthPerSecond + " hp per second");
                    break;
                case "!gui":
                    Console.WriteLine(string.Join(Environment.NewLine, GUILayout.LastFrame));
                    break;
                case "!click":
                    GUILayout.Click(line.Substring("!click ".Length));
                    break;
                case "!status":
                    PrintStatus();
                    break;
                default:
                    Chat.Input.text = line;
                    Chat.OnChatTextEntered();
                    break;
            }
            return true;
        });
    }

    private static void Kill(PlayerInfo killer, PlayerInfo victim) {
        SessionStats stats = GameplayManager.Instance.SessionStats;
        PlayerStats killerStats = stats.GetStats(killer.PlayerId);
        killerStats.Kills++;
        stats.GetStats(victim.PlayerId).Deaths++;
        stats.GetTeamStats(killer.myTeam.TeamId).Kills++;
        killer.myTeam.score++;
        victim.isAlive = false;
        killerStats.AddKillLog(killer, victim);
    }

    private static void PrintStatus() {
        GameplayManager game = GameplayManager.Instance;
        Console.WriteLine("State: {0} | Level: {1} | Round time: {2}s | Elapsed: {3:0}s | Ready time: {4:0}s | Options: {5}",
            game.CurrentGameState, LevelData.Instance.LevelName, game.theSelectedRules.RoundTimeSeconds, game.GameTimeElapsed,
            game.remainingReadyTime, string.Join(", ", game.LevelOptions.Keys));
        foreach (TeamInfo team in TeamManager.Instance.theTeams) {
            Console.WriteLine("{0} (id {1}, score {2}):", team.TeamName, team.TeamId, team.score);
            foreach (PlayerInfo player in team.players) {
                GameObject icon = game.MapSystemBase.GetPlayerIcon(player);
                Console.WriteLine("  [{0}] {1} {2} {3}{4}", player.PlayerId, player.Name, player.isAI ? "bot" : "human", player.isAlive ? "alive" : "dead",
                    icon == null ? "" : " icon " + icon.GetComponentInChildren<UILabel>().text + " " + icon.GetComponentInChildren<UISlicedSprite>().color);
            }
        }
        if (game.theSelectedRules is SiegeRules siege) {
            foreach (BaseBuilding hq in new[] { siege.AlphaHQ, siege.BetaHQ })
                Console.WriteLine("{0}: armor {1}, hit points {2}/{3}", hq.name, hq.baseArmor, hq.remainingHitpoints, hq.hitPoints);
        }
        Console.WriteLine("Bots: {0} of {1} players", PlayerManager.Instance.thePlayers.Count(p => p.isAI), PlayerManager.Instance.thePlayers.Count);
    }
}
