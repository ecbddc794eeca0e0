/*
 * Runs each round's scoreboard hold and the end-of-game totals hold, kept in step across players
 * over Unbound RPCs. At each counted round end every machine snapshots its own stats, and the host
 * also broadcasts its board with its settings. At the pick, the host shows its board for the set
 * time and then broadcasts a release; clients wait for that release, a recent release, leaving the
 * room, becoming host, or a timeout. The game-end hold works the same way on a separate release
 * key and shows stats summed over all rounds. When the end menu from RwfEndScreen is patched,
 * HostFinalSettings and BroadcastFinal are used instead. Hello RPCs fill a per-room set of players
 * who have the mod, and that set decides whether any hold runs at all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace Scoreboard
{
    // Holds the card pick on the host until everyone has had time to read the board.
    internal static class BoardSync
    {
        /// <summary>
        /// Bounds for the per-round hold; OnPickStart clamps again after picking a duration, so a
        /// setting of 30 becomes 15 and 0.5 becomes 2.
        /// </summary>
        private const float MinDuration = 2f, MaxDuration = 15f;
        private const float ExtraTimeout = 6f;        // what clients wait beyond the board length before giving up
        private const float MaxFinalDuration = 20f;   // cap on the hold AFTER the game-ending round
        private const float FinalDataGrace = 0.75f;   // how long a client waits for the host's totals before using its own
        private const int FinalKeyOffset = 100000;    // release key for the end-of-game hold (can't collide with a round)

        /// <summary>
        /// Boards received through RPCA_Board, keyed by round; localBoards holds this machine's own
        /// snapshots under the same keys, and GameStarted clears both.
        /// </summary>
        private static readonly Dictionary<int, BoardData> hostBoards = new Dictionary<int, BoardData>();
        private static readonly Dictionary<int, BoardData> localBoards = new Dictionary<int, BoardData>();
        /// <summary>
        /// Keys seen through RPCA_Release: plain round numbers for pick holds, FinalKeyOffset plus
        /// the round for the game-end hold.
        /// </summary>
        private static readonly HashSet<int> released = new HashSet<int>();
        /// <summary>
        /// Real time of the latest release of any key; it starts far in the past so no wait loop
        /// treats it as recent.
        /// </summary>
        private static float lastReleaseAt = -999f;
        /// <summary>
        /// Counts non-sandbox round ends in the current game; lastShownRound stops OnPickStart from
        /// holding twice for the same round.
        /// </summary>
        private static int round;
        private static int lastShownRound;
        /// <summary>
        /// Incremented by each RPCA_ShowFinal so that only the newest ShowFinalRoutine hides the
        /// UI.
        /// </summary>
        private static int finalToken;

        /// <summary>
        /// True only while one of the two hold loops is running.
        /// </summary>
        internal static bool Waiting { get; private set; }

        internal static void Register()
        {
            // The reset at game start clears the round counter and both board maps before any
            // round end adds to them.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, OnGameStart, 800);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, OnPointEnd, 0);
            GameModeManager.AddHook(GameModeHooks.HookRoundEnd, OnRoundEnd, 800);
            GameModeManager.AddHook(GameModeHooks.HookPickStart, OnPickStart, 800);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, OnGameEnd, 800);
        }

        private static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            GameStarted();
            yield break;
        }

        private static void GameStarted()
        {
            try
            {
                // A new game starts counting at round 1, so release keys and board keys from the
                // previous game would otherwise be reused.
                round = 0;
                lastShownRound = 0;
                hostBoards.Clear();
                localBoards.Clear();
                released.Clear();
                StatTracker.Reset();
                // Announces the mod again, so hosts that joined or changed rooms since the last
                // hello still learn about this player.
                SayHello();
            }
            catch (Exception e) { Scoreboard.Log.LogError(e); }
        }

        // Every fight ends here.
        private static IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            StatTracker.FightEnded();
            yield break;
        }

        // Slotted between combat and the pick: freeze the numbers while "who won" lingers.
        private static IEnumerator OnRoundEnd(IGameModeHandler gm)
        {
            RoundEnded();
            yield break;
        }

        private static void RoundEnded()
        {
            try
            {
                // Sandbox rounds are not counted, so round stays 0 there and both holds skip.
                if (IsSandbox()) return;
                round++;
                BoardData local = StatTracker.TakeSnapshot(round);
                // Stored on every machine, host included; BuildTotals falls back to these for
                // rounds with no host board.
                localBoards[round] = local;
                SayHello();

                if (IsHost())
                {
                    // The host's own figures are the host's board, which everyone else is sent.
                    local.FromHost = true;
                    string missing = null;
                    // On only when the setting is on and every player in the room has sent a
                    // hello; missing then lists those who have not.
                    local.Enabled = Scoreboard.Enabled.Value && EveryoneHasMod(out missing);
                    local.Duration = Mathf.Clamp(Scoreboard.Duration.Value, MinDuration, MaxDuration);
                    if (Scoreboard.Enabled.Value && !local.Enabled)
                        Scoreboard.Log.LogWarning("Scoreboard skipped this round: " + missing + " doesn't have the Scoreboard mod.");
                    // If the Enabled setting is off, the line above short-circuits and never fills
                    // missing, so missing == null does not prove anyone has the mod; the extra
                    // check covers that case.
                    local.FinalEnabled = Scoreboard.ShowFinal.Value && missing == null
                        && EveryoneHasMod(out _);
                    local.FinalDuration = Mathf.Clamp(Scoreboard.FinalDuration.Value, MinDuration, MaxFinalDuration);
                    // Sent as the 13 values Pack returns, in the same order as RPCA_Board's
                    // parameters.
                    NetworkingManager.RPC(typeof(BoardSync), nameof(RPCA_Board), local.Pack());
                }
            }
            catch (Exception e) { Scoreboard.Log.LogError("RoundEnd: " + e); }
        }

        // Runs between the winner decision and the card choice.
        private static IEnumerator OnPickStart(IGameModeHandler gm)
        {
            // Defaults for when no hold is needed: track decides whether to wait, show decides
            // whether to draw the board.
            int thisRound = 0;
            bool host = false, show = false, track = false;
            float duration = 5f, timeout = 0f;
            BoardData board = null;
            try
            {
                // If the pick hook runs again before another round ends, round equals
                // lastShownRound and nothing is held.
                if (!IsSandbox() && round != 0 && round != lastShownRound)
                {
                    thisRound = round;
                    lastShownRound = round;
                    host = IsHost();
                    BoardData fromHost = null;
                    hostBoards.TryGetValue(thisRound, out fromHost);
                    BoardData mine = null;
                    localBoards.TryGetValue(thisRound, out mine);
                    if (host)
                    {
                        board = mine;
                        track = show = board != null && board.Enabled;
                        duration = board != null ? board.Duration : 5f;
                        // Releasing at once frees any client that is waiting because the host's
                        // board never reached it.
                        if (!track) Release(thisRound);   // nothing for anyone to hold
                    }
                    else if (fromHost != null)
                    {
                        board = fromHost;
                        track = show = fromHost.Enabled;
                        duration = fromHost.Duration;
                    }
                    else if (!HostHasMod())
                    {
                        Scoreboard.Log.LogInfo("Host doesn't have Scoreboard; skipping.");
                    }
                    else
                    {
                        // The host has the mod but its board didn't arrive: show our own numbers and
                        // still wait for the host's release.
                        Scoreboard.Log.LogWarning("Host's scoreboard didn't arrive; showing this client's own stats.");
                        // May be null if no snapshot exists; the client still waits for the host's
                        // release but shows nothing.
                        board = mine;
                        track = true;
                        show = board != null && Scoreboard.Enabled.Value;
                        duration = Mathf.Clamp(Scoreboard.Duration.Value, MinDuration, MaxDuration);
                    }

                    // Clamped again because a duration that came from the host over the network is
                    // not trusted to be in range.
                    duration = Mathf.Clamp(duration, MinDuration, MaxDuration);
                    // Clients give the host ExtraTimeout more than the board length; a 5-second
                    // board gives an 11-second timeout.
                    timeout = duration + ExtraTimeout;
                    if (show && board != null) ScoreboardUI.Show(board, duration);
                }
            }
            catch (Exception e)
            {
                Scoreboard.Log.LogError("PickStart: " + e);
                // The game is released on error so clients are not left waiting for a release that
                // would never come.
                if (host) SafeRelease(thisRound);   // never hand the host a frozen game
                track = false;
            }

            if (!track) yield break;

            Waiting = true;
            // Real time is used, so the hold is not stretched or shortened by the game's time
            // scale.
            float start = Time.realtimeSinceStartup;
            while (true)
            {
                float wait = Time.realtimeSinceStartup - start;
                if (host)
                {
                    if (wait >= duration) { SafeRelease(thisRound); break; }
                }
                else
                {
                    // A release of any key up to 2 seconds before this loop began also ends the
                    // wait, covering a release that arrived before this client reached the pick; a
                    // release at 100.0 with start at 101.5 passes because 100 >= 99.5.
                    if (IsReleased(thisRound) || lastReleaseAt >= start - 2f || !InGame()) break;
                    // A host that left mid-freeze strands us; take over locally so nobody deadlocks.
                    if (IsHost()) { SafeRelease(thisRound); break; }
                    if (wait >= timeout)
                    {
                        Scoreboard.Log.LogWarning("Timed out waiting for the host; continuing to the card pick.");
                        break;
                    }
                }
                // Waits one frame before checking again.
                yield return null;
            }
            Waiting = false;
            ScoreboardUI.SafeHide();
        }

        // ------------------------------------------------------------------ game totals

        // Hold at the end of the game with the match totals so the end screen is readable.
        private static IEnumerator OnGameEnd(IGameModeHandler gm)
        {
            // When the RoundsWithFriends end menu is hooked, it carries the totals instead.
            if (RwfEndScreen.Active)
            {
                // With the patched end menu, the totals are shown from HoldMenu, so this hook only
                // clears any hold left over.
                Waiting = false;
                ScoreboardUI.SafeHide();
                yield break;
            }

            int key = 0, lastRound = 0;
            bool host = false, track = false, show = false, shown = false;
            float duration = 8f, timeout = 0f;
            try
            {
                Waiting = false;
                ScoreboardUI.SafeHide();
                if (!IsSandbox() && round > 0)
                {
                    lastRound = round;
                    // For round 7 the key is 100007, which the pick hold for round 7 never uses.
                    key = FinalKeyOffset + round;
                    host = IsHost();
                    float d = Mathf.Clamp(Scoreboard.FinalDuration.Value, MinDuration, MaxFinalDuration);
                    if (host)
                    {
                        BoardData mine;
                        localBoards.TryGetValue(round, out mine);
                        // The host reuses the flags it stored at the last round end; with no
                        // snapshot it checks the settings and the players again.
                        track = show = mine != null ? mine.FinalEnabled
                            : Scoreboard.ShowFinal.Value && EveryoneHasMod(out string _);
                        duration = mine != null ? mine.FinalDuration : d;
                        if (!track) Release(key);
                    }
                    else
                    {
                        // Uses the newest board that arrived from the host, which holds the host's
                        // final-screen settings.
                        BoardData fromHost = LatestHostBoard();
                        if (fromHost != null) { show = track = fromHost.FinalEnabled; duration = fromHost.FinalDuration; }
                        else if (HostHasMod()) { track = true; show = Scoreboard.ShowFinal.Value; duration = d; }
                    }
                    duration = Mathf.Clamp(duration, MinDuration, MaxFinalDuration);
                    timeout = duration + ExtraTimeout;
                }
            }
            catch (Exception e)
            {
                Scoreboard.Log.LogError("GameEnd: " + e);
                if (host) SafeRelease(key);
                track = false;
            }

            if (!track) yield break;

            Waiting = true;
            float start = Time.realtimeSinceStartup;
            while (true)
            {
                float wait = Time.realtimeSinceStartup - start;
                // The totals appear once the host board for the last round is here, or the grace
                // period has passed, or at once on the host; the time left is reduced by the wait
                // but never below 1 second, so with duration 8 and data arriving at 0.3 s they
                // show for 7.7 s.
                if (show && !shown && (host || HasHostBoard(lastRound) || wait >= FinalDataGrace))
                {
                    shown = true;
                    ShowTotals(lastRound, Mathf.Max(1f, duration - wait));
                }
                if (host)
                {
                    if (wait >= duration) { SafeRelease(key); break; }
                }
                else
                {
                    // Same exit rules as the pick hold, applied to the game-end key.
                    if (IsReleased(key) || lastReleaseAt >= start - 2f || !InGame()) break;
                    if (IsHost()) { SafeRelease(key); break; }
                    if (wait >= timeout)
                    {
                        Scoreboard.Log.LogWarning("Timed out waiting for the host after the game totals.");
                        break;
                    }
                }
                yield return null;
            }
            Waiting = false;
            ScoreboardUI.SafeHide();
        }

        // Host side of the RWF end-screen hold: true (with the seconds to hold) when the totals should
        // gate the rematch/leave buttons.
        internal static bool HostFinalSettings(out float duration)
        {
            // Duration is set even when the method returns false.
            duration = Mathf.Clamp(Scoreboard.FinalDuration.Value, MinDuration, MaxFinalDuration);
            // round > 0 means at least one non-sandbox round ended in this game.
            try { return Scoreboard.ShowFinal.Value && round > 0 && !IsSandbox(); }
            catch { return false; }
        }

        internal static void BroadcastFinal(float duration)
        {
            // Receivers clamp the duration themselves in RPCA_ShowFinal.
            try { NetworkingManager.RPC(typeof(BoardSync), nameof(RPCA_ShowFinal), round, duration); }
            catch (Exception e) { Scoreboard.Log.LogError("Couldn't send game totals: " + e); }
        }

        [UnboundRPC]
        public static void RPCA_ShowFinal(int r, float duration)
        {
            try
            {
                // Taking a new token marks any routine that is already running as stale.
                int token = ++finalToken;
                Scoreboard.Instance.StartCoroutine(ShowFinalRoutine(r,
                    Mathf.Clamp(duration, MinDuration, MaxFinalDuration), token));
            }
            catch (Exception e) { Scoreboard.Log.LogError(e); }
        }

        // The host sends this before the end window, but the game could outrun the round snapshot by a
        // moment -- wait (briefly) for the host's numbers, then swap to the all-rounds totals.
        private static IEnumerator ShowFinalRoutine(int r, float duration, int token)
        {
            // Waits up to FinalDataGrace for the host's board for round r, then shows whatever
            // totals are available.
            float start = Time.realtimeSinceStartup;
            while (!HasHostBoard(r) && Time.realtimeSinceStartup - start < FinalDataGrace) yield return null;
            // Time already spent waiting comes off the display time; with 8 seconds and the full
            // 0.75-second wait, 7.25 remain.
            float left = duration - (Time.realtimeSinceStartup - start);
            ShowTotals(r, Mathf.Max(1f, left));
            yield return new WaitForSecondsRealtime(Mathf.Max(0f, left));
            // A newer RPCA_ShowFinal has changed finalToken, so an older routine leaves the newer
            // display up.
            if (token == finalToken) ScoreboardUI.SafeHide();
        }

        private static void ShowTotals(int lastRound, float seconds)
        {
            try
            {
                BoardData totals = BuildTotals(lastRound);
                // Nothing is shown when no round from 1 to lastRound had a board in either map.
                if (totals.Players.Count > 0) ScoreboardUI.Show(totals, seconds);
            }
            catch (Exception e) { Scoreboard.Log.LogError("Game totals failed: " + e); }
        }

        private static BoardData BuildTotals(int lastRound)
        {
            // FromHost starts true and becomes false as soon as any round has to use this
            // machine's own board.
            BoardData t = new BoardData { Round = lastRound, Fights = 0, IsFinal = true, FromHost = true };
            Dictionary<int, PlayerStats> byPlayer = new Dictionary<int, PlayerStats>();
            // Each round uses the host's board when one arrived, otherwise the local one; rounds
            // missing from both maps are skipped.
            for (int r = 1; r <= lastRound; r++)
            {
                BoardData b;
                if (!hostBoards.TryGetValue(r, out b))
                {
                    if (!localBoards.TryGetValue(r, out b)) continue;
                    t.FromHost = false;
                }
                t.Fights += b.Fights;
                foreach (PlayerStats p in b.Players)
                {
                    PlayerStats sum;
                    if (!byPlayer.TryGetValue(p.PlayerId, out sum))
                    {
                        sum = new PlayerStats { PlayerId = p.PlayerId };
                        byPlayer[p.PlayerId] = sum;
                        // Each player gets one running total, added to Players in the order that
                        // player first appears.
                        t.Players.Add(sum);
                    }
                    sum.Kills += p.Kills;
                    sum.Damage += p.Damage;
                    sum.Shots += p.Shots;
                    sum.Hits += p.Hits;
                    sum.DamageTaken += p.DamageTaken;
                    sum.LastStanding += p.LastStanding;
                }
            }
            return t;
        }

        // The newest board the host sent.
        private static BoardData LatestHostBoard()
        {
            // Compares the key with best.Round; the two agree because RPCA_Board stores each board
            // under its own Round.
            BoardData best = null;
            foreach (KeyValuePair<int, BoardData> kv in hostBoards)
                if (best == null || kv.Key > best.Round) best = kv.Value;
            return best;
        }

        private static bool HasHostBoard(int r)
        {
            // On an exception it reports true, so callers stop waiting for data.
            try { return hostBoards.ContainsKey(r); } catch { return true; }
        }

        // ------------------------------------------------------------------ network

        [UnboundRPC]
        public static void RPCA_Board(int round, int fights, bool enabled, float duration, int[] ids, int[] kills,
            float[] dmg, int[] shots, int[] hits, float[] taken, int[] standing, bool finalEnabled, float finalDuration)
        {
            try
            {
                // A second board for the same round replaces the first.
                hostBoards[round] = BoardData.Unpack(round, fights, enabled, duration, ids, kills, dmg,
                    shots, hits, taken, standing, finalEnabled, finalDuration);
            }
            catch (Exception e) { Scoreboard.Log.LogError("Bad board message: " + e); }
        }

        [UnboundRPC]
        public static void RPCA_Release(int round)
        {
            try
            {
                // Keys stay in the set until GameStarted clears it.
                released.Add(round);
                lastReleaseAt = Time.realtimeSinceStartup;
            }
            catch { }
        }

        // ---------------------------------------------------------------- mod detection
        // Host cannot see whether a client has this mod unless they say so.
        // Send one flag when you join (to people already here), and answer when someone new arrives.

        private static readonly HashSet<int> modActors = new HashSet<int>();
        /// <summary>
        /// Compared against the current room name by SyncRoom; null when not in a room.
        /// </summary>
        private static string modActorsRoom;   // the room the cached actor numbers belong to

        [UnboundRPC]
        public static void RPCA_Hello(int actor, string version)
        {
            // The sender is recorded, and a hello goes back only when the sender is new and not
            // this player, so each pair of players trades at most one reply instead of looping.
            try { SyncRoom(); if (modActors.Add(actor) && PhotonNetwork.LocalPlayer != null && actor != PhotonNetwork.LocalPlayer.ActorNumber) SayHello(); }
            catch { }
        }

        /// <summary>
        /// The release goes out through NetworkingManager.RPC and is received by RPCA_Release.
        /// </summary>
        private static void Release(int r) { NetworkingManager.RPC(typeof(BoardSync), nameof(RPCA_Release), r); }

        private static void SafeRelease(int r)
        {
            try { Release(r); }
            catch (Exception e) { Scoreboard.Log.LogError("Release failed: " + e); }
        }

        private static void SayHello()
        {
            try
            {
                SyncRoom();
                // -1 when there is no local player.
                int me = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
                modActors.Add(me);
                // Offline or outside a room, this player only records itself.
                if (!PhotonNetwork.OfflineMode && PhotonNetwork.InRoom)
                    NetworkingManager.RPC_Others(typeof(BoardSync), nameof(RPCA_Hello), me, Scoreboard.Version);
            }
            catch { }
        }

        /// <summary>
        /// On an exception it reports released, so the wait loops end instead of hanging.
        /// </summary>
        private static bool IsReleased(int r) { try { return released.Contains(r); } catch { return true; } }
        /// <summary>
        /// Offline play, or being outside a room, counts as host, so the host path runs and no
        /// release is awaited.
        /// </summary>
        private static bool IsHost() { try { return PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } catch { return true; } }
        private static bool InGame() { try { return PhotonNetwork.OfflineMode || PhotonNetwork.InRoom; } catch { return false; } }
        private static bool IsSandbox() { try { return GameModeManager.CurrentHandlerID == "Sandbox"; } catch { return false; } }

        // Hello flags and ActorNumbers are per-room: drop the lot when we land in another room, or a
        // new client reusing an old number looks modded (and a client we never hear from looks vanilla).
        private static void SyncRoom()
        {
            string current = null;
            try { current = PhotonNetwork.CurrentRoom?.Name; } catch { }
            // Any change of room, including leaving one, clears the cached actors.
            if (current != modActorsRoom) { modActorsRoom = current; modActors.Clear(); }
        }

        private static bool HostHasMod()
        {
            try
            {
                // With no online room there is no separate host, so its mod is assumed.
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return true;
                SyncRoom();
                Photon.Realtime.Player host = PhotonNetwork.MasterClient;
                // The host is known to have the mod only once its hello has arrived in this room.
                return host != null && modActors.Contains(host.ActorNumber);
            }
            catch { return false; }
        }

        // Absent mod on any client = skip the freeze; lists the players without it.
        private static bool EveryoneHasMod(out string missing)
        {
            missing = null;
            try
            {
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return true;
                SyncRoom();
                // PlayerList includes the local player, whom SayHello has already added to
                // modActors.
                List<Photon.Realtime.Player> without = PhotonNetwork.PlayerList
                    .Where(p => !modActors.Contains(p.ActorNumber)).ToList();
                if (without.Count == 0) return true;
                missing = string.Join(", ", without.Select(p =>
                    string.IsNullOrEmpty(p.NickName) ? "Player " + p.ActorNumber : p.NickName));
                // The caller logs missing as the names of the players to blame for the skipped
                // board.
                return false;
            }
            catch { missing = "someone"; return false; }
        }
    }
}
