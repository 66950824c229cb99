/*
 * Collects per-player and per-team match counters by patching game methods with Harmony and by
 * reading the game mode's scores. Each patch first checks Tracking (Active and not a sandbox
 * mode), finds the player involved and bumps a counter in Stats through Get, which creates entries
 * on demand. DoDamagePatch and FloorPatch fill lastHit and floorUntil. OnDeath later reads lastHit
 * to give a kill, a team kill or a suicide to whoever hit the victim last. PollScores turns score
 * changes into per-round point records in Teams and Rounds, and ReadRounds copies team round
 * counts into each player's entry. Reset must run first so that Rounds holds the open record
 * PollScores appends to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib.GameModes;

namespace RoundsMatchStats
{
    /// <summary>Live counters for one player, reset at the start of every match.</summary>
    internal class PlayerStats
    {
        public int playerID;
        public int teamID;
        public int kills;
        public int deaths;
        /// <summary>
        /// Kills of a teammate; they add neither to kills nor to the streak.
        /// </summary>
        public int teamKills;
        /// <summary>
        /// Deaths credited to the victim's own last hit, which includes self damage and floor falls
        /// marked through MarkSelf.
        /// </summary>
        public int suicides;
        public float dealt;        // damage dealt to opposite-team players, capped at the health left
        public float taken;        // damage taken from others, capped at the health left
        public float selfDamage;   // damage taken from own projectiles
        public float floorDamage;  // falling off the map
        public float biggestHit;   // largest single hit dealt to a player
        public float healed;       // healing actually received
        public int blocks;         // times blocking started
        public int bulletsBlocked; // bullets blocked
        public int shots;          // gun rounds fired
        public int hits;           // bullets that landed on players
        public int cards;          // cards drafted
        public int streak;         // current kills without dying
        /// <summary>
        /// Highest streak reached this match; only ever raised, and a death does not lower it.
        /// </summary>
        public int bestStreak;
        public int roundsWon;      // live read from the game mode's team scores

        /// <summary>
        /// With no deaths the ratio is just the kill count, e.g. 4 kills and 0 deaths give 4, while
        /// 5 kills and 2 deaths give 2.5.
        /// </summary>
        public float KD { get { return deaths > 0 ? (float)kills / deaths : kills; } }
        /// <summary>
        /// Kept within 0..1 and 0 when there are no shots; e.g. 3 hits from 4 shots give 0.75.
        /// </summary>
        public float Accuracy { get { return shots > 0 ? Mathf.Clamp01((float)hits / shots) : 0f; } }
    }

    /// <summary>
    /// Counts what happens in a match through Harmony patches on the game's damage, death, heal,
    /// block, shot, hit and card-pick methods, plus polled team scores.
    /// </summary>
    internal static class Tracker
    {
        /// <summary>How long a hit keeps crediting its attacker for whatever kills the target.</summary>
        private const float KillCreditSeconds = 8f;

        /// <summary>
        /// Gate for every patch, together with the sandbox check in Tracking.
        /// </summary>
        internal static bool Active;

        // playerID -> counters for the current match
        internal static readonly Dictionary<int, PlayerStats> Stats = new Dictionary<int, PlayerStats>();

        // per-team score tracking
        internal class TeamTrack
        {
            /// <summary>
            /// Points gained over the match, summed across every increase PollScores sees after the
            /// team's first sample.
            /// </summary>
            public int pointsWon;
            /// <summary>
            /// Round count at the last sample; PollScores closes one RoundRecord for each round
            /// this falls behind the live score.
            /// </summary>
            public int roundsWon;
            /// <summary>
            /// Rounds this team won in which every recorded point was its own.
            /// </summary>
            public int cleanRounds;
            public int lastValue; // rounds * pointsPerRound + points at the last sample
        }
        internal static readonly Dictionary<int, TeamTrack> Teams = new Dictionary<int, TeamTrack>();

        // one record per round, in order: points[k] is the team that scored the k-th point of the
        // round, winner the team that took it.
        internal class RoundRecord
        {
            public readonly List<int> points = new List<int>();
            /// <summary>
            /// Stays -1 until PollScores closes the round.
            /// </summary>
            public int winner = -1;
        }
        /// <summary>
        /// Once Reset has run, the last element is always the open round, and PollScores writes to
        /// it.
        /// </summary>
        internal static readonly List<RoundRecord> Rounds = new List<RoundRecord>();

        // playerID -> time until which an unattributed hit counts as floor damage
        private static readonly Dictionary<int, float> floorUntil = new Dictionary<int, float>();

        internal static void Reset()
        {
            Stats.Clear();
            lastHit.Clear();
            floorUntil.Clear();
            Teams.Clear();
            Rounds.Clear();
            // Seeds the first open round, because PollScores indexes the last element without
            // checking for an empty list.
            Rounds.Add(new RoundRecord());
            if (PlayerManager.instance != null)
            {
                foreach (var p in PlayerManager.instance.players)
                {
                    if (p != null)
                    {
                        // Creates an entry for every current player so that those with no events
                        // still appear; players who join later get one on their first event.
                        Get(p);
                    }
                }
            }
        }

        internal static PlayerStats Get(Player p)
        {
            PlayerStats stats;
            if (!Stats.TryGetValue(p.playerID, out stats))
            {
                stats = new PlayerStats { playerID = p.playerID };
                Stats[p.playerID] = stats;
            }
            stats.teamID = p.teamID; // picking a new team mid-match moves you with it
            return stats;
        }

        /// <summary>Game modes whose id contains "sandbox".</summary>
        internal static bool InSandbox()
        {
            var id = GameModeManager.CurrentHandlerID;
            // Case-insensitive substring test; a null handler id counts as not sandbox.
            return id != null && id.IndexOf("sandbox", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Tracking { get { return Active && !InSandbox(); } }

        /// <summary>
        /// Remembers who last hit each player, so a death within <see cref="KillCreditSeconds"/>
        /// credits them.
        /// </summary>
        private static readonly Dictionary<int, LastHit> lastHit = new Dictionary<int, LastHit>();
        /// <summary>
        /// attacker is a playerID and equals the victim's own ID for self and floor hits; time is
        /// the Time.time of the hit.
        /// </summary>
        private struct LastHit { public int attacker; public float time; }

        private static void MarkSelf(int playerID)
        {
            // A self-hit does not override a recent hit by someone else.
            LastHit existing;
            // E.g. player 2 hits at t=10 and a self-hit follows at t=15: the 5 s gap is within the
            // window, so player 2 keeps the credit; at t=19 the gap is 9 s and the self-mark
            // replaces it.
            if (lastHit.TryGetValue(playerID, out existing) && existing.attacker != playerID
                && Time.time - existing.time <= KillCreditSeconds)
            {
                return;
            }
            lastHit[playerID] = new LastHit { attacker = playerID, time = Time.time };
        }

        private static void OnDeath(CharacterData data)
        {
            try
            {
                // Runs before the game's own death handling, so data.dead still holds the state
                // from before this death.
                if (!Tracking || data == null || data.player == null || !data.isPlaying || data.dead)
                {
                    return; // already finalized / not in a round
                }
                var victim = data.player;
                var vStats = Get(victim);
                // The death counts even when nobody gets credit below.
                vStats.deaths++;
                vStats.streak = 0; // streak resets on death regardless of how it happened

                LastHit hit;
                // E.g. a last hit at t=20 credits a death at t=27 (7 s later) but not one at t=29
                // (9 s later).
                if (!lastHit.TryGetValue(victim.playerID, out hit) || Time.time - hit.time > KillCreditSeconds)
                {
                    return; // no recent hit: nobody gets credit
                }
                // Removing the entry means one hit credits at most one death.
                lastHit.Remove(victim.playerID);

                if (hit.attacker == victim.playerID)
                {
                    vStats.suicides++;
                    return;
                }
                // The attacker is found among the current players by ID; one who has left gets
                // nothing.
                var killerPlayer = PlayerManager.instance.players.FirstOrDefault(p => p != null && p.playerID == hit.attacker);
                if (killerPlayer == null)
                {
                    return;
                }
                var kStats = Get(killerPlayer);
                // Teams are compared on the live player objects, not on the stored teamID.
                if (killerPlayer.teamID == victim.teamID)
                {
                    kStats.teamKills++;
                    return;
                }
                kStats.kills++;
                kStats.streak++;
                if (kStats.streak > kStats.bestStreak)
                {
                    kStats.bestStreak = kStats.streak;
                }
            }
            catch (Exception ex)
            {
                MatchStatsPlugin.LogOnce("death", ex);
            }
        }

        /// <summary>
        /// Samples each team's score from the game mode, credits new points to the open round
        /// record and closes the round when a team's round count goes up.
        /// </summary>
        internal static void PollScores()
        {
            try
            {
                var gm = GameModeManager.CurrentHandler;
                if (gm == null || PlayerManager.instance == null)
                {
                    return;
                }
                var pointsPerRound = PointsPerRound(gm);
                // Teams come from the current roster, and each is sampled once per call.
                foreach (var team in PlayerManager.instance.players.Where(p => p != null).Select(p => p.teamID).Distinct())
                {
                    var score = gm.GetTeamScore(team);
                    // Flattens rounds and points into one rising count, so a round win that resets
                    // points still reads as growth; e.g. with 2 points per round, 1 round and 1
                    // point give 3, and 2 rounds and 0 points give 4.
                    int total = score.rounds * pointsPerRound + score.points;
                    TeamTrack track;
                    if (!Teams.TryGetValue(team, out track))
                    {
                        // The first sample of a team only sets the baseline: rounds and points
                        // already on the board are not credited.
                        track = new TeamTrack { lastValue = total, roundsWon = score.rounds };
                        Teams[team] = track;
                        continue;
                    }
                    if (total > track.lastValue)
                    {
                        // every point gained since the last sample goes to this team in the open round
                        var current = Rounds[Rounds.Count - 1];
                        // Adds one entry per point gained, e.g. a jump from 3 to 5 appends the
                        // team twice.
                        for (int k = track.lastValue; k < total; k++)
                        {
                            current.points.Add(team);
                        }
                        track.pointsWon += total - track.lastValue;
                    }
                    // A lower total only moves the baseline down; nothing is subtracted.
                    track.lastValue = total;
                    // Loops so that a sample jumping several rounds closes one record per round;
                    // each close opens a fresh record, so points handled later in the same call go
                    // to the new round.
                    while (score.rounds > track.roundsWon)
                    {
                        track.roundsWon++;
                        var record = Rounds[Rounds.Count - 1];
                        record.winner = team;
                        // A round with no recorded points never counts as clean.
                        if (record.points.Count > 0 && record.points.All(x => x == team))
                        {
                            track.cleanRounds++;
                        }
                        Rounds.Add(new RoundRecord());
                    }
                }
            }
            catch (Exception ex)
            {
                MatchStatsPlugin.LogOnce("scores", ex);
            }
        }

        private static int PointsPerRound(IGameModeHandler gm)
        {
            try
            {
                object value;
                if (gm.Settings != null && gm.Settings.TryGetValue("pointsToWinRound", out value))
                {
                    // Kept at 1 or more, so a setting of 0 or below reads as 1.
                    return Math.Max(1, Convert.ToInt32(value));
                }
            }
            catch
            {
            }
            return 2; // used when the game mode doesn't say
        }

        /// <summary>
        /// Live rounds-won per player read from the game mode's team scores. Polled rather than
        /// patched: it's a derived value and a throttled read can't miss a round end.
        /// </summary>
        internal static void ReadRounds()
        {
            try
            {
                var gm = GameModeManager.CurrentHandler;
                if (gm == null)
                {
                    return;
                }
                foreach (var stats in Stats.Values)
                {
                    // Every player on a team gets that team's round count, and RecordGame later
                    // reads it as roundsWon.
                    stats.roundsWon = gm.GetTeamScore(stats.teamID).rounds;
                }
            }
            catch (Exception ex)
            {
                MatchStatsPlugin.LogOnce("rounds", ex);
            }
        }

        // ---------------------------------------------------------------- damage

        /// <summary>
        /// Every hit against a character: sorts it into floor, self or taken damage for the victim,
        /// dealt damage and biggest hit for an opposing attacker, and keeps the kill credit.
        /// </summary>
        [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
        private static class DoDamagePatch
        {
            /// <summary>
            /// Parameter names must match the patched method's; ___data and ___isRespawning receive
            /// its private fields through Harmony's triple-underscore injection. As a prefix, the
            /// patch sees health before the hit lands.
            /// </summary>
            private static void Prefix(Vector2 damage, Player damagingPlayer, bool ignoreBlock,
                                       CharacterData ___data, bool ___isRespawning)
            {
                try
                {
                    if (!Tracking || ___data == null || ___data.player == null)
                    {
                        return;
                    }
                    if (damage == Vector2.zero || !___data.isPlaying || ___data.dead || ___isRespawning)
                    {
                        return;
                    }
                    if (___data.block != null && ___data.block.IsBlocking() && !ignoreBlock)
                    {
                        return; // fully absorbed by the block, nothing got through
                    }

                    var victim = ___data.player;
                    // E.g. a 50 hit on 30 health counts 30 as mitigated and 50 as the magnitude,
                    // while a 20 hit on the same health counts 20 for both.
                    float magnitude = damage.magnitude;
                    // count only the health the hit could actually remove
                    float mitigated = Mathf.Min(magnitude, Mathf.Max(___data.health, 0f));
                    // A hit counts as self-inflicted when attacker and victim share the same
                    // transform root.
                    bool self = damagingPlayer != null &&
                                damagingPlayer.transform.root == victim.transform.root;

                    var vStats = Tracker.Get(victim);

                    float until;
                    // Only a hit with no attacker, within one second of going out of bounds,
                    // counts as a fall; the flag is used up, so the next hit with no attacker
                    // counts as taken damage.
                    if (damagingPlayer == null
                        && floorUntil.TryGetValue(victim.playerID, out until) && Time.time <= until)
                    {
                        // Fell off the map: floor damage, no killer to credit.
                        floorUntil.Remove(victim.playerID);
                        vStats.floorDamage += mitigated;
                        // Marking victims as their own attacker makes a death that follows count
                        // as a suicide, unless someone else hit them within the credit window.
                        MarkSelf(victim.playerID);
                        return;
                    }

                    if (self)
                    {
                        vStats.selfDamage += mitigated;
                        MarkSelf(victim.playerID);
                        return;
                    }

                    // Taken damage includes hits with no attacker and hits from teammates.
                    vStats.taken += mitigated;
                    if (damagingPlayer == null)
                    {
                        return;
                    }
                    var kStats = Tracker.Get(damagingPlayer);
                    // Only hits on the opposing team count as dealt; a teammate's hit still
                    // records kill credit below, which OnDeath turns into a team kill.
                    if (damagingPlayer.teamID != victim.teamID)
                    {
                        // dealt counts the capped amount, biggest hit the raw one
                        kStats.dealt += mitigated;
                        if (magnitude > kStats.biggestHit)
                        {
                            kStats.biggestHit = magnitude;
                        }
                    }

                    // Overwrites any earlier entry, so the latest attacker gets the credit.
                    lastHit[victim.playerID] = new LastHit { attacker = damagingPlayer.playerID, time = Time.time };
                }
                catch (Exception ex)
                {
                    MatchStatsPlugin.LogOnce("damage", ex);
                }
            }
        }

        /// <summary>
        /// Marks a player who went out of bounds, so an unattributed hit within the next second
        /// counts as floor damage.
        /// </summary>
        [HarmonyPatch(typeof(OutOfBoundsHandler), "RPCA_DisplayOutOfBounds")]
        private static class FloorPatch
        {
            private static void Prefix(CharacterData ___data)
            {
                try
                {
                    if (!Tracking || ___data == null || ___data.player == null)
                    {
                        return;
                    }
                    // Opens a one-second window from now; a repeated out-of-bounds call moves it
                    // forward.
                    floorUntil[___data.player.playerID] = Time.time + 1f;
                }
                catch (Exception ex)
                {
                    MatchStatsPlugin.LogOnce("floor", ex);
                }
            }
        }

        // ---------------------------------------------------------------- deaths

        [HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
        private static class DiePatch
        {
            /// <summary>
            /// Both the normal and the phoenix death RPC feed the same counting in OnDeath.
            /// </summary>
            private static void Prefix(CharacterData ___data) { OnDeath(___data); }
        }

        [HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
        private static class DiePhoenixPatch
        {
            private static void Prefix(CharacterData ___data) { OnDeath(___data); }
        }

        // ---------------------------------------------------------------- heal / block

        /// <summary>Healing actually received: the health difference across Heal.</summary>
        [HarmonyPatch(typeof(HealthHandler), "Heal")]
        private static class HealPatch
        {
            private static void Prefix(CharacterData ___data, out float __state)
            {
                // Harmony passes __state from Prefix to Postfix; it holds the health before the
                // heal, or 0 when there is no data.
                __state = ___data != null ? ___data.health : 0f;
            }

            private static void Postfix(CharacterData ___data, float __state)
            {
                try
                {
                    if (!Tracking || ___data == null || ___data.player == null || ___data.dead)
                    {
                        return;
                    }
                    // Health after minus health before, so a heal that doesn't raise health adds
                    // nothing; e.g. 60 before and 75 after adds 15.
                    float healed = ___data.health - __state;
                    if (healed > 0f)
                    {
                        Tracker.Get(___data.player).healed += healed;
                    }
                }
                catch (Exception ex)
                {
                    MatchStatsPlugin.LogOnce("heal", ex);
                }
            }
        }

        /// <summary>
        /// Counts RPCA_DoBlock only for the first block. Blocked bullets are counted in the hit
        /// patch below.
        /// </summary>
        [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
        private static class BlockPatch
        {
            private static void Prefix(Block __instance, bool firstBlock, bool onlyBlockEffects)
            {
                try
                {
                    if (!Tracking || !firstBlock || onlyBlockEffects)
                    {
                        return;
                    }
                    // The player comes from the Block's own GameObject; a block with no Player
                    // component there is ignored.
                    var player = __instance.GetComponent<Player>();
                    if (player != null)
                    {
                        Tracker.Get(player).blocks++;
                    }
                }
                catch (Exception ex)
                {
                    MatchStatsPlugin.LogOnce("block", ex);
                }
            }
        }

        // ---------------------------------------------------------------- accuracy

        /// <summary>Counts every bullet a gun initializes.</summary>
        [HarmonyPatch(typeof(Gun), "BulletInit")]
        private static class ShotPatch
        {
            private static void Postfix(Gun __instance)
            {
                try
                {
                    if (!Tracking || __instance == null || __instance.player == null)
                    {
                        return;
                    }
                    // Adds one per BulletInit call; Accuracy divides hits by this count.
                    Tracker.Get(__instance.player).shots++;
                }
                catch (Exception ex)
                {
                    MatchStatsPlugin.LogOnce("shot", ex);
                }
            }
        }

        /// <summary>
        /// The target arrives as a PhotonView id; the shooter is the projectile's owner.
        /// </summary>
        [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
        private static class HitPatch
        {
            private static void Prefix(ProjectileHit __instance, int viewID, bool wasBlocked)
            {
                try
                {
                    // A viewID of -1 is ignored before any PhotonView lookup.
                    if (!Tracking || viewID == -1)
                    {
                        return;
                    }
                    var target = PhotonNetwork.GetPhotonView(viewID);
                    if (target == null)
                    {
                        return;
                    }
                    var targetPlayer = target.GetComponent<Player>();
                    if (targetPlayer == null)
                    {
                        return;
                    }
                    // A blocked bullet adds to the target's bulletsBlocked and never to the
                    // shooter's hits.
                    if (wasBlocked)
                    {
                        Tracker.Get(targetPlayer).bulletsBlocked++;
                        return;
                    }
                    var shooter = __instance.ownPlayer;
                    // Hits on the shooter's own player are not counted.
                    if (shooter != null && shooter != targetPlayer)
                    {
                        Tracker.Get(shooter).hits++;
                    }
                }
                catch (Exception ex)
                {
                    MatchStatsPlugin.LogOnce("hit", ex);
                }
            }
        }

        // ---------------------------------------------------------------- cards

        [HarmonyPatch(typeof(CardChoice), "RPCA_DoEndPick")]
        private static class PickPatch
        {
            private static void Prefix(int pickId)
            {
                try
                {
                    if (!Tracking || pickId < 0 || PlayerManager.instance == null)
                    {
                        return;
                    }
                    // pickId is matched against playerID; negative ids were skipped above.
                    var pickerPlayer = PlayerManager.instance.players.FirstOrDefault(x => x != null && x.playerID == pickId);
                    if (pickerPlayer != null)
                    {
                        Tracker.Get(pickerPlayer).cards++;
                    }
                }
                catch (Exception ex)
                {
                    MatchStatsPlugin.LogOnce("pick", ex);
                }
            }
        }
    }
}
