/*
 * Enemy that is also an Item: while an item holder owns it, its state controller carries the Held
 * condition, and it can defer a jump of its BulletEnemyAttack until its LivingEntity finishes
 * initializing.
 */
using Attacks;
using UnityEngine;

// ReSharper disable once CheckNamespace
public class BulletEnemy : Enemy
{
    private Item _item;

    protected override void Awake()
    {
        base.Awake();
        _item = GetComponent<Item>();

        _item.OnHolderChangedEvent += OnHolderChanged;
    }

    public void JumpUp()
    {
        if (Attack is BulletEnemyAttack bulletEnemyAttack)
        {
            // The local handler unsubscribes before jumping, so each JumpUp call yields at most
            // one jump; if Attack isn't a BulletEnemyAttack, nothing happens.
            LivingEntity.OnLivingEntityInitialized += OnInitialized;

            void OnInitialized()
            {
                LivingEntity.OnLivingEntityInitialized -= OnInitialized;
                bulletEnemyAttack.JumpUp();
            }
        }
    }

    private void OnHolderChanged(object sender, ItemEventArgs e)
    {
        if (e.ItemHolder != null)
        {
            MonsterStateController.AddStateCondition(MonsterState.Held);
        }
        else
        {
            MonsterStateController.RemoveStateCondition(MonsterState.Held);
        }
    }
}
