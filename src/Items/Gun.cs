/*
 * A standard projectile weapon. The owning client fires a bullet from the angled shot position
 * along the shot direction. Then, on every client that runs Shot, a muzzle effect is spawned if
 * the weapon has an effect prefab, sized and mirrored to the attack transform's world scale.
 * Starting a reload plays the pistol reload sound instead of calling the base handler.
 */
namespace Items
{
    public class Gun : ProjectileWeapon
    {
        public override void Equip()
        {
            base.Equip();
            PlayerAttack.ShotTransformOffset = ProjectileWeaponData.ShotPos;
            PlayerAttack.shellTransform.localPosition = ProjectileWeaponData.ShellPos;
        }

        public override void Shot(float angle = 0)
        {
            base.Shot(0);
            if (Player.isOwned)
            {
                var bullet = BulletManager.Instance.CreateBullet(GetAngledShotPos(angle),
                    GetAngledShotPos(angle) + GetShotDir(angle),
                    BulletType, ProjectileWeaponData.BulletLifeTime,
                    ProjectileWeaponData.BulletSpeed, GetAttackEvent().Build());
                BulletCreated(bullet);
            }

            // The null check skips the effect only; the bullet above has already been created.
            if (Data.EffectPrefab.Value == null) return;
            var effect = NetworkSingleton<EffectManager>.Instance.CreateWeaponEffect(GetAngledShotPos(angle),
                VectorExtension.GetAngle(GetShotDir(angle)), Data.EffectPrefab);
            // Multiplying the Euler angles by the x scale mirrors the effect when the attack
            // transform is flipped. With x = -1, a 30-degree rotation becomes -30 degrees.
            effect.transform.localScale = PlayerAttack.transform.lossyScale;
            effect.transform.eulerAngles *= PlayerAttack.transform.lossyScale.x;
            
        }

        /// <summary>
        /// Does not call base; it only plays a non-positional reload sound at full volume.
        /// </summary>
        public override void OnReloadStart()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.PistolReload,
                Volume = 1,
            });
        }
    }
}
