/*
 * Runs the player kick: input buffering and cooldown, box-shaped hit resolution, and networked
 * reporting and sound. OnInput stores a pending press and a held flag, and LateUpdate consumes the
 * press through OnKickButtonDown. OnKickButtonDown checks the cooldown and CanKick, resets the
 * timer, broadcasts the sound and triggers the kick animation. OnEnterKickAnimation adds the Kick
 * state for half an unscaled second. OnKick builds a box from facing and scale, damages living
 * entities up to a per-kick cap, pushes loose items and reports hits to the server through
 * commands. While the button stays held, auto attack re-arms the pending press whenever the
 * cooldown and CanKick allow.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using Data;
using Items;
using CyvaVan.Util;
using UnityEngine;
using ZLinq;

[RequireComponent(typeof(Player))]
public class PlayerKick : NetworkBehaviour, IPlayerInput
{
    private static readonly LazyAddressable<GameObject> EmptyHitEffect = "EmptyHitEffect";
    
    private Player _localPlayer;
    private PlayerAnimation _playerAnimation;

    /// <summary>
    /// When true, OnKick skips the whole entity pass but still pushes items from the item cast.
    /// </summary>
    [HideInInspector]
    public bool IsIgnoreKick = false;
    private PlayerConditionController _conditionController;
    
    public AnimationCurve JumpKickCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    /// <summary>
    /// The x offset is mirrored with facing; the y offset is not.
    /// </summary>
    [SerializeField] private Vector2 kickOffset = new Vector2(0.08f, -0.1f);
    [SerializeField] public Vector2 kickSize = new Vector2(0.62f,0.7f);
    
    public Player Player => _localPlayer;
    
    /// <summary>
    /// Multiplied by KickPower to give the attack strength, e.g. KickPower 2 gives 3.8.
    /// </summary>
    private const float MonsterWeight = 1.9f;
    /// <summary>
    /// Advances only on the owner, in UpdateKick; a kick can fire once it reaches KickCoolTime.
    /// </summary>
    private float _curKickCoolTime = 0f;
    private bool _isKickButtonHeld = false;
    private bool _isKickButtonDownBuffer = false;
    /// <summary>
    /// True only between a kick fired in LateUpdate and the next Update. This stops auto attack in
    /// that same LateUpdate from queueing another press.
    /// </summary>
    private bool _kickExecutedThisFrame = false;
    private void Awake()
    {
        _localPlayer = GetComponent<Player>();
        _playerAnimation = GetComponent<PlayerAnimation>();
        _conditionController = GetComponent<PlayerConditionController>();
    }

    private void Update()
    {
        UpdateKick();
        _kickExecutedThisFrame = false;
    }

    private void LateUpdate()
    {
        // The press is consumed here and cleared even if it is rejected, so a press during
        // cooldown is dropped, not queued.
        if (_isKickButtonDownBuffer)
        {
            OnKickButtonDown();
        }

        // 자동 공격 로직
        if (!_kickExecutedThisFrame && _isKickButtonHeld && Setting.Settings.IsAutoAttackEnabled && 
            _curKickCoolTime >= _localPlayer.PlayerStat.KickCoolTime.Value &&
            _conditionController.CanKick)
        {
            // This only arms the buffer; the kick happens in the next frame's LateUpdate, which
            // checks the cooldown again.
            _isKickButtonDownBuffer = true;
        }
    }

    private void OnDrawGizmosSelected()
    {
        // Outside play mode Awake has not run, so _localPlayer can be null; any exception is
        // swallowed.
        try
        {
            var watchDirection = _localPlayer.Watching.IsWatchingLeft == true ? Vector2.left : Vector2.right;
            Gizmos.color = Color.red;
            var size = kickSize * _localPlayer.PlayerScaleController.PlayerScale;
            Gizmos.DrawWireCube((Vector2) transform.position + ((size.x / 2f) * watchDirection) + size.y / 2f * Vector2.up + new Vector2(kickOffset.x * watchDirection.x, kickOffset.y), size);
        }
        catch (Exception e)
        {
            //Ignore
        }
    }

    public void OnInput(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        // A cancel only clears the held flag, so a press that is already buffered still fires.
        if (context.performed)
        {
            _isKickButtonDownBuffer = true;
            _isKickButtonHeld = true;
        }
        else if (context.canceled)
        {
            _isKickButtonHeld = false;
        }
    }

    public event Action<Vector3> OnKickEvent;
    public event Action<Vector3> OnKickToeEvent;

    
    private void UpdateKick()
    {
        // On non-owned copies the timer never advances, so their OnKickButtonDown passes the
        // cooldown check only if KickCoolTime is zero or less.
        if(!_localPlayer.isOwned) 
            return;
            
        _curKickCoolTime += Time.deltaTime * TimeManager.Instance.InverseTimeScale;
    }

    private async UniTask KickAsync()
    {
        // Waits 0.5 seconds ignoring time scale, then removes the Kick state added in
        // OnEnterKickAnimation.
        await UniTask.WaitForSeconds(0.5f, true, PlayerLoopTiming.Update);
        _conditionController.RemoveStateCondition(PlayerState.Kick);
    }
  
    private void OnKickButtonDown()
    {
        _isKickButtonDownBuffer = false;
        // Example: KickCoolTime 0.4 and timer 0.3 rejects the kick; the press has already been
        // cleared above.
        if(_curKickCoolTime < _localPlayer.PlayerStat.KickCoolTime.Value)
            return;
        if (!_conditionController.CanKick)
            return;
        
        // A server command relays an RPC to all clients, including this one.
        CmdPlayKickSound();
        _kickExecutedThisFrame = true;
        _curKickCoolTime = 0f;
        _playerAnimation.KickTrigger();
    }

    public void OnEnterKickAnimation()
    {
        _conditionController.AddStateCondition(PlayerState.Kick);
        KickAsync().Forget();
    }

    public void OnExitKickAnimation()
    {
    }

    private List<KickedTargetInfo> _attackedEntity = new();

    public void OnKick()
    {
        // Facing is refreshed before the direction is read.
        _localPlayer.Watching.UpdateFlipOnce();
        var watchDirection = _localPlayer.Watching.IsWatchingLeft == true ? Vector2.left : Vector2.right;
        var size = kickSize * _localPlayer.PlayerScaleController.PlayerScale;
        // Example: scale 1, facing right at the origin gives center (0.31+0.08, 0.35-0.1) = (0.39,
        // 0.25) and toe end (0.70, 0.25).
        var boxCenter = (Vector2) transform.position + ((size.x / 2f) * watchDirection) + size.y / 2f * Vector2.up + new Vector2(kickOffset.x * watchDirection.x, kickOffset.y);
        var end = boxCenter + new Vector2((size.x / 2f) * watchDirection.x, 0);
        // The toe event fires on every copy; casting and damage happen only on the owner.
        OnKickToeEvent?.Invoke(end);
        if (_localPlayer.isOwned)
        {
            // A zero-distance cast on all layers acts as an overlap test of the box.
            var hits = Physics2D.BoxCastAll(boxCenter, size, 0, watchDirection, 0, ~0);
            var itemsCast = ItemManager.BoxCastAll(boxCenter, size);

            hits.AsValueEnumerable().OrderBy(x => x.distance).ToList();
            // Cleared per kick, so duplicate checks cover only this kick's entity and item passes.
            _attackedEntity.Clear();
            var attackCount = 0;
            if (!IsIgnoreKick)
            {
                foreach (var hit in hits)
                {
                    if (hit.collider.gameObject == _localPlayer.gameObject)
                        continue;
                    if (MonoSingleton<EntityManager>.Instance.GetEntityByCollider(hit.collider) is not { } entity)
                        continue;
                    
                    
                    // Damage is KickDamage plus AttackDamage, e.g. 5 + 3 = 8.
                    var attackEvent = new AttackEventBuilder()
                        .SetPosition(hit.point)
                        .SetAttacker(_localPlayer)
                        .SetDamage(_localPlayer.PlayerStat.KickDamage.Value + _localPlayer.Stat.AttackDamage.Value)
                        .SetDamageType(DamageType.Kick)
                        .SetDirection(watchDirection)
                        .SetIsCritical(_localPlayer.IsCritical)
                        .SetTarget(entity)
                        .SetStrength(MonsterWeight * _localPlayer.PlayerStat.KickPower.Value)
                        .Build();

            if (entity is LivingEntity livingEntity)
            {
                if(livingEntity.IsDead)
                    continue;
                
                // An entity that is also an Item held by another holder is skipped. If this player
                // holds it, isHeld is passed to CanAttack.
                var isHeld = false;
                if (livingEntity.TryGetComponent(out Item heldItem))
                {
                    if (heldItem.IsHeld)
                    {
                        if (heldItem.Holder != _localPlayer.ItemHolder)
                            continue; 
                        isHeld = true;
                    }
                }
                
                // Several colliders of one entity would otherwise hit it more than once.
                var isAttackedLivingEntity = _attackedEntity.Any(x => x.LivingEntity == livingEntity);

                //이미 공격한 놈
                if (isAttackedLivingEntity)
                {
                    continue;

                }
                
                if(_localPlayer.CanAttack(entity, isHeld))
                {
                    // This uses continue, not break, so later entities that CanAttack rejects
                    // still reach the Player branch.
                    if (attackCount >= _localPlayer.PlayerStat.MaxKickAttackableCount.Value)
                        continue;
                    
                    attackEvent.damageType |= DamageType.IgnoreInvincible; //킥은 무적을 무시하는 데미지
                    livingEntity.TakeDamage(attackEvent);
                    
                    var item = livingEntity.GetComponent<Item>();
                    if (item != null)
                    {
                        item.CmdOnKick(_localPlayer, watchDirection * _localPlayer.PlayerStat.KickPower.Value);
                    }
                    attackCount++;
                    CmdOnKickEntity(attackEvent);
                    // Recording the Item makes the item pass skip it.
                    _attackedEntity.Add(new KickedTargetInfo()
                    {
                        LivingEntity = livingEntity,
                        Item = item
                    });
                    NetworkSingleton<EffectManager>.Instance.CreateEffect(EmptyHitEffect.Value, hit.point, Quaternion.identity);
                    
                    continue;
                }
                
                if (entity is Player otherPlayer)
                {
                    if(otherPlayer == _localPlayer || _localPlayer.Item.Holder == otherPlayer.ItemHolder)
                        continue; //팀원은 고려하지 않는다
                    // Detection is reported for every other non-team player. A player is kicked
                    // only if nothing has been damaged yet this kick, and this does not raise
                    // attackCount, so several players can be kicked.
                    CmdOnKickDetectPlayer(attackEvent);
                    if (attackCount > 0)
                        continue;

                    CmdOnKickEntity(attackEvent);
                    _attackedEntity.Add(new KickedTargetInfo()
                    {
                        LivingEntity = otherPlayer,
                        Item = otherPlayer.Item
                    });
                    otherPlayer.Item.CmdOnKick(_localPlayer, watchDirection * _localPlayer.PlayerStat.KickPower.Value);
                    otherPlayer.CmdOnKick();
                    continue;
                }        
            }
            // Reached only by non-living entities and by living ones that were neither attacked
            // nor a player.
            GameEvent.Invoke(new InGameEvent.Player.KickEntityEvent()
            {
                Player = _localPlayer,
                Target = entity,
            });
                }
            }

            // Skips items already kicked, this player's own object, player items and items held by
            // others. Monster-type items are not pushed.
            foreach (var item in itemsCast)
            {
                if(_attackedEntity.Any(x => x.Item == item))
                    continue;
                if(item.gameObject == _localPlayer.gameObject)
                    continue;
                
                if (item.isPlayerItem)
                    continue;
                if (item.IsHeld && item.Holder != _localPlayer.ItemHolder)
                    continue;
                if(!item.Type.HasFlagNonAlloc(ItemType.Monster))
                    item.CmdOnKick(_localPlayer, watchDirection * _localPlayer.PlayerStat.KickPower.Value);
            }
        }
        // Fires on every copy with the facing direction.
        OnKickEvent?.Invoke(watchDirection);
    }

    /// <summary>
    /// Pairs each kicked entity with its Item component, which is null if it has none, for
    /// duplicate checks across both passes.
    /// </summary>
    private struct KickedTargetInfo
    {
        public LivingEntity LivingEntity;
        public Item Item;
    }

    /// <summary>
    /// requiresAuthority is false, so any client may send it; the handler is invoked on the server.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdOnKickEntity(AttackEvent attackEvent)
    {
        OnKickEntity?.Invoke(attackEvent);
    }
    
    [Command(requiresAuthority = false)]
    public void CmdOnKickDetectPlayer(AttackEvent attackEvent)
    {
        OnKickDetectPlayer?.Invoke(attackEvent);
    }

    public Action<AttackEvent> OnKickEntity;
    public Action<AttackEvent> OnKickDetectPlayer;


    /// <summary>
    /// Returns the items under the kick box without kicking them.
    /// </summary>
    public IEnumerable<Item> KickItemCast()
    {
        var watchDirection = _localPlayer.Watching.IsWatchingLeft == true ? Vector2.left : Vector2.right;
        var size = kickSize * _localPlayer.PlayerScaleController.PlayerScale;
        var boxCenter = (Vector2) transform.position + ((size.x / 2f) * watchDirection) + size.y / 2f * Vector2.up + new Vector2(kickOffset.x * watchDirection.x, kickOffset.y);
         return ItemManager.BoxCastAll(boxCenter, kickSize);
    }
    
    /// <summary>
    /// Colliders without an entity yield null, and OfType drops them, leaving only LivingEntity
    /// results.
    /// </summary>
    public ZLinq.ValueEnumerable<ZLinq.Linq.OfType<ZLinq.Linq.Select<ZLinq.Linq.FromEnumerable<RaycastHit2D>, RaycastHit2D, IDamageTaker>, IDamageTaker, LivingEntity>, LivingEntity> KickLivingEntityCast()
    {
        var watchDirection = _localPlayer.Watching.IsWatchingLeft == true ? Vector2.left : Vector2.right;
        var size = kickSize * _localPlayer.PlayerScaleController.PlayerScale;
        return Physics2D.BoxCastAll((Vector2) transform.position + ((size.x / 2f) * watchDirection) + size.y / 2f * Vector2.up + new Vector2(kickOffset.x * watchDirection.x, kickOffset.y), kickSize, 0, watchDirection, 0, ~0)
            .Select(x => MonoSingleton<EntityManager>.Instance.GetEntityByCollider(x.collider) as IDamageTaker)
            .OfType<LivingEntity>();
    }
    

    [Command(requiresAuthority = false)]
    private void CmdPlayKickSound()
    {
        RpcPlayKickSound();
    }

    [ClientRpc]
    private void RpcPlayKickSound()
    {
        if(MonoSingleton<SoundManager>.IsExist)
        {
            var isLocalPlayer = Player.isLocalPlayer;
            // The kicker hears it louder, with min and max distance 100; other players hear it
            // quieter, with distances 1 to 6.
            var volume = isLocalPlayer ? 0.6f : 0.4f;
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.PlayerKick,
                AudioType = AudioType.SFX,
                Volume = volume,
                MinDistance = isLocalPlayer ? 100 : 1,
                MaxDistance = isLocalPlayer ? 100 : 6,
                Position = Player.CenterPos,
                IsRandomPitch = true,
            });
        }
    }
}
