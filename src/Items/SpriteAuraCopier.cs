using UnityEngine;

/// <summary>
/// Mirrors a target SpriteAura's glow (e.g. the weapon's) onto the SpriteAuras under this object,
/// such as a weapon's rope or chain, every frame.
/// </summary>
public class SpriteAuraCopier : MonoBehaviour
{
    private SpriteAura _target;
    private SpriteAura[] _auras;

    public void SetTargetAura(SpriteAura target)
    {
        _target = target;
        _auras = GetComponentsInChildren<SpriteAura>(true);
        Copy();
    }

    private void LateUpdate() => Copy();

    private void Copy()
    {
        if (!_target || _auras == null) return;
        foreach (var aura in _auras)
        {
            if (aura && aura != _target && (aura.IsAura != _target.IsAura || aura.Color != _target.Color))
                aura.SetAura(_target.IsAura, _target.Color);
        }
    }
}
