using UnityEngine;

/// <summary>
/// Reveals a sprite from below by feeding the shader a progress value and sliding the sprite down
/// by its own height; progress 0 hides it, 1 shows it.
/// </summary>
public class UndergroundVisual : MonoBehaviour
{
    // 1. 쉐이더 속성 ID 캐싱 (성능 최적화)
    private static readonly int Progress = Shader.PropertyToID("_Progress");

    [SerializeField] private SpriteRenderer spriteRenderer;

    // 에디터에서 슬라이더로 값 조절 (0: 숨김, 1: 보임)
    [Range(0f, 1f)] [SerializeField] private float progress = 0f;

    private Material _material;

    private void Awake()
    {
        if (spriteRenderer == null) return;

        // 2. 머티리얼 가져오기
        // 에디터 모드일 때는 sharedMaterial을 조작해서 에셋을 오염시키지 않음.
        // 플레이 모드일 때는 material(인스턴스)을 가져옴.
        _material = Application.isPlaying ? spriteRenderer.material : spriteRenderer.sharedMaterial;
    }

    private void Update()
    {
        if (spriteRenderer == null) return;

        // 3. 쉐이더에 값 전달
        _material.SetFloat(Progress, progress);

        // 4. 비율 기반 위치 자동 조정
        // 0.0일 때 (텍스처 높이만큼 내려감 = 완전히 숨음)
        // 1.0일 때 (원래 위치 0 = 완전히 나타남)

        // 현재 스프라이트의 실제 높이 (월드 단위)
        Rect rect = spriteRenderer.sprite.rect;
        // World height is pixel rect height over pixels per unit times local Y scale; for example
        // 256 px at 100 PPU and scale 2 gives 5.12 units, so progress 0.5 puts it at -2.56.
        float spriteHeight = (rect.height / spriteRenderer.sprite.pixelsPerUnit) * spriteRenderer.transform.localScale.y;

        // 숨겨진 상태(-height) ~ 보이는 상태(0) 사이를 보간
        spriteRenderer.transform.localPosition = new Vector2(0, -spriteHeight + (progress * spriteHeight));
    }
}
