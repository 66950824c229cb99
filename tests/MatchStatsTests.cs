// Every test plays through the example host: the plug-in loaded once on a GameObject with its
// Harmony patches, hooks fired through the modding-library stand-in, and game events made by the
// game stand-ins' patched methods. The world is shared, so tests run one at a time and each starts
// a new match with new players.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using MatchStatsExample;
using RoundsMatchStats;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoundsMatchStats.Tests
{
    public class MatchStatsTests
    {
        /// <summary>
        /// Collects everything the host writes; Match empties it, so a test's checks of the output
        /// see only its own match.
        /// </summary>
        static readonly StringWriter output = new StringWriter();
        static readonly Host host;

        // Loads the plug-in once, before any test runs, with both optional mods present.
        static MatchStatsTests()
        {
            host = new Host(true, true, output);
        }

        static void Play(params string[] lines)
        {
            foreach (var line in lines)
            {
                host.Run(line);
            }
        }

        /// <summary>Mango (team 0, this machine) against Kiwi (team 1), online, 2 points a round.</summary>
        static void Match(string mode = "mode Test 2")
        {
            PlayerManager.instance.players.Clear();
            output.GetStringBuilder().Clear();
            // The player list is cleared first, so players added by an earlier test do not carry
            // over into this match.
            Play("online", "host", mode, "player 0 0 Mango own", "player 1 1 Kiwi", "start");
        }

        /// <summary>
        /// Throws if no player has that id, so a test fails at once when the expected player was
        /// never added.
        /// </summary>
        static PlayerStats Of(int id) => Tracker.Stats[id];

        /// <summary>
        /// Every lifetime total shares the "bossSloth.stats" prefix and reads 0 before it is first
        /// written.
        /// </summary>
        static float Pref(string key) => PlayerPrefs.GetFloat("bossSloth.stats" + key, 0f);

        [Fact]
        public void PluginLoadBindsConfigAndAppliesPatches()
        {
            Assert.Equal(KeyCode.F7, MatchStatsPlugin.ToggleKey.Value);
            Assert.Equal(KeyCode.Tab, MatchStatsPlugin.SwitchTabKey.Value);
            Assert.True(MatchStatsPlugin.ShowAtGameEnd.Value);
            foreach (var method in new[] { AccessTools.Method(typeof(HealthHandler), "DoDamage"),
                AccessTools.Method(typeof(RWF.UI.PopUpMenu), "Open"), AccessTools.Method(typeof(RWF.RoundEndHandler), "Exit") })
            {
                // Checks each of the three patched methods by its Harmony owners, so a patch that
                // did not apply fails here.
                Assert.Contains(MatchStatsPlugin.ModId, Harmony.GetPatchInfo(method).Owners);
            }
        }

        [Fact]
        public void GameStartResetsAndTracksUntilGameEnd()
        {
            Match();
            // The second start must clear the 30 dealt before it, yet keep both players, so Stats
            // still counts 2.
            Play("damage 1 30 0", "start");
            Assert.True(Tracker.Active);
            Assert.Equal(0f, Of(0).dealt);
            Assert.Equal(2, Tracker.Stats.Count);
            // After end the tracker stops, so this hit leaves Kiwi's taken at 0.
            Play("end", "damage 1 30 0");
            Assert.False(Tracker.Active);
            Assert.Equal(0f, Of(1).taken);
        }

        [Fact]
        public void DamageIsSortedIntoDealtTakenSelfAndFloor()
        {
            Match();
            // Damage to a blocking player is not counted: Kiwi blocks, so the 50 is dropped; the
            // wait lets the block pass before the next hits.
            Play("block 1", "damage 1 50 0", "wait 1");
            Assert.Equal(0f, Of(1).taken);
            // Kiwi takes 30 then 100, yet dealt and taken are expected as 100 while biggestHit is
            // the full 100 hit; Mango hurting himself counts as selfDamage, a fall as floorDamage,
            // and only the attackerless 5 lands in his taken.
            Play("damage 1 30 0", "damage 1 100 0", "damage 0 20 0", "fall 0 15", "damage 0 5 none");
            Assert.Equal(100f, Of(0).dealt);
            Assert.Equal(100f, Of(0).biggestHit);
            Assert.Equal(100f, Of(1).taken);
            Assert.Equal(20f, Of(0).selfDamage);
            Assert.Equal(15f, Of(0).floorDamage);
            Assert.Equal(5f, Of(0).taken);
        }

        [Fact]
        public void KillsCreditTheLastAttackerWithinEightSeconds()
        {
            Match();
            // Lime joins Mango on team 0; Mango kills Kiwi twice, with a revive between, for 2
            // kills and a streak of 2.
            Play("player 2 0 Lime", "damage 1 100 0", "revive 1", "damage 1 100 0", "revive 1");
            Assert.Equal(2, Of(0).kills);
            // Killing teammate Lime adds a team kill and killing himself a suicide; neither adds a
            // kill, the streak drops to 0 and bestStreak keeps the 2.
            Play("damage 2 100 0", "damage 0 100 0");
            Assert.Equal(2, Of(0).kills);
            Assert.Equal(1, Of(0).teamKills);
            Assert.Equal(1, Of(0).suicides);
            Assert.Equal(0, Of(0).streak);
            Assert.Equal(2, Of(0).bestStreak);
            // The window's edge: exactly 8 s still credits, a quarter second more does not.
            Play("revive 0", "damage 1 10 0", "wait 8", "die 1", "revive 1", "damage 1 10 0", "wait 8.25", "die 1");
            Assert.Equal(3, Of(0).kills);
            Assert.Equal(4, Of(1).deaths);
        }

        [Fact]
        public void SelfHitKeepsARecentAttackersCreditButNotAnOldOne()
        {
            Match();
            // Kiwi's hit is 5 s old when Mango hits himself and dies, so Kiwi still gets the kill.
            Play("damage 0 10 1", "wait 5", "damage 0 10 0", "die 0", "revive 0");
            Assert.Equal(1, Of(1).kills);
            // Now Kiwi's hit is 9 s old, past the window, so the floor death is Mango's only
            // suicide and Kiwi stays at 1 kill.
            Play("damage 0 10 1", "wait 9", "fall 0 10", "die 0");
            Assert.Equal(1, Of(1).kills);
            Assert.Equal(1, Of(0).suicides);
        }

        [Fact]
        public void HealBlockShotHitAndCardCounters()
        {
            Match();
            // Kiwi heals 60 after losing 40, yet only 40 is expected as healed; the held block
            // adds no second block, and the blocked hit counts for Kiwi's bulletsBlocked rather
            // than Mango's hits.
            Play("damage 1 40 none", "heal 1 60", "block 1", "block 1 held", "shoot 0", "hit 0 1", "shoot 0", "hit 0 1 blocked", "pick 1");
            Assert.Equal(40f, Of(1).healed);
            Assert.Equal(1, Of(1).blocks);
            Assert.Equal(2, Of(0).shots);
            Assert.Equal(1, Of(0).hits);
            Assert.Equal(1, Of(1).bulletsBlocked);
            Assert.Equal(1, Of(1).cards);
        }

        [Fact]
        public void ScorePollingRecordsPointsRoundsAndCleanSweeps()
        {
            Match();
            // Each poll is read here as team, rounds won, points in the open round; after one
            // point each, the open round lists team 0 then team 1.
            Play("score 0 0 1", "score 1 0 1");
            Assert.Equal(new[] { 0, 1 }, Tracker.Rounds.Last().points);
            // Team 0 reaching one round closes round 1; two more polls close round 2 with only
            // team 0 scoring, which makes it a clean round, and the third round stays open with
            // winner -1.
            Play("score 0 1 0", "score 0 1 1", "score 0 2 0");
            Assert.Equal(new[] { 0, 0, -1 }, Tracker.Rounds.Select(r => r.winner));
            Assert.Equal(new[] { 0, 0 }, Tracker.Rounds[1].points);
            // Two points in each of the two rounds team 0 closed give 4 points won.
            Assert.Equal(4, Tracker.Teams[0].pointsWon);
            Assert.Equal(1, Tracker.Teams[0].cleanRounds);
        }

        [Fact]
        public void SeveralRoundsCloseInOnePollAndPointsPerRoundComeFromTheMode()
        {
            Match();
            // Team 1 jumps from 0 to 2 rounds in one poll, so two rounds close at once, both won
            // by team 1.
            Play("score 1 2 0");
            Assert.Equal(new[] { 1, 1, -1 }, Tracker.Rounds.Select(r => r.winner));
            Match("mode Test 3");
            // With 3 points a round, team 0's two points plus the closing poll give round 1 three
            // entries.
            Play("score 0 0 2", "score 0 1 0");
            Assert.Equal(3, Tracker.Rounds[0].points.Count);
        }

        [Fact]
        public void ToggleKeyOpensTheLiveBoardAndItRefreshesOnceASecond()
        {
            Match();
            Play("key F7");
            Assert.Equal("<b>MATCH STATS (live)</b>", host.Shown()[0]);
            Play("score 0 0 1", "score 0 1 0");
            // The board does not redraw as soon as the score changes, so no Leading line shows
            // yet.
            Assert.DoesNotContain(host.Shown(), s => s.StartsWith("Leading"));
            // A wait past one second lets the refresh run, and the Leading line appears as the
            // second entry.
            Play("wait 1.25");
            Assert.StartsWith("Leading", host.Shown()[1]);
            Play("key F7");
            Assert.Empty(host.Shown());
        }

        [Fact]
        public void TabKeyAndTabButtonsSwitchPages()
        {
            Match();
            // Tab0 shows the players page, then the Tab key moves on to the rounds page.
            Play("key F7", "click Tab0", "key Tab");
            Assert.Contains("<b>ROUNDS WON</b>", host.Shown());
            Play("click Tab0");
            Assert.Contains("<b>STREAK</b>", host.Shown());
            Play("click Tab1");
            Assert.Contains("<b>ROUNDS WON</b>", host.Shown());
        }

        [Fact]
        public void PlayersPageShowsCellsLeadersAwardsAndSuffixedNames()
        {
            PlayerManager.instance.players.Clear();
            // Two players both named Mango get their team colours appended, so their rows can be
            // told apart.
            Play("online", "mode Test 2", "player 0 0 Mango own", "player 1 1 Mango", "start", "damage 1 30 0", "key F7", "click Tab0");
            var shown = host.Shown();
            int row = shown.IndexOf("<b>Mango (ORANGE)</b>");
            // The five cells after the row's name; the 30 damage is bold as the top value in its
            // column.
            Assert.Equal(new[] { "0", "0", "0.0", "<b>30</b>", "0" }, shown.Skip(row + 1).Take(5));
            Assert.Contains("<b>Mango (BLUE)</b>", shown);
            int award = shown.IndexOf("<b>MOST DAMAGE</b>");
            Assert.Equal(new[] { "<b>Mango (ORANGE)</b>", "30 dealt" }, shown.Skip(award + 1).Take(2));
        }

        [Fact]
        public void RoundsPageShowsTeamsAndTheTimeline()
        {
            Match();
            Play("score 0 0 1", "score 0 1 0", "score 1 0 1", "key F7", "click Tab1");
            var shown = host.Shown();
            int row = shown.IndexOf("<b>Mango</b>");
            // Team 0 has 1 round from 2 points; 67% matches its 2 of the 3 points scored so far.
            Assert.Equal(new[] { "<b>1</b>", "<b>2</b>", "1", "67%", "1" }, shown.Skip(row + 1).Take(5));
            int timeline = shown.IndexOf("<b>POINT BY POINT</b>");
            // Round 1 is marked CLEAN because Kiwi scored no point in it; the open round shows as
            // NOW.
            Assert.Equal(new[] { "<b>ROUND 1</b>", "<b>Mango</b>  <color=#F5C542>CLEAN</color>", "<b>NOW</b>" },
                shown.Skip(timeline + 2).Take(3));
        }

        [Fact]
        public void LeadingLineNamesASoleLeaderAndWinnerLineTheEnd()
        {
            Match();
            Play("key F7");
            Assert.DoesNotContain(host.Shown(), s => s.StartsWith("Leading"));
            // Each score is checked by closing and reopening the board instead of waiting for the
            // once-a-second refresh.
            Play("key F7", "score 0 1 0", "key F7");
            Assert.Equal("Leading: <color=#FF7A1A><b>Mango</b></color>", host.Shown()[1]);
            // At one round each no one leads, so the line is left out.
            Play("key F7", "score 1 1 0", "key F7");
            Assert.DoesNotContain(host.Shown(), s => s.StartsWith("Leading"));
            Play("key F7", "score 0 2 0", "end");
            Assert.Equal("Winner: <color=#FF7A1A><b>Mango</b></color>", host.Shown()[1]);
        }

        [Fact]
        public void BoardOpensAtGameEndOnlyWithShowAtGameEnd()
        {
            Match();
            Play("end");
            Assert.Equal("<b>MATCH STATS</b>", host.Shown()[0]);
            Match();
            // The config entry is static and shared with every later test, so the finally block
            // restores it.
            MatchStatsPlugin.ShowAtGameEnd.Value = false;
            try
            {
                Play("end");
                Assert.Empty(host.Shown());
            }
            finally
            {
                MatchStatsPlugin.ShowAtGameEnd.Value = true;
            }
        }

        [Fact]
        public void HostMenuShowsChoicesFollowsTheMarkerAndClosesOnAChoice()
        {
            // Each of the three choices must close the menu, so a fresh match is played for each.
            for (int choice = 0; choice < 3; choice++)
            {
                Match();
                Play("end", "endmenu");
                Assert.Equal(new[] { "[Choice0]", "<b>CONTINUE</b>", "[Choice1]", "<b>REMATCH</b>", "[Choice2]", "<b>EXIT</b>" },
                    host.Shown().SkipWhile(s => s != "[Choice0]").Take(6));
                Play("marker 1");
                // The marker on choice 1 tints its image the same gold as the CLEAN tag.
                Assert.Equal("F5C542", ColorUtility.ToHtmlStringRGB(GameObject.Find("Choice1").GetComponent<Image>().color));
                Play("click Choice" + choice);
                Assert.Empty(host.Shown());
                Assert.False(RwfEndScreen.HostMenuOpen);
            }
        }

        [Fact]
        public void ClientsSeeTheWaitingLineButTheHostDoesNot()
        {
            Match();
            // On the host machine the waiting line is never drawn.
            Play("waiting HOST");
            Assert.Empty(host.Shown());
            Play("client", "waiting HOST");
            Assert.Contains("Waiting for <b>HOST</b> to choose:  CONTINUE  /  REMATCH  /  EXIT", host.Shown());
        }

        [Fact]
        public void StatisticsModGetsAMenuPageAndLifetimeTotals()
        {
            Match();
            Play("statsmenu");
            Assert.Contains("[Match Stats]" + Environment.NewLine + "  Kills: ", output.ToString());
            // Lifetime totals persist across tests and runs, so the test compares against the
            // values read now rather than against fixed numbers.
            float kills = Pref("MatchStatsKills"), dealt = Pref("MatchStatsDamage dealt to players"), won = Pref("GamesGames won");
            float lost = Pref("GamesGames lost"), received = Pref("PlayerTotal damage received");
            // Kiwi's 20 adds to received damage; Mango's 120 on Kiwi adds one kill, only 100 to
            // damage dealt, but at least 120 to the biggest hit; team 0 winning adds one game won.
            Play("damage 0 20 1", "damage 1 120 0", "score 0 1 0", "end");
            Assert.Equal(kills + 1, Pref("MatchStatsKills"));
            Assert.Equal(received + 20, Pref("PlayerTotal damage received"));
            Assert.Equal(dealt + 100, Pref("MatchStatsDamage dealt to players"));
            float biggest = Pref("MatchStatsBiggest hit");
            Assert.True(biggest >= 120f);
            Assert.Equal(won + 1, Pref("GamesGames won"));
            Match();
            // Kiwi wins this match, adding a game lost; a 50 hit cannot raise the biggest-hit
            // total.
            Play("damage 1 50 0", "score 1 1 0", "end");
            Assert.Equal(lost + 1, Pref("GamesGames lost"));
            Assert.Equal(biggest, Pref("MatchStatsBiggest hit"));
            float played = Pref("GamesGames played");
            // An Arms race match leaves games played unchanged but still adds its kill, bringing
            // kills to two more than at the start.
            Match("mode Arms race 2");
            Play("damage 1 120 0", "score 0 1 0", "end");
            Assert.Equal(played, Pref("GamesGames played"));
            Assert.Equal(kills + 2, Pref("MatchStatsKills"));
        }

        [Fact]
        public void StatisticsBridgeIsSkippedWithoutTheMod()
        {
            // The private type field and the plug-in entry are both taken away so Init acts as if
            // the mod were absent; the finally block puts both back for later tests.
            var field = typeof(StatisticsBridge).GetField("statsType", BindingFlags.NonPublic | BindingFlags.Static);
            var saved = field.GetValue(null);
            var info = Chainloader.PluginInfos["BossSloth.rounds.Stats"];
            field.SetValue(null, null);
            Chainloader.PluginInfos.Remove("BossSloth.rounds.Stats");
            try
            {
                StatisticsBridge.Init();
                Match();
                float played = Pref("GamesGames played");
                Play("end");
                Assert.False(StatisticsBridge.Installed);
                Assert.Equal(played, Pref("GamesGames played"));
            }
            finally
            {
                field.SetValue(null, saved);
                Chainloader.PluginInfos["BossSloth.rounds.Stats"] = info;
            }
        }

        [Fact]
        public void SandboxModesAreNotTracked()
        {
            // Sandbox is not tracked: damage, the end and the board all leave no trace.
            Match("mode Sandbox");
            Play("damage 1 30 0", "end");
            Assert.False(Tracker.Active);
            Assert.Equal(0f, Of(1).taken);
            Assert.Empty(host.Shown());
        }
    }
}
