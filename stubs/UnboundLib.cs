/*
 * Stand-in for the UnboundLib modding library: game-mode hooks and the current game mode with its
 * team scores and settings, the player skin colours with their names, and the colorID() extension.
 * The host picks the game mode with SetGameMode and fires a hook with TriggerHook, which runs every
 * coroutine added for it to the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnboundLib.GameModes
{
    public struct TeamScore
    {
        public int points;
        public int rounds;

        public TeamScore(int points, int rounds)
        {
            this.points = points;
            this.rounds = rounds;
        }
    }

    public interface IGameModeHandler
    {
        Dictionary<string, object> Settings { get; }

        TeamScore GetTeamScore(int teamID);
    }

    /// <summary>A game mode holding each team's score as the game sets it.</summary>
    public class GameModeHandler : IGameModeHandler
    {
        private readonly Dictionary<int, TeamScore> scores = new Dictionary<int, TeamScore>();

        public Dictionary<string, object> Settings { get; } = new Dictionary<string, object>();

        public TeamScore GetTeamScore(int teamID)
        {
            return scores.TryGetValue(teamID, out var score) ? score : new TeamScore(0, 0);
        }

        public void SetTeamScore(int teamID, TeamScore score)
        {
            scores[teamID] = score;
        }
    }

    public static class GameModeManager
    {
        private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> hooks =
            new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>();

        public static IGameModeHandler CurrentHandler { get; private set; }
        public static string CurrentHandlerID { get; private set; }

        public static void SetGameMode(string id, IGameModeHandler handler)
        {
            CurrentHandlerID = id;
            CurrentHandler = handler;
        }

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (!hooks.TryGetValue(key, out var list))
            {
                hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
            }
            list.Add(action);
        }

        /// <summary>Runs each hook's coroutine to its end, nested coroutines included.</summary>
        public static void TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key, out var list))
            {
                return;
            }
            foreach (var action in list.ToArray())
            {
                Run(action(CurrentHandler));
            }
        }

        private static void Run(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
            {
                Run(routine.Current as IEnumerator);
            }
        }
    }
}

namespace UnboundLib.Utils
{
    public static class ExtraPlayerSkins
    {
        private static readonly string[] names = { "ORANGE", "BLUE", "RED", "GREEN", "YELLOW", "PURPLE", "PINK", "TEAL" };
        private static readonly string[] hex = { "#FF7A1A", "#2F6BFF", "#E23B3B", "#3BC45A", "#F2D53C", "#8E4BE0", "#F27AC0", "#2EC4B6" };

        public static PlayerSkin GetPlayerSkinColors(int colorID)
        {
            ColorUtility.TryParseHtmlString(hex[colorID % hex.Length], out var color);
            return new PlayerSkin { color = color };
        }

        public static string GetTeamColorName(int teamID)
        {
            return names[teamID % names.Length];
        }
    }
}

namespace UnboundLib.Extensions
{
    public static class PlayerExtensions
    {
        /// <summary>Players wear their team's colour.</summary>
        public static int colorID(this Player player)
        {
            return player.teamID;
        }
    }
}
