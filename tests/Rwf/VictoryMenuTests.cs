using RWF.UI;
using Scoreboard;
using UnboundLib.GameModes;
using Xunit;
using Plugin = Scoreboard.Scoreboard;

// J8: with RoundsWithFriends, its victory menu waits while everyone sees the game totals.
public class VictoryMenuTests : HostTest
{
    static readonly List<string> Victory = new() { "REMATCH", "EXIT" };

    static void PlayARound()
    {
        PopUpMenu.instance.Choose("EXIT");   // closes the menu an earlier test left open
        Host.Online("Ann");
        Host.Join("Bob", true);
        Host.StartGame();
        Host.Hit(1, 2, 60f);
        Host.EndFight();
        Host.EndRound();
        Assert.True(Begin(GameModeHooks.HookGameEnd).Done);   // the menu holds the totals instead
    }

    [Fact]
    public void J8_VictoryMenuOpensAfterTheTotalsWithTheSameChoices()
    {
        PlayARound();
        string? chosen = null;
        PopUpMenu.instance.Open(Victory, c => chosen = c);
        Assert.Null(PopUpMenu.instance.Shown);
        Assert.True(WasSent("RPCA_ShowFinal", 1, 8f));
        Assert.Equal("FINAL SCOREBOARD | GAME OVER   ·   1 ROUND   ·   1 FIGHT | CONTINUE IN | 8", Host.Board()[0]);
        Host.Wait(7.9f);
        Assert.Null(PopUpMenu.instance.Shown);
        Host.Wait(0.2f);
        Assert.Equal(Victory, PopUpMenu.instance.Shown);
        PopUpMenu.instance.Choose("REMATCH");
        Assert.Equal("REMATCH", chosen);
    }

    [Fact]
    public void AnyOtherMenuOrTotalsOffOpensAtOnce()
    {
        PlayARound();
        PopUpMenu.instance.Open(new List<string> { "OK" }, _ => { });
        Assert.Equal(new[] { "OK" }, PopUpMenu.instance.Shown);
        Plugin.ShowFinal.Value = false;
        PopUpMenu.instance.Open(Victory, _ => { });
        Assert.Equal(Victory, PopUpMenu.instance.Shown);
        Assert.False(WasSent("RPCA_ShowFinal"));
    }
}
