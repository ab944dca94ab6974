// Stand-in for the game's enemy classes (Enemy, EnemyParent, EnemyDirector, EnemyHealth, EnemyJump):
// only what the mod and the example use. The game's own code is not available here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

/// <summary>The core of every enemy, on the object its EnemyParent spawns and despawns.</summary>
public partial class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyJump Jump;
    public PhotonView PhotonView { get; private set; }

    private void Awake()
    {
        PhotonView = GetComponent<PhotonView>();
        Jump = GetComponent<EnemyJump>();
        EnemyParent = GetComponentInParent<EnemyParent>();
    }
}

/// <summary>
/// Keeps an enemy in the level for a while and out of it for a while: on the Master the spawned
/// timer runs down to a despawn, the despawned timer to the next spawn.
/// </summary>
public partial class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public bool Spawned;
    public float SpawnedTimer;
    public float DespawnedTimer;
    public float SpawnedTimeMin = 120f;
    public float SpawnedTimeMax = 300f;
    public float DespawnedTimeMin = 60f;
    public float DespawnedTimeMax = 120f;

    public void Spawn()
    {
        Spawned = true;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        Enemy.gameObject.SetActive(true);
    }

    public void Despawn()
    {
        Spawned = false;
        Enemy.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!PhotonNetwork.IsMasterClient)
            return;

        if (Spawned)
        {
            SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f)
            {
                DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
                Despawn();
            }
        }
        else if (DespawnedTimer > 0f)
        {
            DespawnedTimer -= Time.deltaTime;
            if (DespawnedTimer <= 0f)
                Spawn();
        }
    }
}

/// <summary>Places the level's enemies; keeps those put at the first spawn point.</summary>
public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> firstSpawnPoints = new();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FirstSpawnPointAdd(EnemyParent _enemyParent) => firstSpawnPoints.Add(_enemyParent);
}

/// <summary>An enemy's health: each hurt raises onHurt, the one that empties it onDeath.</summary>
public partial class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public Vector3 hurtDirection;
    public UnityEvent onHurt = new();
    public UnityEvent onDeath = new();

    // Full again on every spawn.
    private void OnEnable()
    {
        healthCurrent = health;
        dead = false;
    }

    public void Hurt(int damage, Vector3 direction)
    {
        if (dead)
            return;
        healthCurrent -= damage;
        hurtDirection = direction;
        onHurt.Invoke();

        if (healthCurrent <= 0)
        {
            dead = true;
            onDeath.Invoke();
        }
    }
}

/// <summary>A jump onto a target: an arc of <see cref="height"/> over <see cref="duration"/> seconds.</summary>
public partial class EnemyJump : MonoBehaviour
{
    public bool jumping;
    public float duration = 0.5f;
    public float height = 1f;

    private Transform _target;
    private Vector3 _start;
    private float _time;

    public void StartJump(Transform target)
    {
        _target = target;
        _start = transform.position;
        _time = 0f;
        jumping = true;
    }

    private void Update()
    {
        if (!jumping)
            return;
        _time += Time.deltaTime;
        float t = Mathf.Clamp01(_time / duration);
        Vector3 end = _target ? _target.position : _start;
        transform.position = Vector3.Lerp(_start, end, t) + Vector3.up * (4f * height * t * (1f - t));
        jumping = t < 1f;
    }
}
