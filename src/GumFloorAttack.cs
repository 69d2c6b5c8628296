/*
 * Sticky floor that slows living, non-dead targets in range for one second with the floor's
 * damage, and can set both sprite renderers to one sprite from a serialized set.
 */
using UnityEngine;

public class GumFloorAttack : LastingEffectFloor
{
    [SerializeField]
    private SpriteRenderer spriteRenderer1;

    [SerializeField]
    private SpriteRenderer spriteRenderer2;
    
    [SerializeField]
    private Sprite[] gumFloorSprites;

    /// <summary>
    /// Out-of-range indexes, a null array or a null sprite leave the current sprites unchanged.
    /// </summary>
    public void SetSpriteByIndex(int index)
    {
        // 스프라이트 배열에서 인덱스로 스프라이트 가져오기
        if (gumFloorSprites != null && index >= 0 && index < gumFloorSprites.Length)
        {
            var sprite = gumFloorSprites[index];
            if (sprite == null)
                return;
            // 각 SpriteRenderer에 스프라이트 설정
            if (spriteRenderer1 != null)
                spriteRenderer1.sprite = sprite;
            if (spriteRenderer2 != null)
                spriteRenderer2.sprite = sprite;
        } 
    }
    protected override void CmdAddLastingEffect(Entity target)
    {
        if (target is not LivingEntity livingEntity)
            return;
        if (livingEntity.IsDead)
            return;
        // Runs each frame while the target stays in range, re-applying the one-second slow;
        // slow-immune targets join ImmuneTargets and are skipped afterwards.
        NetworkSingleton<LastingEffects.LastingEffectManager>.Instance.AddSlowLastingEffect(livingEntity, Attacker, 1f, Damage);        
        if (livingEntity.ImmuneStatusEffect.HasFlagNonAlloc(StatusEffect.Slow))
            ImmuneTargets.Add(target);
    }
}
