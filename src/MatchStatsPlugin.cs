/*
 * Tracks a multiplayer match's score and rounds and shows a scoreboard by hotkey. The game mode's
 * start and end hooks reset and stop tracking, and while a match is live Update polls scores every
 * frame and refreshes an open scoreboard once a second. When Round With Friends is loaded, runtime
 * Harmony patches open the scoreboard in game-over mode on the host's Continue / Rematch / Exit
 * menu or on other players' waiting text, and close it when a choice is made. The shared
 * ShownThisGame flag keeps OnGameEnd from opening the scoreboard a second time when a patch has
 * already shown it. Reflection handles into the captured menu expose its state and let other code
 * pick a choice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoundsMatchStats
{
    /// <summary>
    /// The soft dependencies only order loading after those plugins when they are present, while
    /// UnboundLib is required for the plugin to load at all.
    /// </summary>
    [BepInDependency("BossSloth.rounds.Stats", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.willis.rounds.unbound")]
    [BepInDependency("io.olavim.rounds.rwf", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class MatchStatsPlugin : BaseUnityPlugin
    {
        public const string ModId = "com.roundscompatfixes.matchstats";
        public const string ModName = "Match Stats";
        public const string Version = "1.2.0";

        /// <summary>
        /// Static so that the static helper classes can log through the plugin's logger.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<KeyCode> SwitchTabKey;
        internal static ConfigEntry<bool> ShowAtGameEnd;

        /// <summary>
        /// Uses unscaled time, so live refreshes keep their one-second pace even when the game's
        /// time scale is zero.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// Kept so that Start can hand it to RwfEndScreen for the patches on types that are only
        /// looked up at runtime.
        /// </summary>
        private Harmony harmony;

        void Awake()
        {
            Log = Logger;
            ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.F7,
                "Show or hide the match scoreboard at any time.");
            SwitchTabKey = Config.Bind("General", "SwitchTabKey", KeyCode.Tab,
                "Switch between the Players and Rounds pages while the scoreboard is open.");
            ShowAtGameEnd = Config.Bind("General", "ShowAtGameEnd", true,
                "Open the scoreboard automatically when a game ends. With Round With Friends it opens on the " +
                "victory screen, with the Continue / Rematch / Exit choice at the bottom.");

            harmony = new Harmony(ModId);
            // Applies attribute-based patches in this assembly; the RWF patches are applied
            // separately in Start.
            harmony.PatchAll(typeof(MatchStatsPlugin).Assembly);
        }

        void Start()
        {
            // Init returns without patching when RWF is absent, so the hooks below work either
            // way.
            RwfEndScreen.Init(harmony);
            GameModeManager.AddHook("GameStart", OnGameStart);
            GameModeManager.AddHook("GameEnd", OnGameEnd);
            StatisticsBridge.Init();
        }

        void Update()
        {
            if (Tracker.Active)
            {
                Tracker.PollScores();
            }
            // Tab only switches pages while the scoreboard is open, so the key is otherwise left
            // alone.
            if (Scoreboard.Visible && Input.GetKeyDown(SwitchTabKey.Value))
            {
                Scoreboard.NextTab();
            }
            if (Input.GetKeyDown(ToggleKey.Value))
            {
                if (Scoreboard.Visible)
                {
                    Scoreboard.Hide();
                }
                else
                {
                    Tracker.ReadRounds();
                    // During a live match the title is "MATCH STATS (live)"; after OnGameEnd has
                    // cleared Tracker.Active, it is plain "MATCH STATS".
                    Scoreboard.Show(Tracker.Active && !Scoreboard.GameOver ? "MATCH STATS (live)" : "MATCH STATS");
                }
            }
            if (Scoreboard.Visible)
            {
                Scoreboard.PollChoice();
            }
            // Example: opened at unscaled time 10.2 with nextRefresh in the past, it refreshes at
            // once, then again after 11.2, 12.2 and so on.
            if (Scoreboard.Visible && Tracker.Active && Time.unscaledTime > nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 1.0f;
                Tracker.ReadRounds();
                Scoreboard.Refresh();
            }
        }

        IEnumerator OnGameStart(IGameModeHandler gm)
        {
            // Game-over state is cleared and the board hidden before the tracker is reset, so a
            // leftover board does not remain open from the previous game.
            Scoreboard.EndGameOver();
            Scoreboard.Hide();
            RwfEndScreen.ShownThisGame = false;
            Tracker.Reset();
            // Sandbox play is never tracked, so GameEnd and the live refresh do nothing for it.
            Tracker.Active = !Tracker.InSandbox();
            yield break;
        }

        IEnumerator OnGameEnd(IGameModeHandler gm)
        {
            // Clearing Active below means a repeated GameEnd for the same game records and shows
            // nothing more.
            if (Tracker.Active)
            {
                // The final poll must run before Active is cleared, because Update only polls
                // while Active is true.
                Tracker.PollScores();
                Tracker.Active = false;
                Tracker.ReadRounds();
                // A failure in the statistics bridge is logged once and does not stop the
                // scoreboard from opening.
                try
                {
                    StatisticsBridge.RecordGame();
                }
                catch (Exception ex)
                {
                    LogOnce("statistics", ex);
                }
                // Skipped when an RWF end-screen patch already showed the game-over board for this
                // game.
                if (ShowAtGameEnd.Value && !RwfEndScreen.ShownThisGame)
                {
                    Scoreboard.Show("MATCH STATS");
                }
            }
            yield break;
        }

        /// <summary>
        /// Logs only the first exception for each key. Example: if "statistics" fails every game,
        /// only the first failure is written.
        /// </summary>
        internal static void LogOnce(string key, Exception ex)
        {
            if (logged.Add(key))
            {
                Log.LogWarning("[" + key + "] " + ex);
            }
        }

        private static readonly HashSet<string> logged = new HashSet<string>();
    }

    // Merges the scoreboard into Round With Friends' game-over menu. RWF lists Continue / Rematch / Exit for its host;
    // everyone else sees a "WAITING FOR" line.
    internal static class RwfEndScreen
    {
        private const string RwfGuid = "io.olavim.rounds.rwf";
        private static System.Reflection.FieldInfo fCurrent;
        private static System.Reflection.FieldInfo fChoices;
        private static System.Reflection.FieldInfo fOpen;
        private static System.Reflection.MethodInfo mSetChoice;
        private static System.Reflection.MethodInfo mChoose;
        private static object menu;

        internal static bool ShownThisGame;

        internal static void Init(Harmony harmony)
        {
            try
            {
                // The GUID check avoids type lookups and patches when RWF is not loaded.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(RwfGuid))
                {
                    return;
                }
                Type popUp = AccessTools.TypeByName("RWF.UI.PopUpMenu");
                Type handler = AccessTools.TypeByName("RWF.RoundEndHandler");
                if (popUp == null || handler == null)
                {
                    MatchStatsPlugin.Log.LogWarning("RWF game-over menu not found; end screen not merged.");
                    return;
                }
                // Public or non-public instance members are found; static members with these names
                // would not be.
                System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                fCurrent = popUp.GetField("currentChoice", flags);
                fChoices = popUp.GetField("choices", flags);
                fOpen = popUp.GetField("isOpen", flags);
                mSetChoice = popUp.GetMethod("SetChoice", flags);
                mChoose = popUp.GetMethod("Choose", flags);
                // If any member is missing, nothing is patched, so the merge is all or nothing.
                if (fCurrent == null || fChoices == null || fOpen == null || mSetChoice == null || mChoose == null)
                {
                    MatchStatsPlugin.Log.LogWarning("RWF PopUpMenu layout changed; end screen not merged.");
                    return;
                }
                Type me = typeof(RwfEndScreen);
                // Every pop-up's Open is patched, and OpenPostfix filters for the game-over menu;
                // ShowJoinGameText is filtered by its text in WaitingPostfix.
                harmony.Patch(AccessTools.Method(popUp, "Open"), postfix: new HarmonyMethod(me, "OpenPostfix"));
                harmony.Patch(AccessTools.Method(typeof(UIHandler), "ShowJoinGameText"),
                    postfix: new HarmonyMethod(me, "WaitingPostfix"));
                harmony.Patch(AccessTools.Method(handler, "Continue"), prefix: new HarmonyMethod(me, "ContinuePrefix"));
                // Rematch and Exit share EndPrefix, which leaves ShownThisGame set until the next
                // GameStart clears it.
                harmony.Patch(AccessTools.Method(handler, "Rematch"), prefix: new HarmonyMethod(me, "EndPrefix"));
                harmony.Patch(AccessTools.Method(handler, "Exit"), prefix: new HarmonyMethod(me, "EndPrefix"));
                MatchStatsPlugin.Log.LogInfo("Round With Friends found: stats are shown with the Continue / Rematch / Exit menu.");
            }
            catch (Exception ex)
            {
                MatchStatsPlugin.LogOnce("rwf-init", ex);
            }
        }

        private static bool IsGameOverMenu(List<string> choices)
        {
            // The game-over menu is recognised by its labels in any order, so other RWF pop-ups
            // are ignored. Example: {"EXIT","CONTINUE","REMATCH"} qualifies, but
            // {"CONTINUE","EXIT"} does not.
            return choices != null && choices.Contains("CONTINUE") && choices.Contains("REMATCH") && choices.Contains("EXIT");
        }

        private static void OpenPostfix(object __instance, List<string> choices)
        {
            try
            {
                if (!IsGameOverMenu(choices))
                {
                    return;
                }
                // The menu is captured even when ShowAtGameEnd is off, so HostMenuOpen, Choices,
                // Current and Pick still reflect it.
                menu = __instance;
                if (!MatchStatsPlugin.ShowAtGameEnd.Value)
                {
                    return;
                }
                ShownThisGame = true;
                Tracker.PollScores();
                // true with no name selects the host variant; the waiting variant below passes
                // false and a name.
                Scoreboard.ShowGameOver(true, null);
            }
            catch (Exception ex)
            {
                MatchStatsPlugin.LogOnce("rwf-open", ex);
            }
        }

        private static void WaitingPostfix(string text)
        {
            try
            {
                // The master client is skipped because the host is handled by OpenPostfix on the
                // menu.
                if (text == null || !text.StartsWith("WAITING FOR ") || PhotonNetwork.IsMasterClient)
                {
                    return;
                }
                if (!MatchStatsPlugin.ShowAtGameEnd.Value)
                {
                    return;
                }
                ShownThisGame = true;
                Tracker.PollScores();
                // Example: "WAITING FOR HOST" passes "HOST".
                Scoreboard.ShowGameOver(false, text.Substring("WAITING FOR ".Length));
            }
            catch (Exception ex)
            {
                MatchStatsPlugin.LogOnce("rwf-wait", ex);
            }
        }

        // Continue goes on to the next match, so this prefix is the cue to put the scoreboard away.
        private static void ContinuePrefix()
        {
            // Clearing menu makes HostMenuOpen false, so a later Pick does nothing.
            menu = null;
            ShownThisGame = false;
            Scoreboard.EndGameOver();
            Scoreboard.Hide();
        }

        private static void EndPrefix()
        {
            menu = null;
            Scoreboard.EndGameOver();
            Scoreboard.Hide();
        }

        internal static bool HostMenuOpen
        {
            get
            {
                try
                {
                    // Any reflection or cast failure reads as closed, so callers can poll every
                    // frame without handling errors.
                    return menu != null && (bool)fOpen.GetValue(menu);
                }
                catch
                {
                    return false;
                }
            }
        }

        internal static List<string> Choices
        {
            get
            {
                try
                {
                    return menu != null ? fChoices.GetValue(menu) as List<string> : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        internal static int Current
        {
            get
            {
                try
                {
                    // -1 means no captured menu or a failed read.
                    return menu != null ? (int)fCurrent.GetValue(menu) : -1;
                }
                catch
                {
                    return -1;
                }
            }
        }

        // Drives RWF's own menu, so its own choice handling runs as on the host screen.
        internal static void Pick(int index)
        {
            try
            {
                // This guard stops an index from acting on a menu that was already closed or
                // released by a prefix above.
                if (!HostMenuOpen)
                {
                    return;
                }
                mSetChoice.Invoke(menu, new object[] { index });
                mChoose.Invoke(menu, null);
            }
            catch (Exception ex)
            {
                MatchStatsPlugin.LogOnce("rwf-pick", ex);
            }
        }
    }
}
