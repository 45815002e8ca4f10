using System.Linq;
using HarmonyLib;
using IceCube;
using Xunit;

[Collection("server")]
public class LoadTests {
    [Fact]
    public void PluginTakesItsSettingsAndPatchesTheGame() {
        Assert.Equal(4, Plugin.SiegeBotCount);
        Assert.Equal(6, Plugin.ArenaBotCount);
        Assert.Equal(1.5, Plugin.vsBotsOffset);
        Assert.Equal("secret", Plugin.elveviaPassword);
        Assert.Equal("Fixture Server", Plugin.elveviaServerName);
        Assert.Equal(10f, Plugin.arenaMapTime["Pit"]);
        // The broken entry drops itself and every entry after it.
        Assert.Equal(new[] { "Outpost" }, Plugin.siegeMapTime.Keys.ToArray());
        Assert.False(Plugin.enableBotOffset);

        // Every patch is applied, the human's createNewPlayer and the repair station's among them.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name + m.GetParameters().Length).ToList();
        foreach (string method in new[] { "ChatSystem.OnChatTextEntered0", "ChatSystem.ServerRecieveChat2", "ChatSystem.RunCommand1",
            "PlayerManager.createNewPlayer0", "PlayerManager.createNewPlayer1", "PlayerManager.RemovePlayer1", "TeamInfo.AddPlayer1",
            "PlayerStats.AddKillLog2", "GameplayManager.StartMatchPrep0", "GameplayManager.RoundOver0",
            "RepairStation.Instantiate0", "MapSystem.Update0", "BaseRules.OnGUI0" })
            Assert.Contains(method, patched);
        // The fixture's bots set the target through the createNewPlayer postfix.
        Assert.Equal(4, Plugin.BotTarget);
    }
}
