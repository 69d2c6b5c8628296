/*
 * Forwards a weapon animation event to the PlayerAnimation found on a parent object.
 */
using UnityEngine;

public class PlayerItemAnimationTrigger : MonoBehaviour
{
    private PlayerAnimation _playerAnimation;

    private void Awake()
    {
        _playerAnimation = GetComponentInParent<PlayerAnimation>();
    }

    public void OnThrowItem()
    {
    }
    
    public void OnWeaponTrigger1() {
        _playerAnimation.OnWeaponTriggerEvent1();
    }
}
