/*
 * When the entity dies on the server, this gives the attacking player a random amount of
 * experience; nothing happens at the end of the death animation.
 */
using UnityEngine;

public class LivingEntityDropExp : LivingEntityDrop
{
    [Header("공격자에게 드랍되는 경험치")]
    [SerializeField] private int minAttackerExp;
    [SerializeField] private int maxAttackerExp;

    [Header("맵에 드랍되는 경험치")]
    [SerializeField] private int minDropExp;
    [SerializeField] private int maxDropExp;

    protected override void OnDeadAnimationEndEventHandler()
    {
    }

    protected override void OnServerDeadEventHandler(AttackEvent attackEvent)
    {
        // Attackers that are not players get nothing.
        if (attackEvent.attacker is not Player player)
            return;

        // The integer Random.Range excludes its maximum, so maxAttackerExp itself is never
        // granted.
        player.PlayerLevel.AddExp(Random.Range(minAttackerExp, maxAttackerExp));
    }
}
