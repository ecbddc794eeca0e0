/*
 * Counts per-player combat stats by hooking the game's damage, death, bullet-init and
 * projectile-hit methods with Harmony, keeping them in a static dictionary keyed by playerID that
 * Get fills lazily. Counting happens only while Tracking is true. Each FightEnded call credits
 * survivors and clears the per-fight sets, and TakeSnapshot clones the counters into a BoardData
 * and then calls Reset, so a snapshot holds only what was counted since the previous reset.
 * DoDamage and the die hooks share lastEnemyHit, which lets a kill with no enemy source go to the
 * last enemy who hit the victim.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Scoreboard
{
    /// <summary>
    /// Counts combat per player from the same methods the game uses to resolve damage,
    /// kills, bullets and projectile hits.
    /// </summary>
    internal static class StatTracker
    {
        /// <summary>
        /// Entries are created on first use by Get and live until Reset.
        /// </summary>
        private static readonly Dictionary<int, PlayerStats> stats = new Dictionary<int, PlayerStats>();
        /// <summary>
        /// Instance IDs of projectiles that have already scored a hit; cleared by FightEnded and
        /// Reset.
        /// </summary>
        private static readonly HashSet<int> countedProjectiles = new HashSet<int>();
        // recent enemy hit per victim, for crediting a crystal/ice/skull-death
        private static readonly Dictionary<int, KeyValuePair<int, float>> lastEnemyHit = new Dictionary<int, KeyValuePair<int, float>>();
        /// <summary>
        /// Number of FightEnded calls since the last Reset; TakeSnapshot reports it as at least 1.
        /// </summary>
        private static int fights;

        /// <summary>
        /// Seconds a hit keeps kill credit: a hit at 10.0 followed by an environmental death at
        /// 14.5 credits the hitter, while a death at 15.1 credits nobody.
        /// </summary>
        private const float KillCreditWindow = 5f;

        /// <summary>
        /// False outside an active game, in the Sandbox game mode, and whenever reading that state
        /// throws.
        /// </summary>
        internal static bool Tracking
        {
            get
            {
                try
                {
                    return GameManager.instance != null && GameManager.instance.isPlaying
                        && UnboundLib.GameModes.GameModeManager.CurrentHandlerID != "Sandbox";
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static void Reset()
        {
            stats.Clear();
            countedProjectiles.Clear();
            lastEnemyHit.Clear();
            fights = 0;
        }

        internal static void FightEnded()
        {
            try
            {
                // Last one standing is decided while the round ends, before the pick-phase
                // reset that calls this -- so anyone still up right now won the fight.
                if (Tracking)
                {
                    foreach (var p in PlayerManager.instance.players)
                    {
                        if (p != null && p.data != null && !p.data.dead)
                        {
                            Get(p.playerID).LastStanding++;
                        }
                    }
                }
            }
            catch { }
            // These run even when Tracking is false or the survivor loop throws, so the fight
            // count and the per-fight sets move on with every call.
            fights++;
            countedProjectiles.Clear();
            lastEnemyHit.Clear();
        }

        internal static BoardData TakeSnapshot(int round)
        {
            var snap = new BoardData { Round = round, Fights = Math.Max(1, fights), FromHost = false };
            try
            {
                // The first pass adds every current player, with Get creating an empty entry for
                // anyone without stats so they still appear; the second pass adds players who have
                // stats but are no longer in the player list.
                foreach (var player in PlayerManager.instance.players)
                {
                    if (player == null)
                    {
                        continue;
                    }

                    snap.Players.Add(Get(player.playerID).Clone());
                }

                foreach (var kv in stats)
                {
                    if (!snap.Players.Exists(s => s.PlayerId == kv.Key))
                    {
                        snap.Players.Add(kv.Value.Clone());
                    }
                }
            }
            catch (Exception e)
            {
                Scoreboard.Log.LogError($"Snapshot failed: {e}");
            }

            // Runs even when the snapshot failed partway, so the next board does not carry over
            // this period's counts.
            Reset();
            return snap;
        }

        private static PlayerStats Get(int playerId)
        {
            PlayerStats stat;
            if (!stats.TryGetValue(playerId, out stat))
            {
                stat = new PlayerStats { PlayerId = playerId };
                stats[playerId] = stat;
            }

            return stat;
        }

        /// <summary>
        /// Self-damage, teammates, and a null attacker or victim are never opponents.
        /// </summary>
        private static bool IsOpponent(Player attacker, Player victim)
        {
            return attacker != null && victim != null && attacker != victim && attacker.teamID != victim.teamID;
        }

        private static void CountKill(CharacterData data)
        {
            try
            {
                // A victim already marked dead is skipped, so a repeated die call for the same
                // death adds no second kill.
                if (!Tracking || data == null || data.dead || !data.isPlaying)
                {
                    return;
                }

                Player killed = data.player;
                if (killed == null)
                {
                    return;
                }

                Player killer = data.lastSourceOfDamage;
                if (IsOpponent(killer, killed))
                {
                    Get(killer.playerID).Kills++;
                }
                else
                {
                    // Environmental kill: swarms, shatter chains, death explosions.
                    KeyValuePair<int, float> recent;
                    // With no enemy as the last source, the kill goes to whoever last hit the
                    // victim within the window.
                    if (lastEnemyHit.TryGetValue(killed.playerID, out recent) && Time.time - recent.Value <= KillCreditWindow)
                    {
                        Get(recent.Key).Kills++;
                    }
                }

                // Clearing the victim's entry means a later death in the same fight needs a fresh
                // hit before anyone is credited.
                lastEnemyHit.Remove(killed.playerID);
            }
            catch { }
        }

        // The drop in health across DoDamage is the exact HP removed.
        [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
        private static class DoDamagePatch
        {
            /// <summary>
            /// Records health before the damage in __state; NaN marks a call to ignore because the
            /// data is missing or the player is already dead.
            /// </summary>
            private static void Prefix(CharacterData ___data, out float __state)
            {
                __state = float.NaN;
                try
                {
                    if (___data != null && !___data.dead)
                    {
                        __state = ___data.health;
                    }
                }
                catch { }
            }

            private static void Postfix(CharacterData ___data, Player damagingPlayer, float __state)
            {
                try
                {
                    if (float.IsNaN(__state) || !Tracking || ___data == null)
                    {
                        return;
                    }

                    Player victim = ___data.player;
                    if (victim == null)
                    {
                        return;
                    }

                    // Health below zero is clamped, so overkill isn't counted: 30 health and a
                    // 50-damage hit leave -20 and record 30.
                    float dealt = __state - Mathf.Max(___data.health, 0f);
                    // The negated comparisons also reject NaN, as well as zero, rising health and
                    // drops of 100000 or more.
                    if (!(dealt > 0f) || !(dealt < 100000f))
                    {
                        return;
                    }

                    // DamageTaken counts enemy and unattributed damage but not self or teammate
                    // damage; dealt Damage and the kill-credit record need a real opponent.
                    bool fromEnemy = IsOpponent(damagingPlayer, victim);
                    bool environmental = damagingPlayer == null;
                    if (fromEnemy || environmental)
                    {
                        Get(victim.playerID).DamageTaken += dealt;
                    }

                    if (fromEnemy)
                    {
                        Get(damagingPlayer.playerID).Damage += dealt;
                        lastEnemyHit[victim.playerID] = new KeyValuePair<int, float>(damagingPlayer.playerID, Time.time);
                    }
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
        private static class DiePatch
        {
            /// <summary>
            /// As a prefix it sees the victim before the game processes the death, while dead is
            /// still false.
            /// </summary>
            private static void Prefix(CharacterData ___data)
            {
                CountKill(___data);
            }
        }

        [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
        private static class DiePhoenixPatch
        {
            /// <summary>
            /// Deaths that go through the phoenix path are counted the same way.
            /// </summary>
            private static void Prefix(CharacterData ___data)
            {
                CountKill(___data);
            }
        }

        // Every fired bullet (FireBullet / FireBulletAt / authority) funnels through Gun.BulletInit.
        [HarmonyPatch(typeof(Gun), nameof(Gun.BulletInit))]
        private static class BulletInitPatch
        {
            private static void Postfix(Gun __instance)
            {
                try
                {
                    if (!Tracking || __instance == null || __instance.player == null)
                    {
                        return;
                    }

                    Get(__instance.player.playerID).Shots++;
                }
                catch { }
            }
        }

        // RPCA_DoHit resolves a projectile reaching a target. Each projectile counts as at
        // most one hit, however many opponents it reaches.
        [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.RPCA_DoHit))]
        private static class DoHitPatch
        {
            private static void Prefix(ProjectileHit __instance, int viewID, bool wasBlocked)
            {
                try
                {
                    // Blocked hits and a viewID of -1 are not counted.
                    if (!Tracking || wasBlocked || viewID == -1 || __instance == null)
                    {
                        return;
                    }

                    Player attacker = __instance.ownPlayer;
                    if (attacker == null)
                    {
                        return;
                    }

                    var view = Photon.Pun.PhotonNetwork.GetPhotonView(viewID);
                    if (view == null)
                    {
                        return;
                    }

                    // Checks the view's object, then its parents, so a hit on a child object still
                    // resolves to the player; a miss gives null, which IsOpponent rejects.
                    Player target = view.GetComponent<Player>() ?? view.GetComponentInParent<Player>();
                    if (!IsOpponent(attacker, target))
                    {
                        return;
                    }

                    // HashSet.Add returns false for an ID already present, so a projectile
                    // reaching a second opponent adds no further hit.
                    if (countedProjectiles.Add(__instance.GetInstanceID()))
                    {
                        Get(attacker.playerID).Hits++;
                    }
                }
                catch { }
            }
        }
    }
}
