/*
 * Stand-in for the game's own classes, in the global namespace as the plug-in uses them: plain
 * behaviour, enough for the plug-in's code to run. Methods that the plug-in patches are kept from
 * being inlined, so that their patches fire when the game calls them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Reads an INI file; GetSetting throws when the section or the key is missing.
/// </summary>
public class INIHelper {
    private readonly Dictionary<string, string> settings = new Dictionary<string, string>();

    public INIHelper(string path) {
        string section = "";
        foreach (string raw in File.ReadAllLines(path)) {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]"))
                section = line.Substring(1, line.Length - 2).Trim();
            else if (equals > 0 && !line.StartsWith(";"))
                settings[section + "]" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
    }

    public string GetSetting(string section, string key) {
        return settings[section + "]" + key];
    }
}

public enum GameplayState { IDLE, MODE_SELECT, LEVEL_VOTING, ALL_LEVEL_VOTES_COMPLETE, LEVEL_LOADING, IN_MATCH, GAMEOVER, POST_MATCH }

public enum GameRulesType { SIEGE_RULES, ARENA_RULES }

public enum ArenaModeTeamLimits { NoTeams, TwoTeams }

public static class GameMode {
    public static GameRulesType currentRules;
    public static ArenaModeTeamLimits ArenaModeTeams;
}

public static class ServerDectector {
    public static string ServerName = Environment.MachineName;
}

public static class PartData {
}

public class LevelData {
    public static LevelData Instance = new LevelData();
    public string LevelName = "";

    public static List<string> GetAllLevelsUI(GameRulesType rules) {
        if (rules == GameRulesType.SIEGE_RULES)
            return new List<string> { "Outpost", "Refinery", "Glacier" };
        return new List<string> { "Pit", "Crater", "Foundry" };
    }
}

/// <summary>
/// The match: team select, level voting (the ready time runs down to all votes complete), match prep
/// (the most voted option, else the mode's first level, is loaded and the match runs until the
/// rules' round time is up) and round over.
/// </summary>
public class GameplayManager : MonoBehaviour {
    public static GameplayManager Instance;
    public static string ConfigPath;
    public GameplayState CurrentGameState = GameplayState.IDLE;
    public BaseRules theSelectedRules;
    public List<string> LevelList = new List<string>();
    public Dictionary<string, int> LevelOptions = new Dictionary<string, int>();
    public float remainingReadyTime;
    public float GameTimeElapsed;
    public SessionStats SessionStats = new SessionStats();
    public MapSystem MapSystemBase;

    private void Awake() {
        Instance = this;
    }

    public void Update() {
        if (CurrentGameState == GameplayState.LEVEL_VOTING && (remainingReadyTime -= Time.deltaTime) <= 0)
            CurrentGameState = GameplayState.ALL_LEVEL_VOTES_COMPLETE;
        if (CurrentGameState == GameplayState.IN_MATCH && (GameTimeElapsed += Time.deltaTime) >= theSelectedRules.RoundTimeSeconds)
            theSelectedRules.GameOver();
    }

    private void SelectLevelOptions() {
        LevelOptions.Clear();
        foreach (string level in LevelList.Take(3))
            LevelOptions[level] = 0;
    }

    public void RequestTeamSwitch(int playerId, int teamId) {
        TeamInfo team = TeamManager.Instance.theTeams.Find(t => t.TeamId == teamId);
        team.AddPlayer(PlayerManager.Instance.thePlayers.Find(p => p.PlayerId == playerId));
    }

    public void StartTeamSelect() {
        CurrentGameState = GameplayState.MODE_SELECT;
    }

    public void StartLevelVoting() {
        CurrentGameState = GameplayState.LEVEL_VOTING;
        remainingReadyTime = 30;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMatchPrep() {
        CurrentGameState = GameplayState.LEVEL_LOADING;
        string level = LevelOptions.OrderByDescending(o => o.Value).Select(o => o.Key).FirstOrDefault();
        LevelData.Instance.LevelName = level ?? LevelData.GetAllLevelsUI(GameMode.currentRules)[0];
        // Unity's SceneManager.LoadScene finishes loading the scene in the next frame, not at
        // once; in this stub it only swaps the active scene's name immediately, and no scene
        // content is loaded.
        SceneManager.LoadScene(LevelData.Instance.LevelName);
        SessionStats = new SessionStats();
        foreach (PlayerInfo player in PlayerManager.Instance.thePlayers) {
            player.isAlive = true;
            SessionStats.GetStats(player.PlayerId);
        }
        GameTimeElapsed = 0;
        CurrentGameState = GameplayState.IN_MATCH;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RoundOver() {
        CurrentGameState = GameplayState.POST_MATCH;
    }

    public void ApplyGlobalChatText(string name, string text) {
        Console.WriteLine("[chat] " + name + ": " + text);
    }
}

public class TeamManager {
    public static TeamManager Instance;
    public List<TeamInfo> theTeams = new List<TeamInfo>();
}

public class TeamInfo {
    public int TeamId;
    public string TeamName;
    public int score;
    public List<PlayerInfo> players = new List<PlayerInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPlayer(PlayerInfo thePlayer) {
        thePlayer.myTeam?.players.Remove(thePlayer);
        players.Add(thePlayer);
        thePlayer.myTeam = this;
    }
}

public class PlayerInfo {
    public string Name;
    public int PlayerId;
    public bool isAI;
    public bool isAlive = true;
    public bool isSubPlayer;
    public TeamInfo myTeam;
    public GameObject myMover = new GameObject("Mover");
    public int MechRank = 1;
    public string RoleType = "Assault";
}

/// <summary>
/// A new player gets the next id, a place on the field and the team with fewer players; a bot is
/// named after its id.
/// </summary>
public class PlayerManager {
    public static PlayerManager Instance;
    public PlayerInfo localPlayer;
    public List<PlayerInfo> thePlayers = new List<PlayerInfo>();
    private int nextId = 1;

    public PlayerInfo FindPlayerByName(string name) {
        return thePlayers.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void createNewPlayer() {
        Join(new PlayerInfo { isAI = true });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void createNewPlayer(PlayerInfo player) {
        Join(player);
    }

    private void Join(PlayerInfo player) {
        player.PlayerId = nextId++;
        player.Name = player.Name ?? "Bot" + player.PlayerId;
        player.myMover.transform.position = new Vector3(UnityEngine.Random.Range(-500, 500), 0, UnityEngine.Random.Range(-500, 500));
        thePlayers.Add(player);
        TeamManager.Instance.theTeams.OrderBy(t => t.players.Count).First().AddPlayer(player);
        Console.WriteLine("[game] " + player.Name + " joined " + player.myTeam.TeamName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePlayer(PlayerInfo RemovedPlayer) {
        thePlayers.Remove(RemovedPlayer);
        RemovedPlayer.myTeam.players.Remove(RemovedPlayer);
        Console.WriteLine("[game] " + RemovedPlayer.Name + " left");
    }
}

public class SessionStats {
    public Dictionary<int, PlayerStats> sessionStats = new Dictionary<int, PlayerStats>();
    private readonly Dictionary<int, TeamStats> teamStats = new Dictionary<int, TeamStats>();

    public PlayerStats GetStats(int playerId) {
        return sessionStats.TryGetValue(playerId, out PlayerStats stats) ? stats : sessionStats[playerId] = new PlayerStats();
    }

    public TeamStats GetTeamStats(int teamId) {
        return teamStats.TryGetValue(teamId, out TeamStats stats) ? stats : teamStats[teamId] = new TeamStats();
    }
}

public class KillInfo {
    public PlayerInfo theKiller;
    public PlayerInfo theDeath;
    public float GameTimeElapsed;
}

public class PlayerStats {
    public List<KillInfo> KillsLog = new List<KillInfo>();
    public Dictionary<string, float> DamageTypesDone = new Dictionary<string, float> { { "Direct", 0 }, { "Area", 0 }, { "Fire", 0 } };
    public Dictionary<string, float> weaponDamageStats = new Dictionary<string, float>();
    public int Kills, Deaths, PartsDestroyed, ShotFired, ShotsHit;
    public float DamageDone, DamageRecieved, HealthRepaired, FriendlyDamageDone;

    /// <summary>
    /// Logs a kill by this player, stamped with the match clock.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKillLog(PlayerInfo theKiller, PlayerInfo theDeath) {
        KillsLog.Add(new KillInfo { theKiller = theKiller, theDeath = theDeath, GameTimeElapsed = GameplayManager.Instance.GameTimeElapsed });
    }
}

public class TeamStats {
    public bool TeamWon, AllyBaseDestroyed, EnemyBaseDestroyed;
    public float BaseDamage;
    public int Kills;
}

public class BaseRules : MonoBehaviour {
    public float RoundTimeSeconds = 600;

    public void ForceKickPlayer(PlayerInfo player) {
        PlayerManager.Instance.RemovePlayer(player);
    }

    public void ForceAddAI() {
        PlayerManager.Instance.createNewPlayer();
    }

    /// <summary>
    /// Ends the round; the teams with the top score have won.
    /// </summary>
    public void GameOver() {
        int best = TeamManager.Instance.theTeams.Max(t => t.score);
        foreach (TeamInfo team in TeamManager.Instance.theTeams)
            GameplayManager.Instance.SessionStats.GetTeamStats(team.TeamId).TeamWon = team.score == best;
        GameplayManager.Instance.RoundOver();
    }

    public void OnGUI() {
    }
}

public class SiegeRules : BaseRules {
    public BaseBuilding AlphaHQ, BetaHQ;
    public TeamInfo AlphaTeam, BetaTeam;
}

public class BaseBuilding : Component {
    public int baseArmor = 5;
    public float hitPoints = 5000, remainingHitpoints = 5000;
}

public class RepairStation {
    public float HealthPerSecond;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Instantiate() {
        HealthPerSecond = 2;
    }
}

/// <summary>
/// The map: PlaceMapIcon copies the icon prefab (its sprite's colour, a number label) under a
/// parent, and UpdatePlayerIcons moves each icon to its player.
/// </summary>
public class MapSystem : MonoBehaviour {
    public GameObject TeamMateIconPrefab, PlayerIconBase, MapUIBase;
    private Dictionary<PlayerInfo, GameObject> playerIcons = new Dictionary<PlayerInfo, GameObject>();

    private void Awake() {
        TeamMateIconPrefab = new GameObject("TeamMateIcon");
        new GameObject("Sprite").AddComponent<UISlicedSprite>().transform.parent = TeamMateIconPrefab.transform;
        PlayerIconBase = new GameObject("PlayerIcons");
        MapUIBase = new GameObject("MapUI");
    }

    private GameObject PlaceMapIcon(GameObject prefab, Vector3 scale, Transform parent) {
        GameObject icon = new GameObject(prefab.name);
        icon.transform.parent = parent;
        UISlicedSprite sprite = new GameObject("Sprite").AddComponent<UISlicedSprite>();
        sprite.color = prefab.GetComponentInChildren<UISlicedSprite>().color;
        sprite.transform.parent = icon.transform;
        GameObject number = new GameObject("TeamPlayerNumber");
        number.AddComponent<UILabel>().transform.parent = icon.transform;
        icon.AddComponent<ReferenceHolder>().References["TeamPlayerNumber"] = number;
        return icon;
    }

    public void UpdatePlayerIcons() {
        foreach (KeyValuePair<PlayerInfo, GameObject> icon in playerIcons)
            icon.Value.transform.position = icon.Key.myMover.transform.position;
    }

    public void Update() {
    }

    internal GameObject GetPlayerIcon(PlayerInfo player) {
        return playerIcons.GetValueOrDefault(player);
    }
}

public class ReferenceHolder : Component {
    public Dictionary<string, GameObject> References = new Dictionary<string, GameObject>();
}

public class UIInput : Component {
    public string text = "";
    public string mDefaultText = "";
}

public class UILabel : Component {
    public string text = "";
}

public class UISlicedSprite : Component {
    public Color color;
}

/// <summary>
/// The chat: the host's input box, player chat that the server passes on to everyone, and the
/// game's own slash commands (none on this server).
/// </summary>
public class ChatSystem : MonoBehaviour {
    private GameObject ChatInputObject;

    private void Awake() {
        ChatInputObject = new GameObject("ChatInput");
        ChatInputObject.AddComponent<UIInput>();
    }

    internal UIInput Input => ChatInputObject.GetComponent<UIInput>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChatTextEntered() {
        ServerRecieveChat("Host", Input.text);
        Input.text = "";
    }

    public void CloseChatWindow() {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerRecieveChat(string sender, string str) {
        // This stub's RPC sends nothing over the network: it runs the public method of that name
        // on this object's components, locally and at once. Unity's legacy RPC with RPCMode.All
        // also sends the call to every connected peer, and it only finds methods marked with the
        // RPC attribute.
        GameplayManager.Instance.gameObject.GetComponent<NetworkView>().RPC("ApplyGlobalChatText", RPCMode.All, sender, str);
    }

    private void RunCommand(string theString) {
        theString = theString.Substring(1);
    }
}
