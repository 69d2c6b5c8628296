/*
 * Spawns visual effects from pooled prefabs for hits, weapons, devil and angel marks and
 * explosions. Explosions travel as a Mirror command to the server, which relays a ClientRpc so
 * each client spawns its own local copy. Hit effects look up every EffectHolder container whose
 * layer mask contains the struck entity's layer and pair a random prefab with a random sound.
 * Devil and angel effects reuse a nearby existing instance instead of stacking new ones, and the
 * CreateEffect overloads are the shared spawn step that attaches an Effect component when the
 * prefab lacks one.
 */
using System;
using Cysharp.Threading.Tasks;
using Items;
using CyvaVan.Data;
using CyvaVan.Util;
using Scripts.Effect;
using UnityEngine;
using ZLinq;
using Debug = UnityEngine.Debug;

[SingletonLifeTime(LifeTime.Network)]
public class EffectManager : NetworkSingleton<EffectManager>
{
    private readonly LazyAddressable<GameObject> _explosionEffect = new("ExplosionEffect");

    [Mirror.Command(requiresAuthority = false)]
    public void CmdCreateExplosionEffect(Vector3 position, float radius)
    {
        RPCCreateExplosionEffect(position, radius);
    }

    [Mirror.ClientRpc]
    private void RPCCreateExplosionEffect(Vector3 position, float radius)
    {
        CreateExplosionEffect(position, radius);
    }

    /// <summary>
    /// Any exception while reading the entity's layer or spawning its effects is caught and
    /// discarded, so a hit never fails its caller.
    /// </summary>
    public void CreateHitEffectByLayerMask(Entity entity, Vector2 position, Vector2 dir)
    {
        try
        {
            var layer = entity.gameObject.layer;
            CreateHitEffectByLayerMask(position, dir, layer);
        }
        catch
        {
            return;
        }
    }

    private void CreateHitEffectByLayerMask(Vector3 position, Vector3 dir, int layer)
    {
        foreach (var container in EffectHolder.GetEffectContainerByLayer(layer))
        {
            CreateEffect(container.effectList.RandomPick(), position, dir);
            // Vector3 is passed by value, so CreateEffect's own z reset does not reach this copy;
            // it is zeroed here for the sound position.
            position.z = 0;
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = container.soundList.RandomPick(),
                AudioType = AudioType.SFX,
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 8,
                Position = position,
            });
        }
    }

    [Mirror.ClientRpc]
    public void RpcCreateDevilEffect(Vector3 position, Vector3 dir)
    {
        CreateDevilEffect(position, dir);
    }

    public Effect CreateDevilEffect(Vector3 position, Vector3 dir)
    {
        Effect nearEffect = null;
        float nearDist = float.MaxValue;

        // A zero direction falls back to up-right, (1, 1.8, 0) normalized.
        if (dir == Vector3.zero)
        {
            dir = new Vector3(1f, 1.8f, 0);
            dir.Normalize();
        }

        foreach (var effect in Effect.GetEffectsByName(PreloadedAssets.DevilEffect.name))
        {
            var dist = Vector2.Distance(effect.transform.position, position);
            // Distance is measured in x and y only; the closest instance within 2 units wins.
            if (dist < 2 && dist < nearDist)
            {
                nearEffect = effect;
                nearDist = dist;
            }
        }

        if (nearEffect != null)
        {
            var scale = nearEffect.transform.localScale;
            // Instead of spawning a new instance, the nearby one grows by 0.1 on each axis per
            // call.
            nearEffect.SetScale(scale + new Vector3(0.1f, 0.1f, 0.1f));
            return nearEffect;
        }
        // The rotation is built from a rightward direction and leftward facing becomes a negative
        // x scale: dir (-1, 0) turns into (1, 0) with no rotation and the sprite is mirrored.
        var flipped = dir.x < 0;
        dir.x = Mathf.Abs(dir.x);

        var devilEffect = CreateEffect(PreloadedAssets.DevilEffect, position + Vector3.up * 0.1f, dir);
        var devilEffectScale = devilEffect.transform.localScale;
        devilEffect.transform.localScale = new Vector3(devilEffectScale.x * (flipped ? -1 : 1), devilEffectScale.y, devilEffectScale.z);
        return devilEffect;
    }

    public Effect CreateAngelEffect(Vector3 position, Vector3 dir)
    {
        Effect nearEffect = null;
        float nearDist = float.MaxValue;

        foreach (var effect in Effect.GetEffectsByName(PreloadedAssets.AngelEffect.name))
        {
            var dist = Vector2.Distance(effect.transform.position, position);
            // Angel effects use a 1-unit radius and a found instance is returned unchanged.
            if (dist < 1 && dist < nearDist)
            {
                nearEffect = effect;
                nearDist = dist;
            }
        }

        if (nearEffect == null)
        {
            return NetworkSingleton<EffectManager>.Instance.CreateEffect(PreloadedAssets.AngelEffect, position, dir);
        }
        return nearEffect;
    }

    public Effect CreateEffect(GameObject effectPrefab, Vector3 position, Vector3 dir)
    {
        position.z = 0;
        dir.z = 0;

        var go = PoolManager.Get(effectPrefab);
        // FromToRotation turns the prefab's +x axis onto dir; dir (0, 1) gives a 90 degree turn
        // about z.
        go.transform.SetPositionAndRotation(position, Quaternion.FromToRotation(Vector3.right, dir));

        if (!go.TryGetComponent<Effect>(out var effect))
        {
            effect = go.AddComponent<Effect>();
        }

        return effect;
    }

    public Effect CreateEffect(GameObject effectPrefab, Vector2 targetPos)
    {
        var go = PoolManager.Get(effectPrefab);
        // The Vector2 widens with z = 0; this overload sets no rotation.
        go.transform.position = targetPos;

        if (!go.TryGetComponent<Effect>(out var effect))
        {
            effect = go.AddComponent<Effect>();
        }

        return effect;
    }

    public Effect CreateEffect(GameObject effectPrefab, Vector3 position, Quaternion dir, Color effectColor = new Color(), float duration = -1f, GameObject followTarget = null, Vector2 followOffset = new Vector2(), ValueModifyType colorMode = ValueModifyType.Fix, float lifeTime = -1, ValueModifyType lifeTimeMode = ValueModifyType.Fix, float rangeEffect = 0)
    {
        position.z = 0;

        // Prefabs carrying a NetworkIdentity come from the networked pool, all others from the
        // local one.
        var go =
            effectPrefab.GetComponent<Mirror.NetworkIdentity>() != null ?
             NetworkPoolManager.Get(effectPrefab, position, dir) :
             PoolManager.Get(effectPrefab, position, dir);
        go.SetActive(true);
        go.transform.position = position;
        go.transform.rotation = dir;

        var effect = go.GetComponent<Effect>();

        if (effect == null)
        {
            effect = go.AddComponent<Effect>();
        }

        effect.GetComponent<PositionFixer>()?.SetRange(rangeEffect);

        // The default new Color() is (0, 0, 0, 0) and means no tint, so fully transparent black
        // cannot be requested.
        if (effectColor != new Color())
            effect.ChangeColor(effectColor, colorMode);

        // Non-positive duration and lifeTime, including the -1 defaults, leave the effect's own
        // settings in place.
        if (duration > 0)
        {
            effect.SetDuration(duration);
        }

        if (lifeTime > 0)
        {
            effect.ChangeLifeTime(lifeTime, lifeTimeMode);
        }

        if (followTarget != null)
        {
            effect.SetTarget(followTarget.transform, followOffset);
        }

        return effect;
    }

    private static float GetAngle(Vector3 vStart, Vector3 vEnd)
    {
        var v = vEnd - vStart;
        // Atan2 gives the direction's angle in degrees within -180 to 180: (0, 1) yields 90 and
        // (-1, 0) yields 180.
        return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
    }

    public Effect CreateWeaponEffect(Vector3 position, Vector3 direction, GameObject effectPrefab, bool upperAttack = false, float range = 1f)
    {
        var angle = GetAngle(Vector2.zero, direction);
        return CreateWeaponEffect(position, angle, effectPrefab, upperAttack, range);
    }

    public Effect CreateWeaponEffect(Vector3 position, float angle, GameObject effectPrefab, bool upperAttack = false, float range = 1f)
    {
        if (!effectPrefab)
        {
            return null;
        }

        position.z = 0;

        var go = PoolManager.Get(effectPrefab);
        go.transform.position = position;

        if (!go.TryGetComponent<WeaponEffect>(out var weaponEffect))
            weaponEffect = go.AddComponent<WeaponEffect>();

        weaponEffect.SetWeaponDist(range);
        // Mirrors when the angle points left (beyond ±90) or upperAttack is set, but not both. For
        // angle 135 without upperAttack, y 180 mirrors the sprite and z becomes 45, so +x ends up
        // pointing at 135 while the sprite stays upright.
        if (Mathf.Abs(angle) > 90 ? !upperAttack : upperAttack) // xor
        {
            go.transform.rotation = Quaternion.Euler(0, 180, -angle + 180);
        }
        else
        {
            go.transform.rotation = Quaternion.Euler(0, 0, angle);
        }

        return weaponEffect;
    }

    public Effect CreateWeaponEffectWithoutFlip(Vector3 position, float angle, GameObject effectPrefab, bool upperAttack = false, float range = 1f)
    {
        if (!effectPrefab)
        {
            return null;
        }

        position.z = 0;

        var go = PoolManager.Get(effectPrefab);
        go.transform.position = position;

        if (!go.TryGetComponent<WeaponEffect>(out var weaponEffect))
            weaponEffect = go.AddComponent<WeaponEffect>();

        weaponEffect.SetWeaponDist(range);
        // Never mirrors, so a leftward angle such as 180 just turns the prefab over about z.
        go.transform.rotation = Quaternion.Euler(0, 0, angle);

        return weaponEffect;
    }

    private void CreateExplosionEffect(Vector3 position, float radius)
    {
        // The explosion prefab comes from _explosionEffect.Value and is only positioned, keeping
        // the given z.
        var effect = PoolManager.Get(_explosionEffect.Value);
        effect.transform.position = position;
    }
}
