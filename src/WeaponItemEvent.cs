using System;
using Data;
using Data.Weapons;
using Mirror;
using UnityEngine;

public class WeaponItemEvent : ItemEventBehaviour, IPoolable
{
    public NetworkWeapon Weapon { get; private set; }

    private bool _isLocked;

    /// <summary>
    /// 클라이언트 예측 홀드 상태 추적
    /// RPC 도착 시 UpdateWeapon() 재실행 방지용
    /// </summary>
    private bool _weaponHoldPredicted;

    /// <summary>
    /// 예측 홀드 시 HoldingItem 상태였는지 추적 (롤백 시 복원용)
    /// </summary>
    private bool _hadHoldingItemState;

    /// <summary>
    /// 예측 홀드 시 이전 무기 추적 (롤백 시 복원용)
    /// </summary>
    private NetworkWeapon _previousWeaponOnPredict;

    private bool _updatingVisible = true;
    private bool _isVisible;

    protected override void Awake()
    {
        base.Awake();
        Weapon = GetComponent<NetworkWeapon>();
        if (Weapon == null)
        {
            NetworkPoolManager.Release(this);
        }

        Item.OnTraitChanged += OnTraitChanged;
    }

    private void OnTraitChanged(object sender, ItemEventArgs e)
    {
        var item = e.Item;
        var itemHolder = e.ItemHolder;
        if (itemHolder == null)
            return;

        if (itemHolder.CurrentEntity is not Player player)
            return;

        player.WeaponHandler.ChangeWeaponShader(item.IsHaveTrait);
    }
    
    protected override void OnHold(object sender, ItemEventArgs e)
    {
        base.OnHold(sender, e);
    }

    protected override void OnStartAnimationCharge(object sender, ItemEventArgs e)
    {
        base.OnStartAnimationCharge(sender, e);
        FixItemVisible(true);
        
        Weapon.RankController.RefreshItemRenderers();
    }

    protected override void OnStopThrow(object sender, ItemEventArgs e)
    {
        base.OnStopThrow(sender, e);
        var item = sender as Item;
        var itemHolder = e.ItemHolder;
        if (item != null && itemHolder != null)
        {
            if (itemHolder.TryGetComponent(out Player player))
            {
                player.WeaponHandler.ChangeWeaponShader(item.IsHaveTrait);
            }
        }

        Weapon.RankController.RefreshItemRenderers();
    }

    protected override void OnStopAnimationCharge(object sender, ItemEventArgs e)
    {
        base.OnStopAnimationCharge(sender, e);
        UnFixItemVisible();
    }

    protected override void OnEat(object sender, ItemEventArgs e)
    {
        base.OnEat(sender, e);
        var item = sender as Item;
        var itemHolder = e.ItemHolder;
        RpcOnEat(item, itemHolder);
    }

    private void RpcOnEat(Item item, ItemHolder itemHolder)
    {
        if (itemHolder.CurrentEntity is not Player player)
            return;
        
        player.WeaponHandler.ChangeWeaponShader(false);
    }

    protected override void RpcOnHold(object sender, ItemEventArgs e)
    {
        base.RpcOnHold(sender, e);
        
        if (!e.ItemHolder.TryGetComponent(out Player player))
            return;

        if (TryWeaponLock(e.Item, e.ItemHolder))
            return;

        // 리모트에서 홀드 RPC 처리: UpdateWeapon()은 반드시 필요!
        // (클라이언트 예측이 서버에 도달하지 못했을 수 있음 — 순수 네트워크 지연)
        // 예측 데이터가 있어도 무기 시각화(SetWeapon)는 수행해야 함.
        if (e.ItemHolder.isOwned && _weaponHoldPredicted && player.WeaponHandler.CurrentWeapon == Weapon)
        {
            // Include 필터 클라이언트 예측 검증: 서버도 같은 결과(이미 홀드 중) → 예측 유효 확인
            _weaponHoldPredicted = false;
            if (NetworkServer.active)
                CmdHoldAnimation(player);
            return;
        }

        _weaponHoldPredicted = false;
        UpdateWeapon(player, e.Item);
    }

    // ═══════════════════════════════════════════
    // 클라이언트 무기 잠금 메서드
    // ═══════════════════════════════════════════

    /// <summary>
    /// 잠금된 무기 타입이면 즉시 LockWeapon() 실행
    /// </summary>
    public bool TryWeaponLock(Item item, ItemHolder itemHolder)
    {
        if (!itemHolder.TryGetComponent(out Player player))
            return false;

        if (player.LockedWeaponType != WeaponType.None && player.LockedWeaponType.HasAnyFlag(Weapon.Data.Type))
        {
            LockWeapon(item, itemHolder, player);
            return true;
        }

        return false;
    }

    /// <summary>
    /// 잠금 무기 타입이면 시각적 변경을 예측 적용
    /// 잠금 UI(ApplyWeaponLockVisuals)만 즉시 표시
    /// </summary>
    public void PredictWeaponLock(Item item, ItemHolder itemHolder)
    {
        if (!itemHolder.TryGetComponent(out Player player))
            return;
        if (player.LockedWeaponType == WeaponType.None)
            return;
        if (!player.LockedWeaponType.HasAnyFlag(Weapon.Data.Type))
            return;

        ApplyWeaponLockVisuals(item, player);
    }

    /// <summary>
    /// 클라이언트 홀드 시각적 예측: SetPlayer 수준의 시각적 변경만 적용
    /// 서버에서의 무기 슬롯 교체/PlayerState 변경/스탯은 RPC로 처리
    /// 예측 전 이전 무기를 기억하여 롤백 시 복원 가능
    /// </summary>
    public void PredictWeaponHold(Item item, ItemHolder itemHolder)
    {
        if (!itemHolder.TryGetComponent(out Player player))
            return;
        if (player.LockedWeaponType != WeaponType.None && player.LockedWeaponType.HasAnyFlag(Weapon.Data.Type))
            return;

        // 이전 무기 기억 (롤백용)
        _previousWeaponOnPredict = player.WeaponHandler.CurrentWeapon;

        // 예측 상태 기록 (RPC 도착 시 이중 처리 방지)
        _weaponHoldPredicted = true;

        UpdateVisible(true);

        // PlayerState: HoldingItem → HoldingWeapon 전환 기억 (롤백용)
        _hadHoldingItemState = player.State.HasState(PlayerState.HoldingItem);
        if (_hadHoldingItemState)
        {
            player.State.RemoveStateCondition(PlayerState.HoldingItem);
            player.State.AddStateCondition(PlayerState.HoldingWeapon);
        }

        player.Watching.SetCenterRotate();

        // 시각적 무기 표시 예측 (SetPlayer 수준)
        Weapon.SetPlayer(player);
        player.WeaponHandler.ChangeWeaponShader(item.IsHaveTrait);

        // 홀딩 전조 모션 예측 (서버 수신 시 CmdHoldAnimation()이 재생)
        player.PlayerController.PlayerAttack.playerAnimation.ClientHoldAnimation(false);

        // 무기 시각화 활성화
        SetItemVisible(false);
    }

    /// <summary>
    /// 클라이언트 예측 드랍 시각적 복원
    /// 서버에서의 무기 해제/UnHold는 RpcOnUnHold로 처리
    /// </summary>
    public void PredictWeaponDrop(ItemHolder itemHolder)
    {
        if (!itemHolder.TryGetComponent(out Player player))
            return;

        // 예측 상태 해제
        _weaponHoldPredicted = false;

        player.WeaponHandler.ChangeWeaponShader(false);
        player.Attack.ResetWeapon();
        player.WeaponHandler.Grab();

        Weapon.SetPlayer(null);
        UnFixItemVisible();
        SetItemVisible(true);

        Weapon.RankController.RefreshItemRenderers();

        _previousWeaponOnPredict = null;
    }

    /// <summary>
    /// OverrideMask 실패 시 예측 상태 완전 롤백
    /// PredictWeaponHold()의 모든 시각적 변경을 되돌림:
    /// - PlayerState: HoldingWeapon → HoldingItem 복원
    /// - 손 위치: SlotHoldWeapon → SlotHoldItem 복원
    /// - 무기 시각화: 원래 무기로 복원 (또는 숨김)
    /// - 아이템 무기 숨김 복원
    /// </summary>
    public void RollbackWeaponHold(ItemHolder itemHolder)
    {
        if (!itemHolder.TryGetComponent(out Player player))
            return;
        
        _weaponHoldPredicted = false;

        // 1. PlayerState 복원: HoldingWeapon → HoldingItem
        if (_hadHoldingItemState)
        {
            if (player.State.HasState(PlayerState.HoldingWeapon))
                player.State.RemoveStateCondition(PlayerState.HoldingWeapon);
            player.State.AddStateCondition(PlayerState.HoldingItem);
            _hadHoldingItemState = false;
        }

        // 2. 쉐이더/스탯 롤백
        player.WeaponHandler.ChangeWeaponShader(false);

        if (NetworkServer.active)
            player.Stat.RemoveStatModifiersFromSource(Weapon);

        bool wasWeaponHolder = Weapon.WeaponHolder == player;

        // 3. 손 위치 + 무기 시각화 원상 복구
        if (_previousWeaponOnPredict != null && _previousWeaponOnPredict != Weapon)
        {
            if (wasWeaponHolder)
                Weapon.SetPlayer(null);
            _previousWeaponOnPredict.SetPlayer(player);

            // 복원된 이전 무기의 쉐이더 복원
            if (_previousWeaponOnPredict.TryGetComponent(out Item previousItem))
                player.WeaponHandler.ChangeWeaponShader(previousItem.IsHaveTrait);

            itemHolder.RestoreHoldingItemVisuals();
        }
        else
        {
            // 이전 무기 없음 → 빈손
            if (wasWeaponHolder)
                Weapon.SetPlayer(null);
            player.Attack.ResetWeapon();
            player.WeaponHandler.Grab();
        }

        _previousWeaponOnPredict = null;
        
        if(!wasWeaponHolder) return;
        
        UnFixItemVisible();
        SetItemVisible(true);
    }

    /// <summary>
    /// 홀드 전 잠금 상태에 따른 손 이미지 등 시각적 변경 사항 적용
    /// 리모트의 LockWeapon(), 로컬의 PredictWeaponLock()이 공유하는 로직
    /// </summary>
    private void ApplyWeaponLockVisuals(Item item, Player player)
    {
        if (item.Type.HasFlagNonAlloc(ItemType.Weapon))
        {
            player.Attack.ResetWeapon();
            player.WeaponHandler.ChangeWeaponShader(false);

            SetItemVisible(false);
            UpdateVisible(false);
        }

        // PlayerState: HoldingWeapon→HoldingItem 복원 (전투 잠금)
        if (player.State.HasState(PlayerState.HoldingWeapon))
        {
            player.State.RemoveStateCondition(PlayerState.HoldingWeapon);
            player.State.AddStateCondition(PlayerState.HoldingItem);
        }
    }

    public void UpdateWeapon(Player player, Item item)
    {
        if (TryWeaponLock(item, player.ItemHolder))
            return;

        _isLocked = false;
        UpdateVisible(true);

        if (player.State.HasState(PlayerState.HoldingItem))
        {
            player.State.RemoveStateCondition(PlayerState.HoldingItem);
            player.State.AddStateCondition(PlayerState.HoldingWeapon);
        }

        player.Watching.SetCenterRotate();

        Weapon.SetPlayer(player);
        player.WeaponHandler.ChangeWeaponShader(item.IsHaveTrait);

        if (NetworkServer.active)
            CmdHoldAnimation(player);
        SetItemVisible(false);
    }

    // 클라이언트에서 UpDateWeapon()을 실행해서 홀딩 예상 모션을 실행하고, 호스트의 클라이언트만 서버로 요청해서 홀딩에 의한 전투관련 기능을 한 번 실행
    [Command(requiresAuthority = false)]
    private void CmdHoldAnimation(Player player)
    {
        player.PlayerController.PlayerAttack.playerAnimation.HoldAnimation(false);
    }

    private void LockWeapon(Item item, ItemHolder itemHolder, Player player)
    {
        ApplyWeaponLockVisuals(item, player);

        if (!_isLocked)
        {
            player.Attack.OnSmashEvent += HandleSmash;
        }

        if (NetworkServer.active && !_isLocked)
        {
            itemHolder.Hold(item);
        }

        _isLocked = true;
        UpdateVisible(true);
    }

    protected override void OnSmash(object sender, ItemEventArgs e)
    {
        if (_isLocked)
        {
            base.OnSmash(sender, e);
        }
    }

    protected override void OnUnHold(object sender, ItemEventArgs e)
    {
        var item = sender as Item;
        var itemHolder = e.ItemHolder;

        if (item == null)
            return;

        if (itemHolder == null)
            return;

        if (itemHolder.CurrentEntity is not Player player)
            return;

        RpcOnUnHold(item, itemHolder);

        // 아이템 UnHold 처리(서버) + 플레이어 상태 정리(클라이언트 예측)는 본인도 이 경로에서만 처리한다.
        base.OnUnHold(sender, e);
        
        // 클라이언트도 예측 시각적 정리. 서버에서 WeaponItemEvent.OnUnHold, RpcOnUnHold()에서 처리
        player.Attack.ResetWeapon();
    }

    [ClientRpc]
    protected virtual void RpcOnUnHold(Item item, ItemHolder itemHolder)
    {
        if (!itemHolder)
            return;

        if (!itemHolder.TryGetComponent(out Player player))
            return;

        if (_isLocked)
        {
            _isLocked = false;
            player.Attack.OnSmashEvent -= HandleSmash;
        }

        if (player.WeaponHandler.CurrentWeapon == Weapon)
        {
            player.WeaponHandler.ChangeWeaponShader(false);
        }

        bool hasLocalPredictedWeaponItem = itemHolder.isOwned
                                           && itemHolder.PredictedItem?.EventBehaviour is WeaponItemEvent;

        // 로컬이 서버 언홀드와 동시에 새 무기를 예측 홀드한 경우에는
        // 이전 무기 RPC가 도착해도 예측된 무기를 지우지 않는다.
        if (!hasLocalPredictedWeaponItem && player.WeaponHandler.CurrentWeapon == Weapon)
        {
            player.Attack.ResetWeapon();
            player.WeaponHandler.Grab();
        }

        if (item == null)
            return;

        UnFixItemVisible();
        SetItemVisible(true);

        Weapon.RankController.RefreshItemRenderers();
    }

    public void SetItemVisible(bool isVisible)
    {
        _isVisible = isVisible;

        if (_updatingVisible)
        {
            UpdateVisible(_isVisible);
        }
    }

    public void FixItemVisible(bool isVisible)
    {
        UpdateVisible(isVisible);
        _updatingVisible = false;
    }

    public void UnFixItemVisible()
    {
        UpdateVisible(_isVisible);
        _updatingVisible = true;
    }

    private void UpdateVisible(bool isVisible)
    {
        if (Item == null)
            return;

        // 잠금 상태(_isLocked)면 강제로 보이게 함 (잠금 해제(UnHold) 전까지)
        bool shouldBeVisible = isVisible || _isLocked;

        Item.IsVisible = shouldBeVisible;

        // 그림자는 손으로 들고 있는 경우(Holder 존재)에만 유지
        if (shouldBeVisible)
        {
            if (Item.Holder != null)
                Item.IsShadowVisible = Item.Holder.IsShowShadow;
            else
                Item.IsShadowVisible = true;
        }
        else
        {
            Item.IsShadowVisible = false;
        }
    }

    public void OnSpawned()
    {
        _updatingVisible = true;
        SetItemVisible(true);

        // 무기 장착 상태 초기화
        Weapon.SetPlayer(null);

        // 예측 홀드 상태 초기화 (풀 재사용 시 잔존 상태 방지)
        _previousWeaponOnPredict = null;
        _weaponHoldPredicted = false;
        _hadHoldingItemState = false;
    }
    
    public void OnDespawned()
    {
    }
}
