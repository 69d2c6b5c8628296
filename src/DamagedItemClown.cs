/*
 * When destroyed, stores this object's position as the boss spawn point on the current map's
 * BossResolver and starts the boss ring element. It then plays the Transformation trigger if an
 * Animator is set, and returns itself to NetworkPoolManager.
 */
using Floor;
using UnityEngine;

public class DamagedItemClown : DamagedItemEvent {
    [SerializeField]
    private Animator animator;

    private static readonly int TransformationHash = Animator.StringToHash("Transformation");

    protected override void OnDestroyed(AttackEvent attackEvent) {
        var resolver = Underworld.Instance.CurrentMap.CurrentValue!.GetComponent<BossResolver>();
        resolver.BossSpawnPosition = transform.position;
        resolver.BossRingElement.SpawnElementAndReady();
        if (animator != null) {
            animator.SetTrigger(TransformationHash);
        }

        NetworkPoolManager.Release(this);
    }
}
