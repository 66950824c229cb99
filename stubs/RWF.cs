/*
 * Stand-in for the optional end-of-game menu mod: its pop-up menu and the round-end handler whose
 * Continue / Rematch / Exit the chosen label reaches. The host registers RwfMod in
 * Chainloader.PluginInfos when it is asked to, and opens the menu where the mod would, on the host
 * at the end of a game. What each choice then does to the lobby is only reported.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;

namespace RWF
{
    [BepInPlugin("io.olavim.rounds.rwf", "Round With Friends", "1.0.0")]
    public class RwfMod : BaseUnityPlugin
    {
    }

    public class RoundEndHandler
    {
        private readonly UI.PopUpMenu menu;

        public RoundEndHandler(UI.PopUpMenu menu)
        {
            this.menu = menu;
        }

        /// <summary>Offers the host the game-over choice.</summary>
        public void OpenGameOverMenu()
        {
            menu.Open(new List<string> { "CONTINUE", "REMATCH", "EXIT" }, choice =>
            {
                switch (choice)
                {
                    case "CONTINUE": Continue(); break;
                    case "REMATCH": Rematch(); break;
                    case "EXIT": Exit(); break;
                }
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Continue() => Console.WriteLine("[rwf] continue");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rematch() => Console.WriteLine("[rwf] rematch");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Exit() => Console.WriteLine("[rwf] exit");
    }
}

namespace RWF.UI
{
    public class PopUpMenu
    {
        private int currentChoice;
        private List<string> choices;
        private bool isOpen;
        private Action<string> choiceAction;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(List<string> choices, Action<string> choiceAction)
        {
            this.choices = choices;
            this.choiceAction = choiceAction;
            currentChoice = 0;
            isOpen = true;
        }

        /// <summary>Moves the marker, kept within the choices.</summary>
        public void SetChoice(int choice)
        {
            currentChoice = Math.Max(0, Math.Min(choices.Count - 1, choice));
        }

        /// <summary>Closes the menu and hands the marked label on.</summary>
        public void Choose()
        {
            if (!isOpen)
            {
                return;
            }
            isOpen = false;
            choiceAction(choices[currentChoice]);
        }
    }
}
