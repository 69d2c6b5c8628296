/*
 * A friend attack that leads its shots. Within attack range it estimates flight time as distance
 * divided by the data's AttackValue. It predicts the target's offset from its Rigidbody2D
 * velocity, clamps that offset to AttackScale and fires toward the predicted point.
 */
using Attacks;
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace Friends
{
    public class ProjectileAttackFriend : AttackFriend,IWithData<MonsterEntity>
    {
        private MonsterEntity _data;
        public MonsterEntity Data { get => _data ??= Database.Search<MonsterEntity>(CurrentEntity.Data.Id); set => _data = value; }

        protected override void AttackTarget(Entity target)
        {
            var distance = Vector2.Distance(transform.position, SearchTarget.TargetEntity.transform.position);
            var attackRange = CurrentEntity.Stat.AttackRange.Value;

            if (distance > attackRange)
                return;

            var targetpos = (Vector2)SearchTarget.TargetEntity.transform.position;
            var targetspeed = SearchTarget.TargetEntity.GetComponent<Rigidbody2D>().linearVelocity;
            var bulletsped = Data.AttackValue;
            var time = (targetpos - (Vector2)transform.position).magnitude / bulletsped;
            // A target 6 units away with AttackValue 3 gives 2 s; velocity (2, 0) predicts a
            // 4-unit lead, cut to AttackScale if that is smaller.
            var dir = (targetpos + Vector2.ClampMagnitude(targetspeed * time, Data.AttackScale) - (Vector2)transform.position).normalized;
            
            _monsterAttack.ExecuteAttackAction();
            Attack.Execute(dir);
        }
    }
}
