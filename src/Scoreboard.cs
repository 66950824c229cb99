/*
 * Draws a full-screen stats overlay as a Unity UI canvas built in code, and redraws it from
 * scratch on each change. Show builds the canvas once, activates it and calls Refresh. Refresh
 * throws away the previous content object, reads Tracker's per-player, per-team and per-round
 * records, sorts the players and resolves their display names. It then lays out the header, one of
 * two pages, and either a footer or the end-of-game choice bar. Static fields carry state between
 * calls: the current tab, the title, the game-over flag, the host role and the last choice index
 * drawn, which PollChoice compares with RwfEndScreen on the host to trigger a redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnboundLib;
using UnboundLib.Extensions;
using UnboundLib.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace RoundsMatchStats
{
    // The running match, and the end of it.
    //
    // The canvas scales with the screen size against a 1920x1080 reference, halfway
    // between matching width and height.
    internal static class Scoreboard
    {
        /// <summary>
        /// Panel size in reference pixels, and the inset used around tables; Margin also serves as
        /// the row pitch of the timeline.
        /// </summary>
        const float W = 1760f, H = 980f, Margin = 40f;
        /// <summary>
        /// Width of every table: 1760 - 2 * 40 = 1680.
        /// </summary>
        const float TableW = W - 2f * Margin;
        /// <summary>
        /// Height reserved at the panel's bottom for the choice bar; its separator sits at 980 -
        /// 130 + 4 = 854.
        /// </summary>
        const float ChoiceBarH = 130f;

        /// <summary>
        /// Canvas root, kept across scene loads; Visible and Refresh treat null as not built yet.
        /// </summary>
        static GameObject root;
        static RectTransform panel;
        /// <summary>
        /// Child of the panel holding everything Refresh draws, so a redraw only has to destroy
        /// this one object.
        /// </summary>
        static GameObject content;
        /// <summary>
        /// Font picked at build time; when it is null, NewText leaves TextMeshPro's default font in
        /// place.
        /// </summary>
        static TMP_FontAsset font;
        static int tab;          // 0 players, 1 rounds
        static bool gameOver;   // show the continue / rematch / exit choice
        /// <summary>
        /// Set only through ShowGameOver; ChoiceBar asks RwfEndScreen for choices only when this is
        /// true.
        /// </summary>
        static bool isHost;
        static string hostName;

        /// <summary>
        /// Parsed once from hex strings; Hex replaces the alpha, so PanelBg is 98% opaque and the
        /// others are fully opaque.
        /// </summary>
        static readonly Color PanelBg = Hex("0D1017", 0.98f);
        static readonly Color Border = Hex("2B3345");
        static readonly Color Gold = Hex("F5C542");
        static readonly Color GoldDeep = Hex("E8892B");
        static readonly Color Bad = Hex("FF7A7A");
        static readonly Color TextMain = Hex("EEF1F6");
        static readonly Color TextDim = Hex("8A93A6");
        static readonly Color HeaderBg = Hex("1A2030");
        static readonly Color CardBg = Hex("161B26");
        static readonly Color TabIdle = Hex("1C2230");

        internal static bool Visible => root != null && root.activeSelf;
        internal static bool GameOver => gameOver;

        // The end of the whole game. Full results, plus the choice, which only exists
        // on the host: a client has no say in what the host does next.
        internal static void ShowGameOver(bool host, string name)
        {
            // Set before Show so the first Refresh already uses the game-over layout: at most four
            // awards, a shorter timeline, the choice bar and the "Winner:" wording.
            gameOver = true;
            isHost = host;
            hostName = name;
            // The end screen always opens on the players page.
            tab = 0;
            Show("MATCH STATS");
        }

        /// <summary>
        /// Only clears the flag; the layout changes on the next Refresh or Show.
        /// </summary>
        internal static void EndGameOver() => gameOver = false;

        // Polled because there is no event when the host just moves the marker.
        internal static void PollChoice()
        {
            // Clients never poll, because their waiting line does not depend on the marker.
            if (!gameOver || !isHost) return;
            int current = RwfEndScreen.Current;
            // ChoiceBar writes shownChoice during each redraw, so this redraws only when the
            // marker has moved since the last one.
            if (current != shownChoice) Refresh();
        }

        static string title = "MATCH STATS";
        /// <summary>
        /// -2 before any choice bar has been drawn, -1 after the waiting line, otherwise the index
        /// that was highlighted.
        /// </summary>
        static int shownChoice = -2;

        internal static void Show(string newTitle)
        {
            // Any exception is logged once under its key instead of reaching the caller.
            try
            {
                title = newTitle;
                // Build must come first: Refresh returns at once while root is null.
                Build();
                root.SetActive(true);
                Refresh();
            }
            catch (Exception e) { MatchStatsPlugin.LogOnce("scoreboard", e); }
        }

        internal static void Hide()
        {
            if (root != null) root.SetActive(false);
        }

        internal static void NextTab()
        {
            // There are two pages, so this flips between 0 and 1.
            tab = (tab + 1) % 2;
            Refresh();
        }

        static void SetTab(int t)
        {
            tab = t;
            Refresh();
        }

        // ----------------------------------------------------------------- build

        static void Build()
        {
            // Built only once; later calls reuse the same canvas and only replace content.
            if (root != null) return;
            font = FindFont();

            root = new GameObject("MatchStatsScoreboard");
            // Survives scene changes, so the same overlay object lasts from match to match.
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the overlay above screen-space canvases with a lower
            // order.
            canvas.sortingOrder = 1000;

            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 0.5 blends the two in log space, so a 2560x1080 screen gets a scale of
            // 2^((log2(2560/1920) + 0) / 2), about 1.15.
            scaler.matchWidthOrHeight = 0.5f;

            // Needed for the tab and choice Buttons to receive clicks.
            root.AddComponent<GraphicRaycaster>();

            // Siblings draw in creation order: the screen dim first, then the border, then the
            // panel on top.
            var dim = NewImage(root.transform, "Dim", Color.black);
            dim.color = new Color(0f, 0f, 0f, 0.6f);
            Stretch(dim.rectTransform);

            var border = NewImage(root.transform, "Border", Border);
            // Three pixels larger than the panel and centred behind it, which leaves a 1.5 px
            // outline on each side.
            Center(border.rectTransform, W + 3f, H + 3f);
            var bg = NewImage(root.transform, "Panel", PanelBg);
            panel = bg.rectTransform;
            Center(panel, W, H);

            // gold rule along the top, like a title bar
            var rule = NewImage(panel, "Accent", Gold);
            Place(rule.rectTransform, 0f, 0f, W, 5f);

            // Built hidden; Show activates it.
            root.SetActive(false);
        }

        static TMP_FontAsset FindFont()
        {
            // Reuses the font of any existing TextMeshPro text so the overlay matches the game's
            // lettering; FindObjectsOfTypeAll also returns inactive objects.
            foreach (var text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
                if (text != null && text.font != null) return text.font;
            var any = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // Fallback is the first loaded font asset of any kind, or null when there is none.
            return any.Length > 0 ? any[0] : null;
        }

        internal static void Refresh()
        {
            if (root == null) return;
            try
            {
                // Destroy is deferred to the end of the frame, so old and new content briefly
                // coexist; the new object is a later sibling and draws on top.
                if (content != null) UnityEngine.Object.Destroy(content);
                content = new GameObject("Content", typeof(RectTransform));
                var rt = content.GetComponent<RectTransform>();
                rt.SetParent(panel, false);
                Stretch(rt);

                // Ordered by the team's rounds won, then kills, then damage dealt.
                var rows = Tracker.Stats.Values
                    .OrderByDescending(s => TeamRounds(s.teamID))
                    .ThenByDescending(s => s.kills)
                    .ThenByDescending(s => s.dealt)
                    .ToList();

                // Names are resolved once per redraw and passed to every section, so clash
                // suffixes match between the table, the awards and the header.
                var names = Names(rows);

                Header(rows, names);
                // Checked before the pages because both take maxima over rows, and Max throws on
                // an empty sequence.
                if (rows.Count == 0)
                    NewText(rt, "Empty", "No match data yet. Stats start counting when a game starts.",
                        0f, 320f, W, Margin, 26f, TextAlignmentOptions.Center, TextDim);
                else if (tab == 0) PlayersPage(rt, rows, names);
                else RoundsPage(rt, rows, names);

                // The choice bar replaces the footer; both put their key hints at the same height,
                // H - 42.
                if (gameOver) ChoiceBar(rt);
                else
                    NewText(rt, "Footer", $"[{MatchStatsPlugin.SwitchTabKey.Value}]  switch page        [{MatchStatsPlugin.ToggleKey.Value}]  close",
                        0f, H - 42f, W, 30f, 19f, TextAlignmentOptions.Center, TextDim);
            }
            catch (Exception e) { MatchStatsPlugin.LogOnce("render", e); }
        }

        static void Header(List<PlayerStats> rows, Dictionary<int, string> names)
        {
            Transform p = content.transform;

            var heading = NewText(p, "Title", "<b>" + title + "</b>", 0f, 20f, W, 70f, 54f,
                TextAlignmentOptions.Center, Color.white);
            heading.characterSpacing = 6f;
            heading.enableVertexGradient = true;
            // Vertical gradient from gold top corners to deep orange bottom corners.
            heading.colorGradient = new VertexGradient(Gold, Gold, GoldDeep, GoldDeep);

            var leader = WinnerLine(rows, names);
            if (leader != null)
                NewText(p, "Winner", leader, 0f, 90f, W, Margin, 28f, TextAlignmentOptions.Center, TextMain);

            // Two 230 px tabs with a 20 px gap span 640 to 870 and 890 to 1120, centred on 880,
            // which is half of W.
            TabButton(p, 0, "PLAYERS", 640f);
            TabButton(p, 1, "ROUNDS", 890f);
        }

        static void TabButton(Transform parent, int index, string label, float x)
        {
            bool on = tab == index;
            var back = NewImage(parent, "Tab" + index, on ? Gold : TabIdle);
            // NewImage turns raycasts off; a tab is an image that has to catch the click.
            back.raycastTarget = true;
            Place(back.rectTransform, x, 146f, 230f, 46f);

            var button = back.gameObject.AddComponent<Button>();
            button.targetGraphic = back;
            // A click sets the tab and redraws, which also recolours both tabs.
            button.onClick.AddListener(() => SetTab(index));

            var text = NewText(back.transform, "Label", "<b>" + label + "</b>", 0f, 0f, 230f, 46f, 22f,
                TextAlignmentOptions.Center, on ? Hex("151515") : TextDim);
            text.characterSpacing = 4f;
        }

        // One button per choice, so they can be clicked as well as picked with the keys:
        // the panel takes clicks anyway, which is exactly how the tab buttons work.
        static void ChoiceBar(Transform p)
        {
            // Thin separator across the table width at the top of the reserved bar.
            var line = NewImage(p, "ChoiceLine", Border);
            Place(line.rectTransform, Margin, H - ChoiceBarH + 4f, TableW, 2f);

            string keys = $"[{MatchStatsPlugin.SwitchTabKey.Value}]  switch page        [{MatchStatsPlugin.ToggleKey.Value}]  hide stats";

            // The clients wait on the host's decision: they are told who is choosing.
            var choices = isHost ? RwfEndScreen.Choices : null;
            // Clients pass null here, and a host with no choices also gets the waiting line.
            if (choices == null || choices.Count == 0)
            {
                // Clean strips angle brackets so a name cannot open rich-text tags inside the bold
                // markup, and cuts the name to 18 characters.
                string who = string.IsNullOrEmpty(hostName) ? "the host" : Clean(hostName);
                NewText(p, "Waiting", $"Waiting for <b>{who}</b> to choose:  CONTINUE  /  REMATCH  /  EXIT",
                    0f, H - 108f, W, 50f, 28f, TextAlignmentOptions.Center, TextMain);
                NewText(p, "Keys", keys, 0f, H - 42f, W, 30f, 19f, TextAlignmentOptions.Center, TextDim);
                // Records that the waiting line, not a highlighted button, is on screen.
                shownChoice = -1;
                return;
            }

            int current = RwfEndScreen.Current;
            // Stored so that PollChoice can tell when the marker moves.
            shownChoice = current;

            // Buttons are 260 px wide with 28 px gaps and centred as a group: three choices need 3
            // * 260 + 2 * 28 = 836 px and start at (1760 - 836) / 2 = 462.
            float totalW = choices.Count * 260f + (choices.Count - 1) * 28f;
            float x = (W - totalW) / 2f;

            for (int i = 0; i < choices.Count; i++)
            {
                bool on = i == current;
                var back = NewImage(p, "Choice" + i, on ? Gold : TabIdle);
                back.raycastTarget = true;
                // A step of 288 is one button plus one gap.
                Place(back.rectTransform, x + i * 288f, H - ChoiceBarH + 20f, 260f, 60f);

                var button = back.gameObject.AddComponent<Button>();
                button.targetGraphic = back;
                // A copy per iteration, because the loop variable i is shared by every lambda
                // created in the loop and would read as choices.Count after it ends.
                int captured = i;
                button.onClick.AddListener(() => RwfEndScreen.Pick(captured));

                var text = NewText(back.transform, "Label", "<b>" + choices[i] + "</b>", 0f, 0f, 260f, 60f,
                    28f, TextAlignmentOptions.Center, on ? Hex("151515") : TextMain);
                text.characterSpacing = 5f;
            }

            NewText(p, "Keys",
                $"click, or W/S + Space        {keys}", 0f, H - 42f, W, 30f,
                19f, TextAlignmentOptions.Center, TextDim);
        }

        // ----------------------------------------------------------------- columns

        /// <summary>
        /// One column of the players table: the header, the number used for comparison, the text
        /// shown, and the direction of the highlight.
        /// </summary>
        readonly struct Col
        {
            public readonly string head;
            public readonly Func<PlayerStats, float> value;
            public readonly Func<PlayerStats, string> show;
            public readonly int good;   // which way the highlight points: 1 means more is better
            public Col(string h, Func<PlayerStats, float> v, Func<PlayerStats, string> s, int g) { head = h; value = v; show = s; good = g; }
        }

        /// <summary>
        /// Built fresh for each page. The value drives the highlight while show formats the cell,
        /// and the two can differ: ACC compares as 0 below 20 shots, so a few lucky shots never get
        /// gold, yet it displays a percentage from the first shot and shows "-" only at zero shots.
        /// </summary>
        static Col[] PlayerCols() => new[]
        {
            new Col("K",       s => s.kills,      s => s.kills.ToString(),        1),
            new Col("D",       s => s.deaths,     s => s.deaths.ToString(),      -1),
            new Col("K/D",     s => s.KD,         s => s.KD.ToString("0.0", CultureInfo.InvariantCulture), 1),
            new Col("DEALT",   s => s.dealt,      s => Num(s.dealt),              1),
            new Col("TAKEN",   s => s.taken,      s => Num(s.taken),             -1),
            new Col("TOP HIT", s => s.biggestHit, s => Num(s.biggestHit),         1),
            new Col("HEALED",  s => s.healed,     s => Num(s.healed),             1),
            new Col("BLOCKS",  s => s.blocks,     s => s.blocks.ToString(),       1),
            new Col("BLOCKED", s => s.bulletsBlocked, s => s.bulletsBlocked.ToString(), 1),
            new Col("ACC",     s => s.shots >= 20 ? s.Accuracy : 0f, s => s.shots == 0 ? "-" : Mathf.RoundToInt(s.Accuracy * 100f) + "%", 1),
            new Col("FLOOR",   s => s.floorDamage, s => Num(s.floorDamage),      -1),
            new Col("SELF",    s => s.selfDamage,  s => Num(s.selfDamage),       -1),
            new Col("SUICIDE", s => s.suicides,    s => s.suicides.ToString(),   -1),
            new Col("CARDS",   s => s.cards,       s => s.cards.ToString(),       1),
            new Col("STREAK",  s => s.bestStreak,  s => s.bestStreak.ToString(),  1),
        };

        static void PlayersPage(Transform p, List<PlayerStats> rows, Dictionary<int, string> names)
        {
            var cols = PlayerCols();
            // A 300 px name column leaves 1380 px for 15 columns of 92 px each.
            float gridW = TableW - 300f;
            float colW = gridW / cols.Length;
            float y = 220f;

            var head = NewImage(p, "HeadRow", HeaderBg);
            Place(head.rectTransform, Margin, y, TableW, 38f);
            HeadText(p, "PLAYER", Margin + 18f, y, 300f, TextAlignmentOptions.MidlineLeft);
            for (int c = 0; c < cols.Length; c++)
                HeadText(p, cols[c].head, Margin + 300f + c * colW, y, colW, TextAlignmentOptions.Center);
            y += 42f;

            // Best value per column, across the rows actually shown: that is what gets gold.
            var best = new float[cols.Length];
            // The maximum is taken whatever the direction: for a column where less is better, the
            // highest value is the one marked, in the Bad colour.
            for (int c = 0; c < cols.Length; c++) best[c] = rows.Max(cols[c].value);

            // Rows shrink to fit 414 px: up to 9 players keep 46 px, and 12 players get 34.5 px.
            float rowH = Mathf.Min(46f, 414f / rows.Count);
            for (int r = 0; r < rows.Count; r++)
            {
                var stats = rows[r];
                var color = PlayerColor(stats.playerID);
                RowBase(p, r, y, rowH, color, IsLocal(stats.playerID));

                NewText(p, "Name", "<b>" + names[stats.playerID] + "</b>", Margin + 18f, y, 282f, rowH, 26f,
                    TextAlignmentOptions.MidlineLeft, Readable(color));

                for (int c = 0; c < cols.Length; c++)
                {
                    float v = cols[c].value(stats);
                    var col = TextMain;
                    string shown = cols[c].show(stats);

                    // A highlight needs a positive value equal to the column's best and more than
                    // one row, so tied leaders all light up and a lone player gets none;
                    // Approximately absorbs float error in derived values such as K/D.
                    if (cols[c].good != 0 && v > 0f && Mathf.Approximately(v, best[c]) && rows.Count > 1)
                    {
                        col = cols[c].good > 0 ? Gold : Bad;
                        shown = "<b>" + shown + "</b>";
                    }
                    NewText(p, "Cell", shown, Margin + 300f + c * colW, y, colW, rowH, 25f,
                        TextAlignmentOptions.Center, col);
                }
                y += rowH;
            }

            // Awards start 26 px below the last row.
            Awards(p, rows, names, y + 26f);
        }

        /// <summary>
        /// One awarded title: the winning player and the text shown beside their name.
        /// </summary>
        struct AwardResult
        {
            public string label;
            public int playerID;
            public string detail;
        }

        static void Awards(Transform p, List<PlayerStats> rows, Dictionary<int, string> names, float y)
        {
            var won = new List<AwardResult>();

            // The call order sets priority: when more awards are won than fit, the ones added last
            // are dropped.
            Award(won, rows, "MOST DAMAGE",    s => s.dealt,          1, s => Num(s.dealt) + " dealt");
            Award(won, rows, "PUNCHING BAG",   s => s.taken,          1, s => Num(s.taken) + " taken");
            Award(won, rows, "THE WALL",       s => s.bulletsBlocked, 1, s => s.bulletsBlocked + " bullets blocked");
            // Accuracy is a fraction, so its bar is a tiny positive number instead of 1; under 20
            // shots the score is 0 and cannot win.
            Award(won, rows, "SHARPSHOOTER",   s => s.shots >= 20 ? s.Accuracy : 0f, 0.0001f, s => Mathf.RoundToInt(s.Accuracy * 100f) + "% accuracy");
            Award(won, rows, "MEDIC",          s => s.healed,         1, s => Num(s.healed) + " healed");
            Award(won, rows, "FLOOR IS LAVA",  s => s.floorDamage,    1, s => Num(s.floorDamage) + " floor damage");
            Award(won, rows, "OOPS",           s => s.selfDamage,     1, s => Num(s.selfDamage) + " self damage");
            // Streaks below 3 score 0 and so never qualify.
            Award(won, rows, "RAMPAGE",        s => s.bestStreak >= 3 ? s.bestStreak : 0, 1, s => s.bestStreak + " kills in a row");
            Award(won, rows, "CARD HOARDER",   s => s.cards,          1, s => s.cards + " cards");

            if (won.Count == 0) return;

            // Two rows hold eight; at the end of the game the choice bar leaves room for one row.
            int maxAwards = gameOver ? 4 : 8;
            // There are nine candidates, so at most one is trimmed outside the end screen and up
            // to five are trimmed on it.
            if (won.Count > maxAwards) won.RemoveRange(maxAwards, won.Count - maxAwards);

            var head = NewText(p, "AwardsHead", "<b>AWARDS</b>", Margin, y, TableW, 28f, 22f,
                TextAlignmentOptions.MidlineLeft, Gold);
            head.characterSpacing = 6f;
            y += 36f;

            // Four cards per row with 16 px gaps: (1680 - 48) / 4 = 408 px each.
            float cardW = (TableW - 3f * 16f) / 4f;
            for (int i = 0; i < won.Count; i++)
            {
                float x = Margin + (i % 4) * (cardW + 16f);
                // Rows are 88 px apart, so index 5 lands in the second column of the second row.
                float cy = y + (i / 4) * 88f;
                var a = won[i];
                var color = PlayerColor(a.playerID);

                var card = NewImage(p, "Card", CardBg);
                Place(card.rectTransform, x, cy, cardW, 76f);
                // a strip in the player's colour, so the card is theirs
                var strip = NewImage(card.transform, "Strip", color);
                Place(strip.rectTransform, 0f, 0f, 5f, 76f);

                var label = NewText(card.transform, "Label", "<b>" + a.label + "</b>", 20f, 8f, cardW - 30f, 26f,
                    18f, TextAlignmentOptions.MidlineLeft, Gold);
                label.characterSpacing = 3f;
                // Name and detail share one line: the name on the left 52% of the card, the detail
                // right-aligned across it.
                NewText(card.transform, "Who", "<b>" + names[a.playerID] + "</b>", 20f, 36f, cardW * 0.52f, 32f,
                    24f, TextAlignmentOptions.MidlineLeft, Readable(color));
                NewText(card.transform, "Detail", a.detail, 20f, 36f, cardW - 36f, 32f, 19f,
                    TextAlignmentOptions.MidlineRight, TextDim);
            }
        }

        /// <summary>
        /// Picks a single top scorer at or above min. bestScore starts at 0, so only positive
        /// scores can win. A new leader clears the tie flag and an equal score sets it: scores 5,
        /// 5, 7 end with 7 untied, while 7, 5, 7 end tied and give no award.
        /// </summary>
        static void Award(List<AwardResult> list, List<PlayerStats> rows, string label, Func<PlayerStats, float> score, float min, Func<PlayerStats, string> detail)
        {
            PlayerStats best = null;
            float bestScore = 0f;
            bool tie = false;
            foreach (var s in rows)
            {
                float v = score(s);
                if (v > bestScore) { best = s; bestScore = v; tie = false; }
                else if (best != null && Mathf.Approximately(v, bestScore)) tie = true;
            }
            // A tie, or nobody above the bar, means no award at all: a shared one would not say anything.
            if (best == null || bestScore < min || tie) return;
            list.Add(new AwardResult { label = label, playerID = best.playerID, detail = detail(best) });
        }

        static void RoundsPage(Transform p, List<PlayerStats> rows, Dictionary<int, string> names)
        {
            // Sum of points won across all teams, used as the count of decided points for both the
            // lost count and the percentage.
            int played = Tracker.Teams.Values.Sum(t => t.pointsWon);   // points that have been decided

            // one row per TEAM: a team of two players scores as one
            var teams = new List<TeamRow>();
            // Grouped by team ID: the first member supplies the colour, and any local member marks
            // the whole row.
            foreach (var members in rows.GroupBy(s => s.teamID))
            {
                var row = new TeamRow
                {
                    teamID = members.Key,
                    name = string.Join(" & ", members.Select(s => names[s.playerID]).ToArray())
                };
                row.color = PlayerColor(members.First().playerID);
                row.local = members.Any(s => IsLocal(s.playerID));

                // A team missing from Tracker.Teams keeps zero points and zero clean rounds, but
                // TeamRounds still falls back to a member's count.
                if (Tracker.Teams.TryGetValue(members.Key, out var tt))
                {
                    row.points = tt.pointsWon;
                    row.clean = tt.cleanRounds;
                }
                row.rounds = TeamRounds(members.Key);
                // Every decided point this team did not win counts as lost: 9 decided and 4 won
                // gives 5, clamped at 0.
                row.lost = Mathf.Max(0, played - row.points);
                teams.Add(row);
            }
            // Ordered by rounds won, then points won.
            teams = teams.OrderByDescending(t => t.rounds).ThenByDescending(t => t.points).ToList();

            var cols = new[] { "ROUNDS WON", "POINTS WON", "POINTS LOST", "POINT WIN %", "CLEAN SWEEPS" };
            // A 420 px name column leaves 1260 px, so each of the five columns is 252 px.
            float gridW = TableW - 420f;
            float colW = gridW / cols.Length;
            float y = 220f;

            var head = NewImage(p, "HeadRow", HeaderBg);
            Place(head.rectTransform, Margin, y, TableW, 38f);
            // The header says TEAM only when some team has more than one player.
            HeadText(p, rows.GroupBy(s => s.teamID).Any(g => g.Count() > 1) ? "TEAM" : "PLAYER", Margin + 18f, y, 420f, TextAlignmentOptions.MidlineLeft);
            for (int c = 0; c < cols.Length; c++)
                HeadText(p, cols[c], Margin + 420f + c * colW, y, colW, TextAlignmentOptions.Center);
            y += 42f;

            // Teams cannot be empty here, because Refresh only reaches this page with at least one
            // row.
            int bestRounds = teams.Max(t => t.rounds);
            int bestWon = teams.Max(t => t.points);

            // Fits the teams into 300 px: up to 6 teams keep 46 px rows.
            float rowH = Mathf.Min(46f, 300f / teams.Count);
            for (int i = 0; i < teams.Count; i++)
            {
                var t = teams[i];
                RowBase(p, i, y, rowH, t.color, t.local);

                NewText(p, "Name", "<b>" + t.name + "</b>", Margin + 18f, y, 402f, rowH, 26f,
                    TextAlignmentOptions.MidlineLeft, Readable(t.color));

                // Share of all decided points: 3 of 8 gives 38%, and "-" shows before any point is
                // decided.
                string pct = played == 0 ? "-" : Mathf.RoundToInt(100f * t.points / played) + "%";
                string[] cells = { t.rounds.ToString(), t.points.ToString(), t.lost.ToString(), pct, t.clean.ToString() };
                for (int c = 0; c < cells.Length; c++)
                {
                    // Only the first two columns mark leaders, and tied leaders share the mark;
                    // bold applies even with one team, while gold needs at least two.
                    bool win = (c == 0 && t.rounds > 0 && t.rounds == bestRounds)
                            || (c == 1 && t.points > 0 && t.points == bestWon);
                    NewText(p, "Cell", win ? "<b>" + cells[c] + "</b>" : cells[c], Margin + 420f + c * colW, y, colW, rowH,
                        c < 2 ? 30f : 25f, TextAlignmentOptions.Center, win && teams.Count > 1 ? Gold : TextMain);
                }
                y += rowH;
            }

            Timeline(p, teams, y + 28f);
        }

        static void Timeline(Transform p, List<TeamRow> teams, float y)
        {
            // Keeps rounds with at least one point or a recorded winner; winner below 0 means the
            // round is undecided.
            var rounds = Tracker.Rounds.Where(r => r.points.Count > 0 || r.winner >= 0).ToList();
            if (rounds.Count == 0) return;

            var head = NewText(p, "TimelineHead", "<b>POINT BY POINT</b>", Margin, y, TableW, 28f, 22f,
                TextAlignmentOptions.MidlineLeft, Gold);
            head.characterSpacing = 6f;
            NewText(p, "TimelineHint", "each square is one point, coloured by who won it", Margin, y, TableW, 28f,
                18f, TextAlignmentOptions.MidlineRight, TextDim);
            y += 38f;

            // Team lookup for square colours; a team not in the table gets grey squares.
            var byId = teams.ToDictionary(t => t.teamID);

            // One line per round; at the end of the game the choice bar takes the bottom.
            float bottom = gameOver ? H - 136f : H - 60f;
            // Rows fit at the 40 px pitch: with y at 500 and no game over, (920 - 500) / 40 gives
            // 10, and at least 1 is kept.
            int per = Mathf.Max(1, Mathf.FloorToInt((bottom - y) / Margin));
            // A long match gets two columns instead of a page you scroll, which you cannot do here.
            int columns = rounds.Count > per ? 2 : 1;
            // With per at 10, 15 rounds fill two columns, and 25 rounds also show only 20,
            // starting from round 6.
            int shown = per * columns;
            int first = Mathf.Max(0, rounds.Count - shown);   // a long match: only the most recent rounds fit
            // Two columns split the width around a 30 px gutter: (1680 - 30) / 2 = 825 px each.
            float colW = columns == 1 ? TableW : (TableW - 30f) / 2f;

            for (int i = first; i < rounds.Count; i++)
            {
                int at = i - first;
                // The first per rounds shown fill the left column and the rest fill the right.
                float x = Margin + (at / per) * (colW + 30f);
                float cy = y + (at % per) * Margin;
                var r = rounds[i];

                var band = NewImage(p, "Band", new Color(1f, 1f, 1f, at % 2 == 0 ? 0.03f : 0.06f));
                Place(band.rectTransform, x, cy, colW, 36f);

                bool done = r.winner >= 0;
                // The round number counts positions in the filtered list, and an undecided round
                // reads NOW in gold.
                NewText(p, "Round", "<b>" + (done ? "ROUND " + (i + 1) : "NOW") + "</b>", x + 14f, cy, 140f, 36f,
                    19f, TextAlignmentOptions.MidlineLeft, done ? TextDim : Gold);

                // Squares start 160 px into the band and step 32 px: a 26 px square plus a 6 px
                // gap.
                float px = x + 160f;
                foreach (int team in r.points)
                {
                    var color = byId.TryGetValue(team, out var tt) ? tt.color : Color.gray;
                    var dot = NewImage(p, "Pt", color);
                    Place(dot.rectTransform, px, cy + 5f, 26f, 26f);
                    px += 32f;
                }

                if (done && byId.TryGetValue(r.winner, out var w))
                {
                    // Clean means the winner took every point and there were at least two points.
                    bool clean = r.points.Count > 0 && r.points.All(t => t == r.winner) && r.points.Count > 1;
                    // The name fills the space after the last square: its width is the column's
                    // right edge minus px minus 28.
                    NewText(p, "Winner", "<b>" + w.name + "</b>"
                            + (clean ? "  <color=#" + ColorUtility.ToHtmlStringRGB(Gold) + ">CLEAN</color>" : ""),
                        px + 14f, cy, x + colW - px - 28f, 36f, 22f, TextAlignmentOptions.MidlineLeft, Readable(w.color));
                }
            }
        }

        // =========================================================== shared bits

        static void HeadText(Transform p, string text, float x, float y, float w, TextAlignmentOptions align)
        {
            var t = NewText(p, "Head", "<b>" + text + "</b>", x, y, w, 38f, 17f, align, TextDim);
            t.characterSpacing = 3f;
        }

        /// <summary>
        /// Draws a row background and a 6 px colour chip at its left edge; the local player's row
        /// gets a faint gold tint, and other rows alternate between two white alphas.
        /// </summary>
        static void RowBase(Transform p, int index, float y, float h, Color chip, bool local)
        {
            Color back = local
                ? new Color(Gold.r, Gold.g, Gold.b, 0.10f)   // your own row, so you can find it
                : new Color(1f, 1f, 1f, index % 2 == 0 ? 0.035f : 0.07f);
            var stripe = NewImage(p, "Row", back);
            Place(stripe.rectTransform, Margin, y + 2f, TableW, h - 4f);

            var tag = NewImage(p, "Chip", chip);
            Place(tag.rectTransform, Margin, y + 2f, 6f, h - 4f);
        }

        // Returns null unless somebody really is at the top of the whole game.
        static string WinnerLine(List<PlayerStats> rows, Dictionary<int, string> names)
        {
            if (rows.Count == 0) return null;

            int best = rows.Max(s => TeamRounds(s.teamID));
            // Stays null until some team has won a round.
            if (best <= 0) return null;   // nobody off the mark yet

            var leading = rows.Where(s => TeamRounds(s.teamID) == best).ToList();
            // All leaders must belong to one team, so teammates count as a single leader.
            if (leading.Select(s => s.teamID).Distinct().Count() != 1) return null;   // a tie is said nowhere

            // joined, so a 2v2 names both players instead of one of them twice
            string who = string.Join(" & ", leading.Select(s => Colored(s.playerID, names[s.playerID])).ToArray());
            // Says "Leading:" only while tracking is active and the game is not over.
            return (Tracker.Active && !gameOver ? "Leading: " : "Winner: ") + who;
        }

        // The team's own record first, otherwise the first of its players.
        static int TeamRounds(int teamID)
        {
            // The team record wins; without one, the first matching player's own count is used,
            // and 0 when there is none.
            if (Tracker.Teams.TryGetValue(teamID, out var t)) return t.roundsWon;
            var p = Tracker.Stats.Values.FirstOrDefault(x => x.teamID == teamID);
            return p != null ? p.roundsWon : 0;
        }

        /// <summary>
        /// Rounds first, then adds thousands separators: 12345.6 shows as "12,346".
        /// </summary>
        static string Num(float v) => Mathf.RoundToInt(v).ToString("N0", CultureInfo.InvariantCulture);

        static Player Find(int playerID)
        {
            // Null when there is no PlayerManager or no player with that ID.
            return PlayerManager.instance == null ? null
                : PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == playerID);
        }

        // Only online: a player whose view is ours and who is not driven by an enabled PlayerAPI.
        static bool IsLocal(int playerID)
        {
            // Offline, every player is on this machine, so no row is singled out.
            if (!PhotonNetwork.IsConnected || PhotonNetwork.OfflineMode) return false;

            var p = Find(playerID);
            if (p == null || p.data == null || p.data.view == null || !p.data.view.IsMine) return false;

            // Looked up by type name, so the check needs no reference to that type; a player with
            // an enabled PlayerAPI counts as not local.
            var api = p.GetComponent("PlayerAPI") as Behaviour;
            return api == null || !api.enabled;
        }

        static Color PlayerColor(int playerID)
        {
            try
            {
                var p = Find(playerID);
                // Any exception from the skin lookup falls through to white.
                if (p != null) return ExtraPlayerSkins.GetPlayerSkinColors(p.colorID()).color;
            }
            catch { }
            return Color.white;
        }

        // The colour's NAME ("ORANGE", "GREY"...), taken from the player's colorID().
        static string ColorName(Player p)
        {
            // Falls back to a one-based "Player N" when the lookup throws.
            try { return ExtraPlayerSkins.GetTeamColorName(p.colorID()); }
            catch { return "Player " + (p.playerID + 1); }
        }

        // Nicknames first. Two players can share a name, so the colour's name goes after
        // a clash: "Mango (BLUE)" / "Mango (ORANGE)".
        static Dictionary<int, string> Names(List<PlayerStats> rows)
        {
            var names = new Dictionary<int, string>();
            bool online = PhotonNetwork.IsConnected && !PhotonNetwork.OfflineMode;

            foreach (var stats in rows)
            {
                var p = Find(stats.playerID);
                string nick = null;
                // The Photon nickname is used only online, and only when every link up to the
                // owner exists.
                if (p != null && online && p.data != null && p.data.view != null && p.data.view.Owner != null)
                    nick = p.data.view.Owner.NickName;

                // The fallback is the colour's name, or "Player N" when the player object is gone.
                if (string.IsNullOrEmpty(nick)) nick = p != null ? ColorName(p) : "Player " + (stats.playerID + 1);
                names[stats.playerID] = Clean(nick);
            }

            // Groups IDs by cleaned name, and only names held by two or more IDs get suffixes; the
            // keys are copied to a list because names is written inside the loop.
            foreach (var g in names.Keys.ToList().GroupBy(k => names[k]).Where(g => g.Count() > 1))
                foreach (int k in g)
                {
                    var p = Find(k);
                    string color = p != null ? ColorName(p) : "#" + (k + 1);
                    // Appends the colour name, unless the name already is that colour name, in
                    // which case the one-based ID is appended: two players named "ORANGE" become
                    // "ORANGE #1" and "ORANGE #3". Suffixes come after Clean, so final names can
                    // exceed 18 characters.
                    names[k] = g.Key == color ? g.Key + " #" + (k + 1) : g.Key + " (" + color + ")";
                }

            return names;
        }

        static string Clean(string s)
        {
            // The text objects have rich text on, so removing brackets keeps a name from forming
            // tags.
            s = s.Replace("<", "").Replace(">", "");
            return s.Length > 18 ? s.Substring(0, 18) : s;
        }

        static string Colored(int playerID, string name)
            => "<color=#" + ColorUtility.ToHtmlStringRGB(Readable(PlayerColor(playerID))) + "><b>" + name + "</b></color>";

        // A near-black player colour disappears on the dark panel, so anything too dark
        // is lifted towards white.
        static Color Readable(Color c)
        {
            // Perceived brightness with the 0.299, 0.587 and 0.114 weights: pure blue scores
            // 0.114, below 0.35, and becomes (0.45, 0.45, 1).
            float l = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
            return l < 0.35f ? Color.Lerp(c, Color.white, 0.45f) : c;
        }

        static Color Hex(string hex, float alpha = 1f)
        {
            ColorUtility.TryParseHtmlString("#" + hex, out var c);
            // The alpha argument replaces whatever alpha the parsed string had.
            c.a = alpha;
            return c;
        }

        // =========================================================== widgets

        static Image NewImage(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            image.color = color;
            // Off by default so that decorative images do not swallow clicks meant for the
            // buttons.
            image.raycastTarget = false;
            return image;
        }

        static TextMeshProUGUI NewText(Transform parent, string name, string text,
            float x, float y, float w, float h, float size, TextAlignmentOptions align, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            // A single line ending in an ellipsis, so long text is shortened instead of spilling
            // into the next cell.
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            // Rich text carries the bold and colour tags used throughout.
            t.richText = true;
            t.raycastTarget = false;
            Place(t.rectTransform, x, y, w, h);
            return t;
        }

        // x and w in panel pixels, y downwards from the panel's top edge.
        static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Top-left anchor and pivot, so y is negated to move down from the parent's top edge.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        static void Center(RectTransform rt, float w, float h)
        {
            // Anchors and pivot at the centre, so the rect is centred in its parent.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(w, h);
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Zero offsets make the rect fill its parent exactly.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
        /// <summary>
        /// Per-team row data gathered by RoundsPage and reused by Timeline for colours and names.
        /// </summary>
        class TeamRow
        {
            public int teamID;
            public string name;
            public Color color;
            public int rounds;
            public int points;
            public int lost;
            public int clean;
            public bool local;
        }

    }
}
