/*
 * Checks what the plug-in does as the game runs: it logs kills, sets the round time when a map is
 * chosen, handles players joining and leaving, and draws player icons on the map. Tests write
 * GameplayManager fields and player positions directly, type "!" lines to add, remove or kill
 * players, and run Engine.Frame where an update happens per frame. Tests that add players remove
 * them before they end, so the shared server keeps its bots for the next test.
 */
using System.Globalization;
using System.Linq;
using IceCube;
using UnityEngine;
using Xunit;

[Collection("server")]
public class GameTests {
    private readonly ServerFixture server;

    public GameTests(ServerFixture server) {
        this.server = server;
        server.Idle();
    }

    [Fact]
    public void KillsBecomeKillLogEntriesAndBotsTauntNowAndThen() {
        // The kill entry holds the killer's x and z position only, with the time taken from
        // GameTimeElapsed.
        PlayerInfo[] bots = PlayerManager.Instance.thePlayers.Where(p => p.isAI).Take(2).ToArray();
        GameplayManager.Instance.GameTimeElapsed = 42.5f;
        bots[0].myMover.transform.position = new Vector3(1.5f, 0, -2.25f);
        // A locale with a decimal comma still writes numbers with a point.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // A hundred kills give each bot many chances to taunt, and the test expects at least one
        // all-chat line from each of them.
        string said = server.Said(() => {
            for (int i = 0; i < 100; i++)
                DedicatedServer.Type("!kill " + bots[0].Name + " " + bots[1].Name);
        });
        // The culture is put back before the expected text is built, so the victim's coordinates
        // are written with a point.
        CultureInfo.CurrentCulture = culture;
        Vector3 victim = bots[1].myMover.transform.position;
        Assert.Equal("{\"kName\": \"" + bots[0].Name + "\",\"kPos\": [1.5,-2.25],\"dName\": \"" + bots[1].Name
            + "\",\"dPos\": [" + victim.x + "," + victim.z + "],\"time\": 42.5}", Plugin.killLog.Last());
        Assert.Contains("[chat] [all] " + bots[0].Name + ": ", said);
        Assert.Contains("[chat] [all] " + bots[1].Name + ": ", said);
    }

    [Fact]
    public void MatchPrepTakesTheConfiguredMinutesForTheMap() {
        BaseRules rules = GameplayManager.Instance.theSelectedRules;
        // Glacier has no entry in siegeMapTime, so choosing it leaves 700 seconds. Outpost, with 9
        // votes against 5, is chosen next, and its 25 minutes give 1500 seconds.
        rules.RoundTimeSeconds = 700;
        GameplayManager.Instance.LevelOptions["Glacier"] = 5;
        GameplayManager.Instance.StartMatchPrep();
        Assert.Equal(700f, rules.RoundTimeSeconds);
        GameplayManager.Instance.LevelOptions["Outpost"] = 9;
        GameplayManager.Instance.StartMatchPrep();
        Assert.Equal("Outpost", LevelData.Instance.LevelName);
        Assert.Equal(1500f, rules.RoundTimeSeconds);
        GameplayManager.Instance.LevelOptions.Remove("Glacier");
        GameplayManager.Instance.LevelOptions.Remove("Outpost");
    }

    [Fact]
    public void JoinsAndLeavesKeepTheTargetBeforeALevelLoadsAndLeaversInAMatchAreKept() {
        // Before a level loads, Jo takes a bot's place, keeping four players with three of them
        // bots. After Jo leaves, the bot comes back and Jo is not kept as a leaver.
        DedicatedServer.Type("!join Jo");
        Assert.Equal(4, PlayerManager.Instance.thePlayers.Count);
        Assert.Equal(3, PlayerManager.Instance.thePlayers.Count(p => p.isAI));
        DedicatedServer.Type("!leave Jo");
        Assert.Equal(4, PlayerManager.Instance.thePlayers.Count(p => p.isAI));
        Assert.DoesNotContain(Plugin.leftPlayers, p => p.Name == "Jo");

        DedicatedServer.Type("!join Mia");
        // During a match, Mia is kept in leftPlayers and no bot refills her place, leaving three
        // players. IDLE and "/bots 4" then restore the fixture's count.
        GameplayManager.Instance.CurrentGameState = GameplayState.IN_MATCH;
        DedicatedServer.Type("!leave Mia");
        Assert.Contains(Plugin.leftPlayers, p => p.Name == "Mia");
        Assert.Equal(3, PlayerManager.Instance.thePlayers.Count);
        server.Idle();
        DedicatedServer.Type("/bots 4");
    }

    [Fact]
    public void LivingPlayersGetMapIconsColouredByTeamAndNumbered() {
        // A dead player has no icon. A living one gets a label with the player id as two digits
        // (id 7 shows "07") and a sprite coloured by team: blue here, red for everyone on the
        // first team.
        DedicatedServer.Type("!join Ivy");
        DedicatedServer.Type("/blue ivy");
        PlayerInfo ivy = ServerFixture.Player("Ivy");
        ivy.isAlive = false;
        Engine.Frame(0.05f);
        Assert.Null(GameplayManager.Instance.MapSystemBase.GetPlayerIcon(ivy));
        ivy.isAlive = true;
        Engine.Frame(0.05f);
        GameObject icon = GameplayManager.Instance.MapSystemBase.GetPlayerIcon(ivy);
        Assert.Equal(ivy.PlayerId.ToString("00"), icon.GetComponentInChildren<UILabel>().text);
        Assert.Equal(Color.blue, icon.GetComponentInChildren<UISlicedSprite>().color);
        Assert.All(TeamManager.Instance.theTeams[0].players, p => Assert.Equal(Color.red,
            GameplayManager.Instance.MapSystemBase.GetPlayerIcon(p).GetComponentInChildren<UISlicedSprite>().color));
        DedicatedServer.Type("!leave Ivy");
    }
}
