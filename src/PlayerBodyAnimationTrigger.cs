/*
 * Handles animation events from a player's body: an eat or bite plays a swallow or bite sound and
 * spawns an eat effect colored from the held item. An eat also disables the eat hand and notifies
 * PlayerAnimation. Each frame, the serialized _eatProgress is pushed into PlayerAnimation. Player
 * and PlayerAnimation are found on parent objects in Awake.
 */
using UnityEngine;

public class PlayerBodyAnimationTrigger : MonoBehaviour
{
    private PlayerAnimation _playerAnimation;

    [SerializeField] private Transform biteEffectTransform;

    private Player _localPlayer;
    [SerializeField] private float _eatProgress;

    private void Awake()
    {
        _localPlayer = GetComponentInParent<Player>();
        _playerAnimation = GetComponentInParent<PlayerAnimation>();
    }

    /// <summary>
    /// The eat hand is disabled and the animation notified before the null check, so both still
    /// happen when nothing is held.
    /// </summary>
    public void OnEat()
    {
        _localPlayer.PlayerController.PlayerEat.DisableEatHand();
        _playerAnimation.OnEatAnim();
        
        if (_localPlayer.ItemHolder.HoldingItem == null)
            return;

        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Swallow,
            Volume = 1f,
            Pitch = 2f,
            IsRandomPitch = false,
            MinDistance = 0.2f,
            MaxDistance = 6f,
            Position = biteEffectTransform.position,
            FollowTarget = biteEffectTransform,
            IsFollowTarget = true,
        });
        
        var holdingItem = _localPlayer.ItemHolder.HoldingItem;
        // Gray when the held item has a NetworkWeapon with a non-empty rank keyword; otherwise the
        // item's main color.
        Color effectColor =  !string.IsNullOrEmpty(holdingItem.GetComponent<NetworkWeapon>()?.RankController?.RankKeyword)
            ? Color.gray : holdingItem.Data.MainColor;
        
        var eatEffect = NetworkSingleton<EffectManager>.Instance.CreateEffect(holdingItem.Data.Interaction.EatEffect.Value,
            biteEffectTransform.position, Quaternion.identity, effectColor);

        // The effect is bound to the item only if one is still held and the spawned effect has an
        // ItemEffect.
        if (_localPlayer.ItemHolder.IsHoldingItem && eatEffect.ItemEffect != null)
        {
            eatEffect.ItemEffect.Initialize(_localPlayer.ItemHolder.HoldingItem);
        }
    }

    public void OnEatEnded()
    {
        _playerAnimation.OnEatEndEvent();
    }

    /// <summary>
    /// Copies the field every frame, so any change to it, from the Inspector or from animation,
    /// reaches PlayerAnimation.
    /// </summary>
    private void Update()
    {
        _playerAnimation.SetEatProgress(_eatProgress);
    }

    /// <summary>
    /// Same sound and effect path as OnEat but with the Bite sound, and without disabling the eat
    /// hand or notifying the animation. IsRandomPitch is left at its default.
    /// </summary>
    public void OnBite()
    {
        if (_localPlayer.ItemHolder.HoldingItem == null)
            return;
        
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Bite,
            Volume = 1f,
            Pitch = 2f,
            MinDistance = 0.2f,
            MaxDistance = 6f,
            Position = biteEffectTransform.position,
            FollowTarget = biteEffectTransform,
            IsFollowTarget = true,
        });

        var holdingItem = _localPlayer.ItemHolder.HoldingItem;
        
        Color effectColor =  !string.IsNullOrEmpty(holdingItem.GetComponent<NetworkWeapon>()?.RankController?.RankKeyword)
            ? Color.gray : holdingItem.Data.MainColor;
        
        var eatEffect = NetworkSingleton<EffectManager>.Instance.CreateEffect(holdingItem.Data.Interaction.EatEffect.Value,
            biteEffectTransform.position, Quaternion.identity, effectColor);

        if (_localPlayer.ItemHolder.IsHoldingItem && eatEffect.ItemEffect != null)
        {
            eatEffect.ItemEffect.Initialize(_localPlayer.ItemHolder.HoldingItem);
        }
    }
}
