using UnityEngine;

/// <summary>
/// The world-space canvas that carries a living entity's health bar over its head.
/// </summary>
public class HPSliderCanvas : MonoBehaviour
{
    public HpSlider _hpSlider;

    public LivingEntity Owner { get; private set; }

    public void Initialize(LivingEntity owner)
    {
        Owner = owner;
        if (!_hpSlider) _hpSlider = GetComponentInChildren<HpSlider>(true) ?? gameObject.AddComponent<HpSlider>();
        _hpSlider.gameObject.SetActive(true);
        _hpSlider.Initialize(owner, false);
        gameObject.SetActive(true);
    }

    public void ChangeSliderType(PingType pingType) => _hpSlider.ChangeSliderType(pingType);

    /// <summary>Takes the bar off its owner; a pooled canvas goes back to the pool.</summary>
    public void RemoveHpBar()
    {
        _hpSlider.RemoveHpBar(null);
        Owner = null;
        if (PoolManager.IsPooled(gameObject)) PoolManager.Release(gameObject);
        else gameObject.SetActive(false);
    }
}

/// <summary>Gives living entities their health bar canvas: the one they carry, or a pooled one.</summary>
public static class HPSliderManager
{
    private static readonly CyvaVan.Util.LazyResource<HPSliderCanvas> Prefab = new("Prefab/UI/HPSliderCanvas");

    public static HPSliderCanvas GetHpSlider(LivingEntity owner)
    {
        var canvas = PoolManager.Get(Prefab.Value, owner.transform);
        canvas.transform.localPosition = new Vector3(0f, owner.CenterPos.y - owner.transform.position.y + 1f, 0f);
        canvas.Initialize(owner);
        return canvas;
    }

    public static HPSliderCanvas GetHpSlider(LivingEntity owner, HPSliderCanvas canvas)
    {
        canvas.Initialize(owner);
        return canvas;
    }
}
