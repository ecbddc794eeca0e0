// Stand-in for the game's own classes (ROUNDS): the managers, a player's parts, guns and
// projectiles, with damage, death and revival done as plainly as the mod's hooks need. The
// methods the mod patches are never inlined, so the patches always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance = null!;
    public bool isPlaying;

    void Awake() { instance = this; }
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance = null!;
    public List<Player> players = new List<Player>();

    void Awake() { instance = this; }

    // Spawns a player with its parts, as the game does for each one who joins.
    public Player AddPlayer(int teamID)
    {
        var go = new GameObject("Player " + players.Count);
        var player = go.AddComponent<Player>();
        player.playerID = players.Count;
        player.teamID = teamID;
        player.data = go.AddComponent<CharacterData>();
        player.data.player = player;
        player.data.view = go.AddComponent<PhotonView>();
        player.data.view.ViewID = 1001 + player.playerID;
        player.data.healthHandler = go.AddComponent<HealthHandler>();
        go.AddComponent<Gun>().player = player;
        players.Add(player);
        return player;
    }
}

public class Player : MonoBehaviour
{
    public int playerID, teamID;
    public CharacterData data = null!;
}

public class CharacterData : MonoBehaviour
{
    public float health = 100f, maxHealth = 100f;
    public bool dead, isPlaying = true;
    public Player player = null!;
    public Player? lastSourceOfDamage;
    public PhotonView view = null!;
    public HealthHandler healthHandler = null!;
}

public class HealthHandler : MonoBehaviour
{
    private CharacterData data = null!;

    void Awake() { data = GetComponent<CharacterData>(); }

    // damagingPlayer is null for damage from no player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Player? damagingPlayer)
    {
        if (data.dead) return;
        data.lastSourceOfDamage = damagingPlayer;
        data.health -= damage.magnitude;
        if (data.health <= 0f) RPCA_Die(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector2 deathDirection) { data.dead = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die_Phoenix(Vector2 deathDirection) { data.dead = true; }

    // Between fights the game brings everyone back.
    public void Revive()
    {
        data.dead = false;
        data.health = data.maxHealth;
        data.lastSourceOfDamage = null;
    }
}

public class Gun : MonoBehaviour
{
    public Player player = null!;
    public float damage = 55f;

    // Fires one bullet.
    public ProjectileHit Fire()
    {
        var bullet = new GameObject("Bullet");
        var hit = bullet.AddComponent<ProjectileHit>();
        BulletInit(bullet);
        return hit;
    }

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
    public Player ownPlayer = null!;
    public float damage;

    // The projectile reaches the object with that view; a blocked one does no damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(int viewID, bool wasBlocked)
    {
        HealthHandler? target = PhotonNetwork.GetPhotonView(viewID)?.GetComponent<HealthHandler>();
        if (!wasBlocked && target != null) target.DoDamage(new Vector2(0f, damage), ownPlayer);
    }
}

public class PlayerSkin
{
    public Color winText;
}
