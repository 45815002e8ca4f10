/*
 * Checks the admin panel that the plug-in draws each frame, by reading the text lines of the last
 * drawn frame and by clicking its buttons by label. Each test sets game state directly on
 * GameplayManager, draws, then compares the lines: the clock first, then the Next Round button, a
 * blank line and one block per team with a kick button per player. All tests share the fixture's
 * single server, so the constructor resets it to IDLE first.
 */
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("server")]
public class AdminViewTests {
    private readonly ServerFixture server;

    public AdminViewTests(ServerFixture server) {
        this.server = server;
        server.Idle();
    }

    /// <summary>
    /// With a click, one frame runs to take the click and a second frame is drawn after it, so the
    /// returned lines show the state the click produced.
    /// </summary>
    private static string[] Draw(string click = null) {
        if (click != null) {
            GUILayout.Click(click);
            Engine.Frame(0.05f);
        }
        Engine.Frame(0.05f);
        return GUILayout.LastFrame;
    }

    [Fact]
    public void AdminViewShowsTheClockTheButtonAndEachTeamWithKickButtons() {
        // 1200 seconds is twenty minutes, so the clock line reads "20:00".
        GameplayManager.Instance.theSelectedRules.RoundTimeSeconds = 1200;
        DedicatedServer.Type("!join Kim");
        PlayerInfo kim = ServerFixture.Player("Kim");
        string[] view = Draw();
        Assert.Equal(new[] { "20:00", "[Next Round]", "", "RED TEAM" }, view.Take(4));
        Assert.Contains("BLUE TEAM", view);
        Assert.Contains("[Kick User : Kim[" + kim.PlayerId + "]] | State : Alive Role : Assault", view);

        // Once match prep has started, each player row also carries kills, damage, shots and hits.
        GameplayManager.Instance.StartMatchPrep();
        Assert.Contains("[Kick User : Kim[" + kim.PlayerId + "]] | State : Alive Role : Assault | Kills : 0 | Damage : 0 | Shots : 0 | Hits : 0", Draw());
        GameplayManager.Instance.CurrentGameState = GameplayState.POST_MATCH;
        Assert.Contains(Draw(), l => l.StartsWith("RED TEAM | Won : ") && l.Contains(" | Kills : ") && l.Contains(" | Base Health : ") && l.Contains(" | Score : "));

        // The kick button's label holds the name and player id; clicking it removes Kim, so the
        // name lookup returns null.
        Draw("Kick User : Kim[" + kim.PlayerId + "]");
        Assert.Null(ServerFixture.Player("Kim"));
    }

    [Theory]
    [InlineData(GameplayState.IDLE, GameplayState.MODE_SELECT)]
    [InlineData(GameplayState.MODE_SELECT, GameplayState.LEVEL_VOTING)]
    [InlineData(GameplayState.ALL_LEVEL_VOTES_COMPLETE, GameplayState.IN_MATCH)]
    [InlineData(GameplayState.LEVEL_VOTING, GameplayState.POST_MATCH)]
    public void NextRoundStepsTheGame(GameplayState from, GameplayState to) {
        GameplayManager.Instance.CurrentGameState = from;
        // The ready time is set to the same value before every case, so each step starts alike.
        GameplayManager.Instance.remainingReadyTime = 30;
        Draw("Next Round");
        Assert.Equal(to, GameplayManager.Instance.CurrentGameState);
    }

    [Theory]
    [InlineData(125.7f, "2:05")]
    [InlineData(610f, "10:10")]
    public void ClockReadsMinutesAndTwoDigitSeconds(float secondsLeft, string clock) {
        GameplayManager.Instance.theSelectedRules.RoundTimeSeconds = secondsLeft;
        Assert.Equal(clock, Draw()[0]);
    }
}
