/*
 * Connects the match counters to an optional statistics plugin, which it finds at runtime through
 * BepInEx's plugin list and reflection. Init looks the plugin up, resolves its stats type and
 * appends BuildMenu to that type's static menu delegate. A missing type, a missing field or any
 * exception leaves statsType null, so Installed stays false and RecordGame does nothing. When the
 * plugin builds its menu, BuildMenu adds one page with a row per stat name. At the end of a game,
 * RecordGame reads the local player's counters from Tracker, folds them into PlayerPrefs keys and
 * saves.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RoundsMatchStats
{
    /// <summary>
    /// Optional bridge to the "Statistics" mod. Adds a "Match Stats" menu page and adds each
    /// finished game's numbers to the lifetime totals that mod keeps in PlayerPrefs. The mod is
    /// found by name through reflection and never referenced at compile time: without it every
    /// call does nothing, and if an expected member is missing the bridge stays disabled.
    /// </summary>
    internal static class StatisticsBridge
    {
        /// <summary>
        /// Key under which BepInEx's chainloader lists the plugin; Init returns at once when it is
        /// absent.
        /// </summary>
        private const string Guid = "BossSloth.rounds.Stats";
        /// <summary>
        /// Section part of the keys for this page; BuildMenu creates its rows under it and
        /// RecordGame writes its totals under it.
        /// </summary>
        private const string Section = "MatchStats";
        /// <summary>
        /// Rows created on the page, in this order; RecordGame writes its totals under these same
        /// names in the same section.
        /// </summary>
        private static readonly string[] OurStats =
        {
            "Kills", "Deaths", "Damage dealt to players", "Damage taken from players",
            "Bullets blocked", "Healing done", "Self damage", "Floor damage", "Suicides",
            "Points won", "Cards picked", "Best kill streak", "Biggest hit",
        };

        /// <summary>
        /// Set by Init only when the plugin, its stats type and its menu field are all found;
        /// otherwise null, which disables the bridge.
        /// </summary>
        private static Type statsType;

        internal static bool Installed
        {
            get { return statsType != null; }
        }

        internal static void Init()
        {
            try
            {
                if (!Chainloader.PluginInfos.ContainsKey(Guid))
                {
                    return;
                }
                // Searches by full name only in the assembly that holds the plugin instance's
                // type.
                statsType = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly
                    .GetType("Stats.Stats");
                if (statsType == null)
                {
                    return;
                }
                var menuField = statsType.GetField("extraStatsMenu",
                    BindingFlags.Public | BindingFlags.Static);
                if (menuField == null)
                {
                    // Clearing the type keeps Installed false, so RecordGame writes no totals when
                    // the menu hook can't be made.
                    statsType = null;
                    return;
                }
                Action<GameObject> build = BuildMenu;
                // Delegate.Combine appends to any handlers already stored; a null current value
                // yields just BuildMenu, and earlier subscribers keep running.
                menuField.SetValue(null, Delegate.Combine((Delegate)menuField.GetValue(null), build));
                MatchStatsPlugin.Log.LogInfo("Statistics mod found: lifetime match stats enabled.");
            }
            catch (Exception ex)
            {
                // A reflection or cast failure disables the bridge the same way a missing member
                // does.
                statsType = null;
                MatchStatsPlugin.LogOnce("statistics-init", ex);
            }
        }

        private static void BuildMenu(GameObject parent)
        {
            try
            {
                // Both methods are looked up on every build; if either is missing, Invoke on the
                // null result throws, and the catch logs it once, leaving the page partly built or
                // not built.
                var createMenu = statsType.GetMethod("CreateMenu",
                    BindingFlags.Public | BindingFlags.Static);
                var createStat = statsType.GetMethod("CreateStat",
                    BindingFlags.Public | BindingFlags.Static);
                var page = (GameObject)createMenu.Invoke(null, new object[] { "Match Stats", parent });
                foreach (var name in OurStats)
                {
                    // Arguments go in by position: stat name, section, the new page, 0 and null,
                    // in the order the plugin's CreateStat takes them.
                    createStat.Invoke(null, new object[] { name, Section, page, 0, null });
                }
            }
            catch (Exception ex)
            {
                MatchStatsPlugin.LogOnce("statistics-menu", ex);
            }
        }

        private static string Key(string section, string name)
        {
            // Joins a fixed prefix, the section and the name with no separator; e.g. section
            // "Games" and name "Games won" give the prefix followed by "GamesGames won".
            return "bossSloth.stats" + section + name;
        }

        private static void Add(string section, string name, float amount)
        {
            if (amount <= 0f)
            {
                return; // lifetime totals only ever grow
            }
            var key = Key(section, name);
            // Rounds before adding, so 12.4 damage adds 12 and 12.6 adds 13; fractions never build
            // up across games.
            PlayerPrefs.SetFloat(key, PlayerPrefs.GetFloat(key, 0f) + Mathf.Round(amount));
        }

        private static void Max(string section, string name, float value)
        {
            // A value at or below the stored one writes nothing; when nothing is stored, the
            // comparison is against 0, so a value of 0 is ignored.
            var key = Key(section, name);
            if (value > PlayerPrefs.GetFloat(key, 0f))
            {
                PlayerPrefs.SetFloat(key, Mathf.Round(value));
            }
        }

        private static Player LocalPlayer()
        {
            // Stats.localPlayer if the Statistics mod has one; otherwise the first local,
            // non-AI player in the roster.
            try
            {
                var field = statsType.GetField("localPlayer",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                // A missing field, a null value or a value that isn't a Player falls through to
                // the roster scan, and exceptions are swallowed so the scan still runs.
                var own = field != null ? field.GetValue(null) as Player : null;
                if (own != null)
                {
                    return own;
                }
            }
            catch { }
            if (PlayerManager.instance == null)
            {
                return null;
            }
            foreach (var p in PlayerManager.instance.players)
            {
                // Only players whose PhotonView belongs to this client qualify.
                if (p == null || p.data == null || p.data.view == null || !p.data.view.IsMine)
                {
                    continue;
                }
                // PlayerAPI is looked up by type name, so its assembly needs no reference; a
                // player without it counts as human.
                var api = p.GetComponent("PlayerAPI") as Behaviour;
                if (api != null && api.enabled)
                {
                    continue; // an AI the local client drives doesn't count
                }
                return p;
            }
            return null;
        }

        internal static void RecordGame()
        {
            if (!Installed)
            {
                return;
            }
            var local = LocalPlayer();
            if (local == null)
            {
                return;
            }
            PlayerStats me;
            // A player with no entry in Tracker.Stats records nothing for this game.
            if (!Tracker.Stats.TryGetValue(local.playerID, out me))
            {
                return;
            }

            // The keys the Statistics mod stores its lifetime totals under.
            Add(Section, "Kills", me.kills);
            Add(Section, "Deaths", me.deaths);
            Add(Section, "Damage dealt to players", me.dealt);
            Add(Section, "Damage taken from players", me.taken);
            Add(Section, "Bullets blocked", me.bulletsBlocked);
            Add(Section, "Healing done", me.healed);
            Add(Section, "Self damage", me.selfDamage);
            Add(Section, "Floor damage", me.floorDamage);
            Add(Section, "Suicides", me.suicides);
            Tracker.TeamTrack team;
            // Points won come from Tracker's team tracking, so they are skipped when PollScores
            // never sampled this team.
            if (Tracker.Teams.TryGetValue(me.teamID, out team))
            {
                Add(Section, "Points won", team.pointsWon);
            }
            Add(Section, "Cards picked", me.cards);
            // The streak and the biggest hit are record highs rather than sums, so they go through
            // Max.
            Max(Section, "Best kill streak", me.bestStreak);
            Max(Section, "Biggest hit", me.biggestHit);
            // Dealt and taken damage also feed the plugin's own "Gun" and "Player" totals, outside
            // this page.
            Add("Gun", "Total damage", me.dealt);
            Add("Player", "Total damage received", me.taken);

            // Games and rounds from the team scores; skipped for Arms race.
            if (UnboundLib.GameModes.GameModeManager.CurrentHandlerID != "Arms race")
            {
                int won = me.roundsWon;
                // Rounds played is the sum of rounds won per team, taking one member's count from
                // each team; e.g. teams at 3 and 2 give 5 played, and a player on the team with 2
                // records 2 won and 3 lost.
                int played = Tracker.Stats.Values.GroupBy(x => x.teamID).Sum(g => g.First().roundsWon);
                int best = Tracker.Stats.Values.Count > 0
                    ? Tracker.Stats.Values.Max(x => x.roundsWon) : 0;
                // A game counts as won only when the local team alone holds the highest round
                // count; a tie at the top, or no rounds at all, records a loss.
                bool wonGame = best > 0 && won == best
                    && Tracker.Stats.Values.Where(x => x.roundsWon == best).Select(x => x.teamID).Distinct().Count() == 1;
                Add("Games", "Games played", 1f);
                Add("Games", wonGame ? "Games won" : "Games lost", 1f);
                Add("Games", "Rounds played", played);
                Add("Games", "Rounds won", won);
                Add("Games", "Rounds lost", played - won);
            }

            // Writes all the PlayerPrefs changes above to disk in one call.
            PlayerPrefs.Save();
        }
    }
}
