/*
 * A pooled projectile that carries a damage amount from a Player to PlayerManager.Daddy. Get takes
 * a copy from the pool, and Initialize must then set the attacker and damage and show the amount
 * on its text. Each frame Update moves it toward Daddy's CenterPos. Once it is within 0.1 of that
 * point, the server applies the damage, every instance raises OnAttackDaddy, and the projectile
 * goes back to the pool. It is also released at once if Daddy is already dead.
 */
using System;
using Mirror;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

public class BackBreakAttacker : MonoBehaviour
{
    [SerializeField] private Effect effectPrefab;
    [SerializeField] private Transform hitTransform;
    [SerializeField] private TMP_Text damageText;
    private float _damage;

    private Player _attacker;

    /// <summary>
    /// Raised on server and clients alike when the projectile arrives, with the carried damage and
    /// this instance.
    /// </summary>
    public event Action<float, BackBreakAttacker> OnAttackDaddy;

    /// <summary>Takes a pooled copy of this prefab at the position.</summary>
    public BackBreakAttacker Get(Vector3 position) => PoolManager.Get(this, position);
    
    public void Initialize(Player attacker, float damage)
    {
        _attacker = attacker;
        _damage = damage;
        // Puts a minus sign before the integer text of the damage, so a damage of 12 reads "-12".
        damageText.text = "-" + damage.ToIntString();
    }

    private void AttackDaddy()
    {
        // Tags the hit as both Trait and BackBreak damage and gives it no knock-back time.
        var attackEvent = new AttackEventBuilder(_attacker, _damage)
            .SetDamageType(DamageType.Trait | DamageType.BackBreak)
            .SetKnockBackTime(0)
            .Build();

        PlayerManager.Daddy.TakeDamage(attackEvent);
    }

    private void Update()
    {
        // Returned to the pool once the target is dead, skipping the frame's movement and hit
        // check.
        if (PlayerManager.Daddy.IsDead)
        {
            PoolManager.Release(this);
            return;
        }
        
        // At 8 units per second and 60 fps each frame moves about 0.13 units, and MoveTowards
        // never passes the target, so the 0.1 check below is reached.
        transform.position = Vector3.MoveTowards(transform.position, PlayerManager.Daddy.CenterPos, 8 * Time.deltaTime);
        if (Vector3.Distance(transform.position, PlayerManager.Daddy.CenterPos) < 0.1f)
        {
            // Only the server calls TakeDamage, so the damage is applied once and not once per
            // client.
            if (NetworkServer.active)
            {
                AttackDaddy();
            }
            OnAttackDaddy?.Invoke(_damage, this);
            PoolManager.Release(this);
        }
    }

    private void CreateEffect()
    {
        NetworkSingleton<EffectManager>.Instance.CreateEffect(effectPrefab.gameObject, hitTransform.position, Quaternion.identity);
    }

    private void CreateDisplayText()
    {
        // Copies this projectile's text color and size, so the popup at Daddy matches the flying
        // number.
        Color color = damageText.color;
        float fontSize = damageText.fontSize;
        
        DisplayTextUtility.GetPreset(TextType.BurnDamaged).GetBuilder()
            .SetColor(color)
            .SetFontSize((int)fontSize)
            .SetText(damageText.text)
            .SetPosition(PlayerManager.Daddy.transform.position)
            .Build();
    }
}
