using Scoreboard;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using Xunit;
using Plugin = Scoreboard.Scoreboard;

// The mod keeps static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays through the host, as the game runs the mod. The plugin loads once a process, as
// in the game; each test starts in a new lobby, with the default settings and nothing on screen.
public abstract class HostTest
{
    protected static readonly StringWriter Output = new();
    protected static readonly string StartLog;

    static HostTest()
    {
        Console.SetOut(Output);
#if RWF
        Host.Load(true);
#else
        Host.Load(false);
#endif
        StartLog = Output.ToString();
    }

    protected HostTest()
    {
        // Past the 2 s in which a client takes a release as meant for its own wait.
        ScoreboardUI.SafeHide();
        Host.Wait(2.5f);
        Plugin.Enabled.Value = Plugin.ShowFinal.Value = true;
        Plugin.Duration.Value = 5f;
        Plugin.FinalDuration.Value = 8f;
        Output.GetStringBuilder().Clear();
    }

    protected static List<NetworkingManager.Message> Sent => NetworkingManager.Sent;

    protected static bool WasSent(string method, params object[] args) =>
        Sent.Any(m => m.Method == method && m.Args.Take(args.Length).SequenceEqual(args));

    protected static Coroutine Begin(string hook) => Engine.Start(GameModeManager.TriggerHook(hook));

    // This machine as a client (Bob, player 1) in the room that Ann (player 2) hosts.
    protected static void AsClient(bool hostHasMod)
    {
        Host.Online("Bob");
        Host.Join("Ann", hostHasMod);
        Photon.Pun.PhotonNetwork.IsMasterClient = false;
        Photon.Pun.PhotonNetwork.MasterClient = Photon.Pun.PhotonNetwork.PlayerList[1];
    }
}
