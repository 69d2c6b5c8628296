using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using Data.Weapons;
using DG.Tweening;
using CyvaVan;
using CyvaVan.Data;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using Mirror;
using Setting;
using UnityEngine;
using UnityEngine.InputSystem;
using ZLinq;
using Random = UnityEngine.Random;

namespace Traits
{
    /// <summary>
    /// 기도: 정지 상태 유지 트레이트.
    /// 이전 위치/마우스 커서 위치를 기억해 움직임이 없는지 감시한다.
    /// 이동, 입력, 아이템 보유, 사망, 공격 중에는 토큰 캔슬.
    /// 성공 시 데이터베이스에서 랜덤으로 Data.Weapons.Weapon을 골라 플레이어 위치에 드롭한다.
    /// </summary>
    public class Pray : Trait
    {
        const float TimeToStartPray = 0.4f;                             // 정지 시작 판정 시간(초)
        const float TimeToEndPray = 1.0f;
        const float PrayZoomSize = 2f;                                  // 기도 시 카메라 줌 ortho 사이즈 증가량
        const int LineCount = 9;                                        // 기도 대사 수

        /// <summary>
        /// RequiredTime is the stillness time, in seconds, needed after the prayer starts.
        /// </summary>
        float RequiredTime => Data.Params[0];

        bool IsPlayerAttacking => Player != null &&
                                  (Player.Attack.IsAttack || Player.Attack.ArcAttack.Status == AttackStatus.Attacking);

        // --- 캔슬 트리거 데이터 ---
        private CancellationTokenSource _prayCts;
        private CancellationTokenSource _cameraCts;
        private CancellationTokenSource _loopCts;
        private Vector2 _lastPos;
        private Vector2 _lastMousePos;
        private Vector2? _prayStartPos;        // 기도 시작 시 위치 스냅샷
        private bool _cancelRequestedByClient; // 클라이언트가 기도 취소를 서버에 요청했는지 여부

        // 아이템 드롭 이펙트
        readonly LazyAddressable<GameObject> _itemSpawnEffect = new("ItemSpawnEffect");
        readonly LazyAddressable<GameObject> _praySuccessEffect = new("ReinforceSuccessEffect");

        // --- 무게 테이블 ---
        // (희귀도, 무게): 정수 비율이므로 순서대로 누적 합산해서 뽑는다.
        static readonly (WeaponRank rank, int weight)[] WeaponRankWeights =
        {
            (WeaponRank.Common, 1),
            (WeaponRank.Uncommon, 5),
            (WeaponRank.Rare, 3),
            (WeaponRank.Epic, 1),
        };

        // ==================== 오버라이드 ====================

        /// <summary>
        /// 기존 루프를 정리하고 새 기도 루프를 시작한다.
        /// 이전 루프가 남아 있어도 충돌하지 않도록 이전 루프를 중단한다.
        /// </summary>
        /// <seealso cref="PrayLoopAsync"/>
        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            
            // 이전 기도가 살아 있으면 중단해서 상태 코루틴/캔슬 토큰 충돌 방지
            _loopCts?.Cancel();
            // Cancel before Dispose so the running loop sees the cancel and stops before a second
            // loop starts.
            _loopCts?.Dispose();
            _loopCts = null;
            _prayCts?.Cancel();
            _prayCts?.Dispose();
            _prayCts = null;
            
            // 플레이어가 준비된 시점에 기준 좌표/마우스 좌표 초기화
            if (Player != null)
            {
                _lastPos = (Vector2)Player.transform.position;
                _lastMousePos = Mouse.current?.position.ReadValue() ?? Vector2.zero;
                
                // 트레이트 토큰에 연결된 루프를 실행
                _loopCts = CancellationTokenSource.CreateLinkedTokenSource(TraitCancellationToken);
                // The loop token is linked to TraitCancellationToken, so removing the trait also
                // stops the loop.
                PrayLoopAsync(_loopCts
                    .Token)
                    .Forget();
            }
        }

        // ==================== 기도 루프 ====================

        /// <summary>
        /// 조건 대기 → 정지 유지 → 위치 스냅샷 → 기도 진행 → 1초 대기를 반복한다.
        /// 매 주기 시작 시 이전 주기 _prayCts를 정리하고 새로 만든다.
        /// </summary>
        private async UniTask PrayLoopAsync(CancellationToken loopToken)
        {
            while (!loopToken.IsCancellationRequested)
            {
                // 새 사이클 시작 시 이전 _prayCts 정리 및 새 생성
                if (_prayCts != null)
                {
                    _prayCts.Cancel();
                    _prayCts.Dispose();
                    _prayCts = null;
                }

                // 루프 내부의 현재 사이클용 CTS
                _prayCts = CancellationTokenSource.CreateLinkedTokenSource(loopToken);
                
                // 새 사이클 시작 시 위치/마우스 기준 초기화
                _lastMousePos = Mouse.current?.position.ReadValue() ?? Vector2.zero;
                _lastPos = Player != null ? (Vector2)Player.transform.position : Vector2.zero;
                _prayStartPos = null;
                // A cancel request left over from the previous cycle must not cancel the new one.
                _cancelRequestedByClient = false; // 새 기도 주기 시작 — 이전 취소 요청 초기화

                try
                {
                    // 트레이트 시작 조건 확인:
                    // 1) 아이템 미보유 2) 생존 3) 공격 미진행
                    if (Player.ItemHolder.IsHoldingItem)
                        await UniTask.WaitUntil(
                            () => Player == null || !Player.ItemHolder.IsHoldingItem, 
                            cancellationToken: _prayCts.Token);
                    if (Player.IsDead)
                    {
                        await UniTask.WaitUntil(
                            () => Player == null || !Player.IsDead, 
                            cancellationToken: _prayCts.Token);
                        // After respawning, the reference is reset so cursor movement made while
                        // dead does not cancel the new stillness check at once.
                        _lastMousePos = Input.mousePosition;
                    }
                    
                    if (IsPlayerAttacking)
                        await UniTask.WaitUntil(
                            () => Player == null || !IsPlayerAttacking, 
                            cancellationToken: _prayCts.Token);

                    // 정지 상태를 일정 시간 유지하면 기도 시작
                    await WaitForStillAsync(TimeToStartPray, _prayCts);

                    // 시작 위치 이탈 여부는 스냅샷 이후 감시된다.
                    _prayStartPos = Player != null ? (Vector2?)Player.transform.position : null;

                    // 기도 시작 연출 시작
                    StartCameraZoom();
                    if (NetworkServer.active)
                        Player.PlayerObjectController.VisualController.AddVisualState(VisualState.Prayer, this);

                    // 기도 작동 판정(서버)
                    if (NetworkServer.active)
                    {
                        // Each of the LineCount lines waits an equal slice of RequiredTime; with
                        // RequiredTime 9 each line comes after 1 second of stillness, and the full
                        // prayer lasts RequiredTime plus the 2-second tail.
                        float step = RequiredTime / LineCount;
                        for (int i = 1; i <= LineCount; i++)
                        {
                            await WaitForStillAsync(step, _prayCts);
                            NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(Player.transform.position,
                                new LanguageNetworkString($"Script_Prayer{i}"), 2);
                            
                            // Only the last line ends the prayer; earlier iterations just speak
                            // their line and keep checking stillness.
                            if (i == LineCount)
                            {
                                // 마지막 대사 이후 2초 지연
                                await WaitForStillAsync(2f, _prayCts);
                                
                                // 기도 성공: 트레이트 비활성화 + 무기 드롭
                                this.TriggerActivateTraitServer(false);
                                DropWeaponFromSky();
                                
                                // 성공: 줌과 비주얼 상태 원복
                                StopCameraZoom();
                                Player.PlayerObjectController.VisualController.RemoveVisualState(VisualState.Prayer);
                            }
                        }
                    }
                    // 클라이언트는 정지 상태만 감시한다.
                    else
                    {
                        // The client watches for RequiredTime plus 2 seconds to match the server's
                        // spoken lines and the final delay, so the local zoom and input watching
                        // cover the same span.
                        await WaitForStillAsync(RequiredTime + 2f, _prayCts);
                        StopCameraZoom();
                    }
                }
                catch (OperationCanceledException)
                {
                    // 캔슬 → 카메라 줌·비주얼 상태 원복
                    StopCameraZoom();
                    // The visual state is only added on the server, so only the server removes it.
                    if (NetworkServer.active && Player != null)
                    {
                        Player.PlayerObjectController.VisualController.RemoveVisualState(VisualState.Prayer);
                    }
                    // 클라이언트 캔슬을 서버에 알림
                    if (!NetworkServer.active && Player != null && Player.isLocalPlayer)
                    {
                        CmdCancelPray();
                    }
                }

                // 캔슬/주기 공통: 1초 지연 후 다음 주기
                // 루프 취소가 걸리면 여기서 중단한다.
                if (loopToken.IsCancellationRequested)
                    break;
                try
                {
                    await UniTask.WaitForSeconds(1f, cancellationToken: loopToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// duration 동안 정지 상태가 유지되는지 감시하고, 조건이 깨지면 cts를 캔슬한다.
        /// - 로컬 플레이어는 입력으로, 서버는 위치 변화로 판정.
        /// </summary>
        private async UniTask WaitForStillAsync(float duration, CancellationTokenSource cts)
        {
            float t = 0f;
            // 현재 위치로 변수 갱신
            _lastMousePos = Mouse.current?.position.ReadValue() ?? Vector2.zero;
            while (t < duration)
            {
                // 주기마다 토큰 취소 사유 확인
                if (Player == null)
                    cts.Cancel();
                else if (Player.ItemHolder.IsHoldingItem)
                    cts.Cancel();
                else if (Player.IsDead)
                    cts.Cancel();
                else if (IsPlayerAttacking)
                    cts.Cancel();
                else if (_prayStartPos.HasValue && !Player.Item.IsHeld &&
                         Vector2.SqrMagnitude(_prayStartPos.Value - (Vector2)Player.transform.position) > 0.5f)
                {
                    // 시작 위치에서 일정 거리 이상 벗어나면 캔슬
                    cts.Cancel();
                }
                // 로컬은 마우스/키/게임패드 입력, 서버는 위치 비교
                else if (Player.isLocalPlayer)
                {
                    var mouse = Mouse.current;
                    var keyboard = Keyboard.current;
                    Vector2 nowMouse = mouse?.position.ReadValue() ?? Vector2.zero;
                    float sqrMouseMove = Vector2.SqrMagnitude(_lastMousePos - nowMouse);
                    bool mousePressed = mouse?.leftButton.isPressed == true || (mouse?.leftButton.wasPressedThisFrame ?? false);
                    bool mouseSecondaryPressed = mouse?.rightButton.isPressed == true || (mouse?.rightButton.wasPressedThisFrame ?? false);
                    // A squared pixel delta above 1 means movement of more than one pixel cancels;
                    // smaller jitter is absorbed and becomes the new reference.
                    bool mousePositionMoved = sqrMouseMove > 1f;
                    bool keyboardPressed = keyboard?.anyKey.isPressed == true || (keyboard?.anyKey.wasPressedThisFrame ?? false);
                    bool gamepadPressed = IsAnyGamepadInput();

                    if (mousePressed || mouseSecondaryPressed || mousePositionMoved || keyboardPressed || gamepadPressed)
                    {
                        cts.Cancel();
                    }
                    else
                    {
                        // The reference position only updates while still, so slow drift still
                        // builds up against the last still position.
                        _lastMousePos = nowMouse;
                    }
                }
                else if (NetworkServer.active)
                {
                    // 클라이언트가 기도 취소를 서버에 요청한 경우 처리
                    if (_cancelRequestedByClient)
                    {
                        _cancelRequestedByClient = false;
                        cts.Cancel();
                    }
                    else
                    {
                        Vector2 now = (Vector2)Player.transform.position;

                        // 미세한 위치 변화는 무시
                        if (!Player.Item.IsHeld && (_lastPos - now).sqrMagnitude > 0.01f)
                        {
                            cts.Cancel();
                        }
                        else
                        {
                            _lastPos = now;
                        }
                    }
                }

                t += Time.deltaTime;
                // Yield with cts.Token means a Cancel set earlier in this pass throws here, so the
                // cancel takes effect within the same frame's pass.
                await UniTask.Yield(cts.Token);
            }
        }

        /// <summary>
        /// 게임패드 입력 여부를 확인한다.
        /// 스틱, 버튼, 트리거, 숄더, D-패드 중 하나라도 조작되면 true를 반환한다.
        /// </summary>
        static private bool IsAnyGamepadInput()
        {
            var gamepad = Gamepad.current;
            if (gamepad == null)
                return false;

            // 스틱 또는 D-패드 입력
            if (gamepad.leftStick.ReadValue().sqrMagnitude > 0.1f ||
                gamepad.rightStick.ReadValue().sqrMagnitude > 0.1f ||
                gamepad.dpad.ReadValue().sqrMagnitude > 0.1f)
                return true;

            // 버튼 입력 (pressed·wasPressedThisFrame 모두 확인)
            if (gamepad.buttonSouth.isPressed || gamepad.buttonSouth.wasPressedThisFrame ||
                gamepad.buttonNorth.isPressed || gamepad.buttonNorth.wasPressedThisFrame ||
                gamepad.buttonEast.isPressed  || gamepad.buttonEast.wasPressedThisFrame  ||
                gamepad.buttonWest.isPressed  || gamepad.buttonWest.wasPressedThisFrame)
                return true;

            // 트리거
            if (gamepad.leftTrigger.isPressed  || gamepad.leftTrigger.wasPressedThisFrame ||
                gamepad.rightTrigger.isPressed || gamepad.rightTrigger.wasPressedThisFrame)
                return true;

            // 숄더
            if (gamepad.leftShoulder.isPressed || gamepad.leftShoulder.wasPressedThisFrame ||
                gamepad.rightShoulder.isPressed || gamepad.rightShoulder.wasPressedThisFrame)
                return true;

            return false;
        }

        // ==================== 성공 처리 ====================

        /// <summary>
        /// 데이터베이스에서 희귀도 가중치에 따라 무작위 무기를 하나 골라 플레이어 위치에 드롭한다.
        /// </summary>
        private void DropWeaponFromSky()
        {
            if (Player == null)
                return;

            // 배지 상태에 따라 특정 희귀도를 가중치 풀에서 제외하고 나머지 희귀도의 비율을 조정한다.
            bool disableCommon = NetworkSingleton<BadgeHolder>.Instance.IsApplied<DisableCommonWeapon>();
            bool disableUncommon = NetworkSingleton<BadgeHolder>.Instance.IsApplied<DisableUncommonWeapon>();
            int[] adjWeights = new int[WeaponRankWeights.Length];
            for (int i = 0; i < WeaponRankWeights.Length; i++)
                adjWeights[i] = WeaponRankWeights[i].weight;
            // 제외할 희귀도의 가중치를 바로 위 희귀도로 이관해 비율이 유지되도록 한다.
            for (int i = 0; i < adjWeights.Length - 1; i++)
            {
                var rank = WeaponRankWeights[i].rank;
                if ((disableCommon && rank == WeaponRank.Common) || (disableUncommon && rank == WeaponRank.Uncommon))
                {
                    // Weight moves to the next rank up, so with Common disabled the weights become
                    // 0,6,3,1 out of 10, and with both disabled 0,0,9,1. The loop stops before the
                    // last index, so the last rank is never disabled.
                    adjWeights[i + 1] += adjWeights[i];
                    adjWeights[i] = 0;
                }
            }

            // 총 가중치 계산 후 난수에 따라 희귀도 선택
            int totalWeight = 0;
            foreach (int w in adjWeights)
                totalWeight += w;
            // Random.Range with ints excludes the upper bound, so roll lies in 0..totalWeight-1
            // and always falls under some cumulative sum; with weights 1,5,3,1 a roll of 0 gives
            // Common, 1..5 Uncommon, 6..8 Rare, 9 Epic.
            int roll = Random.Range(0, totalWeight);

            // Default to the last rank in case the loop never breaks.
            var selectedRank = WeaponRankWeights[^1].rank;
            int accumulated = 0;
            for (int i = 0; i < WeaponRankWeights.Length; i++)
            {
                // A zero weight would never satisfy roll < accumulated anyway; skipping it only
                // saves the check.
                if (adjWeights[i] == 0)
                    continue; // 배지로 비활성화된 항목은 건너뜀
                accumulated += adjWeights[i];
                if (roll < accumulated)
                {
                    selectedRank = WeaponRankWeights[i].rank;
                    break;
                }
            }

            // 데이터베이스에서 해당 희귀도의 게임 내 보물급 무기만 추출
            var weapons = Database
                .GetAll<global::Data.Weapons.Weapon>()
                .AsValueEnumerable()
                .Where(x => x.IsInGame && x.IsTreasure)
                .Where(x => x.Rank == selectedRank)
                .ToArray();

            // If no in-game treasure weapon has the chosen rank, nothing drops and no effect
            // plays, but the trait was already deactivated above.
            if (weapons.Length == 0)
                return;

            // 추출된 무기 중 하나의 ID를 무작위로 선택
            string weaponId = weapons[Random.Range(0, weapons.Length)].Id;

            // 데이터베이스에서 Item을 검색해 실제 Item 데이터 가져오기
            if (!Database.TrySearch(weaponId, out global::Data.Items.Item item))
                return;

            // 생성 연출
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_itemSpawnEffect, Player.transform.position, Quaternion.identity);
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_praySuccessEffect, Player.transform.position, Quaternion.identity);
            
            // 플레이어 위치에 아이템 드롭 스폰
            item.Spawn((Vector2)Player.transform.position, Quaternion.identity, float.NaN, ItemSpawnType.Drop);
        }

        // ==================== 카메라 ====================

        private void StartCameraZoom()
        {
            // Zoom is local to the owning player's camera; other machines skip it, which also
            // makes the calls from the catch block harmless there.
            if (Player == null || !Player.isLocalPlayer)
                return;

            // 이전 트윈 취소 후 새로 생성
            _cameraCts?.Cancel();
            _cameraCts?.Dispose();
            _cameraCts = new CancellationTokenSource();

            // 줌 연출은 전체 기도 지속 시간(RequiredTime) 동안 적용
            float zoomDuration = RequiredTime;

            // 카메라 줌: Base 기반 상대 값으로 증가
            Define.CinemachineCamera.OrthographicSizeValue
                .AddCalculator(new LocalCalculatedValue.Calculator(this, PrayZoomSize, CalculateTypeEnum.Fix, CalculatorOrderType.Direct), zoomDuration)
                .SetEase(Ease.InCubic)
                .WithCancellation(_cameraCts.Token);
        }

        private void StopCameraZoom()
        {
            if (Player == null || !Player.isLocalPlayer)
                return;

            _cameraCts?.Cancel();
            _cameraCts?.Dispose();
            _cameraCts = null;

            // 계산기를 제거해 기도로 추가된 줌을 원복
            Define.CinemachineCamera.OrthographicSizeValue
                .RemoveCalculatorFromSource(this, 0.3f);
        }

        // ==================== 정리 ====================

        /// <summary>
        /// 트레이트 제거 시 진행 중인 기도를 정리.
        /// 카메라 줌 원복, 비주얼 상태 제거, CTS dispose.
        /// </summary>
        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            StopCameraZoom();

            if (NetworkServer.active && Player != null)
            {
                Player.PlayerObjectController.VisualController.RemoveVisualState(VisualState.Prayer);
            }

            // 진행 중이던 기도 사이클 중단
            if (_prayCts != null)
            {
                _prayCts.Cancel();
                _prayCts.Dispose();
                _prayCts = null;
            }
        }

        [Command(requiresAuthority = false)]
        void CmdCancelPray(NetworkConnectionToClient sender = null)
        {
            // requiresAuthority is false, so any client can call this; the connection check limits
            // it to the owner.
            if (Player == null || Player.connectionToClient != sender)
                return;

            _cancelRequestedByClient = true;
            // Canceling right away also stops the server's current wait, and the flag covers a
            // wait that starts after this.
            _prayCts?.Cancel();
        }
    }
}
