/*
 * Links an iron ball to a ChargedMagneticBoss through SetParent and draws a line from the ball's
 * start point to the boss centre every frame. Each physics step it damages every living attack
 * target that touches that line, skipping dead targets and rolling players. With no parent set it
 * does nothing.
 */
using Mirror;
using UnityEngine;
using ZLinq;

namespace Prototype.Boss.MagneticBoss.Variation
{
    public class ChargedIronBallItem : IronBallItem
    {
        [SerializeField] private LineRenderer lineRenderer;
        [SerializeField] private Transform lineStartPoint;

        private ChargedMagneticBoss _parent;

        public void SetParent(ChargedMagneticBoss boss)
        {
            _parent = boss;
        }

        private void Update()
        {
            if (_parent == null) return;

            lineRenderer.SetPosition(0, lineStartPoint.position);
            lineRenderer.SetPosition(1, _parent.CurrentEntity.CenterPos);
        }

        private void FixedUpdate()
        {
            if (_parent == null) return;

            var targetCharacters = MonoSingleton<EntityManager>.Instance.GetEntitiesByType(_parent.CurrentEntity.AttackTargets).OfType<LivingEntity>();
            
            var line = new LineSegment2D(lineStartPoint.position, _parent.CurrentEntity.CenterPos);

            foreach (var character in targetCharacters)
            {
                if(character is { IsDead: true } or Player { PlayerRoll.IsRolling: true }) continue;
             
                // Takes the point of the target's collider nearest the segment's centre, then
                // tests that point's distance to the segment.
                var point = character.Collider2D.ClosestPoint(line.Center);
                
                // A squared distance under 0.25 means within 0.5 units; each qualifying target
                // takes 1 damage per physics step.
                if (Vector2.SqrMagnitude(line.ClosestPoint(point) - point) < 0.25f)
                    character.TakeDamage(_parent.CurrentEntity, 1f);
            }
        }
    }
}
