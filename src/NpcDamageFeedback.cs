using Mirror;
using UnityEngine;

/// <summary>
/// NPC의 피격 피드백을 처리하는 컴포넌트
/// 데미지 숫자 등의 비주얼 피드백을 로컬 플레이어에게만 표시
/// </summary>
[RequireComponent(typeof(LivingEntity))]
public class NpcDamageFeedback : NetworkBehaviour
{
    private LivingEntity _npc;

    private void Awake()
    {
        _npc = GetComponent<LivingEntity>();
    }

    private void OnEnable()
    {
        _npc.OnClientDamageTaken += OnClientDamageTaken;
    }
    
    private void OnDisable()
    {
        _npc.OnClientDamageTaken -= OnClientDamageTaken;   
    }

    /// <summary>
    /// Runs on the client for each damage event on this NPC; shows a floating number sized by
    /// damage.
    /// </summary>
    private void OnClientDamageTaken(AttackEvent attack)
    {
        // 1. 위치 보정: 위치 정보가 없으면 타격받은 엔티티의 정중앙 좌표 지정
        if (attack.position == Vector2.zero)
        {
            attack.position = _npc.CenterPos;
        }

        // 2. 필터링 1: 로컬 플레이어 확인 (다른 플레이어가 준 데미지는 표시하지 않음)
        if (attack.attacker != null && attack.attacker != LocalPlayer.Player)
        {
            return;
        }

        // 3. 필터링 2: 데미지 숫자 표시 비활성화된 이벤트 제외
        if (attack.ignoreText)
        {
            return;
        }

        // 4. 텍스트 타입 판별 및 데미지 텍스트 구성
        TextType type = TextType.EnemyDamaged;
        string damageText = attack.damage.ToIntString();

        // 독 피해
        if ((attack.damageType & DamageType.NormalPoison) != 0)
            {
                type = TextType.PoisonDamaged;
                damageText = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.Toxic)) // 맹독
        {
            type = TextType.ToxicDamaged;
            damageText = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.NormalFlame))   // 화염
        {
            type = TextType.BurnDamaged;
            damageText = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.BlueFlame)) // 푸른 화염
        {
            type = TextType.BlueBurnDamaged;
            damageText = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.NormalLightning))   // 번개
        {
            type = TextType.LightningDamaged;
            damageText = attack.damage.ToIntString() ?? "";
        }
        else if (attack.damageType.HasAnyFlag(DamageType.BlueLightning)) // 푸른 번개
        {
            type = TextType.BlueLightningDamaged;
            damageText = attack.damage.ToIntString() ?? "";
        }
        // 치명타
        else if (attack.isCritical)
        {
            type = TextType.Critical;
            damageText = attack.damage.ToIntString() ?? "";
        }

        // 5. 폰트 사이즈 계산 (로그 스케일 기반 구간별 연속적 매핑)
        var preset = DisplayTextUtility.GetPreset(type);

        // 데미지 로그 계산 (log10(max(1, damage)))
        float logDamage = Mathf.Log10(Mathf.Max(1f, attack.damage));
        float calculatedSize;
        {
            // 구간 정의: (데미지, 로그값) → 폰트 사이즈
            // (1, 0.0) → 28, (10, 1.0) → 30, (400, 2.602) → 50, (1000, 3.0) → 75 (상한)

            if (logDamage < 1.0f)
            {
                // 1~10 구간: log 0.0~1.0 → 28~30 (2포인트, 매우 보수적)
                calculatedSize = Mathf.Lerp(28f, 30f, logDamage);
            }
            else if (logDamage < 2.602f)
            {
                // 10~400 구간: log 1.0~2.602 → 30~50 (완만 증가)
                float t = (logDamage - 1.0f) / 1.602f;
                calculatedSize = Mathf.Lerp(30f, 50f, t);
            }
            else
            {
                // 400~1000 구간: log 2.602~3.0 → 50~75 (상한 적용)
                float t = (logDamage - 2.602f) / 0.398f;
                calculatedSize = Mathf.Lerp(50f, 75f, t);
            }
        }

        // 상한선 28~100 클램프 (최소보다 낮지 않게)
        int fontSize = Mathf.RoundToInt(Mathf.Clamp(calculatedSize, 28f, 100f));

        // 6. DisplayTextUtility를 사용하여 데미지 텍스트 표시
        DisplayTextBuilder builder = preset.GetBuilder();
        builder = builder.SetFontSize(fontSize);
        builder = builder.SetText(damageText);
        // 데미지 값은 강도(Intensity) 계산용으로 전달
        builder = builder.SetTextValue(Mathf.Min(attack.damage * 0.1f, 10f));
        // Random offset keeps numbers from overlapping when several hits land together.
        builder = builder.SetPosition(attack.position + DisplayTextUtility.GetRandomPosition(0.3f, 0.5f, 30f));
        builder.Build();
    }
}
