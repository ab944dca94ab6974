/*
 * Each frame, hides the Whispral's visuals and physics object while it is attached and its enemy
 * is not jumping, and shows them otherwise. Hurt and death sounds play at the enemy's position,
 * and despawn forces both objects visible again.
 */
using UnityEngine;
using NorveLin.QuavavanFramework;

namespace NorveLin.Enemies.Whispral;
public class EnemyWhispralAnim : MonoBehaviour
{
    static readonly QuavavanLogger LOG = QuavavanLogger.Create<EnemyWhispralAnim>(false);

    [Space]
    [SerializeField] Enemy enemy;
    [SerializeField] EnemyWhispral enemyWhispral;

    [Space]
    [SerializeField] Sound soundHurt;
    [SerializeField] Sound soundDeath;
    [Space]
    [SerializeField] GameObject visuals;
    [SerializeField] GameObject rigidBody;
    /// <summary>
    /// Last applied state; because it starts false, a first call that shows does nothing.
    /// </summary>
    bool _hidden = false;

    void Update()
    {
        var state = enemyWhispral.CurrentState;
        SetHidden(state == EnemyWhispral.State.Attached && !enemy.Jump.jumping, state);
    }

    public void Death() => soundDeath.Play(enemy.transform.position);

    public void Hurt() => soundHurt.Play(enemy.transform.position);

    public void Despawn() => SetHidden(false, EnemyWhispral.State.Despawn);

    private void SetHidden(bool hidden, EnemyWhispral.State state)
    {
        // Toggles and logs only on a change, not every frame.
        if (hidden == _hidden)
            return;

        _hidden = hidden;
        visuals.SetActive(!hidden);
        rigidBody.SetActive(!hidden);

        LOG.Debug($"Whispral {enemy.PhotonView.ViewID} {(hidden ? "hidden" : "shown")} in state {state}.");
    }
}
