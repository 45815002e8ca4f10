/*
 * Drives the plug-in's chat commands by typing lines into the server as its host, then checks the
 * game state that changed and the chat and log text printed. Lines starting with "/" are commands;
 * lines starting with "!" join, remove, or speak for a named player. Printed text is taken with
 * the fixture's Said, which returns only the output written after a mark. All tests share one
 * server, so each one resets the game to IDLE and several put back the settings they change.
 */
using System.Linq;
using IceCube;
using Xunit;

[Collection("server")]
public class ChatTests {
    private readonly ServerFixture server;

    public ChatTests(ServerFixture server) {
        this.server = server;
        server.Idle();
    }

    [Fact]
    public void HostSlashLineRunsACommandAndOtherLinesGoOutAsAdmin() {
        Assert.Contains("[chat] server: Lasers? I'm sorry", server.Said(() => DedicatedServer.Type("/lasers")));
        Assert.Contains("[chat] Admin: hello all", server.Said(() => DedicatedServer.Type("hello all")));
        // After a plain line goes out, the chat input box is left empty.
        Assert.Equal("", DedicatedServer.Chat.Input.text);
        // A command needs a leading slash and one more character.
        Assert.Contains("[chat] Admin: /", server.Said(() => DedicatedServer.Type("/")));
        Assert.Contains("[chat] Admin: lasers/", server.Said(() => DedicatedServer.Type("lasers/")));
    }

    [Fact]
    public void BotsCommandBringsThePlayerCountToTheClampedTarget() {
        // With no humans present, the player count equals the bot target, so six players means six
        // bots.
        DedicatedServer.Type("/bots 6");
        Assert.Equal(6, PlayerManager.Instance.thePlayers.Count);
        // Targets are clamped to 0 through 32: 50 becomes 32 and -3 becomes 0.
        DedicatedServer.Type("/bots 50");
        Assert.Equal(32, TeamBalance.botTarget);
        Assert.Equal(32, PlayerManager.Instance.thePlayers.Count);
        DedicatedServer.Type("/bots -3");
        Assert.Equal(0, TeamBalance.botTarget);
        Assert.DoesNotContain(PlayerManager.Instance.thePlayers, p => p.isAI);
        // With the bot offset an odd target ends one above it, and stays there.
        Plugin.enableBotOffset = true;
        DedicatedServer.Type("/bots 7");
        Plugin.enableBotOffset = false;
        Assert.Equal(8, PlayerManager.Instance.thePlayers.Count);
        DedicatedServer.Type("/bots 4");
        Assert.Equal(4, PlayerManager.Instance.thePlayers.Count);
    }

    [Fact]
    public void CommandsAnswerInChat() {
        // The fixture config turns the dynamic bot count on, so the first bare "/bots" turns it
        // off and the second turns it back on. That gives two toggle lines and leaves it on.
        string said = server.Said(() => {
            DedicatedServer.Type("/bots");
            Assert.False(Plugin.enableDynamicBotCount);
            DedicatedServer.Type("/bots");
            DedicatedServer.Type("/bots balance");
            DedicatedServer.Type("/shuffle");
            DedicatedServer.Type("/set ammo 1 x");
        });
        Assert.True(Plugin.enableDynamicBotCount);
        Assert.Equal(2, said.Split('\n').Count(l => l.StartsWith("[chat] server: Toggling dynamic bot count")));
        Assert.Contains("[chat] server: Not Implimented Yet.", said);
        Assert.Contains("[chat] server: Shuffle is not implimented yet.", said);
        Assert.Contains("[chat] server: Feature is currently disapled.", said);
    }

    [Fact]
    public void NumbersThatDoNotParseChangeNothing() {
        // Neither bad number changes anything, and only one FormatException line is logged for the
        // two failed lines.
        float roundTime = GameplayManager.Instance.theSelectedRules.RoundTimeSeconds;
        string said = server.Said(() => {
            DedicatedServer.Type("/bots many");
            DedicatedServer.Type("/roundtime soon");
        });
        // 4 is the siege NumberOfAI in the fixture's config.
        Assert.Equal(4, TeamBalance.botTarget);
        Assert.Equal(roundTime, GameplayManager.Instance.theSelectedRules.RoundTimeSeconds);
        Assert.Equal(1, said.Split('\n').Count(l => l.StartsWith("[Error  : Unity Log] System.FormatException")));
    }

    [Fact]
    public void RedAndBlueMoveAPlayerByName() {
        DedicatedServer.Type("!join Alice");
        // The name is matched whatever its case. Team id 1 is red and 2 is blue.
        DedicatedServer.Type("/blue alice");
        Assert.Equal(2, ServerFixture.Player("Alice").myTeam.TeamId);
        DedicatedServer.Type("/red ALICE");
        Assert.Equal(1, ServerFixture.Player("Alice").myTeam.TeamId);
        DedicatedServer.Type("!leave Alice");
    }

    [Fact]
    public void RoundTimeIsClampedToFiveToNinetyMinutesAndReadyTimeGrows() {
        BaseRules rules = GameplayManager.Instance.theSelectedRules;
        // The argument is in minutes: 120 is clamped to 5400 seconds (90 minutes) and 1 is raised
        // to 300 seconds (5 minutes).
        DedicatedServer.Type("/roundtime 120");
        Assert.Equal(5400f, rules.RoundTimeSeconds);
        DedicatedServer.Type("/roundtime 1");
        Assert.Equal(300f, rules.RoundTimeSeconds);
        DedicatedServer.Type("/roundtime 20");
        float ready = GameplayManager.Instance.remainingReadyTime;
        // "/15secs" adds fifteen seconds to the time left before the match.
        DedicatedServer.Type("/15secs");
        Assert.Equal(ready + 15, GameplayManager.Instance.remainingReadyTime);
    }

    [Fact]
    public void VsModeSplitsHumansFromBotsOnlyBeforeGameOver() {
        DedicatedServer.Type("!join Vera");
        PlayerInfo vera = ServerFixture.Player("Vera");
        // Plain "/vsmode" puts humans on team 1 and every bot on team 2; "/vsmode red" swaps them.
        DedicatedServer.Type("/vsmode");
        Assert.Equal(1, vera.myTeam.TeamId);
        Assert.All(PlayerManager.Instance.thePlayers.Where(p => p.isAI), p => Assert.Equal(2, p.myTeam.TeamId));
        DedicatedServer.Type("/vsmode stop");
        Assert.False(Plugin.enableVsBots);
        DedicatedServer.Type("/vsmode red");
        Assert.Equal(2, vera.myTeam.TeamId);
        // A bot that lands on the human team is moved back.
        PlayerInfo bot = PlayerManager.Instance.thePlayers.First(p => p.isAI);
        TeamManager.Instance.theTeams[1].AddPlayer(bot);
        Assert.Equal(1, bot.myTeam.TeamId);

        // In GAMEOVER, "/vsmode" moves no one, so Vera stays on team 2.
        GameplayManager.Instance.CurrentGameState = GameplayState.GAMEOVER;
        DedicatedServer.Type("/vsmode");
        Assert.Equal(2, vera.myTeam.TeamId);
        DedicatedServer.Type("/vsmode stop");
        // Vs mode is stopped and IDLE restored before Vera leaves, so the leave is not handled as
        // a departure during a finished game.
        server.Idle();
        DedicatedServer.Type("!leave Vera");
    }

    [Fact]
    public void SetAndTestmodChangeBothBasesAndTheHealRate() {
        // The cast holds because the fixture config sets GameMode=Siege. Both commands write the
        // value to AlphaHQ and BetaHQ together; health sets both hitPoints and remainingHitpoints.
        SiegeRules rules = (SiegeRules)GameplayManager.Instance.theSelectedRules;
        DedicatedServer.Type("/set armor 7 x");
        Assert.Equal(7, rules.AlphaHQ.baseArmor);
        Assert.Equal(7, rules.BetaHQ.baseArmor);
        DedicatedServer.Type("/testmod health 900 x");
        Assert.Equal(900f, rules.BetaHQ.remainingHitpoints);
        Assert.Equal(900f, rules.AlphaHQ.hitPoints);
        DedicatedServer.Type("/testmod armor 3 x");
        DedicatedServer.Type("/set health 800 x");
        Assert.Equal(3, rules.AlphaHQ.baseArmor);
        Assert.Equal(800f, rules.AlphaHQ.remainingHitpoints);
        // "set" needs four words.
        DedicatedServer.Type("/set armor 1");
        Assert.Equal(3, rules.BetaHQ.baseArmor);

        // The repair station heals 5 hp per second until "heal" is set; the test puts 5 back at
        // the end for the tests that follow.
        Assert.Contains("Repair station heals 5 hp per second", server.Said(() => DedicatedServer.Type("!repair")));
        DedicatedServer.Type("/set heal 9 x");
        Assert.Contains("Repair station heals 9 hp per second", server.Said(() => DedicatedServer.Type("!repair")));
        DedicatedServer.Type("/set heal 5 x");
    }

    [Fact]
    public void CommandsAreIgnoredWhenTheServerHasALocalPlayer() {
        // While a local player exists the command is refused, and the round time is not set to
        // 1800 seconds (30 minutes).
        PlayerManager.Instance.localPlayer = new PlayerInfo { Name = "Host" };
        string said = server.Said(() => DedicatedServer.Type("/roundtime 30"));
        PlayerManager.Instance.localPlayer = null;
        Assert.Contains("Not an instance of a server.", said);
        Assert.NotEqual(1800f, GameplayManager.Instance.theSelectedRules.RoundTimeSeconds);
    }

    [Fact]
    public void PlayerChatIsQueuedForThePortalAndWarIsSwallowed() {
        // "!say" lines are echoed to chat and queued in pingContent as a Chat entry for the next
        // portal ping. A "/war" line is queued but not echoed.
        string said = server.Said(() => DedicatedServer.Type("!say Bob hello"));
        Assert.Contains("[chat] Bob: hello", said);
        Assert.Contains("{\"Chat\" : \"Bob: hello\"}", Plugin.pingContent);
        Assert.DoesNotContain("[chat]", server.Said(() => DedicatedServer.Type("!say Bob /war")));
        Assert.Contains("{\"Chat\" : \"Bob: /war\"}", Plugin.pingContent);
    }
}
