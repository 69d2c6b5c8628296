/*
 * Pairs a living entity with its dice HUD and the face it rolled, and animates that HUD's
 * RectTransform through a roll-in and a burst-out. CurrentFace is the value that counts: SetFace
 * stores and shows it, while the roll only flickers random sprites and then restores CurrentFace.
 * The scale the HUD has when the roll starts is treated as its resting scale. That scale includes
 * the 1.5x the constructor gives the local player's die.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using R3;
using UnityEngine;
using UnityEngine.UI;

namespace Prototype.Boss.DiceBoss
{
    public class EntityDice
    {
        public EntityDice(DiceHud diceHud, LivingEntity entity, DiceFace initialFace)
        {
            DiceHud = diceHud;
            Entity = entity;
            if (entity.isLocalPlayer)
            {
                DiceHud.transform.localScale = Vector3.one * 1.5f;
            }

            SetFace(initialFace);
        }

        public DiceHud DiceHud { get; }

        public LivingEntity Entity { get; }

        /// <summary>
        /// A placeholder face 1, which the constructor replaces at once through SetFace.
        /// </summary>
        public DiceFace CurrentFace { get; private set; } = new(1);

        public void SetFace(DiceFace face)
        {
            CurrentFace = face;
            DiceHud.SetDiceFace(face);
        }

        public async UniTask PlaySpawnAnimation(Vector3 finalLocalPosition, float delay, System.Random random)
        {
            var rectTransform = DiceHud.GetComponent<RectTransform>();
            if (rectTransform == null) return;

            var originalScale = rectTransform.localScale;

            // 화면 중앙으로부터 시작 위치 계산
            var canvas = DiceHud.GetComponentInParent<Canvas>();
            var startPosition = Vector3.zero;

            // The roll starts from the canvas's visual centre. For overlay canvases that is the
            // origin; otherwise it is the screen centre converted into canvas-local space using
            // Define.MainCam, then Camera.main, then the canvas's world camera. With no canvas or
            // no camera it stays at zero.
            if (canvas != null)
            {
                // 캔버스 모드에 따라 시작 위치 계산 방식 결정
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    // 오버레이 모드: 캔버스 중앙(0, 0)에서 시작
                    startPosition = Vector3.zero;
                }
                else
                {
                    // 카메라 모드: 카메라 중앙을 기준으로 시작
                    var camera = Define.MainCam ? Define.MainCam : Camera.main;
                    if (camera == null)
                    {
                        camera = canvas.worldCamera;
                    }

                    if (camera != null)
                    {
                        // 화면 중앙의 월드 좌표 계산
                        var screenCenter = new Vector2(Screen.width / 2f, Screen.height / 2f);
                        RectTransformUtility.ScreenPointToLocalPointInRectangle(
                            canvas.GetComponent<RectTransform>(),
                            screenCenter,
                            camera,
                            out var canvasCenter);

                        startPosition = canvasCenter;
                    }
                }
            }

            // 초기 상태 설정
            rectTransform.localPosition = startPosition;
            // Starts at double the resting scale, and the CanvasGroup below keeps it invisible
            // until the delay passes.
            rectTransform.localScale = originalScale * 2f; // 크게 시작
            DiceHud.DiceImage.color = new Color(1, 1, 1, 1);

            // 알파 페이드 인 추가
            var canvasGroup = DiceHud.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                // A CanvasGroup is added when missing, so the fades here and in the despawn always
                // have one to drive.
                canvasGroup = DiceHud.gameObject.AddComponent<CanvasGroup>();
            }

            canvasGroup.alpha = 0f;

            // 순차적인 지연 시간
            await UniTask.WaitForSeconds(delay);

            // 페이드 인 시작
            LMotion.Create(0f, 1f, 0.3f)
                .BindToAlpha(canvasGroup);

            // 주사위 면 숫자 랜덤 변경 애니메이션 시작
            var faceChangeTask = RandomizeDiceFaces(0.6f, random);

            // 굴러가는 애니메이션 - z축 회전
            LMotion.Create(0f, 720f, 0.6f) // 2바퀴 회전
                .WithEase(Ease.OutCubic)
                .Bind(z => rectTransform.localRotation = Quaternion.Euler(0, 0, z));

            // 굴러가는 시간 대기
            await UniTask.WaitForSeconds(0.5f);

            // 주사위 면 변경이 완료될 때까지 기다림
            await faceChangeTask;

            // 착지 효과 - 약간 커졌다가 원래대로
            LMotion.Create(rectTransform.localScale * 1.3f, rectTransform.localScale, 0.2f)
                .WithEase(Ease.OutQuad)
                .BindToLocalScale(rectTransform);

            // By now the die has spun 720° over 0.6 s and the flicker has ended on CurrentFace.
            // The landing pulse just started shrinks it from 2.6x back to 2x its resting scale.
            // This 0.1 s pause lets that pulse run before the 0.4 s settle starts.
            await UniTask.WaitForSeconds(0.1f);

            // 최종 위치로 이동
            var moveTask = LMotion.Create(rectTransform.localPosition, finalLocalPosition, 0.4f)
                .WithEase(Ease.OutBack)
                .BindToLocalPosition(rectTransform)
                .ToUniTask();

            // 스케일 조정
            var scaleTask = LMotion.Create(rectTransform.localScale, originalScale, 0.4f)
                .WithEase(Ease.OutBack)
                .BindToLocalScale(rectTransform)
                .ToUniTask();

            // 회전 초기화
            var rotateTask = LMotion.Create(rectTransform.localRotation, Quaternion.identity, 0.4f)
                .WithEase(Ease.OutBack)
                .BindToLocalRotation(rectTransform)
                .ToUniTask();

            // Move, scale and rotation all use OutBack over 0.4 s, so the die overshoots its slot
            // slightly before settling. The bounce and the fade to grey that follow are not
            // awaited, so the method returns before the tint finishes.
            await UniTask.WhenAll(moveTask, scaleTask, rotateTask);

            // 최종 착지 효과
            LMotion.Create(originalScale, originalScale * 1.1f, 0.1f)
                .WithEase(Ease.OutQuad)
                .WithLoops(2, LoopType.Yoyo)
                .BindToLocalScale(rectTransform);

            // 회색조 적용
            LMotion.Create(DiceHud.DiceImage.color, new Color(0.42f, 0.42f, 0.42f, 1), 0.4f)
                .WithEase(Ease.OutBack)
                .BindToColor(DiceHud.DiceImage)
                .ToUniTask()
                .Forget();
        }

        private async UniTask RandomizeDiceFaces(float duration, System.Random random)
        {
            var elapsed = 0f;
            const float interval = 0.05f; // 0.05초마다 면 변경

            // The loop advances in 0.05 s steps until their sum reaches duration, roughly a dozen
            // faces for 0.6 s.
            while (elapsed < duration)
            {
                // 1~6 중 랜덤한 면 선택
                var randomFace = new DiceFace(random.Next(1, 7));
                DiceHud.SetDiceFace(randomFace);

                await UniTask.WaitForSeconds(interval);
                elapsed += interval;
            }

            // 최종 면은 실제 굴린 결과로 고정
            DiceHud.SetDiceFace(CurrentFace);
        }

        public async UniTask PlayDespawnAnimation()
        {
            var rectTransform = DiceHud.GetComponent<RectTransform>();
            if (rectTransform == null) return;

            var canvasGroup = DiceHud.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = DiceHud.gameObject.AddComponent<CanvasGroup>();
            }

            // The entry scale and position anchor every shake tween, so the three shakes do not
            // drift from the slot.
            var originalScale = rectTransform.localScale;
            var originalPosition = rectTransform.localPosition;

            // 부르르 떨기 애니메이션 (3번)
            for (var i = 0; i < 3; i++)
            {
                // 상하좌우로 살짝 떨기
                var shake = new Vector3(Random.Range(-10f, 10f), Random.Range(-10f, 10f), 0);

                LMotion.Create(originalPosition, originalPosition + shake, 0.08f)
                    .WithEase(Ease.OutQuad)
                    .WithLoops(2, LoopType.Yoyo)
                    .BindToLocalPosition(rectTransform);

                // 잠깐 커졌다가 작아지기
                var scaleMod = 1.1f + i * 0.05f;
                // Each pulse grows further: 1.10x, then 1.15x, then 1.20x of the entry scale, each
                // out and back over 0.16 s.
                LMotion.Create(originalScale, originalScale * scaleMod, 0.08f)
                    .WithEase(Ease.OutQuad)
                    .WithLoops(2, LoopType.Yoyo)
                    .BindToLocalScale(rectTransform);

                // The next shake begins after 0.15 s, just before the previous 0.16 s yoyo has
                // ended.
                await UniTask.WaitForSeconds(0.15f);
            }

            // 최종 페이드 아웃과 확대
            var scaleTask = LMotion.Create(originalScale, originalScale * 2.5f, 0.3f)
                .WithEase(Ease.OutQuad)
                .BindToLocalScale(rectTransform)
                .ToUniTask();

            var fadeTask = LMotion.Create(1f, 0f, 0.3f)
                .WithEase(Ease.InQuad)
                .BindToAlpha(canvasGroup)
                .ToUniTask();

            // 약간 회전하면서 사라짐
            var rotationDir = Random.value > 0.5f ? 1 : -1;
            // The spin is 360 to 720 degrees in a random direction, done in the same 0.3 s as the
            // 2.5x growth and the fade to zero. The HUD is left transparent, enlarged and rotated
            // for the caller to release.
            var rotationAmount = Random.Range(360f, 720f) * rotationDir;
            var rotateTask = LMotion.Create(0f, rotationAmount, 0.3f)
                .WithEase(Ease.OutQuad)
                .Bind(z => rectTransform.localRotation = Quaternion.Euler(0, 0, z))
                .ToUniTask();

            await UniTask.WhenAll(scaleTask, fadeTask, rotateTask);
        }
    }
}
