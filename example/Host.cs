/*
 * The example host: does the mod loader's and the game's part for the plug-in. It registers the
 * optional mods it is told to, loads the plug-in on a GameObject (Awake), calls Start, and runs one
 * frame (Update) after every command. Each command makes one game event by calling the stand-in
 * method the game would call; see README.md for the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using RoundsMatchStats;
using TMPro;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;

namespace MatchStatsExample
{
    public class Host
    {
        private readonly TextWriter output;
        private readonly GameObject loader;
        private readonly CardChoice cardChoice;
        private readonly UIHandler uiHandler;
        /// <summary>
        /// One menu serves the whole run, so the marker and choose commands act on the same menu
        /// that endmenu opened through RoundEndHandler.
        /// </summary>
        private readonly RWF.UI.PopUpMenu menu = new RWF.UI.PopUpMenu();
        /// <summary>
        /// Keyed by the shooter's player id, so each player has at most one bullet in the air:
        /// shoot overwrites the entry and hit removes it.
        /// </summary>
        private readonly Dictionary<int, ProjectileHit> bullets = new Dictionary<int, ProjectileHit>();
        /// <summary>
        /// Stays null until a mode command runs; score refuses to run before then.
        /// </summary>
        private GameModeHandler mode;
        /// <summary>
        /// Gates marker, because SetChoice reads the choices list, which is only set once the menu
        /// has been opened.
        /// </summary>
        private bool menuOpened;

        public Host(bool rwf, bool stats, TextWriter output)
        {
            this.output = output;
            // The optional mods are registered before the plug-in is added, so they are already in
            // Chainloader.PluginInfos when it wakes and starts.
            if (rwf)
            {
                Register("io.olavim.rounds.rwf", new GameObject("RWF").AddComponent<RWF.RwfMod>());
            }
            if (stats)
            {
                Register("BossSloth.rounds.Stats", new GameObject("Stats").AddComponent<Stats.StatsMod>());
            }
            // The PlayerManager's Awake sets PlayerManager.instance, which every player command
            // needs.
            new GameObject("PlayerManager", typeof(PlayerManager));
            cardChoice = new GameObject("CardChoice").AddComponent<CardChoice>();
            uiHandler = new GameObject("UIHandler").AddComponent<UIHandler>();
            // Frame sends Update to this object, so the plug-in must live on it.
            loader = new GameObject("BepInEx_Manager");
            Register(MatchStatsPlugin.ModId, loader.AddComponent<MatchStatsPlugin>());
            // Start is sent once by hand, after the plug-in is registered and has woken, as the
            // game would call it.
            loader.SendMessage("Start");
        }

        private static void Register(string guid, BaseUnityPlugin plugin)
        {
            // Overwrites any earlier entry under the same GUID, and fills only Instance.
            Chainloader.PluginInfos[guid] = new BepInEx.PluginInfo { Instance = plugin };
        }

        public void Frame()
        {
            loader.SendMessage("Update");
            // The input frame is ended only after Update, so the plug-in's Update reads the state
            // that a key command set.
            Input.EndFrame();
        }

        /// <summary>Runs one command line and then one frame; a bad line prints why and is skipped.</summary>
        public void Run(string line)
        {
            // Text from the first '#' onward is dropped, and the rest is split on any whitespace.
            // For example, "player 1 0 Ann own # me" gives player, 1, 0, Ann, own. A blank or
            // comment-only line returns without running a frame.
            int hash = line.IndexOf('#');
            var a = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
            {
                return;
            }
            // Only these kinds of exception mark a bad line: a missing argument, a number that
            // doesn't parse, an unknown command or key name, an unknown player or button, or a
            // command given in the wrong state. A bad line also gets no frame, and any other
            // exception ends the run.
            try
            {
                Execute(a);
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException
                || ex is ArgumentException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                output.WriteLine("bad command: " + line.Trim() + " (" + ex.Message + ")");
                return;
            }
            Frame();
        }

        private void Execute(string[] a)
        {
            switch (a[0])
            {
                case "player":
                    // The optional fourth word "own" makes this player's view the local player's.
                    AddPlayer(Int(a[1]), Int(a[2]), a[3], a.Length > 4 && a[4] == "own");
                    break;
                case "online":
                    // Only the flags are set; while OfflineMode is true every view counts as
                    // IsMine.
                    PhotonNetwork.IsConnected = true;
                    PhotonNetwork.OfflineMode = false;
                    break;
                case "offline":
                    PhotonNetwork.IsConnected = false;
                    PhotonNetwork.OfflineMode = true;
                    break;
                case "host":
                case "client":
                    PhotonNetwork.IsMasterClient = a[0] == "host";
                    break;
                case "mode":
                    if (a.Length < 2)
                    {
                        throw new ArgumentException("mode needs an id");
                    }
                    mode = new GameModeHandler();
                    // A trailing integer is taken as the points to win a round only when more than
                    // one word follows "mode". So "mode Team Deathmatch 5" gives the id "Team
                    // Deathmatch" with 5 points, while "mode 5" keeps 5 as the id.
                    int words = a.Length - 1;
                    if (words > 1 && int.TryParse(a[words], NumberStyles.Integer, CultureInfo.InvariantCulture, out int points))
                    {
                        mode.Settings["pointsToWinRound"] = points;
                        words--;
                    }
                    GameModeManager.SetGameMode(string.Join(" ", a, 1, words), mode);
                    break;
                case "start":
                    GameModeManager.TriggerHook("GameStart");
                    break;
                case "end":
                    GameModeManager.TriggerHook("GameEnd");
                    break;
                case "wait":
                    // Time is split into steps of at most 0.25 s, each followed by a frame. For
                    // example, "wait 0.6" advances 0.25, 0.25 and about 0.1 over three frames, and
                    // Run adds one more. A zero or negative wait runs no steps.
                    for (float left = Float(a[1]); left > 0f; left -= 0.25f)
                    {
                        Time.Advance(Math.Min(0.25f, left));
                        Frame();
                    }
                    break;
                case "damage":
                    // The amount becomes a vertical vector whose magnitude DoDamage subtracts, so
                    // "damage 1 -5" also deals 5. A third word of "none" means no attacker, and
                    // "ignoreblock" gets past an active block.
                    Find(a[1]).GetComponent<HealthHandler>().DoDamage(new Vector2(0f, -Float(a[2])),
                        a.Length > 3 && a[3] != "none" ? Find(a[3]) : null, a.Length > 4 && a[4] == "ignoreblock");
                    break;
                case "fall":
                    // In the game's order: the warning first, then damage with no attacker that
                    // ignores blocks.
                    Find(a[1]).GetComponent<OutOfBoundsHandler>().RPCA_DisplayOutOfBounds();
                    Find(a[1]).GetComponent<HealthHandler>().DoDamage(new Vector2(0f, -Float(a[2])), null, true);
                    break;
                case "die":
                    // A phoenix death marks the player as respawning until a revive command.
                    if (a.Length > 2 && a[2] == "phoenix")
                    {
                        Find(a[1]).GetComponent<HealthHandler>().RPCA_Die_Phoenix();
                    }
                    else
                    {
                        Find(a[1]).GetComponent<HealthHandler>().RPCA_Die();
                    }
                    break;
                case "revive":
                    Find(a[1]).GetComponent<HealthHandler>().Revive();
                    break;
                case "heal":
                    Find(a[1]).GetComponent<HealthHandler>().Heal(Float(a[2]));
                    break;
                case "block":
                    // firstBlock is true unless the third word is "held"; either way the block
                    // lasts 0.3 s from now.
                    Find(a[1]).GetComponent<Block>().RPCA_DoBlock(a.Length < 3 || a[2] != "held");
                    break;
                case "shoot":
                    var bullet = new GameObject("Bullet", typeof(ProjectileHit));
                    // The gun is child 0 because AddPlayer parents it first.
                    Find(a[1]).transform.GetChild(0).GetComponent<Gun>().BulletInit(bullet);
                    bullets[Int(a[1])] = bullet.GetComponent<ProjectileHit>();
                    break;
                case "hit":
                    // The bullet is taken off the list before the target is looked up, so a hit
                    // that names an unknown target still uses up the bullet.
                    if (!bullets.Remove(Int(a[1]), out var shot))
                    {
                        throw new InvalidOperationException("player " + a[1] + " has no bullet in the air");
                    }
                    // The target is resolved by the view id AddPlayer gave it, 1001 plus the
                    // player id.
                    shot.RPCA_DoHit(Find(a[2]).data.view.ViewID, a.Length > 3 && a[3] == "blocked");
                    UnityEngine.Object.Destroy(shot.gameObject);
                    break;
                case "pick":
                    cardChoice.RPCA_DoEndPick(Int(a[1]));
                    break;
                case "score":
                    if (mode == null)
                    {
                        throw new InvalidOperationException("no game mode; give mode first");
                    }
                    // TeamScore takes points and then rounds, so "score 1 2 3" gives team 1 two
                    // rounds and three points.
                    mode.SetTeamScore(Int(a[1]), new TeamScore(Int(a[3]), Int(a[2])));
                    break;
                case "key":
                    // Key names are matched case-insensitively; an unknown name throws
                    // ArgumentException and makes the line bad.
                    Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true));
                    break;
                case "click":
                    // Only active objects under the scoreboard are searched, depth first, and the
                    // first button with that name is used.
                    var button = Tree(GameObject.Find("MatchStatsScoreboard"))
                        .Select(g => g.GetComponent<Button>()).FirstOrDefault(b => b != null && b.gameObject.name == a[1]);
                    if (button == null)
                    {
                        throw new KeyNotFoundException("no button " + a[1] + " on screen");
                    }
                    button.onClick.Invoke();
                    break;
                case "endmenu":
                    // Needs the --rwf option, which registers this GUID in the constructor.
                    if (!Chainloader.PluginInfos.ContainsKey("io.olavim.rounds.rwf"))
                    {
                        throw new InvalidOperationException("the end-of-game menu mod is not loaded");
                    }
                    new RWF.RoundEndHandler(menu).OpenGameOverMenu();
                    menuOpened = true;
                    break;
                case "marker":
                    if (!menuOpened)
                    {
                        throw new InvalidOperationException("the end-of-game menu has not been opened");
                    }
                    // SetChoice clamps the index into the list, so "marker 9" marks EXIT and
                    // "marker -1" marks CONTINUE.
                    menu.SetChoice(Int(a[1]));
                    break;
                case "choose":
                    // Does nothing when the menu is closed, so a second choose after one choice is
                    // ignored.
                    menu.Choose();
                    break;
                case "waiting":
                    uiHandler.ShowJoinGameText("WAITING FOR " + string.Join(" ", a.Skip(1)));
                    break;
                case "statsmenu":
                    // Stays null until a handler is assigned to it, which this check reports as
                    // the statistics mod not being loaded.
                    if (Stats.Stats.extraStatsMenu == null)
                    {
                        throw new InvalidOperationException("the statistics mod is not loaded");
                    }
                    var root = new GameObject("StatsMenu");
                    Stats.Stats.extraStatsMenu(root);
                    // Skip(1) leaves out the root itself; then the root is destroyed, so the next
                    // statsmenu builds the menu afresh.
                    foreach (var g in Tree(root).Skip(1))
                    {
                        var text = g.GetComponent<TextMeshProUGUI>();
                        output.WriteLine(text != null ? "  " + text.text : "[" + g.name + "]");
                    }
                    UnityEngine.Object.Destroy(root);
                    break;
                case "prefs":
                    // Saved first so the file holds the current values before it is printed.
                    PlayerPrefs.Save();
                    foreach (var entry in File.ReadAllLines(PlayerPrefs.FilePath))
                    {
                        output.WriteLine("  " + entry);
                    }
                    break;
                case "show":
                    var texts = Shown();
                    if (texts.Count == 0)
                    {
                        output.WriteLine("  (scoreboard hidden)");
                    }
                    foreach (var shown in texts)
                    {
                        output.WriteLine("  " + shown);
                    }
                    break;
                default:
                    throw new ArgumentException("unknown command");
            }
        }

        private void AddPlayer(int id, int team, string nick, bool own)
        {
            // All components are added in one call, because the Awake methods of Player and
            // CharacterData look up their sibling components.
            var go = new GameObject("Player " + id, typeof(Player), typeof(CharacterData), typeof(HealthHandler),
                typeof(OutOfBoundsHandler), typeof(Block), typeof(PhotonView));
            var player = go.GetComponent<Player>();
            player.playerID = id;
            player.teamID = team;
            player.data.isPlaying = true;
            // Setting the id registers the view with PhotonNetwork; player 2 gets 1002.
            player.data.view.ViewID = 1001 + id;
            player.data.view.Owner = new Photon.Realtime.Player { NickName = nick, IsLocal = own };
            var gun = new GameObject("Gun", typeof(Gun)).GetComponent<Gun>();
            gun.transform.SetParent(go.transform);
            gun.player = player;
            PlayerManager.instance.players.Add(player);
        }

        private static Player Find(string id)
        {
            int n = Int(id);
            // When two players share an id, the first one added is found.
            return PlayerManager.instance.players.FirstOrDefault(p => p.playerID == n)
                ?? throw new KeyNotFoundException("no player " + id);
        }

        /// <summary>
        /// The open scoreboard's texts in drawing order, and "[name]" for each button; empty when
        /// the scoreboard is hidden.
        /// </summary>
        public List<string> Shown()
        {
            // A button is shown as its bracketed name, and its child texts still follow as their
            // own lines. Objects with neither a button nor a text are dropped.
            return Tree(GameObject.Find("MatchStatsScoreboard"))
                .Select(g => g.GetComponent<Button>() != null ? "[" + g.name + "]" : g.GetComponent<TextMeshProUGUI>()?.text)
                .Where(s => s != null).ToList();
        }

        private static IEnumerable<GameObject> Tree(GameObject go)
        {
            // An inactive object cuts off its whole subtree; the rest is yielded depth first, each
            // parent before its children.
            if (go == null || !go.activeSelf)
            {
                yield break;
            }
            yield return go;
            for (int i = 0; i < go.transform.childCount; i++)
            {
                foreach (var child in Tree(go.transform.GetChild(i).gameObject))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same under any locale.
        /// </summary>
        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
