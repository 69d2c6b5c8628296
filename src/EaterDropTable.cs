/*
 * Releases an entity's experience drops at a steady rate over a fixed time window. It does not
 * wait between drops at a fixed interval, so the spreadInterval argument is not used.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class EaterDropTable : LivingEntityDropTable
{
    [SerializeField] private float _dropLoopTime = 5f;

    protected override async UniTask DropLoop(AttackEvent attackEvent, float range, int expDropCount, float spreadInterval)
    {
        float startTime = Time.time;
        float dropCount = 0;

        while ((expDropCount - dropCount) > 0)
        {
            float time = Time.time - startTime;

            float ratio = time / _dropLoopTime;

            // Each frame catches the total up to expDropCount times the elapsed fraction. For
            // example, with 10 drops over 5 seconds, 5 have dropped by 2.5 seconds; once the
            // window is over, all remaining drops fall in that frame.
            while (dropCount < expDropCount && dropCount < expDropCount * ratio)
            {
                DropExp(attackEvent, range);
                dropCount++;
            }

            await UniTask.Yield();
        }
    }
}
