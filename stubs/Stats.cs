/*
 * Stand-in for the optional statistics mod: the hook other mods use to add pages to its menu,
 * CreateMenu and CreateStat, which show lifetime values kept in PlayerPrefs, and localPlayer. The
 * host registers StatsMod in Chainloader.PluginInfos when it is asked to, and builds the menu by
 * invoking extraStatsMenu with the menu's root object.
 */
using System;
using System.Globalization;
using BepInEx;
using TMPro;
using UnityEngine;

namespace Stats
{
    [BepInPlugin("BossSloth.rounds.Stats", "Stats", "1.0.0")]
    public class StatsMod : BaseUnityPlugin
    {
    }

    public static class Stats
    {
        public static Action<GameObject> extraStatsMenu;
        public static Player localPlayer;

        public static GameObject CreateMenu(string name, GameObject parent)
        {
            var page = new GameObject(name, typeof(RectTransform));
            page.transform.SetParent(parent.transform, false);
            return page;
        }

        /// <summary>A row showing "name: value", the value read from PlayerPrefs now.</summary>
        public static void CreateStat(string name, string section, GameObject menu, int defaultValue, Func<float, string> format)
        {
            float value = PlayerPrefs.GetFloat("bossSloth.stats" + section + name, defaultValue);
            var row = new GameObject(name, typeof(RectTransform));
            row.transform.SetParent(menu.transform, false);
            row.AddComponent<TextMeshProUGUI>().text = name + ": "
                + (format != null ? format(value) : value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
