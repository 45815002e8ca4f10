/*
 * Exercises the plug-in's exchanges with the fixture's loopback portal. These are validation, the
 * pings to adminFunctions.php and the plug-in's handling of their replies, war joins, and the
 * end-of-match statistics sent to serverInput.php. The fixture records each request and answers by
 * path and body. Tests read requests with NextRequest and printed text with Said, both running
 * frames until the expected item appears. The constructor runs frames until the server is
 * validated, so every test starts that way, and tests that change the validation reply or the game
 * mode put it back.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using IceCube;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("server")]
public class PortalTests {
    private readonly ServerFixture server;

    public PortalTests(ServerFixture server) {
        this.server = server;
        server.Idle();
        // RunFrames stops after 1000 frames, so a validation that never arrives fails here instead
        // of hanging.
        Assert.True(server.RunFrames(() => Plugin.elveviaValidated));
    }

    [Fact]
    public void FirstBotUpdateValidatesAndRebuildsTheMapRotation() {
        string form;
        // Requests is filled on the listener thread, so it is read under its lock.
        lock (server.Requests)
            form = server.Requests.First(r => r.Path == "/automation/test.php").Body;
        // The form carries the configured server name, WarToken as Passcode, the version, the game
        // mode and the ServerDectector name.
        Assert.Equal("{\"Server\": \"Fixture Server\", \"Passcode\": \"secret\", \"Version\": \"0.8.6\", \"GameMode\": \"SIEGE_RULES\", \"Name\": \""
            + ServerDectector.ServerName + "\"}", form);
        // MapList is Refinery,Pit,Glacier; Pit is not a siege level.
        Assert.Equal(new[] { "Refinery", "Glacier" }, GameplayManager.Instance.LevelList.Take(2));
        Assert.DoesNotContain("Pit", GameplayManager.Instance.LevelList);
        Assert.Equal("Refinery", GameplayManager.Instance.LevelOptions.Keys.First());
        // After validation, pings name the server by the reference id taken from the validation
        // reply.
        Assert.NotNull(server.NextRequest("adminFunctions.php", "\"Server\" : \"" + Plugin.serverReferenceID + "\"", () => { }));
    }

    [Theory]
    [InlineData("Portal:Success:ok", false)]
    [InlineData("Portal:Success:ok:42", true)]
    [InlineData("Portal:Success:ok:42:more", false)]
    [InlineData("Portal:Failed:Wrong passcode:0", false)]
    public void ValidationTakesFourFieldsWithSuccess(string reply, bool validated) {
        // Only a reply of exactly four colon-separated fields, with Success second, validates, and
        // the fourth field becomes the reference id: "Portal:Success:ok:42" gives "42". Three
        // fields, five fields or Failed leave it unvalidated.
        Plugin.elveviaValidated = false;
        server.ValidationReply = reply;
        server.Said(() => RSIDataTransport.Instance.StartCoroutine(RSIDataTransport.Instance.CheckValidation()), "Data: " + reply + "\n");
        // The fixture's reply is restored before asserting, so a failed assertion does not make
        // later validations fail.
        server.ValidationReply = "Portal:Success:ok:77";
        Assert.Equal(validated, Plugin.elveviaValidated);
        if (validated)
            Assert.Equal("42", Plugin.serverReferenceID);
        else
            Assert.Contains("Not validated for sending data.", server.Said(() => GameplayManager.Instance.RoundOver()));
        Plugin.elveviaValidated = true;
    }

    [Fact]
    public void PingCarriesTheQueueAndThePlayersAndItsReplyIsHandled() {
        // Serve dequeues PingReplies under the Requests lock, so the test enqueues under the same
        // lock.
        lock (server.Requests)
            server.PingReplies.Enqueue("chat;hi there");
        // The ping that carries Pat's chat is answered with "chat;hi there", which the plug-in
        // then says in chat as WebAdmin.
        string ping = server.NextRequest("adminFunctions.php", "Pat: hello portal", () => DedicatedServer.Type("!say Pat hello portal"));
        PlayerInfo player = PlayerManager.Instance.thePlayers[0];
        Assert.Contains("{\"id\" : \"" + player.PlayerId + "\", \"name\" : \"" + player.Name + "\", \"team\" : " + player.myTeam.TeamId + "}", ping);
        Assert.Contains("[chat] server: WebAdmin: hi there", server.Said(() => { }, "WebAdmin: hi there"));

        lock (server.Requests)
            server.PingReplies.Enqueue("map;x");
        // The reply "map;x" makes a later ping carry the name of the active scene.
        Assert.NotNull(server.NextRequest("adminFunctions.php", "{\"map\" : \"" + SceneManager.GetActiveScene().name + "\"}", () => { }));
    }

    [Fact]
    public void PingRepliesOfOnePartOrAnotherWordDoNothing() {
        Plugin.pingContent.Clear();
        string said = server.Said(() => {
            // Each reply has one part or an unknown first word; none queues ping content or prints
            // anything.
            ServerAdmin.PingReplyHandler(new[] { "map" });
            ServerAdmin.PingReplyHandler(new[] { "chat" });
            ServerAdmin.PingReplyHandler(new[] { "kick", "Bot1" });
        });
        Assert.Empty(Plugin.pingContent);
        Assert.Equal("", said);
    }

    [Fact]
    public void PingsInAMatchCarryPositionsAndKeepSnapshotsOnTheMatchClock() {
        // In a match, pings carry each player's alive flag and whole-number x and y. Snapshots are
        // stamped in whole seconds, between the elapsed 60 and the 5000-second round time.
        GameplayManager.Instance.theSelectedRules.RoundTimeSeconds = 5000;
        GameplayManager.Instance.CurrentGameState = GameplayState.IN_MATCH;
        GameplayManager.Instance.GameTimeElapsed = 60;
        int before = Plugin.movementTracker.Count;
        string ping = server.NextRequest("adminFunctions.php", "\"alive\" : \"True\"", () => { });
        Assert.Matches("\"x\" : -?\\d+, \"y\" : -?\\d+", ping);
        Assert.True(Plugin.movementTracker.Count > before);
        int timestamp = int.Parse(Regex.Match(Plugin.movementTracker.Last(), "\"timestamp\" : (\\d+)").Groups[1].Value);
        Assert.InRange(timestamp, 60, 5000);
        Assert.Contains("Movement Check Count: " + Plugin.movementTracker.Count, server.Said(() => DedicatedServer.Type("/testmod checkmove")));
    }

    [Fact]
    public void WarJoinReachesThePortalAndAnErrorReplyIsOnlyLogged() {
        // The quote in the name is escaped, so the form parses back to the exact name, and the
        // lower-case "ea" is sent unchanged. The fixture's "Joined the war" reply is shown in
        // chat.
        string request = server.NextRequest("adminFunctions.php", "Username", () => DedicatedServer.Type("!say Wes\"ley /war join ea"));
        JsonElement form = JsonDocument.Parse(request).RootElement;
        Assert.Equal("Wes\"ley", form.GetProperty("Username").GetString());
        Assert.Equal("ea", form.GetProperty("join").GetString());
        Assert.Contains("[chat] server: Joined the war", server.Said(() => { }, "Joined the war"));

        // The fixture answers with an error only when the body holds "no" in quotes, so the
        // capitalised words are still recognised and NO is sent in lower case. The error reply is
        // logged, not said in chat.
        string said = server.Said(() => DedicatedServer.Type("!say Wes /WAR JOIN NO"), "War shit thing failed");
        Assert.Contains("War shit thing failed: Error not in a faction", said);
        Assert.DoesNotContain("[chat]", said);
    }

    [Fact]
    public void EndOfMatchStatisticsReachThePortalWithLeaversKillsAndMovement() {
        // Lee joins, kills a bot during the match and leaves, so the form must include a leaver
        // with one kill. Frames run until a movement snapshot exists.
        DedicatedServer.Type("!join Lee");
        string victim = PlayerManager.Instance.thePlayers.First(p => p.isAI).Name;
        GameplayManager.Instance.theSelectedRules.RoundTimeSeconds = 5000;
        GameplayManager.Instance.CurrentGameState = GameplayState.IN_MATCH;
        DedicatedServer.Type("!kill Lee " + victim);
        DedicatedServer.Type("!leave Lee");
        Assert.True(server.RunFrames(() => Plugin.movementTracker.Count > 0));

        string said = server.Said(() => {
            string form = server.NextRequest("serverInput.php", "\"Lee\"", () => GameplayManager.Instance.theSelectedRules.GameOver());
            JsonElement root = JsonDocument.Parse(form).RootElement;
            Assert.Equal(2, root.GetProperty("team").GetArrayLength());
            Assert.Contains(root.GetProperty("team").EnumerateArray().SelectMany(t => t.GetProperty("players").EnumerateArray()),
                p => p.GetProperty("name").GetString() == "Lee" && p.GetProperty("kills").GetString() == "1");
            Assert.Contains(root.GetProperty("killLog").EnumerateArray(), k => k.GetProperty("kName").GetString() == "Lee");
            Assert.NotEqual(0, root.GetProperty("moveLog").GetArrayLength());
        }, "[chat] server: Stats received");
        Assert.Contains("[chat] server: Stats received", said);
    }

    [Theory]
    [InlineData(GameRulesType.SIEGE_RULES, ArenaModeTeamLimits.TwoTeams, "RED TEAM")]
    [InlineData(GameRulesType.ARENA_RULES, ArenaModeTeamLimits.TwoTeams, "RED TEAM")]
    [InlineData(GameRulesType.ARENA_RULES, ArenaModeTeamLimits.NoTeams, "FFA")]
    public void EachEndOfMatchFormParsesWithQuotedNames(GameRulesType rules, ArenaModeTeamLimits teams, string firstTeam) {
        // The quote tests escaping, and the rules and team values keep each case's player name
        // unique, as in Q"ARENA_RULESNoTeams.
        string name = "Q\"" + rules + teams;
        DedicatedServer.Type("!join " + name);
        // A weapon name with quotes and a damage of 10.4 must come back as the key as written and
        // the whole number 10.
        GameplayManager.Instance.SessionStats.GetStats(ServerFixture.Player(name).PlayerId).weaponDamageStats["Rail \"X\""] = 10.4f;
        GameMode.currentRules = rules;
        GameMode.ArenaModeTeams = teams;
        string form = server.NextRequest("serverInput.php", "\"gameType\" : \"" + rules, () => GameplayManager.Instance.RoundOver());
        // The game mode is restored before the form is checked, so a failed assertion does not
        // leave arena rules for later tests.
        GameMode.currentRules = GameRulesType.SIEGE_RULES;
        GameMode.ArenaModeTeams = ArenaModeTeamLimits.TwoTeams;
        DedicatedServer.Type("!leave " + name);

        JsonElement team = JsonDocument.Parse(form).RootElement.GetProperty("team")[0];
        // The first team is named "RED TEAM" for siege and two-team arena, and "FFA" when arena
        // has no teams.
        Assert.Equal(firstTeam, team.GetProperty("name").GetString());
        JsonElement player = team.GetProperty("players").EnumerateArray().Single(p => p.GetProperty("name").GetString() == name);
        Assert.Equal(10, player.GetProperty("weaponDamage").GetProperty("Rail \"X\"").GetInt32());
    }
}
