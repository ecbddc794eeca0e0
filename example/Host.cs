// The host's part, as BepInEx, the game and the other clients in the lobby would do it: loads the
// plugin, sets up the lobby, plays the game's events through the stand-ins' methods and reads back
// what the mod puts on screen and sends. It never reaches into the mod itself.
using System.Reflection;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnboundLib.Utils.UI;
using UnityEngine;

public static class Host
{
    // Another client in the room. One with the mod answers each hello that is new to it, as the mod does.
    sealed record Client(Photon.Realtime.Player Player, bool Mod)
    {
        public readonly HashSet<int> Heard = new();
    }

    static readonly List<Client> clients = new();
    static int sentSeen, rooms;
    static bool rwfInstalled;
    static Transform? shown;

    // What the game and BepInEx do at start: the game's managers, then the plugin's own object,
    // whose Start comes with the first frame. RoundsWithFriends, when installed, is loaded before.
    public static void Load(bool rwf)
    {
        var game = new GameObject("Game");
        game.AddComponent<GameManager>();
        game.AddComponent<PlayerManager>();
        rwfInstalled = rwf;
        if (rwf) Assembly.Load("RWF");
        new GameObject("BepInEx_Manager").AddComponent<Scoreboard.Scoreboard>();
        Step();
    }

    // A local game: everyone plays on this machine, so every player's view is this machine's.
    public static void Offline(int players)
    {
        NewLobby();
        PhotonNetwork.OfflineMode = true;
        for (int i = 0; i < players; i++) Spawn(null, true);
    }

    // A room hosted here, with this machine's player in it.
    public static void Online(string name)
    {
        NewLobby();
        var me = new Photon.Realtime.Player(1, name);
        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = me;
        PhotonNetwork.PlayerList = new[] { me };
        PhotonNetwork.CurrentRoom = new Photon.Realtime.Room("Room " + ++rooms);
        Spawn(me, true);
    }

    // Another client joins the room with a player of its own.
    public static void Join(string name, bool mod)
    {
        var other = new Photon.Realtime.Player(PhotonNetwork.PlayerList.Length + 1, name);
        PhotonNetwork.PlayerList = PhotonNetwork.PlayerList.Append(other).ToArray();
        clients.Add(new Client(other, mod));
        Spawn(other, false);
    }

    static void NewLobby()
    {
        foreach (Player p in PlayerManager.instance.players) UnityEngine.Object.Destroy(p.gameObject);
        PlayerManager.instance.players.Clear();
        GameManager.instance.isPlaying = false;
        GameModeManager.CurrentHandlerID = null;
        clients.Clear();
        NetworkingManager.Sent.Clear();
        sentSeen = 0;
        PhotonNetwork.OfflineMode = PhotonNetwork.IsMasterClient = false;
        PhotonNetwork.InRoom = true;
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = null;
        PhotonNetwork.PlayerList = new Photon.Realtime.Player[0];
        PhotonNetwork.CurrentRoom = null;
        Step();
    }

    static void Spawn(Photon.Realtime.Player? owner, bool mine)
    {
        Player p = PlayerManager.instance.AddPlayer(PlayerManager.instance.players.Count);
        p.data.view.Owner = owner;
        p.data.view.IsMine = mine;
    }

    // Players are numbered from 1, as the board names them.
    public static Player Get(int number) => PlayerManager.instance.players[number - 1];

    static ProjectileHit Fire(int shooter, float damage = 55f)
    {
        Gun gun = Get(shooter).GetComponent<Gun>();
        gun.damage = damage;
        return gun.Fire();
    }

    public static void Hit(int shooter, int target, float damage) => Fire(shooter, damage).RPCA_DoHit(Get(target).data.view.ViewID, false);
    public static void Miss(int shooter) => Fire(shooter);
    public static void Block(int shooter, int target) => Fire(shooter).RPCA_DoHit(Get(target).data.view.ViewID, true);
    public static void Hurt(int target, float damage) => Get(target).data.healthHandler.DoDamage(new Vector2(0f, damage), null);

    public static void StartGame()
    {
        GameManager.instance.isPlaying = true;
        Trigger(GameModeHooks.HookGameStart);
    }

    // A fight's end: its point-end hooks, then the game revives everyone for the next one.
    public static void EndFight()
    {
        Trigger(GameModeHooks.HookPointEnd);
        foreach (Player p in PlayerManager.instance.players) p.data.healthHandler.Revive();
    }

    // A round's end, then the card pick, which waits for the pick-start hooks; picking takes a second.
    public static void EndRound()
    {
        Trigger(GameModeHooks.HookRoundEnd);
        float start = Time.realtimeSinceStartup;
        Trigger(GameModeHooks.HookPickStart);
        Console.WriteLine($"card pick released after {Time.realtimeSinceStartup - start:0.00} s");
        Wait(1f);
    }

    // The game's end; RoundsWithFriends then offers its victory menu.
    public static void EndGame()
    {
        float start = Time.realtimeSinceStartup;
        Trigger(GameModeHooks.HookGameEnd);
        Console.WriteLine($"game end released after {Time.realtimeSinceStartup - start:0.00} s");
        GameManager.instance.isPlaying = false;
        if (rwfInstalled) Victory.Open();
    }

    public static void Choose(string choice) => Victory.Choose(choice);

    public static void Trigger(string hook)
    {
        Coroutine run = Engine.Start(GameModeManager.TriggerHook(hook));
        Pump();
        Watch();
        while (!run.Done) Step();
    }

    public static void Wait(float seconds)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds / Engine.FrameSeconds); i++) Step();
    }

    public static void Step()
    {
        Engine.Step();
        Pump();
        Watch();
    }

    // The mod's options, opened from the mod menu.
    public static List<MenuHandler.Control> OpenMenu()
    {
        Unbound.OpenMenu("Scoreboard");
        return MenuHandler.Controls;
    }

    public static void Set(string label, float value) => MenuHandler.Controls.First(c => c.Label == label).Set(value);

    public static void Press(string label)
    {
        MenuHandler.Controls.First(c => c.Label == label).Press();
        Watch();
    }

    // Prints what went to the other clients, and hands each modded client's answer back in.
    static void Pump()
    {
        while (sentSeen < NetworkingManager.Sent.Count)
        {
            NetworkingManager.Message m = NetworkingManager.Sent[sentSeen++];
            Console.WriteLine("-> others: " + m);
            if (m.Method != "RPCA_Hello") continue;
            foreach (Client c in clients.Where(c => c.Mod && c.Heard.Add((int)m.Args[0])))
            {
                Console.WriteLine($"<- {c.Player.NickName}: RPCA_Hello({c.Player.ActorNumber}, 1.0.0)");
                NetworkingManager.Receive(m.Type, "RPCA_Hello", c.Player.ActorNumber, "1.0.0");
            }
        }
    }

    // Prints the board when one appears and when it goes.
    static void Watch()
    {
        Transform? panel = Panel();
        if (ReferenceEquals(panel, shown)) return;
        shown = panel;
        Console.WriteLine(panel == null ? "board hidden" : "board shown:\n  " + string.Join("\n  ", Board()));
    }

    static Transform? Panel()
    {
        Canvas? canvas = Resources.FindObjectsOfTypeAll<Canvas>().FirstOrDefault();
        Transform? root = canvas != null && canvas.transform.childCount > 0 ? canvas.transform.GetChild(0) : null;
        for (int i = (root?.childCount ?? 0) - 1; i >= 0; i--)
            if (root!.GetChild(i).name == "Panel") return root.GetChild(i);
        return null;
    }

    // The board as the canvas holds it: a line for the header, the columns, each row and the footer,
    // each the texts in order; a figure drawn bright as its column's leader is marked with *.
    public static List<string> Board()
    {
        var lines = new List<string>();
        Transform? panel = Panel();
        Transform? inner = panel != null ? panel.GetChild(0) : null;
        for (int i = 0; i < (inner?.childCount ?? 0); i++)
        {
            Transform part = inner!.GetChild(i);
            if (part.name == "Rows")
                for (int r = 0; r < part.childCount; r++) lines.Add(Texts(part.GetChild(r)));
            else if (part.name != "Track") lines.Add(Texts(part));
        }
        return lines;
    }

    static string Texts(Transform part) => string.Join(" | ", part.GetComponentsInChildren<TextMeshProUGUI>()
        .Select(t => t.text + (t.color.Equals(Color.white) ? "*" : "")));
}

// RoundsWithFriends' victory menu, touched only when it is installed.
static class Victory
{
    public static void Open()
    {
        RWF.UI.PopUpMenu menu = RWF.UI.PopUpMenu.instance;
        menu.Open(new List<string> { "REMATCH", "EXIT" }, choice => Console.WriteLine("victory menu passed on: " + choice));
        float start = Time.realtimeSinceStartup;
        while (menu.Shown == null) Host.Step();
        Console.WriteLine($"victory menu opens after {Time.realtimeSinceStartup - start:0.00} s: {string.Join(" | ", menu.Shown)}");
        Host.Wait(0.5f);
    }

    public static void Choose(string choice) => RWF.UI.PopUpMenu.instance.Choose(choice);
}
