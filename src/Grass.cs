/*
 * Turns client-side damage on this object's LivingEntity into feedback: a hit effect when an
 * attacker is known, and a cut-grass sound on every hit.
 */
using Mirror;
using UnityEngine;

public class Grass : NetworkBehaviour
{
  protected LivingEntity LivingEntity;

  private void Awake()
  {
    LivingEntity = GetComponent<LivingEntity>();

    LivingEntity.OnClientDamageTaken += OnClientDamageTaken;
  }

  private void OnClientDamageTaken(AttackEvent attack)
  {
    // A zero position counts as unset, so the hit effect falls back to the entity's center.
    if (attack.position == Vector2.zero)
      attack.position = LivingEntity.CenterPos;

    if (attack.attacker != null)
    {
      NetworkSingleton<EffectManager>.Instance.CreateHitEffectByLayerMask(LivingEntity, attack.position, attack.direction);
    }

    MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
    {
      SoundEnum = SoundEnum.Cut_Grass,
      Position = transform.position,
      Volume = 1f,
      MinDistance = 1f
    });
  }
}
