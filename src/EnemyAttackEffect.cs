/*
 * Plays a monster's attack visuals locally. PlayEffect spawns the configured particle prefab at
 * _effectTransform facing the given direction, scaled by the monster data's AttackScale, and plays
 * the configured sound at the same spot. Either part is skipped when its prefab is null or its
 * sound is None, and the monster data is looked up lazily by entity id and cached.
 */
using CyvaVan.Data;
using UnityEngine;

public class EnemyAttackEffect : LivingEntityComponent
{
    private LivingEntity _livingEntity;
    [SerializeField] private Transform _effectTransform;
    [SerializeField] private GameObject _particleEffectPrefab;
    [SerializeField] private SoundEnum _soundEnum;

    private Data.MonsterEntity _data;

    public Data.MonsterEntity Data
    {
        get { return _data ??= Database.Search<Data.MonsterEntity>(CurrentEntity.Data.Id); }
        set { _data = value; }
    }

    public void PlayEffect(Vector2 direction)
    {
        if (_particleEffectPrefab != null)
        {
            EffectManager.Instance.CreateWeaponEffect(_effectTransform.position, direction, _particleEffectPrefab,
                false, Data.AttackScale);
        }

        if (_soundEnum != SoundEnum.None)
        {
            SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = _soundEnum,
                Volume = 1,
                MinDistance = 3,
                Position = _effectTransform.position
            });
        }
    }
}
