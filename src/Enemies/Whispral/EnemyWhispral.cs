/*
 * The Whispral itself. The Master runs its states and sends each change to every client, which
 * applies it: roaming to places Presence picks, jumping onto a player that comes near and haunting
 * them while attached, then leaving for a while once the victim is dead or gone.
 */
using Photon.Pun;
using Unity.VisualScripting;
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;

/// <summary>
/// The enemy that haunts one player. Beside the game's <see cref="Enemy"/> and a <see cref="PhotonView"/>;
/// the Master decides, every client attaches and detaches the <see cref="Haunting"/> of the victim.
/// </summary>
public sealed class EnemyWhispral : MonoBehaviour
{
    private static readonly QuavavanLogger LOG = QuavavanLogger.Create<EnemyWhispral>();

    public enum State
    {
        Spawn,
        Roam,
        Attached,
        Despawn,
    }

    private const float SpawnDuration = 1f;
    private const float RoamSpeed = 2f;
    private const float ArriveDistance = 0.5f;
    private const float JumpDistance = 2.5f;
    private const float TeamRadius = 10f;
    private const float AroundRadius = 15f;

    [SerializeField] private EnemyWhispralAnim anim;

    private Enemy _enemy;
    private PhotonView _photonView;
    private EnemyHealth _health;

    private float _stateTime;
    private Vector3? _roamPoint;
    private PlayerAvatar _victim;
    private int _attachedViewID;

    public State CurrentState { get; private set; }

    private int ViewID => _photonView.ViewID;

    private void Awake()
    {
        _enemy = GetComponent<Enemy>();
        _photonView = GetComponent<PhotonView>();
        _health = GetComponent<EnemyHealth>();
        _health.onHurt.AddListener(anim.Hurt);
        _health.onDeath.AddListener(OnDeath);
    }

    // Every client activates the Whispral when its EnemyParent spawns it, so each starts it here.
    private void OnEnable()
    {
        CurrentState = State.Spawn;
        _stateTime = 0f;
        _roamPoint = null;
        LOG.Debug($"Whispral {ViewID} spawned at {transform.position}.");
    }

    // Every client destroys its own copy, so each detaches its own victim's Haunting.
    private void OnDestroy() => DetachFromVictim();

    private void Update()
    {
        // The jump carries it onto the victim; after it, it rides along on every client.
        if (CurrentState == State.Attached && _victim && !_enemy.Jump.jumping)
            transform.position = _victim.transform.position;

        if (!PhotonNetwork.IsMasterClient)
            return;
        _stateTime += Time.deltaTime;

        switch (CurrentState)
        {
            case State.Spawn:
                if (_stateTime >= SpawnDuration)
                    SetState(State.Roam);
                break;
            case State.Roam:
                Roam();
                break;
            case State.Attached:
                StayAttached();
                break;
        }
    }

    private void Roam()
    {
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (IsAlive(player) && Vector3.Distance(player.transform.position, transform.position) <= JumpDistance)
            {
                SetState(State.Attached, player.photonView.ViewID);
                return;
            }
        }

        if (_roamPoint is not { } point || Vector3.Distance(point, transform.position) <= ArriveDistance)
        {
            PickRoamPoint();
            return;
        }
        transform.position = Vector3.MoveTowards(transform.position, point, RoamSpeed * Time.deltaTime);
    }

    // A LevelPoint near a random living player first, then one around itself, then any.
    private void PickRoamPoint()
    {
        LevelPoint nearTheTeam = null;
        var players = GameDirector.instance.PlayerList;
        PlayerAvatar player = players.Count > 0 ? players[Random.Range(0, players.Count)] : null;

        if (IsAlive(player))
            nearTheTeam = SemiFunc.LevelPointGet(player.transform.position, 0f, TeamRadius);

        var picked = Presence.RoamPoint(nearTheTeam,
            SemiFunc.LevelPointGet(transform.position, 0f, AroundRadius),
            SemiFunc.LevelPointGet(transform.position, 0f, 999f));

        if (picked is not { } roam)
        {
            LOG.Warning($"Whispral {ViewID} found no LevelPoint to roam to.");
            return;
        }
        _roamPoint = roam.Point.transform.position;
        LOG.Debug($"Whispral {ViewID} roams to {roam.Point.name} at {_roamPoint.Value} ({roam.Source}).");
    }

    // Keeps the EnemyParent from despawning it while the victim lives, and leaves once they don't.
    private void StayAttached()
    {
        if (!IsAlive(_victim))
        {
            LOG.Debug($"Whispral {ViewID}: {(_victim ? $"{_victim.playerName} is dead" : "the victim is gone")}.");
            Leave();
            return;
        }

        EnemyParent parent = _enemy.EnemyParent;

        if (Presence.RefilledSpawnTimer(parent.SpawnedTimer) is { } refilled)
        {
            parent.SpawnedTimer = refilled;
            LOG.Debug($"Whispral {ViewID} spawn timer refilled to {refilled:F0} s.");
        }
    }

    private void OnDeath()
    {
        anim.Death();
        if (PhotonNetwork.IsMasterClient && CurrentState != State.Despawn)
            Leave();
    }

    private void Leave()
    {
        SetState(State.Despawn);
        float delay = Presence.ReturnDelay(Random.value);
        EnemyParent parent = _enemy.EnemyParent;
        parent.Despawn();
        parent.DespawnedTimer = delay;
        LOG.Debug($"Whispral {ViewID} despawned, returns in {delay:F0} s.");
    }

    private void SetState(State state, int victimViewID = -1)
    {
        _photonView.RPC(nameof(SetStateRPC), RpcTarget.All, (int)state, victimViewID);
    }

    [PunRPC] // Executed on every client, the Master included.
    public void SetStateRPC(int state, int victimViewID)
    {
        CurrentState = (State)state;
        _stateTime = 0f;

        switch (CurrentState)
        {
            case State.Roam:
                _roamPoint = null;
                break;
            case State.Attached:
                AttachTo(PlayerByViewID(victimViewID));
                break;
            case State.Despawn:
                DetachFromVictim();
                anim.Despawn();
                break;
        }
    }

    private void AttachTo(PlayerAvatar victim)
    {
        _victim = victim;
        _attachedViewID = ViewID;
        _enemy.Jump.StartJump(victim.transform);
        LOG.Debug($"Whispral {ViewID} jumps onto {victim.playerName}.");
        victim.gameObject.GetOrAddComponent<Haunting>().Attach(_attachedViewID);
    }

    // The View ID is kept from the attach, as the PhotonView may already be gone on destroy.
    private void DetachFromVictim()
    {
        if (!_victim)
        {
            _victim = null;
            return;
        }

        var haunting = _victim.GetComponent<Haunting>();
        if (haunting)
            haunting.Detach(_attachedViewID);
        LOG.Debug($"Whispral {_attachedViewID} detached from {_victim.playerName}.");
        _victim = null;
    }

    private static PlayerAvatar PlayerByViewID(int viewID)
    {
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
        {
            if (player && player.photonView.ViewID == viewID)
                return player;
        }
        return null;
    }

    private static bool IsAlive(PlayerAvatar player) => player && player.playerHealth.health > 0;
}
