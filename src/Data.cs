using System;
using System.Collections.Generic;

namespace Scoreboard
{
    // One player's numbers: for a single fight or summed over a round (or over the whole match).
    internal sealed class PlayerStats
    {
        public int PlayerId;
        public int Kills;
        public float Damage;
        public int Shots;
        public int Hits;
        public float DamageTaken;
        public int LastStanding;

        /// <summary>
        /// Accuracy is -1 when no shots were fired, so a player who never shot sorts below one who
        /// shot and missed. Hits above Shots are capped at 100%.
        /// </summary>
        public float Accuracy { get { return Shots > 0 ? Math.Min(1f, Hits / (float)Shots) : -1f; } }

        // Damage dealt, with every kill counted as 100 extra damage.
        public float Impact { get { return Kills * 100f + Damage; } }

        public PlayerStats Clone()
        {
            return new PlayerStats
            {
                PlayerId = PlayerId, Kills = Kills, Damage = Damage,
                Shots = Shots, Hits = Hits, DamageTaken = DamageTaken, LastStanding = LastStanding
            };
        }
    }

    // Everything shown between two card picks: one row per player, best first.
    internal sealed class BoardData
    {
        public int Round;
        public bool Enabled = true;
        public float Duration = 5f;
        public bool FinalEnabled = true;
        public float FinalDuration = 8f;   // seconds of the game-totals screen
        public int Fights;                 // how many standoffs this round took
        public bool FromHost;              // what the host saw, or this client's own numbers
        public bool IsFinal;               // the end-of-game totals card
        public readonly List<PlayerStats> Players = new List<PlayerStats>();

        public int MvpId
        {
            get
            {
                PlayerStats best = null;
                foreach (PlayerStats p in Players)
                {
                    // Players with zero impact are never MVP. If nobody dealt damage or got a
                    // kill, MvpId is -1 and no one is highlighted.
                    if (p.Impact <= 0f) continue;
                    if (best == null || Better(p, best)) best = p;
                }
                return best == null ? -1 : best.PlayerId;
            }
        }

        private static bool Better(PlayerStats a, PlayerStats b)
        {
            // Impacts within 0.01 count as a tie, so float rounding from summed damage can't pick
            // the MVP. The tie goes to kills, then accuracy, then the lower id.
            if (Math.Abs(a.Impact - b.Impact) > 0.01f) return a.Impact > b.Impact;
            if (a.Kills != b.Kills) return a.Kills > b.Kills;
            if (Math.Abs(a.Accuracy - b.Accuracy) > 0.0001f) return a.Accuracy > b.Accuracy;
            return a.PlayerId < b.PlayerId;
        }

        public List<PlayerStats> Sorted()
        {
            // Ordered by Better itself, near-tied impacts included, so the top row matches MvpId
            // whenever that player's impact is above zero.
            List<PlayerStats> rows = new List<PlayerStats>(Players);
            rows.Sort((a, b) => a == b ? 0 : Better(a, b) ? -1 : 1);
            return rows;
        }

        // Column-of-arrays for the RPC.
        internal object[] Pack()
        {
            int n = Players.Count;
            int[] ids = new int[n], kills = new int[n];
            float[] dmg = new float[n];
            int[] shots = new int[n], hits = new int[n];
            float[] taken = new float[n];
            int[] standing = new int[n];
            for (int i = 0; i < n; i++)
            {
                PlayerStats p = Players[i];
                ids[i] = p.PlayerId; kills[i] = p.Kills; dmg[i] = p.Damage;
                shots[i] = p.Shots; hits[i] = p.Hits; taken[i] = p.DamageTaken; standing[i] = p.LastStanding;
            }
            // The element order here must match the parameter order of Unpack and RPCA_Board,
            // because the RPC maps them by position.
            return new object[] { Round, Fights, Enabled, Duration, ids, kills, dmg, shots, hits, taken, standing,
                FinalEnabled, FinalDuration };
        }

        internal static BoardData Unpack(int round, int fights, bool enabled, float duration, int[] ids,
            int[] kills, float[] dmg, int[] shots, int[] hits, float[] taken, int[] standing,
            bool finalEnabled, float finalDuration)
        {
            BoardData b = new BoardData { Round = round, Fights = fights, Enabled = enabled, Duration = duration,
                FromHost = true, FinalEnabled = finalEnabled, FinalDuration = finalDuration };
            // A null ids array yields an empty board. Shorter columns fill with zeros through At,
            // so a malformed message never throws here.
            int n = ids != null ? ids.Length : 0;
            for (int i = 0; i < n; i++)
                b.Players.Add(new PlayerStats
                {
                    PlayerId = ids[i], Kills = At(kills, i), Damage = At(dmg, i), Shots = At(shots, i),
                    Hits = At(hits, i), DamageTaken = At(taken, i), LastStanding = At(standing, i)
                });
            return b;
        }

        /// <summary>
        /// Out-of-range or null columns read as 0, false or 0f instead of throwing.
        /// </summary>
        private static T At<T>(T[] arr, int i) { return arr != null && i < arr.Length ? arr[i] : default(T); }
    }
}
