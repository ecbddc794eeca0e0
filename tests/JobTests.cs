/*
 * Each test drives the mod only through Host, as the game would, and then checks what can be seen
 * from outside: setting values, Harmony patch owners, messages sent, board text read off the
 * canvas, and whether a hook's coroutine has finished. The HostTest constructor resets the
 * settings and clears the screen before each test, and each test opens its own lobby before
 * playing. Begin starts a hook without stepping the engine, so a test can read the board while the
 * hook is still waiting and then time its release with Host.Wait.
 */
using HarmonyLib;
using Scoreboard;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using Xunit;
using Plugin = Scoreboard.Scoreboard;

// One test a job of the plan, J1 to J7 (J8 needs RoundsWithFriends: Rwf/).
public class JobTests : HostTest
{
    [Fact]
    public void J1_PluginStartBindsSettingsPatchesTheGameAndRegisters()
    {
        // Values outside the allowed range are clamped: 20 is stored as 10 and 1 as 3.
        Plugin.Duration.Value = 20f;
        Plugin.FinalDuration.Value = 1f;
        Assert.Equal((10f, 3f), (Plugin.Duration.Value, Plugin.FinalDuration.Value));
        // All five game methods must list the mod's id among their Harmony patch owners.
        foreach (var m in new[] { AccessTools.Method(typeof(HealthHandler), "DoDamage"), AccessTools.Method(typeof(HealthHandler), "RPCA_Die"),
                     AccessTools.Method(typeof(HealthHandler), "RPCA_Die_Phoenix"), AccessTools.Method(typeof(Gun), "BulletInit"),
                     AccessTools.Method(typeof(ProjectileHit), "RPCA_DoHit") })
            Assert.Contains(Plugin.ModId, Harmony.GetPatchInfo(m).Owners);
        Assert.NotNull(Plugin.Instance.GetComponent<ScoreboardUI>());
        // StartLog holds only what the plugin printed while loading, because each test's
        // constructor clears Output.
        Assert.Contains("RoundsWithFriends end menu not found; game totals use the game-end hook.", StartLog);
        Assert.Equal("Corvid", Unbound.Credits[Plugin.ModName][0][0]);
        Host.Online("Ann");
        Host.StartGame();
        // The game-start hook sends a hello carrying 1, Ann's actor number as host.
        Assert.True(WasSent("RPCA_Hello", 1));
    }

    [Fact]
    public void J2_ModMenuChangesTheSettingsAndPreviewsTheBoard()
    {
        Host.Offline(0);
        Host.OpenMenu();
        // A toggle set to 0 turns off, and the seconds sliders round to whole numbers: 7.4 becomes
        // 7 and 12.6 becomes 13.
        Host.Set("Show scoreboard", 0f);
        Host.Set("Seconds on screen", 7.4f);
        Host.Set("Show game totals at the end", 0f);
        Host.Set("Game totals seconds", 12.6f);
        Assert.Equal((false, 7f, false, 13f), (Plugin.Enabled.Value, Plugin.Duration.Value, Plugin.ShowFinal.Value, Plugin.FinalDuration.Value));

        // The preview appears even though the board was just switched off, and it stays up for the
        // 13 totals seconds set above.
        Host.Press("Preview game totals");
        List<string> board = Host.Board();
        Assert.Equal("FINAL SCOREBOARD | GAME OVER   ·   4 ROUNDS   ·   11 FIGHTS | CONTINUE IN | 13", board[0]);
        Assert.Equal(7, board.Count);   // header, columns, four placeholder rows, footer
        // At 12.9 s the board is still up; by 13.3 s it is gone.
        Host.Wait(12.9f);
        Assert.NotEmpty(Host.Board());
        Host.Wait(0.4f);
        Assert.Empty(Host.Board());
    }

    [Fact]
    public void J3_FightsAreCountedPerPlayer()
    {
        Host.Offline(3);
        Host.StartGame();
        Host.Hit(1, 2, 60f);
        Host.Hit(1, 2, 60f);   // kills: 40 health left, so 40 dealt
        Host.Miss(3);
        Host.Block(3, 1);
        Host.Hit(3, 1, 30f);
        Host.Hurt(1, 10f);     // from no player: taken, dealt by nobody
        Host.EndFight();
        // Player 0 dealt 60+40=100 over 2 shots and 2 hits, and took 30+10=40. Player 2 fired 3
        // shots with 1 hit, because the block doesn't count as a hit. Player 1 took 60+40=100 and
        // is the only one who didn't survive.
        Assert.Equal(new[] { "0: 1 100 2 2 40 1", "1: 0 0 0 0 100 0", "2: 0 30 3 1 0 1" }, Figures(StatTracker.TakeSnapshot(1)));
    }

    [Fact]
    public void J4_HostSendsTheRoundBoardShowsItAndHoldsThePick()
    {
        Host.Online("Ann");
        Host.Join("Bob", true);
        Host.StartGame();
        Host.Hit(1, 2, 60f);
        Host.EndFight();
        Host.Trigger(GameModeHooks.HookRoundEnd);
        // WasSent compares only the leading arguments that are passed to it.
        Assert.True(WasSent("RPCA_Board", 1, 1, true, 5f));

        var pick = Begin(GameModeHooks.HookPickStart);
        Assert.Equal(new[]
        {
            "SCOREBOARD | ROUND 1   ·   1 FIGHT | CARD PICK IN | 5",
            "PLAYER | KILLS | DMG DEALT | DMG TAKEN | LAST STANDING | ACCURACY",
            "A | MVP | Ann | YOU | 0 | 60* | 0 | 1* | 100%*",
            "B | BLUE | Bob | 0 | 0 | 60 | 1* | —",
            "MVP = 100 per kill + damage dealt",
        }, Host.Board());
        // The pick is held for the 5 s Duration: still waiting at 4.9 s, released with an
        // RPCA_Release by 5.1 s.
        Host.Wait(4.9f);
        Assert.False(pick.Done);
        Host.Wait(0.2f);
        Assert.True(pick.Done && WasSent("RPCA_Release", 1));
        Host.Wait(0.3f);
        Assert.Empty(Host.Board());
    }

    [Fact]
    public void J5_ClientShowsTheHostsBoardAndWaitsForItsRelease()
    {
        AsClient(hostHasMod: true);
        Host.StartGame();
        Host.EndFight();
        Host.Trigger(GameModeHooks.HookRoundEnd);
        // A client sends no board; it shows the one the host sends, fed in here through Receive.
        Assert.False(WasSent("RPCA_Board"));
        var hostBoard = new BoardData { Round = 1, Fights = 1 };
        hostBoard.Players.Add(new PlayerStats { PlayerId = 1, Kills = 1, Damage = 100f, Shots = 1, Hits = 1, LastStanding = 1 });
        NetworkingManager.Receive(typeof(BoardSync), "RPCA_Board", hostBoard.Pack());

        var pick = Begin(GameModeHooks.HookPickStart);
        List<string> board = Host.Board();
        Assert.Equal("A | MVP | Ann | 1* | 100* | 0 | 1* | 100%*", board[2]);
        Assert.Equal("MVP = 100 per kill + damage dealt", board[^1]);
        // The client waits well past its own 5 s until the host's release arrives, and one Step
        // then lets the pick finish.
        Host.Wait(8f);
        Assert.False(pick.Done);
        NetworkingManager.Receive(typeof(BoardSync), "RPCA_Release", 1);
        Host.Step();
        Assert.True(pick.Done);
    }

    [Fact]
    public void J6_HelloIsAnsweredOnceAndAClientWithoutTheModSkipsTheBoard()
    {
        Host.Online("Ann");
        Host.Join("Bob", true);
        Host.Join("Dan", false);
        Host.StartGame();   // Ann's hello, Bob's answer, and Ann's answer to a client new to her
        NetworkingManager.Receive(typeof(BoardSync), "RPCA_Hello", 2, "1.0.0");
        // Bob's repeated hello gets no second answer, so there are only Ann's hello and her one
        // answer to him.
        Assert.Equal(2, Sent.Count(m => m.Method == "RPCA_Hello"));

        Host.EndFight();
        Host.Trigger(GameModeHooks.HookRoundEnd);
        Assert.Contains("Scoreboard skipped this round: Dan doesn't have the Scoreboard mod.", Output.ToString());
        // Once the round is skipped, the pick hook finishes at once but a release is still sent.
        Assert.True(Begin(GameModeHooks.HookPickStart).Done);
        Assert.True(WasSent("RPCA_Release", 1));
        Assert.Empty(Host.Board());
    }

    [Fact]
    public void J7_GameEndShowsTheTotalsOfEveryRound()
    {
        Host.Offline(2);
        Host.StartGame();
        Host.Hit(1, 2, 60f);
        Host.EndFight();
        Host.EndRound();
        Host.Hit(2, 1, 30f);
        Host.EndFight();
        Host.EndRound();

        var end = Begin(GameModeHooks.HookGameEnd);
        // Offline, every player's view is local, so both rows show YOU; the totals add up both
        // rounds.
        Assert.Equal(new[]
        {
            "FINAL SCOREBOARD | GAME OVER   ·   2 ROUNDS   ·   2 FIGHTS | CONTINUE IN | 8",
            "PLAYER | KILLS | DMG DEALT | DMG TAKEN | LAST STANDING | ACCURACY",
            "P | GAME MVP | Player 1 | YOU | 0 | 60* | 30 | 2* | 100%*",
            "P | BLUE | Player 2 | YOU | 0 | 30 | 60 | 2* | 100%*",
            "MVP = 100 per kill + damage dealt",
        }, Host.Board());
        // The game end is held for FinalDuration, which is 8 s.
        Host.Wait(7.9f);
        Assert.False(end.Done);
        Host.Wait(0.2f);
        Assert.True(end.Done);
    }

    // Per player: id, kills, damage dealt, shots, hits, damage taken, fights survived.
    internal static string[] Figures(BoardData b) => b.Players.OrderBy(p => p.PlayerId)
        .Select(p => $"{p.PlayerId}: {p.Kills} {p.Damage} {p.Shots} {p.Hits} {p.DamageTaken} {p.LastStanding}").ToArray();
}
