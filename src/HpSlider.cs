/*
 * Binds a bar to one entity and unbinds it, with an Initialize, event-driven updates, RemoveHpBar
 * cycle. Initialize first drops any earlier binding, then subscribes to the entity's health,
 * maximum-health and death events and copies the current values. Each handler stores the new value
 * and redraws the fill; Unbind removes all three subscriptions, so a reused bar never answers a
 * former entity.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A health bar bound to one living entity: it follows the entity's health and maximum health
/// (the fill is health over maximum) and, unless initialised without removal, goes away when the
/// entity dies. Its colour follows the entity's kind (ChangeSliderType) unless set by hand.
/// </summary>
public class HpSlider : MonoBehaviour
{
    protected static readonly int HealthProperty = Shader.PropertyToID("_Health");
    protected static readonly int SegmentPerProperty = Shader.PropertyToID("_SegmentPer");
    protected static readonly int IsEnableSegment = Shader.PropertyToID("_IsEnableSegment");
    protected static readonly int IsEnableBigSegment = Shader.PropertyToID("_IsEnableBigSegment");

    [SerializeField] protected Image healthImage;
    [SerializeField] protected RectTransform fillContainer;
    [SerializeField] protected Image tileImage;
    [SerializeField] private Color normalColor = Color.red;
    [SerializeField] private Color eliteColor = new(1f, 0.5f, 0f);
    [SerializeField] private Color bossColor = new(0.6f, 0f, 0f);
    [SerializeField] private Color allyColor = Color.green;

    private bool _withRemove;

    protected Material TileMaterial { get; private set; }
    protected LivingEntity TargetEntity { get; private set; }
    protected float Health { get; set; }
    protected float MaxHealth { get; set; }
    public bool UseTeamColor { get; set; } = true;
    public bool IsFixed { get; private set; }

    public virtual void Initialize(LivingEntity entity, bool withRemove = true)
    {
        Unbind();
        TargetEntity = entity;
        _withRemove = withRemove;
        // The material is copied so this bar's shader values are its own; setting _Health on the
        // shared material would change every bar drawn with it.
        if (tileImage) TileMaterial = tileImage.material = new Material(tileImage.material);
        Health = entity.Health;
        MaxHealth = entity.Stat.MaxHealth.Value;
        entity.OnClientHealthChanged += OnHealthChanged;
        entity.Stat.MaxHealth.OnValueChanged += OnMaxHpChanged;
        entity.OnClientDeadEvent += OnDead;
        // Players and friends get the ally colour and every other kind the normal one, until
        // ChangeSliderType picks elite or boss.
        if (UseTeamColor) SetHpBarColor(entity.EntityType.HasAnyFlag(EntityType.Player | EntityType.Friend) ? allyColor : normalColor);
        // Called by hand once so the material and fill take the starting maximum, the same path a
        // later change takes.
        OnMaxHpChanged(MaxHealth, MaxHealth);
        UpdateSlider(false);
    }

    private void OnHealthChanged(float health)
    {
        Health = health;
        UpdateSlider();
    }

    private void OnDead(AttackEvent attackEvent)
    {
        // A bar set up with withRemove false, or fixed, stays up after its entity dies.
        if (_withRemove && !IsFixed) RemoveHpBar(attackEvent);
    }

    protected virtual void OnMaxHpChanged(float oldValue, float value)
    {
        MaxHealth = value;
        if (TileMaterial) TileMaterial.SetFloat(HealthProperty, value);
        UpdateSlider(false);
    }

    protected virtual void UpdateSlider(bool createEffect = true)
    {
        // Health 30 of 120 gives 0.25; health above the maximum clamps to 1, and a maximum of 0 or
        // less shows a full bar instead of dividing by zero.
        if (healthImage) healthImage.fillAmount = MaxHealth <= 0 ? 1f : Mathf.Clamp01(Health / MaxHealth);
    }

    public void ChangeSliderType(PingType pingType)
    {
        // A bar coloured by hand keeps its colour.
        if (!UseTeamColor) return;
        SetHpBarColor(pingType switch
        {
            PingType.Elite => eliteColor,
            PingType.Boss => bossColor,
            _ => normalColor,
        });
    }

    public void SetHpBarColor(Color color)
    {
        if (healthImage) healthImage.color = color;
    }

    /// <summary>A fixed bar is shown, and stays when its entity dies (it is not removed with it).</summary>
    public void SetFixed(bool isFixed)
    {
        IsFixed = isFixed;
        if (isFixed) gameObject.SetActive(true);
    }

    public virtual void RemoveHpBar(AttackEvent attackEvent)
    {
        Unbind();
        gameObject.SetActive(false);
    }

    private void Unbind()
    {
        // Nothing is bound yet (first Initialize, or a second RemoveHpBar), so there is nothing to
        // unsubscribe.
        if (!TargetEntity) return;
        TargetEntity.OnClientHealthChanged -= OnHealthChanged;
        TargetEntity.Stat.MaxHealth.OnValueChanged -= OnMaxHpChanged;
        TargetEntity.OnClientDeadEvent -= OnDead;
        TargetEntity = null;
    }
}
