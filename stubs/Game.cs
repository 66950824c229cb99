/*
 * Stand-in for the game's own classes: players and their character data, health (damage, death,
 * revive, heal), going out of bounds, blocking, the gun and its bullets, the card pick and the
 * UI text. They keep the state that the plug-in reads and change it as the game does; the methods
 * the plug-in patches are never inlined, so Harmony's patches run. Nothing is simulated beyond
 * what a call does: the host makes each event by calling the method the game would call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerSkin
{
    public Color color;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;

    public List<Player> players = new List<Player>();

    void Awake()
    {
        instance = this;
    }
}

public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;

    void Awake()
    {
        data = GetComponent<CharacterData>();
    }
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public bool isPlaying;
    public bool dead;
    public float health = 100f;
    public float maxHealth = 100f;
    public Block block;
    public PhotonView view;

    void Awake()
    {
        player = GetComponent<Player>();
        block = GetComponent<Block>();
        view = GetComponent<PhotonView>();
    }
}

public class HealthHandler : MonoBehaviour
{
    private CharacterData data;
    private bool isRespawning;

    void Awake()
    {
        data = GetComponent<CharacterData>();
    }

    /// <summary>A block in progress stops the hit unless it ignores blocks; health reaching 0 kills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Player damagingPlayer = null, bool ignoreBlock = false)
    {
        if (data.dead || (data.block != null && data.block.IsBlocking() && !ignoreBlock))
        {
            return;
        }
        data.health -= damage.magnitude;
        if (data.health <= 0f)
        {
            RPCA_Die();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die()
    {
        data.dead = true;
        data.health = 0f;
    }

    /// <summary>A phoenix death marks the player dead until the respawn revives them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die_Phoenix()
    {
        data.dead = true;
        data.health = 0f;
        isRespawning = true;
    }

    public void Revive()
    {
        data.dead = false;
        isRespawning = false;
        data.health = data.maxHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float healAmount)
    {
        data.health = Math.Min(data.maxHealth, data.health + healAmount);
    }
}

public class OutOfBoundsHandler : MonoBehaviour
{
    private CharacterData data;

    void Awake()
    {
        data = GetComponent<CharacterData>();
    }

    // Shows the out-of-bounds warning, which is drawn and so left out here; the game then deals
    // the fall's damage with no attacker.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DisplayOutOfBounds()
    {
    }
}

public class Block : MonoBehaviour
{
    private float blockingUntil = float.NegativeInfinity;

    /// <summary>A block lasts 0.3 s from its last RPCA_DoBlock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBlocking()
    {
        return Time.time < blockingUntil;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool onlyBlockEffects = false)
    {
        if (!onlyBlockEffects)
        {
            blockingUntil = Time.time + 0.3f;
        }
    }
}

public class Gun : MonoBehaviour
{
    public Player player;
    public float damage = 55f;

    /// <summary>Arms a fired bullet with its owner and damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletInit(GameObject bullet)
    {
        var hit = bullet.GetComponent<ProjectileHit>();
        hit.ownPlayer = player;
        hit.damage = damage;
    }
}

public class ProjectileHit : MonoBehaviour
{
    public Player ownPlayer;
    public float damage;

    /// <summary>A bullet that reaches a player's view damages them, unless it was blocked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(int viewID = -1, bool wasBlocked = false)
    {
        var target = PhotonNetwork.GetPhotonView(viewID);
        if (target == null || wasBlocked)
        {
            return;
        }
        target.GetComponent<HealthHandler>()?.DoDamage(new Vector2(0f, -damage), ownPlayer);
    }
}

public class CardChoice : MonoBehaviour
{
    // Ends a player's pick; the cards themselves are game content and not modelled here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoEndPick(int pickId)
    {
    }
}

public class UIHandler : MonoBehaviour
{
    /// <summary>Shows the centre-screen text, here as a console line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowJoinGameText(string text)
    {
        Console.WriteLine("[screen] " + text);
    }
}
