/*
 * Picks and draws the looping after-round poses. RankOf turns a board place into a rank, Pick
 * hashes a round seed, player and rank into one of the ten poses of that rank, and Get returns
 * that pose's delegate. ChooseSeed redraws seeds until no player would repeat the pick stored for
 * them by Remember; that static map and the shared generator are the only state kept between
 * calls. Each pose writes into an EmoteFrame for a phase t measured in loops, setting only the
 * fields it uses. Draw then turns the frame into raster calls, first in tilted and scaled body
 * space and then in upright overlay space.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Scoreboard
{
    // The after-round emotes: ten looping poses per rank (winner, neutral,
    // loser), drawn as vector shapes through the software raster. A pose
    // fills an EmoteFrame for a loop phase t; Draw then renders the capsule
    // body, limbs, face and effects in the player's colour.
    //
    // Poses are authored in body units about the capsule centre, y down;
    // the shoulders sit at (±0.85, 0.10) and the hips at (±0.35, 0.75).
    internal static class Emotes
    {
        /// <summary>
        /// Any rank other than Winner and Loser, Neutral included, draws from the neutral list.
        /// </summary>
        internal static Emote Get(Rank rank, int index)
        {
            Emote[] list;
            switch (rank)
            {
                case Rank.Winner:  list = winners;  break;
                case Rank.Loser:   list = losers;   break;
                default:           list = neutrals; break;
            }
            // The double modulo keeps negative indices in range: index -3 gives -3 % 10 = -3, then
            // (-3 + 10) % 10 = 7.
            return list[((index % PerRank) + PerRank) % PerRank];
        }

        // Rank from the board place. With an MVP and at least two players the
        // first place wins, the last place loses and the rest are neutral;
        // otherwise only the first place wins when there is an MVP.
        internal static Rank RankOf(int place, int count, bool hasMvp)
        {
            // Two or more players are needed so that the first and last places differ; with
            // exactly two, place 1 is the loser.
            if (hasMvp && count >= 2)
            {
                if (place == 0) return Rank.Winner;
                if (place == count - 1) return Rank.Loser;
                return Rank.Neutral;
            }
            // A lone player, or any board without an MVP, falls through here: place 0 wins only
            // with an MVP, and everyone else is neutral.
            return place == 0 && hasMvp ? Rank.Winner : Rank.Neutral;
        }

        /// <summary>
        /// Each of the three Emote arrays and the three name arrays holds exactly this many
        /// entries, and Get and Pick both wrap by it.
        /// </summary>
        internal const int PerRank = 10;
        internal const float LoopSeconds = 2f;

        // Maps a round seed, a player and a rank to an emote index by
        // integer mixing. Pick(seed, ...) is a pure function of its arguments.
        internal static int Pick(int seed, int playerId, Rank rank)
        {
            // Seed, player and rank are each multiplied by a large odd constant and XORed
            // together; int products wrap on overflow. The +1 and +7 offsets keep player 0 and
            // rank 0 from zeroing their terms.
            int h = seed * unchecked((int)0x9E3779B1) // golden-ratio mix
                  ^ (playerId + 1) * unchecked((int)0x85EBCA77)
                  ^ (((int)rank + 7) * unchecked((int)0xC2B2AE3D));
            // Each xor-shift-multiply round folds high bits into low bits, so the final modulo
            // depends on every input bit.
            h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x2C1B3C6D);
            h = (h ^ (int)((uint)h >> 12)) * unchecked((int)0x297A2D39);
            h = h ^ (int)((uint)h >> 15);
            // The value is cast to uint before the modulo so that a negative h still gives an
            // index in 0..9.
            return (int)((uint)h % PerRank);
        }

        // Each player's last pick this match (rank and index), so a fresh
        // pick steers clear of it.
        private static readonly Dictionary<int, int> lastShown = new Dictionary<int, int>();
        /// <summary>
        /// This one generator serves every ChooseSeed call. Next(1, int.MaxValue) never returns 0,
        /// which keeps seeds non-zero.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// Packs rank and index into one int, for example (int)rank 2 with index 7 gives 207.
        /// Indices stay below 100, so two pairs never collide.
        /// </summary>
        private static int Key(Rank rank, int index) { return (int)rank * 100 + index; }

        /// <summary>
        /// Overwrites any earlier entry for the player. Nothing in this class clears the map, so an
        /// entry lasts until Remember is called again for the same player.
        /// </summary>
        internal static void Remember(int playerId, Rank rank, int index)
        {
            lastShown[playerId] = Key(rank, index);
        }

        // A random non-zero seed whose picks differ from everyone's last pick
        // this match -- up to 64 draws.
        internal static int ChooseSeed(BoardData board)
        {
            // This first draw is the seed that gets returned if the check below throws.
            int seed = rng.Next(1, int.MaxValue);
            try
            {
                // Ranks come from this order and MvpId through RankOf, so the freshness test only
                // matches what is shown if the caller ranks players the same way.
                List<PlayerStats> order = board.Sorted();
                // A negative MvpId means there is no MVP, and then only neutral ranks are
                // possible.
                bool hasMvp = board.MvpId >= 0;
                for (int attempt = 0; attempt < 64; attempt++)
                {
                    bool fresh = true;
                    // The && fresh condition stops scanning at the first player whose pick would
                    // repeat.
                    for (int place = 0; place < order.Count && fresh; place++)
                    {
                        Rank rank = RankOf(place, order.Count, hasMvp);
                        int playerId = order[place].PlayerId;
                        int last;
                        // A player with no remembered pick never blocks a seed. A clash needs both
                        // the same rank and the same index as last time.
                        if (lastShown.TryGetValue(playerId, out last)
                            && last == Key(rank, Pick(seed, playerId, rank)))
                            fresh = false;
                    }
                    // If all 64 attempts clash, the seed drawn after the last attempt is returned
                    // without being checked.
                    if (fresh) break;
                    seed = rng.Next(1, int.MaxValue);
                }
            }
            catch { /* fall back to a seed with no freshness guarantee */ }
            return seed;
        }

        /// <summary>
        /// Names line up index for index with the Emote arrays, for example WinnerNames[4] "Sky
        /// shot" is winners[4], W_SkyShot.
        /// </summary>
        internal static readonly string[] WinnerNames = {
            "Jump", "Fist pump", "Spin", "Flex", "Sky shot",
            "Dab", "Shuffle", "Wave", "Clap", "Crown toss",
        };

        /// <summary>
        /// Same order as the neutrals array.
        /// </summary>
        internal static readonly string[] NeutralNames = {
            "Idle", "Foot tap", "Hands on hips", "Shrug", "Look around",
            "Gun twirl", "Stretch", "Small wave", "Bounce", "Head scratch",
        };

        /// <summary>
        /// Same order as the losers array.
        /// </summary>
        internal static readonly string[] LoserNames = {
            "Sob", "Kick the dirt", "Knocked out", "Head shake", "Deflate",
            "Rage stomp", "Big sigh", "Ghost", "Faceplant", "White flag",
        };

        /// <summary>
        /// Get indexes these arrays directly, so their order fixes which index plays which pose.
        /// </summary>
        private static readonly Emote[] winners = {
            new Emote(W_Jump), new Emote(W_FistPump), new Emote(W_Spin), new Emote(W_Flex), new Emote(W_SkyShot),
            new Emote(W_Dab), new Emote(W_Shuffle), new Emote(W_Wave), new Emote(W_Clap), new Emote(W_CrownToss),
        };

        private static readonly Emote[] neutrals = {
            new Emote(N_Idle), new Emote(N_Tap), new Emote(N_Hips), new Emote(N_Shrug), new Emote(N_Look),
            new Emote(N_Twirl), new Emote(N_Stretch), new Emote(N_SmallWave), new Emote(N_Bounce), new Emote(N_Scratch),
        };

        private static readonly Emote[] losers = {
            new Emote(L_Sob), new Emote(L_Kick), new Emote(L_KO), new Emote(L_HeadShake), new Emote(L_Deflate),
            new Emote(L_Stomp), new Emote(L_Sigh), new Emote(L_Ghost), new Emote(L_Faceplant), new Emote(L_Flag),
        };

        /// <summary>
        /// Ink draws eyes, brows and mouths. White draws eye glints.
        /// </summary>
        private static readonly Color32 Ink = new Color32(16, 16, 22, 255);
        private static readonly Color32 White = new Color32(255, 255, 255, 255);
        private static readonly Color32 Gold = new Color32(245, 197, 66, 255);
        /// <summary>
        /// A darker gold for the crown's band.
        /// </summary>
        private static readonly Color32 GoldBand = new Color32(205, 160, 40, 255);
        private static readonly Color32 GunCol = new Color32(80, 82, 94, 255);
        private const float LimbW = 0.27f; // rounded limb width (body units)
        private const float CenterY = 0.56f; // body centre as a fraction of the cell height

        // ── poses ─────────────────────────────────────────────────────────────

        private static void W_Jump(EmoteFrame f, float t)
        {
            // Ab(t, 2) is |sin| of two sine cycles, which gives four hops per loop. A negative
            // Lift raises the body because y points down.
            float hop = Ab(t, 2f);
            // 150° is near overhead, and the two arms sway in opposite directions.
            Arm(f.ArmL, -1, 150 + 15 * Sn(t, 3f), 170);
            Arm(f.ArmR, 1, 150 - 15 * Sn(t, 3f), 170);
            // Knees bend only while airborne, and the shins fold back by a negative angle.
            Leg(f.LegL, -1, 20 + 30 * hop, -20 * hop);
            Leg(f.LegR, 1, 20 + 30 * hop, -20 * hop);
            f.Eyes = Eyes.Happy; f.Mouth = Mouth.Grin; f.Lift = -0.3f * hop;
        }

        private static void W_FistPump(EmoteFrame f, float t)
        {
            // Four pumps per loop, with the right arm swinging from 110/150° up to 170/180°.
            float pump = Ab(t, 2f);
            Hips(f.ArmL, -1);
            Arm(f.ArmR, 1, 110 + 60 * pump, 150 + 30 * pump);
            f.Eyes = Eyes.Happy; f.Mouth = Mouth.Grin; f.Lift = -0.08f * pump;
        }

        private static void W_Spin(EmoteFrame f, float t)
        {
            Arm(f.ArmL, -1, 100, 100);
            Arm(f.ArmR, 1, 100, 100);
            f.Eyes = Eyes.Happy; f.Mouth = Mouth.Grin; f.Lift = -0.1f;
            // One full turn per loop. CrownOnBody makes Draw paint the crown inside the tilted
            // body transform.
            f.Tilt = -360 * Frac(t);
            f.CrownOnBody = true;
        }

        private static void W_Flex(EmoteFrame f, float t)
        {
            float flex = Ab(t, 2f);
            // Forearms start near straight up at 175° and fold to 140° at the peak, which makes
            // the flex.
            Arm(f.ArmL, -1, 95, 175 - 35 * flex);
            Arm(f.ArmR, 1, 95, 175 - 35 * flex);
            f.Eyes = Eyes.Confident; f.Mouth = Mouth.Smirk; f.ScaleX = f.ScaleY = 1f + 0.05f * flex;
        }

        // One shot every half second: the raised gun aims up, the arm and
        // barrel recoil at the start of each shot and a starburst flashes at
        // the muzzle.
        private static void W_SkyShot(EmoteFrame f, float t)
        {
            float s = Frac(t * 2); // one shot every half second
            // Recoil is 1 at the start of each shot and fades to 0 by s = 1/6; at s = 0.1 it is
            // 0.4.
            float recoil = Mathf.Max(0, 1 - s * 6);
            Hips(f.ArmL, -1);
            Arm(f.ArmR, 1, 165 - 12 * recoil, 175 - 12 * recoil);
            // DrawGun aims along (cos, sin) with y down, so -90° points up. Recoil tips the barrel
            // by up to 8°.
            f.Gun = true; f.GunAngle = -90 + 8 * recoil;
            f.Eyes = Eyes.Confident; f.Mouth = Mouth.Grin;
            // The flash covers the first 14% of each shot.
            f.Flash = s < 0.14f;
        }

        private static void W_Dab(EmoteFrame f, float t)
        {
            float p = Frac(t);
            // The dab is held for 60% of the loop. Outside that window only the eyes and mouth are
            // set.
            if (p > 0.15f && p < 0.75f)
            {
                Arm(f.ArmL, -1, 135, 135);
                Arm(f.ArmR, 1, 115, -60);
                f.Eyes = Eyes.Blink; f.Mouth = Mouth.Smirk; f.Tilt = 12;
            }
            else { f.Eyes = Eyes.Happy; f.Mouth = Mouth.Grin; }
        }

        private static void W_Shuffle(EmoteFrame f, float t)
        {
            // Two sine cycles per loop. Arms and legs on the two sides move in opposite phase.
            float s = Sn(t, 2f);
            Arm(f.ArmL, -1, 25 + 30 * s, 15); Arm(f.ArmR, 1, 25 - 30 * s, 15);
            Leg(f.LegL, -1, 10 + 25 * s, 0); Leg(f.LegR, 1, 10 - 25 * s, 0);
            f.Eyes = Eyes.Happy; f.Mouth = Mouth.Grin;
            f.Lift = -0.06f * Mathf.Abs(s);
            // The body drifts left and right once per loop by half a body unit.
            f.Dx = 0.5f * Sn(t);
        }

        private static void W_Wave(EmoteFrame f, float t)
        {
            // Three waves per loop, with the forearm rocking ±28° around 160°.
            Arm(f.ArmR, 1, 150, 160 + 28 * Sn(t, 3f));
            f.Eyes = Eyes.Happy; f.Mouth = Mouth.Grin;
        }

        private static void W_Clap(EmoteFrame f, float t)
        {
            // Six claps per loop. At a = 0 the forearms reach 205°, past overhead and inward, so
            // the hands meet.
            float a = Ab(t, 3f);
            Arm(f.ArmL, -1, 165, 205 - 40 * a);
            Arm(f.ArmR, 1, 165, 205 - 40 * a);
            f.Eyes = Eyes.Happy; f.Mouth = Mouth.Grin; f.Lift = -0.05f * a;
            // The spark shows only near the moment the hands meet, while a is below 0.18.
            f.Clap = a < 0.18f;
        }

        private static void W_CrownToss(EmoteFrame f, float t)
        {
            // The crown flies on a sine arc during the first 70% of the loop and rests for the
            // last 30%. At p = 0.35 the arc peaks at 1.
            float p = Frac(t), arc = p < 0.7f ? Mathf.Sin(Mathf.PI * p / 0.7f) : 0f;
            Arm(f.ArmL, -1, 150, 175); Arm(f.ArmR, 1, 150, 175);
            f.Eyes = Eyes.Happy; f.Mouth = p > 0.7f ? Mouth.Grin : Mouth.O;
            f.CrownDy = -0.75f * arc;
            // The rotation reaches 360° when the crown lands and stays there, which looks the same
            // as upright.
            f.CrownRot = 360 * Mathf.Min(1f, p / 0.7f);
        }

        private static void N_Idle(EmoteFrame f, float t)
        {
            float p = Frac(t);
            // Looks left from 0.15 to 0.35 of the loop and right from 0.62 to 0.8; otherwise the
            // eyes look ahead.
            Eyes look = p > 0.15f && p < 0.35f ? Eyes.LookL : p > 0.62f && p < 0.8f ? Eyes.LookR : Eyes.Normal;
            Arm(f.ArmL, -1, 15 + 4 * Sn(t), 10);
            Arm(f.ArmR, 1, 15 + 4 * Sn(t), 10);
            // BlinkEyes replaces the look only inside its short blink window.
            f.Eyes = BlinkEyes(t, look); f.Lift = 0.04f * Sn(t);
        }

        private static void N_Tap(EmoteFrame f, float t)
        {
            // Six taps per loop. The right shin flicks back by up to 25° while the knee lifts.
            float tap = Ab(t, 3f);
            Leg(f.LegR, 1, 15 + 10 * tap, -25 * tap);
            f.Eyes = BlinkEyes(t); f.Lift = 0.02f * tap;
        }

        private static void N_Hips(EmoteFrame f, float t)
        {
            Hips(f.ArmL, -1); Hips(f.ArmR, 1);
            f.Eyes = BlinkEyes(t); f.Mouth = Mouth.Smile;
            // A gentle side-to-side lean of ±5° once per loop.
            f.Tilt = 5 * Sn(t);
        }

        private static void N_Shrug(EmoteFrame f, float t)
        {
            // Only the rising half of the sine is used, so the second half of the loop rests at s
            // = 0. The 0.6 power makes the rise quick and the hold long: a sine of 0.5 gives about
            // 0.66.
            float s = Mathf.Pow(Mathf.Max(0f, Sn(t)), 0.6f);
            // Negative forearm angles swing the hands back across toward the body.
            Arm(f.ArmL, -1, 45 + 30 * s, -40 - 50 * s);
            Arm(f.ArmR, 1, 45 + 30 * s, -40 - 50 * s);
            f.Eyes = s > 0.3f ? Eyes.LookR : Eyes.Normal;
            f.Lift = -0.04f * s;
        }

        private static void N_Look(EmoteFrame f, float t)
        {
            // The gaze holds left for 45% of the loop, then right.
            bool left = Frac(t) < 0.45f;
            // The 0.25 phase shift moves the blink to about t = 0.22–0.28, inside the left-looking
            // part.
            f.Eyes = BlinkEyes(t, left ? Eyes.LookL : Eyes.LookR, 0.25f);
            f.Tilt = left ? 7 : -7;
        }

        private static void N_Twirl(EmoteFrame f, float t)
        {
            Arm(f.ArmR, 1, 70, 95);
            // Two full spins of the gun per loop around the right hand.
            f.Gun = true; f.GunAngle = 720 * Frac(t);
            f.Eyes = BlinkEyes(t); f.Mouth = Mouth.Smirk;
        }

        private static void N_Stretch(EmoteFrame f, float t)
        {
            // (1 − cos)/2 eases from 0 up to 1 at mid-loop and back to 0, so the arms rise
            // smoothly overhead and fall.
            float p = (1f - Mathf.Cos(Tau * t)) / 2f;
            Arm(f.ArmL, -1, 15 + 160 * p, 10 + 170 * p);
            Arm(f.ArmR, 1, 15 + 160 * p, 10 + 170 * p);
            f.Eyes = p > 0.8f ? Eyes.Happy : Eyes.Normal;
            f.Mouth = p > 0.6f ? Mouth.O : Mouth.Normal;
            f.Lift = -0.06f * p;
        }

        private static void N_SmallWave(EmoteFrame f, float t)
        {
            // A smaller, lower version of W_Wave.
            Arm(f.ArmR, 1, 110, 140 + 20 * Sn(t, 3f));
            f.Eyes = BlinkEyes(t); f.Mouth = Mouth.Smile;
        }

        private static void N_Bounce(EmoteFrame f, float t)
        {
            // Six bounces per loop. The knees bend from 5° to 15° as the body rises.
            float b = Ab(t, 3f);
            Leg(f.LegL, -1, 10, 5 + 10 * b);
            Leg(f.LegR, 1, 10, 5 + 10 * b);
            f.Eyes = BlinkEyes(t); f.Lift = -0.12f * b;
        }

        private static void N_Scratch(EmoteFrame f, float t)
        {
            float s = 0.04f * Sn(t, 6f); // small fast scratching wobble
            // The shoulder point matches the one Arm uses. The elbow rises above the shoulder, and
            // the hand sits at head height behind it.
            Set(f.ArmR, 0.85f, 0.1f, 1.25f, -0.35f + s, 0.55f, -0.9f + s); // hand behind head
            f.Eyes = Eyes.LookR;
        }

        private static void L_Sob(EmoteFrame f, float t)
        {
            // Four sob pulses per loop nudge the elbows and the seat height.
            float s = Ab(t, 4f);
            float tr = 0.05f * Sn(t, 6f); // fast little tremble in the hands
            // The hands at (±0.42, −0.1) sit just inside the eyes at ±0.3, covering the face.
            Set(f.ArmL, -0.85f, 0.15f, -1.45f, -0.15f + 0.06f * s, -0.42f + tr, -0.1f);
            Set(f.ArmR, 0.85f, 0.15f, 1.45f, -0.15f + 0.06f * s, 0.42f - tr, -0.1f);
            Sit(f, 0.03f * s); f.Eyes = Eyes.ClosedSad; f.Mouth = Mouth.Wail;
            // A positive Lift lowers the body into the sitting height set by Sit.
            f.Lift = 0.38f - 0.07f * s;
            // Arms drawn in front of the body are given an outline by DrawArms.
            f.ArmsFront = true;
            f.Tears = true;
        }

        private static void L_Kick(EmoteFrame f, float t)
        {
            float p = Frac(t * 2); // two kicks per loop
            // Each half-loop kicks for its first 40% and rests for the remainder.
            float k = p < 0.4f ? Mathf.Sin(Mathf.PI * p / 0.4f) : 0f;
            Arm(f.ArmL, -1, 8, 5); Arm(f.ArmR, 1, 8, 5);
            Leg(f.LegR, 1, 10 + 55 * k, -30 * k);
            f.Eyes = Eyes.Down; f.Mouth = Mouth.Frown; f.Lift = 0.05f;
            // Dust plays from 0.3 to 0.6 of each half-loop, mapped to 0..1, off the right foot
            // only.
            if (p > 0.3f && p < 0.6f) { f.Dust = (p - 0.3f) / 0.3f; f.DustSide = 1; }
        }

        /// <summary>
        /// Shared by L_KO and L_Ghost: the body is tipped −90° onto its side and lowered by 0.55
        /// onto the ground.
        /// </summary>
        private static void Lying(EmoteFrame f)
        {
            Arm(f.ArmL, -1, 160, 170); Arm(f.ArmR, 1, 150, 140);
            Leg(f.LegL, -1, 8, 0); Leg(f.LegR, 1, 22, 15);
            f.Eyes = Eyes.X; f.Tilt = -90; f.Lift = 0.55f;
        }

        private static void L_KO(EmoteFrame f, float t)
        {
            Lying(f); f.Mouth = Mouth.O; f.Stars = true;
        }

        private static void L_HeadShake(EmoteFrame f, float t)
        {
            Arm(f.ArmL, -1, 10, 5); Arm(f.ArmR, 1, 10, 5);
            // Seated like L_Flag, with the head shaking three times per loop.
            Sit(f); f.Eyes = Eyes.Sad; f.Mouth = Mouth.Frown; f.Lift = 0.4f;
            f.Tilt = 9 * Sn(t, 3f);
        }

        private static void L_Deflate(EmoteFrame f, float t)
        {
            // The squash grows until p = 0.8, holds, then snaps back to normal scale for the last
            // 10%. Draw's pivot keeps the feet on the ground while the body squashes.
            float p = Frac(t), puff = Mathf.Min(1f, p / 0.8f);
            bool gone = p > 0.9f;
            Arm(f.ArmL, -1, 15 - 10 * puff, 10); Arm(f.ArmR, 1, 15 - 10 * puff, 10);
            f.Eyes = Eyes.Sad; f.Mouth = Mouth.O;
            f.ScaleX = gone ? 1f : 1f + 0.25f * puff;  // squash wide and flat, then pop back
            // At full puff the body is 1.25 wide and 0.55 tall.
            f.ScaleY = gone ? 1f : 1f - 0.45f * puff;
        }

        private static void L_Stomp(EmoteFrame f, float t)
        {
            // The left leg stomps on the positive half of the sine and the right leg on the
            // negative half, three times each per loop.
            float s = Sn(t, 3f), up = Mathf.Max(0f, s), down = Mathf.Max(0f, -s);
            Arm(f.ArmL, -1, 35, -20); Arm(f.ArmR, 1, 35, -20);
            Leg(f.LegL, -1, 10 + 35 * up, -35 * up);
            Leg(f.LegR, 1, 10 + 35 * down, -35 * down);
            f.Eyes = Eyes.Angry; f.Mouth = Mouth.Frown; f.Lift = -0.04f * Mathf.Max(up, down);
            // A fast 12-cycle jitter shakes the body sideways. Steam is drawn as an overlay.
            f.Dx = 0.03f * Sn(t, 12f); f.Steam = true;
        }

        private static void L_Sigh(EmoteFrame f, float t)
        {
            float p = (1f - Mathf.Cos(Tau * t)) / 2f; // 0 inhale -> 1 exhale
            Arm(f.ArmL, -1, 10 - 5 * p, 5); Arm(f.ArmR, 1, 10 - 5 * p, 5);
            f.Eyes = p > 0.6f ? Eyes.ClosedSad : Eyes.Sad;
            f.Mouth = p > 0.6f ? Mouth.O : Mouth.Frown;
            // The breath puff appears only in the exhaled part, above 0.6.
            f.Lift = 0.18f * p; f.Breath = p > 0.6f;
        }

        private static void L_Ghost(EmoteFrame f, float t)
        {
            // Ghost runs 0..1 over the loop and drives DrawGhost's rise and fade.
            Lying(f); f.Mouth = Mouth.Flat; f.Ghost = Frac(t);
        }

        private static void L_Faceplant(EmoteFrame f, float t)
        {
            // The fall eases in quadratically over the first quarter of the loop: at p = 0.125,
            // fall = 0.25.
            float p = Frac(t), fall = Mathf.Min(1f, p / 0.25f); fall *= fall;
            // Gravity: the arms swing up and over instead of dropping dead.
            Arm(f.ArmL, -1, 15 + 150 * fall, 15); Arm(f.ArmR, 1, 15 + 150 * fall, 15);
            // After p = 0.4 the legs kick feebly, by at most about ±5°.
            float kick = p > 0.4f ? 0.12f * Sn(t, 6f) : 0f;
            Leg(f.LegL, -1, 10 + 10 * fall + 40 * kick, 0);
            Leg(f.LegR, 1, 10 + 10 * fall - 40 * kick, 0);
            f.Eyes = fall > 0.9f ? Eyes.Blink : Eyes.Sad; f.Mouth = Mouth.O;
            // A positive Tilt tips the body the opposite way from Lying's −90°, face down.
            f.Tilt = 90 * fall; f.Lift = 0.55f * fall;
            // Dust rises off both feet (DustSide 0) while the body lands.
            if (p > 0.25f && p < 0.5f) { f.Dust = (p - 0.25f) / 0.25f; f.DustSide = 0; }
        }

        private static void L_Flag(EmoteFrame f, float t)
        {
            // The raised right hand is where Draw plants the flag pole.
            Arm(f.ArmR, 1, 150, 175);
            Sit(f);
            f.Eyes = Eyes.Sad; f.Mouth = Mouth.Frown; f.Lift = 0.4f;
            f.Flag = true;
        }

        // ── pose helpers ──────────────────────────────────────────────────────

        // Upper-arm and forearm angles in degrees: 0 points down, positive
        // swings outward on the given side.
        internal static void Arm(Vector2[] a, int side, float a1, float a2)
        {
            // The upper arm is 0.55 units long and the forearm 0.5. The forearm angle is absolute,
            // not relative to the upper arm: a1 = 90 with side 1 puts the elbow at (1.4, 0.1).
            float shX = side * 0.85f, shY = 0.1f;
            float r1 = a1 * Mathf.Deg2Rad, r2 = a2 * Mathf.Deg2Rad, reach = 0.55f;
            float ex = shX + reach * side * Mathf.Sin(r1), ey = shY + reach * Mathf.Cos(r1);
            a[0] = new Vector2(shX, shY);
            a[1] = new Vector2(ex, ey);
            a[2] = new Vector2(ex + 0.5f * side * Mathf.Sin(r2), ey + 0.5f * Mathf.Cos(r2));
        }

        internal static void Leg(Vector2[] a, int side, float a1, float a2)
        {
            // Thigh and shin are both 0.42 units long. Straight legs (0, 0) put the feet at y =
            // 1.59.
            float hipX = side * 0.35f, hipY = 0.75f;
            float r1 = a1 * Mathf.Deg2Rad, r2 = a2 * Mathf.Deg2Rad;
            float kx = hipX + 0.42f * side * Mathf.Sin(r1), ky = hipY + 0.42f * Mathf.Cos(r1);
            a[0] = new Vector2(hipX, hipY);
            a[1] = new Vector2(kx, ky);
            a[2] = new Vector2(kx + 0.42f * side * Mathf.Sin(r2), ky + 0.42f * Mathf.Cos(r2));
        }

        /// <summary>
        /// Writes shoulder or hip, elbow or knee, and hand or foot as raw body-unit points.
        /// </summary>
        private static void Set(Vector2[] a, float x0, float y0, float x1, float y1, float x2, float y2)
        {
            a[0] = new Vector2(x0, y0); a[1] = new Vector2(x1, y1); a[2] = new Vector2(x2, y2);
        }

        /// <summary>
        /// Knees spread out at hip height with the feet forward. A positive tuck drops the feet
        /// lower.
        /// </summary>
        private static void Sit(EmoteFrame f, float tuck = 0)
        {
            Set(f.LegL, -0.3f, 0.8f, -0.75f, 1.02f, -1.15f, 1.08f + tuck);
            Set(f.LegR, 0.3f, 0.8f, 0.75f, 1.02f, 1.15f, 1.08f + tuck);
        }

        private static void Hips(Vector2[] a, int side)
        {
            // The elbow points out and the forearm angles back in, so the hand rests on the hip.
            Arm(a, side, 60, -50);
        }

        // Blinks punctuate the idle pose; they never displace it.
        private static Eyes BlinkEyes(float t, Eyes basis = Eyes.Normal, float ph = 0)
        {
            // The blink covers 6% of the loop, centred at phase 0.5; ph shifts when it happens.
            float u = Frac(t + ph);
            return u > 0.47f && u < 0.53f ? Eyes.Blink : basis;
        }

        // ── motion maths ──────────────────────────────────────────────────────

        // sine wave: -1..1, k cycles per loop, ph in cycles
        private static float Sn(float t, float k = 1, float ph = 0) { return Mathf.Sin(Tau * (t * k + ph)); }
        /// <summary>
        /// Taking |sin| halves the period, so k gives 2k pulses per loop.
        /// </summary>
        private static float Ab(float t, float k = 1, float ph = 0) { return Mathf.Abs(Sn(t, k, ph)); }
        /// <summary>
        /// Works for negative t as well: −0.25 gives 0.75.
        /// </summary>
        private static float Frac(float t) { return t - Mathf.Floor(t); }
        private const float Tau = 6.2831855f;

        // Draw pose f into the cell at (ox, oy) of the given size through the
        // software raster.
        internal static void Draw(Raster g, EmoteFrame f, float t, Color color, bool crowned, float size, float ox, float oy)
        {
            // One body unit is a fifth of the cell, so the radius-1 body spans 40% of it. With
            // size 100, u = 20 and the centre sits at (ox + 50, oy + 56) before Dx and Lift.
            float u = size * 0.2f, cx = ox + 0.5f * size + f.Dx * u, cy = oy + CenterY * size + f.Lift * u;
            // Limbs are the player's colour darkened to 78%. The body is forced opaque.
            Color32 skin = color, limb = Shade(color, 0.78f);
            skin.a = 255;

            // ghost rising above the body
            if (f.Ghost >= 0f) DrawGhost(g, f.Ghost, u, cx, cy);

            // body pivot: scaling keeps the feet planted
            float sx = f.ScaleX, sy = f.ScaleY;
            // The pivot scales about the point 90% of the way down the cell. With size 100, ScaleY
            // 0.55 and Lift 0, py = 40.5 + 30.8 = 71.3 instead of 56, so the bottom stays put.
            float px = ox + size * (1f - sx) / 2f + f.Dx * u + sx * 0.5f * size;
            float py = oy + 0.9f * size * (1f - sy) + sy * (CenterY * size + f.Lift * u);
            float fc = f.Tilt * Mathf.Deg2Rad, cf = Mathf.Cos(fc), sf = Mathf.Sin(fc);
            // Rotates by Tilt, scales per axis and translates to the pivot. Every shape until the
            // next SetTransform is in tilted body space.
            g.SetTransform(sx * u * cf, sx * u * sf, -sy * u * sf, sy * u * cf, px, py);

            // limbs: rounded two-segment strokes, behind the body
            g.Begin().P(f.LegL[0]).P(f.LegL[1]).P(f.LegL[2]).Lines(LimbW, limb);
            // Legs, and arms unless ArmsFront is set, go before the body circle so the body covers
            // their roots.
            g.Begin().P(f.LegR[0]).P(f.LegR[1]).P(f.LegR[2]).Lines(LimbW, limb);
            if (!f.ArmsFront) DrawArms(g, f, limb, color, false);

            // The body is a unit circle about the origin of the body transform.
            g.Circle(0, 0, 1f, skin);                    // body
            g.Ellipse(0.3f, -0.66f, 0.64f, -0.45f, Lighten(color, 0.45f)); // highlight
            Face(g, f.Eyes, f.Mouth, skin);
            // Front arms are drawn after the face, so they can cover it as L_Sob does.
            if (f.ArmsFront) DrawArms(g, f, limb, color, true);

            // gun held in the right hand
            if (f.Gun)
            {
                // The hand circle is drawn after the gun so the fist covers the grip.
                Vector2 hand = f.ArmR[2]; DrawGun(g, hand.x, hand.y, 0.9f, f.GunAngle);
                g.Circle(hand.x, hand.y, 0.135f, limb);
            }
            // Drawn in body space, so this crown tilts and scales with the body, as in W_Spin.
            if (crowned && f.CrownOnBody) Crown(g, -0.6f, -1.78f, 1.2f); // crown turns with the body

            // overlays in upright body space
            g.SetTransform(u, 0, 0, u, cx, cy);
            // This crown stays upright regardless of Tilt, bobbing only with Lift and Dx.
            if (crowned && !f.CrownOnBody)
            {
                // The toss turns the crown about its own anchor.
                if (Mathf.Abs(f.CrownRot) > 0.01f)
                {
                    // The crown is rotated about an anchor 1.38 above the centre, moved by
                    // CrownDy. Drawing it 0.4 above the anchor puts its corner at −1.78, the same
                    // place as the unrotated branch, so landing at 360° does not jump.
                    float r = -f.CrownRot * Mathf.Deg2Rad, cr = Mathf.Cos(r), sr = Mathf.Sin(r);
                    float acy = -1.38f + f.CrownDy;
                    g.SetTransform(u * cr, u * sr, -u * sr, u * cr, cx, cy + acy * u);
                    Crown(g, -0.6f, -0.4f, 1.2f);
                    // Restores the upright overlay transform for the effects below.
                    g.SetTransform(u, 0, 0, u, cx, cy);
                }
                else Crown(g, -0.6f, -1.78f + f.CrownDy, 1.2f);
            }
            // The right hand's pose coordinates are used as-is in upright space, without Tilt or
            // scale applied.
            Vector2 mz = f.ArmR[2];
            if (f.Flash)
            {
                // The star sits 1.05 above the hand. For the upward gun in W_SkyShot the barrel is
                // 0.99 long, so this lands at the muzzle.
                float fy = mz.y - 1.05f;
                Color32 star = new Color32(255, 220, 120, 255);
                for (int i = 0; i < 8; i++)
                {
                    // Eight rays 45° apart, alternating long and short.
                    float a = i * Mathf.PI / 4f, len = i % 2 == 0 ? 0.45f : 0.25f;
                    g.Line(mz.x, fy, mz.x + Mathf.Cos(a) * len, fy + Mathf.Sin(a) * len, 0.1f, star);
                }
            }
            // The clap spark sits above the raised hands.
            if (f.Clap) Spark(g, 0, -2.15f, 0.35f, new Color32(255, 236, 170, 255));

            // tears spring out under the eyes and fall
            if (f.Tears)
                for (int side = -1; side <= 1; side += 2)
                {
                    // Each eye has three drops staggered by a third of a cycle, at 2.2 cycles per
                    // loop.
                    float ex = side * 0.32f, ey = -0.02f;
                    for (int k = 0; k < 3; k++)
                    {
                        // Each drop drifts outward in a straight line and falls along a parabola,
                        // shrinking to 70% as it goes.
                        float ph = Frac(t * 2.2f + k / 3f), tx = ex + side * ph * 0.55f, ty = ey + ph * ph * 1.25f, sd = 0.08f * (1f - ph * 0.3f);
                        // The drops are taller than wide and fade to 40% alpha as they fall.
                        g.Ellipse(tx - sd, ty - sd * 1.2f, tx + sd, ty + sd * 1.2f, A(new Color32(120, 190, 255, 255), 1 - ph * 0.6f));
                    }
                }

            if (f.Stars) // three stars orbiting the head
                for (int k = 0; k < 3; k++)
                {
                    // One orbit per loop, flattened to 0.9 wide and 0.3 tall around the head.
                    float th = Tau * (t + k / 3f);
                    Spark(g, Mathf.Cos(th) * 0.9f, -1.1f + Mathf.Sin(th) * 0.3f, 0.2f, new Color32(255, 230, 120, 255));
                }
            // A fixed translucent puff beside the mouth.
            if (f.Breath) g.Ellipse(0.35f, 0.45f, 0.75f, 0.7f, new Color32(220, 225, 235, 120)); // exhale puff at the mouth
            if (f.Flag)
            {
                // pole in the raised hand, waving cloth
                float fy = mz.y - 1.3f;
                // The pole runs from just below the hand to 1.3 units above it.
                g.Line(mz.x, mz.y + 0.2f, mz.x, fy, 0.1f, new Color32(150, 110, 70, 255));
                g.Begin();
                // The top edge is a wave travelling along the cloth, two cycles per loop.
                for (int i = 0; i <= 8; i++) { float u2 = i / 8f; g.P(mz.x + u2 * 1.1f, fy + Mathf.Sin(Tau * (t * 2f - u2)) * 0.12f); }
                // The bottom edge is walked back in reverse so the points form one closed outline.
                // It is the same wave shifted down 0.6, so the cloth keeps a constant height.
                for (int i = 8; i >= 0; i--) { float u2 = i / 8f; g.P(mz.x + u2 * 1.1f, fy + Mathf.Sin(Tau * (t * 2f - u2)) * 0.12f + 0.6f); }
                g.Poly(new Color32(240, 240, 240, 255));
            }
            // Two puffs half a cycle apart, one per side, rise, grow and fade twice per loop.
            // Subtracting Lift cancels the Lift baked into cy, so the puffs ignore the body's bob.
            if (f.Steam)
                for (int side = -1; side <= 1; side += 2)
                {
                    // puffs rise from both sides of the head
                    float ph = Frac(t * 2f + (side > 0 ? 0.5f : 0f)), px2 = side * (0.8f + 0.3f * ph), py2 = -(1.1f + 0.8f * ph) - f.Lift, pr = 0.12f + 0.15f * ph;
                    g.Circle(px2, py2, pr, A(new Color32(230, 230, 235, 255), 0.8f * (1 - ph)));
                }
            if (f.Dust >= 0f) // dust puffs stamped off the planted feet
            {
                // Subtracting Lift here, and Dx below, pins the dust to the ground wherever the
                // body moves.
                float fy = 1.825f - f.Lift, ph = f.Dust;
                for (int side = -1; side <= 1; side += 2)
                    if (f.DustSide == 0 || side == f.DustSide)
                    {
                        // Puffs slide outward and grow from radius 0.15 to 0.4 while fading.
                        float px2 = side * (0.9f + 0.9f * ph) - f.Dx, pr = 0.15f + 0.25f * ph;
                        g.Ellipse(px2 - pr, fy - pr * 1.6f, px2 + pr, fy + pr * 0.2f, A(new Color32(200, 190, 170, 255), 0.8f * (1 - ph)));
                    }
            }
        }

        /// <summary>
        /// The outlined pass draws a stroke 0.12 wider in a half-dark shade first, leaving a 0.06
        /// rim around each arm.
        /// </summary>
        private static void DrawArms(Raster g, EmoteFrame f, Color32 limb, Color skin, bool outline)
        {
            if (outline)
            {
                Color32 o = Shade(skin, 0.5f);
                g.Begin().P(f.ArmL[0]).P(f.ArmL[1]).P(f.ArmL[2]).Lines(LimbW + 0.12f, o);
                g.Begin().P(f.ArmL[0]).P(f.ArmL[1]).P(f.ArmL[2]).Lines(LimbW, limb);
                g.Begin().P(f.ArmR[0]).P(f.ArmR[1]).P(f.ArmR[2]).Lines(LimbW + 0.12f, o);
                g.Begin().P(f.ArmR[0]).P(f.ArmR[1]).P(f.ArmR[2]).Lines(LimbW, limb);
                return;
            }
            g.Begin().P(f.ArmL[0]).P(f.ArmL[1]).P(f.ArmL[2]).Lines(LimbW, limb);
            g.Begin().P(f.ArmR[0]).P(f.ArmR[1]).P(f.ArmR[2]).Lines(LimbW, limb);
        }

        // Face features on the body: eyes centred y=-0.08 at x=±0.3, mouth
        // centred about (0, 0.4).
        private static void Face(Raster g, Eyes eyes, Mouth mouth, Color32 body)
        {
            // Both eyes are built from the same code, with side mirroring the x offsets.
            for (int side = -1; side <= 1; side += 2)
            {
                // e is the eye radius in body units.
                float fx = side * 0.3f, fy = -0.08f, e = 0.19f;
                switch (eyes)
                {
                    case Eyes.Normal:
                        g.Circle(fx, fy, e, Ink);
                        g.Ellipse(fx + e * 0.1f, fy - e * 0.6f, fx + e * 0.55f, fy - e * 0.15f, White);
                        break;
                    case Eyes.Happy: // ^_^ for the winner
                        g.Arc(fx - e, fy - e * 0.6f, fx + e, fy + e * 1.2f, 200, 340, 0.11f, Ink);
                        break;
                    case Eyes.Confident: // half-lidded eye
                        g.Circle(fx, fy, e, Ink);
                        g.Ellipse(fx + e * 0.1f, fy - e * 0.3f, fx + e * 0.5f, fy + e * 0.1f, White);
                        // A rectangle in body colour paints over the top of the eye to make a lid.
                        // This only works because the face is drawn on the body.
                        g.Rect(fx - e * 1.3f, fy - e * 1.4f, fx + e * 1.3f, fy - e * 0.15f, body);
                        g.Line(fx - e * 1.1f, fy - e * 0.15f, fx + e * 1.1f, fy - e * 0.15f, 0.08f, Ink);
                        break;
                    case Eyes.Sad:
                    case Eyes.Down: // big watery oval, brow line above
                        g.Ellipse(fx - e, fy - e * 0.8f, fx + e, fy + e * 1f, Ink);
                        if (eyes == Eyes.Sad) g.Ellipse(fx + e * 0.1f, fy - e * 0.4f, fx + e * 0.5f, fy, White);
                        else g.Ellipse(fx - e * 0.2f, fy + e * 0.2f, fx + e * 0.25f, fy + e * 0.6f, White);
                        // The brow's inner end is raised and its outer end lower, mirrored by
                        // side.
                        g.Line(fx - side * e * 1.1f, fy - e * 1.65f, fx + side * e * 1f, fy - e * 1.15f, 0.08f, Ink);
                        break;
                    case Eyes.ClosedSad: // shut arcs, brow creasing inward
                        g.Arc(fx - e, fy - e * 1.4f, fx + e, fy + e * 0.4f, 20, 160, 0.1f, Ink);
                        g.Line(fx - side * e * 1.1f, fy - e * 1.55f, fx + side * e * 1f, fy - e * 1.05f, 0.08f, Ink);
                        break;
                    case Eyes.Blink: // a shut slit
                        g.Line(fx - e, fy, fx + e, fy, 0.09f, Ink);
                        break;
                    case Eyes.LookL:
                    case Eyes.LookR:
                    {
                        float pup = (eyes == Eyes.LookL ? -0.35f : 0.35f) * e;
                        g.Circle(fx, fy, e, Ink);
                        g.Ellipse(fx + pup + e * 0.05f, fy - e * 0.6f, fx + pup + e * 0.5f, fy - e * 0.15f, White);
                        break;
                    }
                    case Eyes.X: // knocked out
                        g.Line(fx - e, fy - e, fx + e, fy + e, 0.1f, Ink); g.Line(fx - e, fy + e, fx + e, fy - e, 0.1f, Ink);
                        break;
                    case Eyes.Angry: // eye cut by a slanted lid and brow
                    {
                        g.Ellipse(fx - e, fy - e * 0.8f, fx + e, fy + e, Ink);
                        g.Ellipse(fx + e * 0.1f, fy - e * 0.3f, fx + e * 0.5f, fy + e * 0.1f, White);
                        // h0 and h1 swap between sides, so each lid cover reaches lower on the
                        // inner side and slants down toward the centre.
                        float h0 = side < 0 ? 0.35f : 1.5f, h1 = side < 0 ? 1.5f : 0.35f;
                        g.Begin().P(fx - e * 1.3f, fy - e * 1.5f).P(fx + e * 1.3f, fy - e * 1.5f).P(fx + e * 1.3f, fy - e * h0).P(fx - e * 1.3f, fy - e * h1).Poly(body);
                        g.Line(fx - e * 1.2f, fy - e * (side < 0 ? 1.35f : 0.45f), fx + e * 1.2f, fy - e * (side < 0 ? 0.45f : 1.35f), 0.09f, Ink);
                        break;
                    }
                }
            }
            // Mouth.Normal and any value without a case draw no mouth.
            switch (mouth)
            {
                case Mouth.Flat:
                    g.RoundRect(-0.24f, 0.28f, 0.24f, 0.48f, 0.05f, Ink);
                    g.RoundRect(-0.17f, 0.345f, 0.17f, 0.415f, 0.02f, new Color32(235, 235, 235, 255));
                    break;
                case Mouth.Grin:
                    g.Chord(-0.3f, 0.13f, 0.3f, 0.68f, 0, 180, Ink);
                    g.Rect(-0.22f, 0.38f, 0.22f, 0.44f, new Color32(240, 240, 240, 255));
                    break;
                case Mouth.Smile: g.Arc(-0.22f, 0.13f, 0.22f, 0.50f, 20, 160, 0.08f, Ink); break;
                case Mouth.Smirk: g.Arc(-0.25f, 0.13f, 0.22f, 0.48f, 10, 120, 0.08f, Ink); break;
                case Mouth.Frown: g.Arc(-0.22f, 0.36f, 0.22f, 0.68f, 200, 340, 0.08f, Ink); break;
                case Mouth.O: g.Ellipse(-0.10f, 0.30f, 0.10f, 0.52f, Ink); break; // small puzzled O
                case Mouth.Wail: g.Chord(-0.24f, 0.33f, 0.24f, 0.78f, 180, 360, Ink); g.Ellipse(-0.24f, 0.33f, 0.24f, 0.68f, Ink); break; // big O: chord + filled ellipse
            }
        }

        private static void Crown(Raster g, float x, float y, float w)
        {
            // The crown's height is 0.66 of its width, and (x, y) is its top-left corner. A width
            // of 1.2 with x = −0.6 centres it.
            float h = w * 0.66f;
            g.Begin()
                .P(x + 0.10f * w, y + h - 0.10f * h).P(x + 0.90f * w, y + h - 0.10f * h).P(x + 0.97f * w, y + h - 0.70f * h)
                .P(x + 0.72f * w, y + h - 0.42f * h).P(x + 0.50f * w, y + h - 0.86f * h).P(x + 0.28f * w, y + h - 0.42f * h)
                .P(x + 0.03f * w, y + h - 0.70f * h).Poly(Gold);
            // Balls top the three points of the zigzag outline.
            g.Circle(x + 0.03f * w, y + h - 0.74f * h, 0.075f * h * 1.25f, Gold);
            g.Circle(x + 0.50f * w, y + h - 0.90f * h, 0.085f * h * 1.25f, Gold);
            g.Circle(x + 0.97f * w, y + h - 0.74f * h, 0.075f * h * 1.25f, Gold);
            g.Rect(x + 0.12f * w, y + h - 0.26f * h, x + 0.88f * w, y + h - 0.12f * h, GoldBand);
        }

        private static void Spark(Raster g, float x, float y, float s, Color32 col)
        {
            g.Begin();
            for (int i = 0; i < 8; i++)
            { float a = i * Mathf.PI / 4f, r = i % 2 == 0 ? s : s * 0.32f; g.P(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r); }
            g.Poly(col);
        }

        // The gun: a rotated bar for the barrel and a grip below it at the
        // hand. The angle is in degrees.
        private static void DrawGun(Raster g, float x, float y, float s, float angle)
        {
            float p = angle * Mathf.Deg2Rad;
            // (nx, ny) is perpendicular to the barrel direction (cf, sf).
            float cf = Mathf.Cos(p), sf = Mathf.Sin(p), nx = -sf, ny = cf;
            float len = s * 1.1f, wid = s * 0.16f;
            // The barrel is a rectangle 1.1·s long and 0.32·s wide, starting at the hand.
            g.Begin().P(x - nx * wid, y - ny * wid)
                     .P(x + cf * len - nx * wid, y + sf * len - ny * wid)
                     .P(x + cf * len + nx * wid, y + sf * len + ny * wid)
                     .P(x + nx * wid, y + ny * wid).Poly(GunCol);
            // The grip starts 0.15·s along the barrel and hangs 0.45·s along the normal, with its
            // back edge slanted.
            float bx = x + cf * s * 0.15f, by = y + sf * s * 0.15f;
            g.Begin().P(bx, by).P(bx + cf * s * 0.28f, by + sf * s * 0.28f)
                     .P(bx + cf * s * 0.28f + nx * s * 0.45f, by + sf * s * 0.28f + ny * s * 0.45f)
                     .P(bx + nx * s * 0.45f - cf * s * 0.08f, by + ny * s * 0.45f - sf * s * 0.08f).Poly(GunCol);
        }

        // A small ghost that rises above the body and fades out over the
        // loop: a round head with a wavy hem and two eyes.
        private static void DrawGhost(Raster g, float q, float r, float cx, float cy)
        {
            // Sets a transform of its own, which Draw replaces right after.
            g.SetTransform(r, 0, 0, r, cx, cy);
            // The ghost rises 2.75 units over the loop while its alpha falls from two-thirds to 0.
            float x = 0.4f, y = -1.6f - 2.75f * q, a = 0.8f, al = 0.6666667f * (1 - q);
            Color32 w = A(new Color32(235, 240, 255, 255), al), e = A(Ink, al);
            g.Begin(); // round head, then the wavy hem
            // With y down, the angles π to 2π trace the top half of a circle.
            for (int i = 0; i <= 16; i++) { float th = Mathf.PI + Mathf.PI * i / 16f; g.P(x + Mathf.Cos(th) * a, y + Mathf.Sin(th) * a); }
            // The hem zigzags back across under the head to close the outline.
            g.P(x + a, y + a * 0.6f).P(x + a * 0.6f, y + a * 1.5f).P(x, y + a * 1.1f).P(x - a * 0.6f, y + a * 1.5f).P(x - a, y + a * 0.6f).Poly(w);
            g.Ellipse(x - a * 0.45f, y - a * 0.25f, x - a * 0.15f, y + a * 0.1f, e);
            g.Ellipse(x + a * 0.15f, y - a * 0.25f, x + a * 0.45f, y + a * 0.1f, e);
        }

        /// <summary>
        /// Scales each channel and clamps it; the result is opaque.
        /// </summary>
        private static Color32 Shade(Color c, float f) { return new Color(Mathf.Clamp01(c.r * f), Mathf.Clamp01(c.g * f), Mathf.Clamp01(c.b * f), 1f); }
        /// <summary>
        /// Moves each channel toward white by f: red 0.2 with f = 0.45 gives 0.56.
        /// </summary>
        private static Color32 Lighten(Color c, float f) { return new Color(c.r + (1f - c.r) * f, c.g + (1f - c.g) * f, c.b + (1f - c.b) * f, 1f); }
        /// <summary>
        /// Replaces the alpha, clamped to 0..255.
        /// </summary>
        private static Color32 A(Color32 c, float a) { c.a = (byte)Mathf.Clamp(a * 255f, 0, 255); return c; }

        /// <summary>
        /// The signature shared by every pose: it fills the frame for a phase t in loops.
        /// </summary>
        internal delegate void Emote(EmoteFrame f, float t);
    }
}
