/*
 * A bomber boss variant that sometimes throws a moving bomb entity in place of the given item.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using UnityEngine;
using Database = CyvaVan.Data.Database;

namespace Prototype.Boss.BomberBoss.Variation
{
    public class MovingBomberBoss : BomberBoss
    {

        public override void ThrowBomb(Data.Items.Item itemData, Vector2Int position)
        {
            // 0.2 확률로 움직이는 폭탄 설치
            if (Random.Range(0f, 1f) > 0.2f)
            {
                base.ThrowBomb(itemData, position);
                return;
            }

            var movingBombEntity = Database.Search<Data.Entity>("Entity_MovingBomb_213");
            Map.CreateBomb(movingBombEntity, position, CurrentEntity, transform.position);
        }
    }
}
