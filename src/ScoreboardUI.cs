using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnboundLib;
using UnboundLib.Extensions;
using UnboundLib.Utils;

namespace Scoreboard
{
    // Board shown after a round. Built from code, so there is no prefab to keep in sync.
    public class ScoreboardUI : MonoBehaviour
    {
        internal static ScoreboardUI? Instance { get; private set; }

        // One palette for the whole board. Everything below reads from these.
        static readonly Color Bg       = Hex("#0F131B", 0.97f);
        static readonly Color Surf     = Hex("#171C26");
        static readonly Color Surf2    = Hex("#202736");
        static readonly Color Line     = Hex("#2B3344");

        static readonly Color TextCol  = Hex("#E8ECF4");   // every name / headline
        static readonly Color Dim      = Hex("#B9C1D0");   // secondary figures
        static readonly Color Muted    = Hex("#8F99AB");   // labels, captions
        static readonly Color Accent   = Hex("#7FA2FF");   // cool blue: YOU, countdown, bars
        static readonly Color AccText  = Hex("#0F131B");   // text on the blue accent

        // warm gold for the mvp only - scarce on purpose so it reads as a win
        static readonly Color Gold     = Hex("#F5C542");
        static readonly Color GoldFill = Hex("#211E16");

        static readonly Color AvatarText = new Color(0.07f, 0.07f, 0.07f, 1f);

        // Rows are laid out with these so the numbers stay under their labels.
        const int ListPad = 20;            // the Rows panel's own padding, L and R
        const int RowPadL = 14;            // left padding inside a row
        const int RowRightInset = 44;      // right padding of the column header
        const float ColKills = 96;
        const float ColDamage = 120;
        const float ColTaken = 120;
        const float ColStanding = 136;
        const float ColAcc = 150;

        GameObject? canvasGO;
        RectTransform? root;
        CanvasGroup? rootGroup;
        RectTransform? panel;
        RectTransform? countdownFill;
        TextMeshProUGUI? countdownText;
        Coroutine? anim;
        Coroutine? autoHide;
        readonly List<CanvasGroup> rowGroups = new List<CanvasGroup>();
        float shownAt;
        float duration;
        bool visible;

        void Awake()
        {
            // The most recent instance to wake replaces any earlier one as Instance.
            Instance = this;
        }

        // ----------------------------------------------------------------
        // Entry points - must never throw

        internal static void Show(BoardData board, float seconds)
        {
            // A screen failure must not leave the match frozen - restore the round.
            try
            {
                Instance?.Build(board, seconds);
            }
            catch (Exception e)
            {
                Scoreboard.Log.LogError($"Scoreboard UI failed: {e}");
                // Hiding after a failure clears a half-built board, so it does not stay over the
                // game.
                SafeHide();
            }
        }

        internal static void SafeHide()
        {
            try { Instance?.Hide(); }
            catch { /* already gone */ }
        }

        // Builds a board with made-up numbers from whoever is in the lobby,
        // so the board's look can be checked without playing a match.

        internal static void Preview(bool final)
        {
            try
            {
                var fake = new BoardData
                {
                    Round = final ? 4 : 2,
                    Fights = final ? 11 : 3,
                    Duration = 5f,
                    FromHost = true,
                    IsFinal = final,
                };

                // The final preview stays up as long as the configured final duration. Round
                // previews use 5 seconds.
                float shownFor = final ? Scoreboard.FinalDuration.Value : 5f;

                // Only players actually present; four placeholder ids if there are none.
                List<int> ids = PlayerManager.instance != null
                    ? PlayerManager.instance.players.Where(p => p != null).Select(p => p.playerID).ToList()
                    : new List<int>();
                // An empty or missing lobby still previews four rows, using placeholder ids 0 to
                // 3.
                if (ids.Count == 0) ids = new List<int> { 0, 1, 2, 3 };

                // A fixed seed gives the same made-up numbers on every preview, so layout changes
                // can be compared side by side.
                var rnd = new System.Random(7);
                foreach (int id in ids)
                {
                    // The minimum of 18 stays above the lower bound of 4 used for Hits, so the
                    // range is always valid. Hits is drawn below shots, so preview accuracy stays
                    // under 100%.
                    int shots = rnd.Next(18, 60);
                    // The final board multiplies every figure by 4 so the numbers look like totals
                    // over several rounds.
                    int scale = final ? 4 : 1;
                    fake.Players.Add(new PlayerStats
                    {
                        PlayerId = id,
                        Kills = rnd.Next(0, 4) * scale,
                        Damage = rnd.Next(40, 420) * scale,
                        Shots = shots * scale,
                        Hits = rnd.Next(4, shots) * scale,
                        DamageTaken = rnd.Next(60, 380) * scale,
                        LastStanding = rnd.Next(0, 3) * scale,
                    });
                }

                Show(fake, shownFor);
                // Runs even if Show logged a failure and hid the board. The timer is started on
                // the same instance that Build used.
                if (Instance != null) Instance.autoHide = Instance.StartCoroutine(Instance.AutoHide(shownFor));
            }
            catch (Exception e)
            {
                Scoreboard.Log.LogError(e);
            }
        }

        IEnumerator AutoHide(float t)
        {
            yield return new WaitForSecondsRealtime(t);
            // While BoardSync.Waiting is set, the preview leaves the board open rather than hiding
            // it.
            if (!BoardSync.Waiting) SafeHide();
        }

        // ----------------------------------------------------------------

        void Build(BoardData board, float seconds)
        {
            // The fonts may be missing - build anyway, the text falls back to TMP's default.
            EnsureCanvas();
            ClearPanel();
            // A new board cancels an earlier preview's timer, so that timer can't hide this board.
            if (autoHide != null) StopCoroutine(autoHide);

            // Keeping the duration at 0.5 s or more stops Tick from dividing by zero when it works
            // out the bar width.
            duration = Mathf.Max(0.5f, seconds);
            shownAt = Time.realtimeSinceStartup;
            visible = true;

            List<PlayerStats> rows = board.Sorted();
            int mvp = board.MvpId;
            int count = rows.Count;

            // Rows get smaller as the player count grows, so nobody is pushed off the bottom.
            float rowH = count <= 6 ? 68f : count <= 10 ? 54f : 42f;
            float nameSize = count <= 6 ? 21f : count <= 10 ? 18f : 16f;
            float statSize = count <= 6 ? 22f : count <= 10 ? 19f : 17f;
            // The avatar leaves 11 px above and below. For example, 68 gives 46, 54 gives 32 and
            // 42 gives 20.
            float avatar = rowH - 22f;

            // ---- backdrop + panel
            UIKit.Stretch(UIKit.Box(root!, new Color(0, 0, 0, 0.5f), 0, "Dim").rectTransform);

            var panelImg = UIKit.Bordered(root!, Bg, Line, 16, 1, "Panel");
            // Bordered returns the inner image. Its parent is the outer rect, which carries the
            // size, anchors and fitter.
            panel = (RectTransform)panelImg.transform.parent;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);

            // height follows content, so the amount of empty space adapts to the room
            panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Only the width is fixed here. The height of 0 is replaced by the ContentSizeFitter's
            // preferred height.
            panel.sizeDelta = new Vector2(1060f, 0f);

            // The panel's children are stacked vertically. The header, bar, columns, rows and
            // footer appear in the order they are created.
            UIKit.VL(panelImg, 0f, 0, 0, 0, 0, TextAnchor.UpperLeft, true, false);

            // ---- header: title and subtitle left, countdown to the next phase right
            var header = UIKit.Rect(panelImg.transform, "Header");
            UIKit.HL(header, spacing: 16f, pl: 28, pr: 28, pt: 22, pb: 18, align: TextAnchor.MiddleLeft);

            var titles = UIKit.Rect(header, "Titles");
            UIKit.VL(titles, spacing: 4f, align: TextAnchor.MiddleLeft);
            UIKit.LE(titles, -1f, -1f, 1f, -1f, -1f, -1f);
            UIKit.Text(titles, board.IsFinal ? "FINAL SCOREBOARD" : "SCOREBOARD",
                       28, TextCol, FontStyles.Bold, TextAlignmentOptions.MidlineLeft, "Title").characterSpacing = 8f;

            string fights = $"{board.Fights} {(board.Fights == 1 ? "FIGHT" : "FIGHTS")}";
            string sub = board.IsFinal
                ? $"GAME OVER   ·   {board.Round} {(board.Round == 1 ? "ROUND" : "ROUNDS")}   ·   {fights}"
                : $"ROUND {board.Round}   ·   {fights}";

            UIKit.Text(titles, sub, 13, Muted, FontStyles.Bold, TextAlignmentOptions.MidlineLeft, "Subtitle")
                 .characterSpacing = 4f;

            var timerBox = UIKit.Rect(header, "Timer");
            UIKit.VL(timerBox, 2f, 0, 0, 0, 0, TextAnchor.MiddleRight, false, false);

            UIKit.Text(timerBox, board.IsFinal ? "CONTINUE IN" : "CARD PICK IN", 11, Muted,
                       FontStyles.Bold, TextAlignmentOptions.MidlineRight, "Next")
                 .characterSpacing = 4f;

            countdownText = UIKit.Text(timerBox, Mathf.CeilToInt(duration).ToString(),
                                       30, Accent, FontStyles.Bold, TextAlignmentOptions.MidlineRight, "Count");
            // Fixed width so the header doesn't reflow as the digits tick down.
            UIKit.LE(countdownText, 120f, 120f, 0f, -1f, -1f, -1f);

            // A thin bar under the header drains with the remaining time.
            var track = UIKit.Box(panelImg.transform, Line, name: "Track");
            UIKit.LE(track, -1f, -1f, -1f, 3f, 3f, -1f);
            var fillImg = UIKit.Box(track.transform, Accent, name: "Fill");
            countdownFill = fillImg.rectTransform;
            countdownFill.anchorMin = Vector2.zero;
            countdownFill.anchorMax = Vector2.one;
            countdownFill.offsetMin = countdownFill.offsetMax = Vector2.zero;

            // ---- stat header row
            var cols = UIKit.Rect(panelImg.transform, "Columns");
            // 35 = ListPad 20 + RowPadL 14 + 1 px row border, so PLAYER starts where a row's
            // content starts. 44 = ListPad 20 + the row's 24 px right inset, so the stats block
            // ends at the same x in the header and the rows.
            UIKit.HL(cols, spacing: 0f, pl: 35, pr: RowRightInset, pt: RowPadL, pb: 6, align: TextAnchor.MiddleLeft);

            // flexible, declared BEFORE the stats group so it claims whatever is left over
            ColumnLabel(cols, "PLAYER", -1, TextAlignmentOptions.MidlineLeft, flex: true);

            // One column table, used by the rows AND the header - if these two
            // drift apart the numbers stop sitting under their labels.
            // All five sit in ONE cell, centred.
            var stats = StatsGroup(cols);
            ColumnLabel(stats, "KILLS", ColKills, TextAlignmentOptions.Center);
            ColumnLabel(stats, "DMG DEALT", ColDamage, TextAlignmentOptions.Center);
            ColumnLabel(stats, "DMG TAKEN", ColTaken, TextAlignmentOptions.Center);
            ColumnLabel(stats, "LAST STANDING", ColStanding, TextAlignmentOptions.Center);
            ColumnLabel(stats, "ACCURACY", ColAcc, TextAlignmentOptions.Center);

            // ---- rows
            var list = UIKit.Rect(panelImg.transform, "Rows");
            // ListPad shared with the column header so both sit at the same x.
            UIKit.VL(list, spacing: count <= 6 ? 8 : 5, pl: ListPad, pr: ListPad, pt: 4, pb: 8);

            // The leader of each column is drawn brighter.
            int topKills = rows.Count > 0 ? rows.Max(r => r.Kills) : 0;
            float topDamage = rows.Count > 0 ? rows.Max(r => r.Damage) : 0;
            // Accuracy below 0 means there is nothing to rate, so -1 as the top value means no
            // real row needs to beat it.
            float topAcc = rows.Count > 0 ? rows.Max(r => r.Accuracy) : -1;
            int topLast = rows.Count > 0 ? rows.Max(r => r.LastStanding) : 0;

            rowGroups.Clear();
            foreach (var row in rows)
            {
                var view = PlayerView.Get(row.PlayerId);
                bool isMvp = row.PlayerId == mvp;
                int border = isMvp ? 2 : 1;

                var rowImg = UIKit.Bordered(list, isMvp ? GoldFill : Surf, isMvp ? Gold : (view.Local ? Accent * 0.75f : Line), 12, border, "Row");

                // Fixed row height.
                UIKit.LE(rowImg.transform.parent.GetComponent<RectTransform>(), -1f, -1f, -1f, rowH, rowH, -1f);

                // Rows fade in one after another once the panel is up.
                var rowFade = rowImg.transform.parent.gameObject.AddComponent<CanvasGroup>();
                rowFade.alpha = 0f;
                rowGroups.Add(rowFade);

                // right padding minus the border, so both insets match
                UIKit.HL(rowImg, spacing: 14f, pl: RowPadL, pr: 24 - border, pt: 0, pb: 0, align: TextAnchor.MiddleLeft);

                // team accent stripe
                UIKit.LE(UIKit.Box(rowImg.transform, view.Color, 2, "Stripe"), 4f, 4f, 0f, rowH - 26f, rowH - 26f, 0f);

                // identity mark: a filled initial - readable at a glance.
                var avatarImg = UIKit.Box(rowImg.transform, view.Color, Mathf.RoundToInt(avatar * 0.22f), "Avatar");
                UIKit.LE(avatarImg, avatar, avatar, 0f, avatar, avatar, 0f);
                // The initial is about half the avatar's height. For example, 46 × 0.52 ≈ 23.9.
                UIKit.Stretch(UIKit.Text(avatarImg.transform, view.Initial, avatar * 0.52f, AvatarText, FontStyles.Bold, TextAlignmentOptions.Center, "Initial").rectTransform);

                // name column takes the remaining width
                var names = UIKit.Rect(rowImg.transform, "NameCell");
                UIKit.VL(names, spacing: 1f, align: TextAnchor.MiddleLeft);
                UIKit.LE(names, 80f, -1f, 1f, -1f, -1f, -1f);

                // team / mvp tag on top
                var top = UIKit.Rect(names, "Top");
                UIKit.HL(top, spacing: 6f, align: TextAnchor.MiddleLeft);

                if (isMvp)
                {
                    var crownBox = UIKit.Rect(top, "Crown");
                    var crown = crownBox.gameObject.AddComponent<Image>();
                    crown.sprite = UIKit.Crown();
                    crown.color = Gold;
                    crown.raycastTarget = false;
                    crown.preserveAspect = true;
                    // The crown box is 1.5 times wider than it is tall, and preserveAspect fits
                    // the sprite inside it.
                    float cs = count <= 6 ? 16f : 13f;
                    UIKit.LE(crownBox, cs * 1.5f, cs * 1.5f, 0f, cs, cs, 0f);

                    UIKit.Text(top, board.IsFinal ? "GAME MVP" : "MVP", count <= 6 ? 12 : 11, Gold,
                               FontStyles.Bold, TextAlignmentOptions.MidlineLeft, "Mvp")
                         .characterSpacing = 4f;
                }
                else
                {
                    // team name as a muted caption above the player name
                    UIKit.Text(top, view.TeamName.ToUpperInvariant(), count <= 6 ? 11 : 10, Muted,
                               FontStyles.Bold, TextAlignmentOptions.MidlineLeft, "Team")
                         .characterSpacing = 3f;
                }
                UIKit.Spacer(top, 1f, 0f);

                var nameLine = UIKit.Rect(names, "NameLine");
                UIKit.HL(nameLine, spacing: 8f, align: TextAnchor.MiddleLeft);

                UIKit.LE(UIKit.Text(nameLine, view.Name, nameSize, TextCol, FontStyles.Bold, TextAlignmentOptions.MidlineLeft, "Name"), 30f, -1f, 0f, -1f, -1f, -1f);

                if (view.Local) Tag(nameLine, "YOU");

                UIKit.Spacer(nameLine, 1f, 0f);

                var rowStats = StatsGroup(rowImg.transform);

                // Leader cells need a value above zero, so a column where everyone has 0 shows no
                // highlight. Ties all light up.
                Stat(rowStats, row.Kills.ToString(), ColKills, statSize, row.Kills == topKills && topKills > 0);
                // Damage is a float shown rounded, so anything within 0.5 of the top counts as
                // tied. For example, 249.7 and 250.1 both display 250 and both highlight.
                Stat(rowStats, Mathf.RoundToInt(row.Damage).ToString(), ColDamage, statSize, row.Damage >= topDamage - 0.5f && topDamage > 0);

                // damage taken is shown but never highlighted
                Stat(rowStats, Mathf.RoundToInt(row.DamageTaken).ToString(), ColTaken, statSize, false);

                Stat(rowStats, row.LastStanding.ToString(), ColStanding, statSize, row.LastStanding == topLast && topLast > 0);
                // The small tolerance absorbs float noise between equal accuracies. A negative
                // accuracy never highlights.
                AccuracyCell(rowStats, row.Accuracy, statSize, row.Accuracy >= 0 && row.Accuracy >= topAcc - 0.0001f);
            }

            // ---- footer: one quiet line. The MVP rule is the only thing here that
            // needs telling; the local-stats note shows only when the host's data is missing.
            var footer = UIKit.Rect(panelImg.transform, "Footer");
            UIKit.HL(footer, spacing: 12f, pl: 28, pr: 28, pt: 4, pb: 18, align: TextAnchor.MiddleLeft);

            UIKit.LE(UIKit.Text(footer, "MVP = 100 per kill + damage dealt", 12, Muted,
                                FontStyles.Normal, TextAlignmentOptions.MidlineLeft, "How"),
                -1f, -1f, 1f, -1f, -1f, -1f);

            if (!board.FromHost)
            {
                UIKit.Text(footer, "LOCAL STATS", 11, Muted, FontStyles.Bold, TextAlignmentOptions.MidlineRight, "Source")
                     .characterSpacing = 3f;
            }

            // A new board replaces an animation still running from the previous one.
            if (anim != null) StopCoroutine(anim);
            anim = StartCoroutine(Animate());
        }

        // ----------------------------------------------------------------

        static Transform StatsGroup(Transform parent)
        {
            var g = UIKit.Rect(parent, "Stats");
            UIKit.HL(g, 0f, align: TextAnchor.MiddleCenter);
            // 622 = 96+120+120+136+150, the header's five preferred widths - no
            // slack, no dead edge on either the header or the rows they mirror.
            UIKit.LE(g, 622f, 622f, 0f, -1f, -1f, -1f);
            return g;
        }

        void ColumnLabel(Transform parent, string text, float width, TextAlignmentOptions align, bool flex = false)
        {
            var tmp = UIKit.Text(parent, text, 11, Muted, FontStyles.Bold, align, "Col");
            tmp.characterSpacing = 4f;

            // a flexible label takes the leftover width instead of a fixed size
            if (flex) UIKit.LE(tmp, 80f, -1f, 1f, -1f, -1f, -1f);
            else UIKit.LE(tmp, width, width, 0f, -1f, -1f, -1f);
        }

        void Stat(Transform parent, string value, float width, float size, bool leader)
        {
            // a number nobody leads with stays visible but stops shouting - so the
            // bright cells mean something
            var t = UIKit.Text(parent, value, size, leader ? Color.white : Dim, FontStyles.Bold, TextAlignmentOptions.Center, "Stat");
            UIKit.LE(t, width, width, 0f, -1f, -1f, -1f);
        }

        void AccuracyCell(Transform parent, float acc, float size, bool leader)
        {
            // the number above a small bar
            var box = UIKit.Rect(parent, "Accuracy");
            UIKit.VL(box, 5f, 0, 0, 0, 0, TextAnchor.MiddleCenter, false, false);
            UIKit.LE(box, ColAcc, ColAcc, 0f, -1f, -1f, -1f);

            // Negative accuracy shows a dash. Otherwise the value is rounded to a whole percent,
            // so 0.456 shows 46%.
            string pct = acc < 0 ? "—" : Mathf.RoundToInt(acc * 100f) + "%";
            var number = UIKit.Text(box, pct, size, acc < 0 ? Muted : leader ? Color.white : Dim, FontStyles.Bold, TextAlignmentOptions.Center, "Value");
            UIKit.LE(number, 110f, 110f, 0f, -1f, -1f, -1f);

            var track = UIKit.Box(box, Line, 2, "Bar");
            UIKit.LE(track, 90f, 90f, 0f, 4f, 4f, 0f);

            // Zero accuracy gets no fill at all, not a zero-width sliver.
            if (acc > 0)
            {
                var fill = UIKit.Box(track.transform, leader ? Accent : Muted, 2, "Fill");
                var fr = fill.rectTransform;
                fr.anchorMin = Vector2.zero;
                // Clamped so a value above 1 cannot push the fill past its track.
                fr.anchorMax = new Vector2(Mathf.Clamp01(acc), 1f);
                fr.offsetMin = fr.offsetMax = Vector2.zero;
            }
        }

        void Tag(Transform parent, string text)
        {
            var box = UIKit.Box(parent, Accent, radius: 5, name: "Tag");
            UIKit.HL(box, pl: 7, pr: 7, pt: 2, pb: 2, align: TextAnchor.MiddleCenter);
            UIKit.Text(box.transform, text, 11, AccText, FontStyles.Bold, TextAlignmentOptions.Center, "TagText")
                 .characterSpacing = 3f;
        }

        // ----------------------------------------------------------------

        IEnumerator Animate()
        {
            // Hidden at the start, so the first frame does not flash at full opacity before the
            // fade begins.
            rootGroup!.alpha = 0f;

            float t = 0f;
            while (t < 1f)
            {
                // Measured from shownAt in real time, so the fade keeps going while timeScale is
                // 0. The panel fades in over 0.22 s.
                t = Mathf.Clamp01((Time.realtimeSinceStartup - shownAt) / 0.22f);
                // Quadratic ease-out. For example, at t = 0.5 the alpha is already 0.75.
                float e = 1f - (1f - t) * (1f - t);
                rootGroup.alpha = e;
                if (panel != null) panel.localScale = Vector3.one * Mathf.Lerp(0.96f, 1f, e);
                Tick();
                yield return null;
            }

            // Rows start only after the panel has fully faded in, each 0.05 s after the one
            // before. The tenth row starts 0.45 s after the first.
            for (int i = 0; i < rowGroups.Count; i++)
                StartCoroutine(FadeRow(rowGroups[i], i * 0.05f));

            // stay open until Hide() is called - this only counts down
            while (visible)
            {
                Tick();
                yield return null;
            }
        }

        IEnumerator FadeRow(CanvasGroup g, float delay)
        {
            float start = Time.realtimeSinceStartup + delay;
            // Destroying the row makes the group compare as null, which ends the loop. A board
            // torn down mid-fade therefore stops its row coroutines.
            while (g != null)
            {
                float t = Mathf.Clamp01((Time.realtimeSinceStartup - start) / 0.2f);
                g.alpha = 1f - (1f - t) * (1f - t);
                if (t >= 1f) yield break;
                yield return null;
            }
        }

        void Tick()
        {
            try
            {
                // Real time, so a stopped timeScale doesn't stop the countdown
                float left = Mathf.Max(0f, duration - (Time.realtimeSinceStartup - shownAt));
                // Rounding up means the counter shows 0 only once time has fully run out. For
                // example, 4.2 s left shows 5.
                if (countdownText != null) countdownText.text = Mathf.CeilToInt(left).ToString();

                // the bar shrinks with the remaining time
                if (countdownFill != null)
                    countdownFill.anchorMax = new Vector2(Mathf.Clamp01(left / duration), 1f);
            }
            catch { /* tmp may be mid-destroy */ }
        }

        void Hide()
        {
            // Calling Hide again, or before any canvas exists, does nothing.
            if (!visible || rootGroup == null) return;
            visible = false;
            // Stopping Animate stops the countdown, so the bar freezes during the fade-out.
            if (anim != null) StopCoroutine(anim);
            anim = StartCoroutine(FadeOut());
        }

        IEnumerator FadeOut()
        {
            float start = Time.realtimeSinceStartup;
            // Fading from the current alpha avoids a jump when Hide comes before the fade-in has
            // finished.
            float from = rootGroup!.alpha;
            while (true)
            {
                float t = Mathf.Clamp01((Time.realtimeSinceStartup - start) / 0.18f);
                rootGroup.alpha = Mathf.Lerp(from, 0f, t);
                if (t >= 1f) break;
                yield return null;
            }
            // Children are destroyed only after the fade has reached zero.
            ClearPanel();
        }

        // ----------------------------------------------------------------

        void EnsureCanvas()
        {
            // Once found, fonts are kept in UIKit. A lookup that found nothing is tried again on
            // the next build.
            if (UIKit.Font == null) UIKit.Font = FindFont(bold: false);
            if (UIKit.BoldFont == null) UIKit.BoldFont = FindFont(bold: true);

            // Rebuild if the canvas or its root has been destroyed.
            if (canvasGO != null && root != null) return;

            canvasGO = new GameObject("Scoreboard Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            var canvas = canvasGO.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this overlay above the game's own canvases.
            canvas.sortingOrder = 29000;

            var scaler = canvasGO.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scaling blends width and height equally against 1920×1080, so the 1060 px panel
            // keeps its proportion on other aspect ratios.
            scaler.matchWidthOrHeight = 0.5f;

            // The canvas outlives scene loads, so a round change does not destroy a board that is
            // still showing.
            DontDestroyOnLoad(canvasGO);

            root = UIKit.Rect(canvasGO.transform, "Root");
            UIKit.Stretch(root);
            rootGroup = root.gameObject.AddComponent<CanvasGroup>();
            rootGroup.alpha = 0f;
            // The board only displays. It never takes clicks or blocks input to the game beneath
            // it.
            rootGroup.interactable = false;
            rootGroup.blocksRaycasts = false;
        }

        void ClearPanel()
        {
            // References into the old panel are dropped first, so Tick and Hide do not touch
            // objects that are being destroyed.
            rowGroups.Clear();
            panel = null;
            countdownFill = null;
            countdownText = null;
            if (root == null) return;

            // Children are destroyed from the last index down. Destroy takes effect at the end of
            // the frame, so the count does not change during the loop.
            for (int i = root.childCount - 1; i >= 0; i--)
                Destroy(root.GetChild(i).gameObject);

            // a fresh board is always a fade-in, so start faded
            if (rootGroup != null) rootGroup.alpha = 0f;
        }

        // Prefer the game's own Gravity fonts, then LiberationSans, then TMP's default.
        static TMP_FontAsset? FindFont(bool bold)
        {
            // Each list keeps the wanted weight first, then falls back to the other Gravity
            // weights.
            string[] order = bold
                ? new[] { "Gravity-Bold SDF", "Gravity-Regular SDF", "Gravity-Book SDF" }
                : new[] { "Gravity-Book SDF", "Gravity-Regular SDF", "Gravity-Bold SDF" };

            try
            {
                // FindObjectsOfTypeAll also returns assets that are loaded but not in the scene,
                // which is where the game's fonts are.
                var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach (var name in order)
                {
                    var f = all.FirstOrDefault(a => a != null && a.name == name);
                    if (f != null) return f;
                }
                var fallback = all.FirstOrDefault(a => a != null && a.name == "LiberationSans SDF");
                if (fallback != null) return fallback;
            }
            catch { }

            // This is reached when nothing matched or the search threw. A null result leaves
            // TextMeshPro to use its own default.
            try { return TMP_Settings.defaultFontAsset; }
            catch { return null; }
        }

        // Parses a hex colour; magenta if it doesn't parse.
        static Color Hex(string hex, float alpha = 1f)
        {
            // A colour that fails to parse shows up as magenta instead of failing silently.
            if (!ColorUtility.TryParseHtmlString(hex, out var c)) c = Color.magenta;
            c.a = alpha;
            return c;
        }

        // ----------------------------------------------------------------

        struct PlayerView
        {
            public string Name;
            public string TeamName;
            public string Initial;
            public Color Color;
            public bool Local;

            internal static PlayerView Get(int playerId)
            {
                // Defaults used when the player cannot be found: a numbered name, the caption
                // "Left" and a neutral grey.
                var v = new PlayerView { Name = $"Player {playerId + 1}", TeamName = "Left", Color = new Color(0.45f, 0.48f, 0.55f) };

                Player? p = null;
                try { p = PlayerManager.instance?.players?.FirstOrDefault(x => x != null && x.playerID == playerId); }
                catch { /* no lobby */ }

                if (p != null)
                {
                    bool bot = IsBot(p);

                    // Bots are never treated as the local player, even though the local client may
                    // own their view.
                    try { v.Local = !bot && p.data != null && p.data.view != null && p.data.view.IsMine; } catch { }

                    // Bots get a numbered bot name. Humans use their network nickname, or keep the
                    // default name when there is none.
                    v.Name = !bot ? NetworkName(p) ?? v.Name : $"Bot {playerId + 1}";

                    // The team id is the fallback skin index when colorID throws.
                    int skinId = p.teamID;
                    try { skinId = p.colorID(); } catch { }
                    try
                    {
                        var skin = ExtraPlayerSkins.GetPlayerSkinColors(skinId);
                        if (skin != null) // winText is the saturated player colour, readable on any panel
                        {
                            v.Color = skin.winText;
                            // Alpha is forced to 1 so the stripe and avatar are never see-through.
                            v.Color.a = 1f;
                        }
                    }
                    catch { /* default stays */ }

                    try { v.TeamName = ExtraPlayerSkins.GetTeamColorName(skinId); }
                    catch { v.TeamName = $"Team {p.teamID + 1}"; }

                    // A skin with no colour name falls back to a numbered team.
                    if (string.IsNullOrEmpty(v.TeamName)) v.TeamName = $"Team {p.teamID + 1}";
                }

                // Long nicknames are cut so the columns stay readable.
                v.Name = v.Name.Trim();
                // The name is trimmed before truncation, so the 28-character limit counts visible
                // characters rather than padding.
                if (v.Name.Length > 28) v.Name = v.Name.Substring(0, 28);

                v.Initial = InitialOf(v.Name);
                return v;
            }

            static string? NetworkName(Player p)
            {
                try
                {
                    // Offline play has no nicknames, so this returns null and the caller keeps the
                    // default name.
                    if (PhotonNetwork.OfflineMode) return null;
                    var owner = p.data?.view?.Owner;
                    return string.IsNullOrWhiteSpace(owner?.NickName) ? null : owner!.NickName;
                }
                catch { return null; }
            }

            static bool IsBot(Player p)
            {
                try
                {
                    // Includes inactive children, so a bot whose AI component is disabled is still
                    // recognised.
                    foreach (var behaviour in p.GetComponentsInChildren<MonoBehaviour>(true))
                        if (behaviour != null && behaviour.GetType().Name.StartsWith("PlayerAI", StringComparison.Ordinal))
                            return true;
                }
                catch { /* default to human */ }
                return false;
            }

            // First letter or digit the font can draw, upper-cased; "?" if there is none.
            static string InitialOf(string name)
            {
                string s = name ?? "";
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (!char.IsLetterOrDigit(c)) continue;
                    char u = char.ToUpperInvariant(c);
                    // Characters the font atlas lacks are skipped, so the avatar never shows a
                    // missing-glyph box.
                    try { if (UIKit.Font != null && !UIKit.Font.HasCharacter(u)) continue; }
                    catch { /* atlas unavailable - keep the glyph */ }
                    return u.ToString();
                }
                // Used when the name contains no letter or digit that the font can draw.
                return "?";
            }
        }
    }
}
